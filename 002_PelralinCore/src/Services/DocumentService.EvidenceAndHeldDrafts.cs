using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    public sealed partial class DocumentService
    {
      #region A49 — duplicate detection at posting (post / rewrite / revert)
      // A repeated invoice can claim the VAT of one supplier invoice more than once.
      // The posted purchase documents' VAT may sum, per supplier VAT number + invoice
      // number, to at most the invoice's own VAT.
      // Comparison is on the NORMALIZED key (SupplierInvNoKey). Only RECOVERABLE VAT
      // counts toward the sum (VAT-non-recoverable and import-VAT rows don't count).
      // The check runs after LockEvidence for this supplier+key.
      // The capped sum is per-supplier-AT-THE-SAME-NUMBER — never across distinct VAT
      // numbers. A supplier with VAT no. blank doesn't look for duplicates at all.
      // A duplicate on an unconfirmed document → stop and ask (EvidenceDuplicateException
      // carries the list). Confirmation is held by _evidenceDupOkDocId for that document only.

      /// Posted purchase invoices without an invoice number from the same supplier,
      /// with the same invoice date and VAT total.
      private IList<KeyValuePair<int, int>> SameUnnumbered(string vat, System.DateTime date, decimal vatTotal, int docId)
      { return Db.Query("SELECT Id, DocNo FROM Documents WHERE DocType='PI' AND Status=? AND SupplierVatNo=? AND (SupplierInvNoKey IS NULL OR SupplierInvNoKey='') AND SupplierInvDate=? AND VatTotal=? AND Id<>? ORDER BY DocNo",
                             r => new KeyValuePair<int, int>(Db.I(r, "DocNo"), Db.I(r, "Id")), "P", vat, date, vatTotal, docId); }

      /// Throws the A49 question (a duplicate on an unconfirmed document) or a
      /// duplicate-cap error (this document would raise the total above the invoice's
      /// VAT). With confirmed set, returns the duplicate note (null when there's nothing to report).
      private string CheckRepeatedInvoice(int docId, string vat, string key, decimal invVat,
                                          decimal vatTotal, bool confirmed)
      {
          // A blank VAT number or a blank normalized key skips the check entirely, with no lock
          // and no query. Duplicates are never looked for across suppliers without a number.
          if (string.IsNullOrEmpty(vat) || string.IsNullOrEmpty(key)) return null;
          // The lock is taken before the query, so two posts of the same supplier and key cannot
          // both read the old sum and both pass.
          LockEvidence(vat, key);
          var others = Db.Query("SELECT DocNo, VatTotal, SupplierInvVat, VatNonRecoverable, ImportVat " +
                                "FROM Documents WHERE DocType='PI' AND Status=? AND SupplierVatNo=? AND SupplierInvNoKey=? AND Id<>? ORDER BY DocNo",
                                r => new
                                {
                                    No = Db.I(r, "DocNo"),
                                    V  = Db.D(r, "VatTotal"),
                                    Cap = Db.D(r, "SupplierInvVat"),
                                    Rec = !Db.B(r, "VatNonRecoverable") && Db.S(r, "ImportVat") == ""
                                }, "P", vat, key, docId);
          if (others.Count == 0) return null;
          string nums = string.Join(", ", others.Select(o => o.No.ToString(CultureInfo.InvariantCulture)).ToArray());
          // Without confirmation, any other posted document at the key stops the post, even one
          // whose VAT would still fit under the cap. The exception carries the document numbers so
          // the caller can ask and retry.
          if (!confirmed)
              throw new EvidenceDuplicateException(
                  L.T("err.a49.duplicate", key, nums), nums);
          // Every positive invoice-VAT amount on record for this key, from the other documents
          // plus this one, must agree. Values of zero or below are dropped, so a document that
          // never entered the amount does not block the others.
          var caps = others.Select(o => o.Cap).Concat(new[] { invVat }).Where(x => x > 0).Distinct().ToList();
          if (caps.Count > 1)
              throw new BusinessException(L.T("err.a49.dupCapDiffers",
                                              string.Join(" / ", caps.Select(x => Money.F(x)).ToArray()))); // never silently pick one
          // After the check above, caps holds zero or one value. Zero values means no positive
          // invoice VAT is known anywhere, so the cap cannot be checked and the post is refused
          // below.
          decimal cap = caps.Count == 1 ? caps[0] : 0;
          if (cap <= 0)
              throw new BusinessException(L.T("err.a49.dupNeedsTotal"));
          // Only recoverable rows of the other documents count, and this document's VAT is always
          // added. For example, with a cap of 150, another recoverable row of 100 and this
          // document at 60, the sum is 160 and posting is refused. Non-recoverable or import rows
          // at the same key add nothing.
          decimal other = others.Where(o => o.Rec).Sum(o => o.V) + vatTotal;
          if (other > cap)
              throw new BusinessException(L.T("err.a49.dupCap", Money.F(other), Money.F(cap)));
          return nums;
      }

      private string CheckRepeatedReceipt(int docId, string vat, DateTime? date, decimal vatTotal, bool confirmed)
      {
          if (string.IsNullOrEmpty(vat) || date == null) return null;
          // The lock name is "#" plus the invoice date as yyyyMMdd. The prefix cannot be the first
          // character of a key, because a key comes from the invoice-number branch. This keeps
          // date-based locks apart from invoice-number locks.
          LockEvidence(vat, "#" + date.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
          // An invoice without a number matches on supplier, date and exact VAT total. There is no
          // cap here; a match only asks for confirmation.
          var rows = SameUnnumbered(vat, date.Value.Date, vatTotal, docId);
          if (rows.Count == 0) return null;
          // SameUnnumbered puts DocNo in Key and Id in Value, so the note lists document numbers.
          string nums = string.Join(", ", rows.Select(o => o.Key.ToString(CultureInfo.InvariantCulture)).ToArray());
          if (!confirmed) throw new EvidenceDuplicateException(
              L.T("err.a49.duplicateReceipt", Money.Dt(date.Value), Money.F(vatTotal), nums), nums);
          return nums;
      }

      /// The single posting chokepoint for A49; returns the duplicate note for the
      /// UI (null when there's nothing to report).
      private string PostEvidence(Document d, int id)
      {
          if (!IsPurchaseDoc(d.DocType)) return null;                        // only supplier bills carry evidence
          string sn; string sv; EffectiveSupplier(d, out sn, out sv);
          // A purchase return takes the supplier name and number stored on its source bill. The
          // source values are used only when the source row exists and has a non-empty name.
          if (d.DocType == "PR" && d.SourceDocId.HasValue)                    // the return mirrors its source
          {
              var sr = Db.Query("SELECT SupplierName, SupplierVatNo FROM Documents WHERE Id=?",
                                x => new[] { Db.S(x, "SupplierName"), Db.S(x, "SupplierVatNo") }, d.SourceDocId.Value);
              if (sr.Count == 1 && sr[0][0] != "") { sn = sr[0][0]; sv = sr[0][1]; }
          }
          string dup = null;
          // Only a purchase invoice with recoverable VAT goes through the duplicate check. Returns
          // and non-recoverable bills only get their supplier fields written.
          if (d.DocType == "PI" && RecoverableVat(d))
          {
              bool ok = _evidenceDupOkDocId == id;                           // one-shot: never carries to another document
              // The check uses the VAT number as entered, before the format check below blanks it.
              // A malformed number can still find duplicates stored under the same malformed
              // value.
              dup = !string.IsNullOrEmpty(d.SupplierInvNoKey)
                    ? CheckRepeatedInvoice(id, sv, d.SupplierInvNoKey, d.SupplierInvVat, d.VatTotal, ok)
                    : CheckRepeatedReceipt(id, sv, d.SupplierInvDate, d.VatTotal, ok);
          }
          // An invalid number is stored as blank. Later checks on this document then see no VAT
          // number at all.
          if (!ZatcaQr.ValidVatNumber(sv)) sv = "";                          // the stored VAT no. is the checked one
          Db.Execute("UPDATE Documents SET SupplierName=?, SupplierVatNo=? WHERE Id=?", Clip(sn, 150), sv, id);
          d.SupplierName = Clip(sn, 150); d.SupplierVatNo = sv;
          return dup;                                                        // null unless the check ran and found one
      }
      #endregion

      #region A49 — complete the evidence AFTER posting
      // For purchase invoices that were posted without full evidence. The document stays
      // posted and its totals are unchanged — it only acquires its evidence (supplier
      // name and VAT no., invoice identity, dates, amount, kind, payment reference), with
      // the same duplicate protection as a fresh post (CheckRepeatedInvoice on the
      // normalized key), and the audit log keeps the before/after.
      // Only documents that ARE missing evidence; a complete one is refused, a
      // draft / cancelled one is refused, and the update is gated on Status='P' so a concurrent cancel wins cleanly.

      /// True when the document needs no evidence or already carries all of it.
      public static bool EvidenceComplete(Document d)
      {
          // Documents other than purchase invoices, and invoices with no recoverable VAT, count as
          // complete. Gap lists and the completion screen never offer them.
          if (d.DocType != "PI" || !RecoverableVat(d)) return true;          // nothing to claim
          if (string.IsNullOrEmpty(d.SupplierName) || !ZatcaQr.ValidVatNumber(d.SupplierVatNo ?? "")) return false;
          return MissingEvidence(d.SupplierVatNo, d.EvidenceKind, d.SupplierInvDate,
                                 d.SupplierInvNo, d.EvidenceNote, d.EvidencePayRef).Count == 0;
      }

      public void CompleteEvidence(int docId, SupplierEvidence e, bool duplicateConfirmed)
      {
          _s.Demand("purchase.evidence.complete");
          var d = Get(docId);
          if (d == null || d.DocType != "PI" || d.Status != "P")
              throw new BusinessException(L.T("err.a49.completePosted"));
          if (!RecoverableVat(d))
              throw new BusinessException(L.T("err.a49.completeNotNeeded"));
          // Completing evidence only fills gaps. A document that already passes is refused, so
          // posted evidence is never rewritten this way.
          if (EvidenceComplete(d))
              throw new BusinessException(L.T("err.a49.alreadyComplete"));
          string before = Describe(d);
          // The typed name is taken only when no party card is chosen.
          if (d.PartyId == null && !string.IsNullOrWhiteSpace(e.Name)) d.SupplierName = e.Name;
          d.SupplierVatNo = e.VatNo;
          d.EvidenceKind = e.Kind; d.SupplierInvNo = e.InvNo; d.SupplierInvDate = e.InvDate;
          d.SupplierSupplyDate = e.SupplyDate; d.SupplierInvVat = e.InvVat;
          d.EvidenceNote = e.Note; d.EvidencePayRef = e.PayRef;
          // NormalizeEvidence may change SupplierName. When there is no party card, the typed name
          // is put back, cut to 150 characters.
          string postedName = d.SupplierName;
          NormalizeEvidence(d);
          if (d.PartyId == null) d.SupplierName = Clip(postedName, 150);
          string nm; string vat; bool itemNoVat;
          EffectiveSupplier(d, out nm, out vat, out itemNoVat);
          if (nm == "") throw new BusinessException(L.T("err.a49.noSupplier"));
          if (vat == "") throw new BusinessException(L.T("err.a49.noVatNo"));
          CheckVatFormat(vat, itemNoVat);
          var miss = MissingEvidence(vat, d.EvidenceKind, d.SupplierInvDate,
                                     d.SupplierInvNo, d.EvidenceNote, d.EvidencePayRef);
          if (miss.Count > 0)
              throw new BusinessException(L.T("err.a49.missing",
                                              string.Join("، ", miss.Select(k => L.T(k)).ToArray())));
          // SupplierInvDate is known to be set here, because MissingEvidence above reports a
          // missing date.
          if (d.SupplierInvDate.Value.Date > DateTime.Today)
              throw new BusinessException(L.T("err.a49.futureDate"));
          // The bill's posted VAT may exceed the supplier invoice's VAT only by the rounding
          // tolerance. The check is skipped when the invoice VAT is zero.
          if (d.SupplierInvVat > 0 && d.VatTotal > d.SupplierInvVat + RoundingTolerance(d))
              throw new BusinessException(L.T("err.a49.overInvVat", Money.F(d.VatTotal), Money.F(d.SupplierInvVat)));
          string dup = null;
          Db.InTransaction(() =>
          {
              // Re-validate INSIDE the writer: a concurrent cancel between the
              // status read above and this UPDATE must not slip evidence onto
              // a cancelled bill (the cancel wins — evidence of a live claim only).
              if (Db.Execute("UPDATE Documents SET ModifiedAt=ModifiedAt WHERE Id=? AND Status=?",
                             docId, "P") != 1)
                  throw new BusinessException(L.T("err.a49.completePosted"));
              // And inside the writer too: evidence saved from the stale list page.
              if (EvidenceComplete(Get(docId)))
                  throw new BusinessException(L.T("err.a49.alreadyComplete"));
              // This uses the same cap rule as posting, applied to the new key. The confirmation
              // comes from the caller rather than _evidenceDupOkDocId.
              dup = CheckRepeatedInvoice(docId, vat, d.SupplierInvNoKey, d.SupplierInvVat, d.VatTotal, duplicateConfirmed);
              int n = Db.Execute("UPDATE Documents SET SupplierName=?, SupplierVatNo=?, SupplierInvNo=?, SupplierInvNoKey=?, " +
                                 "SupplierInvDate=?, SupplierSupplyDate=?, SupplierInvVat=?, EvidenceKind=?, EvidenceNote=?, " +
                                 "EvidencePayRef=?, EvidenceCompletedAt=?, EvidenceCompletedBy=? WHERE Id=? AND Status=? AND DocType='PI'",
                                 Clip(nm, 150), vat, d.SupplierInvNo ?? "", d.SupplierInvNoKey ?? "", Db.N(d.SupplierInvDate),
                                 Db.N(d.SupplierSupplyDate), d.SupplierInvVat, d.EvidenceKind, d.EvidenceNote ?? "", d.EvidencePayRef ?? "",
                                 DateTime.Now, _s.User.Id, docId, "P");
              if (n != 1)                                        // status changed between the read above and this UPDATE
                  throw new BusinessException(L.T("err.a49.completePosted"));
              // The audit log's after-value is read back from the database, so it shows what was
              // stored, including any clipping.
              var cur = Get(docId);
              new AuditService(Db).Log(_s.User, "a49.complete", "Document", docId,
                                       "PI #" + d.DocNo + " | before: " + before + " | after: " + Describe(cur));
              if (dup != null)
                  new AuditService(Db).Log(_s.User, "a49.duplicate", "Document", docId,
                                           "PI #" + d.DocNo + " key=" + vat + "/" + d.SupplierInvNoKey + " also on PI " + dup + " (evidence completion)");
              // The extra log entry marks a bill claimed in a period that ends before the supplier
              // invoice date.
              if (PurchaseEvidence.BeforeEvidence(Db, d.DocDate, d.SupplierInvDate))
                  new AuditService(Db).Log(_s.User, "a49.beforeEvidence", "Document", docId,
                                           "PI #" + d.DocNo + " deducted in the period of " + Money.Dt(d.DocDate) +
                                           "; supplier invoice dated " + Money.Dt(d.SupplierInvDate.Value) + " vat=" + Money.F(d.VatTotal));
          });
      }

      private static string Describe(Document d)
      {
          return "name=" + (d.SupplierName ?? "") + "; vat=" + (d.SupplierVatNo ?? "") + "; kind=" + (d.EvidenceKind ?? "") +
                 "; no=" + (d.SupplierInvNo ?? "") + "; date=" + (d.SupplierInvDate.HasValue ? Money.Dt(d.SupplierInvDate.Value) : "") +
                 "; supply=" + (d.SupplierSupplyDate.HasValue ? Money.Dt(d.SupplierSupplyDate.Value) : "") +
                 "; invVat=" + Money.F(d.SupplierInvVat) + "; note=" + (d.EvidenceNote ?? "") + "; pay=" + (d.EvidencePayRef ?? "");
      }
      #endregion

      #region A49 — back-fill the VAT no. into the supplier's register record (never blind)
      // A VAT no. entered on a purchase invoice moves into the supplier's card ONLY when
      // the card's No. is blank — an explicit No. on the card is never overwritten.
      // Audited with the number saved.

      public void SaveVatNoToSupplier(int partyId, string vatNo)
      {
          _s.Demand("parties.edit");
          string vat = DocumentService.LatinVatNo(vatNo);
          if (!ZatcaQr.ValidVatNumber(vat)) throw new BusinessException(L.T("err.a49.vatFormat", vat));
          var ps = new PartyService(_s);
          var p = ps.Get(partyId);
          // Nothing happens for a missing party or one that is not a supplier. This is a silent
          // return, not an error.
          if (p == null || p.Kind != "S") return;
          if (!string.IsNullOrWhiteSpace(p.VatNo)) return;     // explicit No. on the card — never overwritten
          p.VatNo = vat;
          Db.InTransaction(() =>
          {
              ps.Save(p);
              new AuditService(Db).Log(_s.User, "a49.partyVat", "Party", partyId,
                                       "VAT number " + vat + " saved from a purchase invoice");
          });
      }
      #endregion

      #region Drafts on hold — "open document: drafts"
      // The list the open screen offers for a type that posts: the viewer's own
      // drafts of that type with no order type, excluding drafts owned by an
      // edition module. The gate is the VIEW key of the type.

      /// <summary>The drafts to offer: own, of a type that posts, held. LAST REVISION
      /// FIRST (modified, else created). Amounts are cut when the viewer's
      /// permission for that type is without amounts; line counts come with the
      /// same query.</summary>
      public List<HeldDraft> HeldDrafts(string docType)
      {
          _s.Demand(Perm.DocView(docType));
          var dt = DocType.Get(docType);
          // Types that do not post have no held drafts to offer.
          if (dt == null || !dt.Posts) return new List<HeldDraft>();
          var rows = Db.Query("SELECT d.Id, d.DocType, d.Total, d.CreatedAt, d.ModifiedAt, d.IsAdvance, p.NameAr AS PN, p.NameEn AS PE, " +
                              "(SELECT COUNT(*) FROM DocLines l WHERE l.DocumentId=d.Id) AS LC " +
                              "FROM Documents d LEFT JOIN Parties p ON p.Id=d.PartyId " +
                              "WHERE d.Status=? AND d.DocType=? AND d.CreatedBy=? AND (d.OrderType IS NULL OR d.OrderType='')",
                              x => new {
                                  Id = Db.I(x, "Id"), T = Db.S(x, "DocType"), Total = Db.D(x, "Total"),
                                  When = x["ModifiedAt"] is DBNull
                                      ? (x["CreatedAt"] is DBNull ? DateTime.MinValue : Convert.ToDateTime(x["CreatedAt"]))
                                      : Convert.ToDateTime(x["ModifiedAt"]),
                                  // The party name follows the interface language; English falls back to Arabic.
                                  PN = L.Arabic || string.IsNullOrEmpty(Db.S(x, "PE")) ? Db.S(x, "PN") : Db.S(x, "PE"),
                                  Adv = Db.B(x, "IsAdvance"),
                                  LC = Db.I(x, "LC")
                              }, "D", docType, _s.User.Id).Where(x => !EditionRegistry.Modules.Any(m => m.OwnsDraft(Db, x.Id))).ToList();
          bool amounts = Perm.CanSeeAmounts(_s, docType);
          return rows.Select(x => new HeldDraft
                     {
                         Id = x.Id, DocType = x.T, PartyName = x.PN,
                         Total = amounts ? x.Total : 0, AmountsHidden = !amounts,
                         Lines = x.LC, When = x.When, IsAdvance = x.Adv
                     })
                     .OrderByDescending(x => x.When)
                     .ThenByDescending(x => x.Id)
                     .ToList();
      }

      /// <summary>Count for the tile caption; zero when the viewer can't open this type.</summary>
      public int HeldCount(string docType)
      {
          if (!_s.Can(Perm.DocView(docType))) return 0;
          // This uses the same filter as HeldDrafts, but without the edition-module exclusion. The
          // count can therefore be higher than the list.
          return Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE Status=? AND DocType=? AND CreatedBy=? AND (OrderType IS NULL OR OrderType='')",
                              "D", docType, _s.User.Id);
      }
      #endregion

      public const decimal SimplifiedB2bLimit = 1000m;
    }

    #region purchase evidence gaps (A49 purchase evidence completion)
    // Posted purchase bills (and ones cancelled after the period) whose recoverable
    // VAT still lacks evidence. The deadline is the end of the fifth year after the
    // document's year.

    public sealed class EvidenceGap
    {
        public int Id;
        public int DocNo;
        public DateTime DocDate;
        public DateTime? InvDate;
        public string Supplier;
        public string VatNo;
        public decimal Vat;
        /// <summary>
        /// The deadline is the last day of DocDate's year plus five. For example, a bill dated
        /// 2019-03-10 gives 2024-12-31.
        /// </summary>
        public DateTime Deadline { get { return new DateTime(DocDate.Year + 5, 12, 31); } }
        public List<string> Missing = new List<string>();
    }

    public static class PurchaseEvidence
    {
        internal static bool BeforeEvidence(Db db, DateTime docDate, DateTime? invDate)
        {
            if (invDate == null) return false;
            // Any period-kind setting other than "M" is treated as quarterly.
            string kind = CompanyService.GetSetting(db, "vat.periodKind", "Q") == "M" ? "M" : "Q";
            int month;
            // A missing, unparsable or out-of-range start month falls back to 1.
            if (!int.TryParse(CompanyService.GetSetting(db, "vat.quarterStartMonth", "1"), out month) || month < 1 || month > 12) month = 1;
            // PeriodOf returns a pair whose index 1 is compared as the period end. The result is
            // true when the invoice date falls after the period in which the bill was deducted.
            return invDate.Value.Date > VatReturnService.PeriodOf(docDate, kind, month)[1];
        }

        /// <summary>Required-evidence gaps among recoverable-VAT purchase bills within the
        /// period: posted bills and bills cancelled after the period's end, excluding
        /// import VAT and non-recoverable VAT.</summary>
        public static List<EvidenceGap> Gaps(Db db, DateTime from, DateTime to)
        {
            var list = db.Query("SELECT d.Id, d.DocNo, d.DocDate, d.VatTotal, d.SupplierName, d.SupplierVatNo, " +
                                "d.SupplierInvNo, d.SupplierInvDate, d.EvidenceKind, d.EvidenceNote, d.EvidencePayRef, " +
                                "p.NameAr, p.VatNo AS CardVat " +
                                "FROM Documents d LEFT JOIN Parties p ON p.Id=d.PartyId " +
                                "WHERE d.DocType='PI' AND (d.Status=? OR d.Status=? AND d.CancelDate>?) AND (d.ImportVat IS NULL OR d.ImportVat='') " +
                                "AND (d.VatNonRecoverable=? OR d.VatNonRecoverable IS NULL) " +
                                "AND d.VatTotal>0 AND d.DocDate>=? AND d.DocDate<=? ORDER BY d.DocDate, d.DocNo",
                                r => {
                                    // Same effective values the A49 check uses (header-or-card) — never the header alone.
                                    string en = Db.S(r, "SupplierName"); if (en == "") en = Db.S(r, "NameAr");
                                    // The VAT number on the card is put in Latin digits. The
                                    // number on the header is used exactly as stored.
                                    string ev = Db.S(r, "SupplierVatNo"); if (ev == "") ev = DocumentService.LatinVatNo(Db.S(r, "CardVat"));
                                    var g = new EvidenceGap
                                    {
                                        Id = Db.I(r, "Id"), DocNo = Db.I(r, "DocNo"), DocDate = Db.T(r, "DocDate"),
                                        Supplier = en, VatNo = ev, Vat = Db.D(r, "VatTotal")
                                    };
                                    if (en == "") g.Missing.Add("a49.miss.name");
                                    // A blank VAT number is not flagged here; MissingEvidence
                                    // receives it and decides.
                                    if (ev != "" && !ZatcaQr.ValidVatNumber(ev)) g.Missing.Add("a49.miss.vatFormat");
                                    g.Missing.AddRange(DocumentService.MissingEvidence(ev, Db.S(r, "EvidenceKind"),
                                        Db.NT(r, "SupplierInvDate"), Db.S(r, "SupplierInvNo"), Db.S(r, "EvidenceNote"), Db.S(r, "EvidencePayRef")));
                                    g.InvDate = Db.NT(r, "SupplierInvDate");
                                    return g;
                                }, "P", "C", to.Date, false, from.Date, to.Date);
            // The before-evidence flag is added only to otherwise complete rows. BeforeEvidence
            // reads settings on every call.
            foreach (var g in list)
                if (g.Missing.Count == 0 && BeforeEvidence(db, g.DocDate, g.InvDate))
                    g.Missing.Add("a49.miss.beforeEvidence");
            return list.Where(g => g.Missing.Count > 0).ToList();
        }
    }
    #endregion

    #region Held drafts list row, edition catalog, client edition selection
    public sealed class HeldDraft
    {
        public int Id;
        public string DocType;
        public string PartyName;
        public decimal Total;
        public bool AmountsHidden;
        public int Lines;
        public DateTime When;
        public bool IsAdvance;
    }

    public sealed class EditionInfo
    {
        public string Id;
        public string NameAr;
        public string NameEn;
        public string Background;
        public string[] Profiles;
        public string Name(bool arabic) { return arabic ? NameAr : NameEn; }
        /// <summary>
        /// "legacy" is accepted by every edition.
        /// </summary>
        public bool Allows(string profileId) { return Profiles.Contains(profileId) || profileId == "legacy"; }
    }

    public static class Editions
    {
        public const string Trading = "trading";
        public const string Restaurant = "restaurant";
        public const string Laundry = "laundry";
        public const string Pharmacy = "pharmacy";
        public const string Clinic = "clinic";
        public const string Tailoring = "tailoring";
        public const string HallsEvents = "halls-events";
        public const string RealEstate = "real-estate";
        public const string Transport = "transport-logistics";
        public const string Scaffolding = "scaffolding-rental";
        /// <summary>
        /// This is the shared profile set for editions that have no profiles of their own.
        /// </summary>
        private static readonly string[] Base = { "trading-retail", "services-maintenance", "custom" };

        private static EditionInfo E(string id, string ar, string en, params string[] profiles) =>
            new EditionInfo { Id = id, NameAr = ar, NameEn = en, Background = "edition-" + id + ".jpg", Profiles = profiles };

        public static readonly List<EditionInfo> All = new List<EditionInfo>
        {
            E(Trading, "الإصدار التجاري", "Trading edition", "trading-retail", "custom", "contracting-projects"),
            E(Restaurant, "إصدار المطاعم", "Restaurant edition", "restaurant", "cafe", "custom"),
            E(Laundry, "إصدار المغاسل", "Laundry edition", "laundry", "custom"),
            E(Pharmacy, "إصدار الصيدليات", "Pharmacy edition", "pharmacy", "custom"),
            E(Clinic, "إصدار العيادة الطبية", "Medical clinic edition", Base),
            E(Tailoring, "إصدار الخياطة", "Tailoring edition", Base),
            E(HallsEvents, "إصدار حجوزات القاعات والأفراح والمناسبات", "Halls & events edition", Base),
            E(RealEstate, "إصدار العقارات والإيجارات", "Real estate & leasing edition", Base),
            E(Transport, "إصدار النقليات واللوجستيات", "Transport & logistics edition", Base),
            E(Scaffolding, "إصدار تأجير سقالات ومعدات", "Scaffolding & equipment rental edition", "contracting-projects", "services-maintenance", "custom")
        };

        public static EditionInfo Get(string id)
        {
            return All.FirstOrDefault(e => e.Id == id);
        }

        public static bool IsKnown(string id)
        {
            return Get(id) != null;
        }

        /// <summary>
        /// Any failure while reading the license yields null, the same as having no license.
        /// </summary>
        public static EditionInfo Licensed()
        {
            try
            {
                var status = LicenseGate.Status;
                if (status == null || status.License == null) return null;
                // A valid owner license uses the owner's selected edition; otherwise the
                // license's activity decides the edition.
                if (status.Ok && status.License.Role == "owner") return Get(OwnerMode.SelectedEdition);
                return Get(status.License.Activity);
            }
            catch { return null; }
        }

        /// <summary>
        /// With no license, the trading edition is used for display. Module and profile checks use
        /// Licensed() instead.
        /// </summary>
        public static EditionInfo Current => Licensed() ?? Get(Trading);

        public static string EditionOfModule(string moduleId) => EditionRegistry.EditionOfModule(moduleId);

        public static bool AllowsModule(string moduleId)
        {
            var edition = EditionOfModule(moduleId);
            // A module with no edition is always allowed. An edition module needs a license for
            // exactly that edition.
            if (edition == null) return true;
            var licensed = Licensed();
            return licensed != null && licensed.Id == edition;
        }

        public static void RequireProfile(string profileId)
        {
            var edition = Licensed();
            // With no license, every profile is allowed. The error names the edition by its Arabic
            // name.
            if (edition != null && !edition.Allows(profileId))
                throw new BusinessException(L.T("err.editionProfile", edition.NameAr));
        }
    }
    #endregion
}
