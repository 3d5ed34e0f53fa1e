/*
 * Stores at most one picture per item as bytes in the ItemImages table. Set checks that the item
 * exists, that the bytes start with a JPEG or PNG signature and that they fit MaxBytes, then
 * updates or inserts and writes an audit entry. Get returns null for a missing or empty image, and
 * Remove audits only when a row was actually deleted.
 */
using System;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>صورة الصنف — صورة واحدة تُخزَّن كبيانات ثنائية في قاعدة البيانات،
    /// مصدر الصورة الوحيد ولا استدعاء لخدمات خارجية. المقبول صور حقيقية بحد 300 كيلوبايت.</summary>
    public sealed class ItemImageService
    {
        /// <summary>
        /// 307200 bytes; the size error shows it as 300 through MaxBytes / 1024.
        /// </summary>
        public const int MaxBytes = 300 * 1024;
        private readonly Session _s; private Db Db { get { return _s.Db; } }
        public ItemImageService(Session s) { _s = s; }

        /// <summary>التوقيع الحقيقي لا امتداد الملف: jpg (FF D8 FF) أو png (89 PNG).</summary>
        public static bool IsImage(byte[] d)
        {
            // Eight bytes are required because the PNG test reads d[0] to d[7], so any shorter
            // input is rejected, JPEG included.
            if (d == null || d.Length < 8) return false;
            bool jpg = d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF;
            bool png = d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47
                    && d[4] == 0x0D && d[5] == 0x0A && d[6] == 0x1A && d[7] == 0x0A;
            return jpg || png;
        }

        public bool Has(int itemId)
        {
            return Db.ScalarInt("SELECT COUNT(*) FROM ItemImages WHERE ItemId=?", itemId) > 0;
        }

        public byte[] Get(int itemId)
        {
            var list = Db.Query<byte[]>("SELECT ImageData FROM ItemImages WHERE ItemId=?", r => r["ImageData"] as byte[], itemId);
            // Returns null for no row, a database null (as byte[] yields null) or zero length, so
            // Has can be true while Get returns null.
            return (list.Count > 0 && list[0] != null && list[0].Length > 0) ? list[0] : null;
        }

        public void Set(int itemId, byte[] data)
        {
            _s.Demand("items.edit");
            if (Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE Id=?", itemId) == 0) throw new BusinessException(L.T("err.notFound"));
            // Null data fails here before data.Length is read on the next line, so this order of
            // checks matters.
            if (!IsImage(data)) throw new BusinessException(L.T("err.imageType"));
            if (data.Length > MaxBytes) throw new BusinessException(L.T("err.imageSize", MaxBytes / 1024));
            Db.InTransaction(() =>
            {
                var row = new Row().Set("ImageData", data).Set("UpdatedBy", _s.User.Id).Set("UpdatedAt", DateTime.Now);
                // Update reports affected rows; 0 means the item has no image row yet, so ItemId
                // is added to the same Row and it is inserted.
                if (Db.Update("ItemImages", row, "ItemId=?", itemId) == 0)
                {
                    row.Set("ItemId", itemId);
                    Db.Insert("ItemImages", row);
                }
                // Size is logged in whole KB by integer division, e.g. 1500 bytes logs as "1 KB".
                new AuditService(Db).Log(_s.User, "update", "Item", itemId, "picture " + (data.Length / 1024) + " KB");
            });
        }

        public void Remove(int itemId)
        {
            _s.Demand("items.edit");
            Db.InTransaction(() =>
            {
                // Removing a picture that does not exist changes nothing and writes no audit
                // entry.
                if (Db.Execute("DELETE FROM ItemImages WHERE ItemId=?", itemId) > 0)
                    new AuditService(Db).Log(_s.User, "update", "Item", itemId, "picture removed");
            });
        }
    }
}
