/*
 * A modal dialog edits the pharmacy card of one existing item: scientific name, strength, dosage
 * form, maker, registration number, shelf, and four flags. The constructor runs the
 * view-permission and pharmacy-activity checks before building the layout. It then fills the
 * fields from PharmacyService, or presets only the zero-rated flag when no card exists. Save packs
 * every field into a DrugCard for PharmacyService, and the save button closes the dialog with OK
 * only after Save succeeds.
 */
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Pharmacy;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App.EditionUi.Pharmacy
{
    public sealed class DrugCardForm : Form
    {
        /// <summary>
        /// Kept so that Save writes the card for the same item the dialog was opened for.
        /// </summary>
        readonly int _itemId;
        /// <summary>
        /// Read from AppState on each access rather than captured once.
        /// </summary>
        Session S => AppState.Session;

        readonly TextBox _sci = Ui.Txt(300), _strength = Ui.Txt(160), _form = Ui.Txt(160),
                         _maker = Ui.Txt(240), _reg = Ui.Txt(160), _shelf = Ui.Txt(100);
        readonly CheckBox _rx = new CheckBox {AutoSize = true, Name = "drugRx"};
        readonly CheckBox _cd = new CheckBox {AutoSize = true, Name = "drugCd"};
        readonly CheckBox _fridge = new CheckBox {AutoSize = true, Name = "drugFridge"};
        readonly CheckBox _zero = new CheckBox {AutoSize = true, Name = "drugZero"};

        public DrugCardForm(int itemId)
        {
            _itemId = itemId;
            Ui.Prepare(this, "frm.drugCard");
            S.Demand("items.view");
            ActivityService.Require(S.Db, "pharmacy");
            Name = "drugCardForm";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            _sci.Name = "drugSci";
            _strength.Name = "drugStrength";
            _form.Name = "drugForm";
            _maker.Name = "drugMaker";
            _reg.Name = "drugReg";
            _shelf.Name = "drugShelf";
            // These four fields are forced left-to-right, while _form and _maker keep whatever
            // direction they inherit.
            _sci.RightToLeft = _strength.RightToLeft = _reg.RightToLeft = _shelf.RightToLeft = RightToLeft.No;
            _rx.Text = L.T("lbl.pharmRxOnly");
            _cd.Text = L.T("lbl.pharmControlled");
            _fridge.Text = L.T("lbl.pharmFridge");
            _zero.Text = L.T("lbl.pharmZeroRated");
            // Checking controlled forces Rx-only on and locks it, and unchecking unlocks it but
            // leaves it checked. The handler is attached before the stored values load, so a card
            // saved as controlled but not Rx-only reopens with Rx-only checked.
            _cd.CheckedChanged += (s, e) => { if (_cd.Checked) _rx.Checked = true; _rx.Enabled = !_cd.Checked; };

            var item = new ItemService(S).Get(itemId);
            var t = Ui.Form2(2);
            var head = new Label {Text = item.Code + " — " + item.Name(L.Arabic), AutoSize = true,
                Font = Ui.BoldFont, Margin = new Padding(3, 3, 3, 8)};
            // The header and the later flag and hint rows span four columns so they sit across the
            // full grid width.
            t.Controls.Add(head); t.SetColumnSpan(head, 4);
            Ui.Add(t, "lbl.pharmScientific", _sci);
            Ui.Add(t, "col.pharmStrength", _strength);
            Ui.Add(t, "lbl.pharmForm", _form);
            Ui.Add(t, "lbl.pharmMaker", _maker);
            Ui.Add(t, "lbl.pharmRegNo", _reg);
            Ui.Add(t, "col.pharmShelf", _shelf);
            var flags = new FlowLayoutPanel {AutoSize = true, WrapContents = true,
                Margin = new Padding(0, 6, 0, 0)};
            flags.Controls.Add(_rx); flags.Controls.Add(_cd); flags.Controls.Add(_fridge); flags.Controls.Add(_zero);
            t.Controls.Add(flags); t.SetColumnSpan(flags, 4);
            var zeroHint = new Label {Text = L.T("lbl.pharmZeroHint"), AutoSize = true,
                MaximumSize = new System.Drawing.Size(Ui.Px(640), 0), ForeColor = System.Drawing.Color.DimGray,
                Margin = new Padding(3, 6, 3, 3)};
            t.Controls.Add(zeroHint); t.SetColumnSpan(zeroHint, 4);

            var bar = Ui.Bar(DockStyle.Bottom);
            // The dialog closes with OK only when Ui.Run reports success. Otherwise it stays open
            // with the user's edits intact.
            var save = Ui.Btn("btn.save", (s, e) => { if (Ui.Run(Save)) { DialogResult = DialogResult.OK; Close(); } });
            // Users with view rights but not items.edit can open the card but cannot save it.
            save.Name = "drugSave"; save.Font = Ui.BoldFont; save.Enabled = S.Can("items.edit");
            var cancel = Ui.Btn("btn.cancel");
            cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(save); bar.Controls.Add(cancel);
            AcceptButton = save; CancelButton = cancel;
            Ui.Dialog(this, Ui.Header(L.T("frm.drugCard")), t, bar, new System.Drawing.Size(720, 330));

            var existing = new PharmacyService(S).Get(itemId);
            // A null result means the item has no card yet. In that case zero-rated starts checked
            // only when the item's tax category is "Z", and every other field stays blank.
            if (existing != null)
            {
                _sci.Text = existing.ScientificName; _strength.Text = existing.Strength;
                _form.Text = existing.DosageForm; _maker.Text = existing.Manufacturer;
                _reg.Text = existing.RegNo; _shelf.Text = existing.Shelf;
                _rx.Checked = existing.RxOnly; _cd.Checked = existing.Controlled;
                _fridge.Checked = existing.Refrigerated; _zero.Checked = existing.ZeroRated;
            }
            else _zero.Checked = item.TaxCategory == "Z";
        }

        /// <summary>
        /// Text fields are sent exactly as typed, empty strings included, because no checks happen
        /// here.
        /// </summary>
        public void Save()
        {
            new PharmacyService(S).SaveDrug(new DrugCard
            {
                ItemId = _itemId, ScientificName = _sci.Text, Strength = _strength.Text,
                DosageForm = _form.Text, Manufacturer = _maker.Text, RegNo = _reg.Text,
                Shelf = _shelf.Text, RxOnly = _rx.Checked, Controlled = _cd.Checked,
                Refrigerated = _fridge.Checked, ZeroRated = _zero.Checked
            });
        }
    }
}
