/*
 * Reads and saves the shared master lists (units, categories, warehouses, cash/bank registers,
 * cost centers and a phrase list) through the session's database. Read methods map rows through
 * one column-tolerant mapper, and cost centers are delegated to CostCenterService. SaveSimple and
 * DeleteSimple branch on the table name string, demand the "masters.edit" permission first, and
 * validate before any write. Their writes run in a transaction together with an audit entry. For
 * CashBanks, a linked row in Accounts is created, renamed or deleted along with the register row.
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
    /// <summary>Units, categories, warehouses, cash/bank accounts, cost centers, phrase book.</summary>
    public sealed class MasterService
    {
        /// <summary>
        /// Session that supplies the database, the current user for audit entries, and the
        /// permission check.
        /// </summary>
        private readonly Session _s;
        private Db Db { get { return _s.Db; } }
        public MasterService(Session s) { _s = s; }

        /// <summary>
        /// Id, NameAr and NameEn are read from every row, so each table queried with this mapper
        /// needs them. The other properties are filled only when a column with exactly that name
        /// exists, which lets one mapper serve SELECT * on tables of different shape; absent
        /// columns leave defaults.
        /// </summary>
        private static SimpleEntity MapE(IDataRecord r)
        {
            // generic mapper: pick known columns when present
            var e = new SimpleEntity { Id = Db.I(r, "Id"), NameAr = Db.S(r, "NameAr"), NameEn = Db.S(r, "NameEn") };
            for (int i = 0; i < r.FieldCount; i++)
            {
                string n = r.GetName(i);
                if (n == "Code") e.Code = Db.S(r, n);
                else if (n == "Kind") e.Kind = Db.S(r, n);
                else if (n == "ParentId") e.ParentId = Db.NI(r, n);
                else if (n == "AccountId") e.AccountId = Db.I(r, n);
                else if (n == "IsActive") e.IsActive = Db.B(r, n);
                else if (n == "Address") e.Address = Db.S(r, n);
            }
            return e;
        }

        public List<SimpleEntity> Units() { return Db.Query("SELECT * FROM Units ORDER BY Id", MapE); }
        public List<SimpleEntity> Categories() { return Db.Query("SELECT * FROM Categories ORDER BY Code, Id", MapE); }
        public List<SimpleEntity> Warehouses() { return Db.Query("SELECT * FROM Warehouses ORDER BY Code", MapE); }
        /// <summary>
        /// Kind DESC sorts registers by kind letter descending, so "R" rows come before "P" rows,
        /// which come before "B" rows, with Id breaking ties.
        /// </summary>
        public List<SimpleEntity> CashBanks() { return Db.Query("SELECT * FROM CashBanks ORDER BY Kind DESC, Id", MapE); }
        public List<SimpleEntity> CostCenters(bool activeOnly = false)
        {
            // activeOnly switches to the postable list; only the copied properties are set, so
            // Kind, AccountId and Address keep defaults.
            var list = activeOnly ? new CostCenterService(_s).Postable() : new CostCenterService(_s).List(false);
            return list.Select(c => new SimpleEntity { Id = c.Id, Code = c.Code, NameAr = c.NameAr,
                NameEn = c.NameEn, ParentId = c.ParentId, IsActive = c.IsActive }).ToList();
        }
        public List<string> Phrases()
        {
            return Db.Query("SELECT TextValue FROM Phrases ORDER BY TextValue", r => Db.S(r, "TextValue"));
        }

        /// <summary>Create/update a simple named entity; codes assigned automatically when blank.</summary>
        public int SaveSimple(string table, SimpleEntity e)
        {
            _s.Demand("masters.edit");
            // Only the Arabic name is mandatory; a null English name is stored as an empty string.
            if (string.IsNullOrWhiteSpace(e.NameAr))
                throw new BusinessException(L.T("err.required", L.T("lbl.nameAr")));
            var row = new Row().Set("NameAr", e.NameAr.Trim()).Set("NameEn", e.NameEn ?? "");
            if (table == "Warehouses" || table == "Categories" || table == "CostCenters")
            {
                // A blank code becomes the highest Id plus one, e.g. max Id 7 gives code "8".
                // Categories receive this too but skip the uniqueness check below.
                if (string.IsNullOrWhiteSpace(e.Code)) e.Code = (Db.ScalarInt("SELECT MAX(Id) FROM " + table) + 1).ToString();
                // warehouse/cost-center codes must be unique
                if (table == "Warehouses" || table == "CostCenters" )
                    if (Db.ScalarInt("SELECT COUNT(*) FROM " + table + " WHERE Code=? AND Id<>?", e.Code.Trim(), e.Id) > 0)
                        throw new BusinessException(L.T("err.duplicateCode", e.Code));
                row.Set("Code", e.Code.Trim());
            }
            if (table == "Warehouses") row.Set("Address", e.Address ?? "").Set("IsActive", e.IsActive);
            if (table == "CostCenters") row.Set("IsActive", e.IsActive);
            if (table == "Categories") row.Set("ParentId", Db.N(e.ParentId));
            // Account creation, the entity write and the audit entry commit or roll back together.
            return Db.InTransaction(() =>
            {
                if (table == "CashBanks")
                {
                    row.Set("Kind", e.Kind).Set("IsActive", e.IsActive);
                    // maintain the linked G/L account so banks/cash/accounts stay in sync
                    var svc = new AccountService(_s);
                    if (e.Id == 0)
                    {
                        // Kind "B" maps to BANK, "R" to CUSTOMERS, "P" to SUPPLIERS, and any other
                        // value to CASH.
                        string sk = e.Kind == "B" ? "BANK" : e.Kind == "R" ? "CUSTOMERS" : e.Kind == "P" ? "SUPPLIERS" : "CASH";
                        // The new account goes under the parent of the system-key account, so that
                        // account must have a parent.
                        var parent = svc.Get(svc.BySystemKey(sk).ParentId.Value);
                        string code = svc.NextChildCode(parent.Id, 3);
                        // The account is a non-group leaf one level below its parent, with nature
                        // "L" for kind "P" and "A" otherwise. A null SystemKey keeps it deletable
                        // under the check in DeleteSimple.
                        e.AccountId = Db.Insert("Accounts", new Row()
                            .Set("Code", code).Set("NameAr", e.NameAr.Trim()).Set("NameEn", e.NameEn ?? "")
                            .Set("ParentId", parent.Id).Set("AccLevel", parent.Level + 1).Set("IsGroup", false)
                            .Set("Nature", e.Kind == "P" ? "L" : "A").Set("SystemKey", DBNull.Value).Set("IsActive", true).Set("Notes", ""));
                    }
                    else
                    {
                        // On edit only the names are synced; the caller-supplied AccountId is
                        // trusted and a changed Kind does not move the account.
                        Db.Execute("UPDATE Accounts SET NameAr=?, NameEn=? WHERE Id=?", e.NameAr.Trim(), e.NameEn ?? "", e.AccountId);
                    }
                    row.Set("AccountId", e.AccountId);
                }
                // Id 0 means insert, and the returned Id is written back into e.
                if (e.Id == 0) { e.Id = Db.Insert(table, row); new AuditService(Db).Log(_s.User, "create", table, e.Id, e.NameAr); }
                else { Db.Update(table, row, "Id=?", e.Id); new AuditService(Db).Log(_s.User, "update", table, e.Id, e.NameAr); }
                return e.Id;
            });
        }

        public void DeleteSimple(string table, int id)
        {
            _s.Demand("masters.edit");
            // Cost centers are handed off whole, including their own reference checks.
            if (table == "CostCenters") { new CostCenterService(_s).Delete(id); return; }
            // refuse to delete if referenced anywhere
            bool used = false;
            // Each table has its own reference checks: units against item units and base units,
            // categories against items and child categories, and warehouses against documents as
            // source or destination.
            if (table == "Units") used = Db.ScalarInt("SELECT COUNT(*) FROM ItemUnits WHERE UnitId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE BaseUnitId=?", id) > 0;
            else if (table == "Categories") used = Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE CategoryId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM Categories WHERE ParentId=?", id) > 0;
            else if (table == "Warehouses") used = Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE WarehouseId=? OR ToWarehouseId=?", id, id) > 0;
            // A payment reference settles it; otherwise documents, shifts, journal lines on the
            // linked account, or a system key on that account mark it used.
            if (table == "CashBanks" && Db.ScalarInt("SELECT COUNT(*) FROM DocPayments WHERE CashBankId=?", id) > 0)
                used = true;
            else if (table == "CashBanks")
            {
                int accId = Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", id);
                used = Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE CashBankId=?", id) > 0
                    || Db.ScalarInt("SELECT COUNT(*) FROM CashierShifts WHERE CashBankId=?", id) > 0
                    || Db.ScalarInt("SELECT COUNT(*) FROM JournalEntries WHERE AccountId=?", accId) > 0
                    || Db.ScalarInt("SELECT COUNT(*) FROM Accounts WHERE Id=? AND SystemKey IS NOT NULL", accId) > 0;
            }
            // Clearing boxes, statements and bank charges are checked in both branches, including
            // as the settle-to or destination register.
            if (table == "CashBanks" && (Db.ScalarInt("SELECT COUNT(*) FROM ClearingBoxes WHERE CashBankId=? OR SettleToId=?", id, id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM BankStatements WHERE CashBankId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM BankCharges WHERE CashBankId=? OR ToCashBankId=?", id, id) > 0)) used = true;
            // Every check runs before anything is deleted, so a used row is left untouched.
            if (used) throw new BusinessException(L.T("err.inUse"));
            if (table == "CashBanks")
            {
                // Templates are checked against both the register and its linked account.
                DocTemplateService.DemandUnused(Db, "CashBankId", id);
                DocTemplateService.DemandUnused(Db, "AccountId", Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", id));
            }
            Db.InTransaction(() =>
            {
                if (table == "CashBanks")
                {
                    // The account id must be read before the register row is deleted.
                    int accId = Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", id);
                    Db.Execute("DELETE FROM CashBanks WHERE Id=?", id);
                    Db.Execute("DELETE FROM Accounts WHERE Id=?", accId);
                }
                else Db.Execute("DELETE FROM [" + (table ?? "").Replace("]", "]]") + "] WHERE Id=?", id);
                new AuditService(Db).Log(_s.User, "delete", table, id, null);
            });
        }

        /// <summary>
        /// Blank text is ignored without error; stored text is trimmed.
        /// </summary>
        public void AddPhrase(string text) { _s.Demand("masters.edit"); if (!string.IsNullOrWhiteSpace(text)) Db.Execute("INSERT INTO Phrases (TextValue) VALUES (?)", text.Trim()); }
        /// <summary>
        /// Matches the exact, untrimmed text and removes every row with that value.
        /// </summary>
        public void DeletePhrase(string text) { _s.Demand("masters.edit"); Db.Execute("DELETE FROM Phrases WHERE TextValue=?", text); }
    }
}
