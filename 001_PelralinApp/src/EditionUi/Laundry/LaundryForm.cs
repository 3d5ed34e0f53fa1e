/*
 * Runs a laundry counter in two tabs: one takes in garments and records the order, the other
 * follows orders until delivery and payment. On the intake tab, clicking a garment button adds it
 * to _items under the selected service. Every change to the list runs Recalc, which rebuilds the
 * lines grid and asks LaundryService.Quote for prices. Save copies the lines into an Intake with
 * the payment choice, sends it to Receive, reloads the stored order and prints it. On the board
 * tab, _rows holds the orders shown in the grid, and each action maps the selected grid row back
 * through that list. On load, LoadLists must run before ClearIntake, because ClearIntake selects
 * cash only once the payment combo has items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Laundry;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App.EditionUi.Laundry
{
    // مكتب المكوى: استلام القطع برقم الهاتف والخدمة، ثم متابعة الطلبات حتى التسليم والتحصيل.
    public sealed class LaundryForm : Form
    {
        /// <summary>
        /// Intake state: _items is the source of truth, and row i of _lines is redrawn from
        /// _items[i] on every Recalc.
        /// </summary>
        readonly TabControl _tabs;
        readonly TextBox _phone, _name, _notes, _deposit, _cashPart;
        readonly Label _custInfo;
        readonly FlowLayoutPanel _servicesBar, _garments;
        readonly DataGridView _lines;
        readonly CheckBox _express, _tags;
        readonly DateTimePicker _promise;
        readonly ComboBox _pay, _depMode;
        readonly Label _total;
        /// <summary>
        /// Lines are merged or kept apart by AddPiece; Save copies them, so clearing this list
        /// afterwards does not change the saved intake.
        /// </summary>
        readonly List<IntakeLine> _items = new List<IntakeLine>();
        /// <summary>
        /// Id of the checked service radio button; it stays 0 until one is checked, and AddPiece
        /// refuses to add while it is 0.
        /// </summary>
        int _service;
        /// <summary>
        /// Set only when the user edits the picker with focus; while false, express toggling resets
        /// the promise and Save sends no promised time.
        /// </summary>
        bool _promiseTouched;
        /// <summary>
        /// Keyed by service Id and garment ItemId; ToDictionary in LoadLists throws if the service
        /// returns a duplicate key.
        /// </summary>
        Dictionary<int, LaundryServiceDef> _svc = new Dictionary<int, LaundryServiceDef>();
        Dictionary<int, LaundryGarment> _gar = new Dictionary<int, LaundryGarment>();

        // المتابعة
        readonly ComboBox _filter;
        readonly TextBox _search;
        readonly DataGridView _board;
        readonly Label _counts;
        /// <summary>
        /// Orders in the same order as the board rows, so a grid row index picks its order
        /// directly; it is replaced on every ReloadBoard.
        /// </summary>
        List<LaundryOrder> _rows = new List<LaundryOrder>();
        /// <summary>
        /// Null whenever there are no lines; Save and the cash/card split read its Total.
        /// </summary>
        Document _quote;                       // آخر تسعيرة حيّة لما في الشاشة

        /// <summary>
        /// Each print path appends "receipt:", "tags:" or "ticket:" plus the ticket number before
        /// printing, so a caller can check which slips were sent.
        /// </summary>
        public static readonly List<string> TestPrinted = new List<string>();

        /// <summary>
        /// Read from AppState on every access rather than cached on the form.
        /// </summary>
        Session S { get { return AppState.Session; } }
        // عزل الرقم باتجاه يسار-يمين داخل النص العربي.
        static string N(string s) { return "\u200E" + s + "\u200E"; }
        /// <summary>
        /// Each access builds a new service on the current session, so no service state carries
        /// from one call to the next.
        /// </summary>
        LaundryService Ls { get { return new LaundryService(S); } }

        /// <summary>
        /// The permission and activity checks run before any control is created.
        /// </summary>
        public LaundryForm()
        {
            Ui.Prepare(this, "frm.laundry");
            S.Demand("laundry.use");
            ActivityService.Require(S.Db, "laundry");
            Name = "laundryForm";
            _tabs = new TabControl { Dock = DockStyle.Fill, Name = "laundryTabs" };
            _tabs.RightToLeftLayout = L.Arabic;

            // Left-to-right entry keeps the phone digits in typed order inside the Arabic layout.
            _phone = Ui.Txt(170); _phone.RightToLeft = RightToLeft.No; _phone.Name = "laundryPhone";
            _name = Ui.Txt(240); _name.Name = "laundryName";
            _notes = Ui.Txt(300); _notes.Name = "laundryNotes";
            _deposit = Ui.Num(90); _deposit.Name = "laundryDeposit";
            _cashPart = Ui.Num(90); _cashPart.Name = "laundryCashPart";
            _custInfo = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 7, 3, 3), Name = "laundryCustInfo" };

            _servicesBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Name = "laundryServices" };
            _garments = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Name = "laundryGarments" };
            _lines = Ui.Grid();
            _express = new CheckBox { AutoSize = true, Name = "laundryExpress", Text = L.T("lbl.laundryExpressBox") };
            _tags = new CheckBox { AutoSize = true, Checked = true, Name = "laundryPrintTags", Text = L.T("lbl.laundryPrintTags") };
            // الوقت بصيغة 24 ساعة صريحة.
            _promise = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd  HH:mm", Width = 170, Name = "laundryPromise", RightToLeft = RightToLeft.No };
            _pay = Ui.Combo(200); _pay.Name = "laundryPay";
            _depMode = Ui.Combo(120); _depMode.Name = "laundryDepositMode";
            _total = new Label { AutoSize = true, Font = new Font("Segoe UI", 15, FontStyle.Bold), ForeColor = Color.FromArgb(16, 44, 84), Name = "laundryTotal", Margin = new Padding(6, 4, 6, 4) };
            _filter = Ui.Combo(200); _filter.Name = "laundryFilter";
            _search = Ui.Txt(200); _search.Name = "laundrySearch";
            _board = Ui.Grid(); _board.Name = "laundryBoard";
            _counts = new Label { AutoSize = true, Margin = new Padding(6, 7, 6, 3), Name = "laundryCounts" };

            // The tabs fill the form and the header is added after them; WinForms docks the
            // last-added control first, so the header takes the top edge.
            _tabs.TabPages.Add(IntakePage());
            _tabs.TabPages.Add(BoardPage());
            Controls.Add(_tabs);
            Controls.Add(Ui.Header(L.T("frm.laundry")));

            Size = new Size(Ui.Px(1100), Ui.Px(700));
            StartPosition = FormStartPosition.CenterParent;
            // KeyPreview lets the form see F9 before the focused control does.
            KeyPreview = true;
            // حفظ الإيصال بـF9 من أي مكان في صفحة الاستلام؛ أثناء المتابعة المفتاح لا يغيّر سلوكاً.
            KeyDown += (s, e) =>
            {
                // Handled stops the focused control from also acting on F9.
                if (e.KeyCode == Keys.F9 && _tabs.SelectedIndex == 0) { e.Handled = true; Ui.Run(() => Save()); }
            };
            // Order matters: lists and the payment combo must exist before ClearIntake selects
            // cash and recalculates.
            Load += (s, e) => Ui.Run(() => { LoadLists(); ClearIntake(); ReloadBoard(); });
            // The board reloads each time its tab is opened, so statuses changed elsewhere show
            // up.
            _tabs.SelectedIndexChanged += (s, e) => { if (_tabs.SelectedIndex == 1) Ui.Run(ReloadBoard); };
        }

        /// <summary>
        /// Lays out the intake tab: customer fields on top, garment buttons beside the lines grid,
        /// options and the save bar at the bottom.
        /// </summary>
        TabPage IntakePage()
        {
            TabPage p = new TabPage(L.T("tab.laundryIntake")) { Name = "tab.laundryIntake", Padding = new Padding(4) };

            TableLayoutPanel head = Ui.Form2(2);
            Ui.Add(head, "lbl.mobile", _phone);
            Ui.Add(head, "lbl.laundryCustName", _name);
            // The empty label fills the caption cell, so the customer summary lines up under the
            // input column and spans three cells.
            head.Controls.Add(new Label());
            head.Controls.Add(_custInfo);
            head.SetColumnSpan(_custInfo, 3);
            // The lookup runs on leaving the phone box and on Enter; Enter then moves focus to the
            // name box, which fires Leave and can run the lookup a second time.
            _phone.Leave += (s, e) => Ui.Run(FindCustomer);
            // SuppressKeyPress keeps Enter from producing a beep or a new character in the box.
            _phone.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.Handled = e.SuppressKeyPress = true; Ui.Run(FindCustomer); _name.Select(); } };
            head.Dock = DockStyle.Top;

            // Column order must match the six values Recalc passes to Rows.Add.
            _lines.Columns.Add(Ui.Col("g", "col.laundryGarment", 2.2f, ColKind.Text, true));
            _lines.Columns.Add(Ui.Col("s", "col.laundryService", 1.6f, ColKind.Text, true));
            _lines.Columns.Add(Ui.Col("q", "col.qty", 0.7f, ColKind.Qty, true));
            _lines.Columns.Add(Ui.Col("p", "col.price", 0.9f, ColKind.Money, true));
            _lines.Columns.Add(Ui.Col("t", "col.total", 1.0f, ColKind.Money, true));
            _lines.Columns.Add(Ui.Col("n", "col.laundryNote", 1.6f, ColKind.Text, true));
            _lines.Name = "laundryLines";
            _lines.Dock = DockStyle.Fill;

            FlowLayoutPanel lineBar = Ui.Bar(DockStyle.Bottom);
            // Each line button is named "laundry." plus its text key and acts on the row picked by
            // Current.
            Action<string, EventHandler> lb = (keyName, h) => { Button x = Ui.Btn(keyName, h, Keys.None); x.Name = "laundry." + keyName; lineBar.Controls.Add(x); };
            lb("btn.laundryPlus", (s, e) => Ui.Run(() => ChangeQty(1)));
            lb("btn.laundryMinus", (s, e) => Ui.Run(() => ChangeQty(-1)));
            lb("btn.laundryQty", (s, e) => Ui.Run(SetQty));
            lb("btn.laundryNote", (s, e) => Ui.Run(SetNote));
            lb("btn.laundryRemove", (s, e) => Ui.Run(RemoveLine));

            Panel linesPanel = new Panel { Dock = DockStyle.Fill }; linesPanel.Controls.Add(_lines); linesPanel.Controls.Add(lineBar);

            // _garments is added before the services bar, so the bar docks at the top and the
            // garment buttons fill the rest.
            Panel left = new Panel { Dock = DockStyle.Fill }; left.Controls.Add(_garments); left.Controls.Add(_servicesBar);

            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, Name = "laundrySplit" };
            split.Panel1.Controls.Add(left);
            split.Panel2.Controls.Add(linesPanel);
            // أقسام متساوية من أول فتح، بعد أن يكون للنافذة عرض فعلي.
            Ui.SplitWhenShown(this, split, () => split.Width / 2);

            TableLayoutPanel opts = Ui.Form2(3);
            opts.Controls.Add(new Label());
            opts.Controls.Add(_express);
            Ui.Add(opts, "lbl.laundryPromise", _promise);
            Ui.Add(opts, "lbl.notes", _notes);
            Ui.Add(opts, "lbl.laundryPayment", _pay);
            Ui.Add(opts, "lbl.laundryDeposit", _deposit);
            Ui.Add(opts, "lbl.laundryDepositMode", _depMode);
            Ui.Add(opts, "lbl.laundryCashPart", _cashPart);
            opts.Dock = DockStyle.Bottom;

            // Express changes both the default promise (unless the user set one) and the quoted
            // prices, so both are refreshed.
            _express.CheckedChanged += (s, e) => Ui.Run(() => { if (!_promiseTouched) _promise.Value = Ls.DefaultPromise(_express.Checked); Recalc(); });
            // The Focused check tells user edits apart from values set in code by ClearIntake or
            // the express box.
            _promise.ValueChanged += (s, e) => { if (_promise.Focused) _promiseTouched = true; };
            _pay.SelectedIndexChanged += (s, e) => PayChanged();

            FlowLayoutPanel saveBar = Ui.Bar(DockStyle.Bottom);
            // The same Save runs from this button and from the form-level F9 handler.
            Button receive = Ui.Btn("btn.laundryReceive", (s, e) => Ui.Run(() => Save()), Keys.F9);
            receive.Name = "laundrySave"; receive.Font = Ui.BoldFont;
            Button fresh = Ui.Btn("btn.new", (s, e) => { ClearIntake(); }, Keys.None);
            fresh.Name = "laundryNew";
            saveBar.Controls.Add(receive); saveBar.Controls.Add(fresh); saveBar.Controls.Add(_tags); saveBar.Controls.Add(_total);

            // Controls are added fill-first; head is added last so it docks at the very top, above
            // the save bar and options.
            p.Controls.Add(split);
            p.Controls.Add(opts);
            p.Controls.Add(saveBar);
            p.Controls.Add(head);
            return p;
        }

        /// <summary>
        /// Reloads services and garments, rebuilds one toggle button per service, and fills the two
        /// payment combos.
        /// </summary>
        void LoadLists()
        {
            // Both dictionaries are replaced, so lines added earlier keep their ids even if names
            // change; Recalc shows "#id" for a garment no longer in the list.
            _svc = Ls.Services(true).ToDictionary(x => x.Id);
            _gar = Ls.Garments(false).ToDictionary(x => x.ItemId);

            DisposeAll(_servicesBar);
            foreach (LaundryServiceDef sv in _svc.Values)
            {
                // Toggle-style radio buttons inside one panel are mutually exclusive, so exactly
                // one service is active at a time; Tag carries the service id.
                RadioButton r = new RadioButton
                {
                    Text = sv.Name(L.Arabic), Appearance = Appearance.Button, AutoSize = true, MinimumSize = new Size(Ui.Px(110), Ui.Px(34)),
                    TextAlign = ContentAlignment.MiddleCenter, Tag = sv.Id, Name = "laundrySvc" + sv.Id, Margin = new Padding(3), Font = Ui.BoldFont
                };
                // Only the button that becomes checked updates _service; the one being unchecked
                // also fires but is ignored.
                r.CheckedChanged += (s, e) => { if (((RadioButton)s).Checked) { _service = (int)((RadioButton)s).Tag; ShowGarments(); } };
                _servicesBar.Controls.Add(r);
            }
            // Checking the first button fires its CheckedChanged, which sets _service and shows
            // that service's garments.
            if (_servicesBar.Controls.Count > 0) ((RadioButton)_servicesBar.Controls[0]).Checked = true;
            else _custInfo.Text = L.T("msg.laundryNoServices");

            MasterService ms = new MasterService(S);
            ms.CashBanks();
            // Codes C and K pay in full now, M splits cash and card, and R defers payment with an
            // optional deposit; Save branches on these same codes.
            Ui.Fill(_pay, new[] { new Ui.Opt("C", L.T("pay.C")), new Ui.Opt("K", L.T("pay.K")), new Ui.Opt("M", L.T("lbl.laundryCashCard")), new Ui.Opt("R", L.T("lbl.laundryPayLater")) }, false);
            Ui.Fill(_depMode, new[] { new Ui.Opt("C", L.T("pay.C")), new Ui.Opt("K", L.T("pay.K")) }, false);
            Ui.Select(_pay, "C");
        }

        /// <summary>
        /// Rebuilds the garment buttons for the current service.
        /// </summary>
        void ShowGarments()
        {
            _garments.SuspendLayout();
            DisposeAll(_garments);
            // Garments without a price for the selected service get no button; for example, a
            // garment priced only for service 3 is hidden while service 2 is active.
            foreach (LaundryGarment g in _gar.Values.Where(x => x.Prices.ContainsKey(_service)))
            {
                // Text shows name and price on two lines; UseMnemonic off keeps an ampersand in a
                // garment name visible instead of turning it into an access key.
                Button b = new Button
                {
                    Text = g.Name + "\n" + N(Money.F(g.Prices[_service])), Width = Ui.Px(130), Height = Ui.Px(62),
                    Tag = g.ItemId, Name = "laundryG" + g.ItemId, Margin = new Padding(3),
                    BackColor = Color.FromArgb(232, 240, 250), FlatStyle = FlatStyle.Flat, UseMnemonic = false
                };
                b.Click += (s, e) => Ui.Run(() => AddPiece((int)((Button)s).Tag));
                _garments.Controls.Add(b);
            }
            _garments.ResumeLayout();
        }

        /// <summary>
        /// Empties a panel and disposes its old child controls.
        /// </summary>
        static void DisposeAll(Control panel)
        {
            // The children are copied first because Controls.Clear only detaches them; each one is
            // then disposed explicitly.
            List<Control> old = panel.Controls.Cast<Control>().ToList();
            panel.Controls.Clear();
            foreach (Control c in old) c.Dispose();
        }

        // ----- الأسطر -----

        public void AddPiece(int itemId)
        {
            // Adds one piece of a garment under the current service. A plain line with the same
            // garment and service gets its quantity raised; a line with a note stays separate.
            // Example: two shirt clicks make one line of 2, and after a note is put on it, a third
            // click starts a new line of 1.
            if (_service == 0) throw new BusinessException(L.T("msg.laundryNoServices"));
            IntakeLine same = _items.FirstOrDefault(x => x.ItemId == itemId && x.ServiceId == _service && String.IsNullOrEmpty(x.Note));
            if (same != null) same.Qty++;
            else _items.Add(new IntakeLine { ItemId = itemId, ServiceId = _service, Qty = 1 });
            Recalc();
            // The selection goes to the line that was raised, or to the new line, which is always
            // appended last.
            SelectLine(_items.IndexOf(same ?? _items[_items.Count - 1]));
        }

        /// <summary>
        /// Grid row of the selected line, or -1 when nothing is selected or the row is past the end
        /// of _items.
        /// </summary>
        int Current { get { int r = Ui.SelectedRow(_lines); return r < 0 || r >= _items.Count ? -1 : r; } }

        void SelectLine(int i)
        {
            // Out-of-range indexes are ignored, so Math.Min(i, Count - 1) giving -1 on an empty
            // list selects nothing.
            if (i >= 0 && i < _lines.Rows.Count) { _lines.ClearSelection(); _lines.Rows[i].Selected = true; _lines.CurrentCell = _lines.Rows[i].Cells[0]; }
        }

        void ChangeQty(int delta)
        {
            // Every line action returns quietly when no line is selected.
            int i = Current; if (i < 0) return;
            _items[i].Qty += delta;
            // Reaching zero or below removes the line; for example, minus on a quantity of 1 drops
            // it, and the selection moves to the same index or the new last row.
            if (_items[i].Qty <= 0) _items.RemoveAt(i);
            Recalc(); SelectLine(Math.Min(i, _items.Count - 1));
        }

        void SetQty()
        {
            int i = Current; if (i < 0) return;
            // A null answer means the prompt was cancelled and nothing changes.
            string v = InputBox.Ask(this, "btn.laundryQty", L.T("msg.laundryQtyAsk"), Money.Q(_items[i].Qty), true);
            if (v == null) return;
            // Fractional quantities are accepted; the piece count rounds them up, so 1.5 counts as
            // 2 pieces.
            decimal q = Ui.ParseDec(v);
            // The message carries the 1-based line number.
            if (q <= 0) throw new BusinessException(L.T("err.qtyPositive", new object[] { i + 1 }));
            _items[i].Qty = q; Recalc(); SelectLine(i);
        }

        void SetNote()
        {
            int i = Current; if (i < 0) return;
            // A note also keeps later clicks from merging into this line; an empty answer clears
            // the note.
            string v = InputBox.Ask(this, "btn.laundryNote", L.T("msg.laundryNoteAsk"), _items[i].Note ?? "", false);
            if (v == null) return;
            // Recalc runs after a note change as well, because the grid is always redrawn from
            // _items.
            _items[i].Note = v; Recalc(); SelectLine(i);
        }

        void RemoveLine()
        {
            int i = Current; if (i < 0) return;
            // After removal, the selection stays at the same position or moves to the new last
            // line.
            _items.RemoveAt(i); Recalc(); SelectLine(Math.Min(i, _items.Count - 1));
        }

        void Recalc()
        {
            // Rows are cleared first because the grid is rebuilt from _items each time, never
            // patched.
            _lines.Rows.Clear();
            // With no items the quote is null and the loop below does not run.
            _quote = _items.Count == 0 ? null : Ls.Quote(new Intake { Lines = _items, Express = _express.Checked });
            for (int i = 0; i < _items.Count; i++)
            {
                IntakeLine it = _items[i];
                // Quote lines are read by position, so this relies on the quote returning one line
                // per intake line in the same order.
                DocLine l = _quote.Lines[i];
                LaundryGarment g; _gar.TryGetValue(it.ItemId, out g);
                LaundryServiceDef s; _svc.TryGetValue(it.ServiceId, out s);
                // When the quote's prices include VAT, the price column shows the gross price, so
                // it agrees with the line total.
                _lines.Rows.Add(g == null ? "#" + it.ItemId : g.Name, s == null ? "" : s.Name(L.Arabic), Money.Q(it.Qty), Money.F(_quote.PricesIncVat ? l.GrossPrice : l.UnitPrice), Money.F(l.LineTotal), it.Note ?? "");
            }
            // Pieces are the sum of rounded-up quantities; lines of 2 and 0.5 show 3 pieces. The
            // total is 0 when there is no quote.
            _total.Text = L.T("lbl.total") + ": " + N(Money.F(_quote == null ? 0 : _quote.Total)) + "   (" + L.T("col.laundryPieces") + " " + N(_items.Sum(x => (int)Math.Ceiling(x.Qty)).ToString()) + ")";
        }

        void PayChanged()
        {
            string m = Ui.StrVal(_pay);
            // The deposit fields apply only to pay-later and the cash part only to the split mode;
            // every other mode disables them.
            _deposit.Enabled = _depMode.Enabled = (m == "R");
            _cashPart.Enabled = (m == "M");
        }

        void FindCustomer()
        {
            // Numbers shorter than 9 characters after normalizing are treated as incomplete, so no
            // lookup is made and the summary is cleared.
            string phone = LaundryService.NormalizePhone(_phone.Text);
            if (phone.Length < 9) { _custInfo.Text = ""; return; }
            Party p = Ls.FindCustomer(phone);
            if (p == null) { _custInfo.Text = L.T("lbl.laundryNewCustomer"); return; }
            _name.Text = p.NameAr;
            // For a known customer the name box is overwritten, and the summary shows their
            // balance and how many orders are still open for the phone.
            decimal bal = new PartyService(S).Balance(p.Id);
            int open = Ls.OpenOrdersOf(phone);
            _custInfo.Text = L.T("lbl.laundryCustomerInfo", new object[] { p.NameAr, N(Money.F(bal)), N(open.ToString()) });
        }

        void ClearIntake()
        {
            _items.Clear();
            _phone.Text = ""; _name.Text = ""; _notes.Text = ""; _deposit.Text = ""; _cashPart.Text = ""; _custInfo.Text = "";
            _express.Checked = false; _promiseTouched = false;
            // A failure to compute the default promise is logged, not thrown, so the rest of the
            // reset still completes.
            try { _promise.Value = Ls.DefaultPromise(false); } catch (Exception x) { Ui.LogError(x); }
            // Cash is selected only once LoadLists has filled the combo; PayChanged then sets
            // which amount fields are enabled.
            if (_pay.Items.Count > 0) Ui.Select(_pay, "C");
            PayChanged(); Recalc(); _phone.Select();
        }

        int Box(string kind)
        {
            // A card box ("B") first tries the default clearing box for "K"; cash always takes the
            // first cash/bank entry of its kind.
            int? d = kind == "B" ? ClearingService.DefaultBox(S.Db, "K") : (int?)null;
            if (d != null) return d.Value;
            // With no default, the first cash/bank entry whose Kind matches is used; if none
            // exists, the save or payment stops with an error.
            SimpleEntity b = new MasterService(S).CashBanks().FirstOrDefault(c => c.Kind == kind);
            if (b == null) throw new BusinessException(L.T("err.payBox"));
            return b.Id;
        }

        // يعيد رقم الطلب المحفوظ. يُطبع الإيصال والبطاقات والتذكرة بعد الحفظ.
        public int Save()
        {
            // Saves the intake, resets the screen, prints the saved order and returns its id. An
            // empty list is refused before anything is built.
            if (_items.Count == 0) throw new BusinessException(L.T("err.laundryNoPieces"));
            // Lines are copied so that clearing _items after Receive cannot touch the saved
            // intake; PromisedAt stays null unless the user picked a time.
            Intake it = new Intake
            {
                Phone = _phone.Text, CustomerName = _name.Text, Lines = _items.Select(i => new IntakeLine { ItemId = i.ItemId, ServiceId = i.ServiceId, Qty = i.Qty, Note = i.Note }).ToList(),
                Express = _express.Checked, PromisedAt = _promiseTouched ? _promise.Value : (DateTime?)null, Notes = _notes.Text, PayMode = Ui.StrVal(_pay), ExpectedTotal = _quote == null ? (decimal?)null : _quote.Total
            };
            // Every mode other than C, K and M, including pay-later, falls to the last branch and
            // is saved with a deposit.
            string mode = Ui.StrVal(_pay);
            if (mode == "C") it.CashBankId = Box("C");
            else if (mode == "K") it.CashBankId = Box("B");
            else if (mode == "M")
            {
                // The cash part must be above zero and below the quoted total.
                decimal part = Ui.ParseDec(_cashPart.Text);
                // Example: total 50 with cash part 20 passes; 0, 50 or more, or a missing quote is
                // rejected.
                if (part <= 0 || _quote == null || part >= _quote.Total) throw new BusinessException(L.T("err.laundryCashPart"));
                // The card share is the rest of the quote total, so for total 50 and cash 20 the
                // parts are cash 20 and card 30.
                it.Parts = new List<DocPayment> { new DocPayment { PayMode = "C", CashBankId = Box("C"), Amount = part }, new DocPayment { PayMode = "K", CashBankId = Box("B"), Amount = _quote.Total - part } };
            }
            else
            {
                // An empty deposit is parsed by Ui.ParseDec; a box is looked up only when the
                // deposit is above zero.
                it.Deposit = Ui.ParseDec(_deposit.Text);
                it.DepositMode = Ui.StrVal(_depMode) ?? "C";
                // A card deposit uses the "B" box lookup, the same way full card payment does.
                if (it.Deposit > 0) it.DepositBoxId = Box(it.DepositMode == "C" ? "C" : "B");
            }
            // The order is reloaded after the screen is cleared, so the prints use the numbers and
            // promised time as stored.
            int id = Ls.Receive(it);
            bool wantTags = _tags.Checked;
            ClearIntake();                                    // الشاشة جاهزة للزبون التالي
            LaundryOrder saved = Ls.Get(id);                   // بعد الحفظ: الأرقام والاستحقاق كما هي مرحّلة
            // الإيصال يُطبع دائماً، وبطاقات القطع عند اختيارها، ثم التذكرة.
            Ui.Run(() => PrintReceipt(saved));
            if (wantTags) Ui.Run(() => PrintTags(saved));
            Ui.Run(() => PrintTicket(saved));
            // The promised time is formatted with the invariant culture, so its digits and
            // separators do not follow the UI language.
            Ui.Info(L.T("msg.laundryReceived", new object[] { saved.TicketNo, N(saved.PromisedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)) }));
            return id;
        }

        // إيصال الزبون يُطبع مباشرة بلا حوار.
        void PrintReceipt(LaundryOrder o)
        {
            // Needs the document print permission for "SI" and prints the stored document behind
            // the order, not the on-screen quote.
            S.Demand(Perm.DocPrint("SI"));
            Document saved = new DocumentService(S).Get(o.DocumentId);
            TestPrinted.Add("receipt:" + o.TicketNo);
            Printing.PrintDirect(DocPrint.Create(saved, true), this, true);
        }

        // بطاقات القطع: سطر لكل قطعة برقم الإيصال وتسلسلها، بلا أسعار.
        public static SlipPrinter Tags(LaundryOrder o)
        {
            // Builds the tag slip: ticket, customer and promise header, then one numbered line per
            // piece without prices.
            SlipPrinter sp = new SlipPrinter(L.T("lbl.laundryTags"));
            sp.Add(L.T("col.laundryTicket") + "  " + o.TicketNo, null, true, true, true);
            sp.Add(o.Customer + (String.IsNullOrEmpty(o.Phone) ? "" : "  " + o.Phone), null, false, false, true);
            sp.Add(L.T("lbl.laundryPromise") + ": " + N(o.PromisedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)) + (o.Express ? "  — " + L.T("lbl.laundryExpress") : ""), null, true, false, true);
            sp.Rule();
            // Pieces are counted by rounding each quantity up, the same way as the intake total.
            // Example: lines of 2 and 1 give tags 1/3, 2/3 and 3/3, and a quantity of 2.5 gives 3
            // tags.
            int pieces = o.Lines.Sum(l => (int)Math.Ceiling(l.Qty)), n = 0;
            foreach (LaundryOrderLine l in o.Lines)
                for (int i = 0; i < (int)Math.Ceiling(l.Qty); i++)
                {
                    n++;
                    // n runs across all lines, so the numbering keeps going from one garment to
                    // the next.
                    sp.Add(N(o.TicketNo + " — " + n + "/" + pieces), l.Garment + " · " + l.Service, true, false, false);
                    // A line's note is repeated under each of its tags.
                    if (!String.IsNullOrEmpty(l.Note)) sp.Add("** " + l.Note, null, false, false, false, 1);
                }
            sp.Rule();
            sp.ApplyPage();
            return sp;
        }

        void PrintTags(LaundryOrder o)
        {
            S.Demand("laundry.use");
            TestPrinted.Add("tags:" + o.TicketNo);
            Printing.PrintDirect(Tags(o), this, true);
        }

        // تذكرة المكوى بقالب Slip.laundry، ولا شيء إن لم يتوفر القالب.
        void PrintTicket(LaundryOrder o)
        {
            // The ticket prints from the stored document using the Slip.laundry template.
            S.Demand("laundry.use");
            Document d = new DocumentService(S).Get(o.DocumentId);
            System.Drawing.Printing.PrintDocument pd = SlipPrint.Create(d, "Slip.laundry", null);
            // A null print document skips the ticket, so no "ticket:" entry is recorded either.
            if (pd == null) return;
            TestPrinted.Add("ticket:" + o.TicketNo);
            // using disposes the print document after printing.
            using (pd) { SlipPrint.Print(pd, null, d, this); }
        }

        // ----- المتابعة -----

        TabPage BoardPage()
        {
            // Builds the follow-up tab: filter and search on top, the orders grid, and action
            // buttons below.
            TabPage p = new TabPage(L.T("tab.laundryBoard")) { Name = "tab.laundryBoard", Padding = new Padding(4) };
            FlowLayoutPanel bar = Ui.Bar(DockStyle.Top);
            bar.Controls.Add(Ui.Lbl("lbl.laundryShow", false));
            bar.Controls.Add(_filter);
            bar.Controls.Add(Ui.Lbl("lbl.search", false));
            bar.Controls.Add(_search);
            Button refresh = Ui.Btn("btn.refresh", (s, e) => Ui.Run(ReloadBoard), Keys.None); refresh.Name = "laundryRefresh";
            bar.Controls.Add(refresh);
            bar.Controls.Add(_counts);
            // Filter keys are passed to Board as they stand; the empty key labelled "all" follows
            // the status keys.
            Ui.Fill(_filter, new[] { "open", "late", "R", "P", "Y", "D", "C", "" }.Select(k => new Ui.Opt(k, L.T("lf." + (k == "" ? "all" : k)))), false);
            Ui.Select(_filter, "open");
            _filter.SelectedIndexChanged += (s, e) => Ui.Run(ReloadBoard);
            _search.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.Handled = e.SuppressKeyPress = true; Ui.Run(ReloadBoard); } };

            _board.Columns.Add(Ui.Col("t", "col.laundryTicket", 0.7f, ColKind.Int, true));
            _board.Columns.Add(Ui.Col("c", "col.laundryCustomer", 1.8f, ColKind.Text, true));
            _board.Columns.Add(Ui.Col("ph", "col.phone", 1.1f, ColKind.Text, true));
            _board.Columns.Add(Ui.Col("pc", "col.laundryPieces", 0.6f, ColKind.Int, true));
            _board.Columns.Add(Ui.Col("r", "col.laundryReceivedAt", 1.2f, ColKind.Text, true));
            _board.Columns.Add(Ui.Col("pr", "col.laundryPromised", 1.2f, ColKind.Text, true));
            _board.Columns.Add(Ui.Col("st", "col.status", 1.2f, ColKind.Text, true));
            _board.Columns.Add(Ui.Col("tt", "col.total", 0.9f, ColKind.Money, true));
            _board.Columns.Add(Ui.Col("op", "col.laundryOpen", 0.9f, ColKind.Money, true));
            _board.Dock = DockStyle.Fill;
            // Double-click shows the same history as the history button.
            _board.CellDoubleClick += (s, e) => Ui.Run(ShowHistory);

            FlowLayoutPanel actions = Ui.Bar(DockStyle.Bottom);
            // Each action runs inside Ui.Run and works on the order picked by Selected.
            Action<string, Action> ab = (keyName, a) => { Button b = Ui.Btn(keyName, (s, e) => Ui.Run(a), Keys.None); b.Name = "laundry." + keyName; actions.Controls.Add(b); };
            ab("btn.laundryInProcess", () => MoveTo("P"));
            ab("btn.laundryReady", () => MoveTo("Y"));
            ab("btn.laundryDeliver", DeliverSelected);
            ab("btn.laundryPay", PaySelected);
            // Reprint reloads the order first, so the receipt reflects its current state.
            ab("btn.laundryReprint", () => { LaundryOrder o = Selected(); if (o != null) { o = Ls.Get(o.Id); PrintReceipt(o); } });
            // Printing tags again also reprints the ticket.
            ab("btn.laundryTagsAgain", () => { LaundryOrder o = Selected(); if (o != null) { o = Ls.Get(o.Id); PrintTags(o); PrintTicket(o); } });
            ab("btn.laundryHistory", ShowHistory);
            ab("btn.laundryCancel", CancelSelected);

            p.Controls.Add(_board);
            p.Controls.Add(actions);
            p.Controls.Add(bar);
            return p;
        }

        public void ReloadBoard()
        {
            // A missing filter value falls back to "open"; the search text and 300 are passed to
            // Board as they stand.
            _rows = Ls.Board(Ui.StrVal(_filter) ?? "open", _search.Text, 300);
            _board.Rows.Clear();
            foreach (LaundryOrder o in _rows)
            {
                int i = _board.Rows.Add(o.TicketNo, o.Customer, N(o.Phone), o.Pieces, N(o.ReceivedAt.ToString("MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)), N(o.PromisedAt.ToString("MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)), L.T("ls." + o.Status) + (o.Late ? " — " + L.T("lbl.laundryLate") : ""), Money.F(o.Total), Money.F(o.Open));
                DataGridViewRow row = _board.Rows[i];
                row.Tag = o.Id;
                // Late wins over ready: a late order that is ready is still shown red.
                if (o.Late) row.DefaultCellStyle.BackColor = Color.FromArgb(253, 226, 226);
                else if (o.Status == "Y") row.DefaultCellStyle.BackColor = Color.FromArgb(226, 245, 230);
            }
            Dictionary<string, int> c = Ls.Counts();
            // A status missing from Counts shows as 0.
            Func<string, int> n = k => c.ContainsKey(k) ? c[k] : 0;
            _counts.Text = L.T("lbl.laundryCounts", new object[] { N(n("R").ToString()), N(n("P").ToString()), N(n("Y").ToString()), N(n("late").ToString()) });
        }

        LaundryOrder Selected()
        {
            // Shows a prompt and returns null when no valid row is selected; callers then stop.
            int i = Ui.SelectedRow(_board);
            if (i < 0 || i >= _rows.Count) { Ui.Info(L.T("msg.laundrySelect")); return null; }
            return _rows[i];
        }

        public void SelectTicket(int ticket)
        {
            // Reselects an order after a reload; if the current filter now hides it, nothing is
            // selected.
            for (int i = 0; i < _rows.Count; i++)
                if (_rows[i].TicketNo == ticket) { _board.ClearSelection(); _board.Rows[i].Selected = true; _board.CurrentCell = _board.Rows[i].Cells[0]; return; }
        }

        void MoveTo(string status)
        {
            // The status change is passed with null as the third argument; the board is then
            // reloaded and the same ticket reselected.
            LaundryOrder o = Selected(); if (o == null) return;
            Ls.SetStatus(o.Id, status, null);
            ReloadBoard();
            SelectTicket(o.TicketNo);
        }

        // اختيار طريقة الدفع في وضع الاختبار بدل الحوار.
        public static Func<string> TestPayChoice;

        // طريقة الدفع من المتابعة. "" تعني بلا دفع الآن، وتظهر فقط لمن يملك laundry.unpaid.
        string AskPayMode(decimal due, bool allowUnpaid)
        {
            // When the test hook is set in test mode, the dialog is skipped and its value is used.
            if (Ui.TestMode && TestPayChoice != null) return TestPayChoice();
            using (Form f = new Form())
            {
                Ui.Prepare(f, "frm.laundryCollect");
                f.StartPosition = FormStartPosition.CenterParent; f.ShowInTaskbar = false;
                TableLayoutPanel body = Ui.Form2(1);
                Label l = new Label { Text = L.T("msg.laundryDue", new object[] { Money.F(due) }), AutoSize = true, Font = Ui.BoldFont, Margin = new Padding(3, 6, 3, 8) };
                body.Controls.Add(l); body.SetColumnSpan(l, 2);
                string result = null;
                FlowLayoutPanel bar = Ui.Bar(DockStyle.Bottom);
                // Each payment button stores its mode and closes with OK; cancel or closing the
                // window returns null.
                Action<string, string> add = (key, mode) => bar.Controls.Add(Ui.Btn(key, (s, e) => { result = mode; f.DialogResult = DialogResult.OK; f.Close(); }, Keys.None));
                add("btn.laundryPayCash", "C");
                add("btn.laundryPayCard", "K");
                // The unpaid option is offered only when the caller allows it and the user holds
                // laundry.unpaid; it returns an empty string.
                if (allowUnpaid && S.Can("laundry.unpaid")) add("btn.laundryNoPayment", "");
                Button cancel = Ui.Btn("btn.cancel", null, Keys.None);
                cancel.DialogResult = DialogResult.Cancel;
                bar.Controls.Add(cancel);
                f.CancelButton = cancel;
                Ui.Dialog(f, Ui.Header(L.T("frm.laundryCollect")), body, bar, new Size(520, 150));
                // Returns "C", "K", "" or null.
                return f.ShowDialog(this) == DialogResult.OK ? result : null;
            }
        }

        void DeliverSelected()
        {
            LaundryOrder o = Selected(); if (o == null) return;
            // Reloaded so the open amount is current, not the value from the last board load.
            o = Ls.Get(o.Id);
            string mode = null;
            // Payment is asked only when something is open; cancelling the dialog stops delivery,
            // and with nothing due the order is delivered with no mode.
            if (o.Open > 0) { mode = AskPayMode(o.Open, true); if (mode == null) return; }
            // The no-payment choice "" becomes a null mode with a null box; cash and card resolve
            // their boxes as in Save.
            Ls.Deliver(o.Id, mode == "" ? null : mode, mode == "C" ? Box("C") : (mode == "K" ? (int?)Box("B") : null));
            ReloadBoard();
        }

        void PaySelected()
        {
            LaundryOrder o = Selected(); if (o == null) return;
            // The order is reloaded before the amount due is checked.
            o = Ls.Get(o.Id);
            if (o.Open <= 0) { Ui.Info(L.T("msg.laundryNothingDue")); return; }
            string mode = AskPayMode(o.Open, false);
            // Unpaid is not offered here, and the empty check also covers a cancelled dialog.
            if (String.IsNullOrEmpty(mode)) return;
            // The full open amount is suggested, and the entered amount is passed to Pay as typed.
            string v = InputBox.Ask(this, "btn.laundryPay", L.T("msg.laundryPayAsk", new object[] { Money.F(o.Open) }), Money.F(o.Open), true);
            if (v == null) return;
            // Any mode other than cash takes a card box.
            Ls.Pay(o.Id, Ui.ParseDec(v), mode, Box(mode == "C" ? "C" : "B"));
            ReloadBoard(); SelectTicket(o.TicketNo);
        }

        void CancelSelected()
        {
            LaundryOrder o = Selected(); if (o == null) return;
            string reason = InputBox.Ask(this, "btn.laundryCancel", L.T("msg.laundryCancelAsk", new object[] { o.TicketNo }), "", false);
            // A reason is required; a blank or cancelled answer stops the cancellation.
            if (String.IsNullOrWhiteSpace(reason)) return;
            // Reloaded so the paid amount in the warning is current.
            LaundryOrder fresh = Ls.Get(o.Id);
            // Paid pay-later orders warn about a credit, other modes about a refund; with nothing
            // paid no extra text is added.
            string settled = fresh.Paid <= 0 ? "" : "\n\n" + (fresh.PayMode == "R" ? L.T("msg.laundryCancelCredit", new object[] { N(Money.F(fresh.Paid)) }) : L.T("msg.laundryCancelRefund", new object[] { N(Money.F(fresh.Paid)) }));
            // The confirmation shows the total from the board row.
            if (!Ui.Confirm(L.T("msg.laundryCancelConfirm", new object[] { o.TicketNo, N(Money.F(o.Total)) }) + settled)) return;
            Ls.Cancel(o.Id, reason);
            ReloadBoard();
        }

        void ShowHistory()
        {
            LaundryOrder o = Selected(); if (o == null) return;
            LaundryOrder d = Ls.Get(o.Id);
            // The history text lists the order header, then each line, then each history entry,
            // then the notes if any.
            List<string> text = new List<string> { L.T("col.laundryTicket") + " " + d.TicketNo + " — " + d.Customer + " " + d.Phone, "" };
            foreach (LaundryOrderLine l in d.Lines) text.Add("• " + Money.Q(l.Qty) + " × " + l.Garment + " — " + l.Service + (String.IsNullOrEmpty(l.Note) ? "" : " (" + l.Note + ")"));
            text.Add("");
            // Fields of each history entry are written in the order 1, 0, 2, with field 3 appended
            // only when it is not empty.
            foreach (string[] h in Ls.History(o.Id)) text.Add(h[1] + "  " + h[0] + "  " + h[2] + (String.IsNullOrEmpty(h[3]) ? "" : " — " + h[3]));
            if (!String.IsNullOrEmpty(d.Notes)) { text.Add(""); text.Add(L.T("lbl.notes") + ": " + d.Notes); }
            Ui.Info(String.Join(Environment.NewLine, text));
        }
    }
}
