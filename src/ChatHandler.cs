/*
 * Stores a user's chat message templates and sends personal notes about a record. A GET with
 * ActionType GetTemplates returns the current user's templates as a JSON string array. A POST
 * either adds one template, replaces the whole set, or, with no ActionType, fills MessageTemplate
 * and stores the result as a note on the record for a role. Placeholders of the form {%NAME%} are
 * filled by plain string replacement.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web;
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web;
using GALTARIA.Properties;

namespace GALTARIA {
    public class ChatHandler : BaseHandler {

        /// <summary>
        /// Process fills each placeholder. PRIORITY also picks the ltrImportant class, so only
        /// priorities 1 to 3 have a matching style.
        /// </summary>
        private string MessageTemplate = @"
<style>
.ltrTable { width: 650px; background-color: #fff; font: 14px Calibri !important; color: #5a5a5a; border-collapse: collapse;}
.ltrHeader { padding: 20px 15px 10px 15px; border-bottom: 2px solid #bcbec0; font-size: 16px; }
.ltrHeaderImg { padding: 20px 15px 10px 15px; border-bottom: 2px solid #bcbec0; text-align: right; }
.ltrText { padding: 20px 15px 30px 15px; vertical-align: top; }
.ltrTextSmall { font: 12px; }
.ltrImportant1 { padding: 10px; background-color: #BD362F; font: 16px; text-align: left; color: #ffffff;  }
.ltrImportant2 { padding: 10px; background-color: #F89406; font: 16px; text-align: left; color: #ffffff;  }
.ltrImportant3 { padding: 10px; background-color: #51A351; font: 16px; text-align: left; color: #ffffff;  }
.ltrAddition { padding: 5px 5px 5px 15px; background-color: #bcbec0; font: 13px; text-align: left; color: #fff;  }
.ltrTempl { padding: 5px; font-size: 10px; color: #d1d3d4; text-align: right; display: none; }

.ltrMainInfo { color: #00723b; }
.ltrLeftInstr { color: #a7a9ac; }
.ltrLeftAction { width: 100%; border-left: 5px solid #e5e5e5; vertical-align: top; padding-left: 5px; font-size: 11px; }

A.lnk { color: #5a5a5a; }
A.lnk:visited { color: #5a5a5a;}
A.lnk:active { color: #5a5a5a; }
A.lnk:hover { color: #5a5a5a; }

</style>

<table class='ltrTable'>

<tr><td class='ltrHeader'>Добрый день!</td><td class='ltrHeaderImg'></td></tr>

<tr><td class='ltrImportant{%PRIORITY%}' colspan='2'><b>{%AUTHOR%}</b> оставил Вам личное сообщение в карточке</td></tr>

<tr>

<td class='ltrText' style='width: 60%'>

{%BODY%}

<br/>
<br/>
</td>
<td class='ltrText'>
<div class='ltrLeftAction'>
<span class='ltrLeftInstr'>Сообщение к карточке:</span>
<br/> {%ENTITY%}.  <a href='{%LINK%}' class='lnk'>{%CODE%}</a>. {%NAME%}  
<br/>
<br/><span class='ltrLeftInstr'>Дата:</span>
<br/> {%DATE%}
</div>
</td>
</tr>
<tr><td class='ltrAddition' colspan='2'>&nbsp;</td></tr>
<tr><td class='ltrTempl' colspan='2'>Шаблон письма №010</td></tr>
</table>";

        /// <summary>
        /// Under license type None, GET is allowed (false) and every other method is restricted.
        /// Other license types use the base rule.
        /// </summary>
        public override bool IsRestrict(HttpContext context)
        {
            if (currentLicense == LicenseRestrictType.None)
            {
                if (context.Request.RequestType == "GET")
                    return false;
                return true;
            }
            return base.IsRestrict(context);
        }

        public override void Process(HttpContext context) {
            if (context.Request.HttpMethod == "POST") {
                // AddTemplate writes no response body. A POST with any other ActionType does
                // nothing.
                if (Data.ContainsKey("ActionType") && (string)Data["ActionType"] == "AddTemplate") {
                    string template = DbUtility.DbToString(Data["Template"]);
                    Session.DAO.InsertChatTemplate(User.Id, template);
                }
                else if (Data.ContainsKey("ActionType") && (string)Data["ActionType"] == "SaveTemplates") {
                    object templates = Data["Templates"];
                    // All of the user's templates are deleted, then each given one is inserted, in
                    // one transaction. A failure keeps the old set, and an empty list clears it.
                    Session.BeginTransaction();
                    try {
                        Session.DAO.DeleteChatUserTemplates(User.Id);
                        foreach (string template in (IEnumerable)templates) {
                            Session.DAO.InsertChatTemplate(User.Id, template);
                        }
                        Session.Commit();
                    }
                    catch {
                        Session.Rollback();
                        throw;
                    }
                }
                else if (!Data.ContainsKey("ActionType")) {
                    Entity entity = Model.Entities.Find((string)Data["EntityName"]);
                    object dataId = Data["DataId"];
                    IDictionary<string, object> entityData = EntityHelper.GetEntityData(Session, entity, dataId, false);
                    
                    // LinkHost from settings wins over the request's authority. The link always
                    // uses http.
                    string host = GALTARIA.Properties.Settings.Default.LinkHost;
                    if (string.IsNullOrEmpty(host))
                    {
                        host = context.Request.Url.Authority;
                    }


                    string noteBody = MessageTemplate;
                    noteBody = noteBody.Replace("{%PRIORITY%}", DbUtility.DbToString(Data["Priority"]));
                    noteBody = noteBody.Replace("{%AUTHOR%}", User.Name);
                    // The body is HTML-encoded and its newlines become <br>. InsertNote also
                    // receives the raw body separately.
                    noteBody = noteBody.Replace("{%BODY%}", HttpUtility.HtmlEncode(DbUtility.DbToString(Data["Body"])).Replace("\n", "<br>"));                    
                    noteBody = noteBody.Replace("{%ENTITY%}", entity.CultureTitle);
                    noteBody = noteBody.Replace("{%LINK%}", "http://" + host + "/asyst/" + entity.Name + "/form/auto/" + dataId + "?mode=view&back=%2Fdefault.aspx");                    
                    
                    // CODE and NAME are empty when the record's data lacks those keys.
                    noteBody = noteBody.Replace("{%CODE%}", entityData.ContainsKey("Code") ? HttpUtility.HtmlEncode(DbUtility.DbToString(entityData["Code"])) : string.Empty);
                    noteBody = noteBody.Replace("{%NAME%}", entityData.ContainsKey("Name") ? HttpUtility.HtmlEncode(DbUtility.DbToString(entityData["Name"])) : string.Empty);

                    // Server local time, formatted by the current culture.
                    noteBody = noteBody.Replace("{%DATE%}", System.DateTime.Now.ToString());

                    // The role is looked up by name among the entity's roles, and its Id is stored
                    // with the note together with the numeric priority.
                    Session.DAO.InsertNote(entity.Id, User.Id, dataId, User.Name + " оставил Вам личное сообщение в карточке", DbUtility.DbToString(Data["Body"]), noteBody, entity.Roles.Find(DbUtility.DbToString(Data["Role"]), true).Id, DbUtility.DbToInt(Data["Priority"]));
                    context.Response.ContentType = "application/json";
                    context.Response.Write("[]");
                }
            }
            else if (context.Request.RequestType == "GET" && Data.ContainsKey("ActionType") && (string)Data["ActionType"] == "GetTemplates") {
                List<string> templates = new List<string>();
                using (System.Data.DataTable dt = Session.DAO.GetChatData(User.Id)) {
                    foreach (System.Data.DataRow dr in dt.Rows)
                        templates.Add(DbUtility.DbToString(dr[0]));
                }
                context.Response.ContentType = "application/json";
                context.Response.Write(JsonHelper.Serialize(templates));
            }
        }
    }

}
