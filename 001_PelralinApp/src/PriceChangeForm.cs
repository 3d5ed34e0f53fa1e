/*
 * A dialog that previews, applies and undoes a percentage price change for the selected items, one
 * section or all sections. Request reads the current controls into a PriceChangeRequest, which
 * each action passes to a new PriceChangeService. Preview fills the grid with the planned lines.
 * Apply runs Preview again to confirm against the current line count, then applies a freshly built
 * request. Undo reverses the last batch. ShowLast refreshes the summary of the latest batch on
 * load and after each apply or undo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed class PriceChangeForm : Form
    {
        /// <summary>
        /// Reads AppState.Session on every access, so each service call uses the session that is
        /// current at that moment.
        /// </summary>
        private Session S { get { return AppState.Session; } }
        private readonly List<int> _ids;
        private readonly ComboBox _scope = Ui.Combo(320), _round = Ui.Combo(260);
        private readonly TextBox _pct = Ui.Num(110), _desc = Ui.Txt(320);
        private readonly CheckBox _retail = new CheckBox { Text = L.T("lbl.changeRetail"), AutoSize = true, Checked = true },
            _min = new CheckBox { Text = L.T("lbl.changeMin"), AutoSize = true },
            _levels = new CheckBox { Text = L.T("lbl.changeLevels"), AutoSize = true };
        private readonly DataGridView _grid = Ui.Grid();
        private readonly Label _info = new Label { AutoSize = true, Margin = new Padding(6) },
            _last = new Label { AutoSize = true, Margin = new Padding(6), ForeColor = Color.DimGray };

        public PriceChangeForm(List<int> selectedIds, int? section)
        {
            Ui.Prepare(this, "frm.priceChange");
            S.Demand("items.edit");
            // A null selection becomes an empty list, which leaves the "sel" scope option out.
            _ids = selectedIds ?? new List<int>();
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            Size = new Size(Ui.Px(1050), Ui.Px(680)); MinimizeBox = false;

            var scope = new List<Ui.Opt>();
            if (_ids.Count > 0) scope.Add(new Ui.Opt("sel", L.T("lbl.selectedItems", _ids.Count)));
            scope.Add(new Ui.Opt("all", L.T("lbl.allSections")));
            var secs = new ItemSections(S).All();
            // Section options use the key "s" plus the section id and are sorted ordinally by path
            // text. Request strips the leading "s" to recover the id.
            scope.AddRange(secs.Select(c => new Ui.Opt("s" + c.Id, ItemSections.PathOf(secs, c.Id, L.Arabic)))
                .OrderBy(o => o.Text, StringComparer.Ordinal));
            Ui.Fill(_scope, scope, false);
            // The form defaults to "sel" only when more than one id was passed. For example, one
            // selected id with section 7 preselects "s7", and no section preselects "all".
            Ui.Select(_scope, _ids.Count > 1 ? "sel" : (section.HasValue ? "s" + section.Value : "all"));
            // The value "0" means no rounding; it parses to a RoundStep of 0.
            var rounds = new List<Ui.Opt> { new Ui.Opt("0", L.T("lbl.roundNone")) };
            foreach (var r in new[] { "0.05", "0.10", "0.25", "0.50", "1", "5" }) rounds.Add(new Ui.Opt(r, r));
            Ui.Fill(_round, rounds, false); Ui.Select(_round, "0");
            // Without view.levelPrices the box is disabled. Request also checks Enabled, so a
            // ticked but disabled box never sends Levels.
            _levels.Enabled = S.Can("view.levelPrices");

            var form = Ui.Form2(2);
            Ui.Add(form, "lbl.priceScope", _scope); Ui.Add(form, "lbl.pricePct", _pct);
            Ui.Add(form, "lbl.roundStep", _round); Ui.Add(form, "lbl.priceDesc", _desc);
            var flags = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            flags.Controls.AddRange(new Control[] { _retail, _min, _levels });
            form.Controls.Add(new Label()); form.Controls.Add(flags); form.SetColumnSpan(flags, 3);

            _grid.Columns.Add(Ui.Col("code", "col.code", 0.8f));
            _grid.Columns.Add(Ui.Col("item", "col.item", 2.4f));
            _grid.Columns.Add(Ui.Col("unit", "col.unit", 0.8f));
            _grid.Columns.Add(Ui.Col("field", "col.field", 1f));
            _grid.Columns.Add(Ui.Col("old", "col.oldValue", 1f, ColKind.Money));
            _grid.Columns.Add(Ui.Col("new", "col.newValue", 1f, ColKind.Money));
            _grid.Dock = DockStyle.Fill;

            var bar = Ui.Bar(DockStyle.Bottom);
            bar.Controls.AddRange(new Control[] {
                Ui.Btn("btn.preview", (s, e) => Preview(), Keys.None), Ui.Btn("btn.apply", (s, e) => Apply(), Keys.None),
                Ui.Btn("btn.undoLast", (s, e) => Undo(), Keys.None), _info, _last,
                Ui.Btn("btn.close", (s, e) => Close(), Keys.None) });

            Controls.Add(_grid); Controls.Add(form); Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.priceChange")));
            form.Dock = DockStyle.Top;
            // The fill-docked grid is brought to the front so that it is laid out last and takes
            // only the space left by the header, the form and the bar.
            _grid.BringToFront();
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            Load += (s, e) => ShowLast();
        }

        PriceChangeRequest Request()
        {
            var r = new PriceChangeRequest
            {
                Pct = Ui.ParseDec(_pct.Text),
                Retail = _retail.Checked, Minimum = _min.Checked, Levels = _levels.Checked && _levels.Enabled,
                RoundStep = Ui.ParseDec(Ui.StrVal(_round) ?? "0"), Description = _desc.Text.Trim(),
            };
            // If no scope is chosen, the value falls back to "all", which leaves both ItemIds and
            // SectionId unset.
            var sc = Ui.StrVal(_scope) ?? "all";
            // "sel" must be tested first because it also starts with "s" and would otherwise be
            // parsed as a section id.
            if (sc == "sel") r.ItemIds = new List<int>(_ids);
            else if (sc.StartsWith("s")) r.SectionId = int.Parse(sc.Substring(1));
            return r;
        }

        /// <summary>
        /// plan is assigned only inside the Ui.Run callback, and Apply treats a null return as a
        /// preview that did not finish.
        /// </summary>
        PriceChangePlan Preview()
        {
            PriceChangePlan plan = null;
            Ui.Run(() =>
            {
                plan = new PriceChangeService(S).Preview(Request());
                _grid.Rows.Clear();
                foreach (var l in plan.Lines) _grid.Rows.Add(l.Code, l.Name, l.Unit, L.T("pfield." + l.Field), l.OldValue, l.NewValue);
                _info.Text = L.T("lbl.priceCount", plan.Lines.Count);
                // Only the first 20 skipped entries are listed, joined with an Arabic comma.
                if (plan.Skipped.Count > 0) Ui.Info(L.T("msg.priceSkipped", string.Join("، ", plan.Skipped.Take(20).ToArray())));
            });
            return plan;
        }

        void Apply()
        {
            // Previewing again makes the confirmation count match the current inputs instead of an
            // older preview.
            var plan = Preview(); if (plan == null) return;
            if (plan.Lines.Count == 0) { Ui.Info(L.T("msg.priceNothing")); return; }
            var r = Request();
            if (!Ui.Confirm(L.T("msg.priceApplyConfirm", plan.Lines.Count, r.Pct.ToString("0.##")))) return;
            Ui.Run(() =>
            {
                var b = new PriceChangeService(S).Apply(r);
                // A null batch from Apply is reported the same way as an empty plan.
                Ui.Info(b == null ? L.T("msg.priceNothing") : L.T("msg.priceApplied", b.Lines));
                // Once a change is applied, the grid is cleared because its preview lines are
                // stale.
                _grid.Rows.Clear(); _info.Text = ""; ShowLast();
            });
        }

        void Undo()
        {
            if (!Ui.Confirm(L.T("msg.priceUndoConfirm"))) return;
            Ui.Run(() =>
            {
                int skipped;
                // Returns the number of lines restored and reports the lines it could not restore
                // through skipped.
                int n = new PriceChangeService(S).UndoLast(out skipped);
                Ui.Info(L.T("msg.priceUndone", n, skipped)); ShowLast();
            });
        }

        void ShowLast()
        {
            var b = new PriceChangeService(S).Last();
            // The label is empty when no batch exists, and an undone batch gets an extra marker
            // text.
            _last.Text = b == null ? "" : L.T("lbl.lastBatch", b.CreatedAt.Dt(), b.Pct.ToString("0.##"),
                b.Lines, b.Undone ? L.T("lbl.batchUndone") : "");
        }
    }
}
