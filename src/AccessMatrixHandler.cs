/*
 * Adds, updates or deletes one access rule for an entity at a lifecycle phase, and returns that
 * rule as JSON. Process reads the request data, builds an EntityAccess and picks either its
 * default item list or the item list of one rule. It finds the item by Id, rewrites or removes it,
 * and saves the whole EntityAccess. GetItemJson turns the saved item back into the POST response.
 * IsRestrict uses the license state to decide which request methods are refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web.Access;

namespace GALTARIA
{
    /// <summary>
    /// Обработчик получения, установки и сброса правил доступа и видимости полей на фазах маршрутов жизненных циклов.
    /// </summary>
    public class AccessMatrixHandler : BaseHandler
    {
        public override Boolean IsRestrict(HttpContext context)
        {
            // Without a license only GET passes; POST, DELETE and every other method are reported
            // as restricted.
            if (this.currentLicense == LicenseRestrictType.No)
            {
                return context.Request.RequestType == "GET" ? false : true;
            }
            else
            {
                // With any other license state the base handler decides.
                return base.IsRestrict(context);
            }
        }

        public override void Process(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            // EntityId and PhaseId must be present; there is no fallback for either.
            Entity entity = this.Model.Entities[DbUtility.DbToGuid(this.Data["EntityId"])];
            Int64 phaseId = DbUtility.DbToLong(this.Data["PhaseId"]);
            // A missing RuleId stays 0, which selects the default items instead of the items of a
            // rule.
            Int32 ruleId = 0;
            if (this.Data.ContainsKey("RuleId"))
                ruleId = DbUtility.DbToInt(this.Data["RuleId"]);
            // A missing Id stays 0. If no item in the chosen list has that Id, item is null and a
            // POST creates a new item.
            Int64 id = 0;
            if (this.Data.ContainsKey("Id"))
                id = DbUtility.DbToLong(this.Data["Id"], 0);
            var type = AccessUtils.FromString(this.Data["ItemType"].ToString());
            var access = new EntityAccess(entity, phaseId, ruleId);
            var list = access.DefaultItems;
            if (ruleId != 0)
            { list = access.RuleItems; }
            // SingleOrDefault throws if two items in the list share the requested Id.
            AccessItem item = list.SingleOrDefault(i => i.Id == id);
            if (context.Request.RequestType == "POST")
            {
                if (item == null)
                {
                    // ItemType and ItemId are only used when the item is created; an existing item
                    // keeps its own values.
                    item = new AccessItem(access, type, DbUtility.DbToString(this.Data["ItemId"]));
                    list.Add(item);
                }
                item.IsRequired = DbUtility.DbToBoolean(this.Data["IsRequired"]);
                item.DefaultIsVisible = DbUtility.DbToBoolean(this.Data["DefaultIsVisible"]);
                item.DefaultIsReadonly = DbUtility.DbToBoolean(this.Data["DefaultIsReadonly"]);
                item.DefaultIsSeparate = DbUtility.DbToBoolean(this.Data["DefaultIsSeparate"]);
                item.DefaultReviewCycleId = DbUtility.DbToLong(this.Data["DefaultReviewCycleId"]);
                item.RoleDefaultIsVisible = DbUtility.DbToBoolean(this.Data["RoleDefaultIsVisible"]);
                item.RoleDefaultIsReadonly = DbUtility.DbToBoolean(this.Data["RoleDefaultIsReadonly"]);
                item.RoleDefaultIsSeparate = DbUtility.DbToBoolean(this.Data["RoleDefaultIsSeparate"]);
                item.RoleDefaultReviewCycleId = DbUtility.DbToLong(this.Data["RoleDefaultReviewCycleId"]);
                // The role entries are rebuilt entirely from the request, so any role left out of
                // Roles is dropped. Roles must be a dictionary whose values are dictionaries; its
                // keys are ignored.
                item.Roles.Clear();
                foreach (KeyValuePair<String, Object> pair in (IDictionary<String, Object>)this.Data["Roles"])
                {
                    IDictionary<String, Object> role = (IDictionary<String, Object>)pair.Value;
                    var access_item_role = new AccessItemRole("role");
                    // Id, ParentEntityId and ReviewCycleId are optional for a role; RoleId,
                    // IsVisible and IsReadonly must be present.
                    if (role.ContainsKey("Id"))
                        access_item_role.Id = DbUtility.DbToLong(role["Id"], 0);
                    access_item_role.RoleId = DbUtility.DbToLong(role["RoleId"]);
                    if (role.ContainsKey("ParentEntityId"))
                        access_item_role.ParentEntityId = DbUtility.DbToGuid(role["ParentEntityId"]);
                    
                    access_item_role.IsVisible = DbUtility.DbToBoolean(role["IsVisible"]);
                    access_item_role.IsReadonly = DbUtility.DbToBoolean(role["IsReadonly"]);
                    if (role.ContainsKey("ReviewCycleId"))
                        access_item_role.ReviewCycleId = DbUtility.DbToLong(role["ReviewCycleId"]);
                    item.Roles.Add(access_item_role);
                }
                // Saving runs before the response is built, so the JSON reflects the state after
                // saving.
                access.Save();
                context.Response.Write(this.GetItemJson(item));
            }
            else if (context.Request.RequestType == "DELETE")
            {
                // A DELETE for an Id that is not in the list saves nothing and leaves the response
                // body empty.
                if (item != null)
                {
                    list.Remove(item);
                    access.Save();
                    context.Response.Write("{}");
                }
            }
        }
        /// <summary>
        /// Генерирует JSON код для заданноего правила доступа.
        /// </summary>
        /// <param name="item">Правило доступа.</param>
        /// <returns>JSON код правила доступа.</returns>
        public String GetItemJson(AccessItem item)
        {
            // Item types not matched below keep an empty ItemType string in the JSON.
            String itemType = "";
            String itemId = item.ItemId;
            if (item.ItemType == AccessItemType.Field)
            {
                itemType = "field";
                // A Field ItemId must parse as a Guid or a FormatException is thrown. It is
                // written in the "N" form of 32 hex digits with no hyphens.
                itemId = new Guid(item.ItemId).ToString("N");
            }
            else if (item.ItemType == AccessItemType.Role)
            {
                itemType = "role";
            }
            else if (item.ItemType == AccessItemType.Document)
            {
                itemType = "document";
            }
            else if (item.ItemType == AccessItemType.Point)
            {
                itemType = "point";
            }
            else if (item.ItemType == AccessItemType.FormElement)
            {
                itemType = "formElement";
            }

            // The JSON is built by concatenation. Booleans are lowercased to become the JSON
            // literals true and false, and names are escaped with JavaScriptStringEncode.
            String json = "{";
            json += "\"Id\": " + item.Id.ToString();
            json += ", \"ItemType\": \"" + itemType + "\"";
            json += ", \"ItemId\": \"" + HttpUtility.JavaScriptStringEncode(itemId) + "\"";
            json += ", \"IsRequired\": " + item.IsRequired.ToString().ToLower();
            json += ", \"DefaultIsVisible\": " + item.DefaultIsVisible.ToString().ToLower();
            json += ", \"DefaultIsReadonly\": " + item.DefaultIsReadonly.ToString().ToLower();
            json += ", \"DefaultIsSeparate\": " + item.DefaultIsSeparate.ToString().ToLower();
            json += ", \"DefaultReviewCycleId\": " + item.DefaultReviewCycleId.ToString();
            json += ", \"RoleDefaultIsVisible\": " + item.RoleDefaultIsVisible.ToString().ToLower();
            json += ", \"RoleDefaultIsReadonly\": " + item.RoleDefaultIsReadonly.ToString().ToLower();
            json += ", \"RoleDefaultIsSeparate\": " + item.RoleDefaultIsSeparate.ToString().ToLower();
            json += ", \"RoleDefaultReviewCycleId\": " + item.RoleDefaultReviewCycleId.ToString();
            // Roles is written as a JSON object keyed per role, not as an array.
            json += ", \"Roles\": {";
            Boolean first = true;
            foreach (AccessItemRole role in item.Roles)
            {
                if (!first)
                    json += ", ";
                Entity entity = null;
                // An empty ParentEntityId means the role belongs to the item's own entity, so
                // entity stays null.
                if (role.ParentEntityId != Guid.Empty)
                {
                    entity = this.Model.Entities[role.ParentEntityId];
                }
                json += "\"";
                if (entity != null)
                    json += entity.Name;
                // The key is the parent entity name followed by "Role" and the RoleId. For
                // example, RoleId 5 with no parent gives "Role5", and with a parent named Task it
                // gives "TaskRole5". The entity name is inserted without escaping.
                json += "Role" + role.RoleId + "\"";
                json += ": {";
                json += "\"Id\": " + role.Id;
                json += ", \"RoleId\": " + role.RoleId;
                // RoleName is looked up in the roles of the item's own entity when there is no
                // parent entity, and in the parent entity's roles otherwise.
                if (entity == null)
                    json += ", \"RoleName\": \"" + HttpUtility.JavaScriptStringEncode(item.Owner.Entity.Roles.Find(role.RoleId, true).Name) + "\"";
                else
                    json += ", \"RoleName\": \"" + HttpUtility.JavaScriptStringEncode(entity.Roles.Find(role.RoleId, true).Name) + "\"";
                // The parent fields appear only for roles that have a parent entity.
                if (entity != null)
                {
                    json += ", \"ParentEntityId\": \"" + entity.Id.ToString("N") + "\"";
                    json += ", \"ParentEntityName\": \"" + HttpUtility.JavaScriptStringEncode(entity.Name) + "\"";
                    json += ", \"ParentEntityTitle\": \"" + HttpUtility.JavaScriptStringEncode(entity.CultureTitle) + "\"";
                }
                json += ", \"IsVisible\": " + role.IsVisible.ToString().ToLower();
                json += ", \"IsReadonly\": " + role.IsReadonly.ToString().ToLower();
                json += ", \"ReviewCycleId\": " + role.ReviewCycleId.ToString();
                json += "}";
                first = false;
            }
            // The first brace closes the Roles object and the second closes the item object.
            json += "}}";
            return json;
        }
    }
}
