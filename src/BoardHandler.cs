/*
 * Serves a shared message board over HTTP. POST stores the request's Body value as a post by the
 * current user. A GET with action=checkUnread returns a count for the user. Any other GET passes
 * LastId, a page size of 100 and page 1 to the data layer, returns the rows as a JSON array, and
 * records the highest returned post id as read for the user. IsRestrict lets GET through under a
 * Clear license and defers to the base rule otherwise.
 */
using System;
using System.Collections.Generic;
using System.Data;
using PMPractice.Db;
using PMPractice.Db.Configuration;
using PMPractice.Db.Data;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;
using static PMPractice.Db.MultiLanguageUtils;
using PMPractice.Db.Web;

namespace GALTARIA
{
    public class BoardHandler : BaseHandler
    {
        /// <summary>
        /// Under a Clear license, GET returns false and every other method returns true; any other
        /// license state uses the base class decision.
        /// </summary>
        public override bool IsRestrict(System.Web.HttpContext context)
        {

            if (currentLicense==LicenseRestrictType.Clear)
            {
                if (context.Request.RequestType == "GET") return false;
                return true;
            }
            return base.IsRestrict(context);
        }

        public override void Process(System.Web.HttpContext context)
        {
            // A POST stores the post and returns with an empty response body, before any GET
            // parameters are read.
            if(context.Request.HttpMethod=="POST")
            {
                this.Session.DAO.InsertBoardRecord(User.Id, DbUtility.DbToString(Data["Body"]));
                return;
            }
            if (context.Request.RequestType == "GET")
            {
                // Both parameters are optional: without action the list branch runs, and without
                // LastId the value 0 goes to GetBoard.
                string action = "";
                long LastId = 0;
                if (Data.ContainsKey("action"))
                {
                    action = DbUtility.DbToString(Data["action"]);
                }
                if (Data.ContainsKey("LastId"))
                {
                    LastId = DbUtility.DbToLong(Data["LastId"]);
                }

                // checkUnread returns before the board query and before MergeBoardReads, so
                // polling for the count does not change the user's read state.
                if (action == "checkUnread")
                {
                    long count = this.Session.DAO.GetBoardCount(User.Id);
                    context.Response.ContentType = "application/json";
                    // The count is written as a bare number such as 3, which is itself a valid
                    // JSON value.
                    context.Response.Write(count);
                    return;
                }

                long pageSize = 100;
                long pageNo = 1;
                // maxPostId ends as the largest PostId among the returned rows; for example, rows
                // with ids 12, 15 and 14 leave it at 15.
                long maxPostId = 0;
                List<Post> posts = new List<Post>();
                using (DataTable board = Session.DAO.GetBoard(LastId, pageSize, pageNo))
                {
                    foreach (DataRow row in board.Rows)
                    {
                        posts.Add(new Post
                        {
                            Id = DbUtility.ToLong(row, "PostId"),
                            Date = DbUtility.ToDateTime(row, "CreationDate"),
                            UserName = DbUtility.ToString(row, "UserName"),
                            Body = DbUtility.ToString(row, "Body")
                        });
                        if (DbUtility.ToLong(row, "PostId") > maxPostId) maxPostId = DbUtility.ToLong(row, "PostId");
                    }
                }
                // With no rows, or with no id above 0, nothing is merged, so an empty page leaves
                // the read marker as it was.
                if (maxPostId > 0)
                {
                    Session.DAO.MergeBoardReads(User.Id, maxPostId);
                }
                context.Response.ContentType = "application/json";
                context.Response.Write(JsonHelper.Serialize(posts));
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// The JSON shape of one board row, filled from the PostId, CreationDate, UserName and Body
        /// columns.
        /// </summary>
        class Post
        {
            public long Id
            {
                get;
                set;
            }

            public DateTime Date
            {
                get;
                set;
            }

            public string UserName
            {
                get;
                set;
            }

            public string Body
            {
                get;
                set;
            }
        }
    }
}
