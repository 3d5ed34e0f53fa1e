// Stand-in for SQL Server: runs a T-SQL batch. Server statements are done here on the files and the
// catalogue; everything else is translated to SQLite and run on the session's current database file.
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
        const string BakMeta = "__mssql_backup";
        static readonly Regex IsoDate = new Regex(@"^\d{4}-\d\d-\d\d[ T]\d\d:\d\d(:\d\d(\.\d{1,7})?)?$");
        static readonly string[] Fixed = { "public", "dbo", "guest", "INFORMATION_SCHEMA", "sys" };

        internal static Result Run(SqlCommand cmd)
        {
            var c = cmd.Connection;
            if (c == null) throw new InvalidOperationException("ExecuteReader: Connection property has not been initialized.");
            Live(c);
            var b = new Batch { C = c, Timeout = cmd.CommandTimeout };
            foreach (SqlParameter p in cmd.Parameters) b.Vars[(p.ParameterName.StartsWith("@") ? "" : "@") + p.ParameterName] = Bind(p.Value);
            // The batch is cut at every semicolon left after string literals are masked, so only
            // semicolons inside literals are protected. SQL Server parses the batch as a whole,
            // while here two statements with no semicolon between them reach Stmt as one.
            foreach (string st in Mask(cmd.CommandText ?? "", b.Lits).Split(';')) Stmt(b, st.Trim());
            return b.R;
        }

        /// <summary>Values as stored: dates as sortable text, money as REAL (summed exactly by SUM), bits as 1/0.</summary>
        static object Bind(object v)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            // Dates become text to whole milliseconds and decimals become double, so a value can
            // keep less precision here than a SQL Server datetime2 or decimal column holds.
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (v is decimal) return (double)(decimal)v;
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is Enum) return Convert.ToInt64(v);
            if (v is Guid || v is char) return v.ToString();
            return v;
        }

        // ------------------------------------------------------------------ literals

        /// <summary>Replaces each string literal (N'…' too) by \u0001n\u0002 so the rewrites never touch literal text.</summary>
        static string Mask(string sql, List<string> lits)
        {
            var sb = new StringBuilder(sql.Length);
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] != '\'') { sb.Append(sql[i]); continue; }
                int j = i + 1;
                while (j < sql.Length && !(sql[j] == '\'' && (j + 1 == sql.Length || sql[j + 1] != '\''))) j += sql[j] == '\'' ? 2 : 1;
                if (sb.Length > 0 && (sb[sb.Length - 1] == 'N' || sb[sb.Length - 1] == 'n') && (sb.Length == 1 || !char.IsLetterOrDigit(sb[sb.Length - 2]) && sb[sb.Length - 2] != '_'))
                    sb.Length--;
                sb.Append('\u0001').Append(lits.Count).Append('\u0002');
                lits.Add(sql.Substring(i, Math.Min(j, sql.Length - 1) - i + 1));
                i = j;
            }
            return sb.ToString();
        }

        static string Unmask(string s, List<string> lits) { return Regex.Replace(s, "\u0001(\\d+)\u0002", m => lits[int.Parse(m.Groups[1].Value)]); }

        static object Val(Batch b, string tok)
        {
            tok = tok.Trim();
            var m = Regex.Match(tok, "^\u0001(\\d+)\u0002$");
            if (m.Success) { string l = b.Lits[int.Parse(m.Groups[1].Value)]; return l.Substring(1, l.Length - 2).Replace("''", "'"); }
            if (tok.StartsWith("@")) { object v; if (!b.Vars.TryGetValue(tok, out v)) throw Err(137, "Must declare the scalar variable \"" + tok + "\"."); return v is DBNull ? null : v; }
            if (tok.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;
            long n; if (long.TryParse(tok, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            return tok.StartsWith("[") ? tok.Substring(1, tok.Length - 2).Replace("]]", "]") : tok;
        }

        static string Name(Batch b, string tok) { return Convert.ToString(Val(b, tok)); }
        static string Obj(string name) { return Regex.Replace(name ?? "", @"^\[?dbo\]?\.", "", RegexOptions.IgnoreCase).Trim('[', ']'); }

        static string Lit(Batch b, object v)
        {
            if (v == null || v is DBNull) return "NULL";
            if (!(v is string)) return Convert.ToString(v, CultureInfo.InvariantCulture);
            b.Lits.Add("'" + ((string)v).Replace("'", "''") + "'");
            return "\u0001" + (b.Lits.Count - 1) + "\u0002";
        }

        // ------------------------------------------------------------------ statements

        static bool Is(string s, string pattern, out Match m) { m = Regex.Match(s, pattern, I); return m.Success; }

        static void Stmt(Batch b, string s)
        {
            Match m;
            if (s.Length == 0) return;
            if (Is(s, @"^USE\s+(\S+)$", out m)) Use(b.C, Name(b, m.Groups[1].Value));
            else if (Is(s, @"^DECLARE\s+(@\w+)", out m)) b.Vars[m.Groups[1].Value] = DBNull.Value;
            else if (Is(s, @"^SET\s+\w+\s+(ON|OFF)$", out m)) { }
            else if (Is(s, @"^EXEC(?:UTE)?\s+(?:(@\w+)\s*=\s*)?(\w+)\s*(.*)$", out m))
            {
                object r = Proc(b, m.Groups[2].Value, m.Groups[3].Value);
                if (m.Groups[1].Success) b.Vars[m.Groups[1].Value] = r;
            }
            else if (Is(s, @"^IF\s+(.+?)\s+((?:CREATE|DROP|ALTER|GRANT|DENY|REVOKE|EXEC|INSERT|UPDATE|DELETE)\s.*)$", out m))
            {
                if (Convert.ToInt64(Scalar(b, "SELECT CASE WHEN (" + Funcs(b, m.Groups[1].Value) + ") THEN 1 ELSE 0 END")) == 1) Stmt(b, m.Groups[2].Value);
            }
            else if (!Server(b, s)) Sql(b, s);
        }

        static object Proc(Batch b, string name, string args)
        {
            var a = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(args, @"@(\w+)\s*=\s*([^,]+)")) a[m.Groups[1].Value] = Val(b, m.Groups[2].Value);
            object owner; if (!a.TryGetValue("LockOwner", out owner)) owner = "Transaction";
            object res;
            // Only the two applock procedures exist here. Any other name, including SQL Server's
            // own system procedures, gives error 2812.
            switch (name.ToLowerInvariant())
            {
                case "sp_getapplock":
                    // @LockMode is never read, so every lock here behaves as exclusive: two Shared
                    // requests on one resource block each other, which SQL Server's lock modes
                    // would allow.
                    return (long)GetAppLock(b.C, Convert.ToString(a.TryGetValue("Resource", out res) ? res : ""), (string)owner,
                        a.TryGetValue("LockTimeout", out res) ? Convert.ToInt32(res) : -1);
                case "sp_releaseapplock":
                    return (long)ReleaseAppLock(b.C, Convert.ToString(a.TryGetValue("Resource", out res) ? res : ""), (string)owner);
            }
            throw Err(2812, "Could not find stored procedure '" + name + "'.");
        }

        static bool Server(Batch b, string s)
        {
            Match m;
            // Only a single-column key with no ON DELETE or ON UPDATE clause matches this pattern,
            // so composite or cascading keys are not turned into triggers.
            if (Is(s, @"^ALTER\s+TABLE\s+(\S+)\s+ADD\s+CONSTRAINT\s+(\S+)\s+FOREIGN\s+KEY\s*\(\s*([^)\s]+)\s*\)\s*REFERENCES\s+(\S+)\s*\(\s*([^)\s]+)\s*\)$", out m))
            {
                ForeignKey(b, Obj(m.Groups[1].Value), Obj(m.Groups[2].Value), Obj(m.Groups[3].Value), Obj(m.Groups[4].Value), Obj(m.Groups[5].Value));
                return true;
            }
            if (!Is(s, @"^((CREATE|ALTER|DROP)\s+(DATABASE|LOGIN|USER|ROLE)|GRANT|DENY|REVOKE|KILL|BACKUP|RESTORE)\b", out m)) return false;
            // Only a sysadmin may run these statements. SQL Server also allows logins that hold
            // the specific permission or fixed server role, such as dbcreator for CREATE DATABASE.
            if (!b.C.SysAdmin) throw Err(262, "Permission denied in database '" + b.C.Db + "' (" + m.Value.ToUpperInvariant() + ").");
            string db = b.C.Db;
            if (Is(s, @"^CREATE\s+DATABASE\s+(\S+)", out m)) CreateDb(Name(b, m.Groups[1].Value));
            else if (Is(s, @"^ALTER\s+DATABASE\s+(\S+)\s+SET\s+(\w+)(.*)$", out m)) AlterDb(b, Name(b, m.Groups[1].Value), m.Groups[2].Value.ToUpperInvariant(), m.Groups[3].Value);
            else if (Is(s, @"^DROP\s+DATABASE\s+(\S+)$", out m)) DropDb(b, Name(b, m.Groups[1].Value));
            else if (Is(s, @"^CREATE\s+LOGIN\s+(\S+)\s+(.*)$", out m))
            {
                string name = Name(b, m.Groups[1].Value);
                if (Cat("SELECT 1 FROM srv_logins WHERE name=@0", name) != null) throw Err(15025, "The server principal '" + name + "' already exists.");
                var pwd = Regex.Match(m.Groups[2].Value, "PASSWORD\\s*=\\s*(\u0001\\d+\u0002|@\\w+)", I);
                var def = Regex.Match(m.Groups[2].Value, @"DEFAULT_DATABASE\s*=\s*([^\s,]+)", I);
                CatExec("INSERT INTO srv_logins SELECT @0, MAX(256, IFNULL(MAX(principal_id), 0) + 1), @1, @2, 0, @3 FROM srv_logins", name,
                    pwd.Success ? "S" : "W", pwd.Success ? Hash(Name(b, pwd.Groups[1].Value)) : null, def.Success ? Name(b, def.Groups[1].Value) : "master");
            }
            else if (Is(s, @"^ALTER\s+LOGIN\s+(\S+)\s+(ENABLE|DISABLE|WITH\s+PASSWORD\s*=\s*(\S+))", out m))
            {
                string name = Name(b, m.Groups[1].Value), op = m.Groups[2].Value.ToUpperInvariant();
                using (var c = Master())
                    if (Exec(c, op.StartsWith("WITH") ? "UPDATE srv_logins SET pwd=@1 WHERE name=@0" : "UPDATE srv_logins SET disabled=@1 WHERE name=@0",
                        name, op.StartsWith("WITH") ? (object)Hash(Name(b, m.Groups[3].Value)) : op == "DISABLE" ? 1L : 0L) == 0)
                        throw Err(15151, "Cannot alter the login '" + name + "', because it does not exist or you do not have permission.");
            }
            else if (Is(s, @"^DROP\s+LOGIN\s+(\S+)$", out m))
            {
                string name = Name(b, m.Groups[1].Value);
                using (var c = Master())
                    if (Exec(c, "DELETE FROM srv_logins WHERE name=@0", name) == 0) throw Err(15151, "Cannot drop the login '" + name + "', because it does not exist or you do not have permission.");
            }
            else if (Is(s, @"^CREATE\s+(USER|ROLE)\s+(\S+)(?:\s+(?:FOR|FROM)\s+LOGIN\s+(\S+))?", out m))
            {
                string name = Name(b, m.Groups[2].Value), login = m.Groups[3].Success ? Name(b, m.Groups[3].Value) : null;
                if (Principal(db, name) != null) throw Err(15023, "User, group, or role '" + name + "' already exists in the current database.");
                if (login != null && Cat("SELECT 1 FROM srv_logins WHERE name=@0", login) == null) throw Err(15007, "'" + login + "' is not a valid login or you do not have permission.");
                CatExec("INSERT INTO srv_principals SELECT @0, @1, @2, @3, MAX(5, IFNULL(MAX(principal_id), 0) + 1) FROM srv_principals WHERE db=@0",
                    db, name, m.Groups[1].Value.ToUpperInvariant() == "USER" ? "U" : "R", login);
            }
            else if (Is(s, @"^ALTER\s+ROLE\s+(\S+)\s+(ADD|DROP)\s+MEMBER\s+(\S+)$", out m))
            {
                string role = Name(b, m.Groups[1].Value), member = Name(b, m.Groups[3].Value);
                if (Principal(db, role) == null || Principal(db, member) == null) throw Err(15151, "Cannot alter the role '" + role + "', because it does not exist or you do not have permission.");
                CatExec(m.Groups[2].Value.ToUpperInvariant() == "ADD" ? "INSERT OR IGNORE INTO srv_members VALUES (@0, @1, @2)" : "DELETE FROM srv_members WHERE db=@0 AND role=@1 AND member=@2", db, role, member);
            }
            else if (Is(s, @"^(GRANT|DENY|REVOKE)\s+(.+?)\s+ON\s+(\S+)\s+(?:TO|FROM)\s+(\S+)$", out m))
            {
                // The securable is not checked to exist, and every SCHEMA:: target is stored as
                // SCHEMA::dbo. SQL Server rejects an object that does not exist.
                string who = Name(b, m.Groups[4].Value), obj = m.Groups[3].Value.StartsWith("SCHEMA::", StringComparison.OrdinalIgnoreCase) ? "SCHEMA::dbo" : Obj(m.Groups[3].Value);
                if (Principal(db, who) == null) throw Err(15151, "Cannot find the user '" + who + "', because it does not exist or you do not have permission.");
                using (var c = Master())
                    foreach (var a in m.Groups[2].Value.Split(','))
                        Exec(c, m.Groups[1].Value.ToUpperInvariant() == "REVOKE" ? "DELETE FROM srv_perms WHERE db=@0 AND action=@2 AND object=@3 AND principal=@4"
                            : "INSERT OR REPLACE INTO srv_perms VALUES (@0, @1, @2, @3, @4)", db, m.Groups[1].Value.Substring(0, 1).ToUpperInvariant(), a.Trim().ToUpperInvariant(), obj, who);
            }
            else if (Is(s, @"^KILL\s+(\d+)$", out m))
            {
                int spid = int.Parse(m.Groups[1].Value);
                SqlConnection victim;
                lock (Gate) victim = Sessions.FirstOrDefault(x => x.Spid == spid);
                if (victim == null) throw Err(6106, "Process ID " + spid + " is not an active process ID.");
                if (victim == b.C) throw Err(6104, "Cannot use KILL to kill your own process.");
                Kill(victim);
            }
            else if (Is(s, @"^BACKUP\s+DATABASE\s+(\S+)\s+TO\s+DISK\s*=\s*(\S+)(?:\s+WITH\s+(.*))?$", out m)) Backup(b, Name(b, m.Groups[1].Value), Name(b, m.Groups[2].Value), m.Groups[3].Value);
            else if (Is(s, @"^RESTORE\s+(VERIFYONLY|FILELISTONLY)\s+FROM\s+DISK\s*=\s*(\S+)", out m))
            {
                var meta = ReadBak(Name(b, m.Groups[2].Value));
                // VERIFYONLY returns no message here. FILELISTONLY returns six columns, far fewer
                // than SQL Server's result has.
                if (m.Groups[1].Value.ToUpperInvariant() == "FILELISTONLY")
                    b.R.Sets.Add(Set(new[] { "LogicalName", "PhysicalName", "Type", "FileGroupName", "Size", "FileId" },
                        new List<object[]> { new object[] { meta[1], meta[5], "D", "PRIMARY", new FileInfo(Name(b, m.Groups[2].Value)).Length, 1L } }, null));
            }
            else if (Is(s, @"^RESTORE\s+DATABASE\s+(\S+)\s+FROM\s+DISK\s*=\s*(\S+)(?:\s+WITH\s+(.*))?$", out m)) Restore(b, Name(b, m.Groups[1].Value), Name(b, m.Groups[2].Value), m.Groups[3].Value);
            else throw Err(102, "Incorrect syntax near '" + s.Split(' ')[0] + "' (not supported by the SQL Server stand-in).");
            return true;
        }

        static object Principal(string db, string name)
        {
            // Every name starting with db_ counts as an existing role with the same id, 16384. SQL
            // Server has only its fixed db_ roles, each with its own id.
            if (Fixed.Contains(name, StringComparer.OrdinalIgnoreCase) || name.StartsWith("db_", StringComparison.OrdinalIgnoreCase))
                return name.StartsWith("db_", StringComparison.OrdinalIgnoreCase) ? 16384L : (long)Array.FindIndex(Fixed, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            return Cat("SELECT principal_id FROM srv_principals WHERE db=@0 AND name=@1", db, name);
        }

        static string UserOf(SqlConnection c, string db) { return Cat("SELECT name FROM srv_principals WHERE db=@0 AND kind='U' AND login=@1", db, c.Login) as string; }

        /// <summary>SQLite cannot add a constraint to a table: the foreign key becomes four checking triggers.</summary>
        static void ForeignKey(Batch b, string t, string fk, string col, string p, string pc)
        {
            string miss = "NEW.[" + col + "] IS NOT NULL AND NOT EXISTS (SELECT 1 FROM [" + p + "] WHERE [" + pc + "]=NEW.[" + col + "])";
            string used = "EXISTS (SELECT 1 FROM [" + t + "] WHERE [" + col + "]=OLD.[" + pc + "])";
            string fail = " BEGIN SELECT RAISE(ABORT, 'FOREIGN KEY constraint failed: " + fk + "'); END";
            try
            {
                if (Convert.ToInt64(Q(b.C.Lite, "SELECT COUNT(*) FROM [" + t + "] AS NEW WHERE " + miss)[0][0]) > 0)
                    throw Err(547, "The ALTER TABLE statement conflicted with the FOREIGN KEY constraint \"" + fk + "\". The conflict occurred in table \"dbo." + p + "\", column '" + pc + "'.");
                Exec(b.C.Lite, "CREATE TRIGGER [" + fk + "_i] BEFORE INSERT ON [" + t + "] WHEN " + miss + fail + ";"
                    + "CREATE TRIGGER [" + fk + "_u] BEFORE UPDATE OF [" + col + "] ON [" + t + "] WHEN " + miss + fail + ";"
                    + "CREATE TRIGGER [" + fk + "_d] BEFORE DELETE ON [" + p + "] WHEN " + used + fail + ";"
                    + "CREATE TRIGGER [" + fk + "_k] BEFORE UPDATE OF [" + pc + "] ON [" + p + "] WHEN OLD.[" + pc + "] IS NOT NEW.[" + pc + "] AND " + used + fail);
            }
            catch (SqliteException e) { throw Map(e, b.C); }
        }

        // ------------------------------------------------------------------ databases

        static void CreateDb(string name)
        {
            lock (Gate)
            {
                if (DbRow(name) != null) throw Err(1801, "Database '" + name + "' already exists. Choose a different database name.");
                string path = Path.Combine(Root, name + ".mdf");
                if (File.Exists(path)) throw Err(5170, "Cannot create file '" + path + "' because it already exists. CREATE DATABASE failed.");
                using (OpenFile(path)) { }
                CatExec("INSERT INTO srv_databases SELECT @0, MAX(4, IFNULL(MAX(database_id), 0)) + 1, @1, 'MULTI_USER', @2 FROM srv_databases", name, path, Bind(DateTime.Now));
            }
        }

        static List<SqlConnection> Others(SqlConnection self, string db)
        {
            lock (Gate) return Sessions.Where(x => x != self && string.Equals(x.Db, db, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        static void AlterDb(Batch b, string name, string option, string rest)
        {
            var row = DbRow(name);
            if (row == null) throw Err(5011, "User does not have permission to alter database '" + name + "', the database does not exist, or the database is not in a state that allows access checks.");
            // Options other than user access, such as RECOVERY, are accepted with no effect.
            if (option != "SINGLE_USER" && option != "MULTI_USER" && option != "RESTRICTED_USER") return;
            var others = Others(b.C, (string)row[0]);
            if (option == "SINGLE_USER" && others.Count > 0)
            {
                if (!Regex.IsMatch(rest, @"ROLLBACK\s+IMMEDIATE", I)) throw Err(5061, "ALTER DATABASE failed because a lock could not be placed on database '" + name + "'. Try again later.");
                foreach (var o in others) Kill(o);
            }
            CatExec("UPDATE srv_databases SET user_access=@1 WHERE name=@0", name, option);
        }

        static void DropDb(Batch b, string name)
        {
            var row = DbRow(name);
            if (row == null || (string)row[0] == "master") throw Err(3701, "Cannot drop the database '" + name + "', because it does not exist or you do not have permission.");
            if (Others(null, (string)row[0]).Count > 0) throw Err(3702, "Cannot drop database \"" + name + "\" because it is currently in use.");
            DeleteFiles((string)row[2]);
            using (var c = Master())
                foreach (var t in new[] { "srv_databases WHERE name=@0", "srv_principals WHERE db=@0", "srv_members WHERE db=@0", "srv_perms WHERE db=@0" })
                    Exec(c, "DELETE FROM " + t, row[0]);
        }

        static void DeleteFiles(string path)
        {
            foreach (var x in new[] { "", "-wal", "-shm", "-journal" }) if (File.Exists(path + x)) File.Delete(path + x);
        }

        /// <summary>A backup is a consistent SQLite copy of the database (VACUUM INTO) carrying a header table.</summary>
        static void Backup(Batch b, string name, string file, string with)
        {
            var row = DbRow(name);
            if (row == null) throw Err(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            var set = Regex.Match(with ?? "", "\\bNAME\\s*=\\s*(\u0001\\d+\u0002)", I);
            try
            {
                // An existing backup file is replaced. SQL Server instead appends a new backup set
                // unless WITH INIT or FORMAT is given. WITH options other than NAME are ignored.
                if (File.Exists(file)) File.Delete(file);
                using (var src = OpenFile((string)row[2])) Exec(src, "VACUUM INTO @0", file);
                using (var bak = OpenFile(file, false))
                {
                    Exec(bak, "CREATE TABLE " + BakMeta + " (database_name, logical_name, backup_name, backup_date, server_version, physical_name)");
                    Exec(bak, "INSERT INTO " + BakMeta + " VALUES (@0, @0, @1, @2, @3, @4)", row[0], set.Success ? Name(b, set.Groups[1].Value) : null, Bind(DateTime.Now), SqliteConnection.SQLiteVersion, row[2]);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SqliteException)
            {
                throw Err(3201, "Cannot open backup device '" + file + "'. Operating system error (" + e.Message + "). BACKUP DATABASE is terminating abnormally.", e);
            }
        }

        /// <summary>Checks a backup file and returns its header row.</summary>
        static object[] ReadBak(string file)
        {
            if (!File.Exists(file)) throw Err(3201, "Cannot open backup device '" + file + "'. Operating system error 2(The system cannot find the file specified.).");
            try
            {
                using (var c = new SqliteConnection("Data Source=" + file + ";Version=3;Read Only=True"))
                {
                    c.Open();
                    if (Convert.ToString(Q(c, "PRAGMA quick_check")[0][0]) != "ok") throw Err(3189, "Damage to the backup set was detected.");
                    return Q(c, "SELECT database_name, logical_name, backup_name, backup_date, server_version, physical_name FROM " + BakMeta)[0];
                }
            }
            catch (Exception e) when (e is SqliteException || e is ArgumentException)
            {
                throw Err(3241, "The media family on device '" + file + "' is incorrectly formed. SQL Server cannot process this media family. RESTORE is terminating abnormally.", e);
            }
        }

        static void Restore(Batch b, string name, string file, string with)
        {
            var meta = ReadBak(file);
            with = with ?? "";
            string target = null;
            foreach (Match mv in Regex.Matches(with, @"\bMOVE\s+(\S+)\s+TO\s+([^\s,]+)", I))
            {
                if (!string.Equals(Name(b, mv.Groups[1].Value), (string)meta[1], StringComparison.OrdinalIgnoreCase))
                    throw Err(3234, "Logical file '" + Name(b, mv.Groups[1].Value) + "' is not part of database '" + name + "'. Use RESTORE FILELISTONLY to list the logical file names.");
                target = Name(b, mv.Groups[2].Value);
            }
            lock (Gate)
            {
                var row = DbRow(name);
                // Error 3154 is raised whenever the target database exists and REPLACE is absent,
                // even when the backup holds that same database, a case where SQL Server does not
                // raise it. The backup's database name is never compared.
                if (row != null && !Regex.IsMatch(with, @"\bREPLACE\b", I))
                    throw Err(3154, "The backup set holds a backup of a database other than the existing '" + name + "' database. RESTORE DATABASE is terminating abnormally.");
                if (row != null && Others(b.C, (string)row[0]).Count > 0) throw Err(3101, "Exclusive access could not be obtained because the database is in use.");
                string path = target ?? (row != null ? (string)row[2] : Path.Combine(Root, name + ".mdf"));
                try
                {
                    File.Copy(file, path + ".restoring", true);
                    using (var c = OpenFile(path + ".restoring", false)) Exec(c, "DROP TABLE " + BakMeta);
                    if (row != null) DeleteFiles((string)row[2]);
                    DeleteFiles(path);
                    File.Move(path + ".restoring", path);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    throw Err(3013, "RESTORE DATABASE is terminating abnormally (" + e.Message + ").", e);
                }
                if (row == null) CatExec("INSERT INTO srv_databases SELECT @0, MAX(4, IFNULL(MAX(database_id), 0)) + 1, @1, 'MULTI_USER', @2 FROM srv_databases", name, path, Bind(DateTime.Now));
                else CatExec("UPDATE srv_databases SET physical_name=@1 WHERE name=@0", row[0], path);
            }
        }

        internal static string IdentityColumn(SqlConnection c, string table)
        {
            Live(c);
            table = Obj(table);
            var sql = Q(c.Lite, "SELECT sql FROM sqlite_master WHERE type='table' AND name=@0 COLLATE NOCASE", table);
            if (sql.Count == 0 || Convert.ToString(sql[0][0]).IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) < 0) return null;
            return Q(c.Lite, "SELECT name FROM pragma_table_info(@0) WHERE pk=1", table).Select(r => (string)r[0]).FirstOrDefault();
        }
    }
}
