/*
 * Builds the main admin menu page. After the common user and license check, only functional
 * administrators see two link lists: owned entities and system entities, each sorted by localized
 * list title. Other users get an error alert in Body. When showadmin=true is in the request, the
 * page uses the admin master page, and links in the first list keep the flag.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Threading;
using PMPractice.Db;
using PMPractice.Db.Meta;

namespace GALTARIA
{
    /// <summary>
    /// Главная страница приложения
    /// </summary>
    public partial class _default : BasePage
    {
        /// <summary>
        /// Страница отображается в мастер-странице для редактирования системы
        /// </summary>
        protected bool IsShowAdmin
        {
            // Request.Params covers the query string, form fields, cookies and server variables;
            // the comparison with true is exact and case-sensitive.
            get { return Request.Params["showadmin"] == "true"; }
        }

        /// <summary>
        /// The master page can only be switched in PreInit, before the control tree is built.
        /// </summary>
        protected void Page_PreInit(object sender, EventArgs e)
        {
            if (IsShowAdmin)
            {
                MasterPageFile = "~/Admin.Master";
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            var oldCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                MultiLanguageUtils.Init(this.Context, Session);
                var title = Model.Title;
                // A non-empty result is error markup to show as the page body, so rendering stops
                // there.
                Body = CommonUserAndLicenseCheck();
                if (!string.IsNullOrEmpty(Body))
                {
                    return;
                }
                if (!User.IsFunctionalAdministrator)
                {
                    Body = "<div class='alert alert-error'>" + MultiLanguageUtils.Resources.UserNotFA + "</div>";
                    return;
                }
                var builder = new StringBuilder();
                builder.AppendLine("<ul class=\"nav nav-list\" style=\"float: left; margin: 0px 100px 10px 0px\">");
                builder.AppendLine("<li class=\"nav-header\" style=\"font-size: 16px;\">" + MultiLanguageUtils.Resources.Entities + "</li>");
                // First list takes entities whose owner is not the empty string; the second list
                // takes those whose owner is empty. Both exclude system entities and keep only
                // kind Entity, so each entity appears in at most one list.
                foreach (var entity in Model.Entities.Where(item => (item.EntityOwner != "") && !item.IsSystem).OrderBy(item => MultiLanguageUtils.TryThreadCultureString(item.ListTitle)))
                {
                    if (entity.Kind == EntityKind.Entity)
                    {
                        builder.Append("<li>");
                        // showadmin is appended so that the browse page also opens with the admin
                        // master page.
                        builder.Append("<a href='/asyst/browse/" + entity.Name + (IsShowAdmin ? "?showadmin=true" : string.Empty) + "'>");
                        builder.Append("<i class=\"icon-list-alt\"></i>");
                        builder.Append(HttpUtility.HtmlEncode(MultiLanguageUtils.TryThreadCultureString(entity.ListTitle)));
                        builder.Append("</a>");
                        builder.Append("</li>");
                        builder.AppendLine();
                    }
                }
                builder.AppendLine("</ul>");

                builder.AppendLine("<ul class=\"nav nav-list\" style=\"margin: 30px 0px 10px 0px\">");
                builder.AppendLine("<li class=\"nav-header\" style=\"font-size: 16px;\">" + MultiLanguageUtils.Resources.SystemEntities + "</li>");
                foreach (var entity in Model.Entities.Where(item => (item.EntityOwner == "") && !item.IsSystem).OrderBy(item => MultiLanguageUtils.TryThreadCultureString(item.ListTitle)))
                {
                    if (entity.Kind == EntityKind.Entity)
                    {
                        builder.Append("<li>");
                        builder.Append("<a href='/asyst/browse/" + entity.Name + "'>");
                        builder.Append("<i class=\"icon-list-alt\"></i>");
                        builder.Append(HttpUtility.HtmlEncode(MultiLanguageUtils.TryThreadCultureString(entity.ListTitle)));
                        builder.Append("</a>");
                        builder.Append("</li>");
                        builder.AppendLine();
                    }
                }
                builder.AppendLine("</ul>");

                Body = builder.ToString();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }
    }
}
