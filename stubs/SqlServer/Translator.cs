// SQL Server stand-in: turns the T-SQL that this project sends to SQL Server into PostgreSQL, with SQL
// Server's meaning: names bracketed or bare match tables and columns without regard to case and keep the
// case they were created with, [dbo] is the default schema, LIKE ignores case, COUNT answers int,
// TOP n, N'' literals, table hints, and the DDL types of SQL Server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    enum T { Word, Quoted, Str, Num, Param, Sym, Space }

    sealed class Tok
    {
        public T Kind;
        public string Text;
        public Tok(T kind, string text) { Kind = kind; Text = text; }
        public bool Is(string word) { return (Kind == T.Word || Kind == T.Sym) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }
        public bool IsName { get { return Kind == T.Word || Kind == T.Quoted; } }
        public override string ToString() { return Text; }
    }

    /// <summary>A PostgreSQL table with its columns (name → PostgreSQL type).</summary>
    sealed class TableInfo
    {
        public string Schema, Name;
        public List<KeyValuePair<string, string>> Columns = new List<KeyValuePair<string, string>>();
    }

    sealed class Translation
    {
        public string Sql;
        public List<string> Parameters = new List<string>(); // T-SQL parameter names (lowercase, no @) for $1, $2..
    }

    static class Translator
    {
        static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "select", "from", "where", "and", "or", "not", "null", "is", "in", "as", "on", "join", "inner", "left",
            "right", "outer", "full", "cross", "order", "by", "group", "having", "asc", "desc", "distinct", "top",
            "like", "insert", "into", "values", "update", "set", "delete", "exists", "between", "case", "when",
            "then", "else", "end", "union", "all", "with", "count", "sum", "min", "max", "avg", "cast", "coalesce",
            "true", "false", "table", "truncate", "offset", "rows", "fetch", "next", "only",
        };
        static readonly HashSet<string> TableHints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "nolock", "readuncommitted", "readcommitted", "rowlock", "updlock", "holdlock", "readpast", "tablock", "tablockx", "paglock",
        };

        public static List<Tok> Tokenize(string s)
        {
            var list = new List<Tok>();
            var i = 0;
            while (i < s.Length)
            {
                var c = s[i];
                var start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                    list.Add(new Tok(T.Space, s.Substring(start, i - start)));
                }
                else if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
                {
                    while (i < s.Length && s[i] != '\n') i++;
                    list.Add(new Tok(T.Space, " "));
                }
                else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    var end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? s.Length : end + 2;
                    list.Add(new Tok(T.Space, " "));
                }
                else if (c == '[' || c == '"')
                {
                    var close = c == '[' ? ']' : '"';
                    var sb = new StringBuilder();
                    for (i++; i < s.Length; i++)
                    {
                        if (s[i] == close) { if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i++; } else { i++; break; } }
                        else sb.Append(s[i]);
                    }
                    list.Add(new Tok(T.Quoted, sb.ToString()));
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    var sb = new StringBuilder();
                    for (i++; i < s.Length; i++)
                    {
                        if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i++; } else { i++; break; } }
                        else sb.Append(s[i]);
                    }
                    list.Add(new Tok(T.Str, sb.ToString()));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    list.Add(new Tok(T.Num, s.Substring(start, i - start)));
                }
                else if (c == '@' && i + 1 < s.Length && s[i + 1] != '@')
                {
                    for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_'); i++) { }
                    list.Add(new Tok(T.Param, s.Substring(start + 1, i - start - 1)));
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '@' || s[i] == '$'); i++) { }
                    list.Add(new Tok(T.Word, s.Substring(start, i - start)));
                }
                else
                {
                    var two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                    var len = two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "::" || two == "||" ? 2 : 1;
                    list.Add(new Tok(T.Sym, s.Substring(i, len)));
                    i += len;
                }
            }
            return list;
        }

        /// <summary>Splits a batch into statements at top-level semicolons and GO lines.</summary>
        public static List<List<Tok>> Split(string batch)
        {
            var result = new List<List<Tok>>();
            foreach (var part in Regex.Split(batch, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                var current = new List<Tok>();
                foreach (var t in Tokenize(part))
                {
                    if (t.Kind == T.Sym && t.Text == ";") { Add(result, current); current = new List<Tok>(); }
                    else current.Add(t);
                }
                Add(result, current);
            }
            return result;
        }

        static void Add(List<List<Tok>> result, List<Tok> statement)
        {
            var trimmed = statement.SkipWhile(t => t.Kind == T.Space).ToList();
            while (trimmed.Count > 0 && trimmed[trimmed.Count - 1].Kind == T.Space) trimmed.RemoveAt(trimmed.Count - 1);
            if (trimmed.Count > 0) result.Add(trimmed);
        }

        public static string Quote(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }

        static string Literal(string s) { return "'" + s.Replace("'", "''") + "'"; }

        /// <summary>The PostgreSQL schema of a T-SQL schema name: dbo (or none) is public.</summary>
        public static string Schema(string schema)
        {
            return string.IsNullOrEmpty(schema) || schema.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? "public" : schema.ToLowerInvariant();
        }

        /// <summary>Table names referenced by the statement (after FROM, JOIN, INTO, UPDATE, TABLE), with their spans.</summary>
        public static List<(int Start, int End, string Schema, string Name)> TableRefs(List<Tok> toks)
        {
            var refs = new List<(int, int, string, string)>();
            for (var i = 0; i < toks.Count; i++)
            {
                if (!(toks[i].Is("from") || toks[i].Is("join") || toks[i].Is("into") || toks[i].Is("update") || toks[i].Is("table") || toks[i].Is("bulk"))) continue;
                var j = Next(toks, i);
                if (j >= toks.Count || !toks[j].IsName) continue;
                var parts = new List<string> { toks[j].Text };
                var end = j;
                while (end + 1 < toks.Count && toks[end + 1].Is("."))
                {
                    end++;
                    if (end + 1 < toks.Count && toks[end + 1].IsName) parts.Add(toks[++end].Text);
                    else parts.Add("");
                }
                refs.Add((j, end, parts.Count > 1 ? parts[parts.Count - 2] : null, parts[parts.Count - 1]));
                i = end;
            }
            return refs;
        }

        static int Next(List<Tok> toks, int i)
        {
            for (i++; i < toks.Count && toks[i].Kind == T.Space; i++) { }
            return i;
        }

        static TableInfo Find(List<TableInfo> tables, string schema, string name)
        {
            return tables.FirstOrDefault(t => t.Schema == Schema(schema) && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        static string TableSql(TableInfo t, string schema, string name)
        {
            var s = t != null ? t.Schema : Schema(schema);
            return (s == "public" ? "" : Quote(s) + ".") + Quote(t != null ? t.Name : name);
        }

        /// <summary>SELECT, INSERT, UPDATE, DELETE: names resolved against the catalog of the tables it names.</summary>
        public static Translation Query(List<Tok> toks, List<TableInfo> tables)
        {
            var refs = TableRefs(toks);
            var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in refs)
            {
                var t = Find(tables, r.Schema, r.Name);
                if (t == null) continue;
                foreach (var c in t.Columns) if (!columns.ContainsKey(c.Key)) columns[c.Key] = c.Key;
            }
            var result = new Translation();
            var sb = new StringBuilder();
            string limit = null;
            var countDepths = new Stack<int>();
            var depth = 0;
            for (var i = 0; i < toks.Count; i++)
            {
                var tok = toks[i];
                var ri = refs.FindIndex(x => x.Start == i);
                if (ri >= 0)
                {
                    var r = refs[ri];
                    if (string.Equals(r.Schema, "sys", StringComparison.OrdinalIgnoreCase) && r.Name.Equals("tables", StringComparison.OrdinalIgnoreCase))
                        sb.Append("(SELECT table_name::varchar(128) AS name FROM information_schema.tables WHERE table_schema = 'public' AND table_type = 'BASE TABLE')");
                    else
                        sb.Append(TableSql(Find(tables, r.Schema, r.Name), r.Schema, r.Name));
                    i = r.End;
                    continue;
                }
                var next = Next(toks, i);
                var nextTok = next < toks.Count ? toks[next] : null;
                var prev = i - 1;
                while (prev >= 0 && toks[prev].Kind == T.Space) prev--;
                var afterAs = prev >= 0 && toks[prev].Is("as");
                switch (tok.Kind)
                {
                    case T.Str: sb.Append(Literal(tok.Text)); continue;
                    case T.Param:
                        var name = tok.Text.ToLowerInvariant();
                        if (!result.Parameters.Contains(name)) result.Parameters.Add(name);
                        sb.Append("$" + (result.Parameters.IndexOf(name) + 1));
                        continue;
                    case T.Quoted:
                        sb.Append(Quote(!afterAs && columns.ContainsKey(tok.Text) ? columns[tok.Text] : tok.Text));
                        continue;
                    case T.Sym:
                        if (tok.Text == "(") depth++;
                        sb.Append(tok.Text);
                        if (tok.Text == ")")
                        {
                            if (countDepths.Count > 0 && countDepths.Peek() == depth) { countDepths.Pop(); sb.Append("::int"); }
                            depth--;
                        }
                        continue;
                    case T.Word:
                        if (tok.Is("like")) { sb.Append("ILIKE"); continue; }
                        // SQL Server applies TOP to the SELECT it sits in. Here the last TOP count
                        // seen becomes one LIMIT at the end of the whole statement, and words such
                        // as PERCENT after the count are not handled.
                        if (tok.Is("top") && nextTok != null)
                        {
                            var n = next;
                            if (toks[n].Is("(")) n = Next(toks, n);
                            limit = toks[n].Text;
                            if (Next(toks, n) < toks.Count && toks[Next(toks, n)].Is(")")) n = Next(toks, n);
                            i = n;
                            continue;
                        }
                        if (tok.Is("with") && nextTok != null && nextTok.Is("(") && Next(toks, next) < toks.Count && TableHints.Contains(toks[Next(toks, next)].Text))
                        {
                            while (i < toks.Count && !toks[i].Is(")")) i++;
                            continue;
                        }
                        // In SQL Server, COUNT_BIG answers bigint; here it becomes count cast to
                        // int, the same as COUNT.
                        if ((tok.Is("count") || tok.Is("count_big")) && nextTok != null && nextTok.Is("("))
                        {
                            countDepths.Push(depth + 1);
                            sb.Append("count");
                            continue;
                        }
                        if (!Keywords.Contains(tok.Text) && !afterAs && !(nextTok != null && nextTok.Is("(")) && columns.ContainsKey(tok.Text))
                        {
                            sb.Append(Quote(columns[tok.Text]));
                            continue;
                        }
                        sb.Append(tok.Text);
                        continue;
                    default: sb.Append(tok.Text); continue;
                }
            }
            if (limit != null) sb.Append(" LIMIT " + limit);
            result.Sql = sb.ToString();
            return result;
        }

        /// <summary>The PostgreSQL type for a SQL Server type name and its arguments ("200", "max", "26,8").</summary>
        public static string MapType(string type, string args)
        {
            var max = args != null && args.Trim().Equals("max", StringComparison.OrdinalIgnoreCase);
            switch (type.ToLowerInvariant())
            {
                case "uniqueidentifier": return "uuid";
                case "int": case "integer": return "integer";
                case "bigint": return "bigint";
                // SQL Server's tinyint holds only 0 to 255; smallint also accepts negative values
                // and values up to 32767.
                case "smallint": case "tinyint": return "smallint";
                case "bit": return "boolean";
                // In SQL Server, real is 4-byte single precision; here it becomes double
                // precision, which keeps more digits than SQL Server would.
                case "float": case "real": return "double precision";
                // In SQL Server, datetime2 keeps 7 fractional digits by default; timestamp(3)
                // rounds to milliseconds.
                case "datetime": case "datetime2": case "smalldatetime": return "timestamp(3)";
                case "date": return "date";
                case "decimal": case "numeric": return args == null ? "numeric(18,0)" : "numeric(" + args + ")";
                case "money": return "numeric(19,4)";
                case "nvarchar": case "varchar": case "nchar": case "char":
                    // In a SQL Server column definition, nvarchar, varchar, nchar or char with no
                    // length means length 1; here it becomes text, with no limit.
                    return max || args == null ? "text" : "varchar(" + args + ")";
                case "sysname": return "varchar(128)";
                case "ntext": case "text": case "xml": return "text";
                case "varbinary": case "binary": case "image": return "bytea";
                default: return args == null ? type : type + "(" + args + ")";
            }
        }

        /// <summary>Column definition: name, type [(args)], then NULL / NOT NULL / PRIMARY KEY / IDENTITY / DEFAULT.</summary>
        static string ColumnDef(List<Tok> item, out string columnName, out string pgType)
        {
            var toks = item.Where(t => t.Kind != T.Space).ToList();
            columnName = toks[0].Text;
            var i = 2;
            string args = null;
            if (toks.Count > 2 && toks[2].Is("("))
            {
                var close = toks.FindIndex(2, t => t.Is(")"));
                args = string.Join("", toks.Skip(3).Take(close - 3).Select(t => t.Text));
                i = close + 1;
            }
            pgType = MapType(toks[1].Text, args);
            var sb = new StringBuilder(Quote(columnName) + " " + pgType);
            for (; i < toks.Count; i++)
            {
                var t = toks[i];
                if (t.Is("clustered") || t.Is("nonclustered")) continue;
                if (t.Is("identity"))
                {
                    // In SQL Server, an IDENTITY column rejects explicit values in INSERT unless
                    // IDENTITY_INSERT is on, but GENERATED BY DEFAULT accepts them. The seed and
                    // increment in parentheses are skipped, so numbering starts at 1 and steps by
                    // 1.
                    sb.Append(" GENERATED BY DEFAULT AS IDENTITY");
                    if (i + 1 < toks.Count && toks[i + 1].Is("(")) i = toks.FindIndex(i, x => x.Is(")"));
                    continue;
                }
                sb.Append(" " + (t.Kind == T.Str ? Literal(t.Text) : t.Kind == T.Quoted ? Quote(t.Text) : t.Text));
            }
            return sb.ToString();
        }

        /// <summary>Splits tokens at commas outside parentheses.</summary>
        static List<List<Tok>> SplitCommas(IEnumerable<Tok> toks)
        {
            var items = new List<List<Tok>> { new List<Tok>() };
            var depth = 0;
            foreach (var t in toks)
            {
                if (t.Is("(")) depth++;
                if (t.Is(")")) depth--;
                if (depth == 0 && t.Is(",")) items.Add(new List<Tok>());
                else items[items.Count - 1].Add(t);
            }
            return items.Where(x => x.Any(t => t.Kind != T.Space)).ToList();
        }

        /// <summary>CREATE TABLE, ALTER TABLE (ADD, ALTER COLUMN, DROP COLUMN) and DROP TABLE; null when not DDL.</summary>
        public static string Ddl(List<Tok> toks, List<TableInfo> tables)
        {
            var words = toks.Where(t => t.Kind != T.Space).ToList();
            if (words.Count < 3 || !words[1].Is("table") || !(words[0].Is("create") || words[0].Is("alter") || words[0].Is("drop"))) return null;
            var r = TableRefs(toks)[0];
            var table = Find(tables, r.Schema, r.Name);
            var rest = toks.Skip(r.End + 1).ToList();
            var restWords = rest.Where(t => t.Kind != T.Space).ToList();
            if (words[0].Is("drop")) return "DROP TABLE " + TableSql(table, r.Schema, r.Name);
            if (words[0].Is("create"))
            {
                var open = rest.FindIndex(t => t.Is("("));
                var close = rest.FindLastIndex(t => t.Is(")"));
                var items = SplitCommas(rest.Skip(open + 1).Take(close - open - 1));
                var defs = new List<string>();
                var names = new List<string>();
                foreach (var item in items)
                {
                    var iw = item.Where(t => t.Kind != T.Space).ToList();
                    if (iw[0].Is("primary") || iw[0].Is("constraint") || iw[0].Is("unique"))
                    {
                        var prefix = iw[0].Is("constraint") ? "CONSTRAINT " + Quote(iw[1].Text) + " " : "";
                        var kind = iw.Any(t => t.Is("primary")) ? "PRIMARY KEY" : "UNIQUE";
                        var from = iw.FindIndex(t => t.Is("("));
                        var cols = iw.Skip(from).Where(t => t.IsName && !t.Is("asc") && !t.Is("desc"))
                            .Select(t => Quote(names.FirstOrDefault(n => string.Equals(n, t.Text, StringComparison.OrdinalIgnoreCase)) ?? t.Text));
                        defs.Add(prefix + kind + " (" + string.Join(", ", cols) + ")");
                        continue;
                    }
                    string name, type;
                    defs.Add(ColumnDef(item, out name, out type));
                    names.Add(name);
                }
                return "CREATE TABLE " + TableSql(null, r.Schema, r.Name) + " (" + string.Join(", ", defs) + ")";
            }
            var target = "ALTER TABLE " + TableSql(table, r.Schema, r.Name) + " ";
            Func<string, string> column = n => table?.Columns.Select(c => c.Key).FirstOrDefault(c => string.Equals(c, n, StringComparison.OrdinalIgnoreCase)) ?? n;
            if (restWords[0].Is("add"))
            {
                var start = rest.FindIndex(t => t.Is("add")) + 1;
                return target + string.Join(", ", SplitCommas(rest.Skip(start)).Select(item =>
                {
                    string name, type;
                    return "ADD COLUMN " + ColumnDef(item, out name, out type);
                }));
            }
            if (restWords[0].Is("alter") && restWords[1].Is("column"))
            {
                var item = restWords.Skip(2).ToList();
                var notNull = item.Count > 1 && item[item.Count - 1].Is("null") && item[item.Count - 2].Is("not");
                var hasNull = item[item.Count - 1].Is("null");
                item = item.Take(item.Count - (notNull ? 2 : hasNull ? 1 : 0)).ToList();
                string name, type;
                ColumnDef(item, out name, out type);
                var q = Quote(column(name));
                var sql = target + "ALTER COLUMN " + q + " TYPE " + type + " USING " + q + "::" + type;
                if (hasNull) sql += ", ALTER COLUMN " + q + (notNull ? " SET NOT NULL" : " DROP NOT NULL");
                return sql;
            }
            if (restWords[0].Is("drop") && restWords[1].Is("column"))
                return target + "DROP COLUMN " + Quote(column(restWords[2].Text));
            return null;
        }
    }
}
