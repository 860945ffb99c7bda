/*
 * Renders the HTML form for one record into Body, picked by the route's entity and id values, and
 * also sets the model's card CSS and JS. Page_Load checks the user and the id, then chooses a view
 * or edit form for the entity, or a standalone form with that name, and hands it to a
 * BootstrapFormBuilder. The entity, id and viewMode fields it sets are read back later by
 * speedtestInfo. The thread culture is captured at entry and restored in finally, so a culture
 * change made during the request does not outlive it.
 */
using System;
using System.Linq;
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Processing;
using PMPractice.Db.Web;

namespace GALTARIA
{
    public class AjaxForm : BasePage, ISpeedtestInfo
    {
        public string CardJS;
        public string CardCSS;
        public PMPractice.Db.Meta.Model.Entity entity;
        public object id;
        public bool viewMode;


        protected void Page_Load(object sender, EventArgs e)
        {
            var ci = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                MultiLanguageUtils.Init(this.Context, Session);

                // A non-empty result from the common check is kept as Body and the form is not
                // rendered.
                Body = CommonUserAndLicenseCheck();
                if (!string.IsNullOrEmpty(Body))
                    return;

                var idr = RouteData.Values["id"].ToString();
                long numcheck;
                Guid guidcheck;
                // Only "new", a long or a GUID passes. For example, "42" passes, while "abc"
                // throws before any model lookup.
                if (idr != "new" && !long.TryParse(idr, out numcheck) && !Guid.TryParse(idr, out guidcheck))
                    throw new ArgumentException("Invalid id value");

                // id stays null for "new". Otherwise the raw route value is kept, not the parsed
                // number.
                id = null;
                if (!String.Equals(RouteData.Values["id"].ToString(), "new"))
                    id = RouteData.Values["id"];

                string entityName = Convert.ToString(RouteData.Values["entity"]);

                viewMode = String.Equals(Request.Params["mode"], "view", StringComparison.OrdinalIgnoreCase);
                bool noaction = String.Equals(Request.Params["noaction"], "true", StringComparison.OrdinalIgnoreCase);
                string fields = Request.Params["fields"];

                // An empty entity name leaves Body unset, so nothing is rendered.
                if (entityName == "")
                    return;

                entity = Model.Entities.Find(entityName);
                Form form;
                if (entity != null)
                {
                    // The entity's own form for the current mode wins. Without one, CreateAutoForm
                    // builds a form for that mode.
                    if (viewMode && entity.ViewForm != null)
                        form = entity.ViewForm;
                    else if (!viewMode && entity.EditForm != null)
                        form = entity.EditForm;
                    else
                        form = entity.CreateAutoForm(viewMode);
                }
                else
                {
                    // With no matching entity, the route value is read as a form name. If no form
                    // has that name, the load ends with nothing rendered.
                    form = Model.Forms.FirstOrDefault(i => i.Name == entityName);
                    if (form == null) return;
                }

                FormBuilder fb = new BootstrapFormBuilder(form, Session, id, User);
                fb.InitValues = fields;

                Body = fb.Render(noaction);

                CardCSS = Model.CardCSSAsHTML();
                CardJS = Model.CardJSAsHTML();
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            }
        }

        #region ISpeedtestInfo Members

        public SpeedtestInfo speedtestInfo
        {
            get { return this.FillInfo(); }
        }

        /// <summary>
        /// ElementType follows viewMode. Before a load, or when no entity was found, EntityId and
        /// ElementName stay unset.
        /// </summary>
        private SpeedtestInfo FillInfo()
        {
            var info = new SpeedtestInfo();

            if (this.entity != null)
                info.EntityId = this.entity.Id;

            info.Account = UserName;

            if (this.User != null)
                info.AccountId = this.User.Id;

            info.Ip = System.Web.HttpContext.Current.Request.UserHostAddress;

            info.ElementType = viewMode ? "ViewFormHtml" : "EditFormHtml";

            if (this.id != null)
                info.ElementName = id?.ToString();
            return info;
        }
        #endregion
    }
}
