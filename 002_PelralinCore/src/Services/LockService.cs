using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>Checks, inside the caller's transaction, that a row read earlier is still there.</summary>
    public static class LockService
    {
        /// <summary>The row must still exist. The schema keeps no version column, so <paramref name="version"/>
        /// (what the caller read) has nothing to be compared with.</summary>
        public static void AssertVersion(Db db, string table, int id, int version)
        {
            if (db.ScalarInt("SELECT COUNT(*) FROM " + table + " WHERE Id=?", id) == 0)
                throw new BusinessException(L.T("err.notFound"));
        }
    }
}
