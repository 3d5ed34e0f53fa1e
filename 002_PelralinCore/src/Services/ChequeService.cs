using System;
using System.Collections.Generic;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Post-dated cheques on receipt (RV) and payment (PV) vouchers. An open cheque is either
    /// collected (a JV moving it from the voucher's cheque box to a real bank box) or bounced
    /// (a JV restoring the voucher's party/account lines). The journal is posted in the same
    /// transaction as the state flip.
    /// </summary>
    public sealed class ChequeService
    {
        /// <summary>
        /// Every query and posting goes through this session's database and user.
        /// </summary>
        private readonly Session _s;
        private Db Db { get { return _s.Db; } }
        public ChequeService(Session s) { _s = s; }

        public sealed class ChequeRow
        {
            public int DocId;
            public int DocNo;
            public string DocType, ChequeNo, Bank, State, PartyName;
            public DateTime DocDate;
            public DateTime? Due;
            public decimal Amount;
            public int? SettleDocId;
        }

        /// <summary>
        /// Only posted ("P") vouchers carrying a cheque state are listed. A null state lists all
        /// states; otherwise only the given one is listed. Rows are ordered by due date.
        /// </summary>
        public List<ChequeRow> List(string docType, string state)
        {
            string sql = "SELECT d.Id, d.DocNo, d.DocType, d.DocDate, d.ChequeNo, d.ChequeBank, d.ChequeDue, d.ChequeState, d.Total, d.ChequeSettleDocId "
                       + "FROM Documents d WHERE d.DocType=? AND d.Status=? AND d.ChequeState IS NOT NULL"
                       + (state != null ? " AND d.ChequeState=?" : "") + " ORDER BY d.ChequeDue, d.DocNo";
            var ps = new List<object> { docType, "P" };
            if (state != null) ps.Add(state);
            var rows = Db.Query(sql, r => new ChequeRow
            {
                DocId = Db.I(r, "Id"), DocNo = Db.I(r, "DocNo"), DocType = Db.S(r, "DocType"),
                DocDate = Db.T(r, "DocDate"), ChequeNo = Db.S(r, "ChequeNo"), Bank = Db.S(r, "ChequeBank"),
                Due = Db.NT(r, "ChequeDue"), State = Db.S(r, "ChequeState"),
                Amount = Db.D(r, "Total"), SettleDocId = Db.NI(r, "ChequeSettleDocId")
            }, ps.ToArray());
            // Party names are loaded with one query per voucher. Arabic names are used when the UI
            // is Arabic or the English name is empty, and they are joined with an Arabic comma.
            foreach (var row in rows)
                row.PartyName = string.Join("، ", Db.Query("SELECT DISTINCT p.NameAr, p.NameEn FROM DocLines l INNER JOIN Parties p ON p.Id=l.PartyId WHERE l.DocumentId=?",
                    r => L.Arabic || Db.S(r, "NameEn") == "" ? Db.S(r, "NameAr") : Db.S(r, "NameEn"), row.DocId).ToArray());
            return rows;
        }

        /// <summary>Collect on a date: one journal posted in the same transaction as the state flip.</summary>
        public int Collect(int voucherId, DateTime date, int bankCashBankId)
        {
            var v = Load(voucherId, date);
            var box = Db.Query("SELECT Kind, AccountId FROM CashBanks WHERE Id=?",
                r => new { Kind = Db.S(r, "Kind"), A = Db.I(r, "AccountId") }, bankCashBankId);
            // The target box must exist and must not itself be a cheque box, or collection would
            // only move the cheque between two cheque boxes.
            if (box.Count == 0 || CashBankKind.IsCheque(box[0].Kind))
                throw new BusinessException(L.T("err.chequeBankBox"));
            // This is the voucher's own cash/bank box, where the cheque sat until settlement.
            int arc = BoxAccount(v);
            var jv = NewJournal(v, date, "lbl.chequeCollected");
            if (v.DocType == "RV")
            {   // money in: the bank box takes it, the cheque box gives it up
                // Both legs use the voucher total, so the journal balances by construction.
                jv.Lines.Add(new DocLine { AccountId = box[0].A, Debit = v.Total });
                jv.Lines.Add(new DocLine { AccountId = arc, Credit = v.Total });
            }
            else
            {   // money out: the bank box pays, the cheque box is cleared
                jv.Lines.Add(new DocLine { AccountId = arc, Debit = v.Total });
                jv.Lines.Add(new DocLine { AccountId = box[0].A, Credit = v.Total });
            }
            return Settle(v, jv, "C");
        }

        /// <summary>Bounce on a date: one journal restoring the voucher's lines, posted in the same
        /// transaction as the state flip. Copies the voucher's lines (with their analytics) and
        /// reverses the cheque box account.</summary>
        public int Bounce(int voucherId, DateTime date, string reason)
        {
            var v = Load(voucherId, date);
            int arc = BoxAccount(v);
            var jv = NewJournal(v, date, "lbl.chequeBounced");
            if (!string.IsNullOrWhiteSpace(reason)) jv.Notes += " — " + reason.Trim();
            foreach (var ln in v.Lines)
            {
                // Only the side that the cheque settled is copied back: credits of a receipt,
                // debits of a payment. Zero lines are skipped.
                decimal amt = v.DocType == "RV" ? ln.Credit : ln.Debit;
                if (amt == 0) continue;
                // Party lines are re-resolved to the party's current account, which keeps the
                // party's subledger. Other lines keep their own account and analytics.
                var copy = new DocLine { PartyId = ln.PartyId, AccountId = ln.PartyId.HasValue ? (int?)null : ln.AccountId,
                                         Description = ln.Description, CostCenterId = ln.CostCenterId, ProjectId = ln.ProjectId };
                if (v.DocType == "RV") copy.Debit = amt; else copy.Credit = amt;
                if (ln.PartyId.HasValue)
                    copy.AccountId = Db.ScalarInt("SELECT AccountId FROM Parties WHERE Id=?", ln.PartyId.Value);
                jv.Lines.Add(copy);
            }
            // The cheque box leg equals the voucher total. It balances the copied lines only when
            // they sum to that total.
            if (v.DocType == "RV") jv.Lines.Add(new DocLine { AccountId = arc, Credit = v.Total });
            else jv.Lines.Add(new DocLine { AccountId = arc, Debit = v.Total });
            return Settle(v, jv, "B");
        }

        /// <summary>
        /// Only posted RV/PV vouchers with an open cheque can be settled, and not on a date before
        /// the voucher date.
        /// </summary>
        private Domain.Document Load(int voucherId, DateTime date)
        {
            var v = new DocumentService(_s).Get(voucherId);
            if (v == null || (v.DocType != "RV" && v.DocType != "PV")
                || v.Status != "P" || v.ChequeState == null)
                throw new BusinessException(L.T("err.notCheque"));
            if (v.ChequeState != "O")
                throw new BusinessException(L.T("err.chequeSettled"));
            if (date.Date < v.DocDate.Date) throw new BusinessException(L.T("err.cancelDate"));
            return v;
        }

        private int BoxAccount(Domain.Document v)
        {
            // The voucher's cash/bank box id is read without a null check. Load already required a
            // cheque state, which is the case this relies on.
            return Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", v.CashBankId.Value);
        }

        private Domain.Document NewJournal(Domain.Document v, DateTime date, string what)
        {
            var jv = new DocumentService(_s).NewDraft("JV");
            jv.DocDate = date.Date; jv.CostCenterId = v.CostCenterId; jv.ProjectId = v.ProjectId;
            // The journal carries the voucher's cost centre and project, and its reference is
            // "RV-12"-style, so it can be traced back.
            jv.CarriesAnalytics = true;
            jv.Reference = v.DocType + "-" + v.DocNo;
            jv.Notes = L.T(what) + " " + L.T("lbl.chequeNo") + " " + v.ChequeNo + (string.IsNullOrEmpty(v.ChequeBank) ? "" : " — " + v.ChequeBank);
            return jv;
        }

        private int Settle(Domain.Document v, Domain.Document jv, string state)
        {
            var docs = new DocumentService(_s);
            return Db.InTransaction(delegate
            {
                // The journal is posted first so its number can be stored on the voucher in the
                // same transaction.
                int jvNo = docs.SaveAndPost(jv);
                // Flip only from Open, so a cheque settled meanwhile is not settled twice.
                if (Db.Execute("UPDATE Documents SET ChequeState=?, ChequeSettleDocId=? WHERE Id=? AND ChequeState=?",
                               state, jvNo, v.Id, "O") != 1)
                    throw new BusinessException(L.T("err.chequeSettled"));
                // The audit entry is written inside the transaction, so it exists only if the
                // state flip succeeded.
                new AuditService(Db).Log(_s.User, state == "C" ? "chequeCollect" : "chequeBounce",
                    "Document", v.Id, v.DocType + " #" + v.DocNo + " → JV #" + jv.DocNo);
                return jvNo;
            });
        }
    }
}
