/*
 * Renders stored forms and pages as HTML strings. FormBuilder.LoadData gathers a record's values,
 * from the form for an existing record or as a new record's defaults, and lays InitValues over
 * them. BootstrapFormBuilder then walks the form's elements recursively, making fieldsets of tab
 * sheets and groups, multi-selects of role fields, selects of picklist fields and text inputs of
 * the rest. PageBuilder writes the master page's elements before the page's own, each with its
 * content and, where its data source returns one, a table of rows queried with the user's account
 * values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using PMPractice.Db.Data;
using PMPractice.Db.Meta.Model;

namespace PMPractice.Db.Web
{
    /// <summary>
    /// Renders a form of a record as HTML: the record's values (or a new record's defaults, with
    /// InitValues, a JSON object, laid over them) in the form's elements.
    /// </summary>
    public abstract class FormBuilder
    {
        /// <summary>
        /// Subclasses choose the markup; LoadData and the properties set here are shared by all of
        /// them.
        /// </summary>
        protected FormBuilder(Form form, DbSession session, object id, User user)
        {
            Form = form;
            Session = session;
            Id = id;
            User = user;
        }

        public Form Form { get; private set; }
        public DbSession Session { get; private set; }
        public object Id { get; private set; }
        public User User { get; private set; }
        /// <summary>Initial values for the fields, a JSON object such as {"Name": "A"}.</summary>
        public string InitValues { get; set; }

        protected IDictionary<string, object> LoadData()
        {
            // A null Id means a new record, which gets the entity's default values.
            var data = Id == null
                ? EntityHelper.NewEntityData(Session, Form.Entity, true, null)
                : EntityHelper.GetFormData(Session, Form, Id) ?? new Dictionary<string, object>();
            // The JSON must deserialize to a dictionary; its keys overwrite the loaded values of
            // the same name, so {"Name": "A"} replaces the stored Name.
            if (!string.IsNullOrWhiteSpace(InitValues))
                foreach (var pair in (IDictionary<string, object>)JsonHelper.DeserializeJson(InitValues))
                    data[pair.Key] = pair.Value;
            return data;
        }

        /// <summary>The form; without its Save and Cancel buttons when noaction.</summary>
        public abstract string Render(bool noaction);
    }

    /// <summary>
    /// Produces Bootstrap 2 markup (form-horizontal, control-group, controls, form-actions).
    /// </summary>
    public class BootstrapFormBuilder : FormBuilder
    {
        public BootstrapFormBuilder(Form form, DbSession session, object id, User user) : base(form, session, id, user)
        {
        }

        public override string Render(bool noaction)
        {
            var data = LoadData();
            var html = new StringBuilder();
            html.AppendFormat("<form class='form-horizontal' id='{0}' data-form='{0}' data-entity='{1}' data-id='{2}'>",
                HttpUtility.HtmlAttributeEncode(Form.Name), HttpUtility.HtmlAttributeEncode(Form.Entity == null ? string.Empty : Form.Entity.Name), HttpUtility.HtmlAttributeEncode(Convert.ToString(Id) ?? "new"));
            html.AppendLine();
            foreach (var element in Form.Elements)
                RenderElement(html, element, data);
            // The button labels are English when the current language is "en", and in the other
            // language otherwise.
            if (!noaction)
                html.AppendLine("<div class='form-actions'><button type='submit' class='btn btn-primary'>" + HttpUtility.HtmlEncode(MultiLanguageUtils.CurrentLanguage == "en" ? "Save" : "Сохранить") + "</button> <button type='button' class='btn' data-action='cancel'>" + HttpUtility.HtmlEncode(MultiLanguageUtils.CurrentLanguage == "en" ? "Cancel" : "Отмена") + "</button></div>");
            html.AppendLine("</form>");
            return html.ToString();
        }

        /// <summary>
        /// The element's key is its FieldName, or its Name when FieldName is empty; that one key is
        /// used for the data lookup, the name and id attributes and the role match.
        /// </summary>
        private void RenderElement(StringBuilder html, FormElement element, IDictionary<string, object> data)
        {
            var title = HttpUtility.HtmlEncode(element.CultureTitle);
            var name = HttpUtility.HtmlAttributeEncode(string.IsNullOrEmpty(element.FieldName) ? element.Name : element.FieldName);
            // On forms that are not edit forms every control gets the disabled attribute.
            var readOnly = Form.IsEditForm ? string.Empty : " disabled";
            object value = null;
            if (data != null)
                data.TryGetValue(string.IsNullOrEmpty(element.FieldName) ? element.Name : element.FieldName, out value);
            // Tab sheets and groups recurse into their children with the same data, and Text
            // writes its content; every other type falls through to a labelled control.
            switch (element.ElementType)
            {
                case "TabSheet":
                case "Group":
                    html.AppendLine("<fieldset id='" + HttpUtility.HtmlAttributeEncode(element.Name) + "'><legend>" + title + "</legend>");
                    foreach (var child in element.Elements)
                        RenderElement(html, child, data);
                    html.AppendLine("</fieldset>");
                    return;
                case "Text":
                    html.AppendLine("<div class='form-text'>" + MultiLanguageUtils.ReplaceSubstring(element.Content) + "</div>");
                    return;
            }
            html.Append("<div class='control-group'><label class='control-label' for='" + name + "'>" + title + "</label><div class='controls'>");
            // An element is a role field when its key equals a role's Identifier plus "Id", the
            // same convention that EntityAccess.HoldsUser relies on.
            var role = Form.Entity == null ? null : Form.Entity.GetRoles(true).FirstOrDefault(r => r.Identifier + "Id" == (string.IsNullOrEmpty(element.FieldName) ? element.Name : element.FieldName));
            if (role != null)
            {
                // Only a non-string collection marks options as selected, compared as text; a
                // single scalar value selects nothing.
                var selected = value is IEnumerable && !(value is string) ? ((IEnumerable)value).Cast<object>().Select(DbUtility.DbToString).ToList() : new List<string>();
                html.Append("<select multiple name='" + name + "' id='" + name + "'" + readOnly + ">");
                using (var accounts = role.GetDataSource(Session, data))
                    foreach (DataRow row in accounts.Rows)
                    {
                        // Column 0 of the role's data source is the option value and column 1 its
                        // text.
                        var key = DbUtility.DbToString(row[0]);
                        html.Append("<option value='" + HttpUtility.HtmlAttributeEncode(key) + "'" + (selected.Contains(key) ? " selected" : string.Empty) + ">" + HttpUtility.HtmlEncode(DbUtility.DbToString(row[1])) + "</option>");
                    }
                html.Append("</select>");
            }
            else if (!string.IsNullOrEmpty(element.PicklistQuery))
            {
                // The leading empty option allows the field to be left without a choice.
                html.Append("<select name='" + name + "' id='" + name + "'" + readOnly + "><option value=''></option>");
                using (var items = element.GetDataSource(Session, data))
                    foreach (DataRow row in items.Rows)
                    {
                        // The value column is PicklistValueField or else the first column, and the
                        // text column is PicklistNameField or else the second (the first when
                        // there is only one): a query returning Id and Title with neither field
                        // set gives value Id and text Title.
                        var key = DbUtility.DbToString(row[string.IsNullOrEmpty(element.PicklistValueField) ? items.Columns[0].ColumnName : element.PicklistValueField]);
                        var text = DbUtility.DbToString(row[string.IsNullOrEmpty(element.PicklistNameField) ? items.Columns[items.Columns.Count > 1 ? 1 : 0].ColumnName : element.PicklistNameField]);
                        html.Append("<option value='" + HttpUtility.HtmlAttributeEncode(key) + "'" + (key == DbUtility.DbToString(value) ? " selected" : string.Empty) + ">" + HttpUtility.HtmlEncode(text) + "</option>");
                    }
                html.Append("</select>");
            }
            else
            {
                // Dates are shown as day.month.four-digit year; other values as DbToString gives
                // them. Elements that are not nullable get the required attribute.
                var text = value is DateTime ? ((DateTime)value).ToString("dd.MM.yyyy") : DbUtility.DbToString(value);
                html.Append("<input type='text' name='" + name + "' id='" + name + "' value='" + HttpUtility.HtmlAttributeEncode(text) + "'" + readOnly + (element.IsNullable ? string.Empty : " required") + "/>");
            }
            html.AppendLine("</div></div>");
        }
    }

    /// <summary>
    /// Renders a page: its title and elements (inside those of its master page); an element with
    /// a query shows its rows as a table, the query's @AccountId and @Account being the user's.
    /// </summary>
    public class PageBuilder
    {
        private readonly Page _page;
        private readonly DbSession _session;
        private readonly User _user;

        public PageBuilder(Page page, DbSession session, User user)
        {
            _page = page;
            _session = session;
            _user = user;
        }

        public string Render()
        {
            var html = new StringBuilder();
            // Keys are case-insensitive, and the same dictionary is passed to every element's data
            // source.
            var context = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "AccountId", _user.Id }, { "Account", _user.Account }, { "Lang", MultiLanguageUtils.CurrentLanguage } };
            html.AppendLine("<div class='page' id='" + HttpUtility.HtmlAttributeEncode(_page.Name) + "'>");
            html.AppendLine("<h1>" + HttpUtility.HtmlEncode(MultiLanguageUtils.ThreadCultureString(_page.Title)) + "</h1>");
            // The master page's elements come first, then the page's own.
            var elements = (_page.MasterPage == null ? Enumerable.Empty<PageElement>() : _page.MasterPage.Elements).Concat(_page.Elements);
            foreach (var element in elements)
            {
                html.AppendLine("<div class='page-element' id='" + HttpUtility.HtmlAttributeEncode(element.Name) + "'>");
                if (!string.IsNullOrEmpty(element.Title))
                    html.AppendLine("<h3>" + HttpUtility.HtmlEncode(MultiLanguageUtils.ThreadCultureString(element.Title)) + "</h3>");
                html.AppendLine(MultiLanguageUtils.ReplaceSubstring(element.Content));
                // When the data source returns null, only the element's title and content are
                // written.
                using (var table = element.GetDataSource(_session, context))
                    if (table != null)
                    {
                        html.Append("<table class='table'><tr>");
                        foreach (DataColumn column in table.Columns)
                            html.Append("<th>" + HttpUtility.HtmlEncode(column.ColumnName) + "</th>");
                        html.AppendLine("</tr>");
                        // Cells follow the query's column order, and each value is converted with
                        // DbToString and then HTML-encoded.
                        foreach (DataRow row in table.Rows)
                            html.AppendLine("<tr>" + string.Concat(row.ItemArray.Select(v => "<td>" + HttpUtility.HtmlEncode(DbUtility.DbToString(v)) + "</td>")) + "</tr>");
                        html.AppendLine("</table>");
                    }
                html.AppendLine("</div>");
            }
            html.AppendLine("</div>");
            return html.ToString();
        }
    }
}
