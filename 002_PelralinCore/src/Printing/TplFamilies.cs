using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Printing
{
    public sealed class TplFamilyDef
    {
        public string Id = "";
        public string Edition;                              // null = core family (every edition); a SolutionEdition.* Key = that variant only
        public string NameKey { get { return "gal.family." + Id; } }             // stable translation Key - renaming text never orphans stored name_ar/name_en (PrintGallery.Named)
        public string Kind = "Document";                    // Document | Slip | Frame
        public string[] DocTypes = new string[0];
        public bool Fiscal;
        public Func<string,string,string,bool,PrintData> Sample;    // (kind, docType, variant, rpt) - official fixtures (PrintSamples)
        public List<LockRuleDef> Rules = new List<LockRuleDef>();   // typed locks this family enforces (PrintRules)
        public Action<Tpl,TplElement> BlockDefaults;                // tax/grid flour the family needs besides the core set (PrintParts.*)
        public Action<Db,Document,PrintData> Fill;                  // QuickFill (PrintEngine.Data.cs)
        public bool CopyMarker;                                     // "نسخة"/Copy stamp legal here
        public string[] Variants = new string[0];           // gallery preview variants (PrintGallery)
        public string[] NoteVariants = new string[0];       // variants that carry honest law notes (PrintGallery.Notes)
        public string[] Papers = new string[0];             // formats presets may seed (PrintGallery seeding/switching)
        public string[] Palette = new string[0];            // SectionSchema.Block Types the family's slots allow
        public string[] CoreFields = new string[0];         // Data.Valid-checked bindings the fill always produces
        public string[] FieldGroups = new string[0];        // binding prefixes of fields a catalog/custom family may add (freeform families)
        public string ConvertBaseKey = "", ConvertRollKey = ""; // edition-standard system parents a conversion flour adopts (PrintParts)
        public bool AccountLines;                           // gridless account-line blocks are legal here too (Voucher/Journal/StockDoc - PartnerLine)
        /// <summary>
        /// Exact, case-sensitive match against DocTypes; an empty array claims nothing.
        /// </summary>
        public bool Claims(string docType) { return Array.IndexOf(DocTypes, docType) >= 0; }
        public bool AllowsPaper(string paper) { return Array.IndexOf(Papers, paper) >= 0; }
    }

    public static class TplFamily { public const string SalesDoc="SalesDoc", Quote="Quote", PurchaseDoc="PurchaseDoc", Voucher="Voucher", Journal="Journal", StockDoc="StockDoc", ReportFrame="ReportFrame", Statement="Statement", ReportSlot="RPT", StatementSlot="STM";

        /// <summary>
        /// For example, SlipOf("RestaurantRS") gives "Slip.RestaurantRS"; IsSlip can tell it is a
        /// slip only if a registered family has that Id.
        /// </summary>
        public static string SlipOf(string edition) { return "Slip." + edition; }    // Kind=Slip family id ("Slip.RestaurantRS")
        /// <summary>
        /// An unknown family id is never a slip, because Def returns null.
        /// </summary>
        public static bool IsSlip(string f) { var d=Def(f); return d!=null && d.Kind=="Slip"; }
        // The family core (All) plus the registry's CONTRIBUTED families. Byte-identical for a
        // plain install — no module contributes a print family today. Edition variants contribute
        // their own printed-document shapes this way (Printing has no variant awareness at all).
        public static IEnumerable<TplFamilyDef> Registered { get { return All.Concat(Frames).Concat(EditionRegistry.PrintFamilies()); } }
        /// <summary>
        /// Core families, then only this edition's contributed families, then frames; registry
        /// families with a null Edition are left out here, unlike in Registered.
        /// </summary>
        public static List<TplFamilyDef> ForEdition(string edition) { return All.Concat(EditionRegistry.PrintFamilies().Where(f => f.Edition == edition)).Concat(Frames).ToList(); }
        /// <summary>
        /// Lookup order is core families, then frames, then registry families, so a contributed
        /// family reusing a core or frame Id is never returned. Null or empty yields null.
        /// </summary>
        public static TplFamilyDef Def(string f) { if (string.IsNullOrEmpty(f)) return null; foreach (var d in All) if (d.Id == f) return d; foreach (var d in Frames) if (d.Id == f) return d; foreach (var d in EditionRegistry.PrintFamilies()) if (d.Id == f) return d; return null; }
        /// <summary>
        /// Frames carry no fiscal blocks and no lines table; an unknown id is not a frame.
        /// </summary>
        public static bool IsFrame(string f) { var d = Def(f); return d != null && d.Kind == "Frame"; }          // ReportFrame + Statement: one slot, no fiscal blocks, no line table
        public static bool Supported(string f) { return Def(f) != null; }
        public static bool Fiscal(string f) { var d=Def(f); return d!=null && d.Fiscal; }
        /// <summary>
        /// Returns a copy so callers cannot alter a family's shared DocTypes array; an unknown
        /// family gives an empty array.
        /// </summary>
        public static string[] DocTypes(string f) { var d=Def(f); return d!=null ? (string[])d.DocTypes.Clone() : new string[0]; }
        /// <summary>
        /// Only the core list is searched, so frame slots ("RPT", "STM") and registry docTypes map
        /// to null; the first family claiming a docType wins.
        /// </summary>
        public static string Of(string docType)
        {
            foreach (var d in All)
                if (d.Claims(docType)) return d.Id;
            return null;
        }

        // Printable-page families (A4/A5/Letter). The receipt families add Roll80 (TplPaper)
        static readonly string[] PagePapers = { TplPaper.A4, TplPaper.A5, TplPaper.Letter };
        /// <summary>
        /// Roll58 appears only here and in FramePapers, so only SalesDoc and ReportFrame may seed
        /// it.
        /// </summary>
        static readonly string[] AllPapers = { TplPaper.A4, TplPaper.A5, TplPaper.Letter, TplPaper.Roll80, TplPaper.Roll58 };
        // Palette carved by shape, not laziness: an account document (two-column account reading)
        // has no object lines / tax treatment / order groups / bank payment; a journal pair has no buyer chip or
        // invoice QR; a stock document has none of those either.
        static readonly string[] ItemPalette = { TplBlock.Logo, TplBlock.Title, TplBlock.Seller, TplBlock.Buyer, TplBlock.DocInfo,
                    TplBlock.Totals, TplBlock.AmountWords, TplBlock.Notes, TplBlock.Terms, TplBlock.FooterText };
        static readonly string[] AccountPalette = { TplBlock.Logo, TplBlock.Title, TplBlock.Seller, TplBlock.Buyer, TplBlock.DocInfo,
                    TplBlock.Totals, TplBlock.AmountWords, TplBlock.Notes, TplBlock.FooterText };
        static readonly string[] JournalPalette = { TplBlock.Logo, TplBlock.Title, TplBlock.Seller, TplBlock.DocInfo,
                    TplBlock.Totals, TplBlock.Notes, TplBlock.FooterText };
        static readonly string[] StockPalette = { TplBlock.Logo, TplBlock.Title, TplBlock.Seller, TplBlock.DocInfo,
                    TplBlock.Totals, TplBlock.Notes, TplBlock.FooterText };

        /// <summary>
        /// Ids must stay unique across All, Frames and the registry, since Def and Of return the
        /// first match.
        /// </summary>
        public static readonly List<TplFamilyDef> All = new List<TplFamilyDef>
        {
            new TplFamilyDef
            {
                // Only SalesDoc is Fiscal and uses the full rule set, so Tpl.Claims checks Kinds
                // only for this family.
                Id = SalesDoc, DocTypes = new[] { "SI", "SR", "SD" }, Fiscal = true, Rules = PrintRules.All, CopyMarker = true,
                Papers = AllPapers,
                Variants = new[] { "short", "long60", "discount", "mixed", "advance", "worst", "hold" }, NoteVariants = new[] { "note", "worst" },
                Sample = (k, dt, v, p2) => PrintSamples.Items(TplFamily.SalesDoc, k, dt, v, p2),
                ConvertBaseKey = "G-A4-01", ConvertRollKey = "G-T80-01",
                Palette = new[] { TplBlock.Logo, TplBlock.Title, TplBlock.Seller, TplBlock.Buyer, TplBlock.DocInfo, TplBlock.Totals, TplBlock.Payment, TplBlock.Qr, TplBlock.AmountWords,
                    TplBlock.TaxTreatment, TplBlock.TaxSummary, TplBlock.Legend, TplBlock.Notes, TplBlock.Terms, TplBlock.FooterText }
            },
            new TplFamilyDef
            {
                Id = Quote, DocTypes = new[] { "QT", "SO" }, Rules = PrintRules.NonFiscal,
                Papers = PagePapers, Variants = new[] { "short", "long60", "discount", "mixed", "worst" },
                Palette = ItemPalette,
                Sample = (k, dt, v, p2) => PrintSamples.Items(TplFamily.Quote, k, dt, v, p2),
                ConvertBaseKey = "G-A4-06"
            },
            new TplFamilyDef
            {
                Id = PurchaseDoc, DocTypes = new[] { "PI", "PR", "PO" }, Rules = PrintRules.NonFiscal,
                Papers = PagePapers, Variants = new[] { "short", "long60", "discount", "mixed", "worst" },
                Palette = ItemPalette,
                Sample = (k, dt, v, p2) => PrintSamples.Items(TplFamily.PurchaseDoc, k, dt, v, p2),
                ConvertBaseKey = "G-A4-07",
                BlockDefaults = TplParts.PurchaseBlocks
            },
            new TplFamilyDef
            {
                Id = Voucher, DocTypes = new[] { "RV", "PV" }, Rules = PrintRules.VoucherRules, AccountLines = true,
                Papers = new[] { TplPaper.A4, TplPaper.A5, TplPaper.Letter, TplPaper.Roll80 }, Variants = new[] { "short", "long25", "worst" },
                Palette = AccountPalette,
                Sample = (k, dt, v, p2) => PrintSamples.Other(TplFamily.Voucher, dt, v),
                ConvertBaseKey = "G-A4-08",
                BlockDefaults = TplParts.VoucherBlocks
            },
            new TplFamilyDef
            {
                Id = Journal, DocTypes = new[] { "JV", "OB", "YC", "VR" }, Rules = PrintRules.JournalRules, AccountLines = true,
                Papers = PagePapers,
                Variants = new[] { "short", "long60", "worst" },
                Palette = JournalPalette,
                Sample = (k, dt, v, p2) => PrintSamples.Other(TplFamily.Journal, dt, v),
                ConvertBaseKey = "G-A4-11",
                BlockDefaults = TplParts.JournalBlocks
            },
            new TplFamilyDef
            {
                Id = StockDoc, DocTypes = new[] { "TR", "AI", "AO", "OS", "SC" }, Rules = PrintRules.StockRules,
                Papers = new[] { TplPaper.A4, TplPaper.A5, TplPaper.Letter, TplPaper.Roll80 }, Variants = new[] { "short", "long60", "worst" },
                Palette = StockPalette,
                Sample = (k, dt, v, p2) => PrintSamples.Other(TplFamily.StockDoc, dt, v),
                ConvertBaseKey = "G-A4-12",
                BlockDefaults = TplParts.StockBlocks
            }
        };

        // ReportFrame / Statement - the TWO frames. Every committed report is THE
        // ReportFrame (officially no fiscal content - the locks stay blocked); every statement of
        // account is Statement. They differ in exactly two places: the palette (a statement adds
        // buyer + totals + amount-words, a frame is header/notes/footer only) and the lock set (the
        // frame blocks every domain lock - a report has no cash, bank or stock to mutate; the
        // statement opens exactly its own read). No LinesTable (PrintEngine.Data.cs — the frame's
        // lines are the ONE report Table). Statements page only (a roll receipt is not an exchange document).
        static readonly string[] FramePapers = { TplPaper.A4, TplPaper.A5, TplPaper.Letter, TplPaper.Roll80, TplPaper.Roll58 };
        static readonly string[] FramePalette = { TplBlock.Logo, TplBlock.Title, TplBlock.Seller, TplBlock.DocInfo,
                    TplBlock.Notes, TplBlock.FooterText };
        static readonly string[] StatementPalette = { TplBlock.Logo, TplBlock.Title, TplBlock.Seller, TplBlock.Buyer, TplBlock.DocInfo,
                    TplBlock.Totals, TplBlock.AmountWords, TplBlock.Notes, TplBlock.FooterText };
        public static readonly List<TplFamilyDef> Frames = new List<TplFamilyDef>
        {
            new TplFamilyDef
            {
                // A report frame's single doc type is the "RPT" slot, which Of never resolves, so
                // reports must name the family explicitly.
                Id = ReportFrame, Kind = "Frame", DocTypes = new[] { ReportSlot }, Rules = PrintRules.FrameRules,
                Papers = FramePapers, Variants = new[] { "short", "long60", "wide", "worst" },
                Palette = FramePalette,
                Sample = (k, dt, v, p2) => PrintSamples.Report(TplFamily.ReportFrame, v),
                FieldGroups = new[] { "Report.", "Company." },
                BlockDefaults = TplParts.FrameBlocks
            },
            new TplFamilyDef
            {
                Id = Statement, Kind = "Frame", DocTypes = new[] { StatementSlot }, Rules = PrintRules.StatementRules,
                Papers = PagePapers, Variants = new[] { "short", "long60", "worst" },
                Palette = StatementPalette,
                Sample = (k, dt, v, p2) => PrintSamples.Report(TplFamily.Statement, v),
                FieldGroups = new[] { "Stmt.", "Party.", "Report.", "Company." },
                BlockDefaults = TplParts.FrameBlocks
            }
        };
    }
    public static class TplPaper
    {
        // A5/Letter presets are COMPILED (same mechanism as the roll pair); A6 and the editable
        // survey remain later. Sizes: A5 1480x2100, Letter 2159x2794.
        public const string A4 = "A4";
        public const string A5 = "A5";
        public const string Letter = "Letter";
        public const string Roll80 = "Roll80", Roll58 = "Roll58";
        /// <summary>
        /// Tenths of a millimetre; any unrecognised paper falls through to A4 width 2100 rather
        /// than failing, so validate with Supported() first.
        /// </summary>
        public static int Width(string p) { return p == A5 ? 1480 : (p == Letter ? 2159 : (p == Roll80 ? 800 : (p == Roll58 ? 580 : 2100))); }   // tenths of mm
        /// <summary>
        /// Roll papers return 0 height, meaning the page grows with content; unknown papers fall
        /// through to A4 height 2970.
        /// </summary>
        public static int Height(string p) { return p == A5 ? 2100 : (p == Letter ? 2794 : ((p == Roll80 || p == Roll58) ? 0 : 2970)); }          // 0 = continuous
        public static bool Supported(string p) { return p == A4 || p == A5 || p == Letter || p == Roll80 || p == Roll58; }
        public static bool IsRoll(string p) { return p == Roll80 || p == Roll58; }
    }
    public static class TplDigits
    {
        public const string Latin = "Latin";
        public const string Hindi = "Hindi";
        // ASCII digits -> Eastern Arabic-Indic (U+0660). Arabic records must show Arabic-Indic digits
        // (law-office practice). The exact mapping and scope:
        // digits only (dates/times included, no calendar conversion) plus the decimal separator ٫
        // (U+066B) and the thousands separator ٬ (U+066C) when they sit between two digits - so
        // `1,234.50` becomes `١٬٢٣٤٫٥٠`, always RTL-safe (signs stay outside the run, separately
        // placeable). Applied only to digit-carrying values that flow through DisplayText
        // (PrintLayoutCanvas.cs). Forms/previews stay Latin.
        public static string ToHindi(string s)
        { if (string.IsNullOrEmpty(s)) return s ?? ""; var sb = new System.Text.StringBuilder(s.Length);
          for (int k = 0; k < s.Length; k++) { char c = s[k];
            // A '.' or ',' counts as a separator only when the previous char is an ASCII digit and
            // the next is '0'-'9'; so "1,234.50" maps to "١٬٢٣٤٫٥٠" while "a.5" or a trailing "5."
            // keep the Latin punctuation.
            bool sep = k > 0 && k + 1 < s.Length && char.IsDigit(s[k - 1]) && s[k - 1] < 128 && s[k + 1] >= '0' && s[k + 1] <= '9';
            // Each ASCII digit shifts by its offset from '0' onto U+0660, e.g. '7' becomes U+0667;
            // non-ASCII digits pass through untouched.
            if (c >= '0' && c <= '9') sb.Append((char)(0x0660 + (c - '0')));
            else if (c == '.' && sep) sb.Append('\u066B');
            else if (c == ',' && sep) sb.Append('\u066C');
            else sb.Append(c); }
          return sb.ToString(); }
    }
    public sealed class TplGuides
    {
        public List<int> Xs = new List<int>();
        public List<int> Ys = new List<int>();
    }
    public static class TplBandType { public const string ReportHeader="ReportHeader", PageHeader="PageHeader", LinesHeader="LinesHeader", Line="Line", LinesFooter="LinesFooter", Summary="Summary", PageFooter="PageFooter";
        public static readonly string[] All = { ReportHeader, PageHeader, LinesHeader, Line, LinesFooter, Summary, PageFooter }; }
    public static class TplElementType { public const string Block="Block", Text="Text", Field="Field", Image="Image", Line="Line", Box="Box", Qr="QR", Barcode="Barcode", PageNumber="PageNumber";
        public static readonly string[] All = { Block, Text, Field, Image, Line, Box, Qr, Barcode, PageNumber }; }
    public static class TplBlock { public const string Logo="Logo", Title="Title", Seller="Seller", Buyer="Buyer", DocInfo="DocInfo", LinesTable="LinesTable", Totals="Totals";
        /// Payment details BUILD like tax — the guided Transfer/Cheque/Wallet/Card rules in
        /// RenderResult.Payment fill the block; bank blocks stay backward-compat.
        public const string Payment="Payment",
        Qr="QR", AmountWords="AmountWords", TaxTreatment="TaxTreatment", TaxSummary="TaxSummary",
        Legend="Legend", Notes="Notes", Terms="Terms", FooterText="FooterText";
        public static readonly string[] All = { Logo, Title, Seller, Buyer, DocInfo, LinesTable, Totals, Payment, Qr, AmountWords,
                                                TaxTreatment, TaxSummary, Legend, Notes, Terms,
                                                FooterText }; }
    public static class TplCond
    {
        public const string Always="Always", HasBuyer="HasBuyer", IsStandard="IsStandard", IsSimplified="IsSimplified", IsNote="IsNote",
                            HasDiscount="HasDiscount", HasDocDiscount="HasDocDiscount", MultiRate="MultiRate", HasNonStandardRate="HasNonStandardRate",
                            HasAdvance="HasAdvance", HasSupplyDate="HasSupplyDate", HasNotes="HasNotes", HasDueDate="HasDueDate",
                            IsCopy="IsCopy", IsDraft="IsDraft", /* HasValue: reference truthy */ HasValue="HasValue",
                            FirstPage="FirstPage", LastPage="LastPage",
                            Never="Never"/* design-only: hidden in runs & preview; Hidden() still counts it */;
        public static readonly string[] All = { Always, HasBuyer, IsStandard, IsSimplified, IsNote, HasDiscount, HasDocDiscount, MultiRate, HasNonStandardRate,
                                                HasAdvance, HasSupplyDate, HasNotes, HasDueDate, IsCopy, IsDraft, HasValue, FirstPage, LastPage, Never }; }
    public sealed class TplVersion
    {
        public int Id, TemplateId, VersionNo;
        public string Status = "";       // Published | Master | Archived
        public string Json = "";
        public string Hash = "";
        public string LintJson = "";
        Tpl _t;
        /// <summary>
        /// Parsed once on first access and cached; later changes to Json are not seen by an
        /// instance that has already parsed.
        /// </summary>
        public Tpl Template { get { if (_t == null) _t = TemplateJson.Read(Json); return _t; } }
        public bool Published { get { return Status == "Published"; } }
    }

    /// Type-safe row objects replacing the Dictionary<string,object> shapes.
    public sealed class TplInfo
    {
        public int Id;
        public string Guid = "", Family = "", Paper = "", Name = "", SystemKey = "";
        public bool IsArchived;
    }
    public sealed class TplAssignment
    {
        public int Id;
        public int TemplateId;
        public string Family = "", DocType = "", Kind = "", Channel = "", Scope = "", ScopeKey = "";
    }
    /// The one resolution entry point. Every doc-family caller states
    /// its intent (Origin = re-render must match the sealed master's trail; Explicit = the
    /// operator chose a template) instead of positional null args across two flours.
    public sealed class ResolveContext
    {
        public static ResolveContext For(string docType, string kind, string channel)
        { return new ResolveContext { Family = TplFamily.Of(docType) ?? "", DocType = docType, Kind = kind ?? "*", Channel = channel }; }
        public string Family = "", DocType = "", Kind = "*", Channel = "Doc";
        public int? ExplicitTemplateId;
        public int? OriginalVersionId; public bool OriginalLegacy;
        public int UserId; public string Device;
    }
    public sealed class TplSaveResult
    {
        public int TemplateId, VersionNo; public bool Published; public string Scope;
        public string Hash; public int VersionId;
        public LintResult Lint = new LintResult();
    }
    public sealed class TplVersionRow { public int Id, VersionNo; public string By = "", Note = ""; public DateTime? At; }
    public sealed class ResolvedTpl { public TplInfo Info; public TplVersion Version; public string Source = ""; }
}
