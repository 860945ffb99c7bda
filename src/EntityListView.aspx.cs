/*
 * Renders the list page for the entity named in the route. It runs the entity's display query and
 * builds a header with an add button, plus an HTML table, into Body. Columns that the entity
 * metadata marks as hidden are left out of both the header and the rows. The entity's display
 * field becomes a link to its auto form in view mode. A missing route value or an unknown entity
 * leaves Body empty.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Threading;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Exceptions;
using PMPractice.Db;

namespace GALTARIA
{
    /// <summary>
    /// Страница списка элементов сущности
    /// </summary>
    public partial class EntityListView : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Restored in finally so that a culture set by MultiLanguageUtils.Init does not stay
            // on the pooled thread.
            var oldCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                MultiLanguageUtils.Init(this.Context, Session);
                var builder = new StringBuilder();
                var viewName = RouteData.Values["entity"];
                if (viewName == null)
                {
                    Body = "";
                    return;
                }
                var entity = Model.Entities.Find(viewName.ToString());
                if (entity == null)
                {
                    Body = "";
                    return;
                }
                // The query result is disposed once the markup has been built.
                using (var data = Session.DAO.GetEntityDisplayQuery(entity))
                {
                    builder.AppendLine("<div id='header'>");

                    // Заголовок документа
                    builder.AppendLine("<h1 id='headerTitle'>" + HttpUtility.HtmlEncode(entity.ListTitle) + "</h1>");
                    builder.AppendLine("<div class='btn-group pull-right'>");
                    // Name and title are JavaScript-encoded for the string literal and then
                    // attribute-encoded, because the call sits inside an href attribute.
                    builder.AppendLine("<a class='btn' href='javascript:Asyst.Workspace.OpenEntityDialog(\"" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(entity.Name)) + "\", \"" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(entity.CultureTitle)) + "\")'><i class='icon-plus icon-white'></i>&nbsp;" + MultiLanguageUtils.Resources.Add + "</a>");
                    builder.AppendLine("</div>");
                    builder.AppendLine("</div>");

                    // Документы
                    builder.AppendLine("<table class=\"table view\">");

                    builder.AppendLine("<tr>");
                    foreach (DataColumn column in data.Columns)
                    {
                        // Header and cells use the same visibility test so that columns line up; a
                        // column with no metadata field is always shown, and its data caption is
                        // used as the header.
                        var metaField = entity.FindField(column.ColumnName, true);
                        if (metaField == null || metaField.IsVisible)
                        {
                            builder.Append("<th>");
                            if (metaField == null)
                                builder.Append(HttpUtility.HtmlEncode(column.Caption));
                            else
                                builder.Append(HttpUtility.HtmlEncode(metaField.CultureTitle));
                            builder.Append("</th>");
                        }
                    }
                    builder.AppendLine("</tr>");

                    foreach (DataRow r in data.Rows)
                    {
                        builder.Append("<tr>");
                        foreach (DataColumn column in data.Columns)
                        {
                            var metaField = entity.FindField(column.ColumnName, true);
                            if (metaField == null || metaField.IsVisible)
                            {
                                // The display field is matched by name ignoring case; its cell
                                // links to /asyst/{entity}/form/auto/{id}?mode=view using the
                                // row's id column.
                                var isDisplayField = metaField != null && String.Equals(metaField.Name, entity.EntityDisplayFieldName, StringComparison.OrdinalIgnoreCase);
                                builder.Append("<td>");
                                if (isDisplayField)
                                    builder.Append("<a href='/asyst/" + entity.Name + "/form/auto/" + r[entity.EntityIdFieldName] + "?mode=view'>");
                                else
                                    builder.Append("<span>");
                                // Null values give an empty cell and strings are HTML-encoded;
                                // other values such as numbers or dates are written through
                                // ToString in the current culture.
                                var value = r[column];
                                if (value is DBNull || value == null)
                                    value = "";
                                else if (value is string)
                                    value = HttpUtility.HtmlEncode((string)value);
                                builder.Append(value);
                                if (isDisplayField)
                                    builder.Append("</a>");
                                if (!isDisplayField)
                                    builder.Append("</span>");
                                builder.AppendLine("</td>");
                            }
                        }
                        builder.Append("</tr>");
                        builder.AppendLine();
                    }

                    builder.AppendLine("</table>");
                }
                Body = builder.ToString();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }
    }
}
