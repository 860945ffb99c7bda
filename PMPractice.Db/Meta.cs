/*
 * Models the metadata of entities, fields and roles, each object built from one metadata row; an
 * entity also loads its fields and roles with further queries as it is constructed. The Row
 * helpers let a missing metadata column read as an empty, false, zero or empty-Guid value, so rows
 * from tables with fewer columns still load. Entities link to their parent entity, views and forms
 * only through stored Guids, which are looked up in the model's collections on each access.
 * GetColumns and GetRoles walk the parent chain with the parent's items first, and MetaCollection
 * provides the lookup by name, id text or Guid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using PMPractice.Db.Meta;
using DbModel = PMPractice.Db.Model;

namespace PMPractice.Db.Meta
{
    /// <summary>
    /// These numbers match the stored Kind values, which Entity casts directly.
    /// </summary>
    public enum EntityKind
    {
        Entity = 0,
        ManyToManyRef = 1,
        Reference = 2
    }

    public enum DataTypeKind
    {
        String,
        Number,
        Date,
        Boolean,
        Reference
    }

    /// <summary>A metadata object found by id or by name.</summary>
    public interface IMetaObject
    {
        Guid Id { get; }
        string Name { get; }
    }

    /// <summary>
    /// Metadata objects of one kind: by position, by name or id text (Find, the indexer) and by
    /// id (Items).
    /// </summary>
    public class MetaCollection<T> : Collection<T> where T : class, IMetaObject
    {
        public MetaCollection() { }

        public MetaCollection(IEnumerable<T> items)
        {
            foreach (var item in items)
                Add(item);
        }

        /// <summary>
        /// Hides Collection&lt;T&gt;.Items. It builds a new dictionary on every read, and two items
        /// with the same Id make ToDictionary throw.
        /// </summary>
        public new IDictionary<Guid, T> Items
        {
            get { return this.ToDictionary(i => i.Id); }
        }

        public T Find(string nameOrId)
        {
            return Find(nameOrId, false);
        }

        public T Find(string nameOrId, bool ignoreCase)
        {
            if (string.IsNullOrEmpty(nameOrId))
                return null;
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // A name match wins, and the text is tried as a Guid only when no name matches, so a
            // name that looks like another item's Guid shadows that item.
            var found = this.FirstOrDefault(i => string.Equals(i.Name, nameOrId, comparison));
            Guid id;
            if (found == null && Guid.TryParse(nameOrId, out id))
                found = this.FirstOrDefault(i => i.Id == id);
            return found;
        }

        public T Find(Guid id)
        {
            return this.FirstOrDefault(i => i.Id == id);
        }

        /// <summary>
        /// Both indexers return null for an unknown key instead of throwing.
        /// </summary>
        public T this[string name]
        {
            get { return Find(name); }
        }

        public T this[Guid id]
        {
            get { return Find(id); }
        }
    }
}

namespace PMPractice.Db.Meta.Model
{
    internal static class Row
    {
        /// <summary>
        /// S, B, G and L each return their type's empty value (empty string, false, Guid.Empty, 0)
        /// when the row's table has no such column; otherwise they go through the DbUtility
        /// converter.
        /// </summary>
        public static string S(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) ? DbUtility.DbToString(row[column]) : string.Empty;
        }

        public static bool B(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) && DbUtility.DbToBoolean(row[column]);
        }

        public static Guid G(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) ? DbUtility.DbToGuid(row[column]) : Guid.Empty;
        }

        public static long L(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) ? DbUtility.DbToLong(row[column]) : 0;
        }
    }

    /// <summary>
    /// A thing whose values come from a query: a field or form element with a picklist.
    /// </summary>
    public abstract class MetaProperty : IMetaObject
    {
        public Guid Id { get; protected set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string CultureTitle { get { return MultiLanguageUtils.ThreadCultureString(Title); } }
        public string PicklistQuery { get; set; }
        public string PicklistValueField { get; set; }
        public string PicklistNameField { get; set; }

        /// <summary>The picklist rows, the query's @parameters taken from the context.</summary>
        public DataTable GetDataSource(DbSession session, IDictionary<string, object> context)
        {
            // Returns null when no query is set; otherwise the query runs with the context's
            // entries as its parameters.
            if (string.IsNullOrEmpty(PicklistQuery))
                return null;
            return session.ExecuteDataTable(PicklistQuery, context);
        }
    }

    /// <summary>A field of an entity (MetaField).</summary>
    public class Column : MetaProperty
    {
        public Column(Entity entity, DataRow row)
        {
            Entity = entity;
            Id = Row.G(row, "FieldId");
            Name = Row.S(row, "Name");
            PropertyName = Row.S(row, "PropertyName");
            // A field without its own property name uses its column name, so a lookup by property
            // name can still find it.
            if (string.IsNullOrEmpty(PropertyName))
                PropertyName = Name;
            Title = Row.S(row, "Title");
            DataTypeName = Row.S(row, "DataTypeName");
            IsVisible = Row.B(row, "IsVisible");
            IsComputed = Row.B(row, "IsComputed");
            IsRequired = Row.B(row, "IsRequired");
            // DefaultValue is null both when the metadata has no DefaultValue column and when the
            // cell is DBNull.
            DefaultValue = row.Table.Columns.Contains("DefaultValue") ? DbUtility.FromDb(row["DefaultValue"]) : null;
            Position = (int)Row.L(row, "Position");
            PicklistQuery = Row.S(row, "PicklistQuery");
            PicklistValueField = Row.S(row, "PicklistValueField");
            PicklistNameField = Row.S(row, "PicklistNameField");
        }

        public Entity Entity { get; private set; }
        public string PropertyName { get; set; }
        public string DataTypeName { get; set; }
        public bool IsVisible { get; set; }
        public bool IsComputed { get; set; }
        public bool IsRequired { get; set; }
        public object DefaultValue { get; set; }
        public int Position { get; set; }

        /// <summary>
        /// The type the database declares for this column of the entity's table, in lower case
        /// (an INTEGER key is an int).
        /// </summary>
        public string DbDataTypeName
        {
            get
            {
                var type = DbUtility.DbToString(Entity.Model.Session.ExecuteScalar(
                    "SELECT type FROM pragma_table_info(@Table) WHERE name = @Column",
                    new SqlParam("Table", Entity.TableName), new SqlParam("Column", Name))).ToLowerInvariant();
                // "INTEGER" becomes "int", and every other type text is only lower-cased, so
                // "TEXT" gives "text".
                return type == "integer" ? "int" : type;
            }
        }
    }

    /// <summary>A role of an entity: the accounts named in one of its records.</summary>
    public class Role
    {
        public Role(Entity entity, DataRow row)
        {
            Entity = entity;
            Id = Row.L(row, "RoleId");
            Name = Row.S(row, "Name");
            Identifier = Row.S(row, "Identifier");
            // A role without an identifier gets one from its id: RoleId 7 gives "Role7".
            if (string.IsNullOrEmpty(Identifier))
                Identifier = "Role" + Id;
            Query = Row.S(row, "Query");
        }

        public Entity Entity { get; private set; }
        public long Id { get; private set; }
        public string Name { get; private set; }
        /// <summary>The key of the role in card data and access maps.</summary>
        public string Identifier { get; private set; }
        /// <summary>The accounts that may fill the role.</summary>
        public string Query { get; private set; }

        public DataTable GetDataSource(DbSession session, IDictionary<string, object> context)
        {
            // Without its own query, the role offers every enabled account ordered by full name.
            // The context supplies parameters in either case.
            var sql = string.IsNullOrEmpty(Query) ? "SELECT AccountId, FullName FROM Account WHERE Enabled = 1 ORDER BY FullName" : Query;
            return session.ExecuteDataTable(sql, context);
        }
    }

    public class RoleCollection : List<Role>
    {
        public Role Find(string nameOrIdentifier, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Returns the first role whose name or identifier equals the text.
            return this.FirstOrDefault(r => string.Equals(r.Name, nameOrIdentifier, comparison) || string.Equals(r.Identifier, nameOrIdentifier, comparison));
        }

        /// <summary>The role of an id; with inherited, the parent entity's roles too.</summary>
        public Role Find(long id, bool inherited)
        {
            var role = this.FirstOrDefault(r => r.Id == id);
            // The parent is reached through the first role's entity, so an empty collection
            // returns null without looking at the parent. The parent's roles are searched with
            // inheritance, which climbs the whole chain.
            if (role == null && inherited && Count > 0 && this[0].Entity.ParentEntity != null)
                role = this[0].Entity.ParentEntity.Roles.Find(id, true);
            return role;
        }
    }

    /// <summary>An entity: a table of records with fields, roles, views and forms.</summary>
    public class Entity : IMetaObject
    {
        /// <summary>
        /// Guids of related metadata, Guid.Empty when the row has none; the matching properties
        /// resolve them on demand.
        /// </summary>
        private readonly Guid _parentEntityId, _defaultViewId, _editFormId, _viewFormId;

        public Entity(DbModel model, DataRow row)
        {
            Model = model;
            Id = Row.G(row, "EntityId");
            Name = Row.S(row, "Name");
            Title = Row.S(row, "Title");
            ListTitle = Row.S(row, "ListTitle");
            if (string.IsNullOrEmpty(ListTitle))
                ListTitle = Title;
            EntityOwner = Row.S(row, "EntityOwner");
            IsSystem = Row.B(row, "IsSystem");
            // The stored number is cast as it is, so a value outside 0–2 gives an EntityKind with
            // no named member.
            Kind = (EntityKind)Row.L(row, "Kind");
            TableName = Row.S(row, "TableName");
            // The table name falls back to the entity name, just as ListTitle falls back to Title.
            if (string.IsNullOrEmpty(TableName))
                TableName = Name;
            EntityIdFieldName = Row.S(row, "EntityIdFieldName");
            EntityDisplayFieldName = Row.S(row, "EntityDisplayFieldName");
            IsViewSampled = Row.B(row, "IsViewSampled");
            IsViewProcessLink = Row.B(row, "IsViewProcessLink");
            IsAccessMatrixVisible = Row.B(row, "IsAccessMatrixVisible");
            IsViewHomeVisible = Row.B(row, "IsViewHomeVisible");
            IsSearchable = Row.B(row, "IsSearchable");
            _parentEntityId = Row.G(row, "ParentEntityId");
            _defaultViewId = Row.G(row, "DefaultViewId");
            _editFormId = Row.G(row, "EditFormId");
            _viewFormId = Row.G(row, "ViewFormId");
            // Fields and roles are loaded here, fields by Position and roles by RoleId, and hold
            // only the entity's own items, not inherited ones.
            Columns = model.Rows("SELECT * FROM MetaField WHERE EntityId = @EntityId ORDER BY Position", new SqlParam("EntityId", Id))
                .Select(r => new Column(this, r)).ToList();
            Roles = new RoleCollection();
            Roles.AddRange(model.Rows("SELECT * FROM Role WHERE EntityId = @EntityId ORDER BY RoleId", new SqlParam("EntityId", Id))
                .Select(r => new Role(this, r)));
        }

        public DbModel Model { get; private set; }
        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string Title { get; private set; }
        public string CultureTitle { get { return MultiLanguageUtils.ThreadCultureString(Title); } }
        public string ListTitle { get; private set; }
        /// <summary>The owner's name; empty for the system's own entities.</summary>
        public string EntityOwner { get; private set; }
        public bool IsSystem { get; private set; }
        public EntityKind Kind { get; private set; }
        public string TableName { get; private set; }
        public string EntityIdFieldName { get; private set; }
        public string EntityDisplayFieldName { get; private set; }
        public bool IsViewSampled { get; private set; }
        public bool IsViewProcessLink { get; private set; }
        public bool IsAccessMatrixVisible { get; private set; }
        /// <summary>Whether the browse page of its views shows the link to the home page.</summary>
        public bool IsViewHomeVisible { get; private set; }
        /// <summary>Whether the global search looks into its records.</summary>
        public bool IsSearchable { get; private set; }
        public List<Column> Columns { get; private set; }
        public RoleCollection Roles { get; private set; }

        public Entity ParentEntity
        {
            // Resolved through Model.Entities on every access, so it is null when the id is empty
            // or no entity with that id is loaded.
            get { return _parentEntityId == Guid.Empty ? null : Model.Entities.Find(_parentEntityId); }
        }

        /// <summary>
        /// Each of these returns null when no id is stored or when the model holds no object with
        /// that id.
        /// </summary>
        public View DefaultView { get { return _defaultViewId == Guid.Empty ? null : Model.Views.Find(_defaultViewId); } }
        public Form EditForm { get { return _editFormId == Guid.Empty ? null : Model.Forms.Find(_editFormId); } }
        public Form ViewForm { get { return _viewFormId == Guid.Empty ? null : Model.Forms.Find(_viewFormId); } }

        /// <summary>The entity's fields; with inherited, the parent entity's before them.</summary>
        public List<Column> GetColumns(bool inherited)
        {
            var result = new List<Column>();
            // Recursion puts the whole parent chain first, root first: a parent with fields A and
            // B and a child with C give A, B, C.
            if (inherited && ParentEntity != null)
                result.AddRange(ParentEntity.GetColumns(true));
            result.AddRange(Columns);
            return result;
        }

        /// <summary>The entity's roles; with inherited, the parent entity's before them.</summary>
        public List<Role> GetRoles(bool inherited)
        {
            var result = new List<Role>();
            if (inherited && ParentEntity != null)
                result.AddRange(ParentEntity.GetRoles(true));
            result.AddRange(Roles);
            return result;
        }

        /// <summary>A field by its name or property name (inherited fields included).</summary>
        public Column FindField(string name, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Searches inherited fields too and returns the first field whose name or property
            // name matches, so a parent's field wins over a child's field of the same name.
            return GetColumns(true).FirstOrDefault(c => string.Equals(c.Name, name, comparison) || string.Equals(c.PropertyName, name, comparison));
        }

        /// <summary>A form generated from the visible fields and roles, for viewing or editing.</summary>
        public Form CreateAutoForm(bool viewMode)
        {
            return Form.CreateAuto(this, viewMode);
        }

        /// <summary>A view generated from the entity's table and its visible fields.</summary>
        public View CreateAutoView()
        {
            return View.CreateAuto(this);
        }
    }
}
