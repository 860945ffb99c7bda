using System;
using System.Data;
using System.IO;
using System.Web;
using PMPractice.Db;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web;
using PMPractice.Db.Web.Access;

namespace GALTARIA
{
	public partial class NewFileHandler
	{
		/// <summary>
		/// The user's access to the document slot of a file: everything for a functional
		/// administrator, else the slot's access on the record (visible, and read-only for a user
		/// without roles, when the slot has no access item).
		/// </summary>
		private ElementAccess GetDocumentAccessOfFile(Entity entity, string dataId, long documentId)
		{
			if (User.IsFunctionalAdministrator)
				return new ElementAccess("document") { IsVisible = true, IsReadonly = false };
			var data = EntityHelper.GetEntityData(Session, entity, dataId, false);
			AddAccountAndLangData(data);
			long activityPhaseId = data.ContainsKey("ActivityPhaseId") ? DbUtility.DbToLong(data["ActivityPhaseId"]) : 0;
			var userAccess = new EntityAccess(entity, activityPhaseId, Session, data).GetUserAccess(Session, User, dataId);
			return userAccess.GetDocumentAccess(documentId) ?? new ElementAccess("document") { IsVisible = true, IsReadonly = !userAccess.HasRoles };
		}

		/// <summary>The user's access to the document slot of a file row (EntityId, DataId, DocumentId).</summary>
		private ElementAccess GetDocumentAccessOfFile(DataRow file)
		{
			return GetDocumentAccessOfFile(Model.Entities.Items[DbUtility.DbToGuid(file["EntityId"])], DbUtility.DbToString(file["DataId"]), DbUtility.DbToLong(file["DocumentId"]));
		}

		/// <summary>Verb 'access': the user's access to a file (fileId) as JSON; 404 for an unknown file.</summary>
		private void AccessFile(HttpContext context)
		{
			using (var dtFileInfo = Session.DAO.GetFileInfo(DbUtility.DbToLong(Data["fileId"])))
			{
				if (dtFileInfo.Rows.Count == 0)
				{
					WebUtils.SetErorResponse(context.Response, 404);
					return;
				}
				var access = GetDocumentAccessOfFile(dtFileInfo.Rows[0]);
				context.Response.ContentType = "application/json";
				context.Response.Write(JsonHelper.Serialize(access));
			}
		}

		/// <summary>
		/// Verb 'copy': a file (fileId) copied into a slot (documentId) of a record (dataId) as a new
		/// file - a link as a link, a stored file as new stored content (in the SharePoint library
		/// when that is the storage); 403 unless the user sees the source slot and may change the
		/// target slot, 404 for an unknown file or slot.
		/// </summary>
		private void CopyFile(HttpContext context)
		{
			var fileId = DbUtility.DbToLong(Data["fileId"]);
			var documentId = DbUtility.DbToLong(Data["documentId"]);
			var dataId = DbUtility.DbToString(Data["dataId"]);
			long? activityPhaseId = Data.ContainsKey("activityPhaseId") ? DbUtility.DbToLong(Data["activityPhaseId"]) : 0;
			activityPhaseId = activityPhaseId == 0 ? null : activityPhaseId;
			context.Response.ContentType = "application/json";

			using (var dtFileInfo = Session.DAO.GetFileInfo(fileId))
			using (var dtDocument = Session.DAO.GetDocumentAndExtInfo(documentId, string.Empty))
			{
				if (dtFileInfo.Rows.Count == 0 || dtDocument.Rows.Count == 0)
				{
					WebUtils.SetErorResponse(context.Response, 404);
					return;
				}
				DataRow source = dtFileInfo.Rows[0];
				var entity = Model.Entities.Items[DbUtility.DbToGuid(dtDocument.Rows[0]["EntityId"])];
				var docName = DbUtility.DbToString(dtDocument.Rows[0]["Name"]);
				var sourceAccess = GetDocumentAccessOfFile(source);
				var access = GetDocumentAccessOfFile(entity, dataId, documentId);
				if (!sourceAccess.IsVisible || !access.IsVisible || access.IsReadonly)
				{
					WebUtils.SetErorResponse(context.Response, 403);
					return;
				}

				string name = DbUtility.DbToString(source["Name"]);
				string url = DbUtility.DbToString(source["Url"]);
				long newFileId;
				Session.NestedBeginTransaction();
				try
				{
					if (DbUtility.DbToBoolean(source["IsLink"]))
						newFileId = Session.DAO.InsertFileLink(User.Id, documentId, dataId, activityPhaseId, name, url);
					else
					{
						newFileId = Session.DAO.InsertDocumentFile(User.Id, documentId, dataId, name, activityPhaseId);
						if (Model.IsSharepointFileStorage)
						{
							var folder = SPUtils.CombineUrl(GALTARIA.Properties.Settings.Default.SPDocumentsFolder, entity.Name, dataId);
							SPUtils.WriteFile(GALTARIA.Properties.Settings.Default.SPDocumentsSiteUrl, folder, name, SPUtils.ReadFile(GALTARIA.Properties.Settings.Default.SPDocumentsSiteUrl, url));
							url = "/" + SPUtils.CombineUrl(folder, name);
						}
						else
						{
							using (var content = Session.DAO.GetFileStorageContentClassicMode(DbUtility.DbToGuid(source["FileStorageId"]), NotVersion))
							using (var stream = new MemoryStream((byte[])content.Rows[0]["body"]))
							{
								var guid = Session.DAO.InsertFileStorage(newFileId, DbUtility.DbToString(content.Rows[0]["Name"]), DbUtility.DbToString(content.Rows[0]["Ext"]), stream);
								Session.DAO.CopyFileStorageToVersion(User.Id, guid);
								url = "/" + SPUtils.CombineUrl("/asyst/api/file/get/", guid.ToString(), name);
							}
						}
						Session.DAO.UpdateDocumentFileUrl(newFileId, url);
					}
					var changeInfoList = new EntityHelper.ChangeInfoList();
					var changeInfo = changeInfoList.AddDocument(documentId.ToString(), docName, docName);
					changeInfo.NewValue = newFileId.ToString();
					changeInfo.NewDisplayValue = url;
					changeInfoList.Save(Session, entity, dataId, false, ZimbarUserContext);
					Session.NestedCommit();
				}
				catch
				{
					Session.NestedRollback();
					throw;
				}
				context.Response.Write("{\"success\":true, \"id\":" + newFileId + ", \"documentId\":" + documentId + ", \"dataId\":\"" + HttpUtility.JavaScriptStringEncode(dataId) +
					"\", \"name\":\"" + HttpUtility.JavaScriptStringEncode(name) + "\", \"url\":\"" + HttpUtility.JavaScriptStringEncode(url) + "\"}");
			}
		}
	}
}
