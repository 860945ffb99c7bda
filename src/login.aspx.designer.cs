namespace GALTARIA
{
    public partial class login
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlForm loginForm;

        protected global::System.Web.UI.WebControls.Label InvalidPassword;

        protected global::System.Web.UI.HtmlControls.HtmlInputText UserName;

        protected global::System.Web.UI.HtmlControls.HtmlInputPassword UserPassword;

        protected global::System.Web.UI.WebControls.CheckBox PersistCookie;

        protected global::System.Web.UI.WebControls.Button Button1;
    }
}
