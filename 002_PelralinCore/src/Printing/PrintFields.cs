namespace Pelralin.Core.Printing
{
    /// <summary>One DATA field the designer's Data pane can drop as a dynamic value
    /// (a text box's DataSource).</summary>
    public sealed class PrintField
    {
        public string Key, CaptionAr, CaptionEn;
        public PrintFieldType Type;

        /// <summary>The template families this field belongs to.</summary>
        public string[] Families = new string[0];

        public static PrintField Of(string key, string ar, string en, PrintFieldType type,
            params string[] families)
        {
            return new PrintField {
                Key = key, CaptionAr = ar, CaptionEn = en, Type = type, Families = families,
                Ltr = type != PrintFieldType.Text
            };
        }
        /// <summary>A fiscal value.</summary>
        public bool Fiscal;
        /// <summary>A LTR field (every non-text type) — bidi runs keep their characters
        /// left-to-right inside the Arabic paragraph.</summary>
        public bool Ltr;
    }

    /// <summary>One gallery entry: a system layout built by its factory. It carries a stable
    /// Key + Revision: the stamp a copied template remembers for reset and update.</summary>
    public sealed class GalleryEntry
    {
        public string Key = "", NameAr = "", NameEn = "", DescriptionAr = "", Paper = "A4",
                      Family = "SalesDoc", Edition;
        public int Revision = 1;
        /// <summary>
        /// Must be set before Build is called; Build invokes it without a null check.
        /// </summary>
        internal System.Func<Tpl> Factory;

        /// <summary>Builds the entry's template, stamped with its system key and revision.</summary>
        public Tpl Build()
        {
            var t = Factory();
            t.SystemKey = Key;
            t.SystemRevision = Revision;
            // A stable id per frame, so a repeat install UPDATES instead of duplicating.
            if (string.IsNullOrEmpty(t.Id))
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    t.Id = new System.Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("mehwar-gallery:" + Key))).ToString("D");
            // With no name from the factory, the template takes the Arabic name.
            if (string.IsNullOrEmpty(t.Name)) t.Name = NameAr;
            return t;
        }
    }
}
