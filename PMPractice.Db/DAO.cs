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
        private readonly DbSession _session;

        public DAO(DbSession session)
        {
            _session = session;
        }

        private DataTable Table(string sql, params SqlParam[] parameters) { return _session.ExecuteDataTable(sql, parameters); }
        private object Scalar(string sql, params SqlParam[] parameters) { return _session.ExecuteScalar(sql, parameters); }
        private int Execute(string sql, params SqlParam[] parameters) { return _session.ExecuteNonQuery(sql, parameters); }
        private static SqlParam P(string name, object value) { return new SqlParam(name, value); }

        #region accounts and settings

        public void UpdatePassword(long userId, string password)
        {
            Execute("UPDATE [User] SET Password = @Password WHERE UserId = @UserId", P("Password", password), P("UserId", userId));
        }

        public void UpdateHashPassword(long userId, string passwordHash, string passwordSalt)
        {
            Execute("UPDATE [User] SET PasswordHash = @Hash, PasswordSalt = @Salt WHERE UserId = @UserId", P("Hash", passwordHash), P("Salt", passwordSalt), P("UserId", userId));
        }

        /// <summary>The deputies of an account, with the period of each.</summary>
        public DataTable GetZimbarList(long userId)
        {
            return Table("SELECT a.FullName, a.Account, a.AccountId, d.BeginDate, d.EndDate FROM Deputy d INNER JOIN Account a ON a.AccountId = d.DeputyId WHERE d.AccountId = @UserId ORDER BY a.FullName", P("UserId", userId));
        }

        /// <summary>The messages of the entity's after-save checks that fail for a record.</summary>
        public DataTable CheckAfterSave(Guid entityId, string id, long userId, string lang)
        {
            var messages = new DataTable();
            messages.Columns.Add("Message", typeof(string));
            using (var checks = Table("SELECT Query, Message FROM MetaSaveCheck WHERE EntityId = @EntityId ORDER BY Position", P("EntityId", entityId)))
                foreach (DataRow check in checks.Rows)
                {
                    var query = DbUtility.DbToString(check["Query"]);
                    var values = new Dictionary<string, object> { { "Id", id }, { "UserId", userId }, { "Lang", lang } };
                    if (!DbUtility.DbToBoolean(Scalar(query, DbSession.ParamsFrom(query, values))))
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
            foreach (var name in new[] { entity.EntityIdFieldName, entity.EntityDisplayFieldName }.Concat(entity.GetColumns(true).Where(c => c.IsVisible && !c.IsComputed).Select(c => c.Name)))
                if (!string.IsNullOrEmpty(name) && !columns.Contains(name, StringComparer.OrdinalIgnoreCase))
                    columns.Add(name);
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
            var columns = new List<string> { entity.EntityIdFieldName };
            if (withDisplay && !string.IsNullOrEmpty(entity.EntityDisplayFieldName))
                columns.Add(entity.EntityDisplayFieldName);
            if (withFields)
                columns.AddRange(entity.GetColumns(true).Where(c => c.IsVisible && !columns.Contains(c.Name)).Select(c => c.Name));
            var sql = "SELECT " + string.Join(", ", columns.Select(c => "[" + c + "]")) + " FROM [" + entity.TableName + "]";
            if (ordered && !string.IsNullOrEmpty(entity.EntityDisplayFieldName))
                sql += " ORDER BY [" + entity.EntityDisplayFieldName + "]";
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
            var updated = Execute("UPDATE ViewSample SET Sample = @Sample WHERE AccountId = @UserId AND ViewName = @ViewName AND ((Name IS NULL AND @Name IS NULL) OR Name = @Name)",
                P("Sample", sample), P("UserId", userId), P("ViewName", viewName), P("Name", name));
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
            return DbUtility.DbToLong(Scalar("SELECT COUNT(*) FROM Board WHERE PostId > COALESCE((SELECT LastPostId FROM BoardRead WHERE AccountId = @UserId), 0)", P("UserId", userId)));
        }

        /// <summary>A page (newest first) of the messages after lastId.</summary>
        public DataTable GetBoard(long lastId, long pageSize, long pageNo)
        {
            return Table("SELECT b.PostId, b.CreationDate, a.FullName AS UserName, b.Body FROM Board b INNER JOIN Account a ON a.AccountId = b.AccountId WHERE b.PostId > @LastId ORDER BY b.PostId DESC LIMIT @Size OFFSET @Skip",
                P("LastId", lastId), P("Size", pageSize), P("Skip", (pageNo - 1) * pageSize));
        }

        public void MergeBoardReads(long userId, long maxPostId)
        {
            if (Execute("UPDATE BoardRead SET LastPostId = @PostId WHERE AccountId = @UserId AND LastPostId < @PostId", P("PostId", maxPostId), P("UserId", userId)) == 0)
                Execute("INSERT INTO BoardRead (AccountId, LastPostId) SELECT @UserId, @PostId WHERE NOT EXISTS (SELECT 1 FROM BoardRead WHERE AccountId = @UserId)", P("PostId", maxPostId), P("UserId", userId));
        }

        public void InsertComment(Guid entityId, object dataId, long userId, string content, long? parentId)
        {
            Execute("INSERT INTO Comment (EntityId, DataId, AuthorID, Content, ParentId, CreationDate) VALUES (@EntityId, @DataId, @UserId, @Content, @ParentId, @Date)",
                P("EntityId", entityId), P("DataId", Convert.ToString(dataId)), P("UserId", userId), P("Content", content), P("ParentId", parentId), P("Date", DateTime.Now));
        }

        public void DeleteComment(int commentId)
        {
            Execute("UPDATE Comment SET DeletionDate = @Date WHERE CommentListID = @Id", P("Date", DateTime.Now), P("Id", commentId));
        }

        /// <summary>The number of the record's comments after a comment (all of them without one).</summary>
        public DataTable GetCommentsCount(Guid entityId, int? commentId, object dataId)
        {
            return Table("SELECT COUNT(*) AS CommentsCount FROM Comment WHERE EntityId = @EntityId AND DataId = @DataId AND (@CommentId IS NULL OR CommentListID > @CommentId)",
                P("EntityId", entityId), P("DataId", Convert.ToString(dataId)), P("CommentId", commentId));
        }

        public DataTable GetComments(Guid entityId, object dataId)
        {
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
            return Table("SELECT Template FROM ChatTemplate WHERE AccountId = @UserId ORDER BY ChatTemplateId", P("UserId", userId));
        }

        /// <summary>
        /// A note for each member of the record's role, and its letter queued in the mail queue.
        /// </summary>
        public void InsertNote(Guid entityId, long userId, object dataId, string subject, string body, string htmlBody, long roleId, int priority)
        {
            Execute(@"INSERT INTO Note (EntityId, DataId, AuthorId, AccountId, Subject, Body, Priority, CreationDate)
                SELECT @EntityId, @DataId, @UserId, m.AccountId, @Subject, @Body, @Priority, @Date FROM RoleMember m WHERE m.EntityId = @EntityId AND m.DataId = @DataId AND m.RoleId = @RoleId",
                P("EntityId", entityId), P("DataId", Convert.ToString(dataId)), P("UserId", userId), P("Subject", subject), P("Body", body), P("Priority", priority), P("Date", DateTime.Now), P("RoleId", roleId));
            Execute(@"INSERT INTO MailQueue (Recipient, Subject, Body, Attempts, CreationDate)
                SELECT a.Email, @Subject, @Html, 0, @Date FROM RoleMember m INNER JOIN Account a ON a.AccountId = m.AccountId WHERE m.EntityId = @EntityId AND m.DataId = @DataId AND m.RoleId = @RoleId AND a.Email IS NOT NULL",
                P("Subject", subject), P("Html", htmlBody), P("Date", DateTime.Now), P("EntityId", entityId), P("DataId", Convert.ToString(dataId)), P("RoleId", roleId));
        }

        #endregion

        #region search and tags

        public DataTable FindDocumentByName(string text, int maxCount)
        {
            throw new NotImplementedException();
        }

        public DataTable FindDocumentByContent(string text, int maxCount)
        {
            throw new NotImplementedException();
        }

        /// <summary>The search procedure (sp_FindAll) of the database.</summary>
        public DataTable FindAll(string text, string action, int maxCount, string account, string lang)
        {
            return _session.ExecuteProcedure("sp_FindAll", P("Text", text), P("Action", action), P("MaxCount", maxCount), P("Account", account), P("Lang", lang));
        }

        /// <summary>The tags with the title of their entity or of their tag type.</summary>
        public DataTable GetGleaningTreeData()
        {
            return Table(@"SELECT t.GleaningTagId, t.Name, e.ListTitle AS EntityTitle, gtt.Title AS gttTitle FROM GleaningTag t
                LEFT JOIN MetaEntity e ON e.EntityId = t.EntityId LEFT JOIN GleaningTagType gtt ON gtt.GleaningTagTypeId = t.GleaningTagTypeId ORDER BY t.Name");
        }

        #endregion

        #region phases and points

        public DataTable GetActivityPhasesByEntity(Guid entityId) { throw new NotImplementedException(); }
        public DataTable GetActivityPhases(object id, string lang) { throw new NotImplementedException(); }
        public DataTable GetActivityPhasesByPoint(long pointId, string lang) { throw new NotImplementedException(); }
        public int GetCurrentActivityPhaseId(object id) { throw new NotImplementedException(); }
        public void SetActivityPhaseId(object id, long phaseId) { throw new NotImplementedException(); }
        public DataTable GetActivityPointTemplates(Guid entityId, long phaseId, long id) { throw new NotImplementedException(); }
        public DataTable GetPointTemplateData(Guid entityId) { throw new NotImplementedException(); }
        public string GetPointTemplateName(int pointTemplateId) { throw new NotImplementedException(); }
        public DataTable GetFillDocuments(long id, List<long> documentTypeIds) { throw new NotImplementedException(); }
        public bool CheckUnclosedPoints(long id) { throw new NotImplementedException(); }
        public int CheckUnclosedPoints2(long id, int pointTemplateId, object sourcePointId) { throw new NotImplementedException(); }
        public bool CheckPointBeforeArchive(long id) { throw new NotImplementedException(); }
        public bool CheckIsCurrentPhasePoint(object pointId) { throw new NotImplementedException(); }
        public DataTable GetAccessPhaseRules(Guid entityId, long phaseId) { throw new NotImplementedException(); }
        public DataTable GetReviewCycleInfo(Guid entityId) { throw new NotImplementedException(); }
        public DataTable GetDocumentsByEntity(Guid entityId) { throw new NotImplementedException(); }

        #endregion

        #region change requests

        public long GetChangeRequestReviewId(long userId, long changeRequestId) { throw new NotImplementedException(); }
        public int UpdateChangeRequestReviewAndReturnState(long changeRequestId, long changeRequestReviewId, int state, string comment) { throw new NotImplementedException(); }
        public void UpdateChangeRequestReview(long changeRequestReviewId, int state, string comment) { throw new NotImplementedException(); }
        public int GetChangeRequestState(long changeRequestId) { throw new NotImplementedException(); }
        public void UpdateChangeRequestExternalState(long userId, long changeRequestId, int externalState, int? state) { throw new NotImplementedException(); }
        public DataTable GetReviewCycleMissprint(Guid entityId) { throw new NotImplementedException(); }
        public long InsertChangeRequest(long userId, Guid entityId, Guid formId, object id, long cycleId, string title, string comment, string comment1, string comment2, string comment3, int? fileId) { throw new NotImplementedException(); }
        public DataTable GetReviewerList(Guid entityId, object id, long cycleId, long userId) { throw new NotImplementedException(); }
        public void InsertChangeRequestReviewer(long changeRequestId, long accountId, bool isSuper, int? position) { throw new NotImplementedException(); }
        public void UpdateChangeRequestIsSuper(long changeRequestId) { throw new NotImplementedException(); }
        public void InsertChangeRequestValue(long changeRequestId, Guid formElementId, object oldValue, object oldDisplayValue, object newValue, object newDisplayValue, int changeRequestType) { throw new NotImplementedException(); }
        public Guid GetChangeRequestForm(long requestId) { throw new NotImplementedException(); }
        public DataTable GetChangeRequestValues(long requestId) { throw new NotImplementedException(); }
        public DataTable GetChangeRequestFormData(Guid formId, object id) { throw new NotImplementedException(); }

        #endregion

        #region files

        public long InsertDocumentFile(long userId, long documentId, string dataId, string fileName, long? activityPhaseId) { throw new NotImplementedException(); }
        public DataTable GetDocumentAndExtInfo(long documentId, string extension) { throw new NotImplementedException(); }
        public object GetFileStorageGuid(long fileId) { throw new NotImplementedException(); }
        public Guid InsertFileStorage(long fileId, string name, string extension, Stream content) { throw new NotImplementedException(); }
        public void UpdateFileStorage(Guid guid, Stream content) { throw new NotImplementedException(); }
        public void CopyFileStorageToVersion(long userId, Guid guid) { throw new NotImplementedException(); }
        public void UpdateDocumentFileUrl(long fileId, string url) { throw new NotImplementedException(); }
        public DataTable GetFileInfo(long fileId) { throw new NotImplementedException(); }
        public void DeleteDocumentFile(long fileId) { throw new NotImplementedException(); }
        public void DeleteFileInStorageMode(long fileId) { throw new NotImplementedException(); }
        public DataTable GetAnotherSharePointInfo(object fileId) { throw new NotImplementedException(); }
        public DataTable GetAnotherFileStorageInfo(Guid guid, object fileId) { throw new NotImplementedException(); }
        public DataTable GetTasInfo() { throw new NotImplementedException(); }
        public DataTable GetFileStorageLastModifiedInfo(Guid guid) { throw new NotImplementedException(); }
        public DataTable GetFileStorageContentFSMode(Guid guid, int version) { throw new NotImplementedException(); }
        public DataTable GetFileStorageContentClassicMode(Guid guid, int version) { throw new NotImplementedException(); }
        public bool IsDeprecatedExt(string extension) { throw new NotImplementedException(); }
        public long InsertFileLink(long userId, long documentId, string dataId, long? activityPhaseId, string name, string url) { throw new NotImplementedException(); }
        public DataTable GetFilesInfo(object dataId, long documentId, bool withContent) { throw new NotImplementedException(); }
        public DataTable GetDocumentActivityPhase(long documentId, string lang) { throw new NotImplementedException(); }

        #endregion

        #region reports

        public DataTable GetReportFiles(long userId, string reportName, string lang) { throw new NotImplementedException(); }

        #endregion

        #region server and areas

        /// <summary>The file of the current database (its folder holds the other databases).</summary>
        public string GetSQLServerPath()
        {
            return DbUtility.DbToString(Scalar("SELECT file FROM pragma_database_list WHERE name = 'main'"));
        }

        private static string Name(string database)
        {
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
            Execute("RESTORE DATABASE " + Name(dbName) + " FROM DISK = @Path", P("Path", backupPath));
            Execute("RESTORE DATABASE " + Name(dbName + "_files") + " FROM DISK = @Path", P("Path", backupPath));
            var areaConnection = new System.Data.SqlClient.SqlConnectionStringBuilder(areaConnectionString) { InitialCatalog = dbName };
            var areas = new DbSession(areaConnectionString);
            try
            {
                areas.Open();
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
            Execute("BACKUP DATABASE " + Name(dbName) + " TO DISK = @Path", P("Path", Path.Combine(backupPath, dbName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak")));
            Execute("DROP DATABASE " + Name(dbName));
        }

        public string GetCLREnabled()
        {
            return DbUtility.DbToString(Scalar("SELECT value_in_use FROM sys.configurations WHERE name = 'clr enabled'"));
        }

        public string GetSAState(string database)
        {
            return DbUtility.DbToString(Scalar("SELECT SUSER_SNAME(owner_sid) FROM sys.databases WHERE name = @Name", P("Name", database)));
        }

        public string GetThrustworty(string database)
        {
            return DbUtility.DbToString(Scalar("SELECT is_trustworthy_on FROM sys.databases WHERE name = @Name", P("Name", database)));
        }

        public string GetMLStringState()
        {
            return DbUtility.DbToString(Scalar("SELECT dbo.MLStringTest()"));
        }

        #endregion
    }
}
