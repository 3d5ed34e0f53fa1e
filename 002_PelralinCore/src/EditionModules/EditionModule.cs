namespace Pelralin.Core.EditionModules
{
    using System;
    using System.Collections.Generic;
    using Pelralin.Core.Domain;
    using Pelralin.Core.Infrastructure;
    using Pelralin.Core.Printing;
    using Pelralin.Core.Services;

    /// <summary>
    /// The extension point for an industry edition. Every member except identity is virtual with an
    /// empty default, so an edition overrides only what it needs.
    /// </summary>
    public abstract class EditionModule
    {
        // --- Identity and dependency ---
        public abstract string EditionId { get; }
        public abstract string Version { get; }
        public abstract string RequiredCore { get; }
        /// <summary>
        /// A new empty array is returned on each call, so callers may iterate without a null check.
        /// </summary>
        public virtual string[] LicensedModules { get { return new string[0]; } }

        // --- Exact permission acts (never a family grant) ---
        public virtual string[] PermissionCodes { get { return new string[0]; } }
        public virtual IEnumerable<PermMatrix.Row> MatrixRows() { return new PermMatrix.Row[0]; }
        public virtual IEnumerable<string> SalesClerkPermissions() { return new string[0]; }

        // --- Forward-only schema track ---
        public virtual SchemaTrack Schema { get { return null; } }

        // --- Runtime texts ---
        public virtual void LoadTexts() { }

        // --- Source-copy fidelity ---
        public virtual IEnumerable<string[]> CopyOrderKeys() { return new string[0][]; }

        // --- Draft ownership ---
        public virtual bool OwnsDraft(Db db, int documentId) { return false; }
        /// <summary>
        /// Returning true claims a not-yet-saved draft for the edition.
        /// </summary>
        public virtual bool OwnsNewDraft(Document d) { return false; }
        public virtual void OnDraftDeleted(Db db, Document d) { }
        // The edition gets the FIRST look at the document before the core posts it.
        public virtual void BeforePost(Db db, Document d, string caller) { }

        // --- Bill of materials ---
        public virtual void AddComponents(Db db, IList<int> itemIds, IDictionary<int, List<KeyValuePair<int, decimal>>> into) { }
        public virtual void BeforeItemDelete(Db db, int itemId) { }
        public virtual void OnItemDeleted(Db db, int itemId) { }

        // --- Demo seeding ---
        public virtual void SeedDemo(Session s) { }

        /// <summary>Whether DemoService also seeds the base TRADING sample.</summary>
        public virtual bool DemoUsesTradingSample { get { return true; } }
        // --- Item save ---
        public virtual void BeforeItemSave(Db db, Item it) { }

        // --- Printing ---
        // Every one of these is virtual and defaults to NOTHING.
        public virtual IEnumerable<PrintField> PrintFields() { return new PrintField[0]; }
        public virtual void FillPrintLabels(Db db, Document d,
            IDictionary<string, string> bag) { }
        public virtual IEnumerable<TplFamilyDef> PrintFamilies() { return new TplFamilyDef[0]; }
        public virtual IEnumerable<GalleryEntry> GalleryTemplates() { return new GalleryEntry[0]; }

        // --- Print data ---
        public virtual void FillPrintData(Db db, Document d,
            IDictionary<string, object> bag) { }
    }

    /// <summary>One edition's own schema versioning.
    /// Add steps, never edit one that has shipped.</summary>
    public sealed class SchemaTrack
    {
        public string Key;
        /// <summary>
        /// The latest version equals the step count, so removing or reordering a step changes which
        /// steps count as already applied.
        /// </summary>
        public int Latest { get { return Steps.Count; } }
        /// <summary>
        /// Each entry is a key with its SQL. Steps run in list order and only ever forward.
        /// </summary>
        public List<string[]> Steps = new List<string[]>();   // { key, sql } - applied IN ORDER
        // A hand-written statement that cannot be expressed as a [key, sql] step. Receives the
        // CURRENT version.
        public Action<Db, int> AfterStep;
    }
}
