using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    /// Durable state of one external-terminal payment. Every terminal
    /// interaction is persisted BEFORE the call so a crash/timeout can never lose
    /// track of a customer debit.
    public static class PayState
    {
        public const string Created = "CREATED";
        public const string Submitted = "SUBMITTED";
        public const string Pending = "PENDING";
        public const string Approved = "APPROVED";
        public const string Declined = "DECLINED";
        public const string Cancelled = "CANCELLED";
        public const string Timeout = "TIMEOUT";
        public const string Unknown = "UNKNOWN";
        public const string ConnFailure = "CONNFAIL";
        public const string Reconciled = "RECONCILED"; // approved, P&L posted

        /// <summary>
        /// These states mean money may or may not have moved. Begin blocks a second attempt while
        /// any of them is present. The SQL lists in Begin and NeedingAttention must match this
        /// array.
        /// </summary>
        public static readonly string[] Unresolved = { Created, Submitted, Pending, Timeout, Unknown, ConnFailure };
        public static bool IsFinal(string s) { return s == Approved || s == Declined || s == Cancelled || s == Reconciled; }
        public static bool Valid(string s) { return new[] { Created, Submitted, Pending, Approved, Declined, Cancelled, Timeout, Unknown, ConnFailure, Reconciled }.Contains(s); }
    }

    /// What is sent to the terminal. EchoAttemptKey must come back identical (or be
    /// empty for providers without a reference echo — reconciled manually instead).
    public sealed class TerminalRequest
    {
        public string AttemptKey;
        public decimal Amount;
        public string Currency = "SAR";
        public string TerminalId;
    }

    /// Normalized provider reply. State is one of PayState.
    public sealed class TerminalResult
    {
        public string State;
        public string ProviderRef;
        public string ApprovalCode;
        public string MaskedCard;
        public string Message;
        public string EchoAttemptKey;
        public string TerminalId;
        public decimal Amount;
        public string Currency = "SAR";
    }

    public sealed class PaymentAttempt
    {
        public int Id;
        public string AttemptKey;
        public int? DocumentId;
        public int? ReceiptDocId;
        public decimal Amount;
        public string Currency;
        public string Provider;
        public string TerminalId;
        public string State;
        public string ProviderRef;
        public string ApprovalCode;
        public string MaskedCard;
        public string Message;
        public DateTime CreatedAt;
    }

    /// Cash/POS payment of a sales invoice, shaped as a payment gateway:
    /// a terminal integration implements ITerminalAdapter and plugs in.
    /// Flow: Begin (one open attempt per document, persisted) → Execute/Recover →
    /// Apply(approved) posts the payment into the clearing cash/bank account.
    public sealed class PaymentService
    {
        public const string ClearingSetting = "payment.clearingCashBankId";
        private readonly Session _s;
        public PaymentService(Session s) { _s = s; }
        private Db Db { get { return _s.Db; } }

        private static PaymentAttempt Map(System.Data.IDataRecord r)
        {
            return new PaymentAttempt
            {
                Id = Db.I(r, "Id"), AttemptKey = Db.S(r, "AttemptKey"), DocumentId = Db.NI(r, "DocumentId"), ReceiptDocId = Db.NI(r, "ReceiptDocId"),
                Amount = Db.D(r, "Amount"), Currency = Db.S(r, "CurrencyCode"), Provider = Db.S(r, "Provider"), TerminalId = Db.S(r, "TerminalId"),
                State = Db.S(r, "State"), ProviderRef = Db.S(r, "ProviderRef"), ApprovalCode = Db.S(r, "ApprovalCode"), MaskedCard = Db.S(r, "MaskedCard"),
                Message = Db.S(r, "Message"), CreatedAt = Db.T(r, "CreatedAt")
            };
        }
        public PaymentAttempt Get(int id) { return Db.Query("SELECT * FROM PaymentAttempts WHERE Id=?", Map, id).FirstOrDefault(); }
        public List<PaymentAttempt> ForDocument(int docId) { return Db.Query("SELECT * FROM PaymentAttempts WHERE DocumentId=? ORDER BY Id", Map, docId); }
        public List<PaymentAttempt> NeedingAttention()
        {
            // Besides unresolved states, this also picks up approvals whose receipt was never
            // posted, for example after a crash between the state change and PostOnce.
            return Db.Query("SELECT * FROM PaymentAttempts WHERE State IN ('CREATED','SUBMITTED','PENDING','TIMEOUT','UNKNOWN','CONNFAIL') OR " +
                "(State IN ('APPROVED','RECONCILED') AND ReceiptDocId IS NULL) ORDER BY Id", Map);
        }

        private void Transition(PaymentAttempt a, string to, string note)
        {
            // State is written before the log row and the in-memory change, so the database stays
            // ahead of memory if the process dies. The log keeps the previous state in FromState.
            Db.Execute("UPDATE PaymentAttempts SET State=?, UpdatedAt=? WHERE Id=?", to, DateTime.Now, a.Id);
            Db.Insert("PaymentAttemptLog", new Row().Set("AttemptId", a.Id).Set("LoggedAt", DateTime.Now)
                .Set("FromState", a.State).Set("ToState", to).Set("Details", note ?? ""));
            a.State = to;
        }

        /// What this invoice still owes: the open amount when posted with PayMode 'R',
        /// nothing when posted with another mode, otherwise the invoice total (a fresh
        /// draft has not been posted yet).
        public decimal Outstanding(Document d)
        {
            // A posted invoice on PayMode "R" owes its open amount. Any other posted mode owes
            // nothing. A draft is recalculated and owes its full total.
            if (d.Status == "P") return d.PayMode == "R" ? new DocumentService(_s).OpenAmount(d.Id) : 0m;
            DocumentService.Calculate(d);
            return d.Total;
        }

        /// Persist an attempt BEFORE its first terminal call. One open attempt per
        /// document: a new one is refused while another is unresolved.
        public PaymentAttempt Begin(int documentId, decimal amount, ITerminalAdapter adapter, string terminalId)
        {
            _s.Demand(Perm.DocCreate("RV"));
            ActivityService.Require(Db, "payment-terminals");
            // Zero or negative amounts are refused before anything is saved.
            if (amount <= 0m) throw new BusinessException("لا يوجد مبلغ مستحق للتحصيل.");
            int clearing = ClearingCashBank();
            if (clearing == 0)
                throw new BusinessException("حدد حساب التسوية (الصندوق/البنك) لمدفوعات أجهزة الدفع في إعدادات أجهزة الدفع.");
            return Db.InTransaction(() =>
            {
                // The check and insert run in one transaction so two sends for the same document
                // are refused. How strong this is depends on the transaction isolation Db uses.
                int open = Db.ScalarInt("SELECT COUNT(*) FROM PaymentAttempts WHERE DocumentId=? AND State IN ('CREATED','SUBMITTED','PENDING','TIMEOUT','UNKNOWN','CONNFAIL')", documentId);
                if (open > 0) throw new BusinessException("توجد عملية دفع سابقة لهذا المستند لم تُحسم بعد. سوّها أولاً (استعلام أو تأكيد يدوي من إيصال الجهاز) — لن يتم إرسال مبلغ ثانٍ.");
                // The key is a fresh GUID per attempt and is sent to the terminal. It is the
                // handle for echo checks and later inquiries.
                var a = new PaymentAttempt { AttemptKey = Guid.NewGuid().ToString("N"), DocumentId = documentId, Amount = Money.R2(amount), Currency = "SAR",
                    Provider = adapter.Provider, TerminalId = terminalId ?? "", State = PayState.Created, CreatedAt = DateTime.Now };
                a.Id = Db.Insert("PaymentAttempts", new Row().Set("AttemptKey", a.AttemptKey).Set("DocumentId", documentId).Set("Amount", a.Amount)
                    .Set("CurrencyCode", a.Currency).Set("Provider", a.Provider).Set("TerminalId", a.TerminalId).Set("State", a.State)
                    .Set("CreatedAt", a.CreatedAt).Set("CreatedBy", _s.User.Id));
                Db.Insert("PaymentAttemptLog", new Row().Set("AttemptId", a.Id).Set("LoggedAt", DateTime.Now).Set("FromState", "")
                    .Set("ToState", PayState.Created).Set("Details", (adapter.IsSimulation ? "SIMULATED " : "") + "amount " + Money.F(a.Amount)));
                return a;
            });
        }

        /// Perform the attempt on the adapter. Exceptions map to honest non-final states.
        public PaymentAttempt Execute(PaymentAttempt a, ITerminalAdapter adapter)
        {
            // SUBMITTED is persisted before Purchase runs. A crash during the call then leaves a
            // state that recovery picks up.
            Transition(a, PayState.Submitted, null);
            TerminalResult r;
            // Exceptions never mean declined. The money may have moved, so each one lands in an
            // unresolved state for recovery or manual review.
            try { r = adapter.Purchase(new TerminalRequest { AttemptKey = a.AttemptKey, Amount = a.Amount, Currency = a.Currency, TerminalId = a.TerminalId }); }
            catch (TimeoutException e) { Transition(a, PayState.Timeout, e.Message); return a; }
            catch (System.IO.IOException e) { Transition(a, PayState.ConnFailure, e.Message); return a; }
            catch (Exception e) { Transition(a, PayState.Unknown, e.Message); return a; }
            return Apply(a, r, "terminal");
        }

        /// Apply a normalized result. An APPROVED result whose echoed amount/terminal
        /// does not match the attempt is never trusted — forced to UNKNOWN for review.
        public PaymentAttempt Apply(PaymentAttempt a, TerminalResult r, string source)
        {
            if (r == null) { Transition(a, PayState.Unknown, source + ": no reply"); return a; }
            if (r.State == PayState.Approved)
            {
                // A missing echo key is tolerated, but a different one is not. Amount must match
                // exactly, and a missing currency is read as SAR. Terminal IDs are compared only
                // when both sides have one.
                if (r.EchoAttemptKey != null && r.EchoAttemptKey != a.AttemptKey
                    || r.Amount != a.Amount || (r.Currency ?? "SAR") != a.Currency
                    || (!string.IsNullOrEmpty(a.TerminalId) && !string.IsNullOrEmpty(r.TerminalId) && r.TerminalId != a.TerminalId))
                { Transition(a, PayState.Unknown, source + ": approval does not match the attempt (amount/terminal/reference) — manual check needed"); return a; }
            }
            // Reply details are stored even for declines, so the evidence survives. Lengths are
            // cut to fit the columns, and the card is reduced to its last 4 digits.
            Db.Execute("UPDATE PaymentAttempts SET ProviderRef=?, ApprovalCode=?, MaskedCard=?, Message=? WHERE Id=?",
                Trim(r.ProviderRef, 80), Trim(r.ApprovalCode, 20), Mask(r.MaskedCard), Trim(r.Message, 255), a.Id);
            a.ProviderRef = r.ProviderRef; a.ApprovalCode = r.ApprovalCode; a.MaskedCard = Mask(r.MaskedCard);
            // A state this code does not recognise becomes UNKNOWN, so it stays in the recovery
            // list.
            Transition(a, PayState.Valid(r.State) ? r.State : PayState.Unknown, source);
            if (a.State == PayState.Approved) PostOnce(a);
            return a;
        }

        /// Startup/on-demand crash recovery: query the terminal for every unresolved
        /// attempt, and post the receipt for any approval not yet posted.
        /// Providers without an inquiry API are left unresolved, with a visible message.
        public List<string> Recover(ITerminalAdapter adapter)
        {
            var report = new List<string>();
            foreach (var a in NeedingAttention())
            {
                // Approved attempts without a receipt are posted without querying the terminal
                // again.
                if ((a.State == PayState.Approved || a.State == PayState.Reconciled) && a.ReceiptDocId == null)
                {
                    try { PostOnce(a); report.Add(a.AttemptKey + ": approval posted after restart"); }
                    catch (Exception e) { report.Add(a.AttemptKey + ": approval not posted (" + e.Message + ")"); }
                    continue;
                }
                // An inquiry goes only to the adapter of the provider that ran the attempt. Other
                // attempts are reported for manual handling.
                if (adapter != null && adapter.SupportsInquiry && adapter.Provider == a.Provider)
                {
                    try
                    {
                        Apply(a, adapter.Inquire(a.AttemptKey), "inquiry");
                        report.Add(a.AttemptKey + ": inquiry → " + a.State);
                    }
                    catch (Exception e) { report.Add(a.AttemptKey + ": inquiry failed (" + e.Message + "), state " + a.State); }
                }
                else report.Add(a.AttemptKey + ": needs manual resolution (" + a.State + ")");
            }
            return report;
        }

        /// Providers without inquiry: the owner checks the terminal receipt / statement
        /// and confirms by hand. Outcome is recorded with who/why.
        public PaymentAttempt ResolveManually(int attemptId, bool approved, string approvalCode, string note)
        {
            _s.Demand(Perm.DocPost("RV"));
            var a = Get(attemptId);
            // Resolution is refused for missing attempts and for final states other than APPROVED.
            // An APPROVED attempt can still be confirmed, and PostOnce will not post it twice.
            if (a == null || PayState.IsFinal(a.State) && a.State != PayState.Approved) throw new BusinessException("العملية محسومة مسبقاً.");
            if (string.IsNullOrWhiteSpace(note)) throw new BusinessException("اكتب مصدر التحقق (إيصال الجهاز، تقرير البنك…).");
            if (approved && string.IsNullOrWhiteSpace(approvalCode)) throw new BusinessException("رمز الموافقة من إيصال الجهاز مطلوب.");
            Db.Execute("UPDATE PaymentAttempts SET ApprovalCode=?, ResolvedBy=?, ResolutionNote=? WHERE Id=?",
                Trim(approvalCode ?? "", 20), _s.User.Id, Trim(note, 255), a.Id);
            // A manual approval becomes RECONCILED, not APPROVED, which records that it was
            // confirmed by hand.
            Transition(a, approved ? PayState.Reconciled : PayState.Declined, "manual: " + note);
            if (approved) PostOnce(a);
            new AuditService(Db).Log(_s.User, "payment.resolve", "PaymentAttempts", a.Id, (approved ? "approved " : "declined ") + note);
            return a;
        }

        /// Post the approved money EXACTLY once into the clearing cash/bank. A draft
        /// invoice is posted as PayMode 'K'; an already posted invoice gets a cash
        /// receipt of the attempt's amount allocated to it.
        private void PostOnce(PaymentAttempt a)
        {
            Db.InTransaction(() =>
            {
                // The row is reread inside the transaction. If another process already posted, its
                // receipt is adopted and nothing is posted twice.
                var fresh = Get(a.Id); if (fresh.ReceiptDocId != null) { a.ReceiptDocId = fresh.ReceiptDocId; return; } // web + desktop race
                var svc = new DocumentService(_s);
                var inv = svc.Get(a.DocumentId.Value);
                int clearing = ClearingCashBank();
                int receiptId;
                if (inv.Status == "D")
                {
                    DocumentService.Calculate(inv);
                    // A draft whose total changed since Begin is not posted. The exception rolls
                    // back, so the attempt stays without a receipt and keeps appearing in
                    // NeedingAttention.
                    if (inv.Total != a.Amount) throw new BusinessException("تغيّر إجمالي الفاتورة بعد بدء الدفع؛ لن يُرحَّل تلقائياً — سوِّ العملية يدوياً.");
                    // The draft invoice itself is posted as paid into the clearing account, so the
                    // invoice doubles as the receipt document.
                    inv.PayMode = "K"; inv.CashBankId = clearing;
                    receiptId = svc.SaveAndPost(inv);
                }
                else
                {
                    var rv = svc.NewDraft("RV");
                    rv.CostCenterId = null; rv.CashBankId = clearing;
                    rv.Reference = "POS " + (a.ApprovalCode ?? a.AttemptKey.Substring(0, 8));
                    rv.Notes = "تحصيل بجهاز الدفع " + a.Provider + " " + a.MaskedCard;
                    rv.Lines.Add(new DocLine { PartyId = inv.PartyId, Credit = a.Amount, Description = "تحصيل فاتورة رقم " + inv.DocNo });
                    receiptId = svc.SaveAndPost(rv);
                    // Allocation is capped at what is still open. For example, 100 paid against 60
                    // open allocates 60 and leaves 40 unallocated on the receipt.
                    svc.Allocate(receiptId, inv.Id, Math.Min(a.Amount, svc.OpenAmount(inv.Id)));
                }
                // The IS NULL guard means only the first writer sets the receipt.
                Db.Execute("UPDATE PaymentAttempts SET ReceiptDocId=? WHERE Id=? AND ReceiptDocId IS NULL", receiptId, a.Id);
                a.ReceiptDocId = receiptId;
            });
        }

        public int ClearingCashBank()
        {
            // A missing or non-numeric setting gives 0, which Begin treats as not configured.
            int v; int.TryParse(CompanyService.GetSetting(Db, ClearingSetting, "0"), out v);
            return v;
        }
        private static string Trim(string s, int n) { s = s ?? ""; return s.Length <= n ? s : s.Substring(0, n); }
        /// Masked PANs only: keep the last 4 digits, redact the rest.
        public static string Mask(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string d = new string((s ?? "").Where(char.IsDigit).ToArray());
            // Only digits are kept, and fewer than 4 digits gives an empty string. For example,
            // "4111-xxxx-1234" becomes "**** 1234".
            return d.Length < 4 ? "" : "**** " + d.Substring(d.Length - 4);
        }
    }
}
