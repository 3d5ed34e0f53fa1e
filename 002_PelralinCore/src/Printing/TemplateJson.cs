/*
 * Converts print templates between Tpl objects and JSON text. Write emits every field in a fixed
 * order through the small W writer, so the same template always yields the same text, and it picks
 * FormatVersion from the features the template uses. Read parses the text with
 * JavaScriptSerializer into dictionaries, then maps them field by field through the S, I, B, Strs
 * and Objs helpers, which supply defaults for missing or null keys and throw a BusinessException
 * for any wrongly typed value. Hash and HashBytes produce SHA-256 fingerprints of template text
 * and image bytes, and Clone deep-copies by writing and then reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Printing
{
    /// <summary>
    /// نماذج الطباعة — كتابة JSON بتنسيق ثابت وقراءته بصرامة.
    /// </summary>
    public static class TemplateJson
    {
        /// <summary>
        /// Cap on JSON length in characters, used both as a pre-check and as the serializer's own
        /// limit.
        /// </summary>
        public const int MaxLength = 2 * 1024 * 1024;

        public static string Write(Tpl t)
        {
            // W tracks nesting itself, so every Open or ArrOpen below must be paired, in order,
            // with its Close or ArrClose.
            var w = new W();
            w.Open();
            // النسخة 3 حين توجد صورة، و2 حين يوجد Never، وإلا 1.
            w.Int("FormatVersion", t.Elements.Any(e => !string.IsNullOrEmpty(e.ImageHash)) ? 3
                : (t.Elements.Any(e => e.VisibleWhen == "Never") ? 2 : 1));
            // Read looks keys up by name, so this fixed order matters only for keeping the text,
            // and so Hash, stable.
            w.Str("Id", t.Id); w.Str("Name", t.Name); w.Str("Family", t.Family);
            w.Str("Paper", t.Paper);
            w.Strs("Kinds", t.Kinds); w.Strs("DocTypes", t.DocTypes);
            w.Bool("Landscape", t.Landscape); w.Str("Direction", t.Direction);
            w.Int("MarginT", t.MarginT); w.Int("MarginR", t.MarginR);
            w.Int("MarginB", t.MarginB); w.Int("MarginL", t.MarginL);
            w.Str("FontFamily", t.FontFamily);
            w.Int("BaseSize", t.BaseSize); w.Int("TitleSize", t.TitleSize);
            w.Str("Digits", t.Digits); w.Str("Language", t.Language); w.Str("Accent", t.Accent);
            w.Str("SystemKey", t.SystemKey); w.Int("SystemRevision", t.SystemRevision);

            // Each array entry starts with Item, so a comma lands before every entry except the
            // first.
            w.Key("Bands"); w.ArrOpen();
            foreach (var b in t.Bands) { w.Item(); w.Open();
                w.Str("Id", b.Id); w.Str("Type", b.Type); w.Int("Height", b.Height);
                w.Close(); }
            w.ArrClose();

            w.Key("Elements"); w.ArrOpen();
            foreach (var e in t.Elements) { w.Item(); w.Open();
                w.Str("Id", e.Id); w.Str("BandId", e.BandId); w.Str("Type", e.Type);
                w.Str("BlockKind", e.BlockKind);
                w.Int("X", e.X); w.Int("Y", e.Y); w.Int("W", e.W); w.Int("H", e.H); w.Int("Z", e.Z);
                w.Str("Binding", e.Binding); w.Str("CaptionAr", e.CaptionAr); w.Str("CaptionEn", e.CaptionEn);
                w.Str("Text", e.Text); w.Str("Format", e.Format);
                // A null Style is written as a default TplStyle, so Read always finds a Style
                // object on elements written here.
                var s = e.Style ?? new TplStyle();
                w.Key("Style"); w.Open();
                w.Str("Font", s.Font); w.Int("Size", s.Size); w.Bool("Bold", s.Bold);
                w.Str("Align", s.Align); w.Str("Color", s.Color); w.Str("Fill", s.Fill);
                w.Int("Border", s.Border); w.Close();
                w.Str("Direction", e.Direction); w.Str("VisibleWhen", e.VisibleWhen); w.Bool("CanGrow", e.CanGrow);
                // Pinned and ImageHash are omitted when false or empty; Read defaults them to
                // false and an empty string, so round trips keep their values.
                if (e.Pinned) w.Bool("Pinned", true);
                if (!string.IsNullOrEmpty(e.ImageHash)) w.Str("ImageHash", e.ImageHash);

                // Rows and Columns are always written, as [] when empty.
                w.Key("Rows"); w.ArrOpen();
                foreach (var r in e.Rows) { w.Item(); w.Open();
                    w.Str("Binding", r.Binding); w.Bool("Visible", r.Visible);
                    w.Str("CaptionAr", r.CaptionAr); w.Str("CaptionEn", r.CaptionEn);
                    w.Bool("Bold", r.Bold); w.Int("Size", r.Size); w.Int("Order", r.Order);
                    w.Close(); }
                w.ArrClose();

                w.Key("Columns"); w.ArrOpen();
                foreach (var c in e.Columns) { w.Item(); w.Open();
                    w.Str("Binding", c.Binding); w.Bool("Visible", c.Visible);
                    w.Str("CaptionAr", c.CaptionAr); w.Str("CaptionEn", c.CaptionEn);
                    w.Int("Width", c.Width); w.Str("Align", c.Align); w.Int("Order", c.Order);
                    w.Close(); }
                w.ArrClose();

                w.Close();
            }
            w.ArrClose();
            w.Close();
            return w.ToString();
        }

        public static Tpl Read(string json)
        {
            // Null, empty or over-long text is rejected before parsing; every failure in Read uses
            // err.tplInvalid, except the version check.
            if (string.IsNullOrEmpty(json)) throw new BusinessException(L.T("err.tplInvalid"));
            if (json.Length > MaxLength) throw new BusinessException(L.T("err.tplInvalid"));

            object a;
            try
            {
                // RecursionLimit 20 caps the nesting depth; any parser exception, including one
                // for exceeding that depth, becomes the generic invalid-template error.
                a = new JavaScriptSerializer { MaxJsonLength = MaxLength, RecursionLimit = 20 }.DeserializeObject(json);
            }
            catch (Exception)
            {
                throw new BusinessException(L.T("err.tplInvalid"));
            }

            Tpl t;
            var d = a as Dictionary<string, object>;
            // The root must be a JSON object; arrays and scalars are rejected.
            if (d == null) throw new BusinessException(L.T("err.tplInvalid"));
            t = new Tpl();
            // 1..3 تُقبل، وما فوقها يُرفض صراحة.
            t.FormatVersion = I(d, "FormatVersion", 0);
            if (t.FormatVersion < 1 || t.FormatVersion > Tpl.CurrentFormat)
                throw new BusinessException(L.T("err.tplFormat", t.FormatVersion));

            t.Id = S(d, "Id"); t.Name = S(d, "Name"); t.Family = S(d, "Family");
            t.Paper = S(d, "Paper");
            t.Kinds = Strs(d, "Kinds"); t.DocTypes = Strs(d, "DocTypes");
            t.Landscape = B(d, "Landscape");
            // Missing header keys fall back to these defaults, e.g. margins of 100 and direction
            // Rtl.
            t.Direction = S(d, "Direction", "Rtl");
            t.MarginT = I(d, "MarginT", 100); t.MarginR = I(d, "MarginR", 100);
            t.MarginB = I(d, "MarginB", 100); t.MarginL = I(d, "MarginL", 100);
            t.FontFamily = S(d, "FontFamily", "Segoe UI");
            t.BaseSize = I(d, "BaseSize", 90); t.TitleSize = I(d, "TitleSize", 150);
            t.Digits = S(d, "Digits", "Latin"); t.Language = S(d, "Language", "Ar");
            t.Accent = S(d, "Accent", "#1F4E79");
            t.SystemKey = S(d, "SystemKey"); t.SystemRevision = I(d, "SystemRevision", 0);

            // Objs yields lazily, so a malformed entry throws partway through this loop, and the
            // partly built Tpl is dropped with the exception.
            foreach (var bd in Objs(d, "Bands"))
                t.Bands.Add(new TplBand { Id = S(bd, "Id"), Type = S(bd, "Type"), Height = I(bd, "Height", 0) });

            foreach (var ed in Objs(d, "Elements"))
            {
                var e = new TplElement
                {
                    Id = S(ed, "Id"), BandId = S(ed, "BandId"), Type = S(ed, "Type"), BlockKind = S(ed, "BlockKind"),
                    X = I(ed, "X", 0), Y = I(ed, "Y", 0), W = I(ed, "W", 0), H = I(ed, "H", 0), Z = I(ed, "Z", 0),
                    Binding = S(ed, "Binding"), CaptionAr = S(ed, "CaptionAr"), CaptionEn = S(ed, "CaptionEn"),
                    Text = S(ed, "Text"), Format = S(ed, "Format"),
                    Direction = S(ed, "Direction", "Inherit"), VisibleWhen = S(ed, "VisibleWhen", "Always"),
                    CanGrow = B(ed, "CanGrow", true), Pinned = B(ed, "Pinned"),
                    ImageHash = S(ed, "ImageHash").ToUpperInvariant()
                };
                // The hash is upper-cased first, so lowercase hex is accepted; a non-empty hash
                // must then be exactly 64 hex digits, the form HashBytes produces, and may appear
                // only on an Image element.
                if (e.ImageHash.Length > 0 && (e.Type != "Image" || e.ImageHash.Length != 64
                    || e.ImageHash.Any(c => !Uri.IsHexDigit(c))))
                    throw new BusinessException(L.T("err.tplInvalid"));
                object sv;
                // A Style that is missing or is not an object is ignored without error, leaving
                // e.Style as TplElement initialises it.
                Dictionary<string, object> st = ed.TryGetValue("Style", out sv) ? sv as Dictionary<string, object> : null;
                if (st != null)
                    e.Style = new TplStyle
                    {
                        Font = S(st, "Font"), Size = I(st, "Size", 0), Bold = B(st, "Bold"),
                        Align = S(st, "Align", "Start"), Color = S(st, "Color", "#000000"),
                        Fill = S(st, "Fill"), Border = I(st, "Border", 0)
                    };

                // Rows and columns default Visible to true, while Bold defaults to false.
                foreach (var rd in Objs(ed, "Rows"))
                    e.Rows.Add(new TplRow
                    {
                        Binding = S(rd, "Binding"), Visible = B(rd, "Visible", true),
                        CaptionAr = S(rd, "CaptionAr"), CaptionEn = S(rd, "CaptionEn"),
                        Bold = B(rd, "Bold"), Size = I(rd, "Size", 0), Order = I(rd, "Order", 0)
                    });
                foreach (var cd in Objs(ed, "Columns"))
                    e.Columns.Add(new TplColumn
                    {
                        Binding = S(cd, "Binding"), Visible = B(cd, "Visible", true),
                        CaptionAr = S(cd, "CaptionAr"), CaptionEn = S(cd, "CaptionEn"),
                        Width = I(cd, "Width", 0), Align = S(cd, "Align"), Order = I(cd, "Order", 0)
                    });

                // A condition from PrintRules for this family and binding replaces the stored
                // VisibleWhen on every element type except Block and Text; with no condition, the
                // stored or default value stays.
                String when = PrintRules.ConditionOf(t.Family, e.Binding);
                if (when != null && e.Type != "Block" && e.Type != "Text")
                    e.VisibleWhen = when;

                t.Elements.Add(e);
            }
            return t;
        }

        public static string Hash(string json)
        {
            // The exact text is hashed, so any change in whitespace or key order gives a different
            // hash; null hashes as the empty string.
            return PrintLabels.Sha256(json ?? "");
        }

        /// <summary>
        /// بصمة بايتات الصورة نفسها، مستقلة عن بصمة القالب.
        /// </summary>
        public static string HashBytes(byte[] b)
        {
            // SHA-256 gives 32 bytes, written as 64 uppercase hex digits, the form that Read and
            // Load compare against; null hashes as empty input.
            using (var sha = SHA256.Create())
            {
                byte[] hs = sha.ComputeHash(b ?? new byte[0]);
                var z = new StringBuilder(64);
                foreach (byte x in hs) z.Append(x.ToString("X2"));
                return z.ToString();
            }
        }

        /// <summary>
        /// نسخة عميقة بالكتابة ثم القراءة.
        /// </summary>
        public static Tpl Clone(Tpl t)
        {
            // Going through Read gives the copy Read's rules: upper-cased hashes, PrintRules
            // visibility overrides, and a FormatVersion recomputed by Write. A null string field
            // comes back as an empty string rather than its Read default, and the call throws if
            // the template would fail to load.
            return Read(Write(t));
        }

        /// <summary>
        /// A missing key or JSON null gives the default; any non-string value, e.g. 5, rejects the
        /// whole template.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k, string def = "")
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return def;
            var s = v as string;
            if (s == null) throw new BusinessException(L.T("err.tplInvalid"));
            return s;
        }

        /// <summary>
        /// Accepts an int, a long within int range, or a decimal with no fractional part within int
        /// range; e.g. a decimal 12.0 gives 12, while 12.5, 3000000000, "12" or true reject.
        /// </summary>
        private static int I(Dictionary<string, object> d, string k, int def)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return def;
            if (v is int) return (int)v;
            if (v is long)
            {
                long l = (long)v;
                if (l < int.MinValue || l > int.MaxValue) throw new BusinessException(L.T("err.tplInvalid"));
                return (int)l;
            }
            if (v is decimal)
            {
                decimal m = (decimal)v;
                if (m != Math.Truncate(m) || m < int.MinValue || m > int.MaxValue) throw new BusinessException(L.T("err.tplInvalid"));
                return (int)m;
            }
            throw new BusinessException(L.T("err.tplInvalid"));
        }

        /// <summary>
        /// Only real JSON booleans count; the string "true" or the number 1 rejects.
        /// </summary>
        private static bool B(Dictionary<string, object> d, string k, bool def = false)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return def;
            if (v is bool) return (bool)v;
            throw new BusinessException(L.T("err.tplInvalid"));
        }

        /// <summary>
        /// قائمة نصوص؛ والنص المفرد ليس قائمة وإن كان قابلاً للتعداد.
        /// </summary>
        private static List<string> Strs(Dictionary<string, object> d, string k)
        {
            var l = new List<string>();
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return l;
            var items = v as System.Collections.IEnumerable;
            // A string enumerates as its chars, so it is excluded explicitly; any item that is not
            // a string, including null, rejects.
            if (items == null || v is string) throw new BusinessException(L.T("err.tplInvalid"));
            foreach (object o in items)
            {
                var s = o as string;
                if (s == null) throw new BusinessException(L.T("err.tplInvalid"));
                l.Add(s);
            }
            return l;
        }

        /// <summary>
        /// This iterator runs nothing until it is enumerated, and its errors surface inside the
        /// caller's foreach; a missing or null key yields nothing, and a non-list value or a
        /// non-object item rejects.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Objs(Dictionary<string, object> d, string k)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) yield break;
            var items = v as System.Collections.IEnumerable;
            if (items == null || v is string) throw new BusinessException(L.T("err.tplInvalid"));
            foreach (object o in items)
            {
                var x = o as Dictionary<string, object>;
                if (x == null) throw new BusinessException(L.T("err.tplInvalid"));
                yield return x;
            }
        }

        /// <summary>
        /// Minimal JSON builder; _first holds one flag per open object or array, true until that
        /// container's first entry has been written.
        /// </summary>
        private sealed class W
        {
            private readonly StringBuilder _b = new StringBuilder();
            private readonly Stack<bool> _first = new Stack<bool>();
            public void Open() { _b.Append('{'); _first.Push(true); }
            public void Close() { _b.Append('}'); _first.Pop(); }
            public void ArrOpen() { _b.Append('['); _first.Push(true); }
            public void ArrClose() { _b.Append(']'); _first.Pop(); }
            /// <summary>
            /// Writes a comma before every entry after the first in the current container, flipping
            /// the top flag on the first call.
            /// </summary>
            private void Sep() { if (_first.Peek()) { _first.Pop(); _first.Push(false); } else _b.Append(','); }
            public void Item() { Sep(); }
            /// <summary>
            /// Item starts a keyless array entry, and Key starts an object member.
            /// </summary>
            public void Key(string k) { Sep(); Esc(k); _b.Append(':'); }
            public void Str(string k, string v) { Key(k); Esc(v ?? ""); }
            public void Int(string k, int v) { Key(k); _b.Append(v.ToString(CultureInfo.InvariantCulture)); }
            public void Bool(string k, bool v) { Key(k); _b.Append(v ? "true" : "false"); }
            /// <summary>
            /// A null list is written as [], and null items as empty strings.
            /// </summary>
            public void Strs(string k, List<string> v) { Key(k); ArrOpen(); foreach (var s in (v ?? new List<string>())) { Item(); Esc(s ?? ""); } ArrClose(); }
            private void Esc(string s)
            {
                _b.Append('"');
                foreach (char c in s)
                {
                    if (c == '"') { _b.Append("\\\""); }
                    else if (c == '\\') { _b.Append("\\\\"); }
                    else if (c < 0x20 || c == (char)0x2028 || c == (char)0x2029 || c == (char)0x7F)
                        _b.Append('\\').Append('u').Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else _b.Append(c);
                }
                _b.Append('"');
            }
            public override string ToString() { return _b.ToString(); }
        }
    }
}
