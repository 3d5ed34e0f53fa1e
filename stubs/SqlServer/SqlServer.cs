// Stand-in for SQL Server: the "server" behind the SqlClient stand-in. Each database is one SQLite file
// (Mono.Data.Sqlite) in the folder PELRALIN_SQLSERVER_DIR (default: <LocalApplicationData>/Pelralin/SqlServer);
// master.mdf also keeps the server catalogue (databases, logins, users, roles, permissions). T-SQL is translated
// to SQLite; server statements (databases, logins, BACKUP/RESTORE, applocks, sys.* views) do their work here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal static partial class SqlServer
    {
        internal sealed class ResultSet
        {
            internal static readonly ResultSet Empty = new ResultSet { Names = new string[0], Types = new Type[0] };
            internal string[] Names; internal Type[] Types;
            internal List<object[]> Rows = new List<object[]>();
        }
        internal sealed class Result { internal List<ResultSet> Sets = new List<ResultSet>(); internal int Affected = -1; }

        sealed class Batch
        {
            internal SqlConnection C; internal List<string> Lits = new List<string>(); internal Result R = new Result();
            internal Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            internal int Timeout;
        }

        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly object Gate = new object();
        static readonly List<SqlConnection> Sessions = new List<SqlConnection>();
        static int _spid = 50;
        static string _ready;

        static SqlServer() { SqliteFunction.RegisterFunction(typeof(DecimalSum)); }

        /// <summary>SUM adds exactly (decimal), so money columns stored as REAL do not drift.</summary>
        [SqliteFunction(Name = "SUM", Arguments = 1, FuncType = FunctionType.Aggregate)]
        sealed class DecimalSum : SqliteFunction
        {
            public override void Step(object[] args, int step, ref object ctx)
            {
                object v = args[0];
                decimal d;
                if (v == null || v is DBNull) return;
                if (ctx == null) ctx = v is long ? (object)0L : 0m;
                if (ctx is long && v is long) { ctx = (long)ctx + (long)v; return; }
                if (!(v is long || v is double) && !decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) v = 0m;
                ctx = Convert.ToDecimal(ctx) + Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            }
            public override object Final(object ctx) { return ctx == null ? DBNull.Value : ctx is long ? ctx : (object)(double)(decimal)ctx; }
        }

        internal static SqlException Err(int number, string message, Exception inner = null) { return new SqlException(number, message, inner); }

        // ------------------------------------------------------------------ files and catalogue

        internal static string Root
        {
            get
            {
                var v = Environment.GetEnvironmentVariable("PELRALIN_SQLSERVER_DIR");
                return string.IsNullOrEmpty(v) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelralin", "SqlServer") : v;
            }
        }
        static string MasterFile { get { return Path.Combine(Root, "master.mdf"); } }

        static SqliteConnection OpenFile(string path, bool wal = true)
        {
            var c = new SqliteConnection("Data Source=" + path + ";Version=3;Journal Mode=" + (wal ? "WAL" : "Delete"));
            c.Open();
            return c;
        }

        static SqliteConnection Master()
        {
            string root = Root;
            try
            {
                if (_ready != root)
                {
                    Directory.CreateDirectory(root);
                    using (var m = OpenFile(MasterFile))
                    {
                        Exec(m, "CREATE TABLE IF NOT EXISTS srv_databases (name TEXT COLLATE NOCASE PRIMARY KEY, database_id INTEGER, physical_name TEXT, user_access TEXT, created TEXT);"
                            + "CREATE TABLE IF NOT EXISTS srv_logins (name TEXT COLLATE NOCASE PRIMARY KEY, principal_id INTEGER, kind TEXT, pwd TEXT, disabled INTEGER, default_db TEXT);"
                            + "CREATE TABLE IF NOT EXISTS srv_principals (db TEXT COLLATE NOCASE, name TEXT COLLATE NOCASE, kind TEXT, login TEXT COLLATE NOCASE, principal_id INTEGER, PRIMARY KEY (db, name));"
                            + "CREATE TABLE IF NOT EXISTS srv_members (db TEXT COLLATE NOCASE, role TEXT COLLATE NOCASE, member TEXT COLLATE NOCASE, PRIMARY KEY (db, role, member));"
                            + "CREATE TABLE IF NOT EXISTS srv_perms (db TEXT COLLATE NOCASE, state TEXT, action TEXT COLLATE NOCASE, object TEXT COLLATE NOCASE, principal TEXT COLLATE NOCASE, PRIMARY KEY (db, action, object, principal))");
                        Exec(m, "INSERT OR IGNORE INTO srv_logins VALUES ('sa', 1, 'S', @0, 0, 'master')", Hash(Guid.NewGuid().ToString()));
                    }
                    _ready = root;
                }
                return OpenFile(MasterFile);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SqliteException)
            {
                throw Err(2, "A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible (" + root + ": " + e.Message + ").", e);
            }
        }

        static List<object[]> Q(SqliteConnection c, string sql, params object[] args)
        {
            using (var cmd = new SqliteCommand(sql, c))
            {
                for (int i = 0; i < args.Length; i++) cmd.Parameters.Add(new SqliteParameter("@" + i, args[i] ?? DBNull.Value));
                var rows = new List<object[]>();
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) { var a = new object[r.FieldCount]; r.GetValues(a); rows.Add(a); }
                return rows;
            }
        }
        static int Exec(SqliteConnection c, string sql, params object[] args)
        {
            using (var cmd = new SqliteCommand(sql, c))
            {
                for (int i = 0; i < args.Length; i++) cmd.Parameters.Add(new SqliteParameter("@" + i, args[i] ?? DBNull.Value));
                return cmd.ExecuteNonQuery();
            }
        }
        static object Cat(string sql, params object[] args)
        {
            using (var m = Master()) { var r = Q(m, sql, args); return r.Count == 0 ? null : r[0][0]; }
        }
        static void CatExec(string sql, params object[] args) { using (var m = Master()) Exec(m, sql, args); }

        static string Hash(string password)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("pelralin-sql:" + password)));
        }

        /// <summary>Catalogue row of a database: name, id, file, user access; master included.</summary>
        static object[] DbRow(string name)
        {
            if (string.Equals(name, "master", StringComparison.OrdinalIgnoreCase)) return new object[] { "master", 1L, MasterFile, "MULTI_USER" };
            using (var m = Master())
            {
                var r = Q(m, "SELECT name, database_id, physical_name, user_access FROM srv_databases WHERE name=@0", name);
                return r.Count == 0 ? null : r[0];
            }
        }

        static List<object[]> AllDbs()
        {
            var l = new List<object[]> { DbRow("master") };
            using (var m = Master()) l.AddRange(Q(m, "SELECT name, database_id, physical_name, user_access, created FROM srv_databases ORDER BY database_id"));
            return l;
        }

        // ------------------------------------------------------------------ sessions

        internal static void Connect(SqlConnection c)
        {
            if (c.Lite != null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            var b = new SqlConnectionStringBuilder(c.ConnectionString);
            string ds = b.DataSource ?? "";
            if (ds.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) CheckLocal(ds.Substring(4).Split(',')[0].Trim());
            string db = b.InitialCatalog;
            Master().Dispose();
            if (b.IntegratedSecurity) { c.Login = Environment.UserDomainName + "\\" + Environment.UserName; c.SysAdmin = true; }
            else
            {
                object[] r = null;
                using (var m = Master()) { var rows = Q(m, "SELECT pwd, disabled, default_db, name FROM srv_logins WHERE name=@0 AND kind='S'", b.UserID); if (rows.Count > 0) r = rows[0]; }
                if (r == null || (string)r[0] != Hash(b.Password)) throw Err(18456, "Login failed for user '" + b.UserID + "'.");
                if (Convert.ToInt64(r[1]) != 0) throw Err(18470, "Login failed for user '" + b.UserID + "'. Reason: The account is disabled.");
                c.Login = (string)r[3]; c.SysAdmin = c.Login == "sa";
                if (string.IsNullOrEmpty(db)) db = r[2] as string;
            }
            c.Host = Environment.MachineName; c.App = b.ApplicationName; c.Killed = false;
            OpenDb(c, string.IsNullOrEmpty(db) ? "master" : db, 4060);
            lock (Gate) { c.Spid = ++_spid; Sessions.Add(c); }
        }

        /// <summary>A tcp: data source must be this machine: the files are here and nothing goes over the network.</summary>
        static void CheckLocal(string host)
        {
            if (host == "." || host == "(local)" || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return;
            System.Net.IPAddress[] a;
            try { a = System.Net.Dns.GetHostAddresses(host); }
            catch (Exception e) { throw Err(11001, "A network-related error occurred while establishing a connection to SQL Server (provider: TCP Provider, error: 0 - No such host is known.)", e); }
            var mine = new HashSet<string>();
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                foreach (var u in ni.GetIPProperties().UnicastAddresses) mine.Add(u.Address.ToString());
            if (!a.Any(delegate(System.Net.IPAddress x) { return System.Net.IPAddress.IsLoopback(x) || mine.Contains(x.ToString()); }))
                throw Err(53, "A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible (" + host + ").");
        }

        static void OpenDb(SqlConnection c, string name, int missing)
        {
            var row = DbRow(name);
            if (row == null) throw Err(missing, missing == 4060 ? "Cannot open database \"" + name + "\" requested by the login. The login failed." : "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            name = (string)row[0];
            if (!c.SysAdmin && name != "master" && UserOf(c, name) == null)
                throw Err(4060, "Cannot open database \"" + name + "\" requested by the login. The login failed. Login failed for user '" + c.Login + "'.");
            lock (Gate)
                if ((string)row[3] == "SINGLE_USER" && Sessions.Any(delegate(SqlConnection s) { return s != c && s.Db == name; }))
                    throw Err(924, "Database '" + name + "' is already open and can only have one user at a time.");
            if (!File.Exists((string)row[2])) throw Err(945, "Database '" + name + "' cannot be opened due to inaccessible files or insufficient memory or disk space.");
            var lite = OpenFile((string)row[2]);
            if (c.Lite != null) c.Lite.Dispose();
            c.Lite = lite; c.Db = name;
        }

        internal static void Use(SqlConnection c, string name) { Live(c); OpenDb(c, name, 911); }

        internal static void Disconnect(SqlConnection c)
        {
            lock (Gate) Sessions.Remove(c);
            ReleaseLocks(c);
            if (c.Tx != null) ReleaseLocks(c.Tx);
            c.Tx = null;
            if (c.Lite != null) { c.Lite.Dispose(); c.Lite = null; }
        }

        static void Kill(SqlConnection s) { Disconnect(s); s.Killed = true; }

        static void Live(SqlConnection c)
        {
            if (c.Killed) throw Err(233, "A transport-level error has occurred when sending the request to the server. (The session was killed.)");
            if (c.Lite == null) throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection. The connection's current state is closed.");
        }

        internal static void Lite(SqlConnection c, string sql)
        {
            Live(c);
            try { Exec(c.Lite, sql); } catch (SqliteException e) { throw Map(e, c); }
        }

        // ------------------------------------------------------------------ applocks

        sealed class AppLock { internal object Owner; internal int Count; }
        static readonly Dictionary<string, AppLock> Locks = new Dictionary<string, AppLock>();

        static int GetAppLock(SqlConnection c, string resource, string owner, int timeoutMs)
        {
            object who = string.Equals(owner, "Session", StringComparison.OrdinalIgnoreCase) ? (object)c : c.Tx;
            if (who == null) return -999;
            string key = c.Db + "|" + resource;
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs < 0 ? int.MaxValue : timeoutMs);
            bool waited = false;
            lock (Locks)
                while (true)
                {
                    AppLock l;
                    if (!Locks.TryGetValue(key, out l)) { Locks[key] = new AppLock { Owner = who, Count = 1 }; return waited ? 1 : 0; }
                    if (l.Owner == who) { l.Count++; return 0; }
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return -1;
                    waited = true;
                    System.Threading.Monitor.Wait(Locks, left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1));
                }
        }

        static int ReleaseAppLock(SqlConnection c, string resource, string owner)
        {
            object who = string.Equals(owner, "Session", StringComparison.OrdinalIgnoreCase) ? (object)c : c.Tx;
            lock (Locks)
            {
                AppLock l; string key = c.Db + "|" + resource;
                if (who == null || !Locks.TryGetValue(key, out l) || l.Owner != who) return -999;
                if (--l.Count == 0) Locks.Remove(key);
                System.Threading.Monitor.PulseAll(Locks);
                return 0;
            }
        }

        internal static void ReleaseLocks(object owner)
        {
            lock (Locks)
            {
                foreach (var k in Locks.Where(delegate(KeyValuePair<string, AppLock> p) { return p.Value.Owner == owner; }).Select(p => p.Key).ToList()) Locks.Remove(k);
                System.Threading.Monitor.PulseAll(Locks);
            }
        }

        // ------------------------------------------------------------------ errors

        static SqlException Map(SqliteException e, SqlConnection c)
        {
            string m = e.Message.Replace("\n", " ").Replace("\r", "");
            int n = 50000;
            if (m.Contains("UNIQUE constraint failed")) n = IsPrimaryKey(c, m) ? 2627 : 2601;
            else if (m.Contains("NOT NULL constraint failed")) n = 515;
            else if (m.Contains("FOREIGN KEY") || m.Contains("CHECK constraint")) n = 547;
            else if (e.ErrorCode == SQLiteErrorCode.Busy || e.ErrorCode == SQLiteErrorCode.Locked) n = 1205;
            else if (m.Contains("no such table")) n = 208;
            else if (m.Contains("no such column")) n = 207;
            else if (m.Contains("already exists")) n = 2714;
            else if (m.Contains("syntax error")) n = 102;
            string head = n == 2627 ? "Violation of PRIMARY KEY constraint. Cannot insert duplicate key in object. "
                : n == 2601 ? "Cannot insert duplicate key row in object with unique index. "
                : n == 515 ? "Cannot insert the value NULL into column; column does not allow nulls. "
                : n == 547 ? "The statement conflicted with the FOREIGN KEY constraint. "
                : n == 1205 ? "Transaction was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction. " : "";
            return Err(n, head + "(" + m + ")", e);
        }

        static bool IsPrimaryKey(SqlConnection c, string m)
        {
            var cols = Regex.Match(m, @"failed: (.+?)\)?$").Groups[1].Value.Split(',').Select(s => s.Trim()).ToList();
            if (c == null || c.Lite == null || cols.Count == 0 || cols[0].IndexOf('.') < 0) return false;
            string t = cols[0].Substring(0, cols[0].IndexOf('.'));
            var pk = Q(c.Lite, "SELECT name FROM pragma_table_info(@0) WHERE pk>0", t).Select(r => t + "." + r[0]).ToList();
            return pk.Count == cols.Count && pk.All(x => cols.Contains(x));
        }
    }
}
