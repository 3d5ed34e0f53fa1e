/*
 * Runs a full-screen restaurant terminal: the right-hand side shows either a table map grouped by
 * area or a menu grouped by category, and the left side shows the working order's lines, its total
 * and a pad of operation buttons. Operations mostly call RestaurantService and then LoadOrder,
 * which rereads the stored order so the grid, title and button states follow the database rather
 * than local state. The fields _orderId, _tableId, _orderType and _selKey carry the working order
 * between calls; OpenTable, StartCounter and OpenOrder set them before any line action uses them.
 * A 20-second timer redraws the map while it is visible. Kitchen tickets and void or note notices
 * are claimed, printed, and released again when printing fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.App;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Restaurant;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App.EditionUi.Restaurant
{
    /// <summary>The restaurant terminal at full screen — order lines with add-ons and kitchen notes on one side, the
    /// table map or the menu on the other, and one button per operation. Every action goes through
    /// <see cref="RestaurantService"/>.</summary>
    public sealed class RestaurantForm : Form
    {
        /// <summary>
        /// Background of a free table tile.
        /// </summary>
        public static readonly Color FreeBack = Color.FromArgb(232, 245, 233);
        /// <summary>
        /// Background of a table tile that has an open order.
        /// </summary>
        public static readonly Color BusyBack = Color.FromArgb(255, 235, 238);
        /// <summary>
        /// Shared by free tables with an upcoming reservation, add-on item tiles and the unselected
        /// add-ons category tile.
        /// </summary>
        public static readonly Color AddonBack = Color.FromArgb(255, 248, 225);

        /// <summary>
        /// Set only by PreBill in test mode, in place of printing.
        /// </summary>
        public static PrintDocument LastPreBill;
        /// <summary>
        /// Invoice id returned by the last full or partial payment.
        /// </summary>
        public int LastPaid;

        private int _orderId;          // 0 ⇒ no order yet; one is created on the first line
        private int? _tableId;
        /// <summary>
        /// "D" is the type used for table orders; "T" and "L" are the counter types started by the
        /// takeaway and delivery buttons.
        /// </summary>
        private string _orderType = "D";
        /// <summary>
        /// _areaId picks the area shown on the map; _catId picks the menu category, with null
        /// showing every category.
        /// </summary>
        private int? _areaId, _catId;
        /// <summary>
        /// When true only add-on items are listed and _catId is ignored.
        /// </summary>
        private bool _addonsOnly;
        private bool _picking;         // the last button pressed was a table or the counter — open a menu now
        /// <summary>
        /// Holds the LineKey stored in each grid row's Tag, so it can be matched again after the
        /// grid is rebuilt.
        /// </summary>
        private string _selKey;        // the selected line survives reloads
        private Document _doc;
        /// <summary>
        /// Rebuilt together with _byId in RefreshAll; _byId gives line names in LoadOrder and the
        /// item in AddItem.
        /// </summary>
        private List<MenuEntry> _menu = new List<MenuEntry>();
        private Dictionary<int, MenuEntry> _byId = new Dictionary<int, MenuEntry>();
        private readonly SplitContainer _split;
        private readonly FlowLayoutPanel _areas, _cats, _map, _items;
        private readonly Panel _mapPanel, _menuPanel;
        private readonly DataGridView _lines;
        private readonly Label _title, _total, _hint;
        /// <summary>
        /// Pad buttons by text key, so LoadOrder can enable or disable them as a group or one by
        /// one.
        /// </summary>
        private readonly Dictionary<string, Button> _cmd = new Dictionary<string, Button>();
        /// <summary>
        /// 20000 ms, so the map is redrawn every 20 seconds.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 20000 };

        private Session S => AppState.Session;
        /// <summary>
        /// Each access builds a new service bound to the current session.
        /// </summary>
        private RestaurantService Rs => new RestaurantService(S);

        /// <summary>
        /// Wraps text in U+200E left-to-right marks so numbers, money and names keep their order
        /// inside right-to-left text.
        /// </summary>
        private static string N(string s) => "\u200E" + s + "\u200E";

        public RestaurantForm()
        {
            // The permission and activity checks run before any control is built.
            Ui.Prepare(this, "frm.restaurant");
            S.Demand("rest.use");
            ActivityService.Require(S.Db, "touch-pos");
            Name = "restaurantForm";
            // Lets the form's KeyDown see F9 and F10 even while a child control has focus.
            KeyPreview = true;

            // Panel1 holds the order side; fixing it keeps its width when the form is resized.
            _split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
            _areas = Strip();
            _cats = Strip();
            _map = Tiles("tableMap");
            _items = Tiles("menuItems");
            _mapPanel = new Panel { Dock = DockStyle.Fill };
            _menuPanel = new Panel { Dock = DockStyle.Fill };
            _lines = Ui.Grid();
            _title = new Label { Dock = DockStyle.Top, AutoSize = false, Font = Ui.BoldFont, Padding = new Padding(6), Name = "orderTitle", UseMnemonic = false };
            _total = new Label { Dock = DockStyle.Bottom, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Name = "orderTotal", BackColor = Ui.AccentLight, ForeColor = Ui.Accent };
            _hint = new Label { Dock = DockStyle.Top, AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(6, 2, 6, 2) };

            var bar = Ui.Bar(DockStyle.Top);
            bar.Controls.AddRange(new Control[]
            {
                Big("btn.restTables", ShowMap),
                Big("btn.restMenu", ShowMenu),
                Big("btn.newTakeaway", () => StartCounter("T")),
                Big("btn.newDelivery", () => StartCounter("L")),
                Big("btn.counterOrders", PickCounterOrder),
                Ui.Btn("btn.refresh", (s, e) => Ui.Run(RefreshAll), Keys.None),
            });

            _lines.Name = "orderLines";
            _lines.Columns.Add(Ui.Col("item", "col.item", 3, ColKind.Text));
            _lines.Columns.Add(Ui.Col("qty", "col.qty", 0.8f, ColKind.Qty));
            _lines.Columns.Add(Ui.Col("total", "col.total", 1.2f, ColKind.Money));
            // Rows without a Tag are ignored, so only real order lines change the remembered
            // selection.
            _lines.SelectionChanged += (s, e) => { var i = Ui.SelectedRow(_lines); if (i >= 0 && _lines.Rows[i].Tag != null) _selKey = (string)_lines.Rows[i].Tag; };
            _title.Height = Ui.Px(58);
            _total.Height = Ui.Px(44);
            _total.Font = new Font("Segoe UI", 15f * Ui.Scale, FontStyle.Bold);
            // Three equal columns; the 13 pad buttons fill four full rows and a fifth row with the
            // pay button.
            var pad = new TableLayoutPanel { Dock = DockStyle.Bottom, ColumnCount = 3, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(2) };
            for (var c = 0; c < 3; c++) pad.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            // names and acts are parallel arrays paired by index; a new pad button needs an entry
            // at the same position in both.
            var names = new[] { "btn.qtyPlus", "btn.qtyMinus", "btn.lineNote", "btn.removeItem", "btn.discount", "btn.guests", "btn.moveTable", "btn.mergeOrder", "btn.delivery", "btn.preBill", "btn.payPart", "btn.sendKitchen", "btn.payOrder" };
            var acts = new Action[] { () => ChangeQty(+1), () => ChangeQty(-1), EditNote, RemoveSelected, Discount, EditGuests, MoveTable, MergeOrder, EditDelivery, PreBill, PayPartUi, SendKitchen, PayOrder };
            for (var i = 0; i < names.Length; i++)
            {
                var b = Pad(names[i], acts[i]);
                pad.Controls.Add(b);
                // The pay button spans two of the three columns, making it the widest target on
                // the pad.
                if (names[i] == "btn.payOrder") { pad.SetColumnSpan(b, 2); b.BackColor = Ui.Ok; b.ForeColor = Color.White; }
                if (names[i] == "btn.sendKitchen") { b.BackColor = Ui.Accent; b.ForeColor = Color.White; }
            }
            // The Fill grid is added first so that, with docking laid out from the last-added
            // control inward, it takes the space left by the title, total and pad.
            _split.Panel1.Controls.Add(_lines);
            _split.Panel1.Controls.Add(_title);
            _split.Panel1.Controls.Add(_total);
            _split.Panel1.Controls.Add(pad);
            _split.Panel1MinSize = Ui.Px(300);
            // Same ordering rule: the map fills what the area strip leaves.
            _mapPanel.Controls.Add(_map);
            _mapPanel.Controls.Add(_areas);
            _hint.Text = L.T("lbl.addonHint");
            // The item tiles fill below the hint and the category strip.
            _menuPanel.Controls.Add(_items);
            _menuPanel.Controls.Add(_hint);
            _menuPanel.Controls.Add(_cats);
            // Both panels fill Panel2; ShowMap and ShowMenu choose which one is visible.
            _split.Panel2.Controls.Add(_menuPanel);
            _split.Panel2.Controls.Add(_mapPanel);
            Controls.Add(_split);
            Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.restaurant")));
            Ui.SplitWhenShown(this, _split, () => Ui.Px(420));
            // F9 sends to the kitchen and F10 pays; F10's key press is also suppressed so Windows
            // does not treat it as a menu key.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F9) { e.Handled = true; Ui.Run(SendKitchen); }
                else if (e.KeyCode == Keys.F10) { e.Handled = true; e.SuppressKeyPress = true; Ui.Run(PayOrder); }
            };

            // The timer is stopped while the map redraws, so a slow redraw cannot overlap the next
            // tick.
            _timer.Tick += (s, e) =>
            {
                _timer.Stop();
                // Errors are only logged, so a failed background redraw never interrupts the
                // cashier.
                try { if (_mapPanel.Visible && !IsDisposed) FillMap(); }
                catch (Exception x) { Ui.LogError(x); }
                finally { if (!IsDisposed) _timer.Start(); }
            };
            // The timer is stopped and released when the form closes.
            FormClosed += (s, e) => { _timer.Stop(); _timer.Dispose(); };
            // With no areas there is no map to show, so the terminal opens straight on a new
            // takeaway order; the timer is not started in test mode.
            Load += (s, e) => Ui.Run(() => { RefreshAll(); if (Rs.Areas(true).Count == 0) StartCounter("T"); else ShowMap(); if (!Ui.TestMode) _timer.Start(); });
        }

        /// <summary>Empties a tile panel, disposing each tile so its native handle is released.</summary>
        private static void ClearTiles(Control p)
        {
            while (p.Controls.Count > 0) p.Controls[0].Dispose();
        }

        private static FlowLayoutPanel Strip() => new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(4) };
        private static FlowLayoutPanel Tiles(string name) => new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, Padding = new Padding(6), Name = name, BackColor = Color.White };
        /// <summary>
        /// Top-bar buttons are wrapped in Ui.Run like every other action.
        /// </summary>
        private Button Big(string key, Action a) { var b = Ui.Btn(key, (s, e) => Ui.Run(a), Keys.None); b.Name = key; b.Font = Ui.BoldFont; b.MinimumSize = new Size(Ui.Px(110), Ui.Px(40)); return b; }
        /// <summary>
        /// Pad buttons are registered in _cmd so LoadOrder can toggle them.
        /// </summary>
        private Button Pad(string key, Action a)
        {
            var b = new Button { Text = L.T(key), Name = key, Dock = DockStyle.Fill, Height = Ui.Px(52), Font = Ui.BoldFont, FlatStyle = FlatStyle.Flat, Margin = new Padding(2), UseMnemonic = false, BackColor = Color.White };
            b.FlatAppearance.BorderColor = Color.Silver;
            b.Click += (s, e) => Ui.Run(a);
            _cmd[key] = b;
            return b;
        }
        private static Button Tile(string text, Color back, string name, int w, int h)
        {
            var b = new Button { Text = text, Name = name, Size = new Size(Ui.Px(w), Ui.Px(h)), BackColor = back, FlatStyle = FlatStyle.Flat, Font = Ui.BoldFont, Margin = new Padding(4), UseMnemonic = false, TextAlign = ContentAlignment.MiddleCenter };
            b.FlatAppearance.BorderColor = Color.FromArgb(200, 205, 212);
            return b;
        }

        #region View

        /// <summary>
        /// The menu is read first because FillCats, FillItems and LoadOrder all read _menu or
        /// _byId; FillAreas runs before FillMap because it settles _areaId.
        /// </summary>
        public void RefreshAll()
        {
            _menu = Rs.Menu();
            // ToDictionary throws if two menu entries share an Id.
            _byId = _menu.ToDictionary(m => m.Id);
            FillAreas();
            FillMap();
            FillCats();
            FillItems();
            LoadOrder();
        }

        /// <summary>
        /// Showing the map also redraws it, so table states are current.
        /// </summary>
        public void ShowMap() { _mapPanel.Visible = true; _menuPanel.Visible = false; FillMap(); }
        public void ShowMenu() { _menuPanel.Visible = true; _mapPanel.Visible = false; }
        public bool MapVisible { get { return _mapPanel.Visible; } }

        private void FillAreas()
        {
            ClearTiles(_areas);
            var areas = Rs.Areas(true);
            // An area that no longer exists is dropped, and the first area is taken instead; with
            // no areas _areaId stays null and the map stays empty.
            if (_areaId.HasValue && !areas.Any(a => a.Id == _areaId.Value)) _areaId = null;
            if (!_areaId.HasValue && areas.Count > 0) _areaId = areas[0].Id;
            foreach (var a in areas)
            {
                var x = a;
                var b = Tile(x.Name, x.Id == _areaId ? Ui.Accent : Color.White, "area" + x.Id, 140, 44);
                if (x.Id == _areaId) b.ForeColor = Color.White;
                // Rebuilding the strip moves the highlight to the clicked area.
                b.Click += (s, e) => Ui.Run(() => { _areaId = x.Id; FillAreas(); FillMap(); });
                _areas.Controls.Add(b);
            }
        }

        public void FillMap()
        {
            _map.SuspendLayout();
            ClearTiles(_map);
            // Reservations are keyed by table id; with no area selected an empty dictionary stands
            // in and no tables are drawn.
            var res = _areaId.HasValue ? new ReservationService(S).Upcoming(60) : new Dictionary<int, Reservation>();
            if (_areaId.HasValue)
                foreach (var st in Rs.Map(_areaId))
                {
                    var x = st;
                    res.TryGetValue(x.Table.Id, out var rv);
                    // A busy tile shows name, amount, minutes open and guests; for example an
                    // order opened at 12:10 shows 35 at 12:45, and a negative difference is
                    // clamped to 0.
                    var t = N(x.Table.Name) + Environment.NewLine
                        + (x.Busy ? N(Money.F(x.Amount)) + Environment.NewLine
                            + (x.OpenedAt.HasValue ? L.T("lbl.minutesN", N(Math.Max(0, (int)(DateTime.Now - x.OpenedAt.Value).TotalMinutes).ToString())) : "")
                            + (x.Guests > 0 ? "  " + L.T("lbl.guestsN", N(x.Guests.ToString())) : "")
                          : L.T("lbl.tableFree"));
                    // The reservation line appears only on free tables.
                    if (rv != null && !x.Busy) t += Environment.NewLine + L.T("lbl.reservedAt", N(rv.At.ToString("HH:mm"))) + " — " + rv.CustomerName;
                    // Colour precedence is busy, then reserved, then free.
                    var b = Tile(t, x.Busy ? BusyBack : rv != null ? AddonBack : FreeBack, "table" + x.Table.Id, 150, 104);
                    // Outlines the table of the working order, but only when that order exists.
                    if (x.Table.Id == _tableId && _orderId != 0) b.FlatAppearance.BorderColor = Ui.Accent;
                    b.Click += (s, e) => Ui.Run(() => OpenTable(x.Table.Id));
                    _map.Controls.Add(b);
                }
            _map.ResumeLayout();
        }

        private void FillCats()
        {
            ClearTiles(_cats);
            // "All" is highlighted only when no category is chosen and add-ons are not being
            // shown.
            var all = Tile(L.T("lbl.allCats"), !_catId.HasValue && !_addonsOnly ? Ui.Accent : Color.White, "catAll", 120, 44);
            if (!_catId.HasValue && !_addonsOnly) all.ForeColor = Color.White;
            all.Click += (s, e) => Ui.Run(() => { _catId = null; _addonsOnly = false; FillCats(); FillItems(); });
            _cats.Controls.Add(all);
            // Only categories with at least one non-add-on menu item get a tile.
            var used = new HashSet<int>(_menu.Where(m => m.CategoryId.HasValue && !m.IsAddon).Select(m => m.CategoryId.Value));
            foreach (var c in Rs.Categories().Where(c => used.Contains(c.Id)))
            {
                var x = c;
                var on = x.Id == _catId && !_addonsOnly;
                var b = Tile(x.Name(L.Arabic), on ? Ui.Accent : Color.White, "cat" + x.Id, 120, 44);
                if (on) b.ForeColor = Color.White;
                b.Click += (s, e) => Ui.Run(() => { _catId = x.Id; _addonsOnly = false; FillCats(); FillItems(); });
                _cats.Controls.Add(b);
            }
            // The add-ons tile appears only when the menu holds at least one add-on.
            if (_menu.Any(m => m.IsAddon))
            {
                var addon = Tile(L.T("lbl.addons"), _addonsOnly ? Color.DarkGoldenrod : AddonBack, "catAddons", 120, 44);
                if (_addonsOnly) addon.ForeColor = Color.White;
                addon.Click += (s, e) => Ui.Run(() => { _addonsOnly = true; _catId = null; FillCats(); FillItems(); });
                _cats.Controls.Add(addon);
            }
        }

        private void FillItems()
        {
            _items.SuspendLayout();
            ClearTiles(_items);
            // Add-on mode lists every add-on; otherwise add-ons are left out and the category
            // filter applies only when one is chosen.
            var rows = _addonsOnly ? _menu.Where(m => m.IsAddon)
                : _menu.Where(m => !m.IsAddon && (_catId.HasValue ? m.CategoryId == _catId : true));
            foreach (var m in rows)
            {
                var me = m;
                var b = Tile(me.Name + Environment.NewLine + N(Money.F(me.Price)), me.IsAddon ? AddonBack : Color.White, "item" + me.Id, 150, 84);
                b.Click += (s, e) => Ui.Run(() => AddItem(me.Id));
                _items.Controls.Add(b);
            }
            _items.ResumeLayout();
        }

        /// <summary>(Re)reads the working order, its lines and its total, and enables the buttons that need one.
        /// The selected line keeps its selection across rebuilds.</summary>
        public void LoadOrder()
        {
            // A stale order id — paid or voided elsewhere — shows an empty ticket instead of throwing through RefreshAll.
            _doc = null;
            // A business error while reading clears the id and selection, leaving an empty ticket.
            if (_orderId != 0)
                try { _doc = Rs.GetOrder(_orderId); }
                catch (BusinessException) { _orderId = 0; _selKey = null; }
            _lines.Rows.Clear();
            if (_doc != null)
            {
                foreach (var l in _doc.Lines)
                {
                    // A line with a ParentKey is an add-on and is shown indented under its parent.
                    var addon = !string.IsNullOrEmpty(l.ParentKey);
                    var name = l.ItemId.HasValue && _byId.ContainsKey(l.ItemId.Value) ? _byId[l.ItemId.Value].Name : l.Description ?? "";
                    // The tick marks lines sent in full; with quantity 3 and 2 sent there is no
                    // tick until the third is sent.
                    var sent = Rs.SentQty(_doc.Id, l.LineKey) >= l.Qty;
                    var text = (addon ? "    + " : "") + (sent ? "✓ " : "") + name + (string.IsNullOrEmpty(l.KitchenNote) ? "" : " — " + l.KitchenNote);
                    var i = _lines.Rows.Add(text, l.Qty, l.LineTotal);
                    _lines.Rows[i].Tag = l.LineKey;
                    if (addon) _lines.Rows[i].DefaultCellStyle.ForeColor = Color.DimGray;
                }
                // The remembered line is selected again; if it is gone the last row is chosen,
                // which is the line most recently added.
                var sel = -1;
                for (var i = 0; i < _lines.Rows.Count; i++) if ((string)_lines.Rows[i].Tag == _selKey) sel = i;
                if (sel < 0 && _lines.Rows.Count > 0) sel = _lines.Rows.Count - 1;
                // Moving CurrentCell raises SelectionChanged, which also writes _selKey; the
                // explicit assignment covers the fallback row.
                if (sel >= 0) { _lines.ClearSelection(); _lines.CurrentCell = _lines.Rows[sel].Cells[0]; _lines.Rows[sel].Selected = true; _selKey = (string)_lines.Rows[sel].Tag; }
            }
            _title.Text = TitleText();
            _total.Text = L.T("lbl.total") + ": " + N(Money.F(_doc == null ? 0 : _doc.Total));
            // Every pad button needs an order; discount also needs the rest.discount permission
            // and guests needs a dine-in order.
            foreach (var c in _cmd) c.Value.Enabled = _doc != null;
            if (_doc != null && !S.Can("rest.discount")) _cmd["btn.discount"].Enabled = false;
            if (_doc != null && _doc.OrderType != "D") _cmd["btn.guests"].Enabled = false;
        }

        private string TitleText()
        {
            // A table order is named by its table, a counter order by its localized type.
            var kind = _tableId.HasValue ? L.T("lbl.restTable") + " " + N(Rs.TableName(_tableId)) : L.T("ot." + _orderType);
            // With no document, _picking decides between "new order" and "no order".
            if (_doc == null) return _picking ? kind + " — " + L.T("lbl.orderNew") : L.T("lbl.orderNone");
            // The formatted sequence number is used when the order has one, otherwise the raw id.
            var s = kind + " — " + L.T("lbl.orderNo", N(_doc.OrderSeq.HasValue ? RestaurantService.OrderNoText(_doc, S.Db) : _doc.Id.ToString()));
            if (_doc.GuestCount > 0) s += " — " + L.T("lbl.guestsN", N(_doc.GuestCount.ToString()));
            if (_doc.PartyId.HasValue)
            {
                var p = new PartyService(S).Get(_doc.PartyId.Value);
                if (p != null) s += Environment.NewLine + p.Name(L.Arabic) + (string.IsNullOrEmpty(p.Mobile) ? "" : "  " + N(p.Mobile));
            }
            if (_doc.DriverId.HasValue)
            {
                // Drivers(false) is searched so the name can be shown for the assigned driver.
                var d = Rs.Drivers(false).FirstOrDefault(x => x.Id == _doc.DriverId.Value);
                if (d != null) s += "  — " + L.T("lbl.driver") + ": " + d.Name;
            }
            return s;
        }

        #endregion

        #region Actions

        public void OpenTable(int tableId)
        {
            // A table order is always dine-in; the selection is reset for the new ticket.
            _tableId = tableId; _orderType = "D"; _selKey = null; _picking = true;
            // A table without an open order gives 0, and AddItem later creates the order with this
            // table.
            _orderId = Rs.OpenOrderOf(tableId) ?? 0;
            ShowMenu(); LoadOrder(); FillMap();
        }

        public void StartCounter(string type)
        {
            // No order is created yet; the first added item creates one of this type.
            _tableId = null; _orderType = type; _orderId = 0; _selKey = null; _picking = true;
            ShowMenu(); LoadOrder();
        }

        public void OpenOrder(int orderId)
        {
            var d = Rs.GetOrder(orderId);
            _orderId = d.Id;
            _tableId = d.TableId;
            // An order with no stored type is treated as takeaway.
            _orderType = string.IsNullOrEmpty(d.OrderType) ? "T" : d.OrderType;
            _selKey = null;
            ShowMenu(); LoadOrder();
        }

        /// <summary>Lists the open counter orders — takeaway and delivery, which have no table tile of their own —
        /// so the cashier can pick one up instead of keeping its number in mind.</summary>
        private void PickCounterOrder()
        {
            // The first element of each row is the order id, which the lookup returns.
            var rows = Rs.OpenCounterOrders()
                .Select(o => new object[] { o.Id, L.T("lbl.orderNo", o.Label != "" ? o.Label : o.Id.ToString()), L.T("ot." + o.Reference), o.DocDate.ToString("HH:mm"), o.Total })
                .ToList();
            var id = LookupDialog.Pick(this, L.T("btn.counterOrders"), new[] { "col.no", "col.type", "col.time", "col.total" },
                new[] { ColKind.Text, ColKind.Text, ColKind.Text, ColKind.Money }, rows, "");
            // 0 means the lookup was cancelled.
            if (id != 0) OpenOrder(id);
        }

        private DocLine Selected()
        {
            // Null when there is no order, no remembered line, or the line has vanished.
            return _doc == null || _selKey == null ? null : _doc.Lines.FirstOrDefault(l => l.LineKey == _selKey);
        }

        /// <summary>Adds a menu item to the working order. An add-on goes to the selected parent's group; a main item
        /// folds into an existing unsent, note-less, add-on-less line with the same product.</summary>
        public void AddItem(int itemId)
        {
            // Throws when the id is not in the loaded menu.
            var item = _byId[itemId];
            string parent = null;
            var sel = Selected();
            // The parent is always a main line, so an add-on picked while another add-on is
            // selected joins that add-on's parent and groups never nest.
            if (item.IsAddon && sel != null) parent = string.IsNullOrEmpty(sel.ParentKey) ? sel.LineKey : sel.ParentKey;
            // Folding applies to main items and to an add-on added with no selected line; only a
            // line with no note, no add-ons and nothing sent is reused.
            if (parent == null && _doc != null)
            {
                var line = _doc.Lines.FirstOrDefault(l => l.ItemId == itemId && string.IsNullOrEmpty(l.ParentKey) && string.IsNullOrEmpty(l.KitchenNote)
                    && !_doc.Lines.Any(x => x.ParentKey == l.LineKey) && Rs.SentQty(_doc.Id, l.LineKey) == 0);
                if (line != null)
                {
                    Rs.AdjustQty(_orderId, line.LineKey, 1, null);
                    _selKey = line.LineKey;
                    LoadOrder();
                    return;
                }
            }
            // A new order without a table cannot be dine-in, so it becomes takeaway.
            if (_orderId == 0 && !_tableId.HasValue && _orderType == "D") _orderType = "T";
            // The table is passed only when a new order is created; the call returns the order id
            // and the new line's key.
            _orderId = Rs.AddItem(_orderId, _orderId != 0 ? (int?)null : _tableId, _orderType, itemId, 1, null, parent, out var key);
            // After an add-on the parent stays selected, so further add-ons join the same group.
            _selKey = parent ?? key;
            LoadOrder();
        }

        /// <summary>Sent quantity of a line, counting the add-ons riding along with it — voiding a main line voids them.</summary>
        private decimal SentWithAddons(DocLine l)
        {
            // Sums the line's own sent quantity and that of every add-on whose ParentKey points at
            // it.
            var sent = Rs.SentQty(_doc.Id, l.LineKey);
            foreach (var x in _doc.Lines.Where(x => x.ParentKey == l.LineKey)) sent += Rs.SentQty(_doc.Id, x.LineKey);
            return sent;
        }

        /// <summary>Changes the selected line's quantity by <paramref name="delta"/>. Taking a line below what was
        /// already sent to the kitchen asks for a reason and prints the void notice.</summary>
        public void ChangeQty(int delta)
        {
            // Reloads first so the check below uses the stored quantities, not the screen.
            LoadOrder();
            var l = Selected();
            if (l == null) throw new BusinessException(L.T("err.selectLine"));
            var after = l.Qty + delta;
            string reason = null;
            // Removing the line asks for a reason if it or its add-ons were sent; otherwise only
            // dropping below the sent quantity does. With 3 ordered and 2 sent, going to 2 needs
            // no reason but going to 1 does.
            if (after <= 0 ? SentWithAddons(l) > 0 : after < Rs.SentQty(_doc.Id, l.LineKey))
            {
                reason = InputBox.Ask(this, "btn.removeItem", L.T("msg.voidReasonAsk"), "", false);
                // A null reason means the cashier cancelled, and nothing changes.
                if (reason == null) return;
            }
            // The id is kept because AfterLineChange clears _orderId when the order disappears,
            // and the void notice must still print for it.
            var id = _orderId;
            Rs.AdjustQty(_orderId, l.LineKey, delta, reason);
            AfterLineChange();
            if (reason != null) PrintNotices(id);
        }

        public void RemoveSelected()
        {
            LoadOrder();
            var l = Selected();
            if (l == null) throw new BusinessException(L.T("err.selectLine"));
            string reason = null;
            // A removal needs a reason whenever the line or its add-ons reached the kitchen.
            if (SentWithAddons(l) > 0)
            {
                reason = InputBox.Ask(this, "btn.removeItem", L.T("msg.voidReasonAsk"), "", false);
                if (reason == null) return;
            }
            // Kept for the same reason as in ChangeQty.
            var id = _orderId;
            Rs.RemoveLine(_orderId, l.LineKey, reason);
            _selKey = null;
            AfterLineChange();
            if (reason != null) PrintNotices(id);
        }

        /// <summary>After a quantity change or a removal: reload, and refresh the map when the order is gone.</summary>
        private void AfterLineChange()
        {
            LoadOrder();
            // When the last line is gone the order no longer exists, so the table shows as free
            // again.
            if (_doc == null) { _orderId = 0; FillMap(); }
        }

        public void EditNote()
        {
            var l = Selected();
            if (l == null) throw new BusinessException(L.T("err.selectLine"));
            var note = InputBox.Ask(this, "btn.lineNote", L.T("msg.notePrompt"), l.KitchenNote ?? "", false);
            if (note == null) return;
            // Changing a note queues a notice, which is printed straight away.
            Rs.SetNote(_orderId, l.LineKey, note);
            LoadOrder();
            PrintNotices(_orderId);
        }

        /// <summary>Number of covers on a dine-in order — one number typed in — shown on the map and in the order title.</summary>
        public void EditGuests()
        {
            if (_doc == null) return;
            var text = InputBox.Ask(this, "btn.guests", L.T("msg.guestsPrompt"), _doc.GuestCount > 0 ? _doc.GuestCount.ToString() : "", true);
            if (text == null) return;
            // The typed value is parsed as a decimal and truncated, so 3.7 becomes 3 covers.
            Rs.SetGuests(_orderId, (int)Ui.ParseDec(text));
            LoadOrder();
            FillMap();
        }

        public void MoveTable()
        {
            if (_doc == null) return;
            // Area names are looked up so each free table row can show where it is.
            var areas = Rs.Areas(true).ToDictionary(a => a.Id, a => a.Name);
            // Free tables across all areas are offered; a table whose area is not listed shows a
            // blank area.
            var rows = Rs.Map(null).Where(t => !t.Busy).Select(t => new object[] { t.Table.Id, areas.ContainsKey(t.Table.AreaId) ? areas[t.Table.AreaId] : "", t.Table.Name, t.Table.Seats }).ToList();
            if (rows.Count == 0) throw new BusinessException(L.T("err.noFreeTable"));
            var to = LookupDialog.Pick(this, L.T("btn.moveTable"), new[] { "lbl.restArea", "lbl.restTable", "col.seats" },
                new[] { ColKind.Text, ColKind.Text, ColKind.Int }, rows, "");
            if (to == 0) return;
            Rs.MoveTable(_orderId, to);
            // The moved order becomes dine-in at the new table.
            _tableId = to;
            _orderType = "D";
            LoadOrder();
            FillMap();
            PrintNotices(_orderId);
        }

        public void MergeOrder()
        {
            if (_doc == null) return;
            var rows = new List<object[]>();
            // Candidates are other busy tables and open counter orders, excluding the working
            // order.
            foreach (var st in Rs.Map(null).Where(t => t.Busy && t.OrderId != _orderId))
                rows.Add(new object[] { st.OrderId.Value, L.T("lbl.restTable") + " " + st.Table.Name, st.Amount });
            foreach (var o in Rs.OpenCounterOrders().Where(o => o.Id != _orderId))
                rows.Add(new object[] { o.Id, L.T("ot." + o.Reference) + " — " + L.T("lbl.orderNo", o.Label != "" ? o.Label : o.Id.ToString()), o.Total });
            if (rows.Count == 0) throw new BusinessException(L.T("err.noOtherOrder"));
            var from = LookupDialog.Pick(this, L.T("btn.mergeOrder"), new[] { "col.description", "col.total" },
                new[] { ColKind.Text, ColKind.Money }, rows, "");
            if (from == 0) return;
            // The chosen row's description is reused in the confirmation message.
            var what = Convert.ToString(rows.First(r => (int)r[0] == from)[1]);
            if (!Ui.Confirm(L.T("msg.mergeConfirm", what))) return;
            // The picked order is merged into the working order, which remains the one on screen.
            Rs.Merge(from, _orderId);
            LoadOrder(); FillMap();
            PrintNotices(_orderId);
        }

        public void EditDelivery()
        {
            if (_doc == null) return;
            using (var d = new DeliveryDialog(_doc.PartyId, _doc.DriverId))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                Rs.SetDelivery(_orderId, d.PartyId, d.DriverId);
            }
            // A delivery order has no table.
            _tableId = null; _orderType = "L";
            LoadOrder(); FillMap();
            PrintNotices(_orderId);
        }

        public void SendKitchen()
        {
            if (_doc == null) return;
            // Pending void or note notices are printed even when no kitchen line is pending.
            var inOrder = Rs.PendingNotices(_orderId) > 0;
            if (inOrder) PrintNotices(_orderId);
            PrintOrphanNotices();
            var tickets = Rs.ClaimTickets(_orderId);
            // The "nothing to send" message appears only when no notice of this order was printed
            // either.
            if (tickets.Count == 0) { if (!inOrder) Ui.Info(L.T("msg.kitchenNothing")); return; }
            var sent = new List<string>();
            var failed = new List<string>();
            foreach (var t in tickets)
            {
                var sp = RestaurantSlips.Kitchen(t);
                // Each ticket prints on its own; a failed printer does not stop the others.
                try
                {
                    SlipPrinter.PrintTo(sp, t.Printer);
                    sent.Add(t.Printer);
                }
                catch (Exception e)
                {
                    failed.Add(L.T("msg.kitchenFailed", t.Printer, e.Message));
                    // A failed ticket is released so the next send claims it again; an error while
                    // releasing is only logged.
                    try { Rs.ReleaseTicket(t); } catch (Exception x) { Ui.LogError(x); }
                }
                finally { if (!Ui.TestMode) sp.Dispose(); }
            }
            LoadOrder();
            // Failures are listed one paragraph per printer; otherwise the printers reached are
            // named.
            if (failed.Count > 0) Ui.Error(string.Join(Environment.NewLine + Environment.NewLine, failed));
            else Ui.Info(L.T("msg.kitchenSent", string.Join("، ", sent)));
        }

        /// <summary>Prints this order's pending void/note notices to their printers. A notice that fails to print is
        /// released so a later send or void picks it up again.</summary>
        public void PrintNotices(int orderId)
        {
            // Nothing is printed without an order or when kitchen routing is switched off.
            if (orderId == 0 || !ActivityService.IsEnabled(S.Db, "kitchen-routing")) return;
            var failed = new List<string>();
            foreach (var n in Rs.ClaimNotices(orderId))
            {
                var sp = RestaurantSlips.Notice(n);
                try { SlipPrinter.PrintTo(sp, n.Printer); }
                catch (Exception e)
                {
                    failed.Add(L.T("msg.kitchenFailed", n.Printer, e.Message));
                    try { Rs.ReleaseNotices(n); } catch (Exception x) { Ui.LogError(x); }
                }
                finally { if (!Ui.TestMode) sp.Dispose(); }
            }
            if (failed.Count > 0) Ui.Error(string.Join(Environment.NewLine + Environment.NewLine, failed));
        }

        /// <summary>Prints the pending notices of every other order that still has one.</summary>
        public void PrintOrphanNotices()
        {
            if (!ActivityService.IsEnabled(S.Db, "kitchen-routing")) return;
            // The working order is skipped, because SendKitchen prints its notices separately.
            foreach (var id in Rs.PendingNoticeOrders()) if (id != _orderId) PrintNotices(id);
        }

        public void PreBill()
        {
            if (_doc == null) return;
            // Reloading may find the order gone, hence the second check.
            LoadOrder();
            if (_doc == null) return;
            var sp = RestaurantSlips.PreBill(_doc, _byId, TitleText());
            var pd = SlipPrint.Create(_doc, "Slip.restaurant", sp);
            // In test mode the slip and document are kept instead of printed.
            if (Ui.TestMode) { SlipPrinter.Last = sp; LastPreBill = pd; return; }
            using (sp)
            using (pd == (object)sp ? null : pd)
                SlipPrint.Print(pd, sp, _doc, this);
        }

        public void PayOrder()
        {
            LoadOrder();
            if (_doc == null) return;
            // The total shown to the cashier is passed on to PayWith as the expected total.
            var total = _doc.Total;
            using (var d = new PayDialog(total, _doc.PartyId.HasValue))
                if (d.ShowDialog(this) == DialogResult.OK) PayWith(d.PayMode, d.CashBankId, total, d.Parts);
        }

        public void Discount()
        {
            if (_doc == null) return;
            // One service instance serves the maximum discount lookup.
            var svc = Rs;
            using (var d = new DiscountDialog(Selected() != null, svc.MaxDiscount(), S.User.IsAdmin))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // A whole-order discount is sent with a null line key.
                ApplyDiscount(d.WholeOrder ? null : _selKey, d.Percent, d.Reason);
            }
        }

        /// <summary>Whole-order (<paramref name="lineKey"/> null) or single-line discount. Extracted from
        /// <see cref="Discount"/> so a test can apply one without opening the dialog.</summary>
        public void ApplyDiscount(string lineKey, decimal pct, string reason)
        {
            Rs.SetDiscount(_orderId, lineKey, pct, reason);
            LoadOrder();
        }

        /// <summary>Bill a separate customer for part of the order. The order stays open with what is left to be paid.</summary>
        public void PayPartUi()
        {
            LoadOrder();
            if (_doc == null) return;
            using (var d = new SplitDialog(_orderId, _doc, _byId))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The part payment dialog starts from the total of the lines taken in the split
                // dialog.
                using (var p = new PayDialog(d.Total, _doc.PartyId.HasValue))
                    if (p.ShowDialog(this) == DialogResult.OK) PayPartWith(d.Take, p.PayMode, p.CashBankId, d.Total, p.Parts);
            }
        }

        /// <summary>Settles a portion of the order, returning the invoice. The order stays open so the rest can
        /// still be settled. <paramref name="parts"/> carries the method split when the cashier gave one.</summary>
        public int PayPartWith(System.Collections.Generic.IDictionary<string, decimal> take, string payMode, int? cashBankId, decimal expectedTotal, System.Collections.Generic.IList<DocPayment> parts = null)
        {
            int id;
            // On a business error the ticket is reloaded before the error is rethrown, so the
            // screen matches the stored order.
            try { id = Rs.PayPart(_orderId, take, payMode, cashBankId, expectedTotal, parts); }
            catch (BusinessException) { LoadOrder(); throw; }
            LastPaid = id;
            // The invoice is printed only outside test mode and only with the SI print permission.
            if (!Ui.TestMode && S.Can(Perm.DocPrint("SI")))
                Ui.Run(() => Printing.PrintDirect(DocPrint.Create(new DocumentService(S).Get(id), true), this, true));
            LoadOrder();
            // The map is redrawn because the table's amount has changed.
            FillMap();
            return id;
        }

        /// <summary>Settles the order exactly as the cashier is shown it and returns to the map. <paramref name="parts"/>
        /// records the method split when the cashier gave one.</summary>
        public void PayWith(string payMode, int? cashBankId, decimal? expectedTotal = null, System.Collections.Generic.IList<DocPayment> parts = null)
        {
            if (_doc == null) return;
            int id;
            try { id = Rs.Pay(_orderId, payMode, cashBankId, expectedTotal, parts); }
            catch (BusinessException) { LoadOrder(); throw; }     // a line changed behind the ticket: the screen follows the order
            // The paid order is no longer the working one.
            _orderId = 0;
            _selKey = null;
            LastPaid = id;
            if (!Ui.TestMode && S.Can(Perm.DocPrint("SI")))
                Ui.Run(() => Printing.PrintDirect(DocPrint.Create(new DocumentService(S).Get(id), true), this, true));
            // After a table order the terminal returns to the map; after a counter order it starts
            // a new order of the same type.
            if (_tableId.HasValue) { _tableId = null; _picking = false; LoadOrder(); ShowMap(); }
            else StartCounter(_orderType);
        }

        #endregion
    }
}
