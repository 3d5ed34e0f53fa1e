/*
 * Stores print templates and their versions in PrintTemplates and PrintTemplateVersions, records
 * in PrintAssignments which template is the default for each family, doc type, kind, channel and
 * scope, and picks the template to print with. Edits follow a draft-then-publish path: SaveDraft
 * writes a single Draft row guarded by its JsonHash, Publish turns it into Published after
 * linting, and RestoreVersion appends a copy of an older published row. Concurrent changes are
 * detected inside transactions by comparing hashes or slot holders, which raises
 * err.tplChangedElsewhere. Resolve tries candidates in a fixed order and uses Verdict, backed by a
 * shared lock-guarded cache, to reject versions that fail the current rules.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.Printing
{
    /// Template store + assignment registry.
    /// Version rows are frozen; the draft is edited in place until published.
    public static class TemplateStore
    {
        /// <summary>
        /// Status values stored in PrintTemplateVersions.Status. Draft rows are rewritten by
        /// SaveDraft; Published rows are only read and copied by the methods here.
        /// </summary>
        public const string Draft = "Draft", Published = "Published", Retired = "Retired";
        /// <summary>
        /// Scope codes stored in PrintAssignments.Scope. ScopeKeyOf turns each one into the
        /// ScopeKey that goes with it.
        /// </summary>
        public const string ScopeCompany = "C", ScopeWorkstation = "W", ScopeUser = "U";
        /// <summary>
        /// Channel values. Receipt may only be served by a Roll template and Doc only by a non-roll
        /// template; both Assign and Resolve enforce this.
        /// </summary>
        public const string ChannelDoc = "Doc", ChannelReceipt = "Receipt";
        /// <summary>
        /// Wildcard used as DocType or Kind in an assignment row, and as the ScopeKey of
        /// company-scope rows.
        /// </summary>
        public const string Any = "*";

        /// <summary>
        /// Guards every read and write of Relint, because Verdict can run on several threads at
        /// once.
        /// </summary>
        private static readonly object CacheLock = new object();
        /// <summary>
        /// Re-lint results keyed by database, version id, JSON hash, rules version and phase-2
        /// flag. A change in content or rules yields a new key, so an entry that is found is never
        /// stale for its key.
        /// </summary>
        private static readonly Dictionary<string, LintResult> Relint = new Dictionary<string, LintResult>();

        // ---------------------------------------------------------------- scope keys

        /// Workstation = device name (company-owned hardware, resolves
        /// identically on any user's sign-in). User scope exists for the rare case.
        public static string ScopeKeyOf(Db db, string scope, int userId)
        {
            // Example: on a device whose name is POS1, a workstation assignment made by any user
            // gets ScopeKey POS1.
            if (scope == ScopeWorkstation) return db.DeviceName;
            // Uses the invariant culture so the key is plain digits, e.g. user 42 gives "42".
            // Removable and Resolve compare against the same string.
            if (scope == ScopeUser) return userId.ToString(CultureInfo.InvariantCulture);
            // The company scope, and any unrecognised scope value, map to the wildcard key.
            return Any;
        }

        /// <summary>
        /// Maps one PrintTemplateVersions row. Status and hashes are copied as stored and not
        /// checked here.
        /// </summary>
        private static TplVersion MapV(IDataRecord r)
        {
            return new TplVersion
            {
                Id = Db.I(r, "Id"),
                TemplateId = Db.I(r, "TemplateId"),
                VersionNo = Db.I(r, "VersionNo"),
                Status = Db.S(r, "Status"),
                Json = Db.S(r, "TemplateJson"),
                Hash = Db.S(r, "JsonHash"),
                LintJson = Db.S(r, "LintJson")
            };
        }

        /// <summary>
        /// Maps one PrintTemplates row, including the archive flag that Resolve and Assign check.
        /// </summary>
        private static TplInfo MapT(IDataRecord r)
        {
            return new TplInfo
            {
                Id = Db.I(r, "Id"),
                Guid = Db.S(r, "TplGuid"),
                Family = Db.S(r, "Family"), Paper = Db.S(r, "Paper"),
                Name = Db.S(r, "Name"),
                SystemKey = Db.S(r, "SystemKey"),
                IsArchived = Db.B(r, "IsArchived")
            };
        }

        /// <summary>
        /// Returns null when no row has this Id. Callers such as RestoreVersion and Resolve treat
        /// null as not found.
        /// </summary>
        public static TplVersion Version(Db db, int versionId)
        {
            var rows = db.Query("SELECT * FROM PrintTemplateVersions WHERE Id=?",
                new Func<IDataRecord, TplVersion>(MapV), versionId);
            // Returns the first mapped row when the query matches, otherwise null.
            return rows.Count > 0 ? rows[0] : null;
        }

        public static TplVersion LatestPublished(Db db, int templateId)
        {
            // Picks the published row with the highest Id, not the highest VersionNo. A result of
            // 0 is read as no published version.
            int id = db.ScalarInt("SELECT MAX(Id) FROM PrintTemplateVersions WHERE TemplateId=? AND Status=?",
                templateId, Published);
            // A zero id means no published version was found, so null is returned and Version is
            // not queried.
            return id == 0 ? null : Version(db, id);
        }

        /// <summary>
        /// Returns the first Draft row of the template. SaveDraft inserts a new draft only when
        /// this finds none, so callers expect at most one.
        /// </summary>
        public static TplVersion DraftOf(Db db, int templateId)
        {
            var rows = db.Query("SELECT * FROM PrintTemplateVersions WHERE TemplateId=? AND Status=?",
                new Func<IDataRecord, TplVersion>(MapV), templateId, Draft);
            // Null means the template currently has no draft; SaveDraft then requires baseHash to
            // be null.
            return rows.Count > 0 ? rows[0] : null;
        }

        /// <summary>
        /// Returns null for an unknown template id. Archived templates are still returned, so each
        /// caller checks IsArchived itself.
        /// </summary>
        public static TplInfo Get(Db db, int templateId)
        {
            // Looks the template up by its primary key, reading all columns through MapT.
            var rows = db.Query("SELECT * FROM PrintTemplates WHERE Id=?",
                new Func<IDataRecord, TplInfo>(MapT), templateId);
            return rows.Count > 0 ? rows[0] : null;
        }

        /// <summary>
        /// Lists one family's non-archived templates by name. Rows whose IsArchived is NULL count
        /// as not archived.
        /// </summary>
        public static List<TplInfo> List(Db db, string family)
        {
            // Returns an empty list when the table does not exist yet, instead of letting the
            // query fail.
            if (!db.TableExists("PrintTemplates")) return new List<TplInfo>();
            return db.Query(
                "SELECT * FROM PrintTemplates WHERE Family=? AND (IsArchived=False OR IsArchived IS NULL) ORDER BY Name",
                new Func<IDataRecord, TplInfo>(MapT), family);
        }

        /// <summary>
        /// Reads every assignment row in Id order. The callers below filter the list in memory.
        /// </summary>
        public static List<TplAssignment> Assignments(Db db)
        {
            // Returns an empty list when the table is missing, so the resolver and the scope
            // checks simply find nothing.
            if (!db.TableExists("PrintAssignments")) return new List<TplAssignment>();
            return db.Query("SELECT * FROM PrintAssignments ORDER BY Id", r => new TplAssignment
            {
                Id = Db.I(r, "Id"),
                TemplateId = Db.I(r, "TemplateId"),
                Family = Db.S(r, "Family"),
                DocType = Db.S(r, "DocType"),
                Kind = Db.S(r, "Kind"),
                Channel = Db.S(r, "Channel"),
                Scope = Db.S(r, "Scope"),
                ScopeKey = Db.S(r, "ScopeKey")
            });
        }

        // ---------------------------------------------------------------- publish

        /// Create a template from the system gallery and publish it immediately.
        public static int CreateFromGallery(Session s, string systemKey, string name, IPrintMeasurer m)
        {
            // Delegates with no paper, so the gallery template keeps its own page.
            return CreateFromGallery(s, systemKey, name, m, null);
        }

        /// Optionally retarget the page while copying, so the design starts
        /// native on the chosen paper.
        public static int CreateFromGallery(Session s, string systemKey, string name, IPrintMeasurer m, string paper)
        {
            // Needs both rights because the result is published at once, with no draft step.
            s.Demand("print.design");
            s.Demand("print.publish");
            // Looks up the gallery entry by its system key; an unknown key is reported as template
            // not found.
            var g = PrintGallery.Get(systemKey);
            if (g == null) throw new BusinessException(L.T("err.tplNotFound"));
            var t = g.Build();
            // Retargets only when a different paper is asked for and the family allows it;
            // otherwise the copy fails with lint.paper naming the paper.
            if (!string.IsNullOrEmpty(paper) && paper != t.Paper)
            {
                if (!TplFamily.Def(t.Family).AllowsPaper(paper))
                    throw new BusinessException(L.T("lint.paper", paper));
                t = PrintGallery.ToPaper(t, paper);
            }
            // A fresh guid, so every copy made from the gallery is a separate template.
            t.Id = Guid.NewGuid().ToString("D");
            // A blank name falls back to the gallery entry's NameAr; any other name is trimmed.
            t.Name = string.IsNullOrWhiteSpace(name) ? g.NameAr : name.Trim();
            // The version note records the gallery key and revision, e.g. "gallery K r3".
            return CreatePublished(s, t, m, "gallery " + systemKey + " r" + g.Revision);
        }

        /// <summary>
        /// Inserts a new template row with version 1 already Published. Linting, name and image
        /// checks all run before the transaction, so a failing template writes nothing.
        /// </summary>
        public static int CreatePublished(Session s, Tpl t, IPrintMeasurer m, string note)
        {
            s.Demand("print.design");
            s.Demand("print.publish");
            // Rejects a blank name or one longer than 80 characters after trimming.
            CheckName(t.Name);
            // Keeps an Id the caller supplied and creates a guid only when none is set.
            if (string.IsNullOrEmpty(t.Id)) t.Id = Guid.NewGuid().ToString("D");
            // Lints against the current edition and the database's phase-2 setting, the same
            // inputs Publish and Verdict use.
            var lint = TemplateLinter.Lint(t, m, Editions.Current.Id, PrintRules.Phase2On(s.Db));
            // A failing lint aborts with at most eight listed errors (see LintMessage).
            if (!lint.Ok) throw new BusinessException(LintMessage(lint));
            TemplateImages.CheckTemplate(s.Db, t);
            // The hash is taken over the exact JSON text stored, so later compare-and-swap checks
            // compare identical strings.
            string json = TemplateJson.Write(t), hash = TemplateJson.Hash(json);

            Db db = s.Db;
            // The template row and its first version are written together; a failure in either
            // leaves neither.
            return db.InTransaction(() =>
            {
                // One timestamp is used for CreatedAt, SavedAt and PublishedAt, so they match
                // exactly.
                var now = DateTime.Now;
                // A missing SystemKey is stored as NULL rather than an empty string.
                int id = db.Insert("PrintTemplates", new Row()
                    .Set("TplGuid", t.Id).Set("Family", t.Family).Set("Paper", t.Paper)
                    .Set("Name", Cut((t.Name ?? "").Trim(), 80))
                    .Set("SystemKey", string.IsNullOrEmpty(t.SystemKey) ? (object)DBNull.Value : Cut(t.SystemKey, 40))
                    .Set("IsFavourite", false).Set("IsArchived", false)
                    .Set("CreatedBy", s.User.Id).Set("CreatedAt", now));
                // Stores the lint result as JSON. Verdict can then reuse it while the rules
                // version and phase-2 flag are unchanged.
                db.Insert("PrintTemplateVersions", new Row()
                    .Set("TemplateId", id).Set("VersionNo", 1).Set("Status", Published)
                    .Set("TemplateJson", json).Set("JsonHash", hash).Set("LintJson", lint.ToJson())
                    .Set("VersionNote", Cut(note ?? "", 255))
                    .Set("SavedBy", s.User.Id).Set("SavedAt", now)
                    .Set("PublishedBy", s.User.Id).Set("PublishedAt", now));
                // The audit text ends with the hash so the published content can be traced back.
                new AuditService(db).Log(s.User, "create", "PrintTemplate", id, t.Name + " (" + note + ") " + hash);
                // Returns the id of the new PrintTemplates row, not the id of the version row.
                return id;
            });
        }

        /// <summary>
        /// Delegates with no ConvertedFrom value.
        /// </summary>
        public static int CreateDraft(Session s, Tpl t, LintResult lint, string note)
        {
            // Passes null as convertedFrom, so the column is not written.
            return CreateDraft(s, t, lint, note, null);
        }

        /// <summary>Creates a brand-new draft for a converted template. The old layout is not
        /// linked as prior history; it is preserved in the audit note and ConvertedFrom.</summary>
        public static int CreateDraft(Session s, Tpl t, LintResult lint, string note, string convertedFrom)
        {
            // Needs only the design right. Nothing is published, so linting is not required to
            // pass.
            s.Demand("print.design");
            CheckName(t.Name);
            TemplateImages.CheckTemplate(s.Db, t);
            // Unlike CreatePublished, which relies on the linter, this checks family, paper and
            // the family's allowed papers directly.
            if (!TplFamily.Supported(t.Family) || !TplPaper.Supported(t.Paper)
                || !TplFamily.Def(t.Family).AllowsPaper(t.Paper))
                throw new BusinessException(L.T("lint.family", t.Family + " / " + t.Paper));
            // Always replaces t.Id, including any Id the caller had set, so the draft becomes a
            // new template.
            t.Id = Guid.NewGuid().ToString("D");
            string json = TemplateJson.Write(t), hash = TemplateJson.Hash(json);
            Db db = s.Db;
            return db.InTransaction(() =>
            {
                var now = DateTime.Now;
                int id = db.Insert("PrintTemplates", new Row()
                    .Set("TplGuid", t.Id).Set("Family", t.Family).Set("Paper", t.Paper)
                    .Set("Name", Cut((t.Name ?? "").Trim(), 80))
                    .Set("SystemKey", string.IsNullOrEmpty(t.SystemKey) ? (object)DBNull.Value : Cut(t.SystemKey, 40))
                    .Set("IsFavourite", false).Set("IsArchived", false)
                    .Set("CreatedBy", s.User.Id).Set("CreatedAt", now));
                // Version 1 starts as a Draft with no publisher. A null lint is stored as an empty
                // string, which Verdict treats as not yet linted.
                db.Insert("PrintTemplateVersions", new Row()
                    .Set("TemplateId", id).Set("VersionNo", 1).Set("Status", Draft)
                    .Set("TemplateJson", json).Set("JsonHash", hash)
                    .Set("LintJson", lint == null ? "" : lint.ToJson())
                    .Set("VersionNote", Cut(note ?? "", 255))
                    .Set("SavedBy", s.User.Id).Set("SavedAt", now)
                    .Set("PublishedBy", DBNull.Value).Set("PublishedAt", DBNull.Value));
                // Written only when a value is given and the column exists, so databases without
                // that column still accept drafts.
                if (!string.IsNullOrEmpty(convertedFrom) && db.ColumnExists("PrintTemplates", "ConvertedFrom"))
                    db.Execute("UPDATE PrintTemplates SET ConvertedFrom=? WHERE Id=?", Cut(convertedFrom, 255), id);
                // Audit entry naming the template, the draft note and the content hash.
                new AuditService(db).Log(s.User, "create", "PrintTemplate", id,
                    t.Name + " (draft: " + note + ") " + hash);
                // Returns the id of the new template row.
                return id;
            });
        }

        // ---------------------------------------------------------------- drafts

        /// The most recent version of any status. The designer saves against this, not
        /// against the latest Draft, otherwise publishing a template and then saving it
        /// again would strand the just-published version while creating a new draft.
        public static TplVersion Latest(Db db, int templateId)
        {
            // Uses the highest version Id of any status. Zero means the template has no versions.
            int id = db.ScalarInt("SELECT MAX(Id) FROM PrintTemplateVersions WHERE TemplateId=?", templateId);
            // Returns null when the template has no versions at all.
            return id == 0 ? null : Version(db, id);
        }

        /// <summary>
        /// Delegates without a published-version guard.
        /// </summary>
        public static string SaveDraft(Session s, int templateId, Tpl t, string baseHash)
        {
            // Passes no basePublishedId, so the published version is not checked.
            return SaveDraft(s, templateId, t, baseHash, null);
        }

        /// <summary>
        /// Write contract:
        /// baseHash is the JsonHash of the loaded draft, or null when there was none. When
        /// basePublishedId is supplied it must still be the latest published version.
        /// </summary>
        public static string SaveDraft(Session s, int templateId, Tpl t, string baseHash, int? basePublishedId)
        {
            // Only the design right is needed; publishing is a separate step.
            s.Demand("print.design");
            var info = Get(s.Db, templateId);
            if (info == null) throw new BusinessException(L.T("err.tplNotFound"));
            // A template's family and paper are fixed once it is created; a save that changes
            // either is refused.
            if (t.Family != info.Family || t.Paper != info.Paper)
                throw new BusinessException(L.T("err.tplFamilyChange"));
            // Same name rules as on create: not blank and at most 80 characters after trimming.
            CheckName(t.Name);
            TemplateImages.CheckTemplate(s.Db, t);
            // Forces the stored guid into the JSON, so the hash depends on the content and not on
            // whatever Id the editor held.
            t.Id = info.Guid;
            // The returned hash becomes the caller's baseHash for the next save.
            string json = TemplateJson.Write(t), hash = TemplateJson.Hash(json);
            Db db = s.Db;
            db.InTransaction(() =>
            {
                // A no-op write to the template row, done first so transactions working on the
                // same template each write this row before making their checks.
                db.Execute("UPDATE PrintTemplates SET Name=Name WHERE Id=?", templateId);
                // Optional guard: the published version the editor started from must still be the
                // latest one. No published version counts as 0.
                if (basePublishedId.HasValue)
                {
                    var latestPublished = LatestPublished(db, templateId);
                    // A missing published version counts as Id 0, which is compared with
                    // basePublishedId.
                    if ((latestPublished == null ? 0 : latestPublished.Id) != basePublishedId.Value)
                        throw new BusinessException(L.T("err.tplChangedElsewhere"));
                }
                // Read inside the transaction, after the guards above.
                var draft = DraftOf(db, templateId);
                if (draft != null)
                {
                    // The editor must have loaded this exact draft. Passing null while a draft
                    // exists means the caller did not know about it.
                    if (baseHash == null || draft.Hash != baseHash)
                        throw new BusinessException(L.T("err.tplChangedElsewhere"));
                    // Compare-and-swap: the row changes only if it is still a Draft with the old
                    // hash. LintJson is cleared, so Verdict re-lints the new content.
                    int n = db.Execute(
                        "UPDATE PrintTemplateVersions SET TemplateJson=?, JsonHash=?, LintJson=?, SavedBy=?, SavedAt=? WHERE Id=? AND Status=? AND JsonHash=?",
                        json, hash, "", s.User.Id, DateTime.Now, draft.Id, Draft, baseHash);
                    // Zero rows updated means another save changed or removed the draft after it
                    // was read.
                    if (n != 1) throw new BusinessException(L.T("err.tplChangedElsewhere"));
                }
                else
                {
                    // With no draft present, a non-null baseHash means the draft the caller loaded
                    // is gone, e.g. published or discarded elsewhere.
                    if (baseHash != null)
                        throw new BusinessException(L.T("err.tplChangedElsewhere"));
                    // The next number follows the highest of any status. Example: versions 1 to 3
                    // exist, so the new draft is 4.
                    int no = db.ScalarInt("SELECT MAX(VersionNo) FROM PrintTemplateVersions WHERE TemplateId=?", templateId) + 1;
                    // New draft row with an empty lint result and no publisher; Publish fills
                    // these later.
                    db.Insert("PrintTemplateVersions", new Row()
                        .Set("TemplateId", templateId).Set("VersionNo", no).Set("Status", Draft)
                        .Set("TemplateJson", json).Set("JsonHash", hash).Set("LintJson", "")
                        .Set("VersionNote", "")
                        .Set("SavedBy", s.User.Id).Set("SavedAt", DateTime.Now)
                        .Set("PublishedBy", DBNull.Value).Set("PublishedAt", DBNull.Value));
                }
                // The name lives on the template row, so a rename is written there as well as into
                // the JSON.
                if (info.Name != (t.Name ?? "").Trim())
                    db.Execute("UPDATE PrintTemplates SET Name=? WHERE Id=?",
                        Cut((t.Name ?? "").Trim(), 80), templateId);
            });
            // The hash of the content just stored; the caller passes it back as baseHash or
            // expectedHash.
            return hash;
        }

        /// <summary>
        /// Delegates without the compare-and-swap check.
        /// </summary>
        public static LintResult Publish(Session s, int templateId, IPrintMeasurer m, string note)
        {
            // Passes no expected hash, so any current draft is published.
            return Publish(s, templateId, m, note, null);
        }

        /// <summary>expectedHash, when supplied, is compare-and-swap: if the draft changed
        /// while the caller was linting, nothing is published.</summary>
        public static LintResult Publish(Session s, int templateId, IPrintMeasurer m, string note, string expectedHash)
        {
            // Requires only the publish right; the draft was already saved under the design right.
            s.Demand("print.publish");
            Db db = s.Db;
            var draft = DraftOf(db, templateId);
            // Publishing needs a draft to turn into a published version.
            if (draft == null) throw new BusinessException(L.T("err.tplNoDraft"));
            // Checked before linting so no lint work is done on a draft the caller did not see.
            if (expectedHash != null && draft.Hash != expectedHash)
                throw new BusinessException(L.T("err.tplChangedElsewhere"));
            // Lints the stored draft, not any in-memory copy the caller holds.
            var lint = TemplateLinter.Lint(draft.Template, m, Editions.Current.Id, PrintRules.Phase2On(db));
            // A failing lint stops here, before any database write.
            if (!lint.Ok) throw new BusinessException(LintMessage(lint));
            // Checks the images the draft refers to before the status change.
            TemplateImages.CheckTemplate(db, draft.Template);
            db.InTransaction(() =>
            {
                // Same per-template write first as in SaveDraft, so saves and publishes on one
                // template do not interleave.
                db.Execute("UPDATE PrintTemplates SET Name=Name WHERE Id=?", templateId);
                // Changes the row only while it is still the same Draft with the same hash. The
                // draft keeps its VersionNo when it becomes Published.
                int updated = db.Execute(
                    "UPDATE PrintTemplateVersions SET Status=?, LintJson=?, VersionNote=?, PublishedBy=?, PublishedAt=? WHERE Id=? AND Status=? AND JsonHash=?",
                    Published, lint.ToJson(), Cut(note ?? "", 255), s.User.Id, DateTime.Now, draft.Id, Draft,
                    draft.Hash);
                // If SaveDraft or DiscardDraft changed the row after it was read above, nothing is
                // published.
                if (updated != 1) throw new BusinessException(L.T("err.tplChangedElsewhere"));
                // Audit text records the version number and hash, e.g. "v4 <hash>".
                new AuditService(db).Log(s.User, "publish", "PrintTemplate", templateId,
                    "v" + draft.VersionNo + " " + draft.Hash);
            });
            // Returned so the caller can show warnings that did not block publishing.
            return lint;
        }

        /// <summary>
        /// Designer save-and-apply: persist the draft and
        /// publish it in one transaction, then optionally make it the default at useScope.
        /// Without publish rights or with a failing lint only the draft is saved.
        /// </summary>
        public static Pelralin.Core.Printing.TplSaveResult Save(Session s, int templateId, Pelralin.Core.Printing.Tpl t,
            string baseHash, int? basePublishedId, string useScope, IPrintMeasurer m)
        {
            // Needs the design right; the publish and default rights are checked further down with
            // Can, so their absence is not an error.
            s.Demand("print.design");
            // Images are checked before anything is written.
            TemplateImages.CheckTemplate(s.Db, t);
            // VersionId, Published and Scope keep their defaults unless the publish path below
            // sets them.
            var r = new Pelralin.Core.Printing.TplSaveResult { TemplateId = templateId };
            Pelralin.Core.Infrastructure.Db db = s.Db;
            // Lints the in-memory template first; the result decides between the two paths and is
            // returned in either case.
            r.Lint = TemplateLinter.Lint(t, m, Editions.Current.Id, PrintRules.Phase2On(db));

            // Draft-only path: the draft is saved, and the reported VersionNo is that of the
            // latest published version, or 0 if there is none.
            if (!s.Can("print.publish") || !r.Lint.Ok)
            {
                // Uses the same guards as a plain draft save.
                r.Hash = SaveDraft(s, templateId, t, baseHash, basePublishedId);
                // Reads the latest published version after the draft save.
                Pelralin.Core.Printing.TplVersion latest = LatestPublished(db, templateId);
                // Zero when the template has never been published.
                r.VersionNo = latest == null ? 0 : latest.VersionNo;
                return r;
            }

            // The default is applied only when a scope was given and the user holds print.default;
            // otherwise it is skipped without an error.
            bool use = useScope != null && s.Can("print.default");
            // Saving, publishing and reassigning are one transaction, so a conflict in any of them
            // undoes all three.
            db.InTransaction(() =>
            {
                // SaveDraft runs all its guards here, inside the outer transaction.
                string hash = SaveDraft(s, templateId, t, baseHash, basePublishedId);
                // Read before Publish so the id and number of the version being published can be
                // reported.
                var draft = DraftOf(db, templateId);
                // The hash just written is passed as expectedHash, so only this exact content is
                // published.
                Publish(s, templateId, m, "designer", hash);
                // The draft keeps its number when published, so these describe the new published
                // version.
                r.VersionId = draft.Id; r.VersionNo = draft.VersionNo;
                // Makes the template the default at the requested scope inside the same
                // transaction.
                if (use) UseFor(s, templateId, useScope);
            });
            // Set only after the transaction completed without an exception.
            r.Published = true;
            // Reports the scope only when the default was actually applied.
            if (use) r.Scope = useScope;
            return r;
        }

        /// The scope this template is currently the default at, if any.
        public static string CurrentScope(Db db, int templateId, int userId)
        {
            // Loads this template's assignment rows once and checks them in memory.
            var mine = Assignments(db).Where(x => x.TemplateId == templateId).ToList();
            // Checked in the same order Resolve uses: this device, then this user, then company.
            // Device names match regardless of case.
            if (mine.Any(x => x.Scope == ScopeWorkstation
                && string.Equals(x.ScopeKey, db.DeviceName, StringComparison.OrdinalIgnoreCase))) return ScopeWorkstation;
            // User-scope keys are the invariant-culture user id, as ScopeKeyOf writes them.
            if (mine.Any(x => x.Scope == ScopeUser && x.ScopeKey == userId.ToString(CultureInfo.InvariantCulture))) return ScopeUser;
            // Company rows match whatever their key is.
            if (mine.Any(x => x.Scope == ScopeCompany)) return ScopeCompany;
            // Null means the template is not a default at any scope visible to this user and
            // device.
            return null;
        }

        /// <summary>
        /// Make this template the default at the given scope for every doc type and kind it
        /// claims on its own channel, and drop the other templates that held those slots at
        /// the same scope.
        /// </summary>
        public static void UseFor(Session s, int templateId, string scope)
        {
            // The template must exist, not be archived and have a published version, because the
            // slots are derived from that version.
            s.Demand("print.default");
            var info = Get(s.Db, templateId);
            var published = LatestPublished(s.Db, templateId);
            if (info == null || info.IsArchived) throw new BusinessException(L.T("err.tplNotFound"));
            if (published == null) throw new BusinessException(L.T("err.tplNotPublished"));
            // The latest published content defines which doc types, kinds and paper the
            // assignments may cover.
            var tpl = published.Template;
            // Only the size the template CAN print. Stamping the channel onto kinds it
            // does not claim would create new coverage and assign a template to documents
            // it was never built for.
            string channel = tpl.Roll ? ChannelReceipt : ChannelDoc;
            // If the template claims every doc type of its family, one wildcard row covers them;
            // otherwise one row per claimed type.
            string[] types = TplFamily.DocTypes(info.Family).All(tpl.DocTypes.Contains)
                ? new[] { Any } : TplFamily.DocTypes(info.Family).Where(tpl.DocTypes.Contains).ToArray();
            // Whether the family distinguishes Standard and Simplified kinds.
            bool fiscal = TplFamily.Fiscal(info.Family);
            // In a fiscal family a template claiming only some kinds gets one row per claimed
            // kind, e.g. Kinds {Standard} gives {"Standard"}. Claiming both kinds, or a non-fiscal
            // family, gives the wildcard.
            string[] kinds = fiscal && !(tpl.Kinds.Contains("Standard") && tpl.Kinds.Contains("Simplified"))
                ? tpl.Kinds.ToArray() : new[] { Any };
            // Key of the chosen scope for this device or user, used to find the other templates at
            // the same slots.
            string key = ScopeKeyOf(s.Db, scope, s.User.Id);
            // Every assignment and removal for this call is one transaction.
            s.Db.InTransaction(() =>
            {
                // One Assign per doc-type and kind pair, followed by removal of the templates it
                // supersedes.
                foreach (var dt in types)
                    foreach (var k in kinds)
                    {
                        // The current holder is read just before and passed as the guard, so a
                        // holder changed between that read and the write causes a refusal.
                        Assign(s, dt, k, channel, scope, templateId, Holder(s.Db, info.Family, dt, k, channel, scope, s.User.Id));
                        // Removes other templates' rows at the same family, channel, scope and key
                        // that the new row covers. A wildcard dt or k matches every value.
                        foreach (var prev in Assignments(s.Db).Where(a => a.TemplateId != templateId
                                 && a.Family == info.Family && a.Channel == channel && a.Scope == scope
                                 && string.Equals(a.ScopeKey, key, StringComparison.OrdinalIgnoreCase)
                                 && (dt == Any || a.DocType == dt) && (k == Any || a.Kind == k)).ToList())
                            Unassign(s, prev.DocType, prev.Kind, prev.Channel, prev.Scope, prev.TemplateId);
                    }
            });
        }

        /// Removes every assignment row of this template that Removable returns.
        public static int StopUsing(Session s, int templateId)
        {
            // Requires the same right as assigning.
            s.Demand("print.default");
            // Count of deleted assignment rows, returned to the caller.
            int n = 0;
            // All removals are one transaction.
            s.Db.InTransaction(() =>
            {
                // Unassign derives the scope key again from this session's device and user, which
                // is why Removable returns only rows with those keys.
                foreach (var row in Removable(s, templateId))
                    n += Unassign(s, row.DocType, row.Kind, row.Channel, row.Scope, templateId);
            });
            // Returns how many rows were deleted.
            return n;
        }

        /// Every assignment row of this template the current user may remove:
        /// company-wide rows, this device's rows, or their own user scope.
        public static List<TplAssignment> Removable(Session s, int templateId)
        {
            // With no signed-in user, me is empty, which is compared with user-scope keys.
            string me = s.User == null ? "" : s.User.Id.ToString(CultureInfo.InvariantCulture);
            // Other users' user-scope rows and other devices' workstation rows are left out.
            return Assignments(s.Db).Where(a => a.TemplateId == templateId
                && (a.Scope == ScopeCompany
                    || (a.Scope == ScopeUser && a.ScopeKey == me)
                    || (a.Scope == ScopeWorkstation && string.Equals(a.ScopeKey, s.Db.DeviceName, StringComparison.OrdinalIgnoreCase)))).ToList();
        }

        /// <summary>
        /// Like CreateFromGallery, but reuses a matching copy that already exists and needs only
        /// the design right. existing tells the caller which case happened.
        /// </summary>
        public static int CopyFromGallery(Session s, string systemKey, string paper, IPrintMeasurer m, out bool existing)
        {
            s.Demand("print.design");
            // An unknown system key is reported as template not found.
            var g = PrintGallery.Get(systemKey);
            if (g == null) throw new BusinessException(L.T("err.tplNotFound"));
            var t = g.Build();
            // Optional paper change, only where the family allows that paper.
            if (!string.IsNullOrEmpty(paper) && paper != t.Paper)
            {
                if (!TplFamily.Def(t.Family).AllowsPaper(paper))
                    throw new BusinessException(L.T("lint.paper", paper));
                t = PrintGallery.ToPaper(t, paper);
            }
            // A paper other than the gallery's default is added to the name, so copies on
            // different papers are told apart.
            string baseName = g.NameAr + (t.Paper != g.Paper ? " " + t.Paper : "");
            // Only non-archived templates of this family are searched, so a copy that was archived
            // is not reused.
            var prior = List(s.Db, t.Family).FirstOrDefault(x =>
                x.SystemKey == systemKey && x.Paper == t.Paper && x.Name == baseName);
            existing = prior != null;
            // Reuse path: nothing is created and the existing id is returned.
            if (prior != null) return prior.Id;

            // Names are collected across all registered families, so a new name is unique among
            // every listed template.
            var names = new HashSet<string>(TplFamily.Registered.SelectMany(f => List(s.Db, f.Id)).Select(x => x.Name));
            string name = baseName;
            // Example: if "X" and "X (2)" are taken, the loop stops at "X (3)".
            for (int i = 2; names.Contains(name); i++) name = baseName + " (" + i + ")";
            t.Id = Guid.NewGuid().ToString("D");
            t.Name = name;
            // Published immediately with the publish right; otherwise stored as a draft with its
            // lint result.
            if (s.Can("print.publish"))
                return CreatePublished(s, t, m, "gallery " + systemKey + " r" + g.Revision);
            // Draft path: the lint result is computed here and stored with the draft.
            return CreateDraft(s, t, TemplateLinter.Lint(t, m, Editions.Current.Id, PrintRules.Phase2On(s.Db)),
                "gallery " + systemKey + " r" + g.Revision);
        }

        /// The original record is untouched.
        public static TplSaveResult SaveAs(Session s, Tpl t, string name, IPrintMeasurer m)
        {
            // The copy always becomes a separate new template.
            s.Demand("print.design");
            CheckName(name);
            // The clone is modified, so the caller's t keeps its name and Id.
            var copy = TemplateJson.Clone(t);
            copy.Name = name.Trim();
            copy.Id = Guid.NewGuid().ToString("D");
            // Lints the copy once; the result picks the publish or draft path and is returned in
            // either case.
            var res = new TplSaveResult { Lint = TemplateLinter.Lint(copy, m, Editions.Current.Id, PrintRules.Phase2On(s.Db)) };
            // Published as version 1 only when the user may publish and the lint passes; otherwise
            // a draft with the lint result is created.
            if (s.Can("print.publish") && res.Lint.Ok)
            {
                // Creates the new template with a published version 1.
                res.TemplateId = CreatePublished(s, copy, m, "save as");
                res.Published = true;
                res.VersionNo = 1;
            }
            else
                res.TemplateId = CreateDraft(s, copy, res.Lint, "save as");
            // TemplateId is always the new template's id, never the source's.
            return res;
        }

        // ---------------------------------------------------------------- version history

        /// Every published version of a template, newest first, for the restore picker.
        public static List<TplVersionRow> History(Db db, int templateId)
        {
            // Only published rows are listed, highest VersionNo first. A NULL PublishedAt becomes
            // a null At and a NULL PublishedBy an empty By.
            var rows = db.Query("SELECT Id, VersionNo, PublishedAt, PublishedBy, VersionNote FROM PrintTemplateVersions WHERE TemplateId=? AND Status=? ORDER BY VersionNo DESC",
                r => new TplVersionRow {
                    Id = Db.I(r, "Id"), VersionNo = Db.I(r, "VersionNo"),
                    At = r["PublishedAt"] == DBNull.Value ? (DateTime?)null : Db.T(r, "PublishedAt"),
                    By = r["PublishedBy"] == DBNull.Value ? "" : Db.I(r, "PublishedBy").ToString(CultureInfo.InvariantCulture),
                    Note = Db.S(r, "VersionNote") }, templateId, Published);
            // Caches user id to name for this call only, so each distinct publisher is looked up
            // once.
            var names = new Dictionary<string, string>();
            // Replaces each publisher id with a user name where one can be found.
            foreach (var r in rows)
            {
                // Rows with no publisher keep an empty By.
                if (r.By.Length == 0) continue;
                string name;
                // The Users query runs only the first time an id is seen.
                if (!names.TryGetValue(r.By, out name))
                {
                    // If the user row is missing or the lookup throws, the id string itself is
                    // shown.
                    try { object o = db.Scalar("SELECT UserName FROM Users WHERE Id=?", int.Parse(r.By, CultureInfo.InvariantCulture));
                        name = o == null || o == DBNull.Value ? r.By : o.ToString(); }
                    catch (Exception) { name = r.By; }
                    // The result, including a fallback to the id, is cached for later rows.
                    names[r.By] = name;
                }
                // By now holds a user name, or the id when none was found.
                r.By = name;
            }
            // The same list that was read, with By replaced.
            return rows;
        }

        /// <summary>
        /// A restore is a new publish, never a move. The
        /// version history is append-only; the restored layout takes the next number.
        /// Returns the new version number.
        /// </summary>
        public static int RestoreVersion(Session s, int templateId, int versionId, IPrintMeasurer m)
        {
            // Delegates without the draft check, so any existing draft is discarded.
            return RestoreVersion(s, templateId, versionId, m, null, false);
        }

        /// <summary>
        /// When checkDraft is set, the current draft's hash (null when there is none) must
        /// equal expectedDraftHash, otherwise the restore is refused. A restore discards the
        /// draft, so it must never do that behind the user's back.
        /// </summary>
        public static int RestoreVersion(Session s, int templateId, int versionId, IPrintMeasurer m,
            string expectedDraftHash, bool checkDraft)
        {
            // Needs both rights because the restore publishes a version.
            s.Demand("print.design");
            s.Demand("print.publish");
            Db db = s.Db;
            // The source must belong to this template and be published; any other id is reported
            // as not found.
            var old = Version(db, versionId);
            if (old == null || old.TemplateId != templateId || !old.Published)
                throw new BusinessException(L.T("err.tplNotFound"));
            // An archived template cannot be restored.
            var info = Get(db, templateId);
            if (info == null || info.IsArchived) throw new BusinessException(L.T("err.tplNotFound"));
            // The old layout is linted again under the current rules; one that no longer passes
            // cannot be restored.
            var lint = TemplateLinter.Lint(old.Template, m, Editions.Current.Id, PrintRules.Phase2On(db));
            if (!lint.Ok) throw new BusinessException(LintMessage(lint));

            // Discarding the draft and inserting the new version happen together.
            return db.InTransaction(() =>
            {
                // Per-template write first, as in SaveDraft and Publish.
                db.Execute("UPDATE PrintTemplates SET Name=Name WHERE Id=?", templateId);
                // The draft check runs only when the caller asks for it.
                if (checkDraft)
                {
                    var cur = DraftOf(db, templateId);
                    // Null on both sides means no draft was expected and none exists.
                    if ((cur == null ? null : cur.Hash) != expectedDraftHash)
                        throw new BusinessException(L.T("err.tplChangedElsewhere"));
                }
                // Any draft is removed, and its removal is audited only when a row was actually
                // deleted.
                if (db.Execute("DELETE FROM PrintTemplateVersions WHERE TemplateId=? AND Status=?", templateId, Draft) > 0)
                    new AuditService(db).Log(s.User, "discardDraft", "PrintTemplate", templateId, "restore");
                // Computed after the delete. Example: published 1 to 3 and draft 4 gives 4 for the
                // restored version once the draft is gone.
                int no = db.ScalarInt("SELECT MAX(VersionNo) FROM PrintTemplateVersions WHERE TemplateId=?", templateId) + 1;
                var now = DateTime.Now;
                // The old JSON and hash are copied unchanged, so the new version's hash equals the
                // source's.
                db.Insert("PrintTemplateVersions", new Row()
                    .Set("TemplateId", templateId).Set("VersionNo", no).Set("Status", Published)
                    .Set("TemplateJson", old.Json).Set("JsonHash", old.Hash).Set("LintJson", lint.ToJson())
                    .Set("VersionNote", Cut("restore v" + old.VersionNo, 255))
                    .Set("SavedBy", s.User.Id).Set("SavedAt", now)
                    .Set("PublishedBy", s.User.Id).Set("PublishedAt", now));
                // Audit text records both numbers, e.g. "v1 -> v4 <hash>".
                new AuditService(db).Log(s.User, "restore", "PrintTemplate", templateId,
                    "v" + old.VersionNo + " -> v" + no + " " + old.Hash);
                // Returns the new version number, not its row id.
                return no;
            });
        }

        /// <summary>
        /// Discards without a hash pin and ignores the deleted count.
        /// </summary>
        public static void DiscardDraft(Session s, int templateId)
        {
            // Passes null, so any draft of the template is deleted.
            DiscardDraft(s, templateId, null);
        }

        /// <summary>
        /// expectedHash, when supplied, pins the delete to the exact draft the caller saw:
        /// if an auto-save slipped in between, nothing is deleted and the caller reloads.
        /// </summary>
        public static int DiscardDraft(Session s, int templateId, string expectedHash)
        {
            // Needs only the design right.
            s.Demand("print.design");
            return s.Db.InTransaction(() =>
            {
                // Without a hash every draft row of the template is deleted; with one, only a
                // draft still holding that hash.
                int n = expectedHash == null
                    ? s.Db.Execute("DELETE FROM PrintTemplateVersions WHERE TemplateId=? AND Status=?", templateId, Draft)
                    : s.Db.Execute("DELETE FROM PrintTemplateVersions WHERE TemplateId=? AND Status=? AND JsonHash=?",
                        templateId, Draft, expectedHash);
                // Audited only when something was deleted, e.g. not when an auto-save changed the
                // hash first.
                if (n > 0) new AuditService(s.Db).Log(s.User, "discardDraft", "PrintTemplate", templateId, expectedHash ?? "");
                // Zero tells the caller nothing matched and it should reload.
                return n;
            });
        }

        /// Only a draft that nothing was printed from can go.
        public static void DeleteVersion(Session s, int versionId)
        {
            // Needs the publish right.
            s.Demand("print.publish");
            var v = s.Db.Query("SELECT * FROM PrintTemplateVersions WHERE Id=?",
                new Func<IDataRecord, TplVersion>(MapV), versionId);
            // An unknown id is ignored without an error.
            if (v.Count == 0) return;
            // Checked first: any version referenced by PrintEvents is refused, whatever its
            // status.
            if (s.Db.ScalarInt("SELECT COUNT(*) FROM PrintEvents WHERE TemplateVersionId=?", versionId) > 0)
                throw new BusinessException(L.T("err.tplVersionUsed"));
            // A published version cannot be deleted.
            if (v[0].Status != Draft) throw new BusinessException(L.T("err.tplPublishedImmutable"));
            // The delete also requires Draft status, so the row is removed only while it is still
            // a draft.
            s.Db.Execute("DELETE FROM PrintTemplateVersions WHERE Id=? AND Status=?", versionId, Draft);
        }

        /// Archive removes it from resolution without deleting its history.
        public static void Archive(Session s, int templateId)
        {
            // Uses the default right because it removes assignments.
            s.Demand("print.default");
            s.Db.InTransaction(() =>
            {
                // Versions and print history stay; List hides the template, and Resolve skips it
                // except as the original of a document.
                s.Db.Execute("UPDATE PrintTemplates SET IsArchived=True WHERE Id=?", templateId);
                // Every assignment of the template goes in the same transaction, so it stops being
                // a default everywhere.
                s.Db.Execute("DELETE FROM PrintAssignments WHERE TemplateId=?", templateId);
                // Audit entry for the archive, with no detail text.
                new AuditService(s.Db).Log(s.User, "archive", "PrintTemplate", templateId, null);
            });
        }

        private static void CheckName(string name)
        {
            // A null name is treated as empty.
            name = (name ?? "").Trim();
            // Blank after trimming raises the required-field message for the template name.
            if (string.IsNullOrWhiteSpace(name)) throw new BusinessException(L.T("err.required", L.T("lbl.templateName")));
            // The 80-character limit matches the Cut applied to the stored Name column.
            if (name.Trim().Length > 80) throw new BusinessException(L.T("err.tooLong", L.T("lbl.templateName"), 80));
        }

        public static string LintMessage(LintResult r)
        {
            // Shows at most eight errors, each as a bullet line.
            var lines = r.Errors.Take(8).Select(e => "• " + e.Message).ToList();
            // Example: 11 errors give eight bullets plus one line counting the 3 not shown.
            if (r.Errors.Count > 8) lines.Add(L.T("lint.more", r.Errors.Count - 8));
            // A heading line is followed by the bullets, joined with the platform newline.
            return L.T("err.tplLint") + Environment.NewLine + string.Join(Environment.NewLine, lines.ToArray());
        }

        // ---------------------------------------------------------------- assignment

        /// <summary>
        /// Assign without a guard: whatever holds the slot is overwritten.
        /// </summary>
        public static void Assign(Session s, string docType, string kind, string channel,
            string scope, int templateId)
        {
            // Passes a null guard, so whichever template holds the slot is replaced.
            Assign(s, docType, kind, channel, scope, templateId, null);
        }

        /// <summary>
        /// Assign with an explicit guard: expectedHolder is the holder the UI shows, or
        /// null for an unguarded write. If the slot moved to another template in the
        /// meantime, the assignment is refused and the caller reloads. A lost duplicate-key
        /// race on the insert is retried once.
        /// </summary>
        public static void Assign(Session s, string docType, string kind, string channel,
            string scope, int templateId, int? expectedHolder)
        {
            // The default right is required for every assignment.
            s.Demand("print.default");
            var info = Get(s.Db, templateId);
            // The template must exist, not be archived and have a published version, because the
            // slot checks use that version's content.
            if (info == null || info.IsArchived) throw new BusinessException(L.T("err.tplNotFound"));
            var published = LatestPublished(s.Db, templateId);
            if (published == null) throw new BusinessException(L.T("err.tplNotPublished"));
            var tpl = published.Template;
            // Wrong scope or channel values are programming errors and raise ArgumentException,
            // not a business message.
            if (scope != ScopeCompany && scope != ScopeWorkstation && scope != ScopeUser)
                throw new ArgumentException("scope");
            if (channel != ChannelDoc && channel != ChannelReceipt) throw new ArgumentException("channel");
            // A receipt slot needs a Roll template and a document slot a non-roll one.
            if (channel == ChannelReceipt && !tpl.Roll)
                throw new BusinessException(L.T("err.tplA4OnDoc"));
            if (channel == ChannelDoc && tpl.Roll)
                throw new BusinessException(L.T("err.tplRollOnReceipt"));
            // Non-fiscal families store every row with the wildcard kind.
            if (!TplFamily.Fiscal(info.Family)) kind = Any;
            // The wildcard kind is checked as both Standard and Simplified, so the template must
            // claim both.
            var kinds = kind == Any ? new[] { "Standard", "Simplified" } : new[] { kind };
            // A specific doc type must belong to the family before the claim check.
            if (docType != Any && !TplFamily.DocTypes(info.Family).Contains(docType))
                throw new BusinessException(L.T("err.tplNotClaimed", tpl.Name, "", docType));
            // The wildcard doc type expands to all of the family's doc types, each of which must
            // be claimed.
            var types = docType == Any ? TplFamily.DocTypes(info.Family) : new[] { docType };
            // Every kind and doc-type pair the row would cover must be claimed; the first that is
            // not raises err.tplNotClaimed.
            foreach (var k in kinds) foreach (var dt in types)
                if (!tpl.Claims(k, dt))
                    throw new BusinessException(L.T("err.tplNotClaimed", tpl.Name, TplFamily.Fiscal(info.Family) ? KindText(k) : "", dt));
            // Stored cut to 80 characters, and the same cut key is used in every query below.
            string key = ScopeKeyOf(s.Db, scope, s.User.Id);
            Db db = s.Db;
            // Up to two attempts; the catch below allows the second only after a database
            // exception on the first.
            for (int relearn = 0; relearn < 2; relearn++)
            {
                try
                {
                    db.InTransaction(() =>
                    {
                        // Exactly one row must change, which also confirms inside the transaction
                        // that the template is not archived.
                        if (db.Execute("UPDATE PrintTemplates SET Name=Name WHERE Id=? AND (IsArchived=False OR IsArchived IS NULL)",
                            templateId) != 1) throw new BusinessException(L.T("err.tplNotFound"));
                        // A foreign occupant raced in between reading and writing: refuse.
                        if (expectedHolder.HasValue)
                        {
                            // Current holder of the slot, read inside the transaction.
                            int held = db.ScalarInt(
                                "SELECT TemplateId FROM PrintAssignments WHERE Family=? AND DocType=? AND Kind=? AND Channel=? AND Scope=? AND ScopeKey=?",
                                info.Family, docType, kind, channel, scope, Cut(key, 80));
                            // The slot may still hold the expected template or already this one;
                            // any other holder means it changed after the UI read it.
                            if (held != expectedHolder.Value && held != templateId)
                                throw new BusinessException(L.T("err.tplChangedElsewhere"));
                        }
                        // With a guard the UPDATE only replaces the expected holder or this
                        // template. Without one it overwrites any holder.
                        int updated = db.Execute(expectedHolder.HasValue
                            ? "UPDATE PrintAssignments SET TemplateId=?, SetBy=?, SetAt=? WHERE Family=? AND DocType=? AND Kind=? AND Channel=? AND Scope=? AND ScopeKey=? AND (TemplateId=? OR TemplateId=?)"
                            : "UPDATE PrintAssignments SET TemplateId=?, SetBy=?, SetAt=? WHERE Family=? AND DocType=? AND Kind=? AND Channel=? AND Scope=? AND ScopeKey=?",
                        expectedHolder.HasValue
                            ? new object[] { templateId, s.User.Id, DateTime.Now, info.Family, docType, kind, channel, scope, Cut(key, 80), expectedHolder.Value, templateId }
                            : new object[] { templateId, s.User.Id, DateTime.Now, info.Family, docType, kind, channel, scope, Cut(key, 80) });
                        // With a guard and no row updated, an insert is allowed only when the slot
                        // is empty.
                        if (updated == 0 && expectedHolder.HasValue)
                        {
                            // Only relearn when no row now holds this slot (UPDATE lost a SELECT
                            // race). If a foreign template holds the key, rebinding to 0 rows would
                            // mask the guard with an unrelated INSERT duplicate-key.
                            if (db.ScalarInt(
                                "SELECT COUNT(*) FROM PrintAssignments WHERE Family=? AND DocType=? AND Kind=? AND Channel=? AND Scope=? AND ScopeKey=?",
                                info.Family, docType, kind, channel, scope, Cut(key, 80)) > 0)
                                throw new BusinessException(L.T("err.tplChangedElsewhere"));
                        }
                        // No existing row was updated, so the slot gets a new row.
                        if (updated == 0) {
                            // Inserts the slot row; an insert that collides with one written at
                            // the same moment throws here and leads to the retry below.
                            db.Insert("PrintAssignments", new Row().Set("Family", info.Family).Set("DocType", docType)
                                .Set("Kind", kind).Set("Channel", channel).Set("Scope", scope).Set("ScopeKey", Cut(key, 80))
                                .Set("TemplateId", templateId).Set("SetBy", s.User.Id).Set("SetAt", DateTime.Now));
                        }
                        // Audit text lists scope, key, doc type, kind and channel separated by
                        // slashes.
                        new AuditService(db).Log(s.User, "assign", "PrintTemplate", templateId,
                            scope + "/" + key + "/" + docType + "/" + kind + "/" + channel);
                    });
                    // Success returns at once, so no retry follows.
                    return;
                }
                catch (BusinessException) { throw; }
                catch (Exception ex)
                {
                    // Only a database error is retried, and only once.
                    bool duplicate = ex is System.Data.SqlClient.SqlException
                                  || ex is System.Data.OleDb.OleDbException;
                    // The first SqlException or OleDbException gets one more attempt; other
                    // exceptions, or a second failure, are rethrown.
                    if (relearn >= 1 || !duplicate) throw;
                }
            }
        }

        public static int Unassign(Session s, string docType, string kind, string channel,
            string scope, int templateId)
        {
            // Requires the default right.
            s.Demand("print.default");
            var info = Get(s.Db, templateId);
            // If the template row is gone, the family is taken as SalesDoc.
            string fam = info == null ? "SalesDoc" : info.Family;
            // Collapses kind to the wildcard the same way Assign stores it, so the row can be
            // matched.
            if (!TplFamily.Fiscal(fam)) kind = Any;
            // The scope key is derived from this session's device and user.
            string key = ScopeKeyOf(s.Db, scope, s.User.Id);
            return s.Db.InTransaction(() =>
            {
                // Deletes only this template's row in the slot; a slot held by another template is
                // left alone.
                int n = s.Db.Execute(
                    "DELETE FROM PrintAssignments WHERE Family=? AND DocType=? AND Kind=? AND Channel=? AND Scope=? AND ScopeKey=? AND TemplateId=?",
                    fam, docType, kind, channel, scope, key, templateId);
                // Audited only when a row was deleted.
                if (n > 0)
                    new AuditService(s.Db).Log(s.User, "unassign", "PrintTemplate", templateId,
                        scope + "/" + key + "/" + docType + "/" + kind + "/" + channel);
                // Returns how many rows were removed, 0 or more.
                return n;
            });
        }

        public static int Holder(Db db, string docType, string kind, string channel, string scope)
        {
            // Shorthand for the SalesDoc family.
            return Holder(db, "SalesDoc", docType, kind, channel, scope);
        }

        public static int Holder(Db db, string family, string docType, string kind, string channel, string scope)
        {
            // Uses user id 0, so a user-scope lookup reads key "0".
            return Holder(db, family, docType, kind, channel, scope, 0);
        }

        public static int Holder(Db db, string family, string docType, string kind, string channel, string scope, int userId)
        {
            // Collapses kind for non-fiscal families, matching how Assign stores rows.
            if (!TplFamily.Fiscal(family)) kind = Any;
            string key = ScopeKeyOf(db, scope, userId);
            // The TemplateId in the slot. UseFor passes this as the guard to Assign.
            return db.ScalarInt(
                "SELECT TemplateId FROM PrintAssignments WHERE Family=? AND DocType=? AND Kind=? AND Channel=? AND Scope=? AND ScopeKey=?",
                family, docType, kind, channel, scope, key);
        }

        public static string KindText(string k)
        {
            // Standard and Simplified get their own labels; any other value, including the
            // wildcard, gets the any-kind label.
            return L.T(k == "Standard" ? "tpl.kindStandard" : k == "Simplified" ? "tpl.kindSimplified" : "tpl.kindAny");
        }

        // ---------------------------------------------------------------- resolution

        /// Does this version still pass the CURRENT rules?
        public static LintResult Verdict(Db db, TplVersion v, IPrintMeasurer m)
        {
            // Whether phase-2 rules are on for this database; it is part of both the stored-result
            // check and the cache key.
            var rules = PrintRules.Phase2On(db);
            int rv; bool p2, ok;
            // The stored lint result is reused only if it parses and was made under the same rules
            // version and phase-2 flag.
            if (ParseLint(v.LintJson, out rv, out p2, out ok) && rv == PrintRules.RulesVersion && p2 == rules)
            {
                var stored = new LintResult { RulesVersion = rv, Phase2 = p2 };
                // A stored failure becomes a single "stored" issue asking for review; its original
                // errors are not reloaded.
                if (!ok) stored.Errors.Add(new LintIssue { Code = "stored", Message = L.T("err.tplNeedsReview", v.TemplateId) });
                return stored;
            }
            // The hash is part of the key, so edited content never reuses an older verdict.
            string key = DbKey(db) + "|" + v.Id + "|" + v.Hash + "|" + PrintRules.RulesVersion + "|" + rules;
            lock (CacheLock)
            {
                LintResult cached;
                // A cached result is returned without linting again.
                if (Relint.TryGetValue(key, out cached)) return cached;
            }
            // Linted outside the lock, so two threads may lint the same key; the later result is
            // the one kept.
            var fresh = TemplateLinter.Lint(v.Template, m, Editions.Current.Id, rules);
            lock (CacheLock) Relint[key] = fresh;
            // A failure is audit-logged with at most its first three errors. A logging error is
            // swallowed so the verdict is still returned.
            if (!fresh.Ok)
            {
                try { new AuditService(db).Log(null, "relint", "PrintTemplate", v.TemplateId,
                    "v" + v.VersionNo + " fails rules " + PrintRules.RulesVersion
                    + (rules ? " (phase 2)" : "") + ": " + string.Join("; ", fresh.Errors.Take(3).Select(e => e.ToString()).ToArray())); }
                catch (Exception) { }
            }
            // The fresh result, pass or fail, is returned.
            return fresh;
        }

        private static bool ParseLint(string json, out int rulesVersion, out bool phase2, out bool ok)
        {
            // The out values default to zero and false whenever false is returned.
            rulesVersion = 0; phase2 = false; ok = false;
            // An empty value, as SaveDraft and CreateDraft store it, makes Verdict lint again.
            if (String.IsNullOrEmpty(json)) return false;
            try
            {
                var d = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .DeserializeObject(json) as Dictionary<string, object>;
                // Anything other than a JSON object is rejected.
                if (d == null) return false;
                // A missing key or a value of the wrong type throws, and the catch turns that into
                // false.
                rulesVersion = Convert.ToInt32(d["RulesVersion"]);
                phase2 = (bool)d["Phase2"];
                var errs = d["Errors"] as object[];
                // The result passes when Errors is not an array or is empty.
                ok = errs == null || errs.Length == 0;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// One Document Instance at a time. Candidates in order:
        /// explicit template, the version the document was originally printed with, then
        /// workstation, user and company assignments. A candidate is used only if it is not
        /// archived, supports this doc/kind/channel, and its version passes the current
        /// rules; an incapable candidate is skipped and the next tried.
        /// </summary>
        public static ResolvedTpl Resolve(Db db, string docType, string kind, string channel,
            int? explicitTemplateId, int? originalVersionId, bool originalLegacy,
            IPrintMeasurer m, List<string> skipped)
        {
            // Builds a context from the three slot values and delegates to the family-aware
            // resolver.
            var ctx = Printing.ResolveContext.For(docType, kind, channel);
            // Copies the explicit template id into the context.
            ctx.ExplicitTemplateId = explicitTemplateId;
            // Copies the original version id into the context.
            ctx.OriginalVersionId = originalVersionId;
            // Copies the legacy flag into the context.
            ctx.OriginalLegacy = originalLegacy;
            // Delegates with the same measurer and skipped list.
            return Resolve(db, ctx, m, skipped);
        }

        /// <summary>The family-aware resolver. The
        /// document family comes from the context; assignments are read for that family
        /// only, so two families may legitimately hold the same pair.</summary>
        public static ResolvedTpl Resolve(Db db, Printing.ResolveContext ctx, IPrintMeasurer m, List<string> skipped)
        {
            // Without an assignment table nothing resolves, not even an explicit template.
            if (!db.TableExists("PrintAssignments")) return null;
            // A null list is replaced with a local one, so callers may pass null and get no skip
            // reasons back.
            skipped = skipped ?? new List<string>();
            string family = ctx.Family, docType = ctx.DocType, channel = ctx.Channel;
            // An unknown family, or one that does not claim the doc type, resolves to null.
            var def = TplFamily.Def(family);
            if (def == null || !def.Claims(docType)) return null;
            // For non-fiscal families the kind is the wildcard, matching the stored rows.
            string kind = def.Fiscal ? ctx.Kind : Any;

            // Returns a result for the first acceptable candidate. Each rejection after the
            // archive check adds a reason to skipped.
            Func<TplVersion, string, ResolvedTpl> consider = (v, src) =>
            {
                if (v == null) return null;
                var info = Get(db, v.TemplateId);
                // An archived template may still be used as the original of a document, but not
                // from the other sources.
                if (info == null || (info.IsArchived && src != "original")) return null;
                var t = v.Template;
                if (!TplFamily.Supported(t.Family) || !TplPaper.Supported(t.Paper))
                { skipped.Add(src + ": unsupported"); return null; }
                if (t.Family != family)
                { skipped.Add(src + ": " + t.Name + " is a " + t.Family + " template, not " + family); return null; }
                if (!t.Claims(kind, docType)) { skipped.Add(src + ": " + t.Name + " does not claim " + kind + "/" + docType); return null; }
                // Reads as (channel is Receipt) differing from Roll, so a roll template on Doc or
                // a page template on Receipt is skipped.
                if (channel == ChannelReceipt != t.Roll) { skipped.Add(src + ": " + t.Name + " paper " + t.Paper + " not for channel " + channel); return null; }
                // Checks the version against the current rules via Verdict.
                var lint = Verdict(db, v, m);
                if (!lint.Ok) { skipped.Add(src + ": " + t.Name + " needs review"); return null; }
                return new ResolvedTpl { Info = info, Version = v, Source = src };
            };

            // An explicit template that fails its checks falls through to the next candidates.
            if (ctx.ExplicitTemplateId.HasValue)
            {
                // Uses the latest published version of the explicit template.
                var r = consider(LatestPublished(db, ctx.ExplicitTemplateId.Value), "explicit");
                if (r != null) return r;
            }
            // When an original version is given its result is final: null is returned without
            // trying the assignments.
            if (ctx.OriginalVersionId.HasValue)
                return consider(Version(db, ctx.OriginalVersionId.Value), "original");
            // A legacy document without an original version also gets null, without looking at
            // assignments.
            if (ctx.OriginalLegacy) return null;

            // Rows for this family and channel whose doc type and kind match exactly or by
            // wildcard.
            var rows = Assignments(db).Where(a => a.Family == family && a.Channel == channel
                && (a.DocType == docType || a.DocType == Any) && (a.Kind == kind || a.Kind == Any)).ToList();
            // Workstation first, keyed by the context's device or else this database's device
            // name.
            var scopes = new List<string[]> { new[] { ScopeWorkstation, ctx.Device ?? db.DeviceName, "workstation" } };
            // The user scope is added only for a positive user id.
            if (ctx.UserId > 0) scopes.Add(new[] { ScopeUser, ctx.UserId.ToString(CultureInfo.InvariantCulture), "user" });
            // Company rows are matched on the wildcard key.
            scopes.Add(new[] { ScopeCompany, Any, "company" });
            // Scopes are tried in the order workstation, user, company.
            foreach (var scope in scopes)
                foreach (var a in rows.Where(a => a.Scope == scope[0] && string.Equals(a.ScopeKey, scope[1], StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(a => (a.DocType == Any ? 0 : 2) + (a.Kind == Any ? 0 : 1)).ToList())
                {
                    // Always uses the holder's latest published version; a failing one lets the
                    // next row be tried.
                    var r = consider(LatestPublished(db, a.TemplateId), scope[2]);
                    if (r != null) return r;
                }
            // Null when no candidate passed; skipped explains why each was rejected.
            return null;
        }

        /// Rules-rejected templates that still hold assignments, for design-time warnings.
        public static List<string> NeedsReview(Db db, IPrintMeasurer m)
        {
            // Names of templates that hold assignments but fail the current rules.
            var problems = new List<string>();
            // Each assigned template is checked once, however many slots it holds.
            foreach (int id in Assignments(db).Select(a => a.TemplateId).Distinct())
            {
                var v = LatestPublished(db, id);
                var info = Get(db, id);
                // Templates with no published version or no template row are skipped.
                if (v == null || info == null) continue;
                // An exception from Verdict also lists the template, so a broken version is
                // flagged rather than hidden.
                try { if (!Verdict(db, v, m).Ok) problems.Add(info.Name); }
                catch (Exception) { problems.Add(info.Name); }
            }
            // Template names in the order their ids were first seen among the assignments.
            return problems;
        }

        // ---------------------------------------------------------------- helpers

        private static string DbKey(Db db)
        {
            // Separates cache entries by SQL database name or Jet file path, so equal version ids
            // in two databases do not share results.
            string raw = db.IsSql ? "sql:" + db.Database : "jet:" + db.FilePath;
            return raw ?? string.Empty;
        }

        private static object Cut(string s, int n)
        {
            // Accepts null as empty; returns object so the result can go straight into Row.Set and
            // query parameters.
            s = s ?? "";
            // Shorter strings are returned as they are; longer ones are cut to their first n
            // characters.
            return s.Length <= n ? (object)s : s.Substring(0, n);
        }
    }
}
