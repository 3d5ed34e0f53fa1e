using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// نسخ الشركة نفسها في أكثر من مجلد: تبقى نسخة واحدة عاملة، والباقي أرشيف للعرض فقط.
    /// </summary>
    public static class CompanyCopies
    {
        /// <summary>علامة تميّز نسخة الأرشيف من النسخة العاملة.</summary>
        public const string ArchiveKey = "company.archiveCopy";

        /// <summary>مفتاح الملف: ملفات .amsql مفتاحها اسم قاعدتها، وغيرها مسار ملفها الكامل.</summary>
        public static string DbKeyOf(string path)
        {
            // A pointer file that cannot be read falls through to the path key, so an unreadable
            // .amsql file is keyed by its path and will not match a copy that points at the same
            // database.
            try { if (path.EndsWith(".amsql", StringComparison.OrdinalIgnoreCase)) return "sql:" + SqlCompany.ReadPointer(path).Database.ToUpperInvariant(); }
            catch { }
            // Keys are upper-cased so that paths differing only in letter case give one key, and
            // "sql:" or "file:" keeps the two kinds of key from ever being equal.
            return "file:" + Path.GetFullPath(path).ToUpperInvariant();
        }

        public sealed class Identity
        {
            public string Path, DbKey, Code, Name, Uid, LegalId, VatNo, CrNo;
            public bool Archive, Unreadable, HasDocs;
            public DateTime? CopiedAt;
        }

        /// <summary>
        /// Returns "" when the column is absent, so an older Company table without some of these
        /// fields reads as blank values instead of failing.
        /// </summary>
        static string Col(System.Data.IDataRecord r, string c)
        {
            for (int i = 0; i < r.FieldCount; i++)
                if (string.Equals(r.GetName(i), c, StringComparison.OrdinalIgnoreCase)) return Db.S(r, c).Trim();
            return "";
        }

        public static Identity Read(Db db, string path, string dbKey)
        {
            var xs = db.Query("SELECT * FROM Company", r => new Identity
            {
                Path = path, DbKey = dbKey,
                Code = Col(r, "Code"), Name = Col(r, "NameAr"), Uid = Col(r, "CompanyUid"),
                LegalId = Col(r, "LegalId"), VatNo = Col(r, "VatNo"), CrNo = Col(r, "CrNo"),
            });
            // An empty Company table gives no identity, and callers then skip that file.
            if (xs.Count == 0) return null;
            var i = xs[0];
            i.Archive = IsArchive(db);
            // نسخة فيها فاتورة مرفوعة أحقّ بالتسمية العاملة.
            i.HasDocs = db.TableExists("Documents") && db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE Status='P'") > 0;
            // وقت نسخها إلى مجلد آخر. نسخة لم تُنسخ خُلقَت في هذا الجهاز، فهي نسخة أساسية.
            if (db.TableExists("AuditLog"))
                i.CopiedAt = db.Query("SELECT MAX(LoggedAt) AS T FROM AuditLog WHERE ActionCode='migrate' OR (ActionCode='restore' AND Details LIKE ?)",
                    r => Db.NT(r, "T"), "%restored as new%")[0];
            return i;
        }

        /// <summary>تقرأ هوية كل شركة محلية في المجلدات، مرة واحدة لكل مفتاح. شركة تعذّرت قراءتها تُضاف موسومة بذلك.</summary>
        public static List<Identity> Scan(params string[] dirs)
        {
            var ids = new List<Identity>();
            var seen = new HashSet<string>();
            // Folders are normalised and de-duplicated, so passing the same folder twice, or a
            // null or empty entry, scans each real folder once.
            foreach (var dir in dirs.Where(d => !string.IsNullOrEmpty(d)).Select(d => Path.GetFullPath(d).TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase))
                foreach (var c in CompanyService.ListCompanies(dir))
                {
                    if (c.Remote) continue;
                    var dbKey = DbKeyOf(c.Path);
                    // Only the first file seen for a key is read, so the folder order decides
                    // which path stands for a shared database.
                    if (!seen.Add(dbKey)) continue;
                    try
                    {
                        using (var db = Db.Open(c.Path, createIfMissing: false, readOnly: true))
                        {
                            var id = Read(db, c.Path, dbKey);
                            if (id != null) ids.Add(id);
                        }
                    }
                    catch { ids.Add(new Identity { Path = c.Path, DbKey = dbKey, Name = c.NameAr ?? "", Unreadable = true }); }
                }
            return ids;
        }

        static IEnumerable<string> Ids(Identity i)
        {
            // Numbers shorter than five characters after normalising are dropped, so blanks and
            // short stray values never count as a shared number.
            return new[] { i.LegalId, i.VatNo, i.CrNo }.Select(CompanyIdentity.NormId).Where(x => x.Length >= 5);
        }

        /// <summary>الشركة نفسها: المفتاح نفسه، أو المعرّف نفسه، أو الاسم نفسه مع رقم مشترك من الرقم الموحد أو الضريبي أو السجل التجاري.</summary>
        public static bool Same(Identity a, Identity b)
        {
            if (a.DbKey != null && a.DbKey == b.DbKey) return true;
            // An empty Uid never matches, because two companies without one would otherwise count
            // as the same.
            if (a.Uid != "" && a.Uid == b.Uid) return true;
            var na = CompanyIdentity.NormName(a.Name); var nb = CompanyIdentity.NormName(b.Name);
            // A matching name alone is not enough; at least one legal, VAT or registration number
            // must also match.
            return na != "" && na == nb && Ids(a).Intersect(Ids(b)).Any();
        }

        /// <summary>أولى بالعمل: فيها فاتورة مرفوعة أولاً، ثم الأقدم نسخاً. نسخة لم تُنسخ قطّ أحقّ من نسخة منقولة.</summary>
        static int Compare(Identity a, Identity b)
        {
            // A copy with posted documents always outranks one without, whatever the copy dates
            // are.
            if (a.HasDocs != b.HasDocs) return a.HasDocs ? -1 : 1;
            // A null CopiedAt counts as MinValue, so a copy that was never copied sorts first. The
            // DbKey tie-break makes the order total, so exactly one of two equal copies wins.
            var c = (a.CopiedAt ?? DateTime.MinValue).CompareTo(b.CopiedAt ?? DateTime.MinValue);
            return c != 0 ? c : string.CompareOrdinal(a.DbKey, b.DbKey);
        }

        /// <summary>تكون أرشيفاً إذا وُجدت نسخة من الشركة نفسها أحقّ منها، أو إذا كانت منسوخة ووُجدت نسخة بالاسم نفسه تعذّرت قراءتها.</summary>
        public static bool ShouldBeArchive(Identity me, List<Identity> all)
        {
            foreach (var o in all)
            {
                if (o.DbKey == me.DbKey) continue;
                // An unreadable copy cannot be ranked. It archives only copied files that share
                // its name, so the original is never archived because of it.
                if (o.Unreadable) { if (me.CopiedAt != null && CompanyIdentity.NormName(o.Name) == CompanyIdentity.NormName(me.Name)) return true; continue; }
                if (Same(o, me) && Compare(o, me) < 0) return true;
            }
            return false;
        }

        public static bool IsArchive(Db db) => db.TableExists("Settings") && CompanyService.GetSetting(db, ArchiveKey, "0") == "1";

        public static void SetArchive(Db db, bool archive, string why)
        {
            // The flag on the open connection is always set, even when the stored setting already
            // matches and nothing is written or logged.
            db.ArchiveCopy = archive;                 // حالة الاتصال المفتوح تُضبط دائماً، ولو لم يتغيّر الملف
            if (IsArchive(db) == archive) return;
            CompanyService.SetSetting(db, ArchiveKey, archive ? "1" : "0");
            new AuditService(db).Log(null, archive ? "archiveCopy" : "archiveCopyCleared", "Company", null, why);
        }

        /// <summary>تقرّر هل النسخة المفتوحة أرشيف، بمقارنتها بالشركات في مجلدها وفي مجلد البيانات.</summary>
        public static void Decide(Db db, string path, string dir, string why)
        {
            var me = Read(db, path, path == null ? null : DbKeyOf(path));
            if (me == null) return;
            // A database opened without a path gets a unique key, so the DbKey check can never
            // match it to itself or to another file.
            if (me.DbKey == null) me.DbKey = "new:" + Guid.NewGuid().ToString("N");   // بلا مسار: مفتاح فريد لا يطابق غيرها
            SetArchive(db, ShouldBeArchive(me, Scan(dir, AppPaths.CompaniesDir)), why);
        }

        /// <summary>عند الدخول: هل هذه النسخة أرشيف، محفوظاً فيها أو بمقارنتها بالنسخ الأخرى.</summary>
        public static bool CheckAtLogin(Db db, string path)
        {
            // A copy that is already marked stays archived without a rescan.
            if (db.ArchiveCopy) return true;
            var me = Read(db, path, DbKeyOf(path));
            return me != null && ShouldBeArchive(me, Scan(Path.GetDirectoryName(Path.GetFullPath(path)), AppPaths.CompaniesDir));
        }

        /// <summary>وصم كل النسخ الزائدة في مجلد واحد. يعيد عدد ما وصم.</summary>
        public static int MarkDuplicates(string dir, Action<string> log)
        {
            int n = 0;
            var all = Scan(dir);
            // Copies that are already archived or unreadable are not re-marked, but they still
            // take part in the ranking through "all".
            foreach (var me in all.Where(x => !x.Unreadable && !x.Archive))
                if (ShouldBeArchive(me, all))
                {
                    // This opens the file with the default mode, unlike the read-only scan,
                    // because it writes the setting.
                    using (var db = Db.Open(me.Path))
                        SetArchive(db, true, "another copy of the same company on this computer ranks first");
                    if (log != null) log("archive copy (view-only): " + me.Code);
                    n++;
                }
            return n;
        }
    }
}
