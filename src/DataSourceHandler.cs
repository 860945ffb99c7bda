/*
 * Resolves one metadata item from the route values (a source kind, an owner name and an element
 * name) and writes that item's data to the response as JSON. Process looks the item up in the
 * model according to the source kind: an entity or one of its fields or roles, a form element, a
 * page element, or a view. GetDataTable then picks a data source by the item's runtime type and
 * returns null when nothing matched. When the isPicklist header is set, the table is reshaped into
 * a value/name tree; otherwise it is written as a plain table.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using PMPractice.Db;
using PMPractice.Db.Meta.Model;
using System.Collections.Generic;
using PMPractice.Db.Web;

namespace GALTARIA
{
	public partial class DataSourceHandler : BaseHandler
	{
		public override void Process(HttpContext context)
		{
			context.Response.ContentType = "application/json";
			string source = Convert.ToString(RouteData.Values["source"]);
			string elName = Convert.ToString(RouteData.Values["name"]);
			string elementName = Convert.ToString(RouteData.Values["element"]);

			// The header value goes through DbUtility.DbToBoolean, and its result picks the
			// picklist output branch further down.
			bool isPicklist = DbUtility.DbToBoolean(context.Request.Headers["isPicklist"]);
            
			object item = null;
		
			if (source == "entity")
			{
				Entity ent = Model.Entities.Find(elName);
				// An empty element name, or the literal text "null" or "undefined", selects the
				// whole entity, which GetDataTable turns into the entity's select query.
				if (String.IsNullOrEmpty(elementName) || String.Equals(elementName, "null") || String.Equals(elementName, "undefined"))
				{
					item = ent;
				}
				else if (ent != null)
				{
					item = ent.FindField(elementName, true);
				}
				if (item == null && ent != null)
				{
					// Fields are searched first, then roles; an unknown entity leaves no item.
					item = ent.Roles.Find(elementName, true);
				}
			}
			else if (source == "form")
			{
				Form form = Model.Forms.Find(elName);
				if (form != null)
				{
					item = form.Elements.Find(elementName, true);
				}
			}
			else if (source == "page")
			{
				Page page = Model.Pages.Find(elName);
				if (page != null)
				{
					// SingleOrDefault throws if two elements share the name, and the master page
					// is searched only when the page itself has no match.
					item = page.Elements.SingleOrDefault(i => i.Name == elementName);
					if (item == null && page.MasterPage != null)
						item = page.MasterPage.Elements.SingleOrDefault(i => i.Name == elementName);
				}
			}
			else if (source == "view")
			{
				item = Model.Views.Find(elName);
			}
			// The using statement accepts a null table, which is what an unmatched item produces.
			using (DataTable dataTable = GetDataTable(item, Session, Data))
			{
				// Picklist shaping needs a real table, so a null table always takes the plain
				// writer.
				if (!isPicklist || dataTable == null)
				{
					WebUtils.WriteDataTableToResponse(context.Response, dataTable);
				}
				else
				{
					string valueField = null;
					string nameField = null;
					if (item is MetaProperty)
					{
						valueField = (item as MetaProperty).PicklistValueField;
						nameField = (item as MetaProperty).PicklistNameField;
					}
					// Without configured picklist fields the first two columns are used; for
					// example, columns Id and Title give valueField "Id" and nameField "Title".
					// This means such a table needs at least two columns.
					if (String.IsNullOrEmpty(valueField))
						valueField = dataTable.Columns[0].ColumnName;
					if (String.IsNullOrEmpty(nameField))
						nameField = dataTable.Columns[1].ColumnName;
					context.Response.Write(JsonHelper.Serialize(DbUtility.TryMakeTree(dataTable, valueField, nameField, false)));
				}
			}
		}

		/// <summary>
		/// Tests the item's runtime type in the order shown and delegates to that type's own data
		/// source; an item of any other type yields null.
		/// </summary>
		private DataTable GetDataTable(object item, DbSession session, IDictionary<string, object> context)
		{
			if (item == null)
			{
				return null;
			}
			else if (item is Entity)
			{
				return Session.DAO.GetEntitySelectQuery(item as Entity, true, false, true, false);
			}
			else if (item is MetaProperty)
			{
				return (item as MetaProperty).GetDataSource(session, context);
			}
			else if (item is PageElement)
			{
				return (item as PageElement).GetDataSource(session, context);
			}
            else if (item is Role)
            {
                return (item as Role).GetDataSource(session, context);
            }
            else if (item is View)
            {
                return (item as View).Select(Session, Data);
            }
			return null;
		}
	}
}
