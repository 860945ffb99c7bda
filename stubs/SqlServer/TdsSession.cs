/*
 * Serves one SQL Server client connection over TDS: Run reads each request message, dispatches it
 * by packet type and sends back one response message of tokens built by TokenWriter. Login opens
 * the SQLite connection in _db that later batches, RPC calls and transaction requests all use, so
 * it has to precede them. A batch or procedure body is split into statements, each statement's
 * named parameters are bound and the statement is run, and its rows or row count go out as TDS
 * result tokens. SQLite errors become SQL Server error numbers, and client transactions map onto a
 * single SQLite transaction on this connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>One client connection: TDS messages in, SQLite statements run, TDS tokens out.</summary>
    public class TdsSession
    {
        /// <summary>
        /// Packet types found in the first byte of the TDS header; TabularResult is the type of
        /// every packet this session sends.
        /// </summary>
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, TransactionManager = 0x0E, Attention = 0x06, TabularResult = 0x04;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly string _dataFolder, _user, _password;
        /// <summary>
        /// Responses are cut into 4096-byte packets until login settles a size from the client's
        /// request.
        /// </summary>
        private int _packetSize = 4096;
        private SqliteConnection _db;
        /// <summary>
        /// _inTransaction tells whether an SQLite BEGIN is open on _db; _transactionId only counts
        /// begin requests and is sent to the client as its transaction descriptor.
        /// </summary>
        private bool _inTransaction;
        private long _transactionId;

        static TdsSession()
        {
            // Registered once for the process, before any session opens its connection, so the
            // like function below replaces SQLite's built-in one on every database opened here.
            SqliteFunction.RegisterFunction(typeof(Like));
        }

        public TdsSession(TcpClient client, string dataFolder, string user, string password)
        {
            _client = client;
            _stream = client.GetStream();
            _dataFolder = dataFolder;
            _user = user;
            _password = password;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type, status;
                    var message = ReadMessage(out type, out status);
                    if (message == null)
                        break;
                    // Status bit 0x08 asks for a connection reset, so a transaction left open by
                    // the connection's previous use is rolled back before the request runs.
                    if ((status & 0x08) != 0 && _inTransaction)
                        EndTransaction("ROLLBACK");
                    var output = new TokenWriter();
                    switch (type)
                    {
                        // continue skips the common write below, so the pre-login answer is the
                        // only message sent for this request.
                        case PreLogin: WriteMessage(PreLoginResponse()); continue;
                        // A failed login sends its error and ends the session; the finally block
                        // then closes the socket.
                        case Login7: if (!OnLogin(message, output)) { WriteMessage(output.ToArray()); return; } break;
                        case SqlBatch: OnBatch(message, output); break;
                        case Rpc: OnRpc(message, output); break;
                        case TransactionManager: OnTransaction(message, output); break;
                        // Acknowledges a cancel with DONE status 0x20; there is nothing running to
                        // stop, since each request is finished before the next one is read.
                        case Attention: output.Done(0x20, 0, false); break;
                        // Any other packet type gets error 50000 and a DONE with the error bit
                        // 0x02, and the session goes on.
                        default: output.Error(50000, "Unsupported request " + type); output.Done(0x02, 0, false); break;
                    }
                    WriteMessage(output.ToArray());
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            finally
            {
                // Runs on every exit, including the client closing the stream.
                if (_db != null)
                    _db.Dispose();
                _client.Close();
            }
        }

        #region packets

        private byte[] ReadExact(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                // A read of 0 bytes means the peer closed the connection; null tells callers to
                // end the session instead of using a short buffer.
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private byte[] ReadMessage(out byte type, out byte status)
        {
            var message = new MemoryStream();
            type = 0;
            status = 0;
            while (true)
            {
                var header = ReadExact(8);
                if (header == null)
                    return null;
                type = header[0];
                status = header[1];
                // Bytes 2 and 3 of the header give the packet length big-endian, header included:
                // 0x10 0x00 is 4096, so 4088 body bytes follow.
                var body = ReadExact(((header[2] << 8) | header[3]) - 8);
                if (body == null)
                    return null;
                message.Write(body, 0, body.Length);
                // Packets are joined until one carries the end-of-message bit 0x01; the type and
                // status returned are those of that last packet.
                if ((status & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private void WriteMessage(byte[] payload)
        {
            // Each packet holds at most _packetSize - 8 payload bytes: with 4096, a 10000-byte
            // payload goes out as 4088, 4088 and 1824 bytes, and only the last is flagged
            // end-of-message. The do-while still sends one 8-byte packet for an empty payload.
            int max = _packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(max, payload.Length - offset);
                bool last = offset + size >= payload.Length;
                var packet = new byte[size + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                // Packet numbers start at 1 for each message and wrap after 255, since the counter
                // is a byte; header bytes 4, 5 and 7 stay zero.
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, size);
                _stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < payload.Length);
            _stream.Flush();
        }

        private static byte[] PreLoginResponse()
        {
            var options = new List<KeyValuePair<byte, byte[]>>
            {
                new KeyValuePair<byte, byte[]>(0x00, new byte[] { 0x0C, 0x00, 0x07, 0xD0, 0x00, 0x00 }),
                new KeyValuePair<byte, byte[]>(0x01, new byte[] { 0x02 }),
                new KeyValuePair<byte, byte[]>(0x02, new byte[] { 0x00 }),
                new KeyValuePair<byte, byte[]>(0x03, new byte[4]),
                new KeyValuePair<byte, byte[]>(0x04, new byte[] { 0x00 })
            };
            var result = new MemoryStream();
            // Each option header takes 5 bytes (token, 2-byte offset, 2-byte length) and one 0xFF
            // byte ends them, so with 5 options the data starts at 26: the first 6-byte value at
            // 26, the next at 32.
            int offset = options.Count * 5 + 1;
            foreach (var option in options)
            {
                result.WriteByte(option.Key);
                result.WriteByte((byte)(offset >> 8)); result.WriteByte((byte)offset);
                result.WriteByte((byte)(option.Value.Length >> 8)); result.WriteByte((byte)option.Value.Length);
                offset += option.Value.Length;
            }
            result.WriteByte(0xFF);
            foreach (var option in options)
                result.Write(option.Value, 0, option.Value.Length);
            return result.ToArray();
        }

        #endregion

        #region login

        private static string LoginString(byte[] login, int position)
        {
            // LOGIN7 keeps each string as an offset from the start of the login body plus a length
            // in UTF-16 characters, hence length * 2 bytes.
            int offset = BitConverter.ToUInt16(login, position), length = BitConverter.ToUInt16(login, position + 2);
            return Encoding.Unicode.GetString(login, offset, length * 2);
        }

        private bool OnLogin(byte[] login, TokenWriter output)
        {
            // The client's requested packet size, clamped to 512..32767: 8000 stays 8000 and 0
            // becomes 512. The login response is written after this returns, so it already uses
            // the new size.
            _packetSize = Math.Max(512, Math.Min(32767, (int)BitConverter.ToUInt32(login, 8)));
            var user = LoginString(login, 40);
            int passwordOffset = BitConverter.ToUInt16(login, 44), passwordLength = BitConverter.ToUInt16(login, 46) * 2;
            var password = new byte[passwordLength];
            for (int i = 0; i < passwordLength; i++)
            {
                // Reverses the encoding LOGIN7 applies to each password byte: XOR with 0xA5, then
                // swap the nibbles, so 0xB3 becomes 0x16 and then 0x61.
                int b = login[passwordOffset + i] ^ 0xA5;
                password[i] = (byte)(((b & 0x0F) << 4) | ((b & 0xF0) >> 4));
            }
            var database = LoginString(login, 68);
            if (user != _user || Encoding.Unicode.GetString(password) != _password)
            {
                // 18456 here and 4060 below are the numbers SQL Server gives for these login
                // failures; the last argument sets the error's class.
                output.Error(18456, "Login failed for user '" + user + "'.", 14);
                output.Done(0x02, 0, false);
                return false;
            }
            var file = Path.Combine(_dataFolder, database + ".db");
            // An empty catalog would name the file ".db", so it is refused outright; a catalog
            // without an existing file is never created.
            if (string.IsNullOrEmpty(database) || !File.Exists(file))
            {
                output.Error(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11);
                output.Done(0x02, 0, false);
                return false;
            }
            // BinaryGUID=False keeps GUIDs as text and DateTimeFormat=ISO8601 keeps dates as text,
            // the same forms ToSqlite binds for Guid and DateTime parameters.
            _db = new SqliteConnection("Data Source=" + file + ";BinaryGUID=False;DateTimeFormat=ISO8601");
            _db.Open();
            // SQLite leaves foreign keys off on each new connection, so they are switched on here
            // for violations to surface as error 547; busy_timeout waits up to 10 seconds for a
            // lock another session holds before failing.
            using (var pragma = new SqliteCommand("PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 10000;", _db))
                pragma.ExecuteNonQuery();
            // The environment changes a client expects after login are database (1), collation
            // (7), language (2) and packet size (4), followed by LOGINACK and a final DONE.
            output.EnvChange(1, database, "master");
            output.EnvChangeBytes(7, Collation, new byte[0]);
            output.EnvChange(2, "us_english", "");
            output.EnvChange(4, _packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            output.LoginAck();
            output.Done(0x00, 0, false);
            return true;
        }

        #endregion

        #region requests

        private static int SkipHeaders(byte[] message)
        {
            // The ALL_HEADERS block starts with its own total length, which is also the offset of
            // the text that follows; a message shorter than 4 bytes is taken to have no headers.
            return message.Length >= 4 ? (int)BitConverter.ToUInt32(message, 0) : 0;
        }

        private void OnBatch(byte[] message, TokenWriter output)
        {
            int start = SkipHeaders(message);
            var sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            // Text after the procedure name is not parsed, so a procedure called from a batch gets
            // an empty parameter set and each @name in its body binds NULL in Run; EXEC
            // dbo.ListUsers runs the body stored as ListUsers.
            var exec = Regex.Match(sql.Trim(), @"^EXEC(?:UTE)?\s+(\[?[\w.]+\]?)\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (exec.Success)
                RunProcedure(exec.Groups[1].Value.Trim('[', ']'), new Dictionary<string, object>(), output);
            else if (!Database(sql, new Dictionary<string, object>(), output, false))
                Run(sql, new Dictionary<string, object>(), output, false);
        }

        /// <summary>
        /// RESTORE DATABASE [x] FROM DISK = 'file' (a copy of the file), BACKUP DATABASE [x] TO
        /// DISK = 'file' (VACUUM INTO the file) and DROP DATABASE [x] (the file deleted); files are
        /// relative to the data folder. False for any other statement.
        /// </summary>
        private bool Database(string sql, Dictionary<string, object> parameters, TokenWriter output, bool inProcedure)
        {
            // Group 2 is the database name, group 3 a quoted file and group 4 a parameter holding
            // the file; RESTORE DATABASE [Demo] FROM DISK = 'b/demo.db' copies <data
            // folder>/b/demo.db to <data folder>/Demo.db.
            var m = Regex.Match(sql.Trim(), @"^(RESTORE|BACKUP|DROP)\s+DATABASE\s+\[?([^\]\s]+)\]?(?:\s+(?:FROM|TO)\s+DISK\s*=\s*(?:'([^']*)'|(@\w+)))?\s*;?$", RegexOptions.IgnoreCase);
            if (!m.Success)
                return false;
            var file = Path.Combine(_dataFolder, m.Groups[2].Value + ".db");
            var disk = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Success ? Convert.ToString(parameters.First(p => string.Equals(p.Key, m.Groups[4].Value, StringComparison.OrdinalIgnoreCase)).Value) : null;
            if (disk != null)
                disk = Path.Combine(_dataFolder, disk);
            var verb = m.Groups[1].Value.ToUpperInvariant();
            // BACKUP and DROP need the database file to exist, while RESTORE needs it absent and
            // needs the backup file, so a RESTORE with no DISK clause gets error 3201.
            if (verb != "RESTORE" && !File.Exists(file))
                output.Error(3701, "Cannot " + verb.ToLowerInvariant() + " the database '" + m.Groups[2].Value + "', because it does not exist.");
            else if (verb == "RESTORE" && File.Exists(file))
                output.Error(1801, "Database '" + m.Groups[2].Value + "' already exists.");
            else if (verb == "RESTORE" && !File.Exists(disk))
                output.Error(3201, "Cannot open backup device '" + disk + "'.");
            else
            {
                if (verb == "RESTORE")
                    File.Copy(disk, file);
                else if (verb == "DROP")
                    File.Delete(file);
                else
                    using (var source = new SqliteConnection("Data Source=" + file))
                    using (var vacuum = new SqliteCommand("VACUUM INTO @File", source))
                    {
                        source.Open();
                        Directory.CreateDirectory(Path.GetDirectoryName(disk));
                        vacuum.Parameters.AddWithValue("@File", disk);
                        vacuum.ExecuteNonQuery();
                    }
                output.Done(0x00, 0, inProcedure);
                return true;
            }
            // After an error the DONE carries 0x02, yet true is still returned: the statement was
            // recognised and answered, so callers must not run it again as SQL.
            output.Done(0x02, 0, inProcedure);
            return true;
        }

        private void OnRpc(byte[] message, TokenWriter output)
        {
            var reader = new ParamReader(message, SkipHeaders(message));
            string procedure;
            int nameLength = reader.UInt16();
            // 0xFFFF marks a procedure given by number instead of by name: 10 is sp_executesql and
            // 12 is sp_prepexec, while any other number becomes proc#<id> and is looked up like a
            // name.
            if (nameLength == 0xFFFF)
            {
                int id = reader.UInt16();
                procedure = id == 10 ? "sp_executesql" : id == 12 ? "sp_prepexec" : "proc#" + id;
            }
            else
                procedure = reader.Chars(nameLength);
            // The option flags of the call, which are not used.
            reader.UInt16();
            var parameters = new List<KeyValuePair<string, object>>();
            // Parameters are read until the message ends or a 0x80 or 0xFF byte closes this call;
            // any further call batched into the same message is not read.
            while (!reader.End && reader.Peek() != 0x80 && reader.Peek() != 0xFF)
            {
                var name = reader.Chars(reader.Byte());
                // Skips the parameter's status flags; Value reads its type information and its
                // value.
                reader.Byte();
                parameters.Add(new KeyValuePair<string, object>(name, reader.Value()));
            }
            if (procedure == "sp_executesql")
            {
                // The first parameter of sp_executesql is the statement and the second the
                // parameter declarations, so values start at the third, keyed by their names as
                // sent, such as @id.
                var sql = Convert.ToString(parameters[0].Value);
                var values = parameters.Skip(2).ToDictionary(p => p.Key, p => p.Value);
                if (Database(sql, values, output, true))
                    output.DoneProc(0);
                else
                    output.DoneProc(Run(sql, values, output, true) ? (ushort)0 : (ushort)0x02);
            }
            else
                RunProcedure(procedure, parameters.ToDictionary(p => p.Key.StartsWith("@") ? p.Key : "@" + p.Key, p => p.Value), output);
        }

        /// <summary>A procedure is a statement kept in the database's StoredProcedure table.</summary>
        private void RunProcedure(string name, Dictionary<string, object> parameters, TokenWriter output)
        {
            string body = null;
            try
            {
                using (var command = new SqliteCommand("SELECT Body FROM StoredProcedure WHERE Name = @Name", _db))
                {
                    // Every dbo. in the name is removed, so dbo.GetUser and GetUser find the same
                    // row.
                    command.Parameters.AddWithValue("@Name", name.Replace("dbo.", ""));
                    body = command.ExecuteScalar() as string;
                }
            }
            catch (SqliteException) { }
            // A failed query, such as one on a database with no StoredProcedure table, ends in the
            // same error 2812 as a missing row.
            if (body == null)
            {
                output.Error(2812, "Could not find stored procedure '" + name + "'.");
                output.DoneProc(0x02);
                return;
            }
            // The body runs as procedure statements, each ending in DONEINPROC, and the call ends
            // with return status 0 on success or 1 on failure, then DONEPROC.
            var ok = Run(body, parameters, output, true);
            output.ReturnStatus(ok ? 0 : 1);
            output.DoneProc(ok ? (ushort)0 : (ushort)0x02);
        }

        private void OnTransaction(byte[] message, TokenWriter output)
        {
            int start = SkipHeaders(message);
            int request = BitConverter.ToUInt16(message, start);
            switch (request)
            {
                // Transaction manager request 5 begins, 7 commits and 8 rolls back. A begin inside
                // an open transaction only raises the counter: begin, begin, commit sends
                // descriptors 1 and 2 but issues a single SQLite BEGIN, and the one COMMIT ends
                // both.
                case 5:
                    if (!_inTransaction)
                    {
                        Exec("BEGIN");
                        _inTransaction = true;
                    }
                    _transactionId++;
                    output.EnvChangeBytes(8, BitConverter.GetBytes(_transactionId), new byte[0]);
                    break;
                case 7:
                    EndTransaction("COMMIT");
                    // Commit and rollback report the counter's current value, that of the last
                    // begin, as the old descriptor.
                    output.EnvChangeBytes(9, new byte[0], BitConverter.GetBytes(_transactionId));
                    break;
                case 8:
                    EndTransaction("ROLLBACK");
                    output.EnvChangeBytes(10, new byte[0], BitConverter.GetBytes(_transactionId));
                    break;
            }
            // Request types not handled above still get a plain DONE.
            output.Done(0x00, 0, false);
        }

        private void EndTransaction(string sql)
        {
            // With no SQLite transaction open nothing runs, so a commit or rollback without a
            // begin succeeds quietly.
            if (_inTransaction)
                Exec(sql);
            _inTransaction = false;
        }

        private void Exec(string sql)
        {
            using (var command = new SqliteCommand(sql, _db))
                command.ExecuteNonQuery();
        }

        #endregion

        #region statements

        /// <summary>Splits a batch into statements at semicolons outside quotes, brackets and comments.</summary>
        public static List<string> Split(string sql)
        {
            var statements = new List<string>();
            var current = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                // Quoted and bracketed text is copied whole, so its semicolons and comment marks
                // stay. Inside quotes a doubled quote is an escaped one, while brackets end at the
                // first ]; text left unclosed runs to the end of the batch.
                if (c == '\'' || c == '"' || c == '[')
                {
                    char end = c == '[' ? ']' : c;
                    int j = sql.IndexOf(end, i + 1);
                    while (j >= 0 && end != ']' && j + 1 < sql.Length && sql[j + 1] == end)
                        j = sql.IndexOf(end, j + 2);
                    if (j < 0) j = sql.Length - 1;
                    current.Append(sql, i, j - i + 1);
                    i = j;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    // A -- comment is dropped up to its newline and replaced by one newline; the
                    // loop's increment then steps past the original newline.
                    int j = sql.IndexOf('\n', i);
                    i = j < 0 ? sql.Length : j;
                    current.Append('\n');
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int j = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = j < 0 ? sql.Length : j + 1;
                    current.Append(' ');
                }
                else if (c == ';')
                {
                    statements.Add(current.ToString());
                    current.Clear();
                }
                else
                    current.Append(c);
            }
            statements.Add(current.ToString());
            // Whitespace-only statements are dropped: SELECT 'a;b'; -- x; then a newline and
            // SELECT 2 gives SELECT 'a;b' and a space, a newline and SELECT 2, with the comment's
            // semicolon gone.
            return statements.Where(s => s.Trim().Length > 0).ToList();
        }

        /// <summary>Runs the statements one by one; false when one failed (its error is written).</summary>
        private bool Run(string sql, Dictionary<string, object> parameters, TokenWriter output, bool inProcedure)
        {
            var statements = Split(sql);
            // An empty batch still needs one DONE as its answer; inside a procedure the caller
            // writes DONEPROC instead.
            if (statements.Count == 0 && !inProcedure)
                output.Done(0x00, 0, false);
            for (int s = 0; s < statements.Count; s++)
            {
                // Every DONE except the batch's last carries DONE_MORE (0x01), and inside a
                // procedure all of them do, since DONEPROC follows; 0x10 marks the row count as
                // valid.
                bool last = s == statements.Count - 1 && !inProcedure;
                try
                {
                    using (var command = new SqliteCommand(statements[s], _db))
                    {
                        // Each @name in the statement is bound under its spelling in the
                        // statement, by case-insensitive match against the supplied keys, or as
                        // NULL when none matches, so @Id gets the value of key @id. Contains keeps
                        // a name used twice from being added twice, and matches inside string
                        // literals are bound too.
                        foreach (Match m in Regex.Matches(statements[s], @"@\w+"))
                        {
                            var key = parameters.Keys.FirstOrDefault(k => string.Equals(k, m.Value, StringComparison.OrdinalIgnoreCase));
                            if (!command.Parameters.Contains(m.Value))
                                command.Parameters.AddWithValue(m.Value, key == null ? DBNull.Value : ToSqlite(parameters[key]));
                        }
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.FieldCount > 0)
                            {
                                // All rows are read before anything is written, because Column.Of
                                // receives each column's values as well as its declared type.
                                var rows = new List<object[]>();
                                while (reader.Read())
                                {
                                    var row = new object[reader.FieldCount];
                                    for (int i = 0; i < row.Length; i++)
                                        row[i] = Read(reader, i);
                                    rows.Add(row);
                                }
                                var columns = Enumerable.Range(0, reader.FieldCount).Select(i => Column.Of(reader.GetName(i), reader.GetDataTypeName(i), rows.Select(r => r[i]))).ToArray();
                                output.Result(columns, rows);
                                output.Done((ushort)((last ? 0x00 : 0x01) | 0x10), rows.Count, inProcedure, true);
                            }
                            else
                                output.Done((ushort)((last ? 0x00 : 0x01) | 0x10), Math.Max(0, reader.RecordsAffected), inProcedure);
                        }
                    }
                }
                catch (SqliteException e)
                {
                    // The first failing statement stops the rest; results of earlier statements
                    // were already written, and their changes stay unless a transaction is rolled
                    // back.
                    output.Error(ErrorNumber(e), e.Message);
                    if (!inProcedure)
                        output.Done(0x02, 0, false);
                    return false;
                }
            }
            return true;
        }

        private static object Read(SqliteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
                return null;
            try
            {
                return reader.GetValue(i);
            }
            catch (FormatException)
            {
                // The provider throws FormatException when a stored value does not convert to the
                // column's declared type; the raw text is sent instead.
                return reader.GetString(i);
            }
        }

        /// <summary>The SQL Server error number the callers test for, of an SQLite error.</summary>
        public static int ErrorNumber(SqliteException e)
        {
            var message = e.Message;
            // The tests run in this order on the message text; any other message gets the generic
            // 50000.
            if (message.Contains("FOREIGN KEY constraint failed")) return 547;
            if (message.Contains("UNIQUE constraint failed")) return 2627;
            if (message.Contains("NOT NULL constraint failed")) return 515;
            if (message.Contains("too big") || message.Contains("string or blob too big")) return 8152;
            if (message.Contains("no such table")) return 208;
            if (message.Contains("no such column")) return 207;
            if (message.Contains("no such function")) return 195;
            return 50000;
        }

        private static object ToSqlite(object value)
        {
            if (value == null) return DBNull.Value;
            // Guids are bound as text, the form the connection was opened for with
            // BinaryGUID=False.
            if (value is bool) return (bool)value ? 1 : 0;
            if (value is Guid) return value.ToString();
            if (value is DateTime)
            {
                var date = (DateTime)value;
                // Milliseconds are written, as three digits, only when they are not zero; a whole
                // second gets no fraction.
                return date.ToString(date.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            // decimal becomes double, so digits beyond double's precision are lost.
            if (value is decimal) return (double)(decimal)value;
            return value;
        }

        #endregion
    }

    /// <summary>
    /// LIKE as SQL Server's default collation has it: case is ignored for every letter, where
    /// SQLite's own LIKE ignores it for ASCII only. SQLite calls like(pattern, text).
    /// </summary>
    [SqliteFunction(Name = "like", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class Like : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            // NULL on either side gives NULL, as in SQL LIKE.
            if (args[0] == null || args[0] is DBNull || args[1] == null || args[1] is DBNull)
                return null;
            // Regex.Escape leaves % and _ alone, so they become .* and .: 'ab%' turns into ^ab.*$.
            // A [ is escaped, so bracket classes such as [a-c] match literally, and Singleline
            // lets % span newlines.
            var pattern = "^" + Regex.Escape(Convert.ToString(args[0], CultureInfo.InvariantCulture)).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(Convert.ToString(args[1], CultureInfo.InvariantCulture), pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline) ? 1 : 0;
        }
    }
}
