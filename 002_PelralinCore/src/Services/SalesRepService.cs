using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Sales representatives: the roster, their link to customers and documents, and the accounts that hold
    /// what they are owed and what their commissions cost.
    /// </summary>
    public sealed class SalesRepService
    {
        /// <summary>Document types that carry a sales rep.</summary>
        public static readonly string[] DocTypes = { "SI", "SR", "SD", "QT", "SO" };

        /// <summary>
        /// Only the five types listed in DocTypes carry a rep. Every other type gets none.
        /// </summary>
        public static bool HasRep(string docType) { return Array.IndexOf(DocTypes, docType) >= 0; }

        private readonly Session _s;
        public SalesRepService(Session s) { _s = s; }
        private Db Db { get { return _s.Db; } }

        private static SalesRep Map(System.Data.IDataRecord r)
        {
            return new SalesRep
            {
                Id = Db.I(r, "Id"), Code = Db.S(r, "Code"), NameAr = Db.S(r, "NameAr"), NameEn = Db.S(r, "NameEn"),
                Phone = Db.S(r, "Phone"), Area = Db.S(r, "Area"), Rate = Db.D(r, "Rate"),
                Basis = Db.S(r, "Basis") == "P" ? "P" : "S",
                AccountId = Db.NI(r, "AccountId"), IsActive = Db.B(r, "IsActive"), Notes = Db.S(r, "Notes"),
            };
        }

        public List<SalesRep> List(bool activeOnly = false)
        {
            // The single parameter fills the IsActive placeholder only when it is present in the
            // query.
            return Db.Query("SELECT * FROM SalesReps" + (activeOnly ? " WHERE IsActive=?" : "") + " ORDER BY Code",
                Map, activeOnly ? new object[] { true } : new object[0]);
        }

        public SalesRep Get(int id)
        {
            var all = Db.Query("SELECT * FROM SalesReps WHERE Id=?", Map, new object[] { id });
            // Returns null when no rep has this Id.
            return all.Count == 0 ? null : all[0];
        }

        /// <summary>Next free code: R001, R002 …</summary>
        public static string NextCode(Db db)
        {
            int max = 0;
            foreach (string c in db.Query("SELECT Code FROM SalesReps", r => Db.S(r, "Code")))
            {
                if (c.Length > 1 && (c[0] == 'R' || c[0] == 'r'))
                {
                    int n;
                    // NumberStyles.None rejects signs, spaces and separators, so only codes of the
                    // form R plus digits count. Codes such as "R-5" or "R12a" are ignored. For
                    // example, with R007 and r120 on file the maximum is 120.
                    if (int.TryParse(c.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > max) max = n;
                }
            }
            // The "000" format pads to at least three digits and grows beyond that. R120 is
            // followed by R121, and R999 by R1000. An empty table gives R001.
            return "R" + (max + 1).ToString("000", CultureInfo.InvariantCulture);
        }

        public void Save(SalesRep r)
        {
            _s.Demand(Perm.PartiesEdit);
            r.Code = (r.Code ?? "").Trim();
            r.NameAr = (r.NameAr ?? "").Trim();
            r.NameEn = (r.NameEn ?? "").Trim();
            r.Phone = (r.Phone ?? "").Trim();
            r.Area = (r.Area ?? "").Trim();
            r.Notes = (r.Notes ?? "").Trim();
            // A blank code is generated before the length checks, so the generated code must also
            // fit the 20-character limit.
            if (r.Code.Length == 0) r.Code = NextCode(Db);
            if (r.NameAr.Length == 0) throw new BusinessException(L.T("err.required", L.T("lbl.nameAr")));
            if (r.Code.Length > 20 || r.NameAr.Length > 100 || r.NameEn.Length > 100 || r.Phone.Length > 30 || r.Area.Length > 60 || r.Notes.Length > 255)
                throw new BusinessException(L.T("err.repTooLong"));
            // The rate is a percentage from 0 to 100 with at most four decimals. 12.5 passes,
            // while 12.34567 and -1 are rejected.
            if (r.Rate < 0 || r.Rate > 100 || decimal.Round(r.Rate, 4) != r.Rate) throw new BusinessException(L.T("err.repRate"));
            if (!RepBasis.Valid(r.Basis)) throw new BusinessException(L.T("err.repBasis"));

            Db.InTransaction(() =>
            {
                // takes the write lock before the uniqueness checks
                Db.Execute("UPDATE Accounts SET Code=Code WHERE SystemKey=?", "CUSTOMERS");
                if (Db.ScalarInt("SELECT COUNT(*) FROM SalesReps WHERE Code=? AND Id<>?", r.Code, r.Id) > 0)
                    throw new BusinessException(L.T("err.repCode", r.Code));
                if (Db.ScalarInt("SELECT COUNT(*) FROM SalesReps WHERE NameAr=? AND Id<>?", r.NameAr, r.Id) > 0)
                    throw new BusinessException(L.T("err.repName", r.NameAr));
                var row = new Row().Set("Code", r.Code).Set("NameAr", r.NameAr).Set("NameEn", r.NameEn).Set("Phone", r.Phone)
                    .Set("Area", r.Area).Set("Rate", r.Rate).Set("Basis", r.Basis).Set("IsActive", r.IsActive).Set("Notes", r.Notes);
                if (r.Id == 0) r.Id = Db.Insert("SalesReps", row.Set("CreatedBy", _s.User.Id).Set("CreatedAt", DateTime.Now));
                else
                {
                    // Anything but exactly one updated row means the rep no longer exists under
                    // this Id.
                    if (Db.Update("SalesReps", row, "Id=?", r.Id) != 1) throw new BusinessException(L.T("err.repMissing"));
                    // the rep's account follows the rep's name
                    int? acc = Db.NI(Db.Scalar("SELECT AccountId FROM SalesReps WHERE Id=?", r.Id));
                    if (acc != null)
                        Db.Execute("UPDATE Accounts SET NameAr=?, NameEn=? WHERE Id=?", AccountNameAr(r), AccountNameEn(r), acc.Value);
                    // customers held by this rep carry the new name as text
                    Db.Execute("UPDATE Parties SET SalesRep=? WHERE SalesRepId=?", PartyText(r.NameAr), r.Id);
                }
                // This re-reads AccountId so the caller's object matches the stored row after both
                // insert and update.
                r.AccountId = Db.NI(Db.Scalar("SELECT AccountId FROM SalesReps WHERE Id=?", r.Id));
                // The audit text records code, name, rate, basis and a stopped marker. An example
                // is "R003 name 2.5% S".
                new AuditService(Db).Log(_s.User, "repSave", "SalesReps", r.Id, r.Code + " " + r.NameAr + " " + r.Rate + "% " + r.Basis + (r.IsActive ? "" : " (stopped)"));
            });
        }

        /// <summary>
        /// The rep's name as stored on a customer's SalesRep column, cut to the column's 60 characters.
        /// </summary>
        internal static string PartyText(string name)
        {
            name = name ?? "";
            // This keeps the text within the 60-character SalesRep column. A 75-character name is
            // stored as its first 60 characters.
            return name.Length > 60 ? name.Substring(0, 60) : name;
        }

        /// <summary>
        /// The name of the account that holds what the rep is owed, cut to 100 characters.
        /// </summary>
        private static string AccountNameAr(SalesRep r)
        {
            string n = "مستحقات المندوب: " + r.NameAr;
            return n.Length > 100 ? n.Substring(0, 100) : n;
        }
        private static string AccountNameEn(SalesRep r)
        {
            // Without an English name, the English account name uses the Arabic one.
            string en = string.IsNullOrEmpty(r.NameEn) ? r.NameAr : r.NameEn;
            string n = "Due to rep: " + en;
            return n.Length > 100 ? n.Substring(0, 100) : n;
        }

        public void Delete(int id)
        {
            _s.Demand(Perm.PartiesEdit);
            var r = Get(id);
            if (r == null) throw new BusinessException(L.T("err.repMissing"));
            Db.InTransaction(() =>
            {
                // Deletion is refused while anything still refers to the rep: customers,
                // documents, commission runs, or postings and document lines on the rep's own
                // account.
                if (Db.ScalarInt("SELECT COUNT(*) FROM Parties WHERE SalesRepId=?", id) > 0
                    || Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE SalesRepId=?", id) > 0
                    || Db.ScalarInt("SELECT COUNT(*) FROM CommissionRuns WHERE RepId=?", id) > 0
                    || r.AccountId != null && (Db.ScalarInt("SELECT COUNT(*) FROM JournalEntries WHERE AccountId=?", r.AccountId.Value) > 0
                        || Db.ScalarInt("SELECT COUNT(*) FROM DocLines WHERE AccountId=?", r.AccountId.Value) > 0))
                    throw new BusinessException(L.T("err.repInUse"));
                // This blocks deletion while a document template still points at the rep's
                // account.
                if (r.AccountId != null) DocTemplateService.DemandUnused(Db, "AccountId", r.AccountId.Value);
                Db.Execute("DELETE FROM SalesReps WHERE Id=?", id);
                // The rep row is deleted first because it references the account.
                if (r.AccountId != null) Db.Execute("DELETE FROM Accounts WHERE Id=?", r.AccountId.Value);
                new AuditService(Db).Log(_s.User, "repDelete", "SalesReps", id, r.Code + " " + r.NameAr);
            });
        }

        /// Finds a rep by Arabic name or creates one, in one transaction that takes the write lock first.
        internal int? FindOrCreate(string name)
        {
            name = (name ?? "").Trim();
            // A blank name yields no rep instead of creating one.
            if (name.Length == 0) return null;
            // The name is cut to the 100 characters that Save allows, so a long imported name does
            // not fail validation.
            if (name.Length > 100) name = name.Substring(0, 100);
            return Db.InTransaction(() =>
            {
                // This takes the same lock as Save, so the name lookup and the insert that may
                // follow act as one step. Two callers with the same new name then end up with a
                // single rep.
                Db.Execute("UPDATE Accounts SET Code=Code WHERE SystemKey=?", "CUSTOMERS");
                // The lowest Id wins if several reps share the name. A result that is not positive
                // means there is no match.
                int id = Db.ScalarInt("SELECT MIN(Id) FROM SalesReps WHERE NameAr=?", name);
                if (id > 0) return (int?)id;
                var r = new SalesRep { NameAr = name };
                // Save demands PartiesEdit, so creating a rep here needs that right even though
                // finding one does not.
                Save(r);
                return (int?)r.Id;
            });
        }

        /// <summary>
        /// The rep's own liability account, created on demand under the reps' group.
        /// </summary>
        public int EnsureAccount(int repId)
        {
            var r = Get(repId);
            if (r == null) throw new BusinessException(L.T("err.repMissing"));
            // This fast path reads outside a transaction. The value is checked again under the
            // lock before an account is created.
            if (r.AccountId != null) return r.AccountId.Value;
            return Db.InTransaction(() =>
            {
                // lock the rep's row
                Db.Execute("UPDATE SalesReps SET Rate=Rate WHERE Id=?", repId);
                // read again, now that we hold the write's lock
                int? inTransaction = Db.NI(Db.Scalar("SELECT AccountId FROM SalesReps WHERE Id=?", repId));
                if (inTransaction != null) return inTransaction.Value;
                var svc = new AccountService(_s);
                Account parent = svc.Get(RepsGroup());
                int id = Db.Insert("Accounts", new Row()
                    .Set("Code", svc.NextChildCode(parent.Id, 3)).Set("NameAr", AccountNameAr(r)).Set("NameEn", AccountNameEn(r))
                    .Set("ParentId", parent.Id).Set("AccLevel", parent.Level + 1).Set("IsGroup", false)
                    .Set("Nature", "L").Set("IsActive", true).Set("Notes", ""));
                // Linking the account is the last step, so a rep is never left pointing at an
                // account that was not written.
                Db.Execute("UPDATE SalesReps SET AccountId=? WHERE Id=?", id, repId);
                return id;
            });
        }

        /// <summary>مستحقات المناديب (العمولات) — the liability group the rep accounts live under. Created on demand.</summary>
        private int RepsGroup()
        {
            int id = Db.ScalarInt("SELECT MIN(Id) FROM Accounts WHERE SystemKey=?", "REPS_DUE");
            // This fast path avoids the lock when the group already exists. The check is repeated
            // after locking.
            if (id > 0) return id;
            // the next child code goes straight into the account written next, so take the write lock first
            Db.Execute("UPDATE Accounts SET Code=Code WHERE SystemKey=?", "VAT_OUT");
            id = Db.ScalarInt("SELECT MIN(Id) FROM Accounts WHERE SystemKey=?", "REPS_DUE");
            if (id > 0) return id;
            var svc = new AccountService(_s);
            // under the parent of the output VAT account, or else the first liability group
            var taxOut = svc.BySystemKey("VAT_OUT");
            // The group goes under the output VAT account's parent. Without one it goes under the
            // lowest-Id liability group.
            int parentId = taxOut.ParentId ?? Db.ScalarInt("SELECT MIN(Id) FROM Accounts WHERE IsGroup=? AND Nature=?", true, "L");
            Account liab = svc.Get(parentId);
            return Db.Insert("Accounts", new Row()
                .Set("Code", svc.NextChildCode(liab.Id, 3)).Set("NameAr", "مستحقات المناديب (العمولات)").Set("NameEn", "Due to sales reps (commissions)")
                .Set("ParentId", liab.Id).Set("AccLevel", liab.Level + 1).Set("IsGroup", true)
                .Set("Nature", "L").Set("SystemKey", "REPS_DUE").Set("IsActive", true).Set("Notes", ""));
        }

        /// <summary>عمولات المناديب — the one expense account every commission run debits, created on demand.</summary>
        internal int ExpenseAccount()
        {
            int id = Db.ScalarInt("SELECT MIN(Id) FROM Accounts WHERE SystemKey=?", "SALES_COMM");
            if (id > 0) return id;
            // the next child code goes straight into the account written next, so take the write lock first
            Db.Execute("UPDATE Accounts SET Code=Code WHERE SystemKey=?", "PURCH_EXP");
            id = Db.ScalarInt("SELECT MIN(Id) FROM Accounts WHERE SystemKey=?", "SALES_COMM");
            if (id > 0) return id;
            var svc = new AccountService(_s);
            var purch = svc.BySystemKey("PURCH_EXP");
            // The account goes under the parent of purchase expenses. Otherwise it goes under the
            // lowest-Id group of nature "X".
            int parent = purch.ParentId ?? Db.ScalarInt("SELECT MIN(Id) FROM Accounts WHERE IsGroup=? AND Nature=?", true, "X");
            Account exp = svc.Get(parent);
            return Db.Insert("Accounts", new Row()
                .Set("Code", svc.NextChildCode(exp.Id, 3)).Set("NameAr", "عمولات المناديب").Set("NameEn", "Sales reps' commissions")
                .Set("ParentId", exp.Id).Set("AccLevel", exp.Level + 1).Set("IsGroup", false)
                .Set("Nature", "X").Set("SystemKey", "SALES_COMM").Set("IsActive", true).Set("Notes", ""));
        }

        /// <summary>The active rep of a party, if it has one.</summary>
        public static int? OfParty(Db db, int partyId)
        {
            // On a database without a SalesReps table, every party simply has no rep.
            if (!db.TableExists("SalesReps")) return null;
            // Only an active rep counts. A party linked to a stopped rep gets null.
            int id = db.ScalarInt("SELECT MIN(r.Id) FROM Parties p INNER JOIN SalesReps r ON r.Id=p.SalesRepId WHERE p.Id=? AND r.IsActive=?", partyId, true);
            return id > 0 ? (int?)id : null;
        }

        /// <summary>
        /// Gives past sales documents without a rep one: a return or debit note with a source document takes the rep of
        /// that document, every other document takes its customer's rep. Returns the number of documents changed.
        /// </summary>
        public int LinkPastDocuments(DateTime from, DateTime to)
        {
            _s.Demand(Perm.PartiesEdit);
            int n = 0;
            Db.InTransaction(() =>
            {
                var docs = Db.Query("SELECT d.Id, d.DocType, d.SourceDocId, p.SalesRepId FROM Documents d "
                    + "INNER JOIN Parties p ON p.Id=d.PartyId WHERE d.SalesRepId IS NULL AND d.DocDate>=? AND d.DocDate<=? "
                    + "AND d.DocType IN ('SI','SR','SD','QT','SO')",
                    r => new { Id = Db.I(r, "Id"), T = Db.S(r, "DocType"), Src = Db.NI(r, "SourceDocId"), Rep = Db.NI(r, "SalesRepId") },
                    from.Date, to.Date);
                // Returns and debit notes with a source document are excluded here and handled in
                // the next loop from their source document.
                foreach (var d in docs.Where(x => !(x.T == "SR" || x.T == "SD") || x.Src == null))
                    if (d.Rep != null) n += Db.Execute("UPDATE Documents SET SalesRepId=? WHERE Id=? AND SalesRepId IS NULL", d.Rep.Value, d.Id);
                foreach (var d in docs.Where(x => (x.T == "SR" || x.T == "SD") && x.Src != null))
                {
                    // the invoice itself, not the flag of whoever the file names today
                    int? rep = Db.NI(Db.Scalar("SELECT SalesRepId FROM Documents WHERE Id=?", d.Src.Value));
                    if (rep != null) n += Db.Execute("UPDATE Documents SET SalesRepId=? WHERE Id=? AND SalesRepId IS NULL", rep.Value, d.Id);
                }
                new AuditService(Db).Log(_s.User, "repLinkDocs", "Documents", null, Money.Dt(from) + " .. " + Money.Dt(to) + ": " + n);
            });
            return n;
        }

        /// <summary>
        /// The rep a document is saved with: the party's own while the document carries none, and nothing on a purchase.
        /// </summary>
        internal static int? ForDocument(Db db, Document d)
        {
            if (!HasRep(d.DocType)) return null;
            // a return or debit note with a source document takes the rep of that document
            if ((d.DocType == "SR" || d.DocType == "SD") && d.SourceDocId != null)
                return Db.NI(db.Scalar("SELECT SalesRepId FROM Documents WHERE Id=?", d.SourceDocId.Value));
            int? rep = d.SalesRepId;
            // a blank field that was not chosen falls back to the customer's rep
            if (rep == null && !d.SalesRepChosen && d.PartyId != null) rep = OfParty(db, d.PartyId.Value);
            if (rep == null) return null;
            var rows = db.Query("SELECT IsActive FROM SalesReps WHERE Id=?", r => Db.B(r, "IsActive"), rep.Value);
            if (rows.Count == 0) throw new BusinessException(L.T("err.repMissing"));
            if (!rows[0])
            {
                // a stopped rep is allowed only if the saved document already carries him
                int? was = d.Id != 0 ? Db.NI(db.Scalar("SELECT SalesRepId FROM Documents WHERE Id=?", d.Id)) : (int?)null;
                // Nullable comparison: a new document (Id 0) never passes this check, so it cannot
                // take a stopped rep.
                if (was != rep) throw new BusinessException(L.T("err.repStopped"));
            }
            return rep;
        }
    }

    /// <summary>
    /// The catalogue of authority codes and the names they are shown under.
    /// </summary>
    public static class Perm
    {
        public const string AccountsView = "accounts.view", AccountsEdit = "accounts.edit";
        public const string PartiesEdit = "parties.edit", ItemsEdit = "items.edit", MastersEdit = "masters.edit";
        public const string ReportsView = "reports.view", ReportsFinancial = "reports.financial";
        public const string BackupRun = "backup.run", BackupRestore = "backup.restore", UsersManage = "users.manage";
        public const string SettingsEdit = "settings.edit", PeriodLock = "period.lock";
        public const string ImportRun = "import.run", AuditView = "audit.view";
        public const string ItemsView = "items.view", ItemsPrint = "items.print", PartiesView = "parties.view", MastersView = "masters.view";
        public const string ReportsPrint = "reports.print", ReportsExport = "reports.export";
        public const string ViewCost = "view.cost", ViewPurchasePrice = "view.purchasePrice", ViewProfit = "view.profit";
        public const string ViewLevelPrices = "view.levelPrices", StockNegative = "stock.negative";
        public const string ShiftOpen = "shift.open", ShiftView = "shift.view", CommRun = "comm.run";
        public const string VatReturnView = "vat.return.view", VatReturnFinalize = "vat.return.finalize",
            VatReturnOverride = "vat.return.override", VatReturnPay = "vat.return.pay";
        public const string PrintReprint = "print.reprint", PrintReoriginal = "print.reoriginal", PrintDesign = "print.design",
            PrintPublish = "print.publish", PrintDefault = "print.default", PrintChoose = "print.choose",
            PrintTransfer = "print.transfer", PrintReprintOther = "print.reprint.other";
        public const string PurchaseEvidenceComplete = "purchase.evidence.complete";

        /// Document rights have the form doc.{type}.{operation}.
        public static string DocCreate(string t) { return "doc." + t + ".create"; }
        public static string DocPost(string t) { return "doc." + t + ".post"; }
        public static string DocCancel(string t) { return "doc." + t + ".cancel"; }
        public static string DocView(string t) { return "doc." + t + ".view"; }
        public static string DocPrint(string t) { return "doc." + t + ".print"; }

        /// Which authority the amounts on a document type are gated behind, or null when none.
        public static string PriceRightFor(string t)
        {
            // Purchase amounts are gated by the purchase price right, stock and cost documents by
            // the cost right, and all others are always visible.
            if (t == "PI" || t == "PR" || t == "PO") return ViewPurchasePrice;
            if (t == "OS" || t == "TR" || t == "AI" || t == "AO" || t == "SC") return ViewCost;
            return null;
        }
        public static bool CanSeeAmounts(Session s, string t) { string p = PriceRightFor(t); return p == null || s.Can(p); }

        /// Inquiry authority.
        public static bool IsReadOnly(string p)
        {
            // && binds tighter than ||, so every ".view" code except ShiftView counts as
            // read-only. ShiftView is therefore treated as a right to act.
            return p.EndsWith(".view") && p != ShiftView || p.EndsWith(".print") || p == ReportsExport || p.StartsWith("view.")
                || p == PrintReprint || p == PrintReoriginal || p == PrintChoose || p == PrintReprintOther;
        }

        /// Every authority code, including one set per document type.
        public static List<string> All()
        {
            var list = new List<string> { AccountsView, AccountsEdit,
                PartiesView, PartiesEdit, ItemsView, ItemsEdit, ItemsPrint, MastersView, MastersEdit,
                ReportsView, ReportsFinancial, ReportsPrint, ReportsExport,
                BackupRun, BackupRestore, UsersManage, SettingsEdit, PeriodLock, ImportRun, AuditView,
                ShiftOpen, CommRun,
                VatReturnView, VatReturnFinalize, VatReturnOverride, VatReturnPay,
                PrintReprint, PrintReoriginal, PrintDesign, PrintPublish, PrintDefault, PrintChoose, PrintTransfer, PrintReprintOther,
                PurchaseEvidenceComplete };
            list.AddRange(EditionModules.EditionRegistry.PermissionCodes);
            // Policies are included, so the view rights and StockNegative also appear in the full
            // list.
            list.AddRange(Policies);
            foreach (DocType t in DocType.All)
            {
                list.Add(DocView(t.Code)); list.Add(DocCreate(t.Code));
                // Post and cancel rights exist only for document types that post.
                if (t.Posts) { list.Add(DocPost(t.Code)); list.Add(DocCancel(t.Code)); }
                list.Add(DocPrint(t.Code));
            }
            return list;
        }

        /// The rights introduced in 3.34, for a role that held the given rights before.
        public static List<string> AddedIn34(IEnumerable<string> had)
        {
            var h = new HashSet<string>(had);
            var result = new List<string>{ ItemsView, ItemsPrint, PartiesView, MastersView,
                ReportsPrint, ReportsExport, ViewCost, ViewPurchasePrice, ViewLevelPrices, StockNegative };
            // ViewProfit is granted only to roles that already held ReportsFinancial.
            if (h.Contains(ReportsFinancial)) result.Add(ViewProfit);
            foreach (string t in new[] { "SI", "SR", "SD", "PI", "PR", "RV", "PV", "JV", "OB", "OS", "TR", "AI", "AO", "SC", "QT", "SO", "PO", "YC" })
                if (DocType.All.Any(d => d.Code == t)) { result.Add(DocView(t)); result.Add(DocPrint(t)); }
            return result;
        }

        public static string Describe(string p)
        {
            if (p.StartsWith("doc."))
            {
                // This expects exactly the doc.{type}.{operation} form produced above.
                var bits = p.Split('.'); var t = DocType.Get(bits[1]);
                return t.Name(L.Arabic) + " - " + L.T("perm.op." + bits[2]);
            }
            return L.T("perm." + p);
        }

        public static readonly string[] Policies = { ViewPurchasePrice, ViewCost, ViewProfit, ViewLevelPrices, StockNegative, ShiftView };
    }
}
