// Stand-in for SQL Server: translates an ordinary T-SQL statement to SQLite, answers the sys.* and
// INFORMATION_SCHEMA views from the files and the catalogue, and reads results back with SQL Server's types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal static partial class SqlServer
    {
        static void Sql(Batch b, string s)
        {
            // UPDLOCK/XLOCK inside a transaction: take the database's write lock before reading
            if (b.C.Tx != null && Regex.IsMatch(s, @"\bWITH\s*\([^)]*\b(UPDLOCK|XLOCK)\b", I))
                try { Exec(b.C.Lite, "PRAGMA user_version=" + Convert.ToInt64(Q(b.C.Lite, "PRAGMA user_version")[0][0])); } catch (SqliteException e) { throw Map(e, b.C); }
            s = Views(b, Rewrite(Funcs(b, s)));
            if (!b.C.SysAdmin) Check(b, s);
            using (var cmd = new SqliteCommand(Unmask(s, b.Lits), b.C.Lite))
            {
                cmd.CommandTimeout = b.Timeout > 0 ? b.Timeout : 86400;   // 0 waits without limit
                var bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Match p in Regex.Matches(s, @"@\w+"))
                {
                    object v;
                    if (!bound.Add(p.Value)) continue;
                    if (!b.Vars.TryGetValue(p.Value, out v)) throw Err(137, "Must declare the scalar variable \"" + p.Value + "\".");
                    cmd.Parameters.Add(new SqliteParameter(p.Value, v));
                }
                try
                {
                    var r = cmd.ExecuteReader();
                    int fields = r.FieldCount;
                    if (fields > 0) b.R.Sets.Add(Read(r));
                    r.Close();
                    if (fields == 0 && Regex.IsMatch(s, @"^(INSERT|UPDATE|DELETE)\b", I)) b.R.Affected = Math.Max(0, b.R.Affected) + r.RecordsAffected;
                }
                catch (SqliteException e) { throw Map(e, b.C); }
            }
        }

        static object Scalar(Batch b, string sql)
        {
            var r = new Batch { C = b.C, Lits = b.Lits, Vars = b.Vars, Timeout = b.Timeout };
            Sql(r, sql);
            return r.R.Sets[0].Rows.Count > 0 ? r.R.Sets[0].Rows[0][0] : null;
        }

        /// <summary>Server functions with constant or parameter arguments are worked out before SQLite sees them.</summary>
        static string Funcs(Batch b, string s)
        {
            return Regex.Replace(s, @"\b(OBJECT_ID|DB_ID|DB_NAME|SUSER_ID|SUSER_SNAME|USER_ID|USER_NAME|DATABASE_PRINCIPAL_ID|SERVERPROPERTY|COL_LENGTH)\s*\(([^()]*)\)", delegate(Match m)
            {
                var a = m.Groups[2].Value.Split(',').Where(x => x.Trim().Length > 0).Select(x => Val(b, x)).ToArray();
                string a0 = a.Length > 0 ? Convert.ToString(a[0]) : null;
                var db = b.C.Db;
                switch (m.Groups[1].Value.ToUpperInvariant())
                {
                    case "OBJECT_ID":
                        var o = Q(b.C.Lite, "SELECT rowid FROM sqlite_master WHERE name=@0 COLLATE NOCASE AND type IN ('table','view','trigger')" + (a.Length > 1 ? " AND type='table'" : ""), Obj(a0));
                        return Lit(b, o.Count > 0 ? o[0][0] : null);
                    case "DB_ID": var d = DbRow(a0 ?? db); return Lit(b, d == null ? null : d[1]);
                    case "DB_NAME": return Lit(b, a0 == null ? db : AllDbs().Where(x => Convert.ToString(x[1]) == a0).Select(x => x[0]).FirstOrDefault());
                    case "SUSER_ID": return Lit(b, Cat("SELECT principal_id FROM srv_logins WHERE name=@0", a0 ?? b.C.Login));
                    case "SUSER_SNAME": return Lit(b, b.C.Login);
                    case "USER_NAME": return Lit(b, b.C.SysAdmin ? "dbo" : UserOf(b.C, db));
                    case "SERVERPROPERTY":
                        switch ((a0 ?? "").ToLowerInvariant())
                        {
                            // SQL Server gives its own version and edition here; the stub reports
                            // the SQLite library version and a fixed edition text.
                            case "productversion": return Lit(b, SqliteConnection.SQLiteVersion);
                            case "instancedefaultdatapath": case "instancedefaultlogpath": return Lit(b, Root + Path.DirectorySeparatorChar);
                            case "machinename": return Lit(b, Environment.MachineName);
                            case "edition": return Lit(b, "SQLite stand-in");
                        }
                        return "NULL";
                    case "COL_LENGTH":
                        var t = Q(b.C.Lite, "SELECT type FROM pragma_table_info(@0) WHERE name=@1 COLLATE NOCASE", Obj(a0), Convert.ToString(a[1]));
                        if (t.Count == 0) return "NULL";
                        var n = Regex.Match(Convert.ToString(t[0][0]), @"CHAR\s*\((\d+)\)", I);
                        // Only columns declared as CHAR(n) or VARCHAR(n) get a length, and that
                        // length is always twice n. Other character and blob types give -1 and
                        // everything else gives 8. SQL Server gives n bytes for varchar(n) and 4
                        // for int.
                        return n.Success ? (2 * int.Parse(n.Groups[1].Value)).ToString(CultureInfo.InvariantCulture) : Regex.IsMatch(Convert.ToString(t[0][0]), "CHAR|BLOB", I) ? "-1" : "8";
                }
                return Lit(b, Principal(db, a0));   // USER_ID, DATABASE_PRINCIPAL_ID
            }, I);
        }

        static string Rewrite(string s)
        {
            s = Regex.Replace(s, @"(\[dbo\]|\bdbo)\s*\.\s*", "", I);
            s = Regex.Replace(s, @"\bWITH\s*\(\s*(?:(?:UPDLOCK|HOLDLOCK|ROWLOCK|NOLOCK|READPAST|XLOCK|PAGLOCK|TABLOCKX?|SERIALIZABLE|READCOMMITTED)\s*,?\s*)+\)", "", I);
            s = Regex.Replace(s, @"\b(GETDATE|SYSDATETIME)\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", I);
            s = Regex.Replace(s, @"\b(GETUTCDATE|SYSUTCDATETIME)\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now')", I);
            s = Regex.Replace(s, @"\bSCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY", "last_insert_rowid()", I);
            s = Regex.Replace(s, @"\bISNULL\s*\(", "IFNULL(", I);
            s = Regex.Replace(s, @"^(INSERT\s+INTO\s+\S+\s*\([^)]*\))\s*OUTPUT\s+INSERTED\.(\S+)\s+(VALUES\s*\(.*\))$", "$1 $3 RETURNING $2", I);
            // '+' next to a string literal joins strings
            s = Regex.Replace(s, "(\u0001\\d+\u0002)\\s*\\+", "$1 ||");
            s = Regex.Replace(s, "\\+\\s*(\u0001\\d+\u0002)", "|| $1");
            Match m;
            while ((m = Regex.Match(s, @"\bSELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+|@\w+)\s*\)?\s+", I)).Success)
            {
                int depth = 0, end = s.Length;
                for (int i = m.Index + m.Length; i < s.Length && end == s.Length; i++)
                    if (s[i] == '(') depth++;
                    else if (s[i] == ')' && depth-- == 0) end = i;
                s = s.Substring(0, m.Index) + "SELECT " + m.Groups[1].Value + s.Substring(m.Index + m.Length, end - m.Index - m.Length) + " LIMIT " + m.Groups[2].Value + s.Substring(end);
            }
            if (Regex.IsMatch(s, @"^(CREATE|ALTER)\s+TABLE\b", I))
            {
                s = Regex.Replace(s, @"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+(NOT\s+NULL\s+)?PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
                s = Regex.Replace(s, @"\bN?VARCHAR\s*\(\s*MAX\s*\)", "NVARCHAR", I);
                s = Regex.Replace(s, @"\bVARBINARY\s*\(\s*(MAX|\d+)\s*\)", "BLOB", I);
                s = Regex.Replace(s, @"\b(DECIMAL|NUMERIC|MONEY)\b", "REAL $1", I);       // REAL affinity: SUM sees exact decimals
                s = Regex.Replace(s, @"\b(N?VARCHAR|N?CHAR)\b(\s*\(\s*\d+\s*\))?", "$1$2 COLLATE NOCASE", I);   // Arabic_100_CI_AS
            }
            if (Regex.IsMatch(s, @"^CREATE\s+(UNIQUE\s+)?(NONCLUSTERED\s+)?INDEX\b", I))
                s = Regex.Replace(Regex.Replace(s, @"\s+INCLUDE\s*\([^)]*\)", "", I), @"\bNONCLUSTERED\s+", "", I);
            return s;
        }

        /// <summary>A user without sysadmin needs a GRANT (schema or table) and no DENY for what the statement does.</summary>
        static void Check(Batch b, string s)
        {
            // Only the statement's leading verb and its first target table are checked, and SELECT
            // is checked at schema level only. Any other statement is refused with error 262,
            // whereas SQL Server checks every object the statement touches.
            var m = Regex.Match(s, @"^(?:(INSERT)\s+INTO\s+(\S+)|(UPDATE)\s+(\S+)|(DELETE)\s+(?:FROM\s+)?(\S+)|(SELECT)\b)", I);
            if (!m.Success) throw Err(262, "Permission denied in database '" + b.C.Db + "'.");
            string action = new[] { 1, 3, 5, 7 }.Select(g => m.Groups[g].Value).First(x => x.Length > 0).ToUpperInvariant();
            string obj = Obj(new[] { 2, 4, 6 }.Select(g => m.Groups[g].Value).FirstOrDefault(x => x.Length > 0) ?? "");
            var states = new List<string>();
            using (var c = Master())
                foreach (var r in Q(c, "SELECT state FROM srv_perms WHERE db=@0 AND action=@1 AND (object='SCHEMA::dbo' OR object=@2) AND (principal=@3 OR principal='public' OR principal IN (SELECT role FROM srv_members WHERE db=@0 AND member=@3))",
                    b.C.Db, action, obj, UserOf(b.C, b.C.Db))) states.Add((string)r[0]);
            if (states.Contains("D") || !states.Contains("G"))
                throw Err(229, "The " + action + " permission was denied on the object '" + obj + "', database '" + b.C.Db + "', schema 'dbo'.");
        }

        // ------------------------------------------------------------------ sys.* and INFORMATION_SCHEMA

        static string Views(Batch b, string s)
        {
            return Regex.Replace(s, @"\b(sys|INFORMATION_SCHEMA)\s*\.\s*(\w+)", delegate(Match m)
            {
                string key = (m.Groups[1].Value + "." + m.Groups[2].Value).ToLowerInvariant(), t = "vt_" + key.Replace('.', '_');
                string[] cols;
                var rows = View(b, key, out cols);
                Exec(b.C.Lite, "DROP TABLE IF EXISTS temp.[" + t + "]; CREATE TEMP TABLE [" + t + "] (" + string.Join(", ", cols.Select(c => "[" + c + "] COLLATE NOCASE")) + ")");
                string ins = "INSERT INTO temp.[" + t + "] VALUES (" + string.Join(", ", cols.Select((c, i) => "@" + i)) + ")";
                foreach (var r in rows) Exec(b.C.Lite, ins, r);
                return "temp.[" + t + "]";
            }, I);
        }

        static long Pages(string path) { return File.Exists(path) ? (new FileInfo(path).Length + 8191) / 8192 : 0; }

        static List<object[]> View(Batch b, string key, out string[] cols)
        {
            var c = b.C;
            const string tables = "SELECT name, rowid FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%' AND name NOT LIKE 'srv!_%' ESCAPE '!' AND name<>'" + BakMeta + "'";
            switch (key)
            {
                case "sys.databases":
                    cols = new[] { "name", "database_id", "user_access_desc", "state_desc", "collation_name", "recovery_model_desc" };
                    // The state, collation and recovery model are fixed texts rather than each
                    // database's own settings.
                    return AllDbs().Select(d => new object[] { d[0], d[1], d[3], "ONLINE", "Arabic_100_CI_AS", "SIMPLE" }).ToList();
                case "sys.master_files":
                    cols = new[] { "database_id", "file_id", "name", "physical_name", "type", "type_desc", "size" };
                    return AllDbs().Select(d => new object[] { d[1], 1L, d[0], d[2], 0L, "ROWS", Pages((string)d[2]) }).ToList();
                case "sys.database_files":
                    cols = new[] { "file_id", "name", "physical_name", "type", "type_desc", "size" };
                    var f = DbRow(c.Db);
                    return new List<object[]> { new object[] { 1L, f[0], f[2], 0L, "ROWS", Pages((string)f[2]) } };
                // sys.objects lists user tables only, whereas SQL Server also lists views,
                // procedures, constraints and other objects.
                case "sys.tables": case "sys.objects":
                    cols = new[] { "name", "object_id", "type", "type_desc", "schema_id" };
                    return Q(c.Lite, tables).Select(r => new object[] { r[0], r[1], "U", "USER_TABLE", 1L }).ToList();
                case "sys.indexes":
                    cols = new[] { "name", "object_id", "is_unique", "has_filter" };
                    return Q(c.Lite, "SELECT i.name, t.rowid, i.sql LIKE 'CREATE UNIQUE%', i.sql LIKE '% WHERE %' FROM sqlite_master i JOIN sqlite_master t ON t.name=i.tbl_name AND t.type='table' WHERE i.type='index' AND i.name NOT LIKE 'sqlite%'");
                case "sys.columns":
                    cols = new[] { "object_id", "name", "column_id" };
                    return Q(c.Lite, "SELECT t.rowid, p.name, p.cid + 1 FROM (" + tables + ") t, pragma_table_info(t.name) p");
                case "sys.dm_exec_sessions":
                    cols = new[] { "session_id", "login_name", "database_id", "host_name", "program_name", "status", "is_user_process" };
                    // Every session reports the status "sleeping", even the one running this
                    // query.
                    lock (Gate) return Sessions.Select(x => new object[] { (long)x.Spid, x.Login, DbRow(x.Db)?[1], x.Host, x.App, "sleeping", 1L }).ToList();
                case "sys.server_principals": case "sys.sql_logins":
                    cols = new[] { "name", "principal_id", "type", "is_disabled", "default_database_name" };
                    using (var m = Master()) return Q(m, "SELECT name, principal_id, kind, disabled, default_db FROM srv_logins" + (key == "sys.sql_logins" ? " WHERE kind='S'" : ""));
                case "sys.database_principals":
                    cols = new[] { "name", "principal_id", "type" };
                    using (var m = Master()) return Q(m, "SELECT name, principal_id, kind FROM srv_principals WHERE db=@0", c.Db);
                case "information_schema.tables":
                    cols = new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" };
                    return Q(c.Lite, tables).Select(r => new object[] { c.Db, "dbo", r[0], "BASE TABLE" }).ToList();
                case "information_schema.columns":
                    cols = new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME", "ORDINAL_POSITION", "IS_NULLABLE", "DATA_TYPE" };
                    return Q(c.Lite, "SELECT @0, 'dbo', t.name, p.name, p.cid + 1, CASE WHEN p.[notnull] THEN 'NO' ELSE 'YES' END, lower(replace(p.type, 'REAL ', '')) FROM (" + tables + ") t, pragma_table_info(t.name) p", c.Db);
            }
            throw Err(208, "Invalid object name '" + key + "'.");
        }

        // ------------------------------------------------------------------ results

        static ResultSet Read(SqliteDataReader r)
        {
            int n = r.FieldCount;
            var decl = new string[n];
            var names = new string[n];
            for (int i = 0; i < n; i++) { names[i] = r.GetName(i); decl[i] = (r.GetDataTypeName(i) ?? "").ToUpperInvariant(); }
            var rows = new List<object[]>();
            while (r.Read())
            {
                var row = new object[n];
                for (int i = 0; i < n; i++) row[i] = Conv(r.GetValue(i), decl[i]);
                rows.Add(row);
            }
            return Set(names, rows, decl);
        }

        /// <summary>SQLite values as SQL Server returns them: int, decimal, bit, datetime2.</summary>
        static object Conv(object v, string decl)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            // Floating-point values always come back as decimal, unlike SQL Server, which returns
            // double for float columns and float for real.
            if (v is double || v is float) return Convert.ToDecimal(v);
            if (v is long || v is int || v is short)
            {
                long l = Convert.ToInt64(v);
                if (decl.StartsWith("BIT")) return l != 0;
                if (Regex.IsMatch(decl, "DEC|NUM|MONEY|REAL")) return (decimal)l;
                if (decl.Contains("BIGINT") || l < int.MinValue || l > int.MaxValue) return l;
                return (int)l;
            }
            var s = v as string;
            if (s != null && (decl.StartsWith("DATE") || (decl.Length == 0 && IsoDate.IsMatch(s))))
            {
                DateTime d;
                if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            }
            return v;
        }

        static ResultSet Set(string[] names, List<object[]> rows, string[] decl)
        {
            var set = new ResultSet { Names = names, Types = new Type[names.Length], Rows = rows };
            for (int i = 0; i < names.Length; i++)
            {
                var types = rows.Select(r => r[i]).Where(x => !(x is DBNull)).Select(x => x.GetType()).Distinct().ToList();
                if (types.Count > 1 && types.All(t => t == typeof(int) || t == typeof(long) || t == typeof(decimal)))
                {
                    var to = types.Contains(typeof(decimal)) ? typeof(decimal) : typeof(long);
                    foreach (var r in rows) if (!(r[i] is DBNull)) r[i] = Convert.ChangeType(r[i], to);
                    types = new List<Type> { to };
                }
                string d = decl == null ? "" : decl[i];
                set.Types[i] = types.Count > 0 ? types[0] : d.Contains("CHAR") || d.Contains("TEXT") ? typeof(string) : d.StartsWith("DATE") ? typeof(DateTime)
                    : d.StartsWith("BIT") ? typeof(bool) : Regex.IsMatch(d, "DEC|NUM|MONEY|REAL") ? typeof(decimal) : d.Contains("BIGINT") ? typeof(long)
                    : d.Contains("INT") ? typeof(int) : d.Contains("BLOB") ? typeof(byte[]) : typeof(object);
            }
            return set;
        }
    }
}
