// Part of the SQL Server stand-in (see TdsServer.cs): turns the T-SQL that the library sends into
// SQLite's SQL and runs it on an in-memory SQLite database, giving results with SQL Server's types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// The SQL Server types that results come back as, lowest data type precedence first.
    /// </summary>
    public enum Kind
    {
        VarBinary,
        NVarChar,
        Bit,
        Int,
        Float,
        DateTime,
        DateTimeOffset
    }

    public class Result
    {
        public List<string> Names = new List<string>();
        public List<Kind> Kinds = new List<Kind>();
        public List<object[]> Rows = new List<object[]>();
        public bool IsQuery;
        public int Count;
    }

    public class Database
    {
        private static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "CREATE", "DROP" };
        private readonly SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
        private Dictionary<string, Kind> columnKinds = new Dictionary<string, Kind>(StringComparer.OrdinalIgnoreCase);

        public Database()
        {
            connection.Open();
            // Dates are stored as text that sorts in time order; a datetimeoffset holds its UTC time
            // followed by its offset, which comparisons leave out.
            connection.CreateCollation("DTO", (a, b) => string.CompareOrdinal(Instant(a), Instant(b)));
            connection.CreateFunction("getdate", () => Canon(DateTime.Now));
            connection.CreateFunction("isnumeric", (object v) => v is long || v is double || (v is string && double.TryParse((string)v, NumberStyles.Any, CultureInfo.InvariantCulture, out _)) ? 1 : 0);
            connection.CreateFunction("tsql_convert", (string type, object v) => Convert(type, v, 0));
            connection.CreateFunction("tsql_convert", (string type, object v, long style) => Convert(type, v, style));
            connection.CreateFunction("tsql_datediff", (string part, string from, string to) => DateDiff(part, (DateTime)ToClr(from, Kind.DateTime), (DateTime)ToClr(to, Kind.DateTime)));
            connection.CreateFunction("tsql_dateadd", (string part, long n, string date) => Canon(DateAdd(part, n, (DateTime)ToClr(date, Kind.DateTime))));
        }

        public static string Canon(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
        }

        public static string Canon(DateTimeOffset value)
        {
            return Canon(value.UtcDateTime) + " " + value.ToString("zzz", CultureInfo.InvariantCulture);
        }

        private static string Instant(string value)
        {
            var cut = value.Length > 19 ? value.IndexOf(' ', 19) : -1;
            return cut < 0 ? value : value.Substring(0, cut);
        }

        private static object Convert(string type, object value, long style)
        {
            var kind = KindOf(type);
            if (value is string && (kind == Kind.DateTime || kind == Kind.DateTimeOffset))
            {
                var text = (string)value;
                // Only style 105 is read as dd-MM-yyyy with a time; every other style number is
                // ignored and the text is parsed with invariant culture, whereas SQL Server
                // applies each style it supports.
                var date = style == 105 ? DateTime.ParseExact(text, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture) : (DateTime)ToClr(text, Kind.DateTime);
                return Canon(type.Equals("date", StringComparison.OrdinalIgnoreCase) ? date.Date : date);
            }
            return value == null ? null : ToStored(ToClr(value, kind));
        }

        private static long DateDiff(string part, DateTime from, DateTime to)
        {
            // Only the day datepart is handled; any other part throws NotSupportedException, while
            // SQL Server also accepts year, month, hour, minute and the rest.
            if (part.Equals("day", StringComparison.OrdinalIgnoreCase))
                return (to.Date - from.Date).Days;
            throw new NotSupportedException("DateDiff(" + part + ")");
        }

        private static DateTime DateAdd(string part, long n, DateTime date)
        {
            // Only day, hour and minute are handled; month, year and other dateparts throw here
            // but work on SQL Server.
            switch (part.ToLowerInvariant())
            {
                case "day":
                    return date.AddDays(n);
                case "hour":
                    return date.AddHours(n);
                case "minute":
                    return date.AddMinutes(n);
                default:
                    throw new NotSupportedException("DateAdd(" + part + ")");
            }
        }

        public static Kind KindOf(string declared)
        {
            var t = (declared ?? "").ToLowerInvariant();
            if (t.Contains("offset"))
                return Kind.DateTimeOffset;
            if (t.StartsWith("date"))
                return Kind.DateTime;
            // Any type containing int, bigint, smallint and tinyint included, becomes the 4-byte
            // Int, and decimal and numeric become Float, so such columns do not come back with the
            // types SQL Server gives them.
            if (t.Contains("int"))
                return Kind.Int;
            if (t == "bit")
                return Kind.Bit;
            if (t == "float" || t == "real" || t.StartsWith("decimal") || t.StartsWith("numeric"))
                return Kind.Float;
            if (t.Contains("binary") || t == "blob")
                return Kind.VarBinary;
            return Kind.NVarChar;
        }

        /// <summary>
        /// A value as SQLite stores it: integers, reals, text (dates as sortable text) and blobs.
        /// </summary>
        public static object ToStored(object value)
        {
            if (value == null || value is DBNull)
                return DBNull.Value;
            if (value is bool)
                return (bool)value ? 1L : 0L;
            if (value is DateTime)
                return Canon((DateTime)value);
            if (value is DateTimeOffset)
                return Canon((DateTimeOffset)value);
            return value;
        }

        /// <summary>
        /// A stored value as the .NET value of the SQL Server type.
        /// </summary>
        public static object ToClr(object value, Kind kind)
        {
            if (value == null || value is DBNull)
                return null;
            var text = value as string;
            switch (kind)
            {
                case Kind.Int:
                    return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case Kind.Bit:
                    return text != null ? text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) : System.Convert.ToInt64(value) != 0;
                case Kind.Float:
                    return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case Kind.DateTime:
                    return DateTime.Parse(Instant(text), CultureInfo.InvariantCulture);
                case Kind.DateTimeOffset:
                    var instant = Instant(text);
                    var offset = text.Length > instant.Length ? TimeSpan.Parse(text.Substring(instant.Length + 1).TrimStart('+'), CultureInfo.InvariantCulture) : TimeSpan.Zero;
                    return new DateTimeOffset(DateTime.Parse(instant, CultureInfo.InvariantCulture).Add(offset), offset);
                case Kind.VarBinary:
                    return text != null ? Encoding.UTF8.GetBytes(text) : value;
                default:
                    return value is byte[] ? System.Convert.ToBase64String((byte[])value) : System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Runs a batch statement by statement. Parameter names carry their '@'.
        /// </summary>
        public List<Result> Execute(string sql, Dictionary<string, object> parameters)
        {
            lock (connection)
            {
                var results = new List<Result>();
                var rowCount = 0;
                foreach (var statement in Split(Tokenize(sql)))
                {
                    // An IF runs only the single statement after its condition; ELSE and BEGIN …
                    // END blocks, which SQL Server accepts, are not supported.
                    if (statement[0].Equals("IF", StringComparison.OrdinalIgnoreCase))
                    {
                        var start = statement.FindIndex(1, t => StatementStarts.Contains(t));
                        // @@rowcount is replaced only inside an IF condition, with the count of
                        // the statement just before it, whereas SQL Server provides it anywhere.
                        var condition = "Select " + string.Join(" ", statement.Skip(1).Take(start - 1)).Replace("@@rowcount", rowCount.ToString());
                        if (System.Convert.ToInt64(Run(condition, parameters).Rows[0][0]) == 0)
                            continue;
                        statement.RemoveRange(0, start);
                    }
                    var result = Run(Translate(statement), parameters);
                    rowCount = result.Count;
                    results.Add(result);
                    if (statement[0].Equals("CREATE", StringComparison.OrdinalIgnoreCase))
                        columnKinds = ReadColumnKinds();
                }
                return results;
            }
        }

        private Result Run(string sql, Dictionary<string, object> parameters)
        {
            var result = new Result();
            var values = new List<object[]>();
            var declared = new List<string>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (var p in parameters)
                {
                    cmd.Parameters.AddWithValue(p.Key, ToStored(p.Value));
                }
                using (var reader = cmd.ExecuteReader())
                {
                    result.IsQuery = reader.FieldCount > 0;
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        result.Names.Add(reader.GetName(i));
                        declared.Add(reader.GetDataTypeName(i));
                    }
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        values.Add(row);
                    }
                    result.Count = result.IsQuery ? values.Count : reader.RecordsAffected;
                }
            }
            for (int i = 0; i < result.Names.Count; i++)
            {
                Kind kind;
                // An expression column takes the type of the schema column of the same name, else
                // the type of its values.
                if (!declared[i].Equals("INTEGER") && !declared[i].Equals("REAL") && !declared[i].Equals("TEXT") && !declared[i].Equals("BLOB"))
                    kind = KindOf(declared[i]);
                else if (!columnKinds.TryGetValue(result.Names[i], out kind))
                {
                    var value = values.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull));
                    kind = value is long ? Kind.Int : value is double ? Kind.Float : value is byte[] ? Kind.VarBinary : Kind.NVarChar;
                }
                result.Kinds.Add(kind);
            }
            result.Rows = values.Select(r => r.Select((v, i) => ToClr(v, result.Kinds[i])).ToArray()).ToList();
            return result;
        }

        private Dictionary<string, Kind> ReadColumnKinds()
        {
            var kinds = new Dictionary<string, Kind>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "Select p.name, p.type From sqlite_master m Join pragma_table_info(m.name) p Where m.type = 'table'";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var kind = KindOf(reader.GetString(1));
                        Kind known;
                        kinds[reader.GetString(0)] = kinds.TryGetValue(reader.GetString(0), out known) && known > kind ? known : kind;
                    }
                }
            }
            return kinds;
        }

        /// <summary>
        /// Words, numbers, quoted names, string literals and punctuation; blanks and comments dropped.
        /// </summary>
        private static List<string> Tokenize(string sql)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n')
                        i++;
                    continue;
                }
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    if (c != '\'')
                        start = ++i;
                    i++;
                    while (i < sql.Length && !(sql[i] == '\'' && (i + 1 >= sql.Length || sql[i + 1] != '\'')))
                        i += sql[i] == '\'' ? 2 : 1;
                    i++;
                }
                else if (c == '[' || c == '"')
                {
                    i = sql.IndexOf(c == '[' ? ']' : '"', i + 1) + 1;
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#')
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '.' && char.IsDigit(c)))
                        i++;
                }
                else
                {
                    i += i + 1 < sql.Length && "<>!".IndexOf(c) >= 0 && "=>".IndexOf(sql[i + 1]) >= 0 ? 2 : 1;
                }
                var token = sql.Substring(start, i - start);
                tokens.Add(token.StartsWith("@") ? token.ToLowerInvariant() : token);
            }
            return tokens;
        }

        /// <summary>
        /// Splits a batch at semicolons and at the words that start a statement, outside brackets.
        /// </summary>
        private static List<List<string>> Split(List<string> tokens)
        {
            var statements = new List<List<string>>();
            var current = new List<string>();
            int depth = 0;
            foreach (var token in tokens)
            {
                // The statement after an IF's condition belongs to the IF.
                bool inIfCondition = current.Count > 0 && current[0].Equals("IF", StringComparison.OrdinalIgnoreCase) && !current.Skip(1).Any(t => StatementStarts.Contains(t));
                if (depth == 0 && !inIfCondition && current.Count > 0 && (token == ";" || StatementStarts.Contains(token)))
                {
                    statements.Add(current);
                    current = new List<string>();
                }
                depth += token == "(" ? 1 : token == ")" ? -1 : 0;
                if (token != ";")
                    current.Add(token);
            }
            if (current.Count > 0)
                statements.Add(current);
            return statements;
        }

        /// <summary>
        /// T-SQL to SQLite: Top n becomes a Limit at the end of its Select, IsNull becomes ifnull,
        /// Convert, DateDiff and DateAdd functions whose first argument is a string, and in Create
        /// Table the identity and (max) forms go.
        /// </summary>
        private static string Translate(List<string> tokens)
        {
            var output = new List<string>();
            var limits = new Dictionary<int, string>();
            bool create = tokens[0].Equals("CREATE", StringComparison.OrdinalIgnoreCase);
            int depth = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i];
                var upper = t.ToUpperInvariant();
                // Top takes the single next token as its count, so Top 5 works, but Top (5) and
                // Top n Percent, both valid T-SQL, do not translate.
                if (upper == "TOP" && i + 1 < tokens.Count)
                {
                    limits[depth] = tokens[++i];
                    continue;
                }
                if (t == "(")
                    depth++;
                if (t == ")")
                {
                    if (limits.Remove(depth, out var limit))
                        output.Add("Limit " + limit);
                    depth--;
                }
                if (upper == "ISNULL" && i + 1 < tokens.Count && tokens[i + 1] == "(")
                    t = "ifnull";
                else if ((upper == "CONVERT" || upper == "DATEDIFF" || upper == "DATEADD") && i + 3 < tokens.Count && tokens[i + 3] == ",")
                {
                    output.Add("tsql_" + upper.ToLowerInvariant() + " ( '" + tokens[i + 2] + "' ,");
                    depth++;
                    i += 3;
                    continue;
                }
                else if (create && upper == "IDENTITY")
                {
                    // Seed and increment are dropped, so the column gets values only when it is
                    // also the primary key and SQLite numbers it as its rowid; SQL Server fills an
                    // identity column in either case.
                    output[output.Count - 1] = "INTEGER";
                    i = tokens.IndexOf(")", i);
                    continue;
                }
                else if (create && upper == "MAX" && tokens[i - 1] == "(")
                {
                    output.RemoveAt(output.Count - 1);
                    i++;
                    depth--;
                    continue;
                }
                output.Add(t);
                if (create && upper == "DATETIMEOFFSET")
                    output.Add("COLLATE DTO");
            }
            if (limits.TryGetValue(0, out var last))
                output.Add("Limit " + last);
            return string.Join(" ", output);
        }
    }
}
