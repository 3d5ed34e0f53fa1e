using System;
using System.Collections.Generic;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
namespace Pelralin.Core.Services {
    // Document templates (قوالب سندات): a saved snapshot of a document's account/amount lines, so that common entries
    // don't have to be keyed again each time. Templates share the PERMISSION of their document type (there's no separate 'manage
    // templates' permission — a user who can create JV entries can also make JV templates) and every line is checked against
    // the accounts and parties before it is stored.
    public sealed class DocTemplateService {
        private readonly Session _s;
        private Db Db { get { return _s.Db; } }
        public DocTemplateService(Session s) { _s = s; }

        public static readonly string[] Types = { "JV", "RV", "PV" };
        static readonly string[] LineColumns = { "AccountId", "PartyId", "CostCenterId", "ProjectId" };

        // Used by the master-data delete guards.
        public static void DemandUnused(Db db, string column, int id) {
            if (!db.TableExists("DocTemplates")) return;
            if (column != "CashBankId" && Array.IndexOf(LineColumns, column) < 0) throw new ArgumentException("column");
            object nm = column == "CashBankId"
                ? db.Scalar("SELECT MIN(NameAr) FROM DocTemplates WHERE CashBankId=?", id)
                : db.Scalar("SELECT MIN(t.NameAr) FROM DocTemplates t INNER JOIN DocTemplateLines l ON l.TemplateId=t.Id WHERE l." + column + "=?", id);
            if (nm != null && nm != DBNull.Value && Convert.ToString(nm) != "") throw new BusinessException(L.T("err.usedByTemplate", Convert.ToString(nm)));
        }

        // A template name is unique per document type, so a name finds exactly one template.
        public DocTemplate FindByName(string docType, string name) {
            name = (name ?? "").Trim(); if (name.Length > 100) name = name.Substring(0, 100);
            var l = Db.Query("SELECT * FROM DocTemplates WHERE DocType=? AND NameAr=?", Map, docType, name);
            return l.Count == 0 ? null : l[0];
        }

        static void CheckType(string type) { if (Array.IndexOf(Types, type) < 0) throw new BusinessException(L.T("err.tplType")); }

        public List<DocTemplate> List(string docType = null) {
            return Db.Query("SELECT * FROM DocTemplates" + (docType == null ? "" : " WHERE DocType=?") + " ORDER BY DocType, NameAr", Map, docType == null ? new object[] { } : new object[] { docType });
        }
        static DocTemplate Map(System.Data.IDataRecord r) {
            return new DocTemplate { Id = Db.I(r, "Id"), DocType = Db.S(r, "DocType"), Name = Db.S(r, "NameAr"), Notes = Db.S(r, "Notes"), CashBankId = Db.NI(r, "CashBankId"), CreatedBy = Db.NI(r, "CreatedBy") };
        }
        public DocTemplate Get(int id) {
            var l = Db.Query("SELECT * FROM DocTemplates WHERE Id=?", Map, id);
            if (l.Count == 0) return null;
            var t = l[0];
            t.Lines = Db.Query("SELECT * FROM DocTemplateLines WHERE TemplateId=? ORDER BY LineNum", r => new DocTemplateLine {
                AccountId = Db.NI(r, "AccountId"), PartyId = Db.NI(r, "PartyId"), CostCenterId = Db.NI(r, "CostCenterId"), ProjectId = Db.NI(r, "ProjectId"),
                Debit = Db.D(r, "Debit"), Credit = Db.D(r, "Credit"), Description = Db.S(r, "Description")
            }, id);
            return t;
        }

        // A template built from the document currently on screen. keepAmounts is FALSE when only the account lines are
        // wanted (every amount becomes zero). Lines without an account or party are left out.
        public int SaveFrom(Document d, string name, string notes, bool keepAmounts, int replaceId = 0) {
            var t = new DocTemplate { Id = replaceId, DocType = d.DocType, Name = name, Notes = notes, CashBankId = d.CashBankId };
            foreach (var l in d.Lines) if (l.AccountId != null || l.PartyId != null) t.Lines.Add(new DocTemplateLine {
                AccountId = l.PartyId != null ? (int?)null : l.AccountId, PartyId = l.PartyId, CostCenterId = l.CostCenterId, ProjectId = l.ProjectId,
                Debit = keepAmounts ? l.Debit : 0, Credit = keepAmounts ? l.Credit : 0, Description = l.Description
            });
            return Save(t);
        }

