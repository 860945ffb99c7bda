/*
 * Builds in-memory descriptions of list views, pages, rules, script libraries and data sets from
 * metadata rows, and runs their stored queries against a DbSession. Most constructors take a row
 * and, where the object has children, query the child Meta* tables at once through the model's
 * Rows method. As a result, a View arrives with its columns, filters and groups, a Page with its
 * elements, a RuleType with its rules and a DataSet with its query texts. A view's entity and edit
 * form are kept as ids and looked up in the model on each read. A page's master is set only when
 * ResolveMaster is called after every page exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using PMPractice.Db.Meta;
using DbModel = PMPractice.Db.Model;

namespace PMPractice.Db.Meta.Model
{
    public class ViewColumn
    {
        /// <summary>
        /// Fills every property from a MetaViewColumn row loaded by the View constructor.
        /// DataTypeKind is cast from the stored number, so the numbers in that column must match
        /// the enum's values.
        /// </summary>
        public ViewColumn(DataRow row)
        {
            Name = Row.S(row, "Name");
            Title = Row.S(row, "Title");
            Position = (int)Row.L(row, "Position");
            Width = (int)Row.L(row, "Width");
            DataTypeKind = (DataTypeKind)Row.L(row, "DataTypeKind");
            DisplayMask = Row.S(row, "DisplayMask");
            Expression = Row.S(row, "Expression");
            Url = Row.S(row, "Url");
            HtmlClass = Row.S(row, "HtmlClass");
            EditField = Row.S(row, "EditField");
            IsVisible = Row.B(row, "IsVisible");
        }

        /// <summary>
        /// Builds a column for an automatic view from an entity column. The edit field is the
        /// column itself, and Width stays 0, so GetDisplayWidth yields 100. The mask, expression,
        /// link and class stay null.
        /// </summary>
        internal ViewColumn(Column column, int position)
        {
            Name = column.Name;
            Title = column.Title;
            Position = position;
            EditField = column.Name;
            IsVisible = column.IsVisible;
            DataTypeKind = Kind(column.DataTypeName);
        }

        /// <summary>
        /// Maps a type name ignoring case. For example, "DateTime" becomes "datetime" and gives
        /// Date, while null, or an unlisted name such as "nvarchar", falls through to String.
        /// </summary>
        private static DataTypeKind Kind(string dataTypeName)
        {
            switch ((dataTypeName ?? string.Empty).ToLowerInvariant())
            {
                case "int": case "bigint": case "float": case "decimal": case "money": return DataTypeKind.Number;
                case "date": case "datetime": return DataTypeKind.Date;
                case "bit": return DataTypeKind.Boolean;
                case "reference": return DataTypeKind.Reference;
                default: return DataTypeKind.String;
            }
        }

        public string Name { get; private set; }
        public string Title { get; private set; }
        /// <summary>
        /// Translated on every read with the current thread's table, so threads running in
        /// different languages show different titles for the same column.
        /// </summary>
        public string CultureTitle { get { return MultiLanguageUtils.ThreadCultureString(Title); } }
        public int Position { get; private set; }
        public int Width { get; private set; }
        public DataTypeKind DataTypeKind { get; private set; }
        public string DisplayMask { get; private set; }
        public string Expression { get; private set; }
        public string Url { get; private set; }
        public string HtmlClass { get; private set; }
        public string EditField { get; private set; }
        public bool IsVisible { get; private set; }

        /// <summary>The width in pixels: the set one, else 100.</summary>
        public int GetDisplayWidth()
        {
            // For example, a stored Width of 0 or -5 gives 100, and a Width of 240 gives 240.
            return Width > 0 ? Width : 100;
        }
    }

    public class ViewColumnCollection : List<ViewColumn>
    {
        /// <summary>
        /// Finds a column by Name ignoring case, so "title" matches "Title"; an empty collection
        /// gives false. This overload takes a string and sits beside List's own Contains, which
        /// compares column objects.
        /// </summary>
        public bool Contains(string name)
        {
            return this.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// View.Select uses a filter's Name both as the key into the caller's data and as a column name
    /// of the view's result, so it must name a column the view's query returns.
    /// </summary>
    public class ViewFilter
    {
        public ViewFilter(DataRow row)
        {
            Name = Row.S(row, "Name");
            Title = Row.S(row, "Title");
            Position = (int)Row.L(row, "Position");
        }

        public string Name { get; private set; }
        public string Title { get; private set; }
        public string CultureTitle { get { return MultiLanguageUtils.ThreadCultureString(Title); } }
        public int Position { get; private set; }
    }

    public class ViewGroup
    {
        public ViewGroup(DataRow row)
        {
            Name = Row.S(row, "Name");
            Expression = Row.S(row, "Expression");
        }

        public string Name { get; private set; }
        public string Expression { get; private set; }
    }

    /// <summary>A list of records: a query, its columns, filters and groups.</summary>
    public class View : IMetaObject
    {
        /// <summary>
        /// The model is kept so Entity and EditForm are looked up on each read. Guid.Empty in
        /// either id means no link, which those two properties check.
        /// </summary>
        private readonly DbModel _model;
        private readonly Guid _entityId, _editFormId;

        public View(DbModel model, DataRow row)
        {
            _model = model;
            Id = Row.G(row, "ViewId");
            _entityId = Row.G(row, "EntityId");
            _editFormId = Row.G(row, "EditFormId");
            Name = Row.S(row, "Name");
            Title = Row.S(row, "Title");
            Position = (int)Row.L(row, "Position");
            IsVisible = Row.B(row, "IsVisible");
            Query = Row.S(row, "Query");
            PreprocessFunction = Row.S(row, "PreprocessFunction");
            IsWideString = Row.B(row, "IsWideString");
            IsInitiallyCollapsed = Row.B(row, "IsInitiallyCollapsed");
            IsExtFilterVisible = Row.B(row, "IsExtFilterVisible");
            // One parameter object serves all three child queries. Each query returns its rows in
            // Position order, which becomes the list order.
            var id = new SqlParam("ViewId", Id);
            Columns = new ViewColumnCollection();
            Columns.AddRange(model.Rows("SELECT * FROM MetaViewColumn WHERE ViewId = @ViewId ORDER BY Position", id).Select(r => new ViewColumn(r)));
            Filters = model.Rows("SELECT * FROM MetaViewFilter WHERE ViewId = @ViewId ORDER BY Position", id).Select(r => new ViewFilter(r)).ToList();
            Groups = model.Rows("SELECT * FROM MetaViewGroup WHERE ViewId = @ViewId ORDER BY Position", id).Select(r => new ViewGroup(r)).ToList();
        }

        /// <summary>
        /// Builds an unsaved view over a whole entity, with a fresh Id on every call. It has no
        /// Query, so Select reads the entity's table, and no edit form of its own, so EditForm
        /// falls back to the entity's. Filters and groups start empty.
        /// </summary>
        private View(Entity entity)
        {
            _model = entity.Model;
            _entityId = entity.Id;
            Id = Guid.NewGuid();
            Name = entity.Name;
            Title = entity.ListTitle;
            IsVisible = true;
            Columns = new ViewColumnCollection();
            int position = 0;
            // Columns are numbered from 1 in the order GetColumns returns them, so the first
            // column gets Position 1.
            foreach (var column in entity.GetColumns(true))
                Columns.Add(new ViewColumn(column, ++position));
            Filters = new List<ViewFilter>();
            Groups = new List<ViewGroup>();
        }

        internal static View CreateAuto(Entity entity)
        {
            return new View(entity);
        }

        public Guid Id { get; private set; }
        /// <summary>
        /// Unlike the other properties, any caller can change Name after construction.
        /// </summary>
        public string Name { get; set; }
        public string Title { get; private set; }
        public string CultureTitle { get { return MultiLanguageUtils.ThreadCultureString(Title); } }
        public int Position { get; private set; }
        public bool IsVisible { get; private set; }
        /// <summary>The view's select; empty for the entity's whole table.</summary>
        public string Query { get; private set; }
        public string PreprocessFunction { get; private set; }
        public bool IsWideString { get; private set; }
        public bool IsInitiallyCollapsed { get; private set; }
        public bool IsExtFilterVisible { get; private set; }
        /// <summary>
        /// Resolved on every read and null when the view has no entity id. When Query is empty,
        /// Select needs this to be non-null to build its table name.
        /// </summary>
        public Entity Entity { get { return _entityId == Guid.Empty ? null : _model.Entities.Find(_entityId); } }
        public Form EditForm
        {
            get
            {
                // The view's own edit form takes precedence; otherwise the entity's form is used,
                // and the result is null when there is neither.
                if (_editFormId != Guid.Empty)
                    return _model.Forms.Find(_editFormId);
                return Entity == null ? null : Entity.EditForm;
            }
        }
        public ViewColumnCollection Columns { get; private set; }
        public List<ViewFilter> Filters { get; private set; }
        public List<ViewGroup> Groups { get; private set; }

        /// <summary>
        /// The view's rows: its query (or the entity's table) with @parameters from the data,
        /// narrowed by each of its filters the data gives a value for (the column contains the text).
        /// </summary>
        public DataTable Select(DbSession session, IDictionary<string, object> data)
        {
            // The base query is wrapped as a subquery aliased v, so the filters apply to its
            // result columns. For example, with no Query, table Task, filters Title and Owner, and
            // data {Title: "ab"}, the SQL is SELECT * FROM (SELECT * FROM [Task]) v WHERE
            // v.[Title] LIKE '%' || @__filter0 || '%' with @__filter0 = "ab". Owner is skipped
            // because it has no value.
            var query = !string.IsNullOrEmpty(Query) ? Query : "SELECT * FROM [" + Entity.TableName + "]";
            var parameters = DbSession.ParamsFrom(query, data).ToList();
            var sql = new StringBuilder("SELECT * FROM (" + query + ") v");
            var conditions = new List<string>();
            // Counts only the filters actually applied, so parameter names run @__filter0,
            // @__filter1 and so on without gaps.
            int i = 0;
            foreach (var name in Filters.Select(f => f.Name))
            {
                object value;
                // A filter is skipped when data is null, lacks the filter's name, or holds a value
                // that DbUtility.DbIsEmpty treats as empty. The lookup uses the dictionary's own
                // comparer, so whether case matters depends on the caller's dictionary.
                if (data != null && data.TryGetValue(name, out value) && !DbUtility.DbIsEmpty(value))
                {
                    var parameter = "@__filter" + i++;
                    // A closing bracket in the name is doubled so the name stays one bracketed
                    // identifier. The value is passed as a parameter, converted to text, and ||
                    // joins it to the wildcards, which gives a contains match.
                    conditions.Add("v.[" + name.Replace("]", "]]") + "] LIKE '%' || " + parameter + " || '%'");
                    parameters.Add(new SqlParam(parameter, Convert.ToString(value)));
                }
            }
            // With no applied filter, the outer query has no WHERE and returns every row of the
            // base query.
            if (conditions.Count > 0)
                sql.Append(" WHERE " + string.Join(" AND ", conditions));
            return session.ExecuteDataTable(sql.ToString(), parameters.ToArray());
        }
    }

    public class ViewCollection : MetaCollection<View>
    {
        public ViewCollection(IEnumerable<View> views) : base(views) { }

        public void SortByPosition()
        {
            // The sorted copy is taken before ClearItems, because clearing first would leave
            // nothing to sort. OrderBy is stable, so views with equal Position keep their current
            // relative order.
            var sorted = this.OrderBy(v => v.Position).ToList();
            ClearItems();
            foreach (var view in sorted)
                Add(view);
        }
    }

    /// <summary>A page built from its elements (inside its master page's).</summary>
    public class Page : IMetaObject
    {
        private readonly Guid _masterPageId;

        /// <summary>
        /// Elements are loaded here in Position order; MasterPage stays null until ResolveMaster
        /// runs.
        /// </summary>
        public Page(DbModel model, DataRow row)
        {
            Id = Row.G(row, "PageId");
            Name = Row.S(row, "Name");
            Title = Row.S(row, "Title");
            _masterPageId = Row.G(row, "MasterPageId");
            Elements = model.Rows("SELECT * FROM MetaPageElement WHERE PageId = @PageId ORDER BY Position", new SqlParam("PageId", Id))
                .Select(r => new PageElement(r)).ToList();
        }

        /// <summary>
        /// Must run after model.Pages is assigned, because the master may be any page, including
        /// one loaded after this one. An empty master id leaves MasterPage null.
        /// </summary>
        internal void ResolveMaster(DbModel model)
        {
            if (_masterPageId != Guid.Empty)
                MasterPage = model.Pages.Find(_masterPageId);
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string Title { get; private set; }
        public Page MasterPage { get; private set; }
        public List<PageElement> Elements { get; private set; }
    }

    /// <summary>A block of a page: a text, and the rows of its query when it has one.</summary>
    public class PageElement
    {
        public PageElement(DataRow row)
        {
            Name = Row.S(row, "Name");
            Title = Row.S(row, "Title");
            Content = Row.S(row, "Content");
            Query = Row.S(row, "Query");
        }

        public string Name { get; private set; }
        public string Title { get; private set; }
        public string Content { get; private set; }
        public string Query { get; private set; }

        /// <summary>
        /// Returns null for an element without a query, so callers must handle a text-only block.
        /// Otherwise the query runs with the context dictionary as its parameter source.
        /// </summary>
        public DataTable GetDataSource(DbSession session, IDictionary<string, object> context)
        {
            if (string.IsNullOrEmpty(Query))
                return null;
            return session.ExecuteDataTable(Query, context);
        }
    }

    /// <summary>A kind of rule (for example PhaseRules) and its rules.</summary>
    public class RuleType : IMetaObject
    {
        public RuleType(DbModel model, DataRow row)
        {
            Id = Row.G(row, "RuleTypeId");
            Name = Row.S(row, "Name");
            Rules = new RuleCollection();
            // Rules are read ordered by RuleId, and each rule keeps a reference back to this type,
            // whose Id and Name are already set.
            Rules.AddRange(model.Rows("SELECT * FROM MetaRule WHERE RuleTypeId = @RuleTypeId ORDER BY RuleId", new SqlParam("RuleTypeId", Id))
                .Select(r => new Rule(this, r)));
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public RuleCollection Rules { get; private set; }
    }

    public class RuleCollection : List<Rule>
    {
        public Rule Find(string name)
        {
            // Matches a rule by name ignoring case, or by the decimal text of its Id, and returns
            // the first hit in RuleId order, or null. For example, Find("42") returns the rule
            // whose Id is 42, unless a rule with a lower RuleId is named "42".
            return this.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase) || r.Id.ToString() == name);
        }
    }

    /// <summary>
    /// A rule: a query over the data of a card whose first value tells whether the rule holds.
    /// </summary>
    public class Rule
    {
        public Rule(RuleType ruleType, DataRow row)
        {
            RuleType = ruleType;
            Id = Row.L(row, "RuleId");
            Name = Row.S(row, "Name");
            Title = Row.S(row, "Title");
            Description = Row.S(row, "Description");
            Query = Row.S(row, "Query");
        }

        public RuleType RuleType { get; private set; }
        public long Id { get; private set; }
        public string Name { get; private set; }
        public string Title { get; private set; }
        public string Description { get; private set; }
        public string Query { get; private set; }

        /// <summary>True when the query's first value is true or a non-zero number.</summary>
        public bool Check(DbSession session, IDictionary<string, object> data)
        {
            // The rule's query runs with the card data as its parameter source.
            return DbUtility.DbToBoolean(session.ExecuteScalar(Query, data));
        }
    }

    /// <summary>A script library served to the browser.</summary>
    public class JSLibrary : IMetaObject
    {
        /// <summary>
        /// Kept for its Session, which Reload queries.
        /// </summary>
        private readonly DbModel _model;

        public JSLibrary(DbModel model, DataRow row)
        {
            _model = model;
            Id = Row.G(row, "JSLibraryId");
            Name = Row.S(row, "Name");
            Script = Row.S(row, "Script");
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string Script { get; private set; }

        /// <summary>Reads the script again, so a library edited since the model was loaded is current.</summary>
        public void Reload()
        {
            // Replaces Script in place, so every holder of this library object sees the new text.
            Script = DbUtility.DbToString(_model.Session.ExecuteScalar("SELECT Script FROM MetaJSLibrary WHERE JSLibraryId = @Id", new SqlParam("Id", Id)));
        }
    }

    /// <summary>A named set of queries whose tables are served together.</summary>
    public class DataSet : IMetaObject
    {
        /// <summary>
        /// Only the query texts are kept, in Position order; none of them runs until GetData.
        /// </summary>
        private readonly List<string> _queries;

        public DataSet(DbModel model, DataRow row)
        {
            Id = Row.G(row, "DataSetId");
            Name = Row.S(row, "Name");
            _queries = model.Rows("SELECT Query FROM MetaDataSetQuery WHERE DataSetId = @DataSetId ORDER BY Position", new SqlParam("DataSetId", Id))
                .Select(r => Row.S(r, "Query")).ToList();
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }

        public List<DataTable> GetData(DbSession session, IDictionary<string, object> data)
        {
            // Runs the queries one after another with the same data and returns one table per
            // query, in the same order. A set with no queries gives an empty list.
            return _queries.Select(q => session.ExecuteDataTable(q, data)).ToList();
        }
    }

    public class ModelException : Exception
    {
        /// <summary>
        /// Keeps the model alongside the message so a handler can reach the model the error came
        /// from.
        /// </summary>
        public ModelException(DbModel model, string message) : base(message)
        {
            Model = model;
        }

        public DbModel Model { get; private set; }
    }
}
