using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Pelralin.Core;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using Pelralin.Core.Zatca;

namespace Pelralin.App
{
    /// <summary>One business document: header fields, entry grid with running totals,
    /// and the full command set (new copy / edit / delete / post / cancel / return /
    /// convert / preview).</summary>
    public sealed partial class DocumentForm : Form
    {
        /// <summary>
        /// The entry grid always shows at least this many lines, even for a document with fewer.
        /// </summary>
        private const int GridMinLines = 4;

        readonly DocType _dt;
        Document _doc;                   // null until first saved (new)
        bool _dirty, _loading;

        // header controls
        readonly Label _banner = new Label { Dock = DockStyle.Top, Height = Ui.Px(26), Font = Ui.BoldFont, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false },
                       _no = new Label { AutoSize = true, Font = Ui.BoldFont, Margin = new Padding(3, 7, 3, 3), UseMnemonic = false };
        readonly DateTimePicker _date = Ui.Date();
        readonly PartyPicker _party = new PartyPicker { Width = Ui.Px(320) };
        Party _partyCard;
        DateTime _lastCommand = DateTime.Now;
        readonly ComboBox _pay = Ui.Combo(140);   // how it is paid
        readonly ComboBox _cb = Ui.Combo(240);   // which treasury the cash comes in at / goes out of
        readonly ComboBox _wh = Ui.Combo(220), _wh2 = Ui.Combo(220);   // our store - what goes out, or what comes in
        readonly ComboBox _ccb = Ui.Combo(220);   // which cost centre
        bool _useCc;
        bool _usePj;         // does this document bill a project?
        readonly ComboBox _pjb = Ui.Combo(220);   // which project
        Button _bSplit;
        bool _useRep;           // does this sale have a salesperson?
        readonly ComboBox _repb = Ui.Combo(220);   // which salesperson made it
        readonly TextBox _ref = Ui.Txt(180), _notes = Ui.Txt(420);
        // cheque detail - shown only when payment is by cheque
        readonly TextBox _chqNo = Ui.Txt(140), _chqBank = Ui.Txt(200);
        readonly DateTimePicker _chqDue = Ui.Date();
        bool _useChq;
        readonly Dictionary<int, string> _cbKind = new Dictionary<int, string>();
        bool _useExpiry;     // does this document track expiry?
        // the landed side of an import receipt
        readonly TextBox _landed = Ui.Num(120);
        readonly ComboBox _landedAcc = Ui.SearchCombo(300);
        readonly ComboBox _imp = Ui.Combo(220);
        readonly ToolTip _tips = new ToolTip();
        // the customs declaration an import receipt has to carry to be deductible
        readonly TextBox _declNo = Ui.Txt(160), _impBase = Ui.Num(120), _impVat = Ui.Num(120);
        readonly DateTimePicker _declDate = Ui.Date(), _paidDate = Ui.Date();
        Label _lPaidDate;
        readonly ComboBox _impAcc = Ui.SearchCombo(300);   // which account holds this clearing
        Label _lDeclNo, _lDeclDate, _lImpBase, _lImpVat, _lImpAcc;
        string _impPrev;
        readonly ComboBox _reason = new ComboBox { Width = Ui.Px(420), DropDownStyle = ComboBoxStyle.DropDown, Margin = new Padding(3) };   // why a note, dropdown of the coded reasons
        readonly ComboBox _zr = Ui.Combo(300), _er = Ui.Combo(300);   // tax reason, zero-rate or exempt
        Label _lZr, _lEr;
        readonly CheckBox _inc = new CheckBox { Text = L.T("lbl.pricesIncVat"), AutoSize = true };   // are these prices inclusive of VAT?
        readonly CheckBox _nonRec = new CheckBox { Text = L.T("lbl.vatNonRecoverable"), AutoSize = true };   // is this purchase input the business can't reclaim?
        readonly Label _partyInfo = new Label { AutoSize = true, Margin = new Padding(3, 7, 3, 3), UseMnemonic = false };
        readonly Label _source = new Label { AutoSize = true, Margin = new Padding(3, 7, 3, 3), UseMnemonic = false };
        readonly EntryGrid _grid = new EntryGrid { Dock = DockStyle.Fill };
        readonly Label _totals = new Label { AutoSize = true, Font = Ui.BoldFont, Margin = new Padding(Ui.Px(8)), UseMnemonic = false };
        readonly FlowLayoutPanel _buttons = Ui.Bar();
        internal static LineClip Clip;
        Button _bSave, _bSavePrint, _bRemoveLine, _bPost, _bCancel, _bDelete,
               _bReturn, _bConvert, _bAlloc, _bFromInv, _bPrint;
        List<SimpleEntity> _units;
        List<Account> _leaves;
        readonly SuggestPopup _suggest = new SuggestPopup();
        /// <summary>
        /// At 170 ms, a short pause in typing sends one search instead of one per keystroke.
        /// </summary>
        readonly Timer _searchTimer = new Timer { Interval = 170 };
        TextBox _editBox;           // the live in-cell editor, when there is one
        string _editStartText;
        /// <summary>
        /// Incremented per search request so each reply can be matched to its generation; only the
        /// reply for the current generation may fill the picker.
        /// </summary>
        int _searchGen;             // search requests in flight; a stale page must not overwrite a newer keystroke
        int _searchRow = -1;       // the row the picker is currently searching for
        /// <summary>
        /// Set while a picker choice is being applied, so the cell-leave handlers skip their own
        /// name resolution and the line is not resolved twice.
        /// </summary>
        bool _picking;              // a name was chosen from the picker - the cell-leaving handlers must not also resolve
        public string ExportedQuotePath;
        /// <summary>Test-only seam: one box's answer per item dialog, in order, and a hook handed the
        /// printable the preview window has built. Unset in real use.</summary>
        public decimal[] TenderAnswer;
        /// <summary>
        /// When set, receives the print document the preview window builds instead of showing the
        /// preview.
        /// </summary>
        public static Action<System.Drawing.Printing.PrintDocument> TestPreview;
        public static byte[] TestLastPicture;

