/*
 * Exports every document in a chosen date range to a tax archive folder, optionally rendering each
 * one to PDF, and shows the count and any problems. The period defaults to the current month so
 * far, and the folder defaults to a subfolder of the default backup directory. SetPeriod fills the
 * same fields from code, and Export validates the range, runs the archive and stores the outcome
 * in LastResult.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>Exports the documents of a date range to a tax archive folder.</summary>
    public sealed class TaxArchiveForm : Form
    {
        private readonly DateTimePicker _from = Ui.Date(), _to = Ui.Date();
        private readonly TextBox _dir = Ui.Txt(420);
        private readonly CheckBox _pdf = new CheckBox { AutoSize = true, Margin = new Padding(3, 6, 3, 3), Name = "pdf" };
        private readonly Label _info = new Label { AutoSize = true, MaximumSize = new Size(620, 0),
            Margin = new Padding(8), UseMnemonic = false };
        /// <summary>
        /// The outcome of the last Export, holding the document count and the list of problems.
        /// </summary>
        public TaxArchive.Result LastResult;

        public TaxArchiveForm()
        {
            Ui.Prepare(this, "frm.taxArchive");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            _from.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _to.Value = DateTime.Today;
            _dir.Text = Path.Combine(AppPaths.DefaultBackupDir(), "TaxArchive");
            // Folder paths stay left-to-right even when the form uses a right-to-left layout.
            _dir.RightToLeft = RightToLeft.No;
            _pdf.Text = L.T("lbl.archivePdf");
            // PDF output starts checked exactly when PDF output is available, and the box is
            // disabled when it is not.
            _pdf.Checked = Printing.PdfAvailable();
            _pdf.Enabled = _pdf.Checked;

            var p = Ui.Form2();
            var help = new Label { AutoSize = true, MaximumSize = new Size(620, 0), Margin = new Padding(3, 6, 3, 8),
                UseMnemonic = false, Text = L.T("msg.archiveHelp") };
            p.Controls.Add(help);
            p.SetColumnSpan(help, 2);
            Ui.Add(p, "lbl.from", _from);
            Ui.Add(p, "lbl.to", _to);
            var browse = Ui.Btn("btn.browse", (s, e) =>
            {
                using (var d = new FolderBrowserDialog { SelectedPath = _dir.Text })
                    if (d.ShowDialog(this) == DialogResult.OK) _dir.Text = d.SelectedPath;
            });
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.Add(_dir);
            row.Controls.Add(browse);
            Ui.Add(p, "lbl.folder", row);
            p.Controls.Add(new Label());
            p.Controls.Add(_pdf);
            p.Controls.Add(_info);
            p.SetColumnSpan(_info, 2);

            var bar = Ui.Bar(DockStyle.Bottom);
            var export = Ui.Btn("btn.exportArchive", (s, e) => Export());
            export.Font = Ui.BoldFont;
            export.Name = "export";
            var close = Ui.Btn("btn.close");
            close.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(export);
            bar.Controls.Add(close);
            AcceptButton = export;
            CancelButton = close;

            Ui.Dialog(this, Ui.Header(L.T("frm.taxArchive")), p, bar, new Size(660, 320));
        }

        public void SetPeriod(DateTime from, DateTime to, string folder, bool pdf)
        {
            _from.Value = from;
            _to.Value = to;
            _dir.Text = folder;
            _pdf.Checked = pdf;
        }

        public void Export()
        {
            var from = _from.Value;
            // The range is compared by date only, so equal days pass; a reversed range shows an
            // error and exports nothing.
            if (from.Date > _to.Value.Date) { Ui.Error(L.T("msg.badRange")); return; }
            Cursor = Cursors.WaitCursor;
            Ui.Run(new Action(() =>
            {
                // The PDF callback stays null when PDFs are off; otherwise it renders each
                // document and writes it to the path the archive chooses.
                Action<Document, string> pdf = null;
                if (_pdf.Checked)
                    pdf = (d, path) =>
                    {
                        using (var doc = DocPrint.Create(d, false)) Printing.ToPdf(doc, path, true);
                    };
                // Time parts are dropped, so both end days are passed as whole dates.
                LastResult = TaxArchive.Export(AppState.Session, _from.Value.Date, _to.Value.Date,
                    _dir.Text.Trim(), pdf);
                // The message turns to the warning color and lists every problem on its own line
                // when any occurred.
                _info.ForeColor = LastResult.Problems.Count == 0 ? Ui.Ok : Ui.Warn;
                _info.Text = L.T("msg.archiveDone", LastResult.Documents, _dir.Text.Trim())
                    + (LastResult.Problems.Count > 0 ? Environment.NewLine + string.Join(Environment.NewLine, LastResult.Problems) : "");
            }));
            // The wait cursor is reset only after Ui.Run returns.
            Cursor = Cursors.Default;
        }
    }
}
