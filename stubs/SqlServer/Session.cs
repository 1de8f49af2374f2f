// SQL Server stand-in: one client connection of SQL Server, as System.Data.SqlClient sees it (PRELOGIN,
// LOGIN7, SQL batches, sp_executesql RPCs, transaction-manager requests and the bulk load after
// "insert bulk"), carried out on one PostgreSQL session in the database named after the login database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    sealed class Session
    {
        const int More = 0x01, Error = 0x02, Count = 0x10;
        const int CmdSelect = 0xC1;
        static int nextId;
        readonly TcpClient client;
        readonly TdsStream io;
        readonly string pgBase;
        readonly bool verbose;
        readonly int id = System.Threading.Interlocked.Increment(ref nextId);
        NpgsqlConnection pg;
        NpgsqlTransaction tx;
        long txId;
        bool fmtOnly;
        (string Schema, string Name) bulkTable;

        public Session(TcpClient client, string pgBase, bool verbose)
        {
            this.client = client;
            this.pgBase = pgBase;
            this.verbose = verbose;
            io = new TdsStream(client.GetStream());
        }

        void Log(string text) { Console.WriteLine("[" + id + "] " + text); }

        public void Run()
        {
            try
            {
                byte type;
                for (var data = io.ReadMessage(out type); data != null; data = io.ReadMessage(out type))
                {
                    if ((io.FirstStatus & 0x08) != 0) Reset();
                    var w = new TokenWriter();
                    try
                    {
                        switch (type)
                        {
                            case 0x12: io.Send(0x04, PreLogin()); continue;
                            case 0x10: Login(data, w); break;
                            case 0x01: Batch(Encoding.Unicode.GetString(data, Headers(data), data.Length - Headers(data)), w); break;
                            case 0x03: Rpc(data, w); break;
                            case 0x0E: TransactionRequest(data, w); break;
                            case 0x07: BulkLoad(data, w); break;
                            case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
                            default: throw new NotSupportedException("TDS message type " + type + " is not supported by the stand-in");
                        }
                    }
                    catch (Exception e)
                    {
                        w = new TokenWriter();
                        WriteError(w, e);
                        w.Done(0xFD, Error, 0, 0);
                    }
                    io.Send(0x04, w.ToArray());
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException) { }
            catch (Exception e) { Log("connection failed: " + e); }
            finally
            {
                pg?.Dispose();
                client.Dispose();
            }
        }

        /// <summary>RESETCONNECTION: a pooled connection is reused; its transaction and SET options end.</summary>
        void Reset()
        {
            if (tx != null) { tx.Rollback(); tx = null; }
            // FMTONLY is the only SET option kept, so it is the only one reset. SQL Server's reset
            // also drops temporary tables and restores the login database and every other option.
            fmtOnly = false;
        }

        /// <summary>ALL_HEADERS before a batch, RPC or transaction request: their length.</summary>
        static int Headers(byte[] data)
        {
            var total = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;
            return total >= 4 && total <= data.Length && data.Length >= 8 && BitConverter.ToInt32(data, 4) <= total ? total : 0;
        }

        static byte[] PreLogin()
        {
            var options = new List<(byte, byte[])>
            {
                (0, new byte[] { 13, 0, 0x06, 0x40, 0, 0 }), // version 13.0.1600
                (1, new byte[] { 2 }),                        // encryption not supported
                (2, new byte[] { 0 }),
                (3, new byte[0]),
                (4, new byte[] { 0 }),
            };
            var body = new MemoryStream();
            var offset = options.Count * 5 + 1;
            foreach (var (token, value) in options)
            {
                body.Write(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)(value.Length >> 8), (byte)value.Length });
                offset += value.Length;
            }
            body.WriteByte(0xFF);
            foreach (var (_, value) in options) body.Write(value);
            return body.ToArray();
        }

        void Login(byte[] data, TokenWriter w)
        {
            var tdsVersion = BitConverter.ToUInt32(data, 4);
            var packetSize = BitConverter.ToInt32(data, 8);
            Func<int, string> field = at => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
            // The password in the LOGIN7 record is never read, so any user and password are
            // accepted, while SQL Server checks them.
            var user = field(40);
            var app = field(48);
            var database = field(68);
            if (string.IsNullOrEmpty(database)) database = "master";
            Log("login: user '" + user + "', database '" + database + "', application '" + app + "'");

            var pgDatabase = database.ToLowerInvariant();
            Program.EnsureDatabase(pgBase, pgDatabase);
            pg = new NpgsqlConnection(Program.ConnectionString(pgBase, pgDatabase));
            pg.Open();

            if (packetSize < 512 || packetSize > 32767) packetSize = 4096;
            io.PacketSize = packetSize;
            var version = tdsVersion >= 0x74000004 ? 0x74000004 : tdsVersion;
            w.EnvChange(1, database, "master");
            w.EnvChange(7, TokenWriter.Collation, new byte[0]);
            w.EnvChange(2, "us_english", "");
            w.LoginAck(version);
            w.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            w.Done(0xFD, 0, 0, 0);
        }

        void Batch(string text, TokenWriter w)
        {
            if (verbose) Log("batch: " + text);
            var bulk = Regex.Match(text, @"^\s*select @@trancount;\s*SET FMTONLY ON select \* from (.+?)\s+SET FMTONLY OFF", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (bulk.Success) { BulkMetadata(bulk.Groups[1].Value, w); return; }
            Statements(text, null, w, 0xFD);
            w.Done(0xFD, 0, 0, 0);
        }

        /// <summary>Runs each statement of a batch; on the first error writes ERROR and stops.</summary>
        void Statements(string text, Dictionary<string, object> parameters, TokenWriter w, byte doneToken)
        {
            foreach (var statement in Translator.Split(text))
            {
                try
                {
                    Statement(statement, parameters, w, doneToken);
                }
                catch (Exception e)
                {
                    // Every error ends the rest of the batch here. SQL Server ends only the
                    // failing statement for many errors, such as a primary key violation, and then
                    // runs the remaining statements.
                    WriteError(w, e);
                    w.Done(doneToken, Error | More, 0, 0);
                    return;
                }
            }
        }

        void WriteError(TokenWriter w, Exception e)
        {
            var pgError = e as PostgresException;
            // Any failure not mapped below reaches the client as error 50000. SQL Server keeps
            // that number for user messages from RAISERROR, so a test of SqlException.Number for
            // other errors will not match.
            var number = 50000;
            var message = e.Message;
            if (pgError != null)
            {
                message = pgError.MessageText;
                switch (pgError.SqlState)
                {
                    case "42P01": number = 208; message = "Invalid object name: " + message; break;
                    case "42703": number = 207; message = "Invalid column name: " + message; break;
                    case "23505": number = 2627; message = "Violation of PRIMARY KEY constraint: " + message + " " + pgError.Detail; break;
                    case "42P07": number = 2714; message = "There is already an object named: " + message; break;
                }
            }
            Log("error " + number + ": " + message);
            w.Error(number, message);
        }

        void Statement(List<Tok> toks, Dictionary<string, object> parameters, TokenWriter w, byte doneToken)
        {
            var words = toks.Where(t => t.Kind != T.Space).ToList();
            if (words[0].Is("set"))
            {
                // Any SET statement other than FMTONLY is accepted and has no effect: for example,
                // NOCOUNT still leaves counts in DONE and an isolation level is not applied, while
                // SQL Server applies them.
                if (words.Count > 2 && words[1].Is("fmtonly")) fmtOnly = words[2].Is("on");
                w.Done(doneToken, More, 0, 0);
                return;
            }
            if (words[0].Is("select") && words.Count == 2 && words[1].Text.Equals("@@trancount", StringComparison.OrdinalIgnoreCase))
            {
                Result(w, doneToken, new[] { new Column("", SqlKind.Int) }, new[] { new object[] { tx != null ? 1 : 0 } });
                return;
            }
            if (words[0].Is("insert") && words.Count > 1 && words[1].Is("bulk"))
            {
                var r = Translator.TableRefs(toks)[0];
                bulkTable = (r.Schema, r.Name);
                w.Done(doneToken, More, 0, 0);
                return;
            }
            var tables = Catalog(Translator.TableRefs(toks).Select(r => r.Name));
            var ddl = Translator.Ddl(toks, tables);
            var query = ddl == null ? Translator.Query(toks, tables) : new Translation { Sql = ddl };
            if (verbose) Log("pg: " + query.Sql);
            using (var cmd = new NpgsqlCommand(query.Sql, pg))
            {
                foreach (var name in query.Parameters)
                {
                    object value;
                    if (parameters == null || !parameters.TryGetValue(name, out value))
                        throw new InvalidOperationException("Must declare the scalar variable \"@" + name + "\".");
                    cmd.Parameters.Add(Parameter(value));
                }
                Guarded(() =>
                {
                    // With FMTONLY on, only a SELECT is limited to its schema, and other
                    // statements still run and change data. SQL Server returns metadata only and
                    // changes nothing.
                    var schemaOnly = fmtOnly && words[0].Is("select");
                    using (var reader = cmd.ExecuteReader(schemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default))
                    {
                        if (reader.FieldCount == 0)
                        {
                            var verb = words[0].Text.ToLowerInvariant();
                            var curCmd = verb == "insert" ? 0xC3 : verb == "delete" ? 0xC4 : verb == "update" ? 0xC5 : 0xC6;
                            var affected = reader.RecordsAffected;
                            w.Done(doneToken, More | (curCmd != 0xC6 && affected >= 0 ? Count : 0), curCmd, Math.Max(affected, 0));
                            return;
                        }
                        var columns = Enumerable.Range(0, reader.FieldCount).Select(i => ColumnOf(reader.GetName(i), reader.GetDataTypeName(i))).ToArray();
                        Result(w, doneToken, columns, Rows(reader));
                    }
                });
            }
        }

        static IEnumerable<object[]> Rows(NpgsqlDataReader reader)
        {
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                yield return values;
            }
        }

        void Result(TokenWriter w, byte doneToken, IList<Column> columns, IEnumerable<object[]> rows)
        {
            w.ColMetadata(columns);
            long n = 0;
            foreach (var row in rows) { w.Row(columns, row); n++; }
            w.Done(doneToken, More | Count, CmdSelect, n);
        }

        /// <summary>The SQL Server type of a PostgreSQL result column (Npgsql's type name with facets).</summary>
        static Column ColumnOf(string name, string pgType)
        {
            if (name == "?column?") name = ""; // an unnamed expression
            var m = Regex.Match(pgType, @"\((\d+)(?:,\s*(\d+))?\)");
            var a = m.Success ? int.Parse(m.Groups[1].Value) : -1;
            var b = m.Success && m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            if (pgType == "integer") return new Column(name, SqlKind.Int);
            if (pgType == "bigint") return new Column(name, SqlKind.BigInt);
            if (pgType == "smallint") return new Column(name, SqlKind.SmallInt);
            if (pgType == "boolean") return new Column(name, SqlKind.Bit);
            if (pgType == "double precision" || pgType == "real") return new Column(name, SqlKind.Float);
            if (pgType.StartsWith("numeric")) return m.Success ? new Column(name, SqlKind.Decimal, 17, (byte)a, (byte)b) : new Column(name, SqlKind.Decimal, 17, 38, 8);
            if (pgType.StartsWith("timestamp") || pgType == "date") return new Column(name, SqlKind.DateTime);
            if (pgType == "uuid") return new Column(name, SqlKind.Guid);
            if (pgType.StartsWith("character") && a > 0 && a <= 4000) return new Column(name, SqlKind.NVarChar, a);
            // Types not listed above, such as bytea, text, time or json, reach the client as
            // nvarchar(max), and a date column arrives as datetime. SQL Server would describe each
            // column by its own type.
            return new Column(name, SqlKind.NVarChar, -1);
        }

        static NpgsqlParameter Parameter(object value)
        {
            if (value is string || value is DBNull) return new NpgsqlParameter { Value = value, NpgsqlDbType = NpgsqlDbType.Unknown };
            if (value is DateTime) return new NpgsqlParameter { Value = DateTime.SpecifyKind((DateTime)value, DateTimeKind.Unspecified), NpgsqlDbType = NpgsqlDbType.Timestamp };
            return new NpgsqlParameter { Value = value };
        }

        /// <summary>Inside a transaction a failed statement leaves the transaction usable, as in SQL Server.</summary>
        void Guarded(Action action)
        {
            if (tx == null) { action(); return; }
            tx.Save("tds");
            try { action(); }
            catch { tx.Rollback("tds"); throw; }
            tx.Release("tds");
        }

        /// <summary>The tables (of any schema) with one of these names, without regard to case, and their columns.</summary>
        List<TableInfo> Catalog(IEnumerable<string> names)
        {
            var list = names.Where(n => !string.IsNullOrEmpty(n)).Select(n => n.ToLowerInvariant()).Distinct().ToArray();
            var tables = new List<TableInfo>();
            if (list.Length == 0) return tables;
            using (var cmd = new NpgsqlCommand(@"SELECT n.nspname, c.relname, a.attname, format_type(a.atttypid, a.atttypmod)
                FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace JOIN pg_attribute a ON a.attrelid = c.oid
                WHERE c.relkind IN ('r', 'v', 'p', 'm', 'f') AND a.attnum > 0 AND NOT a.attisdropped AND lower(c.relname) = ANY($1)
                ORDER BY n.nspname, c.relname, a.attnum", pg))
            {
                cmd.Parameters.Add(new NpgsqlParameter { Value = list });
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var t = tables.LastOrDefault();
                        if (t == null || t.Schema != reader.GetString(0) || t.Name != reader.GetString(1))
                            tables.Add(t = new TableInfo { Schema = reader.GetString(0), Name = reader.GetString(1) });
                        t.Columns.Add(new KeyValuePair<string, string>(reader.GetString(2), reader.GetString(3)));
                    }
                }
            }
            return tables;
        }

        void Rpc(byte[] data, TokenWriter w)
        {
            var r = new BinaryReader(new MemoryStream(data, Headers(data), data.Length - Headers(data)));
            var nameLength = r.ReadUInt16();
            var proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "procedure id") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var name = TdsValues.BVarChar(r);
                // The parameter's status flags are skipped, so an output parameter is never sent
                // back in a RETURNVALUE token as SQL Server would send it.
                r.ReadByte();
                var type = TdsValues.ReadTypeInfo(r);
                values.Add(new KeyValuePair<string, object>(name.TrimStart('@').ToLowerInvariant(), TdsValues.ReadValue(r, type)));
                if (r.BaseStream.Position < r.BaseStream.Length)
                {
                    var next = r.ReadByte();
                    if (next == 0x80 || next == 0xFF) break; // a second RPC of the batch: not sent by SqlCommand
                    r.BaseStream.Position--;
                }
            }
            // Only sp_executesql runs. Any other procedure, named or by id, gets this error, which
            // SQL Server gives only for a procedure that does not exist.
            if (!proc.TrimStart('[').StartsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
                throw new NotSupportedException("Could not find stored procedure '" + proc + "'.");
            var sql = values[0].Value as string;
            var parameters = new Dictionary<string, object>();
            foreach (var v in values.Skip(2)) parameters[v.Key] = v.Value;
            if (verbose) Log("rpc: " + sql + " | " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)));
            Statements(sql, parameters, w, 0xFF);
            w.ReturnStatus(0);
            w.Done(0xFE, 0, 0, 0);
        }

        void TransactionRequest(byte[] data, TokenWriter w)
        {
            var r = new BinaryReader(new MemoryStream(data, Headers(data), data.Length - Headers(data)));
            var request = r.ReadUInt16();
            // Only begin (5), commit (7) and rollback (8) are served. A savepoint request such as
            // SqlTransaction.Save sends (9), and the distributed-transaction requests, fail here,
            // while SQL Server carries them out.
            if (request == 5) Begin(w);
            else if (request == 7 || request == 8)
            {
                // The transaction name is read and dropped, so a rollback always ends the whole
                // transaction. SQL Server, given a savepoint name, rolls back only to that
                // savepoint.
                TdsValues.BVarChar(r);
                var flags = r.BaseStream.Position < r.BaseStream.Length ? r.ReadByte() : 0;
                if (tx == null) throw new InvalidOperationException("The " + (request == 7 ? "COMMIT" : "ROLLBACK") + " TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                if (request == 7) tx.Commit(); else tx.Rollback();
                tx = null;
                if (verbose) Log(request == 7 ? "commit" : "rollback");
                w.EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], BitConverter.GetBytes(txId));
                if ((flags & 1) != 0) Begin(w);
            }
            else throw new NotSupportedException("Transaction request " + request + " is not supported by the stand-in");
            w.Done(0xFD, 0, 0, 0);
        }

        void Begin(TokenWriter w)
        {
            if (tx != null) throw new InvalidOperationException("A transaction is already open on this connection.");
            // The isolation level in the begin request is not read, so PostgreSQL's default level
            // applies, while SQL Server would use the level asked for.
            tx = pg.BeginTransaction();
            txId++;
            if (verbose) Log("begin transaction");
            w.EnvChange(8, BitConverter.GetBytes(txId), new byte[0]);
        }

        /// <summary>What SqlBulkCopy asks first: @@trancount, the table's columns, their collations.</summary>
        void BulkMetadata(string table, TokenWriter w)
        {
            var toks = Translator.Tokenize("select * from " + table);
            var refs = Translator.TableRefs(toks);
            var tables = Catalog(refs.Select(r => r.Name));
            Column[] columns;
            using (var cmd = new NpgsqlCommand(Translator.Query(toks, tables).Sql + " LIMIT 0", pg))
            {
                using (var reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
                    columns = Enumerable.Range(0, reader.FieldCount).Select(i => ColumnOf(reader.GetName(i), reader.GetDataTypeName(i))).ToArray();
            }
            Result(w, 0xFD, new[] { new Column("", SqlKind.Int) }, new[] { new object[] { tx != null ? 1 : 0 } });
            Result(w, 0xFD, columns, new object[0][]);
            var collations = new[]
            {
                new Column("colid", SqlKind.Int), new Column("name", SqlKind.NVarChar, 128),
                new Column("tds_collation", SqlKind.NVarChar, 5), new Column("collation_name", SqlKind.NVarChar, 128),
            };
            Result(w, 0xFD, collations, columns.Select((c, i) => new object[] { i + 1, c.Name, null, null }));
            w.Done(0xFD, 0, 0, 0);
        }

        /// <summary>The rows after "insert bulk": COLMETADATA, ROW tokens, DONE; copied into the table with COPY.</summary>
        void BulkLoad(byte[] data, TokenWriter w)
        {
            var r = new BinaryReader(new MemoryStream(data));
            if (r.ReadByte() != 0x81) throw new NotSupportedException("bulk load without COLMETADATA");
            var types = new List<TypeInfo>();
            var names = new List<string>();
            for (int i = 0, n = r.ReadUInt16(); i < n; i++)
            {
                r.ReadUInt32(); r.ReadUInt16();
                types.Add(TdsValues.ReadTypeInfo(r));
                names.Add(TdsValues.BVarChar(r));
            }
            var rows = new List<object[]>();
            for (var token = r.ReadByte(); token == 0xD1; token = r.ReadByte())
                rows.Add(types.Select(t => TdsValues.ReadValue(r, t)).ToArray());

            var table = Catalog(new[] { bulkTable.Name }).FirstOrDefault(t => t.Schema == Translator.Schema(bulkTable.Schema));
            if (table == null) throw new InvalidOperationException("Invalid object name '" + bulkTable.Name + "'.");
            var columns = names.Select(n => table.Columns.Select(c => c.Key).FirstOrDefault(c => string.Equals(c, n, StringComparison.OrdinalIgnoreCase)) ?? n);
            var copy = "COPY " + (table.Schema == "public" ? "" : Translator.Quote(table.Schema) + ".") + Translator.Quote(table.Name)
                + " (" + string.Join(", ", columns.Select(Translator.Quote)) + ") FROM STDIN";
            if (verbose) Log("pg: " + copy + " (" + rows.Count + " rows)");
            Guarded(() =>
            {
                using (var writer = pg.BeginTextImport(copy))
                {
                    foreach (var row in rows) writer.Write(string.Join("\t", row.Select(CopyText)) + "\n");
                }
            });
            w.Done(0xFD, Count, 0xC3, rows.Count);
        }

        static string CopyText(object v)
        {
            var ci = CultureInfo.InvariantCulture;
            if (v == null || v is DBNull) return "\\N";
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", ci);
            if (v is bool) return (bool)v ? "t" : "f";
            if (v is double) return ((double)v).ToString("R", ci);
            if (v is float) return ((float)v).ToString("R", ci);
            if (v is byte[]) return "\\\\x" + Convert.ToHexString((byte[])v);
            var s = Convert.ToString(v, ci);
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }
    }
}
