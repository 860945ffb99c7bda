/*
 * Builds an ASP.NET page that shows and edits access rights for one model entity, chosen by the
 * entity, phase and rule query parameters. Page_Load validates the user, resolves the entity,
 * phase and rule, loads review cycles, roles and the matching access items, and serialises them
 * into the jsData script block. It then calls BuildTable, which renders one row per field, form
 * element, role, document, point template and phase through AddRow. For items that have custom
 * settings, AddRow uses GetRightsText to summarise them. The Reviews and Roles dictionaries filled
 * early in Page_Load are the lookup tables that these later steps read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using PMPractice.Db;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web.Access;
using Rule = PMPractice.Db.Meta.Model.Rule;
using System.Threading;
using System.Web;
using System.Globalization;

namespace GALTARIA
{
	/// <summary>
	/// Page state is kept in public fields and properties so the markup can render them; most stay
	/// null when Page_Load returns early.
	/// </summary>
	public class AccessMatrixPage : BasePage
	{
        /// <summary>
        /// Link text shown by AddRow for items that have no stored access settings.
        /// </summary>
        public String DefaultRightsText = MultiLanguageUtils.Resources.AMDefaultRights;
		/// <summary>
		/// Review cycle id to name for the current entity, filled in Page_Load; GetRightsText shows
		/// a review label only for ids found here.
		/// </summary>
		public Dictionary<Int64, String> Reviews = new Dictionary<Int64, String>();
		/// <summary>
		/// Role id to name across every entity in the model; Add throws if two entities share a
		/// role id, and the Roles[...] lookups below need every referenced RoleId to be present.
		/// </summary>
		public Dictionary<Int64, String> Roles = new Dictionary<Int64, String>();

        protected readonly String ShowAdminParam = "showadmin";

		public String EntityListHtml { get; set; }
		public String CurrentEntityHtml { get; set; }
		public String PhaseListHtml { get; set; }
		public String CurrentPhaseHtml { get; set; }
        public String RuleListHtml { get; set; }
        public String CurrentRuleHtml { get; set; }
		public String TableHtml { get; set; }

        public Entity Entity;
		public List<Entity> entities = new List<Entity>();
		public Int64 PhaseId;
		public String RoleId;
		public Int64 RuleId;
        public String reviewHtml;
        public String entitySelectHtml;
		public String jsData;
		public EntityAccess Access;
		public AccessItemList AccessItems;
		public AccessRuleCollection rules;

		/// <summary>
		/// True only when the request value for the admin parameter is exactly "true"; any other
		/// value or none means normal mode.
		/// </summary>
		protected bool IsAdminMode()
		{
            return Context.Request[ShowAdminParam] != null && Context.Request[ShowAdminParam] == "true";
		}

		/// <summary>
		/// Query-string fragment appended to every generated link, so admin mode survives
		/// navigation between entities, phases and rules.
		/// </summary>
		protected string ShowAdminString
		{
			get { return (ShowAdminParam + "=true"); }
		}
 
        /// <summary>
        /// The master page can only be switched in PreInit, so admin requests get the admin layout
        /// before any content is built.
        /// </summary>
        protected void Page_PreInit(object sender, EventArgs e)
        {
            if (Request.Params["showadmin"] == "true")
            {
                MasterPageFile = "~/Admin.Master";
            }
        }


		/// <summary>
		/// Returns early, leaving the table and script data unset, if the license check fails, if a
		/// non-administrator asks for admin mode, or if no valid entity is given.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
            // The thread culture is captured here and restored in the finally block, so any
            // culture set by MultiLanguageUtils.Init or later code does not outlive the request.
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            try
            {
                MultiLanguageUtils.Init(Context, Session);

                // A non-empty Body means the shared check already produced the page content, such
                // as an error, so nothing else is built.
                Body = CommonUserAndLicenseCheck();

                if (!String.IsNullOrEmpty(Body))
                {
                    return;
                }

                if (IsAdminMode() && !User.IsFunctionalAdministrator)
                {
                    Body = "<div class='alert alert-error'>" + MultiLanguageUtils.Resources.UserNotFA + "</div>";
                    return;
                }

                // Only entities flagged for the access matrix, sorted by localised title, feed the
                // menu, the select options and the list later serialised to Entities.
                foreach (Entity crtEntity in Model.Entities.Where(i => i.IsAccessMatrixVisible).OrderBy(item => item.CultureTitle))
                {
                    EntityListHtml += "<li><a href='AccessMatrix.aspx?entity=" + crtEntity.Name + (IsAdminMode() ? "&" + ShowAdminString : String.Empty) + "'>" + HttpUtility.HtmlEncode(crtEntity.CultureTitle) + "</a></li>";
                    entitySelectHtml += "<option value='" + crtEntity.Name + "'>" + HttpUtility.HtmlEncode(crtEntity.CultureTitle) + "</option>";
                    entities.Add(crtEntity);
                }

                if (String.IsNullOrEmpty(Request["entity"]))
                {
                    CurrentEntityHtml = MultiLanguageUtils.Resources.AMSelectEntity;
                    return;
                }

                // An unknown entity name falls back to the same prompt as a missing one.
                Entity = Model.Entities.Find(Request["entity"]);
                if (Entity == null)
                {
                    CurrentEntityHtml = MultiLanguageUtils.Resources.AMSelectEntity;
                    return;
                }

                CurrentEntityHtml = HttpUtility.HtmlEncode(Entity.CultureTitle);

                // Without a phase parameter PhaseId stays 0, and the loop below then picks the
                // first phase row.
                if (String.IsNullOrEmpty(Request["phase"]))
                {
                    CurrentPhaseHtml = MultiLanguageUtils.Resources.AMSelectPhase;
                }
                else
                {
                    PhaseId = DbUtility.DbToLong(Request["phase"]);
                }

                using (DataTable dt = Session.DAO.GetActivityPhasesByEntity(Entity.Id))
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        long id = DbUtility.DbToLong(row["ActivityPhaseId"]);
                        string title = DbUtility.DbToString(row["Name"]);
                        // Example: rows with ids 5 and 7 and no phase parameter give PhaseId 5 and
                        // its title; phase=7 keeps 7. A phase id not in the rows keeps that id,
                        // but CurrentPhaseHtml is never set for it.
                        if (PhaseId == 0)
                        {
                            PhaseId = id;
                        }
                        if (PhaseId == id)
                        {
                            CurrentPhaseHtml = HttpUtility.HtmlEncode(title);
                        }
                        PhaseListHtml += "<li><a href='AccessMatrix.aspx?entity=" + Entity.Name + "&phase=" + id + (IsAdminMode() ? "&" + ShowAdminString : String.Empty) + "'>" + HttpUtility.HtmlEncode(title) + "</a></li>";
                    }
                    // An entity with no phases is forced to phase 0 with a single fixed-label
                    // entry, so the rule and access lookups below still get a phase.
                    if (dt.Rows.Count == 0)
                    {
                        PhaseId = 0;
                        CurrentPhaseHtml = "Без фазы";
                        PhaseListHtml += "<li><a href='AccessMatrix.aspx?entity=" + Entity.Name + "&phase=" + PhaseId + (IsAdminMode() ? "&" + ShowAdminString : String.Empty) + "'>Без фазы</a></li>";
                    }
                }

                using (DataTable dt = Session.DAO.GetReviewCycleInfo(Entity.Id))
                {
                    // The leading empty option lets the deselectable review selects show "no
                    // review".
                    reviewHtml += "<option></option>";
                    foreach (DataRow row in dt.Rows)
                    {
                        long id = DbUtility.DbToLong(row["ReviewCycleId"]);
                        string title = DbUtility.DbToString(row["Name"]);

                        reviewHtml += "<option value='" + id + "'>" + HttpUtility.HtmlEncode(title) + "</option>";
                        Reviews.Add(id, title);
                    }
                }

                foreach (Entity modelEntity in Model.Entities)
                {
                    foreach (Role r in modelEntity.Roles)
                        Roles.Add(r.Id, r.Name);
                }

                // Rules are loaded for the resolved phase, so the rule menu and the RuleId lookup
                // depend on PhaseId being final at this point.
                rules = new AccessRuleCollection(Entity, PhaseId);
                rules.Refresh(Session);

                // With no rule parameter RuleId stays 0, which selects the default access items
                // below; otherwise the rule's name is taken from the loaded collection.
                if (String.IsNullOrEmpty(Request["rule"]))
                {
                    CurrentRuleHtml = "Все";
                }
                else
                {
                    RuleId = DbUtility.DbToLong(Request["rule"]);
                    CurrentRuleHtml = HttpUtility.HtmlEncode(rules.Items[RuleId].Name);
                }

                // The first link omits the rule parameter and so returns to the default view; the
                // remaining links are ordered by Position, then Name.
                RuleListHtml = "<li><a href='AccessMatrix.aspx?entity=" + Entity.Name + "&phase=" + PhaseId + (IsAdminMode() ? "&" + ShowAdminString : String.Empty) + "'>Все</a></li>";

                foreach (AccessRule rule in rules.OrderBy(r => r.Position).ThenBy(r => r.Name))
                {
                    RuleListHtml += "<li><a href='AccessMatrix.aspx?entity=" + Entity.Name + "&phase=" + PhaseId + "&rule=" + rule.Id + (IsAdminMode() ? "&" + ShowAdminString : String.Empty) + "'>" + HttpUtility.HtmlEncode(rule.Name) + "</a></li>";
                }

                Access = new EntityAccess(Entity, PhaseId, RuleId);

                // RuleId 0 shows the entity's default access items; any other id shows the items
                // of that rule.
                if (RuleId == 0)
                {
                    AccessItems = Access.DefaultItems;
                }
                else
                {
                    AccessItems = Access.RuleItems;
                }

                // jsData becomes JavaScript globals for the client editor; titles are escaped with
                // JavaScriptStringEncode, while names and ids are inserted as they are.
                jsData += "EntityId = '" + Entity.Id.ToString() + "';\n";
                jsData += "        EntityName = '" + Entity.Name + "';\n";
                jsData += "        EntityTitle = '" + HttpUtility.JavaScriptStringEncode(Entity.CultureTitle) + "';\n";
                jsData += "        PhaseId = " + PhaseId + ";\n";
                jsData += "        RuleId = '" + RuleId + "';\n";

                jsData += "        Entities = {};\n";
                foreach (Entity item in entities)
                {
                    // Entities are keyed by name, and each entry lists the entity's roles so the
                    // client can offer them; ids use the "N" format of 32 hex digits with no
                    // hyphens.
                    jsData += "        Entities['" + item.Name + "'] = {Id: '" + item.Id.ToString("N") +
                              "', Name: '" + item.Name + "', Title: '" + HttpUtility.JavaScriptStringEncode(item.CultureTitle) + "'";
                    jsData += ", Roles: [";
                    List<Role> roles = item.GetRoles(true);
                    bool first = true;
                    foreach (Role role in roles)
                    {
                        if (!first)
                        {
                            jsData += "            ,";
                        }
                        else
                        {
                            jsData += "\n            ";
                        }
                        jsData += "{Id: " + role.Id + ", Name: '" + HttpUtility.JavaScriptStringEncode(role.Name) + "'}\n";
                        first = false;
                    }
                    jsData += "        ]";
                    jsData += "};\n";
                }

                // The global Roles map covers every entity's roles, not only the current one,
                // because access items can refer to roles through parent entities.
                jsData += "        Roles = {}\n";
                foreach(KeyValuePair<Int64, String> item in Roles)
                {
                    jsData += "        Roles['" + item.Key + "'] = {Id: " + item.Key + ", Name: '" + HttpUtility.JavaScriptStringEncode(item.Value) + "'};\n";
                }

                jsData += "        Reviews = { };\n";
                foreach (KeyValuePair<Int64, String> item in Reviews)
                {
                    jsData += "        Reviews[" + item.Key + "] = {Id: " + item.Key + ", Name: '" + HttpUtility.JavaScriptStringEncode(item.Value) + "'};\n";
                }

                jsData += "        Items = {};\n";
                StringBuilder sb = new StringBuilder();
                foreach (AccessItem item in AccessItems)
                {
                    // Items are keyed by type code plus object id, so the same id under different
                    // item types gives separate entries.
                    string itemTypeCode = item.ItemType.ToJSString();
                    string itemObjectId = item.ItemId;

                    // Field and form element ids are rewritten into the hyphen-free "N" Guid form,
                    // the same form BuildTable uses for those rows' ids.
                    if (item.ItemType == AccessItemType.Field || item.ItemType == AccessItemType.FormElement)
                    {
                        itemObjectId = new Guid(item.ItemId).ToString("N");
                    }

                    sb.Append("        Items['" + itemTypeCode + (itemObjectId) + "'] = ");
                    sb.Append("{");
                    sb.Append("Id: " + item.Id);
                    sb.Append(", ItemType: '" + itemTypeCode + "'");
                    sb.Append(", ItemId: '" + itemObjectId + "'");
                    // bool.ToString gives "True"/"False", so lowering it yields valid JavaScript
                    // literals.
                    sb.Append(", IsRequired: " + item.IsRequired.ToString().ToLower());
                    sb.Append(", DefaultIsVisible: " + item.DefaultIsVisible.ToString().ToLower());
                    sb.Append(", DefaultIsReadonly: " + item.DefaultIsReadonly.ToString().ToLower());
                    sb.Append(", DefaultIsSeparate: " + item.DefaultIsSeparate.ToString().ToLower());
                    sb.Append(", DefaultReviewCycleId: " + item.DefaultReviewCycleId.ToString());
                    sb.Append(", RoleDefaultIsVisible: " + item.RoleDefaultIsVisible.ToString().ToLower());
                    sb.Append(", RoleDefaultIsReadonly: " + item.RoleDefaultIsReadonly.ToString().ToLower());
                    sb.Append(", RoleDefaultIsSeparate: " + item.RoleDefaultIsSeparate.ToString().ToLower());
                    sb.Append(", RoleDefaultReviewCycleId: " + item.RoleDefaultReviewCycleId.ToString());

                    bool allowMultipleItems = false;
                    // AllowSeparate is true only for a form element that is found in one of the
                    // entity's forms and is marked multiple; the first form holding the element
                    // decides, and other item types are always false.
                    if (item.ItemType == AccessItemType.FormElement)
                    {
                        List<Form> forms = item.Owner.Entity.Model.Forms.Where(i => i.Entity.Id == item.Owner.Entity.Id).ToList();
                        FormElement foundElement = null;
                        foreach (Form f in forms)
                        {
                            foundElement = f.Elements.Find(new Guid(item.ItemId), true);
                            if (foundElement != null) break;
                        }
                        allowMultipleItems = foundElement != null && foundElement.IsMultiple;
                    }
                    sb.Append(", AllowSeparate: " + allowMultipleItems.ToString().ToLower());

                    sb.Append(", Roles: {");
                    bool firstRole = true;
                    // Role keys are prefixed with the parent entity name when there is one, so the
                    // same role id reached through different parent entities gets distinct keys,
                    // for example ParentRole3 next to Role3.
                    foreach (AccessItemRole role in item.Roles)
                    {
                        if (!firstRole)
                        {
                            sb.Append(", ");
                        }
                        Entity parentEntity = null;
                        // An empty ParentEntityId means the role belongs directly to the item, so
                        // no parent prefix or parent fields are written.
                        if (role.ParentEntityId != Guid.Empty)
                        {
                            parentEntity = Model.Entities.Items[role.ParentEntityId];
                        }
                        jsData += "\n            ";
                        if (parentEntity != null)
                        {
                            sb.Append(parentEntity.Name);
                        }
                        sb.Append("Role" + role.RoleId);
                        sb.Append(": {");
                        sb.Append("Id: " + role.Id);
                        sb.Append(", RoleId: " + role.RoleId);
                        sb.Append(", RoleName: '" + HttpUtility.JavaScriptStringEncode(Roles[role.RoleId]) + "'");
                        if (parentEntity != null)
                        {
                            sb.Append(", ParentEntityId: '" + parentEntity.Id.ToString("N") + "'");
                            sb.Append(", ParentEntityName: '" + parentEntity.Name + "'");
                            sb.Append(", ParentEntityTitle: '" + HttpUtility.JavaScriptStringEncode(parentEntity.CultureTitle) + "'");
                        }
                        sb.Append(", IsVisible: " + role.IsVisible.ToString().ToLower());
                        sb.Append(", IsReadonly: " + role.IsReadonly.ToString().ToLower());
                        sb.Append(", ReviewCycleId: " + role.ReviewCycleId.ToString());

                        sb.Append("}");
                        firstRole = false;
                    }
                    // The first brace closes the Roles object and the next closes the item object
                    // opened above.
                    sb.Append("\n        }");


                    sb.Append("}\n");
                }
                jsData += sb.ToString();
                // The table is built last because BuildTable reads Entity, PhaseId, AccessItems,
                // Roles and Reviews, all set above.
                TableHtml = BuildTable();

            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
		}

		/// <summary>
		/// Builds a deselectable review-cycle select whose id and data attributes combine item
		/// type, item id and role id; the options come from reviewHtml, so it only has options once
		/// Page_Load has filled that.
		/// </summary>
		private string getReviewHtml(string itemType, string itemId, string roleId)
		{
			return "<select id='review_" + itemType + "_" + itemId + "_" + roleId + "' "
			     + "data-item='" + itemType + "' data-id='" + itemId + "' data-role='" + roleId + "' "
			     + "class='chzn-select-deselect' style='width:150px;' data-placeholder='Без запроса на изменение'>"
                 + reviewHtml
                 + "</select>\n";
		}

		/// <summary>
		/// Builds a select with three fixed options valued 0, 1 and 2, with the same id scheme as
		/// the review select but an access_ prefix.
		/// </summary>
		private string getAccessHtml(string itemType, string itemId, string roleId)
		{
			return "<select id='access_" + itemType + "_" + itemId + "_" + roleId + "' "
			     + "data-item='" + itemType + "' data-id='" + itemId + "' data-role='" + roleId + "' "
			     + "class='chzn-select' style='width:80px'>"
                 + "<option value='0'>Скрыть</option>"
                 + "<option value='1'>Чтение</option>"
                 + "<option value='2'>Правка</option>"
                 + "</select>\n";
		}

		/// <summary>
		/// Summarises an item's custom access as HTML: first required or optional, then one pre
		/// block per explicit role, then the defaults for other roles and for other users.
		/// </summary>
		private String GetRightsText(AccessItem item)
		{
			String html = "";
			if (item.IsRequired)
			{
				html += MultiLanguageUtils.Resources.AMRequired + ".   ";
			}
			else
			{
				html += MultiLanguageUtils.Resources.AMOptional + ".   ";
			}

			Boolean first = true;

			// Roles of the current entity sort first (key 0), then roles reached through other
			// parents grouped by parent id, then by role id.
			foreach (AccessItemRole role in item.Roles.OrderBy(i => (i.ParentEntityId == Entity.Id) ? 0 : 1).ThenBy(i => i.ParentEntityId).ThenBy(i => i.RoleId))
			{
				if (!first)
				{
					html += "</pre>&nbsp;<pre>";
				}
				else
				{
					html += "<pre>";
				}
				// Roles reached through a parent entity are shown as parent title, a backslash,
				// then the role name.
				if (role.ParentEntityId != Guid.Empty)
				{
					html += " " + HttpUtility.HtmlEncode(Model.Entities.Items[role.ParentEntityId].CultureTitle) + "\\";
				}
				html += HttpUtility.HtmlEncode(Roles[role.RoleId]);
				html += ": ";
				// Hidden takes precedence over read-only, and read-only over write, so a hidden
				// role shows the hide label whatever its read-only flag is.
				if (!role.IsVisible)
				{
					html += "<span class='label label-important'>" + MultiLanguageUtils.Resources.AMHide + "</span>";
				}
				else if (role.IsReadonly)
				{
					html += "<span class='label'>" + MultiLanguageUtils.Resources.AMRead + "</span>";
				}
				else
				{
					html += "<span class='label label-success'>" + MultiLanguageUtils.Resources.AMWrite + "</span>";
				}
				// A review label is added only for a positive id that is also a known review cycle
				// of this entity; other ids are left out without notice.
				if (role.ReviewCycleId > 0 && Reviews.ContainsKey(role.ReviewCycleId))
				{
					html += ",  " + MultiLanguageUtils.Resources.AMAgreement + ": <span class='label label-info'>" + HttpUtility.HtmlEncode(Reviews[role.ReviewCycleId]) + "</span>";
				}
				first = false;
			}
			// With no explicit roles the default-role line gets the plain roles label; otherwise
			// it is labelled as applying to the other roles.
			if (item.Roles.Count == 0)
			{
				html += MultiLanguageUtils.Resources.AMRoles + ":";
			}
			else
			{
				html += "</pre>&nbsp;<pre>" + MultiLanguageUtils.Resources.AMOtherRoles + ": ";
			}

			// The same hide, read, write precedence is applied to the role defaults.
			if (!item.RoleDefaultIsVisible)
			{
				html += "<span class='label label-important'>" + MultiLanguageUtils.Resources.AMHide + "</span>";
			}
			else if (item.RoleDefaultIsReadonly)
			{
				html += "<span class='label'>" + MultiLanguageUtils.Resources.AMRead + "</span>";
			}
			else
			{
				html += "<span class='label label-success'>" + MultiLanguageUtils.Resources.AMWrite + "</span>";
			}
			if (item.RoleDefaultReviewCycleId > 0 && Reviews.ContainsKey(item.RoleDefaultReviewCycleId))
			{
				html += ",  " + MultiLanguageUtils.Resources.AMAgreement + ": <span class='label label-info'>" + HttpUtility.HtmlEncode(Reviews[item.RoleDefaultReviewCycleId]) + "</span>";
			}


			// The last block covers users who have none of the listed roles and uses the item's
			// plain defaults.
			html += "</pre>&nbsp;<pre>" + MultiLanguageUtils.Resources.AMOtherUsers + ": ";
			if (!item.DefaultIsVisible)
			{
				html += "<span class='label label-important'>" + MultiLanguageUtils.Resources.AMHide + "</span>";
			}
			else if (item.DefaultIsReadonly)
			{
				html += "<span class='label'>" + MultiLanguageUtils.Resources.AMRead + "</span>";
			}
			else
			{
				html += "<span class='label label-success'>" + MultiLanguageUtils.Resources.AMWrite + "</span>";
			}
			if (item.DefaultReviewCycleId > 0 && Reviews.ContainsKey(item.DefaultReviewCycleId))
			{
				html += ",  " + MultiLanguageUtils.Resources.AMAgreement + ": <span class='label label-info'>" + HttpUtility.HtmlEncode(Reviews[item.DefaultReviewCycleId]) + "</span>";
			}
			html += "</pre>";

			return html;
		}

		/// <summary>
		/// A null item means no stored settings, so the row gets an unchecked box and the default
		/// text; otherwise the box is checked and the link shows GetRightsText. The row and
		/// checkbox ids are the item type joined to the id.
		/// </summary>
		private void AddRow(StringBuilder sb, string itemType, string id, AccessItem item, string title)
		{
			String functionName;
			sb.AppendLine("    <tr id='" + itemType + id + "'>");
			sb.AppendLine("        <td><span class='tree-item'>" + HttpUtility.HtmlEncode(title) + "</span></td>");
			if (item == null)
			{
				// The title is JavaScript-escaped because it is placed inside a quoted argument of
				// the inline onclick handler.
				functionName = "editItem(\"" + itemType + "\", \"" + id + "\", \"" + HttpUtility.JavaScriptStringEncode(title) + "\");";
				sb.AppendLine("        <td><input id='chk" + itemType + id + "' type='checkbox' onclick='checkItem(\"" + itemType + "\", \"" + id + "\")'>&nbsp;&nbsp;<a class='access-rights' href='#' onclick='" + functionName + "'>" + DefaultRightsText + "</a></td>");
			}
			else
			{
				functionName = "editItem(\"" + itemType + "\", \"" + id + "\", \"" + HttpUtility.JavaScriptStringEncode(title) + "\");";
				sb.AppendLine("        <td><input id='chk" + itemType + id + "' type='checkbox' checked  onclick='checkItem(\"" + itemType + "\", \"" + id + "\")'>&nbsp;&nbsp;<a class='access-rights custom' href='#' onclick='" + functionName + "'>" + GetRightsText(item) + "</a></td>");
			}
			sb.AppendLine("    </tr>");
		}

		/// <summary>
		/// Returns null when no entity is resolved. Otherwise it writes the table header and
		/// sections for fields, form elements, roles, documents, points grouped by phase, phases
		/// and phase rules, plus a row for adding a rule.
		/// </summary>
		protected string BuildTable()
		{
			if (Entity == null)
			{
				return null;
			}

			StringBuilder sb = new StringBuilder();
			sb.AppendLine("<col width='200'/>");

			sb.AppendLine("<thead>");
			sb.AppendLine("   <tr>");
			String colTitle = MultiLanguageUtils.Resources.AMAccess;
			sb.AppendLine("        <th>" + MultiLanguageUtils.Resources.AMElements + "</th>");
			sb.AppendLine("        <th>" + colTitle + "</th>");
			sb.AppendLine("    </tr>");
			sb.AppendLine("</thead>");

			sb.AppendLine("<tbody>");

			sb.AppendLine("    <tr class='tree-element-row'>");
			sb.AppendLine("        <td colspan='2'><span class='tree-element'>" + MultiLanguageUtils.Resources.AMFields + "</span></td>");
			sb.AppendLine("    </tr>");

			// Only visible, non-computed columns are listed, sorted by localised title.
			foreach (Column column in Entity.GetColumns(true).Where(item => item.IsVisible && !item.IsComputed).OrderBy(item => item.CultureTitle))
			{
				AccessItem item = AccessItems.GetFieldAccess(column);
				AddRow(sb, "field", column.Id.ToString("N"), item, column.CultureTitle);
			}

			// Form elements from every form of this entity are listed when they are
			// access-managed, titled as form, backslash, element.
			foreach (Form f in Model.Forms.Where(i => i.Entity.Id == Entity.Id))
			{
				foreach (FormElement fe in f.GetElementList().Where(i => i.IsAccessManaged))
				{
					AccessItem item = AccessItems.GetFormElementAccess(fe);
					AddRow(sb, "formElement", fe.Id.ToString("N"), item, f + "\\" + fe);
				}
			}

			sb.AppendLine("    <tr class='tree-element-row'>");
			sb.AppendLine("        <td colspan='2'><span class='tree-element'>" + MultiLanguageUtils.Resources.AMRoles + "</span></td>");
			sb.AppendLine("    </tr>");

			// Role rows use the plain numeric id, unlike fields and form elements, which use Guid
			// "N" strings.
			foreach (Role role in Entity.GetRoles(true).OrderBy(item => item.Name))
			{
				AccessItem item = AccessItems.GetRoleAccess(role);
				AddRow(sb, "role", role.Id.ToString(), item, role.Name);
			}

			sb.AppendLine("    <tr class='tree-element-row'>");
			sb.AppendLine("        <td colspan='2'><span class='tree-element'>" + MultiLanguageUtils.Resources.AMDocuments + "</span></td>");
			sb.AppendLine("    </tr>");

			using (DataTable dt = Session.DAO.GetDocumentsByEntity(Entity.Id))
			{
				foreach (DataRow row in dt.Rows)
				{
					long documentId = DbUtility.DbToLong(row["DocumentId"]);
					AccessItem item = AccessItems.GetDocumentAccess(documentId);
					AddRow(sb, "document", documentId.ToString(), item, DbUtility.DbToString(row["Name"]));
				}
			}

			sb.AppendLine("    <tr class='tree-element-row'>");
			sb.AppendLine("        <td colspan='2'><span class='tree-element'>" + MultiLanguageUtils.Resources.AMPoints + "</span></td>");
			sb.AppendLine("    </tr>");
			// Point rows get a phase heading each time PhaseName differs from the previous row, so
			// grouping relies on the row order: names A, A, B give two headings, and A, B, A give
			// three.
			String activityName = String.Empty;

			using (DataTable dt = Session.DAO.GetPointTemplateData(Entity.Id))
			{
				foreach (DataRow row in dt.Rows)
				{
					long pointTemplateId = DbUtility.DbToLong(row["PointTemplateId"]);
					AccessItem item = AccessItems.GetPointAccess(pointTemplateId);
					string newActivityName = DbUtility.DbToString(row["PhaseName"]);
					if (activityName != newActivityName)
					{
						activityName = newActivityName;
						sb.AppendLine("    <tr class='tree-element-row'>");
						sb.AppendLine("        <td colspan='2'><span class='tree-element' style='padding: 50px'>" + HttpUtility.HtmlEncode(activityName) + "</span></td>");
						sb.AppendLine("    </tr>");
					}
					AddRow(sb, "point", pointTemplateId.ToString(), item, DbUtility.DbToString(row["Name"]));
				}
			}

			sb.AppendLine("    <tr class='tree-element-row'>");
			sb.AppendLine("        <td colspan='2'><span class='tree-element'>" + MultiLanguageUtils.Resources.AMPhases + "</span></td>");
			sb.AppendLine("    </tr>");

			using (DataTable dt = Session.DAO.GetActivityPhasesByEntity(Entity.Id))
			{
				foreach (DataRow row in dt.Rows)
				{
					long activityId = DbUtility.DbToLong(row["ActivityPhaseId"]);
					AccessItem item = AccessItems.GetPhaseAccess(activityId);
					string name = DbUtility.DbToString(row["Name"]);
					AddRow(sb, "phase", activityId.ToString(), item, name);
				}
			}

			sb.AppendLine("    <tr class='tree-element-row'>");
			sb.AppendLine("        <td colspan='2'><span class='tree-element''>" + MultiLanguageUtils.Resources.AMMoveRules + "</span></td>");
			sb.AppendLine("    </tr>");

			// Existing move rules for the current entity and phase are listed, each with a delete
			// icon that passes its id to DeletePhaseRule.
			using (DataTable dt = Session.DAO.GetAccessPhaseRules(Entity.Id, PhaseId))
			{
				foreach (DataRow row in dt.Rows)
				{
					sb.AppendLine("    <tr id='addPhaseRule'>");
					sb.AppendLine("        <td colspan='2'>");
					sb.AppendLine("             <span class='tree-item'>" + HttpUtility.HtmlEncode(DbUtility.DbToString(row["Title"])));
					sb.AppendLine("                 <i class='icon-trash' onclick='DeletePhaseRule(" + DbUtility.DbToString(row["AccessPhaseRuleId"]) + ")' title='Удалить правило' style='cursor: pointer;'></i></span>");
					sb.AppendLine("        </td>");
					sb.AppendLine("    </tr>");
				}
			}

			sb.AppendLine("    <tr id='addPhaseRule'>");
			sb.AppendLine("        <td colspan='2'>");
			sb.AppendLine("            <span class='tree-item'><select id='addPhaseRuleSelect' class='chzn-select'>");
			// SingleOrDefault returns null when no rule type has this name and throws if more than
			// one does; with null the select is closed empty and no add button is shown.
			RuleType ruleType = Model.RuleTypes.SingleOrDefault(i => i.Name == "PhaseRules");
			if (ruleType != null)
			{
				foreach (Rule rule in ruleType.Rules)
				{
					sb.AppendLine("                <option value=" + rule.Id + ">" + HttpUtility.HtmlEncode(rule.Title) + "</option>");
				}

				sb.AppendLine("            </select>");
				// The add button appears only when the rule type has at least one rule to choose
				// from.
				if (ruleType.Rules.Count > 0)
				{
					sb.AppendLine("            <a class='btn btn-mini btn-success' href='#' onclick='AddPhaseRule($(\"#addPhaseRuleSelect\").val())'><i class='icon-plus icon-white'></i>" + MultiLanguageUtils.Resources.AMAddMoveRules + "</a>");
				}
			}
			else
				sb.AppendLine("            </select>");
			sb.AppendLine("            </span>");
			sb.AppendLine("        </td>");
			sb.AppendLine("    </tr>");
			return sb.ToString();
		}
	}
}