        // Create when Id==0, otherwise replace by the same id.
        public int Save(DocTemplate t) {
            CheckType(t.DocType);
            _s.Demand(Perm.DocCreate(t.DocType)); // a template is applied as a new record — its permission is the one to rule
            t.Name = (t.Name ?? "").Trim(); t.Notes = (t.Notes ?? "").Trim();
            if (t.Name.Length == 0) throw new BusinessException(L.T("err.required", L.T("lbl.tplName")));
            if (t.Name.Length > 100) t.Name = t.Name.Substring(0, 100);
            if (t.Notes.Length > 255) t.Notes = t.Notes.Substring(0, 255);
            if (t.Lines.Count == 0) throw new BusinessException(L.T("err.tplNoLines"));
            if (Db.ScalarInt("SELECT COUNT(*) FROM DocTemplates WHERE DocType=? AND NameAr=? AND Id<>?", t.DocType, t.Name, t.Id) > 0)
                throw new BusinessException(L.T("err.tplDuplicate", t.Name));
            int n = 0;
            foreach (var l in t.Lines) {
                n++;
                l.Debit = Money.R2(l.Debit); l.Credit = Money.R2(l.Credit);
                if (l.AccountId == null && l.PartyId == null) throw new BusinessException(L.T("err.noAccount", n));
                if (l.Debit < 0 || l.Credit < 0 || (l.Debit != 0 && l.Credit != 0)) throw new BusinessException(L.T("err.lineAmount", n));
                if (t.DocType == "RV" && l.Debit != 0 || t.DocType == "PV" && l.Credit != 0) throw new BusinessException(L.T("err.lineAmount", n));
                if (l.PartyId != null) {
                    if (Db.ScalarInt("SELECT COUNT(*) FROM Parties WHERE Id=?", l.PartyId.Value) == 0) throw new BusinessException(L.T("err.noAccount", n));
                    l.AccountId = null;
                } else {
                    if (Db.ScalarInt("SELECT COUNT(*) FROM Accounts WHERE Id=? AND IsGroup=False", l.AccountId.Value) == 0) throw new BusinessException(L.T("err.noAccount", n));
                    // The inventory account may not be keyed by hand on a journal voucher.
                    if (t.DocType == "JV" && Convert.ToString(Db.Scalar("SELECT SystemKey FROM Accounts WHERE Id=?", l.AccountId.Value)) == "INVENTORY")
                        throw new BusinessException(L.T("err.inventoryManual"));
                }
                if (l.Description != null && l.Description.Length > 255) l.Description = l.Description.Substring(0, 255);
            }
            if (t.CashBankId != null && Db.ScalarInt("SELECT COUNT(*) FROM CashBanks WHERE Id=?", t.CashBankId.Value) == 0)
                t.CashBankId = null;
            if (t.DocType == "JV") t.CashBankId = null;
            Db.InTransaction(() => {
                var row = new Row().Set("DocType", t.DocType).Set("NameAr", t.Name).Set("Notes", t.Notes).Set("CashBankId", t.CashBankId);
                bool isNew = t.Id == 0;
                if (isNew) { row.Set("CreatedBy", _s.User.Id).Set("CreatedAt", DateTime.Now); t.Id = Db.Insert("DocTemplates", row); }
                else {
                    string oldType = Convert.ToString(Db.Scalar("SELECT DocType FROM DocTemplates WHERE Id=?", t.Id));
                    if (oldType == "") throw new BusinessException(L.T("err.tplMissing"));
                    if (oldType != t.DocType) throw new BusinessException(L.T("err.tplType"));
                    Db.Update("DocTemplates", row, "Id=?", t.Id);
                    Db.Execute("DELETE FROM DocTemplateLines WHERE TemplateId=?", t.Id);
                }
                int ln = 0;
                foreach (var l in t.Lines)
                    Db.Insert("DocTemplateLines", new Row().Set("TemplateId", t.Id).Set("LineNum", ++ln).Set("AccountId", l.AccountId).Set("PartyId", l.PartyId)
                        .Set("CostCenterId", l.CostCenterId).Set("ProjectId", l.ProjectId).Set("Debit", l.Debit).Set("Credit", l.Credit).Set("Description", l.Description ?? ""));
                new AuditService(Db).Log(_s.User, isNew ? "create" : "save", "DocTemplates", t.Id, t.DocType + " «" + t.Name + "» " + t.Lines.Count + " lines");
            });
            return t.Id;
        }

