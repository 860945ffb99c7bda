/*
 * Loads, stores and evaluates who may see and edit the parts of an entity's cards in each phase.
 * EntityAccess reads AccessItem rows and their AccessItemRole rows, either for rule 0 (the
 * defaults) plus one chosen rule, or for every AccessRule whose query holds on a card's data.
 * GetItems lets a rule item replace the default item with the same Key, and GetUserAccess turns
 * that merged list into an EntityUserAccess whose keys are built the same way as its lookups. A
 * card's LocalProfile values can then adjust an ElementAccess through ApplyLocalProfile, and
 * ReviewCycle loads a cycle's name, flags and ordered reviewers by id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PMPractice.Db.Data;
using PMPractice.Db.Meta.Model;
using DbModel = PMPractice.Db.Model;

namespace PMPractice.Db.Web.Access
{
    /// <summary>
    /// What an access item governs. Column, DocumentType and PointTemplate are other names of
    /// Field, Document and Point.
    /// </summary>
    public enum AccessItemType
    {
        /// <summary>
        /// Index 0 of Names is the empty string, so FromString returns NotSet both for an empty
        /// name and for a name that matches nothing.
        /// </summary>
        NotSet = 0,
        Field = 1,
        Column = Field,
        Role = 2,
        FormElement = 3,
        TabSheet = 4,
        Document = 5,
        DocumentType = Document,
        Point = 6,
        PointTemplate = Point,
        Phase = 7
    }

    public static class AccessUtils
    {
        /// <summary>
        /// Indexed by the enum's integer value, so the order here must follow the values 1 to 7;
        /// the aliases share those values and need no entries of their own.
        /// </summary>
        private static readonly string[] Names = { "", "field", "role", "formElement", "tabSheet", "document", "point", "phase" };

        /// <summary>The type's name in the browser's script, for example "formElement".</summary>
        public static string ToJSString(this AccessItemType type)
        {
            // Any value outside 0 to 7 throws IndexOutOfRangeException, because the integer is
            // used directly as the array index.
            return Names[(int)type];
        }

        public static AccessItemType FromString(string name)
        {
            // The comparison ignores case, so "FORMELEMENT" gives index 3; FindIndex returns -1
            // when nothing matches.
            int index = Array.FindIndex(Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            // Both -1 (no match) and 0 (the empty entry) give NotSet; "Phase", for example, gives
            // 7.
            return index <= 0 ? AccessItemType.NotSet : (AccessItemType)index;
        }
    }

    /// <summary>The rights of one role on an access item.</summary>
    public class AccessItemRole
    {
        /// <summary>
        /// Load passes the script name, for example "field", not the enum, so this is the same text
        /// that ElementAccess.ItemType holds.
        /// </summary>
        public AccessItemRole(string itemType)
        {
            ItemType = itemType;
        }

        public string ItemType { get; private set; }
        public long Id { get; set; }
        public long RoleId { get; set; }
        /// <summary>The entity whose role this is when it is not the item's own.</summary>
        public Guid ParentEntityId { get; set; }
        public bool IsVisible { get; set; }
        public bool IsReadonly { get; set; }
        /// <summary>
        /// Zero means no cycle; GetUserAccess takes the first positive value among the user's
        /// roles.
        /// </summary>
        public long ReviewCycleId { get; set; }
    }

    /// <summary>
    /// Who may see and edit one thing (field, role, form element, tab sheet, document, point,
    /// phase) of an entity in a phase: required flag, defaults for users with and without roles,
    /// and per-role rights.
    /// </summary>
    public class AccessItem
    {
        /// <summary>
        /// New items start with Id 0 and no roles; Save inserts any item whose Id is not positive
        /// and writes the new id back.
        /// </summary>
        public AccessItem(EntityAccess owner, AccessItemType itemType, string itemId)
        {
            Owner = owner;
            ItemType = itemType;
            ItemId = itemId;
            Roles = new List<AccessItemRole>();
        }

        /// <summary>
        /// Fills only the item's own columns; Load adds the matching role rows afterwards.
        /// </summary>
        internal AccessItem(EntityAccess owner, DataRow row) : this(owner, (AccessItemType)DbUtility.DbToInt(row["ItemType"]), DbUtility.DbToString(row["ItemId"]))
        {
            Id = DbUtility.DbToLong(row["AccessItemId"]);
            IsRequired = DbUtility.DbToBoolean(row["IsRequired"]);
            DefaultIsVisible = DbUtility.DbToBoolean(row["DefaultIsVisible"]);
            DefaultIsReadonly = DbUtility.DbToBoolean(row["DefaultIsReadonly"]);
            DefaultIsSeparate = DbUtility.DbToBoolean(row["DefaultIsSeparate"]);
            DefaultReviewCycleId = DbUtility.DbToLong(row["DefaultReviewCycleId"]);
            RoleDefaultIsVisible = DbUtility.DbToBoolean(row["RoleDefaultIsVisible"]);
            RoleDefaultIsReadonly = DbUtility.DbToBoolean(row["RoleDefaultIsReadonly"]);
            RoleDefaultIsSeparate = DbUtility.DbToBoolean(row["RoleDefaultIsSeparate"]);
            RoleDefaultReviewCycleId = DbUtility.DbToLong(row["RoleDefaultReviewCycleId"]);
        }

        public EntityAccess Owner { get; private set; }
        /// <summary>
        /// Zero or less marks an unsaved item; Save updates positive ids in place and deletes
        /// stored items whose ids are no longer in the list.
        /// </summary>
        public long Id { get; set; }
        public AccessItemType ItemType { get; private set; }
        /// <summary>
        /// Fields and form elements use the Guid in "N" format (32 hex digits, no hyphens); roles,
        /// documents, points and phases use the decimal id, as the AccessItemList lookups build
        /// them.
        /// </summary>
        public string ItemId { get; private set; }
        public bool IsRequired { get; set; }
        /// <summary>
        /// The Default values apply to a user who holds none of the card's roles.
        /// </summary>
        public bool DefaultIsVisible { get; set; }
        public bool DefaultIsReadonly { get; set; }
        public bool DefaultIsSeparate { get; set; }
        public long DefaultReviewCycleId { get; set; }
        /// <summary>
        /// The RoleDefault values apply to a user who holds a card role for which the item has no
        /// entry in Roles.
        /// </summary>
        public bool RoleDefaultIsVisible { get; set; }
        public bool RoleDefaultIsReadonly { get; set; }
        public bool RoleDefaultIsSeparate { get; set; }
        public long RoleDefaultReviewCycleId { get; set; }
        public List<AccessItemRole> Roles { get; private set; }

        /// <summary>The key of the item in a user's access map: type name and item id.</summary>
        public string Key { get { return ItemType.ToJSString() + ItemId; } }
    }

    /// <summary>
    /// Finds items by type and id; it is a plain list, so duplicates are allowed and only the first
    /// is found.
    /// </summary>
    public class AccessItemList : List<AccessItem>
    {
        private AccessItem Get(AccessItemType type, string itemId)
        {
            // Item ids are compared without regard to case, so upper- and lower-case hex Guids
            // match; the result is null when nothing matches.
            return this.FirstOrDefault(i => i.ItemType == type && string.Equals(i.ItemId, itemId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// "N" produces lowercase hex, which the case-insensitive comparison in Get still matches
        /// against ids stored in upper case.
        /// </summary>
        public AccessItem GetFieldAccess(Column column) { return Get(AccessItemType.Field, column.Id.ToString("N")); }
        public AccessItem GetFormElementAccess(FormElement element) { return Get(AccessItemType.FormElement, element.Id.ToString("N")); }
        public AccessItem GetRoleAccess(Role role) { return Get(AccessItemType.Role, role.Id.ToString()); }
        public AccessItem GetDocumentAccess(long documentId) { return Get(AccessItemType.Document, documentId.ToString()); }
        public AccessItem GetPointAccess(long pointTemplateId) { return Get(AccessItemType.Point, pointTemplateId.ToString()); }
        public AccessItem GetPhaseAccess(long activityPhaseId) { return Get(AccessItemType.Phase, activityPhaseId.ToString()); }
    }

    /// <summary>A named condition of a phase under which its own access items apply.</summary>
    public class AccessRule
    {
        internal AccessRule(DataRow row)
        {
            Id = DbUtility.DbToLong(row["AccessRuleId"]);
            Name = DbUtility.DbToString(row["Name"]);
            Position = DbUtility.DbToInt(row["Position"]);
            Query = DbUtility.DbToString(row["Query"]);
        }

        public long Id { get; private set; }
        public string Name { get; private set; }
        public int Position { get; private set; }
        /// <summary>Holds for a card when its first value is true.</summary>
        public string Query { get; private set; }

        /// <summary>
        /// An empty query never holds; otherwise the query runs with the card's values as
        /// parameters and its scalar result goes through DbToBoolean.
        /// </summary>
        public bool Check(DbSession session, IDictionary<string, object> data)
        {
            return !string.IsNullOrEmpty(Query) && DbUtility.DbToBoolean(session.ExecuteScalar(Query, data));
        }
    }

    /// <summary>The access rules of an entity's phase.</summary>
    public class AccessRuleCollection : List<AccessRule>
    {
        private readonly Entity _entity;
        private readonly long _phaseId;

        public AccessRuleCollection(Entity entity, long phaseId)
        {
            _entity = entity;
            _phaseId = phaseId;
        }

        /// <summary>
        /// Builds a fresh dictionary on every read; ToDictionary throws if two rules share an Id.
        /// </summary>
        public new IDictionary<long, AccessRule> Items { get { return this.ToDictionary(r => r.Id); } }

        public void Refresh(DbSession session)
        {
            // Clearing first keeps repeated calls from doubling the rules.
            Clear();
            using (var table = session.ExecuteDataTable("SELECT * FROM AccessRule WHERE EntityId = @EntityId AND ActivityPhaseId = @PhaseId",
                new SqlParam("EntityId", _entity.Id), new SqlParam("PhaseId", _phaseId)))
                foreach (DataRow row in table.Rows)
                    Add(new AccessRule(row));
        }
    }

    /// <summary>
    /// The access items of an entity in a phase: the default ones and those of one access rule
    /// (or, built over a card's data, of every rule that holds for it).
    /// </summary>
    public class EntityAccess
    {
        /// <summary>
        /// The rule that Save writes besides the defaults; it stays 0 when the object is built from
        /// card data, so that constructor's rule items are never saved.
        /// </summary>
        private readonly long _ruleId;
        /// <summary>
        /// Ids of the rules that held for the card, in Position order.
        /// </summary>
        private readonly List<long> _ruleIds = new List<long>();

        /// <summary>
        /// A ruleId of 0 loads only the defaults and leaves RuleItems empty.
        /// </summary>
        public EntityAccess(Entity entity, long phaseId, long ruleId)
        {
            Entity = entity;
            PhaseId = phaseId;
            _ruleId = ruleId;
            // AccessRuleId 0 marks the default items of the phase.
            DefaultItems = Load(0);
            RuleItems = ruleId == 0 ? new AccessItemList() : Load(ruleId);
        }

        /// <summary>
        /// Rules are loaded through the session passed in, while Load reads through the entity
        /// model's session.
        /// </summary>
        public EntityAccess(Entity entity, long phaseId, DbSession session, IDictionary<string, object> data)
        {
            Entity = entity;
            PhaseId = phaseId;
            DefaultItems = Load(0);
            RuleItems = new AccessItemList();
            var rules = new AccessRuleCollection(entity, phaseId);
            rules.Refresh(session);
            // Items of all holding rules are appended in Position order, so two rules may supply
            // the same Key: with rules at positions 1 and 2 both covering one field, GetUserAccess
            // writes the first and then overwrites it with the second.
            foreach (var rule in rules.OrderBy(r => r.Position).Where(r => r.Check(session, data)))
            {
                _ruleIds.Add(rule.Id);
                RuleItems.AddRange(Load(rule.Id));
            }
        }

        public Entity Entity { get; private set; }
        public long PhaseId { get; private set; }
        public AccessItemList DefaultItems { get; private set; }
        public AccessItemList RuleItems { get; private set; }

        /// <summary>
        /// Load and Save both work through this session, not through a session passed by the
        /// caller.
        /// </summary>
        private DbSession Session { get { return Entity.Model.Session; } }

        /// <summary>
        /// Runs two queries with the same scope, one for the items and one for all their roles, and
        /// then matches roles to items in memory by AccessItemId; both are ordered by id, so the
        /// list keeps insertion order.
        /// </summary>
        private AccessItemList Load(long ruleId)
        {
            var list = new AccessItemList();
            using (var items = Session.ExecuteDataTable("SELECT * FROM AccessItem WHERE EntityId = @EntityId AND ActivityPhaseId = @PhaseId AND AccessRuleId = @RuleId ORDER BY AccessItemId",
                new SqlParam("EntityId", Entity.Id), new SqlParam("PhaseId", PhaseId), new SqlParam("RuleId", ruleId)))
            using (var roles = Session.ExecuteDataTable("SELECT r.* FROM AccessItemRole r INNER JOIN AccessItem i ON i.AccessItemId = r.AccessItemId WHERE i.EntityId = @EntityId AND i.ActivityPhaseId = @PhaseId AND i.AccessRuleId = @RuleId ORDER BY r.AccessItemRoleId",
                new SqlParam("EntityId", Entity.Id), new SqlParam("PhaseId", PhaseId), new SqlParam("RuleId", ruleId)))
            {
                foreach (DataRow row in items.Rows)
                {
                    var item = new AccessItem(this, row);
                    // Scans every role row once for each item.
                    foreach (DataRow r in roles.Rows.Cast<DataRow>().Where(r => DbUtility.DbToLong(r["AccessItemId"]) == item.Id))
                        item.Roles.Add(new AccessItemRole(item.ItemType.ToJSString())
                        {
                            Id = DbUtility.DbToLong(r["AccessItemRoleId"]),
                            RoleId = DbUtility.DbToLong(r["RoleId"]),
                            ParentEntityId = DbUtility.DbToGuid(r["ParentEntityId"]),
                            IsVisible = DbUtility.DbToBoolean(r["IsVisible"]),
                            IsReadonly = DbUtility.DbToBoolean(r["IsReadonly"]),
                            ReviewCycleId = DbUtility.DbToLong(r["ReviewCycleId"])
                        });
                    list.Add(item);
                }
            }
            return list;
        }

        /// <summary>
        /// Writes the default items and the rule's items as they stand now: removed items are
        /// deleted, new ones inserted (getting their ids), and every item's roles replaced.
        /// </summary>
        public void Save()
        {
            // Both lists are written inside one nested transaction; any exception rolls it back
            // and is rethrown, so the defaults and the rule's items are written together or not at
            // all.
            Session.NestedBeginTransaction();
            try
            {
                Save(DefaultItems, 0);
                // Required: with rule 0, calling Save on the empty RuleItems would run against the
                // default scope with no kept ids and delete the default items just written.
                if (_ruleId != 0)
                    Save(RuleItems, _ruleId);
                Session.NestedCommit();
            }
            catch
            {
                Session.NestedRollback();
                throw;
            }
        }

        /// <summary>
        /// Order matters: every role row in scope is deleted first, then the items missing from the
        /// list, then kept items are updated and new ones inserted, and finally every role is
        /// inserted again under its item's current id.
        /// </summary>
        private void Save(AccessItemList list, long ruleId)
        {
            var scope = new[] { new SqlParam("EntityId", Entity.Id), new SqlParam("PhaseId", PhaseId), new SqlParam("RuleId", ruleId) };
            // Only saved ids are listed: items 4 and 9 plus one new item give "4,9". The values
            // are longs, so only digits and commas reach the SQL text.
            var keep = string.Join(",", list.Where(i => i.Id > 0).Select(i => i.Id));
            const string inScope = "EntityId = @EntityId AND ActivityPhaseId = @PhaseId AND AccessRuleId = @RuleId";
            Session.ExecuteNonQuery("DELETE FROM AccessItemRole WHERE AccessItemId IN (SELECT AccessItemId FROM AccessItem WHERE " + inScope + ")", scope);
            // With no saved ids, no NOT IN clause is added and every item in the scope is deleted
            // before the new ones are inserted.
            Session.ExecuteNonQuery("DELETE FROM AccessItem WHERE " + inScope + (keep.Length > 0 ? " AND AccessItemId NOT IN (" + keep + ")" : string.Empty), scope);
            foreach (var item in list)
            {
                // One parameter set serves both statements: the UPDATE uses Id but does not change
                // ItemType or ItemId, and the INSERT uses everything except Id.
                var values = new[]
                {
                    new SqlParam("EntityId", Entity.Id), new SqlParam("PhaseId", PhaseId), new SqlParam("RuleId", ruleId),
                    new SqlParam("ItemType", (int)item.ItemType), new SqlParam("ItemId", item.ItemId), new SqlParam("IsRequired", item.IsRequired),
                    new SqlParam("DefaultIsVisible", item.DefaultIsVisible), new SqlParam("DefaultIsReadonly", item.DefaultIsReadonly),
                    new SqlParam("DefaultIsSeparate", item.DefaultIsSeparate), new SqlParam("DefaultReviewCycleId", item.DefaultReviewCycleId),
                    new SqlParam("RoleDefaultIsVisible", item.RoleDefaultIsVisible), new SqlParam("RoleDefaultIsReadonly", item.RoleDefaultIsReadonly),
                    new SqlParam("RoleDefaultIsSeparate", item.RoleDefaultIsSeparate), new SqlParam("RoleDefaultReviewCycleId", item.RoleDefaultReviewCycleId),
                    new SqlParam("Id", item.Id)
                };
                // The INSERT returns last_insert_rowid() and the result goes into item.Id. A later
                // Save then updates the item instead of inserting it again, and the role rows
                // below can refer to it.
                if (item.Id > 0)
                    Session.ExecuteNonQuery("UPDATE AccessItem SET IsRequired = @IsRequired, DefaultIsVisible = @DefaultIsVisible, DefaultIsReadonly = @DefaultIsReadonly, DefaultIsSeparate = @DefaultIsSeparate, DefaultReviewCycleId = @DefaultReviewCycleId, RoleDefaultIsVisible = @RoleDefaultIsVisible, RoleDefaultIsReadonly = @RoleDefaultIsReadonly, RoleDefaultIsSeparate = @RoleDefaultIsSeparate, RoleDefaultReviewCycleId = @RoleDefaultReviewCycleId WHERE AccessItemId = @Id", values);
                else
                    item.Id = DbUtility.DbToLong(Session.ExecuteScalar("INSERT INTO AccessItem (EntityId, ActivityPhaseId, AccessRuleId, ItemType, ItemId, IsRequired, DefaultIsVisible, DefaultIsReadonly, DefaultIsSeparate, DefaultReviewCycleId, RoleDefaultIsVisible, RoleDefaultIsReadonly, RoleDefaultIsSeparate, RoleDefaultReviewCycleId) VALUES (@EntityId, @PhaseId, @RuleId, @ItemType, @ItemId, @IsRequired, @DefaultIsVisible, @DefaultIsReadonly, @DefaultIsSeparate, @DefaultReviewCycleId, @RoleDefaultIsVisible, @RoleDefaultIsReadonly, @RoleDefaultIsSeparate, @RoleDefaultReviewCycleId); SELECT last_insert_rowid()", values));
                // Roles are always inserted again with new ids because all of them were deleted
                // above; a Guid.Empty ParentEntityId is stored as NULL.
                foreach (var role in item.Roles)
                    role.Id = DbUtility.DbToLong(Session.ExecuteScalar("INSERT INTO AccessItemRole (AccessItemId, RoleId, ParentEntityId, IsVisible, IsReadonly, ReviewCycleId) VALUES (@ItemId, @RoleId, @ParentEntityId, @IsVisible, @IsReadonly, @ReviewCycleId); SELECT last_insert_rowid()",
                        new SqlParam("ItemId", item.Id), new SqlParam("RoleId", role.RoleId), new SqlParam("ParentEntityId", role.ParentEntityId == Guid.Empty ? null : (object)role.ParentEntityId),
                        new SqlParam("IsVisible", role.IsVisible), new SqlParam("IsReadonly", role.IsReadonly), new SqlParam("ReviewCycleId", role.ReviewCycleId)));
            }
        }

        /// <summary>The default items, each replaced by a holding rule's item for the same thing.</summary>
        public AccessItemList GetItems()
        {
            // Defaults with no rule item of the same Key come first, then all rule items: defaults
            // for fields A and B and a rule item for B give A (default) followed by B (rule).
            var result = new AccessItemList();
            result.AddRange(DefaultItems.Where(d => !RuleItems.Any(r => r.Key == d.Key)));
            result.AddRange(RuleItems);
            return result;
        }

        /// <summary>
        /// The user's rights on a card: per item, the rights of the user's roles on the card (a role
        /// holds the user's id in the card's data under its identifier and "Id"), else the item's
        /// defaults for users with or without roles.
        /// </summary>
        public EntityUserAccess GetUserAccess(DbSession session, User user, object id)
        {
            // Uses the edit form's data when the entity has an edit form, otherwise the entity's
            // data; the role keys must be present in it for HoldsUser to find the user.
            var data = Entity.EditForm != null ? EntityHelper.GetFormData(session, Entity.EditForm, id) : EntityHelper.GetEntityData(session, Entity, id, false);
            // A user holds a role when the card value under its Identifier plus "Id" contains the
            // user's id; for Identifier "Manager", for example, the key is "ManagerId".
            var userRoles = Entity.GetRoles(true).Where(r => HoldsUser(data, r.Identifier + "Id", user.Id)).ToList();
            var result = new EntityUserAccess(userRoles.Count > 0);
            foreach (var item in GetItems())
            {
                // IsRequired comes from the item whatever the user's roles, and ElementAccess
                // starts out visible.
                var access = new ElementAccess(item.ItemType.ToJSString()) { IsRequired = item.IsRequired };
                // Only the role's id is matched; ParentEntityId plays no part here.
                var own = item.Roles.Where(r => userRoles.Any(u => u.Id == r.RoleId)).ToList();
                if (own.Count > 0)
                {
                    // The user's rights are combined across their roles: (hidden, readonly) and
                    // (visible, editable) give visible and editable, since one role that sees or
                    // may edit the item is enough.
                    access.IsVisible = own.Any(r => r.IsVisible);
                    access.IsReadonly = own.All(r => r.IsReadonly);
                    access.ReviewCycleId = own.Select(r => r.ReviewCycleId).FirstOrDefault(r => r > 0);
                }
                else if (result.HasRoles)
                {
                    // The user holds some card role, but the item has no entry for any of the
                    // user's roles.
                    access.IsVisible = item.RoleDefaultIsVisible;
                    access.IsReadonly = item.RoleDefaultIsReadonly;
                    access.ReviewCycleId = item.RoleDefaultReviewCycleId;
                }
                else
                {
                    // The user holds none of the card's roles.
                    access.IsVisible = item.DefaultIsVisible;
                    access.IsReadonly = item.DefaultIsReadonly;
                    access.ReviewCycleId = item.DefaultReviewCycleId;
                }
                // The indexer overwrites, so a later item with the same Key replaces an earlier
                // one.
                result[item.Key] = access;
            }
            return result;
        }

        /// <summary>
        /// A role value may be a single id, or a collection of ids or of dictionaries carrying
        /// "Id"; strings are excluded from the collection branch because a string is itself an
        /// IEnumerable of characters.
        /// </summary>
        private static bool HoldsUser(IDictionary<string, object> data, string key, long userId)
        {
            object value;
            // Missing data, a missing key or an empty value all mean the user does not hold the
            // role.
            if (data == null || !data.TryGetValue(key, out value) || DbUtility.DbIsEmpty(value))
                return false;
            if (value is IEnumerable && !(value is string))
                return ((IEnumerable)value).Cast<object>().Any(v => !DbUtility.DbIsEmpty(v) && DbUtility.DbToLong(v is IDictionary<string, object> ? ((IDictionary<string, object>)v)["Id"] : v) == userId);
            return DbUtility.DbToLong(value) == userId;
        }
    }

    /// <summary>A user's rights on a card, by item key (type name and item id).</summary>
    public class EntityUserAccess : Dictionary<string, ElementAccess>
    {
        public EntityUserAccess(bool hasRoles)
        {
            HasRoles = hasRoles;
        }

        /// <summary>Whether the user holds one of the card's roles.</summary>
        public bool HasRoles { get; private set; }

        /// <summary>
        /// Returns null instead of throwing when the user's access has no entry for the key.
        /// </summary>
        private ElementAccess Get(string key)
        {
            ElementAccess access;
            return TryGetValue(key, out access) ? access : null;
        }

        /// <summary>
        /// The key is built exactly as AccessItem.Key builds it, and the dictionary compares keys
        /// with case, so the "N" format and the decimal ids must match the stored text.
        /// </summary>
        public ElementAccess GetFieldAccess(Column column) { return Get(AccessItemType.Field.ToJSString() + column.Id.ToString("N")); }
        public ElementAccess GetRoleAccess(Role role) { return Get(AccessItemType.Role.ToJSString() + role.Id); }
        public ElementAccess GetFormElementAccess(FormElement element) { return Get(AccessItemType.FormElement.ToJSString() + element.Id.ToString("N")); }
        public ElementAccess GetDocumentAccess(long documentId) { return Get(AccessItemType.Document.ToJSString() + documentId); }
    }

    /// <summary>The rights on one element as the browser receives them.</summary>
    public class ElementAccess
    {
        /// <summary>
        /// Starts visible, editable, not required, with no review cycle and no reviewers until a
        /// caller fills them.
        /// </summary>
        public ElementAccess(string itemType)
        {
            ItemType = itemType;
            IsVisible = true;
            Reviewers = new List<Reviewer>();
        }

        public string ItemType { get; private set; }
        public bool IsVisible { get; set; }
        public bool IsReadonly { get; set; }
        public bool IsRequired { get; set; }
        public long ReviewCycleId { get; set; }
        public string ReviewCycleName { get; set; }
        public bool ReviewCycleIsGrouping { get; set; }
        public long DocumentId { get; set; }
        public long ChangeRequestId { get; set; }
        public List<Reviewer> Reviewers { get; private set; }

        /// <summary>The rights as a local profile value of the card changes them.</summary>
        public ElementAccess ApplyLocalProfile(LocalProfileValue value)
        {
            // Any other value leaves the rights unchanged; IsReadonly is never touched. A hidden
            // required field, for example, becomes invisible and not required. Returning this
            // allows the call to be chained.
            switch (value)
            {
                case LocalProfileValue.Required:
                    IsVisible = true;
                    IsRequired = true;
                    break;
                case LocalProfileValue.Recommended:
                    IsVisible = true;
                    IsRequired = false;
                    break;
                case LocalProfileValue.Hidden:
                    IsVisible = false;
                    IsRequired = false;
                    break;
            }
            return this;
        }
    }

    /// <summary>
    /// How one item is treated on one card, overriding the access items: 1 required, 2
    /// recommended (not required), 3 hidden.
    /// </summary>
    public enum LocalProfileValue
    {
        Required = 1,
        Recommended = 2,
        /// <summary>
        /// NotRequired is another name for Recommended and has the same stored value 2.
        /// </summary>
        NotRequired = Recommended,
        Hidden = 3
    }

    /// <summary>
    /// One stored override per card and item, keyed by entity, card id as text, item type and item
    /// id.
    /// </summary>
    public class LocalProfile
    {
        public AccessItemType ItemType { get; set; }
        public string ItemId { get; set; }
        public LocalProfileValue Value { get; set; }

        public static IList<LocalProfile> Get(DbSession session, Entity entity, object id)
        {
            // The card id is turned into text with Convert.ToString, so numeric and Guid ids share
            // one DataId column and must be passed in the same form when read and written.
            using (var table = session.ExecuteDataTable("SELECT ItemType, ItemId, Value FROM LocalProfile WHERE EntityId = @EntityId AND DataId = @DataId",
                new SqlParam("EntityId", entity.Id), new SqlParam("DataId", Convert.ToString(id))))
                return table.Rows.Cast<DataRow>().Select(r => new LocalProfile
                {
                    ItemType = (AccessItemType)DbUtility.DbToInt(r["ItemType"]),
                    ItemId = DbUtility.DbToString(r["ItemId"]),
                    Value = (LocalProfileValue)DbUtility.DbToInt(r["Value"])
                }).ToList();
        }

        /// <summary>Sets the card's value for an item, or removes it when value is null.</summary>
        public static void Set(DbSession session, Entity entity, object id, AccessItemType itemType, string itemId, LocalProfileValue? value)
        {
            // One parameter set serves both statements; Value is null when the entry is being
            // removed.
            var key = new[] { new SqlParam("EntityId", entity.Id), new SqlParam("DataId", Convert.ToString(id)), new SqlParam("ItemType", (int)itemType), new SqlParam("ItemId", itemId), new SqlParam("Value", value.HasValue ? (object)(int)value.Value : null) };
            // Deleting first keeps at most one row per card and item as long as writes go through
            // Set.
            session.ExecuteNonQuery("DELETE FROM LocalProfile WHERE EntityId = @EntityId AND DataId = @DataId AND ItemType = @ItemType AND ItemId = @ItemId", key);
            if (value.HasValue)
                session.ExecuteNonQuery("INSERT INTO LocalProfile (EntityId, DataId, ItemType, ItemId, Value) VALUES (@EntityId, @DataId, @ItemType, @ItemId, @Value)", key);
        }
    }

    public class Reviewer
    {
        public long AccountId { get; set; }
        public string Name { get; set; }
        public bool IsSuper { get; set; }
        /// <summary>
        /// Null when the stored position is empty.
        /// </summary>
        public int? Position { get; set; }
    }

    /// <summary>A review cycle: who must agree to a change of the fields it covers.</summary>
    public class ReviewCycle
    {
        /// <summary>
        /// An unknown id leaves Name null, DocumentId 0 and IsGrouping false, and yields an empty
        /// reviewer list.
        /// </summary>
        public ReviewCycle(DbModel model, DbSession session, User user, long id)
        {
            Id = id;
            using (var table = session.ExecuteDataTable("SELECT Name, DocumentId, IsGrouping FROM ReviewCycle WHERE ReviewCycleId = @Id", new SqlParam("Id", id)))
                if (table.Rows.Count > 0)
                {
                    Name = DbUtility.DbToString(table.Rows[0]["Name"]);
                    DocumentId = DbUtility.DbToLong(table.Rows[0]["DocumentId"]);
                    IsGrouping = DbUtility.DbToBoolean(table.Rows[0]["IsGrouping"]);
                }
            Reviewers = new List<Reviewer>();
            // The inner join keeps only reviewers that have an Account row, ordered by Position.
            using (var table = session.ExecuteDataTable("SELECT r.AccountId, a.FullName, r.IsSuper, r.Position FROM ReviewCycleReviewer r INNER JOIN Account a ON a.AccountId = r.AccountId WHERE r.ReviewCycleId = @Id ORDER BY r.Position", new SqlParam("Id", id)))
                foreach (DataRow row in table.Rows)
                    Reviewers.Add(new Reviewer { AccountId = DbUtility.DbToLong(row["AccountId"]), Name = DbUtility.DbToString(row["FullName"]), IsSuper = DbUtility.DbToBoolean(row["IsSuper"]), Position = DbUtility.DbToIntNull(row["Position"]) });
        }

        public long Id { get; private set; }
        public string Name { get; private set; }
        public long DocumentId { get; private set; }
        public bool IsGrouping { get; private set; }
        public List<Reviewer> Reviewers { get; private set; }
    }
}
