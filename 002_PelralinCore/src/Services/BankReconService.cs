/*
 * Reconciles the statements of a bank-type cash/bank account against the journal entries on that
 * account's ledger account. Statements form a chain per account, each starting after the previous
 * one and opening at its closing balance. Lines are added by hand or imported from CSV, paired
 * with journal entries through a BankMatches row, and the statement is closed once its lines
 * balance. BankStatementLines.MatchId and BankMatchEntries rows both point to that match row, and
 * a line or entry left unmatched stays available to every later statement of the same account.
 * Each write checks permission and statement state first, then inside Db.InTransaction locks the
 * open statement with a no-op update and rechecks what another user could have changed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
namespace Pelralin.Core.Services {

    /// <summary>
    /// التسوية البنكية.
    /// يستورد كشف البنك (CSV)، ويطابقه مع قيود حساب البنك في دفتر الأستاذ،
    /// ثم يقفل الكشف. كل كتابة تبدأ بقفل الكشف المفتوح داخل المعاملة، فما يُفحص
    /// بعده يُقرأ من الأحدث.
    /// </summary>
    public sealed class BankReconService {
        /// <summary>
        /// Largest allowed gap in whole days between a statement line's date and a journal entry's
        /// date when AutoMatch pairs them. For a line on day 10, an entry on day 17 (gap 7)
        /// qualifies but one on day 18 (gap 8) does not.
        /// </summary>
        public const int AutoWindowDays = 7;

        /// <summary>
        /// The session supplies the database, the current user stamped on created, matched and
        /// closed rows, and the permission check used by Demand and Report.
        /// </summary>
        private readonly Session _s;
        private Pelralin.Core.Infrastructure.Db Db { get { return _s.Db; } }
        public BankReconService(Session s) { _s = s; }

        // ---------------- الكشوف ----------------

        static BankStatement MapSt(IDataRecord r) {
            // Builds a BankStatement from one BankStatements row; Status holds "O" for open or "C"
            // for closed as written by Create, Close and Reopen.
            return new BankStatement {
                Id = Pelralin.Core.Infrastructure.Db.I(r, "Id"), CashBankId = Pelralin.Core.Infrastructure.Db.I(r, "CashBankId"),
                FromDate = Pelralin.Core.Infrastructure.Db.T(r, "FromDate"), ToDate = Pelralin.Core.Infrastructure.Db.T(r, "ToDate"),
                Opening = Pelralin.Core.Infrastructure.Db.D(r, "OpeningBalance"), Closing = Pelralin.Core.Infrastructure.Db.D(r, "ClosingBalance"),
                Status = Pelralin.Core.Infrastructure.Db.S(r, "Status"), Notes = Pelralin.Core.Infrastructure.Db.S(r, "Notes")
            };
        }
        /// <summary>
        /// Builds a StatementLine from one BankStatementLines row; a null MatchId marks a line that
        /// no match has claimed yet.
        /// </summary>
        static StatementLine MapLine(IDataRecord r) {
            return new StatementLine {
                Id = Pelralin.Core.Infrastructure.Db.I(r, "Id"), StatementId = Pelralin.Core.Infrastructure.Db.I(r, "StatementId"),
                LineNum = Pelralin.Core.Infrastructure.Db.I(r, "LineNum"), Date = Pelralin.Core.Infrastructure.Db.T(r, "LineDate"),
                Description = Pelralin.Core.Infrastructure.Db.S(r, "Description"), Reference = Pelralin.Core.Infrastructure.Db.S(r, "Reference"),
                Amount = Pelralin.Core.Infrastructure.Db.D(r, "Amount"), MatchId = Pelralin.Core.Infrastructure.Db.NI(r, "MatchId")
            };
        }

        /// <summary>
        /// Every method that changes statements, lines or matches calls this first, requiring the
        /// right to post "JV" documents, the same document type CreateEntry posts.
        /// </summary>
        void Demand() { _s.Demand(Perm.DocPost("JV")); }

        /// <summary>
        /// Ordered by ToDate then Id, so the last element is the newest statement; Last depends on
        /// this order.
        /// </summary>
        public List<BankStatement> Statements(int cashBankId) {
            return Db.Query("SELECT * FROM BankStatements WHERE CashBankId=? ORDER BY ToDate, Id", MapSt, cashBankId);
        }
        /// <summary>
        /// Returns null rather than throwing when the id does not exist; callers decide whether
        /// that is an error.
        /// </summary>
        public BankStatement Get(int id) {
            List<BankStatement> l = Db.Query("SELECT * FROM BankStatements WHERE Id=?", MapSt, id);
            return l.Count > 0 ? l[0] : null;
        }
        /// <summary>
        /// Newest statement of the account, or null when it has none.
        /// </summary>
        public BankStatement Last(int cashBankId) {
            return Statements(cashBankId).LastOrDefault();
        }
        /// <summary>أقدم تاريخ بداية كشف لهذا الصندوق، أو null إن لم يكن له كشف.</summary>
        public DateTime? Start(int cashBankId) {
            // MIN over no rows yields a database null, which the next line turns into a C# null;
            // otherwise only the date part is kept.
            object o = Db.Scalar("SELECT MIN(FromDate) FROM BankStatements WHERE CashBankId=?", cashBankId);
            return (o != null && !(o is DBNull)) ? (DateTime?)Convert.ToDateTime(o).Date : null;
        }

        /// <summary>
        /// Read-only guard used before a transaction starts; since the state can change afterwards,
        /// writers repeat the open check inside the transaction through LockOpen.
        /// </summary>
        BankStatement OpenOne(int id) {
            BankStatement st = Get(id);
            if (st == null) throw new BusinessException(L.T("err.stmtMissing"));
            if (!st.IsOpen) throw new BusinessException(L.T("err.stmtClosed"));
            return st;
        }

        /// <summary>حساب الصندوق/البنك المقابل لهذا الصندوق (AccountId على CashBanks).</summary>
        int BoxAccount(int cashBankId) {
            // The ledger account whose journal entries represent this cash/bank account; Rows,
            // CreateEntry and Report all read entries through it.
            return Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", cashBankId);
        }

        /// <summary>
        /// فتح كشف جديد. رصيد الافتتاح لا يُدخله المستخدم وحده: يجب أن يساوي
        /// رصيد إقفال الكشف السابق. هذا ما يجعل السلسلة التاريخية محكمة.
        /// </summary>
        public int Create(int cashBankId, DateTime from, DateTime to, decimal opening, decimal closing, string notes) {
            // The statement must belong to an account of kind "B"; other kinds are rejected before
            // any date or amount check.
            Demand();
            if (Convert.ToString(Db.Scalar("SELECT Kind FROM CashBanks WHERE Id=?", cashBankId)) != "B") {
                throw new BusinessException(L.T("err.stmtBox"));
            }
            if (to.Date < from.Date)                       throw new BusinessException(L.T("err.stmtDates"));
            // Both balances are rejected unless Money.R2 leaves them unchanged, the same rule
            // applied to line amounts and VAT elsewhere.
            if (Money.R2(opening) != opening || Money.R2(closing) != closing) throw new BusinessException(L.T("err.settleAmounts"));

            return Db.InTransaction<int>(delegate() {
                // No-op update on the account row so concurrent Create and Reopen calls for the
                // same account queue on it; the open-count and chain checks below then see the
                // other call's result.
                Db.Execute("UPDATE CashBanks SET IsActive=IsActive WHERE Id=?", cashBankId);
                // Only one open statement per account is allowed; the rest of the class looks for
                // "the" open statement.
                if (Db.ScalarInt("SELECT COUNT(*) FROM BankStatements WHERE CashBankId=? AND Status=?",
                    cashBankId, "O") > 0) throw new BusinessException(L.T("err.stmtOneOpen"));

                // Chain rule: the new period must start strictly after the last statement's
                // ToDate, and the opening balance must equal its closing exactly. After a
                // statement closing at 5,000.00, the next must open at 5,000.00 with a later
                // FromDate; gaps between periods are not checked.
                BankStatement last = Last(cashBankId);
                if (last != null) {
                    if (from.Date <= last.ToDate.Date) throw new BusinessException(L.T("err.stmtOverlap", Money.Dt(last.ToDate)));
                    if (opening != last.Closing)       throw new BusinessException(L.T("err.stmtOpening", Money.F(last.Closing)));
                }
                // Dates are stored without time and notes clipped to 255 characters; new
                // statements always start open.
                int id = Db.Insert("BankStatements", new Row()
                    .Set("CashBankId", cashBankId).Set("FromDate", from.Date).Set("ToDate", to.Date)
                    .Set("OpeningBalance", opening).Set("ClosingBalance", closing)
                    .Set("Status", "O").Set("Notes", Clip(notes, 255))
                    .Set("CreatedBy", _s.User.Id).Set("CreatedAt", DateTime.Now));
                new AuditService(Db).Log(_s.User, "stmtCreate", "BankStatements", id, Money.Dt(from) + " – " + Money.Dt(to));
                return id;
            });
        }

        /// <summary>
        /// تعديل الكشف المفتوح. لا يُقصَّر تاريخ النهاية إلى ما قبل تاريخ أي بند فيه
        /// أو قيد مطابق فيه — وإلا خرج من نطاق الكشف.
        /// </summary>
        public void Update(int id, DateTime to, decimal closing, string notes) {
            // Only ToDate, the closing balance and notes can change; FromDate and the opening
            // balance stay as created, keeping the chain link intact.
            Demand();
            BankStatement st = OpenOne(id);
            // Shortening ToDate below FromDate is rejected before the transaction, using the
            // statement read by OpenOne.
            if (to.Date < st.FromDate.Date) throw new BusinessException(L.T("err.stmtDates"));
            if (Money.R2(closing) != closing) throw new BusinessException(L.T("err.settleAmounts"));
            Db.InTransaction(delegate() {
                // القفل قبل القراءة.
                LockOpen(id);
                // Lines are read after the lock, so a line added concurrently is also tested
                // against the new end date.
                foreach (StatementLine l in Lines(id)) {
                    if (l.Date.Date > to.Date) throw new BusinessException(L.T("err.stmtLineDate", Money.Dt(st.FromDate), Money.Dt(to)));
                }
                // Also refused when any journal entry already matched in this statement is dated
                // after the new end, since Rows would no longer list it for this statement.
                if (Db.ScalarInt("SELECT COUNT(*) FROM (BankMatchEntries e INNER JOIN BankMatches m ON m.Id=e.MatchId) "
                    + "INNER JOIN JournalEntries j ON j.Id=e.JournalEntryId WHERE m.StatementId=? AND j.EntryDate>?", id, to.Date) > 0) {
                    throw new BusinessException(L.T("err.stmtMatchedAfter"));
                }
                // The Status condition keeps the update from touching a statement that is no
                // longer open.
                Db.Execute("UPDATE BankStatements SET ToDate=?, ClosingBalance=?, Notes=? WHERE Id=? AND Status=?",
                    to.Date, closing, Clip(notes, 255), id, "O");
            });
        }

        /// <summary>
        /// Touches the row without changing it; the affected count is 1 only while the statement
        /// exists and is open, so a close or delete by another user after OpenOne's read surfaces
        /// here as the closed error.
        /// </summary>
        void LockOpen(int id) {
            if (Db.Execute("UPDATE BankStatements SET Status=Status WHERE Id=? AND Status=?", id, "O") != 1) {
                throw new BusinessException(L.T("err.stmtClosed"));
            }
        }

        public void Delete(int id) {
            // Only open statements can be deleted; closed ones must be reopened first, which
            // Reopen allows only for the newest.
            Demand();
            OpenOne(id);
            Db.InTransaction(delegate() {
                LockOpen(id);
                // Removal runs from the links outward: entry links, then line links, then the
                // match rows, then the lines, then the statement itself.
                Db.Execute("DELETE FROM BankMatchEntries WHERE MatchId IN (SELECT Id FROM BankMatches WHERE StatementId=?)", id);
                // Also clears lines of earlier statements that were matched inside this one, so
                // they become unmatched again and reappear in OpenLines of whichever statement is
                // open next.
                Db.Execute("UPDATE BankStatementLines SET MatchId=NULL WHERE StatementId=? OR MatchId IN (SELECT Id FROM BankMatches WHERE StatementId=?)", id, id);
                Db.Execute("DELETE FROM BankMatches WHERE StatementId=?", id);
                Db.Execute("DELETE FROM BankStatementLines WHERE StatementId=?", id);
                // Guarded by Status so a statement closed in the meantime is not removed; the
                // error is raised after the earlier deletes in the same transaction.
                if (Db.Execute("DELETE FROM BankStatements WHERE Id=? AND Status=?", id, "O") != 1) throw new BusinessException(L.T("err.stmtClosed"));
                new AuditService(Db).Log(_s.User, "stmtDelete", "BankStatements", id, null);
            });
        }

        // ---------------- البنود ----------------

        public List<StatementLine> Lines(int statementId) {
            // Lines of this statement only, in LineNum order; OpenLines is the wider view across
            // earlier statements.
            return Db.Query("SELECT * FROM BankStatementLines WHERE StatementId=? ORDER BY LineNum, Id", MapLine, statementId);
        }

        /// <summary>
        /// البنود التي لا تزال غير مطابقة في كشف هذا الصندوق.
        /// كل البنود في كل الكشوف السابقة، لا بنود هذا الكشف وحده: إذا أقفلتَ شهر
        /// 3 والبند معلقًا على 2-20، فلا بدّ أن يظهر في شهر 4.
        /// </summary>
        public List<StatementLine> OpenLines(int statementId) {
            // A missing statement yields an empty list instead of an error, which Entries and
            // Rows-based screens rely on too.
            BankStatement st = Get(statementId);
            if (st == null) return new List<StatementLine>();
            // Because statement periods of one account do not overlap, ToDate up to this
            // statement's end selects this statement and every earlier one, oldest first.
            return Db.Query("SELECT l.* FROM BankStatementLines l INNER JOIN BankStatements s ON s.Id=l.StatementId "
                + "WHERE s.CashBankId=? AND s.ToDate<=? AND l.MatchId IS NULL ORDER BY s.ToDate, l.LineNum, l.Id",
                MapLine, st.CashBankId, st.ToDate);
        }

        /// <summary>
        /// Null when the line does not exist; DeleteLine treats that as nothing to do.
        /// </summary>
        StatementLine GetLine(int lineId) {
            List<StatementLine> l = Db.Query("SELECT * FROM BankStatementLines WHERE Id=?", MapLine, lineId);
            return l.Count > 0 ? l[0] : null;
        }

        /// <summary>
        /// البند يقع في نطاق الكشف، ومبلغه غير صفري وبخانتين عشريتين على الأكثر.
        /// </summary>
        static void CheckLine(BankStatement st, DateTime date, decimal amount, string where) {
            // Both period bounds are inclusive; the where prefix lets Import name the failing CSV
            // row in the message.
            if (date.Date < st.FromDate.Date || date.Date > st.ToDate.Date)
                throw new BusinessException(where + L.T("err.stmtLineDate", Money.Dt(st.FromDate), Money.Dt(st.ToDate)));
            // Zero amounts are refused, and so is any amount Money.R2 would change.
            if (amount == 0 || Money.R2(amount) != amount) throw new BusinessException(where + L.T("err.stmtLineAmount"));
        }

        public int AddLine(int statementId, DateTime date, string description, string reference, decimal amount) {
            // Validation happens once outside the transaction against the statement read by
            // OpenOne, then the lock confirms it is still open before inserting.
            Demand();
            BankStatement st = OpenOne(statementId);
            CheckLine(st, date, amount, "");
            return Db.InTransaction<int>(delegate() {
                LockOpen(st.Id);
                return InsertLine(st, date, description, reference, amount);
            });
        }

        int InsertLine(BankStatement st, DateTime date, string description, string reference, decimal amount) {
            // Each new line gets the next number after the statement's current highest LineNum;
            // callers hold the statement lock, so concurrent inserts for the same statement take
            // turns.
            int n = Db.ScalarInt("SELECT MAX(LineNum) FROM BankStatementLines WHERE StatementId=?", st.Id) + 1;
            // Description and reference are clipped to 255 and 60 characters, the same lengths
            // LineKey uses, so stored and imported keys compare alike.
            return Db.Insert("BankStatementLines", new Row()
                .Set("StatementId", st.Id).Set("LineNum", n).Set("LineDate", date.Date)
                .Set("Description", Clip(description, 255)).Set("Reference", Clip(reference, 60))
                .Set("Amount", amount).Set("MatchId", DBNull.Value));
        }

        public void DeleteLine(int lineId) {
            // A missing line returns quietly, but a line whose statement is closed raises the
            // closed error through OpenOne.
            Demand();
            StatementLine l = GetLine(lineId);
            if (l == null) return;
            OpenOne(l.StatementId);
            // Matched lines must be unmatched before deletion; the delete below repeats this check
            // under the lock.
            if (l.MatchId.HasValue) throw new BusinessException(L.T("err.lineMatched"));
            Db.InTransaction(delegate() { LockOpen(l.StatementId);
                // قيد الحذف يُقرأ داخل المعاملة: المطابقة قد تأتي من أي تبويب معا
                if (Db.Execute("DELETE FROM BankStatementLines WHERE Id=? AND MatchId IS NULL", lineId) != 1) throw new BusinessException(L.T("err.lineMatched"));
            });
        }

        // ---------------- الاستيراد ----------------

        /// <summary>
        /// استيراد بنود الكشف من ملف CSV. يُرفض الملف إذا كانت كل أسطره موجودة أصلًا
        /// في الكشف (استيراد مكرر)، وكل سطر يُفحص بـ CheckLine قبل إدراجه.
        /// </summary>
        public int Import(int statementId, string path) {
            // The file is read and parsed before the transaction, and an empty result is refused
            // before any lock is taken.
            Demand();
            BankStatement st = OpenOne(statementId);
            List<StatementCsv.ParsedLine> rows = StatementCsv.Parse(StatementCsv.ReadText(path));
            if (rows.Count == 0) throw new BusinessException(L.T("err.csvEmpty"));

            return Db.InTransaction<int>(delegate() { LockOpen(st.Id);
                // Counts existing lines per key rather than keeping a set, so each file row uses
                // up one stored copy. With two identical fees stored, a file holding three such
                // rows is not fully present, because the third finds a count of zero.
                Dictionary<string, int> existing = Lines(st.Id)
                    .GroupBy(l => LineKey(l.Date, l.Amount, l.Description, l.Reference))
                    .ToDictionary(g => g.Key, g => g.Count());
                // The scan stops at the first row with no stored copy left; only then is the file
                // treated as new.
                bool allPresent = true;
                foreach (StatementCsv.ParsedLine p in rows) {
                    string k = LineKey(p.Date, p.Amount, p.Description, p.Reference);
                    int have;
                    if (existing.TryGetValue(k, out have) && have > 0) {
                        existing[k] = have - 1;
                    } else {
                        allPresent = false; break;
                    }
                }
                // Only a file whose every row is already present is refused; any other file is
                // inserted in full, including rows matching stored lines.
                if (allPresent) throw new BusinessException(L.T("err.csvAlreadyImported"));

                // Each row is validated just before its own insert, so a bad row stops the import
                // with its row number prefixed to the message.
                foreach (StatementCsv.ParsedLine p in rows) {
                    CheckLine(st, p.Date, p.Amount, L.T("err.csvRowPrefix", p.RowNo));
                    InsertLine(st, p.Date, p.Description, p.Reference, p.Amount);
                }
                new AuditService(Db).Log(_s.User, "stmtImport", "BankStatements", st.Id,
                    rows.Count + " — " + Path.GetFileName(path));
                // Returns the number of rows in the file, which after the loop equals the number
                // inserted.
                return rows.Count;
            });
        }

        /// <summary>
        /// مستند مُسَوّى = أحد قيوده مرتبط ببند كشف عبر BankMatchEntries. لقرار حذف مستند.
        /// </summary>
        public static bool IsReconciled(Pelralin.Core.Infrastructure.Db db, int documentId) {
            // Returns false when the BankMatchEntries table does not exist, letting document
            // deletion work before reconciliation tables are present; it takes the database
            // directly so no service instance is needed.
            if (!db.TableExists("BankMatchEntries")) return false;
            // A document counts as reconciled as soon as any one of its journal entries is linked
            // to a match, whether or not a statement line was involved.
            return db.ScalarInt("SELECT COUNT(*) FROM BankMatchEntries e INNER JOIN JournalEntries j ON j.Id=e.JournalEntryId "
                + "WHERE j.DocumentId=?", documentId) > 0;
        }

        /// <summary>
        /// Key parts: date as yyyyMMdd, amount with two decimals in invariant culture, then
        /// description and reference clipped as stored. An amount of -12.5 becomes "-12.50", so
        /// stored and parsed amounts format the same way.
        /// </summary>
        static string LineKey(DateTime d, decimal a, string desc, string reference) {
            return d.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "|" + a.ToString("0.00", CultureInfo.InvariantCulture) + "|" + Clip(desc, 255) + "|" + Clip(reference, 60);
        }

        // ---------------- المطابقة ----------------

        /// <summary>
        /// قيود دفتر الأستاذ المرشحة لمطابقة هذا الكشف: صندوقه، في نطاقه.
        /// withMatchedHere: أدرج أيضًا ما هو مثبت أصلًا في هذا الكشف (لنزعه من شاشة التسوية).
        /// </summary>
        public List<BookEntry> Entries(int statementId, bool withMatchedHere) {
            // Without the statement there is no account or end date, so the result is empty.
            BankStatement st = Get(statementId);
            if (st == null) return new List<BookEntry>();
            // Ids of matches created in this statement, used to tell entries matched here from
            // entries matched in other statements.
            HashSet<int> here = new HashSet<int>(Db.Query("SELECT Id FROM BankMatches WHERE StatementId=?", r => Pelralin.Core.Infrastructure.Db.I(r, "Id"), st.Id));
            // Free entries are always kept; entries matched in this statement are kept only on
            // request; entries matched elsewhere are always dropped.
            return Rows(st.CashBankId, st.ToDate).Where(e => !e.MatchId.HasValue || (withMatchedHere && here.Contains(e.MatchId.Value))).ToList();
        }

        List<BookEntry> Rows(int cashBankId, DateTime to) {
            // The range runs from the account's earliest statement start to the given end, so
            // older unmatched entries stay visible; without statements it shrinks to the single
            // end date.
            DateTime? s = Start(cashBankId); DateTime from = s.HasValue ? s.Value : to.Date;

            // Amount is Debit minus Credit on the account's ledger account, so money in is
            // positive and money out negative, the same sign as statement lines. A blank entry
            // description falls back to the document notes, and the left join leaves MatchId null
            // for unmatched entries.
            return Db.Query("SELECT j.Id, j.DocumentId, j.EntryDate, j.Debit, j.Credit, j.Description, j.IsReversal, "
                + "d.DocType, d.DocNo, d.Status, d.Notes, m.MatchId "
                + "FROM (JournalEntries j INNER JOIN Documents d ON d.Id=j.DocumentId) "
                + "LEFT JOIN BankMatchEntries m ON m.JournalEntryId=j.Id "
                + "WHERE j.AccountId=? AND j.EntryDate>=? AND j.EntryDate<=? ORDER BY j.EntryDate, j.Id",
                r => new BookEntry {
                    Id = Pelralin.Core.Infrastructure.Db.I(r, "Id"), DocumentId = Pelralin.Core.Infrastructure.Db.I(r, "DocumentId"),
                    Date = Pelralin.Core.Infrastructure.Db.T(r, "EntryDate"),
                    Amount = Pelralin.Core.Infrastructure.Db.D(r, "Debit") - Pelralin.Core.Infrastructure.Db.D(r, "Credit"),
                    Description = Pelralin.Core.Infrastructure.Db.S(r, "Description").Length > 0 ? Pelralin.Core.Infrastructure.Db.S(r, "Description") : Pelralin.Core.Infrastructure.Db.S(r, "Notes"),
                    IsReversal = Pelralin.Core.Infrastructure.Db.B(r, "IsReversal"),
                    DocType = Pelralin.Core.Infrastructure.Db.S(r, "DocType"), DocNo = Pelralin.Core.Infrastructure.Db.I(r, "DocNo"),
                    DocStatus = Pelralin.Core.Infrastructure.Db.S(r, "Status"),
                    MatchId = Pelralin.Core.Infrastructure.Db.NI(r, "MatchId")
                }, BoxAccount(cashBankId), from, to.Date);
        }

        /// <summary>
        /// Manual matching: the match is recorded with IsAuto false and no precomputed entries.
        /// </summary>
        public int Match(int statementId, IList<int> lineIds, IList<int> entryIds) {
            Demand();
            return MatchCore(statementId, lineIds, entryIds, false, null);
        }

        /// <summary>
        /// ربط بنود الكشف بقيود الدفتر داخل معاملة واحدة.
        /// قيد واحد على الأقل؛ ومن غير بنود يلزم قيدان أو أكثر من مستند واحد.
        /// مجموع البنود يجب أن يساوي مجموع القيود.
        /// freeRows: القيود الحرة محسوبة مسبقًا، وإلا تُقرأ من Entries.
        /// </summary>
        int MatchCore(int statementId, IList<int> lineIds, IList<int> entryIds, bool auto, Dictionary<int, BookEntry> freeRows = null) {
            // All checks up to the transaction run on data read without the lock; the transaction
            // repeats the ones another user could invalidate.
            BankStatement st = OpenOne(statementId);
            // Null lists are treated as empty and repeated ids collapse, so listing the same line
            // twice counts it once in the sum.
            List<int> li = (lineIds ?? new int[0]).Distinct().ToList();
            List<int> ei = (entryIds ?? new int[0]).Distinct().ToList();
            // Example: one entry and no lines is refused, while two entries of one document and no
            // lines may pass as a self-cancelling pair.
            if (ei.Count == 0 || (li.Count == 0 && ei.Count < 2)) {
                throw new BusinessException(L.T("err.matchEmpty"));
            }

            // A line id that is unknown, already matched, or belongs to a later statement drops
            // out here and is reported as already matched.
            List<StatementLine> lines = OpenLines(st.Id).Where(l => li.Contains(l.Id)).ToList();
            if (lines.Count != li.Count)  throw new BusinessException(L.T("err.lineMatched"));

            // AutoMatch passes its own dictionary so the free entries are not read again for every
            // pair.
            Dictionary<int, BookEntry> free = freeRows ?? Entries(st.Id, false).ToDictionary(e => e.Id);
            if (ei.Any(id => !free.ContainsKey(id))) throw new BusinessException(L.T("err.entryMatched"));
            // A match without lines must keep all its entries within a single document.
            if (li.Count == 0 && ei.Select(id => free[id].DocumentId).Distinct().Count() != 1) {
                throw new BusinessException(L.T("err.matchNoLine"));
            }

            // Totals must agree exactly. A line of -100.00 may match entries of -60.00 and -40.00,
            // but not -60.00 alone.
            decimal sLines = lines.Sum(l => l.Amount);
            decimal sEntries = ei.Sum(id => free[id].Amount);
            if (sLines != sEntries) throw new BusinessException(L.T("err.matchSums", Money.F(sLines), Money.F(sEntries)));

            return Db.InTransaction<int>(delegate() {
                LockOpen(st.Id);
                // The match row is created first because both the line updates and the entry links
                // below need its id.
                int id = Db.Insert("BankMatches", new Row()
                    .Set("StatementId", st.Id).Set("IsAuto", auto).Set("MatchedBy", _s.User.Id).Set("MatchedAt", DateTime.Now));

                foreach (StatementLine l in lines) {
                    // Conditional update: if another user matched the line since it was read, no
                    // row changes and the whole match is refused.
                    if (Db.Execute("UPDATE BankStatementLines SET MatchId=? WHERE Id=? AND MatchId IS NULL", id, l.Id) != 1) {
                        throw new BusinessException(L.T("err.lineMatched"));
                    }
                }
                foreach (int entryId in ei) {
                    // An entry may belong to only one match; this recheck runs under the statement
                    // lock, after the earlier free-entry check.
                    if (Db.ScalarInt("SELECT COUNT(*) FROM BankMatchEntries WHERE JournalEntryId=?", entryId) > 0) {
                        throw new BusinessException(L.T("err.entryMatched"));
                    }
                    Db.Insert("BankMatchEntries", new Row().Set("MatchId", id).Set("JournalEntryId", entryId));
                }
                return id;
            });
        }

        public void Unmatch(int matchId) {
            Demand();
            // A result of zero is treated as no such match, and the call does nothing.
            int stId = Db.ScalarInt("SELECT StatementId FROM BankMatches WHERE Id=?", matchId);
            if (stId == 0) return;
            // Matches inside a closed statement cannot be undone; the statement must be reopened
            // first.
            OpenOne(stId);
            Db.InTransaction(delegate() {
                LockOpen(stId);
                // Links are removed before the match row they point to, and lines from earlier
                // statements that were matched here become open again.
                Db.Execute("DELETE FROM BankMatchEntries WHERE MatchId=?", matchId);
                Db.Execute("UPDATE BankStatementLines SET MatchId=NULL WHERE MatchId=?", matchId);
                Db.Execute("DELETE FROM BankMatches WHERE Id=?", matchId);
            });
        }

        /// <summary>
        /// مطابقة تلقائية. أولًا: كل مستند ملغى له في الدفتر قيدٌ وعكسُه ومجموعهما صفر
        /// يُطابَق مع نفسه بلا بند. ثم كل بند مع قيد بالمبلغ نفسه في حدود AutoWindowDays
        /// يومًا، الأقرب تاريخًا أولًا؛ وما التبس (أكثر من مرشح بالمسافة نفسها) يبقى للمستخدم.
        /// </summary>
        public int AutoMatch(int statementId) {
            Demand();
            BankStatement st = OpenOne(statementId);
            return Db.InTransaction<int>(delegate() {
                // The lock is held for both passes, and each MatchCore call inside runs in this
                // same outer call.
                LockOpen(st.Id);
                int n = 0;
                // First pass: free entries grouped by document. A document whose status is "C",
                // with at least one reversal entry and one other entry summing to zero, such as
                // +200.00 and -200.00, is matched to itself without any line.
                foreach (IGrouping<int, BookEntry> g in Entries(st.Id, false).GroupBy(e => e.DocumentId)) {
                    List<BookEntry> d = g.ToList();
                    if (d[0].DocStatus != "C") continue;
                    if (!d.Any(e => e.IsReversal)) continue;
                    if (!d.Any(e => !e.IsReversal)) continue;
                    if (d.Sum(e => e.Amount) != 0) continue;
                    List<int> ids = d.Select(e => e.Id).ToList();
                    // Passing null lets MatchCore read free entries again, so entries claimed by
                    // earlier groups are already excluded.
                    MatchCore(st.Id, new int[0], ids, true, null);
                    n++;
                }

                // Re-read after the first pass so entries it consumed are no longer offered.
                Dictionary<int, BookEntry> free = Entries(st.Id, false).ToDictionary(e => e.Id);
                // Reversals and entries of documents with status "C" are left out of line pairing.
                List<BookEntry> remaining = free.Values.Where(e => !e.IsReversal && e.DocStatus != "C").ToList();
                List<StatementLine> lines = OpenLines(st.Id);
                // المسافة الأدنى أولًا، ثم ترتيب السطر، ثم التاريخ.
                var cand = lines.SelectMany(l => remaining, (l, e) => new { l, e }).Where(a => a.e.Amount == a.l.Amount)
                    .Select(a => new { a, d = Math.Abs((a.e.Date.Date - a.l.Date.Date).Days) }).Where(a => a.d <= AutoWindowDays)
                    .Select(a => new { L = a.a.l, E = a.a.e, D = a.d })
                    .OrderBy(x => x.D).ThenBy(x => x.L.LineNum).ThenBy(x => x.E.Date).ThenBy(x => x.E.Id).ToList();
                // Greedy one-to-one assignment: once a line or an entry is used, every later
                // candidate containing it is skipped.
                HashSet<int> usedL = new HashSet<int>(), usedE = new HashSet<int>();
                foreach (var c in cand) {
                    if (usedL.Contains(c.L.Id) || usedE.Contains(c.E.Id)) continue;
                    // A pair is ambiguous when the same line has another still-unused entry at the
                    // same gap, or the same entry another still-unused line at that gap.
                    bool ambiguousLine = cand.Any(o => o.L.Id == c.L.Id && o.E.Id != c.E.Id && o.D == c.D && !usedE.Contains(o.E.Id));
                    bool ambiguousEntry = cand.Any(o => o.E.Id == c.E.Id && o.L.Id != c.L.Id && o.D == c.D && !usedL.Contains(o.L.Id));
                    // Both sides are marked used even for an ambiguous pair, so neither falls back
                    // to a farther candidate. A -50.00 line with equal entries two days before and
                    // two days after is left for the user, and so is the first of those entries.
                    usedL.Add(c.L.Id); usedE.Add(c.E.Id);
                    if (ambiguousLine || ambiguousEntry) continue;
                    MatchCore(st.Id, new[] { c.L.Id }, new[] { c.E.Id }, true, free);
                    // The matched entry leaves the shared dictionary so MatchCore's free check
                    // stays accurate for later pairs.
                    free.Remove(c.E.Id);
                    n++;
                }
                // The audit entry is written only when something was matched; the count covers
                // both passes.
                if (n > 0) new AuditService(Db).Log(_s.User, "stmtAuto", "BankStatements", st.Id, n.ToString());
                return n;
            });
        }

        /// <summary>إنشاء قيد تسوية (عمولة/فائدة) من بند بنكي لا يقابله قيد: قيد يومية مرحَّل على الحساب المختار والصندوق، ثم يُطابَق مع البند داخل معاملة واحدة.
        /// ضريبة المدخلات على العمولة تتطلب رقم فاتورة المورّد، وتُسجَّل في BankCharges.</summary>
        public int CreateEntry(int statementId, int lineId, int accountId, decimal vat, string supplierInvoiceNo, string description, int? costCenterId) {
            Demand();
            BankStatement st = OpenOne(statementId);

            // The line must be unmatched and belong to this statement or an earlier one of the
            // same account.
            StatementLine line = OpenLines(st.Id).FirstOrDefault(l => l.Id == lineId);
            if (line == null) throw new BusinessException(L.T("err.lineMatched"));

            // The target account must exist, be a posting account, be active, differ from the
            // account's own ledger account, and must not carry the system keys VAT_IN, VAT_OUT or
            // INVENTORY.
            int box = BoxAccount(st.CashBankId);
            Account target = new AccountService(_s).Get(accountId);
            string skey = target == null ? null : Convert.ToString(Db.Scalar("SELECT SystemKey FROM Accounts WHERE Id=?", accountId));
            if (target == null || target.IsGroup || !target.IsActive || accountId == box
                || skey == "VAT_IN" || skey == "VAT_OUT" || skey == "INVENTORY") {
                throw new BusinessException(L.T("err.entryAccount"));
            }
            if (vat < 0 || Money.R2(vat) != vat) throw new BusinessException(L.T("err.settleAmounts"));
            // VAT is accepted only on withdrawals and must stay below the line's absolute amount.
            // For a line of -115.00 with VAT 15.00, the expense is debited 100.00, input VAT
            // 15.00, and the bank credited 115.00.
            if (vat != 0 && line.Amount > 0) throw new BusinessException(L.T("err.vatOnDeposit"));
            decimal abs = Math.Abs(line.Amount);
            if (vat >= abs && vat != 0) throw new BusinessException(L.T("err.feeVatAboveFee"));

            string inv = Clip((supplierInvoiceNo ?? "").Trim(), 50);
            // A non-zero VAT requires a supplier invoice number after trimming, clipped to 50
            // characters.
            if (vat > 0 && inv.Length == 0) throw new BusinessException(L.T("err.feeVatInvoice"));

            // Description source: the caller's text, otherwise the line's description, otherwise
            // the localized "from statement" text; the result is clipped to 250 characters.
            string desc = Clip(string.IsNullOrWhiteSpace(description) ? (line.Description.Length > 0 ? line.Description : L.T("rec.fromStatement")) : description.Trim(), 250);

            DocumentService docs = new DocumentService(_s);
            // The input VAT account is looked up before the transaction, even when no VAT line
            // will be written.
            int vatIn = new AccountService(_s).BySystemKey("VAT_IN").Id;
            return Db.InTransaction<int>(delegate() { LockOpen(st.Id);
                // The voucher is dated on the bank line's date, with no cost center on the
                // document; the cost center goes only on the target account's line.
                Document doc = docs.NewDraft("JV");
                doc.DocDate = line.Date.Date; doc.CostCenterId = null;
                // The supplier invoice number takes precedence as the reference; otherwise the
                // bank line's reference is used.
                doc.Reference = inv.Length > 0 ? inv : Clip(line.Reference, 60);
                doc.Notes = L.T("rec.fromStatement") + ": " + desc;

                if (line.Amount < 0) {
                    // مصروف من الصندوق: المصروف (ناقص الضريبة) + المدخلات مدين، الصندوق دائن.
                    doc.Lines.Add(new DocLine { AccountId = accountId, Debit = abs - vat, Description = desc, CostCenterId = costCenterId });
                    if (vat > 0) doc.Lines.Add(new DocLine { AccountId = vatIn, Debit = vat, Description = L.T("stl.feeVat") + " " + inv });
                    doc.Lines.Add(new DocLine { AccountId = box, Credit = abs, Description = desc });
                } else {
                    // إيراد (فائدة/استرداد): الصندوق مدين، الإيراد دائن.
                    doc.Lines.Add(new DocLine { AccountId = box, Debit = abs, Description = desc });
                    doc.Lines.Add(new DocLine { AccountId = accountId, Credit = abs, Description = desc, CostCenterId = costCenterId });
                }
                // The returned id is used as the document id both in the charge record and in the
                // journal lookup below.
                int entryId = docs.SaveAndPost(doc);

                if (vat > 0) {
                    // Only charges carrying VAT are recorded, with gross equal to the line amount
                    // and fee equal to gross minus VAT.
                    Db.Insert("BankCharges", new Row().Set("Kind", "B").Set("CashBankId", st.CashBankId).Set("DocumentId", entryId)
                        .Set("ChargeDate", line.Date.Date).Set("Gross", abs).Set("Fee", abs - vat).Set("FeeVat", vat).Set("Net", 0m).Set("ToCashBankId", DBNull.Value)
                        .Set("FeeAccountId", accountId).Set("SupplierInvoiceNo", inv).Set("CreatedBy", _s.User.Id).Set("CreatedAt", DateTime.Now));
                }
                // Picks the new voucher's non-reversal entry on the account's ledger account. Its
                // Debit minus Credit equals the line amount (-115.00 for the example above), so
                // the match below balances.
                int boxLine = Db.ScalarInt("SELECT MIN(Id) FROM JournalEntries WHERE DocumentId=? AND AccountId=? AND IsReversal=False", entryId, box);
                // Passing null makes MatchCore read free entries inside this transaction, so the
                // entry just posted is included.
                MatchCore(st.Id, new[] { line.Id }, new[] { boxLine }, false, null);
                return entryId;
            });
        }

        // ---------------- الإقفال ----------------

        public void Close(int statementId, bool carryUnmatched = false) {
            Demand();
            BankStatement st = OpenOne(statementId);
            // The statement is re-read after locking so balances changed by a concurrent Update
            // are the ones checked.
            Db.InTransaction(delegate() { LockOpen(st.Id); st = Get(st.Id);
                List<StatementLine> lines = Lines(st.Id);
                // Lines must move the balance exactly from opening to closing. Opening 1,000.00
                // and closing 1,250.00 require lines totalling 250.00.
                decimal moved = lines.Sum(l => l.Amount);
                decimal expected = st.Closing - st.Opening;
                if (moved != expected) {
                    throw new BusinessException(L.T("err.stmtNotBalanced", Money.F(moved), Money.F(expected)));
                }
                // Counts unmatched lines of this and earlier statements; with carryUnmatched they
                // stay open and show up in the next statement instead of blocking the close.
                int pending = OpenLines(st.Id).Count;
                if (pending > 0 && !carryUnmatched) throw new BusinessException(L.T("err.stmtUnmatched", pending));

                // Guarded by the open status; the closing user and time are stamped on the row.
                if (Db.Execute("UPDATE BankStatements SET Status=?, ClosedBy=?, ClosedAt=? WHERE Id=? AND Status=?",
                        "C", _s.User.Id, DateTime.Now, st.Id, "O") != 1) {
                    throw new BusinessException(L.T("err.stmtClosed"));
                }
                new AuditService(Db).Log(_s.User, "stmtClose", "BankStatements", st.Id, Money.Dt(st.ToDate) + " " + Money.F(st.Closing)
                    + (pending > 0 ? " — " + pending + " carried" : ""));
            });
        }

        /// <summary>فتح الكشف المغلق للتعديل. آخر كشف فقط: فتح كشف في الوسط يزعزع كل توازن مبنيّ بعده.</summary>
        public void Reopen(int statementId) {
            Demand();
            BankStatement st = Get(statementId);
            if (st == null) throw new BusinessException(L.T("err.stmtMissing"));
            // An already open statement is left as is without error.
            if (st.IsOpen) return;
            Db.InTransaction(delegate() {
                // Locks the account row the same way Create does, so no new statement can be
                // created between the newest-statement check and the status change.
                Db.Execute("UPDATE CashBanks SET IsActive=IsActive WHERE Id=?", st.CashBankId);
                BankStatement last = Last(st.CashBankId);
                // Only the account's newest statement can be reopened.
                if (last == null || last.Id != st.Id) {
                    throw new BusinessException(L.T("err.stmtNotLast"));
                }
                // When another user reopened it first, nothing changes and no audit entry is
                // written.
                if (Db.Execute("UPDATE BankStatements SET Status=?, ClosedBy=NULL, ClosedAt=NULL WHERE Id=? AND Status=?",
                        "O", st.Id, "C") != 1) return;
                new AuditService(Db).Log(_s.User, "stmtReopen", "BankStatements", st.Id, null);
            });
        }

        // ---------------- التقرير ----------------

        public ReportResult Report(int statementId) {
            // Reading the report needs the report permission, not the posting right that Demand
            // checks.
            _s.Demand("reports.view");
            BankStatement st = Get(statementId);
            if (st == null) throw new BusinessException(L.T("err.stmtMissing"));

            // Uses the name in the current language, falling back to the Arabic name when that one
            // is empty.
            string bankName = Convert.ToString(Db.Scalar("SELECT " + (L.Arabic ? "NameAr" : "NameEn") + " FROM CashBanks WHERE Id=?", st.CashBankId));
            if (string.IsNullOrEmpty(bankName)) bankName = Convert.ToString(Db.Scalar("SELECT NameAr FROM CashBanks WHERE Id=?", st.CashBankId));

            ReportResult r = new ReportResult {
                Title = L.T("rpt.bankRecon") + " — " + bankName,
                Subtitle = L.T("lbl.from") + " " + Money.Dt(st.FromDate) + "  " + L.T("lbl.to") + " " + Money.Dt(st.ToDate) + "  (" + L.T("stmt." + st.Status) + ")"
            };
            r.Col(L.T("col.date"), ColKind.Date, 0.9f).Col(L.T("col.document"), ColKind.Text, 1f)
             .Col(L.T("col.description"), ColKind.Text, 3.2f).Col(L.T("col.amount"), ColKind.Money, 1.2f);

            // Matches made in this or earlier statements; a match made in a later statement still
            // counts as unreconciled as of this statement's date.
            HashSet<int> upTo = new HashSet<int>(Db.Query("SELECT m.Id FROM BankMatches m INNER JOIN BankStatements s ON s.Id=m.StatementId WHERE s.CashBankId=? AND s.ToDate<=?",
                x => Pelralin.Core.Infrastructure.Db.I(x, "Id"), st.CashBankId, st.ToDate));
            // Book entries up to ToDate not reconciled by then: positive ones are deposits in
            // transit, negative ones outstanding payments.
            List<BookEntry> moments = Rows(st.CashBankId, st.ToDate).Where(e => !e.MatchId.HasValue || !upTo.Contains(e.MatchId.Value)).ToList();
            // Statement lines up to this statement not reconciled by then: bank movements not yet
            // booked.
            List<StatementLine> unmatchedLines = Db.Query("SELECT l.* FROM BankStatementLines l INNER JOIN BankStatements s ON s.Id=l.StatementId "
                + "WHERE s.CashBankId=? AND s.ToDate<=? ORDER BY s.ToDate, l.LineNum", MapLine, st.CashBankId, st.ToDate)
                .Where(l => !l.MatchId.HasValue || !upTo.Contains(l.MatchId.Value)).ToList();
            int boxAccount = BoxAccount(st.CashBankId);
            // Book balance takes every entry on the ledger account up to ToDate, with no lower
            // bound.
            decimal bookBal = Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE AccountId=? AND EntryDate<=?", boxAccount, st.ToDate.Date);
            Func<BookEntry, string> ref_no = (BookEntry e) => DocType.Get(e.DocType).Name(L.Arabic) + " " + e.DocNo;

            r.Add(0, null, null, L.T("rec.bankClosing"), st.Closing);
            r.Add(0, null, null, L.T("rec.inTransit"), null);
            foreach (BookEntry e in moments.Where(x => x.Amount > 0)) r.Add(e.DocumentId, e.Date, ref_no(e), e.Description, e.Amount);
            decimal ix = moments.Where(x => x.Amount > 0).Sum(x => x.Amount);
            r.Add(0, null, null, L.T("rec.inTransitTotal"), ix);
            r.Add(0, null, null, L.T("rec.outstanding"), null);
            foreach (BookEntry e in moments.Where(x => x.Amount < 0)) r.Add(e.DocumentId, e.Date, ref_no(e), e.Description, e.Amount);
            decimal ox = moments.Where(x => x.Amount < 0).Sum(x => x.Amount);
            r.Add(0, null, null, L.T("rec.outstandingTotal"), ox);
            // Adjusted bank = closing balance + deposits in transit + outstanding payments
            // (already negative). Closing 10,000.00 with 500.00 in transit and -300.00 outstanding
            // gives 10,200.00.
            decimal adjustedBank = st.Closing + ix + ox;
            r.Add(0, null, null, L.T("rec.adjustedBank"), adjustedBank);

            r.Add(0, null, null, L.T("rec.bookBalance"), bookBal);
            r.Add(0, null, null, L.T("rec.unrecorded"), null);
            foreach (StatementLine l in unmatchedLines) r.Add(0, l.Date, l.Reference, l.Description, l.Amount);
            decimal ux = unmatchedLines.Sum(l => l.Amount);
            r.Add(0, null, null, L.T("rec.unrecordedTotal"), ux);
            // Adjusted book = book balance + unbooked statement lines; the two adjusted totals
            // agree when everything is accounted for.
            decimal adjustedBook = bookBal + ux;
            r.Add(0, null, null, L.T("rec.adjustedBook"), adjustedBook);

            decimal diff = adjustedBank - adjustedBook;
            r.Totals = new object[] { null, null, L.T("rec.difference"), diff };

            // The earliest statement start is the same lower bound Rows uses; the start of this
            // statement is used only if none is found.
            DateTime? st2 = Start(st.CashBankId);
            DateTime from = st2.HasValue ? st2.Value : st.FromDate;
            if (diff == 0) r.FooterLines.Add("✓ " + L.T("rec.ok"));
            else {
                // Diagnostics for a non-zero difference. A list exists because this statement was
                // found, so First always returns one.
                BankStatement first = Statements(st.CashBankId).First();
                // Compares the first statement's opening with the book balance before the earliest
                // start; a mismatch there carries into every later reconciliation.
                decimal bookOpening = Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE AccountId=? AND EntryDate<?", boxAccount, from);
                if (first.Opening != bookOpening) {
                    r.FooterLines.Add(L.T("rec.openingDiff", Money.F(first.Opening), Money.F(bookOpening), Money.Dt(from)));
                }
                // Repeats Close's balance test, which can fail on a statement that is still open.
                decimal statementMoved = Lines(st.Id).Sum(l => l.Amount);
                if (statementMoved != st.Closing - st.Opening) {
                    r.FooterLines.Add(L.T("err.stmtNotBalanced", Money.F(statementMoved), Money.F(st.Closing - st.Opening)));
                }
            }
            r.FooterLines.Add(L.T("rec.start", Money.Dt(from)));
            return r;
        }

        /// <summary>
        /// Null becomes empty; the text is trimmed, then cut to at most n characters.
        /// </summary>
        static string Clip(string s, int n) { s = (s ?? "").Trim(); return s.Length <= n ? s : s.Substring(0, n); }
    }
}
