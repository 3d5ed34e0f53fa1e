using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    // ================================================================ templates

    /// <summary>
    /// One label template, serialisable to and from JSON.
    /// All distances are millimetres.
    /// </summary>
    public sealed class LabelTemplate
    {
        public string Name = "";
        public string Kind = "Thermal";

        // --- sheet geometry (mm) ---
        public float PageWidthMm = 50f;
        public float PageHeightMm = 25f;
        public float MarginTopMm = 1f;
        public float MarginRightMm = 1f;
        public float MarginBottomMm = 1f;
        public float MarginLeftMm = 1f;
        public float LabelWidthMm = 48f;
        public float LabelHeightMm = 23f;
        public int Columns = 1;
        public int Rows = 1;
        public bool Landscape;
        public float HGapMm;
        public float VGapMm;
        public bool PrintBorder;
        public bool ShowCompany = true;
        public bool ShowName = true;
        public bool ShowPrice = true;
        public bool ShowVatNote = true;
        public string PriceType = "Sale";
        public bool PriceIncludesVat = true;

        // --- typography (pt) ---
        public string FontFamily = "Segoe UI";
        public float CompanyFontSize = 6.5f;
        public float NameFontSize = 7.5f;
        public float PriceFontSize = 9f;
        public float DigitsFontSize = 7f;

        // --- barcode ---
        public float BarcodeHeightMm = 10f;
        /// <summary>The barcode's narrow module width in millimetres.</summary>
        public float ModuleMm = 0.33f;

        /// <summary>Printer name; empty means the default printer.</summary>
        public string PrinterName = "";

        public LabelTemplate Clone()
        {
            var ser = new JavaScriptSerializer();
            // A JSON round trip gives a deep copy, so every field to be copied needs to be a
            // public field or property that the serialiser handles.
            return ser.Deserialize<LabelTemplate>(ser.Serialize(this));
        }

        public string ToJson() { return new JavaScriptSerializer().Serialize(this); }

        public static LabelTemplate FromJson(string s)
        {
            return new JavaScriptSerializer().Deserialize<LabelTemplate>(s);
        }

        /// <summary>Number of labels on ONE physical page.</summary>
        public int PerPage { get { return Math.Max(1, Columns) * Math.Max(1, Rows); } }
    }

    // ================================================================ barcode rules

    /// <summary>
    /// The rules that decide which symbology a barcode value is printed in, and
    /// how new internal EAN-13 values are made.
    /// </summary>
    public static class BarcodeRules
    {
        static bool Digits(string v)
        {
            return v.Length > 0 && v.All(c => c >= '0' && c <= '9');
        }

        /// <summary>Mod-10 GTIN validity.</summary>
        public static bool GtinCheck(string v)
        {
            if (!Digits(v) || v.Length < 8) return false;
            int s = 0;
            // Weights run 3, 1, 3 from the digit next to the check digit leftwards. The check
            // digit itself is not weighted.
            for (int i = v.Length - 2, w = 3; i >= 0; i--, w = w == 3 ? 1 : 3)
                s += (v[i] - '0') * w;
            int check = (10 - s % 10) % 10;
            return check == (v[v.Length - 1] - '0');
        }

        public static char GtinCheckDigit(string withoutCheck)
        {
            int s = 0;
            // The input has no check digit, so its last digit takes weight 3. Digits are not
            // validated here, and an empty string gives '0'.
            for (int i = withoutCheck.Length - 1, w = 3; i >= 0; i--, w = w == 3 ? 1 : 3)
                s += (withoutCheck[i] - '0') * w;
            return (char)('0' + (10 - s % 10) % 10);
        }

        public static Symbology Choose(string v)
        {
            if (string.IsNullOrEmpty(v)) throw new BusinessException(L.T("err.noBarcode"));
            // Only digit strings of length 13, 8 or 12 with a valid check digit get a GTIN
            // symbology. Digit strings that fail the check fall through to Code128.
            if (Digits(v) && v.Length == 13 && GtinCheck(v)) return Symbology.Ean13;
            if (Digits(v) && v.Length == 8 && GtinCheck(v)) return Symbology.Ean8;
            if (Digits(v) && v.Length == 12 && GtinCheck(v)) return Symbology.UpcA;
            // Values over 48 characters are refused before the character check.
            if (v.Length > 48) throw new BusinessException(L.T("err.barcodeTooLong", v));
            // Everything else is Code128, which only carries printable ASCII.
            if (v.Any(c => c < ' ' || c > '~')) throw new BusinessException(L.T("err.barcodeChars", v));
            return Symbology.Code128;
        }

        /// <summary>
        /// A new internal EAN-13: prefix 20 + 10 digits + a valid check digit,
        /// following the highest prefix-20 value already in ItemUnits or in
        /// <paramref name="alsoTaken"/>, and unused in both.
        /// </summary>
        public static string NextInternalEan13(Db db, HashSet<string> alsoTaken)
        {
            // The prefix match is done again in code, because LIKE '20%' also returns values of
            // other lengths.
            var taken = new HashSet<string>(db.Query("SELECT Barcode FROM ItemUnits WHERE Barcode LIKE '20%'", r => Db.S(r, "Barcode")));
            if (alsoTaken != null) taken.UnionWith(alsoTaken);

            long max = 0;
            foreach (string c in taken)
            {
                if (c.Length == 13 && c.StartsWith("20"))
                {
                    long v;
                    // Characters 2 to 11 are the 10-digit run; the check digit is left out. A max
                    // of 41 gives 200000000042 plus its check digit as the next value.
                    if (long.TryParse(c.Substring(2, 10), out v) && v > max) max = v;
                }
            }
            // The search goes upward from the highest value only, so free values below it are not
            // reused.
            for (long n = max + 1; n < 10000000000L; n++)
            {
                string twelve = "20" + n.ToString("D10");
                string full = twelve + GtinCheckDigit(twelve);
                if (!taken.Contains(full)) return full;
            }
            throw new BusinessException(L.T("err.noBarcode"));
        }

        /// <summary>
        /// The lowest prefix-20 internal EAN-13 not yet used in ItemUnits.
        /// </summary>
        public static string SuggestInternalEan13(Db db)
        {
            // Values starting with 2 are loaded, a wider set than the prefix 20 that is produced.
            var inDb = new HashSet<string>(db.Query("SELECT Barcode FROM ItemUnits WHERE Barcode LIKE '2%'", r => Db.S(r, "Barcode")));
            // Starting at 1 fills the lowest free gap, unlike NextInternalEan13.
            for (long n = 1; n < 10000000000L; n++)
            {
                string twelve = "20" + n.ToString("D10");
                string full = twelve + GtinCheckDigit(twelve);
                if (!inDb.Contains(full)) return full;
            }
            throw new BusinessException(L.T("err.noBarcode"));
        }
    }
}
