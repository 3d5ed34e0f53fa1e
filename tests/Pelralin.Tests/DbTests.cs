/*
 * Tests the company database wrapper on a fresh company: counting rows, inserting a row and
 * getting back a positive id, binding positional ? parameters, and running transactions. An
 * exception thrown in an outer InTransaction must undo both its own update and the delete done by
 * the nested InTransaction call. Inside a transaction, a rollback to a named savepoint undoes only
 * the work done after that savepoint, and the transaction still commits.
 */
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel with each other, so these tests do
    /// not overlap with the other tests that open company databases.
    /// </summary>
    [Collection("Company")]
    public class DbTests
    {
        [Fact]
        public void Company_database_queries_inserts_and_rolls_back()
        {
            Session s = TestEnv.NewCompany();
            Db db = s.Db;
            int before = db.ScalarInt("SELECT COUNT(*) FROM Units");
            // Row.Set chains, so one expression builds both name columns before the insert.
            int id = db.Insert("Units", new Row().Set("NameAr", "كرتون").Set("NameEn", "Carton"));
            Assert.True(id > 0);
            Assert.Equal("Carton", db.Scalar("SELECT NameEn FROM Units WHERE Id=?", id));
            // The outer transaction is expected to fail with exactly the exception thrown inside
            // it.
            Assert.Throws<System.InvalidOperationException>(() => db.InTransaction(() =>
            {
                db.Execute("UPDATE Units SET NameEn=? WHERE Id=?", "Box", id);
                // This delete runs inside the outer transaction. The assertion after the throw
                // shows that the delete is undone together with the update.
                db.InTransaction(() => db.Execute("DELETE FROM Units WHERE Id=?", id));
                throw new System.InvalidOperationException("stop");
            }));
            Assert.Equal("Carton", db.Scalar("SELECT NameEn FROM Units WHERE Id=?", id));
            db.InTransaction(() =>
            {
                // The delete is undone by RollbackTo. The outer InTransaction then commits
                // normally, so the row is still there and the count is before + 1.
                db.Savepoint("sp1");
                db.Execute("DELETE FROM Units WHERE Id=?", id);
                db.RollbackTo("sp1");
            });
            Assert.Equal(before + 1, db.ScalarInt("SELECT COUNT(*) FROM Units"));
            // When no row matches, Scalar returns null and does not throw.
            Assert.Null(db.Scalar("SELECT NameEn FROM Units WHERE Id=?", -1));
        }
    }
}
