/*
 * Stores and returns saved samples of a view for a user. The view is resolved from the route name
 * or, failing that, from an entity's default or automatically built view. GET returns one stored
 * sample by id or the user's default sample, POST merges a sample, and DELETE removes one by id. A
 * static helper also lists a user's named samples for a view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using PMPractice.Db;
using PMPractice.Db.Data;
using PMPractice.Db.Web;
using PMPractice.Db.Configuration;
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace GALTARIA
{
    public class ViewSampleHandler : BaseHandler
    {
        public override void Process(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            string viewName = Convert.ToString(base.RouteData.Values["name"]);
            // An unknown view name falls back to the entity of that name; if neither resolves,
            // every method gets an empty JSON object.
            var view = Model.Views.Find(viewName);
            if (view==null)
            {
                var entity = Model.Entities.Find(viewName);
                if (entity != null)
                {
                    view=entity.DefaultView ?? entity.CreateAutoView();
                }
            }
            if (view == null)
            {
                context.Response.Write("{}");
                return;
            }
            if(context.Request.RequestType=="GET")
            {
                // Samples are keyed by the route name rather than by the resolved view, so a name
                // that resolves through an entity keeps its own samples.
                context.Response.Write(GetViewSample(Session, User, viewName, Data));
            } else if(context.Request.RequestType=="POST")
            {
                SaveViewSample(Session, User, viewName, Data);
                context.Response.Write("{}");
            } else if (context.Request.RequestType == "DELETE")
            {
                // DELETE writes no body, although the JSON content type was already set.
                Guid sampleId = DbUtility.DbToGuid(Data["viewSampleId"]);
                Session.DAO.DeleteViewSample(sampleId);
            }
        }

        private static void SaveViewSample(DbSession session, User user, string viewName, IDictionary<string, object> data)
        {
            // name and guid are optional and reach MergeViewSample as DBNull.Value when absent;
            // sample must be present, and its ToString text is stored unchanged.
            session.DAO.MergeViewSample(user.Id, viewName, (data.ContainsKey("name")) ? (object)DbUtility.DbToString(data["name"]) : DBNull.Value, data["sample"].ToString(), (data.ContainsKey("guid")) ? (object)DbUtility.DbToGuid(data["guid"]) : DBNull.Value);
        }

        public static string GetViewSample(DbSession session, User user, string viewName, IDictionary<string, object> data)
        {
            // With a viewSampleId key, a null id or a missing row yields the text null; without
            // the key, the user's default sample for the view is looked up, also falling back to
            // null. A stored sample is returned unchanged.
            if (data.ContainsKey("viewSampleId"))
            {
                if (data["viewSampleId"] != null)
                {
                    using (DataTable viewSample = session.DAO.GetViewSampleById(DbUtility.DbToGuid(data["viewSampleId"])))
                    {
                        if (viewSample.Rows.Count > 0)
                        {
                            return DbUtility.DbToString(viewSample.Rows[0]["sample"]);
                        }
                    }
                }
                return "null";
            }
            else
            {
                using (DataTable viewSample = session.DAO.GetViewSampleDefault(user.Id, viewName))
                {
                    if (viewSample.Rows.Count > 0)
                    {
                        return DbUtility.DbToString(viewSample.Rows[0]["sample"]);
                    }
                }
                return "null";
            }

        }
        /// <summary>
        /// Returns the user's samples for a view as name and id pairs in the DAO's row order; a
        /// table with no rows gives an empty list.
        /// </summary>
        public static List<KeyValuePair<string,Guid>> GetViewSamples(DbSession session, string viewName,long UserId)
        {
            List<KeyValuePair<string, Guid>> sValues = new List<KeyValuePair<string, Guid>>();
            using (DataTable viewSamples=session.DAO.GetViewSamplesForUser(UserId, viewName))
            {
                foreach(DataRow dr in viewSamples.Rows)
                {
                    sValues.Add(new KeyValuePair<string, Guid>(DbUtility.DbToString(dr["name"]), DbUtility.DbToGuid(dr["viewSampleId"])));
                }
            }
            return sValues;
        }
    }
}
