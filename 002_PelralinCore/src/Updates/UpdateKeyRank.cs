using System.Globalization;
using System.Security.Principal;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Updates
{
    /// <summary>
    /// مرتبة مفتاح توقيع التحديث: الرقم بعد البادئة U.
    /// </summary>
    public static class UpdateKeyRank
    {
        public static int Rank(string keyId)
        {
            int n;
            // Only "U" followed by plain digits is valid; "U", "u3" or "U-1" give -1.
            if (keyId == null || keyId.Length <= 1 || keyId[0] != 'U'
                || !int.TryParse(keyId.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out n)) return -1;
            return n;
        }
        /// <summary>مفتاح يلغي مفتاحًا آخر إن كانت مرتبته أعلى.</summary>
        public static bool MayRevoke(string signer, string revoked)
        {
            int s = Rank(signer), r = Rank(revoked);
            // Both ranks must be positive, so U0 or a malformed id can neither revoke nor be
            // revoked.
            return s > 0 && r > 0 && s > r;
        }
    }
}
