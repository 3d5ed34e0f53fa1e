/*
 * Exports and imports print templates as self-contained JSON packs that carry a template, its
 * header fields and the image bytes it references. Export picks a stored version and hands it to
 * Pack, which writes the JSON by hand around serializer-escaped values. ReadFile reverses this,
 * checking every header field, fingerprint and size limit before it returns the template and only
 * the images it references. Import runs ReadFile, can re-encode the images and re-point the
 * elements to them, lints the result, and stores images, draft and audit entry through one
 * InTransaction call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.Printing
{
    /// <summary>
    /// Moving a template between machines (<c>.mhtpl</c>): a JSON pin of the exact Tpl plus its
    /// referenced image bytes, each checked against its fingerprint on reading. A pack without images stays
    /// formatVersion 1; a pack that carries images declares version 2.
    /// </summary>
    public static class TemplateTransfer
    {
        public const string Extension = ".mhtpl";
        public const string Format = "mhtpl";
        public const int FormatVersion = 2;
        /// <summary>
        /// Upper bound of 6 MiB (6,291,456) on the pack text; ReadFile compares it with the string
        /// length in characters and also uses it as the parser's MaxJsonLength.
        /// </summary>
        public const int MaxFile = 6 * 1024 * 1024;

        public static string AppVersion
        {
            get { Version v = typeof(TemplateTransfer).Assembly.GetName().Version; return v.Major + "." + v.Minor + "." + v.Build; }
        }

        public static string Export(Session s, int templateId)
        {
            s.Demand("print.transfer");
            // Prefers the latest published version and falls back to the draft only when nothing
            // is published.
            TplVersion v = TemplateStore.LatestPublished(s.Db, templateId) ?? TemplateStore.DraftOf(s.Db, templateId);
            if (v == null) throw new BusinessException(L.T("err.tplNotFound"));
            string text = Pack(v.Template, AppVersion, TemplateImages.Load(s.Db, TemplateImages.HashesOf(v.Template)));
            // The audit note records the version number, the template hash and the hash of the
            // whole exported text, so a file can later be matched to its export.
            new AuditService(s.Db).Log(s.User, "export", "PrintTemplate", templateId, "v" + v.VersionNo + " " + v.Hash + " file " + TemplateJson.Hash(text));
            return text;
        }

        /// <summary>A pack without any image stays version 1 so an older binary still reads it; one with images says 2.</summary>
        public static string Pack(Tpl t, string appVersion) { return Pack(t, appVersion, null); }

        public static string Pack(Tpl t, string appVersion, IDictionary<string, byte[]> images)
        {
            images = images ?? new Dictionary<string, byte[]>();
            string template = TemplateJson.Write(t);
            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            StringBuilder sb = new StringBuilder("{");
            sb.Append("\"format\":").Append(ser.Serialize(Format));
            // The declared version depends only on whether images are present: zero images gives 1
            // and one or more gives FormatVersion (2).
            sb.Append(",\"formatVersion\":").Append((images.Count > 0 ? FormatVersion : 1).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"appVersion\":").Append(ser.Serialize(appVersion ?? ""));
            sb.Append(",\"family\":").Append(ser.Serialize(t.Family ?? ""));
            sb.Append(",\"kinds\":").Append(ser.Serialize(t.Kinds ?? new List<string>()));
            sb.Append(",\"paper\":").Append(ser.Serialize(t.Paper ?? ""));
            sb.Append(",\"name\":").Append(ser.Serialize(t.Name ?? ""));
            // The hash covers the template JSON text exactly as embedded on the next line, and
            // ReadFile recomputes it over that same string.
            sb.Append(",\"hash\":").Append(ser.Serialize(TemplateJson.Hash(template)));
            sb.Append(",\"template\":").Append(ser.Serialize(template));
            sb.Append(",\"images\":[");
            bool first = true;
            // Ordinal key order makes the same image set produce the same image array on every
            // export.
            foreach (KeyValuePair<string, byte[]> kv in images.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"hash\":").Append(ser.Serialize(kv.Key))
                  .Append(",\"mime\":").Append(ser.Serialize(TemplateImages.Sniff(kv.Value) ?? ""))
                  .Append(",\"data\":").Append(ser.Serialize(Convert.ToBase64String(kv.Value)))
                  .Append('}');
            }
            sb.Append("]");
            sb.Append("}");
            return sb.ToString();
        }

        public static Tpl ReadTemplate(string text)
        {
            Dictionary<string, byte[]> img;
            return ReadFile(text, out img);
        }

        /// <summary>Validate and unpack a .mhtpl: the template, with its image bytes (verified against the pack's own fingerprints).</summary>
        public static Tpl ReadFile(string text, out Dictionary<string, byte[]> images)
        {
            images = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text) || text.Length > MaxFile)
                throw new BusinessException(L.T("err.tplFile"));
            Dictionary<string, object> root;
            try
            {
                // RecursionLimit 10 caps how deeply nested the JSON may be. Any parse failure is
                // turned into the same generic file error.
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = MaxFile, RecursionLimit = 10 };
                root = ser.DeserializeObject(text) as Dictionary<string, object>;
            }
            catch (Exception) { throw new BusinessException(L.T("err.tplFile")); }
            if (root == null || Str(root, "format") != Format) throw new BusinessException(L.T("err.tplFile"));
            object v;
            // A missing or non-integer formatVersion becomes 0 and is rejected on the next line,
            // while values above FormatVersion get their own message that names the version.
            int formatVersion = root.TryGetValue("formatVersion", out v) && v is int ? (int)v : 0;
            if (formatVersion < 1) throw new BusinessException(L.T("err.tplFile"));
            if (formatVersion > FormatVersion) throw new BusinessException(L.T("err.tplFormat", formatVersion));
            object raw;
            root.TryGetValue("images", out raw);
            ICollection arr = raw as ICollection;
            // An images value that is present but is not a collection rejects the file, and a
            // missing images value simply means no images.
            if (raw != null && (arr == null || raw is string)) throw new BusinessException(L.T("err.tplFile"));
            if (arr != null)
                foreach (object o in arr)
                {
                    Dictionary<string, object> e = o as Dictionary<string, object>;
                    if (e == null) throw new BusinessException(L.T("err.tplFile"));
                    string hash = Str(e, "hash");
                    string data = Str(e, "data");
                    byte[] bytes;
                    try { bytes = Convert.FromBase64String(data ?? ""); }
                    catch (Exception) { throw new BusinessException(L.T("err.tplFile")); }
                    TemplateImages.Check(bytes);
                    // Each image must carry a hash equal to the digest of its decoded bytes, and
                    // the bytes are checked before that comparison. With a duplicate hash, the
                    // later entry wins.
                    if (hash == null || TemplateImages.HashOf(bytes) != hash) throw new BusinessException(L.T("err.tplFileHash"));
                    images[hash] = bytes;
                }
            // The combined image size is limited to 1 MiB (1,048,576 bytes), summed in long
            // arithmetic.
            if (images.Values.Sum(x => (long)x.Length) > 1024L * 1024L) throw new BusinessException(L.T("err.tplImagesTotal", 1024));
            string templateText = Str(root, "template");
            // The embedded template text must match the header hash before it is parsed at all.
            if (string.IsNullOrEmpty(templateText) || TemplateJson.Hash(templateText) != Str(root, "hash")) throw new BusinessException(L.T("err.tplFileHash"));
            Tpl t = TemplateJson.Read(templateText);
            // The family, paper and kinds written in the header must equal those in the parsed
            // template, so the outer fields cannot claim something the template does not contain.
            if (t.Family != Str(root, "family") || t.Paper != Str(root, "paper")) throw new BusinessException(L.T("err.tplFile"));
            object rawKinds;
            IEnumerable kindsList = root.TryGetValue("kinds", out rawKinds) ? rawKinds as IEnumerable : null;
            List<string> kinds = kindsList != null ? kindsList.Cast<object>().Select(x => x as string).ToList() : new List<string>();
            if (!kinds.SequenceEqual(t.Kinds)) throw new BusinessException(L.T("err.tplFile"));
            // Every image the template references must be in the pack. Images it does not
            // reference are then dropped, so the caller receives only the images in use.
            foreach (string need in TemplateImages.HashesOf(t))
                if (!images.ContainsKey(need)) throw new BusinessException(L.T("err.tplImageMissing"));
            foreach (string extra in images.Keys.Where(x => !TemplateImages.HashesOf(t).Contains(x)).ToList()) images.Remove(extra);
            return t;
        }

        /// <summary>Reads, lints and stores the pin as an editable draft (v1).</summary>
        public static int Import(Session s, string text, IPrintMeasurer m, out LintResult lint)
        {
            return Import(s, text, m, null, out lint);
        }

        /// <summary>Reads, optionally re-encodes its images, lints, and stores the pin as an editable draft (v1).</summary>
        public static int Import(Session s, string text, IPrintMeasurer m, Func<byte[], byte[]> reencode, out LintResult lint)
        {
            s.Demand("print.transfer"); s.Demand("print.design");
            Dictionary<string, byte[]> img;
            Tpl t = ReadFile(text, out img);
            // If reencode is null or there are no images, the pack's bytes are kept unchanged.
            if (reencode != null && img.Count > 0)
            {
                // an image is addressed by the digest of its bytes (element.ImageHash), so re-encoding changes
                // the address: recompute every digest and follow the reference
                Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
                Dictionary<string, byte[]> redone = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, byte[]> kv in img)
                {
                    byte[] b = reencode(kv.Value);
                    TemplateImages.Check(b);
                    string h = TemplateImages.HashOf(b);
                    // If two images re-encode to identical bytes, both old hashes map to one new
                    // hash and only one copy is kept in redone.
                    map[kv.Key] = h; redone[h] = b;
                }
                foreach (TplElement e in t.Elements)
                    if (!string.IsNullOrEmpty(e.ImageHash) && map.ContainsKey(e.ImageHash)) e.ImageHash = map[e.ImageHash];
                img = redone;
            }
            lint = TemplateLinter.Lint(t, m, Editions.Current.Id, PrintRules.Phase2On(s.Db));
            // Only error codes in Refuse stop the import, and the exception message lists just
            // those errors.
            List<LintIssue> hard = lint.Errors.Where(e => Refuse.Contains(e.Code)).ToList();
            if (hard.Count > 0) { LintResult rej = new LintResult(); rej.Errors.AddRange(hard); throw new BusinessException(L.T("err.tplFileRefused") + Environment.NewLine + TemplateStore.LintMessage(rej)); }
            t.Name = (t.Name ?? "").Trim();
            if (t.Name.Length == 0) t.Name = L.T("tpl.imported");
            // For example, a 100-character name is cut to its first 80 characters and then
            // trimmed.
            if (t.Name.Length > 80) t.Name = t.Name.Substring(0, 80).Trim();  // trim again: the cut can end on a space
            t.SystemKey = ""; t.SystemRevision = 0;                          // a pin cannot impersonate a system template
            // The copies exist because a lambda cannot capture the out parameter lint.
            LintResult lr = lint; Tpl tt = t; Dictionary<string, byte[]> imgs2 = img;
            return s.Db.InTransaction(() =>
            {
                // Images are stored with the current user's id, or with null when the session has
                // no user.
                foreach (byte[] b in imgs2.Values) TemplateImages.Store(s.Db, b, s.User != null ? (int?)s.User.Id : null);
                int id = TemplateStore.CreateDraft(s, tt, lr, "import");
                // The audit note records the hash of the original file text, not the re-encoded
                // content, and adds the lint error count when lint did not pass.
                new AuditService(s.Db).Log(s.User, "import", "PrintTemplate", id, "file " + TemplateJson.Hash(text) + (lr.Ok ? "" : " (" + lr.Errors.Count + " lint errors)"));
                return id;
            });
        }

        // Lint errors that refuse an imported file; any other error leaves it stored as a draft.
        private static readonly string[] Refuse = { "structure", "elementType", "family", "paper", "binding", "fiscalBinding", "qrBinding" };
        /// <summary>
        /// Returns null both for a missing key and for a value that is not a string, so a later
        /// comparison against a string treats the two cases alike.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k) { object v; if (!d.TryGetValue(k, out v)) return null; return v as string; }
    }

    /// <summary>Raised when a protected system template refuses an edit. Carried on an ordinary BusinessException
    /// subtype so every catch site still shows its message.</summary>
    public sealed class TplLockException : BusinessException
    {
        public string Rule { get; private set; }
        public string Register { get; private set; }
        /// <summary>
        /// Rule and Register are set only here, and their meaning is left to the code that throws
        /// and catches this exception.
        /// </summary>
        public TplLockException(string message, string rule, string register) : base(message) { Rule = rule; Register = register; }
    }
}
