namespace Pelralin.App
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Printing;
    using System.Linq;
    using System.Windows.Forms;
    using Core.Domain;
    using Core.Localization;
    using Core.Printing;
    using Core.Services;
    using L = Core.Localization.L;

    /// <summary>
    /// The print, preview and PDF path plus the document-text formats. PDF output goes through the
    /// Windows printing stack to the built-in <c>Microsoft Print to PDF</c> device.
    /// </summary>
    public static class Printing
    {
        /// <summary>The print to PDF printer shipped with Windows.</summary>
        public const string PdfPrinter = "Microsoft Print to PDF";

        /// <summary>Test-only observer of the printed document.</summary>
        public static Action<PrintDocument> TestSink;

        /// <summary>In test mode, when set, stands in for the printer choice dialog.
        /// Returning null models Cancel.</summary>
        public static Func<string> TestDialogChoice;

        /// <summary>
        /// Matches the exact installed printer name, so a renamed or localized PDF device counts as
        /// unavailable.
        /// </summary>
        public static bool PdfAvailable()
        {
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                if (name == PdfPrinter) return true;
            }
            return false;
        }

        /// <summary>
        /// Only documents implementing IPageSetup get their page settings applied; others print
        /// with their own settings.
        /// </summary>
        private static void Apply(PrintDocument doc)
        {
            IPageSetup ps = doc as IPageSetup;
            if (ps != null) ps.ApplyPage();
        }

        public static void ApplyPage(PrintDocument doc)
        {
            Apply(doc);
        }

        public static void Preview(PrintDocument doc, IWin32Window owner)
        {
            // Preview claims no output intent.
            Intent(doc, null);
            Apply(doc);
            using (PrintPreviewDialog dlg = new PrintPreviewDialog
            {
                Document = doc,
                UseAntiAlias = true,
                WindowState = FormWindowState.Maximized,
                ShowIcon = false,
            })
            {
                dlg.RightToLeft = L.Arabic ? RightToLeft.Yes : RightToLeft.No;
                dlg.RightToLeftLayout = L.Arabic;
                dlg.ShowDialog(owner);
            }
        }

        /// <summary>Immediate printing for the daily receipt path. The per-purpose printer is remembered on
        /// the workstation; when it is unset the Windows default is used if it is an installed physical
        /// printer, otherwise the user chooses from the installed printers. Cancel prints nothing and
        /// returns false.</summary>
        public static bool PrintDirect(PrintDocument doc, IWin32Window owner, bool roll)
        {
            Session s = AppState.Session;
            string key = roll ? "receiptPrinter" : "docPrinter";
            string chosen = WorkstationForm.PrinterFor(s, key);
            // An unset preference runs the choice at most once; the chosen name is remembered for
            // later calls.
            if (chosen == null)
            {
                List<string> installed = new List<string>();
                foreach (string p in PrinterSettings.InstalledPrinters) installed.Add(p);
                string windowsDefault = new PrinterSettings().PrinterName;
                string name;
                // Test mode with a stub set bypasses both the default-printer shortcut and the
                // dialog.
                if (Ui.TestMode && TestDialogChoice != null)
                    name = TestDialogChoice();
                else if (!IsVirtualPrinter(windowsDefault) && installed.Contains(windowsDefault))
                    name = windowsDefault;
                else
                    name = PrinterChoiceDialog.Ask(owner, installed, SuggestedPrinter(installed, windowsDefault), roll);
                // A cancel or empty choice records nothing and prints nothing.
                if (string.IsNullOrEmpty(name)) return false;
                WorkstationPrefs.Set(s, key, name);
                chosen = name;
            }
            // The printer and intent are set before Apply so page setup sees the final printer.
            doc.PrinterSettings.PrinterName = chosen;
            // The intent is derived from the printer name, so a remembered PDF printer is reported
            // as PDF.
            Intent(doc, OutputOf(chosen));
            Apply(doc);
            // In test mode the preview controller renders without dispatching to the spool.
            doc.PrintController = Ui.TestMode ? new PreviewPrintController() : (PrintController)new StandardPrintController();
            LastDirectPrinter = chosen;
            doc.Print();
            return true;
        }

        /// <summary>The printer the last PrintDirect call printed to.</summary>
        public static string LastDirectPrinter;

        /// <summary>Virtual, file and remote-session printers, which consume no paper.
        /// An empty name counts as virtual.</summary>
        public static bool IsVirtualPrinter(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            string n = name.ToLowerInvariant();
            // Substring match on the lowercased name, e.g. "HP LaserJet (redirected 2)" counts as
            // virtual.
            string[] virt = { "pdf", "xps", "onenote", "fax", "anydesk", "teamviewer", "send to", "document writer", "redirected" };
            foreach (string v in virt) if (n.Contains(v)) return true;
            return false;
        }

        /// <summary>The printer to preselect: the Windows default if it is an installed physical printer,
        /// else the first installed physical printer, else the Windows default.</summary>
        public static string SuggestedPrinter(IList<string> installed, string windowsDefault)
        {
            // Returns the Windows default even when it is virtual if there is no physical printer,
            // so there is always a suggestion.
            if (!IsVirtualPrinter(windowsDefault) && installed.Contains(windowsDefault)) return windowsDefault;
            foreach (string p in installed) if (!IsVirtualPrinter(p)) return p;
            return windowsDefault;
        }

        public static bool Print(PrintDocument doc, IWin32Window owner)
        {
            Intent(doc, null);
            using (PrintDialog dlg = new PrintDialog
            {
                Document = doc,
                UseEXDialog = true,
                AllowSomePages = false,
            })
            {
                if (dlg.ShowDialog(owner) == DialogResult.OK)
                {
                    // Page setup is applied only after the user confirms, so any printer picked in
                    // the dialog is used.
                    Apply(doc);
                    doc.Print();
                    return true;
                }
            }
            return false;
        }

        public static void ToPdf(PrintDocument doc, string path, bool archive = false)
        {
            if (!PdfAvailable()) throw new BusinessException(L.T("msg.noPdfPrinter"));
            Intent(doc, archive ? "Archive" : "PDF");
            // Replaces the document's printer settings entirely; PrintToFile with a file name
            // writes to the path without prompting.
            doc.PrinterSettings = new PrinterSettings
            {
                PrinterName = PdfPrinter,
                PrintToFile = true,
                PrintFileName = path,
            };
            Apply(doc);
            doc.PrintController = new StandardPrintController();
            doc.Print();
        }

        /// <summary>Passes the output intent (Printer, PDF or Archive) to a document that takes one;
        /// null makes no claim.</summary>
        private static void Intent(PrintDocument doc, string output)
        {
            var io = doc as IPrintIntent;
            if (io != null) io.OutputIntent = output;
        }

        /// <summary>"PDF" for a printer whose name contains pdf, otherwise "Printer".</summary>
        public static string OutputOf(string printer)
        {
            if (string.IsNullOrEmpty(printer)) return "Printer";
            return printer.IndexOf("pdf", StringComparison.OrdinalIgnoreCase) >= 0 ? "PDF" : "Printer";
        }

        public static StringFormat Fmt(StringAlignment h, bool rtlText, bool wrap = false)
        {
            // Without wrapping, text is trimmed with an ellipsis; with wrapping, text breaks at
            // words.
            var f = new StringFormat(wrap ? (StringFormatFlags)0 : StringFormatFlags.NoWrap) { Alignment = h, LineAlignment = StringAlignment.Center, Trimming = wrap ? StringTrimming.Word : StringTrimming.EllipsisCharacter };
            if (rtlText) f.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
            // Digits are drawn as stored, without substitution to national digit shapes.
            f.SetDigitSubstitution(0, StringDigitSubstitute.None);
            return f;
        }

        /// <summary>The one stored value every print face shows for a numeric cell.</summary>
        public static string Cell(object v, ColKind k)
        {
            return Core.Printing.ReportCells.Text(v, k);
        }

        public static int Mm(int mm)
        {
            // Converts millimetres to hundredths of an inch, e.g. 80 mm → 315.
            return (int)Math.Round(mm / 25.4 * 100);
        }
    }
}
