/*
 * Handles comments on one record of a metadata entity, with the route giving the entity name and
 * the record id. POST inserts a comment from content with an optional parentId. DELETE removes the
 * comment named by CommentId. GET goes to ProcessGet, which returns either a count as a small JSON
 * object or the full comment list as a hand-built JSON array. Access follows the same rule as the
 * board: GET passes under a Clear license and other methods are restricted.
 */
using System;
using System.Text;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;

namespace GALTARIA
{
    public class CommentsHandler : BaseHandler
    {
        public override bool IsRestrict(System.Web.HttpContext context)
        {
            if (currentLicense == LicenseRestrictType.Clear)
            {
                if (context.Request.RequestType == "GET") return false;
                return true;
            }
            return base.IsRestrict(context);
        }
        public override void Process(System.Web.HttpContext context)
        {
            // The route's id and entity name identify the target record; POST and GET then use
            // entity.Id from this lookup, while DELETE does not.
            long id = Convert.ToInt64( RouteData.Values["id"]);
            string entityName = Convert.ToString(RouteData.Values["entity"]);
            Entity entity = Model.Entities.Find(entityName);
            if(context.Request.HttpMethod=="POST")
            {
                string content;
                // A POST without content returns without inserting and without writing a response.
                if(Data.ContainsKey("content"))
                {
                    content = DbUtility.DbToString(Data["content"]);
                }
                else
                {
                    return;
                }
                // parentId stays null for a top-level comment; when given, it is read as an int
                // and widened to the nullable long that InsertComment takes.
                long? parentId=null;
                if(Data.ContainsKey("parentId"))
                {
                    parentId=DbUtility.DbToInt(Data["parentId"]);
                }
                Session.DAO.InsertComment(entity.Id, id, User.Id, content, parentId);
            } 
            else if(context.Request.HttpMethod == "DELETE")
            {
                int commentId;
                // DELETE identifies the comment by its id alone; the route's entity and record id
                // are not passed to DeleteComment.
                if (Data.ContainsKey("CommentId"))
                {
                    commentId = DbUtility.DbToInt(Data["CommentId"]);
                }
                else
                {
                    return;
                }
                Session.DAO.DeleteComment(commentId);
            } 
            else if(context.Request.HttpMethod=="GET")
            {
                ProcessGet(context, entity, id);
            }
        }

        public void ProcessGet(System.Web.HttpContext context, Entity entity, object id)
        {
            // Any count key selects this branch, whatever its value. The branch also needs a
            // CommentId key, whose value may convert to null, and it returns with no output when
            // that key is missing.
            if (Data.ContainsKey("count"))
            {
                int? commentId;
                if (Data.ContainsKey("CommentId"))
                {
                    commentId = DbUtility.DbToIntNull(Data["CommentId"]);
                }
                else
                {
                    return;
                }
                using (DataTable comments = Session.DAO.GetCommentsCount(entity.Id, commentId, id))
                {
                    try
                    {
                        context.Response.ContentType = "application/json";
                        StringBuilder sb = new StringBuilder();
                        // Only the first row is read, through its CommentsCount column; the value
                        // is JSON-escaped and sent as a quoted string, for example {"count": "4"}.
                        DataRow row = comments.Rows[0];

                        sb.AppendLine("{ \"count\": \"" + System.Web.HttpUtility.JavaScriptStringEncode(DbUtility.DbToString(row["CommentsCount"])) + "\" }");
                        context.Response.Write(sb);
                    }
                    finally
                    {
                        if (comments != null) comments.Dispose();
                    }
                }
            }
            else
            {

                using (DataTable comments = Session.DAO.GetComments(entity.Id, id))
                {
                    context.Response.ContentType = "application/json";
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("[");
                    // isFirst puts a comma before every object except the first, so zero rows
                    // produce just the brackets of an empty array.
                    bool isFirst = true;
                    foreach (DataRow row in comments.Rows)
                    {
                        if (!isFirst) sb.AppendLine(", ");
                        // Both dates are formatted as dd.MM.yyyy HH:mm text; what an empty
                        // DeletionDate turns into is decided by DbToString.
                        string stringCreation = DbUtility.DbToString(row["CreationDate"], "dd.MM.yyyy HH:mm");
                        string deletionStr = DbUtility.DbToString(row["DeletionDate"], "dd.MM.yyyy HH:mm");
                        // Author names are escaped with JavaScriptStringEncode inside literal
                        // quotes. The content is HTML-encoded, its newlines are replaced with
                        // <br/>, and the result is quoted by JsonConvert, so a line break in the
                        // text reaches the client as a <br/> tag. The remaining fields are
                        // inserted as quoted strings.
                        sb.AppendLine("{ \"author\": \"" + System.Web.HttpUtility.JavaScriptStringEncode(DbUtility.DbToString(row["Name"])) + "\"," + 
                            "\"parentAuthor\": \"" + System.Web.HttpUtility.JavaScriptStringEncode(DbUtility.DbToString(row["parentName"])) + "\"," + 
                            "\"content\": " + JsonConvert.SerializeObject(System.Web.HttpUtility.HtmlEncode(DbUtility.DbToString(row["Content"])).Replace("\n", "<br/>")) + "," +
                            "\"creationDate\": \"" + stringCreation +
                                "\",\"deletionDate\": \"" + deletionStr +
                            "\",\"isDeleted\": \"" + DbUtility.DbToString(row["isDeleted"]) +
                            "\",\"commentID\": \"" + DbUtility.DbToString(row["CommentListID"]) +
                            "\",\"answerCount\": \"" + DbUtility.DbToString(row["answerCount"]) +
                            "\",\"authorID\": \"" + DbUtility.DbToString(row["AuthorID"]) +
                            "\" }");
                        isFirst = false;
                    }
                    sb.AppendLine("]");
                    context.Response.Write(sb);
                }
            }
        }
    }

}
