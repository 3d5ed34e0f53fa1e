/*
 * Builds and runs a modal card for editing one customer or one supplier; the "C" or "S" code
 * passed at construction fixes which. The constructor creates and lays out every input, fills the
 * pick lists from fixed codes, price bases and database queries, wires change tracking, and leaves
 * loading the record to the Load event. Show copies a Party into the controls under a _loading
 * guard, Read copies the controls back onto that same Party, and Save hands it to PartyService,
 * then either closes with OK or starts a fresh record. Navigation steps through an id list
 * supplied by the caller, and a dirty flag guards both navigation and closing against losing
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    // Customer/Supplier card: identity, contact, Saudi tax/ID/address, sales rep, payment terms,
    // and navigation between records.
    public sealed class PartyCardForm : Form
    {
        /// <summary>
        /// Read on every use rather than cached, so the form always works against AppState's
        /// current session.
        /// </summary>
        private Session S { get { return AppState.Session; } }
        private readonly string _kind;          // C Customer, S Supplier
        /// <summary>
        /// Any kind other than "C" is treated as a supplier throughout the form.
        /// </summary>
        private bool IsC { get { return _kind == "C"; } }
        /// <summary>
        /// Id returned by the last successful save. It stays 0 until a save succeeds, and after
        /// Save and New it holds the record just saved, not the blank one on screen.
        /// </summary>
        public int SavedId { get; private set; }

        private readonly TextBox _accNo, _code, _nameAr, _nameEn, _currency, _phone, _mobile, _email, _web, _vat, _cr, _idNo, _gln, _iban,
            _country, _region, _city, _district, _street, _bldg, _addNo, _postal, _addr,
            _limit, _overdue, _days, _disc, _notes;
        private readonly ComboBox _type, _category, _idType, _salesUser, _basis, _rep;
        /// <summary>
        /// Customers only: this list backs both the combo items and the name/id lookups in RepName
        /// and RepIdOf. For suppliers it stays empty.
        /// </summary>
        private List<SalesRep> _reps = new List<SalesRep>();
        private readonly CheckBox _blocked, _taxCustomer;
        private readonly Label _err;
        private readonly Button _save, _saveNew;
        private readonly Button _first, _prev, _next, _last;
        /// <summary>
        /// Ordered record ids the navigation buttons step through. When the caller passes none the
        /// list is empty, and all four buttons end up disabled.
        /// </summary>
        private readonly List<int> _nav;
        /// <summary>
        /// The record on screen. Read writes edits straight onto this instance, so Show must have
        /// set it before any save.
        /// </summary>
        private Party _cur;
        /// <summary>
        /// _dirty marks unsaved edits. _loading suppresses change handling while Show fills the
        /// controls, so loading never counts as an edit.
        /// </summary>
        private bool _dirty, _loading;

        /// <summary>
        /// A positive id loads that record; any other id starts a new record named initialName. ids
        /// is the navigation list.
        /// </summary>
        public PartyCardForm(string kind, int id, string initialName = "", List<int> ids = null)
        {
            _kind = kind;
            _nav = ids ?? new List<int>();
            Ui.Prepare(this, kind == "C" ? "frm.customerCard" : "frm.supplierCard");
            // The parties.view permission is checked only when an id is given, so opening a blank
            // card skips this check.
            if (id != 0) AppState.Session.Demand("parties.view");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            _accNo = Ui.Txt(160);
            _code = Ui.Txt(160);
            _nameAr = Ui.Txt(260);
            _nameEn = Ui.Txt(260);
            _currency = Ui.Txt(160);
            _phone = Ui.Txt(160);
            _mobile = Ui.Txt(160);
            _email = Ui.Txt(220);
            _web = Ui.Txt(220);
            _vat = Ui.Txt(170);
            _cr = Ui.Txt(170);                       // Saudi CR or MOM licence (idType says which)
            _idNo = Ui.Txt(170);
            _gln = Ui.Txt(170);
            _iban = Ui.Txt(220);
            _country = Ui.Txt(170);
            _region = Ui.Txt(170);
            _city = Ui.Txt(170);
            _district = Ui.Txt(170);
            _street = Ui.Txt(220);
            _bldg = Ui.Txt(90);
            _addNo = Ui.Txt(90);
            _postal = Ui.Txt(90);
            _addr = Ui.Txt(260);                     // free text; the structured address is in the fields above
            _limit = Ui.Num(130);
            _overdue = Ui.Num(90);
            _days = Ui.Num(90);
            _disc = Ui.Num(90);
            _notes = Ui.Txt(260);

            _type = Ui.Combo(170);
            // An editable drop-down, so the user can type a new category as well as pick one
            // already in use.
            _category = new ComboBox { Width = 170, DropDownStyle = ComboBoxStyle.DropDown, Margin = new Padding(3) };
            _idType = Ui.Combo(200);
            _salesUser = Ui.Combo(170);
            _basis = Ui.Combo(170);
            // Editable, with autocomplete over the listed names. Read still keeps a typed name
            // that matches no rep, as free text.
            _rep = new ComboBox { Width = 170, DropDownStyle = ComboBoxStyle.DropDown, Margin = new Padding(3),
                AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
            _blocked = new CheckBox { AutoSize = true, ForeColor = Color.FromArgb(180, 0, 0) };
            _taxCustomer = new CheckBox { AutoSize = true };
            _err = new Label { AutoSize = true, ForeColor = Ui.Warn, Font = Ui.BoldFont,
                Margin = new Padding(12, 9, 8, 2), UseMnemonic = false, Visible = false, MaximumSize = new Size(420, 0) };

            // The account number is display-only; Show fills it from the linked account.
            foreach (var t in new[] { _accNo })
            {
                t.ReadOnly = true;
                t.RightToLeft = RightToLeft.No;
            }
            // Codes, Latin names, numbers and address numbers run left to right even when the form
            // is laid out right to left.
            foreach (var t in new[] { _code, _nameEn, _phone, _mobile, _email, _web, _vat, _cr, _idNo, _gln, _iban,
                                      _bldg, _addNo, _postal })
                t.RightToLeft = RightToLeft.No;
            _code.MaxLength = 20;
            _vat.MaxLength = 15;                     // ZATCA: Saudi VAT TRN is exactly 15 digits
            _bldg.MaxLength = 4;                     // ZATCA: 4-digit building / additional number
            _addNo.MaxLength = 4;
            _postal.MaxLength = 5;                   // ZATCA: 5-digit postal code
            _gln.MaxLength = 13;
            _iban.MaxLength = 34;
            _currency.ReadOnly = true;               // this build is single-currency (base currency)
            _nameAr.MaxLength = 150;
            _nameEn.MaxLength = 150;
            _nameAr.Name = "nameAr";
            _nameEn.Name = "nameEn";
            _code.Name = "code";
            _mobile.Name = "mobile";
            _vat.Name = "vat";
            _err.Name = "err";

            // The empty key stands for no type and is shown with the ptype.None text. Read stores
            // the key, not the text.
            Ui.Fill(_type, new[] { "", "Individual", "Business", "Government" }
                .Select(k => new Ui.Opt(k, L.T("ptype." + (k == "" ? "None" : k)))), false);
            // Each ID type shows its localized name followed by its code in brackets; the blank
            // entry shows nothing.
            Ui.Fill(_idType, new[] { "", "CRN", "NAT", "IQA", "PAS", "GCC", "MOM", "MLS", "SAG", "700", "TIN", "OTH" }
                .Select(k => new Ui.Opt(k, k == "" ? "" : L.T("idtype." + k) + "  (" + k + ")")), false);
            Ui.Fill(_basis, PriceService.Bases.Select(k => new Ui.Opt(k, L.T("lbl.priceType." + k))), false);
            // A blank option with a null value comes first, so no sales user can be chosen.
            Ui.Fill(_salesUser, new Ui.Opt[] { new Ui.Opt(null, "") }.Concat(S.Db.Query(
                "SELECT Id, UserName, FullName FROM Users WHERE IsActive=True ORDER BY UserName",
                r => new Ui.Opt(Db.I(r, "Id"), Db.S(r, "UserName")))), false);
            if (IsC)
            {
                // Customer's sales representative: saved as a SalesReps row and linked back to the customer.
                _reps = new SalesRepService(S).List(false);
                // Inactive reps are left out of the items, but RepName searches all of _reps, not
                // just these items.
                _rep.Items.AddRange(_reps.Where(r => r.IsActive).Select(r => (object)r.NameAr).ToArray());
            }
            // Categories already used by parties of the same kind, blanks excluded, become the
            // drop-down suggestions.
            _category.Items.AddRange(S.Db.Query("SELECT DISTINCT Category FROM Parties WHERE Kind=? AND Category<>''",
                r => (object)Db.S(r, "Category"), kind).ToArray());
            _blocked.Text = L.T("lbl.accountBlocked");
            _taxCustomer.Text = L.T(IsC ? "lbl.taxCustomer" : "lbl.taxSupplier");

            // -------------------------------------------------------------------------- layout
            var grid = Ui.Form2(2);
            Ui.Section(grid, "lbl.sectIdentity");
            Ui.Add(grid, "lbl.accNo", _accNo);
            Ui.Add(grid, IsC ? "lbl.customerCode" : "lbl.supplierCode", _code);
            Ui.Add(grid, IsC ? "lbl.customerNameAr" : "lbl.supplierNameAr", _nameAr);
            Ui.Add(grid, "lbl.nameEn", _nameEn);
            Ui.Add(grid, "lbl.accCurrency", _currency);
            Ui.Add(grid, IsC ? "lbl.customerType" : "lbl.supplierType", _type);
            Ui.Add(grid, "lbl.category", _category);
            // An empty label fills the caption cell so the checkbox lands in the input column.
            grid.Controls.Add(new Label { AutoSize = true });
            grid.Controls.Add(_blocked);

            Ui.Section(grid, "lbl.sectContact");
            Ui.Add(grid, "lbl.phone", _phone);
            Ui.Add(grid, "lbl.mobile", _mobile);
            Ui.Add(grid, "lbl.email", _email);
            Ui.Add(grid, "lbl.website", _web);
            if (IsC)
            {
                Ui.Add(grid, "lbl.salesUser", _salesUser);
                Ui.Add(grid, "lbl.salesRep", _rep);
            }

            Ui.Section(grid, "lbl.sectTax");
            // Full width, in its own row: a long label in column 0 would stretch the column.
            grid.Controls.Add(new Label { AutoSize = true });
            grid.Controls.Add(_taxCustomer);
            grid.SetColumnSpan(_taxCustomer, 3);
            Ui.Add(grid, "lbl.vatNo", _vat);
            Ui.Add(grid, "lbl.crNo", _cr);
            Ui.Add(grid, "lbl.idType", _idType);
            Ui.Add(grid, "lbl.idNumber", _idNo);
            Ui.Add(grid, "lbl.gln", _gln);
            Ui.Add(grid, "lbl.iban", _iban);

            Ui.Section(grid, "lbl.sectAddress");
            Ui.Add(grid, "lbl.country", _country);
            Ui.Add(grid, "lbl.region", _region);
            Ui.Add(grid, "lbl.city", _city);
            Ui.Add(grid, "lbl.district", _district);
            Ui.Add(grid, "lbl.street", _street);
            Ui.Add(grid, "lbl.buildingNo", _bldg);
            Ui.Add(grid, "lbl.additionalNo", _addNo);
            Ui.Add(grid, "lbl.postalCode", _postal);
            Ui.Add(grid, "lbl.addressOther", _addr);
            // Spans three columns so the free-text address gets the rest of the row after its
            // label.
            grid.SetColumnSpan(_addr, 3);

            Ui.Section(grid, "lbl.sectCommercial");
            if (IsC)
            {
                Ui.Add(grid, "lbl.creditLimitMax", _limit);
                Ui.Add(grid, "lbl.overdueDays", _overdue);
                Ui.Add(grid, "lbl.paymentDays", _days);
                Ui.Add(grid, "lbl.discountPct", _disc);
                Ui.Add(grid, "lbl.priceBasis", _basis);
                // Two blank cells pad the row so Notes starts on a new row. Suppliers pad the same
                // way after their single payment-days field.
                grid.Controls.Add(new Label { AutoSize = true });
                grid.Controls.Add(new Label { AutoSize = true });
            }
            else
            {
                Ui.Add(grid, "lbl.supplierPaymentDays", _days);
                grid.Controls.Add(new Label { AutoSize = true });
                grid.Controls.Add(new Label { AutoSize = true });
            }
            Ui.Add(grid, "lbl.notes", _notes);
            grid.SetColumnSpan(_notes, 3);

            var bar = Ui.Bar(DockStyle.Bottom);
            _save = Ui.Btn("btn.saveF9", (s, e) => Save(false));
            _save.Font = Ui.BoldFont;
            _saveNew = Ui.Btn("btn.saveNew", (s, e) => Save(true));
            var close = Ui.Btn("btn.close", null);
            close.DialogResult = DialogResult.Cancel;
            // Nav takes 0 for first, -1 and 1 for a single step, and 9 for last.
            _first = Ui.Btn("btn.first", (s, e) => Nav(0));
            _prev = Ui.Btn("btn.prev", (s, e) => Nav(-1));
            _next = Ui.Btn("btn.next", (s, e) => Nav(1));
            _last = Ui.Btn("btn.last", (s, e) => Nav(9));
            bar.Controls.AddRange(new Control[] { _save, _saveNew, close, _first, _prev, _next, _last, _err });

            // Without parties.edit the card is view-only. Both save buttons are off, and F9 is off
            // too because its handler checks _save.Enabled.
            bool canEdit = S.Can("parties.edit");
            _save.Enabled = canEdit;
            _saveNew.Enabled = canEdit;
            // With no AcceptButton, Enter in a field does not save; Escape goes to the close
            // button.
            AcceptButton = null;
            CancelButton = close;

            Ui.Dialog(this, Ui.Header(L.T(kind == "C" ? "frm.customerCard" : "frm.supplierCard")), grid, bar, new Size(820, 560));

            // Hooks every input nested anywhere in the grid to Changed. This runs after layout, so
            // all inputs are already in place. Only text boxes pass themselves, so only their
            // error mark gets cleared.
            foreach (var c in Ctl(grid))
            {
                if (c is TextBox) ((TextBox)c).TextChanged += (s, e) => Changed(s as Control);
                else if (c is ComboBox)
                {
                    ((ComboBox)c).SelectedIndexChanged += (s, e) => Changed(null);
                    ((ComboBox)c).TextChanged += (s, e) => Changed(null);
                }
                else if (c is CheckBox) ((CheckBox)c).CheckedChanged += (s, e) => Changed(null);
            }
            // F9 is the save key: plain Save, focus stays put.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F9 && _save.Enabled) { e.Handled = true; Save(false); }
            };
            // Closing without an OK result while dirty asks for confirmation, and declining
            // cancels the close. A successful Save sets OK first, so it closes without a prompt.
            FormClosing += (s, e) =>
            {
                if (DialogResult != DialogResult.OK && _dirty && !Ui.Confirm(L.T("msg.discardChanges"))) e.Cancel = true;
            };
            // Loading waits for the Load event; Show fills the fields under _loading, so the card
            // starts clean.
            Load += (s, e) => LoadParty(id, initialName);
            // Focus starts on the Arabic name once the form is shown.
            Shown += (s, e) => _nameAr.Select();
        }

        // ---------------- events ----------------

        private void Changed(Control c)
        {
            // Ignores the events raised by Show's own assignments.
            if (_loading) return;
            _dirty = true;
            // Editing a field clears its error mark and hides the banner left by the last failed
            // save.
            if (c != null) Ui.MarkError(c, false);
            _err.Visible = false;
        }

        /// <summary>
        /// Depth-first and parent before children, so inputs inside nested panels are reached too.
        /// </summary>
        private static IEnumerable<Control> Ctl(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var inner in Ctl(c)) yield return inner;
            }
        }

        // ---------------- load / populate ----------------

        private void LoadParty(int id, string initialName)
        {
            var svc = new PartyService(S);
            // A new record gets the next code for this kind, the passed name, the localized Saudi
            // Arabia text as its country, and starts active.
            var p = id > 0 ? svc.Get(id)
                : new Party { Kind = _kind, Code = svc.NextCode(_kind), NameAr = initialName ?? "",
                              Country = L.T("lbl.saudiArabia"), IsActive = true };
            Show(p);
        }

        private void Show(Party p)
        {
            _loading = true;
            _cur = p;
            // A record with no linked account yet shows the auto-account text instead of a code.
            _accNo.Text = p.AccountId > 0
                ? Convert.ToString(S.Db.Scalar("SELECT Code FROM Accounts WHERE Id=?", p.AccountId))
                : L.T("lbl.autoAccount");
            _code.Text = p.Code;
            _nameAr.Text = p.NameAr;
            _nameEn.Text = p.NameEn;
            _currency.Text = L.Arabic ? S.Company.CurrencyAr : S.Company.CurrencyEn;
            // A null type is mapped to the key of the blank option.
            Ui.Select(_type, p.PartyType ?? "");
            _category.Text = p.Category;
            _blocked.Checked = !p.IsActive;
            _phone.Text = p.Phone;
            _mobile.Text = p.Mobile;
            _email.Text = p.Email;
            _web.Text = p.Website;
            Ui.Select(_salesUser, p.SalesUserId);
            _rep.Text = RepName(p);
            _taxCustomer.Checked = p.IsTaxCustomer;
            _vat.Text = p.VatNo;
            _cr.Text = p.CrNo;
            Ui.Select(_idType, p.IdType ?? "");
            _idNo.Text = p.IdNumber;
            _gln.Text = p.Gln;
            _iban.Text = p.Iban;
            _country.Text = p.Country;
            _region.Text = p.Region;
            _city.Text = p.City;
            _district.Text = p.District;
            _street.Text = p.Street;
            _bldg.Text = p.BuildingNo;
            _addNo.Text = p.AdditionalNo;
            _postal.Text = p.PostalCode;
            _addr.Text = p.Address;
            // The "0.##" format drops trailing zeros: 5000.50 shows as 5000.5 and 12.00 shows as
            // 12.
            _limit.Text = p.CreditLimit.ToString("0.##");
            _overdue.Text = p.OverdueDays.ToString();
            _days.Text = p.PaymentDays.ToString();
            _disc.Text = p.DiscountPct.ToString("0.##");
            // The stored basis is normalized before lookup so it can match an item key in the
            // combo.
            Ui.Select(_basis, PriceService.Normalize(p.PriceBasis));
            _notes.Text = p.Notes;

            // Button state follows the record's place in the list. At index 0 of three ids, First
            // and Prev are off and Next and Last are on. A record not in the list gives -1 and
            // turns all four off.
            int pos = _nav.IndexOf(p.Id);
            _first.Enabled = _prev.Enabled = pos > 0;
            _next.Enabled = _last.Enabled = pos >= 0 && pos < _nav.Count - 1;
            // A saved record adds its code to the title; a new one shows only the form name.
            Text = L.T(_kind == "C" ? "frm.customerCard" : "frm.supplierCard") + (p.Id > 0 ? " — " + p.Code : "");
            // _loading is cleared only after every assignment, and _dirty is reset after that, so
            // nothing raised while filling counts as an edit.
            _loading = false;
            _dirty = false;
            _err.Visible = false;
        }

        private string RepName(Party p)
        {
            // Prefers the linked rep's current name. With no link, or no matching rep, it falls
            // back to the stored free-text name.
            var r = p.SalesRepId.HasValue ? _reps.FirstOrDefault(x => x.Id == p.SalesRepId.Value) : null;
            return r != null ? r.NameAr : (p.SalesRep ?? "");
        }

        private int? RepIdOf(string name)
        {
            var r = _reps.FirstOrDefault(x => x.NameAr == name);
            // An empty name never links. Matching on the Arabic name is exact and ordinal, and a
            // name shared by several reps links the first one.
            return name.Length > 0 && r != null ? (int?)r.Id : null;
        }

        public Party Read()
        {
            // Edits the current record in place and returns it. Properties the card doesn't show
            // keep their loaded values, and a failed save leaves the edits on _cur.
            var p = _cur;
            p.Kind = _kind;
            p.Code = _code.Text.Trim();
            p.NameAr = _nameAr.Text.Trim();
            p.NameEn = _nameEn.Text.Trim();
            p.PartyType = Ui.StrVal(_type) ?? "";
            p.Category = _category.Text.Trim();
            p.IsActive = !_blocked.Checked;
            p.Phone = _phone.Text.Trim();
            p.Mobile = _mobile.Text.Trim();
            p.Email = _email.Text.Trim();
            p.Website = _web.Text.Trim();
            // On supplier cards the sales user and rep are cleared, the credit limit, overdue days
            // and discount are zeroed, and the price basis is forced to Sale.
            p.SalesUserId = IsC ? Ui.IntVal(_salesUser) : null;
            p.SalesRep = IsC ? _rep.Text.Trim() : "";
            // The rep id is resolved from the typed name. An unmatched name leaves SalesRepId null
            // and survives only as SalesRep text.
            p.SalesRepId = IsC ? RepIdOf(p.SalesRep) : null;
            p.IsTaxCustomer = _taxCustomer.Checked;
            // Digit fields pass through NormalizeDigits before being stored; IBAN and the text
            // fields are only trimmed.
            p.VatNo = Ui.NormalizeDigits(_vat.Text.Trim());
            p.CrNo = Ui.NormalizeDigits(_cr.Text.Trim());
            p.IdType = Ui.StrVal(_idType) ?? "";
            p.IdNumber = Ui.NormalizeDigits(_idNo.Text.Trim());
            p.Gln = Ui.NormalizeDigits(_gln.Text.Trim());
            p.Iban = _iban.Text.Trim();
            p.Country = _country.Text.Trim();
            p.Region = _region.Text.Trim();
            p.City = _city.Text.Trim();
            p.District = _district.Text.Trim();
            p.Street = _street.Text.Trim();
            p.BuildingNo = Ui.NormalizeDigits(_bldg.Text.Trim());
            p.AdditionalNo = Ui.NormalizeDigits(_addNo.Text.Trim());
            p.PostalCode = Ui.NormalizeDigits(_postal.Text.Trim());
            p.Address = _addr.Text.Trim();
            p.CreditLimit = IsC ? Ui.ParseDec(_limit.Text) : 0;
            // The cast truncates toward zero, so 30.9 days is stored as 30.
            p.OverdueDays = IsC ? (int)Ui.ParseDec(_overdue.Text) : 0;
            p.PaymentDays = (int)Ui.ParseDec(_days.Text);
            p.DiscountPct = IsC ? Ui.ParseDec(_disc.Text) : 0;
            p.PriceBasis = IsC ? (Ui.StrVal(_basis) ?? "Sale") : "Sale";
            p.Notes = _notes.Text.Trim();
            return p;
        }

        // Best-effort map of a server validation message to the field it is about, so
        // the user is taken to the offending input instead of hunting for it.
        private Control FieldFor(string message)
        {
            // Checks run in order and the first match wins: the name labels, then the typed code,
            // then the hint labels, then VAT. Typed code and VAT text are matched only when
            // non-empty, because every string contains the empty string.
            if (message.Contains(L.T("lbl.nameAr")) || message.Contains(L.T(IsC ? "lbl.customerNameAr" : "lbl.supplierNameAr"))) return _nameAr;
            if (message.Contains(_code.Text.Trim()) && _code.Text.Trim().Length > 0) return _code;
            var hints = new Dictionary<string, Control>
            {
                { "lbl.buildingNo", _bldg }, { "lbl.additionalNo", _addNo }, { "lbl.postalCode", _postal },
                { "lbl.email", _email }, { "lbl.iban", _iban }, { "lbl.discountPct", _disc }
            };
            foreach (var h in hints)
                if (message.Contains(L.T(h.Key))) return h.Value;
            // Matches the literal VAT, the localized label, or the typed number itself.
            if (message.Contains("VAT") || message.Contains(L.T("lbl.vatNo")) ||
                (message.Contains(_vat.Text.Trim()) && _vat.Text.Trim().Length > 0)) return _vat;
            // Null means no field is marked, but the message still shows in the banner.
            return null;
        }

        private void Save(bool andNew)
        {
            try
            {
                var p = Read();
                // Save returns the stored id. If it throws a BusinessException nothing below runs,
                // so the card stays open and dirty.
                SavedId = new PartyService(S).Save(p);
                _dirty = false;
                if (andNew)
                {
                    // Save and New starts a blank record with a fresh code. Unlike the first load,
                    // it carries no initial name.
                    Show(new Party { Kind = _kind, Code = new PartyService(S).NextCode(_kind),
                                     Country = L.T("lbl.saudiArabia"), IsActive = true });
                    _nameAr.Select();
                }
                else
                {
                    // Setting OK before Close lets the FormClosing handler skip the discard
                    // prompt.
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (BusinessException ex)
            {
                // The field matched from the message gets an error mark and focus. For a text box,
                // editing it clears the mark again through Changed.
                var f = FieldFor(ex.Message);
                if (f != null) { Ui.MarkError(f, true); f.Select(); }
                _err.Text = ex.Message;
                _err.Visible = true;
                // In test mode the error is also recorded in Ui.Messages with an ERROR prefix.
                if (Ui.TestMode) Ui.Messages.Add("ERROR: " + ex.Message);
            }
        }

        private void Nav(int dir)
        {
            // Without a list there is nothing to step through.
            if (_nav.Count == 0) return;
            if (_dirty && !Ui.Confirm(L.T("msg.discardChanges"))) return;
            int pos = _nav.IndexOf(_cur.Id);
            // 9 jumps to the last id and 0 to the first; other values step and clamp. At pos 2 of
            // 5, -1 gives 1; at pos 4, +1 stays 4. A current id not in the list gives pos -1, so
            // +1 goes to index 0.
            int target = dir == 9 ? _nav.Count - 1 : dir == 0 ? 0 : Math.Max(0, Math.Min(_nav.Count - 1, pos + dir));
            var p = new PartyService(S).Get(_nav[target]);
            // A null fetch leaves the card as it was.
            if (p != null) Show(p);
        }
    }
}
