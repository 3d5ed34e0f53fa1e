/*
 * A dialog shows the electronic-invoice submission state. A summary label gives this device's
 * linked unit and counts of pending, overdue and rejected documents, and a grid lists submitted
 * documents joined to their source documents, highest counter first. The send button pushes due
 * documents through the shared static Transport, then reloads and reports the tallies. Reload runs
 * at construction, after each send and on refresh. Export depends on the hidden Id column that
 * Reload binds for the selected row.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Zatca;

namespace Pelralin.App
{
    /// <summary>«الفواتير الإلكترونية» — ما أُرسل، ما قُبل، ما رُفض، وماذا يحتاج متابعة.</summary>
    public sealed class ZatcaStatusForm : Form
    {
        /// <summary>مَنفذ الإرسال إلى الهيئة.</summary>
        public static IZatcaTransport Transport = new ZatcaHttp();

        /// <summary>
        /// The session is read from AppState on every access, so the form always queries the
        /// current session's database.
        /// </summary>
        private Pelralin.Core.Services.Session S { get { return AppState.Session; } }
        /// <summary>
        /// UseMnemonic off keeps any '&amp;' in the text literal. The 900 maximum width with zero
        /// height lets long summary lines wrap.
        /// </summary>
        private readonly Label _summary = new Label { AutoSize = true, MaximumSize = new Size(900, 0), Margin = new Padding(8), Font = Ui.BoldFont, UseMnemonic = false, Name = "summary" };
        private readonly DataGridView _grid = Ui.Grid();

        public ZatcaStatusForm()
        {
            Ui.Prepare(this, "frm.zatcaStatus");
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            _grid.Width = 900; _grid.Height = 360; _grid.Name = "docs";
            var bar = new FlowLayoutPanel { AutoSize = true };
            bar.Controls.Add(Ui.Btn("btn.sendNow", delegate { Ui.Run(delegate {
                Cursor = Cursors.WaitCursor;
                ZatcaOutbox.Round r;
                // The finally block restores the cursor even when sending throws. In that case the
                // reload and the result message are skipped.
                try { r = ZatcaOutbox.SendDue(S.Db, Transport, DateTime.Now, 200, true); }
                finally { Cursor = Cursors.Default; }
                Reload();
                // Messages are de-duplicated and capped at eight lines, so the box stays readable
                // after a large round.
                Ui.Info("أُرسل " + r.Sent + "، قُبل " + r.Accepted + "، رُفض " + r.Rejected + "، مؤجل " + r.Deferred
                    + (r.Messages.Count == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, r.Messages.Distinct().Take(8))));
            }); }));
            bar.Controls.Add(Ui.Btn("btn.exportXml", delegate { Export(); }));
            bar.Controls.Add(Ui.Btn("btn.refresh", delegate { Reload(); }));
            var panel = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(6) };
            panel.Controls.Add(_summary); panel.Controls.Add(bar); panel.Controls.Add(_grid);
            var close = Ui.Bar(DockStyle.Bottom);
            // The Cancel result closes the dialog when the button is clicked. Setting CancelButton
            // makes Escape do the same.
            var btn = Ui.Btn("btn.close", null, Keys.None); btn.DialogResult = DialogResult.Cancel;
            close.Controls.Add(btn); CancelButton = btn;
            Ui.Dialog(this, Ui.Header(L.T("frm.zatcaStatus")), panel, close, new Size(940, 540));
            Reload();
        }

        private void Reload()
        {
            // When the table does not exist yet, only the summary changes and the grid keeps
            // whatever it held.
            if (!S.Db.TableExists("ZatcaDocs")) { _summary.Text = "لا توجد فواتير إلكترونية."; return; }
            // Going by the labels below, index 0 is pending, 1 is overdue by more than 24 hours
            // and 2 is rejected.
            int[] c = ZatcaOutbox.Counts(S.Db, DateTime.Now);
            EgsUnit u = EgsUnit.ActiveFor(S.Db, S.Db.DeviceName);
            // The certificate expiry uses the invariant culture, so the yyyy-MM-dd date does not
            // follow the local calendar.
            _summary.Text = (u == null ? "هذا الجهاز غير مربوط بالهيئة." :
                "مربوط في " + ZatcaEnv.Arabic(u.Env) + " — آخر عداد " + u.Icv + (u.CertExpires == null ? "" : " — الشهادة حتى " + u.CertExpires.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)))
                + Environment.NewLine + "بانتظار الإرسال: " + c[0] + "   متأخر أكثر من 24 ساعة: " + c[1] + "   مرفوض: " + c[2];
            // Any overdue or rejected document switches the summary to the warning colour.
            _summary.ForeColor = c[1] > 0 || c[2] > 0 ? Ui.Warn : Ui.Ok;
            _grid.DataSource = S.Db.Query(
                "SELECT z.DocumentId, d.DocType, d.DocNo, z.Kind, z.Icv, z.Env, z.Status, z.Attempts, z.LastAttemptAt, z.LastHttp, z.LastResponse " +
                "FROM ZatcaDocs z INNER JOIN Documents d ON d.Id = z.DocumentId ORDER BY z.Icv DESC",
                r => new
                {
                    Doc = ZatcaDocFactory.Number(Db.S(r, "DocType"), Db.I(r, "DocNo")),
                    Type = Db.S(r, "Kind") == "standard" ? "ضريبية" : "مبسطة",
                    Icv = Convert.ToInt64(r["Icv"]),
                    Env = ZatcaEnv.Arabic(Db.S(r, "Env")),
                    Status = ZatcaDocStatus.Arabic(Db.S(r, "Status")),
                    Attempts = Db.I(r, "Attempts"),
                    Last = Db.NT(r, "LastAttemptAt"),
                    Response = Short(Db.S(r, "LastResponse")),
                    Id = Db.I(r, "DocumentId"),
                });
            // Id stays in the bound data for Export but is hidden. The check covers the case where
            // the grid has generated no such column.
            if (_grid.Columns.Contains("Id")) _grid.Columns["Id"].Visible = false;
        }

        /// <summary>
        /// Null becomes empty and newlines become spaces. Text over 160 characters is cut to 160
        /// plus an ellipsis, so a 200-character response shows as 161 characters.
        /// </summary>
        private static string Short(string s) { s = (s ?? "").Replace('\n', ' '); return s.Length <= 160 ? s : s.Substring(0, 160) + "…"; }

        private void Export()
        {
            // Nothing is exported when no row is selected.
            if (_grid.CurrentRow == null) return;
            int docId = Convert.ToInt32(_grid.CurrentRow.Cells["Id"].Value);
            string[] x = S.Db.Query("SELECT SignedXml, ClearedXml, Uuid FROM ZatcaDocs WHERE DocumentId=?",
                r => new[] { Db.S(r, "SignedXml"), Db.S(r, "ClearedXml"), Db.S(r, "Uuid") }, docId)[0];
            using (var d = new SaveFileDialog { Filter = "XML|*.xml", FileName = x[2] + ".xml" })
                if (d.ShowDialog(this) == DialogResult.OK) Ui.Run(delegate
                {
                    // Cleared XML is preferred, and the signed XML is written only when the
                    // cleared XML is empty. The file is UTF-8 without a byte-order mark.
                    File.WriteAllText(d.FileName, string.IsNullOrEmpty(x[1]) ? x[0] : x[1], new UTF8Encoding(false));
                    Ui.Info(L.T("msg.exported", d.FileName));
                });
        }
    }
}
