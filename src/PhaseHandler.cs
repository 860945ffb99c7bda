/*
 * Serves HTTP requests that show an entity record's activity phases and move the record between
 * them. A GET returns the phases the current user may see as a JSON array. A POST, chosen by the
 * ActionType value, advances the record, steps it back, only validates, checks a point, or
 * advances every activity tied to a point. Advancing runs four checks in a fixed order into one
 * shared error list and writes the new phase only when that list stays empty. Replies are written
 * straight to the response as JSON, and failures go out through WriteError.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using PMPractice.Db;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web;
using PMPractice.Db.Web.Access;
using Rule = PMPractice.Db.Meta.Model.Rule;

namespace GALTARIA
{
    /// <summary>
    /// The route supplies the record id and entity name, while ActionType and SourcePointId are
    /// read from Data.
    /// </summary>
    public class PhaseHandler : BaseHandler
    {
        public override bool IsRestrict(HttpContext context)
        {
            // When the license equals the enum's default value, every non-GET request is
            // restricted, so phases stay readable but cannot be changed; any other license defers
            // to the base rule.
            if (currentLicense == default(LicenseRestrictType))
            {
                return context.Request.RequestType != "GET";
            }
            return base.IsRestrict(context);
        }

        public override void Process(HttpContext context)
        {
            // The id is converted to a boxed long, which is what the later (long) casts in the
            // check methods unbox.
            long id = Convert.ToInt64(RouteData.Values["id"]);
            string entityName = Convert.ToString(RouteData.Values["entity"]);
            Entity entity = Model.Entities.Find(entityName);

            // A missing ActionType stays empty, and an empty value means "advance to the next
            // phase".
            string actionType = "";
            if (Data.ContainsKey("ActionType"))
                actionType = DbUtility.DbToString(Data["ActionType"]);

            object sourcePointId = null;
            if (Data.ContainsKey("SourcePointId"))
                sourcePointId = Data["SourcePointId"];

            if (context.Request.HttpMethod == "POST")
            {
                // An ActionType that matches none of these branches writes nothing. The "point"
                // action passes the route id as a point id rather than a record id.
                if (string.IsNullOrEmpty(actionType))
                    ProcessNext(context, entity, id, sourcePointId);
                else if (string.Equals(actionType, "prev"))
                    ProcessPrev(context, entity, id, sourcePointId);
                else if (string.Equals(actionType, "check"))
                    ProcessCheck(context, entity, id, sourcePointId);
                else if (string.Equals(actionType, "checkPoint"))
                    ProcessCheckIsCurrentPhasePoint(context, (long)sourcePointId);
                else if (string.Equals(actionType, "point"))
                    ProcessPoint(context, id);
            }
            else if (context.Request.HttpMethod == "GET")
            {
                // Any HTTP method other than POST or GET produces no output.
                ProcessPhases(context, entity, id);
            }
        }

        /// <summary>
        /// All four checks always run, so the user gets every problem at once. The messages appear
        /// in call order: missing point templates, access requirements, archive, then rules. The
        /// bool results of the first two are ignored; only the list counts.
        /// </summary>
        private List<string> CheckErrorsNext(Entity entity, object id, object sourcePointId, long currentPhaseId, long nextPhaseId)
        {
            List<string> errors = new List<string>();
            CheckPointTemplate(entity, id, errors, currentPhaseId);
            CheckAccess(entity, id, errors, sourcePointId);
            CheckArchive(entity, id, errors, nextPhaseId);
            CheckRules(entity, id, errors, currentPhaseId, nextPhaseId);
            return errors;
        }

        /// <summary>
        /// The current position is looked up among all phases, but the next phase is chosen only
        /// from the phases the user can see. For example, with positions 1, 2 and 3 where phase 2
        /// is hidden, current 1 gives phase 3; current 3 gives 0. First throws if the current phase
        /// is not in the list.
        /// </summary>
        private int GetNextPhaseId(Entity entity, object id, int currentPhaseId)
        {
            List<ActivityPhase> allPhases = GetActivityPhases(entity, id);
            int curPosition = allPhases.First(i => i.ActivityPhaseId == currentPhaseId).Position;
            ActivityPhase nextPhase = FilterActivityPhases(allPhases, entity, id)
                .OrderBy(i => i.Position)
                .FirstOrDefault(i => i.Position > curPosition);
            return nextPhase != null ? nextPhase.ActivityPhaseId : 0;
        }

        /// <summary>
        /// Shared by advance and check. The action runs only when a next phase exists and no check
        /// failed. Otherwise the errors are joined into an HTML list: errors "A" and "B" become
        /// &lt;ul&gt;&lt;li&gt;A&lt;/li&gt;&lt;li&gt;B&lt;/li&gt;&lt;/ul&gt;. The content type is
        /// set before either outcome so both replies go out as JSON.
        /// </summary>
        private void innerCheckAndAction(HttpContext context, Entity entity, object id, object sourcePointId, Action<int, int> action)
        {
            int currentPhaseId = Session.DAO.GetCurrentActivityPhaseId(id);
            int nextPhaseId = GetNextPhaseId(entity, id, currentPhaseId);
            context.Response.ContentType = "application/json";
            if (nextPhaseId > 0)
            {
                List<string> errors = CheckErrorsNext(entity, id, sourcePointId, currentPhaseId, nextPhaseId);
                if (errors.Count == 0)
                {
                    action(currentPhaseId, nextPhaseId);
                    return;
                }
                string message = "<ul>";
                foreach (string error in errors)
                    message = message + "<li>" + error + "</li>";
                message += "</ul>";
                WriteError(context, MultiLanguageUtils.Resources.ErrorNotEnoughInfo, message);
                return;
            }
            // A next phase id of 0 means the record is already at its last visible phase.
            WriteError(context, MultiLanguageUtils.Resources.Error, MultiLanguageUtils.Resources.ErrorLastPhase);
        }

        public void ProcessNext(HttpContext context, Entity entity, object id, object sourcePointId)
        {
            innerCheckAndAction(context, entity, id, sourcePointId, (currentPhaseId, nextPhaseId) =>
            {
                // When the entity exposes an ActivityPhaseId field, the change goes through the
                // entity save path. Otherwise the DAO writes the phase directly.
                Column phaseColumn = entity.FindField("ActivityPhaseId", true);
                if (phaseColumn == null)
                {
                    Session.DAO.SetActivityPhaseId(id, nextPhaseId);
                }
                else
                {
                    // id == null is passed as the insert flag, so an existing record is updated in
                    // place.
                    EntityHelper.SaveEntityData(Session, entity, ref id,
                        new Dictionary<string, object> { { phaseColumn.Name, nextPhaseId } },
                        id == null, ZimbarUserContext, 0, false);
                }
                context.Response.Write("{ \"success\" : true, \"nextPhaseId\": " + nextPhaseId + " }");
            });
        }

        /// <summary>
        /// Stepping back skips the advance checks entirely. Ordering by the negated Position picks
        /// the largest visible position below the current one, so positions 1, 2, 4 with current 4
        /// give phase 2.
        /// </summary>
        public void ProcessPrev(HttpContext context, Entity entity, object id, object sourcePointId)
        {
            int currentPhaseId = Session.DAO.GetCurrentActivityPhaseId(id);
            List<ActivityPhase> allPhases = GetActivityPhases(entity, id);
            int curPosition = allPhases.First(i => i.ActivityPhaseId == currentPhaseId).Position;
            ActivityPhase prevPhase = FilterActivityPhases(allPhases, entity, id)
                .OrderBy(i => -i.Position)
                .FirstOrDefault(i => i.Position < curPosition);
            int prevPhaseId = prevPhase == null ? 0 : prevPhase.ActivityPhaseId;

            context.Response.ContentType = "application/json";
            // This permission test runs only after the previous phase has been looked up, so the
            // lookup happens for every caller.
            if (!User.IsFunctionalAdministrator)
            {
                WriteError(context, MultiLanguageUtils.Resources.ErrorMovePreviousNotCompleted, MultiLanguageUtils.Resources.ErrorOnlyForFunctionalAdmin);
                return;
            }
            if (prevPhaseId <= 0)
            {
                WriteError(context, MultiLanguageUtils.Resources.Error, MultiLanguageUtils.Resources.ErrorFirstPhase);
                return;
            }

            Column phaseColumn = entity.FindField("ActivityPhaseId", true);
            if (phaseColumn == null)
            {
                Session.DAO.SetActivityPhaseId(id, prevPhaseId);
            }
            else
            {
                EntityHelper.SaveEntityData(Session, entity, ref id,
                    new Dictionary<string, object> { { phaseColumn.Name, prevPhaseId } },
                    id == null, ZimbarUserContext, 0, false);
            }
            context.Response.Write("{ \"success\" : true }");
        }

        /// <summary>
        /// Each row links this point to an activity. That activity is advanced with the point as
        /// its source, so every ProcessNext call writes its own JSON fragment to the same response.
        /// </summary>
        public void ProcessPoint(HttpContext context, object pointId)
        {
            using (DataTable table = Session.DAO.GetActivityPhasesByPoint((long)pointId, MultiLanguageUtils.CurrentLanguage))
            {
                foreach (DataRow row in table.Rows)
                {
                    Entity entity = Model.Entities.Items[DbUtility.ToGuid(row, "EntityId")];
                    object activityId = row["ActivityId"];
                    ProcessNext(context, entity, activityId, pointId);
                }
            }
        }

        public void ProcessCheck(HttpContext context, Entity entity, object id, object sourcePointId)
        {
            innerCheckAndAction(context, entity, id, sourcePointId, (currentPhaseId, nextPhaseId) =>
            {
                context.Response.Write("{ \"success\" : true, \"nextPhaseId\": " + nextPhaseId + " }");
            });
        }

        /// <summary>
        /// The check applies only when the target phase has IsArchive set. It loads that phase row
        /// through a dynamic entity and adds one error if the DAO check returns true.
        /// </summary>
        public void CheckArchive(Entity entity, object id, List<string> errors, object nextPhaseId)
        {
            dynamic phase = new DynamicEntity(entity.Model);
            phase.Load(Session, entity.Model.Entities.Find("ActivityPhase"), nextPhaseId);
            if (phase.IsArchive)
            {
                try
                {
                    // Any SqlException other than 2812 is rethrown and aborts the whole advance.
                    if (Session.DAO.CheckPointBeforeArchive((long)id))
                        errors.Add(MultiLanguageUtils.Resources.ErrorMoveToArchive);
                }
                catch (SqlException ex)
                {
                    // 2812: stored procedure not found, fall back to the older check
                    if (ex.Number != 2812)
                        throw;
                    if (Session.DAO.CheckUnclosedPoints((long)id))
                        errors.Add(MultiLanguageUtils.Resources.ErrorMoveToArchive);
                }
            }
        }

        public void CheckRules(Entity entity, object id, List<string> errors, object currentPhaseId, object nextPhaseId)
        {
            // Without a rule type named PhaseRules no rules are checked. SingleOrDefault throws if
            // more than one type has that name.
            RuleType ruleType = Model.RuleTypes.SingleOrDefault(i => i.Name == "PhaseRules");
            if (ruleType == null)
                return;

            // Rules are evaluated against the record's current form data. The rules returned are
            // those stored for this entity and its current phase, not the target phase.
            IDictionary<string, object> formData = EntityHelper.GetFormData(Session, entity.EditForm, id);
            using (DataTable rules = Session.DAO.GetAccessPhaseRules(entity.Id, (long)currentPhaseId))
            {
                foreach (DataRow row in rules.Rows)
                {
                    Rule rule = new Rule(ruleType, row);
                    if (!rule.Check(Session, formData))
                        errors.Add(MultiLanguageUtils.ThreadCultureString(rule.Description));
                }
            }
        }

        /// <summary>
        /// Writes {"success": true} or {"success": false}, depending on whether the point belongs
        /// to the current phase.
        /// </summary>
        public void ProcessCheckIsCurrentPhasePoint(HttpContext context, long pointId)
        {
            context.Response.ContentType = "application/json";
            context.Response.Write("{");
            if (Session.DAO.CheckIsCurrentPhasePoint(pointId))
                context.Response.Write("\"success\": true");
            else
                context.Response.Write("\"success\": false");
            context.Response.Write("}");
        }

        public void ProcessPhases(HttpContext context, Entity entity, object id)
        {
            // Only visible phases are listed, in the order the DAO returned them.
            List<ActivityPhase> phases = FilterActivityPhases(GetActivityPhases(entity, id), entity, id);
            context.Response.ContentType = "application/json";
            context.Response.Write("[");
            // The first flag puts a comma before every item except the first, giving a valid JSON
            // array separator.
            bool first = true;
            foreach (ActivityPhase phase in phases)
            {
                if (!first)
                    context.Response.Write(", ");

                // The plan and fact dates are appended to the tooltip before it goes through
                // MultiLanguageUtils.ReplaceSubstring.
                string tooltip = MultiLanguageUtils.ReplaceSubstring(phase.Tooltip
                    + "<br>##План##: " + DbUtility.DbToString(phase.PlanDate, "dd.MM.yyyy")
                    + "<br>##Факт##: " + DbUtility.DbToString(phase.FactDate, "dd.MM.yyyy"));

                // Name and tooltip are JavaScript-string encoded. Finish, plan, fact and id are
                // quoted as strings, while status is written without quotes.
                context.Response.Write("{ \"name\": \"" + HttpUtility.JavaScriptStringEncode(phase.Name)
                    + "\", \"tooltip\": \"" + HttpUtility.JavaScriptStringEncode(tooltip)
                    + "\", \"finish\": \"" + phase.Finish
                    + "\", \"status\": " + HttpUtility.JavaScriptStringEncode(phase.Status)
                    + ", \"plan\": \"" + phase.PlanDate
                    + "\", \"fact\": \"" + phase.FactDate
                    + "\", \"id\": \"" + phase.ActivityPhaseId + "\" }");
                first = false;
            }
            context.Response.Write("]");
        }

        /// <summary>
        /// Builds the access rules for the record's current phase, with account and language data
        /// added to the form data. It then applies per-record overrides and collects an error for
        /// each required item left unfilled. It returns true only when the shared error list is
        /// empty, which also counts errors added by earlier checks.
        /// </summary>
        private bool CheckAccess(Entity entity, object id, List<string> errors, object sourcePointId)
        {
            List<Column> columns = entity.GetColumns(true);
            List<Role> roles = entity.GetRoles(true);
            int currentPhaseId = Session.DAO.GetCurrentActivityPhaseId(id);
            IDictionary<string, object> formData = EntityHelper.GetFormData(Session, entity.EditForm, id);
            AddAccountAndLangData(formData);

            EntityAccess access = new EntityAccess(entity, currentPhaseId, Session, formData);
            IList<LocalProfile> localProfiles = LocalProfile.Get(Session, entity, id);
            AccessItemList items = access.GetItems();

            // A local profile changes IsRequired only for an access item of the same type and id.
            // Profiles with no matching item are skipped, and any other profile value leaves the
            // flag as it is.
            foreach (LocalProfile localProfile in localProfiles)
            {
                AccessItem accessItem = items.Find(i => i.ItemType == localProfile.ItemType && i.ItemId == localProfile.ItemId);
                if (accessItem == null)
                    continue;
                if (localProfile.Value == LocalProfileValue.NotRequired)
                    accessItem.IsRequired = false;
                else if (localProfile.Value == LocalProfileValue.Required)
                    accessItem.IsRequired = true;
            }

            List<long> documentTypeIds = new List<long>();
            foreach (AccessItem item in items)
            {
                if (!item.IsRequired)
                    continue;

                if (item.ItemType == AccessItemType.Column)
                {
                    Column column = columns.Find(f => f.Id.Equals(DbUtility.DbToGuid(item.ItemId)));
                    if (column != null)
                    {
                        object value = null;
                        formData.TryGetValue(column.Name, out value);
                        if (DbUtility.DbIsEmpty(value))
                            errors.Add(string.Format(MultiLanguageUtils.Resources.ErrorFillField, column.CultureTitle));
                    }
                }
                else if (item.ItemType == AccessItemType.Role)
                {
                    Role role = roles.Find(f => f.Id == DbUtility.DbToLong(item.ItemId));
                    if (role != null)
                    {
                        object value = null;
                        formData.TryGetValue(role.Identifier + "Id", out value);
                        // A role value counts as empty when it is empty per DbIsEmpty or is a
                        // collection that yields no elements.
                        if (DbUtility.DbIsEmpty(value) || value is IEnumerable && !((IEnumerable)value).GetEnumerator().MoveNext())
                        {
                            errors.Add(string.Format(MultiLanguageUtils.Resources.ErrorFillRole,
                                MultiLanguageUtils.ThreadCultureString(MultiLanguageUtils.MagicString + role.Name + MultiLanguageUtils.MagicString)));
                        }
                    }
                }
                else if (item.ItemType == AccessItemType.DocumentType)
                {
                    // Document types are only gathered here and then checked together in one DAO
                    // call below.
                    documentTypeIds.Add(Convert.ToInt32(item.ItemId));
                }
                else if (item.ItemType == AccessItemType.FormElement)
                {
                    FormElement element;
                    entity.EditForm.GetElementDictionary().TryGetValue(new Guid(item.ItemId), out element);
                    if (element != null)
                    {
                        object value = null;
                        formData.TryGetValue(element.Name, out value);
                        // A multiple-value element also counts as empty when its value is a list
                        // with no entries.
                        if (DbUtility.DbIsEmpty(value) || element.IsMultiple && value is IList && ((IList)value).Count == 0)
                            errors.Add(string.Format(MultiLanguageUtils.Resources.ErrorFillField, element.CultureTitle));
                    }
                }
            }

            if (documentTypeIds.Count > 0)
            {
                using (DataTable documents = Session.DAO.GetFillDocuments((long)id, documentTypeIds))
                {
                    foreach (DataRow row in documents.Rows)
                    {
                        // Each returned row carries a document type name and an attached count; a
                        // count of 0 yields one attach-document error.
                        if (DbUtility.DbToInt(row["cnt"]) == 0)
                            errors.Add(string.Format(MultiLanguageUtils.Resources.ErrorAttachDocument, DbUtility.DbToString(row["name"])));
                    }
                }
            }

            // A required point template whose finished-point count comes back 0 adds an error.
            // sourcePointId goes along with the call.
            foreach (AccessItem item in items)
            {
                if (item.IsRequired && item.ItemType == AccessItemType.PointTemplate
                    && Session.DAO.CheckUnclosedPoints2((long)id, Convert.ToInt32(item.ItemId), sourcePointId) == 0)
                {
                    string templateName = Session.DAO.GetPointTemplateName(Convert.ToInt32(item.ItemId));
                    errors.Add(string.Format(MultiLanguageUtils.Resources.ErrorPointMustBeFinished, templateName));
                }
            }
            return errors.Count == 0;
        }

        /// <summary>
        /// Each template row returned for this entity, phase and record adds a must-be-created
        /// error. The exception is a template that a local profile marks NotRequired, matched by
        /// comparing the profile's ItemId string with the row's PointTemplateId.
        /// </summary>
        private bool CheckPointTemplate(Entity entity, object id, List<string> errors, long currentPhaseId)
        {
            IList<LocalProfile> localProfiles = LocalProfile.Get(Session, entity, id);
            using (DataTable templates = Session.DAO.GetActivityPointTemplates(entity.Id, currentPhaseId, (long)id))
            {
                foreach (DataRow row in templates.Rows)
                {
                    bool notRequired = localProfiles.Any(i => i.ItemType == AccessItemType.PointTemplate
                        && i.Value == LocalProfileValue.NotRequired
                        && i.ItemId == DbUtility.DbToString(row["PointTemplateId"]));
                    if (!notRequired)
                        errors.Add(string.Format(MultiLanguageUtils.Resources.ErrorPointMustBeCreated, DbUtility.DbToString(row["Name"])));
                }
            }
            return errors.Count == 0;
        }

        /// <summary>
        /// Converts each DAO row through the explicit ActivityPhase cast, keeping the table's order
        /// and including phases the user cannot see.
        /// </summary>
        private List<ActivityPhase> GetActivityPhases(Entity entity, object id)
        {
            List<ActivityPhase> phases = new List<ActivityPhase>();
            using (DataTable table = Session.DAO.GetActivityPhases(id, MultiLanguageUtils.CurrentLanguage))
            {
                phases.AddRange(table.Rows.Cast<DataRow>().Select(i => (ActivityPhase)i));
            }
            return phases;
        }

        /// <summary>
        /// Access is computed for the phase stored in the record's ActivityPhaseId form value. A
        /// phase is dropped only when an access entry keyed by the phase type prefix plus its id is
        /// marked not visible. A phase with no entry stays in the list.
        /// </summary>
        private List<ActivityPhase> FilterActivityPhases(List<ActivityPhase> allPhases, Entity entity, object id)
        {
            List<ActivityPhase> phases = new List<ActivityPhase>();
            IDictionary<string, object> formData = EntityHelper.GetFormData(Session, entity.EditForm, id);
            AddAccountAndLangData(formData);
            EntityUserAccess userAccess = new EntityAccess(entity, DbUtility.DbToInt(formData["ActivityPhaseId"]), Session, formData)
                .GetUserAccess(Session, User, id);

            foreach (ActivityPhase phase in allPhases)
            {
                string key = AccessUtils.ToJSString(AccessItemType.Phase) + phase.ActivityPhaseId.ToString();
                if (!userAccess.Any(i => i.Key == key && !i.Value.IsVisible))
                    phases.Add(phase);
            }
            return phases;
        }
    }

    /// <summary>
    /// Holds one phase row for the phase list. The dates are kept as strings already formatted
    /// dd.MM.yyyy, so they are written out as text.
    /// </summary>
    internal class ActivityPhase
    {
        public int ActivityPhaseId;
        public int Position;
        public string Name;
        public string Tooltip;
        public string Status;
        public string PlanDate;
        public string FactDate;
        public string Finish;

        /// <summary>
        /// Finish becomes an empty string when the row's finish column is empty; otherwise it is
        /// converted to a date and formatted dd.MM.yyyy.
        /// </summary>
        public static explicit operator ActivityPhase(DataRow row)
        {
            return new ActivityPhase
            {
                ActivityPhaseId = DbUtility.DbToInt(row["ActivityPhaseId"]),
                Position = DbUtility.DbToInt(row["Position"]),
                Name = DbUtility.DbToString(row["Name"]),
                Tooltip = DbUtility.DbToString(row["Tooltip"]),
                Status = DbUtility.DbToString(row["Status"]),
                PlanDate = DbUtility.DbToString(row["PlanDate"], "dd.MM.yyyy"),
                FactDate = DbUtility.DbToString(row["FactDate"], "dd.MM.yyyy"),
                Finish = !DbUtility.DbIsEmpty(row["finish"]) ? DbUtility.DbToDateTime(row["finish"]).ToString("dd.MM.yyyy") : ""
            };
        }
    }
}
