/*
 * Wraps one SqlConnection and at most one SqlTransaction for running SQL against the database.
 * CreateCommand opens the connection when needed, records LastQuery and attaches the current
 * transaction, and every Execute overload builds its command through it. The dictionary overloads
 * first turn the data into SqlParam values with ParamsFrom. Reader results are copied into a
 * DataTable by Read. The nested transaction calls share _nestedLevel, so only the call that brings
 * it back to zero commits, while a rollback at any depth ends the whole transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using PMPractice.Db.Data;

namespace PMPractice.Db
{
    /// <summary>
    /// A named parameter of a statement run through DbSession.
    /// </summary>
    public class SqlParam
    {
        public string Name { get; set; }
        public object Value { get; set; }

        public SqlParam(string name, object value)
        {
            // An "@" is added when missing, so "id" and "@id" both become "@id".
            Name = name.StartsWith("@") ? name : "@" + name;
            // Null is stored as DBNull.Value so that the parameter is sent as SQL NULL.
            Value = value ?? DBNull.Value;
        }
    }

    /// <summary>
    /// One connection to the application's database with its transaction and nested transactions.
    /// </summary>
    public class DbSession
    {
        private SqlConnection _connection;
        private SqlTransaction _transaction;
        /// <summary>
        /// Counts NestedBeginTransaction calls not yet matched by NestedCommit; Commit and Rollback
        /// reset it to zero.
        /// </summary>
        private int _nestedLevel;
        private DAO _dao;

        public DbSession(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }

        /// <summary>The text of the last statement sent, for error messages.</summary>
        public string LastQuery { get; private set; }

        public bool Active
        {
            get { return _connection != null && _connection.State == ConnectionState.Open; }
        }

        public DAO DAO
        {
            // Created on first use and then reused for the life of the session.
            get { return _dao ?? (_dao = new DAO(this)); }
        }

        public void Open()
        {
            if (Active)
                return;
            _connection = new SqlConnection(ConnectionString);
            _connection.Open();
        }

        public void Close()
        {
            // Uncommitted work is rolled back before the connection is disposed.
            if (_transaction != null)
                Rollback();
            if (_connection != null)
            {
                _connection.Close();
                _connection.Dispose();
                _connection = null;
            }
        }

        public void BeginTransaction()
        {
            // Needs an opened connection; commands created after this call run inside the
            // transaction, because CreateCommand passes it to each command.
            _transaction = _connection.BeginTransaction();
        }

        public void Commit()
        {
            _transaction.Commit();
            _transaction = null;
            _nestedLevel = 0;
        }

        public void Rollback()
        {
            _transaction.Rollback();
            _transaction = null;
            _nestedLevel = 0;
        }

        /// <summary>
        /// Starts a transaction, or joins the open one; only the outermost commit writes.
        /// </summary>
        public void NestedBeginTransaction()
        {
            // Example: two NestedBeginTransaction calls raise the level to 2; the first
            // NestedCommit lowers it to 1 and writes nothing; the second lowers it to 0 and
            // commits.
            if (_transaction == null)
            {
                BeginTransaction();
                _nestedLevel = 0;
            }
            _nestedLevel++;
        }

        public void NestedCommit()
        {
            _nestedLevel--;
            // If a nested rollback has already ended the transaction, later NestedCommit calls
            // only lower the counter and do nothing else.
            if (_nestedLevel <= 0 && _transaction != null)
                Commit();
        }

        /// <summary>A rollback at any level undoes the whole transaction.</summary>
        public void NestedRollback()
        {
            if (_transaction != null)
                Rollback();
        }

        public SqlCommand CreateCommand(string sql, params SqlParam[] parameters)
        {
            if (!Active)
                Open();
            LastQuery = sql;
            // _transaction is read at creation time, so a command created before BeginTransaction
            // stays outside the transaction.
            var command = new SqlCommand(sql, _connection, _transaction);
            foreach (var p in parameters)
                command.Parameters.AddWithValue(p.Name, p.Value is Enum ? Convert.ToInt32(p.Value) : p.Value);
            return command;
        }

        /// <summary>
        /// Parameters for each @name in the statement, valued from the data (DBNull when absent).
        /// </summary>
        public static SqlParam[] ParamsFrom(string sql, IDictionary<string, object> data)
        {
            var result = new List<SqlParam>();
            // Each @name in the text is matched; the name without "@" is the key looked up in the
            // data.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(sql ?? string.Empty, @"@(\w+)"))
            {
                var name = m.Groups[1].Value;
                // A name used several times in the statement yields one parameter.
                if (result.Exists(p => p.Name == "@" + name))
                    continue;
                object value = null;
                if (data != null)
                    data.TryGetValue(name, out value);
                // A list is sent as one comma-joined string; for example, the values 1, 2 and 3
                // become "1,2,3".
                if (value is IList<object>)
                    value = string.Join(",", (IList<object>)value);
                // A nested dictionary value is sent as NULL.
                result.Add(new SqlParam(name, value is Dictionary<string, object> ? null : value));
            }
            return result.ToArray();
        }

        /// <summary>Runs a statement whose @parameters are valued from the data.</summary>
        public DataTable ExecuteDataTable(string sql, IDictionary<string, object> data)
        {
            return ExecuteDataTable(sql, ParamsFrom(sql, data));
        }

        public object ExecuteScalar(string sql, IDictionary<string, object> data)
        {
            return ExecuteScalar(sql, ParamsFrom(sql, data));
        }

        public int ExecuteNonQuery(string sql, IDictionary<string, object> data)
        {
            return ExecuteNonQuery(sql, ParamsFrom(sql, data));
        }

        public object ExecuteScalar(string sql, params SqlParam[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
                return command.ExecuteScalar();
        }

        public int ExecuteNonQuery(string sql, params SqlParam[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
                return command.ExecuteNonQuery();
        }

        public DataTable ExecuteDataTable(string sql, params SqlParam[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
                return Read(command);
        }

        /// <summary>The first result of a stored procedure.</summary>
        public DataTable ExecuteProcedure(string name, params SqlParam[] parameters)
        {
            using (var command = CreateCommand(name, parameters))
            {
                // Here the command text is the procedure name, not SQL.
                command.CommandType = CommandType.StoredProcedure;
                return Read(command);
            }
        }

        private static DataTable Read(SqlCommand command)
        {
            using (var reader = command.ExecuteReader())
            {
                var table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var name = reader.GetName(i);
                    // Empty or repeated column names get a 1-based position name; if columns 0 and
                    // 2 are both "Id", the second becomes "Column3".
                    if (string.IsNullOrEmpty(name) || table.Columns.Contains(name))
                        name = "Column" + (i + 1);
                    table.Columns.Add(name, reader.GetFieldType(i));
                }
                // One buffer is reused for every row, because Rows.Add copies the values into a
                // new DataRow.
                var values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
                return table;
            }
        }
    }
}
