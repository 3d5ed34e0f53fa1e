using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Item "sections": the Categories tree as a <c>Code / NameAr / NameEn</c>
    /// list, plus the per-section item-code build. A section is a Categories
    /// node; an item whose CategoryId is null is simply a loose item.
    /// </summary>
    public sealed class ItemSections
    {
        /// <summary>
        /// Company setting: when on (the default), a new item in a section with
        /// a numeric code gets "section code" + a 5-digit run as its code.
        /// </summary>
        public const string KeyCodeBySection = "items.codeBySection";

        readonly Session _s;
        Db Db => _s.Db;

        public ItemSections(Session s)
        {
            _s = s;
        }

        // ------------------------------------------------------------ reading

        static SimpleEntity Map(System.Data.IDataRecord r)
        {
            return new SimpleEntity
            {
                Id = Db.I(r, "Id"),
                Code = Db.S(r, "Code"),
                NameAr = Db.S(r, "NameAr"),
                NameEn = Db.S(r, "NameEn"),
                ParentId = Db.NI(r, "ParentId")
            };
        }

        /// <summary>The whole tree, ordered by code.</summary>
        public List<SimpleEntity> All()
        {
            return Db.Query("SELECT * FROM Categories ORDER BY Code, Id", Map);
        }

        /// <summary>The id and every descendant node.</summary>
        public HashSet<int> WithDescendants(int id)
        {
            // Loads the tree once and then repeats whole passes until a pass adds nothing, so
            // children that come before their parent in code order are still collected. A cycle
            // stops too, because set.Add returns false for ids already taken.
            List<SimpleEntity> all = All();
            var set = new HashSet<int> { id };
            bool found = true;
            while (found)
            {
                found = false;
                foreach (SimpleEntity x in all)
                    if (x.ParentId.HasValue && set.Contains(x.ParentId.Value) && set.Add(x.Id))
                        found = true;
            }
            return set;
        }

        // ------------------------------------------------------------ codes

        /// <summary>"root / section / sub", each part as Code then name. A missing or
        /// cyclic parent ends the climb quietly.</summary>
        public static string PathOf(List<SimpleEntity> all, int? id, bool ar)
        {
            var parts = new List<string>();
            var seen = new HashSet<int>();
            while (id.HasValue && seen.Add(id.Value))
            {
                SimpleEntity n = all.FirstOrDefault(x => x.Id == id.Value);
                if (n == null) break;
                parts.Insert(0, ((string.IsNullOrEmpty(n.Code) ? "" : n.Code + " ") + n.Name(ar)));
                id = n.ParentId;
            }
            return string.Join(" / ", parts);
        }

        static bool Numeric(string s)
        {
            long v;
            return !string.IsNullOrEmpty(s) && long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// The prefix for a new node under <paramref name="parentId"/>.
        /// Roots start at 11 and follow the highest numeric root code.
        /// A child extends its parent's code with 2 digits starting at 01
        /// (11 → 1101, 1102…), following the highest existing child.
        /// Codes already in use are skipped.
        /// </summary>
        public string NextCode(int? parentId)
        {
            List<SimpleEntity> all = All();
            if (!parentId.HasValue)
            {
                // 11 is the floor, so with no numeric root the first root is 11; roots 11 and 14
                // give 15, and gaps below the highest are never refilled.
                long c = 11;
                foreach (SimpleEntity x in all.Where(x => !x.ParentId.HasValue && Numeric(x.Code)))
                    c = Math.Max(c, long.Parse(x.Code, CultureInfo.InvariantCulture) + 1);
                string code = c.ToString(CultureInfo.InvariantCulture);
                while (all.Any(x => x.Code == code)) code = (++c).ToString(CultureInfo.InvariantCulture);
                return code;
            }
            SimpleEntity parent = all.FirstOrDefault(x => x.Id == parentId.Value);
            if (parent == null) throw new BusinessException("القسم الرئيسي غير موجود.");
            // A parent with no code gives an empty prefix, so its children are coded 01, 02 and so
            // on.
            string prefix = parent.Code ?? "";
            int n = 1;
            // Only children whose code is the parent's code plus exactly two characters count, so
            // parent 11 with children 1101 and 1104 gives 1105.
            foreach (SimpleEntity x in all.Where(x =>
                x.ParentId == parentId && x.Code != null && x.Code.Length == prefix.Length + 2 &&
                x.Code.StartsWith(prefix, StringComparison.Ordinal)))
            {
                int k;
                // int.TryParse accepts a sign, so a two-character suffix such as "-1" parses but
                // is never at least 1 and is ignored.
                if (int.TryParse((x.Code.Substring(prefix.Length)), out k) && k >= n) n = k + 1;
            }
            // The "00" format only pads, so after 99 children the suffix is 100 and the code grows
            // by three digits instead of two.
            string sub = prefix + n.ToString("00", CultureInfo.InvariantCulture);
            while (all.Any(x => x.Code == sub)) sub = prefix + (++n).ToString("00", CultureInfo.InvariantCulture);
            return sub;
        }

        // ------------------------------------------------------------ editing

        /// <summary>Create a section in one transaction with one audit row.
        /// Returns its id.</summary>
        public int Add(int? parentId, string nameAr, string nameEn)
        {
            _s.Demand("items.edit");
            if (string.IsNullOrWhiteSpace(nameAr)) throw new BusinessException("اكتب اسم القسم.");
            // The duplicate-name check compares the trimmed name and is limited to one level, so
            // the same name may appear under different parents.
            if (Db.ScalarInt(
                    "SELECT COUNT(*) FROM Categories WHERE NameAr=? AND " +
                    (parentId.HasValue ? "ParentId=?" : "ParentId IS NULL"),
                    parentId.HasValue ? new object[] { nameAr.Trim(), parentId.Value } : new object[] { nameAr.Trim() }) > 0)
                throw new BusinessException("يوجد قسم بنفس الاسم في هذا المستوى.");
            // The code is taken before the transaction opens, so two adds running at once can read
            // the same tree and be given the same code.
            string code = NextCode(parentId);
            return Db.InTransaction(() =>
            {
                int id = Db.Insert("Categories", new Row()
                    .Set("Code", code)
                    .Set("NameAr", nameAr.Trim())
                    .Set("NameEn", (nameEn ?? "").Trim())
                    .Set("ParentId", Db.N(parentId)));
                new AuditService(Db).Log(_s.User, "create", "Category", id, code + " " + nameAr.Trim());
                return id;
            });
        }

        /// <summary>
        /// Rename. The code is never touched.
        /// </summary>
        public void Rename(int id, string nameAr, string nameEn)
        {
            _s.Demand("items.edit");
            if (string.IsNullOrWhiteSpace(nameAr)) throw new BusinessException("اكتب اسم القسم.");
            Db.InTransaction(() =>
            {
                // An update count other than 1 is read as a missing id, and the throw inside the
                // transaction keeps the audit row from being written.
                if (Db.Execute("UPDATE Categories SET NameAr=?, NameEn=? WHERE Id=?",
                        nameAr.Trim(), (nameEn ?? "").Trim(), id) != 1)
                    throw new BusinessException("القسم غير موجود.");
                new AuditService(Db).Log(_s.User, "update", "Category", id, nameAr.Trim());
            });
        }

        /// <summary>Delete an EMPTY section. A section that still holds items
        /// or sub-sections is refused.</summary>
        public void Delete(int id)
        {
            _s.Demand("items.edit");
            // The item and sub-section counts run outside the transaction that deletes.
            if (Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE CategoryId=?", id) > 0)
                throw new BusinessException("لا يمكن حذف القسم لأن به أصنافًا. انقل الأصناف إلى قسم آخر أولًا.");
            if (Db.ScalarInt("SELECT COUNT(*) FROM Categories WHERE ParentId=?", id) > 0)
                throw new BusinessException("لا يمكن حذف القسم لأن به أقسامًا فرعية.");
            Db.InTransaction(() =>
            {
                Db.Execute("DELETE FROM Categories WHERE Id=?", id);
                new AuditService(Db).Log(_s.User, "delete", "Category", id, null);
            });
        }

        // ------------------------------------------------------------ grouping

        /// <summary>
        /// Put the selected item ids into <paramref name="toSection"/> (or out of
        /// any section). Only CategoryId changes; no item's Code is read or
        /// written. Returns the number of rows updated.
        /// </summary>
        public int MoveItems(IEnumerable<int> itemIds, int? toSection)
        {
            _s.Demand("items.edit");
            if (toSection.HasValue && Db.ScalarInt("SELECT COUNT(*) FROM Categories WHERE Id=?", toSection.Value) == 0)
                throw new BusinessException("القسم غير موجود.");
            // Duplicate ids are removed so that n counts each item row only once; ids with no row
            // add 0 to n.
            var ids = itemIds.Distinct().ToList();
            return Db.InTransaction(() =>
            {
                int n = 0;
                foreach (int id in ids)
                    n += Db.Execute("UPDATE Items SET CategoryId=? WHERE Id=?", Db.N(toSection), id);
                // One audit row is written for the whole move, whatever the count, and it has no
                // entity id.
                new AuditService(Db).Log(_s.User, "move", "Item", null,
                    n + " item(s) → section " + (toSection.HasValue ? toSection.Value.ToString(CultureInfo.InvariantCulture) : "none"));
                return n;
            });
        }

        /// <summary>
        /// The code a new item in the given section will get.
        ///
        ///  • When a section is given, items.codeBySection is on (the default)
        ///    and the section's code is numeric, the code is the section's code
        ///    followed by a 5-digit run, next after the highest in use —
        ///    e.g. section 81 → 8100001, then 8100002.
        ///  • Otherwise the flat next code from ItemService.
        ///
        /// Each candidate is checked against Items.Code before it is returned.
        /// </summary>
        public string NextItemCode(int? sectionId)
        {
            ItemService items = new ItemService(_s);
            // Any stored setting other than "1" turns section-based codes off, and a missing
            // setting counts as on.
            if (!sectionId.HasValue || CompanyService.GetSetting(Db, KeyCodeBySection, "1") != "1")
                return items.NextCode();

            string prefix = Convert.ToString(Db.Scalar("SELECT Code FROM Categories WHERE Id=?", sectionId.Value));
            // Convert.ToString gives an empty string for a missing section or a null code, and
            // Numeric rejects it, so such items get the flat code.
            if (!Numeric(prefix)) return items.NextCode();

            long n = 1;
            // LIKE also matches longer codes under the same prefix, so the length check keeps only
            // prefix plus exactly 5 digits. For section 81, code 8100007 makes n 8.
            foreach (string c in Db.Query<string>("SELECT Code FROM Items WHERE Code LIKE ?",
                r => Db.S(r, "Code"), prefix + "%"))
            {
                long k;
                if (c.Length == prefix.Length + 5 &&
                    long.TryParse(c.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out k) && k >= n)
                    n = k + 1;
            }
            string code = prefix + n.ToString("00000", CultureInfo.InvariantCulture);
            // Each candidate is checked against the table, but nothing is reserved, so a caller
            // that inserts later can still collide.
            while (Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE Code=?", code) > 0)
                code = prefix + (++n).ToString("00000", CultureInfo.InvariantCulture);
            return code;
        }
    }
}
