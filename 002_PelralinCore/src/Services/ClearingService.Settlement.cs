/*
 * Sets up clearing cash boxes and posts their deferred settlements as journal entries, and
 * declares the record types used for bank reconciliation. Save checks a box's settlement profile
 * and inserts or updates it, creating the fee expense account the first time it is needed. Propose
 * works out gross, fee and VAT from the box's open balance. Settle checks the profile and the open
 * amount again inside a transaction, posts one JV and writes a BankCharges row of kind S. List and
 * Register read those rows back, joined to their documents and boxes.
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
    // Clearing & deferred settlement. A clearing cash box ("wasatah") carries a settlement
    // profile: a fee schedule (Fee%/FeeVat%), a destination box (SettleToId) and a default fee
    // account. A settlement batch is one journal entry - settle target takes the net,
    // the fee account takes the fee and the tax-on-input account takes its VAT; the clearing box
    // is credited the gross.
    public sealed class ClearingService
    {
        /// <summary>
        /// The session supplies the database, the acting user for audit entries and the permission
        /// checks run by Demand.
        /// </summary>
        readonly Session _s;
        Db Db { get { return _s.Db; } }
        public ClearingService(Session s) { _s = s; }

        /// <summary>
        /// Builds one ClearingSetup from a ClearingBoxes row; List and Get both use it so the two
        /// reads map the columns the same way.
        /// </summary>
        static ClearingSetup Map(IDataRecord r)
        {
            return new ClearingSetup { Id = Db.I(r,"Id"), CashBankId = Db.I(r,"CashBankId"), Kind = Db.S(r,"Kind"),
                FeeRate = Db.D(r,"FeeRate"), FeeVatRate = Db.D(r,"FeeVatRate"),
                SettleToId = Db.I(r,"SettleToId"), FeeAccountId = Db.I(r,"FeeAccountId"), IsDefault = Db.B(r,"IsDefault") };
        }
        public List<ClearingSetup> List()
        {
            return Db.Query("SELECT * FROM ClearingBoxes ORDER BY Id", Map);
        }
        public ClearingSetup Get(int cashBankId)
        {
            // The lookup is by CashBankId, not by the row Id, and returns the first match or null.
            // Save keeps one row per cash box by updating an existing row rather than inserting a
            // second.
            List<ClearingSetup> l = Db.Query("SELECT * FROM ClearingBoxes WHERE CashBankId=?", Map, cashBankId);
            return l.Count == 0 ? (ClearingSetup)null : l[0];
        }

        /// <summary>Default clearing box for a kind: the lowest active box marked default, or null.</summary>
        public static int? DefaultBox(Db db, string kind)
        {
            // Returns null when the table does not exist instead of letting the query fail, since
            // this static helper can be called with any Db.
            if (!db.TableExists("ClearingBoxes")) return null;
            // MIN picks the lowest CashBankId when several active boxes of the kind are marked
            // default. Inactive cash boxes are skipped, and a result of zero is read as no
            // default.
            int id = db.ScalarInt("SELECT MIN(k.CashBankId) FROM ClearingBoxes k INNER JOIN CashBanks c ON c.Id=k.CashBankId WHERE k.Kind=? AND k.IsDefault=? AND c.IsActive=?", kind, true, true);
            return id > 0 ? (int?)id : null;
        }
        /// <summary>
        /// A small projection of a CashBanks row. Kind "B" is the only kind that Save and Settle
        /// accept for both the clearing box and its target.
        /// </summary>
        sealed class Box { public int Id; public int AccountId; public string Kind; public string NameAr; public string NameEn; public bool Active; }
        Box GetBox(int id)
        {
            List<Box> l = Db.Query("SELECT Id, AccountId, Kind, NameAr, NameEn, IsActive FROM CashBanks WHERE Id=?", r => new Box
                { Id = Db.I(r,"Id"), AccountId = Db.I(r,"AccountId"), Kind = Db.S(r,"Kind"),
                  NameAr = Db.S(r,"NameAr"), NameEn = Db.S(r,"NameEn"), Active = Db.B(r,"IsActive") }, id);
            return l.Count == 0 ? null : l[0];
        }

        public void Save(ClearingSetup c)
        {
            _s.Demand("masters.edit");
            if (!ClearingKind.Valid(c.Kind)) throw new BusinessException(L.T("err.clearingKind"));
            Box itbox = GetBox(c.CashBankId);
            if (itbox == null || itbox.Kind != "B") throw new BusinessException(L.T("err.clearingBox"));
            // A box that is already another box's settlement target cannot become a clearing box
            // itself, so settlements never chain from one clearing box into another.
            if (Db.ScalarInt("SELECT COUNT(*) FROM ClearingBoxes WHERE SettleToId=? AND CashBankId<>?", itbox.Id, itbox.Id) > 0)
                throw new BusinessException(L.T("err.clearingIsTarget"));
            Box to = GetBox(c.SettleToId);
            // The target must exist, be of kind B, be active and differ from the clearing box. The
            // next check also rejects a target that is set up as a clearing box itself.
            if (to == null || to.Kind != "B" || to.Id == itbox.Id || !to.Active) throw new BusinessException(L.T("err.clearingSettleTo"));
            if (Db.ScalarInt("SELECT COUNT(*) FROM ClearingBoxes WHERE CashBankId=?", to.Id) > 0) throw new BusinessException(L.T("err.clearingSettleTo"));
            // Fee% must be at least 0 and below 100, and VAT% must be between 0 and 100 inclusive;
            // 100 is accepted for VAT but not for the fee.
            if (c.FeeRate < 0m || c.FeeRate >= 100m || c.FeeVatRate < 0m || c.FeeVatRate > 100m) throw new BusinessException(L.T("err.clearingRates"));
            Db.InTransaction(delegate
            {
                // Kind D takes the DELIVERY_FEES account and every other kind takes CARD_FEES.
                // This runs inside the transaction, so an account created here is rolled back if a
                // later step fails.
                if (c.FeeAccountId == 0) c.FeeAccountId = FeeAccount(c.Kind == "D" ? "DELIVERY_FEES" : "CARD_FEES");
                CheckFeeAccount(c.FeeAccountId);
                // Clears the default flag on every other box of the same kind before the save, so
                // this path leaves at most one default per kind.
                if (c.IsDefault) Db.Execute("UPDATE ClearingBoxes SET IsDefault=? WHERE Kind=? AND CashBankId<>?", false, c.Kind, c.CashBankId);
                Row row = new Row().Set("CashBankId", c.CashBankId).Set("Kind", c.Kind).Set("FeeRate", c.FeeRate)
                    .Set("FeeVatRate", c.FeeVatRate).Set("SettleToId", c.SettleToId).Set("FeeAccountId", c.FeeAccountId).Set("IsDefault", c.IsDefault);
                // Updates the row if the cash box already has one and inserts otherwise; c.Id is
                // set in both cases.
                int existing = Db.ScalarInt("SELECT Id FROM ClearingBoxes WHERE CashBankId=?", c.CashBankId);
                if (existing == 0) c.Id = Db.Insert("ClearingBoxes", row);
                else { Db.Update("ClearingBoxes", row, "Id=?", existing); c.Id = existing; }
                new AuditService(Db).Log(_s.User, "clearingSetup", "CashBanks", c.CashBankId, c.Kind + " " + c.FeeRate + "% → " + c.SettleToId);
            });
        }
        public void Remove(int cashBankId)
        {
            _s.Demand("masters.edit");
            Db.InTransaction(delegate
            {
                // Only the settlement profile is deleted; the cash box and its earlier BankCharges
                // rows are left in place.
                Db.Execute("DELETE FROM ClearingBoxes WHERE CashBankId=?", cashBankId);
                new AuditService(Db).Log(_s.User, "clearingRemove", "CashBanks", cashBankId, null);
            });
        }
        void CheckFeeAccount(int id)
        {
            Account a = new AccountService(_s).Get(id);
            // The fee account must be an active posting account of nature X, which is the kind of
            // account FeeAccount creates.
            if (a == null || a.IsGroup || !a.IsActive || a.Nature != "X") throw new BusinessException(L.T("err.feeAccount"));
        }
        // The charges account: an expense posting account keyed by system key (CARD_FEES / DELIVERY_FEES).
        // Created here on first use under the parent of the purchase-expenses account.
        internal int FeeAccount(string key)
        {
            object e = Db.Scalar("SELECT Id FROM Accounts WHERE SystemKey=?", key);
            // An account that already carries the system key is reused, so the account is created
            // only once per key.
            if (e != null && !(e is DBNull)) return Convert.ToInt32(e);
            AccountService accSvc = new AccountService(_s);
            Account p = accSvc.BySystemKey("PURCH_EXP");
            // The new account goes under the parent of PURCH_EXP. If that account has no parent,
            // it goes under the lowest-Id group account of nature X.
            int parentId = p.ParentId ?? Db.ScalarInt("SELECT MIN(Id) FROM Accounts WHERE IsGroup=? AND Nature=?", true, "X");
            Account parent = accSvc.Get(parentId);
            // The code is the next child code under the parent with width 3, and the level is one
            // below the parent's.
            string code = accSvc.NextChildCode(parent.Id, 3);
            // Any key other than CARD_FEES receives the delivery-app names.
            bool card = key == "CARD_FEES";
            return Db.Insert("Accounts", new Row().Set("Code", code)
                .Set("NameAr", card ? "عمولات الشبكات والمصروفات البنكية" : "عمولات تطبيقات التوصيل")
                .Set("NameEn", card ? "Card-network and bank charges" : "Delivery-app commissions")
                .Set("ParentId", parent.Id).Set("AccLevel", parent.Level + 1).Set("IsGroup", false)
                .Set("Nature", "X").Set("SystemKey", key).Set("IsActive", true).Set("Notes", ""));
        }

        /// <summary>Balance of the clearing box's mapped account.</summary>
        public decimal Balance(int cashBankId, DateTime asOf) { return Bal(cashBankId, asOf.Date); }
        /// <summary>
        /// A null asOf asks for the current balance. A missing cash box returns 0.
        /// </summary>
        decimal Bal(int cashBankId, DateTime? asOf)
        {
            Box bx = GetBox(cashBankId);
            return bx == null ? 0m : new AccountService(_s).Balance(bx.AccountId, asOf);
        }
        /// <summary>Open amount of a clearing box at a date: its balance then, capped at its full balance now.</summary>
        public decimal Open(int cashBankId, DateTime date)
        {
            // Takes the smaller of the balance at the date and the balance now, floored at zero.
            // Example: 1,000 at the date and 600 now gives 600, since later credits have already
            // cleared part of it; a balance of −50 gives 0.
            return Math.Max(0m, Math.Min(Bal(cashBankId, date.Date), Bal(cashBankId, null)));
        }
        /// <summary>The standing proposal for a date: fee = round(gross × Fee%), VAT = round(fee × VAT%).</summary>
        public SettlementInput Propose(int cashBankId, DateTime date)
        {
            ClearingSetup c = Get(cashBankId);
            if (c == null) throw new BusinessException(L.T("err.clearingNotSetup"));
            decimal gross = Open(cashBankId, date);
            // Example: gross 1,000.00 at Fee 2.5% gives fee 25.00; at VAT 15% that gives VAT 3.75.
            // Each value is rounded to 2 decimals.
            decimal fee = Money.R2(gross * c.FeeRate / 100m);
            decimal vat = Money.R2(fee * c.FeeVatRate / 100m);
            return new SettlementInput { CashBankId = cashBankId, Date = date.Date, Gross = gross, Fee = fee, FeeVat = vat };
        }
        /// <summary>Post the settlement batch as one entry (clears gross from the clearing box, books fee + VAT, the net to the target) and save its BankCharges header.</summary>
        public int Settle(SettlementInput x)
        {
            // Needs permission to post a JV, because the settlement is posted as a JV document.
            _s.Demand(Perm.DocPost("JV"));
            ClearingSetup c = Get(x.CashBankId);
            if (c == null) throw new BusinessException(L.T("err.clearingNotSetup"));
            // Gross must be positive and fee and VAT non-negative, and all three must already have
            // 2 decimals, meaning rounding leaves them unchanged.
            if (x.Gross <= 0 || Money.R2(x.Gross) != x.Gross || x.Fee < 0m || Money.R2(x.Fee) != x.Fee
                || x.FeeVat < 0m || Money.R2(x.FeeVat) != x.FeeVat) throw new BusinessException(L.T("err.settleAmounts"));
            if (x.FeeVat > x.Fee) throw new BusinessException(L.T("err.feeVatAboveFee"));
            if (x.Net < 0) throw new BusinessException(L.T("err.settleNet"));
            // The invoice number is trimmed and cut to 50 characters. It is required whenever VAT
            // is booked, and it is used as the document reference and in the VAT line description.
            string inv = (x.SupplierInvoiceNo ?? "").Trim(); if (inv.Length > 50) inv = inv.Substring(0, 50);
            if (x.FeeVat > 0m && inv.Length == 0) throw new BusinessException(L.T("err.feeVatInvoice"));
            // The clearing box is read once here and its account takes the gross credit. The
            // target box is read again below after the lock is taken.
            Box it = GetBox(c.CashBankId);
            Box to = GetBox(c.SettleToId);
            CheckFeeAccount(c.FeeAccountId);
            // Input VAT is posted to the account that carries system key VAT_IN.
            int vatIn = new AccountService(_s).BySystemKey("VAT_IN").Id;
            DocumentService docs = new DocumentService(_s);
            return Db.InTransaction(delegate
            {
                Db.Execute("UPDATE ClearingBoxes SET FeeRate=FeeRate WHERE CashBankId=?", c.CashBankId); // take the write lock first
                c = Get(x.CashBankId); // re-read the setup now the lock is held (may have been changed since)
                if (c == null) throw new BusinessException(L.T("err.clearingNotSetup"));
                to = GetBox(c.SettleToId);
                if (to == null || to.Kind != "B" || !to.Active) throw new BusinessException(L.T("err.clearingSettleTo"));
                CheckFeeAccount(c.FeeAccountId);
                decimal open = Open(c.CashBankId, x.Date); // re-read now the lock is held (movements may have landed meanwhile)
                // The gross may be less than the open amount, so part of the balance can be
                // settled; it cannot be more.
                if (x.Gross > open) throw new BusinessException(L.T("err.settleExceeds", Money.F(x.Gross), Money.F(open)));
                Document d = docs.NewDraft("JV");
                // The header has no cost center; the fee line carries the caller's CostCenterId
                // instead.
                d.DocDate = x.Date.Date; d.CostCenterId = null; // costs ride the fee line below
                // Falls back to "STL" as the reference when no supplier invoice number was given.
                d.Reference = inv.Length > 0 ? inv : "STL";
                string name = it.NameAr;
                d.Notes = L.T("stl.notes", name) + (string.IsNullOrWhiteSpace(x.Notes) ? "" : " — " + x.Notes.Trim());
                // Line descriptions are cut to 250 characters, while the header notes keep their
                // full text.
                string n = d.Notes.Length > 250 ? d.Notes.Substring(0, 250) : d.Notes;
                // Lines with a zero amount are left out. The gross credit is always present
                // because gross is positive. Example: gross 1,000.00, fee 25.00, VAT 3.75 and net
                // 971.25 give debits of 971.25, 25.00 and 3.75 against one credit of 1,000.00.
                if (x.Net > 0m) d.Lines.Add(new DocLine { AccountId = to.AccountId, Debit = x.Net, Description = n });
                if (x.Fee > 0m) d.Lines.Add(new DocLine { AccountId = c.FeeAccountId, Debit = x.Fee, Description = L.T("stl.fee"), CostCenterId = x.CostCenterId });
                if (x.FeeVat > 0m) d.Lines.Add(new DocLine { AccountId = vatIn, Debit = x.FeeVat, Description = L.T("stl.feeVat") + " " + inv });
                d.Lines.Add(new DocLine { AccountId = it.AccountId, Credit = x.Gross, Description = n });
                // Posting and the BankCharges insert run in the same transaction, so a failure in
                // either one undoes both.
                int docId = docs.SaveAndPost(d);
                // Kind "S" marks a settlement batch; Register labels rows of kind "B" as bank
                // charges instead.
                Db.Insert("BankCharges", new Row().Set("Kind", "S").Set("CashBankId", c.CashBankId)
                    .Set("DocumentId", docId).Set("ChargeDate", x.Date.Date)
                    .Set("Gross", x.Gross).Set("Fee", x.Fee).Set("FeeVat", x.FeeVat).Set("Net", x.Net)
                    .Set("ToCashBankId", c.SettleToId).Set("FeeAccountId", c.FeeAccountId)
                    .Set("SupplierInvoiceNo", inv).Set("CreatedBy", _s.User.Id).Set("CreatedAt", DateTime.Now));
                new AuditService(Db).Log(_s.User, "settle", "Document", docId, name + " " + Money.F(x.Gross) + " − " + Money.F(x.Fee) + " − " + Money.F(x.FeeVat));
                return docId;
            });
        }

        /// <summary>All settlement batches in a date range, optionally one box.</summary>
        public List<SettlementRow> List(DateTime from, DateTime to, int? cashBankId)
        {
            // The inner joins drop any batch whose document or cash box row is missing. The range
            // is inclusive on both ends after both dates are truncated, and rows come newest
            // first.
            string sql = "SELECT b.Id, b.Kind, b.CashBankId, b.DocumentId, b.ChargeDate, b.Gross, b.Fee, b.FeeVat, b.Net, b.SupplierInvoiceNo, d.DocNo, d.Status, c.NameAr, c.NameEn FROM (BankCharges b INNER JOIN Documents d ON d.Id=b.DocumentId) INNER JOIN CashBanks c ON c.Id=b.CashBankId WHERE b.ChargeDate>=? AND b.ChargeDate<=?"
                + (cashBankId.HasValue ? " AND b.CashBankId=" + cashBankId.Value : "") + " ORDER BY b.ChargeDate DESC, b.Id DESC";
            // BoxName uses the Arabic name when the UI is Arabic or the English name is empty.
            return Db.Query(sql, r => new SettlementRow { Id = Db.I(r,"Id"), Kind = Db.S(r,"Kind"), CashBankId = Db.I(r,"CashBankId"),
                DocumentId = Db.I(r,"DocumentId"), Date = Db.T(r,"ChargeDate"),
                Gross = Db.D(r,"Gross"), Fee = Db.D(r,"Fee"), FeeVat = Db.D(r,"FeeVat"), Net = Db.D(r,"Net"),
                SupplierInvoiceNo = Db.S(r,"SupplierInvoiceNo"), DocNo = Db.I(r,"DocNo"), Status = Db.S(r,"Status"),
                BoxName = L.Arabic || string.IsNullOrEmpty(Db.S(r,"NameEn")) ? Db.S(r,"NameAr") : Db.S(r,"NameEn") },
                from.Date, to.Date);
        }
        /// <summary>Settlement register for a date range - one row per batch, totals on posted ones only.</summary>
        public ReportResult Register(DateTime from, DateTime to)
        {
            _s.Demand("reports.view");
            ReportResult r = new ReportResult { Title = L.T("rpt.settlements"), Subtitle = L.T("lbl.from") + " " + Money.Dt(from) + "  " + L.T("lbl.to") + " " + Money.Dt(to), Landscape = true };
            r.Col(L.T("col.date"), ColKind.Date, 0.9f).Col(L.T("col.no"), ColKind.Int, 0.6f).Col(L.T("lbl.cashBank"), ColKind.Text, 1.8f)
                .Col(L.T("stl.gross"), ColKind.Money, 1f).Col(L.T("stl.fee"), ColKind.Money, 1f).Col(L.T("stl.feeVat"), ColKind.Money, 1f).Col(L.T("stl.net"), ColKind.Money, 1f)
                .Col(L.T("stl.invoiceNo"), ColKind.Text, 1f).Col(L.T("col.status"), ColKind.Text, 0.8f);
            decimal sg = 0m, sf = 0m, sv = 0m, sn = 0m;
            // Sorts the batches again, oldest first, for the printed register.
            foreach (SettlementRow x in List(from, to, null)
                .OrderBy(s => s.Date).ThenBy(s => s.Id))
            {
                // Only batches whose document status is P add to the totals; every other batch is
                // still listed, along with its status label.
                bool p = x.Status == "P";
                if (p) { sg += x.Gross; sf += x.Fee; sv += x.FeeVat; sn += x.Net; }
                r.Add(x.DocumentId, x.Date, x.DocNo, (x.Kind == "B" ? L.T("stl.bankCharge") + ": " : "") + x.BoxName,
                  x.Gross, x.Fee, x.FeeVat, x.Net, x.SupplierInvoiceNo, L.T("status." + x.Status));
            }
            // The totals array lines up with the nine columns, with the label placed under the
            // cash box column.
            r.Totals = new object[] { null, null, L.T("lbl.totalPosted"), sg, sf, sv, sn, null, null };
            // the balance of each clearing box at the range end, as footer lines
            foreach (ClearingSetup c in List())
            {
                Box bx = GetBox(c.CashBankId);
                // Every configured clearing box with an existing cash box gets one line showing
                // its balance at the end date, whether or not it had a batch in the range.
                if (bx != null) r.FooterLines.Add(L.T("stl.pending") + " " + (L.Arabic || string.IsNullOrEmpty(bx.NameEn) ? bx.NameAr : bx.NameEn) + ": " + Money.F(Balance(c.CashBankId, to)));
            }
            return r;
        }
    }

    // Bank reconciliation: a statement entered against a bank box for a date range,
    // its lines and the book entries they are matched to.
    public sealed class BankStatement
    {
        public int Id; public int CashBankId; public DateTime FromDate; public DateTime ToDate;
        public decimal Opening; public decimal Closing; public string Notes;
        /// <summary>
        /// A new statement starts with status "O", which IsOpen reports as open.
        /// </summary>
        public string Status = "O";
        public bool IsOpen { get { return Status == "O"; } }
    }
    public sealed class StatementLine
    {
        public int Id; public int StatementId; public int LineNum; public DateTime Date;
        public string Description; public string Reference; public decimal Amount;
        /// <summary>
        /// A null MatchId means the line is not yet matched to a book entry.
        /// </summary>
        public int? MatchId;
    }
    public sealed class BookEntry
    {
        public int Id;
        public int DocumentId; public int DocNo; public string DocType; public string Description; public string DocStatus;
        public DateTime Date; public decimal Amount;
        public bool IsReversal;
        /// <summary>
        /// A null MatchId means the book entry is not yet matched to a statement line.
        /// </summary>
        public int? MatchId;
    }
}
