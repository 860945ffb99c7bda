/*
 * Models forms as a tree of elements plus button handlers with ordered actions, all loaded from
 * metadata tables when a Form is built from its row. Elements are read in one query and nested by
 * ParentId, and FormElementCollection walks the tree depth-first for every search. CreateAuto
 * builds a form without stored metadata, with one element per visible field and per role, named so
 * that their field names match the record keys EntityHelper uses. Forms and handlers hold their
 * model, and FormHandlerAction runs its statement through that model's session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PMPractice.Db.Meta;
using Newtonsoft.Json;
using DbModel = PMPractice.Db.Model;

namespace PMPractice.Db.Meta.Model
{
    /// <summary>The html attributes of a form element (MetaFormElement.Attributes, a JSON object).</summary>
    public class ElementAttributes
    {
        public ElementAttributes(string json)
        {
            // StringDictionary keys are case-insensitive, so "Class" and "class" read the same
            // attribute.
            Attr = new System.Collections.Specialized.StringDictionary();
            // The JSON must be an object of string values, and empty or whitespace text gives no
            // attributes.
            if (!string.IsNullOrWhiteSpace(json))
                foreach (var pair in JsonConvert.DeserializeObject<Dictionary<string, string>>(json))
                    Attr[pair.Key] = pair.Value;
        }

        /// <summary>Attribute values by name; an absent attribute reads as null.</summary>
        public System.Collections.Specialized.StringDictionary Attr { get; private set; }
    }

    /// <summary>An element of a form: a field editor, a role, a tab sheet, a group or a text.</summary>
    public class FormElement : MetaProperty
    {
        public FormElement(Form form, FormElement parent, DataRow row)
        {
            Form = form;
            Parent = parent;
            Id = Row.G(row, "ElementId");
            Name = Row.S(row, "Name");
            Title = Row.S(row, "Title");
            ElementType = Row.S(row, "ElementType");
            FieldName = Row.S(row, "FieldName");
            PropertyName = Row.S(row, "PropertyName");
            Content = Row.S(row, "Content");
            Popover = Row.S(row, "Popover");
            IsAccessManaged = Row.B(row, "IsAccessManaged");
            IsMultiple = Row.B(row, "IsMultiple");
            // When the metadata has no IsNullable column, the element counts as nullable.
            IsNullable = !row.Table.Columns.Contains("IsNullable") || Row.B(row, "IsNullable");
            Attributes = new ElementAttributes(Row.S(row, "Attributes"));
            PicklistQuery = Row.S(row, "PicklistQuery");
            PicklistValueField = Row.S(row, "PicklistValueField");
            PicklistNameField = Row.S(row, "PicklistNameField");
            Elements = new FormElementCollection();
        }

        /// <summary>
        /// Used by CreateAuto: the element gets a new Guid on each call, no parent and no
        /// attributes, and its property name equals its field name.
        /// </summary>
        internal FormElement(Form form, string elementType, string name, string title, string fieldName)
        {
            Form = form;
            Id = Guid.NewGuid();
            ElementType = elementType;
            Name = name;
            Title = title;
            FieldName = fieldName;
            PropertyName = fieldName;
            IsNullable = true;
            Attributes = new ElementAttributes(null);
            Elements = new FormElementCollection();
        }

        public Form Form { get; private set; }
        public FormElement Parent { get; private set; }
        /// <summary>Field, Role, TabSheet, Group or Text.</summary>
        public string ElementType { get; private set; }
        public string FieldName { get; private set; }
        public string PropertyName { get; private set; }
        public string Content { get; private set; }
        public string Popover { get; private set; }
        public bool IsAccessManaged { get; private set; }
        public bool IsMultiple { get; private set; }
        public bool IsNullable { get; internal set; }
        public ElementAttributes Attributes { get; private set; }
        public FormElementCollection Elements { get; private set; }
    }

    /// <summary>Form elements with the nested ones searched too.</summary>
    public class FormElementCollection : List<FormElement>
    {
        /// <summary>
        /// Walks depth-first in pre-order: a collection [Tab containing Group containing F1, F2]
        /// yields Tab, Group, F1, F2.
        /// </summary>
        public IEnumerable<FormElement> All()
        {
            foreach (var element in this)
            {
                yield return element;
                foreach (var child in element.Elements.All())
                    yield return child;
            }
        }

        public FormElement Find(string name)
        {
            return Find(name, false);
        }

        public FormElement Find(string name, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Returns the first match in that walk order, so an outer element wins over a nested
            // one of the same name.
            return All().FirstOrDefault(e => string.Equals(e.Name, name, comparison));
        }

        public FormElement Find(Guid id)
        {
            return All().FirstOrDefault(e => e.Id == id);
        }

        public FormElement Find(Guid id, bool recursive)
        {
            // With recursive false, only this level is searched, not the nested elements.
            return recursive ? Find(id) : this.FirstOrDefault(e => e.Id == id);
        }

        public void GetAllElements(IDictionary<Guid, FormElement> elements)
        {
            // Elements are stored by Id, so a later element with the same Id replaces an earlier
            // one.
            foreach (var element in All())
                elements[element.Id] = element;
        }
    }

    /// <summary>A form of an entity: its elements and the handlers of its buttons.</summary>
    public class Form : IMetaObject
    {
        private readonly Guid _entityId;
        private readonly DbModel _model;

        /// <summary>
        /// Sets only the model, the entity id and empty collections; the public constructor and
        /// CreateAuto fill in the rest.
        /// </summary>
        private Form(DbModel model, Guid entityId)
        {
            _model = model;
            _entityId = entityId;
            Elements = new FormElementCollection();
            Handlers = new MetaCollection<FormHandler>();
        }

        public Form(DbModel model, DataRow row) : this(model, Row.G(row, "EntityId"))
        {
            Id = Row.G(row, "FormId");
            Name = Row.S(row, "Name");
            Title = Row.S(row, "Title");
            IsEditForm = Row.B(row, "IsEditForm");
            // All elements of the form are read in one query, ordered by Position, and then nested
            // in memory.
            var rows = model.Rows("SELECT * FROM MetaFormElement WHERE FormId = @FormId ORDER BY Position", new SqlParam("FormId", Id)).ToList();
            // Roots are the rows whose ParentId is empty, since a missing or DBNull ParentId reads
            // as Guid.Empty.
            AddElements(rows, Guid.Empty, null, Elements);
            Handlers = new MetaCollection<FormHandler>(model.Rows("SELECT * FROM MetaFormHandler WHERE FormId = @FormId", new SqlParam("FormId", Id))
                .Select(r => new FormHandler(this, r)));
        }

        private void AddElements(List<DataRow> rows, Guid parentId, FormElement parent, FormElementCollection target)
        {
            // Siblings keep their Position order because Where keeps the order of the rows. Rows
            // whose parent is not in this form are never attached.
            foreach (var row in rows.Where(r => Row.G(r, "ParentId") == parentId))
            {
                var element = new FormElement(this, parent, row);
                target.Add(element);
                AddElements(rows, element.Id, element, element.Elements);
            }
        }

        /// <summary>A form made of one element per visible field and per role of the entity.</summary>
        internal static Form CreateAuto(Entity entity, bool viewMode)
        {
            // The form takes the entity's name and title and gets a new Guid on each call, so two
            // calls give forms with different ids.
            var form = new Form(entity.Model, entity.Id) { Id = Guid.NewGuid(), Name = entity.Name, Title = entity.Title, IsEditForm = !viewMode };
            // A field element is nullable when the field is not required, and the field's picklist
            // carries over.
            foreach (var column in entity.GetColumns(true).Where(c => c.IsVisible))
                form.Elements.Add(new FormElement(form, "Field", column.Name, column.Title, column.Name)
                {
                    IsNullable = !column.IsRequired, PicklistQuery = column.PicklistQuery,
                    PicklistValueField = column.PicklistValueField, PicklistNameField = column.PicklistNameField
                });
            // The element's field name is the role identifier plus "Id", the same key the record
            // data uses for the role's members.
            foreach (var role in entity.GetRoles(true))
                form.Elements.Add(new FormElement(form, "Role", role.Identifier, role.Name, role.Identifier + "Id"));
            return form;
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string Title { get; private set; }
        public string CultureTitle { get { return MultiLanguageUtils.ThreadCultureString(Title); } }
        public bool IsEditForm { get; private set; }
        /// <summary>
        /// Looked up in the model on every access, and null when the model holds no such entity.
        /// </summary>
        public Entity Entity { get { return _model.Entities.Find(_entityId); } }
        internal DbModel Model { get { return _model; } }
        public FormElementCollection Elements { get; private set; }
        public MetaCollection<FormHandler> Handlers { get; private set; }

        /// <summary>Every element of the form, nested ones included, in order.</summary>
        public List<FormElement> GetElementList()
        {
            return Elements.All().ToList();
        }

        public Dictionary<Guid, FormElement> GetElementDictionary()
        {
            var elements = new Dictionary<Guid, FormElement>();
            Elements.GetAllElements(elements);
            return elements;
        }

        public override string ToString()
        {
            return Title;
        }
    }

    /// <summary>A handler of a form button: a chain of actions.</summary>
    public class FormHandler : IMetaObject
    {
        public FormHandler(Form form, DataRow row)
        {
            Form = form;
            Id = Row.G(row, "HandlerId");
            Name = Row.S(row, "Name");
            // Actions are loaded when the handler is built, in Position order.
            Actions = new MetaCollection<FormHandlerAction>(form.Model.Rows("SELECT * FROM MetaFormHandlerAction WHERE HandlerId = @HandlerId ORDER BY Position", new SqlParam("HandlerId", Id))
                .Select(r => new FormHandlerAction(this, r)));
        }

        public Form Form { get; private set; }
        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public MetaCollection<FormHandlerAction> Actions { get; private set; }
    }

    /// <summary>
    /// One action of a form handler: a statement run over the form's data, with the messages and
    /// scripts for its true and false outcome.
    /// </summary>
    public class FormHandlerAction : IMetaObject
    {
        public FormHandlerAction(FormHandler handler, DataRow row)
        {
            Handler = handler;
            Id = Row.G(row, "ActionId");
            Name = Row.S(row, "Name");
            Query = Row.S(row, "Query");
            TrueMessage = Row.S(row, "TrueMessage");
            FalseMessage = Row.S(row, "FalseMessage");
            TrueScript = Row.S(row, "TrueScript");
            FalseScript = Row.S(row, "FalseScript");
        }

        public FormHandler Handler { get; private set; }
        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string Query { get; private set; }
        public string TrueMessage { get; private set; }
        public string FalseMessage { get; private set; }
        public string TrueScript { get; private set; }
        public string FalseScript { get; private set; }

        /// <summary>Runs the statement with the data's values and the flag as @Flag.</summary>
        public void Execute(bool flag, IDictionary<string, object> data)
        {
            // The copy ignores case in keys, so data with two keys that differ only in case throws
            // here. The Flag entry replaces any "Flag" value from the data.
            var values = new Dictionary<string, object>(data, StringComparer.OrdinalIgnoreCase);
            values["Flag"] = flag;
            // Runs through the model's session, with the values as the statement's parameters.
            Handler.Form.Model.Session.ExecuteNonQuery(Query, values);
        }
    }
}
