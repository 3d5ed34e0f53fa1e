// Stand-in for Jet / OleDb (System.Data.OleDb): the classes and members the program and Db call. A Jet file
// (.amdb) is a SQLite file (Mono.Data.Sqlite). Jet SQL becomes T-SQL here ('?' parameters, True/False, Jet DDL
// types) and is then run by the SQL Server stand-in (stubs/SqlServer) on that file, so both engines share one
// translation to SQLite, exact money sums and typed results. While a file is open its .ldb lock file exists.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbException : DbException
    {
        /// <summary>
        /// Every error gets this one HResult. The real OleDbException takes its code and its Errors
        /// collection from the provider's error records.
        /// </summary>
        internal OleDbException(string message, Exception inner) : base(message, inner) { HResult = unchecked((int)0x80004005); }
    }

    /// <summary>
    /// Only Date is declared here, while the real enum has many more members. Date keeps the same
    /// value it has there.
    /// </summary>
    public enum OleDbType { Date = 7 }

    public sealed class OleDbParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
        /// <summary>
        /// Callers set this, but nothing reads it: Run passes on only the Value. The real provider
        /// binds each parameter with its OleDbType.
        /// </summary>
        public OleDbType OleDbType { get; set; }
    }

    public sealed class OleDbParameterCollection
    {
        internal readonly List<OleDbParameter> Items = new List<OleDbParameter>();
        public OleDbParameter AddWithValue(string name, object value)
        {
            var p = new OleDbParameter { ParameterName = name, Value = value };
            Items.Add(p);
            return p;
        }
    }

    public sealed class OleDbConnection : IDisposable
    {
        static readonly Dictionary<string, int> Users = new Dictionary<string, int>();
        internal SqlConnection Inner;   // the SQL Server stand-in's session, here over the Jet file
        string _file;

        public OleDbConnection(string connectionString) { ConnectionString = connectionString; }
        public string ConnectionString { get; set; }
        public ConnectionState State { get { return Inner != null ? ConnectionState.Open : ConnectionState.Closed; } }

        internal static string Setting(string connectionString, string key)
        {
            var b = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object v;
            return b.TryGetValue(key, out v) ? Convert.ToString(v) : "";
        }

        public void Open()
        {
            if (Inner != null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            string file = Path.GetFullPath(Setting(ConnectionString, "Data Source"));
            if (!File.Exists(file)) throw new OleDbException("Could not find file '" + file + "'.", null);
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SqlServer).TypeHandle);   // its exact SUM
            bool readOnly = Setting(ConnectionString, "Mode").Equals("Read", StringComparison.OrdinalIgnoreCase);
            var lite = new SqliteConnection("Data Source=" + file + ";Version=3" + (readOnly ? ";Read Only=True" : ""));
            try
            {
                lite.Open();
                using (var c = new SqliteCommand("PRAGMA busy_timeout=30000; SELECT COUNT(*) FROM sqlite_master", lite)) c.ExecuteScalar();
            }
            catch (SqliteException e) { lite.Dispose(); throw new OleDbException("Unrecognized database format '" + file + "'.", e); }
            Inner = new SqlConnection(ConnectionString) { Lite = lite, Db = Path.GetFileNameWithoutExtension(file), SysAdmin = true };
            _file = file;
            lock (Users)
            {
                int n;
                Users.TryGetValue(file, out n);
                Users[file] = n + 1;
                if (n == 0) try { File.WriteAllText(Path.ChangeExtension(file, ".ldb"), Environment.MachineName.PadRight(32) + Environment.UserName.PadRight(32)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        public void Close()
        {
            if (Inner == null) return;
            Inner.Close();
            Inner = null;
            lock (Users)
                if (--Users[_file] == 0)
                {
                    Users.Remove(_file);
                    try { File.Delete(Path.ChangeExtension(_file, ".ldb")); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
        }

        public void Dispose() { Close(); }

        public OleDbTransaction BeginTransaction()
        {
            Jet.Wrap(delegate { SqlServer.Lite(Live(), "BEGIN"); return 0; });
            return new OleDbTransaction(this);
        }

        internal SqlConnection Live()
        {
            if (Inner == null) throw new InvalidOperationException("The connection's current state is closed.");
            return Inner;
        }

        /// <summary>"Tables" (TABLE_NAME, TABLE_TYPE) or "Columns" (TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION);
        /// restrictions: catalog, schema, table, table type / column.</summary>
        public DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            bool cols = string.Equals(collectionName, "Columns", StringComparison.OrdinalIgnoreCase);
            var t = new DataTable(collectionName);
            t.Columns.Add("TABLE_CATALOG"); t.Columns.Add("TABLE_SCHEMA"); t.Columns.Add("TABLE_NAME");
            // Only these columns are filled, and only rows of type TABLE. The real provider's
            // schema tables have more columns, and they also list views and system tables under
            // other TABLE_TYPE values.
            if (cols) { t.Columns.Add("COLUMN_NAME"); t.Columns.Add("ORDINAL_POSITION", typeof(long)); } else t.Columns.Add("TABLE_TYPE");
            string table = restrictionValues.Length > 2 ? restrictionValues[2] : null, last = restrictionValues.Length > 3 ? restrictionValues[3] : null;
            if (!cols && last != null && last != "TABLE") return t;
            string sql = "SELECT m.name" + (cols ? ", p.name, p.cid + 1 FROM sqlite_master m, pragma_table_info(m.name) p" : " FROM sqlite_master m")
                + " WHERE m.type='table' AND m.name NOT LIKE 'sqlite!_%' ESCAPE '!' AND (@t IS NULL OR m.name=@t COLLATE NOCASE)"
                + (cols ? " AND (@c IS NULL OR p.name=@c COLLATE NOCASE) ORDER BY m.name, p.cid" : " ORDER BY m.name");
            using (var c = new SqliteCommand(sql, Live().Lite))
            {
                c.Parameters.Add(new SqliteParameter("@t", (object)table ?? DBNull.Value));
                c.Parameters.Add(new SqliteParameter("@c", (object)last ?? DBNull.Value));
                using (var r = c.ExecuteReader())
                    while (r.Read())
                        t.Rows.Add(cols ? new object[] { null, null, r.GetString(0), r.GetString(1), r.GetInt64(2) } : new object[] { null, null, r.GetString(0), "TABLE" });
            }
            return t;
        }

        /// <summary>Nothing is pooled: each Close releases the file and its lock file at once.</summary>
        public static void ReleaseObjectPool() { }
    }

    public sealed class OleDbTransaction
    {
        readonly OleDbConnection _c;
        internal OleDbTransaction(OleDbConnection c) { _c = c; }
        public void Commit() { Jet.Wrap(delegate { SqlServer.Lite(_c.Live(), "COMMIT"); return 0; }); }
        public void Rollback() { Jet.Wrap(delegate { SqlServer.Lite(_c.Live(), "ROLLBACK"); return 0; }); }
    }

    public sealed class OleDbCommand
    {
        readonly OleDbConnection _c;
        /// <summary>
        /// The transaction argument is dropped, and there is no Transaction property, so the
        /// command joins whatever BEGIN is open on the session. The real OleDbCommand throws when
        /// its connection has a pending transaction that the command does not carry.
        /// </summary>
        public OleDbCommand(string cmdText, OleDbConnection connection, OleDbTransaction transaction) { CommandText = cmdText; _c = connection; }
        public string CommandText { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public int ExecuteNonQuery() { return Run().Affected; }
        public object ExecuteScalar()
        {
            var r = Run();
            return r.Sets.Count > 0 && r.Sets[0].Rows.Count > 0 ? r.Sets[0].Rows[0][0] : null;
        }
        public DbDataReader ExecuteReader() { return new SqlDataReader(Run()); }

        SqlServer.Result Run()
        {
            var cmd = new SqlCommand(Jet.Tsql(CommandText), _c.Live());
            for (int i = 0; i < Parameters.Items.Count; i++)
            {
                object v = Parameters.Items[i].Value;
                cmd.Parameters.AddWithValue("@p" + i, v is decimal ? Math.Round((decimal)v, 4) : v);   // Jet CURRENCY keeps 4 places
            }
            return Jet.Wrap(delegate { return SqlServer.Run(cmd); });
        }
    }

    static class Jet
    {
        const RegexOptions I = RegexOptions.IgnoreCase;
        static readonly Regex Tokens = new Regex(@"'(?:[^']|'')*'|\[[^\]]*\]|\?|(?<![.\w])(?:True|False)\b", I);

        /// <summary>Jet SQL as the T-SQL the SQL Server stand-in reads: '?' become @p0, @p1 …, True/False 1/0,
        /// Jet DDL types their SQL Server names (written in capitals in the program's DDL).</summary>
        internal static string Tsql(string sql)
        {
            int n = 0;
            string s = Tokens.Replace(sql, delegate(Match m)
            {
                if (m.Value == "?") return "@p" + (n++).ToString(CultureInfo.InvariantCulture);
                if (m.Value[0] == '\'' || m.Value[0] == '[') return m.Value;
                return m.Value.Equals("True", StringComparison.OrdinalIgnoreCase) ? "1" : "0";
            });
            if (Regex.IsMatch(s, @"^\s*(CREATE|ALTER)\s+TABLE\b", I))
            {
                s = Regex.Replace(s, @"\bCOUNTER\s+PRIMARY\s+KEY\b", "INT IDENTITY(1,1) PRIMARY KEY");
                s = Regex.Replace(s, @"\bTEXT\s*\((\d+)\)", "NVARCHAR($1)");
                s = Regex.Replace(s, @"\bMEMO\b", "NVARCHAR(MAX)");
                s = Regex.Replace(s, @"\bLONGBINARY\b", "VARBINARY(MAX)");
                s = Regex.Replace(s, @"\bCURRENCY\b", "DECIMAL(19,4)");
                s = Regex.Replace(s, @"\b(LONG|INTEGER)\b", "INT");
                s = Regex.Replace(s, @"\bBIT\b(\s+NOT\s+NULL)?", "BIT NOT NULL ON CONFLICT REPLACE DEFAULT 0");   // Yes/No is never Null
            }
            return Regex.Replace(s, @"\s+WITH\s+(IGNORE\s+NULL|DISALLOW\s+NULL|PRIMARY)\s*$", "", I);   // SQLite's unique indexes ignore Nulls
        }

        /// <summary>Errors of the engine reach the caller as OleDbException.</summary>
        internal static T Wrap<T>(Func<T> run)
        {
            try { return run(); }
            catch (DbException e) when (!(e is OleDbException)) { throw new OleDbException(e.Message, e); }
        }
    }
}
