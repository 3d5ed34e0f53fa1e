// Stand-in for Jet's COM objects ADOX.Catalog (create a database) and JRO.JetEngine (compact one), which Db reaches
// by ProgID: Mono has no COM activation, so Db takes these managed classes of the same names. They work on the
// SQLite file that stands in for a Jet file (see OleDb.cs).
using System.Data.OleDb;
using System.IO;

namespace ADOX
{
    public sealed class Catalog
    {
        /// <summary>Creates an empty database file and returns its open connection, as ADOX does.</summary>
        public object Create(string connectString)
        {
            string file = OleDbConnection.Setting(connectString, "Data Source");
            if (File.Exists(file)) throw new OleDbException("Database already exists.", null);
            File.WriteAllBytes(file, new byte[0]);   // an empty SQLite database
            var c = new OleDbConnection(connectString);
            c.Open();
            return c;
        }
    }
}

namespace JRO
{
    public sealed class JetEngine
    {
        /// <summary>Writes a compacted copy of a closed database to a new file.</summary>
        public void CompactDatabase(string sourceConnection, string destConnection)
        {
            string dest = Path.GetFullPath(OleDbConnection.Setting(destConnection, "Data Source"));
            if (File.Exists(dest)) throw new OleDbException("Database already exists.", null);
            using (var c = new OleDbConnection(sourceConnection + ";Mode=Read"))
            {
                c.Open();
                var cmd = new OleDbCommand("VACUUM INTO ?", c, null);
                cmd.Parameters.AddWithValue("@p0", dest);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
