/*
 * Answers a global search request with a JSON array of result items, built from the text, action,
 * useSearchProc and limit values in the request data. Empty text returns an empty array at once.
 * Without the search procedure, the action string selects sources by substring: entity search
 * through GlobalSearch, document search by name and file search by content, each adding
 * dictionaries tagged with a __type__ key. With the procedure, one FindAll call returns rows whose
 * every column becomes a string entry. The combined list passes through AccessRights and is then
 * serialized.
 */
using System;
using System.Collections.Generic;
using System.Data;
using PMPractice.Db;
using PMPractice.Db.Data;
using PMPractice.Db.Meta.Model;
using PMPractice.Db.Web;

namespace GALTARIA
{
    public class GlobalSearchHandler : BaseHandler
    {
        public override void Process(System.Web.HttpContext context)
        {
            context.Response.ContentType = "application/json";
            string text = DbUtility.DbToString(Data["text"]);
            string action = DbUtility.DbToString(Data["action"]);
            bool useSearchProc = DbUtility.DbToBoolean(Data["useSearchProc"]);
            // -1 marks a limit that was not sent; it keeps the GlobalSearch default and is passed
            // as is to the DAO lookups.
            int totalMaxCount = -1;
            if (Data.ContainsKey("totalMaxCount"))
            {
                totalMaxCount = DbUtility.DbToInt(Data["totalMaxCount"]);
            }

            if (string.IsNullOrEmpty(text))
            {
                context.Response.Write("[]");
                return;
            }

            List<object> result = new List<object>();

            if (!useSearchProc)
            {
                // An empty action means entity search only; an action such as
                // entitysearch,filesearch runs the entity and file sources and appends their items
                // in that order.
                if (string.IsNullOrEmpty(action) || action.Contains("entitysearch"))
                {
                    GlobalSearch search = new GlobalSearch();
                    if (totalMaxCount != -1)
                    {
                        search.TotalMaxCount = totalMaxCount;
                    }

                    if (Data.ContainsKey("entityMaxCount"))
                    {
                        search.EntityMaxCount = DbUtility.DbToInt(Data["entityMaxCount"]);
                    }

                    search.Search(Model, Session, text);
                    result.AddRange(search.Result);
                }

                if (!string.IsNullOrEmpty(action) && action.Contains("documentnamesearch"))
                {

                    using (DataTable dataSource = Session.DAO.FindDocumentByName(text, totalMaxCount))
                    {

                        foreach (DataRow row in dataSource.Rows)
                        {

                            Dictionary<string, object> item = new Dictionary<string, object>();

                            // Name and content results fill the same keys and set Code to null;
                            // only __type__ tells them apart.
                            item["__type__"] = "documentnamesearch";
                            item["Name"] = DbUtility.DbToString(row["Name"]);
                            item["Url"] = DbUtility.DbToString(row["Url"]);
                            item["EntityId"] = DbUtility.DbToGuid(row["EntityId"]);
                            item["Id"] = DbUtility.DbToString(row["DataId"]);
                            item["ElementId"] = DbUtility.DbToString(row["DocumentId"]);
                            item["Code"] = null;

                            result.Add(item);
                        }
                    }

                }

                // Content search is skipped when the model keeps files in SharePoint storage, even
                // if the action asks for it.
                if (!string.IsNullOrEmpty(action) && action.Contains("filesearch") && (!Model.IsSharepointFileStorage))
                {
                    using (DataTable dataSource = Session.DAO.FindDocumentByContent(text, totalMaxCount))
                    {

                        foreach (DataRow row in dataSource.Rows)
                        {

                            Dictionary<string, object> item = new Dictionary<string, object>();

                            item["__type__"] = "filesearch";
                            item["Name"] = DbUtility.DbToString(row["Name"]);
                            item["Url"] = DbUtility.DbToString(row["Url"]);
                            item["EntityId"] = DbUtility.DbToGuid(row["EntityId"]);
                            item["Id"] = DbUtility.DbToString(row["DataId"]);
                            item["ElementId"] = DbUtility.DbToString(row["DocumentId"]);
                            item["Code"] = null;

                            result.Add(item);
                        }
                    }

                }
            }
            else
            {
                using (DataTable dataSource = Session.DAO.FindAll(text, action, totalMaxCount, User.Account, MultiLanguageUtils.CurrentLanguage))
                {

                    foreach (DataRow row in dataSource.Rows)
                    {
                        Dictionary<string, object> item = new Dictionary<string, object>();
                        foreach (DataColumn column in dataSource.Columns)
                        {
                            // Every value is converted to a string, so numbers and ids from the
                            // procedure reach the client as text.
                            item[column.ColumnName] = DbUtility.DbToString(row[column]);
                        }

                        result.Add(item);
                    }
                }

            }

            // AccessRights returns the list it is given, so the output holds every collected item.
            List<object> resultAccessList = AccessRights(result);

            context.Response.Write(JsonHelper.Serialize(resultAccessList));
        }

        private List<object> AccessRights(List<object> searchList)
        {
            return searchList;
        }
    }
}
