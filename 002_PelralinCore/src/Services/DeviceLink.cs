using System.IO;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// The per-device .amsql file points at the owner's database and carries no account; the SQL login's
    /// password lives in <see cref="DeviceSecret"/>, next to it.
    /// </summary>
    public static class DeviceLink
    {
        /// <summary>Name + code are typed by a person; keep them to what a file name can safely hold.</summary>
        public static string PointerFor(LinkInfo i, string companiesDir) =>
            Path.Combine(companiesDir, AppPaths.SafeFileName(i.CompanyCode + "@" + i.Computer) + ".amsql");

        public static string Link(LinkInfo i, string companiesDir, bool testConnection)
        {
            // The pointer and the key file are written before any connection test, so a rejected
            // link must remove both.
            string pointer = PointerFor(i, companiesDir);
            SqlCompany.WriteRemotePointer(pointer, i);
            DeviceSecret.Save(pointer, i.Database, i.Password);
            if (!testConnection) return pointer;
            try
            {
                using (Db db = CompanyService.OpenCompany(pointer)) CompanyService.Load(db);
                return pointer;
            }
            catch (SubDeviceOutdatedException)
            {
                // Keep the link: the package is out of date, not the credentials.
                throw;
            }
            catch
            {
                // Nothing half-linked is kept: a device that cannot open its company must not appear linked,
                // or the next start would retry the bad credentials forever.
                try { File.Delete(pointer); } catch { }
                // The key file is named after the pointer path, so it is found without reading the
                // deleted pointer.
                try { File.Delete(DeviceSecret.FileFor(pointer)); } catch { }
                throw;
            }
        }
    }
}
