/*
 * Saves, numbers, deletes and posts documents. SaveDraft checks permissions and draft status, runs
 * the import, calculation and validation steps, then writes the header row inside one transaction.
 * In that same transaction it rewrites the lines, the mixed payment parts and the advances.
 * SaveAndPost wraps SaveDraft and Post in an outer transaction. Both go through
 * KeepIdentityOnFailure, which puts the in-memory id, serial, status and line ids back if anything
 * throws. Drafts of posting types take negative serials, while non-posting types count upward
 * through NextNumber.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    public sealed partial class DocumentService
    {
        /// <summary>
        /// Split payment is allowed on an "SI" document, or on an "SR" whose source document was
        /// itself saved with PayMode "M". There must be at least two parts, and each must be cash,
        /// "K" or "T". Each amount must be positive and left unchanged by Money.R2.
        /// </summary>
        private void ValidateMixed(Document d)
        {
            // A cash-sales return may repay the original mix; a credit-sales
            // return just clears the customer.
            bool cashMixReturn = d.DocType == "SR" && d.SourceDocId.HasValue &&
                Convert.ToString(Db.Scalar("SELECT PayMode FROM Documents WHERE Id=?", d.SourceDocId.Value)) == "M";
            if (d.DocType != "SI" && !cashMixReturn)
                throw new BusinessException(Localization.L.T("err.mixedSalesOnly"));
            if (d.Payments == null || d.Payments.Count < 2)
                throw new BusinessException(Localization.L.T("err.mixedParts"));
            foreach (var p in d.Payments)
            {
                if (p.PayMode != PayMode.Cash && p.PayMode != "K" && p.PayMode != "T")
                    throw new BusinessException(Localization.L.T("err.mixedParts"));
                if (p.Amount <= 0 || Money.R2(p.Amount) != p.Amount)
                    throw new BusinessException(Localization.L.T("err.mixedParts"));
                string kind = Convert.ToString(Db.Scalar("SELECT Kind FROM CashBanks WHERE Id=?", p.CashBankId));
                // A cash part must point at a Cash-kind box, and a "K" or "T" part must point at a
                // Bank-kind box. An unknown box id gives a null kind and fails the check.
                if (p.PayMode == PayMode.Cash ? kind != CashBankKind.Cash : kind != CashBankKind.Bank)
                    throw new BusinessException(Localization.L.T("err.payBoxKind"));
            }
            decimal sum = d.Payments.Sum(p => p.Amount);
            // The parts must match the total exactly. For example, 60 cash plus 40 "K" passes on a
            // total of 100, but 60 plus 39.99 throws.
            if (sum != d.Total) throw new BusinessException(Localization.L.T("err.mixedSum", Money.F(sum), Money.F(d.Total)));
            // The header keeps the first part's box, so the document still carries a single
            // CashBankId.
            d.CashBankId = d.Payments[0].CashBankId;
        }

        /// <summary>
        /// Only a mixed source changes the copy. The copy becomes plain cash with no parts, using
        /// the source's cash part box, else the first Cash-kind box from MasterService, else no
        /// box.
        /// </summary>
        private void PayModeOfCopy(Document src, Document d)
        {
            if (src.PayMode != PayMode.Mixed) { return; }
            DocPayment cash = src.Payments.FirstOrDefault(p => p.PayMode == PayMode.Cash);
            d.PayMode = PayMode.Cash;
            d.Payments = new List<DocPayment>();
            if (cash != null) { d.CashBankId = cash.CashBankId; }
            else
            {
                SimpleEntity box = new MasterService(_s).CashBanks().FirstOrDefault(c => c.Kind == CashBankKind.Cash);
                d.CashBankId = box == null ? (int?)null : box.Id;
            }
        }

        /// <summary>Persist a draft (Id = 0 → new). Returns the id.</summary>
        public int SaveDraft(Document d)
        {
            // VAT return documents can be saved only while VatSettlement is set. When
            // SystemPosting is set, the per-type create permission is not demanded.
            if (d.DocType == DocTypes.VatReturn && !VatSettlement)
                throw new BusinessException(Localization.L.T("err.vrSystemOnly"));
            if (!SystemPosting) _s.Demand(Perm.DocCreate(d.DocType));
            // A quote or sales order that ConvertedTo reports as converted can no longer be
            // edited.
            if (d.Id != 0 && (d.DocType == DocTypes.Quote || d.DocType == DocTypes.SalesOrder)
                    && ConvertedTo(d.Id) > 0)
                throw new BusinessException(Localization.L.T("err.quoteFrozen"));
            EditionModules.EditionRegistry.CheckDraftOwner(Db, d.Id, d, Caller);

            ActivityService.RequireDocType(Db, d.DocType);
            // An existing id must still match a row in Draft status. A missing row and a non-draft
            // row raise different errors.
            if (d.Id != 0)
            {
                object st = Db.Scalar("SELECT Status FROM Documents WHERE Id=?", d.Id);
                if (st == null) throw new BusinessException(Localization.L.T("err.docMissing"));
                if (Convert.ToString(st) != DocStatus.Draft)
                    throw new BusinessException(Localization.L.T("err.notDraft"));
            }

            // Order matters here. Imports are prepared and the sales rep is resolved before
            // Calculate. The capping, evidence and validation steps run after it, so they see the
            // computed totals.
            PrepareImport(d);

            d.SalesRepId = SalesRepService.ForDocument(Db, d);

            Calculate(d);

            CapReturnImport(d);

            NormalizeEvidence(d);
            Validate(d, forPosting: false);

            return KeepIdentityOnFailure(d, () => Db.InTransaction(() =>
            {
                if (d.ConvertedFromId.HasValue)
                {
                    // This no-op update touches the source row inside the transaction and affects
                    // one row only if the source exists and its Status is not "C". Zero rows means
                    // the source cannot be converted.
                    int rows = Db.Execute(
                        "UPDATE Documents SET ModifiedAt=ModifiedAt WHERE Id=? AND Status<>?",
                        d.ConvertedFromId.Value, "C");
                    if (rows != 1)
                        throw new BusinessException(Localization.L.T("err.notConvertible"));
                    // Any other non-"C" document converted from the same source blocks the save.
                    // Excluding this document's own id lets an existing conversion be re-saved.
                    int n = Db.ScalarInt(
                        "SELECT COUNT(*) FROM Documents WHERE ConvertedFromId=? AND Id<>? AND Status<>?",
                        d.ConvertedFromId.Value, d.Id, "C");
                    if (n > 0) throw new BusinessException(Localization.L.T("err.alreadyConverted"));
                }
                // In the header row, null text becomes an empty string and null dates and ids are
                // written as DBNull. Several fields depend on the type. ValueOnly is kept only on
                // sales returns, landed cost only on purchases (otherwise 0 and null), and
                // IsAdvance only on sales and sales returns. An OrderType that fails
                // OrderTypes.Valid is stored blank.
                var r = new Row()
                    .Set("DocType", d.DocType)
                    .Set("DocDate", d.DocDate.Date).Set("Status", DocStatus.Draft)
                    .Set("PartyId", Db.N(d.PartyId)).Set("WarehouseId", Db.N(d.WarehouseId))
                    .Set("ToWarehouseId", Db.N(d.ToWarehouseId))
                    .Set("PayMode", d.PayMode ?? "")
                    .Set("CashBankId", Db.N(d.CashBankId))
                    .Set("SourceDocId", Db.N(d.SourceDocId))
                    .Set("PricesIncVat", d.PricesIncVat)
                    .Set("Reference", d.Reference ?? "").Set("Notes", d.Notes ?? "")
                    .Set("NoteReason", (d.NoteReason ?? "").Trim()).Set("VatNonRecoverable", d.VatNonRecoverable).Set("CostCenterId", Db.N(d.CostCenterId)).Set("ProjectId", Db.N(d.ProjectId))
                    .Set("ZeroReason", d.ZeroReason ?? "").Set("ExemptReason", d.ExemptReason ?? "")
                    .Set("ChequeNo", (d.ChequeNo ?? "").Trim()).Set("ChequeBank", (d.ChequeBank ?? "").Trim())
                    .Set("ChequeDue", d.ChequeDue.HasValue ? (object)d.ChequeDue.Value.Date : DBNull.Value)
                    .Set("ValueOnly", d.ValueOnly && d.DocType == DocTypes.SalesReturn)
                    .Set("LandedCost", d.DocType == DocTypes.Purchase ? d.LandedCost : 0)
                    .Set("LandedAccountId", d.DocType == DocTypes.Purchase ? Db.N(d.LandedAccountId) : DBNull.Value)
                    .Set("SubTotal", d.SubTotal).Set("DiscountTotal", d.DiscountTotal)
                    .Set("VatTotal", d.VatTotal).Set("Total", d.Total)
                    .Set("RestTableId", Db.N(d.TableId)).Set("DriverId", Db.N(d.DriverId))
                    .Set("WaiterId", Db.N(d.WaiterId))
                    .Set("OrderType", OrderTypes.Valid(d.OrderType) ? d.OrderType : "")
                    .Set("GuestCount", d.GuestCount)
                    .Set("OrderSeq", Db.N(d.OrderSeq))
                    .Set("OrderSeqDate", d.OrderSeqDate.HasValue ? (object)d.OrderSeqDate.Value.Date : DBNull.Value)
                    .Set("IsAdvance", d.IsAdvance && (d.DocType == DocTypes.Sales || d.DocType == DocTypes.SalesReturn))
                    .Set("Prepaid", d.Prepaid)
                    .Set("ImportVat", d.ImportVat ?? "").Set("ImportVatBase", d.ImportVatBase)
                    .Set("ImportVatRate", d.ImportVatRate).Set("ImportVatAmount", d.ImportVatAmount)
                    .Set("CustomsDeclNo", (d.CustomsDeclNo ?? "").Trim())
                    .Set("CustomsDeclDate", d.CustomsDeclDate.HasValue ? (object)d.CustomsDeclDate.Value.Date : DBNull.Value)
                    .Set("ImportVatAccountId", Db.N(d.ImportVatAccountId))
                    .Set("CustomsPaidDate", d.CustomsPaidDate.HasValue ? (object)d.CustomsPaidDate.Value.Date : DBNull.Value)
                    .Set("SalesRepId", Db.N(d.SalesRepId))
                    .Set("CustomerPoNo", Clip(d.CustomerPoNo, 40))
                    .Set("DueDate", d.DueDate.HasValue ? (object)d.DueDate.Value.Date : DBNull.Value)
                    .Set("QtAttention", Clip(d.QtAttention, 100)).Set("QtPhone", Clip(d.QtPhone, 30))
                    .Set("QtEmail", Clip(d.QtEmail, 100)).Set("QtSubject", Clip(d.QtSubject, 200))
                    .Set("ValidUntil", d.ValidUntil.HasValue ? (object)d.ValidUntil.Value.Date : DBNull.Value)
                    .Set("DeliveryDate", d.DeliveryDate.HasValue ? (object)d.DeliveryDate.Value.Date : DBNull.Value)
                    .Set("TermsSignPct", d.TermsSignPct).Set("TermsSupplyPct", d.TermsSupplyPct)
                    .Set("TermsDeliveryPct", d.TermsDeliveryPct)
                    .Set("ConvertedFromId", Db.N(d.ConvertedFromId))
                    .Set("SupplierName", d.SupplierName ?? "").Set("SupplierVatNo", d.SupplierVatNo ?? "")
                    .Set("SupplierInvNo", d.SupplierInvNo ?? "").Set("SupplierInvNoKey", d.SupplierInvNoKey ?? "")
                    .Set("SupplierInvDate", Db.N(d.SupplierInvDate))
                    .Set("SupplierSupplyDate", Db.N(d.SupplierSupplyDate))
                    .Set("SupplierInvVat", d.SupplierInvVat)
                    .Set("EvidenceKind", d.EvidenceKind ?? "")
                    .Set("EvidenceNote", d.EvidenceNote ?? "")
                    .Set("EvidencePayRef", d.EvidencePayRef ?? "")
                    .Set("SupplierNoteNo", d.SupplierNoteNo ?? "")
                    .Set("SupplierNoteDate", Db.N(d.SupplierNoteDate))
                    .Set("ModifiedAt", DateTime.Now).Set("ModifiedBy", _s.User.Id);

                // Only new rows get a serial and creation stamps; updates keep the stored DocNo.
                if (d.Id == 0)
                {
                    // Non-posting docs (quote/order) keep the plain counter; except
                    // internal drafts, which take their own negative serial so a
                    // posting never collides with a deleted sequential quote.
                    d.DocNo = d.Type.Posts
                        ? Math.Min(0, Db.ScalarInt(Db.IsSql
                            ? "SELECT MIN(DocNo) FROM Documents WITH (UPDLOCK, HOLDLOCK) WHERE DocType=? AND DocNo<0"
                            : "SELECT MIN(DocNo) FROM Documents WHERE DocType=? AND DocNo<0", d.DocType)) - 1
                        : NextNumber(d.DocType);
                    r.Set("DocNo", d.DocNo).Set("CreatedAt", DateTime.Now)
                      .Set("CreatedBy", _s.User.Id).Set("CreatedDevice", Db.DeviceName);
                    d.Id = Db.Insert("Documents", r);
                    new AuditService(Db).Log(_s.User, "create", "Document", d.Id,
                        d.DocType + " #" + d.DocNo);
                }
                else
                {
                    // The Status filter makes the update fail if the row stopped being a draft
                    // after the earlier check.
                    if (Db.Update("Documents", r, "Id=? AND Status=?", d.Id, DocStatus.Draft) != 1)
                        throw new BusinessException(Localization.L.T("err.notDraft"));
                    // Lines are deleted and reinserted rather than diffed. Each line therefore
                    // gets a new database id, which is why KeepIdentityOnFailure snapshots the
                    // line ids.
                    Db.Execute("DELETE FROM DocLines WHERE DocumentId=?", d.Id);
                    new AuditService(Db).Log(_s.User, "update", "Document", d.Id,
                        d.DocType + " #" + d.DocNo);
                }
                // VatBase and VatBox are written only for journal lines.
                foreach (var l in d.Lines)
                    l.Id = InsertLine(d.Id, l, d.DocType == DocTypes.Journal);
                // Payment parts are always cleared and are stored only for mixed mode. Switching a
                // draft away from mixed therefore drops its old parts.
                Db.Execute("DELETE FROM DocPayments WHERE DocumentId=?", d.Id);
                if (d.PayMode == PayMode.Mixed)
                    foreach (var p in d.Payments)
                        Db.Insert("DocPayments", new Row()
                            .Set("DocumentId", d.Id).Set("PayMode", p.PayMode)
                            .Set("CashBankId", p.CashBankId).Set("Amount", Money.R2(p.Amount)));
                // Advances are rewritten the same way, and a null Advances list counts as empty.
                Db.Execute("DELETE FROM DocAdvances WHERE DocumentId=?", d.Id);
                foreach (var a in d.Advances ?? new List<DocAdvance>())
                    Db.Insert("DocAdvances", new Row()
                        .Set("DocumentId", d.Id).Set("AdvanceDocId", a.AdvanceDocId)
                        .Set("TaxCategory", a.TaxCategory).Set("VatRate", a.VatRate)
                        .Set("NetAmount", a.NetAmount).Set("VatAmount", a.VatAmount));
                return d.Id;
            }));
        }
        /// <summary>
        /// This needs CashBankId to have a value, because .Value throws otherwise. Boxes that are
        /// not cheque boxes pass without further checks.
        /// </summary>
        private void ValidateChequeBox(Document d, bool forPosting)
        {
            string kind = Convert.ToString(Db.Scalar("SELECT Kind FROM CashBanks WHERE Id=?", d.CashBankId.Value));
            if (!CashBankKind.IsCheque(kind)) return;
            // A cheque box of kind "R" is allowed only on receipts, and one of kind "P" only on
            // payments.
            bool ok = (kind == "R" && d.DocType == DocTypes.Receipt)
                   || (kind == "P" && d.DocType == DocTypes.Payment);
            if (!ok)
                throw new BusinessException(Localization.L.T("err.chequeBoxWrongDoc"));
            // Drafts may leave the cheque number and due date blank, but posting requires both.
            if (forPosting && (string.IsNullOrWhiteSpace(d.ChequeNo) || !d.ChequeDue.HasValue))
                throw new BusinessException(Localization.L.T("err.chequeDetails"));
        }

        private int NextNumber(string docType)
        {
            // Negative draft serials are ignored by flooring the maximum at 0. If only drafts
            // exist (max -5) the next number is 1, and after 12 it is 13. It takes the same SQL
            // Server range locks as the negative allocation.
            return Math.Max(0, Db.ScalarInt(
                Db.IsSql ? "SELECT MAX(DocNo) FROM Documents WITH (UPDLOCK, HOLDLOCK) WHERE DocType=?"
                         : "SELECT MAX(DocNo) FROM Documents WHERE DocType=?", docType)) + 1;
        }

        /// <summary>Display form of a serial number. Negative serials belong to
        /// drafts that have never been posted: every draft is born that way, and
        /// a delete consumes none (honest, non-fiscal internal sequence).</summary>
        public static string NoText(int docNo)
        {
            // Zero and negative serials show as the draft status text instead of a number.
            return docNo <= 0 ? Localization.L.T("status.D")
                              : docNo.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>If the transaction fails, the in-memory document must not
        /// keep an id that nothing in the database honours (a later save would
        /// otherwise update a row that no longer exists). The in-memory serial
        /// and lines are reset too, so a retry allocates afresh instead of
        /// colliding on the same number or unique line key.</summary>
        private static T KeepIdentityOnFailure<T>(Document d, Func<T> work)
        {
            // This snapshot is taken before the work runs, so a failure restores the values from
            // before the save, including Id 0 for a new document.
            int id = d.Id, no = d.DocNo;
            string st = d.Status;
            var keys = d.Lines.Select(l => l.Id).ToList();
            try { return work(); }
            catch
            {
                d.Id = id; d.DocNo = no; d.Status = st;
                // Line ids are restored by position, only for indexes present in both the current
                // list and the snapshot.
                for (int i = 0; i < d.Lines.Count && i < keys.Count; i++) d.Lines[i].Id = keys[i];
                // The original exception is rethrown after restoring, so callers still see the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// The "N" format is 32 hex digits with no hyphens, and the first 16 of them form the key.
        /// </summary>
        public static string NewLineKey() { return Guid.NewGuid().ToString("N").Substring(0, 16); }
        /// <summary>
        /// Returns the new DocLines row id.
        /// </summary>
        private int InsertLine(int docId, DocLine l, bool vatFields)
        {
            return Db.Insert("DocLines", new Row()
                .Set("DocumentId", docId).Set("LineNum", l.LineNum)
                .Set("ItemId", Db.N(l.ItemId)).Set("UnitId", Db.N(l.UnitId))
                .Set("Factor", l.Factor).Set("Qty", l.Qty).Set("BaseQty", l.BaseQty)
                .Set("GrossPrice", l.GrossPrice).Set("UnitPrice", l.UnitPrice)
                .Set("DiscountAmt", l.DiscountAmt).Set("DiscountPct", l.DiscountPct)
                .Set("NetAmount", l.NetAmount).Set("VatRate", l.VatRate)
                .Set("VatAmount", l.VatAmount).Set("LineTotal", l.LineTotal)
                .Set("UnitCost", l.UnitCost).Set("CostAmount", l.CostAmount)
                .Set("AccountId", Db.N(l.AccountId)).Set("PartyId", Db.N(l.PartyId))
                .Set("Debit", l.Debit).Set("Credit", l.Credit)
                .Set("Description", l.Description ?? "")
                .Set("SourceLineId", Db.N(l.SourceLineId))
                .Set("CountedQty", l.CountedQty)
                .Set("PriceEntry", l.TotalEntered ? "T" : "")
                .Set("TaxCategory", l.TaxCategory ?? "")
                .Set("VatNonRecoverable", l.VatNonRecoverable)
                .Set("CostCenterId", Db.N(l.CostCenterId)).Set("ProjectId", Db.N(l.ProjectId)).Set("AllocRuleId", Db.N(l.AllocRuleId)).Set("AllocBasis", l.AllocBasis ?? "")
                .Set("BatchNo", (l.BatchNo ?? "").Trim())
                .Set("ExpiryDate", l.ExpiryDate.HasValue ? (object)l.ExpiryDate.Value.Date : DBNull.Value)
                .Set("LineKey", l.LineKey = string.IsNullOrEmpty(l.LineKey) ? DocumentService.NewLineKey() : l.LineKey)
                .Set("ParentKey", l.ParentKey ?? "").Set("KitchenNote", (l.KitchenNote ?? "").Trim())
                .Set("LineNote", Clip(l.LineNote, 255))
                .Set("VatBase", l.VatBase.HasValue && vatFields ? (object)l.VatBase.Value : DBNull.Value)
                .Set("VatBox", vatFields ? Db.N(l.VatBox) : DBNull.Value));
        }

        /// <summary>
        /// Loads the document first so the permission check, the draft check and the audit text use
        /// its stored type and serial.
        /// </summary>
        public void DeleteDraft(int id)
        {
            var d = Get(id);
            _s.Demand(Perm.DocCreate(d.DocType));
            if (d.Status != DocStatus.Draft) throw new BusinessException(Localization.L.T("err.notDraft"));
            EditionModules.EditionRegistry.CheckDraftOwner(Db, id, null, Caller);
            Db.InTransaction(() =>
            {
                if (d.DocType == DocTypes.Quote || d.DocType == DocTypes.SalesOrder
                    || d.DocType == DocTypes.PurchaseOrder)
                {
                    // For quotes and orders, the no-op update touches the row before counting
                    // conversions. Any document converted from it blocks the delete, whatever that
                    // document's status.
                    Db.Execute("UPDATE Documents SET ModifiedAt=ModifiedAt WHERE Id=?", id);
                    if (Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE ConvertedFromId=?", id) > 0)
                        throw new BusinessException(Localization.L.T("err.quoteConverted"));
                }
                // Child rows are removed before the header row.
                Db.Execute("DELETE FROM DocLines WHERE DocumentId=?", id);
                Db.Execute("DELETE FROM DocPayments WHERE DocumentId=?", id);
                Db.Execute("DELETE FROM DocAdvances WHERE DocumentId=?", id);
                // The delete is limited to Draft status, so a document posted in the meantime is
                // left alone and the transaction fails.
                if (Db.Execute("DELETE FROM Documents WHERE Id=? AND Status=?", id, DocStatus.Draft) != 1)
                    throw new BusinessException(Localization.L.T("err.notDraft"));
                EditionModules.EditionRegistry.OnDraftDeleted(Db, d);
                new AuditService(Db).Log(_s.User, "delete", "Document", id, d.DocType + " #" + d.DocNo);
            });
        }

        /// <summary>
        /// The type is read before saving. SaveDraft's own transaction runs inside this outer one
        /// together with Post.
        /// </summary>
        public int SaveAndPost(Document d)
        {
            var dt = d.Type;
            return KeepIdentityOnFailure(d, () => Db.InTransaction(() =>
            {
                int id = SaveDraft(d);
                if (dt.Posts)
                {
                    // These fields pass this document's analytics flag and confirmed
                    // evidence-duplicate flag to Post, keyed by id. The finally block clears them
                    // even when Post throws.
                    _carriesAnalyticsDocId = d.CarriesAnalytics ? id : 0;
                    _evidenceDupOkDocId = d.EvidenceDuplicateConfirmed ? id : 0;
                    try { Post(id); } finally { _carriesAnalyticsDocId = 0; _evidenceDupOkDocId = 0; }
                    // The stored DocNo is read back, so the caller holds the serial the row
                    // carries after posting.
                    d.DocNo = Db.ScalarInt("SELECT DocNo FROM Documents WHERE Id=?", id);
                }
                return id;
            }));
        }

        /// <summary>
        /// Returns the id of the first exemption reason code in the stored signed XML whose
        /// category matches cat. It returns null when the ZatcaDocs table is absent, when there is
        /// no row or the XML is empty, or when no code matches. Only the first returned row is
        /// examined.
        /// </summary>
        private string IssuedReason(int docId, string cat)
        {
            if (!Db.TableExists("ZatcaDocs")) return null;
            var xmlList = Db.Query("SELECT SignedXml FROM ZatcaDocs WHERE DocumentId=?",
                r => Db.S(r, "SignedXml"), docId);
            if (xmlList.Count == 0 || string.IsNullOrEmpty(xmlList[0])) return null;
            // The pattern captures the text between the opening and closing tags. It is trimmed
            // before lookup, and codes that Find does not know are skipped.
            foreach (Match m in Regex.Matches(xmlList[0], "<cbc:TaxExemptionReasonCode>([^<]+)</cbc:TaxExemptionReasonCode>"))
            {
                var code = Zatca.ZatcaVatex.Find(m.Groups[1].Value.Trim());
                if (code != null && code.Category == cat) return code.Id;
            }
            return null;
        }

        private void StampTaxReasons(Document d)
        {
            // Applies only to VAT-bearing sales, sales returns and "SD" documents.
            if (!d.Type.HasVat || (d.DocType != DocTypes.Sales && d.DocType != DocTypes.SalesReturn
                && d.DocType != "SD")) return;
            foreach (var cat in new[] { TaxCat.Zero, TaxCat.Exempt })
            {
                // A reason is stamped only for a category that at least one line uses.
                if (!d.Lines.Any(l => l.TaxCategory == cat)) continue;
                string code = cat == TaxCat.Zero ? d.ZeroReason : d.ExemptReason;
                // A reason missing on the document falls back to the company setting for that
                // category. If that is empty too, nothing is stamped.
                if (string.IsNullOrEmpty(code))
                    code = CompanyService.GetSetting(Db, Zatca.ZatcaVatex.SettingKey(cat), "");
                if (string.IsNullOrEmpty(code)) continue;
                var match = Zatca.ZatcaVatex.Find(code);
                // A code that is unknown or belongs to the other category is rejected, so a
                // zero-rated line cannot carry an exemption code.
                if (match == null || match.Category != cat)
                    throw new BusinessException(Localization.L.T("err.vatexCategory", code));
                // The column name comes from one of two fixed names, and the code itself is passed
                // as a parameter. The in-memory document is updated to match the row.
                Db.Execute("UPDATE Documents SET " + (cat == TaxCat.Zero ? "ZeroReason" : "ExemptReason") +
                    "=? WHERE Id=?", code, d.Id);
                if (cat == TaxCat.Zero) d.ZeroReason = code; else d.ExemptReason = code;
            }
        }
    }
}
