/*
 * Reads, writes and deletes one entity record across two tables: the entity's own table, addressed
 * by its key field, and the shared RoleMember table, addressed by entity id, record id as text and
 * role id. Saving first reads the stored record, writes only the fields and roles present in the
 * data, and compares old and new values through the same text form. It then writes one ChangeLog
 * row per difference through ChangeInfoList. Table and column names are bracket-quoted into the
 * SQL, while values travel as parameters. A new record's key comes from a fresh Guid or from
 * last_insert_rowid().
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PMPractice.Db.Meta.Model;

namespace PMPractice.Db.Web
{
    /// <summary>
    /// Reads, saves and deletes the records of entities: the entity's table row (keys are the
    /// column names) and its role members (keys are the role identifier and "Id", values lists
    /// of account ids).
    /// </summary>
    public static class EntityHelper
    {
        /// <summary>One change of a record, written to its change log.</summary>
        public class ChangeInfo
        {
            public string FieldName { get; set; }
            public string Title { get; set; }
            public string OldValue { get; set; }
            public string NewValue { get; set; }
            public string OldDisplayValue { get; set; }
            public string NewDisplayValue { get; set; }
        }

        public class ChangeInfoList : List<ChangeInfo>
        {
            public ChangeInfo AddField(string fieldName, string title, object oldValue, object newValue)
            {
                // The stored and display values are both the text form from Text, so a list of
                // accounts is logged as comma-joined ids.
                var info = new ChangeInfo { FieldName = fieldName, Title = title, OldValue = Text(oldValue), NewValue = Text(newValue), OldDisplayValue = Text(oldValue), NewDisplayValue = Text(newValue) };
                Add(info);
                return info;
            }

            /// <summary>A change of a document slot (a file or link added or removed).</summary>
            public ChangeInfo AddDocument(string documentId, string name, string title)
            {
                // The old and new values stay null, and the field name carries the slot:
                // documentId "5" and name "a.pdf" give "Document5:a.pdf".
                var info = new ChangeInfo { FieldName = "Document" + documentId + ":" + name, Title = title };
                Add(info);
                return info;
            }

            /// <summary>Writes the changes to the ChangeLog of the record.</summary>
            public void Save(DbSession session, Entity entity, object dataId, bool isNew, IZimbarUserContext userContext, long? changeRequestId = null)
            {
                // Runs one INSERT per change in list order, and an empty list writes nothing. The
                // record id is stored as text, the account is null when there is no signed-in
                // user, and every row gets the local time of this call.
                foreach (var info in this)
                    session.ExecuteNonQuery("INSERT INTO ChangeLog (EntityId, DataId, FieldName, Title, OldValue, NewValue, OldDisplayValue, NewDisplayValue, IsNew, AccountId, ChangeRequestId, ChangeDate) VALUES (@EntityId, @DataId, @FieldName, @Title, @OldValue, @NewValue, @OldDisplayValue, @NewDisplayValue, @IsNew, @AccountId, @ChangeRequestId, @Date)",
                        new SqlParam("EntityId", entity.Id), new SqlParam("DataId", Convert.ToString(dataId)), new SqlParam("FieldName", info.FieldName),
                        new SqlParam("Title", info.Title), new SqlParam("OldValue", info.OldValue), new SqlParam("NewValue", info.NewValue),
                        new SqlParam("OldDisplayValue", info.OldDisplayValue), new SqlParam("NewDisplayValue", info.NewDisplayValue), new SqlParam("IsNew", isNew),
                        new SqlParam("AccountId", userContext != null && userContext.User != null ? (object)userContext.User.Id : null),
                        new SqlParam("ChangeRequestId", changeRequestId), new SqlParam("Date", DateTime.Now));
            }
        }

        private static string Text(object value)
        {
            if (DbUtility.DbIsEmpty(value))
                return null;
            // Non-string sequences are joined with commas, so a role list [3, 5] reads "3,5" and
            // an empty list reads "".
            if (value is IEnumerable && !(value is string))
                return string.Join(",", ((IEnumerable)value).Cast<object>());
            return DbUtility.DbToString(value);
        }

        private static string Quote(string name)
        {
            // Closing brackets are doubled so the name stays a single identifier: "a]b" becomes
            // "[a]]b]".
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>A new record: each field's default (when withDefaults) and empty roles.</summary>
        public static IDictionary<string, object> NewEntityData(DbSession session, Entity entity, bool withDefaults, IZimbarUserContext userContext)
        {
            var data = new Dictionary<string, object>();
            // Keys are the inherited and own field names, parent fields first, so a later field
            // with the same name overwrites the earlier entry.
            foreach (var column in entity.GetColumns(true))
                data[column.Name] = withDefaults ? column.DefaultValue : null;
            foreach (var role in entity.GetRoles(true))
                data[role.Identifier + "Id"] = new List<object>();
            return data;
        }

        /// <summary>The record, or null when there is none; binary values only when fileContentNeeded.</summary>
        public static IDictionary<string, object> GetEntityData(DbSession session, Entity entity, object id, bool fileContentNeeded)
        {
            // The row is found by the entity's key field and read with SELECT *, so the result's
            // keys are the table's actual column names rather than the metadata's.
            using (var table = session.ExecuteDataTable("SELECT * FROM " + Quote(entity.TableName) + " WHERE " + Quote(entity.EntityIdFieldName) + " = @Id", new SqlParam("Id", id)))
            {
                if (table.Rows.Count == 0)
                    return null;
                var data = new Dictionary<string, object>();
                foreach (DataColumn column in table.Columns)
                {
                    var value = DbUtility.FromDb(table.Rows[0][column]);
                    // A skipped binary value leaves its key out of the result rather than setting
                    // it to null.
                    if (value is byte[] && !fileContentNeeded)
                        continue;
                    data[column.ColumnName] = value;
                }
                // All members of the record are read in one query and split per role in memory.
                // Each role's list keeps RoleMemberId order, holds account ids as longs, and is
                // empty when the role has no members.
                using (var members = session.ExecuteDataTable("SELECT RoleId, AccountId FROM RoleMember WHERE EntityId = @EntityId AND DataId = @DataId ORDER BY RoleMemberId",
                    new SqlParam("EntityId", entity.Id), new SqlParam("DataId", Convert.ToString(id))))
                    foreach (var role in entity.GetRoles(true))
                        data[role.Identifier + "Id"] = members.Rows.Cast<DataRow>().Where(r => DbUtility.DbToLong(r["RoleId"]) == role.Id)
                            .Select(r => (object)DbUtility.DbToLong(r["AccountId"])).ToList();
                return data;
            }
        }

        public static IDictionary<string, object> GetFormData(DbSession session, Form form, object id)
        {
            return GetEntityData(session, form.Entity, id, false);
        }

        /// <summary>
        /// Inserts (isNew; id gets the new key) or updates the record with the data's values of the
        /// entity's own, not computed fields, replaces the members of the roles the data names, and
        /// logs each change. Multi-language texts are stored as given: dontMakeMLChange has nothing
        /// to hold back here.
        /// </summary>
        public static void SaveEntityData(DbSession session, Entity entity, ref object id, IDictionary<string, object> data, bool isNew, IZimbarUserContext userContext, long? changeRequestId, bool dontMakeMLChange)
        {
            // The stored record is read before anything is written, so each field and role can be
            // compared with its previous value.
            var old = isNew ? null : GetEntityData(session, entity, id, false);
            var changes = new ChangeInfoList();
            var values = new List<SqlParam>();
            var names = new List<string>();
            var keyColumn = entity.FindField(entity.EntityIdFieldName, true);
            // The key field and computed fields are never written, even when the data holds values
            // for them.
            foreach (var column in entity.GetColumns(true).Where(c => !c.IsComputed && !string.Equals(c.Name, entity.EntityIdFieldName, StringComparison.OrdinalIgnoreCase)))
            {
                object value;
                // A field is looked up by its column name first and then by its property name.
                // When neither key is present, the field is left as stored rather than cleared.
                if (!data.TryGetValue(column.Name, out value) && (column.PropertyName == column.Name || !data.TryGetValue(column.PropertyName, out value)))
                    continue;
                // An empty string becomes NULL for every type name other than exactly "nvarchar",
                // so numbers, dates and keys are not stored as empty text.
                if (value is string && ((string)value).Length == 0 && column.DataTypeName != "nvarchar")
                    value = null;
                names.Add(column.Name);
                // Parameters are named p0, p1 and so on, in the order names is filled; the UPDATE
                // relies on this when it pairs names[i] with @p{i}.
                values.Add(new SqlParam("p" + values.Count, value));
                var before = old == null ? null : old[column.Name];
                // Comparing through Text makes 5 and "5" equal. For a new record there is no old
                // record, so every non-empty field value counts as a change.
                if (Text(before) != Text(value))
                    changes.AddField(column.Name, column.Title, before, value);
            }
            if (isNew)
            {
                // A uniqueidentifier key gets a new Guid written with the insert. Any other key is
                // left to the database and read back with SQLite's last_insert_rowid().
                var guidKey = keyColumn != null && string.Equals(keyColumn.DataTypeName, "uniqueidentifier", StringComparison.OrdinalIgnoreCase);
                if (guidKey)
                {
                    names.Add(entity.EntityIdFieldName);
                    values.Add(new SqlParam("p" + values.Count, Guid.NewGuid()));
                }
                // With no field values the insert uses DEFAULT VALUES, so a row is still created.
                var sql = names.Count == 0
                    ? "INSERT INTO " + Quote(entity.TableName) + " DEFAULT VALUES"
                    : "INSERT INTO " + Quote(entity.TableName) + " (" + string.Join(", ", names.Select(Quote)) + ") VALUES (" + string.Join(", ", values.Select(v => v.Name)) + ")";
                session.ExecuteNonQuery(sql, values.ToArray());
                // id is passed by ref, so the caller and the role and change-log steps below all
                // see the new key.
                id = guidKey ? values.Last().Value : session.ExecuteScalar("SELECT last_insert_rowid()");
            }
            else if (names.Count > 0)
            {
                // The key parameter is appended after the p parameters, so their indexes still
                // match the positions in names.
                values.Add(new SqlParam("Id", id));
                session.ExecuteNonQuery("UPDATE " + Quote(entity.TableName) + " SET " + string.Join(", ", names.Select((n, i) => Quote(n) + " = @p" + i)) + " WHERE " + Quote(entity.EntityIdFieldName) + " = @Id", values.ToArray());
            }

            foreach (var role in entity.GetRoles(true))
            {
                object value;
                // Roles absent from the data keep their members, while a role present in the data
                // is fully replaced.
                if (!data.TryGetValue(role.Identifier + "Id", out value))
                    continue;
                // A single value is treated as a one-item list. An entry may also be a dictionary,
                // in which case its "Id" entry is used as the account.
                var accounts = value is IEnumerable && !(value is string) ? ((IEnumerable)value).Cast<object>().ToList() : new List<object> { value };
                var key = new[] { new SqlParam("EntityId", entity.Id), new SqlParam("DataId", Convert.ToString(id)), new SqlParam("RoleId", role.Id) };
                // The role's old members are deleted before the new ones are inserted, and empty
                // entries are skipped, so an empty list clears the role.
                session.ExecuteNonQuery("DELETE FROM RoleMember WHERE EntityId = @EntityId AND DataId = @DataId AND RoleId = @RoleId", key);
                foreach (var account in accounts.Where(a => !DbUtility.DbIsEmpty(a)))
                    session.ExecuteNonQuery("INSERT INTO RoleMember (EntityId, DataId, RoleId, AccountId) VALUES (@EntityId, @DataId, @RoleId, @AccountId)",
                        key.Concat(new[] { new SqlParam("AccountId", DbUtility.DbToLong(account is IDictionary<string, object> ? ((IDictionary<string, object>)account)["Id"] : account)) }).ToArray());
                var before = old == null ? null : old[role.Identifier + "Id"];
                if (Text(before) != Text(accounts))
                    changes.AddField(role.Identifier + "Id", role.Name, before, accounts);
            }
            // The change log is written last, after id holds the final key of a new record.
            changes.Save(session, entity, id, isNew, userContext, changeRequestId);
        }

        /// <summary>Saves the values of the form's elements (all values for a form without elements).</summary>
        public static void SaveFormData(DbSession session, Form form, ref object id, IDictionary<string, object> data, bool isNew, IZimbarUserContext userContext, long? changeRequestId, bool dontMakeMLChange)
        {
            // Element names, field names and property names all count. Role elements, whose field
            // name is the role identifier plus "Id", therefore let the role's data through.
            var bound = form.GetElementList().SelectMany(e => new[] { e.FieldName, e.Name, e.PropertyName }).Where(n => !string.IsNullOrEmpty(n)).ToList();
            // Keys are matched without regard to case, and keys that no element names are dropped
            // before saving.
            var values = bound.Count == 0 ? data : data.Where(p => bound.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(p => p.Key, p => p.Value);
            SaveEntityData(session, form.Entity, ref id, values, isNew, userContext, changeRequestId, dontMakeMLChange);
        }

        /// <summary>Deletes the record and its role members; true when a record was deleted.</summary>
        public static bool DeleteEntity(DbSession session, Entity entity, object id, IZimbarUserContext userContext)
        {
            var deleted = session.ExecuteNonQuery("DELETE FROM " + Quote(entity.TableName) + " WHERE " + Quote(entity.EntityIdFieldName) + " = @Id", new SqlParam("Id", id)) > 0;
            // Role members are deleted even when no record row was found, and the return value
            // reflects only the first delete.
            session.ExecuteNonQuery("DELETE FROM RoleMember WHERE EntityId = @EntityId AND DataId = @DataId", new SqlParam("EntityId", entity.Id), new SqlParam("DataId", Convert.ToString(id)));
            return deleted;
        }
    }
}
