/*
 * Serves one form's record over HTTP as JSON. A GET returns the field values, and for an existing
 * record it also returns a per-element access map. A POST saves either one record or a packet of
 * new ones. Process first rejects a missing or locked user, then reads the record id and form name
 * from the route into the form and id fields, which FillInfo later reads to describe the request.
 * Saves run in a nested transaction that is rolled back when post-save checks report problems or
 * an exception escapes.
 */
using PMPractice.Db;
using PMPractice.Db.Data;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web.Access;
using System;
using System.Linq;
using System.Web;
using System.Collections.Generic;
using PMPractice.Db.Web;
using static PMPractice.Db.MultiLanguageUtils;
using System.Data.SqlClient;
using System.Data;
using Newtonsoft.Json;
using System.IO;

namespace GALTARIA
{
    /// <summary>
    /// Реакция на доп HTTP-запросы
    /// </summary>
    public class FormHandler : BaseHandler, ISpeedtestInfo
    {
        /// <summary>
        /// Form found from the route in Process; kept as a field so FillInfo can report its entity
        /// and kind.
        /// </summary>
        Form form;
        /// <summary>
        /// Parsed record id: a long, a Guid, or null for a new record. A packet POST overwrites it
        /// for each item, so it ends holding the last saved id.
        /// </summary>
        object id;

        /// <summary>
        /// Under the FICTURE license only GET is allowed: GET returns false (not restricted) and
        /// every other request type returns true. Other licenses use the base rule.
        /// </summary>
        public override bool IsRestrict(HttpContext context)
        {
            if (currentLicense == LicenseRestrictType.FICTURE)
            {
                if (context.Request.RequestType == "GET")
                    return false;
                else
                    return true;
            }

            return base.IsRestrict(context);
        }

