/*
 * Handles change requests against form data. A POST without ActionType creates requests, one per
 * entry in Requests, each with its reviewers and value rows. A POST with ActionType records a
 * reviewer's agree or decline, or an external review step. When a request reaches state 2, Apply
 * writes its stored values into the record's form data and saves them. Agree, ExternalReviewAgree
 * and each created request run inside a transaction that is rolled back and rethrown on failure.
 * Around each state change, ChangeRequest and ChangeRequestReview data are read before and after,
 * so DataHandlerExecutor can run that entity's data handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Processing;
using PMPractice.Db.Web;

namespace GALTARIA {
    public class ChangeRequestHandler : BaseHandler {

        /// <summary>
        /// Set from the DontMakeMLChange request header on every Process call. Apply passes it on
        /// to SaveFormData.
        /// </summary>
        private bool dontMakeMLChange = false;

        /// <summary>
        /// Under license type None this always returns true, whatever the method. Other license
        /// types use the base rule.
        /// </summary>
        public override bool IsRestrict(HttpContext context)
        {
            if (currentLicense == LicenseRestrictType.None)
                return true;
            return base.IsRestrict(context);
        }

        /// <summary>
        /// id is the route value of the record being changed. form and entity are used only when
        /// creating requests.
        /// </summary>
        public override void Process(HttpContext context) {
            dontMakeMLChange = context.Request.Headers["DontMakeMLChange"] == "true";
            object id = RouteData.Values["id"];
            string formName = Convert.ToString(RouteData.Values["form"]);
            string entityName = Convert.ToString(RouteData.Values["entity"]);
            var form = Model.Forms.Find(formName);
            var entity = Model.Entities.Find(entityName);
            if (context.Request.HttpMethod == "POST") {
                // Every ActionType branch answers with an empty JSON array. An unrecognised
                // ActionType changes nothing but still answers "[]".
                if (Data.ContainsKey("ActionType")) {
                    if (DbUtility.DbToString(Data["ActionType"]) == "agree")
                        Agree(Data, id);
                    else if (DbUtility.DbToString(Data["ActionType"]) == "decline")
                        Decline(Data, id);
                    else if (DbUtility.DbToString(Data["ActionType"]) == "externalReviewStart")
                        ExternalReviewStart(Data, id);
                    else if (DbUtility.DbToString(Data["ActionType"]) == "externalReviewAgree")
                    {
                        // Only the presence of an Issues key matters, and its value is never read.
                        // With Issues the external state is 4; without it, 2.
                        if (Data.ContainsKey("Issues")) {
                            ExternalReviewAgree(Data, id, externalState: 4);
                        } else {
                            ExternalReviewAgree(Data, id, externalState: 2);
                        }
                    }
                    else if (DbUtility.DbToString(Data["ActionType"]) == "externalReviewDecline")
                        ExternalReviewDecline(Data, id);
                    context.Response.ContentType = "application/json";
                    context.Response.Write("[]");
                } else {
                    // CreateRequests writes its own JSON response.
                    CreateRequests(Data, entity, form, id);
                }
            }
        }

        /// <summary>
        /// Sets the reviewer's review to state 2. If the DAO reports the whole request at state 2,
        /// the values are applied. All of this happens in one nested transaction.
        /// </summary>
        private void Agree(IDictionary<string, object> request, object id) {
            string comment = DbUtility.DbToString(request["Comment"]);
            long changeRequestId = DbUtility.DbToLong(request["ChangeRequestId"]);
            long userId = User.Id;
            // A UserId in the request is honoured only for functional administrators. For anyone
            // else it is ignored and the caller's own id is used.
            if (request.ContainsKey("UserId") && User.IsFunctionalAdministrator) {
                userId = DbUtility.DbToLong(request["UserId"]);
            }
            const int state = 2;
            Session.NestedBeginTransaction();
            try {
                Entity changerequestreview = Model.Entities.SingleOrDefault(i => i.Name.Equals("ChangeRequestReview"));
                Entity changerequest = Model.Entities.SingleOrDefault(i => i.Name.Equals("ChangeRequest"));
                IDictionary<string, object> crrBeforeData = null;
                IDictionary<string, object> crrAfterData = null;
                IDictionary<string, object> crBeforeData = null;
                IDictionary<string, object> crAfterData = null;

                // Before-data is read before any update, so the handlers below can compare old and
                // new data.
                long changeRequestReviewId = Session.DAO.GetChangeRequestReviewId(userId, changeRequestId);

                if (changerequestreview != null)
                    crrBeforeData = EntityHelper.GetEntityData(Session, changerequestreview, changeRequestReviewId, fileContentNeeded: true);
                
                if (changerequest != null)
                    crBeforeData = EntityHelper.GetEntityData(Session, changerequest, changeRequestId, fileContentNeeded: true);

                // Apply and the ChangeRequest handlers run only when the returned request state
                // equals 2. Any other state skips them, but the review handlers below still run.
                if (Session.DAO.UpdateChangeRequestReviewAndReturnState(changeRequestId, changeRequestReviewId, state, comment) == state)
                {
                    //Only apply after agree by all reviewers
                    Apply(changeRequestId, id);

                    if (changerequest != null) {
                        crAfterData = EntityHelper.GetEntityData(Session, changerequest, changeRequestId, fileContentNeeded: true);
                        DataHandlerExecutor.ExecuteHandlers(Session, changerequest, crBeforeData, crAfterData);
                    }

                }

                if (changerequestreview != null) {
                    crrAfterData = EntityHelper.GetEntityData(Session, changerequestreview, changeRequestReviewId, fileContentNeeded: true);
                    DataHandlerExecutor.ExecuteHandlers(Session, changerequestreview, crrBeforeData, crrAfterData);
                }

                Session.NestedCommit();
            }
            catch {
                Session.NestedRollback();
                throw;
            }
        }

        /// <summary>
        /// Sets the review to state 3 with no transaction of its own. Afterwards the request's
        /// overall state is read back, and ChangeRequest handlers run only if that state is 3.
        /// </summary>
        private void Decline(IDictionary<string, object> request, object id) {
            string comment = DbUtility.DbToString(request["Comment"]);
            long changeRequestId = DbUtility.DbToLong(request["ChangeRequestId"]);
            long userId = User.Id;
            if (request.ContainsKey("UserId") && User.IsFunctionalAdministrator) {
                userId = DbUtility.DbToLong(request["UserId"]);
            }
            int state = 3;
            Entity changerequestreview = Model.Entities.SingleOrDefault(i => i.Name.Equals("ChangeRequestReview"));
            Entity changerequest = Model.Entities.SingleOrDefault(i => i.Name.Equals("ChangeRequest"));
            IDictionary<string, object> crrBeforeData = null;
            IDictionary<string, object> crrAfterData = null;
            IDictionary<string, object> crBeforeData = null;
            IDictionary<string, object> crAfterData = null;

            long changeRequestReviewId = Session.DAO.GetChangeRequestReviewId(userId, changeRequestId);

            if (changerequestreview != null)
                crrBeforeData = EntityHelper.GetEntityData(Session, changerequestreview, changeRequestReviewId, fileContentNeeded: true);

            if (changerequest != null)
                crBeforeData = EntityHelper.GetEntityData(Session, changerequest, changeRequestId, fileContentNeeded: true);
            
            Session.DAO.UpdateChangeRequestReview(changeRequestReviewId, state, comment);
            
            if (changerequestreview != null) {
                crrAfterData = EntityHelper.GetEntityData(Session, changerequestreview, changeRequestReviewId, fileContentNeeded: true);
                DataHandlerExecutor.ExecuteHandlers(Session, changerequestreview, crrBeforeData, crrAfterData);
            }

            // state is reused here to hold the request's overall state, not the review's.
            state = Session.DAO.GetChangeRequestState(changeRequestId);
            //As soon as there is a decline, the whole change request gets declined as well - so yes, we want to call the data processors of the request (if there are some defined).
            if (state == 3)
            {
                if (changerequest != null)
                {
                    crAfterData = EntityHelper.GetEntityData(Session, changerequest, changeRequestId, fileContentNeeded: true);
                    DataHandlerExecutor.ExecuteHandlers(Session, changerequest, crBeforeData, crAfterData);
                }
            }

        }

        /// <summary>
        /// Sets external state 1 with a null second state. This step has no administrator check.
        /// </summary>
        private void ExternalReviewStart(IDictionary<string, object> request, object id)
        {
            long changeRequestId = DbUtility.DbToLong(request["ChangeRequestId"]);
            Session.DAO.UpdateChangeRequestExternalState(User.Id, changeRequestId, 1, null);
        }

        /// <summary>
        /// Non-administrators get a silent no-op, and Process still answers "[]". The external
        /// state update and Apply share one nested transaction.
        /// </summary>
        private void ExternalReviewAgree(IDictionary<string, object> request, object id, int externalState = 2)
        {
            if (User.IsFunctionalAdministrator) {
                Session.NestedBeginTransaction();
                try {
                    long changeRequestId = DbUtility.DbToLong(request["ChangeRequestId"]);

                    Session.DAO.UpdateChangeRequestExternalState(User.Id, changeRequestId, externalState, 2);

                    Apply(changeRequestId, id);

                    Session.NestedCommit();
                }
                catch {
                    Session.NestedRollback();
                    throw;
                }
            }
        }
        /// <summary>
        /// For functional administrators, sets both external state values to 3. No values are
        /// applied. Other callers change nothing.
        /// </summary>
        private void ExternalReviewDecline(IDictionary<string, object> request, object id)
        {
            if (User.IsFunctionalAdministrator) {
                long changeRequestId = DbUtility.DbToLong(request["ChangeRequestId"]);
                Session.DAO.UpdateChangeRequestExternalState(User.Id, changeRequestId, 3, 3);
            }
        }

        /// <summary>
        /// Each entry in Requests gets its own transaction and commit. If the third entry fails,
        /// the first two stay committed, and the exception escapes before the id list is written.
        /// </summary>
        private void CreateRequests(IDictionary<string, object> request, Entity entity, Form form, object id) {
            object requests = request["Requests"];
            context.Response.ContentType = "application/json";
            List<long> ids = new List<long>();
            // Requests must be an enumerable of string-keyed dictionaries.
            foreach (IDictionary<string, object> req in (IEnumerable)requests) {
                long cycleId = DbUtility.DbToLong(req["ReviewCycleId"]);
                string title = DbUtility.DbToString(req["Title"]);
                string elementName = DbUtility.DbToString(req["ElementName"]);
                string propertyName = DbUtility.DbToString(req["PropertyName"]);
                string comment = DbUtility.DbToString(req["Description"]);
                string comment1 = DbUtility.DbToString(req["Comment1"]);
                string comment2 = DbUtility.DbToString(req["Comment2"]);
                string comment3 = DbUtility.DbToString(req["Comment3"]);
                object oldValue = req["OldValue"];
                object oldDisplayValue = req["OldDisplayValue"];
                object newValue = req["NewValue"];
                object newDisplayValue = req["NewDisplayValue"];
                int? fileId = DbUtility.DbToIntNull(req["FileId"]);
                var misprint = DbUtility.DbToBoolean(req["Missprint"]);
                // A missing ChangeRequestType key defaults to Value.
                var changeRequestType =
                    (ChangeRequestType)DbUtility.DbToInt(req.ContainsKey("ChangeRequestType")
                        ? req["ChangeRequestType"]
                        : ChangeRequestType.Value);
                // A misprint request moves to the entity's misprint review cycle, taken from the
                // first column of the first row. With no rows, the requested cycle is kept.
                if (misprint) {
                    using (DataTable dt = Session.DAO.GetReviewCycleMissprint(entity.Id)) {
                        if (dt.Rows.Count > 0) {
                            cycleId = DbUtility.DbToLong(dt.Rows[0][0]);
                        }
                    }
                }
                // Old and new values are stored as JSON text. Display values are stored as
                // received.
                oldValue = JsonHelper.Serialize(oldValue);
                newValue = JsonHelper.Serialize(newValue);
                var element = form.Elements.Find(elementName);
                Session.BeginTransaction();
                try {
                    var changeRequestId = Session.DAO.InsertChangeRequest(User.Id, entity.Id, form.Id, id, cycleId, title,
                        comment, comment1, comment2, comment3, fileId);
                    bool superReviewerFounded = false;
                    // Reviewer rows with an empty first column are skipped. If any added reviewer
                    // is a super reviewer, the request is flagged once after the loop.
                    using (DataTable dt = Session.DAO.GetReviewerList(entity.Id, id, cycleId, User.Id)) {
                        foreach (DataRow dr in dt.Rows) {
                            if (!DbUtility.DbIsEmpty(dr[0])) {
                                Session.DAO.InsertChangeRequestReviewer(changeRequestId, DbUtility.DbToLong(dr["AccountId"]),
                                    DbUtility.DbToBoolean(dr["isSuper"]), DbUtility.DbToIntNull(dr["Position"]));
                                superReviewerFounded = superReviewerFounded || DbUtility.DbToBoolean(dr["isSuper"]);
                            }
                        }
                        if (superReviewerFounded) { Session.DAO.UpdateChangeRequestIsSuper(changeRequestId); }
                    }
                    // A groupedCR list replaces the single value row: each dictionary item becomes
                    // its own row, and non-dictionary items are skipped. All of them take the
                    // entry's ChangeRequestType. Element names that are not found are stored as
                    // Guid.Empty.
                    if (req.ContainsKey("groupedCR") && req["groupedCR"] is List<object>) {
                        foreach (object item in req["groupedCR"] as List<object>) {
                            if (item is Dictionary<string, object>) {
                                Dictionary<string, object> subitem = item as Dictionary<string, object>;
                                string groupedOldValue = JsonHelper.Serialize(subitem["OldValue"]);
                                object groupedOldDisplayValue = subitem["OldDisplayValue"];
                                string groupedNewValue = JsonHelper.Serialize(subitem["NewValue"]);
                                object groupedNewDisplayValue = subitem["NewDisplayValue"];
                                string groupedElementName = DbUtility.DbToString(subitem["ElementName"]);
                                FormElement groupedElement = form.Elements.Find(groupedElementName);
                                Session.DAO.InsertChangeRequestValue(changeRequestId, groupedElement == null ? Guid.Empty : groupedElement.Id
                                    , groupedOldValue, groupedOldDisplayValue, groupedNewValue, groupedNewDisplayValue, (int)changeRequestType);
                            }
                        }
                    }
                    else {
                        Session.DAO.InsertChangeRequestValue(changeRequestId, element == null ? Guid.Empty : element.Id,
                            oldValue, oldDisplayValue, newValue, newDisplayValue, (int)changeRequestType);
                    }

                    Entity changerequest = Model.Entities.SingleOrDefault(i => i.Name.Equals("ChangeRequest"));
                    if (changerequest != null)
                    {
                        IDictionary<string, object> entityDataAfter = EntityHelper.GetEntityData(Session, changerequest, changeRequestId, fileContentNeeded: true);
                        // The same data is passed as both before and after, since the request has
                        // only just been created.
                        DataHandlerExecutor.ExecuteHandlers(Session, changerequest, entityDataAfter, entityDataAfter);
                    }

                    ids.Add(changeRequestId);
                    Session.Commit();
                }
                catch {
                    Session.Rollback();
                    throw;
                }
            }
            // The ids are in the order of the Requests entries.
            context.Response.Write(JsonHelper.Serialize(ids));
        }

        /// <summary>
        /// Loads the form recorded for the request and the current data of record id. It overlays
        /// each stored value row, then saves with the request id. Rows whose element is no longer
        /// on the form are skipped.
        /// </summary>
        private void Apply(long requestId, object id) {
            Guid formId = Session.DAO.GetChangeRequestForm(requestId);
            var form = Model.Forms.Items[formId];
            IDictionary<string, object> formData = EntityHelper.GetFormData(Session, form, id);
            using (DataTable dt = Session.DAO.GetChangeRequestValues(requestId)) {
                foreach (DataRow dr in dt.Rows) {
                    FormElement element = form.Elements.Find(DbUtility.DbToGuid(dr["FormElementId"]));
                    if (element == null)
                        continue;
                    // The key is the element's FieldName when it is set and present in formData;
                    // otherwise it is the element's Name. The write-back below uses the same rule.
                    object value = !string.IsNullOrEmpty(element.FieldName) && formData.ContainsKey(element.FieldName) ? formData[element.FieldName] : formData[element.Name];
                    var changeRequestType = (ChangeRequestType)DbUtility.DbToInt(dr["ChangeRequestType"]);
                    // Value replaces the current value with the deserialized NewValue. List
                    // appends each item of NewValue to the current list in place, and Remove
                    // removes each item of OldValue. For example, [1,2] with a List row of "[3]"
                    // becomes [1,2,3]. For List and Remove, a non-list current value or non-list
                    // JSON leaves the value unchanged.
                    if (changeRequestType == ChangeRequestType.Value)
                        value = JsonHelper.DeserializeJson(DbUtility.DbToString(dr["NewValue"]));
                    else if (changeRequestType == ChangeRequestType.List && !string.IsNullOrEmpty(DbUtility.DbToString(dr["NewValue"]))) {
                        IList lst = value as IList;
                        if (lst != null) {
                            IList newValue = JsonHelper.DeserializeJson(DbUtility.DbToString(dr["NewValue"])) as IList;
                            if (newValue != null) {
                                foreach (object val in newValue)
                                    lst.Add(val);
                            }
                        }
                    }
                    else if (changeRequestType == ChangeRequestType.Remove && !string.IsNullOrEmpty(DbUtility.DbToString(dr["OldValue"]))) {
                        IList lst = value as IList;
                        if (lst != null) {
                            IList value_to_remove = JsonHelper.DeserializeJson(DbUtility.DbToString(dr["OldValue"])) as IList;
                            if (value_to_remove != null) {
                                foreach (object val in value_to_remove)
                                    lst.Remove(val);
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(element.FieldName) && formData.ContainsKey(element.FieldName))
                        formData[element.FieldName] = value;
                    else
                        formData[element.Name] = value;
                }
            }
            EntityHelper.SaveFormData(Session, form, ref id, formData, false, ZimbarUserContext, requestId, this.dontMakeMLChange);
        }
    }
}
