// SQL Server stand-in: the TDS wire format that SQL Server speaks to System.Data.SqlClient (packets,
// response tokens and the SQL Server data types of parameters, result columns and bulk-load rows), as
// far as this project's use of SqlClient needs it. Written from the MS-TDS specification.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>Reads whole messages (one or more packets) and writes a message as packets.</summary>
    sealed class TdsStream
    {
        readonly Stream stream;
        public int PacketSize = 4096;
        public byte FirstStatus;
        byte packetId = 1;

        public TdsStream(Stream stream) { this.stream = stream; }

        public byte[] ReadMessage(out byte type)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            for (var first = true; ; first = false)
            {
                if (!ReadExact(header)) return null;
                type = header[0];
                if (first) FirstStatus = header[1];
                var data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExact(data)) return null;
                body.Write(data, 0, data.Length);
                if ((header[1] & 1) != 0) return body.ToArray();
            }
        }

        bool ReadExact(byte[] buffer)
        {
            for (var done = 0; done < buffer.Length;)
            {
                var n = stream.Read(buffer, done, buffer.Length - done);
                if (n <= 0) return false;
                done += n;
            }
            return true;
        }

        public void Send(byte type, byte[] data)
        {
            var chunk = PacketSize - 8;
            var offset = 0;
            do
            {
                var n = Math.Min(chunk, data.Length - offset);
                var last = offset + n >= data.Length;
                var packet = new byte[n + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                // Header bytes 4–5 (SPID) and 7 (window) stay zero here, whereas SQL Server puts
                // the session's SPID in bytes 4–5 of every packet it sends.
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
            stream.Flush();
        }
    }

    enum SqlKind { Int, BigInt, SmallInt, Bit, Float, Decimal, DateTime, Guid, NVarChar }

    /// <summary>A result column: its name and SQL Server type (Length in characters, -1 for max).</summary>
    sealed class Column
    {
        public string Name;
        public SqlKind Kind;
        public int Length;
        public byte Precision, Scale;

        public Column(string name, SqlKind kind, int length = 0, byte precision = 0, byte scale = 0)
        {
            Name = name; Kind = kind; Length = length; Precision = precision; Scale = scale;
        }
    }

    /// <summary>The TYPE_INFO of a parameter or bulk-load column, as the client sent it.</summary>
    sealed class TypeInfo
    {
        public byte Type;
        public int Length;
        public byte Precision, Scale;
        public bool Plp;
    }

    /// <summary>Builds a response message out of tokens.</summary>
    sealed class TokenWriter
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        readonly MemoryStream ms = new MemoryStream();
        readonly BinaryWriter w;

        public TokenWriter() { w = new BinaryWriter(ms, Encoding.Unicode); }

        public byte[] ToArray() { return ms.ToArray(); }
        public long Length { get { return ms.Length; } }
        public void Byte(byte b) { w.Write(b); }
        public void UShort(int v) { w.Write((ushort)v); }
        public void Int(int v) { w.Write(v); }
        public void Bytes(byte[] b) { w.Write(b); }
        public void BVarChar(string s) { s = s ?? ""; w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { s = s ?? ""; w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

        /// <summary>ENVCHANGE with string values (database, language, packet size).</summary>
        public void EnvChange(byte type, string newValue, string oldValue)
        {
            var body = new TokenWriter();
            body.Byte(type); body.BVarChar(newValue); body.BVarChar(oldValue);
            EnvChangeToken(body.ToArray());
        }

        /// <summary>ENVCHANGE with binary values (collation, transaction descriptors).</summary>
        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            var body = new TokenWriter();
            body.Byte(type);
            body.Byte((byte)newValue.Length); body.Bytes(newValue);
            body.Byte((byte)oldValue.Length); body.Bytes(oldValue);
            EnvChangeToken(body.ToArray());
        }

        void EnvChangeToken(byte[] body) { Byte(0xE3); UShort(body.Length); Bytes(body); }

        public void LoginAck(uint tdsVersion)
        {
            var body = new TokenWriter();
            body.Byte(1);
            body.Bytes(new[] { (byte)(tdsVersion >> 24), (byte)(tdsVersion >> 16), (byte)(tdsVersion >> 8), (byte)tdsVersion });
            // The program name and version in this acknowledgement are fixed, unlike a real
            // server, which reports its own name and build.
            body.BVarChar("Microsoft SQL Server");
            body.Bytes(new byte[] { 13, 0, 0x06, 0x40 }); // 13.0.1600
            Byte(0xAD); UShort((int)body.Length); Bytes(body.ToArray());
        }

        public void Error(int number, string message, byte severity = 16, byte token = 0xAA)
        {
            var body = new TokenWriter();
            body.Int(number); body.Byte(1); body.Byte(severity);
            // State is always 1, the server name is fixed, the procedure name is empty and the
            // line number is always 1, whereas SQL Server fills these in from the statement that
            // raised the message.
            body.UsVarChar(message); body.BVarChar("SqlServerStandIn"); body.BVarChar(""); body.Int(1);
            Byte(token); UShort((int)body.Length); Bytes(body.ToArray());
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF). Status: 1 more, 2 error, 0x10 count, 0x20 attention.</summary>
        public void Done(byte token, int status, int curCmd, long count)
        {
            Byte(token); UShort(status); UShort(curCmd); w.Write(count);
        }

        public void ReturnStatus(int value) { Byte(0x79); Int(value); }

        public void ColMetadata(IList<Column> columns)
        {
            Byte(0x81); UShort(columns.Count);
            foreach (var c in columns)
            {
                // Every column goes out with user type 0 and marked nullable, whatever its data,
                // whereas SQL Server reports each column's real nullability.
                Int(0); UShort(0x09); // nullable, updatability unknown
                switch (c.Kind)
                {
                    case SqlKind.Int: Byte(0x26); Byte(4); break;
                    case SqlKind.BigInt: Byte(0x26); Byte(8); break;
                    case SqlKind.SmallInt: Byte(0x26); Byte(2); break;
                    case SqlKind.Bit: Byte(0x68); Byte(1); break;
                    case SqlKind.Float: Byte(0x6D); Byte(8); break;
                    // Decimal columns always declare the 17-byte maximum, and values are always
                    // written with 17 bytes, whereas SQL Server sizes both by precision (5, 9, 13
                    // or 17 bytes).
                    case SqlKind.Decimal: Byte(0x6A); Byte(17); Byte(c.Precision); Byte(c.Scale); break;
                    case SqlKind.DateTime: Byte(0x6F); Byte(8); break;
                    case SqlKind.Guid: Byte(0x24); Byte(16); break;
                    default: Byte(0xE7); UShort(c.Length < 0 ? 0xFFFF : c.Length * 2); Bytes(Collation); break;
                }
                BVarChar(c.Name);
            }
        }

        public void Row(IList<Column> columns, object[] values)
        {
            Byte(0xD1);
            for (var i = 0; i < columns.Count; i++) Value(columns[i], values[i]);
        }

        void Value(Column c, object v)
        {
            var isNull = v == null || v is DBNull;
            var ci = CultureInfo.InvariantCulture;
            switch (c.Kind)
            {
                case SqlKind.Int: if (isNull) Byte(0); else { Byte(4); Int(Convert.ToInt32(v, ci)); } return;
                case SqlKind.BigInt: if (isNull) Byte(0); else { Byte(8); w.Write(Convert.ToInt64(v, ci)); } return;
                case SqlKind.SmallInt: if (isNull) Byte(0); else { Byte(2); w.Write(Convert.ToInt16(v, ci)); } return;
                case SqlKind.Bit: if (isNull) Byte(0); else { Byte(1); Byte((byte)(Convert.ToBoolean(v, ci) ? 1 : 0)); } return;
                case SqlKind.Float: if (isNull) Byte(0); else { Byte(8); w.Write(Convert.ToDouble(v, ci)); } return;
                case SqlKind.Guid: if (isNull) Byte(0); else { Byte(16); Bytes(((Guid)v).ToByteArray()); } return;
                case SqlKind.DateTime:
                    if (isNull) { Byte(0); return; }
                    var dt = v is DateTimeOffset ? ((DateTimeOffset)v).UtcDateTime : Convert.ToDateTime(v, ci);
                    var days = (int)Math.Floor((dt - Epoch).TotalDays);
                    var ticks = (long)Math.Round((dt - Epoch.AddDays(days)).Ticks / (TimeSpan.TicksPerSecond / 300.0));
                    if (ticks >= 300L * 86400) { days++; ticks = 0; }
                    Byte(8); Int(days); Int((int)ticks);
                    return;
                case SqlKind.Decimal:
                    if (isNull) { Byte(0); return; }
                    var d = Math.Round(Convert.ToDecimal(v, ci), c.Scale);
                    var bits = decimal.GetBits(d);
                    var mantissa = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                    mantissa *= BigInteger.Pow(10, c.Scale - ((bits[3] >> 16) & 0xFF));
                    var raw = new byte[16];
                    var mb = mantissa.ToByteArray();
                    Buffer.BlockCopy(mb, 0, raw, 0, Math.Min(mb.Length, 16));
                    Byte(17); Byte((byte)(d < 0 ? 0 : 1)); Bytes(raw);
                    return;
                default:
                    var s = isNull ? null : v as string ?? Convert.ToString(v, ci);
                    if (c.Length >= 0)
                    {
                        if (s == null) UShort(0xFFFF);
                        else { var b = Encoding.Unicode.GetBytes(s); UShort(b.Length); Bytes(b); }
                        return;
                    }
                    if (s == null) { w.Write(ulong.MaxValue); return; }
                    var bytes = Encoding.Unicode.GetBytes(s);
                    w.Write((ulong)bytes.Length);
                    if (bytes.Length > 0) { Int(bytes.Length); Bytes(bytes); }
                    Int(0);
                    return;
            }
        }
    }

    /// <summary>Reads the client's TYPE_INFO and values (RPC parameters, bulk-load rows).</summary>
    static class TdsValues
    {
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        public static string UsVarChar(BinaryReader r) { return Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2)); }
        public static string BVarChar(BinaryReader r) { return Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)); }

        public static TypeInfo ReadTypeInfo(BinaryReader r)
        {
            var t = new TypeInfo { Type = r.ReadByte() };
            switch (t.Type)
            {
                case 0x30: case 0x32: t.Length = 1; break;                     // tinyint, bit
                case 0x34: t.Length = 2; break;                                // smallint
                case 0x38: case 0x3B: case 0x3A: t.Length = 4; break;          // int, real, smalldatetime
                case 0x7F: case 0x3E: case 0x3D: t.Length = 8; break;          // bigint, float, datetime
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E:
                    t.Length = r.ReadByte(); break;
                case 0x6A: case 0x6C:
                    t.Length = r.ReadByte(); t.Precision = r.ReadByte(); t.Scale = r.ReadByte(); break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                    t.Length = r.ReadUInt16(); r.ReadBytes(5); t.Plp = t.Length == 0xFFFF; break;
                case 0xA5: case 0xAD:
                    t.Length = r.ReadUInt16(); t.Plp = t.Length == 0xFFFF; break;
                default:
                    // Types not listed above, such as date, time, datetime2, datetimeoffset, xml
                    // and sql_variant, end up here and throw, whereas SQL Server accepts them as
                    // parameter and bulk-load types.
                    throw new NotSupportedException("TDS type 0x" + t.Type.ToString("X2") + " is not supported by the stand-in");
            }
            return t;
        }

        public static object ReadValue(BinaryReader r, TypeInfo t)
        {
            var len = t.Length;
            switch (t.Type)
            {
                case 0x30: return (short)r.ReadByte();
                case 0x32: return r.ReadByte() != 0;
                case 0x34: return r.ReadInt16();
                case 0x38: return r.ReadInt32();
                case 0x7F: return r.ReadInt64();
                case 0x3B: return (double)r.ReadSingle();
                case 0x3E: return r.ReadDouble();
                case 0x3D: return DateTime8(r);
                case 0x3A: return Epoch.AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
            }
            if (t.Plp) return ReadPlp(r, t.Type);
            if (t.Type >= 0xA5)
            {
                len = r.ReadUInt16();
                if (len == 0xFFFF) return DBNull.Value;
                var b = r.ReadBytes(len);
                if (t.Type == 0xE7 || t.Type == 0xEF) return Encoding.Unicode.GetString(b);
                if (t.Type == 0xA7 || t.Type == 0xAF) return Encoding.Latin1.GetString(b);
                return b;
            }
            len = r.ReadByte();
            if (len == 0) return DBNull.Value;
            switch (t.Type)
            {
                case 0x26: return len == 1 ? (short)r.ReadByte() : len == 2 ? r.ReadInt16() : len == 4 ? r.ReadInt32() : (object)r.ReadInt64();
                case 0x68: return r.ReadByte() != 0;
                case 0x6D: return len == 4 ? r.ReadSingle() : r.ReadDouble();
                case 0x24: return new Guid(r.ReadBytes(16));
                case 0x6F: return len == 4 ? Epoch.AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16()) : DateTime8(r);
                case 0x6E: return len == 4 ? r.ReadInt32() / 10000m : (((long)r.ReadInt32() << 32) | r.ReadUInt32()) / 10000m;
                default: // decimal / numeric
                    var positive = r.ReadByte() == 1;
                    var magnitude = new BigInteger(r.ReadBytes(len - 1), isUnsigned: true);
                    var text = BigInteger.Abs(magnitude).ToString().PadLeft(t.Scale + 1, '0');
                    if (t.Scale > 0) text = text.Insert(text.Length - t.Scale, ".");
                    var value = decimal.Parse(text, CultureInfo.InvariantCulture);
                    return positive ? value : -value;
            }
        }

        static DateTime DateTime8(BinaryReader r)
        {
            var days = r.ReadInt32();
            var ticks = r.ReadUInt32();
            return Epoch.AddDays(days).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0)));
        }

        static object ReadPlp(BinaryReader r, byte type)
        {
            var total = r.ReadUInt64();
            if (total == ulong.MaxValue) return DBNull.Value;
            var data = new MemoryStream();
            for (var chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32()) data.Write(r.ReadBytes((int)chunk));
            var bytes = data.ToArray();
            if (type == 0xE7 || type == 0xEF) return Encoding.Unicode.GetString(bytes);
            if (type == 0xA7 || type == 0xAF) return Encoding.Latin1.GetString(bytes);
            return bytes;
        }
    }
}
