using System.IO;
using System.Security.Cryptography;
using System.Text;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// The SQL login password of a sub-device.
    ///
    /// The password cannot live in the .amsql file (it is editable plain text). So it is protected with
    /// DPAPI, bound to the LocalMachine key, in a .key file next to that file.
    /// </summary>
    public static class DeviceSecret
    {
        public static string FileFor(string pointerFile) => pointerFile + ".key";

        /// <summary>
        /// Binding the entropy to the database name means a key file only decrypts for the database
        /// it was saved with.
        /// </summary>
        static byte[] Entropy(string database) => Encoding.UTF8.GetBytes("Mehwar|" + (database ?? ""));

        public static void Save(string pointerFile, string database, string password)
        {
            // LocalMachine scope lets any user account on this computer decrypt the file, and no
            // other computer can.
            byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy(database),
                DataProtectionScope.LocalMachine);
            File.WriteAllBytes(FileFor(pointerFile), enc);
        }

        public static string Load(string pointerFile, string database)
        {
            string f = FileFor(pointerFile);
            // A missing file and one that will not decrypt give the same message, since both need
            // a new link code.
            if (!File.Exists(f)) throw new DatabaseUnavailableException("هذا الجهاز موقوف من الجهاز الرئيسي أو أن كود الربط قديم. اطلب من مدير البرنامج على الجهاز الرئيسي كود ربط جديد لهذا الجهاز ثم «ربط بجهاز رئيسي».", null);
            try
            {
                byte[] enc = File.ReadAllBytes(f);
                byte[] raw = ProtectedData.Unprotect(enc, Entropy(database), DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(raw);
            }
            catch (CryptographicException ex)
            {
                throw new DatabaseUnavailableException("هذا الجهاز موقوف من الجهاز الرئيسي أو أن كود الربط قديم. اطلب من مدير البرنامج على الجهاز الرئيسي كود ربط جديد لهذا الجهاز ثم «ربط بجهاز رئيسي».", ex);
            }
        }
    }
}
