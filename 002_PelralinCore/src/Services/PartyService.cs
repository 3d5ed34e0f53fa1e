/*
 * Manages customer parties (Kind "C") and supplier parties (any other kind), together with the
 * ledger account each party owns. Every read goes through Map, which turns a Parties row into a
 * Party. Save and CreateForEdition validate the party, assign a code and check it is unique, then
 * hand over to SaveCore. Inside one transaction, SaveCore resolves the sales representative,
 * creates or renames the party's account, writes the row and logs an audit entry. Delete refuses a
 * party whose id or account is still referenced. Balances are debit minus credit summed over the
 * party's journal entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Holds only the session. Every query runs on the session's Db, and the edit permission is
    /// checked through the session's Demand.
    /// </summary>
    public sealed class PartyService
    {
        private readonly Pelralin.Core.Services.Session _s;
        private Db Db { get { return _s.Db; } }

        public PartyService(Pelralin.Core.Services.Session s) { _s = s; }

        /// <summary>
        /// Static, so it can be passed straight to Db.Query as the row mapper. The base columns are
        /// read for every record. The extended address, tax and sales fields are read only when the
        /// record carries a Country column.
        /// </summary>
        public static Party Map(IDataRecord r)
        {
            var p = new Party
            {
                Id = Db.I(r, "Id"), Kind = Db.S(r, "Kind"), Code = Db.S(r, "Code"),
                NameAr = Db.S(r, "NameAr"), NameEn = Db.S(r, "NameEn"), AccountId = Db.I(r, "AccountId"),
                Phone = Db.S(r, "Phone"), Mobile = Db.S(r, "Mobile"), Email = Db.S(r, "Email"),
                Address = Db.S(r, "Address"), VatNo = Db.S(r, "VatNo"), CrNo = Db.S(r, "CrNo"),
                CreditLimit = Db.D(r, "CreditLimit"), PaymentDays = Db.I(r, "PaymentDays"),
                IsActive = Db.B(r, "IsActive"), Notes = Db.S(r, "Notes"),
            };
            if (Has(r, "Country"))
            {
                p.Country = Db.S(r, "Country"); p.Region = Db.S(r, "Region"); p.City = Db.S(r, "City");
                p.District = Db.S(r, "District"); p.Street = Db.S(r, "Street");
                p.BuildingNo = Db.S(r, "BuildingNo"); p.AdditionalNo = Db.S(r, "AdditionalNo"); p.PostalCode = Db.S(r, "PostalCode");
                p.IdType = Db.S(r, "IdType"); p.IdNumber = Db.S(r, "IdNumber"); p.Gln = Db.S(r, "Gln");
                // Iban and SalesRepId get their own column checks, so a record that has Country
                // but lacks either of them still maps, with "" or null.
                p.Iban = Has(r, "Iban") ? Db.S(r, "Iban") : "";
                p.Website = Db.S(r, "Website"); p.Category = Db.S(r, "Category");
                p.SalesRep = Db.S(r, "SalesRep"); p.PartyType = Db.S(r, "PartyType");
                p.PriceBasis = PriceService.Normalize(Db.S(r, "PriceBasis"));
                p.DiscountPct = Db.D(r, "DiscountPct");
                p.OverdueDays = Db.I(r, "OverdueDays");
                p.IsTaxCustomer = Db.B(r, "IsTaxCustomer");
                p.SalesUserId = Db.NI(r, "SalesUserId");
                p.SalesRepId = Has(r, "SalesRepId") ? Db.NI(r, "SalesRepId") : (int?)null;
            }
            return p;
        }

        /// <summary>
        /// A case-insensitive linear scan of the column names. It runs for every mapped row, so its
        /// cost grows with the number of columns.
        /// </summary>
        private static bool Has(IDataRecord r, string col)
        {
            for (int i = 0; i < r.FieldCount; i++) if (string.Equals(r.GetName(i), col, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Free-text search: every word (up to five) must match, in any order, in a name, code, phone or VAT number.
        public List<Party> Search(string kind, string text, int max = 30, bool includeBlocked = false)
        {
            // The text is normalized before it is split, so Arabic-Indic digits the user types
            // become Western digits in both the LIKE patterns and the ranking key.
            text = TextSearch.Normalize(text);
            // Conditions and parameters are built side by side. The order of the "?" placeholders
            // must match the order of values added to p.
            var w = new List<string> { "Kind=?" };
            var p = new List<object>();
            p.Add(kind);
            // Inactive parties are treated as blocked and left out unless includeBlocked is set.
            if (!includeBlocked) w.Add("IsActive=True");
            // Each word adds one six-column group and six copies of its pattern, and the groups
            // are joined with AND. For "ali 05" that is two groups and 13 parameters, counting
            // kind. Words after the fifth are ignored. Empty text leaves only the kind and active
            // filters.
            foreach (var word in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(5))
            {
                var t = "%" + TextSearch.LikePattern(word) + "%";
                w.Add("(NameAr LIKE ? OR NameEn LIKE ? OR Code LIKE ? OR Phone LIKE ? OR Mobile LIKE ? OR VatNo LIKE ?)");
                for (int i = 0; i < 6; i++) p.Add(t);
            }
            // The database returns at most 300 rows, ordered by NameAr. The ranking below sees
            // only those rows, then keeps the first max of them.
            var list = Db.Query("SELECT TOP 300 * FROM Parties WHERE " + string.Join(" AND ", w) + " ORDER BY NameAr", Map, p.ToArray());
            // The ranking key is the whole normalized text, not the single words.
            var key = text.Trim();
            // Rank 0 is an exact code match, 1 is a name starting with the key, 2 is a code
            // starting with it, and 3 is anything else. Ties are ordered by NameAr. With the key
            // "12", code "12" ranks 0, while code "123" ranks 2 unless its name starts with "12".
            return list.OrderBy(x => string.Equals(x.Code, key, StringComparison.OrdinalIgnoreCase) ? 0
                : (TextSearch.Normalize(x.NameAr).StartsWith(key, StringComparison.OrdinalIgnoreCase) || TextSearch.Normalize(x.NameEn).StartsWith(key, StringComparison.OrdinalIgnoreCase)) ? 1
                : x.Code.StartsWith(key, StringComparison.OrdinalIgnoreCase) ? 2 : 3)
                .ThenBy(x => x.NameAr, StringComparer.Ordinal).Take(max).ToList();
        }

        /// <summary>
        /// Runs three lookup queries into dictionaries and joins them in memory with List(kind). A
        /// party with no journal rows gets zero debit and credit. A missing sales user or account
        /// code becomes "".
        /// </summary>
        public List<PartySummary> Summaries(string kind)
        {
            var sums = new Dictionary<int, decimal[]>();
            // Maps account id to [total debit, total credit] for the accounts of this kind's
            // parties.
            foreach (var g in Db.Query("SELECT j.AccountId, SUM(j.Debit) AS D, SUM(j.Credit) AS C FROM JournalEntries j INNER JOIN Parties p ON p.AccountId=j.AccountId WHERE p.Kind=? GROUP BY j.AccountId", r => new { A = Db.I(r, "AccountId"), D = Db.D(r, "D"), C = Db.D(r, "C") }, kind))
                sums[g.A] = new[] { g.D, g.C };
            var users = Db.Query("SELECT Id, UserName FROM Users", r => new { Id = Db.I(r, "Id"), N = Db.S(r, "UserName") })
                .ToDictionary(x => x.Id, x => x.N);
            var accs = Db.Query("SELECT p.Id, a.Code FROM Parties p INNER JOIN Accounts a ON a.Id=p.AccountId WHERE p.Kind=?", r => new { Id = Db.I(r, "Id"), C = Db.S(r, "Code") }, kind);
            var accCodes = accs.ToDictionary(x => x.Id, x => x.C);
            // TryGetValue leaves d null for an account with no entries, and that null selects the
            // zeros below.
            return List(kind).Select(p => { decimal[] d; sums.TryGetValue(p.AccountId, out d); string u = null; if (p.SalesUserId.HasValue) users.TryGetValue(p.SalesUserId.Value, out u);
                string code = null; accCodes.TryGetValue(p.Id, out code);
                return new PartySummary { Party = p, AccountCode = code ?? "", Debit = d != null ? d[0] : 0, Credit = d != null ? d[1] : 0, SalesUser = u ?? "" }; }).ToList();
        }

        public List<Party> List(string kind)
        {
            // Codes are sorted as text, so "10" comes before "2".
            return Db.Query("SELECT * FROM Parties WHERE Kind=? ORDER BY Code", Map, kind);
        }

        public Party Get(int id)
        {
            var l = Db.Query("SELECT * FROM Parties WHERE Id=?", Map, id);
            // Returns the first matching row, or null when none exists.
            return l.Count == 0 ? null : l[0];
        }

        /// <summary>
        /// Returns the first party that uses the account, or null if no party does.
        /// </summary>
        public Party ByAccount(int accountId)
        {
            var l = Db.Query("SELECT * FROM Parties WHERE AccountId=?", Map, accountId);
            return l.Count == 0 ? null : l[0];
        }

        /// <summary>
        /// Reads every code of the kind and skips non-numeric ones. The result is one more than the
        /// largest numeric code, or "1" when none is 1 or higher. For the codes "3", "7" and "A1"
        /// it returns "8".
        /// </summary>
        public string NextCode(string kind)
        {
            // Numeric codes, one sequence per kind.
            int max = 1, n;
            foreach (var c in Db.Query("SELECT Code FROM Parties WHERE Kind=?", r => Db.S(r, "Code"), kind))
                if (int.TryParse(c, out n) && n >= max) max = n + 1;
            return max.ToString();
        }

        /// <summary>
        /// Excluding the party's own Id lets an update keep its current code without counting as a
        /// duplicate.
        /// </summary>
        public int Save(Party p)
        {
            _s.Demand("parties.edit");
            Validate(p);
            if (string.IsNullOrWhiteSpace(p.Code)) p.Code = NextCode(p.Kind);
            if (Db.ScalarInt("SELECT COUNT(*) FROM Parties WHERE Kind=? AND Code=? AND Id<>?", p.Kind, p.Code.Trim(), p.Id) > 0)
                throw new BusinessException(L.T("err.duplicateCode", p.Code));
            // SaveCore sets Id and AccountId when it inserts. Restoring them if it fails keeps the
            // object looking unsaved, so a retry inserts again instead of updating rows that were
            // rolled back.
            int backId = p.Id, backAcc = p.AccountId;
            string backCode = p.Code;
            try { return SaveCore(p); }
            catch { p.Id = backId; p.AccountId = backAcc; p.Code = backCode; throw; }
        }

        // Creates a new customer, with its account, without the edit permission check;
        // a failed save resets the party's ids.
        internal int CreateForEdition(Party p)
        {
            if (p.Id != 0 || p.Kind != "C") throw new InvalidOperationException("new customers only");
            Validate(p);
            if (string.IsNullOrWhiteSpace(p.Code)) p.Code = NextCode(p.Kind);
            // No Id exclusion here, since the party is new and cannot collide with itself.
            if (Db.ScalarInt("SELECT COUNT(*) FROM Parties WHERE Kind=? AND Code=?", p.Kind, p.Code.Trim()) > 0)
                throw new BusinessException(L.T("err.duplicateCode", p.Code));
            try { return SaveCore(p); }
            catch { p.Id = 0; p.AccountId = 0; throw; }
        }

        // Name required, code at most 20 characters, VAT digits only, exact-length address numbers,
        // a plausible e-mail and IBAN, discount 0..100 and no negative limits.
        public static void Validate(Party p)
        {
            Func<string, string> T = s => (s ?? "").Trim();
            if (string.IsNullOrWhiteSpace(p.NameAr)) throw new BusinessException(L.T("err.required", L.T("lbl.nameAr")));
            if (T(p.Code).Length > 20) throw new BusinessException(L.T("err.tooLong", L.T("lbl.code"), 20));
            string vat = T(p.VatNo);
            // char.IsDigit also accepts other Unicode decimal digits, such as Arabic-Indic ones.
            if (vat.Length > 0 && !vat.All(char.IsDigit)) throw new BusinessException(L.T("err.partyVatDigits", vat));
            // A tax customer needs a 15-digit VAT number.
            if (p.IsTaxCustomer && vat.Length != 15) throw new BusinessException(L.T("err.partyVatRequired"));
            // An empty value passes. Any other value must have exactly len characters, all digits:
            // "1234" passes for the building number, "123" fails.
            Action<string, string, int> exact = (v, key, len) => { v = T(v);
                if (v.Length > 0 && (v.Length != len || !v.All(char.IsDigit))) throw new BusinessException(L.T("err.digitsExact", L.T(key), len)); };
            exact(p.BuildingNo, "lbl.buildingNo", 4);
            exact(p.AdditionalNo, "lbl.additionalNo", 4);
            exact(p.PostalCode, "lbl.postalCode", 5);
            string email = T(p.Email);
            if (email.Length > 0 && (!email.Contains("@") || email.IndexOf('.', email.IndexOf('@')) < 0 || email.Contains(" ")))
                throw new BusinessException(L.T("err.email", email));
            if (p.DiscountPct < 0 || p.DiscountPct > 100) throw new BusinessException(L.T("err.discountPct"));
            string iban = T(p.Iban).Replace(" ", "");
            // Spaces are removed before checking. The IBAN must be 15 to 34 characters long and
            // start with two letters, the same compact form SaveCore stores in upper case.
            if (iban.Length > 0 && (iban.Length < 15 || iban.Length > 34 || !char.IsLetter(iban[0]) || !char.IsLetter(iban[1])))
                throw new BusinessException(L.T("err.iban", iban));
            if (p.CreditLimit < 0 || p.OverdueDays < 0 || p.PaymentDays < 0) throw new BusinessException(L.T("err.templateValues"));
        }

        // Links a customer to its sales representative, finding or creating one from the typed name
        // when no id is set. The stored text becomes the representative's own name.
        private void ResolveRep(Party p)
        {
            if (p.Kind != "C") { p.SalesRepId = null; return; } // suppliers carry no representative
            // FindOrCreate can return no id. The next line then clears the typed name.
            if (!p.SalesRepId.HasValue) p.SalesRepId = new SalesRepService(_s).FindOrCreate(p.SalesRep);
            if (!p.SalesRepId.HasValue) { p.SalesRep = ""; return; }
            var rep = new SalesRepService(_s).Get(p.SalesRepId.Value);
            if (rep == null) throw new BusinessException(L.T("err.repMissing"));
            if (!rep.IsActive)
            {
                // Only a save that changes the representative to a stopped one is refused.
                var prior = p.Id != 0 ? (int?)Db.NI(Db.Scalar("SELECT SalesRepId FROM Parties WHERE Id=?", p.Id)) : null;
                if (prior != rep.Id) throw new BusinessException(L.T("err.repStopped"));
            }
            p.SalesRep = SalesRepService.PartyText(rep.NameAr);
        }

        /// <summary>
        /// Representative, account and party row are written in one transaction, so a failure at
        /// any step rolls back the account as well as the party.
        /// </summary>
        private int SaveCore(Party p)
        {
            return Db.InTransaction(() =>
            {
                ResolveRep(p);
                var accounts = new AccountService(_s);
                if (p.Id == 0)
                {
                    // A new party gets its own child account under the customers or suppliers
                    // root. The account sits one level below the root, takes the root's nature, is
                    // not a group and has a code from NextChildCode.
                    var root = accounts.BySystemKey(p.Kind == "C" ? "CUSTOMERS" : "SUPPLIERS");
                    string acc = accounts.NextChildCode(root.Id, 4);
                    p.AccountId = Db.Insert("Accounts", new Row().Set("Code", acc).Set("NameAr", p.NameAr.Trim()).Set("NameEn", p.NameEn ?? "")
                        .Set("ParentId", root.Id).Set("AccLevel", root.Level + 1).Set("IsGroup", false).Set("Nature", root.Nature).Set("SystemKey", DBNull.Value).Set("IsActive", true).Set("Notes", ""));
                }
                else
                {
                    // For an existing party, only the account's names and active flag follow the
                    // party.
                    Db.Execute("UPDATE Accounts SET NameAr=?, NameEn=?, IsActive=? WHERE Id=?", p.NameAr.Trim(), p.NameEn ?? "", p.IsActive, p.AccountId);
                }
                // One Row serves both insert and update. Nulls become "", several fields are
                // trimmed, and the IBAN is stripped of spaces and upper-cased.
                var row = new Row().Set("Kind", p.Kind).Set("Code", p.Code.Trim()).Set("NameAr", p.NameAr.Trim()).Set("NameEn", (p.NameEn ?? "").Trim()).Set("AccountId", p.AccountId)
                    .Set("Phone", (p.Phone ?? "").Trim()).Set("Mobile", p.Mobile ?? "").Set("Email", p.Email ?? "").Set("Address", p.Address ?? "")
                    .Set("VatNo", p.VatNo ?? "").Set("CrNo", p.CrNo ?? "").Set("CreditLimit", p.CreditLimit).Set("PaymentDays", p.PaymentDays)
                    .Set("IsActive", p.IsActive).Set("Notes", p.Notes ?? "")
                    .Set("Country", p.Country ?? "").Set("Region", p.Region ?? "").Set("City", p.City ?? "").Set("District", p.District ?? "").Set("Street", p.Street ?? "")
                    .Set("BuildingNo", (p.BuildingNo ?? "").Trim()).Set("AdditionalNo", (p.AdditionalNo ?? "").Trim()).Set("PostalCode", (p.PostalCode ?? "").Trim())
                    .Set("IdType", p.IdType ?? "").Set("IdNumber", (p.IdNumber ?? "").Trim()).Set("Gln", (p.Gln ?? "").Trim()).Set("Iban", (p.Iban ?? "").Replace(" ", "").ToUpperInvariant())
                    .Set("Website", p.Website ?? "").Set("Category", (p.Category ?? "").Trim()).Set("SalesRep", p.SalesRep ?? "")
                    .Set("PartyType", p.PartyType ?? "").Set("PriceBasis", PriceService.Normalize(p.PriceBasis)).Set("DiscountPct", p.DiscountPct).Set("OverdueDays", p.OverdueDays)
                    .Set("IsTaxCustomer", p.IsTaxCustomer).Set("SalesUserId", Db.N(p.SalesUserId)).Set("SalesRepId", Db.N(p.SalesRepId));
                if (p.Id == 0)
                {
                    p.Id = Db.Insert("Parties", row);
                    new AuditService(Db).Log(_s.User, "create", "Party", p.Id, p.Code);
                }
                else
                {
                    Db.Update("Parties", row, "Id=?", p.Id);
                    new AuditService(Db).Log(_s.User, "update", "Party", p.Id, p.Code);
                }
                return p.Id;
            });
        }

        /// <summary>
        /// All usage checks run before the transaction. The party counts as used if its id or its
        /// account appears in documents, document lines or journal entries, or as a document's
        /// import VAT account.
        /// </summary>
        public void Delete(int id)
        {
            _s.Demand("parties.edit");
            var p = Get(id);
            DocTemplateService.DemandUnused(Db, "PartyId", id);
            DocTemplateService.DemandUnused(Db, "AccountId", p.AccountId);
            if (Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE PartyId=?", id) > 0
             || Db.ScalarInt("SELECT COUNT(*) FROM JournalEntries WHERE AccountId=?", p.AccountId) > 0
             || Db.ScalarInt("SELECT COUNT(*) FROM DocLines WHERE PartyId=? OR AccountId=?", id, p.AccountId) > 0
             // also the import VAT account of documents
             || Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE ImportVatAccountId=?", p.AccountId) > 0)
                throw new BusinessException(L.T("err.inUse"));
            // The party and its account are deleted together, so neither is left without the
            // other.
            Db.InTransaction(delegate
            {
                Db.Execute("DELETE FROM Parties WHERE Id=?", id);
                Db.Execute("DELETE FROM Accounts WHERE Id=?", p.AccountId);
                new AuditService(Db).Log(_s.User, "delete", "Party", id, p.Code);
            });
        }

        public decimal Balance(int partyId)
        {
            var p = Get(partyId);
            // A positive result means the debits on the party's account exceed its credits.
            return Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE AccountId=?", p.AccountId);
        }
    }

    /// <summary>
    /// Balance is derived, not stored: debit minus credit, matching PartyService.Balance.
    /// </summary>
    public sealed class PartySummary
    {
        public Party Party;
        public string AccountCode;
        public string SalesUser;
        public decimal Debit, Credit;
        public decimal Balance { get { return Debit - Credit; } }
    }
}
