namespace GALTARIA
{
    public partial class FluidMaster
    {
        protected global::System.Web.UI.WebControls.ContentPlaceHolder head;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder pageHeaderPlaceHolder;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder ContentPlaceHolder;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder pageFooterPlaceHolder;
    }
}
