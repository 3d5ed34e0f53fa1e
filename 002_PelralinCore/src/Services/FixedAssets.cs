using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    public sealed class FixedAsset
    {
        public int Id;
        public string Code;
        public string NameAr;
        public string NameEn;
        /// <summary>Localised display name: English when selected and filled, otherwise Arabic.</summary>
        public string Name(bool ar)
        {
            // An empty English name falls back to Arabic even when English is requested.
            return !ar && !string.IsNullOrEmpty(NameEn) ? NameEn : NameAr;
        }
        public int AssetAccountId;          // PPE account, debit at cost
        public int AccumAccountId;          // accumulated depreciation, credit
        public int ExpenseAccountId;        // depreciation expense, debit on a run
        public DateTime StartDate = DateTime.Today;
        public int LifeMonths = 60;
        public decimal Cost;
        public decimal Salvage;
        public bool IsActive = true;
        public DateTime? DisposedOn;
        public int? DisposalDocId;          // the disposal journal, for traceability
        public int? CostCenterId;
        public string Notes;
    }

    /// <summary>Fixed assets and the register behind the balance-sheet PPE lines.
    /// A line names its three accounts once; every monthly run writes one posted
    /// journal and records each asset's charge for that month-end, so running the
    /// same month again only charges what is still due.</summary>
    public sealed class FixedAssetService
    {
        private readonly Session _s;
        public FixedAssetService(Session s) { _s = s; }

        private Db Db { get { return _s.Db; } }

        private static FixedAsset Map(System.Data.IDataRecord r)
        {
            return new FixedAsset
            {
                Id = Db.I(r, "Id"), Code = Db.S(r, "Code"), NameAr = Db.S(r, "NameAr"),
                NameEn = Db.S(r, "NameEn"),
                AssetAccountId = Db.I(r, "AssetAccountId"), AccumAccountId = Db.I(r, "AccumAccountId"),
                ExpenseAccountId = Db.I(r, "ExpenseAccountId"), Cost = Db.D(r, "Cost"), Salvage = Db.D(r, "Salvage"),
                StartDate = Db.T(r, "StartDate"), LifeMonths = Db.I(r, "LifeMonths"),
                DisposedOn = Db.NT(r, "DisposedOn"), DisposalDocId = Db.NI(r, "DisposalDocId"),
                CostCenterId = Db.NI(r, "CostCenterId"), IsActive = Db.B(r, "IsActive"), Notes = Db.S(r, "Notes")
            };
        }

        public List<FixedAsset> List()
        {
            return Db.Query("SELECT * FROM FixedAssets ORDER BY Code", Map);
        }

        public FixedAsset Get(int id)
        {
            var l = Db.Query("SELECT * FROM FixedAssets WHERE Id=?", Map, id);
            return l.Count == 0 ? null : l[0];
        }

        public decimal Accumulated(int assetId, DateTime? upTo = null)
        {
            if (upTo == null)
                return Db.ScalarDec("SELECT SUM(Amount) FROM AssetDepreciation WHERE AssetId=?", assetId);
            return Db.ScalarDec("SELECT SUM(Amount) FROM AssetDepreciation WHERE AssetId=? AND PeriodEnd<=?", assetId, upTo.Value.Date);
        }

        /// <summary>Straight-line amount due at a period end: (cost - salvage) split over the life,
        /// counting whole months from the start month, capped at the depreciable total.</summary>
        public static decimal Planned(FixedAsset a, DateTime periodEnd)
        {
            // Months are counted inclusively from the start month, so an asset started on 15 March
            // and charged at 31 March counts 1 month, and at 31 May counts 3. The day within the
            // month is ignored.
            int months = (periodEnd.Year * 12 + periodEnd.Month) - (a.StartDate.Year * 12 + a.StartDate.Month) + 1;
            if (months <= 0 || a.LifeMonths <= 0) return 0;
            decimal depreciable = a.Cost - a.Salvage;
            // Once the life is reached, the whole depreciable amount is due, so the final month
            // takes any rounding remainder.
            if (months >= a.LifeMonths) return depreciable;
            // Rounding is applied to the cumulative figure, not to each monthly charge, so
            // rounding differences never build up. With cost 1000, salvage 0 and a 3-month life,
            // the plan reads 333.33, 666.67, 1000.
            return Money.R2(depreciable * months / a.LifeMonths);
        }

        /// <summary>Code optional, generated; accounts must be real postable ledger lines
        /// of the right nature. An amount, life, start date or account that would change
        /// history is refused once depreciation has been posted against the line.</summary>
        public int Save(FixedAsset a)
        {
            _s.Demand("accounts.edit");
            if (string.IsNullOrWhiteSpace(a.NameAr))
                throw new BusinessException(L.T("err.required", L.T("lbl.nameAr")));

            // A generated code is MAX(Id)+1 read outside the transaction. The duplicate check
            // below still applies to it.
            if (string.IsNullOrWhiteSpace(a.Code)) a.Code = (Db.ScalarInt("SELECT MAX(Id) FROM FixedAssets") + 1).ToString();
            
            if (Db.ScalarInt("SELECT COUNT(*) FROM FixedAssets WHERE Code=? AND Id<>?", a.Code.Trim(), a.Id) > 0)
                throw new BusinessException(L.T("err.duplicateCode", a.Code));
            // Salvage must stay below cost, so the depreciable amount is always positive.
            if (a.Cost <= 0 || a.Salvage < 0 || a.Salvage >= a.Cost)
                throw new BusinessException(L.T("err.assetAmounts"));
            if (a.LifeMonths <= 0 || a.LifeMonths > 1200)
                throw new BusinessException(L.T("err.assetLife"));
            CheckAccount(a.AssetAccountId, "A");
            CheckAccount(a.AccumAccountId, "A");
            CheckAccount(a.ExpenseAccountId, "X");
            // The asset and accumulated accounts are both asset-nature accounts. They must differ,
            // or depreciation and disposal would post against themselves.
            if (a.AssetAccountId == a.AccumAccountId)
                throw new BusinessException(L.T("err.assetAccounts"));

            if (a.Id != 0)
            {
                var old = Get(a.Id);
                // Any history-changing field is frozen once any depreciation is recorded. Editing
                // it would make the recorded amounts disagree with Planned. The expense account
                // and the name can still change.
                if (Accumulated(a.Id) != 0 && (old.Cost != a.Cost || old.Salvage != a.Salvage
                    || old.LifeMonths != a.LifeMonths || old.StartDate.Date != a.StartDate.Date
                    || old.AccumAccountId != a.AccumAccountId || old.AssetAccountId != a.AssetAccountId))
                    throw new BusinessException(L.T("err.assetHasDepreciation"));
            }

            var row = new Row().Set("Code", a.Code.Trim()).Set("NameAr", a.NameAr.Trim()).Set("NameEn", a.NameEn ?? "")
                .Set("AssetAccountId", a.AssetAccountId).Set("AccumAccountId", a.AccumAccountId)
                .Set("ExpenseAccountId", a.ExpenseAccountId).Set("Cost", a.Cost).Set("Salvage", a.Salvage)
                .Set("StartDate", a.StartDate.Date).Set("LifeMonths", a.LifeMonths)
                .Set("CostCenterId", Db.N(a.CostCenterId))
                .Set("IsActive", a.IsActive).Set("Notes", a.Notes ?? "");
            return Db.InTransaction(delegate
            {
                if (a.Id == 0)
                {
                    a.Id = Db.Insert("FixedAssets", row);
                    new AuditService(Db).Log(_s.User, "create", "FixedAsset", a.Id, a.Code);
                }
                else
                {
                    Db.Update("FixedAssets", row, "Id=?", a.Id);
                    new AuditService(Db).Log(_s.User, "update", "FixedAsset", a.Id, a.Code);
                }
                return a.Id;
            });
        }

        /// <summary>
        /// An account is accepted only if it exists, is not a group and has exactly the requested
        /// nature code.
        /// </summary>
        private void CheckAccount(int id, string nature)
        {
            var rows = Db.Query("SELECT Nature, IsGroup FROM Accounts WHERE Id=?",
                r => new { N = Db.S(r, "Nature"), G = Db.B(r, "IsGroup") }, id);
            if (rows.Count == 0 || rows[0].G || rows[0].N != nature)
                throw new BusinessException(L.T("err.assetAccounts"));
        }

        /// <summary>Posts one straight-line journal for the month ending at
        /// <paramref name="periodEnd"/> covering every active, undisposed asset in
        /// service by then and not already charged. Returns the journal id, or 0 when
        /// nothing is due.</summary>
        public int Depreciate(DateTime periodEnd)
        {
            var due = new List<KeyValuePair<FixedAsset, decimal>>();
            // An asset disposed on the period end itself is left out, because disposal takes
            // effect from its own date.
            foreach (var a in List().Where(delegate(FixedAsset x)
                     { return x.IsActive && (x.DisposedOn == null || x.DisposedOn.Value.Date > periodEnd.Date)
                         && x.StartDate.Date <= periodEnd.Date; }))
            {
                // Only what the plan has reached and the ledger does not yet hold.
                decimal amount = Planned(a, periodEnd) - Accumulated(a.Id);
                // A zero or negative difference is dropped. Over-depreciation is never reversed
                // here.
                if (amount > 0) due.Add(new KeyValuePair<FixedAsset, decimal>(a, amount));
            }
            if (due.Count == 0) return 0;

            var docs = new DocumentService(_s);
            var jv = docs.NewDraft("JV");
            jv.CostCenterId = null;
            jv.DocDate = periodEnd.Date;
            jv.Notes = L.T("lbl.depreciationRun") + " " + periodEnd.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
            foreach (var kv in due)
            {
                string note = L.T("lbl.depreciationOf") + " " + kv.Key.Code + " " + kv.Key.Name(L.Arabic);
                jv.Lines.Add(new DocLine { AccountId = kv.Key.ExpenseAccountId, Debit = kv.Value,
                    Description = note, CostCenterId = kv.Key.CostCenterId });
                jv.Lines.Add(new DocLine { AccountId = kv.Key.AccumAccountId, Credit = kv.Value, Description = note });
            }
            // The journal and the per-asset records are written in one transaction. If one is
            // written without the other, the next run's difference would be wrong.
            return Db.InTransaction(delegate
            {
                int id = docs.SaveAndPost(jv);
                foreach (var kv in due)
                    Db.Insert("AssetDepreciation", new Row().Set("AssetId", kv.Key.Id).Set("PeriodEnd", periodEnd.Date)
                        .Set("Amount", kv.Value).Set("DocumentId", id));
                new AuditService(Db).Log(_s.User, "depreciate", "FixedAsset", null, periodEnd.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " JV #" + jv.DocNo);
                return id;
            });
        }

        /// <summary>Removes the asset from the books: its accumulated depreciation and
        /// its cost are taken off, the proceeds come into the chosen cash or bank account,
        /// and the difference is gain or loss. All one posted entry.</summary>
        public int Dispose(int assetId, DateTime date, decimal proceeds, int? cashBankId, int resultAccountId)
        {
            var a = Get(assetId);
            if (a == null || a.DisposedOn != null) throw new BusinessException(L.T("err.assetDisposed"));
            if (proceeds < 0 || (proceeds > 0 && cashBankId == null))
                throw new BusinessException(L.T("err.assetAmounts"));
            // Accumulated is taken in full regardless of the disposal date. Runs after the
            // disposal date are not reversed.
            decimal accum = Accumulated(a.Id);
            // A positive result is a gain and a negative one is a loss. For example, cost 1000,
            // accumulated 600 and proceeds 300 give -100, a 100 loss.
            decimal result = proceeds + accum - a.Cost;

            var docs = new DocumentService(_s);
            var jv = docs.NewDraft("JV");
            jv.DocDate = date.Date;
            jv.Notes = L.T("lbl.assetDisposal") + " " + a.Code + " " + a.Name(L.Arabic);
            jv.CostCenterId = a.CostCenterId;
            // The lines balance as accum + proceeds + loss = cost + gain. Zero amounts are skipped
            // so no empty lines are posted.
            if (accum > 0) jv.Lines.Add(new DocLine { AccountId = a.AccumAccountId, Debit = accum });
            if (proceeds > 0) jv.Lines.Add(new DocLine { AccountId = Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", cashBankId.Value), Debit = proceeds });
            if (result < 0) jv.Lines.Add(new DocLine { AccountId = resultAccountId, Debit = -result });
            jv.Lines.Add(new DocLine { AccountId = a.AssetAccountId, Credit = a.Cost });
            if (result > 0) jv.Lines.Add(new DocLine { AccountId = resultAccountId, Credit = result });

            return Db.InTransaction(delegate
            {
                int id = docs.SaveAndPost(jv);
                // The conditional update only succeeds if the asset is still undisposed. Two
                // concurrent disposals cannot both commit, because the losing one rolls back its
                // journal.
                if (Db.Execute("UPDATE FixedAssets SET DisposedOn=?, DisposalDocId=? WHERE Id=? AND DisposedOn IS NULL",
                        date.Date, id, a.Id) != 1)
                    throw new BusinessException(L.T("err.assetDisposed"));
                new AuditService(Db).Log(_s.User, "dispose", "FixedAsset", a.Id, a.Code + " JV #" + jv.DocNo);
                return id;
            });
        }

        /// <summary>A cancelled journal takes its per-asset depreciation records with it,
        /// and re-opens the line if it was disposed through that entry.</summary>
        internal static void OnJournalCancelled(Db db, int documentId)
        {
            // The table may not exist, so the call is a no-op on databases without the asset
            // register.
            if (!db.TableExists("AssetDepreciation")) return;
            // Removing these records makes the month due again on the next Depreciate run.
            db.Execute("DELETE FROM AssetDepreciation WHERE DocumentId=?", documentId);
            // Only an asset disposed by this exact journal is reopened.
            db.Execute("UPDATE FixedAssets SET DisposedOn=NULL, DisposalDocId=NULL WHERE DisposalDocId=?", documentId);
        }

        /// <summary>Book value at a date per line: cost, accumulated, net.</summary>
        public ReportResult Schedule(DateTime asOf)
        {
            _s.Demand("reports.financial");
            var r = new ReportResult { Title = L.T("rpt.assetSchedule"), Subtitle = L.T("lbl.asOf") + " " + asOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) };
            r.Col(L.T("col.code"), ColKind.Text, 0.8f).Col(L.T("col.name"), ColKind.Text, 2.5f).Col(L.T("lbl.startDate"), ColKind.Date, 1f)
             .Col(L.T("lbl.assetCost"), ColKind.Money, 1.1f).Col(L.T("lbl.accumDep"), ColKind.Money, 1.1f).Col(L.T("lbl.bookValue"), ColKind.Money, 1.1f);
            decimal tc = 0, ta = 0;
            // Disposed assets drop out from their disposal date, matching the filter in
            // Depreciate.
            foreach (var a in List().Where(delegate(FixedAsset x)
                     { return x.StartDate.Date <= asOf.Date && (x.DisposedOn == null || x.DisposedOn.Value.Date > asOf.Date); }))
            {
                // Only records with a period end on or before the date count, so a report for a
                // past date ignores later runs.
                decimal accum = Accumulated(a.Id, asOf);
                r.Add(RowLink.ToAccount(a.AssetAccountId), a.Code, a.Name(L.Arabic), a.StartDate, a.Cost, accum, a.Cost - accum);
                tc += a.Cost;
                ta += accum;
            }
            r.Totals = new object[] { null, L.T("lbl.total"), null, tc, ta, tc - ta };
            return r;
        }
    }
}
