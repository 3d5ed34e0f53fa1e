/*
 * Manages project master rows. List and Get read them through one mapper, Save validates and then
 * inserts or updates, and Delete removes unreferenced projects. Save and Delete demand
 * masters.edit first. Each write runs in a transaction together with its audit entry.
 */
using System;
using System.Collections.Generic;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>Projects — list/save/delete. masters.edit for edits; delete is refused while the project is in use.</summary>
    public sealed class ProjectService
    {
        readonly Session _s;
        Db Db { get { return _s.Db; } }

        public ProjectService(Session s) { _s = s; }

        static Project Map(System.Data.IDataRecord r)
        {
            return new Project
            {
                Id = Db.I(r, "Id"), Code = Db.S(r, "Code"), NameAr = Db.S(r, "NameAr"), NameEn = Db.S(r, "NameEn"),
                IsActive = Db.B(r, "IsActive"), Notes = Db.S(r, "Notes")
            };
        }

        public List<Project> List(bool activeOnly = false)
        {
            // With activeOnly, the single parameter true fills IsActive=?; otherwise no parameters
            // are passed.
            return Db.Query<Project>("SELECT * FROM Projects" + (activeOnly ? " WHERE IsActive=?" : "") + " ORDER BY Code",
                Map, activeOnly ? new object[] { true } : new object[0]);
        }

        public Project Get(int id)
        {
            var a = Db.Query<Project>("SELECT * FROM Projects WHERE Id=?", Map, id);
            // Null when no row has the id.
            return a.Count == 0 ? null : a[0];
        }

        public int Save(Project p)
        {
            _s.Demand("masters.edit");
            if (String.IsNullOrWhiteSpace(p.NameAr)) throw new BusinessException(L.T("err.required", L.T("lbl.nameAr")));
            // A blank code becomes the highest Id plus one, e.g. max Id 7 gives code 8, and then
            // faces the same duplicate check.
            if (String.IsNullOrWhiteSpace(p.Code)) p.Code = (Db.ScalarInt("SELECT MAX(Id) FROM Projects", new object[0]) + 1).ToString();
            p.Code = p.Code.Trim();
            // Id<>? excludes the row being edited. For a new project Id is 0, so every existing
            // row counts.
            if (Db.ScalarInt("SELECT COUNT(*) FROM Projects WHERE Code=? AND Id<>?", p.Code, p.Id) > 0)
                throw new BusinessException(L.T("err.duplicateCode", p.Code));
            // Deactivation guard: an active project cannot be stopped while draft documents
            // or draft lines point at it.
            if (p.Id != 0 && !p.IsActive && Db.ScalarInt("SELECT COUNT(*) FROM Projects WHERE Id=? AND IsActive=?", p.Id, true) > 0)
            {
                // Runs only on the switch from active to inactive. Counts status-D documents by
                // header plus their lines, e.g. one draft header and two draft lines give 3 and
                // block the save.
                int d = Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE Status=? AND ProjectId=?", "D", p.Id)
                      + Db.ScalarInt("SELECT COUNT(*) FROM DocLines l INNER JOIN Documents d ON d.Id=l.DocumentId "
                                   + "WHERE d.Status=? AND l.ProjectId=?", "D", p.Id);
                if (d > 0) throw new BusinessException(L.T("err.pjDrafts"));
            }
            // Blank NameEn and Notes are stored as empty strings.
            Row row = new Row().Set("Code", p.Code).Set("NameAr", p.NameAr.Trim()).Set("NameEn", (p.NameEn ?? "").Trim())
                               .Set("IsActive", p.IsActive).Set("Notes", (p.Notes ?? "").Trim());
            return Db.InTransaction(delegate()
            {
                // The new id is written back into p, so both the caller's object and the audit
                // entry carry it.
                if (p.Id == 0) { p.Id = Db.Insert("Projects", row); new AuditService(Db).Log(_s.User, "create", "Projects", p.Id, p.Code + " " + p.NameAr); }
                else { Db.Update("Projects", row, "Id=?", p.Id); new AuditService(Db).Log(_s.User, "update", "Projects", p.Id, p.Code + " " + p.NameAr + (p.IsActive ? "" : " (stopped)")); }
                return p.Id;
            });
        }

        /// <summary>
        /// Removes a project. Refused while templates, journal entries, documents or
        /// document lines still refer to it.
        /// </summary>
        public void Delete(int id)
        {
            _s.Demand("masters.edit");
            // Template references are checked first, then journal entries, documents and document
            // lines.
            DocTemplateService.DemandUnused(Db, "ProjectId", id);
            if (Db.ScalarInt("SELECT COUNT(*) FROM JournalEntries WHERE ProjectId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE ProjectId=?", id) > 0
                || Db.ScalarInt("SELECT COUNT(*) FROM DocLines WHERE ProjectId=?", id) > 0)
                throw new BusinessException(L.T("err.ccUsed"));
            Db.InTransaction(delegate()
            {
                Db.Execute("DELETE FROM Projects WHERE Id=?", id);
                new AuditService(Db).Log(_s.User, "delete", "Projects", id, null);
            });
        }
    }
}
