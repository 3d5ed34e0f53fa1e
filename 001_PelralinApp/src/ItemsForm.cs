/*
 * Edits the item register in one window: the category tree and searchable list on the left pick an
 * Item, Show copies it into the editor controls on both tabs, and Save copies the controls back
 * onto that same object before ItemService stores it. Reload refreshes units, sections, suggestion
 * lists and items, then BuildTree and Filter redraw the tree and list, so most actions end by
 * calling Reload with the id to land on. The _syncing flag is shared by Show, SyncPrice and
 * OnTaxCatChanged so that filling fields in code does not start VAT and price recalculation
 * partway through. Pictures and alternatives are stored through their own services, and only for
 * saved items (Id above zero). Edition modules may extend the card, see each loaded item and amend
 * it before it is saved, and session rights decide which buttons work and which cost and price
 * figures appear.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pelralin.App.EditionUi;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>Items / Services register — everything sites ask for on one window: tree with
    /// counts, status colours, image, multi barcodes, unit prices, on-hand by warehouse.</summary>
    public sealed class ItemsForm : Form
    {
        /// <summary>
        /// Written into the average cost, last purchase and VAT-inclusive cost labels instead of a
        /// figure when the matching view right is missing.
        /// </summary>
        private const string Hidden = "—";  // shown where the role may not see the figure

        private readonly DataGridView _list = Ui.Grid();
        private readonly TreeView _cats = new TreeView { Dock = DockStyle.Fill, HideSelection = false, FullRowSelect = true };
        private readonly TextBox _search = Ui.Txt(220), _code = Ui.Txt(140), _nameAr = Ui.Txt(300), _nameEn = Ui.Txt(300), _notes = Ui.Txt(300),
                                 _price = Ui.Num(110), _priceInc = Ui.Num(110), _minPrice = Ui.Num(110), _vat = Ui.Num(110), _min = Ui.Num(110), _max = Ui.Num(110), _stdCost = Ui.Num(110);
        /// <summary>
        /// Read once from the session in the constructor, so a change of rights shows only in a
        /// newly opened window; they gate the cost field, the purchase price label and price levels
        /// 2 to 5.
        /// </summary>
        private bool _canCost = true, _canPurchase = true, _canLevels = true;
        private readonly Label _stdCostInc = new Label { AutoSize = true, Margin = new Padding(6), Name = "stdCostInc" };
        private List<SimpleEntity> _sections = new List<SimpleEntity>();
        /// <summary>
        /// True only while a new, unsaved item is shown and the site has not typed in the code box;
        /// while true, changing the category regenerates the code.
        /// </summary>
        private bool _autoCode;
        private readonly ComboBox _cat = Ui.Combo(220), _unit = Ui.Combo(160), _type = Ui.Combo(160);
        private readonly CheckBox _active = new CheckBox { Text = L.T("lbl.active"), AutoSize = true, Checked = true },
                                  _trackExp = new CheckBox { Text = L.T("lbl.trackExpiry"), AutoSize = true };
        private readonly Label _cost = new Label { AutoSize = true, Margin = new Padding(6) },
                               _last = new Label { AutoSize = true, Margin = new Padding(6) };
        private readonly Label _count = new Label { AutoSize = true, Margin = new Padding(6) };
        private readonly DataGridView _units = new DataGridView();
        private readonly DataGridView _stock = Ui.Grid();
        private List<Item> _items = new List<Item>();
        private List<SimpleEntity> _unitList;
        /// <summary>
        /// The item being edited; Save writes the controls back onto this same object, and an Id of
        /// 0 marks one that is not stored yet.
        /// </summary>
        private Item _cur;
        /// <summary>
        /// Set while fields are filled in code; OnTaxCatChanged and SyncPrice return at once while
        /// it is true, so a half-filled editor is never used for recalculation.
        /// </summary>
        private bool _syncing;

        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill, Name = "itemTabs" };
        private readonly TextBox _location = Ui.Txt(200), _discPct = Ui.Num(110), _offerQty = Ui.Num(110), _offerPrice = Ui.Num(110);
        private readonly ComboBox _maker = SuggestCombo(), _origin = SuggestCombo(), _warranty = SuggestCombo();
        private readonly ComboBox _taxCat = Ui.Combo(200);
        private readonly TextBox _weight = Ui.Num(110);
        private readonly CheckBox _offerDated = new CheckBox { Text = L.T("lbl.offerDates"), AutoSize = true };
        private readonly DateTimePicker _offerFrom = Ui.Date(), _offerTo = Ui.Date();
        private readonly PictureBox _pic = new PictureBox { Size = new Size(240, 240), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, Name = "itemPicture" };
        private Button _bPic, _bPicDel;
        private readonly DataGridView _alts = Ui.Grid();
        private readonly CheckBox _altTwoWay = new CheckBox { Text = L.T("chk.altTwoWay"), AutoSize = true, Checked = true, Name = "altTwoWay" };
        private Button _bAltAdd, _bAltDel, _bAltUp;

        private Session S { get { return AppState.Session; } }

        // Switching the category away from Standard forces 0; switching back restores the
        // company rate if the field reads zero.
        private void OnTaxCatChanged()
        {
            // Show selects the tax category while _syncing is set, so loading an item never
            // overwrites its stored VAT rate; Show sets the Enabled state itself.
            if (_syncing) return;
            string cat = Ui.StrVal(_taxCat) ?? "S";
            if (cat != "S") _vat.Text = "0";
            else
            {
                decimal r;
                // Text that does not parse counts as zero here, so switching back to Standard puts
                // the company rate into a field that held garbage.
                try { r = Ui.ParseDec(_vat.Text); } catch (BusinessException) { r = 0; }
                if (r == 0) _vat.Text = S.Company.VatRate.ToString("0.##");
            }
            _vat.Enabled = cat == "S";
            // Both derived figures depend on the rate, e.g. Z sets the rate to 0 and a price of
            // 100 then shows 100.00 inclusive.
            SyncPrice(false); SyncCost();
        }

        // free text that suggests the values already used
        private static ComboBox SuggestCombo()
        {
            // AutoCompleteSource.ListItems suggests only from the Items collection, which Reload
            // fills with the values the service reports as already used.
            return new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems, Margin = new Padding(3), Anchor = AnchorStyles.Left | AnchorStyles.Right };
        }

        public ItemsForm()
        {
            // The view right is demanded before anything is built, so a user without it never gets
            // a half-built window.
            Ui.Prepare(this, "frm.items"); S.Demand("items.view");

            _list.Columns.Add(Ui.Col("code", "col.code", 0.8f, ColKind.Text));
            _list.Columns.Add(Ui.Col("name", "col.name", 2.6f));
            _list.Columns.Add(Ui.Col("price", "col.salePrice", 1, ColKind.Money));
            _list.Columns.Add(Ui.Col("qty", "col.onHand", 0.9f, ColKind.Qty));
            // Only rows carrying an Item in Tag are shown, and nothing is shown while the form is
            // disposing, when selection changes come from tearing the grid down.
            _list.SelectionChanged += (s, e) => { int r = Ui.SelectedRow(_list); if (r >= 0 && _list.Rows[r].Tag != null && !Disposing) Show((Item)_list.Rows[r].Tag); };
            var menu = new ContextMenuStrip();
            menu.Items.Add(L.T("mnu.itemCard"), null, (s, e) => Card());
            menu.Items.Add(L.T("btn.delete"), null, (s, e) => Delete());
            _list.ContextMenuStrip = menu;

            var side = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Name = "sectionBar" };
            var brows = new[] { Ui.Btn("btn.sectionMain", (s, e) => AddSection(false)), Ui.Btn("btn.sectionSub", (s, e) => AddSection(true)), Ui.Btn("btn.sectionRename", (s, e) => RenameSection()),
                                Ui.Btn("btn.sectionDelete", (s, e) => DeleteSection()), Ui.Btn("btn.moveItem", (s, e) => MoveItem()) };
            // The section buttons are still placed for users without the edit right, but stay
            // disabled.
            foreach (Button c in brows) { c.Enabled = S.Can("items.edit"); side.Controls.Add(c); }
            _cats.AfterSelect += (s, e) => Filter();
            _search.TextChanged += (s, e) => Filter();
            _price.Leave += (s, e) => SyncPrice(false);
            _priceInc.Leave += (s, e) => SyncPrice(true);
            _vat.Leave += (s, e) => { SyncPrice(false); SyncCost(); };
            // the VAT-inclusive cost shows next to the cost; never touches the saved value
            _stdCost.Name = "stdCost";
            _stdCost.TextChanged += (s, e) => SyncCost();
            // a new item's code follows the chosen category unless the site typed its own code
            _cat.SelectionChangeCommitted += (s, e) => { if (_cur != null && _cur.Id == 0 && _autoCode) Ui.Run(() => { _code.Text = new ItemSections(S).NextItemCode(Ui.IntVal(_cat)); }); };
            // Only typing while the box has focus counts; Show and the category handler set the
            // text in code, so they leave the automatic code on.
            _code.TextChanged += (s, e) => { if (_code.Focused) _autoCode = false; };
            Ui.Fill(_type, new[] { new Ui.Opt("S", L.T("itype.S")), new Ui.Opt("V", L.T("itype.V")) }, false);

            // the units grid is editable in place: pick a unit from the list, set factor /
            // barcode / price, add or remove rows — never a separate dialog. TAB between cells.
            Ui.StyleGrid(_units);
            _units.AllowUserToAddRows = true;
            _units.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _units.Dock = DockStyle.Fill;
            var uc = new DataGridViewComboBoxColumn { Name = "unit", HeaderText = L.T("col.unit"), FillWeight = 120,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton, FlatStyle = FlatStyle.Flat };
            _units.Columns.Add(uc);
            _units.Columns.Add(Ui.Col("factor", "col.factor", 0.8f, ColKind.Qty, false));
            _units.Columns.Add(Ui.Col("barcode", "col.barcode", 1.4f, ColKind.Text, false));
            _units.Columns.Add(Ui.Col("uprice", "col.salePrice", 1, ColKind.Money, false));
            // Adds uprice2 to uprice5 for price levels 2 to 5, with headers col.priceL2 to
            // col.priceL5; Save reads those columns by these names.
            for (int i = 2; i <= 5; i++) _units.Columns.Add(Ui.Col("uprice" + i, "col.priceL" + i, 1, ColKind.Money, false));
            _units.DataError += (s, e) => e.ThrowException = false;   // a half-typed number is being corrected, not broken
            _canCost = S.Can("view.cost"); _canPurchase = S.Can("view.purchasePrice"); _canLevels = S.Can("view.levelPrices");
            // The level columns are hidden rather than removed, so Save can still read them by
            // name.
            if (!_canLevels) for (int i = 2; i <= 5; i++) _units.Columns["uprice" + i].Visible = false;
            if (!_canCost) _stdCost.ReadOnly = true;

            _stock.Columns.Add(Ui.Col("wh", "col.warehouse", 2, ColKind.Text));
            _stock.Columns.Add(Ui.Col("q", "col.onHand", 1, ColKind.Qty));

            // Fields grouped on one screen, not one undifferentiated column
            var g = Ui.Form2(2);
            Ui.Add(g, "lbl.code", _code); Ui.Add(g, "lbl.category", _cat);
            Ui.Add(g, "lbl.nameAr", _nameAr); Ui.Add(g, "lbl.nameEn", _nameEn);
            Ui.Add(g, "lbl.itemType", _type); Ui.Add(g, "lbl.baseUnit", _unit);
            Ui.Add(g, "lbl.salePrice", _price); Ui.Add(g, "lbl.vatRate", _vat);
            // the tax category: anything but Standard pins the rate to 0
            Ui.Fill(_taxCat, new[] { "S", "Z", "E" }.Select(c => new Ui.Opt(c, L.T("taxcat." + c))), false);
            Ui.Add(g, "lbl.taxCategory", _taxCat);
            g.Controls.Add(new Label());
            g.Controls.Add(new Label());
            // Attached after the list is filled, so filling it does not run OnTaxCatChanged
            // against an empty editor.
            _taxCat.SelectedIndexChanged += (s, e) => OnTaxCatChanged();
            Ui.Add(g, "lbl.salePriceInc", _priceInc); Ui.Add(g, "lbl.minSalePrice", _minPrice); Ui.Add(g, "lbl.stdCost", _stdCost);
            g.Controls.Add(Ui.Lbl("lbl.stdCostInc")); g.Controls.Add(_stdCostInc);
            Ui.Add(g, "lbl.minQty", _min); Ui.Add(g, "lbl.maxQty", _max);
            g.Controls.Add(Ui.Lbl("lbl.avgCost")); g.Controls.Add(_cost);
            g.Controls.Add(Ui.Lbl("lbl.lastPurchase")); g.Controls.Add(_last);
            Ui.Add(g, "lbl.notes", _notes);
            g.Controls.Add(new Label()); g.Controls.Add(_active);             // a discontinued item stays on file
            g.Controls.Add(new Label()); g.Controls.Add(_trackExp);

            var grpUnits = new GroupBox { Text = L.T("lbl.units"), Dock = DockStyle.Fill, Padding = new Padding(6) };
            grpUnits.Controls.Add(_units);
            var grpStock = new GroupBox { Text = L.T("lbl.onHand"), Dock = DockStyle.Fill, Padding = new Padding(6) };
            grpStock.Controls.Add(_stock);
            var lower = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            lower.Controls.Add(grpUnits, 0, 0); lower.Controls.Add(grpStock, 1, 0);
            var left = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, AutoScroll = true };
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize)); left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.Controls.Add(g, 0, 0); left.Controls.Add(lower, 0, 1);

            bool can = S.Can("items.edit");

            // The extra fields sites keep wanting — a second tab, so the main
            // screen stays usable
            var more = Ui.Form2(1);  // one column
            more.Name = "moreFields";
            Ui.Add(more, "lbl.shelfLocation", _location);
            Ui.Add(more, "lbl.manufacturer", _maker);
            Ui.Add(more, "lbl.origin", _origin);
            Ui.Add(more, "lbl.warranty", _warranty);
            Ui.Add(more, "lbl.weightKg", _weight);
            Ui.Add(more, "lbl.itemDiscount", _discPct);
            Ui.Section(more, "col.offer");
            Ui.Add(more, "lbl.offerQty", _offerQty);
            Ui.Add(more, "lbl.offerPrice", _offerPrice);
            more.Controls.Add(new Label()); more.Controls.Add(_offerDated);
            Ui.Add(more, "lbl.offerFrom", _offerFrom);
            Ui.Add(more, "lbl.offerTo", _offerTo);
            var hint = new Label { Text = L.T("lbl.offerHint"), AutoSize = true, MaximumSize = new Size(Ui.Px(640), 0), ForeColor = Color.DimGray, Margin = new Padding(6), Name = "offerHint" };
            more.Controls.Add(hint); more.SetColumnSpan(hint, 2);
            // The dates count only while this box is ticked; Save stores null for both otherwise.
            _offerDated.CheckedChanged += (s, e) => { _offerFrom.Enabled = _offerTo.Enabled = _offerDated.Checked; };

            // Picture and alternatives on the second tab, editable in place
            var grpPic = new GroupBox { Text = L.T("lbl.picture"), Dock = DockStyle.Top, Height = 330, Padding = new Padding(6), Name = "pictureBox" };
            var picBtns = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            _bPic = Ui.Btn("btn.pictureSet", (s, e) => PickPicture());
            _bPicDel = Ui.Btn("btn.pictureRemove", (s, e) => RemovePicture());
            // The picture buttons depend only on the edit right here; ShowPicture later narrows
            // the remove button to items that really have a picture.
            _bPic.Enabled = _bPicDel.Enabled = can;
            picBtns.Controls.Add(_bPic); picBtns.Controls.Add(_bPicDel);
            _pic.Dock = DockStyle.Fill;
            grpPic.Controls.Add(_pic); grpPic.Controls.Add(picBtns);

            _alts.Name = "alternatives"; _alts.Dock = DockStyle.Fill;
            _alts.Columns.Add(Ui.Col("code", "col.code", 0.8f));
            _alts.Columns.Add(Ui.Col("name", "col.name", 2.4f, ColKind.Text));
            var grpAlt = new GroupBox { Text = L.T("lbl.alternatives"), Dock = DockStyle.Top, Height = 260, Padding = new Padding(6), Name = "alternativesBox" };
            var altBtns = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true };
            _bAltAdd = Ui.Btn("btn.altAdd", (s, e) => AddAlternative());
            _bAltDel = Ui.Btn("btn.altRemove", (s, e) => RemoveAlternative());
            _bAltUp = Ui.Btn("btn.altUp", (s, e) => MoveAlternativeUp());
            _bAltAdd.Enabled = _bAltDel.Enabled = _bAltUp.Enabled = _altTwoWay.Enabled = can;
            altBtns.Controls.AddRange(new Control[] { _bAltAdd, _bAltDel, _bAltUp, _altTwoWay });
            var altHint = new Label { Text = L.T("lbl.altHint"), Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(Ui.Px(640), 0), ForeColor = Color.DimGray, Padding = new Padding(0, 0, 0, 4), Name = "altHint" };
            grpAlt.Controls.Add(_alts); grpAlt.Controls.Add(altHint); grpAlt.Controls.Add(altBtns);

            var extra = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            extra.Controls.Add(grpPic); extra.Controls.Add(grpAlt); extra.Controls.Add(more);
            var tabMain = new TabPage(L.T("lbl.tabItemMain")) { Name = "tabMain" };
            tabMain.Controls.Add(left);
            var tabMore = new TabPage(L.T("lbl.tabItemMore")) { Name = "tabMore" };
            tabMore.Controls.Add(extra);
            _tabs.TabPages.Add(tabMain);
            _tabs.TabPages.Add(tabMore);
            // The tab strip follows the Arabic setting and lays itself out right to left when it
            // is on.
            _tabs.RightToLeftLayout = L.Arabic;
            _tabs.RightToLeft = L.Arabic ? RightToLeft.Yes : RightToLeft.No;

            var bar = Ui.Bar(DockStyle.Bottom);
            var bNew = Ui.Btn("btn.newItemF12", (s, e) => New()); bNew.Enabled = can;
            var bSave = Ui.Btn("btn.saveF9", (s, e) => Save()); bSave.Enabled = can;
            var bDel = Ui.Btn("btn.delete", (s, e) => Delete()); bDel.Enabled = can;
            var bPch = Ui.Btn("mnu.priceChange", (s, e) => PriceChange()); bPch.Enabled = can;
            bar.Controls.AddRange(new Control[] { bNew, bSave, bDel, Ui.Btn("mnu.itemCard", (s, e) => Card()), Ui.Btn("btn.printLabels", (s, e) => Ui.Run(PrintLabels)), Ui.Btn("btn.autoBarcodes", (s, e) => AutoBarcodes()), bPch,
                Ui.Btn("btn.refresh", (s, e) => Reload(_cur == null ? 0 : _cur.Id)), _count, Ui.Btn("btn.close", (s, e) => Close()) });
            // each edition module may extend the card and its button bar
            foreach (AppEditionModule ed in AppEditionRegistry.Modules) ed.ExtendItemCard(this, g, bar);

            // searchable item list grouped by the categories/brands the site sets up
            var top = Ui.Bar(DockStyle.Top);
            top.Controls.Add(Ui.Lbl("lbl.search")); top.Controls.Add(_search);
            var leftSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            leftSplit.Panel1.Controls.Add(_cats); leftSplit.Panel1.Controls.Add(side);
            leftSplit.Panel2.Controls.Add(_list);
            var split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(leftSplit); split.Panel1.Controls.Add(top);
            split.Panel2.Controls.Add(_tabs);
            // the dividers are set once the window is shown: the list side keeps at least 320px,
            // the tree a third of its panel, at least 170px
            Ui.SplitWhenShown(this, split, () => Math.Max(320, split.Width * 2 / 5));
            // E.g. a panel 600px high gives 200, and one 450px high gives 150, so 170 is used.
            Ui.SplitWhenShown(this, leftSplit, () => Math.Max(170, leftSplit.Height / 3));

            // The fill split is added first so that it is laid out after the bar and header and
            // takes the space they leave.
            Controls.Add(split); Controls.Add(bar); Controls.Add(Ui.Header(L.T("frm.items")));

            KeyDown += (s, e) =>
            {
                // F9 and F12 do nothing without the edit right, the same rule as the Save and New
                // buttons.
                if (e.KeyCode == Keys.F9 && can) { Save(); e.Handled = true; }
                if (e.KeyCode == Keys.F12 && can) { New(); e.Handled = true; }
                // While a units cell is being edited, Escape is left to cancel that edit instead
                // of closing the window.
                if (e.KeyCode == Keys.Escape && !_units.IsCurrentCellInEditMode) Close();
            };
            // _selectOnLoad is 0 unless SelectItem ran before the window had a handle; 0 means the
            // first row is taken.
            Load += (s, e) => Reload(_selectOnLoad);
            // the picture's bitmap is ours to drop when the window closes
            FormClosed += (s, e) => { Image b = _pic.Image; _pic.Image = null; if (b != null) b.Dispose(); };
        }

        /// <summary>Show this register already on this item — used by Item Movement's double click
        /// so it never opens a second, identical Items window.</summary>
        private int _selectOnLoad;
        /// <summary>
        /// Before the window exists the id is only remembered for the Load handler; afterwards the
        /// list is reloaded and positioned on it straight away.
        /// </summary>
        public void SelectItem(int itemId)
        {
            if (!IsHandleCreated || _items == null) { _selectOnLoad = itemId; return; }
            if (!_list.Rows.Cast<DataGridViewRow>().Any(r => ((Item)r.Tag).Id == itemId))
            {
                // it is filtered out by the search box or the category node — clear them so it shows
                _search.Text = "";
                // Node 0 is the root "all items" node, whose Tag is null, so Filter then applies
                // no section restriction.
                if (_cats.Nodes.Count > 0) _cats.SelectedNode = _cats.Nodes[0];
            }
            Reload(itemId);
        }

        /// <summary>
        /// Reloads everything from the services and then shows the item with the given id; 0 or an
        /// id not in the list falls back to the first row.
        /// </summary>
        private void Reload(int select)
        {
            var m = new MasterService(S);
            // Units and sections are read before the item list, because the combos, the tree and
            // the units grid column are all built from them.
            _unitList = m.Units(); _sections = new ItemSections(S).All();
            Ui.Fill(_unit, _unitList.Select(u => new Ui.Opt(u.Id, u.Name(L.Arabic))), false);
            // Categories are listed by their full path text, in ordinal order, so each subsection
            // follows its parent.
            Ui.Fill(_cat, _sections.Select(c => new Ui.Opt(c.Id, ItemSections.PathOf(_sections, c.Id, L.Arabic)))
                                   .OrderBy(o => o.Text, StringComparer.Ordinal), true);

            // units grid: pick by name; the factor / barcode / per-unit prices are free text
            var uc = (DataGridViewComboBoxColumn)_units.Columns["unit"];
            // The combo column's choices must be in place before Show adds rows, since each row's
            // unit cell holds one of these names.
            uc.Items.Clear();
            foreach (var u in _unitList) uc.Items.Add(u.Name(L.Arabic));

            // Suggest the values already used for these fields
            var ms = new ItemService(S);
            foreach (var hc in new[] { new { C = _maker, F = "Manufacturer" }, new { C = _origin, F = "Origin" }, new { C = _warranty, F = "Warranty" } })
            { hc.C.Items.Clear(); foreach (string v in ms.UsedValues(hc.F)) hc.C.Items.Add(v); }

            _items = ms.List(false);
            // The section already selected is kept by its id; BuildTree falls back to the root
            // when that section no longer exists.
            BuildTree(_cats.SelectedNode == null ? (int?)null : _cats.SelectedNode.Tag as int?);
            Filter();

            DataGridViewRow pick = null;
            // With no match, for example after a delete, the first row is taken.
            foreach (DataGridViewRow r in _list.Rows) if (((Item)r.Tag).Id == select) pick = r;
            if (pick == null && _list.Rows.Count > 0) pick = _list.Rows[0];
            if (pick != null) { _list.CurrentCell = pick.Cells[0]; Show((Item)pick.Tag); }
            // The New call comes last so the blank item is not replaced by the row selection
            // above.
            if (_items.Count == 0) New(); // a blank site opens straight onto a new item
        }

        private void Filter()
        {
            // a section shows its whole subtree; the search matches code, names and barcodes
            string q = _search.Text.Trim();
            int? cat = _cats.SelectedNode == null ? (int?)null : _cats.SelectedNode.Tag as int?;
            // With the root or no node selected, the set is null and no section filter applies.
            HashSet<int> inTree = cat.HasValue ? new ItemSections(S).WithDescendants(cat.Value) : null;
            // One grouped query per filtering gives on-hand for every item at once; items with no
            // stock moves are missing from the dictionary and show 0.
            var onHand = S.Db.Query("SELECT ItemId, SUM(QtyIn-QtyOut) AS Q FROM StockMoves GROUP BY ItemId",
                r => new { I = Db.I(r, "ItemId"), Q = Db.D(r, "Q") }).ToDictionary(x => x.I, x => x.Q);
            _list.Rows.Clear();
            int shown = 0;
            foreach (Item it in _items)
            {
                // Items without a category appear only under the root node, never under a section.
                if (inTree != null && (!it.CategoryId.HasValue || !inTree.Contains(it.CategoryId.Value))) continue;
                // One text of code, both names and every unit barcode is searched,
                // case-insensitive, so typing part of a barcode finds the item.
                if (q != "" && (it.Code + " " + it.NameAr + " " + it.NameEn + " " + string.Join(" ", it.Units.Select(u => u.Barcode))).IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                int row = _list.Rows.Add(it.Code, it.Name(L.Arabic), it.SalePrice,
                    onHand.ContainsKey(it.Id) ? onHand[it.Id] : 0m);
                _list.Rows[row].Tag = it;
                shown++;
                // status colours: grey = not for sale, red = below minimum — same palette as reports
                if (!it.IsActive) _list.Rows[row].DefaultCellStyle.ForeColor = Color.Gray;
                else if (it.IsStock && it.MinQty > 0 && onHand.ContainsKey(it.Id) && onHand[it.Id] < it.MinQty)
                    _list.Rows[row].DefaultCellStyle.ForeColor = Ui.Warn;
            }
            // The count is of rows shown after both filters, not of all items.
            _count.Text = L.T("lbl.count") + ": " + shown;
        }

        private void AutoBarcodes()
        {
            if (!Ui.Confirm(L.T("msg.autoBarcodesConfirm"))) return;
            // The service returns how many barcodes it assigned; that number goes into the message
            // before the list is reloaded so the new barcodes become searchable.
            Ui.Run(() => { int n = new ItemService(S).AssignMissingBarcodes();
                Ui.Info(L.T("msg.autoBarcodesDone", n)); Reload(_cur == null ? 0 : _cur.Id); });
        }

        private void PrintLabels()
        {
            S.Demand("items.print");
            var mw = MdiParent as MainForm;
            // Inside the main window the labels form is requested under the key "labels" with a
            // factory; outside it a standalone form is created and shown.
            var lf = (mw != null ? (LabelPrintForm)mw.Open("labels", () => new LabelPrintForm()) : new LabelPrintForm());
            if (mw == null) lf.Show();
            // An unsaved item is not added, and a saved one is added with quantity 1.
            if (_cur != null && _cur.Id > 0) lf.AddItem(_cur.Id, 1);
        }

        /// <summary>
        /// Copies the item into every control, then rebuilds the derived figures, the units grid
        /// and the per-warehouse stock; it does not reread the item itself from the database.
        /// </summary>
        private void Show(Item it)
        {
            _cur = it;
            _syncing = true;
            _code.Text = it.Code; _nameAr.Text = it.NameAr; _nameEn.Text = it.NameEn; _notes.Text = it.Notes;
            Ui.Select(_cat, it.CategoryId);
            // A base unit of 0 selects the first unit in the list, the same default that New uses.
            Ui.Select(_unit, it.BaseUnitId == 0 && _unitList.Count > 0 ? _unitList[0].Id : it.BaseUnitId);
            Ui.Select(_type, it.ItemType);
            _vat.Text = it.VatRate.ToString("0.##"); _price.Text = it.SalePrice.ToString("0.####");
            _minPrice.Text = it.MinSalePrice.ToString("0.####");
            _min.Text = it.MinQty.ToString("0.##");
            _max.Text = it.MaxQty.ToString("0.##");
            _active.Checked = it.IsActive; _trackExp.Checked = it.TrackExpiry;
            // Modules see the item while _syncing is still set, so their field changes do not
            // trigger the price recalculation.
            foreach (AppEditionModule ed in AppEditionRegistry.Modules) ed.ItemLoaded(this, it);
            // cost is hidden per role
            _stdCost.Text = _canCost ? it.StdCost.ToString("0.####") : "";
            _autoCode = it.Id == 0;
            _cost.Text = _canCost ? Money.F(it.AvgCost) : Hidden;
            _last.Text = _canPurchase ? Money.F(it.LastPurchasePrice) : Hidden;
            _location.Text = it.ShelfLocation; _maker.Text = it.Manufacturer;
            _origin.Text = it.Origin; _warranty.Text = it.Warranty;
            // Zero values in the optional fields show as empty boxes rather than "0".
            _weight.Text = it.Weight == 0 ? "" : it.Weight.ToString("0.####");
            // a stored "O" category gets its own selectable row while such an item is shown,
            // so the editor never reads empty; the row is dropped again for any other item
            Ui.Opt unknown = _taxCat.Items.Cast<Ui.Opt>().FirstOrDefault(o => Equals(o.Value, "O"));
            // An "O" row left over from a previous item is removed before the next item is shown.
            if (unknown != null && it.TaxCategory != "O") _taxCat.Items.Remove(unknown);
            if (it.TaxCategory == "O")
            {
                if (!_taxCat.Items.Cast<Ui.Opt>().Any(o => Equals(o.Value, "O")))
                    _taxCat.Items.Add(new Ui.Opt("O", L.T("taxcat.O")));
            }
            // Any category TaxCat.Valid rejects is shown as Standard.
            Ui.Select(_taxCat, TaxCat.Valid(it.TaxCategory) ? it.TaxCategory : "S");
            _vat.Enabled = Ui.StrVal(_taxCat) == "S";
            _discPct.Text = it.DiscountPct == 0 ? "" : it.DiscountPct.ToString("0.##");
            _offerQty.Text = it.OfferQty == 0 ? "" : it.OfferQty.ToString("0.####");
            _offerPrice.Text = it.OfferPrice == 0 ? "" : it.OfferPrice.ToString("0.####");
            _offerDated.Checked = it.OfferFrom.HasValue || it.OfferTo.HasValue;
            _offerFrom.Enabled = _offerTo.Enabled = _offerDated.Checked;
            _offerFrom.Value = it.OfferFrom ?? DateTime.Today;
            // With no dates the range starts today and ends a month later; with only a start, the
            // end is one month after that start.
            _offerTo.Value = it.OfferTo ?? (it.OfferFrom ?? DateTime.Today).AddMonths(1);
            ShowPicture();
            ShowAlternatives();
            _syncing = false;
            // Run after _syncing is cleared, because SyncPrice returns at once while it is set.
            SyncPrice(false); SyncCost();
            _units.Rows.Clear();
            foreach (var u in it.Units)
            {
                // A stored unit not found in the unit list shows an empty name, and Save then
                // drops that row because no unit matches it.
                var unit = _unitList.FirstOrDefault(x => x.Id == u.UnitId);
                // _units rows are built fresh on every show, so widening the unit price
                // block to five levels cannot leak columns between two open items
                if (_canLevels)
                    _units.Rows.Add(unit == null ? "" : unit.Name(L.Arabic), u.Factor, u.Barcode,
                        u.SalePrice, u.Price2, u.Price3, u.Price4, u.Price5);
                else
                    _units.Rows.Add(unit == null ? "" : unit.Name(L.Arabic), u.Factor, u.Barcode,
                        u.SalePrice);
            }
            // on hand per warehouse
            _stock.Rows.Clear();
            // A new item has no stock, so its warehouse grid stays empty.
            if (it.Id > 0)
                foreach (var w in new MasterService(S).Warehouses())
                {
                    // One service call per warehouse; only warehouses with a non-zero balance get
                    // a row, which lets negative stock show.
                    decimal q = new InventoryService(S).OnHand(it.Id, w.Id);   // empty warehouses are left out
                    if (q != 0) _stock.Rows.Add(w.Name(L.Arabic), q);
                }
        }

        private void SyncPrice(bool fromInclusive)
        {
            // Setting the flag also stops OnTaxCatChanged and any nested sync while the opposite
            // field is being written.
            if (_syncing) return; _syncing = true;
            try
            {
                decimal vat = Ui.ParseDec(_vat.Text);
                // E.g. 115 inclusive at VAT 15 gives 115 × 100 / 115 = 100 before Money.R4, shown
                // as 100.
                if (fromInclusive) _price.Text = Money.R4(Ui.ParseDec(_priceInc.Text) * 100 / (100 + vat)).ToString("0.####");
                else _priceInc.Text = Money.R2(Ui.ParseDec(_price.Text) * (100 + vat) / 100).ToString("0.00");
            }
            catch (BusinessException) { }
            finally { _syncing = false; }
        }

        private void New()
        {
            _list.ClearSelection();
            var cat = _cats.SelectedNode == null ? null : _cats.SelectedNode.Tag as int?;
            // The new code comes from the selected section; with the root selected the category is
            // null and that null is passed on.
            Show(new Item { Code = new ItemSections(S).NextItemCode(cat),
                VatRate = S.Company.VatRate, BaseUnitId = _unitList.Count > 0 ? _unitList[0].Id : 0, CategoryId = cat });
            _nameAr.Focus();
        }

        private void Save()
        {
            if (_cur == null) return;
            // Without this, a value still being typed in a units cell would not be in the grid
            // when the rows are read below.
            if (_units.IsCurrentCellInEditMode) _units.EndEdit(); // commit the cell being typed in
            Ui.Run(() =>
            {
                _cur.Code = _code.Text; _cur.NameAr = _nameAr.Text; _cur.NameEn = _nameEn.Text; _cur.Notes = _notes.Text;
                // A blank category selection gives null here, which keeps the item uncategorised.
                _cur.CategoryId = Ui.IntVal(_cat);
                _cur.BaseUnitId = Ui.IntVal(_unit) ?? 0;
                _cur.ItemType = Ui.StrVal(_type) ?? "S";
                _cur.VatRate = Ui.ParseDec(_vat.Text); _cur.SalePrice = Ui.ParseDec(_price.Text);
                // The optional fields outside the core screen
                _cur.ShelfLocation = _location.Text; _cur.Manufacturer = _maker.Text;
                _cur.Origin = _origin.Text; _cur.Warranty = _warranty.Text;
                _cur.TaxCategory = Ui.StrVal(_taxCat) ?? "S";
                _cur.Weight = Ui.ParseDec(_weight.Text);
                // The check comes after Weight is set, so it works on the parsed value.
                if (_cur.Weight < 0) throw new BusinessException(L.T("err.weightNegative"));
                // a standard-rated item at zero on a taxable company needs a deliberate confirmation
                if (_cur.TaxCategory == "S" && _cur.VatRate == 0 && S.Company.VatRate > 0 && !Ui.Confirm(L.T("msg.standardAtZero"))) return;
                _cur.DiscountPct = Ui.ParseDec(_discPct.Text);
                _cur.OfferQty = Ui.ParseDec(_offerQty.Text); _cur.OfferPrice = Ui.ParseDec(_offerPrice.Text);
                // Only the date part is kept, so the offer covers whole days.
                _cur.OfferFrom = _offerDated.Checked ? (DateTime?)_offerFrom.Value.Date : null;
                _cur.OfferTo = _offerDated.Checked ? (DateTime?)_offerTo.Value.Date : null;
                _cur.MinSalePrice = Ui.ParseDec(_minPrice.Text);
                _cur.StdCost = Ui.ParseDec(_stdCost.Text);
                _cur.MinQty = Ui.ParseDec(_min.Text);
                _cur.MaxQty = Ui.ParseDec(_max.Text);
                _cur.IsActive = _active.Checked; _cur.TrackExpiry = _trackExp.Checked;
                // Modules amend the item after all standard fields are read and before the units
                // list replaces the one on the item.
                foreach (AppEditionModule ed in AppEditionRegistry.Modules) ed.ItemSaving(this, _cur);
                var units = new List<ItemUnit>();
                // The grid's blank entry row is skipped, and rows whose unit cell holds no known
                // name are dropped.
                foreach (DataGridViewRow row in _units.Rows)
                {
                    if (row.IsNewRow) continue;
                    var uname = Convert.ToString(row.Cells["unit"].Value);
                    // Units are matched by their name in the current language, and the first unit
                    // with that name is used.
                    var unit = _unitList.FirstOrDefault(x => x.Name(L.Arabic) == uname);
                    if (unit == null) continue;
                    units.Add(new ItemUnit { UnitId = unit.Id, UnitName = uname,
                        Factor = Ui.ParseDec(Convert.ToString(row.Cells["factor"].Value)),
                        Barcode = Convert.ToString(row.Cells["barcode"].Value),
                        SalePrice = Ui.ParseDec(Convert.ToString(row.Cells["uprice"].Value)),
                        Price2 = Ui.ParseDec(Convert.ToString(row.Cells["uprice2"].Value)),
                        Price3 = Ui.ParseDec(Convert.ToString(row.Cells["uprice3"].Value)),
                        Price4 = Ui.ParseDec(Convert.ToString(row.Cells["uprice4"].Value)),
                        Price5 = Ui.ParseDec(Convert.ToString(row.Cells["uprice5"].Value)) });
                }
                _cur.Units = units;
                int id = new ItemService(S).Save(_cur);
                // Reloading on the returned id keeps a newly saved item selected under its new id.
                Reload(id);
            });
        }

        /// <summary>The standard cost plus the item's VAT rate, cent-rounded. A value that does
        /// not parse leaves the label empty instead of throwing on every keystroke.</summary>
        private void SyncCost()
        {
            // Without the cost right the label shows the Hidden mark and nothing is parsed.
            if (!_canCost) { _stdCostInc.Text = Hidden; return; }
            // E.g. a cost of 40 at VAT 15 gives 40 × 115 / 100 = 46 before Money.R2.
            try { _stdCostInc.Text = Money.F(Money.R2(Ui.ParseDec(_stdCost.Text) * (100 + Ui.ParseDec(_vat.Text)) / 100)); }
            catch (BusinessException) { _stdCostInc.Text = ""; }
        }

        // ---------------------------------------------------------------- the category/brand tree
        private void BuildTree(int? select)
        {
            _cats.BeginUpdate(); _cats.Nodes.Clear();
            // Counts are of items placed directly in each section; a parent's label does not
            // include its subsections' items.
            var counts = _items.Where(i => i.CategoryId.HasValue).GroupBy(i => i.CategoryId.Value)
                               .ToDictionary(g => g.Key, g => g.Count());
            // The root node's Tag is null, which Filter and SelectedSection read as no section.
            var root = new TreeNode(L.T("lbl.allItems") + " (" + _items.Count + ")") { Tag = null, Name = "root" };
            var map = new Dictionary<int, TreeNode>();
            foreach (var c in _sections)
                map[c.Id] = new TreeNode((string.IsNullOrEmpty(c.Code) ? "" : c.Code + " : ") + c.Name(L.Arabic) +
                    (counts.ContainsKey(c.Id) ? " (" + counts[c.Id] + ")" : "")) { Tag = c.Id, Name = "s" + c.Id };
            foreach (var c in _sections)
            {
                TreeNode p;
                // A section that names itself as parent, or whose parent is not in the list, is
                // placed under the root instead.
                if (c.ParentId.HasValue && c.ParentId.Value != c.Id && map.TryGetValue(c.ParentId.Value, out p)) p.Nodes.Add(map[c.Id]);
                else root.Nodes.Add(map[c.Id]);
            }
            _cats.Nodes.Add(root); root.Expand();
            TreeNode keep;
            // Setting SelectedNode raises AfterSelect, which runs Filter for the chosen node.
            _cats.SelectedNode = select.HasValue && map.TryGetValue(select.Value, out keep) ? keep : root;
            if (_cats.SelectedNode != null) _cats.SelectedNode.EnsureVisible();
            _cats.EndUpdate();
        }

        /// <summary>
        /// Null when nothing is selected or the root is selected, since only section nodes carry an
        /// int in Tag.
        /// </summary>
        private int? SelectedSection
        {
            get { return _cats.SelectedNode == null ? (int?)null : _cats.SelectedNode.Tag as int?; }
        }

        private void AddSection(bool sub)
        {
            // A main section always goes at the top level; a subsection goes under the section
            // selected in the tree.
            int? parent = sub ? SelectedSection : (int?)null;
            if (sub && !parent.HasValue) { Ui.Info(L.T("msg.chooseSection")); return; }
            string ar = "", en = "";
            // For a subsection, the dialog title carries the full path of the parent.
            if (!SectionDialog.Ask(this, L.T("frm.newSection") + (sub ? " — " + ItemSections.PathOf(_sections, parent, L.Arabic) : ""), ref ar, ref en)) return;
            // BuildTree and Filter run after Reload so that the new section, not the previous one,
            // ends up selected.
            Ui.Run(() => { int id = new ItemSections(S).Add(parent, ar, en); Reload(_cur == null ? 0 : _cur.Id); BuildTree(id); Filter(); });
        }

        private void RenameSection()
        {
            int? id = SelectedSection;
            if (!id.HasValue) { Ui.Info(L.T("msg.chooseSection")); return; }
            // The id comes from a tree node built from _sections, so a matching entry is expected
            // here.
            SimpleEntity sec = _sections.First(x => x.Id == id.Value);
            string ar = sec.NameAr, en = sec.NameEn;
            if (!SectionDialog.Ask(this, L.T("frm.renameSection") + " — " + sec.Code, ref ar, ref en)) return;
            Ui.Run(() => { new ItemSections(S).Rename(id.Value, ar, en); Reload(_cur == null ? 0 : _cur.Id); BuildTree(id); Filter(); });
        }

        private void DeleteSection()
        {
            int? id = SelectedSection;
            if (!id.HasValue) { Ui.Info(L.T("msg.chooseSection")); return; }
            if (!Ui.Confirm(L.T("msg.confirmDeleteSection", ItemSections.PathOf(_sections, id, L.Arabic)))) return;
            // The deleted section's id is gone after the reload, so BuildTree falls back to the
            // root.
            Ui.Run(() => { new ItemSections(S).Delete(id.Value); Reload(_cur == null ? 0 : _cur.Id); });
        }

        /// <summary>Move the item (or the selected ones) to another section.</summary>
        private void MoveItem()
        {
            // Every selected row is moved; with none selected, the current saved item is moved.
            var ids = _list.SelectedRows.Cast<DataGridViewRow>().Where(r => r.Tag is Item).Select(r => ((Item)r.Tag).Id).ToList();
            if (ids.Count == 0 && _cur != null && _cur.Id > 0) ids.Add(_cur.Id);
            if (ids.Count == 0) return;
            int? to;
            if (!SectionDialog.Pick(this, _sections, out to)) return;   // Cancel moves nothing
            // The reload selects the first moved item, and BuildTree then opens the destination
            // section; the count shown is the number the service reports.
            Ui.Run(() => { int n = new ItemSections(S).MoveItems(ids, to); Reload(ids[0]); BuildTree(to); Filter();
                Ui.Info(L.T("msg.itemsMoved", n)); });
        }

        private void Delete()
        {
            // An unsaved new item has nothing stored to delete.
            if (_cur == null || _cur.Id == 0) return;
            if (!Ui.Confirm(L.T("msg.confirmDelete", _cur.Code + " " + _cur.NameAr))) return;
            // Reload(0) lands on the first row remaining.
            Ui.Run(() => { new ItemService(S).Delete(_cur.Id); Reload(0); });
        }

        // ---------------------------------------------------------------- picture + alternatives
        private void ShowPicture()
        {
            // The old bitmap is disposed before anything else so that switching items does not
            // keep earlier images alive.
            Image b = _pic.Image; _pic.Image = null; if (b != null) b.Dispose();
            bool has = _cur != null && _cur.Id > 0;
            // Remove stays disabled unless a picture is actually loaded below.
            _bPicDel.Enabled = false;
            if (!has) return;
            byte[] raw = new ItemImageService(S).Get(_cur.Id);
            if (raw == null) return;
            // a corrupt blob throws inside Image.FromStream, not inside the service;
            // a broken picture just leaves the box empty
            try
            {
                using (var ms = new MemoryStream(raw))
                using (var src = Image.FromStream(ms)) _pic.Image = new Bitmap(src);   // detached, owned by the control
            }
            catch (Exception) { return; }
            // Only reached once a picture has loaded, and only with the edit right.
            _bPicDel.Enabled = S.Can("items.edit");
        }

        /// <summary>
        /// Stores given image bytes as the current item's picture; the item must already be saved.
        /// </summary>
        public void SetPicture(byte[] raw)
        {
            if (_cur == null || _cur.Id == 0) { Ui.Info(L.T("msg.saveItemFirst")); return; }
            Ui.Run(() =>
            {
                // The bytes go through ImageKit.Shrink before being stored, and ShowPicture then
                // reads back what was stored.
                byte[] jpg = ImageKit.Shrink(raw, 600, 307200);   // shrunk before it is stored
                new ItemImageService(S).Set(_cur.Id, jpg); ShowPicture();
            });
        }

        private void ShowAlternatives()
        {
            _alts.Rows.Clear();
            if (_cur == null || _cur.Id == 0) return;
            // The order of ids from the service is the order of the rows, and MoveAlternativeUp
            // relies on it.
            foreach (int id in new ItemAlternativeService(S).Ids(_cur.Id))
            {
                // The loaded item list is tried first; the service is asked only for ids not in
                // it, and ids it cannot find are skipped.
                Item a = null; if (_items != null) a = _items.FirstOrDefault(x => x.Id == id);
                if (a == null) a = new ItemService(S).Get(id);
                if (a == null) continue;
                int row = _alts.Rows.Add(a.Code, a.Name(L.Arabic));
                // The id in Tag is what remove, move up and reselection use, not the displayed
                // code.
                _alts.Rows[row].Tag = id;
                if (!a.IsActive) _alts.Rows[row].DefaultCellStyle.ForeColor = Color.Gray;
            }
        }

        /// <summary>
        /// Read fresh from the service each time, so every change starts from the stored list and
        /// not from the grid.
        /// </summary>
        private List<int> AlternativeIds() { return new ItemAlternativeService(S).Ids(_cur.Id); }

        private void SaveAlternatives(List<int> ids, int select)
        {
            // The whole list is saved at once, with the two-way box passed along; the row whose id
            // equals select is then made current again.
            Ui.Run(() => { new ItemAlternativeService(S).Save(_cur.Id, ids, _altTwoWay.Checked);
                ShowAlternatives(); foreach (DataGridViewRow r in _alts.Rows) if (r.Tag is int && (int)r.Tag == select) _alts.CurrentCell = r.Cells[0]; });
        }

        private void AddAlternative()
        {
            if (_cur == null || _cur.Id == 0) { Ui.Info(L.T("msg.altSaveFirst")); return; }
            var have = AlternativeIds();
            // Candidates are active items other than this one that are not linked already, so a
            // duplicate cannot be picked.
            var rows = (_items ?? new List<Item>()).Where(x => x.IsActive && x.Id != _cur.Id && !have.Contains(x.Id))
                       .Select(x => new object[] { x.Id, x.Code, x.Name(L.Arabic), x.SalePrice }).ToList();
            int pick = LookupDialog.Pick(this, L.T("btn.altAdd") + " — " + _cur.Name(L.Arabic),
                new[] { "col.code", "col.name", "col.salePrice" }, new[] { ColKind.Text, ColKind.Text, ColKind.Money }, rows, "");
            // A result of zero or less is treated as nothing picked.
            if (pick <= 0) return;
            have.Add(pick); SaveAlternatives(have, pick);
        }

        private void RemoveAlternative()
        {
            int r = Ui.SelectedRow(_alts);
            if (_cur == null || r < 0 || !(_alts.Rows[r].Tag is int)) return;
            // Passing 0 means no row is reselected after the save.
            var have = AlternativeIds(); have.Remove((int)_alts.Rows[r].Tag); SaveAlternatives(have, 0);
        }

        private void MoveAlternativeUp()
        {
            int r = Ui.SelectedRow(_alts);
            // The first row cannot move up.
            if (_cur == null || r <= 0) return;
            if (!(_alts.Rows[r].Tag is int)) return;
            int id = (int)_alts.Rows[r].Tag;
            var have = AlternativeIds();
            int i = have.IndexOf(id);
            // When the stored list has the id first or not at all, the grid is just redrawn from
            // the service.
            if (i <= 0) { ShowAlternatives(); return; }     // already first — just redraw
            // E.g. [7, 9, 4] with 4 selected becomes [7, 4, 9].
            have.RemoveAt(i); have.Insert(i - 1, id);
            SaveAlternatives(have, id);
        }

        private void PickPicture()
        {
            if (_cur == null || _cur.Id == 0) { Ui.Info(L.T("msg.saveItemFirst")); return; }
            using (var dlg = new OpenFileDialog { Filter = L.T("flt.images") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif" })
              if (dlg.ShowDialog(this) == DialogResult.OK)
              {
                  string file = dlg.FileName; byte[] raw = null;
                  // The limit is 15 × 1024 × 1024 = 15,728,640 bytes and is checked before
                  // reading; raw is set only when the read completes.
                  Ui.Run(() => { if (new FileInfo(file).Length > 15L * 1024 * 1024) throw new BusinessException(L.T("err.imageTooBig", 40, 15)); raw = File.ReadAllBytes(file); });
                  if (raw != null) SetPicture(raw);
              }
        }

        private void RemovePicture()
        {
            if (_cur == null || _cur.Id == 0 || !Ui.Confirm(L.T("msg.pictureRemove"))) return;
            // The box is redrawn from the service afterwards, which also disables the remove
            // button again.
            Ui.Run(() => { new ItemImageService(S).Remove(_cur.Id); ShowPicture(); });
        }

        private void PriceChange()
        {
            var ids = _list.SelectedRows.Cast<DataGridViewRow>().Where(r => r.Tag is Item).Select(r => ((Item)r.Tag).Id).ToList();
            // The selected item ids and the selected section both go to the dialog; either may be
            // empty.
            using (var f = new PriceChangeForm(ids, SelectedSection)) f.ShowDialog(this);
            // The list is reloaded however the dialog was closed, because prices may have changed.
            Reload(_cur == null ? 0 : _cur.Id);
        }

        /// <summary>Reloads the whole register from the database — its own reload path, never recursion.</summary>
        public void RefreshAll() { Reload(_cur == null ? 0 : _cur.Id); }

        /// <summary>The item on screen, so another window can be seeded with it without re-picking.</summary>
        public Item CurrentItem { get { return _cur; } }

        private void Card()
        {
            if (_cur == null || _cur.Id == 0) return;
            var mw = MdiParent as MainForm;
            // The card opens only inside the main window; in a standalone window this does
            // nothing.
            if (mw != null) mw.Report(ReportDefs.ItemCard, rf => rf.SetItem(_cur.Id));
        }
    }
}
