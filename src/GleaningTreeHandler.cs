/*
 * Builds a two-level JSON tree from the rows of GetGleaningTreeData and writes it to the response.
 * Two fixed root nodes are created, one for system objects and one for additional tags. Each row
 * becomes a leaf whose attr id is its GleaningTagId, placed under a group node named by
 * EntityTitle or, failing that, by gttTitle. Group nodes are created on first use and found again
 * by title, so rows sharing a title share a group. The JSTree classes are the plain shapes that
 * JsonHelper serializes.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PMPractice.Db;
using PMPractice.Db.Meta;
using PMPractice.Db.Web;

namespace GALTARIA
{
    /// <summary>
    /// Классы предназначены для запроса из GleaningTreeHandler, получение сложной структуры дерева тегов и данных
    /// </summary>

    public class GleaningTreeHandler : BaseHandler
    {
        public override void Process(System.Web.HttpContext context)
        {
            List<JSTreeNode> tree = new List<JSTreeNode>();
            JSTreeNode objectsSet = new JSTreeNode()
            {
                data = new JSTreeData() { title = "Объекты системы" },
                children = new List<JSTreeNode>(),
            };
            JSTreeNode tagsSet = new JSTreeNode()
            {
                data = new JSTreeData() { title = "Дополнительные теги" },
                children = new List<JSTreeNode>(),
            };
            tree.Add(objectsSet);
            tree.Add(tagsSet);
            using (DataTable dataSource = Session.DAO.GetGleaningTreeData())
            {
                foreach (DataRow row in dataSource.Rows)
                {
                    JSTreeNode item = new JSTreeNode();
                    item.data = new JSTreeData()
                    {
                        title = row["Name"].ToString(),
                        attr = new JSTreeMetaData() { id = row["GleaningTagId"] }
                    };

                    // EntityTitle wins when both titles are set, and a row with neither title is
                    // dropped. For example, rows A and B with EntityTitle Project and row C with
                    // only gttTitle Tag give objects, Project, A and B, and tags, Tag, C.
                    if (!string.IsNullOrEmpty(row["EntityTitle"].ToString()))
                    {
                        // SingleOrDefault throws if two children share a title, which cannot
                        // happen here because a group is added only when this search finds none.
                        JSTreeNode parent = objectsSet.children.SingleOrDefault(i => i.data.title == row["EntityTitle"].ToString());
                        if (parent == null)
                        {
                            // Group nodes get id 0 instead of a row id.
                            parent = new JSTreeNode()
                            {
                                children = new List<JSTreeNode>(),
                                data = new JSTreeData()
                                {
                                    title = row["EntityTitle"].ToString(),
                                    attr = new JSTreeMetaData() { id = 0 }
                                }
                            };
                            objectsSet.children.Add(parent);
                        }
                        parent.children.Add(item);
                    }
                    else if (!string.IsNullOrEmpty(row["gttTitle"].ToString()))
                    {
                        JSTreeNode parent = tagsSet.children.SingleOrDefault(i => i.data.title == row["gttTitle"].ToString());
                        if (parent == null)
                        {
                            parent = new JSTreeNode()
                            {
                                children = new List<JSTreeNode>(),
                                data = new JSTreeData()
                                {
                                    title = row["gttTitle"].ToString(),
                                    attr = new JSTreeMetaData() { id = 0 }
                                }
                            };
                            tagsSet.children.Add(parent);
                        }
                        parent.children.Add(item);
                    }

                }

            }

            context.Response.ContentType = "application/json";
            context.Response.Write(JsonHelper.Serialize(tree));
        }
    }

    /// <summary>
    /// Node shape serialized for the client; children stays null on leaves, because only root and
    /// group nodes set it here.
    /// </summary>
    public class JSTreeNode
    {
        public List<JSTreeNode> children;
        public JSTreeData data;
        public JSTreeMetaData metadata;
    }

    public class JSTreeData
    {
        public string title;
        public object attr;
    }

    public class JSTreeMetaData
    {
        public object id;
    }
}
