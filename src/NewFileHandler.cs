/*
 * Serves HTTP requests for files attached to the documents of entity records. Process routes each
 * request, by HTTP method and the "verb" route value, to handlers that upload, delete, download,
 * link and describe files. Uploads run inside a nested Session transaction and store bytes either
 * through SPUtils when Model.IsSharepointFileStorage is set or in database file-storage rows, then
 * record a document change entry. Downloads check document access, answer 304 from
 * If-Modified-Since, and stream content through SqlFileStream under an impersonated Windows
 * identity or from a byte column, falling back to the column on SqlException. Logged-on identities
 * are cached in a static dictionary shared across requests and guarded by tokenLock, while the
 * active impersonation lives in a per-instance field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web;
using PMPractice.Db;
using PMPractice.Db.Data;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web;
using PMPractice.Db.Web.Access;

namespace GALTARIA
{
	public partial class NewFileHandler : BaseHandler
	{
		/// <summary>
		/// Logon type and provider passed to LogonUserA in impersonateValidUser.
		/// </summary>
		public static int LOGON32_LOGON_INTERACTIVE = 2;
		public static int LOGON32_PROVIDER_DEFAULT = 0;

		/// <summary>
		/// Set by impersonateValidUser and reverted by undoImpersonation; GetFileInner pairs the
		/// two calls around the integrated-mode download, with the undo in a finally block.
		/// </summary>
		private WindowsImpersonationContext impersonationContext;

		/// <summary>
		/// Process-wide cache of logged-on identities, keyed by the string
		/// "domain/userName@password". Every read and write happens inside lock(tokenLock), because
		/// a Dictionary is not thread-safe for concurrent writers.
		/// </summary>
		private static volatile Dictionary<string, WindowsIdentity> tokens = new Dictionary<string, WindowsIdentity>();
		private static volatile object tokenLock = new object();

		/// <summary>
		/// Version sentinel meaning the route gave no version; it is passed unchanged to the
		/// GetFileStorageContent* queries.
		/// </summary>
		private const int NotVersion = -1;

		/// <summary>
		/// ANSI logon call; a nonzero return means success, and the token handle is written into
		/// phToken[0].
		/// </summary>
		[DllImport("advapi32.dll")]
		public static extern int LogonUserA(String lpszUserName,
			string lpszDomain,
			string lpszPassword,
			int dwLogonType,
			int dwLogonProvider,
			IntPtr[] phToken);

		/// <summary>
		/// A nonzero return means success; the duplicate handle is written into hNewToken[0].
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int DuplicateToken(IntPtr hToken,
			int impersonationLevel,
			IntPtr[] hNewToken);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		public static extern bool CloseHandle(IntPtr handle);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool RevertToSelf();

		/// <summary>
		/// Drops any current impersonation, then takes a cached identity for the credentials or
		/// logs on and caches a new one, and impersonates it. A cache hit skips LogonUserA, so both
		/// handle arrays stay IntPtr.Zero and the CloseHandle checks skip them. Returns false when
		/// RevertToSelf fails, logon or duplication fails, or Impersonate returns null.
		/// </summary>
		private bool impersonateValidUser(string domain, string userName, string password)
		{
			WindowsIdentity tempWindowsIdentity = null;
			IntPtr[] token = new IntPtr[1];
			IntPtr[] dupeTokenHandle = new IntPtr[1];
			// Reverting first makes LogonUserA run under the process identity rather than under an
			// identity the thread is still impersonating.
			if (RevertToSelf())
			{
				lock (tokenLock)
				{
					// Lookup and insert share one lock, so only one request at a time can log on
					// and fill the cache.
					if (!tokens.ContainsKey(domain + "/" + userName + "@" + password))
					{
						if (LogonUserA(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, token) != 0)
						{
							// If logon succeeds but duplication fails, nothing is cached,
							// tempWindowsIdentity stays null, and control reaches the cleanup that
							// closes token[0] and returns false.
							if (DuplicateToken(token[0], 2, dupeTokenHandle) != 0)
							{
								tempWindowsIdentity = new WindowsIdentity(dupeTokenHandle[0]);
								tokens[domain + "/" + userName + "@" + password] = tempWindowsIdentity;
							}
						}
					}
					else
					{
						tempWindowsIdentity = tokens[domain + "/" + userName + "@" + password];
					}
				}

				// Impersonation happens outside the lock; the resulting context belongs to this
				// handler instance.
				if (tempWindowsIdentity != null)
				{
					impersonationContext = tempWindowsIdentity.Impersonate();
					if (impersonationContext != null)
					{
						// These handles are nonzero only on a cache miss that logged on in this
						// call.
						if (!dupeTokenHandle[0].Equals(IntPtr.Zero))
							CloseHandle(dupeTokenHandle[0]);
						if (!token[0].Equals(IntPtr.Zero))
							CloseHandle(token[0]);
						return true;
					}
				}
			}

			// Failure path: closes whichever native handles this call opened.
			if (!token[0].Equals(IntPtr.Zero))
				CloseHandle(token[0]);
			if (!dupeTokenHandle[0].Equals(IntPtr.Zero))
				CloseHandle(dupeTokenHandle[0]);

			return false;
		}

		/// <summary>
		/// Does nothing when no impersonation was started, which lets GetFileInner call it
		/// unconditionally in finally.
		/// </summary>
		private void undoImpersonation()
		{
			if (impersonationContext != null)
				impersonationContext.Undo();
		}

		/// <summary>
		/// When the license is none, only read requests pass: any GET, and POST with verb "get" or
		/// "access"; every other request is restricted. Other license states defer to the base
		/// check.
		/// </summary>
		public override bool IsRestrict(HttpContext context)
		{
			if (currentLicense == LicenseRestrictType.none)
			{
				if (context.Request.RequestType == "GET")
					return false;

				if (context.Request.HttpMethod == "POST"
				    && RouteData.Values.ContainsKey("verb")
				    && (RouteData.Values["verb"].Equals("get") || RouteData.Values["verb"].Equals("access")))
				{
					return false;
				}

				return true;
			}

			return base.IsRestrict(context);
		}

		/// <summary>
		/// Tried in order, with the first match handling the request. A GET needs both guid and
		/// filename route values; a POST needs a known verb. Any other combination returns without
		/// writing a response.
		/// </summary>
		public override void Process(HttpContext context)
		{
			if (context.Request.HttpMethod == "GET" && RouteData.Values.ContainsKey("guid") &&
			    RouteData.Values.ContainsKey("filename"))
			{
				GetFileGET(context);
				return;
			}

			// A POST "get" differs from the GET route in that the guid comes from request
			// parameters rather than from the route.
			if (context.Request.HttpMethod == "POST" && RouteData.Values.ContainsKey("verb") &&
			    RouteData.Values["verb"].Equals("get"))
			{
				GetFilePOST(context);
				return;
			}

			if (context.Request.HttpMethod == "POST" && RouteData.Values.ContainsKey("verb") &&
			    RouteData.Values["verb"].Equals("getFileInfo"))
			{
				GetFileInfo(context);
				return;
			}

			if (context.Request.HttpMethod == "POST" && RouteData.Values.ContainsKey("verb") &&
			    RouteData.Values["verb"].Equals("getTagsInfo"))
			{
				GetTagsInfo(context);
				return;
			}

			if (context.Request.HttpMethod == "POST" && RouteData.Values.ContainsKey("verb") &&
			    RouteData.Values["verb"].Equals("upload"))
			{
				UploadFile(context);
				return;
			}

			if (context.Request.HttpMethod == "POST" && RouteData.Values.ContainsKey("verb") &&
			    RouteData.Values["verb"].Equals("delete"))
			{
				DeleteFile(context);
				return;
			}

			if (context.Request.HttpMethod == "POST" && RouteData.Values.ContainsKey("verb") &&
			    RouteData.Values["verb"].Equals("access"))
			{
				AccessFile(context);
				return;
			}

			if (context.Request.HttpMethod == "POST" && RouteData.Values.ContainsKey("verb") &&
			    RouteData.Values["verb"].Equals("copy"))
			{
				CopyFile(context);
				return;
			}

			if (context.Request.HttpMethod == "POST" && RouteData.Values.ContainsKey("verb") &&
			    RouteData.Values["verb"].Equals("saveLink"))
			{
				SaveLink(context);
				return;
			}

			if (context.Request.HttpMethod == "POST" && RouteData.Values.ContainsKey("verb") &&
			   RouteData.Values["verb"].Equals("getFilesInfo"))
			{
				GetFilesInfo(context);
				return;
			}
		}

		/// <summary>
		/// Download requests, meaning GET with guid and filename or POST with verb "get", skip the
		/// base cache setup because PrepareResponse sets its own private caching headers. All other
		/// requests get the base cache mode.
		/// </summary>
		public override void SetCacheMode(HttpContext context)
		{
			if (context.Request.HttpMethod != "GET" || !RouteData.Values.ContainsKey("guid") ||
				!RouteData.Values.ContainsKey("filename"))
			{
				if (context.Request.HttpMethod != "POST" ||
					!RouteData.Values.ContainsKey("verb") ||
					!RouteData.Values["verb"].Equals("get"))
				{
					base.SetCacheMode(context);
				}
			}
		}

		/// <summary>
		/// Accepts two upload shapes: a multipart form file named "qqfile", or the raw request body
		/// with the file name in the qqfile parameter. The extension is checked before anything is
		/// written. A new document file row is inserted, or with fileId plus isOverwrite an
		/// existing row is reused after a write-access check. Then the bytes are stored, a change
		/// entry is saved, the URL is recorded, and the work is committed before the JSON reply is
		/// written. On an exception it rolls back, logs, writes an error JSON and rethrows.
		/// </summary>
		private void UploadFile(HttpContext context)
		{
			bool isNew = true;

			string fileName;
			Stream fileStream;

			// No qqfile parameter means the file arrived as a multipart form field.
			if (context.Request["qqfile"] == null)
			{
				// Path.GetFileName keeps only the last path segment, so "C:\docs\a.txt" becomes
				// "a.txt".
				fileName = Path.GetFileName(context.Request.Files["qqfile"].FileName);
				if (!CheckDeprecatedFile(fileName))
				{
					context.Response.Write("{error:\"Запрещенное расширение\"}");
					return;
				}
				fileStream = context.Request.Files["qqfile"].InputStream;
			}
			else
			{
				fileName = Path.GetFileName(context.Request["qqfile"]);
				if (!CheckDeprecatedFile(fileName))
				{
					context.Response.Write("{error:\"Запрещенное расширение\"}");
					return;
				}
				fileStream = context.Request.InputStream;
			}

			long fileId;
			string fileUrl;
			string dataId = context.Request["dataId"];
			int documentId = DbUtility.DbToInt(context.Request["documentId"]);
			long? activityPhaseId = DbUtility.DbToLong(context.Request["activityPhaseId"]);
			// A phase id of 0 is stored as null, meaning the file is tied to no activity phase.
			activityPhaseId = activityPhaseId == 0 ? null : activityPhaseId;
			// Overwrite mode needs a fileId that is neither empty nor the literal "null", and an
			// isOverwrite value that converts to true. Otherwise a new row is inserted even when
			// fileId is sent.
			if (!string.IsNullOrEmpty(context.Request["fileId"]) && context.Request["fileId"] != "null" &&
			    !string.IsNullOrEmpty(context.Request["isOverwrite"]) && DbUtility.DbToBoolean(context.Request["isOverwrite"]))
			{
				isNew = false;
			}

			// The nested transaction spans the row insert, storage write, version copy, change log
			// and URL update, so a failure in a later step also undoes the new row.
			Session.NestedBeginTransaction();
			try
			{
				Entity dataEntity;
				string docName = string.Empty;
				string icon;

				if (isNew)
				{
					fileId = Session.DAO.InsertDocumentFile(User.Id, documentId, dataId, fileName, activityPhaseId);
				}
				else
				{
					fileId = DbUtility.DbToInt(context.Request["fileId"]);
					using (var dtFileInfo = Session.DAO.GetFileInfo(fileId))
					{
						// A missing row, an invisible document or a read-only document yields 403
						// after rolling back.
						var fileAccess = dtFileInfo.Rows.Count == 0 ? null : GetDocumentAccessOfFile(dtFileInfo.Rows[0]);
						if (fileAccess == null || !fileAccess.IsVisible || fileAccess.IsReadonly)
						{
							Session.NestedRollback();
							WebUtils.SetErorResponse(context.Response, 403);
							return;
						}
					}
				}

				// The extension is passed without its dot, so "report.pdf" sends "pdf"; the first
				// row supplies the entity, document name and icon.
				using (var dtDocument = Session.DAO.GetDocumentAndExtInfo(documentId, Path.GetExtension(fileName).Replace(".", "")))
				{
					var drDocument = dtDocument.Rows[0];
					dataEntity = Model.Entities.Items[DbUtility.DbToGuid(drDocument["EntityId"])];
					docName = DbUtility.DbToString(drDocument["Name"]);
					icon = DbUtility.DbToString(drDocument["Icon"]);
				}

				if (Model.IsSharepointFileStorage)
				{
					// The whole upload is read into memory before being written through SPUtils.
					var bytes = new byte[fileStream.Length];
					using (BinaryReader reader = new BinaryReader(fileStream))
					{
						reader.Read(bytes, 0, bytes.Length);
					}

					// Remote folder is built from the configured documents folder, the entity name
					// and the record's dataId.
					var folder = SPUtils.CombineUrl(GALTARIA.Properties.Settings.Default.SPDocumentsFolder, dataEntity.Name, dataId);
					SPUtils.WriteFile(GALTARIA.Properties.Settings.Default.SPDocumentsSiteUrl, folder, fileName, bytes);

					fileUrl = "/" + SPUtils.CombineUrl(folder, fileName);
				}
				else
				{
					// A file sent as the whole body must have arrived whole.
					if (context.Request["qqfile"] != null && context.Request.ContentLength != fileStream.Length)
					{
						// The catch block below rolls back and reports this mismatch as an upload
						// error.
						throw new EndOfStreamException(string.Format("Incorrect length stream: ContentLength:{0}, stream.Length: {1}", context.Request.ContentLength, fileStream.Length));
					}

					Guid guid;
					// An existing storage row for this file is overwritten in place and keeps its
					// guid; otherwise a new storage row is created. Either way
					// CopyFileStorageToVersion then records a version of the stored content.
					var fileGuid = Session.DAO.GetFileStorageGuid(fileId);
					if (fileGuid == null)
					{
						guid = Session.DAO.InsertFileStorage(fileId, Path.GetFileNameWithoutExtension(fileName), Path.GetExtension(fileName), fileStream);
					}
					else
					{
						guid = DbUtility.DbToGuid(fileGuid);
						Session.DAO.UpdateFileStorage(guid, fileStream);
					}

					Session.DAO.CopyFileStorageToVersion(User.Id, guid);

					// The stored URL embeds the storage guid and the file name.
					fileUrl = "/" + SPUtils.CombineUrl("/asyst/api/file/get/", guid.ToString(), fileName);
				}

				// The change entry records the file id and URL as the document's new value, for
				// the record identified by dataId.
				var changeInfoList = new EntityHelper.ChangeInfoList();
				var changeInfo = changeInfoList.AddDocument(documentId.ToString(), docName, docName);
				changeInfo.NewValue = fileId.ToString();
				changeInfo.NewDisplayValue = fileUrl;
				changeInfoList.Save(Session, dataEntity, dataId, false, ZimbarUserContext);

				// Name and URL are JavaScript-escaped. The string is built before the commit but
				// written only after it, so the client sees success only once the data is
				// committed.
				var responseString = "{success:true, id:" + fileId + ", documentId:" + documentId + ", dataId: \"" + dataId + "\", name: '" +
				                     HttpUtility.JavaScriptStringEncode(fileName) + "', url:'" + HttpUtility.JavaScriptStringEncode(fileUrl) + "', icon: '" + icon +
				                     "', isNew: " + isNew.ToString().ToLower() + "}";

				Session.DAO.UpdateDocumentFileUrl(fileId, fileUrl);
				Session.NestedCommit();
				context.Response.Write(responseString);
			}
			catch (Exception ex)
			{
				// After the rollback the error is logged, written to the client, and rethrown so
				// the host pipeline also sees it.
				Session.NestedRollback();

				DbLog.WriteError(Session, UserName, "NewFileHandler",
					ex.Message + "\n" +
					ex.Source + "\n" +
					ex.TargetSite + "\n" +
					ex.StackTrace);

				context.Response.Write("{error:\"" + HttpUtility.JavaScriptStringEncode(ex.Message) + "\"}");
				throw;
			}
		}

		/// <summary>
		/// Reads the file's row to learn its entity, record, document, URL and whether it is a
		/// link. Functional administrators skip the access check. Others need the document to be
		/// visible and not read-only, or to have no document access entry. Links and
		/// database-stored files are deleted by row; with Model.IsSharepointFileStorage the remote
		/// file is removed before the row. Errors are logged and reported through WriteError
		/// without rethrowing.
		/// </summary>
		private void DeleteFile(HttpContext context)
		{
			try
			{
				var fileId = DbUtility.DbToInt(Data["fileId"]);
				var fileName = DbUtility.DbToString(Data["fileName"]);
				string dataId = "0";
				bool isLink = false;

				//Доступ на удаление для администратора и пользователя с ролью=Функциональный администратор.
				bool hasAccess = User.IsFunctionalAdministrator;
				Entity entity = null;
				var documentId = string.Empty;
				var documentName = string.Empty;
				var url = string.Empty;

				using (var dtFileInfo = Session.DAO.GetFileInfo(fileId))
				{
					if (dtFileInfo.Rows.Count > 0)
					{
						var drFileInfo = dtFileInfo.Rows[0];
						entity = Model.Entities.FirstOrDefault(i => i.Id == DbUtility.DbToGuid(drFileInfo["EntityId"]));
						dataId = drFileInfo["DataId"].ToString();
						isLink = DbUtility.DbToBoolean(drFileInfo["IsLink"]);
						documentId = DbUtility.DbToString(drFileInfo["DocumentId"]);
						documentName = DbUtility.DbToString(drFileInfo["DocumentName"]);
						url = DbUtility.DbToString(drFileInfo["Url"]);
						// The stored name replaces the posted fileName, and the remote file path
						// is built from it.
						fileName = DbUtility.DbToString(drFileInfo["Name"]);

						if (!hasAccess)
						{
							var dataEntityData = EntityHelper.GetEntityData(Session, entity, dataId, false);
							AddAccountAndLangData(dataEntityData);

							long activityPhaseId = 0;
							if (dataEntityData.ContainsKey("ActivityPhaseId"))
							{
								activityPhaseId = DbUtility.DbToLong(dataEntityData["ActivityPhaseId"]);
							}

							var dataAccess = new EntityAccess(entity, activityPhaseId, Session, dataEntityData).GetUserAccess(Session, User, dataId);
							var documentAccess = dataAccess.GetDocumentAccess(DbUtility.DbToInt(drFileInfo["DocumentId"]));
							// A null document access entry means no rule for this document and is
							// treated as allowed.
							hasAccess = hasAccess || documentAccess == null || documentAccess.IsVisible && !documentAccess.IsReadonly;
						}
					}
				}

				if (hasAccess)
				{
					if (isLink)
					{
						Session.DAO.DeleteDocumentFile(fileId);
						context.Response.Write("[]");
					}
					else if (!Model.IsSharepointFileStorage)
					{
						Session.DAO.DeleteFileInStorageMode(fileId);
						context.Response.Write("[]");
					}
					else
					{
						var folder = SPUtils.CombineUrl(GALTARIA.Properties.Settings.Default.SPDocumentsFolder, entity.Name, dataId);
						SPUtils.DeleteFile(GALTARIA.Properties.Settings.Default.SPDocumentsSiteUrl, folder, fileName);
						Session.DAO.DeleteDocumentFile(fileId);
						context.Response.Write("[]");
					}

					// The change entry records the deleted file id and URL as the document's old
					// value.
					var changeInfoList = new EntityHelper.ChangeInfoList();
					var changeInfo = changeInfoList.AddDocument(documentId, documentName, documentName);
					changeInfo.OldValue = fileId.ToString();
					changeInfo.OldDisplayValue = url;
					changeInfoList.Save(Session, entity, dataId, false, ZimbarUserContext);
				}
				else
				{
					WebUtils.SetErorResponse(context.Response, 403);
				}
			}
			catch (Exception ex)
			{
				DbLog.WriteError(Session, UserName, "NewFileHandler",
					ex.Message + "\n" +
					ex.Source + "\n" +
					ex.TargetSite + "\n" +
					ex.StackTrace);
				WriteError(context, "Ошибка при удалении файла", ex.Message);
			}
		}

		private void GetFileGET(HttpContext context)
		{
			// The guid and optional version come from route values; the filename route value is
			// used only to match the route.
			var guid = new Guid(Convert.ToString(RouteData.Values["guid"]));
			var version = NotVersion;
			if (RouteData.Values.ContainsKey("version"))
				version = Convert.ToInt32(RouteData.Values["version"]);

			GetFileInner(context, guid, version);
		}

		private void GetFilePOST(HttpContext context)
		{
			// The guid is read from request parameters, while the version is still read from the
			// route.
			var guid = DbUtility.DbToGuid(context.Request["guid"]);
			var version = NotVersion;
			if (RouteData.Values.ContainsKey("version"))
				version = Convert.ToInt32(RouteData.Values["version"]);

			GetFileInner(context, guid, version);
		}

		/// <summary>
		/// Returns a JSON list of storage entries related to one file. For the access check, the
		/// file row is looked up by id when Model.IsSharepointFileStorage is set or no guid was
		/// posted, and by storage guid otherwise. A found row whose document is not visible gets
		/// 403; when no row is found, the listing proceeds.
		/// </summary>
		private void GetFileInfo(HttpContext context)
		{
			var guid = DbUtility.DbToGuid(Data.ContainsKey("guid") ? Data["guid"] : Guid.Empty);
			var fileId = DbUtility.DbToString(Data.ContainsKey("id") ? Data["id"] : null);
			using (var dtFileInfo = Model.IsSharepointFileStorage || guid == Guid.Empty ? Session.DAO.GetFileInfo(DbUtility.DbToLong(fileId)) : Session.DAO.GetFileStorageLastModifiedInfo(guid))
			{
				if (dtFileInfo.Rows.Count > 0 && !GetDocumentAccessOfFile(dtFileInfo.Rows[0]).IsVisible)
				{
					WebUtils.SetErorResponse(context.Response, 403);
					return;
				}
			}
			List<Dictionary<string, object>> lst = new List<Dictionary<string, object>>();
			if(Model.IsSharepointFileStorage)
			{				
				// Remote rows take the extension from the name including the dot, so "plan.docx"
				// gives ".docx". Their tags are passed through as the raw string, whereas database
				// rows are split by ProcessTagList.
				using (var dt = Session.DAO.GetAnotherSharePointInfo(fileId))
				{
					foreach (DataRow row in dt.Rows)
					{
						lst.Add(new Dictionary<string, object>
							{
								{ "fileid", DbUtility.DbToString(row["FileId"]) },
								{ "Name", DbUtility.DbToString(row["Name"]) },
								{ "Ext", Path.GetExtension(DbUtility.DbToString(row["Name"])) },
								{ "CreationAuthorName", DbUtility.DbToString(row["CreationAuthorName"]) },
								{ "Tags", DbUtility.DbToString(row["Tags"]) },
								{ "IsSharepointFileStorage", true },
							});
					}
				}
			}
			else
			{
				using (var dt = Session.DAO.GetAnotherFileStorageInfo(guid, fileId))
				{
					foreach (DataRow row in dt.Rows)
					{
						lst.Add(new Dictionary<string, object>
							{
								{ "guid", DbUtility.DbToString(row["FileStorageId"]) },
								{ "Name", DbUtility.DbToString(row["Name"]) },
								{ "Ext", DbUtility.DbToString(row["Ext"]) },
								{ "Version", DbUtility.DbToInt(row["Version"]) },
								{ "CreationDate", DbUtility.DbToDateTime(row["CreationDate"]) },
								{ "CreationAuthorName", DbUtility.DbToString(row["CreationAuthorName"]) },
								{ "FileSize", DbUtility.DbToInt(row["filesize"]) },
								{ "Tags", ProcessTagList(DbUtility.DbToString(row["Tags"])) },
								{ "IsSharepointFileStorage", false },
							});
					}
				}
			}
			context.Response.Write(JsonHelper.Serialize(lst));
		}

		/// <summary>
		/// Splits a comma-separated tag string in which a doubled comma stands for a literal comma.
		/// Tracing "a,,b,c": the ",," at index 1 appends one comma and skips index 2, then the
		/// single comma before "c" closes "a,b", and the tail adds "c", giving ["a,b","c"]. A
		/// leading comma yields an empty first tag, a trailing single comma adds nothing extra, and
		/// "" gives an empty list.
		/// </summary>
		private List<string> ProcessTagList(string tags)
		{
			List<string> result = new List<string>();
			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < tags.Length; i++)
			{
				// Advancing i here skips the second comma of the pair.
				if (tags[i] == ',' && i + 1 < tags.Length && tags[i + 1] == ',')
				{
					sb.Append(tags[i]);
					i++;
					continue;
				}

				if (tags[i] == ',' && (i + 1 == tags.Length || tags[i + 1] != ','))
				{
					result.Add(sb.ToString());
					sb.Clear();
					continue;
				}

				sb.Append(tags[i]);
			}

			if (sb.Length > 0)
			{
				result.Add(sb.ToString());
			}
			return result;
		}

		/// <summary>
		/// Copies every column of every tag row into a dictionary keyed by column name and returns
		/// the rows as a JSON array.
		/// </summary>
		private void GetTagsInfo(HttpContext context)
		{
			List<Dictionary<string, object>> lst = new List<Dictionary<string, object>>();
			using (var tags = Session.DAO.GetTasInfo())
			{
				foreach (DataRow row in tags.Rows)
				{
					Dictionary<string, object> item = new Dictionary<string, object>();
					foreach (DataColumn column in tags.Columns)
					{
						item[column.ColumnName] = row[column];
					}
					lst.Add(item);
				}
			}
			context.Response.Write(JsonHelper.Serialize(lst));
		}

		/// <summary>
		/// Runs three stages in order: access check, conditional 304, then content delivery in the
		/// configured mode. Functional administrators skip the access query, so lastModified is
		/// loaded later if a conditional header needs it.
		/// </summary>
		private void GetFileInner(HttpContext context, Guid guid, int version = NotVersion)
		{
			//Доступ на просмотр файла для администратора и пользователя с ролью=Функциональный администратор.
			bool hasAccess = User.IsFunctionalAdministrator;
			DateTime lastModified = default(DateTime);
			if (!hasAccess)
			{
				// One query supplies DataId, EntityId, DocumentId and LastModified; the table is
				// disposed in the finally block.
				DataTable metaAndDataIdDataTable = Session.DAO.GetFileStorageLastModifiedInfo(guid);

				try
				{
					if (metaAndDataIdDataTable.Rows.Count > 0)
					{
						var drMetaAndDataId = metaAndDataIdDataTable.Rows[0];
						var dataId = drMetaAndDataId["DataId"].ToString();

						var dataEntity = Model.Entities.FirstOrDefault(i => i.Id == DbUtility.DbToGuid(drMetaAndDataId["EntityId"]));

						var dataEntityData = EntityHelper.GetEntityData(Session, dataEntity, dataId, false);
						AddAccountAndLangData(dataEntityData);

						long activityPhaseId = 0;
						if (dataEntityData.ContainsKey("ActivityPhaseId"))
						{
							activityPhaseId = DbUtility.DbToLong(dataEntityData["ActivityPhaseId"]);
						}

						var dataAccess = new EntityAccess(dataEntity, activityPhaseId, Session, dataEntityData).GetUserAccess(Session, User, dataId);
						var documentAccess = dataAccess.GetDocumentAccess(DbUtility.DbToInt(drMetaAndDataId["DocumentId"]));
						lastModified = DbUtility.DbToDateTime(drMetaAndDataId["LastModified"]);

						// Viewing needs visibility only; read-only does not block it. When no row
						// is found, hasAccess stays false and the request gets 403.
						hasAccess = documentAccess == null || documentAccess.IsVisible;
					}
				}
				finally
				{
					if (metaAndDataIdDataTable != null)
					{
						metaAndDataIdDataTable.Dispose();
					}
				}
			}

			if (!hasAccess)
			{
				WebUtils.SetErorResponse(context.Response, 403);
				return;
			}

			string reqIfModifiedSince = context.Request.Headers["If-Modified-Since"];
			DateTime dateTime;
			// The one-second slack covers HTTP dates that carry whole seconds while the stored
			// time may carry fractions. For example, stored 10:00:00.400 against a header of
			// 10:00:00 compares with 10:00:01 and yields 304. If no row is found, lastModified
			// stays default(DateTime), which is below any parsed date, so the answer is 304.
			if (!string.IsNullOrEmpty(reqIfModifiedSince) && DateTime.TryParse(reqIfModifiedSince, out dateTime))
			{
				if (lastModified == default(DateTime))
				{
					using (var dtLastModified = Session.DAO.GetFileStorageLastModifiedInfo(guid))
					{
						if (dtLastModified.Rows.Count > 0)
						{
							lastModified = DbUtility.DbToDateTime(dtLastModified.Rows[0]["LastModified"]);
						}
					}
				}

				if (lastModified <= dateTime.AddSeconds(1))
				{
					context.Response.StatusCode = 304;
					return;
				}
			}

			// The "Classic" setting skips impersonation and reads the bytes through the main
			// session.
			if (GALTARIA.Properties.Settings.Default.SendFileMode == "Classic")
			{
				SendFileClassicalMode(context, guid, version);
				return;
			}

			// The return value is ignored. The connection below uses integrated security, so it
			// authenticates as whatever identity the thread then has.
			impersonateValidUser(GALTARIA.Properties.Settings.Default.FilestreamDomain, GALTARIA.Properties.Settings.Default.FilestreamName,
				GALTARIA.Properties.Settings.Default.FilestreamPassword);

			// Copies the main connection string but switches to Windows authentication and clears
			// the SQL credentials.
			var fileStreamConnectionSB = new SqlConnectionStringBuilder(Session.ConnectionString)
				{ IntegratedSecurity = true, UserID = string.Empty, Password = string.Empty };

			try
			{
				var fileSession = new DbSession(fileStreamConnectionSB.ConnectionString);
				fileSession.Open();
				try
				{
					SendFileIntegratedMode(context, guid, version, fileSession);
				}
				finally
				{
					fileSession.Close();
				}
			}
			catch (SqlException)
			{
				// Any SqlException from opening the file session or streaming falls back to
				// reading the bytes through the main session.
				SendFileClassicalMode(context, guid, version);
			}
			finally
			{
				// Runs on every path, including after the classic fallback in the catch block.
				undoImpersonation();
			}
		}

		/// <summary>
		/// SqlFileStream needs the path and transaction context produced inside an open
		/// transaction, so the steps run in a fixed order: begin the transaction, query, open the
		/// stream, copy, dispose the stream, then commit in finally.
		/// </summary>
		private void SendFileIntegratedMode(HttpContext context, Guid guid, int version, DbSession fileSession)
		{
			fileSession.NestedBeginTransaction();
			try
			{
				using (var fileContent = fileSession.DAO.GetFileStorageContentFSMode(guid, version))
				{
					if (fileContent.Rows.Count > 0)
					{
						var drFileContent = fileContent.Rows[0];
						var transactionContext = (byte[])drFileContent["cont"];
						using (Stream stream = new SqlFileStream(DbUtility.DbToString(drFileContent["PathName"]), transactionContext, FileAccess.Read,
							FileOptions.SequentialScan, 0))
						{
							// Headers are sent first, with the stream length as Content-Length,
							// then the body is copied.
							PrepareResponse(context, drFileContent, stream.Length);
							stream.CopyTo(context.Response.OutputStream);
						}
					}
				}
			}
			finally
			{
				fileSession.NestedCommit();
			}
		}

		/// <summary>
		/// Holds the whole "body" column in memory. The warning is logged each time this path runs,
		/// including when Classic mode is configured.
		/// </summary>
		private void SendFileClassicalMode(HttpContext context, Guid guid, int version)
		{
			DbLog.WriteWarning(Session, UserName, "NewFileHandler.GetFileInner", "Can't login at config credentials, or developer-debug mode");
			using (var fileContent = Session.DAO.GetFileStorageContentClassicMode(guid, version))
			{
				if (fileContent.Rows.Count > 0)
				{
					var drFileContent = fileContent.Rows[0];
					var bytes = (byte[])drFileContent["body"];
					PrepareResponse(context, drFileContent, bytes.Length);

					var stream = new MemoryStream(bytes);
					stream.CopyTo(context.Response.OutputStream);
				}
			}
		}

		/// <summary>
		/// ClearContent drops any buffered output before the headers are set. The filename uses the
		/// UTF-8 filename* form: name plus extension are URL-path-encoded and commas become %2C, so
		/// "Plan, v2" + ".pdf" becomes "Plan%2C%20v2.pdf". Expires is in minutes, and 480 minutes
		/// matches max-age=28800 seconds, which is eight hours. Flush sends the headers before the
		/// caller copies the body.
		/// </summary>
		private void PrepareResponse(HttpContext context, DataRow dataRow, long length)
		{
			context.Response.ClearContent();
			var contentType = WebUtils.GetFileExtension(DbUtility.DbToString(dataRow["Ext"]));
			context.Response.ContentType = contentType;
			context.Response.AddHeader("Content-Disposition", "filename*=UTF-8''" + HttpUtility.UrlPathEncode(DbUtility.DbToString(dataRow["Name"]) + DbUtility.DbToString(dataRow["Ext"])).Replace(",", "%2C"));
			context.Response.AddHeader("Content-Length", length.ToString());
			context.Response.Cache.SetCacheability(HttpCacheability.Private);
			context.Response.Cache.AppendCacheExtension("max-age=28800");
			context.Response.Cache.SetLastModified(DbUtility.DbToDateTime(dataRow["LastModified"]).ToUniversalTime());
			context.Response.Expires = 480;
			context.Response.Flush();
		}

		/// <summary>
		/// Returns true when the extension is allowed. The dot is removed, so ".exe" is checked as
		/// "exe"; a name without an extension is checked with an empty string.
		/// </summary>
		private bool CheckDeprecatedFile(string fileName)
		{
			string ext = Path.GetExtension(fileName);
			if (!string.IsNullOrEmpty(ext))
			{
				ext = ext.Replace(".", "");
			}

			return !Session.DAO.IsDeprecatedExt(ext);
		}

		/// <summary>
		/// Inserts a link row when fileId is empty, "null" or "undefined"; otherwise long.Parse
		/// turns fileId into the row id, throwing on other non-numeric text, and the row is
		/// updated. The row is then re-read for its icon, document name and entity, a change entry
		/// is saved, and a JSON reply with escaped strings is written.
		/// </summary>
		private void SaveLink(HttpContext context)
		{
			var linkName = DbUtility.DbToString(Data["linkName"]);
			var linkURL = DbUtility.DbToString(Data["linkURL"]);
			var dataId = DbUtility.DbToString(Data["dataId"]);
			var documentId = DbUtility.DbToLong(Data["documentId"]);
			var fileId = DbUtility.DbToString(Data["fileId"]);
			long? activityPhaseId = DbUtility.DbToLong(Data["activityPhaseId"]);
			activityPhaseId = activityPhaseId == 0 ? null : activityPhaseId;
			long rowId;

			if (string.IsNullOrEmpty(fileId) || fileId == "null" || fileId == "undefined")
			{
				rowId = Session.DAO.InsertFileLink(User.Id, documentId, dataId, activityPhaseId, linkName, linkURL);
			}
			else
			{
				rowId = long.Parse(fileId);
				Session.DAO.UpdateFileLink(rowId, linkName, linkURL);
			}

			using (var dtFilesInfo = Session.DAO.GetFileInfo(rowId))
			{
				var icon = DbUtility.DbToString(dtFilesInfo.Rows[0]["Icon"]);
				var docName = DbUtility.DbToString(dtFilesInfo.Rows[0]["DocumentName"]);
				var entity = Model.Entities.Items[DbUtility.DbToGuid(dtFilesInfo.Rows[0]["EntityId"])];

				var changeInfoList = new EntityHelper.ChangeInfoList();
				var changeInfo = changeInfoList.AddDocument(documentId.ToString(), docName, docName);
				changeInfo.NewValue = rowId.ToString();
				changeInfo.NewDisplayValue = linkURL;
				changeInfoList.Save(Session, entity, dataId, false, ZimbarUserContext);

				var result = "{\"success\":true, \"id\":" + rowId + ", \"documentId\":" + documentId + ", \"dataId\":\"" + HttpUtility.JavaScriptStringEncode(dataId) + "\", \"name\": \"" + HttpUtility.JavaScriptStringEncode(linkName) + "\", \"url\":\"" +
					HttpUtility.JavaScriptStringEncode(linkURL) + "\", \"icon\": \"" + icon + "\"}";
				context.Response.Write(result);
			}
		}

		/// <summary>
		/// Builds JSON for every document of the entity named by Data["classname"], for the record
		/// Data["id"]. Each document the user may see carries its files, activity phases, access
		/// object and required and read-only flags.
		/// </summary>
		private void GetFilesInfo(HttpContext context)
		{
			long activityPhaseId = 0;
			if (Data.ContainsKey("ActivityPhaseId"))
			{
				activityPhaseId = DbUtility.DbToLong(Data["ActivityPhaseId"]);

			}

			var dataEntity = Model.Entities.Find(DbUtility.DbToString(Data["classname"]));
			EntityUserAccess dataAccess = new EntityAccess(dataEntity, activityPhaseId, Session, Data).GetUserAccess(Session, User, Data["id"]);

			var documents = new List<object>();
			using (var dtDocuments = Session.DAO.GetDocumentsByEntity(dataEntity.Id))
			{
				foreach (DataRow drDocument in dtDocuments.Rows)
				{
					ElementAccess documentAccess = null;
					if (dataAccess != null)
					{
						documentAccess = dataAccess.GetDocumentAccess(DbUtility.DbToLong(drDocument["DocumentId"]));
					}

					// Documents with no access entry, or with a visible one, are included; the
					// others are left out.
					if (documentAccess == null || documentAccess.IsVisible)
					{
						var document = new Dictionary<string, object>();

						var files = new List<object>();
						using (var dFiles = Session.DAO.GetFilesInfo(Data["id"], DbUtility.DbToLong(drDocument["DocumentId"]), !Model.IsSharepointFileStorage))
						{
							foreach (DataRow drFile in dFiles.Rows)
							{
								var file = new Dictionary<string, object>();

								file["id"] = drFile["FileId"];
								file["name"] =  DbUtility.DbToString(drFile["Name"]);
								file["icon"] =  DbUtility.DbToString(drFile["Icon"]);
								file["url"] =  DbUtility.DbToString(drFile["url"]);
								file["isLink"] =  DbUtility.DbToBoolean(drFile["isLink"]);
								file["activityPhaseId"] = DbUtility.DbToString(drFile["activityPhaseId"]);
								file["tags"] = ProcessTagList(DbUtility.DbToString(drFile["Tags"]));
								if (!Model.IsSharepointFileStorage)
								{
									// File size is included only when
									// Model.IsSharepointFileStorage is not set.
									file["fileSize"] = DbUtility.DbToInt(drFile["fileSize"]);
								}

								files.Add(file);
							}
						}

						var phases = new List<object>();

						using (var dtPhases = Session.DAO.GetDocumentActivityPhase(DbUtility.DbToLong(drDocument["DocumentId"]), MultiLanguageUtils.CurrentLanguage))
						{
							foreach (DataRow drPhase in dtPhases.Rows)
							{
								var phase = new Dictionary<string, object>();
								phase["ActivityPhaseId"] = DbUtility.DbToInt(drPhase["ActivityPhaseId"]);
								phase["Position"] = DbUtility.DbToInt(drPhase["Position"]);
								phase["Name"] = DbUtility.DbToString(drPhase["Name"]);
								phases.Add(phase);
							}
						}

						document["id"] = DbUtility.DbToInt(drDocument["DocumentId"]);
						document["name"] = DbUtility.DbToString(drDocument["Name"]);
						document["identifier"] = DbUtility.DbToString(drDocument["Identifier"]);
						document["isFile"] = DbUtility.DbToInt(drDocument["isFile"]);
						document["isLink"] = DbUtility.DbToInt(drDocument["isLink"]);
						document["files"] = files;
						document["phases"] = phases;

						var access = dataAccess.GetDocumentAccess(DbUtility.DbToInt(drDocument["DocumentId"]));
						if (access != null)
						{
							// For non-administrators, review-cycle details are filled in from
							// ReviewCycle when a cycle id is set but its name is still empty.
							if (!User.IsFunctionalAdministrator)
							{
								if (access.ReviewCycleId > 0 && string.IsNullOrEmpty(access.ReviewCycleName))
								{
									var rc = new ReviewCycle(Model, Session, User, access.ReviewCycleId);
									access.ReviewCycleName = rc.Name;
									access.DocumentId = rc.DocumentId;
									access.ReviewCycleIsGrouping = rc.IsGrouping;
									foreach (var r in rc.Reviewers)
									{
										access.Reviewers.Add(r);
									}
								}
							}
							else
							{
								// For functional administrators the access object is reset to
								// writable, with no review cycle, before it is serialized.
								access.IsReadonly = false;
								access.ReviewCycleId = 0;
								access.ReviewCycleName = string.Empty;
								access.ReviewCycleIsGrouping =false;
								access.DocumentId = 0;
							}
						}

						document["access"] = access;
						document["isRequired"] = dataAccess != null && access != null && access.IsRequired;

						if (User.IsFunctionalAdministrator)
						{
							document["readonly"] = false;
						}
						else
						{
							// With no document access entry, the document is read-only when record
							// access exists but has no roles; otherwise the entry's IsReadonly
							// applies.
							if (documentAccess == null)
							{
								document["readonly"] = dataAccess != null && !dataAccess.HasRoles;
							}
							else
							{
								document["readonly"] = documentAccess.IsReadonly;
							}
						}

						documents.Add(document);
					}
				}
			}

			// The list is wrapped in an object under the "documents" key.
			context.Response.Write("{\"documents\":" + JsonHelper.Serialize(documents) + "}");
		}
	}
}
