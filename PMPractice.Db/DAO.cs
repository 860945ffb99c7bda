using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using PMPractice.Db.Meta.Model;

namespace PMPractice.Db
{
    /// <summary>
    /// The statements of the application over its database (SQLite's dialect, run through the
    /// SQL Server stand-in).
    /// </summary>
    public class DAO
    {
        /// <summary>
        /// This one session is shared by every method. Its open state and lifetime are the caller's
        /// responsibility.
        /// </summary>
        private readonly DbSession _session;

        public DAO(DbSession session)
        {
            _session = session;
        }

        private DataTable Table(string sql, params SqlParam[] parameters) { return _session.ExecuteDataTable(sql, parameters); }
        private object Scalar(string sql, params SqlParam[] parameters) { return _session.ExecuteScalar(sql, parameters); }
        private int Execute(string sql, params SqlParam[] parameters) { return _session.ExecuteNonQuery(sql, parameters); }
        /// <summary>
        /// Parameter names are given without the @ that the statements use.
        /// </summary>
        private static SqlParam P(string name, object value) { return new SqlParam(name, value); }

        #region accounts and settings

        public void UpdatePassword(long userId, string password)
        {
            // Stores the value as given in Password, the column ValidateUser compares when hashed
            // passwords are off.
            Execute("UPDATE [User] SET Password = @Password WHERE UserId = @UserId", P("Password", password), P("UserId", userId));
        }

        public void UpdateHashPassword(long userId, string passwordHash, string passwordSalt)
        {
            // Hash and salt are written together. ValidateUser fails the hashed check if either is
            // empty and recomputes the hash with CryptoUtility.GenerateHash(password, salt).
            Execute("UPDATE [User] SET PasswordHash = @Hash, PasswordSalt = @Salt WHERE UserId = @UserId", P("Hash", passwordHash), P("Salt", passwordSalt), P("UserId", userId));
        }

        /// <summary>The deputies of an account, with the period of each.</summary>
        public DataTable GetZimbarList(long userId)
        {
            // d.AccountId is the account being covered and d.DeputyId is the deputy whose details
            // are returned, sorted by full name.
            return Table("SELECT a.FullName, a.Account, a.AccountId, d.BeginDate, d.EndDate FROM Deputy d INNER JOIN Account a ON a.AccountId = d.DeputyId WHERE d.AccountId = @UserId ORDER BY a.FullName", P("UserId", userId));
        }

        /// <summary>The messages of the entity's after-save checks that fail for a record.</summary>
        public DataTable CheckAfterSave(Guid entityId, string id, long userId, string lang)
        {
            // The result always has a single Message column. It is empty when every check passes
            // or the entity has no checks.
            var messages = new DataTable();
            messages.Columns.Add("Message", typeof(string));
            // Checks run in Position order, so their messages come back in that order.
            using (var checks = Table("SELECT Query, Message FROM MetaSaveCheck WHERE EntityId = @EntityId ORDER BY Position", P("EntityId", entityId)))
                foreach (DataRow check in checks.Rows)
                {
                    var query = DbUtility.DbToString(check["Query"]);
                    // Each check's Query is a scalar statement that can use Id, UserId and Lang.
                    var values = new Dictionary<string, object> { { "Id", id }, { "UserId", userId }, { "Lang", lang } };
                    // Only a result that DbToBoolean reads as false adds the check's message,
                    // translated for the thread's culture.
                    if (!DbUtility.DbToBoolean(_session.ExecuteScalar(query, values)))
                        messages.Rows.Add(MultiLanguageUtils.ThreadCultureString(DbUtility.DbToString(check["Message"])));
                }
            return messages;
        }

        #endregion

        #region views and entities

        public DataTable GetAllowedViews(long userId)
        {
            return Table("SELECT ViewId AS AllowedViewId FROM AllowedView WHERE AccountId = @UserId", P("UserId", userId));
        }

        public bool HasAllowAutoView(long userId)
        {
            // A permission row with a null ViewId counts, so a single such row makes this true.
            return DbUtility.DbToLong(Scalar("SELECT COUNT(*) FROM AllowedView WHERE AccountId = @UserId AND ViewId IS NULL", P("UserId", userId))) > 0;
        }

        /// <summary>The entities whose records the account may add and change.</summary>
        public DataTable GetModifiedEntities(long userId)
        {
            return Table("SELECT EntityId AS ModifiedEntityId FROM ModifiedEntity WHERE AccountId = @UserId", P("UserId", userId));
        }

        /// <summary>The entity's visible fields of every record, the id and display fields first.</summary>
        public DataTable GetEntityDisplayQuery(Entity entity)
        {
            var columns = new List<string>();
            // The id and display fields come first, then the visible, non-computed columns. Empty
            // names are skipped and duplicates are dropped without regard to case. For example, id
            // "Id", display "Name" and columns Name and Budget give [Id], [Name], [Budget].
            foreach (var name in new[] { entity.EntityIdFieldName, entity.EntityDisplayFieldName }.Concat(entity.GetColumns(true).Where(c => c.IsVisible && !c.IsComputed).Select(c => c.Name)))
                if (!string.IsNullOrEmpty(name) && !columns.Contains(name, StringComparer.OrdinalIgnoreCase))
                    columns.Add(name);
            // Names are wrapped in brackets, and the rows are sorted by the display field only
            // when the entity has one.
            return Table("SELECT " + string.Join(", ", columns.Select(c => "[" + c + "]")) + " FROM [" + entity.TableName + "]" +
                (string.IsNullOrEmpty(entity.EntityDisplayFieldName) ? string.Empty : " ORDER BY [" + entity.EntityDisplayFieldName + "]"));
        }

        /// <summary>
        /// The records of an entity for a picklist: id and display fields, with the other visible
        /// fields when withFields, ordered by the display field when ordered, only the first
        /// hundred when limited.
        /// </summary>
        public DataTable GetEntitySelectQuery(Entity entity, bool withDisplay, bool withFields, bool ordered, bool limited)
        {
            // The id field is always the first column. The display field follows only when
            // withDisplay is set and the entity has one.
            var columns = new List<string> { entity.EntityIdFieldName };
            if (withDisplay && !string.IsNullOrEmpty(entity.EntityDisplayFieldName))
                columns.Add(entity.EntityDisplayFieldName);
            if (withFields)
                columns.AddRange(entity.GetColumns(true).Where(c => c.IsVisible && !columns.Contains(c.Name)).Select(c => c.Name));
            var sql = "SELECT " + string.Join(", ", columns.Select(c => "[" + c + "]")) + " FROM [" + entity.TableName + "]";
            if (ordered && !string.IsNullOrEmpty(entity.EntityDisplayFieldName))
                sql += " ORDER BY [" + entity.EntityDisplayFieldName + "]";
            // LIMIT comes after ORDER BY, so a query that is both ordered and limited returns the
            // first hundred in display order.
            if (limited)
                sql += " LIMIT 100";
            return Table(sql);
        }

