/*
 * Measures text with GDI+ on a 1 by 1 bitmap set to 600 dpi, with page units of 0.1 mm, so sizes
 * come back in tenths of a millimetre. The static helpers FontOf, Format and ForGdi are shared
 * with DisplayListPainter, so a string is measured and drawn with the same font, flags and bidi
 * rewriting. Measure serialises use of the scratch Graphics and font cache behind one lock.
 * FontExists reads a process-wide set of installed families built on first call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Text;
using Pelralin.Core.Printing;

namespace Pelralin.App
{
    // Measures text with GDI+ on a 600 dpi scratch surface, in tenths of a millimetre, so layout and
    // painting share the same units and fonts.
    public sealed class GdiMeasurer : IPrintMeasurer, IDisposable
    {
        private readonly Bitmap _bmp;
        private readonly Graphics _g;
        private static HashSet<string> _installed;
        private readonly Dictionary<string, Font> _fonts = new Dictionary<string, Font>();
        private readonly object _lock = new object();

        public GdiMeasurer()
        {
            _bmp = new Bitmap(1, 1);
            _bmp.SetResolution(600f, 600f);
            _g = Graphics.FromImage(_bmp);
            _g.PageUnit = GraphicsUnit.Millimeter;
            _g.PageScale = 0.1f;
            _g.TextRenderingHint = TextRenderingHint.AntiAlias;
        }

        // Size is in tenths of a point.
        internal static Font FontOf(Dictionary<string, Font> cache, string family, int size, bool bold)
        {
            // The cache key joins family, size and bold, e.g. "Serif|95|True"; size 95 means 9.5
            // pt, and sizes below 1 are raised to 0.1 pt.
            string key = family + "|" + size + "|" + bold;
            Font f;
            if (!cache.TryGetValue(key, out f))
            {
                f = new Font(family, Math.Max(1, size) / 10f, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
                cache[key] = f;
            }
            return f;
        }

        internal static StringFormat Format(bool wrap, bool rtl, StringAlignment h)
        {
            // Wrapping is off unless asked for; text is centred vertically in its box and never
            // trimmed.
            var fmt = new StringFormat(wrap ? 0 : StringFormatFlags.NoWrap)
            {
                Alignment = h,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.None
            };
            if (rtl) fmt.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
            // Digits are drawn as stored, with no national digit substitution.
            fmt.SetDigitSubstitution(0, StringDigitSubstitute.None);
            return fmt;
        }

        // GDI+ does not understand the bidi isolates/embeddings; replace each opener with the matching
        // directional mark and each closer with the mark of the run it closes.
        public static string ForGdi(string s)
        {
            // Strings with none of the bidi controls in Isolates are returned as the same
            // instance.
            if (string.IsNullOrEmpty(s) || s.IndexOfAny(Isolates) < 0) return s;
            var sb = new StringBuilder(s.Length);
            var open = new Stack<char>();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '\u2066' || ch == '\u2067' || ch == '\u2068' || ch == '\u202A' || ch == '\u202B' || ch == '\u202D' || ch == '\u202E')
                {
                    bool rtl = ch == '\u2067' || ch == '\u202B' || ch == '\u202E';
                    if (ch == '\u2068')
                    {
                        // First strong character decides the direction of a first-strong isolate.
                        for (int j = i + 1; j < s.Length && s[j] != '\u2069'; j++)
                        {
                            char c = s[j];
                            // Characters in 0590–08FF, FB1D–FDFF or FE70–FEFF make the isolate
                            // right-to-left; any other letter, the closing PDI or the end of the
                            // string leaves it left-to-right.
                            if ((c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF'))
                            {
                                rtl = true;
                                break;
                            }
                            if (char.IsLetter(c)) break;
                        }
                    }
                    char mark = rtl ? '\u200F' : '\u200E';
                    open.Push(mark);
                    sb.Append(mark);
                }
                else if (ch == '\u2069' || ch == '\u202C')
                {
                    // A closer emits the mark of its opener, or the left-to-right mark when
                    // nothing is open; e.g. RLI x PDI becomes RLM x RLM.
                    sb.Append(open.Count > 0 ? open.Pop() : '\u200E');
                }
                else
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        public TextSize Measure(string text, string font, int size, bool bold, int maxWidth)
        {
            text = ForGdi(text);
            // One lock covers the shared Graphics and the font cache, neither of which is
            // thread-safe.
            lock (_lock)
            {
                var f = FontOf(_fonts, font, size, bold);
                // Direction here comes only from characters in the 0600–06FF block, checked after
                // the bidi rewrite.
                bool rtl = HasArabic(text);
                using (var fmt = Format(maxWidth > 0, rtl, StringAlignment.Near))
                {
                    // With a width limit, text wraps in a box of that width and effectively
                    // unlimited height. Without one, it is measured on a single line, with an
                    // empty string measured as a space so it still has one line's height.
                    SizeF sz = maxWidth > 0
                        ? _g.MeasureString(text ?? "", f, new SizeF(maxWidth, 1e6f), fmt)
                        : _g.MeasureString(string.IsNullOrEmpty(text) ? " " : text, f, new PointF(0f, 0f), fmt);
                    float lineHeight = f.GetHeight(_g);
                    // Line count is height over line height, rounded, with a minimum of one; e.g.
                    // 130 over 42 is 3.1, giving 3.
                    int lines = Math.Max(1, (int)Math.Round(sz.Height / Math.Max(1f, lineHeight)));
                    return new TextSize((int)Math.Ceiling(sz.Width), (int)Math.Ceiling(sz.Height), lines);
                }
            }
        }

        public bool FontExists(string font)
        {
            // Installed family names are read once per process and kept for case-insensitive
            // lookup, so fonts installed later are not seen.
            if (_installed == null)
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var fonts = new InstalledFontCollection())
                {
                    foreach (FontFamily fam in fonts.Families) names.Add(fam.Name);
                }
                _installed = names;
            }
            return _installed.Contains(font ?? "");
        }

        internal static bool HasArabic(string s)
        {
            foreach (char c in s ?? "")
                if (c >= '\u0600' && c <= '\u06FF') return true;
            return false;
        }

        public void Dispose()
        {
            foreach (var f in _fonts.Values) f.Dispose();
            _fonts.Clear();
            _g.Dispose();
            _bmp.Dispose();
        }

        private static readonly char[] Isolates = { '\u2066', '\u2067', '\u2068', '\u2069', '\u202A', '\u202B', '\u202C', '\u202D', '\u202E' };
    }
}
