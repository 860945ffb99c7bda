/*
 * Renders the automatic form for one entity record and reports speed-test details for it.
 * Page_Load reads the entity name and id from the route and accepts only new, an integer or a GUID
 * as id. It picks the entity's view or edit form, generates one, or falls back to a model form of
 * that name. The form is rendered into Body by BootstrapFormBuilder, together with the model's
 * card CSS and JS. FillInfo reads fields set by Page_Load, so its record is complete only after
 * the page has loaded.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Threading;
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Web;
using System.Web.Security;
using System.Web;

namespace GALTARIA
{
	public partial class EntityAutoForm : BasePage, ISpeedtestInfo
	{

        public string CardJS;
        public string CardCSS;

        /// <summary>
        /// Set in Page_Load and read later by FillInfo for the speed-test record.
        /// </summary>
        private PMPractice.Db.Meta.Model.Entity entity = null;
        private bool viewMode;
        private PMPractice.Db.Meta.Model.Form form;
        private object id;

        protected void Page_Load(object sender, EventArgs e)
		{
            var oldCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                MultiLanguageUtils.Init(this.Context, Session);

                Body = CommonUserAndLicenseCheck();
                if (!string.IsNullOrEmpty(Body))
                {
                    return;
                }

                var entityName = Convert.ToString(RouteData.Values["entity"]);
                var strId = RouteData.Values["id"].ToString();
                long j;
                Guid g;
                // Example: new, 42 and a GUID pass, abc throws ArgumentException; the parsed
                // values are discarded because only validity matters.
                if ((strId != "new") && !long.TryParse(strId, out j) && !Guid.TryParse(strId, out g))
                    throw new ArgumentException("Invalid id value");
                // mode=view, in any letter case, selects the read-only form and the ViewFormHtml
                // speed-test type.
                viewMode = string.Equals(Request.Params["mode"], "view", StringComparison.OrdinalIgnoreCase);
                var noAction = string.Equals(Request.Params["noaction"], "true", StringComparison.OrdinalIgnoreCase);
                var fields = Request.Params["fields"];
                if (entityName == "")
                    return;
                entity = Model.Entities.Find(entityName);
                id = null;

                // id stays null for new, so the builder renders an empty record; otherwise the raw
                // route value, still a string, is passed.
                if (!String.Equals(RouteData.Values["id"].ToString(), "new"))
                    id = RouteData.Values["id"];

                if (entity != null)
                {
                    // A configured view or edit form wins; without one, an automatic form is
                    // generated for the current mode.
                    if (viewMode && entity.ViewForm != null)
                        form = entity.ViewForm;
                    else if (!viewMode && entity.EditForm != null)
                        form = entity.EditForm;
                    else
                        form = entity.CreateAutoForm(viewMode);
                }
                else
                {
                    // With no entity of that name, a model form with exactly that name is used;
                    // when none exists Body stays empty.
                    form = Model.Forms.FirstOrDefault(i => i.Name == entityName);
                    if (form == null)
                        return;
                }

                var formBuilder = new BootstrapFormBuilder(form, Session, id, User);
                // The fields request value is handed to the builder as initial values for the
                // form.
                formBuilder.InitValues = fields;
                Body = formBuilder.Render(noAction);

                CardCSS = Model.CardCSSAsHTML();
                CardJS = Model.CardJSAsHTML();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
		}

        #region ISpeedtestInfo members

        public SpeedtestInfo speedtestInfo { get { return FillInfo(); } }

        /// <summary>
        /// Entity, user and id are each set only when present, so a record from a page that stopped
        /// early has those fields unset.
        /// </summary>
        private SpeedtestInfo FillInfo()
        {
            var speedtest = new SpeedtestInfo();
            if (entity != null)
                speedtest.EntityId = entity.Id;
            speedtest.Account = UserName;
            if (User != null)
                speedtest.AccountId = User.Id;
            speedtest.Ip = HttpContext.Current.Request.UserHostAddress;
            speedtest.ElementType = viewMode ? "ViewFormHtml" : "EditFormHtml";
            if (id!= null)
                speedtest.ElementName = id.ToString();

            return speedtest;
        }
        #endregion
	}
}
