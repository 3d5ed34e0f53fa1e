/*
 * Finds, creates and opens the SQL Server databases that hold each company, and rewrites the
 * program's JET-style queries and DDL into T-SQL. A company is reached through a small key=value
 * pointer file. Open reads it with ReadPointer and connects to the local instance over shared
 * memory (lpc:), or, when the pointer names a Server, goes through OpenRemote, which tries that
 * host and then each listed address over TCP using a per-device password. New companies go through
 * CreateDatabase and then GrantAppAccess, each on its own master connection from OpenMaster.
 * SqlException failures are rethrown as DatabaseUnavailableException, with user text from Describe
 * or DescribeRemote.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelralin.Core.Infrastructure
{
    /// <summary>
    /// Only passes a message to the BusinessException base; nothing in this file throws it.
    /// </summary>
    public sealed class SubDeviceOutdatedException : Domain.BusinessException
    {
        public SubDeviceOutdatedException(string message) : base(message) { }
    }

    public static class SqlCompany
    {
        public const string Ext = ".amsql";
        public const string AppRole = "almo_app"; // database role granted to the local Windows users

        /// <summary>
        /// OpenRemote compares DescribeRemote's result with MainUnavailableMessage to decide
        /// whether to try the next host or stop at once.
        /// </summary>
        public const string MainUnavailableMessage =
            "الجهاز الرئيسي غير متاح. تأكد أنه يعمل وأنه متصل بنفس الشبكة (كابل أو راوتر أو Wi-Fi)، ثم أعد المحاولة.";
        public const string DeviceRevokedMessage =
            "هذا الجهاز موقوف من الجهاز الرئيسي أو أن كود الربط قديم. اطلب من مدير البرنامج على الجهاز الرئيسي كود ربط جديد لهذا الجهاز ثم «ربط بجهاز رئيسي».";
        public const string MainDatabaseMissingMessage =
            "قاعدة بيانات الشركة غير موجودة على الجهاز الرئيسي. تأكد من الجهاز الرئيسي ثم اربط هذا الجهاز من جديد.";

        /// <summary>Prefix of every company database: PelralinSQL_&lt;code&gt; — visible in SSMS / Management Studio.</summary>
        public static string DbPrefix
        {
            get
            {
                // An unset or empty variable falls back to the built-in prefix, so
                // DatabaseNameFor("A1") gives PelralinSQL_A1 unless the variable overrides it.
                var v = Environment.GetEnvironmentVariable("PELRALIN_DB_PREFIX");
                return string.IsNullOrEmpty(v) ? "PelralinSQL_" : v;
            }
        }

        public static string Instance
        {
            get
            {
                // Lookup order: environment variable, then the registry value, then the built-in
                // default instance.
                var o = Environment.GetEnvironmentVariable("PELRALIN_SQL_INSTANCE");
                if (!string.IsNullOrEmpty(o)) return o;
                try
                {
                    // The 64-bit registry view is requested explicitly, so a 32-bit process reads
                    // the same key as a 64-bit one instead of a redirected copy.
                    using (var hk = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                        .OpenSubKey(@"Software\PelralinSQL"))
                    {
                        var v = hk == null ? null : hk.GetValue("SqlInstance") as string;
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                }
                catch { }
                return @".\PELRALIN";
            }
        }

        /// <summary>
        /// Uses Windows authentication over the lpc: shared-memory protocol, so it reaches only an
        /// instance on this machine; a null database connects to master.
        /// </summary>
        public static string ConnectionString(string database)
        {
            var b = new SqlConnectionStringBuilder
            {
                DataSource = "lpc:" + Instance, InitialCatalog = database ?? "master",
                IntegratedSecurity = true, ApplicationName = "PelralinSQL", ConnectTimeout = 20, Pooling = true
            };
            return b.ConnectionString;
        }

        // ------------------------------------------------------------------ remote sub-device

        public static void WriteRemotePointer(string file, Services.LinkInfo i)
        {
            // ReadPointer rejects any file whose Database fails ValidDbName, so writing an invalid
            // name here would leave a pointer that can never be opened.
            if (!ValidDbName(i.Database)) throw new ArgumentException("database");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            var sb = new StringBuilder();
            // The header line has no '=', so ReadPointer skips it.
            sb.AppendLine("# Mehwar sub-device - company on the main PC (no secrets)");
            sb.Append("Database=").AppendLine(i.Database);
            sb.Append("Code=").AppendLine(i.CompanyCode);
            sb.Append("CompanyName=").AppendLine(i.CompanyName);
            sb.Append("Server=").AppendLine(i.Computer);
            // Invariant-culture digits, so ReadPointer's int.TryParse reads the number back.
            sb.Append("Port=").AppendLine(i.Port.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // A null list is written as an empty value; ReadPointer splits with
            // RemoveEmptyEntries, so that comes back as an empty list.
            sb.Append("Addresses=").AppendLine(string.Join(",", i.Addresses ?? new System.Collections.Generic.List<string>()));
            sb.Append("Login=").AppendLine(i.Login);
            sb.Append("DeviceName=").AppendLine(i.DeviceName);
            // Round-trip "o" format, which ReadPointer parses with RoundtripKind so the value
            // keeps its UTC kind.
            sb.Append("Created=").AppendLine(DateTime.UtcNow.ToString("o"));
            System.IO.File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// SQL login over TCP to host,port with the pointer's Login and the device password. The
        /// traffic is encrypted and the server certificate is accepted without validation. The
        /// 5-second timeout keeps OpenRemote's walk over several hosts short.
        /// </summary>
        public static string RemoteConnectionString(Pointer p, string host, string password)
        {
            var b = new SqlConnectionStringBuilder
            {
                DataSource = "tcp:" + host + "," + p.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                InitialCatalog = p.Database, IntegratedSecurity = false,
                UserID = p.Login, Password = password,
                Encrypt = true, TrustServerCertificate = true,
                ApplicationName = "PelralinSQL", ConnectTimeout = 5, Pooling = true
            };
            return b.ConnectionString;
        }

        /// <summary>
        /// Maps SqlException.Number to a user message. The first group maps to
        /// MainUnavailableMessage, the second to DeviceRevokedMessage, and 4060 to
        /// MainDatabaseMissingMessage. Any other number returns null, which OpenRemote treats like
        /// an unreachable host.
        /// </summary>
        public static string DescribeRemote(int number)
        {
            switch (number)
            {
                case -2: case -1: case 2: case 53: case 64: case 121: case 258: case 1225:
                case 10053: case 10054: case 10060: case 10061: case 11001: case 11004:
                    return MainUnavailableMessage;
                case 18456: case 18470: case 18488:
                    return DeviceRevokedMessage;
                case 4060:
                    return MainDatabaseMissingMessage;
            }
            return null;
        }

        /// <summary>
        /// A line is skipped when '=' is missing or comes first, so comments and blank lines are
        /// ignored. Keys are matched case-sensitively, unknown keys are dropped, and a repeated key
        /// overwrites the earlier value.
        /// </summary>
        public static Pointer ReadPointer(string file)
        {
            var p = new Pointer();
            foreach (var line in System.IO.File.ReadAllLines(file, Encoding.UTF8))
            {
                var eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var k = line.Substring(0, eq).Trim();
                var v = line.Substring(eq + 1).Trim();
                if (k == "Database") p.Database = v;
                else if (k == "Code") p.Code = v;
                else if (k == "Instance") p.Instance = v;
                else if (k == "Created") { DateTime d; if (DateTime.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out d)) p.Created = d; }
                else if (k == "Server") p.Server = v;
                else if (k == "Port") { int pt; if (int.TryParse(v, out pt) && pt > 0 && pt < 65536) p.Port = pt; }
                else if (k == "Addresses") p.Addresses = new System.Collections.Generic.List<string>(v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                else if (k == "Login") p.Login = v;
                else if (k == "DeviceName") p.DeviceName = v;
                else if (k == "CompanyName") p.CompanyName = v;
            }
            // Every pointer, local or remote, must name a valid database; otherwise the file
            // counts as corrupt.
            if (!ValidDbName(p.Database)) throw new System.IO.InvalidDataException("Invalid company pointer: " + file);
            return p;
        }

        /// <summary>
        /// Writes a local pointer with no Server, so IsRemote stays false and Open uses the local
        /// instance.
        /// </summary>
        public static void WritePointer(string file, string database, string code)
        {
            if (!ValidDbName(database)) throw new ArgumentException("database");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            var text = "# Pelralin SQL Server edition - company pointer (no secrets)\r\n"
                     + "Database=" + database + "\r\n"
                     + "Code=" + code + "\r\n"
                     + "Created=" + DateTime.UtcNow.ToString("o") + "\r\n";
            System.IO.File.WriteAllText(file, text, Encoding.UTF8);
        }

        /// <summary>Allowed database names: an ASCII letter followed by ASCII letters, digits or underscores, at most 100 characters.</summary>
        public static bool ValidDbName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.Length <= 100 &&
                   Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_]*$");
        }

        /// <summary>Open the company database referenced by a pointer file. A sub-device pointer connects to the
        /// server on the main device.</summary>
        public static Db Open(string pointerFile)
        {
            // A missing pointer file is reported before any parsing or connection attempt.
            if (!System.IO.File.Exists(pointerFile)) throw new System.IO.FileNotFoundException("Company not found", pointerFile);
            var p = ReadPointer(pointerFile);
            if (p.IsRemote) return OpenRemote(p, pointerFile);
            // Local connection failures are rethrown with Describe's text, keeping the
            // SqlException as the inner exception.
            try { return Db.OpenSql(ConnectionString(p.Database), p.Database, pointerFile); }
            catch (SqlException e) { throw new DatabaseUnavailableException(Describe(e), e); }
        }

        private static Db OpenRemote(Pointer p, string pointerFile)
        {
            // The password is loaded through DeviceSecret, keyed by the pointer path and database
            // name, once for all hosts.
            string password = Services.DeviceSecret.Load(pointerFile, p.Database);
            // Server is tried first, then each address not already listed. For example,
            // Server=MAIN with Addresses=HOSTB,MAIN tries MAIN, then HOSTB.
            var hosts = new System.Collections.Generic.List<string> { p.Server };
            foreach (var a in p.Addresses) if (!hosts.Contains(a)) hosts.Add(a);

            SqlException last = null;
            foreach (var host in hosts)
            {
                try
                {
                    var db = Db.OpenSql(RemoteConnectionString(p, host, password), p.Database, pointerFile);
                    // The returned Db is marked remote and tagged with the device name before the
                    // last-seen update runs on it.
                    db.IsRemote = true;
                    db.DeviceName = p.DeviceName;
                    Services.DeviceService.TouchLastSeen(db);
                    return db;
                }
                catch (SqlException e)
                {
                    last = e;
                    string msg = DescribeRemote(e.Number);
                    // A revoked-device or missing-database message ends the loop at once.
                    // Unreachable hosts and unrecognized errors fall through to the next host.
                    if (msg != null && msg != MainUnavailableMessage) throw new DatabaseUnavailableException(msg, e);
                }
            }
            // Reached only after every host failed with an unreachable or unrecognized error; the
            // last SqlException is kept as the inner exception.
            throw new DatabaseUnavailableException(MainUnavailableMessage, last);
        }

        public static Db OpenMaster()
        {
            try { return Db.OpenSql(ConnectionString("master"), "master", null); }
            catch (SqlException e) { throw new DatabaseUnavailableException(Describe(e), e); }
        }

        /// <summary>
        /// Each character that is not an ASCII letter or digit becomes '_', then the name is cut to
        /// 90 characters. For example, code "ش-12" gives PelralinSQL___12, and a null code gives
        /// only the prefix.
        /// </summary>
        public static string DatabaseNameFor(string code)
        {
            var sb = new StringBuilder(DbPrefix);
            foreach (char c in code ?? "") sb.Append(c < 128 && char.IsLetterOrDigit(c) ? c : '_');
            var name = sb.ToString();
            if (name.Length > 90) name = name.Substring(0, 90);
            return name;
        }

        public static bool DatabaseExists(Db master, string name)
        {
            // The name is passed as a '?' parameter rather than spliced into the query text.
            return master.ScalarInt("SELECT COUNT(*) FROM sys.databases WHERE name=?", name) > 0;
        }

        public static void CreateDatabase(string name)
        {
            // Validation keeps the bracketed name in the statements below to letters, digits and
            // underscores, so it cannot contain ']'.
            if (!ValidDbName(name)) throw new ArgumentException("Invalid database name");
            using (var master = OpenMaster())
            {
                // An existing database is an error here, while DropDatabase treats a missing one
                // as a no-op.
                if (DatabaseExists(master, name)) throw new InvalidOperationException("Database already exists: " + name);
                // Arabic_100_CI_AS is case-insensitive and accent-sensitive, which sets how text
                // is compared in every company table.
                master.ExecuteRaw("CREATE DATABASE [" + name + "] COLLATE Arabic_100_CI_AS");
                // ROLLBACK IMMEDIATE ends other sessions, because READ_COMMITTED_SNAPSHOT can only
                // be changed when no other connection is using the database.
                master.ExecuteRaw("ALTER DATABASE [" + name + "] SET RECOVERY SIMPLE; "
                    + "ALTER DATABASE [" + name + "] SET READ_COMMITTED_SNAPSHOT ON WITH ROLLBACK IMMEDIATE; "
                    + "ALTER DATABASE [" + name + "] SET PAGE_VERIFY CHECKSUM;");
            }
            // Called after the master connection above is disposed; it opens its own.
            GrantAppAccess(name);
        }

        /// <summary>Create/refresh the BUILTIN\Users login, its user in the company database and the app role,
        /// and deny changes to the protected tables.</summary>
        public static void GrantAppAccess(string name)
        {
            if (!ValidDbName(name)) throw new ArgumentException("Invalid database name");
            using (var master = OpenMaster())
            {
                // Every step here and below is guarded or repeatable, so running it again on an
                // existing database refreshes access instead of failing.
                master.ExecuteRaw("IF SUSER_ID(N'BUILTIN\\Users') IS NULL CREATE LOGIN [BUILTIN\\Users] FROM WINDOWS WITH DEFAULT_DATABASE=[master]");
                // USE switches the batch to the company database. The role gets read and write on
                // the whole dbo schema, and the local Users group joins both that role and
                // db_backupoperator. The DENYs then override the schema grant on the listed
                // tables, but only for tables that already exist, so calling this again after an
                // upgrade adds those tables applies them.
                master.ExecuteRaw("USE [" + name + "]; "
                    + "IF DATABASE_PRINCIPAL_ID(N'" + AppRole + "') IS NULL CREATE ROLE [" + AppRole + "]; "
                    + "GRANT SELECT, INSERT, UPDATE, DELETE ON SCHEMA::dbo TO [" + AppRole + "]; "
                    + "IF USER_ID(N'BUILTIN\\Users') IS NULL CREATE USER [BUILTIN\\Users] FOR LOGIN [BUILTIN\\Users]; "
                    + "ALTER ROLE [" + AppRole + "] ADD MEMBER [BUILTIN\\Users]; "
                    + "ALTER ROLE [db_backupoperator] ADD MEMBER [BUILTIN\\Users]; "
                    + "IF OBJECT_ID(N'dbo.AppUpdates') IS NOT NULL DENY INSERT, UPDATE, DELETE ON dbo.AppUpdates TO [" + AppRole + "]; "
                    + "IF OBJECT_ID(N'dbo.DocPrintLabels') IS NOT NULL DENY UPDATE, DELETE ON dbo.DocPrintLabels TO [" + AppRole + "]; "
                    + "IF OBJECT_ID(N'dbo.PrintEvents') IS NOT NULL DENY DELETE ON dbo.PrintEvents TO [" + AppRole + "]; "
                    + "IF OBJECT_ID(N'dbo.PrintTemplateImages') IS NOT NULL DENY UPDATE, DELETE ON dbo.PrintTemplateImages TO [" + AppRole + "];");
            }
        }

        /// <summary>
        /// An invalid name or a missing database returns silently instead of throwing.
        /// </summary>
        public static void DropDatabase(string name)
        {
            if (!ValidDbName(name)) return;
            using (var master = OpenMaster())
            {
                if (!DatabaseExists(master, name)) return;
                // SINGLE_USER with ROLLBACK IMMEDIATE disconnects other sessions so the DROP is
                // not blocked.
                master.ExecuteRaw("ALTER DATABASE [" + name + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [" + name + "];");
            }
        }

        /// <summary>
        /// Picks the message for the local instance from SqlException.Number; unlisted numbers fall
        /// back to a generic text that includes the number and the server's own message.
        /// </summary>
        public static string Describe(SqlException ex)
        {
            switch (ex.Number)
            {
                case -1: case -2: case 2: case 53:
                    // The text includes the resolved Instance name so the user sees which service
                    // is meant.
                    return "تعذر الاتصال بقاعدة بيانات المحور المحاسبي (الخدمة " + Instance + " غير متاحة). شغّل الجهاز من جديد أو أعد تشغيل خدمة SQL Server (PELRALIN)، ثم حاول مرة أخرى.";
                case 229: case 262: case 300:
                    return "الصلاحية غير كافية لهذه العملية؛ تتطلب تشغيلها بصلاحية مسؤول Windows.";
                case 18456:
                    return "لا يملك مستخدم Windows الحالي صلاحية الدخول إلى قاعدة البيانات. شغّل برنامج الإعداد مرة أخرى (إصلاح) بحساب المسؤول.";
                case 4060:
                    return "تعذّر فتح قاعدة بيانات الشركة: إما أنها غير موجودة على الخادم، أو أن مستخدم Windows الحالي لا يملك صلاحية عليها. شغّل الإعداد (إصلاح) بحساب المسؤول، أو استعد نسخة احتياطية.";
            }
            return "خطأ في قاعدة البيانات (" + ex.Number + "): " + ex.Message;
        }

        /// <summary>
        /// Holds the values parsed from a pointer file. Port defaults to 14330 and Addresses to an
        /// empty list when the file omits them. IsRemote depends only on Server being non-empty.
        /// </summary>
        public sealed class Pointer
        {
            public string Database;
            public string Code;
            public string Instance;
            public DateTime Created;
            public string Server;
            public string Login;
            public string DeviceName;
            public string CompanyName;
            public int Port = 14330;
            public System.Collections.Generic.List<string> Addresses = new System.Collections.Generic.List<string>();

            public bool IsRemote { get { return !string.IsNullOrEmpty(Server); } }
        }
    }

    /// <summary>
    /// Carries the user-facing text, with the underlying SqlException as the inner exception.
    /// </summary>
    public sealed class DatabaseUnavailableException : Exception
    {
        public DatabaseUnavailableException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Translates the JET-flavored SQL used throughout the program into T-SQL: '?' placeholders become
    /// @p0, @p1, … and True/False become 1/0. String literals and [delimited identifiers] are copied verbatim.</summary>
    public static class SqlDialect
    {
        /// <summary>
        /// Keyed by the exact SQL text; entries stay for the life of the process. TranslateCore is
        /// deterministic, so a duplicate run under contention yields the same string.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> Cache = new ConcurrentDictionary<string, string>();

        public static string Translate(string sql)
        {
            // For example, "SELECT * FROM T WHERE A=? AND B=True AND C='x?' AND [D?]=?" becomes
            // "SELECT * FROM T WHERE A=@p0 AND B=1 AND C='x?' AND [D?]=@p1".
            return Cache.GetOrAdd(sql, TranslateCore);
        }

        static string TranslateCore(string sql)
        {
            var sb = new StringBuilder(sql.Length + 16);
            int param = 0;
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    // string literal: copy verbatim, honoring '' escapes
                    int j = i + 1;
                    while (j < sql.Length)
                    {
                        // A doubled quote is an escaped quote and does not end the literal, so
                        // 'it''s' is copied as one piece.
                        if (sql[j] == '\'') { if (j + 1 < sql.Length && sql[j + 1] == '\'') { j += 2; continue; } break; }
                        j++;
                    }
                    // For an unterminated literal j reaches the end; Math.Min keeps the copy
                    // inside the string, and the rest of the text is copied as-is.
                    sb.Append(sql, i, Math.Min(j + 1, sql.Length) - i);
                    i = j + 1;
                }
                else if (c == '[')
                {
                    // [delimited identifier]: copy verbatim
                    int j = sql.IndexOf(']', i);
                    // A missing ']' makes the rest of the text part of the identifier.
                    if (j < 0) j = sql.Length - 1;
                    sb.Append(sql, i, j - i + 1);
                    i = j + 1;
                }
                else if (c == '?') { sb.Append("@p").Append(param++); i++; }
                else if (char.IsLetter(c) || c == '_')
                {
                    int j = i;
                    while (j < sql.Length && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_' || sql[j] == '@' || sql[j] == '#' || sql[j] == '$')) j++;
                    string word = sql.Substring(i, j - i);
                    // A word right after '.' is a qualified column such as t.True and is never
                    // replaced.
                    bool col = i > 0 && sql[i - 1] == '.';
                    if (!col && word.Equals("True", StringComparison.OrdinalIgnoreCase)) sb.Append('1');
                    else if (!col && word.Equals("False", StringComparison.OrdinalIgnoreCase)) sb.Append('0');
                    else sb.Append(word);
                    i = j;
                }
                else { sb.Append(c); i++; }
            }
            return sb.ToString();
        }

        public static SqlParameter Param(string name, object v)
        {
            var p = new SqlParameter { ParameterName = name };
            // Nulls get NVarChar size 1 so the parameter has a concrete type. Decimals are rounded
            // to 4 places away from zero to fit DECIMAL(19,4); for example, 2.34565 becomes
            // 2.3457. Strings over 4000 characters use size -1 (MAX), and an empty string gets
            // size 1. Unlisted types set only Value and leave the SQL type to SqlClient.
            if (v == null || v is DBNull) { p.SqlDbType = System.Data.SqlDbType.NVarChar; p.Size = 1; p.Value = DBNull.Value; }
            else if (v is decimal) { p.SqlDbType = System.Data.SqlDbType.Decimal; p.Precision = 19; p.Scale = 4; p.Value = Math.Round((decimal)v, 4, MidpointRounding.AwayFromZero); }
            else if (v is DateTime) { p.SqlDbType = System.Data.SqlDbType.DateTime2; p.Scale = 3; p.Value = v; }
            else if (v is bool) { p.SqlDbType = System.Data.SqlDbType.Bit; p.Value = v; }
            else if (v is int || v is short || v is byte) { p.SqlDbType = System.Data.SqlDbType.Int; p.Value = Convert.ToInt32(v); }
            else if (v is long) { p.SqlDbType = System.Data.SqlDbType.BigInt; p.Value = v; }
            else if (v is string) { var s = (string)v; p.SqlDbType = System.Data.SqlDbType.NVarChar; p.Size = s.Length > 4000 ? -1 : Math.Max(1, s.Length); p.Value = s; }
            else if (v is byte[]) { p.SqlDbType = System.Data.SqlDbType.VarBinary; p.Size = -1; p.Value = v; }
            else if (v is Guid) { p.SqlDbType = System.Data.SqlDbType.UniqueIdentifier; p.Value = v; }
            else p.Value = v;
            return p;
        }

        /// <summary>Translate a Jet DDL statement (schema / upgrades) into T-SQL.</summary>
        public static string Ddl(string jet)
        {
            // The replacements run in order. For example, "Id COUNTER PRIMARY KEY, Name TEXT(50),
            // Flag BIT" becomes "Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(50), Flag BIT NOT
            // NULL DEFAULT 0".
            var s = jet;
            s = Regex.Replace(s, @"\bCOUNTER\s+PRIMARY\s+KEY\b", "INT IDENTITY(1,1) PRIMARY KEY", RegexOptions.IgnoreCase);
            // Only TEXT with a length is rewritten; a bare TEXT is left unchanged.
            s = Regex.Replace(s, @"\bTEXT\s*\((\d+)\)", "NVARCHAR($1)", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bMEMO\b", "NVARCHAR(MAX)", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bLONGBINARY\b", "VARBINARY(MAX)", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bCURRENCY\b", "DECIMAL(19,4)", RegexOptions.IgnoreCase);
            // This runs after COUNTER is rewritten; the INT already produced there does not match
            // LONG or INTEGER.
            s = Regex.Replace(s, @"\b(LONG|INTEGER)\b", "INT", RegexOptions.IgnoreCase);
            // DATETIME2 produced here doesn't match \bDATETIME\b, because the trailing digit is a
            // word character.
            s = Regex.Replace(s, @"\bDATETIME\b", "DATETIME2(3)", RegexOptions.IgnoreCase);
            // JET 'BIT' = Yes/No not null; SQL Server needs explicit NOT NULL (only where not already specified)
            s = Regex.Replace(s, @"\bBIT\b(?!\s+NOT\s+NULL)", "BIT NOT NULL DEFAULT 0", RegexOptions.IgnoreCase);
            // T-SQL has no COLUMN keyword in ALTER TABLE
            s = Regex.Replace(s, @"^\s*ALTER\s+TABLE\s+(\S+)\s+ADD\s+COLUMN\b", "ALTER TABLE $1 ADD", RegexOptions.IgnoreCase);
            // The ADD COLUMN rewrite anchors to the start of the whole string, since no Multiline
            // option is set.
            return s;
        }
    }
}
