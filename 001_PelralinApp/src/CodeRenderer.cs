using System.Drawing;
using System.Drawing.Drawing2D;
using Pelralin.Core.Services;
using ZXing;
using ZXing.Common;
using ZXing.OneD;
using ZXing.QrCode;

namespace Pelralin.App
{
    /// <summary>
    /// رسم رمز QR والباركود وحدةً بوحدة من مصفوفتَي الوحدات.
    /// </summary>
    public static class Codes
    {
        /// <summary>عدد وحدات الصمت حول رمز QR.</summary>
        public const int QrQuietModules = 4;

        /// <summary>مصفوفة الوحدات — true = وحدة داكنة، بلا هامش.</summary>
        public static BitMatrix QrMatrix(string text)
        {
            var hints = new System.Collections.Generic.Dictionary<EncodeHintType, object>
            {
                [EncodeHintType.ERROR_CORRECTION] = ZXing.QrCode.Internal.ErrorCorrectionLevel.M,
                [EncodeHintType.CHARACTER_SET] = "ISO-8859-1",
                [EncodeHintType.MARGIN] = 0,        //  الهامش نملكه في الرسم، لا عند الترميز
            };
            return new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 0, 0, hints);
        }

        /// <summary>
        /// QR يُرسم وحدةً بوحدة على خلفية بيضاء، ومعه صمت هامشي بقدر QrQuietModules من كل جانب.
        /// </summary>
        public static void DrawQr(Graphics g, string text, float x, float y, float side)
        {
            var m = QrMatrix(text); int n = m.Width;
            float mod = side / (n + 2 * QrQuietModules);
            var mode = g.SmoothingMode; var off = g.PixelOffsetMode;
            g.SmoothingMode = SmoothingMode.None; g.PixelOffsetMode = PixelOffsetMode.Half;
            g.FillRectangle(Brushes.White, x, y, side, side);
            float left = x + QrQuietModules * mod, top = y + QrQuietModules * mod;
            for (int r = 0; r < n; r++)
            {
                int c = 0;
                while (c < n)
                {
                    if (!m[c, r]) { c++; continue; }
                    int s = c;
                    while (c < n && m[c, r]) c++;
                    g.FillRectangle(Brushes.Black, left + s * mod, top + r * mod, (c - s) * mod + 0.01f, mod + 0.01f);
                }
            }
            g.SmoothingMode = mode; g.PixelOffsetMode = off;
        }

        /// <summary>عدد وحدات QR لقيمة.</summary>
        public static int QrModules(string text) => QrMatrix(text).Width;

        /// <summary>مصفوفة الأعمدة — true = عمود داكن.</summary>
        public static bool[] Bars(string value, Symbology s)
        {
            switch (s)
            {
                case Symbology.Ean13: return new EAN13Writer().encode(value);
                case Symbology.Ean8: return new EAN8Writer().encode(value);
                case Symbology.UpcA: return new EAN13Writer().encode("0" + value);   //  UPC-A = EAN-13 بصفر
                default: return new Code128Writer().encode(value);
            }
        }

        /// <summary>عرض الصمت يسارًا ويمينًا بالوحدات.</summary>
        public static void QuietZones(Symbology s, out int left, out int right)
        {
            switch (s)
            {
                case Symbology.Ean13: left = 11; right = 7; break;
                case Symbology.Ean8: left = 7; right = 7; break;
                case Symbology.UpcA: left = 9; right = 9; break;
                default: left = 10; right = 10; break;               //  Code 128
            }
        }

        public static string SymbologyName(Symbology s)
        {
            switch (s) { case Symbology.UpcA: return "UPC-A"; case Symbology.Ean8: return "EAN-8"; case Symbology.Ean13: return "EAN-13"; }
            return "Code 128";
        }

        /// <summary>
        /// يثبّت عرض الوحدة على شبكة بكسل الطابعة — عرض متقطّع يجعل الماسح يرفض الرمز، لأن الخطوط
        /// تأخذ أعراضًا مختلفة حسب موضعها (الوحدة 4.9 بكسل تتراوح بين 4 و5).
        /// يرجع BarLayout أو null حين لا يتّسع العرض للوحدة الواحدة بكسل.
        /// </summary>
        public static BarLayout Fit(string value, Symbology s, float boxWidthMm, float targetModuleMm, float dpi, out float neededMm)
        {
            var bars = Bars(value, s);
            int left, right; QuietZones(s, out left, out right);
            int totalPx = bars.Length + left + right;
            int fit = (int)System.Math.Floor(boxWidthMm / 25.4f * dpi / totalPx);
            int want = System.Math.Max(1, (int)System.Math.Round(targetModuleMm / 25.4f * dpi));
            neededMm = totalPx * 1f / dpi * 25.4f;
            if (fit < 1) return null;
            return new BarLayout { Bars = bars, QuietLeft = left, QuietRight = right, ModuleDots = System.Math.Min(want, fit), Dpi = dpi };
        }

        /// <summary>رسم الشريط متوسطًا في عرضه، وبدايته مقرَّبة إلى شبكة النقاط.</summary>
        public static void DrawBars(Graphics g, BarLayout b, float x, float w, float y, float h)
        {
            float dot = 100f / b.Dpi;
            float totalM = (b.Bars.Length + b.QuietLeft + b.QuietRight) * b.ModuleDots * dot;
            float left = (float)System.Math.Round((x + (w - totalM) / 2f + b.QuietLeft * b.ModuleDots * dot) / dot) * dot;
            var mode = g.SmoothingMode; var off = g.PixelOffsetMode;
            g.SmoothingMode = SmoothingMode.None; g.PixelOffsetMode = PixelOffsetMode.Half;
            for (int i = 0; i < b.Bars.Length;)
            {
                if (!b.Bars[i]) { i++; continue; }
                int s = i;
                while (i < b.Bars.Length && b.Bars[i]) i++;
                g.FillRectangle(Brushes.Black, left + s * b.ModuleDots * dot, y, (i - s) * b.ModuleDots * dot, h);
            }
            g.SmoothingMode = mode; g.PixelOffsetMode = off;
        }
    }

    /// <summary>تخطيط الشريط على الشبكة — الوحدة بالبكسل لا بالمليمتر، حتى يسوى عرض الحواف والوحدات.</summary>
    public sealed class BarLayout
    {
        public bool[] Bars;
        public int QuietLeft, QuietRight;
        public int ModuleDots;
        public float Dpi;
        public float ModuleMm => ModuleDots / Dpi * 25.4f;
        public float TotalMm => (Bars.Length + QuietLeft + QuietRight) * ModuleMm;
    }
}
