/*
 * Hosts the application's main MDI window. It builds a main menu, a classic toolbar and a
 * sectioned ribbon from the same command keys. Each command is checked against the session's
 * permissions and the company's active modules, and child windows open through Open, NewDoc and
 * the other open methods. RunCommand wraps each command and records the window it produced in
 * _childCmd; that record, together with window tags and document types, drives ActiveCommand, the
 * ribbon highlight and the window tabs. Once the form is shown it runs the startup checks and then
 * starts the idle lock, the scheduled backup and the ZatcaOutbox sender, whose worker threads
 * report back through BeginInvoke. Members read the live session through S or AppState.Session,
 * and closing the form first closes every child.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;
using Pelralin.Core.Updates;

namespace Pelralin.App
{
    /// <summary>
    /// The MDI container for document, list and report windows. It owns the timers and status
    /// labels declared below, which live exactly as long as the form.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Set just before Close on logout, company switch, language switch, owner switch, an
        /// applied activity change, a refused password change or a failed unlock. OnClosing reads
        /// it to skip the exit confirmation.
        /// </summary>
        public bool LogoutRequested;
        /// <summary>
        /// Read only in OnClosing, where it also skips the exit confirmation. Nothing in this class
        /// sets it.
        /// </summary>
        public bool ClosingForUpdate;
        /// <summary>
        /// A single status label shared by the update-ready message and the server maintenance
        /// notice. IsLink makes it look clickable, but its click handler only acts when an update
        /// is ready.
        /// </summary>
        private readonly ToolStripStatusLabel _update = new ToolStripStatusLabel { Visible = false, IsLink = true };
        private readonly ToolStripStatusLabel _clock = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel _lock = new ToolStripStatusLabel();
        /// <summary>
        /// Hidden until a print fallback message arrives. It is shown in dark red so it stands out
        /// among the other labels.
        /// </summary>
        private readonly ToolStripStatusLabel _printNotice = new ToolStripStatusLabel
            {Visible = false, ForeColor = Color.DarkRed, Name="printNotice"};
        /// <summary>
        /// Hides the print notice 60 seconds after the most recent fallback message.
        /// </summary>
        private readonly System.Windows.Forms.Timer _printNoticeTimer = new System.Windows.Forms.Timer {Interval = 60000};
        private ToolStripStatusLabel _company;
        /// <summary>
        /// Receives fallback messages from DocPrint and ReportPrint, which may raise them off the
        /// UI thread. When InvokeRequired is true it posts itself back through BeginInvoke. The
        /// IsDisposed check comes first because a disposed form can no longer marshal calls.
        /// </summary>
        private void OnPrintFallback(string msg)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action<string>(OnPrintFallback), msg); return; }
            // Long messages are shortened for the status bar while the tooltip keeps the full
            // text. For example, a 120-character message shows its first 90 characters followed by
            // an ellipsis.
            _printNotice.Text = msg.Length > 90 ? msg.Substring(0, 90) + "…" : msg;
            _printNotice.ToolTipText = msg;
            _printNotice.Visible = true;
            // Stopping and restarting the timer makes the 60-second countdown start again from the
            // newest message. Removing the handler before adding it keeps exactly one Tick
            // subscription however many messages arrive.
            _printNoticeTimer.Stop();
            _printNoticeTimer.Tick -= HidePrintNotice;
            _printNoticeTimer.Tick += HidePrintNotice;
            _printNoticeTimer.Start();
        }
        private void HidePrintNotice(object sender, EventArgs e)
        {
            _printNoticeTimer.Stop();
            _printNotice.Visible = false;
        }
        /// <summary>
        /// One-second tick that refreshes the clock, the status labels and the tab captions.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer {Interval = 1000};
        /// <summary>
        /// Strip of window tabs with one button per open child, rebuilt by RefreshTabs. It stays
        /// hidden while no child is open.
        /// </summary>
        private readonly ToolStrip _tabs = new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(6, 2, 6, 0),
            CanOverflow = true, Visible = false, ShowItemToolTips = true
        };
        /// <summary>
        /// Reads AppState.Session on every access. Code here therefore sees a session installed by
        /// ReopenCompany at once, and sees null after the company is closed.
        /// </summary>
        private Session S { get { return AppState.Session; } }
        public ToolStrip Toolbar { get; private set; }
        public SectionRibbon Ribbon { get; private set; }
        public ToolStrip WindowTabs { get { return _tabs; } }
        private MdiClient _client;
        private IdleWatch _idle;
        /// <summary>
        /// Checks for idleness every 15 seconds, so the lock can appear up to 15 seconds after the
        /// configured limit has passed.
        /// </summary>
        private readonly System.Windows.Forms.Timer _idleTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        /// <summary>
        /// True while a lock dialog is up. The idle timer keeps ticking inside the dialog's modal
        /// loop, and this flag stops it from stacking a second lock.
        /// </summary>
        private bool _locking;
        private readonly System.Windows.Forms.Timer _zatcaTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        /// <summary>
        /// Volatile because it is cleared both by the UI-thread callback and, when posting fails,
        /// by the worker thread itself. While it is true SendZatcaDue does not start another
        /// worker.
        /// </summary>
        private volatile bool _zatcaRunning;
        /// <summary>
        /// Ensures the queue warning is shown at most once per form.
        /// </summary>
        private bool _zatcaWarned;
        /// <summary>
        /// Lets the very first SendZatcaDue call start a worker even when nothing is pending. Later
        /// calls skip the worker while the pending count is zero.
        /// </summary>
        private bool _zatcaChecked;
        private readonly System.Windows.Forms.Timer _backupTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        /// <summary>
        /// Plays the same role for the scheduled backup thread that _zatcaRunning plays for the
        /// sender.
        /// </summary>
        private volatile bool _backupRunning;
        /// <summary>
        /// Ensures the same-disk backup warning is shown at most once per form.
        /// </summary>
        private bool _sameDiskShown;
        /// <summary>
        /// The company activity, loaded in the constructor. Commands whose ModuleOf result is
        /// missing from it are hidden. Its profile also orders the toolbar and names the activity
        /// on the home page.
        /// </summary>
        private CompanyActivity _act;
        /// <summary>
        /// Windows-menu item that toggles the ribbon. SetRibbon keeps its check mark in step with
        /// the stored preference.
        /// </summary>
        private ToolStripMenuItem _ribbonItem;
        /// <summary>
        /// Set by Open and the new-document methods to the window they just showed or reused.
        /// RunCommand clears it before and after a command to find out which window that command
        /// produced.
        /// </summary>
        private Form _opened;

        /// <summary>
        /// Application-wide message filter that counts keyboard and mouse input as activity for the
        /// idle lock.
        /// </summary>
        private sealed class InputFilter : IMessageFilter
        {
            private readonly IdleWatch _w;
            public InputFilter(IdleWatch w) { _w = w; }
            public bool PreFilterMessage(ref Message m)
            {
                // These are the Win32 keyboard and mouse message ranges. Any such message, in any
                // window of the application, resets the idle clock.
                if ((m.Msg >= 0x100 && m.Msg <= 0x109) || (m.Msg >= 0x200 && m.Msg <= 0x20E))
                    _w.Touch(DateTime.Now);
                // Returning false lets every message continue to its target; the filter only
                // observes.
                return false;
            }
        }

        /// <summary>
        /// Builds the form in an order that matters. _act must be loaded before the menu, toolbar
        /// and ribbon, because their item builders check modules against it. Startup dialogs and
        /// background services wait for the Shown event so they appear over a visible window.
        /// </summary>
        public MainForm()
        {
            Ui.Prepare(this);
            IsMdiContainer = true;
            WindowState = FormWindowState.Maximized;
            // The title is the application title plus the company name, with an archive-copy
            // marker added when the database is flagged as an archive copy.
            Text = L.T("app.title") + " — " + CoName + (S != null && S.Db.ArchiveCopy ? " — " + L.T("lbl.archiveCopy") : "");
            MinimumSize = new Size(900, 600);
            _act = ActivityService.Load(S.Db);

            var menu = BuildMenu();
            MainMenuStrip = menu;
            Toolbar = BuildToolbar();
            Ribbon = BuildRibbon();
            // The stored preference is read once here. Both the toolbar and the ribbon are built
            // and only one is visible, so SetRibbon can swap them later without rebuilding either.
            bool ribbon = RibbonOn;
            Toolbar.Visible = !ribbon;
            Ribbon.Visible = ribbon;
            var status = BuildStatus();

            _tabs.Font = Ui.BaseFont;
            // The order of these Add calls decides how the docked strips stack around the MDI
            // area; the status strip is added last.
            Controls.Add(_tabs);
            Controls.Add(Toolbar);
            Controls.Add(Ribbon);
            Controls.Add(menu);
            Controls.Add(status);
            // Setting IsMdiContainer created an MdiClient inside Controls, and it is found here by
            // scanning for that type.
            foreach (Control c in Controls)
                if (c is MdiClient) _client = (MdiClient)c;
            if (_client != null)
            {
                _client.BackColor = Color.FromArgb(226, 233, 242);
                // PaintHome draws the home page behind the child windows. Its layout is centred on
                // the whole client area, so a resize must repaint everything, not just the newly
                // exposed strip.
                _client.Paint += PaintHome;
                _client.Resize += (s, e) => _client.Invalidate();
            }
            // Switching the active child moves the checked tab and the ribbon's highlighted
            // command.
            MdiChildActivate += (s, e) => { RefreshTabs(); MarkActiveCommand(); };

            _timer.Tick += (s, e) =>
            {
                // Formatting with the invariant culture keeps the clock in the same format in
                // either language.
                _clock.Text = DateTime.Now.ToString("yyyy-MM-dd  HH:mm", CultureInfo.InvariantCulture);
                RefreshStatus();
                RefreshTabCaptions();
            };
            _timer.Start();
            FormClosing += OnClosing;
            // Startup checks run once the form is visible, in this order: forced password change,
            // licence notice, tax-data gap, print templates needing review, payment recovery, and
            // then event subscriptions and background services.
            Shown += (s, e) =>
            {
                // Fills the clock immediately instead of waiting for the first one-second tick.
                _clock.Text = DateTime.Now.ToString("yyyy-MM-dd  HH:mm", CultureInfo.InvariantCulture);
                // A user who must change the password sees the dialog at once. If the flag is
                // still set afterwards, the user is logged out and the rest of startup is skipped.
                if (S.User.MustChangePwd)
                {
                    Ui.Info(L.T("msg.mustChangePwdFirst"));
                    ChangePassword();
                    if (S.User.MustChangePwd) { LogoutRequested = true; Close(); return; }
                }
                var st = Pelralin.Core.Licensing.LicenseGate.Status;
                // Shows a trial notice when the licence is valid and 7 or fewer trial days remain;
                // otherwise an expired licence shows its message. A valid licence without a trial
                // end shows nothing.
                if (st.Ok && st.TrialEnd.HasValue && st.TrialDaysLeft <= 7)
                    Ui.Info(st.Message + Environment.NewLine + L.T("msg.trialEnding"));
                else if (st.State == Pelralin.Core.Licensing.LicenseState.Expired)
                    Ui.Info(st.Message);
                try
                {
                    // The second argument tells IssueDataGap whether the user may edit settings or
                    // parties, and a null result means there is nothing to report. Any failure is
                    // swallowed so startup continues.
                    string gap = TaxInvoiceService.IssueDataGap(S.Db, S.Can("settings.edit") || S.Can("parties.edit"));
                    if (gap != null) Ui.Info(gap);
                }
                catch (Exception) { }
                if (S.Can("print.publish") || S.Can("print.default"))
                {
                    try
                    {
                        // Only users who may publish or set default print templates are told about
                        // templates needing review. The template names are joined with an Arabic
                        // comma.
                        var stale = TemplateStore.NeedsReview(S.Db, DocPrint.Measurer);
                        if (stale.Count > 0) Ui.Info(L.T("msg.tplNeedsReview", string.Join("، ", stale.ToArray())));
                    }
                    catch (Exception) { }
                }
                // Payment recovery runs through Ui.Run, and all returned lines are shown together
                // in one message.
                Ui.Run(() =>
                {
                    var recovered = new PaymentService(S).Recover(PaymentAdapters.Configured());
                    if (recovered.Count > 0) Ui.Info(string.Join(Environment.NewLine, recovered));
                });
                // DocPrint and ReportPrint expose these as static events, so a subscription would
                // keep this form reachable after it closes. FormClosed removes both subscriptions.
                DocPrint.FallbackNotice += OnPrintFallback;
                ReportPrint.FallbackNotice += OnPrintFallback;
                FormClosed += (s2, e2) => { DocPrint.FallbackNotice -= OnPrintFallback; ReportPrint.FallbackNotice -= OnPrintFallback; };
                OpenWorkspace();
                StartIdleWatch();
                // Subscribes to future update and maintenance events, then replays the state that
                // existed before this form subscribed. A pending maintenance notice is shown only
                // when no update is ready; a ready update is shown otherwise.
                UpdateAgent.UpdateReady += OnUpdateReady;
                UpdateAgent.MaintenanceNotice += OnMaintenanceNotice;
                if (UpdateAgent.PendingNotice != null && UpdateAgent.Ready == null) OnMaintenanceNotice(UpdateAgent.PendingNotice);
                if (UpdateAgent.Ready != null) ShowUpdate(UpdateAgent.Ready);
                // The backup schedule and the ZatcaOutbox sender start last, after the workspace
                // window is open.
                StartBackupSchedule();
                StartZatcaSender();
            };
        }

        /// <summary>
        /// Starts the idle clock now, installs the input filter and polls CheckIdle every 15
        /// seconds. FormClosed removes the filter; otherwise the application-wide filter would keep
        /// touching this form's IdleWatch after the form is gone.
        /// </summary>
        private void StartIdleWatch()
        {
            _idle = new IdleWatch(DateTime.Now);
            var filter = new InputFilter(_idle);
            Application.AddMessageFilter(filter);
            FormClosed += (s, e) => { Application.RemoveMessageFilter(filter); _idleTimer.Stop(); };
            _idleTimer.Tick += (s, e) => CheckIdle();
            _idleTimer.Start();
        }

        /// <summary>
        /// Skips the check while a lock is already showing or when no session exists. The limit in
        /// minutes is re-read from SessionPolicy on every check, so a changed policy applies
        /// without a restart.
        /// </summary>
        private void CheckIdle()
        {
            if (_locking || _idle == null || AppState.Session == null) return;
            int minutes = SessionPolicy.IdleMinutes(S.Db);
            if (!_idle.Expired(DateTime.Now, minutes)) return;
            // The factory receives the minute count and the current user name, and RunLock may
            // call it more than once.
            RunLock(() => new SessionLockForm(minutes, S.User.UserName));
        }

        /// <summary>
        /// Shows lock dialogs until one is unlocked or the form closes. A failed or abandoned
        /// unlock sets LogoutRequested and calls Close. If that close was cancelled, for example
        /// because a child window stayed open, the flag is reset and the factory builds a new
        /// dialog. The finally clears _locking on every exit path, including exceptions.
        /// </summary>
        private void RunLock(Func<SessionLockForm> make)
        {
            if (_locking || AppState.Session == null) return;
            _locking = true;
            try
            {
                while (true)
                {
                    using (var f = make())
                    {
                        f.ShowDialog(this);
                        if (f.Unlocked)
                        {
                            // A successful unlock resets the idle clock so the next check does not
                            // lock again immediately.
                            if (_idle != null) _idle.Touch(DateTime.Now);
                            return;
                        }
                    }
                    LogoutRequested = true;
                    Close();
                    // Close runs the closing events before it returns, so a form that is still
                    // visible and not disposed means the close was cancelled.
                    if (IsDisposed || !Visible) return;
                    LogoutRequested = false;
                }
            }
            finally { _locking = false; }
        }

        /// <summary>
        /// Starts only when the ZatcaEgs table exists and the database is not remote. The first
        /// send runs at once, then once a minute until the form closes.
        /// </summary>
        private void StartZatcaSender()
        {
            if (!S.Db.TableExists("ZatcaEgs") || S.Db.IsRemote) return;
            _zatcaTimer.Tick += (s, e) => SendZatcaDue();
            FormClosed += (s, e) => _zatcaTimer.Stop();
            _zatcaTimer.Start();
            SendZatcaDue();
        }

        private void SendZatcaDue()
        {
            // Returns while a worker is already running or when no session exists.
            if (_zatcaRunning || AppState.Session == null) return;
            // The pending count is queried on the UI thread before any worker starts. With nothing
            // pending no worker is started, except on the very first call.
            if (S.Db.ScalarInt("SELECT COUNT(*) FROM ZatcaDocs WHERE Status='PENDING'") == 0 && _zatcaChecked) return;
            _zatcaChecked = true;
            _zatcaRunning = true;
            // The path and device name are captured on the UI thread so the worker never reads the
            // session. The worker opens its own database connection from the path and copies the
            // device name onto it.
            string path = AppState.CompanyPath, device = S.Db.DeviceName;
            var t = new System.Threading.Thread(() =>
            {
                int[] counts = null;
                try
                {
                    using (var db = CompanyService.OpenCompany(path))
                    {
                        db.DeviceName = device;
                        // The null, the current time and 50 are passed to SendDue as they stand.
                        // Counts returns an array whose second and third entries drive the warning
                        // below.
                        Pelralin.Core.Zatca.ZatcaOutbox.SendDue(db, null, DateTime.Now, 50);
                        counts = Pelralin.Core.Zatca.ZatcaOutbox.Counts(db, DateTime.Now);
                    }
                }
                catch (Exception ex) { Ui.LogError(ex); }
                try
                {
                    // The result is posted back to the UI thread, which clears _zatcaRunning and
                    // raises the warning at most once per form.
                    BeginInvoke(new Action(() =>
                    {
                        _zatcaRunning = false;
                        // For example, counts whose second and third entries are 0 and 3 show the
                        // warning with 0 and 3 as its arguments. Later results never warn again.
                        if (counts != null && (counts[1] > 0 || counts[2] > 0) && !_zatcaWarned)
                        {
                            _zatcaWarned = true;
                            Ui.Error(L.T("msg.p2QueueWarn", counts[1], counts[2]));
                        }
                    }));
                }
                catch (InvalidOperationException) { _zatcaRunning = false; }
            }) { IsBackground = true, Name = "zatca-sender" };
            // This is a background thread, so it does not keep the process alive after the last
            // window closes.
            t.Start();
        }

        /// <summary>
        /// The condition parses as !IsSql || (!IsRemote &amp;&amp; !Can("backup.run")). Non-SQL
        /// databases never start the timer, a remote database starts it regardless of permission,
        /// and a local one starts it only for users with backup.run. Each tick records the device
        /// as last seen and then tries a backup. BackupIfDue refuses remote databases, so on those
        /// the timer only refreshes last-seen.
        /// </summary>
        private void StartBackupSchedule()
        {
            if (!S.Db.IsSql || !S.Db.IsRemote && !S.Can("backup.run")) return;
            _backupTimer.Tick += (s, e) => { DeviceService.TouchLastSeen(S == null ? null : S.Db); BackupIfDue(); };
            FormClosed += (s, e) => _backupTimer.Stop();
            _backupTimer.Start();
        }

        /// <summary>
        /// Reads settings and session values on the UI thread, then runs the backup on a worker
        /// thread. BackupProtection.Due decides whether a backup is due at the current time.
        /// </summary>
        private void BackupIfDue()
        {
            if (_backupRunning || AppState.Session == null || S.Db.IsRemote) return;
            if (!BackupProtection.Due(S.Db, DateTime.Now)) return;
            _backupRunning = true;
            string dir = CompanyService.GetSetting(S.Db, "backup.dir", AppPaths.DefaultBackupDir());
            string path = AppState.CompanyPath, user = S.User.UserName;
            // The "30" is the default handed to GetSetting. A stored value that is not a number
            // leaves keep at 0, because TryParse sets its out argument to zero on failure.
            int keep; int.TryParse(CompanyService.GetSetting(S.Db, "backup.keep", "30"), out keep);
            var t = new System.Threading.Thread(() =>
            {
                string msg = null; bool sameDisk = false;
                try
                {
                    ProtectedBackupResult r = BackupProtection.Run(path, dir, user, keep);
                    // The same-disk flag comes from the destination. The destination's own message
                    // is removed from the warning list, and the remaining warnings are shown
                    // together.
                    sameDisk = r.Destination != null && r.Destination.SameDiskAsData;
                    var warnings = r.Warnings.Where(w => r.Destination == null || w != r.Destination.Message).ToList();
                    if (warnings.Count > 0) msg = string.Join(Environment.NewLine, warnings);
                }
                catch (Exception ex) { Ui.LogError(ex); msg = L.T("msg.autoBackupFailed") + Environment.NewLine + ex.Message; }
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        _backupRunning = false;
                        if (msg != null) Ui.Error(msg);
                        // The same-disk warning is shown once per form, and never while OwnerMode
                        // is active.
                        if (sameDisk && !_sameDiskShown && !Pelralin.Core.Licensing.OwnerMode.Active)
                        { _sameDiskShown = true; Ui.Error(L.T("msg.backupDestSameDisk", dir)); }
                    }));
                }
                catch { _backupRunning = false; }
            }) { IsBackground = true, Name = "MehwarScheduledBackup" };
            // The worker is a named background thread, so an unfinished scheduled backup does not
            // hold the process open.
            t.Start();
        }

        /// <summary>وحدة الأمر — من اسم الأمر أو صلاحيته.</summary>
        private static string ModuleOf(string key, string perm)
        {
            // A permission of the form doc.X.create maps to the module of document type X. For
            // example, "doc.SI.create" splits into three parts and yields
            // Modules.ForDocType("SI"); other doc. permissions fall through to the key checks. A
            // null result means the command belongs to no module and is never hidden on that
            // account.
            if (perm != null && perm.StartsWith("doc.", StringComparison.Ordinal))
            {
                var p = perm.Split('.');
                if (p.Length == 3 && p[2] == "create") return Modules.ForDocType(p[1]);
            }
            if (key == "btn.printLabels" || key == "tb.labels") return "labels";
            string em = Pelralin.App.EditionUi.AppEditionRegistry.ModuleOfCommand(key);
            if (em != null) return em;
            return null;
        }

        /// <summary>
        /// Opens the user's home workspace once at startup. The three built-in home values open a
        /// new sale, the sales list or the orders list, each only when the sales module is active;
        /// a new sale also needs the create permission. With the module off nothing opens and
        /// edition code is not consulted. Any other value goes to AppEditionRegistry.OpenWorkspace,
        /// and exceptions are logged without interrupting startup.
        /// </summary>
        private void OpenWorkspace()
        {
            try
            {
                string home = WorkstationPrefs.HomeFor(S);
                switch (home)
                {
                    case "new-sale":
                        if (_act.Has("sales") && S.Can(Perm.DocCreate("SI"))) NewDoc("SI");
                        return;
                    case "sales-list":
                        if (_act.Has("sales")) List("SI");
                        return;
                    case "quotations":
                        if (_act.Has("sales")) List("orders");
                        return;
                }
                Pelralin.App.EditionUi.AppEditionRegistry.OpenWorkspace(this, home);
            }
            catch (Exception ex) { Ui.LogError(ex); }
        }

        private string CoName
        {
            // With Arabic active this returns the Arabic name. Otherwise it returns the English
            // name, falling back to the Arabic one when the English name is empty. It gives an
            // empty string when there is no session or company.
            get { var s = S; return (s == null || s.Company == null) ? "" : (L.Arabic ? s.Company.NameAr : (s.Company.NameEn == "" ? s.Company.NameAr : s.Company.NameEn)); }
        }

        /// <summary>
        /// Builds a submenu. Doubling the ampersand makes a label such as "Profit &amp; Loss" show
        /// the character instead of turning the next letter into a mnemonic. An icon is added only
        /// when MenuIcon knows the key.
        /// </summary>
        private ToolStripMenuItem M(string key, params ToolStripItem[] items)
        {
            var m = new ToolStripMenuItem(L.T(key).Replace("&", "&&"));
            m.DropDownItems.AddRange(items);
            var img = MenuIcon(key);
            if (img != null) m.Image = Icons.Get(img, Ui.Px(16));
            return m;
        }

        /// <summary>
        /// Builds one command item. The key goes into Tag so the ribbon builder can recover it, and
        /// clicks go through RunCommand so the opened window is linked to this key. The item is
        /// disabled with a permission tooltip when the session lacks perm. When ModuleOf places the
        /// command in a module the activity lacks, the item is both hidden and disabled, overriding
        /// the permission state.
        /// </summary>
        private ToolStripMenuItem I(string key, Action a, Keys keys = Keys.None, string perm = null)
        {
            var mi = new ToolStripMenuItem(L.T(key).Replace("&", "&&"));
            if (keys != Keys.None) { mi.ShortcutKeys = keys; mi.ShowShortcutKeys = true; }
            mi.Click += (s, e) => RunCommand(key, a);
            mi.Tag = key;
            var img = MenuIcon(key);
            if (img != null) mi.Image = Icons.Get(img, Ui.Px(16));
            if (perm != null && !S.Can(perm))
            {
                mi.Enabled = false;
                mi.ToolTipText = L.T("err.permission", Perm.Describe(perm));
            }
            string mod = ModuleOf(key, perm);
            if (mod != null && _act != null && !_act.Has(mod)) { mi.Visible = false; mi.Enabled = false; }
            return mi;
        }

        /// <summary>بند قائمة يُعرض اختصاره نصاً فقط دون أن يُربط به، كي لا يتكرر
        /// الاختصار مع بند القائمة الرئيسية.</summary>
        private ToolStripMenuItem T(string key, Action a, Keys keys = Keys.None, string perm = null)
        {
            var mi = I(key, a, Keys.None, perm);
            if (keys != Keys.None) { mi.ShortcutKeyDisplayString = KeyText(keys); mi.ShowShortcutKeys = true; }
            return mi;
        }

        /// <summary>أيقونة اصطلاحية لكل أمر.</summary>
        private static string MenuIcon(string key)
        {
            // Several keys share one icon, and any unknown key returns null, which callers treat
            // as no image.
            switch (key)
            {
                case "mnu.logout": case "mnu.openOther": return "logout";
                case "mnu.printSetup": case "mnu.printGallery": return "designer"; case "mnu.printLayout": return "layout";
                case "mnu.toEnglish": case "mnu.toArabic": return "globe";
                case "mnu.exit": return "exit";
                case "mnu.chart": return "chart"; case "mnu.openingEntry": case "mnu.openingStock": return "new";
                case "mnu.journalDetail": case "mnu.rptJournals": case "mnu.newJournal": return "vouchers";
                case "mnu.statement": return "statement";
                case "mnu.finalAccounts": case "mnu.balanceSheet": case "mnu.incomeStatement":
                case "mnu.invoiceReports": case "mnu.voucherReports": return "reports";
                case "mnu.trialBalances": case "mnu.trialMonthly": case "mnu.trialBalance": return "trial";
                case "mnu.newReceipt": case "mnu.rptReceipts": return "vouchers";
                case "mnu.newPayment": case "mnu.rptPayments": return "vouchers";
                case "mnu.browseVouchers": case "mnu.browseStockDocs": case "mnu.browsePurchases":
                case "mnu.browseSales": case "mnu.browseOrders": case "mnu.browsePurchaseReturns":
                case "mnu.browseSaleReturns": return "search";
                case "mnu.items": case "mnu.itemLists": case "mnu.itemList": case "mnu.itemCard":
                case "mnu.itemData": case "mnu.priceChange": return "items";
                case "mnu.transfer": case "mnu.stockIn": case "mnu.stockOut": case "mnu.stocktake":
                case "mnu.stockBalance": case "mnu.belowMin": case "mnu.aboveMax": case "mnu.valuation": return "stock";
                case "mnu.suppliersMenu": case "mnu.supplierList": case "mnu.supplierBalances":
                case "mnu.supplierAging": return "suppliers";
                case "mnu.customersMenu": case "mnu.customerList": case "mnu.customerBalances":
                case "mnu.customerAging": return "customers";
                case "mnu.purchases": case "mnu.newPurchase": case "mnu.rptPurchases": return "purchases";
                case "mnu.purchaseReturns": case "mnu.newPurchaseReturn":
                case "mnu.salesReturns": case "mnu.newSaleReturn": return "return";
                case "mnu.sales": case "mnu.newSale": case "mnu.rptSales": case "mnu.rptSalesTable":
                case "mnu.rptDailySales": case "mnu.rptItemProfit": return "sales";
                case "mnu.newQuotation": case "mnu.newSalesOrder": case "mnu.newPurchaseOrder": return "orders";
                case "mnu.vatSummary": return "vat";
                case "mnu.vatReturn": return "vat";
                case "mnu.basicLists": case "mnu.units": case "mnu.categories": case "mnu.phrases": return "units";
                case "mnu.cashBanks": return "allocate"; case "mnu.warehouses": return "warehouse";
                case "mnu.settings": return "settings";
                case "mnu.usersMenu": case "mnu.users": return "users";
                case "mnu.changePwd": return "lock";
                case "mnu.lockNow": return "lockNow";
                case "mnu.ribbon": return "windows";
                case "mnu.audit": return "statement"; case "mnu.backup": return "backup"; case "mnu.import": return "import";
                case "btn.printLabels": return "barcode";
                case "mnu.closeAll": return "close"; case "mnu.cascade": case "mnu.tile": return "windows";
                case "mnu.quickStart": return "preview"; case "mnu.about": return "support";
            }
            return null;
        }

        private ToolStripSeparator Sep() { return new ToolStripSeparator(); }

        /// <summary>
        /// Builds the main menu. Its items are the only ones that register real shortcut keys,
        /// because the toolbar and ribbon copies are made with T. Edition module menus are inserted
        /// after the invoices menu, and owner mode adds its own menu before the orders menu.
        /// </summary>
        private MenuStrip BuildMenu()
        {
            var ms = new MenuStrip { Font = Ui.BaseFont, Padding = new Padding(4, 2, 4, 2) };
            // Logout and open-other-company do the same thing: both set LogoutRequested and close
            // the form.
            ms.Items.Add(M("mnu.file",
                I("mnu.logout", () => { LogoutRequested = true; Close(); }),
                I("mnu.openOther", () => { LogoutRequested = true; Close(); }),
                I("mnu.printSetup", PrintSetup),
                I("mnu.lockNow", LockNow, Keys.L | Keys.Shift | Keys.Control),
                Sep(),
                I(L.Arabic ? "mnu.toEnglish" : "mnu.toArabic", SwitchLanguage),
                Sep(),
                I("mnu.exit", () => Close(), Keys.Q | Keys.Control)));
            // Items with a permission argument are disabled when it is missing. Items without one,
            // such as the journal and statement reports here, are always enabled unless a module
            // hides them.
            ms.Items.Add(M("mnu.accounts",
                I("mnu.chart", () => Open("chart", () => new AccountsForm()), Keys.F1, "accounts.view"),
                I("mnu.openingEntry", () => NewDoc("OB"), Keys.None, Perm.DocCreate("OB")),
                Sep(),
                I("mnu.journalDetail", () => Report(ReportDefs.Journal), Keys.F8),
                I("mnu.statement", () => Report(ReportDefs.Statement), Keys.F3),
                M("mnu.finalAccounts",
                  I("mnu.balanceSheet", () => Report(ReportDefs.BalanceSheet), Keys.None, "reports.financial"),
                  I("mnu.incomeStatement", () => Report(ReportDefs.Income), Keys.None, "reports.financial"),
                  I("rpt.cashFlow", () => Report(ReportDefs.CashFlow), Keys.None, "reports.financial"),
                  I("rpt.incomeByCostCenter", () => Report(ReportDefs.IncomeByCostCenter), Keys.None, "reports.financial"),
                  I("rpt.costCenterSummary", () => Report(ReportDefs.CostCenterSummary), Keys.None, "reports.financial"),
                  M("mnu.ccReports",
                    I("rpt.ccStatement", () => Report(ReportDefs.CcStatement), Keys.None, "reports.financial"),
                    I("rpt.ccExpenses", () => Report(ReportDefs.CcExpenses), Keys.None, "reports.financial"),
                    I("rpt.ccAnalysis", () => Report(ReportDefs.CcAnalysis), Keys.None, "reports.financial"),
                    I("rpt.ccTree", () => Report(ReportDefs.CcTree), Keys.None, "reports.financial"),
                    I("rpt.ccCompare", () => Report(ReportDefs.CcCompare), Keys.None, "reports.financial"),
                    I("rpt.projectCosts", () => Report(ReportDefs.ProjectCosts), Keys.None, "reports.financial"),
                    I("rpt.projectCentres", () => Report(ReportDefs.ProjectCentres), Keys.None, "reports.financial"),
                    I("rpt.ccUnallocated", () => Report(ReportDefs.CcUnallocated), Keys.None, "reports.financial"),
                    I("rpt.ccAllocations", () => Report(ReportDefs.CcAllocations), Keys.None, "reports.financial")),
                  I("rpt.assetSchedule", () => Report(ReportDefs.AssetSchedule), Keys.None, "reports.financial")),
                M("mnu.trialBalances",
                  I("mnu.trialMonthly", () => Report(ReportDefs.TrialMonthly), Keys.T | Keys.Control, "reports.financial"),
                  I("mnu.trialBalance", () => Report(ReportDefs.Trial), Keys.A | Keys.Control, "reports.financial"))));
            // Bank reconciliation and settlements are gated by the JV posting permission rather
            // than a create permission.
            ms.Items.Add(M("mnu.vouchers",
                I("mnu.newReceipt", () => NewDoc("RV"), Keys.None, Perm.DocCreate("RV")),
                I("mnu.newPayment", () => NewDoc("PV"), Keys.None, Perm.DocCreate("PV")),
                I("mnu.newJournal", () => NewDoc("JV"), Keys.None, Perm.DocCreate("JV")),
                I("mnu.newMultiReceipt", () => NewMulti("RV"), Keys.None, Perm.DocCreate("RV")),
                I("mnu.newMultiPayment", () => NewMulti("PV"), Keys.None, Perm.DocCreate("PV")),
                I("mnu.docTemplates", () => OpenTemplates()),
                Sep(),
                I("mnu.browseVouchers", () => List("vouchers")),
                I("mnu.cheques", () => Open("chq", () => new ChequesForm())),
                I("mnu.bankRecon", () => Open("bankrec", () => new BankReconForm()), Keys.None, Perm.DocPost("JV")),
                I("mnu.settlements", () => Open("stl", () => new SettlementsForm()), Keys.None, Perm.DocPost("JV")),
                I("mnu.fixedAssets", () => Open("fa", () => new FixedAssetsForm()), Keys.None, "accounts.edit"),
                M("mnu.voucherReports",
                  I("mnu.rptReceipts", () => Report(ReportDefs.Receipts)),
                  I("mnu.rptPayments", () => Report(ReportDefs.Payments)),
                  I("mnu.rptJournals", () => Report(ReportDefs.Journals)),
                  I("mnu.rptSettlements", () => Report(ReportDefs.Settlements)))));
            ms.Items.Add(M("mnu.stock",
                I("mnu.items", () => Open("items", () => new ItemsForm()), Keys.F2, "items.view"),
                Sep(),
                I("mnu.transfer", () => NewDoc("TR"), Keys.F7 | Keys.Control, Perm.DocCreate("TR")),
                I("mnu.openingStock", () => NewDoc("OS"), Keys.None, Perm.DocCreate("OS")),
                I("mnu.stockIn", () => NewDoc("AI"), Keys.None, Perm.DocCreate("AI")),
                I("mnu.stockOut", () => NewDoc("AO"), Keys.None, Perm.DocCreate("AO")),
                I("mnu.stocktake", () => NewDoc("SC"), Keys.None, Perm.DocCreate("SC")),
                I("mnu.browseStockDocs", () => List("stock")),
                Sep(),
                I("mnu.stockBalance", () => Report(ReportDefs.StockBalance), Keys.F9 | Keys.Control),
                M("mnu.itemLists",
                  I("mnu.itemList", () => Report(ReportDefs.ItemList)),
                  I("mnu.itemData", () => Report(ReportDefs.ItemData)),
                  I("mnu.belowMin", () => Report(ReportDefs.BelowMin)),
                  I("rpt.expiry", () => Report(ReportDefs.Expiry)),
                  I("mnu.aboveMax", () => Report(ReportDefs.AboveMax))),
                I("mnu.itemCard", () => Report(ReportDefs.ItemCard)),
                I("btn.printLabels", () => Open("labels", () => new LabelPrintForm()), Keys.None, "items.print"),
                I("mnu.priceChange", PriceChange, Keys.None, "items.edit"),
                I("mnu.valuation", () => Report(ReportDefs.Valuation), Keys.None, "reports.financial")));
            // In the sales submenu, the shift list needs no permission when the user has
            // shift.view and needs shift.open otherwise. Held invoices go through HeldInvoices
            // rather than a plain list.
            ms.Items.Add(M("mnu.invoices",
                M("mnu.suppliersMenu",
                  I("mnu.supplierList", () => Open("partiesS", () => new PartiesForm("S")), Keys.None, "parties.view"),
                  I("mnu.supplierBalances", () => Report(ReportDefs.SupplierBalances)),
                  I("mnu.supplierAging", () => Report(ReportDefs.SupplierAging))),
                M("mnu.customersMenu",
                  I("mnu.customerList", () => Open("partiesC", () => new PartiesForm("C")), Keys.None, "parties.view"),
                  I("mnu.customerBalances", () => Report(ReportDefs.CustomerBalances)),
                  I("mnu.customerAging", () => Report(ReportDefs.CustomerAging))),
                M("mnu.purchases",
                  I("mnu.newPurchase", () => NewDoc("PI"), Keys.F5, Perm.DocCreate("PI")),
                  I("mnu.browsePurchases", () => List("PI"), Keys.F5 | Keys.Control, Perm.DocView("PI"))),
                M("mnu.purchaseReturns",
                  I("mnu.newPurchaseReturn", () => NewDoc("PR"), Keys.None, Perm.DocCreate("PR")),
                  I("mnu.browsePurchaseReturns", () => List("PR"), Keys.None, Perm.DocView("PR"))),
                M("mnu.sales",
                  I("mnu.newSale", () => NewDoc("SI"), Keys.F6, Perm.DocCreate("SI")),
                  I("mnu.browseSales", () => List("SI"), Keys.F6 | Keys.Control, Perm.DocView("SI")),
                  I("mnu.heldInvoices", HeldInvoices, Keys.F7 | Keys.Shift, Perm.DocView("SI")),
                  Sep(),
                  I("mnu.advanceInvoice", NewAdvance, Keys.None, Perm.DocCreate("SI")),
                  I("rpt.openAdvances", () => Report(ReportDefs.OpenAdvances), Keys.None, "reports.view"),
                  Sep(),
                  I("mnu.shift", () => { using (var f = new ShiftForm()) f.ShowDialog(this); }, Keys.None, "shift.open"),
                  I("mnu.shiftList", () => Report(ReportDefs.Shifts), Keys.None, S.Can("shift.view") ? null : "shift.open")),
                M("mnu.salesReturns",
                  I("mnu.newSaleReturn", () => NewDoc("SR"), Keys.F4, Perm.DocCreate("SR")),
                  I("mnu.browseSaleReturns", () => List("SR"), Keys.None, Perm.DocView("SR")),
                  I("mnu.newDebitNote", () => NewDoc("SD"), Keys.None, Perm.DocCreate("SD")),
                  I("mnu.browseDebitNotes", () => List("SD"), Keys.None, Perm.DocView("SD"))),
                M("rb.grpReps", I("mnu.salesReps", () => Open("reps", () => new RepsForm()), Keys.None, "parties.view"),
                  I("mnu.commissions", () => Open("comm", () => new CommissionsForm()), Keys.None, "comm.run"),
                  Sep(),
                  I("mnu.rptRepSummary", () => Report(ReportDefs.RepSummary)),
                  I("mnu.rptRepDocuments", () => Report(ReportDefs.RepDocuments)),
                  I("mnu.rptCommRuns", () => Report(ReportDefs.CommRuns)),
                  I("mnu.rptRepStatement", () => Report(ReportDefs.RepStatement))),
                M("mnu.invoiceReports",
                  I("mnu.rptPurchases", () => Report(ReportDefs.PurchaseRegister)),
                  I("mnu.rptSalesTable", () => Report(ReportDefs.SalesTable), Keys.F3 | Keys.Control),
                  I("mnu.rptDailySales", () => Report(ReportDefs.DailySales), Keys.F1 | Keys.Control),
                  I("mnu.rptItemProfit", () => Report(ReportDefs.ItemProfit), Keys.None, "reports.financial"))));
            // Each edition module contributes whole top-level menus, built through the public
            // Command and CommandGroup helpers.
            foreach (Pelralin.App.EditionUi.AppEditionModule em in Pelralin.App.EditionUi.AppEditionRegistry.Modules)
                foreach (ToolStripItem it in em.Menus(this))
                    ms.Items.Add(it);
            // The owner-mode menu exists only while OwnerMode is active. Its single item logs out
            // the same way the file menu does.
            if (Pelralin.Core.Licensing.OwnerMode.Active)
            {
                var owner = M("mnu.ownerMode",
                    I("mnu.ownerSwitch", () => { LogoutRequested = true; Close(); }));
                owner.Name = "mnu.ownerMode";
                ms.Items.Add(owner);
            }
            ms.Items.Add(M("mnu.orders",
                I("mnu.newQuotation", () => NewDoc("QT"), Keys.D | Keys.Control, Perm.DocCreate("QT")),
                I("mnu.newSalesOrder", () => NewDoc("SO"), Keys.D | Keys.Shift | Keys.Control, Perm.DocCreate("SO")),
                I("mnu.newPurchaseOrder", () => NewDoc("PO"), Keys.P | Keys.Shift | Keys.Control, Perm.DocCreate("PO")),
                I("mnu.browseOrders", () => List("orders"))));
            ms.Items.Add(M("mnu.services",
                I("mnu.vatSummary", () => Report(ReportDefs.Vat), Keys.None, "reports.financial"),
                I("mnu.vatReturn", OpenVatReturn, Keys.None, "vat.return.view"),
                I("mnu.a49Evidence", () => Report(ReportDefs.PurchaseEvidence), Keys.None, "view.purchasePrice"),
                I("mnu.vatCcAnalysis", () => Report(ReportDefs.VatCc), Keys.None, "vat.return.view"),
                M("mnu.basicLists",
                  I("mnu.units", () => Open("units", () => new MastersForm("Units")), Keys.None, "masters.view"),
                  I("mnu.categories", () => Open("cats", () => new MastersForm("Categories")), Keys.None, "masters.view"),
                  I("mnu.cashBanks", () => Open("cb", () => new MastersForm("CashBanks")), Keys.None, "masters.view"),
                  I("mnu.warehouses", () => Open("wh", () => new MastersForm("Warehouses")), Keys.None, "masters.view"),
                  I("mnu.costCenters", () => Open("cc", () => new CostCentersForm()), Keys.None, "masters.view"),
                  I("mnu.projects", () => Open("projects", () => new ProjectsForm()), Keys.None, "masters.view"),
                  I("mnu.allocRules", () => Open("allocrules", () => new AllocRulesForm()), Keys.None, "masters.view"),
                  I("mnu.phrases", () => Open("phr", () => new MastersForm("Phrases")), Keys.None, "masters.view"))));
            // The activity-settings item logs out only when its dialog returns OK and reports that
            // changes were applied; other dialogs here simply close.
            ms.Items.Add(M("mnu.maintenance",
                I("mnu.settings", OpenSettings),
                M("mnu.usersMenu",
                  I("mnu.users", () => Open("users", () => new UsersForm()), Keys.None, "users.manage"),
                  I("mnu.changePwd", ChangePassword),
                  I("mnu.audit", () => Report(ReportDefs.Audit), Keys.None, "audit.view")),
                I("mnu.backup", OpenBackup),
                M("mnu.accountingControls",
                  I("mnu.accountMapping", () => { using (var f = new AccountMappingForm()) f.ShowDialog(this); }, Keys.None, "settings.edit"),
                  I("mnu.reconciliation", () => { using (var f = new ReconciliationForm()) f.ShowDialog(this); }, Keys.None, "reports.financial"),
                  I("mnu.yearEnd", () => { using (var f = new YearEndForm()) f.ShowDialog(this); }, Keys.None, "period.lock")),
                I("mnu.integrations", () => { using (var f = new IntegrationSettingsForm()) f.ShowDialog(this); }, Keys.None, "settings.edit"),
                I("mnu.activation", () => { using (var f = new ActivationForm(S.Company.NameAr, S.Company.LegalId)) f.ShowDialog(this); }),
                I("mnu.activity", () => { using (var f = new ActivitySettingsForm()) { if (f.ShowDialog(this) == DialogResult.OK && f.Applied) { LogoutRequested = true; Close(); } } }, Keys.None, "settings.edit"),
                I("mnu.workstation", () => { using (var f = new WorkstationForm()) f.ShowDialog(this); }),
                I("mnu.devices", () => { using (var f = new DevicesForm()) f.ShowDialog(this); }, Keys.None, "settings.edit"),
                I("mnu.taxArchive", () => { using (var f = new TaxArchiveForm()) f.ShowDialog(this); }, Keys.None, "reports.view"),
                I("mnu.phase2", () => { using (var f = new Phase2Form()) f.ShowDialog(this); }, Keys.None, "settings.edit"),
                I("mnu.import", () => Open("import", () => new ImportForm()), Keys.None, "import.run")));
            // The ribbon toggle flips the stored preference, and its initial check mark mirrors
            // that preference.
            _ribbonItem = I("mnu.ribbon", () => { SetRibbon(!RibbonOn); }, Keys.None, null);
            _ribbonItem.Checked = RibbonOn;
            var win = M("mnu.windows", _ribbonItem,
                 Sep(),
                 I("mnu.closeAll", () => { foreach (var f in MdiChildren) f.Close(); }),
                 I("mnu.cascade", () => LayoutMdi(MdiLayout.Cascade)),
                 I("mnu.tile", () => LayoutMdi(MdiLayout.TileVertical)));
            ms.Items.Add(win);
            // Setting MdiWindowListItem makes WinForms append the list of open child windows to
            // this menu.
            ms.MdiWindowListItem = win;
            ms.Items.Add(M("mnu.help",
                I("mnu.quickStart", OpenQuickStart),
                I("mnu.checkUpdates", () => UpdateAgent.CheckNowInteractive(this)),
                I("mnu.updateFromFile", () => UpdateAgent.FromFileInteractive(this)),
                I("mnu.website", AboutForm.OpenWebsite),
                I("mnu.about", About)));
            return ms;
        }

        /// <summary>الاختصار كما يُكتب في الشريط — مثل Ctrl+F7.</summary>
        private static string KeyText(Keys k)
        {
            // Keys.None gives null so callers can leave out the hint. Otherwise the KeysConverter
            // text is returned with "Control" replaced by "Ctrl".
            return k == Keys.None ? null : new KeysConverter().ConvertToString(k).Replace("Control", "Ctrl");
        }

        /// <summary>زر شريط الأدوات — أيقونة فوق العنوان، والاختصار في التلميح فقط.</summary>
        private ToolStripButton ToolButton(string key, string icon, Action a, Keys keys, string perm)
        {
            // Both Name and Tag hold the key, and BuildToolbar's priority reordering looks items
            // up by Name. The permission and module checks match I's, except that the module check
            // reads _act unconditionally, so _act must already be loaded.
            int px = Ui.Px(28);
            var b = new ToolStripButton(L.T(key))
            {
                Name = key, Image = Icons.Get(icon, px), ImageScaling = ToolStripItemImageScaling.None,
                DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
                TextImageRelation = TextImageRelation.ImageAboveText,
                Padding = new Padding(3, 1, 3, 1), Margin = new Padding(0, 1, 0, 2),
                AutoToolTip = false, Tag = key
            };
            string k = KeyText(keys);
            // A button with the F2 shortcut, for example, gets its text followed by two spaces and
            // "(F2)". A denied permission replaces the whole tooltip with the permission message.
            b.ToolTipText = L.T(key) + (k == null ? "" : "  (" + k + ")");
            if (perm != null && !S.Can(perm)) { b.Enabled = false; b.ToolTipText = L.T("err.permission", Perm.Describe(perm)); }
            string mod = ModuleOf(key, perm);
            if (mod != null && !_act.Has(mod)) { b.Visible = false; b.Enabled = false; }
            b.Click += (s, e) => RunCommand(key, a);
            return b;
        }

        // ---- شريط الأقسام ----
        /// <summary>شريط الأقسام التفاعلي — الافتراضي، بديلاً عن شريط الأدوات القديم.</summary>
        public bool RibbonOn { get { return WorkstationPrefs.Get(S.Db, S.User.Id, "ribbon", "1") != "0"; } }
        /// <summary>
        /// Stores the choice through WorkstationPrefs, then swaps which strip is visible. RibbonOn
        /// treats any stored value other than "0" as on, so a missing preference shows the ribbon.
        /// </summary>
        public void SetRibbon(bool on)
        {
            WorkstationPrefs.Set(S, "ribbon", on ? "1" : "0");
            Ribbon.Visible = on;
            Toolbar.Visible = !on;
            if (_ribbonItem != null) _ribbonItem.Checked = on;
        }

        private SectionRibbon BuildRibbon()
        {
            // Builds the ribbon from new items made with T, so shortcut keys stay registered on
            // the main menu only. B, D and G are local shorthands over SectionRibbon's factories,
            // and G also passes the group key's text as the caption. Sections are added in the
            // order written, with edition sections added after invoices.
            var r = new SectionRibbon { Font = Ui.BaseFont };
            SectionRibbon.Cmd B(string icon, ToolStripMenuItem mi) { return SectionRibbon.B(icon, mi); }
            SectionRibbon.Cmd D(string dkey, string icon, params ToolStripItem[] items) { return SectionRibbon.D(dkey, icon, items); }
            SectionRibbon.Group G(string gkey, params SectionRibbon.Cmd[] items) { return SectionRibbon.G(gkey, L.T(gkey), items); }

            r.AddSection("rb.secItems", L.T("rb.secItems"),
                G("rb.grpMaster",
                    B("items",   T("mnu.items", () => Open("items", () => new ItemsForm()), Keys.F2, "items.view")),
                    B("units",   T("mnu.units", () => Open("units", () => new MastersForm("Units")), Keys.None, "masters.view")),
                    B("units",   T("mnu.categories", () => Open("cats", () => new MastersForm("Categories")), Keys.None, "masters.view")),
                    B("barcode", T("btn.printLabels", () => Open("labels", () => new LabelPrintForm()), Keys.None, "items.print")),
                    B("items",   T("mnu.priceChange", PriceChange, Keys.None, "items.edit")),
                    B("import",  T("mnu.import", () => Open("import", () => new ImportForm()), Keys.None, "import.run"))),
                G("rb.grpWarehouses", B("warehouse", T("mnu.warehouses", () => Open("wh", () => new MastersForm("Warehouses")), Keys.None, "masters.view"))),
                G("rb.grpParties",
                    B("customers", T("mnu.customerList", () => Open("partiesC", () => new PartiesForm("C")), Keys.None, "parties.view")),
                    B("suppliers", T("mnu.supplierList", () => Open("partiesS", () => new PartiesForm("S")), Keys.None, "parties.view"))),
                G("rb.grpLock", B("lockNow", T("mnu.lockNow", LockNow, Keys.L | Keys.Shift | Keys.Control))));

            r.AddSection("rb.secInvoices", L.T("rb.secInvoices"),
                G("rb.grpSales",
                    B("sales",  T("mnu.newSale", () => NewDoc("SI"), Keys.F6, Perm.DocCreate("SI"))),
                    B("new",    T("mnu.advanceInvoice", NewAdvance, Keys.None, Perm.DocCreate("SI"))),
                    B("search", T("mnu.browseSales", () => List("SI"), Keys.F6 | Keys.Control, Perm.DocView("SI"))),
                    D("rb.grpReps","customers",
                        T("mnu.salesReps", () => Open("reps", () => new RepsForm()), Keys.None, "parties.view"),
                        T("mnu.commissions", () => Open("comm", () => new CommissionsForm()), Keys.None, "comm.run"),
                        new ToolStripSeparator(),
                        T("mnu.rptRepSummary", () => Report(ReportDefs.RepSummary)),
                        T("mnu.rptRepDocuments", () => Report(ReportDefs.RepDocuments)),
                        T("mnu.rptCommRuns", () => Report(ReportDefs.CommRuns)),
                        T("mnu.rptRepStatement", () => Report(ReportDefs.RepStatement)))),
                G("rb.grpPurchases",
                    B("purchases", T("mnu.newPurchase", () => NewDoc("PI"), Keys.F5, Perm.DocCreate("PI"))),
                    B("search",    T("mnu.browsePurchases", () => List("PI"), Keys.F5 | Keys.Control, Perm.DocView("PI")))),
                G("rb.grpReturns",
                    B("return", T("mnu.newSaleReturn", () => NewDoc("SR"), Keys.F4, Perm.DocCreate("SR"))),
                    B("new",    T("mnu.newDebitNote", () => NewDoc("SD"), Keys.None, Perm.DocCreate("SD"))),
                    B("return", T("mnu.newPurchaseReturn", () => NewDoc("PR"), Keys.None, Perm.DocCreate("PR"))),
                    D("rb.browseReturns","search",
                        T("mnu.browseSaleReturns", () => List("SR"), Keys.None, Perm.DocView("SR")),
                        T("mnu.browseDebitNotes", () => List("SD"), Keys.None, Perm.DocView("SD")),
                        T("mnu.browsePurchaseReturns", () => List("PR"), Keys.None, Perm.DocView("PR")))),
                G("rb.grpOrders",
                    B("orders", T("mnu.newQuotation", () => NewDoc("QT"), Keys.D | Keys.Control, Perm.DocCreate("QT"))),
                    B("orders", T("mnu.newSalesOrder", () => NewDoc("SO"), Keys.D | Keys.Shift | Keys.Control, Perm.DocCreate("SO"))),
                    B("orders", T("mnu.newPurchaseOrder", () => NewDoc("PO"), Keys.P | Keys.Shift | Keys.Control, Perm.DocCreate("PO"))),
                    B("search", T("mnu.browseOrders", () => List("orders")))),
                G("rb.grpCashier",
                    B("drawer", T("mnu.shift", () => { using (var f = new ShiftForm()) f.ShowDialog(this); }, Keys.None, "shift.open")),
                    B("reports", T("mnu.shiftList", () => Report(ReportDefs.Shifts), Keys.None, S.Can("shift.view") ? null : "shift.open"))));

            // Each edition module's menus become ribbon sections. A module's first menu is tagged
            // "rb.ed." plus its edition id and later menus get ".1", ".2" and so on, so edition
            // "x" with two menus yields "rb.ed.x" and "rb.ed.x.1". The tag is assigned before the
            // Available check, so unavailable menus still use a number.
            foreach (Pelralin.App.EditionUi.AppEditionModule em in Pelralin.App.EditionUi.AppEditionRegistry.Modules)
            {
                int n = 0;
                foreach (ToolStripMenuItem menu in em.Menus(this).OfType<ToolStripMenuItem>())
                {
                    menu.Tag = "rb.ed." + em.EditionId + (n == 0 ? "" : "." + n);
                    n++;
                    // Menus that are not Available, such as those hidden for an inactive module,
                    // produce no section.
                    if (!menu.Available) continue;
                    var cmds = new List<SectionRibbon.Cmd>();
                    var grps = new List<SectionRibbon.Group>();
                    var cmdForms = new List<SectionRibbon.Cmd>();
                    // ToList takes a snapshot, so the loop is not affected if handing an item to
                    // the ribbon removes it from the drop-down.
                    foreach (ToolStripMenuItem it in menu.DropDownItems.OfType<ToolStripMenuItem>().ToList())
                    {
                        string key = Convert.ToString(it.Tag);
                        if (it.DropDownItems.Count == 0)
                        {
                            // Leaf items become ribbon buttons. Their shortcuts are first turned
                            // into display text so the keys stay bound only once.
                            NoShortcut(it);
                            cmds.Add(B(EditionIcon(key), it));
                        }

                        // القائمة الفرعية (التقارير التشغيلية ونحوها) تصبح زراً منسدلاً
                        // في مجموعة خاصة بالشريط.
                        else
                        {
                            var kids = it.DropDownItems.Cast<ToolStripItem>().ToArray();
                            foreach (ToolStripItem k in kids) NoShortcut(k as ToolStripMenuItem);
                            cmdForms.Add(new SectionRibbon.Cmd
                            {
                                Key = string.IsNullOrEmpty(key) ? Convert.ToString(menu.Tag) + ".r" + cmdForms.Count : key,
                                Icon = "reports", Text = it.Text.Replace("&&", "&"), Menu = kids
                            });
                        }
                    }
                    // The main group is always added, even when empty. The edition reports group
                    // exists only when at least one submenu was found.
                    grps.Add(SectionRibbon.G("rb.grpMain", L.T("rb.grpMain"), cmds.ToArray()));
                    if (cmdForms.Count > 0)
                        grps.Add(SectionRibbon.G("rb.grpEditionReports", L.T("rb.grpEditionReports"), cmdForms.ToArray()));
                    r.AddSection(Convert.ToString(menu.Tag), menu.Text.Replace("&&", "&"), grps.ToArray());
                }
            }

            r.AddSection("rb.secStock", L.T("rb.secStock"),
                G("rb.grpStockMoves",
                    B("stock", T("mnu.transfer", () => NewDoc("TR"), Keys.F7 | Keys.Control, Perm.DocCreate("TR"))),
                    B("stock", T("mnu.stockIn", () => NewDoc("AI"), Keys.None, Perm.DocCreate("AI"))),
                    B("stock", T("mnu.stockOut", () => NewDoc("AO"), Keys.None, Perm.DocCreate("AO"))),
                    B("stock", T("mnu.stocktake", () => NewDoc("SC"), Keys.None, Perm.DocCreate("SC"))),
                    B("new",   T("mnu.openingStock", () => NewDoc("OS"), Keys.None, Perm.DocCreate("OS")))),
                G("rb.grpStockView",
                    B("search",  T("mnu.browseStockDocs", () => List("stock"))),
                    B("stock",   T("mnu.stockBalance", () => Report(ReportDefs.StockBalance), Keys.F9 | Keys.Control)),
                    B("items",   T("mnu.itemCard", () => Report(ReportDefs.ItemCard))),
                    B("trial",   T("mnu.valuation", () => Report(ReportDefs.Valuation), Keys.None, "reports.financial"))));

            r.AddSection("rb.secAccounts", L.T("rb.secAccounts"),
                G("rb.grpAccData",
                    B("chart",    T("mnu.chart", () => Open("chart", () => new AccountsForm()), Keys.F1, "accounts.view")),
                    B("vouchers", T("mnu.newJournal", () => NewDoc("JV"), Keys.None, Perm.DocCreate("JV"))),
                    B("copy",     T("mnu.docTemplates", OpenTemplates)),
                    B("new",      T("mnu.openingEntry", () => NewDoc("OB"), Keys.None, Perm.DocCreate("OB"))),
                    B("tree",     T("mnu.costCenters", () => Open("cc", () => new CostCentersForm()), Keys.None, "masters.view")),
                    B("folder",   T("mnu.projects", () => Open("projects", () => new ProjectsForm()), Keys.None, "masters.view")),
                    B("allocate", T("mnu.allocRules", () => Open("allocrules", () => new AllocRulesForm()), Keys.None, "masters.view")),
                    B("allocate", T("mnu.cashBanks", () => Open("cb", () => new MastersForm("CashBanks")), Keys.None, "masters.view"))),
                G("rb.grpAccMoves",
                    B("vouchers",  T("mnu.newReceipt", () => NewDoc("RV"), Keys.None, Perm.DocCreate("RV"))),
                    B("vouchers",  T("mnu.newPayment", () => NewDoc("PV"), Keys.None, Perm.DocCreate("PV"))),
                    B("customers", T("mnu.newMultiReceipt", () => NewMulti("RV"), Keys.None, Perm.DocCreate("RV"))),
                    B("suppliers", T("mnu.newMultiPayment", () => NewMulti("PV"), Keys.None, Perm.DocCreate("PV"))),
                    B("search",    T("mnu.browseVouchers", () => List("vouchers"))),
                    B("statement", T("mnu.statement", () => Report(ReportDefs.Statement), Keys.F3))),
                G("rb.grpCheques",
                    B("cheque",   T("mnu.cheques", () => Open("chq", () => new ChequesForm()))),
                    B("allocate", T("mnu.bankRecon", () => Open("bankrec", () => new BankReconForm()), Keys.None, Perm.DocPost("JV"))),
                    B("drawer",   T("mnu.settlements", () => Open("stl", () => new SettlementsForm()), Keys.None, Perm.DocPost("JV"))),
                    B("asset",    T("mnu.fixedAssets", () => Open("fa", () => new FixedAssetsForm()), Keys.None, "accounts.edit"))));

            // R is shorthand for the financial-reports permission used by most report commands
            // below.
            string R = "reports.financial";
            r.AddSection("rb.secReports", L.T("rb.secReports"),
                G("rb.grpMostUsed",
                    B("statement", T("mnu.statement", () => Report(ReportDefs.Statement), Keys.F3)),
                    B("trial",     T("mnu.trialBalance", () => Report(ReportDefs.Trial), Keys.A | Keys.Control, R))),
                G("rb.grpRptOperating",
                    D("rb.rptGeneral", "reports",
                        T("mnu.journalDetail", () => Report(ReportDefs.Journal), Keys.F8),
                        T("mnu.rptDailySales", () => Report(ReportDefs.DailySales), Keys.F1 | Keys.Control),
                        T("mnu.vatSummary", () => Report(ReportDefs.Vat), Keys.None, R),
                        T("mnu.vatReturn", OpenVatReturn, Keys.None, "vat.return.view"),
                        T("mnu.vatCcAnalysis", () => Report(ReportDefs.VatCc), Keys.None, "vat.return.view"),
                        T("mnu.a49Evidence", () => Report(ReportDefs.PurchaseEvidence), Keys.None, "view.purchasePrice"),
                        T("mnu.shiftList", () => Report(ReportDefs.Shifts), Keys.None, S.Can("shift.view") ? null : "shift.open"),
                        T("mnu.audit", () => Report(ReportDefs.Audit), Keys.None, "audit.view")),
                    D("rb.rptParties", "customers",
                        T("mnu.customerBalances", () => Report(ReportDefs.CustomerBalances)),
                        T("mnu.supplierBalances", () => Report(ReportDefs.SupplierBalances)),
                        T("mnu.customerAging", () => Report(ReportDefs.CustomerAging)),
                        T("mnu.supplierAging", () => Report(ReportDefs.SupplierAging)),
                        T("mnu.statement", () => Report(ReportDefs.Statement), Keys.F3),
                        T("rpt.openAdvances", () => Report(ReportDefs.OpenAdvances), Keys.None, "reports.view")),
                    D("rb.rptStock", "stock",
                        T("mnu.stockBalance", () => Report(ReportDefs.StockBalance), Keys.F9 | Keys.Control),
                        T("mnu.itemCard", () => Report(ReportDefs.ItemCard)),
                        T("mnu.itemList", () => Report(ReportDefs.ItemList)),
                        T("mnu.itemData", () => Report(ReportDefs.ItemData)),
                        T("mnu.belowMin", () => Report(ReportDefs.BelowMin)),
                        T("mnu.aboveMax", () => Report(ReportDefs.AboveMax)),
                        T("rpt.expiry", () => Report(ReportDefs.Expiry)),
                        T("mnu.valuation", () => Report(ReportDefs.Valuation), Keys.None, R)),
                    D("rb.rptSales", "sales",
                        T("mnu.rptSalesTable", () => Report(ReportDefs.SalesTable), Keys.F3 | Keys.Control),
                        T("mnu.rptDailySales", () => Report(ReportDefs.DailySales), Keys.F1 | Keys.Control),
                        T("rpt.openAdvances", () => Report(ReportDefs.OpenAdvances), Keys.None, "reports.view"),
                        T("mnu.rptRepSummary", () => Report(ReportDefs.RepSummary)),
                        T("mnu.rptRepDocuments", () => Report(ReportDefs.RepDocuments)),
                        T("mnu.rptCommRuns", () => Report(ReportDefs.CommRuns))),
                    D("rb.rptPurchases", "purchases",
                        T("mnu.rptPurchases", () => Report(ReportDefs.PurchaseRegister)))),
                G("rb.grpRptFinancial",
                    D("rb.rptAccounts", "trial",
                        T("mnu.trialBalance", () => Report(ReportDefs.Trial), Keys.A | Keys.Control, R),
                        T("mnu.trialMonthly", () => Report(ReportDefs.TrialMonthly), Keys.T | Keys.Control, R),
                        T("mnu.incomeStatement", () => Report(ReportDefs.Income), Keys.None, R),
                        T("mnu.balanceSheet", () => Report(ReportDefs.BalanceSheet), Keys.None, R),
                        T("rpt.cashFlow", () => Report(ReportDefs.CashFlow), Keys.None, R),
                        T("rpt.assetSchedule", () => Report(ReportDefs.AssetSchedule), Keys.None, R)),
                    D("rb.rptProfit", "star",
                        T("mnu.rptItemProfit", () => Report(ReportDefs.ItemProfit), Keys.None, R),
                        T("mnu.incomeStatement", () => Report(ReportDefs.Income), Keys.None, R)),
                    D("rb.rptCostCentres", "tree",
                        T("rpt.costCenterSummary", () => Report(ReportDefs.CostCenterSummary), Keys.None, R),
                        T("rpt.incomeByCostCenter", () => Report(ReportDefs.IncomeByCostCenter), Keys.None, R),
                        T("rpt.ccStatement", () => Report(ReportDefs.CcStatement), Keys.None, R),
                        T("rpt.ccExpenses", () => Report(ReportDefs.CcExpenses), Keys.None, R),
                        T("rpt.ccAnalysis", () => Report(ReportDefs.CcAnalysis), Keys.None, R),
                        T("rpt.ccTree", () => Report(ReportDefs.CcTree), Keys.None, R),
                        T("rpt.ccCompare", () => Report(ReportDefs.CcCompare), Keys.None, R),
                        T("rpt.projectCosts", () => Report(ReportDefs.ProjectCosts), Keys.None, R),
                        T("rpt.projectCentres", () => Report(ReportDefs.ProjectCentres), Keys.None, R),
                        T("rpt.ccUnallocated", () => Report(ReportDefs.CcUnallocated), Keys.None, R),
                        T("rpt.ccAllocations", () => Report(ReportDefs.CcAllocations), Keys.None, R)),
                    D("rb.rptVouchers", "vouchers",
                        T("mnu.rptReceipts", () => Report(ReportDefs.Receipts)),
                        T("mnu.rptPayments", () => Report(ReportDefs.Payments)),
                        T("mnu.rptJournals", () => Report(ReportDefs.Journals)))));

            r.AddSection("rb.secZatca", L.T("rb.secZatca"),
                G("rb.grpZatca",
                    B("qr",       T("mnu.phase2", () => { using (var f = new Phase2Form()) f.ShowDialog(this); }, Keys.None, "settings.edit")),
                    B("folder",   T("mnu.taxArchive", () => { using (var f = new TaxArchiveForm()) f.ShowDialog(this); }, Keys.None, "reports.view")),
                    B("vat",      T("mnu.vatSummary", () => Report(ReportDefs.Vat), Keys.None, R)),
                    B("statement",T("mnu.vatReturn", OpenVatReturn, Keys.None, "vat.return.view"))));

            r.AddSection("rb.secUsers", L.T("rb.secUsers"),
                G("rb.grpUsers",
                    B("users",     T("mnu.users", () => Open("users", () => new UsersForm()), Keys.None, "users.manage")),
                    B("lock",      T("mnu.changePwd", ChangePassword)),
                    B("statement", T("mnu.audit", () => Report(ReportDefs.Audit), Keys.None, "audit.view"))));

            // The program group; in owner mode the owner switch is inserted first.
            var user = new List<SectionRibbon.Cmd>
            {
                B("support",  T("mnu.activation", () => { using (var f = new ActivationForm(S.Company.NameAr, S.Company.LegalId)) f.ShowDialog(this); })),
                B("globe",    T(L.Arabic ? "mnu.toEnglish" : "mnu.toArabic", SwitchLanguage)),
                B("preview",  T("mnu.quickStart", OpenQuickStart)),
                B("support",  T("mnu.about", About)),
                B("logout",   T("mnu.logout", () => { LogoutRequested = true; Close(); }))
            };
            if (Pelralin.Core.Licensing.OwnerMode.Active)
                user.Insert(0, B("convert", T("mnu.ownerSwitch", () => { LogoutRequested = true; Close(); })));
            r.AddSection("rb.secSettings", L.T("rb.secSettings"),
                G("rb.grpSettingsMain",
                    B("settings",  T("mnu.settings", OpenSettings)),
                    B("designer",  T("mnu.printGallery", () => Open("printGallery", () => new PrintGalleryForm()))),
                    B("allocate",  T("mnu.accountMapping", () => { using (var f = new AccountMappingForm()) f.ShowDialog(this); }, Keys.None, "settings.edit")),
                    B("company",   T("mnu.activity", () => { using (var f = new ActivitySettingsForm()) { if (f.ShowDialog(this) == DialogResult.OK && f.Applied) { LogoutRequested = true; Close(); } } }, Keys.None, "settings.edit")),
                    B("windows",   T("mnu.workstation", () => { using (var f = new WorkstationForm()) f.ShowDialog(this); })),
                    B("users",     T("mnu.devices", () => { using (var f = new DevicesForm()) f.ShowDialog(this); }, Keys.None, "settings.edit")),
                    B("chat",      T("mnu.integrations", () => { using (var f = new IntegrationSettingsForm()) f.ShowDialog(this); }, Keys.None, "settings.edit"))),
                G("rb.grpData",
                    B("backup",    T("mnu.backup", OpenBackup)),
                    B("trial",     T("mnu.reconciliation", () => { using (var f = new ReconciliationForm()) f.ShowDialog(this); }, Keys.None, R)),
                    B("lock",      T("mnu.yearEnd", () => { using (var f = new YearEndForm()) f.ShowDialog(this); }, Keys.None, "period.lock"))),
                G("rb.grpProgram", user.ToArray()));
            // The ribbon opens on the first visible edition section when an edition added one,
            // otherwise on the invoices section.
            var latin = r.Sections.FirstOrDefault(s => s.Key.StartsWith("rb.ed.", StringComparison.Ordinal) && s.Visible);
            r.Build(latin != null ? latin.Key : "rb.secInvoices");
            return r;
        }

        /// <summary>مفاتيح الاختصار لا تُربط ببنود القائمة المنقولة إلى الشريط، بل تُعرض نصاً.</summary>
        private static void NoShortcut(ToolStripMenuItem m)
        {
            // Clears real shortcut registrations on a moved item and all its descendants while
            // keeping the keys visible as text. A null item, such as a separator cast with as, is
            // ignored.
            if (m == null) return;
            if (m.ShortcutKeys != Keys.None)
            {
                m.ShortcutKeyDisplayString = KeyText(m.ShortcutKeys);
                m.ShortcutKeys = Keys.None;
                m.ShowShortcutKeys = true;
            }
            foreach (ToolStripMenuItem k in m.DropDownItems.OfType<ToolStripMenuItem>()) NoShortcut(k);
        }

        /// <summary>أيقونة العنوان من كلمة في الأمر.</summary>
        private static string EditionIcon(string key)
        {
            // Tests substrings of the lower-cased key in order, and the first match wins:
            // "ed.itemsetup" matches "setup" and gets the settings icon, not items. Unmatched keys
            // fall back to MenuIcon and then to "sales". A null key is treated as empty.
            string k = (key ?? "").ToLowerInvariant();
            if (k.Contains("setup") || k.Contains("settings") || k.Contains("pricelist")) return "settings";
            if (k.Contains("reserv")) return "orders";
            if (k.Contains("waste")) return "delete";
            if (k.Contains("rx") || k.Contains("prescr")) return "statement";
            if (k.Contains("controlled") || k.Contains("register")) return "lock";
            if (k.Contains("deliver")) return "convert";
            if (k.Contains("drug") || k.Contains("item")) return "items";
            return MenuIcon(key) ?? "sales";
        }

        /// <summary>قفل يدوي بكلمة المرور — يبقى الشاشة على حالها.</summary>
        public void LockNow()
        {
            // Uses the lock dialog constructor without a minute count. Because it goes through
            // RunLock, it does nothing while another lock is showing.
            RunLock(() => new SessionLockForm(S.User.UserName));
        }

        // ---- شريط الأوامر ----
        private ToolStrip BuildToolbar()
        {
            // Builds the classic toolbar. Buttons come from ToolButton and drop-down entries from
            // T, so no toolbar item registers shortcut keys. After the fixed layout, the activity
            // profile's priority list moves chosen items forward, and drop-downs with no available
            // entry are hidden.
            int px = Ui.Px(28);
            var t = new ToolStrip
            {
                ImageScalingSize = new Size(px, px), GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(4, 2, 4, 2), Font = new Font("Segoe UI", 9f * Ui.Scale),
                ShowItemToolTips = true, Stretch = true, CanOverflow = true
            };
            ToolStripButton B(string bkey, string bicon, Action a, Keys keys = Keys.None, string perm = null)
            {
                return ToolButton(bkey, bicon, a, keys, perm);
            }
            // A drop-down is enabled only when at least one non-separator entry is enabled at
            // build time. One whose entries are all denied by permission is shown greyed out.
            ToolStripDropDownButton drop(string key, string icon, params ToolStripItem[] items)
            {
                var b = new ToolStripDropDownButton(L.T(key))
                {
                    Name = key, Image = Icons.Get(icon, px), ImageScaling = ToolStripItemImageScaling.None,
                    DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
                    TextImageRelation = TextImageRelation.ImageAboveText,
                    Padding = new Padding(3, 1, 3, 1), Margin = new Padding(0, 1, 0, 2),
                    AutoToolTip = false, ToolTipText = L.T(key), Tag = key
                };
                b.DropDownItems.AddRange(items);
                bool any = false;
                foreach (ToolStripItem it in items)
                    if (it.Enabled && !(it is ToolStripSeparator)) any = true;
                b.Enabled = any;
                return b;
            }

            t.Items.Add(B("tb.exit", "exit", () => Close(), Keys.Q | Keys.Control));
            t.Items.Add(new ToolStripSeparator());
            t.Items.Add(B("tb.customers", "customers", () => Open("partiesC", () => new PartiesForm("C")), Keys.None, "parties.view"));
            t.Items.Add(B("tb.suppliers", "suppliers", () => Open("partiesS", () => new PartiesForm("S")), Keys.None, "parties.view"));
            t.Items.Add(B("tb.chart", "chart", () => Open("chart", () => new AccountsForm()), Keys.F1, "accounts.view"));
            t.Items.Add(B("tb.items", "items", () => Open("items", () => new ItemsForm()), Keys.F2, "items.view"));
            t.Items.Add(B("tb.statement", "statement", () => Report(ReportDefs.Statement), Keys.F3));
            t.Items.Add(new ToolStripSeparator());
            t.Items.Add(drop("tb.vouchers", "vouchers",
                T("mnu.newReceipt", () => NewDoc("RV"), Keys.None, Perm.DocCreate("RV")),
                T("mnu.newPayment", () => NewDoc("PV"), Keys.None, Perm.DocCreate("PV")),
                T("mnu.newJournal", () => NewDoc("JV"), Keys.None, Perm.DocCreate("JV")),
                Sep(),
                T("mnu.browseVouchers", () => List("vouchers"))));
            t.Items.Add(drop("tb.sales", "sales",
                T("mnu.newSale", () => NewDoc("SI"), Keys.F6, Perm.DocCreate("SI")),
                T("mnu.newSaleReturn", () => NewDoc("SR"), Keys.F4, Perm.DocCreate("SR")),
                Sep(),
                T("mnu.browseSales", () => List("SI"), Keys.F6 | Keys.Control, Perm.DocView("SI")),
                T("mnu.browseSaleReturns", () => List("SR"), Keys.None, Perm.DocView("SR"))));
            t.Items.Add(drop("tb.purchases", "purchases",
                T("mnu.newPurchase", () => NewDoc("PI"), Keys.F5, Perm.DocCreate("PI")),
                T("mnu.newPurchaseReturn", () => NewDoc("PR"), Keys.None, Perm.DocCreate("PR")),
                Sep(),
                T("mnu.browsePurchases", () => List("PI"), Keys.F5 | Keys.Control, Perm.DocView("PI")),
                T("mnu.browsePurchaseReturns", () => List("PR"), Keys.None, Perm.DocView("PR"))));
            t.Items.Add(drop("tb.orders", "orders",
                T("mnu.newQuotation", () => NewDoc("QT"), Keys.D | Keys.Control, Perm.DocCreate("QT")),
                T("mnu.newSalesOrder", () => NewDoc("SO"), Keys.D | Keys.Shift | Keys.Control, Perm.DocCreate("SO")),
                T("mnu.newPurchaseOrder", () => NewDoc("PO"), Keys.P | Keys.Shift | Keys.Control, Perm.DocCreate("PO")),
                Sep(),
                T("mnu.browseOrders", () => List("orders"))));
            t.Items.Add(drop("tb.stock", "stock",
                T("mnu.transfer", () => NewDoc("TR"), Keys.F7 | Keys.Control, Perm.DocCreate("TR")),
                T("mnu.stockIn", () => NewDoc("AI"), Keys.None, Perm.DocCreate("AI")),
                T("mnu.stockOut", () => NewDoc("AO"), Keys.None, Perm.DocCreate("AO")),
                T("mnu.stocktake", () => NewDoc("SC"), Keys.None, Perm.DocCreate("SC")),
                Sep(),
                T("mnu.stockBalance", () => Report(ReportDefs.StockBalance), Keys.F9 | Keys.Control),
                T("mnu.browseStockDocs", () => List("stock")),
                Sep(),
                T("btn.printLabels", () => Open("labels", () => new LabelPrintForm()), Keys.None, "items.print")));
            // Edition module buttons, built through ToolCommand, are placed between the stock
            // drop-down and the labels button.
            foreach (Pelralin.App.EditionUi.AppEditionModule em in Pelralin.App.EditionUi.AppEditionRegistry.Modules)
                foreach (ToolStripItem it in em.ToolbarButtons(this))
                    t.Items.Add(it);
            t.Items.Add(B("tb.labels", "barcode", () => Open("labels", () => new LabelPrintForm()),
                Keys.None, "items.print"));
            t.Items.Add(new ToolStripSeparator());
            t.Items.Add(B("tb.reports", "trial", () => Report(ReportDefs.Trial), Keys.A | Keys.Control, "reports.financial"));
            t.Items.Add(drop("tb.reportsMenu", "reports",
                T("mnu.rptSalesTable", () => Report(ReportDefs.SalesTable), Keys.F3 | Keys.Control),
                T("mnu.rptPurchases", () => Report(ReportDefs.PurchaseRegister)),
                T("mnu.rptDailySales", () => Report(ReportDefs.DailySales), Keys.F1 | Keys.Control),
                Sep(),
                T("mnu.customerBalances", () => Report(ReportDefs.CustomerBalances)),
                T("mnu.supplierBalances", () => Report(ReportDefs.SupplierBalances)),
                T("mnu.journalDetail", () => Report(ReportDefs.Journal), Keys.F8),
                Sep(),
                T("mnu.incomeStatement", () => Report(ReportDefs.Income), Keys.None, "reports.financial"),
                T("mnu.balanceSheet", () => Report(ReportDefs.BalanceSheet), Keys.None, "reports.financial"),
                T("mnu.vatSummary", () => Report(ReportDefs.Vat), Keys.None, "reports.financial"),
                T("mnu.vatReturn", OpenVatReturn, Keys.None, "vat.return.view")));
            t.Items.Add(new ToolStripSeparator());
            t.Items.Add(B("tb.backup", "backup", OpenBackup));
            t.Items.Add(B("tb.settings", "settings", OpenSettings));
            t.Items.Add(new ToolStripSeparator());
            t.Items.Add(B("tb.support", "support", About));
            t.Items.Add(B("tb.logout", "logout", () => { LogoutRequested = true; Close(); }));

            // الأزرار الأكثر استعمالاً في هذا النشاط تأتي قبل الباقي، والقوائم التي لا بند متاح فيها تُخفى.
            ToolStripItem home;
            // Index 2 is just after the exit button and its separator. Each priority name found is
            // removed and reinserted at the next slot, so ["tb.sales", "tb.items"] puts sales at 2
            // and items at 3. Names with no matching item use no slot, and Math.Min keeps the
            // index within the collection.
            int at = 2;
            foreach (string name in _act.Profile.Priority)
            {
                home = null;
                // When several items share a Name, the last one found is the one moved.
                foreach (ToolStripItem it in t.Items) if (it.Name == name) home = it;
                if (home == null) continue;
                t.Items.Remove(home);
                t.Items.Insert(Math.Min(at++, t.Items.Count), home);
            }
            // A drop-down with no Available entry, for example because every entry is hidden for
            // an inactive module, is taken out of the layout. Available is tested rather than
            // Visible because the strip is not shown yet.
            foreach (ToolStripItem it in t.Items)
            {
                var dd = it as ToolStripDropDownButton;
                if (dd == null) continue;
                bool any = false;
                foreach (ToolStripItem k in dd.DropDownItems)
                    if (k.Available && !(k is ToolStripSeparator)) any = true;
                if (!any) dd.Available = false;
            }
            return t;
        }

        // ---- شريط الحالة ----
        private ToolStripStatusLabel BuildHeldLabel()
        {
            // Creates the held-invoice label. HeldChanged(null) sets its first text and
            // visibility, and a click goes through Ui.Run.
            _held = new ToolStripStatusLabel
            {
                IsLink = true, Visible = false, Name = "held",
                BorderSides = ToolStripStatusLabelBorderSides.Left,
                BorderStyle = Border3DStyle.Etched, Padding = new Padding(4, 0, 4, 0)
            };
            _held.Image = Icons.Get("sales", Ui.Px(16));
            _held.Click += (s, e) => Ui.Run(HeldInvoices);
            HeldChanged(null);
            return _held;
        }
        private ToolStripStatusLabel _held;
        private void HeldInvoices()
        {
            // If the active window is a document that can hold, its own held list is used and
            // nothing else happens. Otherwise a picker for held sales invoices opens, where 0
            // means nothing was picked, and the label count is refreshed.
            var doc = ActiveMdiChild as DocumentForm;
            if (doc != null && doc.CanHold) { doc.HeldList(); return; }
            int pick = DocumentForm.PickHeld(this, S, "SI");
            if (pick != 0) OpenDoc(pick);
            HeldChanged(null);
        }

        public void HeldChanged(string message)
        {
            // Refreshes the held-invoice label, optionally prefixed by a message. It returns when
            // the label is not built yet or the form is disposed.
            if (_held == null || IsDisposed) return;
            int n = 0;
            // Any error while counting shows 0.
            try { n = new DocumentService(S).HeldCount("SI"); } catch (Exception) { n = 0; }
            // The count is wrapped in left-to-right marks so it keeps its order in right-to-left
            // text. For example, message "x" with 0 held gives "x  ·  " followed by the zero-count
            // text.
            _held.Text = (message == null ? "" : message + "  ·  ") + L.T("lbl.heldCount", "\u200E" + n + "\u200E");
            _held.ToolTipText = L.T("tip.heldCount");
            // The label shows while any sales invoice is held or a message is given.
            _held.Visible = n > 0 || message != null;
        }

        private StatusStrip BuildStatus()
        {
            // Builds the status strip. L0 makes an icon label with an etched left border, and the
            // spring label pushes the labels after it to the far side. _lock, _update,
            // _printNotice and _clock already exist as fields and are only styled here, so later
            // refreshes and notices can update them.
            var bar = new StatusStrip { Font = Ui.BaseFont, SizingGrip = true, ShowItemToolTips = true };
            Func<string, string, ToolStripStatusLabel> L0 = (icon, text) =>
                new ToolStripStatusLabel(text)
                {
                    Image = Icons.Get(icon, Ui.Px(16)),
                    BorderSides = ToolStripStatusLabelBorderSides.Left,
                    BorderStyle = Border3DStyle.Etched, Padding = new Padding(4, 0, 4, 0)
                };
            // The company label is kept in _company for RefreshStatus, and its tooltip shows the
            // company path.
            var coLabel = _company = L0("company", CoName);
            coLabel.Font = Ui.BoldFont; coLabel.ToolTipText = AppState.CompanyPath;
            coLabel.BorderSides = ToolStripStatusLabelBorderSides.None; coLabel.Name = "company";
            bar.Items.Add(coLabel);
            bar.Items.Add(new ToolStripStatusLabel { Spring = true });
            // The role name is looked up by the user's role id. Any failure leaves it blank, and
            // the user label then omits the role part.
            string role = "";
            try
            {
                foreach (var ro in new UserService(S.Db).Roles())
                    if (ro.Id == S.User.RoleId) role = ro.Name(L.Arabic);
            }
            catch { }
            var userLabel = L0("users", L.T("lbl.user") + ": " + S.User.UserName + (role == "" ? "" : "  ·  " + role));
            userLabel.Name = "user";
            userLabel.ToolTipText = string.IsNullOrEmpty(S.User.FullName) ? S.User.UserName : S.User.FullName;
            bar.Items.Add(userLabel);
            bar.Items.Add(L0("company", L.T("lbl.branch") + ": " + L.T("lbl.mainBranch")));
            // The fiscal-year start is written in invariant yyyy-MM-dd form and wrapped in
            // left-to-right marks.
            bar.Items.Add(L0("trial", L.T("lbl.fiscalStart") + ": " + Ltr(S.Company.FiscalYearStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
            _lock.Image = Icons.Get("lock", Ui.Px(16));
            _lock.BorderSides = ToolStripStatusLabelBorderSides.Left; _lock.BorderStyle = Border3DStyle.Etched;
            _lock.ForeColor = Ui.Warn; _lock.Padding = new Padding(4, 0, 4, 0);
            bar.Items.Add(_lock);
            bar.Items.Add(L0("support", L.T("lbl.version") + " " + Ltr(AppState.Version)));
            _update.Image = Icons.Get("support", Ui.Px(16));
            _update.BorderSides = ToolStripStatusLabelBorderSides.Left;
            _update.BorderStyle = Border3DStyle.Etched; _update.Padding = new Padding(4, 0, 4, 0);
            // Clicking installs only when an update is ready and the user confirms. While only a
            // maintenance notice is showing, the click does nothing.
            _update.Click += (s, e) => {
                var r = UpdateAgent.Ready;
                if (r != null && Ui.Confirm(L.T("upd.confirmNow", UpdateVersion.Text(r.Version), r.Manifest.Notes)))
                    UpdateAgent.InstallNowAndExit(true);
            };
            bar.Items.Add(_update);
            bar.Items.Add(BuildHeldLabel());
            bar.Items.Add(_printNotice);
            _clock.BorderSides = ToolStripStatusLabelBorderSides.Left;
            _clock.BorderStyle = Border3DStyle.Etched; _clock.RightToLeft = RightToLeft.No;
            _clock.Padding = new Padding(4, 0, 4, 0);
            bar.Items.Add(_clock);
            RefreshStatus();
            return bar;
        }
        /// <summary>
        /// Wraps text in left-to-right marks so dates, versions and numbers keep their order inside
        /// right-to-left text.
        /// </summary>
        private static string Ltr(string s) { return "\u200E" + s + "\u200E"; }

        private void RefreshStatus()
        {
            // Called once from BuildStatus and then every second by the timer; it returns when
            // there is no session.
            if (S == null) return;
            // The company label is reassigned only when the name has changed, which avoids
            // relayout on every tick.
            if (_company != null && _company.Text != CoName) _company.Text = CoName;
            var lockDate = S.Company.LockDate;
            // The lock-date label appears only while a lock date is set.
            _lock.Visible = lockDate != null;
            if (lockDate != null)
                _lock.Text = L.T("lbl.lockDate") + ": " + Ltr(lockDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        // ---- شريط الأوراق ----
        private void RefreshTabs()
        {
            // Rebuilds every tab button from MdiChildren, skipping disposed or hidden children.
            // SuspendLayout keeps the strip from laying itself out once per added button.
            if (IsDisposed) return;
            _tabs.SuspendLayout();
            _tabs.Items.Clear();
            foreach (var f in MdiChildren)
            {
                if (f.IsDisposed || !f.Visible) continue;
                var child = f;
                var b = new ToolStripButton(TabText(child))
                {
                    Checked = child == ActiveMdiChild, Tag = child, AutoToolTip = false,
                    ToolTipText = child.Text, Padding = new Padding(6, 1, 6, 1),
                    Margin = new Padding(0, 1, 2, 0),
                    Image = Icons.Get(TabIcon(child), Ui.Px(16)),
                    ImageScaling = ToolStripItemImageScaling.None
                };
                b.Click += (s, e) => ActivateChild(child);
                // A middle click closes the window, and a right click shows the tab menu at the
                // cursor.
                b.MouseUp += (s, e) =>
                {
                    if (e.Button == MouseButtons.Middle) child.Close();
                    else if (e.Button == MouseButtons.Right) TabMenu(child).Show(_tabs, _tabs.PointToClient(Cursor.Position));
                };
                _tabs.Items.Add(b);
                // Unsubscribing first keeps exactly one ChildClosed handler per child, even though
                // RefreshTabs runs many times.
                child.FormClosed -= ChildClosed;
                child.FormClosed += ChildClosed;
            }
            _tabs.Visible = _tabs.Items.Count > 0;
            _tabs.ResumeLayout();
        }

        /// <summary>
        /// Removes the closed child from _childCmd so the dictionary does not keep closed forms.
        /// </summary>
        private void ChildClosed(object sender, FormClosedEventArgs e)
        {
            var f = sender as Form;
            if (f != null) _childCmd.Remove(f);
            // رسالة الإغلاق تصل قبل إزالة النافذة من MdiChildren، فنؤجل التحديث.
            this.BeginInvoke(new Action(() => { RefreshTabs(); MarkActiveCommand(); }));
        }

        /// <summary>على أي أمر فُتحت النافذة — كي يعرف الشريط من أين هي.</summary>
        private readonly Dictionary<Form, string> _childCmd = new Dictionary<Form, string>();

        private void RunCommand(string key, Action a)
        {
            // Runs a command through Ui.Run and links the window it produced to the command key in
            // _childCmd. Only Open, NewMulti, NewFromTemplate, NewDoc and NewAdvance set _opened,
            // so modal dialogs and OpenDoc leave nothing recorded.
            _opened = null;
            Ui.Run(a);
            if (_opened != null && !_opened.IsDisposed)
            {
                var w = _opened;
                // The removal handler is attached only the first time a window is recorded.
                // Reaching an existing window through another command just overwrites its key.
                if (!_childCmd.ContainsKey(w)) w.FormClosed += (s2, e2) => _childCmd.Remove(w);
                _childCmd[w] = key;
            }
            _opened = null;
            MarkActiveCommand();
        }

        /// <summary>الأمر الذي تمثّله النافذة النشطة — من الأمر الذي فتحها أو وسمها أو نوع المستند.</summary>
        public string ActiveCommand
        {
            // Resolves the active child's command in this order: the key recorded by RunCommand, a
            // fixed map from window tags, the statement and trial-balance report tags, and finally
            // the document type of a DocumentForm. This still matches windows opened outside
            // RunCommand, such as by OpenWorkspace. Anything else gives null.
            get
            {
                var f = ActiveMdiChild;
                if (f == null || f.IsDisposed) return null;
                string by;
                if (_childCmd.TryGetValue(f, out by)) return by;
                var tag = Convert.ToString(f.Tag);
                switch (tag)
                {
                case "chart": return "mnu.chart";
                case "items": return "mnu.items";
                case "partiesC": return "mnu.customerList";
                case "partiesS": return "mnu.supplierList";
                case "cc": return "mnu.costCenters";
                case "projects": return "mnu.projects";
                case "allocrules": return "mnu.allocRules";
                case "cb": return "mnu.cashBanks";
                case "wh": return "mnu.warehouses";
                case "units": return "mnu.units";
                case "cats": return "mnu.categories";
                case "chq": return "mnu.cheques";
                case "fa": return "mnu.fixedAssets";
                case "bankrec": return "mnu.bankRecon";
                case "stl": return "mnu.settlements";
                case "reps": return "mnu.salesReps";
                case "comm": return "mnu.commissions";
                case "labels": return "btn.printLabels";
                case "settings": return "mnu.settings";
                case "layout": return "mnu.printGallery";
                case "backup": return "mnu.backup";
                case "users": return "mnu.users";
                case "import": return "mnu.import";
                case "templates": return "mnu.docTemplates";
                case "list:SI": return "mnu.browseSales";
                case "list:PI": return "mnu.browsePurchases";
                case "list:SR": return "mnu.browseSaleReturns";
                case "list:PR": return "mnu.browsePurchaseReturns";
                case "list:SD": return "mnu.browseDebitNotes";
                case "list:orders": return "mnu.browseOrders";
                case "list:vouchers": return "mnu.browseVouchers";
                case "list:stock": return "mnu.browseStockDocs";
                default:
                    if (tag == "rpt:" + ReportDefs.Statement.Id) return "mnu.statement";
                    if (tag == "rpt:" + ReportDefs.Trial.Id) return "mnu.trialBalance";
                    var doc = f as DocumentForm;
                    if (doc != null)
                        switch (doc.DocTypeCode)
                        {
                        case "SI": return "mnu.newSale";
                        case "PI": return "mnu.newPurchase";
                        case "SR": return "mnu.newSaleReturn";
                        case "SD": return "mnu.newDebitNote";
                        case "PR": return "mnu.newPurchaseReturn";
                        case "QT": return "mnu.newQuotation";
                        case "SO": return "mnu.newSalesOrder";
                        case "PO": return "mnu.newPurchaseOrder";
                        case "RV": return "mnu.newReceipt";
                        case "PV": return "mnu.newPayment";
                        case "JV": return "mnu.newJournal";
                        case "OB": return "mnu.openingEntry";
                        case "TR": return "mnu.transfer";
                        case "AI": return "mnu.stockIn";
                        case "AO": return "mnu.stockOut";
                        case "SC": return "mnu.stocktake";
                        case "OS": return "mnu.openingStock";
                        }
                    return null;
                }
            }
        }

        private void MarkActiveCommand()
        {
            // Passes null to the ribbon when no child is active or no command matches.
            if (Ribbon != null && !IsDisposed) Ribbon.SetActive(ActiveCommand);
        }

        /// <summary>علامة التعديل غير المحفوظ وعنوان النافذة يتغيّران دون إشعار،
        ///  فيُحدَّث العرض كل ثانية ويُكتب فقط عند تغيير فعلي.</summary>
        private void RefreshTabCaptions()
        {
            foreach (ToolStripItem it in _tabs.Items)
            {
                var f = it.Tag as Form;
                if (f != null && !f.IsDisposed)
                {
                    // Tag holds the child form; disposed ones are skipped until the next
                    // RefreshTabs drops their buttons.
                    if (it.Text != TabText(f)) it.Text = TabText(f);
                    if (it.ToolTipText != f.Text) it.ToolTipText = f.Text;
                }
            }
        }

        private static string TabText(Form f)
        {
            var d = f as DocumentForm;
            // Titles longer than 38 characters are cut to 36 plus an ellipsis, so a 40-character
            // title becomes 37 characters. An unsaved document also gets a bullet prefix.
            string title = f.Text.Length > 38 ? f.Text.Substring(0, 36) + "…" : f.Text;
            return (d != null && d.IsDirty ? "• " : "") + title;
        }

        private static string TabIcon(Form f)
        {
            // Document windows get an icon by type, and any unlisted type shows the stock icon.
            var d = f as DocumentForm;
            if (d != null)
                switch (d.DocTypeCode)
                {
                case "SI": return "sales";
                case "PI": return "purchases";
                case "SR": case "SD": case "PR": return "return";
                case "QT": case "SO": case "PO": return "orders";
                case "RV": case "PV": case "JV": case "OB": return "vouchers";
                default: return "stock";
                }
            // Other windows are matched on their Tag. A null Tag becomes an empty string and falls
            // through to the generic windows icon.
            string t = Convert.ToString(f.Tag);
            if (t.StartsWith("rpt:")) return "reports";
            if (t.StartsWith("list:")) return "search";
            if (t == "partiesC") return "customers";
            if (t == "partiesS") return "suppliers";
            if (t == "chart") return "chart";
            if (t == "items") return "items";
            if (t == "labels") return "barcode";
            if (t == "settings") return "settings";
            if (t == "backup") return "backup";
            if (t == "users") return "users";
            if (t == "layout") return "layout";
            if (t == "import") return "import";
            return "windows";
        }

        private void ActivateChild(Form f)
        {
            // A minimized child is maximized on activation, matching how children are opened.
            // RefreshTabs then moves the checked state to this tab.
            if (f.IsDisposed) return;
            f.Activate();
            if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Maximized;
            RefreshTabs();
        }

        private ContextMenuStrip TabMenu(Form f)
        {
            // A new context menu is built on each right click. "Close others" and "close all" call
            // Close on each child in MdiChildren, and a child may cancel its own close.
            var menu = new ContextMenuStrip { Font = Ui.BaseFont, RightToLeft = RightToLeft };
            menu.Items.Add(new ToolStripMenuItem(L.T("mnu.closeWindow"),
                Icons.Get("close", Ui.Px(16)), (s, e) => f.Close()));
            menu.Items.Add(new ToolStripMenuItem(L.T("mnu.closeOthers"), null,
                (s, e) => { foreach (var c in MdiChildren) if (c != f) c.Close(); }));
            menu.Items.Add(new ToolStripMenuItem(L.T("mnu.closeAll"), null,
                (s, e) => { foreach (var c in MdiChildren) c.Close(); }));
            return menu;
        }

        // ---- صفحة البداية ----
        private void PaintHome(object sender, PaintEventArgs e)
        {
            // Paints the MDI background. With an edition background image and a client area over
            // 40 pixels each way, the image is scaled to cover the area and a caption band is
            // drawn along the bottom. Otherwise a gradient is filled and a centred card shows the
            // logo, company name and hint.
            var g = e.Graphics; var cb = _client.ClientRectangle;
            var back = Ui.EditionBackground();
            if (back != null && cb.Width > 40 && cb.Height > 40)
            {
                // The larger ratio makes the image fill both directions, and the overflow is
                // centred off-screen. A 1200x800 client and a 1000x1000 image give k = 1.2, a
                // 1200x1200 draw starting at -200, and 200 pixels cropped top and bottom.
                double k = Math.Max((double)cb.Width / back.Width, (double)cb.Height / back.Height);
                int w = (int)(back.Width * k), h = (int)(back.Height * k);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(back, new Rectangle(cb.Left + (cb.Width - w) / 2, cb.Top + (cb.Height - h) / 2, w, h));
                using (var bold = new Font("Segoe UI", 12f * Ui.Scale, FontStyle.Bold))
                {
                    string edition = CoName + "   ·   " + L.T("lbl.currentActivity", _act.Profile.Name(L.Arabic))
                        + (S != null && S.Db.ArchiveCopy ? "   ·   " + L.T("lbl.archiveCopy") : "");
                    var bs = g.MeasureString(edition, bold);
                    var eb = new Rectangle(cb.Left, cb.Bottom - (int)bs.Height - Ui.Px(14), cb.Width, (int)bs.Height + Ui.Px(14));
                    // The band is a translucent dark fill with alpha 200, so the white caption
                    // stays readable over any image.
                    using (var band = new SolidBrush(Color.FromArgb(200, 12, 35, 77)))
                        g.FillRectangle(band, eb);
                    var st = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    if (RightToLeft == RightToLeft.Yes) st.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
                    g.DrawString(edition, bold, Brushes.White, eb, st);
                }
                return;
            }
            using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(cb,
                Color.FromArgb(236, 241, 247), Color.FromArgb(218, 227, 238), 90f))
                g.FillRectangle(bg, cb);
            var logo = Ui.Logo(false);
            // The logo height is 150 scaled pixels or a quarter of the client height, whichever is
            // smaller. Below 40 pixels, or with no logo, only the gradient remains.
            int maxH = Math.Min(Ui.Px(150), cb.Height / 4);
            if (logo == null || maxH < 40) return;
            // The width keeps the logo's aspect ratio: a 300x100 logo drawn at height 150 is 450
            // wide.
            int w2 = (int)((double)logo.Width * maxH / logo.Height);
            using (var title = new Font("Segoe UI", 16f * Ui.Scale, FontStyle.Bold))
            using (var hint = new Font("Segoe UI", 10f * Ui.Scale))
            {
                string co = CoName;
                string msg = L.T("lbl.homeHint") + Environment.NewLine + L.T("lbl.currentActivity", _act.Profile.Name(L.Arabic));
                var cs = g.MeasureString(co, title);
                var ms = g.MeasureString(msg, hint, Math.Max(200, cb.Width - Ui.Px(80)));
                // The card is as wide as the logo or the wider text line, plus 48 scaled pixels of
                // margin, but never wider than the client less 20. Its height stacks the logo, the
                // gaps, the title and the hint.
                int bw = Math.Max(w2 + Ui.Px(48), (int)Math.Max(cs.Width, ms.Width) + Ui.Px(48));
                bw = Math.Min(bw, cb.Width - Ui.Px(20));
                int bh = maxH + Ui.Px(40) + (int)cs.Height + (int)ms.Height + Ui.Px(24);
                // The card is centred vertically but stays at least 10 scaled pixels from the top
                // when it is taller than the client.
                var box = new Rectangle(cb.Left + (cb.Width - bw) / 2, cb.Top + Math.Max(Ui.Px(10), (cb.Height - bh) / 2), bw, bh);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The shadow is the same rounded shape offset by 3 and 4 pixels. It is drawn first
                // so the card covers all but its edge.
                using (var shadow = new SolidBrush(Color.FromArgb(40, 30, 50, 80)))
                using (var sp = Ui.RoundRect(new Rectangle(box.X + 3, box.Y + 4, box.Width, box.Height), Ui.Px(14)))
                    g.FillPath(shadow, sp);
                using (var card = new SolidBrush(Ui.LogoBack))
                using (var cp = Ui.RoundRect(box, Ui.Px(14)))
                    g.FillPath(card, cp);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(logo, new Rectangle(box.X + (box.Width - w2) / 2, box.Y + Ui.Px(16), w2, maxH));
                var fmt = new StringFormat { Alignment = StringAlignment.Center };
                if (RightToLeft == RightToLeft.Yes)
                    fmt.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
                float y = box.Y + Ui.Px(16) + maxH + Ui.Px(12);
                using (var br = new SolidBrush(Ui.BrandNavy))
                    g.DrawString(co, title, br, new RectangleF(box.X, y, box.Width, cs.Height), fmt);
                using (var br = new SolidBrush(Color.FromArgb(90, 100, 115)))
                    g.DrawString(msg, hint, br, new RectangleF(box.X + Ui.Px(12), y + cs.Height + Ui.Px(8), box.Width - Ui.Px(24), ms.Height + 4), fmt);
            }
        }

        private void About()
        {
            using (var f = new AboutForm()) f.ShowDialog(this);
        }

        private void OnUpdateReady(ReadyUpdate r)
        {
            // UpdateAgent may raise this from another thread, so the work is posted with
            // BeginInvoke. A handle that is gone or going throws InvalidOperationException, which
            // is ignored.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => ShowUpdate(r))); }
            catch (InvalidOperationException) { }
        }

        /// <summary>بانر صيانة الخادم في شريط الحالة.</summary>
        private void OnMaintenanceNotice(string text)
        {
            try
            {
                // Uses the same posting pattern as OnUpdateReady, and runs nothing once the handle
                // is gone.
                if (!IsHandleCreated || IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    // Null text ends the notice: the label goes back to the ready update if there
                    // is one, otherwise it hides.
                    if (text == null) { if (UpdateAgent.Ready != null) ShowUpdate(UpdateAgent.Ready); else _update.Visible = false; return; }
                    _update.Text = text;
                    _update.ToolTipText = text;
                    _update.Visible = true;
                }));
            }
            catch (InvalidOperationException) { }
        }

        private void ShowUpdate(ReadyUpdate r)
        {
            // Shows the ready-update label with the release notes in its tooltip. A mandatory
            // update prompts at most once per form, and only while no child windows are open.
            // Declining the prompt leaves the label for later.
            if (r == null || IsDisposed) return;
            _update.Text = L.T("upd.ready", UpdateVersion.Text(r.Version)) + "  -  " + L.T("upd.installNow");
            _update.ToolTipText = r.Manifest.Notes;
            _update.Visible = true;
            if (r.Manifest.Mandatory && !_mandatoryAsked && MdiChildren.Length == 0)
            {
                _mandatoryAsked = true;
                if (Ui.Confirm(L.T("upd.mandatory", UpdateVersion.Text(r.Version), r.Manifest.Notes)))
                    UpdateAgent.InstallNowAndExit(true);
            }
        }

        private bool _mandatoryAsked;

        private void ChangePassword()
        {
            using (var f = new ChangePasswordForm()) f.ShowDialog(this);
        }

        private void OpenSettings()
        {
            Open("settings", () => new SettingsForm());
        }

        public ToolStripMenuItem Command(string key, Action a, Keys keys, string perm)
        {
            // Command, CommandGroup and ToolCommand let edition modules build items with the same
            // permission checks, module hiding and RunCommand tracking as the built-in ones.
            return I(key, a, keys, perm);
        }

        /// <summary>قائمة مسماة — للمودولات التراكمية.</summary>
        public ToolStripMenuItem CommandGroup(string key, params ToolStripItem[] items)
        {
            return M(key, items);
        }

        /// <summary>هل الوحدة مفعّلة في هذا النشاط؟</summary>
        public bool ModuleOn(string module) { return _act != null && _act.Has(module); }

        /// <summary>زر شريط أدوات لمودول إضافي، بخدمة الزر الأساسي نفسها.</summary>
        public ToolStripButton ToolCommand(string key, string icon, Action a, Keys keys, string perm)
        {
            return ToolButton(key, icon, a, keys, perm);
        }

        private void OpenBackup()
        {
            Open("backup", () => new BackupForm(this));
        }

        private void PriceChange()
        {
            // The dialog runs modally inside Ui.Run, so the open items windows are refreshed only
            // after it returns.
            Ui.Run(() => { using (var f = new PriceChangeForm(new List<int>(), null)) f.ShowDialog(this); });
            // نحدّث كل قوائم الأصناف المفتوحة.
            foreach (var f in MdiChildren.OfType<ItemsForm>()) f.RefreshAll();
        }

        public Form Open(string key, Func<Form> factory)
        {
            // Windows opened here are single-instance per key stored in Tag. An existing child
            // with the same key is activated, and restored to normal size if minimized, instead of
            // a new one being created. The factory runs only when no such child exists. Either way
            // _opened is set for RunCommand.
            foreach (var f in MdiChildren)
                if (object.Equals(f.Tag, key))
                {
                    f.Activate();
                    if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
                    _opened = f;
                    return f;
                }
            // A new window gets the key as its Tag, is parented to this form, and opens maximized.
            var w = factory();
            w.Tag = key; w.MdiParent = this; w.WindowState = FormWindowState.Maximized; w.Show();
            _opened = w;
            return w;
        }

        public void NewMulti(string type)
        {
            // Always opens a new document window and never reuses one. The permission demand comes
            // before the form is created, and AddPartyLine runs after Show.
            S.Demand(Perm.DocCreate(type));
            var f = new DocumentForm(type, 0, 0) { MdiParent = this, WindowState = FormWindowState.Maximized };
            f.Show(); _opened = f;
            f.AddPartyLine();
        }

        public void OpenTemplates() { Open("templates", () => new TemplatesForm()); }

        /// <summary>يفتح مسودة جديدة من قالب.</summary>
        public DocumentForm NewFromTemplate(string type, int templateId)
        {
            // Creates a draft through DocTemplateService, then opens a blank document and applies
            // the template to it.
            S.Demand(Perm.DocCreate(type));
            List<string> warnings;
            new DocTemplateService(S).NewDraft(templateId, out warnings);
            var f = new DocumentForm(type, 0, 0) { MdiParent = this, WindowState = FormWindowState.Maximized };
            f.Show(); _opened = f;
            f.ApplyTemplate(templateId);
            return f;
        }

        public void NewDoc(string type)
        {
            // Demands the create permission for the type, then opens a new unsaved document
            // window. Repeated calls open separate windows, unlike Open.
            S.Demand(Perm.DocCreate(type));
            var f = new DocumentForm(type, 0, 0) { MdiParent = this, WindowState = FormWindowState.Maximized };
            f.Show(); _opened = f;
        }

        public void NewAdvance()
        {
            // Works like NewDoc for a sales invoice, with Advance set in the initializer before
            // Show.
            S.Demand(Perm.DocCreate("SI"));
            var f = new DocumentForm("SI", 0, 0) { MdiParent = this, WindowState = FormWindowState.Maximized, Advance = true };
            f.Show(); _opened = f;
        }

        public void OpenDoc(int id)
        {
            // Loads the document first to learn its type, and an unknown id opens nothing. A
            // window already showing the same DocId is activated instead. This path does not set
            // _opened.
            var doc = new DocumentService(S).Get(id);
            if (doc == null) return;
            foreach (var f in MdiChildren)
            {
                var df = f as DocumentForm;
                if (df != null && df.DocId == id) { f.Activate(); return; }
            }
            var w = new DocumentForm(doc.DocType, id, 0) { MdiParent = this, WindowState = FormWindowState.Maximized };
            w.Show();
        }

        public void List(string group)
        {
            // The "list:" and "rpt:" prefixes are the tag conventions that ActiveCommand and
            // TabIcon parse.
            Open("list:" + group, () => new DocumentListForm(group));
        }

        public void Report(ReportDef def)
        {
            Open("rpt:" + def.Id, () => new ReportForm(def));
        }

        public void OpenVatReturn()
        {
            Open("vatreturn", () => new VatReturnForm());
        }

        public void Report(ReportDef def, Action<ReportForm> init)
        {
            // init also runs when an existing report window is reused. The cast relies on every
            // "rpt:" window being a ReportForm.
            var f = (ReportForm)Open("rpt:" + def.Id, () => new ReportForm(def));
            init(f);
        }

        private void PrintSetup()
        {
            Open("printGallery", () => new PrintGalleryForm());
        }

        private void SwitchLanguage()
        {
            // Declining the confirmation changes nothing. Otherwise both the stored and the
            // current language flip, and a logout follows so the interface is rebuilt in the new
            // language.
            if (!Ui.Confirm(L.T("msg.restartForLanguage"))) return;
            AppState.Language = L.Arabic ? "en" : "ar";
            L.Arabic = !L.Arabic;
            LogoutRequested = true;
            Close();
        }

        private void OpenQuickStart()
        {
            // Looks for the guide under docs next to the executable, then under a release-docs
            // folder two levels up. It opens with the shell's default handler, or reports that it
            // is missing.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string path = System.IO.Path.Combine(dir, "docs", L.Arabic ? "QuickStart-ar.html" : "QuickStart-en.html");
            if (!System.IO.File.Exists(path)) path = System.IO.Path.Combine(dir, @"..\..\release-docs", L.Arabic ? "QuickStart-ar.html" : "QuickStart-en.html");
            if (System.IO.File.Exists(path))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.GetFullPath(path)) { UseShellExecute = true });
            else Ui.Info(L.T("msg.noQuickStart"));
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // NoteClose receives the close reason even when the close is cancelled later.
            UpdateAgent.NoteClose(e.CloseReason);
            // Closes every child first. If any child is still open and visible after its Close
            // call, the whole close is cancelled at once and the remaining children stay open.
            foreach (var f in MdiChildren)
            {
                f.Close();
                if (!f.IsDisposed && f.Visible) { e.Cancel = true; return; }
            }
            // An exit the user started must be confirmed; logout and update closes skip the
            // prompt.
            if (LogoutRequested || ClosingForUpdate || Ui.Confirm(L.T("msg.confirmExit"))) { }
            else { e.Cancel = true; return; }
            // Only when closing goes ahead are the update events unsubscribed and the exit backup
            // run.
            UpdateAgent.UpdateReady -= OnUpdateReady;
            UpdateAgent.MaintenanceNotice -= OnMaintenanceNotice;
            AutoBackupOnExit();
        }

        /// <summary>نسخة تلقائية قبل الإقفال. الفشل لا يمنع الإقفال؛ نخبر المستخدم بالنتيجة فقط.</summary>
        private void AutoBackupOnExit()
        {
            try
            {
                // Skips when there is no session, the database is remote, the user lacks
                // backup.run, or the backup.onExit setting is anything other than "1".
                if (S == null || S.Db.IsRemote || !S.Can("backup.run")) return;
                if (CompanyService.GetSetting(S.Db, "backup.onExit", "1") != "1") return;
                string dir = CompanyService.GetSetting(S.Db, "backup.dir", AppPaths.DefaultBackupDir());
                // keep becomes 0 when the setting is not a number. Every value needed from the
                // session is read before the company is closed on the next lines.
                int keep; int.TryParse(CompanyService.GetSetting(S.Db, "backup.keep", "30"), out keep);
                string code = S.Company.Code;
                string user = S.User.UserName;
                string path = AppState.CompanyPath;
                AppState.CloseCompany();   // نحرّر الملف قبل النسخ والضغط
                Cursor = Cursors.WaitCursor;
                ProtectedBackupResult res = BackupProtection.Run(path, dir, user, keep);
                // The destination's own message is dropped from the warnings, as in BackupIfDue.
                // The finally restores the cursor on every path, including the early returns.
                var warnings = res.Warnings.Where(w => w != (res.Destination == null ? null : res.Destination.Message)).ToList();
                if (warnings.Count > 0) Ui.Error(string.Join(Environment.NewLine, warnings));
            }
            catch (Exception ex) { Ui.LogError(ex); Ui.Error(L.T("msg.autoBackupFailed") + Environment.NewLine + ex.Message); }
            finally { Cursor = Cursors.Default; }
        }

        public void ReopenCompany(User user)
        {
            // Replaces AppState.Session with a new one built from a fresh connection to the same
            // company path, the role's permissions and the loaded company. Because S reads
            // AppState.Session, this form sees the new session immediately. The archive-copy check
            // is skipped when Edition.UseJet is set.
            var db = CompanyService.OpenCompany(AppState.CompanyPath);
            if (!Edition.UseJet) db.ArchiveCopy = CompanyCopies.CheckAtLogin(db, AppState.CompanyPath);
            var perms = new UserService(db).PermissionsOf(user.RoleId);
            AppState.Session = new Session(db, user, perms, CompanyService.Load(db));
        }

        /// <summary>
        /// Kept in MdiChildren order; Alt+digit and Ctrl+Tab index into this list.
        /// </summary>
        public List<Form> OpenWindows { get { return MdiChildren.Where(f => !f.IsDisposed && f.Visible).ToList(); } }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Window-switching keys are checked before the base class handles menu shortcuts and
            // the focused control's keys.
            if (WindowKey(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        public bool WindowKey(Keys keyData)
        {
            // Handles Ctrl+Tab, Ctrl+Shift+Tab and Alt+1 to Alt+9, and returns false for every
            // other key so normal processing continues.
            var key = keyData & Keys.KeyCode;
            var mod = keyData & Keys.Modifiers;
            bool cycle = key == Keys.Tab && (mod == Keys.Control || mod == (Keys.Shift | Keys.Control));
            // Alt+1 gives index 0 and Alt+9 gives 8. Any other key or modifier combination gives
            // -1.
            int jump = mod == Keys.Alt && key >= Keys.D1 && key <= Keys.D9 ? key - Keys.D1 : -1;
            if (!cycle && jump < 0) return false;
            var wins = OpenWindows;
            if (cycle)
            {
                // With fewer than two windows, or with focus inside a TabControl, Ctrl+Tab is left
                // alone so the tab control can switch its own pages.
                if (wins.Count < 2 || InTabControl()) return false;
                int i = wins.IndexOf(ActiveMdiChild);
                int n = wins.Count;
                // The index wraps around. With three windows and the third active, Ctrl+Tab gives
                // (2+1+3)%3 = 0, the first window; Ctrl+Shift+Tab from the first gives (0-1+3)%3 =
                // 2. When the active child is not in the list, counting starts from 0.
                ActivateWindow(wins[((i < 0 ? 0 : i) + (mod == Keys.Control ? 1 : -1) + n) % n]);
                return true;
            }
            // A number beyond the open windows is not handled; Alt+5 with three windows returns
            // false.
            if (jump < wins.Count) { ActivateWindow(wins[jump]); return true; }
            return false;
        }

        private bool InTabControl()
        {
            var f = ActiveMdiChild;
            if (f == null) return false;
            // Walks up the parent chain from the deepest focused control and stops at the child
            // form itself.
            for (var c = FocusedIn(f); c != null && c != f; c = c.Parent)
                if (c is TabControl) return true;
            return false;
        }

        private static Control FocusedIn(Form f)
        {
            Control c = f.ActiveControl;
            // Descends through nested containers by their ActiveControl. The self-reference check
            // stops an endless loop, and the result is null when nothing has focus.
            while (c is ContainerControl && ((ContainerControl)c).ActiveControl != null
                   && ((ContainerControl)c).ActiveControl != c)
                c = ((ContainerControl)c).ActiveControl;
            return c;
        }

        public void ActivateWindow(Form f)
        {
            // Ignores null or disposed forms. After activation, document windows also get a
            // FocusEntry call.
            if (f == null || f.IsDisposed) return;
            ActivateChild(f);
            var doc = f as DocumentForm;
            if (doc != null) doc.FocusEntry();
        }
    }
}
