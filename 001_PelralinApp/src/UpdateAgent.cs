/*
 * Checks for updates on background threads started when the class is first used, and posts each
 * result to the UI through the captured SynchronizationContext as an UpdateReady or
 * MaintenanceNotice event. Ready and PendingNotice keep the latest values for subscribers that
 * arrive late. Interactive checks, file imports and setup downloads run through Behind, which
 * shows a progress form and lets the user leave the work running. Every install goes through
 * StartInstall: either the scheduled task, or the executable started again elevated with
 * --apply-update. On a sub-device no download is started here; it reads the maintenance notice and
 * any update handed over through the company database.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Updates;

namespace Pelralin.App
{
    // The program's update agent. From the first use (the main window opening) it checks in the
    // background, offers a ready update, and hands it to the SYSTEM task or to an elevated
    // UpdateCli.Apply; an update still ready when the program closes is installed then.
    public static class UpdateAgent
    {
        public static event Action<ReadyUpdate> UpdateReady;
        public static event Action<string> MaintenanceNotice;

        public static ReadyUpdate Ready { get; private set; }
        // a result or notice for the status bar, kept for a window that subscribes late
        public static string PendingNotice { get; private set; }

        /// <summary>
        /// Holds the context current at first use of the class. If that is not the UI thread, it is
        /// null and Post runs handlers inline on the calling thread.
        /// </summary>
        static readonly SynchronizationContext _ui;
        static System.Windows.Forms.Timer _watch;
        static CloseReason _lastClose;
        /// <summary>
        /// Once set, it is never cleared, so InstallNowAndExit and InstallAtClose cannot both start
        /// an install in one process.
        /// </summary>
        static volatile bool _installing;
        // an update from a file is not on the site the SYSTEM task downloads from
        static bool _imported;
        /// <summary>
        /// Set by ResultNotice when the last apply reported busy hosts; read by AtStart.
        /// </summary>
        static bool _busy;
        /// <summary>
        /// The last notice text raised, so WatchNotice raises the event only when the text changes.
        /// </summary>
        static string _notice;

        static UpdateAgent()
        {
            _ui = SynchronizationContext.Current;
            Application.ApplicationExit += delegate { InstallAtClose(); };
            // This must run before the background check starts, because ResultNotice also sets
            // _busy, which AtStart reads.
            PendingNotice = ResultNotice();
            if (UpdateClient.SubDevice)
            {
                Background(FromMain);
                // sub-devices look again every ten minutes for the main computer's notice
                _watch = new System.Windows.Forms.Timer { Interval = 600000 };
                _watch.Tick += delegate { Background(WatchNotice); };
                _watch.Start();
            }
            else Background(AtStart);
        }

        static string AutoFile { get { return Path.Combine(UpdatePaths.UserDir, "auto-start.txt"); } }
        static string TriedFile { get { return Path.Combine(UpdatePaths.UserDir, "auto-tried.txt"); } }

        // this computer's choice; on unless turned off
        public static bool AutoAtStart
        {
            // A missing file, a read error or any trimmed content other than "0" counts as on. For
            // example, a file holding " 0\n" turns it off.
            get { try { return !File.Exists(AutoFile) || File.ReadAllText(AutoFile).Trim() != "0"; } catch { return true; } }
            set { Directory.CreateDirectory(UpdatePaths.UserDir); File.WriteAllText(AutoFile, value ? "1" : "0"); }
        }

        public static void NoteClose(CloseReason r) { _lastClose = r; }

        public static void CheckNowInteractive(Form owner)
        {
            // A sub-device does not check online; it only offers to import a bundle from a file.
            if (UpdateClient.SubDevice) { if (Ui.Confirm(L.T("upd.subFromFile"))) FromFileInteractive(owner); return; }
            string msg = null;
            ReadyUpdate r = null;
            // False means the user pressed Later. The download keeps going and the second delegate
            // offers its result when it ends, so nothing more happens here.
            if (!Behind(owner, L.T("upd.checking"), L.T("upd.later"),
                    delegate { r = UpdateClient.CheckAndDownload(out msg); },
                    delegate { if (r != null) Offer(r); }))
                return;
            if (r != null)
            {
                // offered to the status bar only after the question, so it is not asked twice
                Ready = r;
                // Ready is assigned before the question because InstallNowAndExit reads it.
                if (Ui.Confirm(L.T("upd.confirmNow", UpdateVersion.Text(r.Version), r.Manifest.Notes))) InstallNowAndExit(true);
                Offer(r);
            }
            else if (UpdateClient.LastSetupOffer != null) OfferSetup(owner, UpdateClient.LastSetupOffer);
            else Ui.Info(msg ?? L.T("upd.none"));
        }

        public static void FromFileInteractive(Form owner)
        {
            string file;
            using (var d = new OpenFileDialog { Filter = L.T("upd.fileFilter") })
            {
                if (d.ShowDialog(owner) != DialogResult.OK) return;
                file = d.FileName;
            }
            ReadyUpdate r = null;
            string error = null;
            Action done = delegate
            {
                if (r == null) { Ui.Error(L.T("upd.refused", error)); return; }
                // This makes UseTask false, so an imported update is installed through the
                // elevated --apply-update path.
                _imported = true;
                Ready = r;
                if (Ui.Confirm(L.T("upd.fileOk", UpdateVersion.Text(r.Version), r.Manifest.Notes))) InstallNowAndExit(true);
                Offer(r);
            };
            // True means the import finished while the form was open, so done runs here. Otherwise
            // Behind posts done when the work ends.
            if (Behind(owner, L.T("upd.checking"), null,
                    delegate { try { r = UpdateClient.ImportBundle(file); } catch (Exception e) { error = e.Message; } }, done))
                done();
        }

        // The full setup of a big update: downloaded and hash-checked only, never run.
        static void OfferSetup(Form owner, UpdateManifest m)
        {
            string v = UpdateVersion.Text(m.Version);
            if (!Ui.Confirm(L.T("upd.needsSetupOpen", v, m.SetupUrl, m.SetupSha256, m.Notes))) return;
            string file = null, error = null;
            Action done = delegate
            {
                if (file != null) Ui.Info(L.T("upd.setupReadyInfo", v, file));
                else Ui.Error(L.T("upd.setupFailed", error));
            };
            if (Behind(owner, L.T("upd.setupDownloading", v), L.T("upd.setupLater"),
                    delegate { try { file = UpdateClient.DownloadSetup(m); } catch (Exception e) { error = e.Message; } }, done))
                done();
        }

        public static void InstallNowAndExit(bool restart)
        {
            var r = Ready;
            // It stays open if nothing is ready, an install has already begun, or the install
            // could not start, for example when the prompt was declined.
            if (r == null || _installing || !StartInstall(r, restart)) return;
            // This is set only after a successful start, so a declined prompt still leaves the
            // install at close possible. It is set before Exit so that the ApplicationExit handler
            // skips a second install.
            _installing = true;
            foreach (var f in Application.OpenForms.OfType<MainForm>().ToList()) f.ClosingForUpdate = true;
            Application.Exit();
        }

        static bool UseTask() { return !_imported && !UpdateClient.SubDevice && UpdateTask.Available(); }

        // The SYSTEM task needs no Windows prompt; otherwise UpdateCli.Apply runs elevated.
        static bool StartInstall(ReadyUpdate r, bool reopen)
        {
            long since = DateTime.UtcNow.Ticks;
            // If the task is unavailable or does not start, control falls through to the elevated
            // process.
            if (UseTask() && UpdateTask.Start()) { UpdateTask.ShowProgressAndReopen(since, reopen); return true; }
            try
            {
                // The arguments are the quoted manifest path, the quoted package path, a new
                // 32-hex-digit GUID, this process id and an optional "relaunch". Example:
                // --apply-update "m" "p" <guid> 1234 relaunch.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                    "--apply-update \"" + r.ManifestFile + "\" \"" + r.PackageFile + "\" " + Guid.NewGuid().ToString("N") + " "
                    + Process.GetCurrentProcess().Id + (reopen ? " relaunch" : "")) { UseShellExecute = true, Verb = "runas" });
                return true;
            }
            catch (Win32Exception) { Ui.Info(L.T("upd.uacDeclined")); return false; }
        }

        // A ready update is installed when the program closes, but never during a Windows shutdown.
        static void InstallAtClose()
        {
            var r = Ready;
            if (r == null || _installing || _lastClose == CloseReason.WindowsShutDown || _lastClose == CloseReason.TaskManagerClosing) return;
            _installing = true;
            Ui.Info(L.T(UseTask() ? "upd.atCloseTask" : "upd.atClose", UpdateVersion.Text(r.Version)));
            // The result is not checked here, because _installing is already set and the program
            // is closing.
            StartInstall(r, true);
        }

        static void AtStart()
        {
            string msg;
            // When the check finds nothing new, an update already downloaded earlier is still
            // offered.
            ReadyUpdate r = UpdateClient.CheckAndDownload(out msg) ?? UpdateClient.Ready();
            if (r == null)
            {
                var m = UpdateClient.LastSetupOffer;
                // A setup-only offer becomes a status notice and is never raised through
                // UpdateReady.
                if (m != null) Notice(L.T("upd.needsSetup", UpdateVersion.Text(m.Version)));
                return;
            }
            if (_busy)
            {
                // the sub-devices that held the update back are told to close at the end of the shift
                string v = UpdateVersion.Text(r.Version);
                Post(delegate
                {
                    // This runs on the UI side and posts only if a session exists at that moment;
                    // failures are logged.
                    try { if (AppState.Session != null) Pelralin.Core.Updates.MaintenanceNotice.Post(AppState.Session.Db, v); }
                    catch (Exception e) { Ui.LogError(e); }
                });
            }
            // The countdown runs only when AutoAtStart is on, the policy is not "optional" and
            // this version was not tried before; otherwise the update is only offered.
            if (AutoAtStart && r.Manifest.Policy != "optional" && !TriedBefore(r)) Post(delegate { Countdown(r); });
            else Offer(r);
        }

        // Automatic update at opening: tried once per version, and only before any window is open.
        static void Countdown(ReadyUpdate r)
        {
            // The version is recorded before the dialog, so a crash or close during the countdown
            // still uses up the single try. If the write fails, the try may repeat on the next
            // start.
            try { File.WriteAllText(TriedFile, UpdateVersion.Text(r.Version)); } catch { }
            var main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            if (main != null && main.MdiChildren.Length == 0)
            {
                Ready = r;
                using (var f = new UpdateCountdownForm(r, 30, r.Manifest.Policy != "mandatory", UseTask()))
                    if (f.ShowDialog(main) == DialogResult.OK) InstallNowAndExit(true);
            }
            // The update is offered whether the countdown was shown, accepted or declined.
            Offer(r);
        }

        static bool TriedBefore(ReadyUpdate r)
        {
            // It matches the exact trimmed version text; read errors count as not tried.
            try { return File.Exists(TriedFile) && File.ReadAllText(TriedFile).Trim() == UpdateVersion.Text(r.Version); }
            catch { return false; }
        }

        static void FromMain()
        {
            WatchNotice();
            ReadyUpdate r;
            // An update from SubDeviceUpdates.Take is preferred over one from
            // UpdateClient.Ready().
            using (var db = Db.Open(AppState.CompanyPath)) r = SubDeviceUpdates.Take(db) ?? UpdateClient.Ready();
            if (r != null) Offer(r);
        }

        static void WatchNotice()
        {
            string v;
            using (var db = Db.Open(AppState.CompanyPath)) v = Pelralin.Core.Updates.MaintenanceNotice.Get(db);
            string text = v == null ? null : L.T("upd.maintenance", v);
            // On the first run with no notice, both values are null and nothing is raised. A
            // notice that disappears later raises Notice(null).
            if (text == _notice) return;
            _notice = text;
            Notice(text);
        }

        // The outcome of the last update, shown once after the restart.
        static string ResultNotice()
        {
            string last = UpdateClient.TakeLastResult();
            // This is read even when the result branch below returns, so the seen file is updated
            // and the same apply result is not shown on a later start.
            string[] a = (TakeApplyResult() ?? "").Split('|');
            if (last != null)
            {
                // The format is "status|detail". For example, "rolledback|x" calls MarkFailed("x")
                // and reports x.
                string[] p = last.Split('|');
                string d = p.Length > 1 ? p[1] : "";
                if (p[0] == "ok") return L.T("upd.resultOk", d);
                if (p[0] == "rolledback") { UpdateClient.MarkFailed(d); return L.T("upd.resultRolledBack", d); }
                if (p[0] == "timeout") return L.T("upd.resultTimeout");
                if (p[0] == "partial") return L.T("upd.partial", d);
                // An unknown status shows the whole raw text.
                return L.T("upd.resultFailed", last);
            }
            // Only fields 1 and 2 are used. An empty result splits into one element and gives no
            // notice.
            if (a.Length < 3) return null;
            if (a[1] == "busy") { _busy = true; return L.T("upd.busyHosts", a[2]); }
            if (a[1] == "refused") return L.T("upd.refused", a[2]);
            if (a[1] == "error") return L.T("upd.resultFailed", a[2]);
            return null;
        }

        // the apply result file, returned once for each new text
        static string TakeApplyResult()
        {
            try
            {
                string file = UpdatePaths.ApplyResultFile, seen = Path.Combine(UpdatePaths.UserDir, "apply-seen.txt");
                if (!File.Exists(file)) return null;
                string text = File.ReadAllText(file).Trim();
                // The text is returned only if it differs from the copy saved at the last call;
                // any I/O error yields null.
                if (File.Exists(seen) && File.ReadAllText(seen).Trim() == text) return null;
                Directory.CreateDirectory(UpdatePaths.UserDir);
                File.WriteAllText(seen, text);
                return text;
            }
            catch { return null; }
        }

        static void Offer(ReadyUpdate r)
        {
            Ready = r;
            // The handler is copied first so that an unsubscribe between the null check and the
            // call cannot leave it null.
            Post(delegate { var h = UpdateReady; if (h != null) h(r); });
        }

        static void Notice(string text)
        {
            // PendingNotice is set at once on the calling thread, while the event reaches the UI
            // later.
            PendingNotice = text;
            Post(delegate { var h = MaintenanceNotice; if (h != null) h(text); });
        }

        static void Post(Action a)
        {
            if (_ui != null) _ui.Post(delegate { a(); }, null);
            else a();
        }

        static void Background(ThreadStart work)
        {
            // As a background thread it does not keep the process alive. Exceptions are logged and
            // not rethrown.
            new Thread(delegate()
            {
                try { work(); }
                catch (Exception e) { Ui.LogError(e); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs work behind the start form, whose bar follows the download. False when the user
        /// chose Later: the work goes on and `later` runs on this thread when it ends.
        /// </summary>
        static bool Behind(Form owner, string text, string laterText, ThreadStart work, Action later)
        {
            object gate = new object();
            bool done = false, gaveUp = false;
            using (var f = new UpdateStartForm(text, laterText, false))
            {
                // The percentage is n*100/total; for example, 512 of 2048 gives 25. A total of
                // zero leaves the bar unchanged.
                Action<long, long> progress = delegate(long n, long total) { if (total > 0) f.SetProgress((int)(n * 100 / total)); };
                UpdateClient.DownloadProgress += progress;
                Background(delegate
                {
                    try { work(); }
                    finally
                    {
                        UpdateClient.DownloadProgress -= progress;
                        // The lock makes the outcome exclusive: either the worker sees gaveUp and
                        // posts later, or the UI thread sees done and returns true, never both and
                        // never neither.
                        lock (gate) { done = true; if (gaveUp) Post(later); }
                    }
                });
                // the form closes itself once the work is done or Later was pressed
                var poll = new System.Windows.Forms.Timer { Interval = 100 };
                poll.Tick += delegate
                {
                    bool d;
                    lock (gate) d = done;
                    if (d || f.LaterClicked) { poll.Stop(); f.Done(); f.Close(); }
                };
                // Polling starts only once the dialog is shown, so Close is never called before it
                // is visible.
                f.Shown += delegate { poll.Start(); };
                f.ShowDialog(owner);
                poll.Dispose();
            }
            lock (gate) { if (!done) gaveUp = true; return done; }
        }
    }
}
