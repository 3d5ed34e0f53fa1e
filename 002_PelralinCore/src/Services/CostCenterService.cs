/*
 * Keeps a tree of cost centres and percentage allocation rules, and checks the centres and
 * projects a document names. List rebuilds the tree from a flat query on every call and derives
 * Level and IsGroup; Postable, DefaultId, Save, Check and CheckShares all judge leaves and
 * activity from that derived tree. Writes demand masters.edit, run inside one InTransaction call
 * and are audited, and DemandFree refuses changes that would strand drafts, active assets or
 * active rules on a centre. AllocateLine splits one journal line into per-centre lines, and
 * ApplyRule feeds it a saved rule's shares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>Cost centres (a tree; only leaves take postings) and their allocation rules.</summary>
    public sealed class CostCenterService
    {
        /// <summary>
        /// The session supplies the database, the permission checks and the user written to the
        /// audit log.
        /// </summary>
        readonly Session _s;
        Db Db { get { return _s.Db; } }

        public CostCenterService(Session s) { _s = s; }

        static CostCenter Map(System.Data.IDataRecord r)
        {
            return new CostCenter
            {
                Id = Db.I(r, "Id"), Code = Db.S(r, "Code"), NameAr = Db.S(r, "NameAr"), NameEn = Db.S(r, "NameEn"),
                Notes = Db.S(r, "Notes"), ParentId = Db.NI(r, "ParentId"), IsDefault = Db.B(r, "IsDefault"), IsActive = Db.B(r, "IsActive")
            };
        }

        /// <summary>All centres in tree order (each parent before its children, by code), with Level and IsGroup set.</summary>
        public List<CostCenter> List(bool activeOnly = false)
        {
            // Ordering by code here is what keeps siblings in code order, since Walk filters the
            // list without re-sorting it.
            var all = Db.Query<CostCenter>("SELECT * FROM CostCenters ORDER BY Code", Map, new object[0]);
            var ids = new HashSet<int>(all.Select(c => c.Id));
            var r = new List<CostCenter>();
            // A centre whose parent is gone is shown at the top level.
            Walk(all, delegate(CostCenter c) { return c.ParentId == null || !ids.Contains(c.ParentId.Value); }, 1, r);
            // Inactive centres are removed only after the walk, so an active child of an inactive
            // parent keeps its level, and IsGroup still counts inactive children.
            return activeOnly ? r.FindAll(c => c.IsActive) : r;
        }

        /// <summary>
        /// Depth-first: each centre matched by under is added, then its children at level + 1 right
        /// after it, so each parent precedes its subtree; IsGroup is true when any centre, active
        /// or not, names it as parent.
        /// </summary>
        static void Walk(List<CostCenter> all, Predicate<CostCenter> under, int level, List<CostCenter> into)
        {
            foreach (var c in all.FindAll(under))
            {
                c.Level = level;
                c.IsGroup = all.Exists(x => x.ParentId == c.Id);
                into.Add(c);
                int id = c.Id;
                Walk(all, delegate(CostCenter x) { return x.ParentId == id; }, level + 1, into);
            }
        }

        /// <summary>Active leaf centres: the ones a posting may carry.</summary>
        public List<CostCenter> Postable() { return List(true).FindAll(c => !c.IsGroup); }

        /// <summary>The centre and all its sub-centres.</summary>
        public HashSet<int> Subtree(int id)
        {
            // Passes over all centres repeat until one adds nothing, so descendants are found
            // whatever the row order; HashSet.Add returns false for known ids, which ends the
            // loop. Example: rows 9 (parent 7) before 7 (parent 5) make the first pass add 7 and
            // the second add 9.
            var all = Db.Query<CostCenter>("SELECT * FROM CostCenters", Map, new object[0]);
            var r = new HashSet<int> { id };
            for (bool more = true; more; )
            {
                more = false;
                foreach (var c in all)
                    if (c.ParentId.HasValue && r.Contains(c.ParentId.Value) && r.Add(c.Id)) more = true;
            }
            return r;
        }

        /// <summary>The default centre for new documents, when it is still postable.</summary>
        public int? DefaultId()
        {
            // Going through Postable means a default that has since become a group or inactive
            // yields null.
            var c = Postable().Find(x => x.IsDefault);
            return c == null ? (int?)null : c.Id;
        }

        public int Save(CostCenter c)
        {
            _s.Demand("masters.edit");
            if (String.IsNullOrWhiteSpace(c.NameAr)) throw new BusinessException(L.T("err.required", L.T("lbl.nameAr")));
            // A blank code becomes one more than the highest Id; the duplicate check below still
            // applies to it.
            if (String.IsNullOrWhiteSpace(c.Code)) c.Code = (Db.ScalarInt("SELECT MAX(Id) FROM CostCenters", new object[0]) + 1).ToString();
            c.Code = c.Code.Trim();
            if (Db.ScalarInt("SELECT COUNT(*) FROM CostCenters WHERE Code=? AND Id<>?", c.Code, c.Id) > 0)
                throw new BusinessException(L.T("err.duplicateCode", c.Code));
            // Existence and IsGroup come from the stored rows, not from the incoming object.
            var all = List(false);
            var old = all.Find(x => x.Id == c.Id);
            if (c.ParentId != null)
            {
                var p = all.Find(x => x.Id == c.ParentId.Value);
                if (p == null) throw new BusinessException(L.T("err.ccParent"));
                // Putting a centre under itself or one of its descendants would make a loop; a new
                // centre (Id 0) has no subtree to check.
                if (c.Id != 0 && Subtree(c.Id).Contains(p.Id)) throw new BusinessException(L.T("err.ccCycle"));
                // The parent becomes a group: nothing may still be waiting to post on it.
                if (!p.IsGroup) DemandFree(p.Id);
            }
            // A new centre is never a group; an existing one is judged by the stored tree.
            bool group = old != null && old.IsGroup;
            // The default must be active and a leaf, the same test DefaultId applies through
            // Postable.
            if (c.IsDefault && (!c.IsActive || group)) throw new BusinessException(L.T("err.ccDefault"));
            // Only a switch from active to inactive is guarded; an already inactive centre may be
            // re-saved freely.
            if (old != null && old.IsActive && !c.IsActive) DemandFree(c.Id);
            Row row = new Row().Set("Code", c.Code).Set("NameAr", c.NameAr.Trim()).Set("NameEn", (c.NameEn ?? "").Trim())
                               .Set("ParentId", Db.N(c.ParentId)).Set("IsDefault", c.IsDefault).Set("IsActive", c.IsActive)
                               .Set("Notes", (c.Notes ?? "").Trim());
            return Db.InTransaction(delegate()
            {
                // Insert writes the new Id back onto c, so the default reset below and the caller
                // see it.
                if (c.Id == 0) { c.Id = Db.Insert("CostCenters", row); new AuditService(Db).Log(_s.User, "create", "CostCenters", c.Id, c.Code + " " + c.NameAr); }
                else { Db.Update("CostCenters", row, "Id=?", c.Id); new AuditService(Db).Log(_s.User, "update", "CostCenters", c.Id, c.Code + " " + c.NameAr + (c.IsActive ? "" : " (stopped)")); }
                // Only one default centre.
                if (c.IsDefault) Db.Execute("UPDATE CostCenters SET IsDefault=? WHERE Id<>?", false, c.Id);
                return c.Id;
            });
        }

        /// <summary>Refuses when drafts, active fixed assets or active allocation rules still use the centre.</summary>
        void DemandFree(int id)
        {
            // Drafts count whether the centre sits on the document header or on any line; posted
            // documents are not counted.
            int d = Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE Status=? AND CostCenterId=?", DocStatus.Draft, id)
                  + Db.ScalarInt("SELECT COUNT(*) FROM DocLines l INNER JOIN Documents d ON d.Id=l.DocumentId "
                               + "WHERE d.Status=? AND l.CostCenterId=?", DocStatus.Draft, id);
            if (d > 0) throw new BusinessException(L.T("err.ccDrafts", d));
            // Only assets still active and not yet disposed hold the centre; inactive allocation
            // rules do not either.
            if (Db.ScalarInt("SELECT COUNT(*) FROM FixedAssets WHERE CostCenterId=? AND IsActive=? AND DisposedOn IS NULL", id, true) > 0)
                throw new BusinessException(L.T("err.ccAssets"));
            if (Db.ScalarInt("SELECT COUNT(*) FROM CostAllocRuleLines l INNER JOIN CostAllocRules r ON r.Id=l.RuleId "
                           + "WHERE l.CostCenterId=? AND r.IsActive=?", id, true) > 0)
                throw new BusinessException(L.T("err.ccRules"));
        }

        public void Delete(int id)
        {
            _s.Demand("masters.edit");
            // Children must be deleted or moved first, so deletion works from the leaves up.
            if (Db.ScalarInt("SELECT COUNT(*) FROM CostCenters WHERE ParentId=?", id) > 0) throw new BusinessException(L.T("err.ccHasChildren"));
            DocTemplateService.DemandUnused(Db, "CostCenterId", id);
            // Unlike deactivation, any reference at all blocks deletion, posted or draft, active
            // or not.
            if (Db.ScalarInt("SELECT COUNT(*) FROM JournalEntries WHERE CostCenterId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE CostCenterId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM DocLines WHERE CostCenterId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM CostAllocRuleLines WHERE CostCenterId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM FixedAssets WHERE CostCenterId=?", id) > 0)
                throw new BusinessException(L.T("err.ccUsed"));
            Db.InTransaction(delegate()
            {
                Db.Execute("DELETE FROM CostCenters WHERE Id=?", id);
                new AuditService(Db).Log(_s.User, "delete", "CostCenters", id, null);
            });
        }

        /// <summary>Draft save: every centre the document names must still exist.</summary>
        public void CheckExists(Document d) { Check(d, false); }

        /// <summary>Posting: every centre must be active and a leaf; every project active.</summary>
        public void CheckDocument(Document d)
        {
            Check(d, true);
            // Any project on a line or on the header must be in the active list.
            var live = new HashSet<int>(new ProjectService(_s).List(true).ConvertAll(p => p.Id));
            foreach (int? pj in d.Lines.Select(l => l.ProjectId).Concat(new[] { d.ProjectId }))
                if (pj.HasValue && !live.Contains(pj.Value)) throw new BusinessException(L.T("err.projectInactive"));
        }

        void Check(Document d, bool posting)
        {
            var all = List(false).ToDictionary(c => c.Id);
            foreach (int? id in d.Lines.Select(l => l.CostCenterId).Concat(new[] { d.CostCenterId }))
            {
                if (!id.HasValue) continue;
                CostCenter c;
                // A null id means no centre and passes; for a draft only existence matters, for
                // posting the centre must also be active and not a group.
                if (!all.TryGetValue(id.Value, out c) || (posting && !c.IsActive)) throw new BusinessException(L.T("err.costCenterInactive"));
                if (posting && c.IsGroup) throw new BusinessException(L.T("err.ccGroup", c.Name(L.Arabic)));
            }
        }

        // ---- allocation rules ----

        static AllocRule MapRule(System.Data.IDataRecord r)
        {
            return new AllocRule
            {
                Id = Db.I(r, "Id"), Code = Db.S(r, "Code"), NameAr = Db.S(r, "NameAr"), NameEn = Db.S(r, "NameEn"),
                IsActive = Db.B(r, "IsActive"), Notes = Db.S(r, "Notes")
            };
        }

        public List<AllocRule> Rules(bool activeOnly)
        {
            var rules = Db.Query<AllocRule>("SELECT * FROM CostAllocRules" + (activeOnly ? " WHERE IsActive=?" : "") + " ORDER BY Code",
                MapRule, activeOnly ? new object[] { true } : new object[0]);
            var byId = rules.ToDictionary(r => r.Id);
            // One query reads the shares of every rule, ordered by LineNum so each rule keeps its
            // saved order.
            var lines = Db.Query<KeyValuePair<int, AllocShare>>("SELECT RuleId, CostCenterId, Pct FROM CostAllocRuleLines ORDER BY RuleId, LineNum",
                delegate(System.Data.IDataRecord r) { return new KeyValuePair<int, AllocShare>(Db.I(r, "RuleId"), new AllocShare(Db.I(r, "CostCenterId"), Db.D(r, "Pct"), false)); },
                new object[0]);
            // Shares of rules left out by the active filter are skipped.
            foreach (var x in lines) if (byId.ContainsKey(x.Key)) byId[x.Key].Lines.Add(x.Value);
            return rules;
        }

        public AllocRule GetRule(int id)
        {
            var a = Db.Query<AllocRule>("SELECT * FROM CostAllocRules WHERE Id=?", MapRule, id);
            if (a.Count == 0) return null;
            a[0].Lines = Db.Query<AllocShare>("SELECT CostCenterId, Pct FROM CostAllocRuleLines WHERE RuleId=? ORDER BY LineNum",
                delegate(System.Data.IDataRecord r) { return new AllocShare(Db.I(r, "CostCenterId"), Db.D(r, "Pct"), false); }, id);
            return a[0];
        }

        public void SaveRule(AllocRule r)
        {
            _s.Demand("masters.edit");
            if (String.IsNullOrWhiteSpace(r.NameAr)) throw new BusinessException(L.T("err.required", L.T("lbl.nameAr")));
            if (String.IsNullOrWhiteSpace(r.Code)) r.Code = (Db.ScalarInt("SELECT MAX(Id) FROM CostAllocRules", new object[0]) + 1).ToString();
            r.Code = r.Code.Trim();
            if (Db.ScalarInt("SELECT COUNT(*) FROM CostAllocRules WHERE Code=? AND Id<>?", r.Code, r.Id) > 0)
                throw new BusinessException(L.T("err.duplicateCode", r.Code));
            // A saved rule always holds percentages, so shares are checked against 100 and the
            // amount argument is unused.
            CheckShares(r.Lines, false, 0);
            Row row = new Row().Set("Code", r.Code).Set("NameAr", r.NameAr.Trim()).Set("NameEn", (r.NameEn ?? "").Trim())
                               .Set("IsActive", r.IsActive).Set("Notes", (r.Notes ?? "").Trim());
            Db.InTransaction(delegate()
            {
                if (r.Id == 0) { r.Id = Db.Insert("CostAllocRules", row); new AuditService(Db).Log(_s.User, "create", "CostAllocRules", r.Id, r.Code + " " + r.NameAr); }
                else { Db.Update("CostAllocRules", row, "Id=?", r.Id); new AuditService(Db).Log(_s.User, "update", "CostAllocRules", r.Id, r.Code + " " + r.NameAr); }
                // Shares are replaced wholesale and renumbered from 1 in list order, within the
                // same transaction as the rule row.
                Db.Execute("DELETE FROM CostAllocRuleLines WHERE RuleId=?", r.Id);
                int n = 0;
                foreach (var x in r.Lines)
                    Db.Insert("CostAllocRuleLines", new Row().Set("RuleId", r.Id).Set("LineNum", ++n).Set("CostCenterId", x.CostCenterId).Set("Pct", x.Pct));
            });
        }

        public void DeleteRule(int id)
        {
            _s.Demand("masters.edit");
            Db.InTransaction(delegate()
            {
                Db.Execute("DELETE FROM CostAllocRuleLines WHERE RuleId=?", id);
                Db.Execute("DELETE FROM CostAllocRules WHERE Id=?", id);
                new AuditService(Db).Log(_s.User, "delete", "CostAllocRules", id, null);
            });
        }

        /// <summary>Shares must name two or more distinct postable centres and total 100 % (or the line amount).</summary>
        void CheckShares(List<AllocShare> shares, bool amounts, decimal amount)
        {
            if (shares.Count < 2) throw new BusinessException(L.T("err.allocTwo"));
            if (shares.Select(x => x.CostCenterId).Distinct().Count() != shares.Count) throw new BusinessException(L.T("err.allocDuplicate"));
            var all = List(false).ToDictionary(c => c.Id);
            foreach (var x in shares)
            {
                CostCenter c;
                // A missing centre gets the same refusal as an inactive one.
                if (!all.TryGetValue(x.CostCenterId, out c) || !c.IsActive) throw new BusinessException(L.T("err.costCenterInactive"));
                if (c.IsGroup) throw new BusinessException(L.T("err.ccGroup", c.Name(L.Arabic)));
            }
            if (amounts)
            {
                // In amount mode each share must be positive and already at two decimals, and the
                // sum must equal the line amount exactly, e.g. 60.00 + 40.00 for 100.00.
                if (shares.Exists(x => x.Amount <= 0 || x.Amount != Money.R2(x.Amount))) throw new BusinessException(L.T("err.allocAmount"));
                decimal t = shares.Sum(x => x.Amount);
                if (t != amount) throw new BusinessException(L.T("err.allocTotal", Money.F(t), Money.F(amount)));
            }
            else
            {
                // In percentage mode the sum must be exactly 100 with no zero or negative share;
                // the message shows the actual total to four decimals.
                decimal t = shares.Sum(x => x.Pct);
                if (t != 100 || shares.Exists(x => x.Pct <= 0))
                    throw new BusinessException(L.T("err.allocPct", t.ToString("0.####", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>Splits the line over a saved rule's centres (basis P), keeping the link to the rule.</summary>
        public List<DocLine> ApplyRule(DocLine l, int ruleId)
        {
            var r = GetRule(ruleId);
            // A missing rule and an inactive one get the same refusal.
            if (r == null || !r.IsActive) throw new BusinessException(L.T("err.allocRuleInactive"));
            var res = AllocateLine(l, r.Lines, "P", null);
            // AllocateLine clears AllocRuleId on every part, so the link is restored here.
            foreach (var x in res) x.AllocRuleId = ruleId;
            return res;
        }

        /// <summary>Splits one debit or credit line into one line per share. mode: P rule, M typed percentages,
        /// A typed amounts. Percentage parts are rounded to 2 dp; the last part takes the remainder.</summary>
        public List<DocLine> AllocateLine(DocLine l, List<AllocShare> shares, string mode, string note)
        {
            // Exactly one side must be non-zero; a line with both or neither is refused.
            if ((l.Debit != 0) == (l.Credit != 0)) throw new BusinessException(L.T("err.allocLine"));
            decimal amount = l.Debit != 0 ? l.Debit : l.Credit;
            // The amount must be positive with at most two decimals, so a negative debit is
            // refused too.
            if (amount <= 0 || amount != Money.R2(amount)) throw new BusinessException(L.T("err.allocAmount"));
            bool amounts = mode == "A";
            CheckShares(shares, amounts, amount);
            var res = new List<DocLine>();
            decimal left = amount;
            for (int i = 0; i < shares.Count; i++)
            {
                // Percentage parts but the last are rounded and the last takes what is left, so
                // parts always sum to the amount: 100.00 at 33.33/33.33/33.34 % gives 33.33,
                // 33.33, 33.34. Typed amounts are used as they are.
                decimal part = amounts ? shares[i].Amount : i == shares.Count - 1 ? left : Money.R2(amount * shares[i].Pct / 100);
                left -= part;
                // Rounding can leave the last part at zero: 0.02 split 99 %/1 % gives 0.02 first
                // and nothing left, so it is refused.
                if (part <= 0) throw new BusinessException(L.T("err.allocTooSmall"));
                var n = l.CopyForCheck();
                // Each part is a new line (Id 0) on its own centre, on the same side as the
                // source; the rule link is set again only by ApplyRule.
                n.Id = 0; n.CostCenterId = shares[i].CostCenterId; n.AllocBasis = mode; n.AllocRuleId = null;
                n.Debit = l.Debit != 0 ? part : 0; n.Credit = l.Credit != 0 ? part : 0;
                if (note != null) n.Description = note;
                res.Add(n);
            }
            return res;
        }
    }
}
