// Stand-in for SQL Server (System.Data.SqlClient): the client classes the program and Db call, over
// SqlServer.cs, which keeps each database as a SQLite file (see README: PELRALIN_SQLSERVER_DIR).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlException : DbException
    {
        internal SqlException(int number, string message, Exception inner = null) : base(message, inner) { Number = number; }
        public int Number { get; private set; }
    }

    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder() { }
        public SqlConnectionStringBuilder(string cs) { ConnectionString = cs; }
        string G(string k) { object v; return TryGetValue(k, out v) ? Convert.ToString(v) : ""; }
        bool B(string k) { string v = G(k).ToLowerInvariant(); return v == "true" || v == "yes" || v == "sspi"; }
        public string DataSource { get { return G("Data Source"); } set { this["Data Source"] = value; } }
        public string InitialCatalog { get { return G("Initial Catalog"); } set { this["Initial Catalog"] = value; } }
        public bool IntegratedSecurity { get { return B("Integrated Security"); } set { this["Integrated Security"] = value; } }
        public string UserID { get { return G("User ID"); } set { this["User ID"] = value; } }
        public string Password { get { return G("Password"); } set { this["Password"] = value; } }
        public string ApplicationName { get { return G("Application Name"); } set { this["Application Name"] = value; } }
        public int ConnectTimeout { get { int n; return int.TryParse(G("Connect Timeout"), out n) ? n : 15; } set { this["Connect Timeout"] = value; } }
        /// <summary>
        /// A key that is absent reads as false here, while SqlClient's Pooling defaults to true.
        /// </summary>
        public bool Pooling { get { return B("Pooling"); } set { this["Pooling"] = value; } }
        public bool Encrypt { get { return B("Encrypt"); } set { this["Encrypt"] = value; } }
        public bool TrustServerCertificate { get { return B("TrustServerCertificate"); } set { this["TrustServerCertificate"] = value; } }
    }

    public sealed class SqlConnection : IDisposable
    {
        internal Mono.Data.Sqlite.SqliteConnection Lite;   // the current database's file
        internal string Login, Db, Host, App;
        internal bool SysAdmin, Killed;
        internal int Spid;
        internal SqlTransaction Tx;

        public SqlConnection(string connectionString) { ConnectionString = connectionString; }
        public string ConnectionString { get; set; }
        public string Database { get { return Db ?? new SqlConnectionStringBuilder(ConnectionString).InitialCatalog; } }
        public ConnectionState State { get { return Lite != null ? ConnectionState.Open : ConnectionState.Closed; } }
        public void Open() { SqlServer.Connect(this); }
        public void Close() { SqlServer.Disconnect(this); }
        public void Dispose() { Close(); }
        public void ChangeDatabase(string database) { SqlServer.Use(this, database); }
        public SqlTransaction BeginTransaction() { return BeginTransaction(IsolationLevel.ReadCommitted); }
        /// <summary>
        /// The isolation level is ignored and every transaction is a plain SQLite BEGIN, unlike
        /// SqlClient, which sets the requested level on the server.
        /// </summary>
        public SqlTransaction BeginTransaction(IsolationLevel level)
        {
            SqlServer.Lite(this, "BEGIN");
            return Tx = new SqlTransaction(this);
        }
        // No pool: every Close releases its file at once.
        public static void ClearAllPools() { }
        public static void ClearPool(SqlConnection connection) { }
    }

    public sealed class SqlTransaction : IDisposable
    {
        internal SqlTransaction(SqlConnection c) { Connection = c; }
        public SqlConnection Connection { get; private set; }
        public void Commit() { End("COMMIT"); }
        public void Rollback() { End("ROLLBACK"); }
        public void Rollback(string savePoint) { SqlServer.Lite(Connection, "ROLLBACK TO [" + savePoint + "]"); }
        public void Save(string savePoint) { SqlServer.Lite(Connection, "SAVEPOINT [" + savePoint + "]"); }
        public void Dispose() { if (Connection != null && Connection.Tx == this) { try { End("ROLLBACK"); } catch (SqlException) { } catch (InvalidOperationException) { } } }
        void End(string sql)
        {
            if (Connection == null || Connection.Tx != this) throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            Connection.Tx = null;
            SqlServer.ReleaseLocks(this);
            SqlServer.Lite(Connection, sql);
        }
    }

    public sealed class SqlParameter
    {
        public SqlParameter() { }
        public SqlParameter(string name, object value) { ParameterName = name; Value = value; }
        public string ParameterName { get; set; }
        public object Value { get; set; }
        public SqlDbType SqlDbType { get; set; }
        public int Size { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public ParameterDirection Direction { get; set; }
    }

    public sealed class SqlParameterCollection : IEnumerable<SqlParameter>
    {
        readonly List<SqlParameter> _items = new List<SqlParameter>();
        public SqlParameter Add(SqlParameter p) { _items.Add(p); return p; }
        public SqlParameter AddWithValue(string name, object value) { return Add(new SqlParameter(name, value)); }
        public void Clear() { _items.Clear(); }
        public int Count { get { return _items.Count; } }
        public IEnumerator<SqlParameter> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
    }

    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand(string text, SqlConnection connection) : this(text, connection, null) { }
        public SqlCommand(string text, SqlConnection connection, SqlTransaction transaction) { CommandText = text; Connection = connection; Transaction = transaction; }
        public string CommandText { get; set; }
        public int CommandTimeout { get; set; } = 30;
        public SqlConnection Connection { get; set; }
        public SqlTransaction Transaction { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();
        public int ExecuteNonQuery() { return SqlServer.Run(this).Affected; }
        public object ExecuteScalar()
        {
            var r = SqlServer.Run(this);
            return r.Sets.Count > 0 && r.Sets[0].Rows.Count > 0 ? r.Sets[0].Rows[0][0] : null;
        }
        public SqlDataReader ExecuteReader() { return new SqlDataReader(SqlServer.Run(this)); }
        public void Dispose() { }
    }

    /// <summary>A reader over the fully read result of a batch.</summary>
    public sealed class SqlDataReader : DbDataReader
    {
        readonly SqlServer.Result _r;
        int _set, _row = -1;
        bool _closed;
        internal SqlDataReader(SqlServer.Result r) { _r = r; }
        SqlServer.ResultSet Cur { get { return _set < _r.Sets.Count ? _r.Sets[_set] : SqlServer.ResultSet.Empty; } }
        object[] Row { get { if (_row < 0 || _row >= Cur.Rows.Count) throw new InvalidOperationException("Invalid attempt to read when no data is present."); return Cur.Rows[_row]; } }
        public override bool Read() { return ++_row < Cur.Rows.Count; }
        public override bool NextResult() { _row = -1; return ++_set < _r.Sets.Count; }
        public override int FieldCount { get { return Cur.Names.Length; } }
        public override bool HasRows { get { return Cur.Rows.Count > 0; } }
        public override bool IsClosed { get { return _closed; } }
        public override int RecordsAffected { get { return _r.Affected; } }
        public override int Depth { get { return 0; } }
        public override void Close() { _closed = true; }
        public override string GetName(int i) { return Cur.Names[i]; }
        public override int GetOrdinal(string name)
        {
            int i = Array.FindIndex(Cur.Names, delegate(string n) { return string.Equals(n, name, StringComparison.OrdinalIgnoreCase); });
            if (i < 0) throw new IndexOutOfRangeException(name);
            return i;
        }
        public override Type GetFieldType(int i) { return Cur.Types[i]; }
        public override string GetDataTypeName(int i) { return Cur.Types[i].Name; }
        public override object GetValue(int i) { return Row[i]; }
        public override int GetValues(object[] values) { int n = Math.Min(values.Length, FieldCount); Array.Copy(Row, values, n); return n; }
        public override bool IsDBNull(int i) { return Row[i] is DBNull; }
        public override object this[int i] { get { return GetValue(i); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        /// <summary>
        /// The typed getters convert the stored value with Convert, so GetInt32 on a long succeeds
        /// here. SqlClient throws InvalidCastException when the column's type differs from the
        /// getter.
        /// </summary>
        public override bool GetBoolean(int i) { return Convert.ToBoolean(Row[i]); }
        public override byte GetByte(int i) { return Convert.ToByte(Row[i]); }
        public override char GetChar(int i) { return Convert.ToChar(Row[i]); }
        public override DateTime GetDateTime(int i) { return Convert.ToDateTime(Row[i]); }
        public override decimal GetDecimal(int i) { return Convert.ToDecimal(Row[i]); }
        public override double GetDouble(int i) { return Convert.ToDouble(Row[i]); }
        public override float GetFloat(int i) { return Convert.ToSingle(Row[i]); }
        public override Guid GetGuid(int i) { return Row[i] is Guid ? (Guid)Row[i] : new Guid(Convert.ToString(Row[i])); }
        public override short GetInt16(int i) { return Convert.ToInt16(Row[i]); }
        public override int GetInt32(int i) { return Convert.ToInt32(Row[i]); }
        public override long GetInt64(int i) { return Convert.ToInt64(Row[i]); }
        public override string GetString(int i) { return (string)Row[i]; }
        public override long GetBytes(int i, long offset, byte[] buffer, int at, int length)
        {
            var b = (byte[])Row[i];
            if (buffer == null) return b.Length;
            int n = (int)Math.Max(0, Math.Min(length, b.Length - offset));
            Array.Copy(b, offset, buffer, at, n);
            return n;
        }
        public override long GetChars(int i, long offset, char[] buffer, int at, int length)
        {
            var s = Convert.ToString(Row[i]);
            if (buffer == null) return s.Length;
            int n = (int)Math.Max(0, Math.Min(length, s.Length - offset));
            s.CopyTo((int)offset, buffer, at, n);
            return n;
        }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        /// <summary>
        /// SqlClient returns a DataTable describing each column; this reader gives null.
        /// </summary>
        public override DataTable GetSchemaTable() { return null; }   // DataTable.Load then reads names and field types
    }

    [Flags]
    public enum SqlBulkCopyOptions { Default = 0, KeepIdentity = 1, CheckConstraints = 2, TableLock = 4, KeepNulls = 8, FireTriggers = 16, UseInternalTransaction = 32 }

    public sealed class SqlBulkCopyColumnMappingCollection
    {
        internal readonly List<KeyValuePair<string, string>> Items = new List<KeyValuePair<string, string>>();
        public void Add(string sourceColumn, string destinationColumn) { Items.Add(new KeyValuePair<string, string>(sourceColumn, destinationColumn)); }
    }

    /// <summary>Bulk copy as one INSERT per row in one transaction; the foreign-key triggers always check.</summary>
    public sealed class SqlBulkCopy : IDisposable
    {
        readonly SqlConnection _c; readonly SqlBulkCopyOptions _o; readonly SqlTransaction _t;
        public SqlBulkCopy(SqlConnection connection, SqlBulkCopyOptions options, SqlTransaction externalTransaction) { _c = connection; _o = options; _t = externalTransaction; }
        public string DestinationTableName { get; set; }
        public int BulkCopyTimeout { get; set; } = 30;
        public SqlBulkCopyColumnMappingCollection ColumnMappings { get; } = new SqlBulkCopyColumnMappingCollection();
        public void WriteToServer(DataTable table)
        {
            var map = new List<KeyValuePair<string, string>>(ColumnMappings.Items);
            // With no mappings the columns pair up by name here, while SqlClient maps them by
            // ordinal position.
            if (map.Count == 0) foreach (DataColumn c in table.Columns) map.Add(new KeyValuePair<string, string>(c.ColumnName, c.ColumnName));
            string identity = (_o & SqlBulkCopyOptions.KeepIdentity) != 0 ? null : SqlServer.IdentityColumn(_c, DestinationTableName);
            map.RemoveAll(delegate(KeyValuePair<string, string> m) { return string.Equals(m.Value, identity, StringComparison.OrdinalIgnoreCase); });
            var names = new List<string>(); var marks = new List<string>();
            for (int i = 0; i < map.Count; i++) { names.Add("[" + map[i].Value + "]"); marks.Add("@b" + i); }
            var cmd = new SqlCommand("INSERT INTO " + DestinationTableName + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", marks) + ")", _c, _t);
            cmd.CommandTimeout = BulkCopyTimeout;
            // With no transaction given, the whole table goes in one transaction that is rolled
            // back on any failure. SqlClient without UseInternalTransaction keeps rows already
            // sent, and it ignores CheckConstraints, KeepNulls and FireTriggers unlike this stub.
            bool own = _t == null && _c.Tx == null;
            var tx = own ? _c.BeginTransaction() : null;
            try
            {
                foreach (DataRow row in table.Rows)
                {
                    cmd.Parameters.Clear();
                    for (int i = 0; i < map.Count; i++) cmd.Parameters.AddWithValue("@b" + i, row[map[i].Key]);
                    cmd.ExecuteNonQuery();
                }
                if (own) tx.Commit();
            }
            finally { if (own) tx.Dispose(); }
        }
        public void Dispose() { }
    }
}
