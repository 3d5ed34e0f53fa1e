/*
 * Shows a modal dialog that asks which installed printer to use. Physical printers are listed
 * first and virtual ones below, using Printing.IsVirtualPrinter to tell them apart. The suggested
 * name is preselected when present, otherwise the first entry. Ask and AskLabels return the
 * selected name on Print and null on Cancel. Create returns the dialog without showing it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Localization;

namespace Pelralin.App
{
    /// <summary>
    /// The explicit printer choice when a print preference is unset. Physical
    /// printers first, virtual writers grouped below, the suggestion preselected;
    /// Cancel prints nothing and records nothing.
    /// </summary>
    public sealed class PrinterChoiceDialog : Form
    {
        /// <summary>
        /// Maps the roll flag to the roll or document prompt and delegates to the main constructor.
        /// </summary>
        private PrinterChoiceDialog(IList<string> installed, string suggested, bool roll)
            : this(installed, suggested, roll ? "msg.choosePrinterRoll" : "msg.choosePrinterDoc")
        {
        }

        private readonly ComboBox _list = Ui.Combo(380);

        private PrinterChoiceDialog(IList<string> installed, string suggested, string messageKey)
        {
            Ui.Prepare(this, "frm.choosePrinter");
            // Splits the list into two complementary groups, so each printer appears exactly once
            // and keeps its installed order within its group. Example: with "Microsoft Print to
            // PDF" and "HP LaserJet" installed, the LaserJet comes first and the PDF writer
            // second.
            List<string> ordered = installed.Where(p => !Printing.IsVirtualPrinter(p))
                .Concat(installed.Where(Printing.IsVirtualPrinter)).ToList();
            Ui.Fill(_list, ordered.Select(p => new Ui.Opt(p, p)), false);
            Ui.Select(_list, suggested);
            // If the suggestion did not select anything, the first entry is chosen; an empty list
            // stays without a selection.
            if (_list.SelectedIndex < 0 && _list.Items.Count > 0) _list.SelectedIndex = 0;
            _list.Name = "printer";

            TableLayoutPanel table = Ui.Form2(1);
            table.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(Ui.Px(520), 0),
                UseMnemonic = false,
                Text = L.T(messageKey),
                Margin = new Padding(3, 3, 3, 10),
            });
            // The prompt spans both columns of the form table above the label/combo row.
            table.SetColumnSpan(table.Controls[0], 2);
            Ui.Add(table, "lbl.printer", _list);

            FlowLayoutPanel actions = Ui.Bar(DockStyle.Bottom);
            Button print = Ui.Btn("btn.printNow");
            print.DialogResult = DialogResult.OK;
            print.Font = Ui.BoldFont;
            Button cancel = Ui.Btn("btn.cancel");
            cancel.DialogResult = DialogResult.Cancel;
            actions.Controls.Add(print);
            actions.Controls.Add(cancel);
            // Enter prints and Esc cancels, matching the buttons' dialog results.
            AcceptButton = print;
            CancelButton = cancel;

            Ui.Dialog(this, Ui.Header(L.T("frm.choosePrinter")), table, actions, new Size(580, 260));
        }

        /// <summary>Constructed dialog for headless tests (default-button, cancel).</summary>
        public static Form Create(IList<string> installed, string suggested, bool roll)
        {
            return new PrinterChoiceDialog(installed, suggested, roll);
        }

        /// <summary>Modal choice for label output; null when the user cancels.</summary>
        public static string AskLabels(IWin32Window owner, IList<string> installed, string suggested)
        {
            // Same dialog with the label-printing prompt in place of the roll or document one.
            using (PrinterChoiceDialog dlg = new PrinterChoiceDialog(installed, suggested, "msg.choosePrinterLabels"))
            {
                return dlg.ShowDialog(owner) == DialogResult.OK ? Ui.StrVal(dlg._list) : null;
            }
        }
        /// <summary>Modal choice; null when the user cancels — nothing is recorded or printed.</summary>
        public static string Ask(IWin32Window owner, IList<string> installed, string suggested, bool roll)
        {
            using (PrinterChoiceDialog dlg = new PrinterChoiceDialog(installed, suggested, roll))
            {
                return dlg.ShowDialog(owner) == DialogResult.OK ? Ui.StrVal(dlg._list) : null;
            }
        }
    }
}
