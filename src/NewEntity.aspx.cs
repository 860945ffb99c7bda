/*
 * Builds a page that opens a new-entity dialog in the browser through an inline script, for an
 * entity named by the Form or Entity request parameter. After the user and license check passes,
 * the form name is tried first and its entity is used. Otherwise the Entity parameter is looked
 * up. The script goes into resultText only for a functional administrator or when the entity
 * appears among the user's modified entities; otherwise resultText keeps a localized refusal
 * message. The card CSS and JS are loaded for every request that passes the check.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using PMPractice.Db.Web;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Meta;
using PMPractice.Db;
using System.Threading;
using System.Dynamic;
using System.Globalization;

namespace GALTARIA
{
    public class NewEntity : BasePage
    {
        public string EntityName;
        public string FormName;
        public string TitleText;
        public string DataJson;

        public string CardCSS;
        public string CardJS;

        public string resultText;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The culture is saved and restored in finally, so any culture set while this page
            // runs does not stay on the thread.
            CultureInfo prevCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                MultiLanguageUtils.Init(this.Context, Session);

                Body = CommonUserAndLicenseCheck();
                // A non-empty Body means the check failed; the page returns before reading
                // parameters and leaves the card fields unset.
                if (!string.IsNullOrEmpty(Body))
                {
                    return;
                }

                EntityName = Request.Params["Entity"];
                FormName = Request.Params["Form"];
                TitleText = Request.Params["Title"];
                DataJson = Request.Params["Data"];

                if (string.IsNullOrEmpty(DataJson))
                {
                    // Missing data becomes the text null, so JSON.parse in the script receives
                    // valid JSON.
                    DataJson = "null";
                }

                Form form = null;
                Entity entity = null;

                if (!string.IsNullOrEmpty(FormName))
                {
                    form = Model.Forms.Find(FormName);
                    entity = form != null ? form.Entity : null;
                }

                if (entity == null)
                {
                    entity = Model.Entities.Find(EntityName);
                }

                if (entity != null)
                {
                    resultText = MultiLanguageUtils.Resources.UserNotFA;
                    // Title and data are JavaScript-string encoded because they are inserted
                    // inside single-quoted literals in resultTemplate.
                    string titleLiteral = HttpUtility.JavaScriptStringEncode(TitleText);
                    string dataLiteral = HttpUtility.JavaScriptStringEncode(DataJson);
                    using (System.Data.DataTable dataSource = Session.DAO.GetModifiedEntities(User.Id))
                    {
                        string resultTextTemplate = string.Format(resultTemplate, form != null ? form.Name : entity.Name, titleLiteral, dataLiteral);
                        if (User.IsFunctionalAdministrator)
                        {
                            resultText = resultTextTemplate;
                        }
                        else
                        {
                            foreach (System.Data.DataRow row in dataSource.Rows)
                            {
                                // The loop stops at the first row whose ModifiedEntityId equals
                                // the entity id.
                                if (DbUtility.DbToGuid(row["ModifiedEntityId"]) == entity.Id)
                                {
                                    resultText = string.Format(resultTemplate, form != null ? form.Name : entity.Name, titleLiteral, dataLiteral);
                                    break;
                                }
                            }
                        }
                    }
                    
                }
                else
                {
                    resultText = MultiLanguageUtils.Resources.ErrorIncorrectIncomingParameters;
                }

                CardCSS = Model.CardCSSAsHTML();
                CardJS = Model.CardJSAsHTML();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = prevCulture;
            }
        }

        /// <summary>
        /// открытие формы в режиме добавления
        /// </summary>

        private string resultTemplate =
    @"    <script>
        jQuery().ready(Asyst.Workspace.openEntityDialog('{0}', '{1}', null, function () {{Asyst.Workspace.currentFormClose(); }}, JSON.parse('{2}'), null));
        $('#{0}Modalnew').parent().on('hidden', function () {{Asyst.Workspace.currentFormClose(); }});
    </script>";
    }
}
