/*
 * Lists, opens, creates and edits company databases, which are either local working files or
 * pointer files that name a SQL Server database. ListCompanies scans a folder and reads each
 * remote pointer without connecting to it. It opens every other file to read its Company row, then
 * hands the list to Distinguish for ordering and notes. Load, Save and SetLockDate read and
 * rewrite that single Company row, and the two writers reload the session's Company afterwards;
 * the logo, watermark and other options go through GetSetting and SetSetting. Create validates a
 * request, checks the licence and builds the file or database, then migrates and seeds it in one
 * transaction, removing it again if anything fails. OpenCompany migrates and applies the update
 * floor before handing the connection to its caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;
using Pelralin.Core.Localization;
using Pelralin.Core.Updates;

namespace Pelralin.Core.Services
{
    // Companies: listing, creating and opening them, with their profile and settings.
    public static class CompanyService
    {
        /// <summary>
        /// Create compares this static value with "create.afterMasters" and "create.afterActivity"
        /// and throws inside its transaction when one matches. That drives the cleanup path in
        /// Create's catch; while it is null, nothing is injected.
        /// </summary>
        public static string FailurePoint; // tests only

        /// <summary>
        /// Returns an empty list when the folder does not exist. Each matched file adds at most one
        /// entry, built from its pointer, its Company row or its file name. A local pointer is
        /// skipped when the edition's extension is not .amsql, and a file whose Company table is
        /// empty adds nothing. The result is sorted and annotated by Distinguish before it is
        /// returned.
        /// </summary>
        public static List<CompanyFile> ListCompanies(string dir)
        {
            var list = new List<CompanyFile>();
            if (!Directory.Exists(dir))
            {
                return list;
            }
            // Working files of the edition's own kind are read, and pointer files to SQL Server databases as well.
            var paths = new List<string>(Directory.GetFiles(dir, "*" + AppPaths.CompanyExt));
            // When the edition's own extension is already .amsql, the first search has found these
            // files, so a second search would list each of them twice.
            if (!string.Equals(AppPaths.CompanyExt, ".amsql", StringComparison.OrdinalIgnoreCase))
            {
                paths.AddRange(Directory.GetFiles(dir, "*.amsql"));
            }
            foreach (var f in paths)
            {
                // Pointer files need extra handling before the generic open below; any other
                // extension goes straight to the open.
                if (f.EndsWith(".amsql", StringComparison.OrdinalIgnoreCase))
                {
                    SqlCompany.Pointer ptr = null;
                    // A pointer that cannot be read counts as null here, so it falls through to
                    // the local-pointer rule below rather than being listed as remote.
                    try { ptr = SqlCompany.ReadPointer(f); }
                    catch { ptr = null; }
                    if (ptr != null && ptr.IsRemote)
                    {
                        // A remote company is listed from its pointer without opening it.
                        var nm = !string.IsNullOrEmpty(ptr.CompanyName) ? ptr.CompanyName : ptr.Code ?? Path.GetFileNameWithoutExtension(f);
                        // The pointer carries one name, so it fills both language fields.
                        // ArchiveCopy and Created stay at their defaults, and a Created of
                        // DateTime.MinValue sorts before any real date in Distinguish.
                        list.Add(new CompanyFile
                        {
                            Path = f,
                            Code = ptr.Code,
                            NameAr = nm,
                            NameEn = nm,
                            Remote = true,
                            Server = ptr.Server,
                        });
                        continue;
                    }
                    // A local pointer is only opened where the edition works with that kind.
                    if (!string.Equals(AppPaths.CompanyExt, ".amsql", StringComparison.OrdinalIgnoreCase))
                    {
                        // In an edition whose own extension differs, a local or unreadable pointer
                        // is left out of the list altogether.
                        continue;
                    }
                }
                // Any exception from opening the file or querying it, including a missing Company
                // table, lands in the catch below, and the file is then listed by name only.
                try
                {
                    using (var db = Db.Open(f, false, true))
                    {
                        var items = db.Query(
                            "SELECT Code, NameAr, NameEn FROM Company", r => new CompanyFile
                            {
                                Path = f,
                                Code = Db.S(r, "Code"),
                                NameAr = Db.S(r, "NameAr"),
                                NameEn = Db.S(r, "NameEn"),
                            });
                        // Only the first Company row is used, and a table with no rows leaves the
                        // file out of the list.
                        if (items.Count > 0)
                        {
                            // Read while the connection is still open, because the check is made
                            // against the database itself.
                            items[0].ArchiveCopy = CompanyCopies.IsArchive(db);
                            // Ordering follows the company's own creation, not the working file's copy date.
                            if (f.EndsWith(".amsql", StringComparison.OrdinalIgnoreCase))
                            {
                                // The pointer's creation time is converted to local time so that
                                // it compares on the same footing as File.GetCreationTime values
                                // from local files. If reading fails, Created keeps its default.
                                try { items[0].Created = SqlCompany.ReadPointer(f).Created.ToLocalTime(); }
                                catch { /* list order only */ }
                            }
                            else
                            {
                                try { items[0].Created = File.GetCreationTime(f); }
                                catch { /* list order only */ }
                            }
                            // Exactly one entry per opened file, even if the Company table has
                            // several rows.
                            list.Add(items[0]);
                        }
                    }
                }
                catch
                {
                    // A file that cannot be read still gets listed from the file name.
                    list.Add(new CompanyFile { Path = f, NameAr = Path.GetFileNameWithoutExtension(f), NameEn = Path.GetFileNameWithoutExtension(f) });
                }
            }
            // Sorts the list in place and sets every entry's Note, so callers get the final
            // display order.
            Distinguish(list);
            return list;
        }

        // Copies that hold the same company are listed separately, and past that are indistinguishable. A restored copy
        // is named for when it was made.
        public static void Distinguish(List<CompanyFile> l)
        {
            // Archive copies and restored copies go last; otherwise oldest first.
            l.Sort((a, b) => a.ArchiveCopy != b.ArchiveCopy ? (a.ArchiveCopy ? 1 : -1)
                : a.IsRestoredCopy != b.IsRestoredCopy ? (a.IsRestoredCopy ? 1 : -1)
                : a.Created.CompareTo(b.Created));
            foreach (var c in l)
            {
                // Resetting first means that calling Distinguish again on the same list rebuilds
                // the notes instead of appending to old ones.
                c.Note = "";
                if (c.IsRestoredCopy)
                {
                    // When Created was never set, the last 12 characters of Code stand in for the
                    // time. For a code generated by Validate ("C" plus 12 timestamp digits, 13
                    // characters), that is exactly the timestamp part. Otherwise the time is
                    // formatted with the invariant culture, so the text does not change with the
                    // user's regional settings.
                    c.Note = L.T("lbl.restoredCopy",
                        c.Created == DateTime.MinValue ? c.Code.Substring(c.Code.Length - 12) : c.Created.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                }
                if (c.ArchiveCopy)
                {
                    // The archive label follows any restored-copy note after " — ", or stands
                    // alone.
                    c.Note = (c.Note == "" ? "" : c.Note + " — ") + L.T("lbl.archiveCopy");
                }
            }
            // Still identical past everything above: say what tells them apart.
            foreach (var g in l.GroupBy(x => x.ToString()).Where(g => g.Count() > 1))
            {
                foreach (var c in g)
                {
                    c.Note = (c.Note == "" ? "" : c.Note + " — ") + L.T("lbl.companyCode", c.Code);
                }
            }
        }

        /// <summary>
        /// Reads the single Company row and throws InvalidOperationException when the table is
        /// empty. Each column added in later schemas is probed with HasCol first, so an older
        /// database still loads, with "" or a fixed default for the missing values. Remote is taken
        /// from the connection, not from the row.
        /// </summary>
        public static CompanyInfo Load(Db db)
        {
            var items = db.Query("SELECT * FROM Company", r => new CompanyInfo
            {
                Id = Db.I(r, "Id"),
                Code = Db.S(r, "Code"),
                NameAr = Db.S(r, "NameAr"),
                NameEn = Db.S(r, "NameEn"),
                VatNo = Db.S(r, "VatNo"),
                CrNo = Db.S(r, "CrNo"),
                Address = Db.S(r, "Address"),
                Phone = Db.S(r, "Phone"),
                CurrencyAr = Db.S(r, "CurrencyAr"),
                CurrencyEn = Db.S(r, "CurrencyEn"),
                VatRate = Db.D(r, "VatRate"),
                PricesIncludeVat = Db.B(r, "PricesIncludeVat"),
                FiscalYearStart = Db.T(r, "FiscalYearStart"),
                LockDate = Db.NT(r, "LockDate"),
                AllowNegativeStock = Db.B(r, "AllowNegativeStock"),
                // A company created before this column existed has none.
                LegalId = HasCol(r, "LegalId") ? Db.S(r, "LegalId") : "",
                // A copy made before the column existed has none.
                CompanyUid = HasCol(r, "CompanyUid") ? Db.S(r, "CompanyUid") : "",
                Remote = db.IsRemote,
                // National address. A database made before these columns had none.
                Country = HasCol(r, "Country") && Db.S(r, "Country") != "" ? Db.S(r, "Country") : "المملكة العربية السعودية",
                Region = HasCol(r, "Region") ? Db.S(r, "Region") : "",
                City = HasCol(r, "City") ? Db.S(r, "City") : "",
                District = HasCol(r, "District") ? Db.S(r, "District") : "",
                Street = HasCol(r, "Street") ? Db.S(r, "Street") : "",
                BuildingNo = HasCol(r, "BuildingNo") ? Db.S(r, "BuildingNo") : "",
                AdditionalNo = HasCol(r, "AdditionalNo") ? Db.S(r, "AdditionalNo") : "",
                PostalCode = HasCol(r, "PostalCode") ? Db.S(r, "PostalCode") : "",
                Email = HasCol(r, "Email") ? Db.S(r, "Email") : "",
            });
            if (items.Count == 0)
            {
                throw new InvalidOperationException("Company row missing");
            }
            return items[0];
        }

        /// <summary>
        /// Linear, case-insensitive scan of the record's field names. Load calls it once per
        /// optional column on each row, so the cost grows with the column count.
        /// </summary>
        private static bool HasCol(IDataRecord r, string name)
        {
            for (int i = 0; i < r.FieldCount; i++)
            {
                if (string.Equals(r.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Steps in order: the Arabic name is required, digits are normalised, the address format
        /// is checked, then the licence or permission check runs, then two updates, the audit entry
        /// and the session reload. The digit normalisation changes the caller's CompanyInfo object
        /// itself. Code, LegalId, CompanyUid, FiscalYearStart and LockDate are never written here;
        /// LockDate has its own path through SetLockDate.
        /// </summary>
        public static void Save(Session s, CompanyInfo c)
        {
            if (string.IsNullOrWhiteSpace(c.NameAr))
            {
                throw new BusinessException(L.T("err.required", L.T("lbl.nameAr")));
            }
            // Numbers typed in Arabic digits are stored in Latin digits.
            c.BuildingNo = NationalAddress.Latin(c.BuildingNo);
            c.AdditionalNo = NationalAddress.Latin(c.AdditionalNo);
            c.PostalCode = NationalAddress.Latin(c.PostalCode);
            c.VatNo = NationalAddress.Latin(c.VatNo);
            c.CrNo = NationalAddress.Latin(c.CrNo);
            // The building number and postal code are checked before anything is stored.
            string k;
            // A non-null return is the message shown to the user, and nothing has been written yet
            // when it throws.
            var bad = NationalAddress.FormatProblem(c.BuildingNo, c.PostalCode, out k);
            if (bad != null)
            {
                throw new BusinessException(bad);
            }
            // A change of name goes through the licence check for the new name.
            var old = Load(s.Db);
            // Names are compared after CompanyIdentity.NormName. A change in spelling that
            // normalises to the same value therefore takes the ordinary permission path.
            if (CompanyIdentity.NormName(old.NameAr) != CompanyIdentity.NormName(c.NameAr))
            {
                LicenseGate.RequireCompany(c.NameAr, old.LegalId);
                s.DemandPermissionOnly("settings.edit");
            }
            else
            {
                s.Demand("settings.edit");
            }
            // The placeholders are positional, so the argument order must match the column list
            // exactly, with Id last. Null optional text is stored as "".
            s.Db.Execute("UPDATE Company SET NameAr=?, NameEn=?, VatNo=?, CrNo=?, Address=?, Phone=?, CurrencyAr=?, CurrencyEn=?, VatRate=?, PricesIncludeVat=?, AllowNegativeStock=? WHERE Id=?",
                c.NameAr, c.NameEn ?? "", c.VatNo ?? "", c.CrNo ?? "", c.Address ?? "", c.Phone ?? "", c.CurrencyAr ?? "", c.CurrencyEn ?? "",
                c.VatRate, c.PricesIncludeVat, c.AllowNegativeStock, c.Id);
            // The national-address columns go in a separate statement, each value trimmed and null
            // stored as "".
            s.Db.Execute("UPDATE Company SET Country=?, Region=?, City=?, District=?, Street=?, BuildingNo=?, AdditionalNo=?, PostalCode=?, Email=? WHERE Id=?",
                (c.Country ?? "").Trim(), (c.Region ?? "").Trim(), (c.City ?? "").Trim(), (c.District ?? "").Trim(), (c.Street ?? "").Trim(),
                (c.BuildingNo ?? "").Trim(), (c.AdditionalNo ?? "").Trim(), (c.PostalCode ?? "").Trim(), (c.Email ?? "").Trim(), c.Id);
            new AuditService(s.Db).Log(s.User, "update", "Company", c.Id, null);
            // Reloading makes the session hold the stored values, such as trimmed and Latin-digit
            // fields, not the caller's object.
            s.Company = Load(s.Db);
        }

        /// <summary>
        /// Requires the period.lock permission. Only the date part is stored, so a lock at any time
        /// of day covers the whole day, and null clears the lock. The audit detail is "unlocked" or
        /// the date in invariant yyyy-MM-dd. The session's Company is reloaded so later checks see
        /// the new date.
        /// </summary>
        public static void SetLockDate(Session s, DateTime? lockDate)
        {
            s.Demand("period.lock");
            s.Db.Execute("UPDATE Company SET LockDate=? WHERE Id=?", Db.N(lockDate == null ? (DateTime?)null : lockDate.Value.Date), s.Company.Id);
            new AuditService(s.Db).Log(s.User, "lock", "Company", s.Company.Id, lockDate == null ? "unlocked" : lockDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            s.Company = Load(s.Db);
        }

        // The logo and the watermark are kept in the company database as base64 text, as one Settings row each.
        public static byte[] GetLogo(Db db)
        {
            // A missing setting and an empty one both mean no logo. SetLogo(null) stores "", which
            // therefore reads back as null. Text that is not valid base64 makes
            // Convert.FromBase64String throw FormatException.
            var s = GetSetting(db, "company.logo", null);
            return string.IsNullOrEmpty(s) ? null : Convert.FromBase64String(s);
        }

        /// <summary>
        /// Permission is checked before the image, and the image before anything is written, so a
        /// refused call leaves the setting untouched. Passing null removes the logo, and the audit
        /// records either "removed" or the byte count.
        /// </summary>
        public static void SetLogo(Session s, byte[] image)
        {
            s.Demand("settings.edit");
            CheckImage(image);
            SetSetting(s.Db, "company.logo", image == null ? "" : Convert.ToBase64String(image));
            new AuditService(s.Db).Log(s.User, "update", "CompanyLogo", s.Company.Id, image == null ? "removed" : image.Length + " bytes");
        }

        /// <summary>
        /// Same storage rule as the logo, under its own key: empty or missing reads as null.
        /// </summary>
        public static byte[] GetWatermark(Db db)
        {
            var s = GetSetting(db, "company.watermark", null);
            return string.IsNullOrEmpty(s) ? null : Convert.FromBase64String(s);
        }

        /// <summary>
        /// Same sequence as SetLogo: permission, image check, write, audit. Only the setting key
        /// and the audit entity name differ.
        /// </summary>
        public static void SetWatermark(Session s, byte[] image)
        {
            s.Demand("settings.edit");
            CheckImage(image);
            SetSetting(s.Db, "company.watermark", image == null ? "" : Convert.ToBase64String(image));
            new AuditService(s.Db).Log(s.User, "update", "CompanyWatermark", s.Company.Id, image == null ? "removed" : image.Length + " bytes");
        }

        /// <summary>
        /// Null passes because it means removal.
        /// </summary>
        private static void CheckImage(byte[] b)
        {
            if (b == null)
            {
                return;
            }
            // The limit is 2 × 1024 × 1024 = 2,097,152 bytes; an image of exactly that size is
            // accepted.
            if (b.Length > 2 * 1024 * 1024)
            {
                throw new BusinessException(L.T("err.logoTooLarge"));
            }
            // These are the standard PNG and JPEG file signatures. The length guards keep the
            // indexing inside the array, so arrays of up to 8 bytes are never taken as PNG, and up
            // to 3 bytes never as JPEG.
            var png = b.Length > 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G';
            var jpg = b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF;
            if (!png && !jpg)
            {
                throw new BusinessException(L.T("err.imageFormat"));
            }
        }

        // ---- settings ----
        public static string GetSetting(Db db, string key, string def)
        {
            // Returns def only when the query yields no value for the key; any value found is
            // turned into a string.
            var v = db.Scalar("SELECT SVal FROM Settings WHERE SKey=?", key);
            return v != null ? Convert.ToString(v) : def;
        }

        /// <summary>
        /// Checks whether the key exists, then updates or inserts, so each key keeps a single row.
        /// A null value is stored as "".
        /// </summary>
        public static void SetSetting(Db db, string key, string val)
        {
            if (db.ScalarInt("SELECT COUNT(*) FROM Settings WHERE SKey=?", key) > 0)
            {
                db.Execute("UPDATE Settings SET SVal=? WHERE SKey=?", val ?? "", key);
            }
            else
            {
                db.Execute("INSERT INTO Settings (SKey, SVal) VALUES (?, ?)", key, val ?? "");
            }
        }

        // ---- create company ----
        public static string Create(string dir, NewCompanyRequest req)
        {
            // Only the main device may create a company.
            LicenseGate.RequireMainDevice();
            // One kind of numeral wherever these numbers are stored.
            req.BuildingNo = NationalAddress.Latin(req.BuildingNo);
            // Every number field is put into Latin digits before Validate, so length checks and
            // identity comparisons see the same digits that are later stored.
            req.AdditionalNo = NationalAddress.Latin(req.AdditionalNo);
            req.PostalCode = NationalAddress.Latin(req.PostalCode);
            req.VatNo = NationalAddress.Latin(req.VatNo);
            req.CrNo = NationalAddress.Latin(req.CrNo);
            req.LegalId = NationalAddress.Latin(req.LegalId);
            // Validate trims Code and may generate it, so it must run before the path is built
            // below. It also refuses a duplicate code or, on SQL Server, a duplicate identity.
            Validate(dir, req);
            // The same name and registration number is the same company on any machine, whatever else differs.
            {
                // The identity used for the licence falls back from LegalId to VatNo to CrNo,
                // taking the first non-blank value. The same chain repeats inside the transaction
                // for the stored LegalId, so the two must stay in step.
                var legal = (req.LegalId ?? "").Trim();
                if (legal == "")
                {
                    legal = (req.VatNo ?? "").Trim();
                }
                if (legal == "")
                {
                    legal = (req.CrNo ?? "").Trim();
                }
                LicenseGate.RequireCompany(req.NameAr, legal);
            }
            // Checked again here rather than trusting every caller to have done it.
            {
                string what;
                // A non-null result is the user-facing message. It is raised before any file or
                // database exists.
                var bad = NationalAddress.Problem(req, out what);
                if (bad != null)
                {
                    throw new BusinessException(bad);
                }
            }
            // Built with the same formula Validate uses for its existence check, so the two must
            // change together.
            var path = Path.Combine(dir, AppPaths.SafeFileName(req.Code) + AppPaths.CompanyExt);
            Directory.CreateDirectory(dir);
            string dbName = null;
            // dbName stays null on the Jet path, and the catch below uses that to choose which
            // kind of cleanup to run.
            if (Edition.UseJet)
            {
                Db.CreateEmpty(path);
            }
            else
            {
                // A free database name on the server, numbered if the plain one is taken.
                using (var a = SqlCompany.OpenMaster())
                {
                    dbName = SqlCompany.DatabaseNameFor(req.Code);
                    // Tries the plain name, then the name plus _2, _3 and so on until the server
                    // reports it free. The master connection is closed before the database is
                    // created.
                    for (int i = 2; SqlCompany.DatabaseExists(a, dbName); i++)
                    {
                        dbName = SqlCompany.DatabaseNameFor(req.Code) + "_" + i;
                    }
                }
                SqlCompany.CreateDatabase(dbName);
                // The pointer file takes the company's place in the folder, so it is what
                // ListCompanies and OpenCompany find later.
                SqlCompany.WritePointer(path, dbName, req.Code);
            }
            // Everything from opening the new database onward is covered by the cleanup below.
            try
            {
                using (var db = Db.Open(path, true, false))
                {
                    // The schema is built before the transaction starts, so the tables exist for
                    // the seeding inserts.
                    Schema.Migrate(db);
                    // The initial data is written in one transaction.
                    db.InTransaction(() =>
                    {
                        // Same fallback chain as the licence check above; the first non-blank
                        // value becomes the stored LegalId.
                        var tax = (req.LegalId ?? "").Trim();
                        if (tax == "")
                        {
                            tax = (req.VatNo ?? "").Trim();
                        }
                        if (tax == "")
                        {
                            tax = (req.CrNo ?? "").Trim();
                        }
                        // Currency is fixed to Saudi riyal, the lock date starts empty, negative
                        // stock starts off, and CreatedAt is the local time now. CompanyUid is a
                        // fresh GUID in hyphenated "D" form, 36 characters.
                        db.Insert("Company", new Row()
                            .Set("Code", req.Code).Set("NameAr", req.NameAr.Trim()).Set("NameEn", req.NameEn ?? "")
                            .Set("VatNo", req.VatNo ?? "").Set("CrNo", req.CrNo ?? "").Set("Address", req.Address ?? "").Set("Phone", req.Phone ?? "")
                            .Set("CurrencyAr", "ريال سعودي").Set("CurrencyEn", "SAR")
                            .Set("VatRate", req.VatRate).Set("PricesIncludeVat", req.PricesIncludeVat)
                            .Set("FiscalYearStart", req.FiscalYearStart.Date).Set("LockDate", DBNull.Value)
                            .Set("AllowNegativeStock", false).Set("CreatedAt", DateTime.Now).Set("LegalId", tax)
                            // The company's own long identity.
                            .Set("CompanyUid", Guid.NewGuid().ToString("D"))
                            .Set("Country", (req.Country ?? "").Trim()).Set("Region", (req.Region ?? "").Trim()).Set("City", (req.City ?? "").Trim())
                            .Set("District", (req.District ?? "").Trim()).Set("Street", (req.Street ?? "").Trim())
                            .Set("BuildingNo", (req.BuildingNo ?? "").Trim()).Set("AdditionalNo", (req.AdditionalNo ?? "").Trim())
                            .Set("PostalCode", (req.PostalCode ?? "").Trim()).Set("Email", (req.Email ?? "").Trim()));
                        // The chart must exist before SeedMasters, which looks up the accounts
                        // tagged CASH and BANK.
                        SeedChart(db);
                        SeedMasters(db);
                        if (FailurePoint == "create.afterMasters")
                        {
                            throw new InvalidOperationException("Injected failure at " + FailurePoint);
                        }
                        // Runs after the chart and masters are in place and before roles and users
                        // are created.
                        ActivityService.ApplyToNewCompany(db, req);
                        if (FailurePoint == "create.afterActivity")
                        {
                            throw new InvalidOperationException("Injected failure at " + FailurePoint);
                        }
                        // Three roles are made. Only the administrator role is created with the
                        // flag set to true, and no permission list is assigned to it here; the
                        // accountant gets AccountantPerms and the sales clerk the list below.
                        var us = new UserService(db);
                        var admin = us.CreateRole(null, "مدير النظام", "Administrator", true);   // system role
                        var acc = us.CreateRole(null, "محاسب", "Accountant", false);
                        var seller = us.CreateRole(null, "بائع", "Sales clerk", false);
                        us.SetRolePermissions(null, acc, AccountantPerms());
                        // A sales clerk defaults to the shift, both invoices and their companions, printing and
                        // reprint; edit and delete stay with the accountant.
                        var sales = new List<string>
                        {
                            Perm.DocCreate("SI"), Perm.DocPost("SI"), Perm.DocCreate("SR"), Perm.DocCreate("QT"), Perm.DocCreate("SO"),
                            Perm.DocCreate("RV"), Perm.DocPost("RV"), "reports.view", "items.view", "parties.view", "reports.print", "stock.negative",
                            "shift.open", "print.reprint"
                        };
                        // Each module adds its own permissions for a sales clerk.
                        foreach (var m in EditionRegistry.Modules)
                        {
                            // Module permissions are appended as given, after the fixed list and
                            // before the per-document view and print rights.
                            sales.AddRange(m.SalesClerkPermissions());
                        }
                        // Adds view and print rights for each of the five document types the clerk
                        // can create.
                        foreach (var tp in new[] { "SI", "SR", "QT", "SO", "RV" })
                        {
                            sales.Add(Perm.DocView(tp));
                            sales.Add(Perm.DocPrint(tp));
                        }
                        us.SetRolePermissions(null, seller, sales);
                        // The administrator account is tied to the administrator role created
                        // above.
                        us.CreateUser(null, req.AdminUser ?? "admin", req.AdminFullName ?? "مدير النظام", req.AdminPassword, admin);
                        // The audit entry names no user and uses Company Id 1.
                        new AuditService(db).Log(null, "create", "Company", 1, req.NameAr);
                    });
                }
            }
            catch
            {
                // A company that failed to set up must not be left behind looking like a real one, and on SQL Server
                // it must not leave a nameless database behind either.
                if (dbName != null)
                {
                    // Pooled connections are cleared first because SQL Server will not drop a
                    // database that still has open connections.
                    SqlConnection.ClearAllPools();
                    try { SqlCompany.DropDatabase(dbName); } catch { /* nothing existed yet */ }
                    // Deletes the pointer file, then rethrows the original exception with its
                    // stack intact.
                    try { System.IO.File.Delete(path); } catch { }
                    throw;
                }
                // Releasing the OLE DB pool frees the locks it holds on the new file before the
                // deletes.
                OleDbConnection.ReleaseObjectPool();
                foreach (var f in new[] { path, Path.ChangeExtension(path, ".ldb") })
                {
                    // The file and its .ldb lock file are each retried up to 10 times, 100 ms
                    // apart, which is about one second per file. A file that still cannot be
                    // deleted stays, and the original exception is rethrown either way.
                    for (int i = 0; i < 10 && System.IO.File.Exists(f); i++)
                    {
                        try { System.IO.File.Delete(f); } catch { System.Threading.Thread.Sleep(100); }
                    }
                }
                throw;
            }
            return path;
        }

        /// <summary>
        /// On SQL Server, and when a name is given, existing companies in the folder are checked
        /// for the same identity first, before the field checks run. Limits follow: the trimmed
        /// Arabic name is at most 150 characters and the English name at most 150 untrimmed. The
        /// trimmed admin user is 1 to 40 characters, the password at least 6, and VatRate must lie
        /// within 0 to 100 inclusive. Validate also writes the trimmed or generated code back into
        /// req.Code.
        /// </summary>
        public static void Validate(string dir, NewCompanyRequest req)
        {
            if (!Edition.UseJet && !string.IsNullOrWhiteSpace(req.NameAr))
            {
                // A company already held here under the same identity is not created twice.
                var candidate = new CompanyCopies.Identity { Path = "", DbKey = "new", Name = req.NameAr.Trim(), Uid = "",
                    LegalId = (req.LegalId ?? "").Trim(), VatNo = (req.VatNo ?? "").Trim(), CrNo = (req.CrNo ?? "").Trim() };
                var held = CompanyCopies.Scan(dir, AppPaths.CompaniesDir);
                // Entries the scan could not read are skipped rather than counted as matches.
                if (held.Any(o => !o.Unreadable && CompanyCopies.Same(o, candidate)))
                {
                    throw new BusinessException(L.T("err.companyExists", req.NameAr.Trim()));
                }
            }
            if (string.IsNullOrWhiteSpace(req.NameAr))
            {
                throw new BusinessException(L.T("err.required", L.T("lbl.nameAr")));
            }
            if (req.NameAr.Trim().Length > 150 || (req.NameEn ?? "").Length > 150)
            {
                throw new BusinessException(L.T("err.tooLong", L.T("lbl.name"), 150));
            }
            if (string.IsNullOrWhiteSpace(req.AdminUser))
            {
                throw new BusinessException(L.T("err.required", L.T("lbl.userName")));
            }
            if (req.AdminUser.Trim().Length > 40)
            {
                throw new BusinessException(L.T("err.tooLong", L.T("lbl.userName"), 40));
            }
            if (req.AdminPassword == null || req.AdminPassword.Length < 6)
            {
                throw new BusinessException(L.T("err.pwdWeak"));
            }
            if (req.VatRate < 0 || req.VatRate > 100)
            {
                throw new BusinessException(L.T("err.vatRange"));
            }
            req.Code = (req.Code ?? "").Trim();
            if (req.Code.Length == 0)
            {
                // A generated code is "C" plus yyMMddHHmmss, 13 characters, well under the 20
                // limit. Two creations in the same second produce the same code, and the checks
                // below then refuse the second one.
                req.Code = "C" + DateTime.Now.ToString("yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            }
            if (req.Code.Length > 20)
            {
                throw new BusinessException(L.T("err.tooLong", L.T("lbl.code"), 20));
            }
            var path = Path.Combine(dir, AppPaths.SafeFileName(req.Code) + AppPaths.CompanyExt);
            // Catches a file that already exists under the same safe file name, even one that does
            // not list.
            if (File.Exists(path))
            {
                throw new BusinessException(L.T("err.duplicateCode", req.Code));
            }
            // Codes differing only in letter case are refused too.
            foreach (var o in ListCompanies(dir))
            {
                if (string.Equals((o.Code ?? "").Trim(), req.Code, StringComparison.OrdinalIgnoreCase))
                {
                    throw new BusinessException(L.T("err.duplicateCode", req.Code));
                }
            }
        }

        // Every permission except those reserved for the administrator role.
        private static IEnumerable<string> AccountantPerms()
        {
            var l = new List<string>();
            foreach (var p in Perm.All())
            {
                if (p != "users.manage" && p != "backup.restore" && p != "settings.edit"
                    && p != "print.reoriginal" && p != "print.publish" && p != "print.default" && p != "print.choose" && p != "print.transfer" && p != "print.reprint.other")
                {
                    l.Add(p);
                }
            }
            return l;
        }

        // ---- seeders ----
        // The default chart of accounts of a new company.
        private static readonly string[][] Chart = {
            // code, parent, nameAr, nameEn, nature(A/L/E/R/X), group ("G" or empty), systemKey
            new[] {"1", "", "الأصول", "Assets", "A", "G", ""},
            new[] {"11", "1", "أصول ثابتة", "Fixed assets", "A", "G", ""},
            new[] {"11001", "11", "أراضي", "Land", "A", "G", ""},
            new[] {"11002", "11", "مباني ومنشآت", "Buildings", "A", "G", ""},
            new[] {"11003", "11", "آلات ومعدات", "Machinery & equipment", "A", "G", ""},
            new[] {"11004", "11", "وسائل نقل", "Vehicles", "A", "G", ""},
            new[] {"11005", "11", "أثاث وتجهيزات", "Furniture & fixtures", "A", "G", ""},
            new[] {"12", "1", "أصول متداولة", "Current assets", "A", "G", ""},
            new[] {"12001", "12", "الصناديق", "Cash boxes", "A", "G", ""},
            new[] {"12001001", "12001", "الصندوق الرئيسي", "Main cash box", "A", "", "CASH"},
            new[] {"12002", "12", "النقدية بالبنوك", "Cash at banks", "A", "G", ""},
            new[] {"12002001", "12002", "البنك الرئيسي", "Main bank", "A", "", "BANK"},
            new[] {"12003", "12", "عهد العاملين", "Employee advances", "A", "G", ""},
            new[] {"12005", "12", "المخزون", "Inventory", "A", "G", ""},
            new[] {"12005001", "12005", "حساب المخزون الرئيسي", "Main inventory", "A", "", "INVENTORY"},
            new[] {"12006", "12", "العملاء", "Customers", "A", "G", "CUSTOMERS"},
            new[] {"12007", "12", "مدينون متنوعون", "Other receivables", "A", "G", ""},
            new[] {"12011", "12", "مصروفات مدفوعة مقدماً", "Prepaid expenses", "A", "G", ""},
            new[] {"12012", "12", "أوراق القبض", "Notes receivable", "A", "G", ""},
            new[] {"2", "", "الخصوم وحقوق الملكية", "Liabilities & equity", "L", "G", ""},
            new[] {"21", "2", "حقوق الملكية", "Equity", "E", "G", ""},
            new[] {"21001", "21", "رأس المال", "Capital", "E", "G", ""},
            new[] {"21001001", "21001", "رأس المال", "Capital", "E", "", ""},
            new[] {"21002", "21", "تمويلات الملاك", "Owners' drawings/funding", "E", "G", ""},
            new[] {"21003", "21", "أرباح وخسائر مبقاة", "Retained earnings", "E", "G", ""},
            new[] {"21003001", "21003", "أرباح وخسائر مبقاة", "Retained earnings", "E", "", "RETAINED"},
            new[] {"21003002", "21003", "حساب الأرصدة الافتتاحية", "Opening balance equity", "E", "", "OPENING"},
            new[] {"22", "2", "الخصوم الثابتة", "Non-current liabilities", "L", "G", ""},
            new[] {"22001", "22", "قروض طويلة الأجل", "Long-term loans", "L", "G", ""},
            new[] {"23", "2", "الخصوم المتداولة", "Current liabilities", "L", "G", ""},
            new[] {"23001", "23", "حسابات الموردين", "Suppliers", "L", "G", "SUPPLIERS"},
            new[] {"23003", "23", "أرصدة دائنة أخرى", "Other payables", "L", "G", ""},
            new[] {"23004", "23", "أوراق الدفع", "Notes payable", "L", "G", ""},
            new[] {"23005", "23", "مصروفات مستحقة", "Accrued expenses", "L", "G", ""},
            new[] {"23006", "23", "مخصص الزكاة الشرعية", "Zakat provision", "L", "G", ""},
            new[] {"23007", "23", "مخصص ضريبة القيمة المضافة", "VAT", "L", "G", ""},
            new[] {"23007001", "23007", "ضريبة القيمة المضافة - مبيعات", "Output VAT", "L", "", "VAT_OUT"},
            new[] {"23007002", "23007", "ضريبة القيمة المضافة - مشتريات", "Input VAT", "L", "", "VAT_IN"},
            new[] {"3", "", "المصروفات", "Expenses", "X", "G", ""},
            new[] {"31", "3", "تكلفة الإيرادات", "Cost of revenue", "X", "G", ""},
            new[] {"31001", "31", "تكلفة المبيعات", "Cost of sales", "X", "G", ""},
            new[] {"31001001", "31001", "حساب تكلفة المبيعات", "Cost of goods sold", "X", "", "COGS"},
            new[] {"31001002", "31001", "مشتريات خدمات ومصاريف", "Service purchases", "X", "", "PURCH_EXP"},
            new[] {"32", "3", "مصروفات بيعية وتسويقية", "Selling & marketing expenses", "X", "G", ""},
            new[] {"32004", "32", "دعاية وإعلان", "Advertising", "X", "G", ""},
            new[] {"32006", "32", "العجز والزيادة والتالف في المخزون", "Inventory shortage, surplus & damage", "X", "G", ""},
            new[] {"32006001", "32006", "تسويات المخزون", "Inventory adjustments", "X", "", "INV_ADJ"},
            new[] {"33", "3", "مصروفات عمومية وإدارية", "General & administrative expenses", "X", "G", ""},
            new[] {"33001", "33", "أجور ورواتب", "Salaries & wages", "X", "G", ""},
            new[] {"33001001", "33001", "الرواتب", "Salaries", "X", "", ""},
            new[] {"33002", "33", "مصروفات عمومية وإدارية", "General expenses", "X", "G", ""},
            new[] {"33002001", "33002", "إيجارات", "Rent", "X", "", ""},
            new[] {"33002002", "33002", "كهرباء ومياه", "Utilities", "X", "", ""},
            new[] {"33002003", "33002", "مصروفات متنوعة", "Miscellaneous expenses", "X", "", ""},
            new[] {"33003", "33", "مصروفات حكومية", "Government fees", "X", "G", ""},
            new[] {"4", "", "الإيرادات", "Revenue", "R", "G", ""},
            new[] {"41", "4", "إيرادات النشاط الرئيسي", "Operating revenue", "R", "G", ""},
            new[] {"41001", "41", "المبيعات", "Sales", "R", "G", ""},
            new[] {"41001001", "41001", "حساب المبيعات", "Sales", "R", "", "SALES"},
            new[] {"41001002", "41001", "مردود المبيعات", "Sales returns", "R", "", "SALES_RET"},
            new[] {"41001003", "41001", "الخصم المسموح به", "Discounts allowed", "R", "", "DISC"},
            new[] {"42", "4", "إيرادات أخرى", "Other revenue", "R", "G", ""},
            new[] {"42003", "42", "إيرادات أخرى متنوعة", "Miscellaneous revenue", "R", "G", ""},
            new[] {"42003001", "42003", "إيرادات متنوعة", "Miscellaneous revenue", "R", "", ""},
        };

        /// <summary>
        /// Rows go in array order, and a parent's Id is found by its code. Every parent row must
        /// therefore come before its children, or the lookup throws KeyNotFoundException. The level
        /// is 1 with no parent, 2 for codes up to 2 characters, 3 for up to 5, and 4 otherwise:
        /// "12" is 2, "12001" is 3 and "12001001" is 4. Expense accounts get AccClass COS under
        /// code 31 and OPEX elsewhere, while other natures get none; "31001001" is COS and
        /// "33002001" is OPEX.
        /// </summary>
        private static void SeedChart(Db db)
        {
            var ids = new Dictionary<string, int>();
            foreach (var r in Chart)
            {
                int? parent = r[1] == "" ? (int?)null : ids[r[1]];
                var level = r[1] == "" ? 1 : (r[0].Length <= 2 ? 2 : (r[0].Length <= 5 ? 3 : 4));
                ids[r[0]] = db.Insert("Accounts", new Row()
                    .Set("Code", r[0]).Set("NameAr", r[2]).Set("NameEn", r[3]).Set("ParentId", Db.N(parent))
                    .Set("AccLevel", level).Set("IsGroup", r[5] == "G").Set("Nature", r[4]).Set("SystemKey", r[6] != "" ? (object)r[6] : DBNull.Value)
                    .Set("IsActive", true).Set("Notes", "")
                    .Set("AccClass", r[4] == "X" ? (r[0].StartsWith("31") ? "COS" : "OPEX") : (object)DBNull.Value));
            }
        }

        private static void SeedMasters(Db db)
        {
            // These lookups depend on SeedChart having inserted the accounts tagged CASH and BANK.
            var cash = db.ScalarInt("SELECT Id FROM Accounts WHERE SystemKey=?", "CASH");
            var bank = db.ScalarInt("SELECT Id FROM Accounts WHERE SystemKey=?", "BANK");
            // Kind "C" marks the cash box and "B" the bank, each linked to its seeded account.
            db.Insert("CashBanks", new Row().Set("Kind", "C").Set("NameAr", "الصندوق الرئيسي").Set("NameEn", "Main cash box").Set("AccountId", cash).Set("IsActive", true));
            db.Insert("CashBanks", new Row().Set("Kind", "B").Set("NameAr", "البنك الرئيسي").Set("NameEn", "Main bank").Set("AccountId", bank).Set("IsActive", true));
            db.Insert("Warehouses", new Row().Set("Code", "1").Set("NameAr", "المستودع الرئيسي").Set("NameEn", "Main warehouse").Set("Address", "").Set("IsActive", true));
            foreach (var u in new[] { new[] { "حبة", "Piece" }, new[] { "كرتون", "Carton" }, new[] { "علبة", "Box" }, new[] { "كيلو", "Kg" }, new[] { "متر", "Meter" } })
            {
                db.Insert("Units", new Row().Set("NameAr", u[0]).Set("NameEn", u[1]));
            }
            db.Insert("Categories", new Row().Set("Code", "1").Set("NameAr", "عام").Set("NameEn", "General").Set("ParentId", DBNull.Value));
            // Default backup options: keep 30, the default backup folder, and backup on exit
            // switched on as "1".
            SetSetting(db, "backup.keep", "30");
            SetSetting(db, "backup.dir", AppPaths.DefaultBackupDir());
            SetSetting(db, "backup.onExit", "1");
        }

        // ---- open: migrates the schema and enforces the update floor ----
        public static Db OpenCompany(string path)
        {
            // The caller owns the returned connection and must dispose it. If migration or the
            // update-floor check fails, the connection is disposed here and the exception
            // rethrown, so the caller never receives a half-ready database.
            var db = Db.Open(path);
            try
            {
                Schema.Migrate(db);
                UpdateFloor.Enforce(db, UpdateVersion.Installed);
            }
            catch
            {
                db.Dispose();
                throw;
            }
            // Set only after migration succeeds, so the archive check reads the current schema.
            db.ArchiveCopy = CompanyCopies.IsArchive(db);
            return db;
        }
    }
}
