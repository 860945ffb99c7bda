/*
 * Renders a page where a functional administrator marks which items of one entity record are
 * required, recommended or hidden in its local profile: fields, form elements, roles, documents,
 * points and phases. Page_Load checks the user and license and reads the entity and record id from
 * the query string. It then loads the saved profile items, the record data and its access rules,
 * and calls BuildTable. BuildTable writes section headers and calls AddRow once per item. AddRow
 * matches each item against the saved entries and the access rules to pick its default label and
 * selected mode. JSString passes the entity and record ids to the page script.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using PMPractice.Db;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web;
using System.Web.UI.HtmlControls;
using PMPractice.Db.Web.Access;

namespace GALTARIA
{
  /// <summary>
  /// Страница управления пофилем.
  /// </summary>
  public partial class ProfilePage : BasePage
  {
    /// <summary>
    /// Сущность.
    /// </summary>
    public Entity Entity;

    /// <summary>
    /// Идентификатор.
    /// </summary>
    public object Id;

    /// <summary>
    /// Элементы профиля.
    /// </summary>
    public List<LocalProfile> ProfileItems;

    /// <summary>
    /// Доступ.
    /// </summary>
    public EntityAccess EntityAccess;

    /// <summary>
    /// Разметка таблицы.
    /// </summary>
    public string ttTable;

    /// <summary>
    /// Свойство содержащее JavaScript код страницы.
    /// </summary>
    public string JSString { get; set; }

    protected void Page_Load(object sender, EventArgs e)
    {
      // The thread culture is saved here and restored in finally, so any culture set while loading
      // does not outlast this method on the thread.
      var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
      try
      {
        MultiLanguageUtils.Init(Context, Session);
        // A non-empty result is the page body to show instead, and loading stops there.
        Body = CommonUserAndLicenseCheck();
        if (!string.IsNullOrEmpty(Body))
        {
          return;
        }
        JSString = string.Empty;

        // Both entity and id are required; a missing value throws ArgumentException naming it.
        if (string.IsNullOrEmpty(Request["entity"]))
        {
          throw new ArgumentException("entity");
        }
        Entity = Model.Entities.Find(Request["entity"]);
        JSString += "var entityId = '" + Entity.Id + "';";

        if (string.IsNullOrEmpty(Request["id"]))
        {
          throw new ArgumentException("id");
        }
        Id = Request["id"];
        long numericId;
        // A numeric id becomes a JavaScript number and any other id a quoted, escaped string; for
        // example, "42" gives var dataId = 42; and "A-1" gives var dataId = "A-1";.
        JSString += "var dataId = " + (long.TryParse(Id.ToString(), out numericId)
                                         ? numericId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                         : HttpUtility.JavaScriptStringEncode(Id.ToString(), true)) + ";";
        // Profile items are loaded into a list once, and BuildTable searches this list for every
        // row.
        ProfileItems = LocalProfile.Get(Session, Entity, Id).ToList();
        IDictionary<string, object> entityData = EntityHelper.GetEntityData(Session, Entity, Id, false);
        AddAccountAndLangData(entityData);
        // The access rules depend on the record's current phase, read from ActivityPhaseId in its
        // data; AddRow later reads their DefaultItems and RuleItems.
        EntityAccess = new EntityAccess(Entity, DbUtility.DbToInt(entityData["ActivityPhaseId"]), Session, entityData);
        ttTable = BuildTable();
      }
      finally
      {
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
      }
    }

    /// <summary>
    /// Добавление строки.
    /// </summary>
    /// <param name="sb">Результат.</param>
    /// <param name="itemType">Тип элемента.</param>
    /// <param name="id">Идентификатор элемента.</param>
    /// <param name="item">Элемент.</param>
    /// <param name="title">Подпись элемента.</param>
    private void AddRow(StringBuilder sb, string itemType, string id, LocalProfile item, string title)
    {
      string defaultProfileValue = "";
      // An item-specific rule wins over the default entry. Both are matched on the type string and
      // id, so the id format must be the same one BuildTable passes.
      AccessItem defaultItem = EntityAccess.DefaultItems.FirstOrDefault(i => i.ItemType.ToJSString() == itemType && i.ItemId == id);
      AccessItem accessItem = EntityAccess.RuleItems.FirstOrDefault(i => i.ItemType.ToJSString() == itemType && i.ItemId == id) ?? defaultItem;
      // This label becomes the tooltip and, when no profile entry exists, the visible text. With
      // no rule at all it is Recommended. Hidden is chosen only when every role is invisible
      // (vacuously true with no roles) and both defaults are invisible too.
      if (accessItem == null)
      {
        defaultProfileValue = MultiLanguageUtils.Resources.LocalProfileRecommended;
      }
      else if (accessItem.IsRequired)
      {
        defaultProfileValue = MultiLanguageUtils.Resources.LocalProfileRequired;
      }
      else if (accessItem.Roles.All(i => !i.IsVisible) && !accessItem.RoleDefaultIsVisible && !accessItem.DefaultIsVisible)
      {
        defaultProfileValue = MultiLanguageUtils.Resources.LocalProfileHidden;
      }
      else
      {
        defaultProfileValue = MultiLanguageUtils.Resources.LocalProfileRecommended;
      }
      // Element ids are the item type plus id, prefixed chk, cg and cb, and processItem receives
      // the same type and id, so the script can find a row's controls; for example, type field
      // with id abc gives chkfieldabc.
      sb.AppendLine("    <tr id='" + itemType + id + "'>");
      sb.AppendLine("        <td><span class='tree-item'>" + HttpUtility.HtmlEncode(title) + "</span></td>");
      // A saved profile entry checks the box and shows the mode list; without one the list is
      // hidden and the default label is shown beside the box.
      var checkedAttribute = item == null ? string.Empty : " checked ";
      // Non-administrators see the checkbox and list disabled.
      string disabledAdmin = User.IsFunctionalAdministrator ? string.Empty : " disabled ";
      sb.AppendLine("        <td><input id='chk" + itemType + id + "' type='checkbox' " + checkedAttribute + disabledAdmin + " onclick='processItem(\"" + itemType + "\", \"" + id + "\")' rel='tooltip' title='" + defaultProfileValue + "'>&nbsp;&nbsp;" +
                      "<span class='access-rights'>" +
                      (item == null ? defaultProfileValue : string.Empty) + 
                      "</span>");
      sb.AppendLine("            <span class='control-group' id='cg" + itemType + id + "' " + (item == null ? "style='display:none'" : string.Empty) + ">");
      sb.AppendLine("                <span class='controls' >");
      sb.AppendLine("                    <select class='chzn-select' id='cb" + itemType + id + "' " + disabledAdmin + "data-placeholder='" + MultiLanguageUtils.Resources.LocalProfileMode + "' onchange='processItem(\"" + itemType + "\", \"" + id + "\")'>");
      // Option values 1, 2 and 3 correspond to Required, Recommended and Hidden, and the saved
      // value is preselected.
      sb.AppendLine("                        <option value='1'" + (item != null && item.Value == LocalProfileValue.Required ? " selected" : string.Empty) + ">" + MultiLanguageUtils.Resources.LocalProfileRequired + "</option>");
      sb.AppendLine("                        <option value='2'" + (item != null && item.Value == LocalProfileValue.Recommended ? " selected" : string.Empty) + ">" + MultiLanguageUtils.Resources.LocalProfileRecommended + "</option>");
      sb.AppendLine("                        <option value='3'" + (item != null && item.Value == LocalProfileValue.Hidden ? " selected" : string.Empty) + ">" + MultiLanguageUtils.Resources.LocalProfileHidden + "</option>");
      sb.AppendLine("                    </select>");
      sb.AppendLine("                </span>");
      sb.AppendLine("            </span>");
      sb.AppendLine("        </td>");
      sb.AppendLine("    </tr>");
    }

    /// <summary>
    /// Построение таблицы.
    /// </summary>
    /// <returns>Таблица.</returns>
    protected string BuildTable()
    {
      // Without an entity no table is built, and null is returned.
      if (Entity == null)
      {
        return null;
      }
      StringBuilder sb = new StringBuilder();
      sb.AppendLine("<col width='200'/>");
      sb.AppendLine("<thead>");
      sb.AppendLine("   <tr>");
      sb.AppendLine("        <th>" + MultiLanguageUtils.Resources.AMElements + "</th>");
      sb.AppendLine("        <th>" + MultiLanguageUtils.Resources.AMAccess + "</th>");
      sb.AppendLine("    </tr>");
      sb.AppendLine("</thead>");

      sb.AppendLine("<tbody>");
      sb.AppendLine("    <tr class='tree-element-row'>");
      sb.AppendLine("        <td colspan='2'><span class='tree-element'>" + MultiLanguageUtils.Resources.AMFields + "</span></td>");
      sb.AppendLine("    </tr>");
      // Only visible, non-computed columns are listed, sorted by culture title. SingleOrDefault
      // throws if more than one saved entry matches, so each item may have at most one. The Guid
      // parse runs only on entries already of Field type.
      foreach (var field in Entity.GetColumns(true).Where(item => item.IsVisible && !item.IsComputed).OrderBy(item => item.CultureTitle))
      {
        LocalProfile item = ProfileItems.SingleOrDefault(i => i.ItemType == AccessItemType.Field && field.Id.Equals(new Guid(i.ItemId)));
        // Field and form-element ids use the Guid "N" format (32 hex digits, no hyphens), which
        // AddRow also compares against access items.
        AddRow(sb, "field", field.Id.ToString("N"), item, MultiLanguageUtils.TryThreadCultureString(field.Title));
      }
      // Access-managed elements of every form bound to this entity are listed under the fields
      // header, titled as form\element.
      foreach (var form in Model.Forms.Where(i => i.Entity.Id == Entity.Id))
      {
        foreach (var element in form.Elements.Where(i => i.IsAccessManaged))
        {
          LocalProfile item = ProfileItems.SingleOrDefault(i => i.ItemType == AccessItemType.FormElement && element.Id.Equals(new Guid(i.ItemId)));
          AddRow(sb, "formElement", element.Id.ToString("N"), item, MultiLanguageUtils.TryThreadCultureString(form.ToString()) +"\\"+element.CultureTitle);
        }
      }
      sb.AppendLine("    <tr class='tree-element-row'>");
      sb.AppendLine("        <td colspan='2'><span class='tree-element'>" + MultiLanguageUtils.Resources.AMRoles + "</span></td>");
      sb.AppendLine("    </tr>");
      // Roles are sorted by name and matched by the string form of their id.
      foreach (Role role in Entity.GetRoles(true).OrderBy(item => item.Name))
      {
        LocalProfile item = ProfileItems.SingleOrDefault(i => i.ItemType == AccessItemType.Role && i.ItemId == role.Id.ToString());
        AddRow(sb, "role", role.Id.ToString(), item, MultiLanguageUtils.TryThreadCultureString(role.Name));
      }
      sb.AppendLine("    <tr class='tree-element-row'>");
      sb.AppendLine("        <td colspan='2'><span class='tree-element'>" + MultiLanguageUtils.Resources.AMDocuments + "</span></td>");
      sb.AppendLine("    </tr>");

      // Document ids are compared as decimal strings, so 15 matches an ItemId of "15"; the
      // DataTable is disposed after the loop.
      using (var documents = Session.DAO.GetDocumentsByEntity(Entity.Id))
      {
        foreach (DataRow row in documents.Rows)
        {
          long id = DbUtility.DbToLong(row["DocumentId"]);
          LocalProfile item = ProfileItems.SingleOrDefault(i => i.ItemType == AccessItemType.Document && i.ItemId == id.ToString());
          AddRow(sb, "document", id.ToString(), item, DbUtility.DbToString(row["Name"]));
        }
      }
      sb.AppendLine("    <tr class='tree-element-row'>");
      sb.AppendLine("        <td colspan='2'><span class='tree-element'>" + MultiLanguageUtils.Resources.AMPoints + "</span></td>");
      sb.AppendLine("    </tr>");
      string phaseTitle = string.Empty;
      using (var points = Session.DAO.GetPointTemplateData(Entity.Id))
      {
        foreach (DataRow row in points.Rows)
        {
          long id = DbUtility.DbToLong(row["PointTemplateId"]);
          var tempPhaseTitle = DbUtility.DbToString(row["PhaseName"]);
          // A phase sub-header is written whenever the phase name differs from the previous row's,
          // so one phase's points form a single group only if they arrive together. Because
          // phaseTitle starts empty, a first row with an empty phase name gets no header.
          if (phaseTitle != tempPhaseTitle)
          {
            phaseTitle = tempPhaseTitle;
            sb.AppendLine("    <tr class='tree-element-row'>");
            sb.AppendLine("        <td colspan='2'><span class='tree-element' style='padding: 50px'>" + HttpUtility.HtmlEncode(tempPhaseTitle) + "</span></td>");
            sb.AppendLine("    </tr>");
          }
          LocalProfile item = ProfileItems.SingleOrDefault(i => i.ItemType == AccessItemType.Point && i.ItemId == id.ToString());
          AddRow(sb, "point", id.ToString(), item, DbUtility.DbToString(row["Name"]));
        }
      }
      sb.AppendLine("    <tr class='tree-element-row'>");
      sb.AppendLine("        <td colspan='2'><span class='tree-element'>" + MultiLanguageUtils.Resources.ASPXPhases + "</span></td>");
      sb.AppendLine("    </tr>");
      // Phases are loaded for this record's id in the current language, unlike the sections above,
      // which are loaded by entity.
      using (var table = Session.DAO.GetActivityPhases(Id, MultiLanguageUtils.CurrentLanguage))
      {
        foreach (DataRow row in table.Rows)
        {
          long id = DbUtility.DbToLong(row["ActivityPhaseId"]);
          LocalProfile item = ProfileItems.SingleOrDefault(i => i.ItemType == AccessItemType.Phase && i.ItemId == id.ToString());
          AddRow(sb, "phase", id.ToString(), item, DbUtility.DbToString(row["Name"]));
        }
      }
      return sb.ToString();
    }
  }
}
