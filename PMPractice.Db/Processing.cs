/*
 * Provides the database-side work around records: a reader that exposes a record's fields as
 * dynamic members, the data handlers run when records change, a sender for the mail queue and the
 * note digest, and a text search over display fields. ExecuteHandlers runs each handler statement
 * at once or stores its values as JSON in DeferredHandler. ExecuteDefferedHandlers later reads
 * those rows back through the handler's query and deletes each one after it runs. The mail methods
 * record each outcome in the database row by row, so one failing letter does not stop the others.
 * GlobalSearch adds to its Result list across entities until TotalMaxCount is reached.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Web;
using PMPractice.Db.Meta.Model;

namespace PMPractice.Db.Processing
{
    /// <summary>How a change request changes a value: replaces it, adds to a list, removes from a list.</summary>
    public enum ChangeRequestType
    {
        Value = 0,
        List = 1,
        Remove = 2
    }
}

namespace PMPractice.Db.Meta.Model
{
    /// <summary>A record whose fields are read as members (phase.IsArchive).</summary>
    public class DynamicEntity : DynamicObject
    {
        /// <summary>
        /// Starts empty, so members read before Load give null rather than failing; Load replaces
        /// the dictionary.
        /// </summary>
        private IDictionary<string, object> _data = new Dictionary<string, object>();

        public DynamicEntity(PMPractice.Db.Model model)
        {
            Model = model;
        }

        public PMPractice.Db.Model Model { get; private set; }

        /// <summary>Reads the record; a missing record leaves every member null.</summary>
        public void Load(DbSession session, Entity entity, object id)
        {
            // The copy uses a case-insensitive comparer, so phase.isarchive and phase.IsArchive
            // read the same field; a null result becomes an empty dictionary.
            _data = new Dictionary<string, object>(Web.EntityHelper.GetEntityData(session, entity, id, false) ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Returning true even for a missing key makes every member name valid: an unknown name
            // yields null instead of a binder exception.
            _data.TryGetValue(binder.Name, out result);
            return true;
        }
    }
}

namespace PMPractice.Db.Web
{
    /// <summary>
    /// The data handlers of the metadata (MetaDataHandler): statements run when records of their
    /// entity change, with the new values as @Name and the old ones as @Old_Name; deferred ones
    /// are queued and run by the warm-up.
    /// </summary>
    public static class DataHandlerExecutor
    {
        /// <summary>
        /// Merges both states into one parameter set: keys from before get the Old_ prefix and keys
        /// from after keep their names. For example, before {Status: 1} and after {Status: 2} give
        /// {Old_Status: 1, Status: 2}. A null side adds nothing, and because after is written last,
        /// a key in it named Old_X overwrites the old value.
        /// </summary>
        private static Dictionary<string, object> Values(IDictionary<string, object> before, IDictionary<string, object> after)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (before != null)
                foreach (var pair in before)
                    values["Old_" + pair.Key] = pair.Value;
            if (after != null)
                foreach (var pair in after)
                    values[pair.Key] = pair.Value;
            return values;
        }

        public static void ExecuteHandlers(DbSession session, Entity entity, IDictionary<string, object> before, IDictionary<string, object> after)
        {
            var values = Values(before, after);
            // Handlers run in Position order on the caller's session. A deferred handler does not
            // run here; it stores the whole merged set, old and new values, as JSON together with
            // its handler id.
            using (var handlers = session.ExecuteDataTable("SELECT DataHandlerId, Query, IsDeferred FROM MetaDataHandler WHERE EntityId = @EntityId ORDER BY Position", new SqlParam("EntityId", entity.Id)))
                foreach (DataRow handler in handlers.Rows)
                {
                    var query = DbUtility.DbToString(handler["Query"]);
                    if (DbUtility.DbToBoolean(handler["IsDeferred"]))
                        session.ExecuteNonQuery("INSERT INTO DeferredHandler (DataHandlerId, Data, CreationDate) VALUES (@Id, @Data, @Date)",
                            new SqlParam("Id", handler["DataHandlerId"]), new SqlParam("Data", JsonHelper.Serialize(values)), new SqlParam("Date", DateTime.Now));
                    else
                        session.ExecuteNonQuery(query, values);
                }
        }

        /// <summary>Runs and removes every queued deferred handler call.</summary>
        public static void ExecuteDefferedHandlers(string connectionString)
        {
            // Opens a session of its own from the connection string; the finally closes it only if
            // it became active.
            var session = new DbSession(connectionString);
            try
            {
                session.Open();
                // Ordering by queue id replays calls in the order they were queued. The inner join
                // takes each handler's current Query, and queue rows whose handler no longer
                // exists are not read.
                using (var queue = session.ExecuteDataTable("SELECT q.DeferredHandlerId, q.Data, h.Query FROM DeferredHandler q INNER JOIN MetaDataHandler h ON h.DataHandlerId = q.DataHandlerId ORDER BY q.DeferredHandlerId"))
                    foreach (DataRow row in queue.Rows)
                    {
                        var query = DbUtility.DbToString(row["Query"]);
                        // The JSON comes back as a plain dictionary and is copied
                        // case-insensitively so parameter names match as they did in
                        // ExecuteHandlers.
                        var values = JsonHelper.DeserializeJson(DbUtility.DbToString(row["Data"])) as IDictionary<string, object>;
                        session.ExecuteNonQuery(query, new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase));
                        // A row is deleted only after its statement succeeds; an exception ends
                        // the loop and leaves that row and all later ones queued for the next run.
                        session.ExecuteNonQuery("DELETE FROM DeferredHandler WHERE DeferredHandlerId = @Id", new SqlParam("Id", row["DeferredHandlerId"]));
                    }
            }
            finally
            {
                if (session.Active)
                    session.Close();
            }
        }
    }

    /// <summary>Sends the mail queue and the digest of unread notes over SMTP.</summary>
    public static class MailSender
    {
        /// <summary>
        /// Credentials are attached only when a password is given; otherwise the client sends
        /// without a NetworkCredential.
        /// </summary>
        private static SmtpClient Client(string server, int port, string email, string password)
        {
            var client = new SmtpClient(server, port);
            if (!string.IsNullOrEmpty(password))
                client.Credentials = new NetworkCredential(email, password);
            return client;
        }

        /// <summary>
        /// Sends each unsent letter of the queue that has had fewer than retryLimit attempts; a
        /// sent letter gets its date, one that fails for any reason one attempt more.
        /// </summary>
        public static void ProcessMail(PMPractice.Db.Model model, string server, int port, string email, string password, int retryLimit)
        {
            var session = model.Session;
            // Only unsent rows below the limit are read. With retryLimit 3, a row at Attempts 2 is
            // tried once more, while a row at Attempts 3 is never read again.
            using (var client = Client(server, port, email, password))
            using (var queue = session.ExecuteDataTable("SELECT MailQueueId, Recipient, Subject, Body FROM MailQueue WHERE SentDate IS NULL AND Attempts < @Limit ORDER BY MailQueueId", new SqlParam("Limit", retryLimit)))
                foreach (DataRow row in queue.Rows)
                {
                    var id = new SqlParam("Id", row["MailQueueId"]);
                    try
                    {
                        // The configured email is the sender and the stored body is sent as HTML;
                        // the message is disposed after Send.
                        using (var message = new MailMessage(email, DbUtility.DbToString(row["Recipient"]), DbUtility.DbToString(row["Subject"]), DbUtility.DbToString(row["Body"])) { IsBodyHtml = true })
                            client.Send(message);
                        session.ExecuteNonQuery("UPDATE MailQueue SET SentDate = @Date WHERE MailQueueId = @Id", new SqlParam("Date", DateTime.Now), id);
                    }
                    catch (Exception)
                    {
                        // A failure in Send or in the SentDate update lands here and counts one
                        // attempt for that row only.
                        session.ExecuteNonQuery("UPDATE MailQueue SET Attempts = Attempts + 1 WHERE MailQueueId = @Id", id);
                    }
                }
        }

        /// <summary>One letter per account listing its notes not yet sent in a digest; they are then marked sent.</summary>
        public static void SendDigest(PMPractice.Db.Model model, string server, int port, string email, string password)
        {
            var session = model.Session;
            // Rows are sorted by account, so GroupBy yields one group per account. Accounts
            // without an email and notes that already have a DigestDate are left out.
            using (var client = Client(server, port, email, password))
            using (var notes = session.ExecuteDataTable("SELECT n.NoteId, n.Subject, n.Body, a.AccountId, a.Email FROM Note n INNER JOIN Account a ON a.AccountId = n.AccountId WHERE n.DigestDate IS NULL AND a.Email IS NOT NULL ORDER BY a.AccountId, n.NoteId"))
                foreach (var group in notes.Rows.Cast<DataRow>().GroupBy(r => DbUtility.DbToLong(r["AccountId"])))
                {
                    // Subject and body are HTML-encoded, so markup inside a note shows as text
                    // within its list item.
                    var body = new StringBuilder("<ul>");
                    foreach (var note in group)
                        body.Append("<li><b>" + HttpUtility.HtmlEncode(DbUtility.DbToString(note["Subject"])) + "</b><br/>" + HttpUtility.HtmlEncode(DbUtility.DbToString(note["Body"])) + "</li>");
                    body.Append("</ul>");
                    try
                    {
                        // Every row of a group carries the same account email, so the first row's
                        // email is used; the subject line is the model's title.
                        using (var message = new MailMessage(email, DbUtility.DbToString(group.First()["Email"]), model.Title, body.ToString()) { IsBodyHtml = true })
                            client.Send(message);
                    }
                    catch (Exception)
                    {
                        // The account's notes wait for the next digest; the others go on.
                        continue;
                    }
                    // DigestDate is set only after a successful send, so a delivered note is not
                    // listed again in a later digest.
                    foreach (var note in group)
                        session.ExecuteNonQuery("UPDATE Note SET DigestDate = @Date WHERE NoteId = @Id", new SqlParam("Date", DateTime.Now), new SqlParam("Id", note["NoteId"]));
                }
        }
    }

    /// <summary>Finds records of the searchable entities whose display field contains a text.</summary>
    public class GlobalSearch
    {
        /// <summary>
        /// By default the search returns at most 50 results overall, with no limit per entity until
        /// EntityMaxCount is set.
        /// </summary>
        public GlobalSearch()
        {
            TotalMaxCount = 50;
            EntityMaxCount = int.MaxValue;
            Result = new List<Dictionary<string, object>>();
        }

        public int TotalMaxCount { get; set; }
        /// <summary>The most records taken from one entity.</summary>
        public int EntityMaxCount { get; set; }
        public List<Dictionary<string, object>> Result { get; private set; }

        /// <summary>
        /// Entities that are not searchable or have no display field are skipped. Before each
        /// entity the remaining room is checked, and LIMIT is the smaller of EntityMaxCount and
        /// that room. For example, with TotalMaxCount 50, EntityMaxCount 10 and 45 results so far,
        /// the next entity gets LIMIT 5. Result is never cleared, so a second call adds to the
        /// first call's list.
        /// </summary>
        public void Search(PMPractice.Db.Model model, DbSession session, string text)
        {
            foreach (var entity in model.Entities.Where(e => e.IsSearchable && !string.IsNullOrEmpty(e.EntityDisplayFieldName)))
            {
                if (Result.Count >= TotalMaxCount)
                    break;
                // Table and field names come from the model inside brackets, while the text goes
                // in as a parameter wrapped in % by || concatenation, so it matches anywhere in
                // the field. ORDER BY 2 sorts by Name.
                var sql = "SELECT [" + entity.EntityIdFieldName + "] AS Id, [" + entity.EntityDisplayFieldName + "] AS Name FROM [" + entity.TableName + "] WHERE [" + entity.EntityDisplayFieldName + "] LIKE '%' || @Text || '%' ORDER BY 2 LIMIT @Count";
                using (var table = session.ExecuteDataTable(sql, new SqlParam("Text", text), new SqlParam("Count", Math.Min(EntityMaxCount, TotalMaxCount - Result.Count))))
                    foreach (DataRow row in table.Rows)
                        Result.Add(new Dictionary<string, object>
                        {
                            { "__type__", "entity" },
                            { "EntityId", entity.Id },
                            { "EntityName", entity.Name },
                            { "EntityTitle", entity.CultureTitle },
                            { "Id", DbUtility.FromDb(row["Id"]) },
                            { "Name", DbUtility.DbToString(row["Name"]) },
                            { "Url", "/asyst/" + entity.Name + "/form/auto/" + row["Id"] + "?mode=view" }
                        });
            }
        }
    }
}
