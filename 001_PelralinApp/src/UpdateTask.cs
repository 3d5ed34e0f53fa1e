/*
 * Starts the update through a scheduled task using schtasks.exe, watches its outcome from a hidden
 * PowerShell window, and defines the dialogs shown around an update start. Available and Start go
 * through Schtasks, where exit code 0 is success and -1 means a failed launch or a timeout.
 * ShowProgressAndReopen runs the script from ProgressScript. That script polls the line
 * UpdateCli.TaskResult writes to the apply result file and, after "started", the result file, then
 * can reopen the program. UpdateStartForm and UpdateCountdownForm pass every close reason to
 * UpdateAgent.NoteClose and keep a user from dismissing a mandatory update. UpdateText keeps digit
 * runs readable in right-to-left text.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using Pelralin.Core.Updates;

namespace Pelralin.App
{
    // Starts the update through a scheduled task that runs as SYSTEM, so
    // the program never elevates itself, and watches the task's own trail
    // of files.
    public static class UpdateTask
    {
        public const string Name = @"\Mehwar\ApplyUpdate";

        /// <summary>
        /// Both redirected streams are drained before waiting so the child cannot block on a full
        /// pipe. The result is the exit code, or -1 if the process throws on start or has not
        /// exited within 15 seconds.
        /// </summary>
        static int Schtasks(string args)
        {
            try
            {
                string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");
                using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    return p.WaitForExit(15000) ? p.ExitCode : -1;
                }
            }
            catch { return -1; }
        }

        public static bool Available()
        {
            // Jet editions never use the task; otherwise the task counts as available when
            // querying it exits with 0.
            return !Edition.UseJet && Schtasks("/Query /TN \"" + Name + "\"") == 0;
        }

        // runs without a prompt: the task's recorded identity is SYSTEM
        public static bool Start()
        {
            // True only when schtasks exits with 0, which means the task was asked to run, not
            // that it succeeded.
            return Schtasks("/Run /TN \"" + Name + "\"") == 0;
        }

        // Shows a small waiting window while the task works and, when
        // `reopen` is set, starts the program again once the task is done.
        public static void ShowProgressAndReopen(long sinceTicks, bool reopen)
        {
            try
            {
                // -EncodedCommand takes Base64 of UTF-16LE bytes, so quotes and non-Latin text in
                // the script need no command-line escaping.
                string script = ProgressScript(sinceTicks, reopen);
                string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
                string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                Process.Start(ProgressStartInfo(powershell, "-NoProfile -NonInteractive -STA -WindowStyle Hidden -EncodedCommand " + encoded));
            }
            catch (Exception e) { Ui.LogError(e); }
        }

        // started without a console window
        public static ProcessStartInfo ProgressStartInfo(string exe, string args)
        {
            return new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Environment.SystemDirectory };
        }

        /// <summary>
        /// sq makes a single-quoted PowerShell literal by doubling inner quotes, so a'b becomes
        /// 'a''b'.
        /// </summary>
        public static string ProgressScript(long sinceTicks, bool reopen)
        {
            Func<string, string> sq = x => "'" + x.Replace("'", "''") + "'";
            // Every 2 seconds the script reads the apply result file. "task|none|too soon|<ticks>"
            // with ticks at or after since ends the wait with ok true. "task|started|..." waits
            // until the result file was written after since, then ok unless its text starts with
            // "timeout". After 2700 ticks (about 90 minutes) the window closes with ok false.
            string script =
                "Add-Type -AssemblyName System.Windows.Forms;Add-Type -AssemblyName System.Drawing;" +
                "$res=" + sq(UpdatePaths.ApplyResultFile) + ";$last=" + sq(UpdatePaths.ResultFile) + ";" +
                // only this update's own outcome and only since it was
                // asked: the result file may already hold an old one
                "$since=[long]" + sinceTicks.ToString(CultureInfo.InvariantCulture) + ";" +
                "$t0=[DateTime]::new($since,[DateTimeKind]::Utc);" +
                "$f=New-Object Windows.Forms.Form;$f.Text=" + sq(L.T("upd.progressTitle")) + ";$f.RightToLeft='Yes';$f.RightToLeftLayout=$true;" +
                "$f.Width=460;$f.Height=150;$f.StartPosition='CenterScreen';$f.FormBorderStyle='FixedDialog';$f.ControlBox=$false;$f.TopMost=$true;" +
                "$f.Font=New-Object Drawing.Font('Segoe UI',10);" +
                "$l=New-Object Windows.Forms.Label;$l.Text=" + sq(L.T(reopen ? "upd.progressText" : "upd.progressTextNoReopen")) + ";$l.AutoSize=$false;$l.Width=420;$l.Height=40;$l.Left=12;$l.Top=12;$f.Controls.Add($l);" +
                "$b=New-Object Windows.Forms.ProgressBar;$b.Style='Marquee';$b.Width=420;$b.Left=12;$b.Top=60;$f.Controls.Add($b);" +
                // a task outcome other than "started" ends the wait; after a
                // start, the checker's newer result file decides
                "$n=0;$script:ok=$false;$t=New-Object Windows.Forms.Timer;$t.Interval=2000;$t.Add_Tick({$script:n++;" +
                "$done=$script:n -gt 2700;" +
                "if(Test-Path -LiteralPath $res){$a=[IO.File]::ReadAllText($res).Trim();$p=$a.Split('|');" +
                "if($p.Length -ge 4 -and $p[0] -eq 'task' -and [long]$p[$p.Length-1] -ge $since){" +
                "if($p[1] -ne 'started'){$done=$true;$script:ok=$true}" +
                "elseif((Test-Path -LiteralPath $last) -and ((Get-Item -LiteralPath $last).LastWriteTimeUtc -gt $t0)){" +
                "$done=$true;$script:ok=-not ([IO.File]::ReadAllText($last).Trim().StartsWith('timeout'))}}};" +
                "if($done){$t.Stop();$f.Close()}});$t.Start();[void]$f.ShowDialog();" +
                (reopen ? "if($script:ok){Start-Process -FilePath " + sq(Application.ExecutablePath) + " -ArgumentList '--after-update'}else{[void][Windows.Forms.MessageBox]::Show(" + sq(L.T("upd.progressTimeout")) + "," + sq(L.T("upd.progressTitle")) + ")}"
                    : "");
            // Without reopen the script ends when its window closes, and nothing is started or
            // shown.
            return script;
        }
    }

    // The small waiting form shown while the update starts: a line of text,
    // a bar and an optional Later button. A user cannot close it for a
    // mandatory update; otherwise closing it counts as Later.
    public sealed class UpdateStartForm : Form
    {
        readonly Label _text;
        readonly ProgressBar _bar;
        /// <summary>
        /// Set by Done, possibly from another thread. After that, SetProgress does nothing and
        /// closing is no longer intercepted.
        /// </summary>
        volatile bool _done;
        public bool LaterClicked { get; private set; }

        /// <summary>
        /// A null laterText leaves out the button and makes the form 90 rather than 130 scaled
        /// pixels high.
        /// </summary>
        public UpdateStartForm(string text, string laterText, bool mandatory)
        {
            Ui.Prepare(this, "upd.progressTitle"); Text = L.T("upd.progressTitle");
            FormBorderStyle = FormBorderStyle.FixedDialog; ControlBox = false;
            ShowInTaskbar = true; StartPosition = FormStartPosition.CenterScreen; TopMost = true;
            ClientSize = new System.Drawing.Size(Ui.Px(440), Ui.Px(laterText == null ? 90 : 130));
            Padding = new Padding(Ui.Px(12));
            // UseMnemonic false shows '&' in the text literally.
            _text = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 44, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, UseMnemonic = false, Text = UpdateText.Latin(text) };
            _bar = new ProgressBar { Dock = DockStyle.Top, Height = 18, Style = ProgressBarStyle.Marquee };
            if (laterText != null)
            {
                var strip = Ui.Bar(DockStyle.Bottom);
                var b = new Button { Text = laterText, AutoSize = true, UseMnemonic = false };
                // The button has no DialogResult, so clicking it only sets the flag and does not
                // close the form.
                b.Click += delegate { LaterClicked = true; };
                strip.Controls.Add(b);
                Controls.Add(strip);
            }
            // _text, added last, docks above the bar.
            Controls.Add(_bar); Controls.Add(_text);
            // After Done, or for closes not started by the user, closing goes ahead. Otherwise a
            // mandatory update cancels the close.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                UpdateAgent.NoteClose(e.CloseReason);
                if (_done) return;
                if (e.CloseReason != CloseReason.UserClosing) return;
                if (mandatory) e.Cancel = true;
                else LaterClicked = true;
            };
        }

        public void Done() { _done = true; }

        // switches the bar from marquee to a percentage
        public void SetProgress(int pct)
        {
            if (_done || IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) { try { BeginInvoke(new Action<int>(SetProgress), new object[] { pct }); } catch { } return; }
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = Math.Max(0, Math.Min(100, pct));
        }
    }

    // The final countdown before the update starts. When the time runs out
    // the update is accepted; a mandatory version cannot be declined.
    public sealed class UpdateCountdownForm : Form
    {
        readonly Label _text;
        readonly System.Windows.Forms.Timer _timer;
        int _left;
        bool _accepted;
        readonly string _base;
        /// <summary>
        /// allowLater adds a Later button that closes with Cancel, and noWindowsPrompt leaves out
        /// the line about the Windows prompt.
        /// </summary>
        public UpdateCountdownForm(ReadyUpdate r, int seconds, bool allowLater, bool noWindowsPrompt)
        {
            Ui.Prepare(this, "upd.progressTitle"); Text = L.T("upd.progressTitle");
            FormBorderStyle = FormBorderStyle.FixedDialog; ControlBox = false;
            ShowInTaskbar = true; StartPosition = FormStartPosition.CenterScreen; TopMost = true;
            // the manifest's notes, shortened to fit the form
            string notes = r.Manifest == null ? "" : (r.Manifest.Notes ?? "").Trim();
            // Notes over 160 characters keep their first 157 plus an ellipsis, giving 158
            // characters.
            if (notes.Length > 160) notes = notes.Substring(0, 157) + "…";
            // The form is 200 scaled pixels high with notes and 170 without.
            ClientSize = new System.Drawing.Size(Ui.Px(480), Ui.Px(notes.Length > 0 ? 200 : 170));
            Padding = new Padding(Ui.Px(12));
            _left = seconds; _timer = new System.Windows.Forms.Timer { Interval = 1000 };
            string al = L.T(allowLater ? "upd.countdownRecommended" : "upd.countdownMandatory", new object[] { UpdateVersion.Text(r.Version) });
            _base = al + (notes.Length > 0 ? Environment.NewLine + notes : "")
                    + (noWindowsPrompt ? "" : Environment.NewLine + L.T("upd.countdownUac"));
            var strip = Ui.Bar(DockStyle.Bottom);
            // Having DialogResult OK closes the dialog with OK when clicked.
            var go = new Button { Text = L.T("upd.installNow"), AutoSize = true, UseMnemonic = false, DialogResult = DialogResult.OK };
            go.Click += delegate { _accepted = true; };
            strip.Controls.Add(go);
            // Enter installs
            AcceptButton = go;
            if (allowLater)
            {
                var no = new Button { Text = L.T("upd.later"), AutoSize = true, UseMnemonic = false, DialogResult = DialogResult.Cancel };
                strip.Controls.Add(no);
                // Escape acts as Later.
                CancelButton = no;
            }
            _text = new Label { AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, UseMnemonic = false };
            Controls.Add(_text); Controls.Add(strip);
            // Shows the full starting count before the first tick.
            Tick();
            // With seconds set to 10, the form shows 10, then 9 down to 1, and the tenth tick
            // reaches 0 and accepts the update automatically.
            _timer.Tick += delegate { _left--; if (_left <= 0) { _timer.Stop(); _accepted = true; DialogResult = DialogResult.OK; Close(); } else Tick(); };
            // the countdown starts once the form is shown
            Shown += delegate { _timer.Start(); };
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // a Windows shutdown declines the update
                UpdateAgent.NoteClose(e.CloseReason);
                // A Windows shutdown closes the form with Cancel even for a mandatory update.
                if (e.CloseReason == CloseReason.WindowsShutDown) { DialogResult = DialogResult.Cancel; return; }
                // Otherwise the form closes with OK if accepted and with Cancel if Later is
                // allowed; a mandatory update that was not accepted cannot be closed.
                if (_accepted) DialogResult = DialogResult.OK;
                else if (allowLater) DialogResult = DialogResult.Cancel;
                else e.Cancel = true;
            };
            // The timer is disposed only when the form closes.
            FormClosed += delegate { _timer.Dispose(); };
        }

        /// <summary>
        /// Rebuilds the whole text with the remaining seconds on each tick.
        /// </summary>
        void Tick()
        {
            _text.Text = UpdateText.Latin(_base + Environment.NewLine + Environment.NewLine + L.T("upd.countdownSeconds", new object[] { _left }));
        }
    }

    // Version numbers inside right-to-left text: each digit-led run is
    // wrapped in left-to-right marks so it reads in order.
    static class UpdateText
    {
        /// <summary>
        /// Each run that starts with a digit and goes on with digits, dots or colons is wrapped in
        /// U+200E left-to-right marks, so "2.4.1" keeps its order. Null becomes an empty string.
        /// </summary>
        public static string Latin(string s)
        {
            return System.Text.RegularExpressions.Regex.Replace(s ?? "", @"[0-9][0-9.:]*", delegate(System.Text.RegularExpressions.Match m)
            { return "\u200E" + m.Value + "\u200E"; });
        }
    }
}