        #endregion

        #region view samples

        public void DeleteViewSample(Guid sampleId)
        {
            Execute("DELETE FROM ViewSample WHERE ViewSampleId = @Id", P("Id", sampleId));
        }

        /// <summary>
        /// Saves a layout of a view: the named one (or, without a name, the default one) of the
        /// user is replaced; guid gives the id of a new layout.
        /// </summary>
        public void MergeViewSample(long userId, string viewName, object name, string sample, object guid)
        {
            // The Name test treats null as the default layout, because Name = NULL is never true
            // in SQL. A null name matches the row whose Name IS NULL.
            var updated = Execute("UPDATE ViewSample SET Sample = @Sample WHERE AccountId = @UserId AND ViewName = @ViewName AND ((Name IS NULL AND @Name IS NULL) OR Name = @Name)",
                P("Sample", sample), P("UserId", userId), P("ViewName", viewName), P("Name", name));
            // An insert happens only when no existing layout was updated. The stored id is guid
            // when it is a Guid value, and a new one otherwise.
            if (updated == 0)
                Execute("INSERT INTO ViewSample (ViewSampleId, AccountId, ViewName, Name, Sample) VALUES (@Id, @UserId, @ViewName, @Name, @Sample)",
                    P("Id", guid is Guid ? guid : Guid.NewGuid()), P("UserId", userId), P("ViewName", viewName), P("Name", name), P("Sample", sample));
        }

        public DataTable GetViewSampleById(Guid id)
        {
            return Table("SELECT ViewSampleId, Name AS name, Sample AS sample FROM ViewSample WHERE ViewSampleId = @Id", P("Id", id));
        }

        public DataTable GetViewSampleDefault(long userId, string viewName)
        {
            // The default layout is the row with a null Name. GetViewSamplesForUser below lists
            // only the named layouts, sorted by name.
            return Table("SELECT ViewSampleId, Sample AS sample FROM ViewSample WHERE AccountId = @UserId AND ViewName = @ViewName AND Name IS NULL", P("UserId", userId), P("ViewName", viewName));
        }

        public DataTable GetViewSamplesForUser(long userId, string viewName)
        {
            return Table("SELECT ViewSampleId AS viewSampleId, Name AS name FROM ViewSample WHERE AccountId = @UserId AND ViewName = @ViewName AND Name IS NOT NULL ORDER BY Name", P("UserId", userId), P("ViewName", viewName));
        }

        #endregion

        #region board, comments, chat

        public void InsertBoardRecord(long userId, string body)
        {
            Execute("INSERT INTO Board (AccountId, Body, CreationDate) VALUES (@UserId, @Body, @Date)", P("UserId", userId), P("Body", body), P("Date", DateTime.Now));
        }

        /// <summary>The number of messages the account has not read.</summary>
        public long GetBoardCount(long userId)
        {
            // An account with no BoardRead row starts from 0, so every post counts. For example,
            // LastPostId 40 with posts 1 to 45 gives 5.
            return DbUtility.DbToLong(Scalar("SELECT COUNT(*) FROM Board WHERE PostId > COALESCE((SELECT LastPostId FROM BoardRead WHERE AccountId = @UserId), 0)", P("UserId", userId)));
        }

        /// <summary>A page (newest first) of the messages after lastId.</summary>
        public DataTable GetBoard(long lastId, long pageSize, long pageNo)
        {
            // pageNo starts at 1: pageNo 3 with pageSize 20 skips 40 rows. Only posts after lastId
            // are returned, newest first.
            return Table("SELECT b.PostId, b.CreationDate, a.FullName AS UserName, b.Body FROM Board b INNER JOIN Account a ON a.AccountId = b.AccountId WHERE b.PostId > @LastId ORDER BY b.PostId DESC LIMIT @Size OFFSET @Skip",
                P("LastId", lastId), P("Size", pageSize), P("Skip", (pageNo - 1) * pageSize));
        }

        public void MergeBoardReads(long userId, long maxPostId)
        {
            // The update only moves the read mark forward. When it changes no row, the insert
            // runs, but the NOT EXISTS guard keeps an existing mark from being duplicated. For
            // example, a stored 50 with maxPostId 40 changes nothing.
            if (Execute("UPDATE BoardRead SET LastPostId = @PostId WHERE AccountId = @UserId AND LastPostId < @PostId", P("PostId", maxPostId), P("UserId", userId)) == 0)
                Execute("INSERT INTO BoardRead (AccountId, LastPostId) SELECT @UserId, @PostId WHERE NOT EXISTS (SELECT 1 FROM BoardRead WHERE AccountId = @UserId)", P("PostId", maxPostId), P("UserId", userId));
        }

        public void InsertComment(Guid entityId, object dataId, long userId, string content, long? parentId)
        {
            // DataId is stored as text through Convert.ToString, so 7 and "7" match the same
            // record. The other comment queries convert it the same way. ParentId is null for a
            // top-level comment.
            Execute("INSERT INTO Comment (EntityId, DataId, AuthorID, Content, ParentId, CreationDate) VALUES (@EntityId, @DataId, @UserId, @Content, @ParentId, @Date)",
                P("EntityId", entityId), P("DataId", Convert.ToString(dataId)), P("UserId", userId), P("Content", content), P("ParentId", parentId), P("Date", DateTime.Now));
        }

        public void DeleteComment(int commentId)
        {
            // Deleting only sets DeletionDate. The row stays, and GetComments still returns it
            // with isDeleted 1.
            Execute("UPDATE Comment SET DeletionDate = @Date WHERE CommentListID = @Id", P("Date", DateTime.Now), P("Id", commentId));
        }

        /// <summary>The number of the record's comments after a comment (all of them without one).</summary>
        public DataTable GetCommentsCount(Guid entityId, int? commentId, object dataId)
        {
            // Deleted comments are counted too. A null commentId turns off the id filter, and the
            // result is one row with CommentsCount.
            return Table("SELECT COUNT(*) AS CommentsCount FROM Comment WHERE EntityId = @EntityId AND DataId = @DataId AND (@CommentId IS NULL OR CommentListID > @CommentId)",
                P("EntityId", entityId), P("DataId", Convert.ToString(dataId)), P("CommentId", commentId));
        }

