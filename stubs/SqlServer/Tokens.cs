/*
 * Writes the result, done, error, login and environment-change tokens of a TDS reply, and reads
 * RPC parameters back into CLR values. Column picks each result column's wire type from an SQLite
 * declared type or, when none is declared, from the values. TokenWriter appends every token to one
 * in-memory stream, which ToArray returns. ParamReader walks a byte array from the position it is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>The TDS type a result column is sent as, from SQLite's declared type or the values.</summary>
    public class Column
    {
        public enum Kind { Int, BigInt, Bit, Float, DateTime, Guid, Binary, Text }

        public string Name;
        public Kind Type;

        public static Column Of(string name, string declared, IEnumerable<object> values)
        {
            var d = (declared ?? string.Empty).ToUpperInvariant();
            Kind kind;
            if (d == "INTEGER" || d.Contains("BIGINT")) kind = Kind.BigInt;
            else if (d.Contains("INT")) kind = Kind.Int;
            else if (d.Contains("BIT") || d.Contains("BOOL")) kind = Kind.Bit;
            else if (d.Contains("FLOAT") || d.Contains("REAL") || d.Contains("DOUB") || d.Contains("DECIMAL") || d.Contains("NUMERIC") || d.Contains("MONEY")) kind = Kind.Float;
            else if (d.Contains("DATE") || d.Contains("TIME")) kind = Kind.DateTime;
            else if (d.Contains("UNIQUEIDENTIFIER") || d.Contains("GUID")) kind = Kind.Guid;
            else if (d.Contains("BINARY") || d.Contains("BLOB") || d.Contains("IMAGE")) kind = Kind.Binary;
            else if (d.Length > 0) kind = Kind.Text;
            else
            {
                var first = values.FirstOrDefault(v => v != null);
                kind = first is long || first is int ? Kind.BigInt : first is double ? Kind.Float : first is byte[] ? Kind.Binary
                    : first is DateTime ? Kind.DateTime : first is Guid ? Kind.Guid : first is bool ? Kind.Bit : Kind.Text;
            }
            if (kind == Kind.Int && values.Any(v => v is long && ((long)v > int.MaxValue || (long)v < int.MinValue)))
                kind = Kind.BigInt;
            if (kind != Kind.Text && values.Any(v => v is string))
                kind = Kind.Text;
            return new Column { Name = name, Type = kind };
        }
    }

    /// <summary>Builds the tokens of a tabular result message.</summary>
    public class TokenWriter
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        private readonly MemoryStream _out = new MemoryStream();

        public byte[] ToArray() { return _out.ToArray(); }

        private void B(byte b) { _out.WriteByte(b); }
        private void Bytes(byte[] b) { _out.Write(b, 0, b.Length); }
        private void U16(int v) { B((byte)v); B((byte)(v >> 8)); }
        private void U32(uint v) { Bytes(BitConverter.GetBytes(v)); }
        private void BVarChar(string s) { B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        private void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        private void WithLength(byte token, Action body)
        {
            var saved = _out.Position;
            B(token);
            U16(0);
            var start = _out.Position;
            body();
            var end = _out.Position;
            _out.Position = saved + 1;
            U16((int)(end - start));
            _out.Position = end;
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            WithLength(0xE3, () => { B(type); BVarChar(newValue); BVarChar(oldValue); });
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            WithLength(0xE3, () => { B(type); B((byte)newValue.Length); Bytes(newValue); B((byte)oldValue.Length); Bytes(oldValue); });
        }

        public void LoginAck()
        {
            // The acknowledgment always carries the same fixed version bytes and program name,
            // whatever the client sent, whereas SQL Server reports its own negotiated TDS version
            // and build.
            WithLength(0xAD, () => { B(1); Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarChar("Microsoft SQL Server"); Bytes(new byte[] { 0x0C, 0x00, 0x07, 0xD0 }); });
        }

        public void Error(int number, string message, byte severity = 16)
        {
            // The server name is always "standin", the procedure name is empty, the line number is
            // 1 and the message is cut to 4000 characters, whereas SQL Server fills these from the
            // real server, procedure and statement.
            WithLength(0xAA, () => { U32((uint)number); B(1); B(severity); UsVarChar(message.Length > 4000 ? message.Substring(0, 4000) : message); BVarChar("standin"); BVarChar(""); U32(1); });
        }

        public void ReturnStatus(int value)
        {
            B(0x79);
            U32((uint)value);
        }

        /// <summary>
        /// DONE (DONEINPROC inside a procedure) with its status and the count of rows read
        /// (a select) or changed.
        /// </summary>
        public void Done(ushort status, long rowCount, bool inProcedure, bool select = false)
        {
            B(inProcedure ? (byte)0xFF : (byte)0xFD);
            U16(status);
            U16(select ? 0xC1 : 0xC3);
            Bytes(BitConverter.GetBytes(rowCount));
        }

        /// <summary>The end of a procedure call (RPC).</summary>
        public void DoneProc(ushort status)
        {
            B(0xFE);
            U16(status);
            U16(0xE0);
            Bytes(BitConverter.GetBytes(0L));
        }

        public void Result(Column[] columns, List<object[]> rows)
        {
            B(0x81);
            U16(columns.Length);
            foreach (var column in columns)
            {
                U32(0);
                U16(0x0001);
                switch (column.Type)
                {
                    case Column.Kind.Int: B(0x26); B(4); break;
                    case Column.Kind.BigInt: B(0x26); B(8); break;
                    case Column.Kind.Bit: B(0x68); B(1); break;
                    case Column.Kind.Float: B(0x6D); B(8); break;
                    case Column.Kind.DateTime: B(0x6F); B(8); break;
                    case Column.Kind.Guid: B(0x24); B(16); break;
                    case Column.Kind.Binary: B(0xA5); U16(0xFFFF); break;
                    // Every text column is described as a max-length Unicode type with one fixed
                    // collation, whatever its declared length, whereas SQL Server describes each
                    // column with its own type, length and collation.
                    default: B(0xE7); U16(0xFFFF); Bytes(Collation); break;
                }
                BVarChar(column.Name ?? string.Empty);
            }
            foreach (var row in rows)
            {
                B(0xD1);
                for (int i = 0; i < columns.Length; i++)
                    Value(columns[i].Type, row[i]);
            }
        }

        private void Value(Column.Kind kind, object value)
        {
            if (value == null)
            {
                if (kind == Column.Kind.Text || kind == Column.Kind.Binary)
                    Bytes(BitConverter.GetBytes(ulong.MaxValue));
                else
                    B(0);
                return;
            }
            switch (kind)
            {
                case Column.Kind.Int: B(4); Bytes(BitConverter.GetBytes(Convert.ToInt32(value, CultureInfo.InvariantCulture))); break;
                case Column.Kind.BigInt: B(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture))); break;
                case Column.Kind.Bit: B(1); B((byte)(Convert.ToBoolean(value is long ? (object)((long)value != 0) : value, CultureInfo.InvariantCulture) ? 1 : 0)); break;
                case Column.Kind.Float: B(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture))); break;
                case Column.Kind.DateTime:
                    var date = value is DateTime ? (DateTime)value : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    var days = (int)(date.Date - Epoch).TotalDays;
                    var ticks = (uint)Math.Round((date - date.Date).TotalMilliseconds * 0.3);
                    B(8); Bytes(BitConverter.GetBytes(days)); U32(ticks);
                    break;
                case Column.Kind.Guid:
                    B(16); Bytes((value is Guid ? (Guid)value : new Guid(Convert.ToString(value))).ToByteArray());
                    break;
                case Column.Kind.Binary: Plp(value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture))); break;
                default:
                    var text = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        : value is double ? ((double)value).ToString("R", CultureInfo.InvariantCulture)
                        : value is byte[] ? Convert.ToBase64String((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture);
                    Plp(Encoding.Unicode.GetBytes(text));
                    break;
            }
        }

        private void Plp(byte[] data)
        {
            Bytes(BitConverter.GetBytes((ulong)data.Length));
            if (data.Length > 0)
            {
                U32((uint)data.Length);
                Bytes(data);
            }
            U32(0);
        }
    }

    /// <summary>Reads the typed parameters of an RPC request.</summary>
    public class ParamReader
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        private readonly byte[] _data;
        private int _position;

        public ParamReader(byte[] data, int position)
        {
            _data = data;
            _position = position;
        }

        public bool End { get { return _position >= _data.Length; } }
        public byte Peek() { return _data[_position]; }
        public byte Byte() { return _data[_position++]; }
        public int UInt16() { int v = BitConverter.ToUInt16(_data, _position); _position += 2; return v; }
        private uint UInt32() { var v = BitConverter.ToUInt32(_data, _position); _position += 4; return v; }
        private byte[] Take(int count) { var b = new byte[count]; Array.Copy(_data, _position, b, 0, count); _position += count; return b; }
        public string Chars(int count) { return Encoding.Unicode.GetString(Take(count * 2)); }

        private byte[] PlpBytes()
        {
            var total = BitConverter.ToUInt64(_data, _position);
            _position += 8;
            if (total == ulong.MaxValue)
                return null;
            var result = new MemoryStream();
            while (true)
            {
                var chunk = (int)UInt32();
                if (chunk == 0)
                    return result.ToArray();
                result.Write(_data, _position, chunk);
                _position += chunk;
            }
        }

        private static object Integer(byte[] b)
        {
            switch (b.Length)
            {
                case 1: return (long)b[0];
                case 2: return (long)BitConverter.ToInt16(b, 0);
                case 4: return (long)BitConverter.ToInt32(b, 0);
                default: return BitConverter.ToInt64(b, 0);
            }
        }

        private static DateTime Date3(byte[] b, int offset)
        {
            return new DateTime(1, 1, 1).AddDays(b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16));
        }

        /// <summary>The parameter's TYPE_INFO and value, as a CLR value (null for NULL).</summary>
        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x30: return (long)Byte();
                case 0x32: return Byte() != 0;
                case 0x34: return Integer(Take(2));
                case 0x38: return Integer(Take(4));
                case 0x7F: return Integer(Take(8));
                case 0x3E: return BitConverter.ToDouble(Take(8), 0);
                case 0x3B: return (double)BitConverter.ToSingle(Take(4), 0);
                case 0x1F: return null;
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E:
                    {
                        Byte();
                        int length = Byte();
                        if (length == 0) return null;
                        var b = Take(length);
                        switch (type)
                        {
                            case 0x26: return Integer(b);
                            case 0x68: return b[0] != 0;
                            case 0x6D: return length == 4 ? (double)BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                            case 0x24: return new Guid(b);
                            case 0x6E: return length == 4 ? BitConverter.ToInt32(b, 0) / 10000.0 : ((long)BitConverter.ToUInt32(b, 0) << 32 | BitConverter.ToUInt32(b, 4)) / 10000.0;
                            default:
                                return length == 4
                                    ? Epoch.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                                    : Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                        }
                    }
                case 0x6A: case 0x6C:
                    {
                        Byte(); Byte();
                        int scale = Byte();
                        int length = Byte();
                        if (length == 0) return null;
                        var b = Take(length);
                        var magnitude = new System.Numerics.BigInteger(b.Skip(1).Concat(new byte[] { 0 }).ToArray());
                        // Decimal and numeric parameters become doubles, which can lose digits,
                        // whereas SQL Server keeps them exact.
                        var number = (double)magnitude / Math.Pow(10, scale);
                        return b[0] == 1 ? number : -number;
                    }
                case 0x28:
                    {
                        int length = Byte();
                        return length == 0 ? null : (object)Date3(Take(3), 0);
                    }
                case 0x29: case 0x2A: case 0x2B:
                    {
                        int scale = Byte();
                        int length = Byte();
                        if (length == 0) return null;
                        var b = Take(length);
                        int timeLength = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        ulong units = 0;
                        for (int i = timeLength - 1; i >= 0; i--) units = (units << 8) | b[i];
                        var time = TimeSpan.FromTicks((long)(units * Math.Pow(10, 7 - scale)));
                        if (type == 0x29) return time.ToString();
                        return Date3(b, timeLength).Add(time);
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    {
                        int max = UInt16();
                        bool text = type != 0xA5 && type != 0xAD;
                        if (text) Take(5);
                        byte[] b;
                        if (max == 0xFFFF)
                            b = PlpBytes();
                        else
                        {
                            int length = UInt16();
                            b = length == 0xFFFF ? null : Take(length);
                        }
                        if (b == null) return null;
                        if (!text) return b;
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.UTF8.GetString(b);
                    }
                case 0x63: case 0x23: case 0x22:
                    {
                        UInt32();
                        if (type != 0x22) Take(5);
                        int tableParts = Byte();
                        for (int i = 0; i < tableParts; i++) Chars(UInt16());
                        int pointer = Byte();
                        if (pointer == 0) return null;
                        Take(pointer); Take(8);
                        var b = Take((int)UInt32());
                        return type == 0x22 ? (object)b : type == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.UTF8.GetString(b);
                    }
                default:
                    // Parameter types not listed here, such as xml or sql_variant, throw, whereas
                    // SQL Server accepts them.
                    throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            }
        }
    }
}
