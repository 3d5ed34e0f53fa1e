/*
 * Validates, stores and loads the PNG and JPEG images that print templates reference by content
 * hash. Check reads the type from the leading bytes, caps the byte size and reads pixel dimensions
 * from the header. Put runs Check, then calls Store inside one transaction, so an image is
 * inserted once per hash and audited only when new. Load returns image bytes for a set of hashes
 * from a process-wide cache keyed by database and hash, and re-hashes every database read before
 * returning or caching it. CheckTemplate validates a saved template's image roles, presence and
 * total size.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.Printing
{
    /// <summary>
    /// صور نماذج الطباعة: تخزين وجلب وكشف النوع وقياس الأبعاد.
    /// </summary>
    public static class TemplateImages
    {
        /// <summary>
        /// Per-image limit of 307200 bytes; Check reports it as 300 in its message.
        /// </summary>
        public const int MaxBytes = 300 * 1024;
        /// <summary>
        /// Limit on the summed SizeBytes of the distinct images in one template, 1048576 bytes,
        /// reported as 1024.
        /// </summary>
        public const int MaxPerTemplate = 1024 * 1024;
        /// <summary>
        /// Largest allowed width or height in pixels, applied to each side separately.
        /// </summary>
        public const int MaxSide = 4000;
        /// <summary>موقع كل صورة في القالب.</summary>
        public static readonly string[] Roles = new[] { "logo2", "stamp", "signature", "background" };

        /// <summary>
        /// نوع الصورة من أول بايتاتها.
        /// </summary>
        public static string Sniff(byte[] b)
        {
            // Fewer than 12 bytes is never recognised, even for JPEG; null means an unsupported
            // type, and every caller here treats it as rejection.
            if (b == null || b.Length < 12) return null;
            // Full eight-byte PNG signature.
            if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
                && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A) return "image/png";
            // JPEG start-of-image marker followed by the 0xFF of the next marker.
            if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
            return null;
        }

        /// <summary>أبعاد PNG وJPEG من ترويستهما لا من الملف كاملاً.</summary>
        public static int[] Size(byte[] b)
        {
            // Returns {width, height}, or null when the type is unknown or the header can't be
            // parsed; Check relies on null to reject.
            string m = Sniff(b);
            if (m == "image/png")
            {
                // The PNG header chunk must come first after the signature: its type bytes sit at
                // 12..15, and its big-endian width and height at 16 and 20.
                if (b.Length < 24 || b[12] != 0x49 || b[13] != 0x48 || b[14] != 0x44 || b[15] != 0x52) return null;
                return new[] { BigEndian(b, 16), BigEndian(b, 20) };
            }
            if (m == "image/jpeg")
            {
                // Walks JPEG markers from just after the start-of-image pair until a
                // start-of-frame segment is found.
                int i = 2;
                // Keeps i+8 inside the array, the last byte a frame-header read needs.
                while (i + 9 < b.Length)
                {
                    // Bytes that are not a marker prefix, such as fill bytes, are stepped over one
                    // at a time.
                    if (b[i] != 0xFF) { i++; continue; }
                    byte mk = b[i + 1];
                    // These markers carry no length field, so only the two marker bytes are
                    // skipped.
                    if (mk == 0xD8 || mk == 0x01 || (mk >= 0xD0 && mk <= 0xD7)) { i += 2; continue; }
                    // The big-endian segment length counts its own two bytes but not the marker.
                    int seg = (b[i + 2] << 8) | b[i + 3];
                    // A length below 2 can't cover its own field, so the header is treated as
                    // unparseable.
                    if (seg < 2) return null;
                    // Start-of-frame markers are C0..CF except C4, C8 and CC, which share that
                    // range with other segment types.
                    bool sof = mk >= 0xC0 && mk <= 0xCF && mk != 0xC4 && mk != 0xC8 && mk != 0xCC;
                    // The frame header holds precision at i+4, height at i+5..6 and width at
                    // i+7..8; width goes first to match the PNG order.
                    if (sof) return new[] { (b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6] };
                    // Skips the marker and its segment; e.g. FF E0 00 10 at i=2 moves i to 20.
                    i += 2 + seg;
                }
            }
            return null;
        }

        private static int BigEndian(byte[] b, int at)
        {
            // A top byte of 0x80 or more gives a negative int, which Check then rejects as a
            // dimension below 1.
            return ((int)b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
        }

        /// <summary>بصمة الصورة نفسها، منفصلة عن بصمة القالب.</summary>
        public static string HashOf(byte[] b) { return TemplateJson.HashBytes(b); }

        /// <summary>
        /// Throws a BusinessException at the first failing rule: type, then byte size, then
        /// dimensions; an unreadable header reuses the type message.
        /// </summary>
        public static void Check(byte[] b)
        {
            if (Sniff(b) == null) throw new BusinessException(L.T("err.tplImageType"));
            if (b.Length > MaxBytes) throw new BusinessException(L.T("err.tplImageBig", MaxBytes / 1024));
            int[] d = Size(b);
            if (d == null || d[0] < 1 || d[1] < 1 || d[0] > MaxSide || d[1] > MaxSide)
                throw new BusinessException(L.T("err.tplImageType"));
        }

        /// <summary>
        /// تخزين صورة: البحث والإدراج معاً في معاملة واحدة، ويُسجَّل في
        /// سجل التدقيق إن أُدرجت فعلاً.
        /// </summary>
        public static string Put(Session s, byte[] b)
        {
            // The permission is demanded before any validation or database work.
            s.Demand("print.design");
            Check(b);
            string h = HashOf(b);
            // The audit entry and the new row commit together or not at all.
            s.Db.InTransaction(delegate
            {
                // An anonymous session stores a null creator.
                if (Store(s.Db, b, s.User == null ? (int?)null : s.User.Id))
                    new AuditService(s.Db).Log(s.User, "image",
                        "PrintTemplate", 0, h + " " + b.Length + " bytes");
            });
            // The hash is returned whether the image was new or already stored.
            return h;
        }

        /// <summary>
        /// إدراج الصورة إن لم تكن موجودة، داخل معاملة المستدعي.
        /// يعيد هل أدرج أم وجدها.
        /// </summary>
        internal static bool Store(Db db, byte[] b, int? userId)
        {
            // Precondition: b has already passed Check, because the insert uses Size's dimensions;
            // this must run inside the caller's transaction for the lock to last.
            string h = HashOf(b);
            // على خادم SQL يؤخذ القفل طوال المعاملة.
            int have = db.ScalarInt(
                (db.IsSql ? "SELECT COUNT(*) FROM PrintTemplateImages WITH (UPDLOCK, HOLDLOCK) WHERE ImgHash=?"
                          : "SELECT COUNT(*) FROM PrintTemplateImages WHERE ImgHash=?"), h);
            // The same hash means the same bytes, so the existing row is kept and nothing is
            // inserted.
            if (have > 0) return false;
            int[] d = Size(b);
            // Mime and dimensions are derived again from the bytes; CreatedAt is local time.
            db.Execute(
                "INSERT INTO PrintTemplateImages (ImgHash, Mime, WidthPx, HeightPx, SizeBytes, " +
                "ImageData, CreatedBy, CreatedAt) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                h, Sniff(b), d[0], d[1], b.Length, b, Db.N(userId), DateTime.Now);
            return true;
        }

        /// <summary>كل صورة مستعملة في قالب، دون تكرار.</summary>
        public static List<string> HashesOf(Tpl t)
        {
            // Only Image elements count; the ordinal Distinct keeps hashes that differ only in
            // case apart.
            return t.Elements.Where(e => e.Type == "Image" && !string.IsNullOrEmpty(e.ImageHash))
                             .Select(e => e.ImageHash).Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// يُحمّل الصور المطلوبة، والذاكرة المؤقتة مفتاحها قاعدة البيانات والبصمة.
        /// تُفحص البصمة قبل الإعادة فلا تُعاد صورة تغيّرت بياناتها.
        /// </summary>
        public static Dictionary<string, byte[]> Load(Db db, IEnumerable<string> hashes)
        {
            var out_ = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // Duplicate hashes in the request are removed, so each one is looked up once.
            var need = hashes.Distinct(StringComparer.Ordinal).ToList();
            if (need.Count == 0) return out_;
            // The prefix separates sources, so the same hash read from two databases is cached
            // twice.
            string src = (db.IsSql ? "sql:" + db.Database : "jet:" + db.FilePath) ?? "";
            var miss = new List<string>();
            // The cache is only touched under its own lock; the database reads below run outside
            // it.
            lock (Cache) foreach (var h in need)
            {
                byte[] b;
                if (Cache.TryGetValue(src + "|" + h, out b)) out_[h] = b; else miss.Add(h);
            }
            foreach (var h in miss)
            {
                var rows = db.Query<byte[]>(
                    "SELECT ImageData FROM PrintTemplateImages WHERE ImgHash=?",
                    r => r["ImageData"] as byte[], h);
                // A missing row, null data, or bytes whose hash differs from the key are left out
                // of the result, so callers must handle absent hashes.
                if (rows.Count > 0 && rows[0] != null && HashOf(rows[0]) == h)
                {
                    out_[h] = rows[0];
                    // Only verified bytes are cached; the same array instance is shared by the
                    // cache and every caller that receives it.
                    lock (Cache) Cache[src + "|" + h] = rows[0];
                }
            }
            return out_;
        }

        /// <summary>
        /// Entries are only added, never removed.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Cache =
            new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>
        /// يُفحص القالب المحفوظ: صور بمواقع معروفة فقط، وكل ما يستعمله موجود،
        /// ومجموع أحجامها ضمن النصاب.
        /// </summary>
        public static void CheckTemplate(Db db, Tpl t)
        {
            // A template with no image hashes passes without touching the database.
            var hs = HashesOf(t);
            if (hs.Count == 0) return;
            // Each hashed image element's Format must name one of Roles, e.g. stamp; any other
            // value rejects the template.
            if (t.Elements.Any(e => e.Type == "Image" && !string.IsNullOrEmpty(e.ImageHash)
                                  && !Roles.Contains(e.Format)))
                throw new BusinessException(L.T("err.tplImageType"));
            var sizes = new Dictionary<string, int>(StringComparer.Ordinal);
            // When the table is absent, no sizes are found, and every hash counts as missing
            // below.
            if (db.TableExists("PrintTemplateImages"))
                foreach (string h in hs)
                {
                    var rows = db.Query<int>("SELECT SizeBytes FROM PrintTemplateImages WHERE ImgHash=?",
                        r => Db.I(r, "SizeBytes"), h);
                    if (rows.Count > 0) sizes[h] = rows[0];
                }
            if (hs.Any(h => !sizes.ContainsKey(h))) throw new BusinessException(L.T("err.tplImageMissing"));
            // Each distinct image counts once; e.g. four distinct 300 KB images total 1200 KB and
            // exceed the 1024 KB limit.
            if (sizes.Values.Sum() > MaxPerTemplate) throw new BusinessException(L.T("err.tplImagesTotal", MaxPerTemplate / 1024));
        }
    }
}