        public DataTable GetComments(Guid entityId, object dataId)
        {
            // answerCount counts every reply, deleted ones included. parentName comes from left
            // joins, so it is null for top-level comments. Rows are sorted by id, which is
            // insertion order.
            return Table(@"SELECT c.CommentListID, c.AuthorID, a.FullName AS Name, pa.FullName AS parentName, c.Content, c.CreationDate, c.DeletionDate,
                CASE WHEN c.DeletionDate IS NULL THEN 0 ELSE 1 END AS isDeleted, c.ParentId,
                (SELECT COUNT(*) FROM Comment x WHERE x.ParentId = c.CommentListID) AS answerCount
                FROM Comment c INNER JOIN Account a ON a.AccountId = c.AuthorID
                LEFT JOIN Comment p ON p.CommentListID = c.ParentId LEFT JOIN Account pa ON pa.AccountId = p.AuthorID
                WHERE c.EntityId = @EntityId AND c.DataId = @DataId ORDER BY c.CommentListID", P("EntityId", entityId), P("DataId", Convert.ToString(dataId)));
        }

        public void InsertChatTemplate(long userId, string template)
        {
            Execute("INSERT INTO ChatTemplate (AccountId, Template) VALUES (@UserId, @Template)", P("UserId", userId), P("Template", template));
        }

        public void DeleteChatUserTemplates(long userId)
        {
            Execute("DELETE FROM ChatTemplate WHERE AccountId = @UserId", P("UserId", userId));
        }

        public DataTable GetChatData(long userId)
        {
            // Templates come back in the order they were added, by ChatTemplateId.
            return Table("SELECT Template FROM ChatTemplate WHERE AccountId = @UserId ORDER BY ChatTemplateId", P("UserId", userId));
        }

        /// <summary>
        /// A note for each member of the record's role, and its letter queued in the mail queue.
        /// </summary>
        public void InsertNote(Guid entityId, long userId, object dataId, string subject, string body, string htmlBody, long roleId, int priority)
        {
            // Adds one note per member of the role on the record. With no members, neither
            // statement inserts anything.
            Execute(@"INSERT INTO Note (EntityId, DataId, AuthorId, AccountId, Subject, Body, Priority, CreationDate)
                SELECT @EntityId, @DataId, @UserId, m.AccountId, @Subject, @Body, @Priority, @Date FROM RoleMember m WHERE m.EntityId = @EntityId AND m.DataId = @DataId AND m.RoleId = @RoleId",
                P("EntityId", entityId), P("DataId", Convert.ToString(dataId)), P("UserId", userId), P("Subject", subject), P("Body", body), P("Priority", priority), P("Date", DateTime.Now), P("RoleId", roleId));
            // Uses the same member filter as the note insert, but mails only members who have an
            // Email. The letter carries htmlBody, while the note keeps the plain body. Attempts
            // starts at 0.
            Execute(@"INSERT INTO MailQueue (Recipient, Subject, Body, Attempts, CreationDate)
                SELECT a.Email, @Subject, @Html, 0, @Date FROM RoleMember m INNER JOIN Account a ON a.AccountId = m.AccountId WHERE m.EntityId = @EntityId AND m.DataId = @DataId AND m.RoleId = @RoleId AND a.Email IS NOT NULL",
                P("Subject", subject), P("Html", htmlBody), P("Date", DateTime.Now), P("EntityId", entityId), P("DataId", Convert.ToString(dataId)), P("RoleId", roleId));
        }

        #endregion

        #region search and tags

        /// <summary>The search procedure (sp_FindAll) of the database.</summary>
        public DataTable FindAll(string text, string action, int maxCount, string account, string lang)
        {
            // Runs the stored procedure with named parameters and returns its result set as a
            // table.
            return _session.ExecuteProcedure("sp_FindAll", P("Text", text), P("Action", action), P("MaxCount", maxCount), P("Account", account), P("Lang", lang));
        }

        /// <summary>The tags with the title of their entity or of their tag type.</summary>
        public DataTable GetGleaningTreeData()
        {
            // Left joins keep tags that have no entity or tag type; their titles are then null.
            return Table(@"SELECT t.GleaningTagId, t.Name, e.ListTitle AS EntityTitle, gtt.Title AS gttTitle FROM GleaningTag t
                LEFT JOIN MetaEntity e ON e.EntityId = t.EntityId LEFT JOIN GleaningTagType gtt ON gtt.GleaningTagTypeId = t.GleaningTagTypeId ORDER BY t.Name");
        }

        #endregion

        #region phases and points

        public DataTable GetActivityPhasesByEntity(Guid entityId)
        {
            // Archived phases are included and flagged by IsArchive.
            return Table("SELECT ActivityPhaseId, Name, Position, IsArchive FROM ActivityPhase WHERE EntityId = @EntityId ORDER BY Position", P("EntityId", entityId));
        }

        /// <summary>
        /// The phases of an activity's life cycle with their names in the language, dates and
        /// status (1 passed, 2 current, 0 ahead).
        /// </summary>
        public DataTable GetActivityPhases(object id, string lang)
        {
            // With phases at positions 1, 2 and 3 and the activity at position 2, Status is 1, 2,
            // 0. With no current phase, cur is null and every phase gets 0. A missing translation
            // falls back to the phase Name.
            return Table(@"SELECT p.ActivityPhaseId, p.Position, COALESCE(t.Value, p.Name) AS Name, p.Tooltip,
                CASE WHEN p.ActivityPhaseId = a.ActivityPhaseId THEN 2 WHEN p.Position < cur.Position THEN 1 ELSE 0 END AS Status,
                d.PlanDate, d.FactDate, d.FactDate AS finish
                FROM Activity a INNER JOIN ActivityPhase p ON p.EntityId = a.EntityId
                LEFT JOIN ActivityPhase cur ON cur.ActivityPhaseId = a.ActivityPhaseId
                LEFT JOIN ActivityPhaseDate d ON d.ActivityId = a.ActivityId AND d.ActivityPhaseId = p.ActivityPhaseId
                LEFT JOIN Translation t ON t.Name = p.Name AND t.Lang = @Lang
                WHERE a.ActivityId = @Id ORDER BY p.Position", P("Id", id), P("Lang", lang));
        }

        /// <summary>The activities a point belongs to.</summary>
        public DataTable GetActivityPhasesByPoint(long pointId, string lang)
        {
            // Joins the point to its activity and returns the activity's entity and current phase.
            return Table("SELECT a.EntityId, a.ActivityId, a.ActivityPhaseId FROM Point pt INNER JOIN Activity a ON a.ActivityId = pt.ActivityId WHERE pt.PointId = @PointId", P("PointId", pointId));
        }

        public int GetCurrentActivityPhaseId(object id)
        {
            return DbUtility.DbToInt(Scalar("SELECT ActivityPhaseId FROM Activity WHERE ActivityId = @Id", P("Id", id)));
        }

        /// <summary>Moves the activity to the phase; the phase gets today as its fact date.</summary>
        public void SetActivityPhaseId(object id, long phaseId)
        {
            Execute("UPDATE Activity SET ActivityPhaseId = @PhaseId WHERE ActivityId = @Id", P("PhaseId", phaseId), P("Id", id));
        }

        /// <summary>The required point templates of the phase of which the activity has no point yet.</summary>
        public DataTable GetActivityPointTemplates(Guid entityId, long phaseId, long id)
        {
            // A template drops out once the activity has any point from it, finished or not.
            return Table(@"SELECT t.PointTemplateId, t.Name FROM PointTemplate t WHERE t.EntityId = @EntityId AND t.ActivityPhaseId = @PhaseId AND t.IsRequired = 1
                AND NOT EXISTS (SELECT 1 FROM Point p WHERE p.ActivityId = @Id AND p.PointTemplateId = t.PointTemplateId) ORDER BY t.Name",
                P("EntityId", entityId), P("PhaseId", phaseId), P("Id", id));
        }

        public DataTable GetPointTemplateData(Guid entityId)
        {
            // The inner join leaves out templates whose phase row is missing. Rows are sorted by
            // phase position, then by name.
            return Table("SELECT t.PointTemplateId, t.Name, p.Name AS PhaseName FROM PointTemplate t INNER JOIN ActivityPhase p ON p.ActivityPhaseId = t.ActivityPhaseId WHERE t.EntityId = @EntityId ORDER BY p.Position, t.Name",
                P("EntityId", entityId));
        }

        public string GetPointTemplateName(int pointTemplateId)
        {
            return DbUtility.DbToString(Scalar("SELECT Name FROM PointTemplate WHERE PointTemplateId = @Id", P("Id", pointTemplateId)));
        }

        /// <summary>For each document slot, its name and the number of the activity's files in it (cnt).</summary>
        public DataTable GetFillDocuments(long id, List<long> documentTypeIds)
        {
            // Each id gets its own parameter named from its index, so ids 5 and 9 become d0 and
            // d1.
            var parameters = documentTypeIds.Select((d, i) => P("d" + i, d)).ToList();
            parameters.Add(P("DataId", id.ToString()));
            // The IN list is built from the names of the first documentTypeIds.Count parameters
            // only, leaving out DataId. DataId is compared as text.
            return Table("SELECT d.DocumentId, d.Name AS name, (SELECT COUNT(*) FROM DocumentFile f WHERE f.DocumentId = d.DocumentId AND f.DataId = @DataId) AS cnt FROM Document d WHERE d.DocumentId IN (" +
                string.Join(", ", parameters.Take(documentTypeIds.Count).Select(p => p.Name)) + ")", parameters.ToArray());
        }

        /// <summary>
        /// The activity's points (of one template, when given) that are finished - the source
        /// point, being closed now, counting as finished - or, with finished false, that are not.
        /// </summary>
        private long CountPoints(long id, int? pointTemplateId, object sourcePointId, bool finished)
        {
            // A null @TemplateId turns off the template filter. A null @SourcePointId makes
            // PointId = NULL, which COALESCE turns into 0, so only IsFinished counts. For example,
            // finished point A and open source point B give 2 when counting finished points.
            return DbUtility.DbToLong(Scalar(@"SELECT COUNT(*) FROM Point WHERE ActivityId = @Id AND (@TemplateId IS NULL OR PointTemplateId = @TemplateId)
                AND (IsFinished = 1 OR COALESCE(PointId = @SourcePointId, 0)) = @Finished",
                P("Id", id), P("TemplateId", pointTemplateId), P("SourcePointId", sourcePointId), P("Finished", finished)));
        }

        /// <summary>Whether the activity has a point that is not finished.</summary>
        public bool CheckUnclosedPoints(long id)
        {
            // No template and no source point: this counts any point of the activity that is not
            // finished.
            return CountPoints(id, null, null, false) > 0;
        }

        /// <summary>The number of the activity's finished points of a template.</summary>
        public int CheckUnclosedPoints2(long id, int pointTemplateId, object sourcePointId)
        {
            return (int)CountPoints(id, pointTemplateId, sourcePointId, true);
        }

        /// <summary>The database's own archive check (procedure sp_CheckPointBeforeArchive), when it has one.</summary>
        public bool CheckPointBeforeArchive(long id)
        {
            // An empty result means false; otherwise the first cell of the first row decides.
            using (var table = _session.ExecuteProcedure("sp_CheckPointBeforeArchive", P("ActivityId", id)))
                return table.Rows.Count > 0 && DbUtility.DbToBoolean(table.Rows[0][0]);
        }

        /// <summary>Whether the point's template belongs to its activity's current phase.</summary>
        public bool CheckIsCurrentPhasePoint(object pointId)
        {
            return DbUtility.DbToLong(Scalar(@"SELECT COUNT(*) FROM Point pt INNER JOIN PointTemplate t ON t.PointTemplateId = pt.PointTemplateId
                INNER JOIN Activity a ON a.ActivityId = pt.ActivityId WHERE pt.PointId = @Id AND t.ActivityPhaseId = a.ActivityPhaseId", P("Id", pointId))) > 0;
        }

        /// <summary>The rules of a phase (rows for Rule) with the ids that attach them.</summary>
        public DataTable GetAccessPhaseRules(Guid entityId, long phaseId)
        {
            return Table(@"SELECT apr.AccessPhaseRuleId, r.RuleId, r.Name, r.Title, r.Description, r.Query FROM AccessPhaseRule apr INNER JOIN MetaRule r ON r.RuleId = apr.RuleId
                WHERE apr.EntityId = @EntityId AND apr.ActivityPhaseId = @PhaseId ORDER BY apr.AccessPhaseRuleId", P("EntityId", entityId), P("PhaseId", phaseId));
        }

        public DataTable GetReviewCycleInfo(Guid entityId)
        {
            // Returns the entity's own cycles plus the shared ones with a null EntityId.
            return Table("SELECT ReviewCycleId, Name FROM ReviewCycle WHERE EntityId = @EntityId OR EntityId IS NULL ORDER BY Name", P("EntityId", entityId));
        }

        public DataTable GetDocumentsByEntity(Guid entityId)
        {
            return Table("SELECT DocumentId, Name, Identifier, Position, IsFile AS isFile, IsLink AS isLink FROM Document WHERE EntityId = @EntityId ORDER BY Position", P("EntityId", entityId));
        }

        #endregion

        #region change requests

        public long GetChangeRequestReviewId(long userId, long changeRequestId)
        {
            // Looks up the review row this account holds on the request.
            return DbUtility.DbToLong(Scalar("SELECT ChangeRequestReviewId FROM ChangeRequestReview WHERE AccountId = @UserId AND ChangeRequestId = @Id", P("UserId", userId), P("Id", changeRequestId)));
        }

        /// <summary>
        /// The request's state from its reviews: declined (3) once a review is declined, agreed (2)
        /// once every review is agreed or, for a request with a super reviewer, a super reviewer
        /// agreed; in review (1) otherwise.
        /// </summary>
        private int UpdateChangeRequestState(long changeRequestId)
        {
            // The CASE branches are checked in order, so one declined review outranks everything.
            // A request with no reviews at all also passes the NOT EXISTS test and becomes agreed
            // (2).
            Execute(@"UPDATE ChangeRequest SET State = CASE
                WHEN EXISTS (SELECT 1 FROM ChangeRequestReview r WHERE r.ChangeRequestId = ChangeRequest.ChangeRequestId AND r.State = 3) THEN 3
                WHEN NOT EXISTS (SELECT 1 FROM ChangeRequestReview r WHERE r.ChangeRequestId = ChangeRequest.ChangeRequestId AND r.State <> 2) THEN 2
                WHEN IsSuper = 1 AND EXISTS (SELECT 1 FROM ChangeRequestReview r WHERE r.ChangeRequestId = ChangeRequest.ChangeRequestId AND r.IsSuper = 1 AND r.State = 2) THEN 2
                ELSE 1 END WHERE ChangeRequestId = @Id", P("Id", changeRequestId));
            // Reads the stored state back, so the return value is what the update wrote.
            return GetChangeRequestState(changeRequestId);
        }

        public int UpdateChangeRequestReviewAndReturnState(long changeRequestId, long changeRequestReviewId, int state, string comment)
        {
            // UpdateChangeRequestReview already recomputes the state through its own lookup. The
            // call below recomputes it again for the given id and returns the result.
            UpdateChangeRequestReview(changeRequestReviewId, state, comment);
            return UpdateChangeRequestState(changeRequestId);
        }

        public void UpdateChangeRequestReview(long changeRequestReviewId, int state, string comment)
        {
            Execute("UPDATE ChangeRequestReview SET State = @State, Comment = @Comment, ReviewDate = @Date WHERE ChangeRequestReviewId = @Id",
                P("State", state), P("Comment", comment), P("Date", DateTime.Now), P("Id", changeRequestReviewId));
            // Finds the review's request and recomputes that request's state from all of its
            // reviews.
            UpdateChangeRequestState(DbUtility.DbToLong(Scalar("SELECT ChangeRequestId FROM ChangeRequestReview WHERE ChangeRequestReviewId = @Id", P("Id", changeRequestReviewId))));
        }

        public int GetChangeRequestState(long changeRequestId)
        {
            return DbUtility.DbToInt(Scalar("SELECT State FROM ChangeRequest WHERE ChangeRequestId = @Id", P("Id", changeRequestId)));
        }

        /// <summary>Sets the external review state (and the request's state, when given).</summary>
        public void UpdateChangeRequestExternalState(long userId, long changeRequestId, int externalState, int? state)
        {
            // A null state leaves State unchanged through COALESCE. ExternalAccountId records
            // which account set the external state.
            Execute("UPDATE ChangeRequest SET ExternalState = @External, ExternalAccountId = @UserId, State = COALESCE(@State, State) WHERE ChangeRequestId = @Id",
                P("External", externalState), P("UserId", userId), P("State", state), P("Id", changeRequestId));
        }

        public DataTable GetReviewCycleMissprint(Guid entityId)
        {
            // SQLite sorts NULLs first in ascending order and last in descending order, so a cycle
            // for the entity comes before a shared one.
            return Table("SELECT ReviewCycleId FROM ReviewCycle WHERE IsMissprint = 1 AND (EntityId = @EntityId OR EntityId IS NULL) ORDER BY EntityId DESC", P("EntityId", entityId));
        }

        public long InsertChangeRequest(long userId, Guid entityId, Guid formId, object id, long cycleId, string title, string comment, string comment1, string comment2, string comment3, int? fileId)
        {
            // New requests start at State 1 (in review). last_insert_rowid in the same batch
            // returns the new ChangeRequestId.
            return DbUtility.DbToLong(Scalar(@"INSERT INTO ChangeRequest (AccountId, EntityId, FormId, DataId, ReviewCycleId, Title, Description, Comment1, Comment2, Comment3, FileId, State, CreationDate)
                VALUES (@UserId, @EntityId, @FormId, @DataId, @CycleId, @Title, @Description, @Comment1, @Comment2, @Comment3, @FileId, 1, @Date); SELECT last_insert_rowid()",
                P("UserId", userId), P("EntityId", entityId), P("FormId", formId), P("DataId", Convert.ToString(id)), P("CycleId", cycleId), P("Title", title), P("Description", comment),
                P("Comment1", comment1), P("Comment2", comment2), P("Comment3", comment3), P("FileId", fileId), P("Date", DateTime.Now)));
        }

        /// <summary>The reviewers of the cycle, but the author.</summary>
        public DataTable GetReviewerList(Guid entityId, object id, long cycleId, long userId)
        {
            // The author is left out, and reviewers come back in Position order.
            return Table("SELECT AccountId, IsSuper AS isSuper, Position FROM ReviewCycleReviewer WHERE ReviewCycleId = @CycleId AND AccountId <> @UserId ORDER BY Position",
                P("CycleId", cycleId), P("UserId", userId));
        }

        public void InsertChangeRequestReviewer(long changeRequestId, long accountId, bool isSuper, int? position)
        {
            // Every review starts at state 1, which UpdateChangeRequestState treats as pending.
            Execute("INSERT INTO ChangeRequestReview (ChangeRequestId, AccountId, IsSuper, Position, State) VALUES (@Id, @AccountId, @IsSuper, @Position, 1)",
                P("Id", changeRequestId), P("AccountId", accountId), P("IsSuper", isSuper), P("Position", position));
        }

        public void UpdateChangeRequestIsSuper(long changeRequestId)
        {
            // Setting IsSuper turns on the third CASE branch in UpdateChangeRequestState, where
            // one agreeing super reviewer is enough.
            Execute("UPDATE ChangeRequest SET IsSuper = 1 WHERE ChangeRequestId = @Id", P("Id", changeRequestId));
        }

        public void InsertChangeRequestValue(long changeRequestId, Guid formElementId, object oldValue, object oldDisplayValue, object newValue, object newDisplayValue, int changeRequestType)
        {
            // Guid.Empty is stored as a null FormElementId, and GetChangeRequestFormData's inner
            // join then skips that value. All four values are stored as text.
            Execute(@"INSERT INTO ChangeRequestValue (ChangeRequestId, FormElementId, OldValue, OldDisplayValue, NewValue, NewDisplayValue, ChangeRequestType)
                VALUES (@Id, @ElementId, @OldValue, @OldDisplayValue, @NewValue, @NewDisplayValue, @Type)",
                P("Id", changeRequestId), P("ElementId", formElementId == Guid.Empty ? null : (object)formElementId), P("OldValue", Convert.ToString(oldValue)), P("OldDisplayValue", Convert.ToString(oldDisplayValue)),
                P("NewValue", Convert.ToString(newValue)), P("NewDisplayValue", Convert.ToString(newDisplayValue)), P("Type", changeRequestType));
        }

        public Guid GetChangeRequestForm(long requestId)
        {
            return DbUtility.DbToGuid(Scalar("SELECT FormId FROM ChangeRequest WHERE ChangeRequestId = @Id", P("Id", requestId)));
        }

        public DataTable GetChangeRequestValues(long requestId)
        {
            // Values come back in the order they were inserted.
            return Table("SELECT FormElementId, OldValue, OldDisplayValue, NewValue, NewDisplayValue, ChangeRequestType FROM ChangeRequestValue WHERE ChangeRequestId = @Id ORDER BY ChangeRequestValueId", P("Id", requestId));
        }

        /// <summary>The fields of a record's form under a change request in review, and the request.</summary>
        public DataTable GetChangeRequestFormData(Guid formId, object id)
        {
            // An empty or null FieldName falls back to the element Name. Only requests still in
            // review (State 1) are listed.
            return Table(@"SELECT COALESCE(NULLIF(e.FieldName, ''), e.Name) AS FieldName, cr.ChangeRequestId FROM ChangeRequest cr
                INNER JOIN ChangeRequestValue v ON v.ChangeRequestId = cr.ChangeRequestId INNER JOIN MetaFormElement e ON e.ElementId = v.FormElementId
                WHERE cr.FormId = @FormId AND cr.DataId = @DataId AND cr.State = 1 ORDER BY cr.ChangeRequestId", P("FormId", formId), P("DataId", Convert.ToString(id)));
        }

        #endregion

        #region files

        private static byte[] ReadAll(Stream content)
        {
            // Copies the stream from its current position to the end into memory. The stream is
            // left open for the caller.
            using (var copy = new MemoryStream())
            {
                content.CopyTo(copy);
                return copy.ToArray();
            }
        }

        public long InsertDocumentFile(long userId, long documentId, string dataId, string fileName, long? activityPhaseId)
        {
            // IsLink is 0 for an uploaded file. The new FileId comes from last_insert_rowid.
            return DbUtility.DbToLong(Scalar("INSERT INTO DocumentFile (DocumentId, DataId, ActivityPhaseId, Name, IsLink, CreationAuthorId, CreationDate) VALUES (@DocumentId, @DataId, @PhaseId, @Name, 0, @UserId, @Date); SELECT last_insert_rowid()",
                P("DocumentId", documentId), P("DataId", dataId), P("PhaseId", activityPhaseId), P("Name", fileName), P("UserId", userId), P("Date", DateTime.Now)));
        }

        public long InsertFileLink(long userId, long documentId, string dataId, long? activityPhaseId, string name, string url)
        {
            return DbUtility.DbToLong(Scalar("INSERT INTO DocumentFile (DocumentId, DataId, ActivityPhaseId, Name, Url, IsLink, CreationAuthorId, CreationDate) VALUES (@DocumentId, @DataId, @PhaseId, @Name, @Url, 1, @UserId, @Date); SELECT last_insert_rowid()",
                P("DocumentId", documentId), P("DataId", dataId), P("PhaseId", activityPhaseId), P("Name", name), P("Url", url), P("UserId", userId), P("Date", DateTime.Now)));
        }

        /// <summary>The document slot (its entity and name) and the extension's icon and MIME type.</summary>
        public DataTable GetDocumentAndExtInfo(long documentId, string extension)
        {
            // The left join keeps the slot row when the extension is unknown, with null Icon and
            // MIME. The extension is only lowercased here, while GetFileInfo and GetFilesInfo also
            // strip leading dots.
            return Table("SELECT d.EntityId, d.Name, x.Icon, x.MIME FROM Document d LEFT JOIN FileExtension x ON x.Ext = LOWER(@Ext) WHERE d.DocumentId = @DocumentId",
                P("DocumentId", documentId), P("Ext", extension));
        }

        public bool IsDeprecatedExt(string extension)
        {
            return DbUtility.DbToLong(Scalar("SELECT COUNT(*) FROM FileExtension WHERE Ext = LOWER(@Ext) AND IsDeprecated = 1", P("Ext", extension))) > 0;
        }

        /// <summary>The id of the stored content of a file, or null when it has none.</summary>
        public object GetFileStorageGuid(long fileId)
        {
            var id = Scalar("SELECT FileStorageId FROM FileStorage WHERE FileId = @FileId", P("FileId", fileId));
            // Returns null or a boxed Guid, so callers can test for null before using it as a
            // Guid.
            return DbUtility.DbIsEmpty(id) ? null : (object)DbUtility.DbToGuid(id);
        }

        public Guid InsertFileStorage(long fileId, string name, string extension, Stream content)
        {
            var id = Guid.NewGuid();
            // The whole stream is buffered by ReadAll before the insert, and the returned id is
            // generated here.
            Execute("INSERT INTO FileStorage (FileStorageId, FileId, Name, Ext, Body, LastModified) VALUES (@Id, @FileId, @Name, @Ext, @Body, @Date)",
                P("Id", id), P("FileId", fileId), P("Name", name), P("Ext", extension), P("Body", ReadAll(content)), P("Date", DateTime.Now));
            return id;
        }

        public void UpdateFileStorage(Guid guid, Stream content)
        {
            // Overwrites the current body. CopyFileStorageToVersion reads this body, so to keep
            // the old content as a version it has to run before this.
            Execute("UPDATE FileStorage SET Body = @Body, LastModified = @Date WHERE FileStorageId = @Id", P("Body", ReadAll(content)), P("Date", DateTime.Now), P("Id", guid));
        }

        /// <summary>Keeps the stored content as the file's next version.</summary>
        public void CopyFileStorageToVersion(long userId, Guid guid)
        {
            // The next version number is the highest so far plus one, starting at 1: versions 1
            // and 2 give 3. Nothing is inserted when the storage row does not exist.
            Execute(@"INSERT INTO FileStorageVersion (FileStorageId, Version, Name, Ext, Body, CreationAuthorId, CreationDate)
                SELECT FileStorageId, (SELECT COALESCE(MAX(Version), 0) + 1 FROM FileStorageVersion WHERE FileStorageId = @Id), Name, Ext, Body, @UserId, @Date FROM FileStorage WHERE FileStorageId = @Id",
                P("Id", guid), P("UserId", userId), P("Date", DateTime.Now));
        }

        public void UpdateFileLink(long fileId, string name, string url)
        {
            // The IsLink = 1 test leaves uploaded files untouched. UpdateDocumentFileUrl below has
            // no such test.
            Execute("UPDATE DocumentFile SET Name = @Name, Url = @Url WHERE FileId = @FileId AND IsLink = 1", P("Name", name), P("Url", url), P("FileId", fileId));
        }

        public void UpdateDocumentFileUrl(long fileId, string url)
        {
            Execute("UPDATE DocumentFile SET Url = @Url WHERE FileId = @FileId", P("Url", url), P("FileId", fileId));
        }

        /// <summary>A file with its slot, record and icon.</summary>
        public DataTable GetFileInfo(long fileId)
        {
            // Links always get 'icon-link'. A stored extension such as ".PDF" has its dot trimmed
            // and is lowercased to "pdf" before the icon lookup.
            return Table(@"SELECT f.FileId, f.DocumentId, d.Name AS DocumentName, d.EntityId, f.DataId, f.Name, f.Url, f.IsLink, f.ActivityPhaseId, s.FileStorageId,
                CASE WHEN f.IsLink = 1 THEN 'icon-link' ELSE x.Icon END AS Icon
                FROM DocumentFile f INNER JOIN Document d ON d.DocumentId = f.DocumentId LEFT JOIN FileStorage s ON s.FileId = f.FileId
                LEFT JOIN FileExtension x ON x.Ext = LOWER(LTRIM(COALESCE(s.Ext, ''), '.')) WHERE f.FileId = @FileId", P("FileId", fileId));
        }

        public void DeleteDocumentFile(long fileId)
        {
            Execute("DELETE FROM DocumentFile WHERE FileId = @FileId", P("FileId", fileId));
        }

        /// <summary>Deletes a stored file with its versions.</summary>
        public void DeleteFileInStorageMode(long fileId)
        {
            var id = P("FileId", fileId);
            // Versions go first because they are found through FileStorage rows, which the next
            // statement deletes. The same parameter object serves both statements.
            Execute("DELETE FROM FileStorageVersion WHERE FileStorageId IN (SELECT FileStorageId FROM FileStorage WHERE FileId = @FileId)", id);
            Execute("DELETE FROM FileStorage WHERE FileId = @FileId", id);
            DeleteDocumentFile(fileId);
        }

        /// <summary>A file kept in SharePoint, with its author and tags.</summary>
        public DataTable GetAnotherSharePointInfo(object fileId)
        {
            return Table("SELECT f.FileId, f.Name, a.FullName AS CreationAuthorName, f.Tags FROM DocumentFile f LEFT JOIN Account a ON a.AccountId = f.CreationAuthorId WHERE f.FileId = @FileId",
                P("FileId", Convert.ToString(fileId)));
        }

        /// <summary>The versions of a stored file (by its storage id, or by the file's id).</summary>
        public DataTable GetAnotherFileStorageInfo(Guid guid, object fileId)
        {
            // Passing Guid.Empty switches the lookup to the file's id. filesize is the blob length
            // in bytes, and the newest version comes first.
            return Table(@"SELECT v.FileStorageId, v.Name, v.Ext, v.Version, v.CreationDate, a.FullName AS CreationAuthorName, LENGTH(v.Body) AS filesize, f.Tags
                FROM FileStorageVersion v INNER JOIN FileStorage s ON s.FileStorageId = v.FileStorageId INNER JOIN DocumentFile f ON f.FileId = s.FileId
                LEFT JOIN Account a ON a.AccountId = v.CreationAuthorId
                WHERE v.FileStorageId = @Guid OR (@Guid = @Empty AND s.FileId = @FileId) ORDER BY v.Version DESC",
                P("Guid", guid), P("Empty", Guid.Empty), P("FileId", Convert.ToString(fileId)));
        }

        /// <summary>The tags files can be given.</summary>
        public DataTable GetTasInfo()
        {
            return Table("SELECT GleaningTagId AS id, Name AS name FROM GleaningTag ORDER BY Name");
        }

        /// <summary>The record, slot and modification time of a stored file.</summary>
        public DataTable GetFileStorageLastModifiedInfo(Guid guid)
        {
            return Table(@"SELECT f.DataId, d.EntityId, f.DocumentId, s.LastModified FROM FileStorage s INNER JOIN DocumentFile f ON f.FileId = s.FileId
                INNER JOIN Document d ON d.DocumentId = f.DocumentId WHERE s.FileStorageId = @Id", P("Id", guid));
        }

        /// <summary>
        /// The FILESTREAM path and transaction context of a stored file: SQL Server's own, which the
        /// stand-in answers with an error, so the caller sends the file the classic way.
        /// </summary>
        public DataTable GetFileStorageContentFSMode(Guid guid, int version)
        {
            return Table("SELECT Body.PathName() AS PathName, GET_FILESTREAM_TRANSACTION_CONTEXT() AS cont, Name, Ext, LastModified FROM FileStorage WHERE FileStorageId = @Id", P("Id", guid));
        }

        /// <summary>The content of a stored file: the current one, or a version.</summary>
        public DataTable GetFileStorageContentClassicMode(Guid guid, int version)
        {
            // A negative version returns the current content. Versions start at 1, so version 0
            // matches no row.
            if (version < 0)
                return Table("SELECT Body AS body, Name, Ext, LastModified FROM FileStorage WHERE FileStorageId = @Id", P("Id", guid));
            return Table("SELECT Body AS body, Name, Ext, CreationDate AS LastModified FROM FileStorageVersion WHERE FileStorageId = @Id AND Version = @Version", P("Id", guid), P("Version", version));
        }

        /// <summary>The files and links of a record in a slot (sizes of stored files when withSize).</summary>
        public DataTable GetFilesInfo(object dataId, long documentId, bool withSize)
        {
            // fileSize is filled only when withSize is set. Links have no storage row, so their
            // size is null either way.
            return Table(@"SELECT f.FileId, f.Name, CASE WHEN f.IsLink = 1 THEN 'icon-link' ELSE x.Icon END AS Icon, f.Url AS url, f.IsLink AS isLink, f.ActivityPhaseId AS activityPhaseId, f.Tags,
                CASE WHEN @WithSize = 1 THEN LENGTH(s.Body) END AS fileSize
                FROM DocumentFile f LEFT JOIN FileStorage s ON s.FileId = f.FileId LEFT JOIN FileExtension x ON x.Ext = LOWER(LTRIM(COALESCE(s.Ext, ''), '.'))
                WHERE f.DataId = @DataId AND f.DocumentId = @DocumentId ORDER BY f.FileId", P("DataId", Convert.ToString(dataId)), P("DocumentId", documentId), P("WithSize", withSize));
        }

        public DataTable GetDocumentActivityPhase(long documentId, string lang)
        {
            // Returns the phases a document slot is tied to, with translated names falling back to
            // the phase Name.
            return Table(@"SELECT p.ActivityPhaseId, p.Position, COALESCE(t.Value, p.Name) AS Name FROM DocumentPhase dp INNER JOIN ActivityPhase p ON p.ActivityPhaseId = dp.ActivityPhaseId
                LEFT JOIN Translation t ON t.Name = p.Name AND t.Lang = @Lang WHERE dp.DocumentId = @DocumentId ORDER BY p.Position", P("DocumentId", documentId), P("Lang", lang));
        }

        public DataTable FindDocumentByName(string text, int maxCount)
        {
            // || builds the pattern, so % or _ in the text act as wildcards. SQLite's LIKE ignores
            // case for ASCII letters by default.
            return Table(@"SELECT f.Name, f.Url, d.EntityId, f.DataId, f.DocumentId FROM DocumentFile f INNER JOIN Document d ON d.DocumentId = f.DocumentId
                WHERE f.Name LIKE '%' || @Text || '%' ORDER BY f.Name LIMIT @Count", P("Text", text), P("Count", maxCount));
        }

        /// <summary>Stored files whose content (as text) contains the text.</summary>
        public DataTable FindDocumentByContent(string text, int maxCount)
        {
            // CAST to TEXT reads the stored bytes as text, so matches are found only in files
            // whose content is plain text.
            return Table(@"SELECT f.Name, f.Url, d.EntityId, f.DataId, f.DocumentId FROM FileStorage s INNER JOIN DocumentFile f ON f.FileId = s.FileId
                INNER JOIN Document d ON d.DocumentId = f.DocumentId WHERE CAST(s.Body AS TEXT) LIKE '%' || @Text || '%' ORDER BY f.Name LIMIT @Count", P("Text", text), P("Count", maxCount));
        }

        #endregion

        #region reports

        /// <summary>
        /// The files of a report the account may open (a report without access rows is open to
        /// all): the main definition, subreports, scripts and styles, with the report's title in
        /// the language.
        /// </summary>
        public DataTable GetReportFiles(long userId, string reportName, string lang)
        {
            // A report is open to an account when it has no access rows at all or has one for that
            // account. Files come back in ReportFileId order.
            return Table(@"SELECT COALESCE(t.Value, r.Title) AS Title, f.Identifier, f.Name, f.Body, f.Url FROM Report r INNER JOIN ReportFile f ON f.ReportId = r.ReportId
                LEFT JOIN Translation t ON t.Name = r.Title AND t.Lang = @Lang
                WHERE r.Name = @Name AND (NOT EXISTS (SELECT 1 FROM ReportAccess a WHERE a.ReportId = r.ReportId) OR EXISTS (SELECT 1 FROM ReportAccess a WHERE a.ReportId = r.ReportId AND a.AccountId = @UserId))
                ORDER BY f.ReportFileId", P("Name", reportName), P("Lang", lang), P("UserId", userId));
        }

        #endregion

        #region server and areas

        /// <summary>The file of the current database (its folder holds the other databases).</summary>
        public string GetSQLServerPath()
        {
            return DbUtility.DbToString(Scalar("SELECT file FROM pragma_database_list WHERE name = 'main'"));
        }

        private static string Name(string database)
        {
            // Brackets quote the name, and ']' is doubled so the name stays one identifier: a]b
            // becomes [a]]b].
            return "[" + database.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Creates an area: its database and its files database restored from the template backup,
        /// then registered with its host in the areas database. The data folder, the template's
        /// data file and the FILESTREAM account of a SQL Server restore have no part in a restore
        /// of the stand-in, which keeps every database in its own folder.
        /// </summary>
        public void MakeArea(string backupPath, string mdfPath, string dataPath, string fileStreamAccount, string areaConnectionString, string dbName, string host)
        {
            // Both restores read the same backup file. The second database is named dbName with
            // "_files" added, and both run on this DAO's session.
            Execute("RESTORE DATABASE " + Name(dbName) + " FROM DISK = @Path", P("Path", backupPath));
            Execute("RESTORE DATABASE " + Name(dbName + "_files") + " FROM DISK = @Path", P("Path", backupPath));
            // The area's connection string is the areas connection string with its database
            // switched to dbName.
            var areaConnection = new System.Data.SqlClient.SqlConnectionStringBuilder(areaConnectionString) { InitialCatalog = dbName };
            // A separate session on the areas database is opened here and closed in finally,
            // independent of _session.
            var areas = new DbSession(areaConnectionString);
            try
            {
                areas.Open();
                // The new area is registered with dbName as both its name and its database name.
                areas.ExecuteNonQuery("INSERT INTO Area (name, dbName, host, ConnectionString) VALUES (@Name, @DbName, @Host, @ConnectionString)",
                    P("Name", dbName), P("DbName", dbName), P("Host", host), P("ConnectionString", areaConnection.ConnectionString));
            }
            finally
            {
                if (areas.Active)
                    areas.Close();
            }
        }

        /// <summary>Backs a database up into the folder (name and time) and drops it.</summary>
        public void BackupAndDeleteDB(string dbName, string backupPath)
        {
            // The backup file is named dbName_yyyyMMddHHmmss.bak from local time, and the drop
            // runs only after the backup statement.
            Execute("BACKUP DATABASE " + Name(dbName) + " TO DISK = @Path", P("Path", Path.Combine(backupPath, dbName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak")));
            Execute("DROP DATABASE " + Name(dbName));
        }

        public string GetCLREnabled()
        {
            // Returns the server's value_in_use for the 'clr enabled' option, as text.
            return DbUtility.DbToString(Scalar("SELECT value_in_use FROM sys.configurations WHERE name = 'clr enabled'"));
        }

        public string GetSAState(string database)
        {
            // Returns the login name of the database's owner, found through its owner_sid.
            return DbUtility.DbToString(Scalar("SELECT SUSER_SNAME(owner_sid) FROM sys.databases WHERE name = @Name", P("Name", database)));
        }

        public string GetThrustworty(string database)
        {
            // Returns the database's is_trustworthy_on flag, as text.
            return DbUtility.DbToString(Scalar("SELECT is_trustworthy_on FROM sys.databases WHERE name = @Name", P("Name", database)));
        }

        public string GetMLStringState()
        {
            // Calls the dbo.MLStringTest function and returns its result as text.
            return DbUtility.DbToString(Scalar("SELECT dbo.MLStringTest()"));
        }

        #endregion
    }
}
