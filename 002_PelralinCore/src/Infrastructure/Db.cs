/*
 * Wraps one open company database, either a SQL Server connection or a Jet file through OleDb,
 * behind one set of query, command, insert, update, transaction and schema calls. Every command
 * goes through NonQuery, ScalarCore or Read. These build either a SqlCommand, with the SQL passed
 * through SqlDialect unless raw, or an OleDbCommand with positional parameters, and each command
 * is bound to the transaction the Db currently holds. For Jet, Enter and Leave count nested use,
 * so the connection opens at the outermost call and, without keepAlive, closes when the count
 * returns to zero. Row collects column values for Insert and Update, and the static readers turn
 * DBNull into defaults or null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Pelralin.Core.Infrastructure
{
    /// <summary>Column values for Db.Insert / Db.Update, in the order they were set.</summary>
    public sealed class Row
    {
        /// <summary>
        /// Order matters: Insert and Update emit columns and positional parameters in this order.
        /// </summary>
        internal readonly List<KeyValuePair<string, object>> Values = new List<KeyValuePair<string, object>>();

        public Row Set(string column, object value)
        {
            // A null value is stored as DBNull so the provider sends SQL NULL.
            var v = new KeyValuePair<string, object>(column, value ?? DBNull.Value);
            // Column names compare case-insensitively. Setting an existing column replaces the
            // entry in its original position, so Set("Qty",1).Set("QTY",2) leaves one entry, keyed
            // "QTY" with 2.
            int i = Values.FindIndex(delegate(KeyValuePair<string, object> p) { return string.Equals(p.Key, column, StringComparison.OrdinalIgnoreCase); });
            if (i < 0) Values.Add(v); else Values[i] = v;
            return this;
        }
    }

    /// <summary>
    /// One open company database: SQL Server (SqlClient; the program's Jet-flavoured SQL goes through
    /// SqlDialect) or a Jet file (OleDb, SQL as written). Nested InTransaction calls join the outer
    /// transaction; provider exceptions reach the caller unwrapped.
    /// </summary>
    public sealed class Db : IDisposable
    {
        const string JetProvider = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=";
        const int SqlTimeout = 600; // BACKUP/RESTORE and the 540 s migration applock wait

        /// <summary>
        /// Incremented with Interlocked in SqlCmd and JetCmd, so counts from concurrent threads are
        /// not lost.
        /// </summary>
        static long _commands;
        SqlConnection _sql;
        SqlTransaction _sqlTx;
        OleDbConnection _jet;
        OleDbTransaction _jetTx;
        bool _keepAlive = true;
        /// <summary>
        /// Depth of nested Enter calls on the Jet connection; zero means no command or transaction
        /// is using it.
        /// </summary>
        int _busy;

        public bool IsSql { get; private set; }
        public bool IsRemote { get; set; }
        public string DeviceName { get; set; }
        public string Database { get; private set; }
        public string FilePath { get; private set; }
        public bool ArchiveCopy { get; set; }
        public DateTime ArchiveCheckedAt { get; set; }
        public SqlConnection SqlConn { get { return _sql; } }

        /// <summary>Commands sent by every Db in this process.</summary>
        public static long CommandsIssued { get { return Interlocked.Read(ref _commands); } }

        public static string MachineDeviceName { get { return Environment.MachineName; } }

        /// <summary>
        /// Only the static factories construct a Db; the device name starts as this machine's name.
        /// </summary>
        private Db() { DeviceName = MachineDeviceName; }

        // ------------------------------------------------------------------ open / create

        /// <summary>A company file: an .amsql pointer opens its SQL Server database, anything else is a Jet file.
        /// keepAlive holds the Jet connection open between commands; otherwise each command opens it.</summary>
        public static Db Open(string path, bool keepAlive = true, bool readOnly = false, bool createIfMissing = true)
        {
            // The extension test is case-insensitive; keepAlive, readOnly and createIfMissing are
            // not passed on to SqlCompany.Open.
            if (path.EndsWith(SqlCompany.Ext, StringComparison.OrdinalIgnoreCase)) return SqlCompany.Open(path);
            // A missing Jet file is created empty first, unless createIfMissing is false.
            if (createIfMissing && !File.Exists(path)) CreateEmpty(path);
            var db = new Db { FilePath = path, _keepAlive = keepAlive };
            // readOnly appends Mode=Read to the connection string.
            db._jet = new OleDbConnection(JetProvider + path + (readOnly ? ";Mode=Read" : ""));
            // Enter then Leave opens the connection as a test: with keepAlive it stays open,
            // otherwise Leave closes it at once. If opening fails, the connection is disposed and
            // the exception rethrown.
            try { db.Enter(); db.Leave(); }
            catch { db._jet.Dispose(); throw; }
            return db;
        }

        public static Db OpenSql(string connectionString, string database, string pointerFile = null)
        {
            var db = new Db { IsSql = true, Database = database, FilePath = pointerFile };
            db._sql = new SqlConnection(connectionString);
            // The SQL connection is opened here and stays open for the life of the Db; Enter and
            // Leave never touch it.
            try { db._sql.Open(); }
            catch { db._sql.Dispose(); throw; }
            return db;
        }

        /// <summary>A new empty Jet database (ADOX through the provider's connection string).</summary>
        public static void CreateEmpty(string path)
        {
            object cat = Com("ADOX.Catalog");
            // The catalog object is fully released in finally, even when Create fails.
            try
            {
                // Catalog.Create returns a connection, which is closed at once so the new file
                // isn't held open.
                object conn = Call(cat, "Create", JetProvider + path + ";Jet OLEDB:Engine Type=5");
                Call(conn, "Close");
            }
            finally { if (System.Runtime.InteropServices.Marshal.IsComObject(cat)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(cat); }
        }

        /// <summary>Compacts a closed Jet file into a new file (JRO).</summary>
        public static void Compact(string sourceFile, string destFile)
        {
            object jro = Com("JRO.JetEngine");
            try { Call(jro, "CompactDatabase", JetProvider + sourceFile, JetProvider + destFile + ";Jet OLEDB:Engine Type=5"); }
            finally { if (System.Runtime.InteropServices.Marshal.IsComObject(jro)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(jro); }
        }

        static object Com(string progId)
        {
            Type t;
            // throwOnError true makes an unknown ProgID throw instead of returning null.
            try { t = Type.GetTypeFromProgID(progId, true); }
            catch (NotImplementedException) { t = Type.GetType(progId, true); } // Mono: no COM activation; the managed stand-in (stubs/Jet)
            return Activator.CreateInstance(t);
        }

        static object Call(object o, string method, params object[] args)
        {
            // A late-bound call by method name through reflection, with the arguments passed in
            // order.
            return o.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, o, args);
        }

        // ------------------------------------------------------------------ record readers

        public static string S(IDataRecord r, string col)
        {
            // Non-null values are converted with the invariant culture, so results don't depend on
            // the user's locale.
            object v = r[col];
            return v is DBNull ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static int I(IDataRecord r, string col)
        {
            object v = r[col];
            // A value outside the int range makes Convert.ToInt32 throw.
            return v is DBNull ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        public static decimal D(IDataRecord r, string col)
        {
            object v = r[col];
            return v is DBNull ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
        }

        public static bool B(IDataRecord r, string col)
        {
            object v = r[col];
            return !(v is DBNull) && Convert.ToBoolean(v, CultureInfo.InvariantCulture);
        }

        public static DateTime T(IDataRecord r, string col)
        {
            object v = r[col];
            // DateTime.MinValue stands for a missing date here; NT returns null instead.
            return v is DBNull ? DateTime.MinValue : Convert.ToDateTime(v, CultureInfo.InvariantCulture);
        }

        public static int? NI(IDataRecord r, string col) { return NI(r[col]); }

        public static int? NI(object v)
        {
            // Accepts both null and DBNull as no value, so it also suits Scalar results.
            return v == null || v is DBNull ? (int?)null : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        public static DateTime? NT(IDataRecord r, string col)
        {
            object v = r[col];
            return v is DBNull ? (DateTime?)null : Convert.ToDateTime(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The reverse of NI and NT: turns a nullable back into a parameter value, DBNull when
        /// empty.
        /// </summary>
        public static object N(int? v) { return v.HasValue ? (object)v.Value : DBNull.Value; }

        public static object N(DateTime? v) { return v.HasValue ? (object)v.Value : DBNull.Value; }

        // ------------------------------------------------------------------ commands

        public List<T> Query<T>(string sql, Func<IDataRecord, T> map, params object[] args)
        {
            var list = new List<T>();
            // map runs once per record while the reader is open, so it must take what it needs
            // from the record immediately.
            Read(sql, args, delegate(IDataReader r) { while (r.Read()) list.Add(map(r)); });
            return list;
        }

        public DataTable Query(string sql)
        {
            var t = new DataTable();
            Read(sql, null, delegate(IDataReader r) { t.Load(r); });
            return t;
        }

        public int Execute(string sql, params object[] args) { return NonQuery(sql, args, false); }

        /// <summary>
        /// Raw skips SqlDialect translation on SQL Server and takes no parameters; on Jet the text
        /// is sent unchanged either way.
        /// </summary>
        public void ExecuteRaw(string sql) { NonQuery(sql, null, true); }

        /// <summary>First column of the first row; no row and SQL NULL both give null.</summary>
        public object Scalar(string sql, params object[] args) { return ScalarCore(sql, args, false); }

        public object ScalarRaw(string sql) { return ScalarCore(sql, null, true); }

        public int ScalarInt(string sql, params object[] args)
        {
            object v = Scalar(sql, args);
            // No row and NULL both give 0, as in ScalarDec.
            return v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        public decimal ScalarDec(string sql, params object[] args)
        {
            object v = Scalar(sql, args);
            return v == null ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Inserts the row and returns the new identity (0 for a table without one).</summary>
        public int Insert(string table, Row row)
        {
            var cols = new List<string>();
            var marks = new List<string>();
            var args = new List<object>();
            // Names are bracketed and values go as positional parameters:
            // Set("Name",x).Set("Qty",y) on table "T" gives "INSERT INTO [T] ([Name], [Qty])
            // VALUES (?, ?)" with arguments x, y.
            foreach (var p in row.Values) { cols.Add("[" + p.Key + "]"); marks.Add("?"); args.Add(p.Value); }
            string sql = "INSERT INTO [" + table + "] (" + string.Join(", ", cols) + ") VALUES (" + string.Join(", ", marks) + ")";
            // The identity is read in the same batch with SCOPE_IDENTITY; a table without one
            // yields NULL, which becomes 0.
            if (IsSql) return NI(Scalar(sql + "; SELECT CAST(SCOPE_IDENTITY() AS int)", args.ToArray())) ?? 0;
            // Enter holds the Jet connection open across both commands, because @@IDENTITY reports
            // the last identity on the same connection; without keepAlive, closing between them
            // would lose it.
            Enter();
            try
            {
                Execute(sql, args.ToArray());
                return NI(Scalar("SELECT @@IDENTITY")) ?? 0;
            }
            finally { Leave(); }
        }

        /// <summary>Updates the row's columns where the condition holds; returns the rows affected.</summary>
        public int Update(string table, Row row, string where, params object[] whereArgs)
        {
            var sets = new List<string>();
            var args = new List<object>();
            foreach (var p in row.Values) { sets.Add("[" + p.Key + "]=?"); args.Add(p.Value); }
            // The where arguments follow the SET values, so their placeholders come last: two
            // columns and "Id=?" with 5 give arguments value1, value2, 5.
            if (whereArgs != null) args.AddRange(whereArgs);
            return Execute("UPDATE [" + table + "] SET " + string.Join(", ", sets) + " WHERE " + where, args.ToArray());
        }

        public void InTransaction(Action body)
        {
            InTransaction<object>(delegate { body(); return null; });
        }

        /// <summary>Runs body in a transaction; inside one already open it simply joins it. An exception
        /// rolls the whole transaction back and is rethrown unchanged.</summary>
        public T InTransaction<T>(Func<T> body)
        {
            // Inside an open transaction the body runs with no commit of its own; an exception
            // reaches the outer call, which rolls everything back.
            if (_sqlTx != null || _jetTx != null) return body();
            // For Jet, Enter keeps the connection open for the whole transaction, whatever
            // keepAlive says.
            Enter();
            try
            {
                if (IsSql) _sqlTx = _sql.BeginTransaction(); else _jetTx = _jet.BeginTransaction();
                T result = body();
                if (IsSql) _sqlTx.Commit(); else _jetTx.Commit();
                return result;
            }
            catch
            {
                // A failing rollback is ignored so that the body's own exception is the one
                // rethrown.
                try { if (_sqlTx != null) _sqlTx.Rollback(); else if (_jetTx != null) _jetTx.Rollback(); }
                catch { }
                throw;
            }
            finally
            {
                if (_sqlTx != null) _sqlTx.Dispose();
                // Both fields are cleared in every case, so the next InTransaction starts a new
                // transaction; Leave then lets a non-keepAlive Jet connection close.
                _sqlTx = null; _jetTx = null;
                Leave();
            }
        }

        /// <summary>A savepoint in the open SQL Server transaction; Jet has none.</summary>
        public void Savepoint(string name)
        {
            // Without an open SQL Server transaction, including on every Jet database, this does
            // nothing; RollbackTo behaves the same.
            if (_sqlTx != null) _sqlTx.Save(name);
        }

        public void RollbackTo(string name)
        {
            if (_sqlTx != null) _sqlTx.Rollback(name);
        }

        // ------------------------------------------------------------------ schema

        public bool TableExists(string table)
        {
            if (IsSql) return ScalarInt("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME=?", table) > 0;
            // For the Tables collection the restrictions are catalog, schema, table name and table
            // type, so only ordinary tables count.
            return JetSchema("Tables", table, "TABLE").Rows.Count > 0;
        }

        public bool ColumnExists(string table, string column)
        {
            if (IsSql) return ScalarInt("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=? AND COLUMN_NAME=?", table, column) > 0;
            // For the Columns collection the fourth restriction is the column name.
            return JetSchema("Columns", table, column).Rows.Count > 0;
        }

        /// <summary>The user tables.</summary>
        public List<string> TableNames()
        {
            if (IsSql) return Query("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'", delegate(IDataRecord r) { return Convert.ToString(r[0]); });
            var names = new List<string>();
            // A null table restriction returns every table of type TABLE.
            foreach (DataRow t in JetSchema("Tables", null, "TABLE").Rows) names.Add(Convert.ToString(t["TABLE_NAME"]));
            return names;
        }

        DataTable JetSchema(string collection, string table, string last)
        {
            Enter();
            try { return _jet.GetSchema(collection, new string[] { null, null, table, last }); }
            finally { Leave(); }
        }

        // ------------------------------------------------------------------ plumbing

        // Jet without keepAlive opens the connection for each command (or transaction) and closes it after.
        void Enter()
        {
            // A SQL Server Db has no Jet connection and needs no counting.
            if (_jet == null) return;
            // Only the outermost Enter opens the connection; inner ones just count. In
            // InTransaction on a non-keepAlive file: Enter gives 1, Execute's Enter 2 and its
            // Leave 1, and the final Leave 0 closes it.
            if (_busy == 0 && _jet.State != ConnectionState.Open) _jet.Open();
            _busy++;
        }

        void Leave()
        {
            if (_jet != null && --_busy == 0 && !_keepAlive) _jet.Close();
        }

        SqlCommand SqlCmd(string sql, object[] args, bool raw)
        {
            Interlocked.Increment(ref _commands);
            // The command joins the current transaction, or none when _sqlTx is null, and every
            // command gets the 600-second timeout.
            var c = new SqlCommand(raw ? sql : SqlDialect.Translate(sql), _sql, _sqlTx);
            c.CommandTimeout = SqlTimeout;
            // Parameters are named @p0, @p1 and so on, in argument order; SqlDialect.Param builds
            // each one.
            if (args != null) for (int i = 0; i < args.Length; i++) c.Parameters.Add(SqlDialect.Param("@p" + i, args[i]));
            return c;
        }

        OleDbCommand JetCmd(string sql, object[] args)
        {
            Interlocked.Increment(ref _commands);
            var c = new OleDbCommand(sql, _jet, _jetTx);
            if (args != null)
                for (int i = 0; i < args.Length; i++)
                {
                    // OleDb binds parameters by position, so their order matters and the names are
                    // only labels; null becomes DBNull.
                    var p = c.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
                    if (args[i] is DateTime) p.OleDbType = OleDbType.Date; // Jet refuses DBTimeStamp with milliseconds
                }
            return c;
        }

        int NonQuery(string sql, object[] args, bool raw)
        {
            if (IsSql) return SqlCmd(sql, args, raw).ExecuteNonQuery();
            Enter();
            try { return JetCmd(sql, args).ExecuteNonQuery(); }
            finally { Leave(); }
        }

        object ScalarCore(string sql, object[] args, bool raw)
        {
            object v;
            if (IsSql) v = SqlCmd(sql, args, raw).ExecuteScalar();
            else
            {
                Enter();
                try { v = JetCmd(sql, args).ExecuteScalar(); }
                finally { Leave(); }
            }
            // DBNull is mapped to null so Scalar callers see one value for both NULL and no row.
            return v is DBNull ? null : v;
        }

        void Read(string sql, object[] args, Action<IDataReader> use)
        {
            if (IsSql)
            {
                // The reader is disposed as soon as use returns, so use has to finish reading
                // before then.
                using (IDataReader r = SqlCmd(sql, args, false).ExecuteReader()) use(r);
                return;
            }
            Enter();
            try { using (IDataReader r = JetCmd(sql, args).ExecuteReader()) use(r); }
            finally { Leave(); }
        }

        /// <summary>Rolls back a transaction still open and closes the connection, releasing the file.</summary>
        public void Dispose()
        {
            try
            {
                // Rollback errors are swallowed so that the connections are still disposed.
                if (_sqlTx != null) _sqlTx.Rollback();
                if (_jetTx != null) _jetTx.Rollback();
            }
            catch { }
            _sqlTx = null; _jetTx = null;
            if (_sql != null) _sql.Dispose();
            if (_jet != null) _jet.Dispose();
            // The fields are cleared, so a second Dispose does nothing.
            _sql = null; _jet = null;
        }
    }

    /// <summary>A row read by Schema.Backfill29: Id and name.</summary>
    public sealed class Record2<T1, T2>
    {
        public readonly T1 Id;
        public readonly T2 N;
        public Record2(T1 id, T2 n) { Id = id; N = n; }
    }

    /// <summary>A row read by Schema.Backfill31: Id, type, number, date, valid-until.</summary>
    public sealed class Record5<T1, T2, T3, T4, T5>
    {
        public readonly T1 Id;
        public readonly T2 T;
        public readonly T3 No;
        public readonly T4 D;
        public readonly T5 V;
        public Record5(T1 id, T2 t, T3 no, T4 d, T5 v) { Id = id; T = t; No = no; D = d; V = v; }
    }
}
