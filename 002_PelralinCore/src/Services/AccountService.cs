/*
 * Keeps a tree of accounts in the Accounts table, where each row points to its parent through
 * ParentId. Save checks the code and required names, walks up the parent chain to refuse cycles,
 * takes level and nature from the parent, and then writes the row and an audit entry in one
 * transaction. Delete refuses system accounts and accounts that other tables still reference.
 * Balance adds Debit-Credit over the account and every descendant; DescendantIds finds those
 * descendants by a breadth-first walk over one snapshot of Id/ParentId pairs. All, Save and Delete
 * check permissions on the session; the other readers do not.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    // Chart of accounts with tree validation and safe deletion.
    public sealed class AccountService
    {
        /// <summary>
        /// The session supplies the database, the user written to audit entries, and the permission
        /// checks.
        /// </summary>
        readonly Session _s;
        public AccountService(Session s) { _s = s; }
        Db Db { get { return _s.Db; } }

        /// <summary>
        /// The level column is AccLevel, and ParentId is read as nullable so that root accounts map
        /// to null.
        /// </summary>
        public static Account Map(IDataRecord r)
        {
            return new Account { Id = Db.I(r, "Id"), Code = Db.S(r, "Code"), NameAr = Db.S(r, "NameAr"), NameEn = Db.S(r, "NameEn"),
                ParentId = Db.NI(r, "ParentId"), Level = Db.I(r, "AccLevel"), IsGroup = Db.B(r, "IsGroup"), Nature = Db.S(r, "Nature"),
                SystemKey = Db.S(r, "SystemKey"), IsActive = Db.B(r, "IsActive"), Notes = Db.S(r, "Notes") };
        }

        public List<Account> All() { _s.Demand("accounts.view"); return Db.Query("SELECT * FROM Accounts ORDER BY Code", Map); }

        public List<Account> Leaves()
        {
            // Returns only accounts that are not groups and are active, ordered by code.
            return Db.Query("SELECT * FROM Accounts WHERE IsGroup=False AND IsActive=True ORDER BY Code", Map);
        }

        public Account Get(int id)
        {
            List<Account> l = Db.Query("SELECT * FROM Accounts WHERE Id=?", Map, id);
            // Returns null when no row has this id.
            return l.Count == 0 ? null : l[0];
        }

        public Account BySystemKey(string key)
        {
            List<Account> l = Db.Query("SELECT * FROM Accounts WHERE SystemKey=?", Map, key);
            // A missing system account is treated as a setup error, so this throws instead of
            // returning null.
            if (l.Count == 0) throw new InvalidOperationException("System account missing: " + key);
            return l[0];
        }

        // Next free sequential child code under a group: e.g. parent "1110"
        // with siblings 1110001…1110007 → "1110008". Codes must stay digits.
        public string NextChildCode(int parentId, int width)
        {
            Account p = Get(parentId);
            // The result is the highest existing suffix plus one, not the first gap: children
            // 11001 and 11003 under "11" with width 3 give max 2 and then 4, so "11004". With no
            // children it gives "11001". PadLeft never truncates, so a suffix longer than width
            // makes the code longer.
            int max = 1;
            foreach (string code in Db.Query("SELECT Code FROM Accounts WHERE ParentId=?",
                r => Db.S(r, "Code"), parentId))
            {
                int n;
                // Children whose code does not start with the parent code, or whose remaining
                // suffix is not an integer, are ignored.
                if (code.StartsWith(p.Code) && int.TryParse(code.Substring(p.Code.Length), out n) && n >= max) max = n + 1;
            }
            return p.Code + max.ToString().PadLeft(width, '0');
        }

        public int Save(Account a)
        {
            _s.Demand("accounts.edit");
            if (string.IsNullOrWhiteSpace(a.Code)) throw new BusinessException(L.T("err.required", L.T("lbl.code")));
            if (string.IsNullOrWhiteSpace(a.NameAr)) throw new BusinessException(L.T("err.required", L.T("lbl.nameAr")));
            // The code is trimmed before the duplicate check, so " 1110" and "1110" collide.
            a.Code = a.Code.Trim();
            // Id<>? excludes the row being edited. A new account has Id 0, so it is compared
            // against every row.
            if (Db.ScalarInt("SELECT COUNT(*) FROM Accounts WHERE Code=? AND Id<>?", a.Code, a.Id) > 0)
                throw new BusinessException(L.T("err.duplicateCode", a.Code));
            Account parent = a.ParentId == null ? null : Get(a.ParentId.Value);
            if (parent != null)
            {
                // Cycle guard: the new parent must not be a descendant of this account.
                for (Account walk = parent; walk != null; walk = walk.ParentId == null ? null : Get(walk.ParentId.Value))
                    if (walk.Id == a.Id) throw new BusinessException(L.T("err.cycle"));
                // Level is always derived here from the parent, or set to 1 for roots; any
                // caller-supplied value is overwritten.
                a.Level = parent.Level + 1;
                // Nature is inherited only when the caller left it blank.
                if (string.IsNullOrEmpty(a.Nature)) a.Nature = parent.Nature;
                if (!parent.IsGroup) throw new BusinessException(L.T("err.groupAccount", parent.NameAr));
            }
            else a.Level = 1;
            // An account that already has journal entries cannot become a group. New accounts skip
            // this check.
            if (a.IsGroup && a.Id > 0 && Db.ScalarInt("SELECT COUNT(*) FROM JournalEntries WHERE AccountId=?", a.Id) > 0)
                throw new BusinessException(L.T("err.accountInUse")); // a used account cannot turn into a group
            // SystemKey is absent from this row, so updates never change it, and inserts set it to
            // DBNull. Save therefore cannot create or alter system accounts.
            var row = new Row().Set("Code", a.Code).Set("NameAr", a.NameAr.Trim()).Set("NameEn", a.NameEn ?? "")
                .Set("ParentId", Db.N(a.ParentId)).Set("AccLevel", a.Level).Set("IsGroup", a.IsGroup)
                .Set("Nature", a.Nature).Set("IsActive", a.IsActive).Set("Notes", a.Notes ?? "");
            // The write and its audit entry commit together.
            return Db.InTransaction(() =>
            {
                if (a.Id == 0)
                {
                    // The id returned by the insert is stored back on the caller's object and is
                    // also returned.
                    a.Id = Db.Insert("Accounts", row.Set("SystemKey", DBNull.Value));
                    new AuditService(Db).Log(_s.User, "create", "Account", a.Id, a.Code);
                }
                else
                {
                    Db.Update("Accounts", row, "Id=?", a.Id);
                    new AuditService(Db).Log(_s.User, "update", "Account", a.Id, a.Code);
                }
                return a.Id;
            });
        }

        public void Delete(int id)
        {
            _s.Demand("accounts.edit");
            Account a = Get(id);
            // Accounts with a SystemKey can never be deleted.
            if (!string.IsNullOrEmpty(a.SystemKey)) throw new BusinessException(L.T("err.systemAccount"));
            DocTemplateService.DemandUnused(Db, "AccountId", id); // template references
            // An account still linked to a sales rep must not be deleted.
            if (Db.TableExists("SalesReps") && Db.ScalarInt("SELECT COUNT(*) FROM SalesReps WHERE AccountId=?", id) > 0)
                throw new BusinessException(L.T("err.repAccount"));
            // Any single reference blocks deletion, and the || chain stops at the first positive
            // count. The child-account check means a group can be deleted only when it is empty.
            if (Db.ScalarInt("SELECT COUNT(*) FROM JournalEntries WHERE AccountId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM Accounts WHERE ParentId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM Parties WHERE AccountId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM CashBanks WHERE AccountId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM DocLines WHERE AccountId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE ImportVatAccountId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM ClearingBoxes WHERE FeeAccountId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM BankCharges WHERE FeeAccountId=?", id) > 0)
                throw new BusinessException(L.T("err.accountInUse"));
            Db.InTransaction(delegate
            {
                Db.Execute("DELETE FROM Accounts WHERE Id=?", id);
                new AuditService(Db).Log(_s.User, "delete", "Account", id, a.Code);
            });
        }

        // Balance of an account including everything nested below it.
        // 'to' is inclusive. Returns signed Debit-Credit.
        public decimal Balance(int accountId, DateTime? to)
        {
            // The list starts with the account itself, so a leaf's balance is its own entries.
            List<int> ids = DescendantIds(accountId);
            decimal b = 0;
            foreach (int id in ids)
                b += to == null
                    ? Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE AccountId=?", id)
                    : Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE AccountId=? AND EntryDate<=?", id, to.Value.Date);
            return b;
        }

        public List<int> DescendantIds(int accountId)
        {
            // Loads all pairs at once. Root accounts get ParentId 0, which a real parent id does
            // not match.
            List<int[]> all = Db.Query("SELECT Id, ParentId FROM Accounts", r => new[] { Db.I(r, "Id"), Db.NI(r, "ParentId") ?? 0 });
            var result = new List<int> { accountId };
            // The list grows while it is being iterated, giving breadth-first order. With 1 having
            // children 2 and 3, and 2 having child 4, the result is [1,2,3,4]. Termination relies
            // on the tree being acyclic, which the guard in Save maintains.
            for (int i = 0; i < result.Count; i++)
                foreach (int[] p in all)
                    if (p[1] == result[i]) result.Add(p[0]);
            return result;
        }
    }
}