        // command slots - built once, shown/hidden per editing state
        Button _bXml, _bAdv, _bCc, _bPartyLine, _bFromTpl, _bSaveTpl;
        Label _headLbl;
        readonly TextBox _poNo = Ui.Txt(160);   // quote -> order leg: the customer's own PO reference
        readonly DateTimePicker _due = Ui.Date();   // due date
        Label _lDue;
        readonly Label _hijri = new Label { AutoSize = true, ForeColor = Color.DimGray, UseMnemonic = false };   // the date in the Hijri calendar
        /// <summary>
        /// Zero means the document has not been saved yet, because _doc stays null until the first
        /// save.
        /// </summary>
        public int DocId => _doc != null ? _doc.Id : 0;
        /// <summary>
        /// Counts as unsaved work only once the document exists and is still a draft; an edited new
        /// document that was never saved, or a posted one, does not report dirty.
        /// </summary>
        public bool IsDirty => _dirty && _doc != null && _doc.IsDraft;
        public string DocTypeCode => _dt.Code;
        readonly Label _invKind = new Label { AutoSize = true, Font = Ui.BoldFont, UseMnemonic = false };   // which kind of invoice this is
        readonly TextBox _qAttn = Ui.Txt(200), _qPhone = Ui.Txt(140), _qEmail = Ui.Txt(200), _qSubject = Ui.Txt(420);   // the layout's own fields
        readonly DateTimePicker _qValid = Ui.Date(), _qDelivery = Ui.Date();
        readonly TextBox _tSign = Ui.Num(50), _tSupply = Ui.Num(50), _tDelivery = Ui.Num(50);   // terms
        readonly Label _qStatus = new Label { AutoSize = true, Font = Ui.BoldFont, UseMnemonic = false };   // quote status
        Button _bCustInv, _bStatement, _bProfit, _bMore;
        /// <summary>
        /// Import customs and landed-cost fields apply only to purchase invoices (PI) and purchase
        /// returns (PR).
        /// </summary>
        bool UseImport => _dt.Code == "PI" || _dt.Code == "PR";
        bool IsNoteForm => DocumentService.IsSalesNote(_dt.Code);
        /// <summary>
        /// Zero-rate and exempt reasons apply only to VAT-bearing sales invoices, returns and debit
        /// notes (SI, SR, SD).
        /// </summary>
        bool HasTaxReasons => _dt.HasVat && (_dt.Code == "SI" || _dt.Code == "SR" || _dt.Code == "SD");
        bool SalesVat => _dt.HasVat && _dt.PartyKind == "C";
        Session S => AppState.Session;
        /// <summary>
        /// Builds a fresh service around the current session on every access, so a session change
        /// is picked up on the next call.
        /// </summary>
        DocumentService Svc => new DocumentService(S);
        bool IsSalesSide => _dt.Code == "SI" || _dt.Code == "SR" || _dt.Code == "SD" || _dt.Code == "QT" || _dt.Code == "SO";
        bool UsesItemPromotions => _dt.Code == "SI" || _dt.Code == "QT" || _dt.Code == "SO";
        /// <summary>
        /// The price-entry grid applies to VAT-bearing sales invoices, quotes and orders only.
        /// </summary>
        bool PriceEntryGrid => (_dt.Code == "SI" || _dt.Code == "QT" || _dt.Code == "SO") && _dt.HasVat;
        /// <summary>
        /// Prices are shown only for item lines that are neither transfers nor stock adjustments,
        /// and never for AO.
        /// </summary>
        bool HasPrices => _dt.Lines == LineKind.Items && _dt.Stock != StockEffect.Transfer
                          && _dt.Stock != StockEffect.Count && _dt.Code != "AO";
        ToolStripMenuItem _bFind, _bDebit, _bToQuote, _bOpenQuotes, _bFromPurchase,
                          _bInvDisc, _bExcel; readonly ContextMenuStrip _moreMenu = new ContextMenuStrip();
        // the side panel - live totals
        Panel _side;
        Label _sPrice, _sTotal, _sStock, _sProfit, _sGross, _sDisc, _sNet, _sVat, _sGrand,
              _sLines, _sQty, _sWeight, _sPrepaid, _sDueAmt;
        PictureBox _sPic;
        Timer _profitTimer;
        /// <summary>
        /// Zero means no item picture is loaded, so the next selected item always refreshes the
        /// picture.
        /// </summary>
        int _sPicItem;        // 0 = none
        /// <summary>
        /// Once the user sets the due date, the forecast refresh leaves it alone.
        /// </summary>
        bool _dueEdited;      // the user set the due date
        /// <summary>
        /// Set while the forecast writes the due date, so that write is not taken as a user edit.
        /// </summary>
        bool _dueSetting;        // refreshing the forecast, not the user
        ContextMenuStrip _lineMenu;
        Button _bHold;
        readonly TextBox _supName = Ui.Txt(260), _supVat = Ui.Txt(160), _supInvNo = Ui.Txt(160), _supInvVat = Ui.Num(110), _evNote = Ui.Txt(300), _evPayRef = Ui.Txt(200),
                         _supNoteNo = Ui.Txt(160);
        readonly ComboBox _evKind = Ui.Combo(240);
        readonly DateTimePicker _supInvDate = Ui.Date(), _supSupplyDate = Ui.Date(), _supNoteDate = Ui.Date();
        Label _lSupName, _lSupVat, _lEvKind, _lSupInvNo, _lSupInvDate, _lSupSupplyDate,
              _lSupInvVat, _lEvNote, _lEvPayRef, _lSupNoteNo, _lSupNoteDate;
        Button _bEvidence;
        bool _nonRecByChoice;

        public bool Advance { get; set; }         // this sale credits a customer advance at posting
        Panel _headHost;
        TableLayoutPanel _headGrid;
        /// <summary>
        /// Set while the header layout is being fitted, so resize events raised by fitting do not
        /// start another fit.
        /// </summary>
        bool _fitting;
    }
}
