/*
 * Applies a downloaded update outside the application window and writes each outcome as one
 * pipe-separated line to the apply result file. ApplyPending and Apply both first take the lock
 * from UpdateApply.TryLockUpdates, where a null stream means another run holds it. Exit codes are
 * 0 for started, 1 for error, 3 for refused or nothing to do, and 4 for busy. The installer is
 * only launched from the protected folder, and when the manifest's schema differs from the
 * installed one, outside sub-device and Jet builds, company databases with other sessions make the
 * run stop as busy. Share stores a manifest and package in each local company database for
 * sub-devices, and SchemaInfo writes the installed version and schema signature to a file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using Pelralin.Core.Updates;

namespace Pelralin.App
{
    // Update work done outside the application window:
    //   ApplyPending — run by the scheduled SYSTEM task
    //   Apply        — run for an install the user asked for
    // Every outcome is written to the apply result file.
    public static class UpdateCli
    {
        /// <summary>
        /// Holds the update lock for the whole run, allows at most one run per 60 seconds, fetches
        /// the ready update into the protected folder, waits for other instances to exit and then
        /// launches the installer.
        /// </summary>
        public static int ApplyPending()
        {
            FileStream history;
            try { history = UpdateApply.TryLockUpdates(); }
            catch (Exception e) { TaskResult("error", e.Message); return 1; }
            // A null stream without an exception means the lock is held elsewhere, so the outcome
            // is busy rather than error.
            if (history == null) { TaskResult("busy", "another update is running"); return 4; }
            using (history)
            {
                try
                {
                    // A run 45 seconds after the last one finds LastRunUtc later than now minus 60
                    // seconds and stops with "none|too soon" and exit code 3.
                    if (MachineUpdateState.LastRunUtc > DateTime.UtcNow.AddSeconds(-60))
                    {
                        TaskResult("none", "too soon");
                        return 3;
                    }
                    // The stamp is set before fetching, so a run that then finds nothing or fails
                    // still blocks the next 60 seconds.
                    MachineUpdateState.LastRunUtc = DateTime.UtcNow;
                    string box = UpdateApply.PrepareProtectedFolder(UpdatePaths.ProtectedStore);
                    FileStream lease;
                    string cliTag;
                    // A null result means nothing is ready, and cliTag then carries the reason
                    // written to the result file. The lease stream stays open until the installer
                    // has been started.
                    ReadyUpdate c = MachineUpdate.Fetch(box, out lease, out cliTag);
                    if (c == null)
                    {
                        TaskResult("none", cliTag);
                        // The unused protected folder is removed and any failure to delete it is
                        // ignored.
                        try { Directory.Delete(box, true); } catch { }
                        return 3;
                    }
                    using (lease)
                    {
                        // Polls once a second, up to 120 times (about two minutes), for other
                        // processes with that name besides this one, then goes on whether or not
                        // they have exited.
                        for (int n = 0; n < 120 && Process.GetProcessesByName("QuariVio").Any(x => x.Id != Process.GetCurrentProcess().Id); n++)
                            Thread.Sleep(1000);
                        // Company files whose pointer cannot be read are skipped, so only readable
                        // databases are checked for sessions held by other hosts.
                        if (!UpdateClient.SubDevice && !Edition.UseJet && c.Manifest.Schema != UpdateVersion.SchemaSignature)
                        {
                            var answers = new List<string>();
                            foreach (var f in CompanyService.ListCompanies(AppPaths.CompaniesDir))
                                try { answers.Add(SqlCompany.ReadPointer(f.Path).Database); } catch { }
                            var held = UpdateApply.OtherSessionHosts(answers);
                            if (held.Count > 0) { TaskResult("busy", string.Join("، ", held)); return 4; }
                        }
                        // Started directly rather than through the shell, with the working
                        // directory set to the package's own folder.
                        Process.Start(new ProcessStartInfo(c.PackageFile, "/S /UPDATE /WAITAPP /MANIFEST=\"" + c.ManifestFile + "\"")
                        { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(c.PackageFile) });
                    }
                    // "started" only records that the installer process was launched, not that it
                    // finished.
                    TaskResult("started", UpdateVersion.Text(c.Manifest.Version));
                    return 0;
                }
                catch (Exception e) { TaskResult("error", e.Message); return 1; }
            }
        }

        /// <summary>
        /// Writes "task|status|text|ticks", with line breaks turned into spaces and '|' into '/' so
        /// the text cannot add fields. The last field is UTC ticks in invariant culture, which
        /// ProgressScript compares with the time the update was asked for.
        /// </summary>
        static void TaskResult(string status, string text)
        {
            UpdateApply.WriteResult(UpdatePaths.ApplyResultFile,
                "task|" + status + "|" + (text ?? "").Replace("\r", " ").Replace("\n", " ").Replace("|", "/") + "|" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// args[1] is the manifest path and args[2] the package path. args[3] is a 32-hex-digit
        /// token, an integer in args[4] is passed to UpdateApply.WaitForExit with 120, and
        /// "relaunch" in args[5] reopens the program.
        /// </summary>
        public static int Apply(string[] args)
        {
            // older installers launch with two arguments and no token: use a
            // name that can never collide with a real write token
            string token = args.Length > 3 && args[3].Length == 32 && args[3].All(Uri.IsHexDigit) ? args[3] : "-";
            bool relaunch = args.Length > 5 && args[5] == "relaunch";
            // On any outcome except "started" with relaunch set, the program is reopened here;
            // after a start, the installer gets /RELAUNCH instead.
            Action<string, string> result = (status, text) =>
            {
                Result(token, status, text);
                // after a user's click and a windows prompt, the user is
                // still here and should never have to go and find the app
                if (relaunch && status != "started") ReopenUnelevated();
            };
            FileStream history;
            try { history = UpdateApply.TryLockUpdates(); }
            catch (Exception e) { result("error", e.Message); return 1; }
            if (history == null) { result("busy", "another update is running"); return 4; }
            try
            {
                int wait;
                if (args.Length > 4 && int.TryParse(args[4], out wait))
                    UpdateApply.WaitForExit(wait, 120);
                Version running = UpdateVersion.Installed;
                var mfInfo = new FileInfo(args[1]);
                // The manifest is refused if it is missing, is a reparse point such as a link or
                // junction, or is larger than 65536 bytes.
                if (!mfInfo.Exists || (mfInfo.Attributes & FileAttributes.ReparsePoint) != 0 || mfInfo.Length > 65536)
                    { result("refused", "manifest"); return 3; }
                string text = File.ReadAllText(args[1], System.Text.Encoding.UTF8);
                // Re-verify here, independent of the caller.
                var check = UpdateApply.VerifyForInstall(text, running, false,
                    UpdateClient.SubDevice && SubDeviceUpdates.IsMainDeviceUpdate(text));
                if (!check.Ok) { result("refused", check.Message); return 3; }
                if (!UpdateClient.SubDevice && !Edition.UseJet && check.Manifest.Schema != UpdateVersion.SchemaSignature)
                {
                    var answers = new List<string>();
                    foreach (var f in CompanyService.ListCompanies(AppPaths.CompaniesDir))
                        try { answers.Add(SqlCompany.ReadPointer(f.Path).Database); } catch { }
                    var held = UpdateApply.OtherSessionHosts(answers);
                    if (held.Count > 0) { result("busy", string.Join("، ", held)); return 4; }
                }
                // The package must exist, must not be a reparse point and must match the
                // manifest's PackageSize byte for byte.
                var existing = new FileInfo(args[2]);
                if (!existing.Exists || (existing.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    existing.Length != check.Manifest.PackageSize)
                    { result("refused", "package size"); return 3; }
                // the verified files move to a machine-held folder
                string box = UpdateApply.PrepareProtectedFolder(UpdatePaths.ProtectedStore);
                // The installer's name comes from the verified manifest version. The manifest is
                // rewritten into the protected folder as UTF-8 without a byte order mark.
                string cleanSetup = Path.Combine(box, "QuariVio-Update-" + UpdateVersion.Text(check.Manifest.Version) + ".exe");
                string cleanManifest = Path.Combine(box, "manifest.txt");
                File.WriteAllText(cleanManifest, text, new UTF8Encoding(false));
                // Returns null on a hash mismatch; otherwise the returned stream stays open until
                // the installer has been started and is then disposed.
                FileStream setup = UpdateApply.CopyVerified(args[2], cleanSetup, check.Manifest);
                try
                {
                    // A hash mismatch removes the whole protected folder, copied manifest
                    // included.
                    if (setup == null) { result("refused", "package hash"); try { Directory.Delete(box, true); } catch { } return 3; }
                    Process.Start(new ProcessStartInfo(cleanSetup,
                        "/S /UPDATE /WAITAPP /MANIFEST=\"" + cleanManifest + "\"" + (relaunch ? " /RELAUNCH" : ""))
                    { UseShellExecute = false, WorkingDirectory = box });
                }
                finally { if (setup != null) setup.Dispose(); }
                result("started", UpdateVersion.Text(check.Manifest.Version));
                return 0;
            }
            catch (Exception e) { result("error", e.Message); return 1; }
            finally { history.Dispose(); }
        }

        // the user's own program is reopened by the shell, which holds
        // nothing but their identity
        static void ReopenUnelevated()
        {
            // Passes the executable path to explorer.exe, which opens it, and ignores any failure.
            try
            {
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                    "\"" + Application.ExecutablePath + "\"") { UseShellExecute = false, WorkingDirectory = Environment.SystemDirectory });
            }
            catch { }
        }

        /// <summary>
        /// Writes "token|status|text". Line breaks become spaces and no timestamp is added.
        /// </summary>
        static void Result(string token, string status, string text)
        {
            UpdateApply.WriteResult(UpdatePaths.ApplyResultFile,
                token + "|" + status + "|" + (text ?? "").Replace("\r", " ").Replace("\n", " "));
        }

        // A signed manifest stored for sub-devices. Arguments:
        // manifest path, package path.
        public static int Share(string[] args)
        {
            // The report is appended to share-update.log in the protected store, with a local
            // sortable timestamp, on success and on failure.
            var report = new System.Text.StringBuilder();
            try
            {
                // args[1] is the manifest and args[2] the package. A read failure here ends with
                // "FAILED" and exit code 1.
                string text = File.ReadAllText(args[1], System.Text.Encoding.UTF8);
                byte[] package = File.ReadAllBytes(args[2]);
                // stored in every registered company
                foreach (var f in CompanyService.ListCompanies(AppPaths.CompaniesDir))
                {
                    try
                    {
                        using (var db = Db.Open(f.Path))
                        {
                            // Remote databases are skipped and get no report line.
                            if (db.IsRemote) continue;
                            report.AppendLine(Path.GetFileName(f.Path) + ": " + (SubDeviceUpdates.Store(db, text, package) ? "stored for sub-devices" : "no sub-devices"));
                            // any earlier maintenance notice is cleared
                            try { MaintenanceNotice.Clear(db); } catch { }
                            var dm = UpdateManifest.Parse(text);
                            // A mandatory manifest also raises the minimum program version that
                            // sub-devices of this company must run.
                            if (dm.Policy == "mandatory")
                            {
                                UpdateFloor.Raise(db, text);
                                report.AppendLine("  minimum program version for sub-devices " + UpdateVersion.Text(dm.Version));
                            }
                        }
                    }
                    catch (Exception e) { report.AppendLine(Path.GetFileName(f.Path) + ": " + e.Message); }
                }
                // Returns 0 even when every company failed, because per-company errors only go to
                // the log.
                return 0;
            }
            catch (Exception e) { report.AppendLine("FAILED " + e.Message); return 1; }
            finally
            {
                try
                {
                    File.AppendAllText(Path.Combine(UpdatePaths.ProtectedStore, "share-update.log"),
                        DateTime.Now.ToString("s") + Environment.NewLine + report, System.Text.Encoding.UTF8);
                }
                catch { }
            }
        }

        // writes the installed version and schema signature
        public static int SchemaInfo(string[] args)
        {
            // Writes two LF-terminated "key=value" lines to args[1] as UTF-8 without a byte order
            // mark.
            File.WriteAllText(args[1],
                "version=" + UpdateVersion.Text(UpdateVersion.Installed) + "\n" +
                "schema=" + UpdateVersion.SchemaSignature + "\n", new UTF8Encoding(false));
            return 0;
        }
    }
}
