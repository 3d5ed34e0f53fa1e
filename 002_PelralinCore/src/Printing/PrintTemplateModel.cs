/*
 * Defines the data shape of a print template. A Tpl holds page setup, margins, typography,
 * language, digit style and accent colour, plus flat lists of bands and positioned elements. Each
 * element has its own style, and a list of rows (totals, payment) or columns (lines table). Every
 * member is a public field with a default value, so a new instance is already a complete template.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Pelralin.Core.EditionModules;

namespace Pelralin.Core.Printing
{
    public sealed class Tpl
    {
        /// <summary>
        /// New templates start at format 3, because FormatVersion takes this constant when a Tpl is
        /// constructed in code.
        /// </summary>
        public const int CurrentFormat = 3;
        public int FormatVersion = CurrentFormat; public string Id = ""; public string Name = ""; public string Family = TplFamily.SalesDoc; public string Paper = "A4";
        public List<string> Kinds = new List<string>(); public List<string> DocTypes = new List<string>();
        public bool Landscape; public string Direction = "Rtl";
        public int MarginT = 100, MarginR = 100, MarginB = 100, MarginL = 100;
        public string FontFamily = "Segoe UI"; public int BaseSize = 90, TitleSize = 150;
        public string Digits = TplDigits.Latin; public string Language = "Ar"; public string Accent = "#1F4E79";
        public int SystemRevision;
        public string SystemKey = "";               // typed link to the built-in system template row
        public List<TplBand> Bands = new List<TplBand>(); public List<TplElement> Elements = new List<TplElement>();
        /// <summary>
        /// Roll is true only for Roll80 and Roll58, so any other Paper string, including an unknown
        /// one, is treated as a page.
        /// </summary>
        public bool Roll { get { return Paper == TplPaper.Roll80 || Paper == TplPaper.Roll58; } }
        /// <summary>
        /// Kinds is checked only when the family is fiscal; the doc type must always be listed.
        /// With Family SalesDoc (fiscal) and an empty Kinds list, every call returns false. An
        /// empty DocTypes list makes Claims false for every family.
        /// </summary>
        public bool Claims(string kind, string docType) { return (!TplFamily.Fiscal(Family) || Kinds.Contains(kind)) && DocTypes.Contains(docType); }
    }
    public sealed class TplBand
    {
        public string Id = ""; public string Type = TplBandType.ReportHeader;
        public int Height;
    }
    public sealed class TplElement
    {
        public string Id = ""; public string BandId = ""; public string Type = TplElementType.Block; public string BlockKind = "";
        public int X, Y, W, H, Z; public bool Pinned;
        public string Binding = ""; public string CaptionAr = ""; public string CaptionEn = "";
        public string Text = ""; public string Format = "";
        public TplStyle Style = new TplStyle();
        public string Direction = "Inherit";
        /// <summary>
        /// Elements start visible under every condition and allowed to grow.
        /// </summary>
        public string VisibleWhen = TplCond.Always; public bool CanGrow = true;
        public string ImageHash = "";                       // Logo photo content address (Infrastructure/Content.cs)
        public List<TplRow> Rows = new List<TplRow>();      // Totals rows · Payment rows
        public List<TplColumn> Columns = new List<TplColumn>();   // LinesTable columns
    }
    public sealed class TplStyle
    {
        public int Size; public bool Bold;
        /// <summary>
        /// Align starts as "Start" rather than left, and Fill is empty by default.
        /// </summary>
        public string Font = ""; public string Align = "Start"; public string Color = "#000000"; public int Border; public string Fill = "";
    }
    public sealed class TplRow
    {
        public string Binding = ""; public bool Visible = true; public string CaptionAr = ""; public string CaptionEn = "";
        public bool Bold; public int Size; public int Order;
    }
    public sealed class TplColumn
    {
        public string Binding = ""; public bool Visible = true; public string CaptionAr = ""; public string CaptionEn = ""; public int Width; public int Order; public string Align = "";
    }
}
