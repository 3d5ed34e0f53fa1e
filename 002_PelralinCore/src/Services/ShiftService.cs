/*
 * Manages cashier shifts against a cash box. A shift is opened once per user and device. Summary
 * totals the documents stamped with the shift's Id into cash, card and credit figures. Closing
 * stores the expected, counted and difference amounts. CloseShift first marks the row closed, then
 * calls Summary, then lets BoxOnlyThisShift decide whether PostDifference may book the difference
 * as a journal voucher against an auto-created difference account. The two reports build on List
 * and Summary, and every query and permission check goes through the Session.
 */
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
    /// جلسات الكاشير: تُفتح بصندوق نقدي وعهدة افتتاحية، ويُحسب في تقرير الردم
    /// كل ما سُجّل على الجلسة من مبيعات/سندات/مرتجعات،
    /// والفرق بين المتوقع والمعدود يُرحَّل إلى حساب الفروقات.
    /// </summary>
    public sealed class ShiftService
    {
        /// <summary>
        /// Status codes stored in CashierShifts.Status; Current, OthersOpen and the close update
        /// all filter on Open.
        /// </summary>
        public const string Open = "O";
        public const string Closed = "C";

        /// <summary>
        /// Session supplying the database, the current user and the permission checks used by every
        /// method.
        /// </summary>
        private readonly Session _s;
        private Db Db { get { return _s.Db; } }

        public ShiftService(Session s) { _s = s; }

        // الأوقات تُخزَّن بدقة الثانية، فنقصّ الجزء من الثانية مسبقاً
        // ليتطابق ما نحسبه الآن مع ما نخزّنه وما نقرؤه.
        private static DateTime ToSecond(DateTime t) { return t.AddTicks(-(t.Ticks % TimeSpan.TicksPerSecond)); }

        private static CashierShift Map(System.Data.IDataRecord r)
        {
            return new CashierShift
            {
                Id = Db.I(r, "Id"), UserId = Db.I(r, "UserId"), UserName = Db.S(r, "UserName"),
                Device = Db.S(r, "Device"), CashBankId = Db.I(r, "CashBankId"),
                OpenedAt = Db.T(r, "OpenedAt"), ClosedAt = Db.NT(r, "ClosedAt"), ClosedBy = Db.NI(r, "ClosedBy"),
                OpeningCash = Db.D(r, "OpeningCash"), ExpectedCash = Db.D(r, "ExpectedCash"),
                CountedCash = Db.D(r, "CountedCash"), Difference = Db.D(r, "Difference"),
                DiffDocId = Db.NI(r, "DiffDocId"), Notes = Db.S(r, "Notes"), Status = Db.S(r, "Status")
            };
        }

        /// <summary>
        /// Returns null rather than throwing when no row has this Id; callers decide whether that
        /// is an error.
        /// </summary>
        public CashierShift Get(int id)
        {
            var r = Db.Query("SELECT * FROM CashierShifts WHERE Id=?", Map, id);
            return r.Count == 0 ? null : r[0];
        }

        /// <summary>الجلسة المفتوحة للمستخدم على هذا الجهاز، إن وُجدت.</summary>
        public CashierShift Current()
        {
            // Sorting by Id descending makes the newest open row win if more than one exists for
            // the same user and device.
            var r = Db.Query("SELECT * FROM CashierShifts WHERE UserId=? AND Device=? AND Status=? ORDER BY Id DESC",
                Map, _s.User.Id, Db.DeviceName, Open);
            return r.Count == 0 ? null : r[0];
        }

        /// <summary>جلسات الأجهزة الأخرى المفتوحة الآن — للوقاية المشتركة للخزنة.</summary>
        public List<CashierShift> OthersOpen()
        {
            if (!_s.Can("shift.view")) throw new PermissionDeniedException(L.T("err.permission", Perm.Describe("shift.view")));
            // A row is dropped only when both user and device match the caller, so the same user's
            // open shift on another device is still returned.
            return Db.Query("SELECT * FROM CashierShifts WHERE Status=? ORDER BY OpenedAt",
                Map, Open).Where(x => x.UserId != _s.User.Id || x.Device != Db.DeviceName).ToList();
        }

        public List<CashierShift> List(DateTime from, DateTime to)
        {
            // Holders of shift.view see every user's shifts; holders of only shift.open get the
            // UserId filter appended.
            bool all = _s.Can("shift.view");
            if (!all && !_s.Can("shift.open")) throw new PermissionDeniedException(L.T("err.permission", Perm.Describe("shift.open")));
            // The upper bound is midnight after the to date, so the whole last day is included
            // whatever time of day to carries.
            return Db.Query("SELECT * FROM CashierShifts WHERE OpenedAt>=? AND OpenedAt<?" +
                (all ? "" : " AND UserId=" + _s.User.Id) + " ORDER BY OpenedAt DESC",
                Map, from.Date, to.Date.AddDays(1));
        }

        /// <summary>
        /// فتح جلسة: صندوق نقدي + عهدة افتتاحية داخل هذا الصندوق.
        /// الجلسة لا تفرض رصيداً جديداً، فالصناديق تبقى كيانات مستقلة.
        /// </summary>
        public int OpenShift(int cashBankId, decimal openingCash)
        {
            _s.Demand("shift.open");
            if (openingCash < 0) throw new BusinessException(L.T("err.shiftAmount"));
            var bank = Db.Query("SELECT Kind, IsActive FROM CashBanks WHERE Id=?",
                r => new Pair<string, bool>(Db.S(r, "Kind"), Db.B(r, "IsActive")), cashBankId);
            // The box must exist, have Kind "C" and be active; anything else is rejected before
            // the transaction starts.
            if (bank.Count == 0 || bank[0].K != "C" || !bank[0].A)
                throw new BusinessException(L.T("err.shiftCashBox"));

            return Db.InTransaction(() =>
            {
                // Writes the user's own row without changing any value, so the transaction has
                // touched that row before it checks for an already open shift.
                Db.Execute("UPDATE Users SET FailedLogins=FailedLogins WHERE Id=?", _s.User.Id);
                // Checked inside the transaction, so the duplicate check and the insert belong to
                // the same unit of work.
                if (Current() != null) throw new BusinessException(L.T("err.shiftAlreadyOpen"));
                var id = Db.Insert("CashierShifts", new Row()
                    .Set("UserId", _s.User.Id).Set("UserName", _s.User.UserName)
                    .Set("Device", Db.DeviceName ?? "").Set("CashBankId", cashBankId)
                    .Set("OpenedAt", ToSecond(DateTime.Now)).Set("OpeningCash", Money.R2(openingCash))
                    .Set("Status", Open));
                new AuditService(Db).Log(_s.User, "shiftOpen", "CashierShift", id, "float=" + Money.F(openingCash));
                return id;
            });
        }

        /// <summary>
        /// ملخّص حركة الجلسة النقدية والمصرفية. المتوقع في الصندوق
        /// = العهدة + نقد المبيعات − نقد المرتجعات + التحصيل − الصرف
        /// − نقد المشتريات + مرتجعات المشتريات النقدية.
        /// </summary>
        public ShiftSummary Summary(int shiftId)
        {
            var sh = Get(shiftId);
            if (sh == null) throw new BusinessException(L.T("err.notFound"));
            if (sh.UserId != _s.User.Id && !_s.Can("shift.view"))
                throw new PermissionDeniedException(L.T("err.permission", Perm.Describe("shift.view")));

            // Loads every document stamped with this shift. Cancelled documents are included so
            // they can be counted and so those cancelled after closing still contribute.
            var docs = Db.Query("SELECT d.Id, d.DocType, d.PayMode, d.CashBankId, d.Total, d.Status, d.CancelledAt FROM Documents d WHERE d.ShiftId=?",
                r => new Rec7<int, string, string, int?, decimal, string, DateTime?>(Db.I(r, "Id"), Db.S(r, "DocType"), Db.S(r, "PayMode"),
                    Db.NI(r, "CashBankId"), Db.D(r, "Total"), Db.S(r, "Status"), Db.NT(r, "CancelledAt")), shiftId);
            // Loads split-payment rows. They are consulted only for documents whose PayMode is
            // "M".
            var pays = Db.Query("SELECT p.DocumentId, p.PayMode, p.CashBankId, p.Amount FROM DocPayments p INNER JOIN Documents d ON d.Id=p.DocumentId WHERE d.ShiftId=?",
                r => new Rec4<int, string, int, decimal>(Db.I(r, "DocumentId"), Db.S(r, "PayMode"), Db.I(r, "CashBankId"), Db.D(r, "Amount")), shiftId);

            var s = new ShiftSummary();
            // The box's ledger account is read once. The purchase cases take their cash effect
            // from journal lines on this account rather than from the document total.
            int cashAcc = Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", sh.CashBankId);

            foreach (var d in docs)
            {
                // المستندات الملغاة خلال الجلسة تُعدّ فقط ولا تدخل في مبالغها:
                bool cancelled = d.St == "C" &&
                                 (sh.IsOpen || !d.Cx.HasValue || !sh.ClosedAt.HasValue || d.Cx.Value <= sh.ClosedAt.Value);
                if (cancelled) { s.CancelledInShift++; continue; }
                // Only posted ("P") or cancelled ("C") documents reach the totals. Any other
                // status is skipped without being counted.
                if (d.St != "P" && d.St != "C") continue;
                // A cash payment counts as this shift's cash only when the document's cash box is
                // the shift's box; otherwise it falls to the card totals.
                bool mine = d.Cb.HasValue && d.Cb.Value == sh.CashBankId;
                bool creditPay = d.P == "R", cashPay = d.P == "C" && mine;
                switch (d.T)
                {
                    case "SI":
                    case "SD":
                    case "SR":
                        bool sale = d.T != "SR";
                        // SD documents count as sales in the amounts but add to neither the
                        // invoice nor the return counter.
                        if (d.T == "SI") s.Invoices++; else if (!sale) s.Returns++;
                        if (d.P == "M")
                        {
                            // For split payments each row is classified alone: cash into this box
                            // adds to cash, and every other row adds to card.
                            foreach (var p in pays.Where(x => x.Doc == d.Id))
                                if (p.P == "C" && p.Cb == sh.CashBankId) { if (sale) s.CashSales += p.A; else s.CashSalesReturns += p.A; }
                                else if (sale) s.CardSales += p.A; else s.CardSalesReturns += p.A;
                        }
                        else if (creditPay) { if (sale) s.CreditSales += d.Total; else s.CreditSalesReturns += d.Total; }
                        else if (cashPay) { if (sale) s.CashSales += d.Total; else s.CashSalesReturns += d.Total; }
                        else if (sale) s.CardSales += d.Total; else s.CardSalesReturns += d.Total;
                        break;
                    case "RV":
                        // Receipts and payments count only when they hit the shift's box. Other
                        // boxes are ignored entirely.
                        if (mine) s.CashReceipts += d.Total;
                        break;
                    case "PV":
                        if (mine) s.CashPayments += d.Total;
                        break;
                    case "PI":
                        // Takes the net credit to the box account from non-reversal entries, so
                        // only the cash part of a purchase is subtracted.
                        s.CashPurchases += Db.ScalarDec("SELECT SUM(Credit-Debit) FROM JournalEntries WHERE DocumentId=? AND IsReversal=? AND AccountId=?", d.Id, false, cashAcc);
                        break;
                    case "PR":
                        // The mirror case: the net debit to the box account gives the cash
                        // received back for a purchase return.
                        s.CashPurchaseReturns += Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE DocumentId=? AND IsReversal=? AND AccountId=?", d.Id, false, cashAcc);
                        break;
                }
            }

            // Example: float 100 + cash sales 500 − cash returns 20 + receipts 50 − payments 30 −
            // purchases 40 + purchase returns 10 gives 570.
            s.ExpectedCash = Money.R2(sh.OpeningCash + s.CashSales - s.CashSalesReturns + s.CashReceipts
                                      - s.CashPayments - s.CashPurchases + s.CashPurchaseReturns);
            return s;
        }

        /// <summary>يغلق الجلسة: يحسب المتوقع، يُثبّت العدّ الفعلي وينشئ قيد الفرق إن وُجد.</summary>
        public ShiftSummary CloseShift(int shiftId, decimal countedCash, string notes)
        {
            var sh = Get(shiftId);
            if (sh == null || !sh.IsOpen) throw new BusinessException(L.T("err.shiftNotOpen"));
            // Closing one's own shift needs shift.open; closing someone else's needs shift.view.
            _s.Demand(sh.UserId == _s.User.Id ? "shift.open" : "shift.view");
            if (countedCash < 0) throw new BusinessException(L.T("err.shiftAmount"));

            ShiftSummary sum = null;
            Db.InTransaction(() =>
            {
                var now = ToSecond(DateTime.Now);
                // شرط الحالة المفتوحة يمنع إغلاقاً مزدوجاً إن وصل طلبان في الوقت نفسه:
                if (Db.Execute("UPDATE CashierShifts SET ClosedAt=?, ClosedBy=?, Status=? WHERE Id=? AND Status=?",
                    now, _s.User.Id, Closed, shiftId, Open) != 1)
                    throw new BusinessException(L.T("err.shiftNotOpen"));
                sum = Summary(shiftId);
                // Example: expected 500 and counted 480 give a difference of −20, which is a
                // shortage.
                decimal counted = Money.R2(countedCash), diff = Money.R2(counted - sum.ExpectedCash);
                Db.Execute("UPDATE CashierShifts SET ExpectedCash=?, CountedCash=?, Difference=?, Notes=? WHERE Id=?",
                    sum.ExpectedCash, counted, diff, (notes ?? "").Length > 255 ? notes.Substring(0, 255) : (notes ?? ""), shiftId);
                // الفرق يُرحَّل فقط حين يكون هذا الصندوق لهذه الجلسة منذ فتحها، وإلا ستتعارض أرقام
                // الصندوق بين تقرير الردم وتقرير الجلسة — وهذا ما يُنبّه إليه الكاشير بدلاً من ترحيل صامت.
                bool boxOnlyThisShift = diff != 0 && BoxOnlyThisShift(sh, now);
                int? jvId = (diff != 0 && boxOnlyThisShift) ? PostDifference(sh, diff, now) : (int?)null;
                // Tells the caller a non-zero difference was recorded on the shift but not booked
                // to the ledger.
                sum.DiffNotPosted = diff != 0 && !boxOnlyThisShift;
                if (jvId != null) Db.Execute("UPDATE CashierShifts SET DiffDocId=? WHERE Id=?", jvId.Value, shiftId);
                new AuditService(Db).Log(_s.User, "shiftClose", "CashierShift", shiftId,
                    "expected=" + Money.F(sum.ExpectedCash) + " counted=" + Money.F(counted) +
                    " diff=" + Money.F(diff) + (jvId != null ? " JV=" + jvId.Value : ""));
            });
            return sum;
        }

        /// <summary>
        /// هل الصندوق استُخدم لهذه الجلسة وحدها منذ فتحها؟
        /// إن كان إغلاقها سيضيف إليه، وجب أن يبقى في هذه الفترة لها وحدها
        /// — وإلا تختلف حركة الصندوق بين تقرير الردم وتقرير الجلسة بمبلغ الفرق، فيُسدَّد مرتين.
        /// </summary>
        private bool BoxOnlyThisShift(CashierShift sh, DateTime now)
        {
            // The check works on the box's ledger account, so any document touching that account
            // is seen, whatever cash box it names.
            int acc = Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", sh.CashBankId);
            // The window is widened by one second on each side, because stored times are truncated
            // to whole seconds.
            DateTime from = sh.OpenedAt.AddSeconds(-1), to = now.AddSeconds(1);

            // Counts other shifts on the same box whose open period overlaps this one, meaning
            // they opened before now and were not closed before this shift opened. Any such shift
            // means the box was shared.
            int otherShifts = Db.ScalarInt(
                "SELECT COUNT(*) FROM CashierShifts WHERE CashBankId=? AND Id<>? AND OpenedAt<? AND (ClosedAt IS NULL OR ClosedAt>?)",
                sh.CashBankId, sh.Id, now, sh.OpenedAt);
            if (otherShifts > 0) return false;

            // Every shift on this box, including this one, is excluded below. Only movements made
            // outside shift documents for this box are counted.
            var shiftIds = Db.Query("SELECT Id FROM CashierShifts WHERE CashBankId=?", r => Db.I(r, "Id"), sh.CashBankId);
            string excl = shiftIds.Count == 0 ? "" : " AND (d.ShiftId IS NULL OR d.ShiftId NOT IN (" +
                string.Join(",", shiftIds.Select(i => i.ToString(CultureInfo.InvariantCulture))) + "))";

            int moved = Db.ScalarInt(
                "SELECT COUNT(*) FROM JournalEntries j INNER JOIN Documents d ON d.Id=j.DocumentId WHERE j.AccountId=? AND d.PostedAt>=? AND d.PostedAt<=?" +
                excl + " AND (d.Reference IS NULL OR d.Reference NOT LIKE 'SHIFT-%')", acc, from, to);
            // Any cancellation touching the account inside the window blocks posting, whichever
            // shift the document belonged to.
            int cancelled = Db.ScalarInt(
                "SELECT COUNT(*) FROM JournalEntries j INNER JOIN Documents d ON d.Id=j.DocumentId WHERE j.AccountId=? AND d.CancelledAt>=? AND d.CancelledAt<=?", acc, from, to);
            return moved == 0 && cancelled == 0;
        }

        /// <summary>
        /// ينشئ قيد تسوية بالفرق بين حساب الفروقات وحساب الصندوق ويرحّله.
        /// </summary>
        private int PostDifference(CashierShift sh, decimal diff, DateTime when)
        {
            int cashAcc = Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", sh.CashBankId);
            int diffAcc = CashDiffAccount();
            // SystemPosting is set on the document service instance before the voucher is drafted
            // and posted through it.
            var ds = new DocumentService(_s) { SystemPosting = true };
            var doc = ds.NewDraft("JV");
            doc.DocDate = when.Date;
            doc.Reference = "SHIFT-" + sh.Id;
            doc.Notes = (diff < 0 ? L.T("shift.shortage") : L.T("shift.overage")) + " — " + L.T("shift.no") + " " + sh.Id + " — " + sh.UserName;
            decimal a = Math.Abs(diff);
            // Example: a difference of −20 debits the difference account 20 and credits the box
            // 20. A +20 overage reverses the two sides.
            if (diff < 0)
            {
                doc.Lines.Add(new DocLine { AccountId = diffAcc, Debit = a, Description = doc.Notes });
                doc.Lines.Add(new DocLine { AccountId = cashAcc, Credit = a, Description = doc.Notes });
            }
            else
            {
                doc.Lines.Add(new DocLine { AccountId = cashAcc, Debit = a, Description = doc.Notes });
                doc.Lines.Add(new DocLine { AccountId = diffAcc, Credit = a, Description = doc.Notes });
            }
            // A posting failure is rethrown with a shift-specific prefix. Because this runs inside
            // CloseShift's transaction, the close fails with it.
            try { return ds.SaveAndPost(doc); }
            catch (BusinessException e) { throw new BusinessException(L.T("shift.diffPostFailed") + " " + e.Message); }
        }

        /// <summary>حساب الفروقات النقدية — يُنشأ تلقائياً تحت أب حساب مصاريف المشتريات.</summary>
        private int CashDiffAccount()
        {
            var found = Db.Scalar("SELECT Id FROM Accounts WHERE SystemKey=?", "CASH_DIFF");
            // The difference account is looked up by its system key each time. It is created only
            // on the first difference ever posted.
            if (found != null && !(found is DBNull)) return Convert.ToInt32(found);
            var accounts = new AccountService(_s);
            var expenses = accounts.BySystemKey("PURCH_EXP");
            // The new account sits under the parent of the purchase-expense account. If that has
            // no parent, it goes under the lowest-Id group account of nature "X".
            int parent = expenses.ParentId ?? Db.ScalarInt("SELECT MIN(Id) FROM Accounts WHERE IsGroup=? AND Nature=?", true, "X");
            var parentAcc = accounts.Get(parent);
            string code = accounts.NextChildCode(parentAcc.Id, 3);
            // The level is one below the parent, and the account is a non-group posting account so
            // journal lines can use it.
            return Db.Insert("Accounts", new Row().Set("Code", code)
                .Set("NameAr", "فروقات الصندوق (عجز وزيادة الورديات)").Set("NameEn", "Cash shortage / overage")
                .Set("ParentId", parentAcc.Id).Set("AccLevel", parentAcc.Level + 1).Set("IsGroup", false)
                .Set("Nature", "X").Set("SystemKey", "CASH_DIFF").Set("IsActive", true).Set("Notes", ""));
        }

        public ReportResult ListReport(DateTime from, DateTime to)
        {
            var rep = new ReportResult { Title = L.T("rpt.shifts"), Subtitle = L.T("lbl.from") + " " + Money.Dt(from) + "  " + L.T("lbl.to") + " " + Money.Dt(to), Landscape = true };
            rep.Col("#", ColKind.Int, 0.5f).Col(L.T("col.user"), ColKind.Text, 1.2f).Col(L.T("col.device"), ColKind.Text, 1.2f)
               .Col(L.T("col.opened"), ColKind.Text, 1.4f).Col(L.T("col.closed"), ColKind.Text, 1.4f).Col(L.T("shift.opening"), ColKind.Money, 1f)
               .Col(L.T("col.shiftExpected"), ColKind.Money, 1f).Col(L.T("col.shiftCounted"), ColKind.Money, 1f).Col(L.T("col.difference"), ColKind.Money, 1f);
            decimal diffs = 0;
            // Uses List, so the same permission rules and user filter apply to the report.
            foreach (var x in List(from, to))
            {
                rep.Add(0, x.Id, x.UserName, x.Device, x.OpenedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    !x.ClosedAt.HasValue ? L.T("lbl.shiftStillOpen") : x.ClosedAt.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    x.OpeningCash, x.IsOpen ? null : (object)x.ExpectedCash, x.IsOpen ? null : (object)x.CountedCash, x.IsOpen ? null : (object)x.Difference);
                if (!x.IsOpen) diffs += x.Difference;
            }
            // Only the difference column is totalled, summing closed shifts alone.
            rep.Totals = new object[] { null, L.T("lbl.total"), null, null, null, null, null, null, diffs };
            return rep;
        }

        public ReportResult Report(int shiftId)
        {
            var sh = Get(shiftId);
            // Summary runs before sh is used, so an unknown Id fails there with the not-found
            // error.
            var s = Summary(shiftId);
            string bank = Convert.ToString(Db.Scalar("SELECT NameAr FROM CashBanks WHERE Id=?", sh.CashBankId));
            var rep = new ReportResult
            {
                Title = L.T("rpt.shift") + " #" + sh.Id + " — " + sh.UserName,
                Subtitle = L.T("lbl.from") + " " + sh.OpenedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "  " + L.T("lbl.to") + " " + (!sh.ClosedAt.HasValue ? L.T("lbl.shiftStillOpen") : sh.ClosedAt.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
            };
            rep.Col(L.T("col.description"), ColKind.Text, 3).Col(L.T("col.amount"), ColKind.Money, 1.3f);
            Action<string, decimal> line = (k, v) => rep.Add(0, L.T(k), v);
            line("shift.opening", sh.OpeningCash);
            line("shift.cashSales", s.CashSales);
            // Outflows are shown as negative amounts so the column reads as additions and
            // subtractions toward the expected cash.
            line("shift.cashReturns", -s.CashSalesReturns);
            line("shift.cashReceipts", s.CashReceipts);
            line("shift.cashPayments", -s.CashPayments);
            // تشغيلة المشتريات النقدية لا تُعرَض بلا صلاحية رؤية السعر:
            if (_s.Can("view.purchasePrice"))
            {
                line("shift.cashPurchases", -s.CashPurchases);
                line("shift.cashPurchaseReturns", s.CashPurchaseReturns);
            }
            // A closed shift shows the expected value stored at closing; an open one shows the
            // live figure from Summary.
            line("shift.expected", sh.IsOpen ? s.ExpectedCash : sh.ExpectedCash);
            if (!sh.IsOpen) { line("shift.counted", sh.CountedCash); line("shift.difference", sh.Difference); }
            // Card and credit lines are shown net of their returns. They sit after the cash lines
            // because they do not enter the expected cash.
            line("shift.cardSales", s.CardSales - s.CardSalesReturns);
            line("shift.creditSales", s.CreditSales - s.CreditSalesReturns);
            line("shift.netSales", s.NetSales);
            rep.FooterLines.Add(L.T("shift.footer", bank, sh.Device, s.Invoices, s.Returns, s.CancelledInShift));
            return rep;
        }
    }
}
