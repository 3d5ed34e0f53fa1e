/*
 * Runs an owner-only demo mode that is on only while the current license check succeeds and its
 * role equals DemoUser. Open creates or reuses one demo company per edition. It first records the
 * chosen edition in a text file under the data root. It then reuses the stored company when that
 * file still exists and its activity profile still matches. Otherwise it creates a new company and
 * deletes any partly created file if creation fails. Each edition's path and password are kept in
 * a ProtectedData-encrypted file bound to the current Windows user, read by LoadAll and rewritten
 * whole by SaveAll. SyncAtLogin updates the selected edition from the profile of a demo company
 * being opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;

namespace Pelralin.Core.Licensing
{
    public static class OwnerMode
    {
        /// <summary>
        /// Legal id given to every demo company; IsDemoCompany compares it only after
        /// CompanyIdentity.NormId on both sides.
        /// </summary>
        public const string DemoLegalId = "300000000000003";

        /// <summary>
        /// DemoName puts this prefix on every demo company name, and IsDemoCompany also requires it
        /// alongside the legal id.
        /// </summary>
        public const string NamePrefix = "تجربة المالك";

        /// <summary>
        /// Serves both as the license role that turns owner mode on and as the admin user name of
        /// each demo company.
        /// </summary>
        public const string DemoUser = "owner";

        public const string OnlyDemoMessage = "ترخيص هذا الجهاز للتجربة فقط ولا يعمل على هذه الشركة.";

        public const string MachineWideMessage =
            "غير متاح في وضع المالك: هذه العملية تغيّر إعدادات الجهاز كله (الشبكة، الأجهزة الفرعية، واتساب) وقد تؤثر على شركتك الحقيقية.";

        /// <summary>
        /// Any exception while reading LicenseGate.Status counts as inactive, so this getter never
        /// throws; a null, failed or license-less status is inactive too.
        /// </summary>
        public static bool Active
        {
            get
            {
                try
                {
                    LicenseStatus status = LicenseGate.Status;
                    return status != null && status.Ok && status.License != null
                        && status.License.Role == DemoUser;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static bool IsDemoCompany(string nameAr, string legalId)
        {
            // The legal id is checked first, so a company named with the prefix but carrying
            // another id is not a demo.
            if (CompanyIdentity.NormId(legalId) != CompanyIdentity.NormId(DemoLegalId))
            {
                return false;
            }
            // A null name becomes empty and fails the test; leading spaces are trimmed and the
            // prefix match is ordinal and exact.
            return (nameAr ?? "").Trim().StartsWith(NamePrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Does nothing outside owner mode; in owner mode it always throws BusinessException with
        /// MachineWideMessage, blocking whatever follows the call.
        /// </summary>
        public static void RefuseMachineWide()
        {
            if (!Active)
            {
                return;
            }

            throw new BusinessException(MachineWideMessage);
        }

        private static string SelectionFile => Path.Combine(AppPaths.DataRoot, "owner-edition.txt");

        private static string SecretFile => Path.Combine(AppPaths.DataRoot, "owner-demo.dat");

        /// <summary>
        /// A missing or unreadable file, or an id Editions.IsKnown rejects, falls back to
        /// "trading", so reading the selection never throws.
        /// </summary>
        public static string SelectedEdition
        {
            get
            {
                try
                {
                    string id = File.ReadAllText(SelectionFile).Trim();
                    return Editions.IsKnown(id) ? id : "trading";
                }
                catch
                {
                    return "trading";
                }
            }
        }

        private static void Select(string editionId)
        {
            // The data root is created first because WriteAllText does not create directories; any
            // earlier selection is overwritten.
            Directory.CreateDirectory(AppPaths.DataRoot);
            File.WriteAllText(SelectionFile, editionId);
        }

        public static string DemoName(EditionInfo ed)
        {
            return NamePrefix + " - " + ed.NameAr;
        }

        public static string ProfileFor(EditionInfo ed)
        {
            // The edition's first profile is its demo profile; an empty Profiles array throws
            // here.
            return ed.Profiles[0];
        }

        private static void RequireActive()
        {
            if (!Active)
            {
                throw new LicenseRequiredException("هذه العملية غير متاحة.");
            }
        }

        /// <summary>
        /// Returns the company file path and sets user and password for signing in. The selection
        /// is written before reuse or creation, so it is kept even if creation later fails.
        /// </summary>
        public static string Open(string editionId, out string user, out string password)
        {
            RequireActive();
            EditionInfo ed = Editions.Get(editionId);
            if (ed == null)
            {
                throw new ArgumentException("edition");
            }

            Select(ed.Id);
            user = DemoUser;

            Dictionary<string, Demo> all = LoadAll();
            // Reuse needs a stored entry, an existing file and a passing Fits check; otherwise a
            // new company is made and the entry is replaced after success.
            if (all.TryGetValue(ed.Id, out Demo keep)
                && File.Exists(keep.Path)
                && Fits(keep.Path, ed))
            {
                password = keep.Password;
                return keep.Path;
            }

            string name = DemoName(ed);
            List<CompanyFile> existing = CompanyService.ListCompanies(AppPaths.CompaniesDir);
            // A name clash gets a timestamp suffix so that cleanup after a failure matches only
            // this attempt's company by name.
            if (existing.Any(c => c.NameAr == name))
            {
                name = name + " (" + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ")";
            }
            // Paths present before creation, compared case-insensitively, let RemoveHalfMade
            // delete only files this attempt added.
            HashSet<string> before = new HashSet<string>(existing.Select(c => c.Path), StringComparer.OrdinalIgnoreCase);

            password = DemoData.NewPassword();
            // The admin is DemoUser with the fresh password, matching the out values. The fiscal
            // year starts on 1 January of the current year, and Activity sets the edition's demo
            // profile, which Fits checks on later reuse.
            NewCompanyRequest request = new NewCompanyRequest
            {
                Code = "OWN" + DateTime.Now.ToString("yyMMddHHmmss"),
                NameAr = name,
                NameEn = "Owner demo - " + ed.NameEn,
                VatNo = DemoLegalId,
                City = "الرياض",
                District = "حي العليا",
                Street = "طريق الملك فهد",
                BuildingNo = "1234",
                PostalCode = "12211",
                AdditionalNo = "5678",
                Address = "الرياض — بيانات تجريبية",
                Phone = "0500000000",
                AdminUser = DemoUser,
                AdminPassword = password,
                AdminFullName = "المالك (تجربة)",
                FiscalYearStart = new DateTime(DateTime.Today.Year, 1, 1),
                PricesIncludeVat = true,
                Activity = ProfileFor(ed),
                AddActivityAccounts = true
            };

            string path;
            try
            {
                // Creation goes through the replaceable CreateCompany delegate, with the edition's
                // trading-sample flag and a seeding callback for its demo data.
                path = DemoData.CreateWith(
                    AppPaths.CompaniesDir,
                    request,
                    EditionRegistry.DemoUsesTradingSample(ed.Id),
                    s => EditionRegistry.SeedDemo(ed.Id, s),
                    CreateCompany);
            }
            catch
            {
                // Partial results are cleaned up, then the original exception is rethrown
                // unchanged.
                RemoveHalfMade(name, before);
                throw;
            }

            // The entry is stored only after success, so a failed attempt leaves earlier entries
            // untouched.
            all[ed.Id] = new Demo { Path = path, Password = password };
            SaveAll(all);
            return path;
        }

        private static bool Fits(string path, EditionInfo ed)
        {
            // Editions that EditionRegistry does not know are accepted without opening the
            // database.
            if (EditionRegistry.Get(ed.Id) == null)
            {
                return true;
            }

            try
            {
                using (Db db = CompanyService.OpenCompany(path))
                {
                    string profile = ActivityService.Load(db).Profile.Id;
                    return profile == ProfileFor(ed);
                }
            }
            catch (Exception)
            {
                // Any failure to open or read the company counts as not fitting, which makes Open
                // create a new company.
                return false;
            }
        }

        public static void SyncAtLogin(Db db)
        {
            if (!Active || db == null)
            {
                return;
            }

            CompanyInfo company = CompanyService.Load(db);
            if (!IsDemoCompany(company.NameAr, company.LegalId))
            {
                return;
            }

            string profile = ActivityService.Load(db).Profile.Id;
            // An edition whose first profile equals the company's profile wins. Failing that, any
            // edition that lists the profile is used. Example: if profile P is first in edition B
            // and second in edition A, B is chosen.
            EditionInfo ed = Editions.All.FirstOrDefault(e => e.Profiles.Length > 0 && e.Profiles[0] == profile)
                ?? Editions.All.FirstOrDefault(e => e.Profiles.Contains(profile));
            // The file is written only when the edition changes; no match leaves the selection
            // alone.
            if (ed != null && ed.Id != SelectedEdition)
            {
                Select(ed.Id);
            }
        }

        /// <summary>
        /// Deletes companies that are new since the snapshot and carry this attempt's name. Every
        /// step swallows errors so cleanup never replaces the creation exception that Open
        /// rethrows.
        /// </summary>
        private static void RemoveHalfMade(string name, HashSet<string> before)
        {
            try
            {
                List<CompanyFile> after = CompanyService.ListCompanies(AppPaths.CompaniesDir);
                foreach (CompanyFile f in after.Where(x => !before.Contains(x.Path) && x.NameAr == name).ToList())
                {
                    // Outside Jet mode the company file is read as a pointer, and its database is
                    // dropped before the file itself is deleted.
                    if (!Edition.UseJet)
                    {
                        try
                        {
                            SqlCompany.DropDatabase(SqlCompany.ReadPointer(f.Path).Database);
                        }
                        catch
                        {
                        }
                    }
                    try
                    {
                        File.Delete(f.Path);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The same entropy must be passed to both Protect and Unprotect; changing it makes
        /// existing secret files undecryptable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("mehwar-owner-demo");

        /// <summary>
        /// A public, writable delegate, so the creation step Open uses can be replaced; it defaults
        /// to CompanyService.Create.
        /// </summary>
        public static Func<string, NewCompanyRequest, string> CreateCompany = CompanyService.Create;

        private static Dictionary<string, Demo> LoadAll()
        {
            Dictionary<string, Demo> result = new Dictionary<string, Demo>();
            if (!File.Exists(SecretFile))
            {
                return result;
            }

            string text;
            try
            {
                // An undecryptable file, such as one protected under another Windows user, is
                // renamed aside with a timestamp and an empty map is returned. The next SaveAll
                // then writes a fresh file instead of failing again.
                text = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    File.ReadAllBytes(SecretFile), Entropy, DataProtectionScope.CurrentUser));
            }
            catch
            {
                try
                {
                    File.Move(SecretFile, SecretFile + ".unreadable-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                }
                catch
                {
                }
                return result;
            }

            // Each line holds an edition id, path and password separated by tabs. Lines without
            // exactly three fields or with an empty id are skipped, and a repeated id keeps its
            // last line.
            foreach (string raw in text.Split('\n'))
            {
                // Strips a trailing carriage return so CRLF line ends also parse.
                string line = raw.TrimEnd('\r');
                string[] parts = line.Split(new[] { '\t' });
                if (parts.Length == 3 && parts[0].Length > 0)
                {
                    result[parts[0]] = new Demo { Path = parts[1], Password = parts[2] };
                }
            }
            return result;
        }

        /// <summary>
        /// The whole map is serialised and encrypted into a .new file, then swapped in with
        /// File.Replace or File.Move, so a failed write leaves the previous file intact.
        /// </summary>
        private static void SaveAll(Dictionary<string, Demo> all)
        {
            byte[] data = Encoding.UTF8.GetBytes(string.Join("\n", all
                .Select(kv => kv.Key + "\t" + kv.Value.Path + "\t" + kv.Value.Password)
                .ToArray()));
            byte[] sealedBytes = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

            string tmp = SecretFile + ".new";
            File.WriteAllBytes(tmp, sealedBytes);
            if (File.Exists(SecretFile))
            {
                File.Replace(tmp, SecretFile, null);
            }
            else
            {
                File.Move(tmp, SecretFile);
            }
        }

        /// <summary>
        /// One stored entry: a demo company's file path and its admin password.
        /// </summary>
        private sealed class Demo
        {
            public string Path;
            public string Password;
        }
    }
}