        /// <summary>
        /// Turns a route value into an id. Null or "new" gives null (a new record), "42" gives the
        /// long 42, a Guid string gives a Guid, and anything else such as "abc" also gives null.
        /// The long test runs first, so a purely numeric value is never read as a Guid.
        /// </summary>
        object ParseId(object value)
        {
            object id = null;
            if (value != null && !String.Equals(value.ToString(), "new"))
            {
                long longId;
                if (long.TryParse(value.ToString(), out longId))
                    id = longId;
                else
                {
                    Guid guidId;
                    if (Guid.TryParse(value.ToString(), out guidId))
                        id = guidId;
                }
            }
            return id;
        }
        public override void Process(HttpContext context)
        {
            if (User == null)
            {
                WriteError(context, Resources.Error, UserName + ": " + Resources.UserNotFound);
                return;
            }
            else if (!User.Enabled)
            {
                WriteError(context, Resources.Error, User.Name + ": " + Resources.UserLocked);
                return;
            }
            // A missing or unparseable id becomes null, so the request takes the new-record paths
            // below.
            id = ParseId(RouteData.Values["id"]);
            string formName = Convert.ToString(RouteData.Values["form"]);
            form = Model.Forms.Find(formName);

            // Only GET and POST are handled; other request types write no response body here.
            if (context.Request.RequestType == "GET")
            {
                IDictionary<string, object> data;

                // No id: return default values for a new entity. No __access__ map is built in
                // this case.
                if (id == null)
                {
                    data = EntityHelper.NewEntityData(Session, form.Entity, true, ZimbarUserContext);
                    AddAccountAndLangData(data);
                }
                else
                {
                    // Existing record: load its data, then build an access map keyed by property
                    // name, role identifier or element id, so the client can look up each control.
                    data = EntityHelper.GetFormData(Session, form, id);
                    AddAccountAndLangData(data);
                    Dictionary<string, ElementAccess> access = new Dictionary<string, ElementAccess>();
                    long activityPhaseId = 0;

                    // The record's activity phase is passed to EntityAccess when the data has one;
                    // otherwise 0 is passed.
                    if (data.ContainsKey("ActivityPhaseId"))
                        activityPhaseId = DbUtility.DbToLong(data["ActivityPhaseId"]);

                    EntityUserAccess entityAccess = new EntityAccess(form.Entity, activityPhaseId, Session, data)
                        .GetUserAccess(Session, User, id);

                    // Every column gets an entry. Without an explicit rule it is visible, and it
                    // is editable only when entityAccess.HasRoles is true. Roles and form elements
                    // below use the same default.
                    foreach (var c in form.Entity.GetColumns(true))
                    {
                        ElementAccess ea = entityAccess.GetFieldAccess(c);
                        if (ea == null)
                        {
                            ea = new ElementAccess("field");

                            if (entityAccess.HasRoles)
                            {
                                ea.IsVisible = true;
                                ea.IsReadonly = false;
                            }
                            else
                            {
                                ea.IsVisible = true;
                                ea.IsReadonly = true;
                            }

                        }
                        access[c.PropertyName] = ea;
                    }

                    // Roles are keyed by Identifier. Assignment overwrites, so a role whose
                    // identifier equals a column's property name replaces that column's entry.
                    foreach (var r in form.Entity.GetRoles(true))
                    {
                        ElementAccess ea = entityAccess.GetRoleAccess(r);
                        if (ea == null)
                        {
                            ea = new ElementAccess("role");
                            if (entityAccess.HasRoles)
                            {
                                ea.IsVisible = true;
                                ea.IsReadonly = false;
                            }
                            else
                            {
                                ea.IsVisible = true;
                                ea.IsReadonly = true;
                            }
                        }
                        access[r.Identifier] = ea;
                    }

                    // Elements are included only when they are access-managed, or all of them when
                    // entityAccess has no entries. Elements without a name are skipped.
                    foreach (FormElement iel in form.GetElementList())
                    {
                        if (iel.IsAccessManaged || entityAccess.Count == 0)
                        {
                            if (!string.IsNullOrEmpty(iel.Name))
                            {
                                ElementAccess ea = entityAccess.GetFormElementAccess(iel);
                                if (ea == null)
                                {
                                    ea = new ElementAccess("formElement");

                                    if (entityAccess.HasRoles)
                                    {
                                        ea.IsVisible = true;
                                        ea.IsReadonly = false;
                                    }
                                    else
                                    {
                                        ea.IsVisible = true;
                                        ea.IsReadonly = true;
                                    }
                                }

                                // The key is the element's id attribute when set, else its
                                // PropertyName, else its Name. Assignment overwrites any column or
                                // role entry under the same key.
                                if (!string.IsNullOrEmpty(iel.Attributes.Attr["id"]))
                                    access[iel.Attributes.Attr["id"]] = ea;
                                else
                                    access[string.IsNullOrEmpty(iel.PropertyName) ? iel.Name : iel.PropertyName] = ea;
                            }
                        }
                    }

                    // Tab-sheet entries from entityAccess are copied unchanged. Dictionary.Add
                    // throws if the same key is already in the map.
                    foreach (var i in entityAccess.Where(i => i.Value.ItemType == AccessUtils.ToJSString(AccessItemType.TabSheet)))
                        access.Add(i.Key.ToString(), i.Value);



                    // Flattened lookup of form elements by Guid, used to turn local profile item
                    // ids into access keys.
                    Dictionary<Guid, FormElement> elements = new Dictionary<Guid, FormElement>();
                    form.Elements.GetAllElements(elements);

                    var columns = form.Entity.GetColumns(true);
                    // Local profiles adjust entries for this record. A field item maps its Guid to
                    // the column's PropertyName, a form-element item maps to PropertyName or Name,
                    // and other item types use ItemId as it stands. Profiles whose name has no
                    // entry are ignored. new Guid throws if a field or element ItemId is not a
                    // Guid string.
                    foreach (LocalProfile profile in LocalProfile.Get(Session, form.Entity, id))
                    {
                        string itemName = profile.ItemId;

                        if (profile.ItemType == AccessItemType.Field)
                        {
                            Column column = columns.Find(i => i.Id == new Guid(profile.ItemId));
                            if (column != null)
                                itemName = column.PropertyName;
                        }
                        else if (profile.ItemType == AccessItemType.FormElement)
                        {
                            FormElement element;
                            elements.TryGetValue(new Guid(profile.ItemId), out element);
                            if (element != null)
                                itemName = string.IsNullOrEmpty(element.PropertyName) ? element.Name : element.PropertyName;
                        }

                        if (access.ContainsKey(itemName))
                            access[itemName] = access[itemName].ApplyLocalProfile(profile.Value);
                    }

                    // For a non-administrator, an entry with a ReviewCycleId but no name gets its
                    // name, document id, grouping flag and reviewers from ReviewCycle. Entries
                    // that already have a name are left alone. For an administrator, every entry
                    // is made editable and its review data is cleared.
                    foreach (var key in access)
                    {
                        //в случае если пользователь не является функциональным администратором то выполняем указанную логику
                        if (!User.IsFunctionalAdministrator)
                        {
                            if (key.Value.ReviewCycleId > 0 && string.IsNullOrEmpty(key.Value.ReviewCycleName))
                            {
                                ReviewCycle rc = new ReviewCycle(Model, Session, User, key.Value.ReviewCycleId);
                                key.Value.ReviewCycleName = rc.Name;
                                key.Value.DocumentId = rc.DocumentId;
                                key.Value.ReviewCycleIsGrouping = rc.IsGrouping;
                                foreach (Reviewer reviewer in rc.Reviewers)
                                {
                                    key.Value.Reviewers.Add(reviewer);
                                }
                            }
                        }
                        //в случае если пользователь является функциональным администратором то ему доступно абсолютно все
                        else
                        {
                            key.Value.IsReadonly = false;
                            key.Value.ReviewCycleId = 0;
                            key.Value.ReviewCycleName = String.Empty;
                            key.Value.ReviewCycleIsGrouping = false;
                            key.Value.DocumentId = 0;
                        }
                    }


                    // Change requests are applied after the administrator pass, so fields under a
                    // change request end up read-only for every user. Column 0 holds the column
                    // name and column 1 the request id. A trailing "Id" is removed in any case, so
                    // "ProjectId" maps to the key "Project".
                    using (var changeRequestTable = Session.DAO.GetChangeRequestFormData(form.Id, id))
                    {
                        foreach (System.Data.DataRow row in changeRequestTable.Rows)
                        {
                            string colPropertyName = PMPractice.Db.DbUtility.DbToString(row[0]);
                            if (!string.IsNullOrEmpty(colPropertyName))
                                if (colPropertyName.EndsWith("Id", StringComparison.OrdinalIgnoreCase))
                                    colPropertyName = colPropertyName.Substring(0, colPropertyName.Length - 2);
                            long changeRequestId = PMPractice.Db.DbUtility.DbToLong(row[1]);

                            if (access.ContainsKey(colPropertyName))
                            {
                                access[colPropertyName].IsReadonly = true;
                                access[colPropertyName].ChangeRequestId = changeRequestId;
                            }
                            else
                            {
                                // A name with no entry gets a new visible, read-only entry that
                                // carries the request id.
                                var elementAccess = new ElementAccess("formElement");
                                elementAccess.IsVisible = true;
                                elementAccess.IsReadonly = true;
                                elementAccess.ChangeRequestId = changeRequestId;
                                access.Add(colPropertyName, elementAccess);
                            }
                        }
                    }

                    // The map goes to the client inside the data dictionary under a reserved key.
                    // __userid__ below is added for both new and existing records.
                    data["__access__"] = access;
                }

                data["__userid__"] = User.Id;

                context.Response.ContentType = "application/json";
                context.Response.Write(JsonHelper.Serialize(data));
            }
            else if (context.Request.RequestType == "POST")
            {
                // Only the exact header value "true" sets the flag passed to SaveFormData. A
                // missing header, or "True", leaves it false.
                bool dontMakeMLChange = context.Request.Headers["DontMakeMLChange"] == "true";

                using (StringWriter sw = new StringWriter())
                {
                    using (JsonTextWriter writer = new JsonTextWriter(sw))
                    {
                        writer.DateFormatHandling = DateFormatHandling.MicrosoftDateFormat;

                        object packet;
                        // Packet mode needs no route id and a __packet__ list in the request data.
                        // Each item is a dictionary with "id" and "data", and it is saved as an
                        // insert when its id parses to null. The response is a JSON array of {id}
                        // objects in input order.
                        if (id == null && Data.TryGetValue("__packet__", out packet))
                        {
                            Session.NestedBeginTransaction();
                            try
                            {
                                writer.WriteStartArray();
                                List<object> data = (List<object>)packet;
                                List<object> savedIds = new List<object>();
                                foreach (Dictionary<string, object> d in data)
                                {
                                    // Assigning to the id field means that after the loop it holds
                                    // the last item's id, which FillInfo then reports.
                                    id = ParseId(d["id"]);
                                    Dictionary<string, object> fd = (Dictionary<string, object>)d["data"];
                                    EntityHelper.SaveFormData(Session, form, ref id, fd, (id == null), ZimbarUserContext, null, dontMakeMLChange);
                                    savedIds.Add(id);

                                    writer.WriteStartObject();
                                    writer.WritePropertyName("id");
                                    writer.WriteValue(id);
                                    writer.WriteEndObject();
                                }

                                //проводим проверку согласно проставленных маршрутов на сохранение для всех элементов 
                                //выполненных ранее вставок, с целью получения ошибок при проведении
                                List<string> problems = new List<string>();
                                // Checks run only after every item is saved, inside the same
                                // transaction, so problems found for one item roll back the whole
                                // packet.
                                foreach (var savedId in savedIds)
                                {
                                    using (DataTable dt = Session.DAO.CheckAfterSave(form.Entity.Id, savedId.ToString(), User.Id, MultiLanguageUtils.CurrentLanguage))
                                    {
                                        problems.AddRange(dt.Rows.Cast<DataRow>().Select(row => DbUtility.DbToString(row[0])));
                                    }
                                }


                                if (problems.Count > 0)
                                {
                                    Session.NestedRollback();
                                    // WriteError reports the failure and the method returns before
                                    // the buffered JSON is sent, so the partly written array is
                                    // dropped.
                                    WriteError(context, Resources.ErrorOnCheckSave, string.Join(",", problems));
                                    return;
                                }

                                Session.NestedCommit();

                                writer.WriteEndArray();
                            }
                            catch
                            {
                                Session.NestedRollback();
                                throw;
                            }
                        }
                        else
                        {
                            // Single-record mode saves the request data, inserting when id is
                            // null. SaveFormData sets id through ref, so a new record's id is what
                            // gets written back.
                            Session.NestedBeginTransaction();
                            try
                            {
                                EntityHelper.SaveFormData(Session, form, ref id, Data, (id == null), ZimbarUserContext, null, dontMakeMLChange);


                                //проводим проверку согласно проставленных маршрутов на сохранение для всех элементов выполненных ранее вставок, с целью получения ошибок при проведении

                                List<string> problems = CheckAfterSave(form.Entity.Id, id.ToString());
                                // Any problem from the post-save check rolls back the save and
                                // reports all the problems joined with commas.
                                if (problems.Count > 0)
                                {
                                    Session.NestedRollback();
                                    WriteError(context, Resources.ErrorOnCheckSave, string.Join(",", problems));
                                    return;
                                }

                                Session.NestedCommit();

                                writer.WriteStartObject();
                                writer.WritePropertyName("id");
                                writer.WriteValue(id);
                                writer.WriteEndObject();
                            }
                            catch (SqlException e)
                            {
                                // Any failure rolls the save back; SQL errors 8152 and 6522 are
                                // both reported as text that is too long.
                                Session.NestedRollback();
                                // The rollback runs before the number is checked. A rethrow from
                                // this clause is not caught by the general clause below, so the
                                // rollback runs only once.
                                if (e.Number == 8152)//слишком длинный текст со стороны клиента
                                {
                                    WriteError(context, Resources.ErrorTooLongText, string.Empty);
                                    return;
                                }
                                else if (e.Number == 6522)
                                {
                                    WriteError(context, Resources.ErrorTooLongText, string.Empty);
                                    return;
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            catch
                            {
                                // Failures that are not SqlException roll back and propagate
                                // unchanged.
                                Session.NestedRollback();
                                throw;
                            }
                        }
                        // Flush moves the writer's buffered text into sw before sw.ToString is
                        // read below.
                        writer.Flush();
                    }

                    context.Response.ContentType = "application/json";
                    context.Response.Write(sw.ToString());
                }
            }
        }

        /// <summary>
        /// Формирование информации об объекте воздействия для тестов скорости
        /// </summary>
        public SpeedtestInfo speedtestInfo => FillInfo();

        /// <summary>
        /// Builds the speed-test description from the state that Process stored. It returns null
        /// for any request other than GET. ElementType is "EditFormData" or "ViewFormData"
        /// depending on form.IsEditForm. ElementName is the record id as text and stays unset for a
        /// new record.
        /// </summary>
        private SpeedtestInfo FillInfo()
        {
            SpeedtestInfo info = new SpeedtestInfo();

            if (context.Request.RequestType == "GET")
            {
                if (form != null && form.Entity != null)
                {
                    info.EntityId = form.Entity.Id;
                }
                info.Account = UserName;
                if (User != null)
                {
                    info.AccountId = User.Id;
                }
                info.Ip = HttpContext.Current.Request.UserHostAddress;

                if (form != null)
                {
                    info.ElementType = form.IsEditForm ? "EditFormData" : "ViewFormData";
                }
                if (id != null)
                {
                    info.ElementName = id.ToString();
                }
            }
            else
            {
                return null;
            }

            return info;
        }
    }
}