        // Removes the template and its lines. Documents already created from it are not touched.
        public void Delete(int id) {
            var t = Get(id); if (t == null) return;
            _s.Demand(Perm.DocCreate(t.DocType));
            Db.InTransaction(() => {
                Db.Execute("DELETE FROM DocTemplateLines WHERE TemplateId=?", id);
                Db.Execute("DELETE FROM DocTemplates WHERE Id=?", id);
                new AuditService(Db).Log(_s.User, "delete", "DocTemplates", id, t.DocType + " «" + t.Name + "»");
            });
        }

        // Builds a NEW draft from the template — never inserts or saves.
        // Lines whose account/party is gone or inactive are SKIPPED and REPORTED rather than failing the whole application.
        // A saved cost centre is only carried over while it is still postable, and a project only while it is still active;
        // otherwise the field is left blank and reported.
        public Document NewDraft(int templateId, out List<string> skipped) {
            var t = Get(templateId); if (t == null) throw new BusinessException(L.T("err.tplMissing"));
            _s.Demand(Perm.DocCreate(t.DocType));
            skipped = new List<string>();
            var d = new DocumentService(_s).NewDraft(t.DocType);
            if (t.CashBankId != null) {
                if (Db.ScalarInt("SELECT COUNT(*) FROM CashBanks WHERE Id=? AND IsActive=True", t.CashBankId.Value) > 0) d.CashBankId = t.CashBankId;
                else skipped.Add(L.T("msg.tplClearedBox", Convert.ToString(Db.Scalar("SELECT NameAr FROM CashBanks WHERE Id=?", t.CashBankId.Value))));
            }
            if (!string.IsNullOrEmpty(t.Notes)) d.Notes = t.Notes;
            var liveCc = new HashSet<int>(new CostCenterService(_s).Postable().ConvertAll(c => c.Id));
            var liveProj = new HashSet<int>(new ProjectService(_s).List(true).ConvertAll(p => p.Id));
            int n = 0;
            foreach (var l in t.Lines) {
                n++;
                if (l.PartyId != null) {
                    if (Db.ScalarInt("SELECT COUNT(*) FROM Parties WHERE Id=? AND IsActive=True", l.PartyId.Value) == 0) {
                        skipped.Add(L.T("msg.tplSkipLine", n, Convert.ToString(Db.Scalar("SELECT NameAr FROM Parties WHERE Id=?", l.PartyId.Value))));
                        continue;
                    }
                } else if (Db.ScalarInt("SELECT COUNT(*) FROM Accounts WHERE Id=? AND IsGroup=False AND IsActive=True", l.AccountId.Value) == 0) {
                    skipped.Add(L.T("msg.tplSkipLine", n, Convert.ToString(Db.Scalar("SELECT NameAr FROM Accounts WHERE Id=?", l.AccountId.Value))));
                    continue;
                }
                bool ccOk = l.CostCenterId == null || liveCc.Contains(l.CostCenterId.Value);
                bool projOk = l.ProjectId == null || liveProj.Contains(l.ProjectId.Value);
                if (!ccOk) skipped.Add(L.T("msg.tplClearedCc", n, Convert.ToString(Db.Scalar("SELECT NameAr FROM CostCenters WHERE Id=?", l.CostCenterId.Value))));
                if (!projOk) skipped.Add(L.T("msg.tplClearedPj", n, Convert.ToString(Db.Scalar("SELECT NameAr FROM Projects WHERE Id=?", l.ProjectId.Value))));
                d.Lines.Add(new DocLine {
                    AccountId = l.PartyId != null ? (int?)null : l.AccountId, PartyId = l.PartyId, CostCenterId = ccOk ? l.CostCenterId : (int?)null,
                    ProjectId = projOk ? l.ProjectId : (int?)null, Debit = l.Debit, Credit = l.Credit, Description = l.Description
                });
            }
            DocumentService.Calculate(d);
            return d;
        }
    }
}
