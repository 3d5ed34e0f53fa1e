using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;
using Pelralin.Core.Printing;
using Pelralin.Core.EditionModules;
namespace Pelralin.Core.Printing {
/// <summary>One resolved name in both languages.</summary>
public sealed class LabelPair {
    /// <summary>
    /// Both names start empty rather than null, so Pick and IsEmpty never see a null from a freshly
    /// built pair.
    /// </summary>
    public string Ar = "", En = "";
    /// <summary>
    /// Falls back to the Arabic name when English is empty: Ar="X", En="" gives "X" even when
    /// English is asked for.
    /// </summary>
    public string Pick(bool ar) { return ar || string.IsNullOrEmpty(En) ? Ar : En; }
    public bool IsEmpty { get { return string.IsNullOrEmpty(Ar) && string.IsNullOrEmpty(En); } }
}

/// <summary>The wording bound to ONE line of the voucher: the item, its unit, the account worked
/// on and the party's name - each with both languages kept separately.</summary>
public sealed class LineLabel {
    public int LineNum;
    public string Code = "", NameAr = "", NameEn = "";
    public string UnitAr = "", UnitEn = "";
    public string AccCode = "", AccAr = "", AccEn = "";
    public string PartyAr = "", PartyEn = "";
}

/// <summary>Everything a voucher's word bindings need, already resolved: one stored row's
/// payload, or the names rebuilt from the masters.</summary>
public sealed class DocLabels {
    /// <summary>
    /// Keyed by line number, so two lines sharing a number keep only the last one written.
    /// </summary>
    public readonly Dictionary<int, LineLabel> Lines = new Dictionary<int, LineLabel>();
    public LabelPair Warehouse = new LabelPair(), ToWarehouse = new LabelPair(),
        Rep = new LabelPair(), CostCenter = new LabelPair(), Project = new LabelPair();
    public string Cashier = "";
    /// <summary>An edition's wording, by name.</summary>
    public readonly SortedDictionary<string, string> Edition = new SortedDictionary<string, string>(StringComparer.Ordinal);
    /// <summary>The payload as it was read back or built, the very bytes the checksum speaks for.</summary>
    public string Json = "";
    /// <summary>Read from the store's own table rather than rebuilt from the live masters.</summary>
    public bool FromStore;
    /// <summary>The row did not match its checksum, or the document was never stored into the
    /// table: this print was rebuilt from the masters, and it says so.</summary>
    public bool Reconstructed;
    /// <summary>
    /// Returns null for a line number with no entry; callers must handle it.
    /// </summary>
    public LineLabel Line(int lineNum) { LineLabel l; return Lines.TryGetValue(lineNum, out l) ? l : null; }
}

public static class PrintLabels {
    /// <summary>The payload's shape version. Bump when the keys below change meaning.</summary>
    public const int ModelVersion = 1;
    /// <summary>
    /// Reconstructed here is the flag stored with the row, not the result of verification.
    /// </summary>
    private sealed class StoredRow { public string Json; public string Checksum; public bool Reconstructed; }

    /// <summary>Commands the last posting's label write issued.</summary>
    public static long LastBuildCommands;

    /// <summary>Every posted voucher owns its label rows.</summary>
    public static bool Stored(Document d) { return d != null && d.Id > 0 && d.Type.Posts && d.Status != "D"; }

    /// <summary>The posting engine's call: build this document's labels from the masters AS THEY
    /// ARE RIGHT NOW and store them, inside the transaction already in flight. A failure here must
    /// not stop a posting that is otherwise sound: it is audited, and the next print
    /// falls back to building from the masters and says so.</summary>
    internal static void WriteAtPosting(Db db, Document d, User user) {
        // Counts only the commands issued from here on, so LastBuildCommands covers this
        // document's label work alone.
        long before = Db.CommandsIssued;
        string json;
        try {
            // Runs before the build so that a raised failure takes the same audit-and-return path
            // as a build error.
            DocumentService.Fail("printLabels");
            json = Build(db, d).Json;
        } catch (Exception ex) {
            Audit(db, user, d.Id, "fail", ex.GetType().Name + ": " + ex.Message);
            return;
        }
        // A savepoint, not a rollback of the whole transaction: a failed insert undoes only its
        // own work and leaves the posting intact.
        db.Savepoint("PrintLabels");
        try {
            Insert(db, d.Id, json, false);
        } catch (Exception ex) {
            // The rollback's own failure is swallowed so the audit below still runs.
            try { db.RollbackTo("PrintLabels"); } catch (Exception) { }
            Audit(db, user, d.Id, "fail", ex.GetType().Name + ": " + ex.Message);
        }
        // Not reached when the build fails, so the previous value stays.
        LastBuildCommands = Db.CommandsIssued - before;
    }

    /// <summary>The printed vouchers' reader: the stored copy, VERIFIED.
    ///
    /// A row whose checksum no longer matches the payload is not printed wrong: the live masters
    /// are read instead and the print is marked RECONSTRUCTED, so the two answers are never confused.
    ///
    /// When no row exists, the print builds from the masters and WRITES the row, marked
    /// Reconstructed, inside one transaction. Every later print then reads that row and
    /// is verified by its checksum.
    ///
    /// A print of an archive copy, or one asked not to store, never writes.</summary>
    public static DocLabels Get(Db db, Document d, bool store = true) {
        // Unstored documents are rebuilt on every print and are never marked Reconstructed.
        if (!Stored(d)) return Build(db, d);
        StoredRow row = Read(db, d.Id);
        if (row != null) return Verify(db, d, row);
        DocLabels built = Build(db, d);
        built.Reconstructed = true;
        // The rebuilt copy is still marked Reconstructed even when it is not written.
        if (db.ArchiveCopy || !store) return built;
        try {
            // save-then-verify: a concurrent print may have just written the row; the write below
            // is a no-op UPDATE in that case, and the re-read then takes whichever copy won.
            db.InTransaction(() => {
                // A no-op update that takes a write lock on the document row, so two prints of the
                // same document queue here before the count check.
                db.Execute("UPDATE Documents SET ModifiedAt=ModifiedAt WHERE Id=?", d.Id);
                // Inserts only when no row exists, so a row another print wrote first is kept
                // rather than duplicated.
                if (db.ScalarInt("SELECT COUNT(*) FROM DocPrintLabels WHERE DocumentId=?", d.Id) == 0)
                    Insert(db, d.Id, built.Json, true);
            });
        } catch (Exception) {
            // any failure: leave it; this print still gets the rebuilt copy, marked reconstructed.
        }
        // Reads back after writing, so a print that lost the race returns the winner's copy,
        // verified like any stored row.
        row = Read(db, d.Id);
        return row != null ? Verify(db, d, row) : built;
    }

    /// <summary>A stored payload is used only when its checksum speaks for it and it still parses;
    /// anything else rebuilds from the masters and is marked.</summary>
    private static DocLabels Verify(Db db, Document d, StoredRow row) {
        DocLabels got = null;
        // The case-insensitive compare accepts the checksum in either hex case; Sha256 itself
        // always emits uppercase.
        if (string.Equals(Sha256(row.Json), row.Checksum, StringComparison.OrdinalIgnoreCase)) {
            // A payload that matches its checksum but fails to parse is treated the same as a
            // mismatch.
            try { got = Parse(row.Json); } catch (Exception) { got = null; }
        }
        if (got == null) {
            // No user is passed, so the audit row has no actor; each mismatched print writes a new
            // one.
            Audit(db, null, d.Id, "checksum",
                "stored labels do not match their checksum: rebuilt from master data for this print");
            DocLabels rebuilt = Build(db, d); rebuilt.Reconstructed = true;
            return rebuilt;
        }
        got.FromStore = true;
        // Keeps the stored flag, so a row first written by a print still reads as reconstructed on
        // every later print.
        got.Reconstructed = row.Reconstructed;
        return got;
    }

    private static void Insert(Db db, int docId, string json, bool reconstructed) {
        // The checksum is computed over exactly the json stored, so any later change to LabelsJson
        // fails Verify.
        db.Execute("INSERT INTO DocPrintLabels (DocumentId, ModelVersion, LabelsJson, Checksum, BuiltAt, Reconstructed)" +
            " VALUES (?, ?, ?, ?, ?, ?)", docId, ModelVersion, json, Sha256(json), DateTime.Now, reconstructed);
    }

    /// <summary>One audit row about the label table.</summary>
    private static void Audit(Db db, User user, int docId, string action, string details) {
        // Details are cut to 900 characters, and a failing audit is swallowed so it can never
        // break the posting or the print.
        try { new AuditService(db).Log(user, action, "DocPrintLabels", docId,
            details.Length > 900 ? details.Substring(0, 900) : details); }
        catch (Exception) { }
    }

    private static StoredRow Read(Db db, int docId) {
        List<StoredRow> got = db.Query("SELECT LabelsJson, Checksum, Reconstructed FROM DocPrintLabels" +
            " WHERE DocumentId=?", r => new StoredRow { Json = Db.S(r, "LabelsJson"),
                Checksum = Db.S(r, "Checksum"), Reconstructed = Db.B(r, "Reconstructed") }, docId);
        // Only the first row is used if several exist for one document.
        return got.Count > 0 ? got[0] : null;
    }

    public static string Sha256(string s) {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))).Replace("-", "");
    }

    private static string In(IEnumerable<int> ids) {
        // Ids are deduplicated, sorted and formatted invariantly; for [5,3,5] this gives "3,5".
        // Callers check for an empty list first, since "IN ()" is invalid SQL.
        return string.Join(",", ids.Distinct().OrderBy(x => x).Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray());
    }

    /// <summary>The posting engine's resolution, and the rebuild path's too: one round trip per
    /// master kind the document touches, no matter how many lines it carries.</summary>
    public static DocLabels Build(Db db, Document d) {
        DocLabels lab = new DocLabels();
        // Ids missing from the master tables simply leave their fields empty on the line.
        List<int> itemIds = d.Lines.Where(l => l.ItemId.HasValue).Select(l => l.ItemId.Value).ToList();
        List<int> unitIds = d.Lines.Where(l => l.UnitId.HasValue).Select(l => l.UnitId.Value).ToList();
        Dictionary<int, string[]> items = new Dictionary<int, string[]>(), units = new Dictionary<int, string[]>();
        if (itemIds.Count > 0)
            foreach (var r in db.Query("SELECT Id, Code, NameAr, NameEn FROM Items WHERE Id IN (" + In(itemIds) + ")",
                rd => new { Id = Db.I(rd, "Id"), V = new[] { Db.S(rd, "Code"), Db.S(rd, "NameAr"), Db.S(rd, "NameEn") } }))
                items[r.Id] = r.V;
        if (unitIds.Count > 0)
            foreach (var r in db.Query("SELECT Id, NameAr, NameEn FROM Units WHERE Id IN (" + In(unitIds) + ")",
                rd => new { Id = Db.I(rd, "Id"), V = new[] { Db.S(rd, "NameAr"), Db.S(rd, "NameEn") } }))
                units[r.Id] = r.V;

        List<int> partyIds = d.Lines.Where(l => l.PartyId.HasValue).Select(l => l.PartyId.Value).ToList();
        Dictionary<int, string[]> parties = new Dictionary<int, string[]>();
        Dictionary<int, int> partyAcc = new Dictionary<int, int>();
        Dictionary<int, string[]> accounts = new Dictionary<int, string[]>();
        // Parties and accounts are resolved only for account-line documents; other types carry no
        // account or party names.
        if (d.Type.Lines == LineKind.Accounts) {
            if (partyIds.Count > 0)
                foreach (var r in db.Query("SELECT Id, NameAr, NameEn, AccountId FROM Parties WHERE Id IN (" + In(partyIds) + ")",
                    rd => new { Id = Db.I(rd, "Id"), V = new[] { Db.S(rd, "NameAr"), Db.S(rd, "NameEn") }, A = Db.I(rd, "AccountId") })) {
                    parties[r.Id] = r.V; partyAcc[r.Id] = r.A;
                }
            // A party's own account takes precedence over the line's AccountId; a line with
            // neither gives 0, which is filtered out.
            List<int> accIds = d.Lines.Select(l => l.PartyId.HasValue && partyAcc.ContainsKey(l.PartyId.Value) ? partyAcc[l.PartyId.Value] : (l.AccountId ?? 0))
                .Where(x => x > 0).ToList();
            if (accIds.Count > 0)
                foreach (var r in db.Query("SELECT Id, Code, NameAr, NameEn FROM Accounts WHERE Id IN (" + In(accIds) + ")",
                    rd => new { Id = Db.I(rd, "Id"), V = new[] { Db.S(rd, "Code"), Db.S(rd, "NameAr"), Db.S(rd, "NameEn") } }))
                    accounts[r.Id] = r.V;
        }

        foreach (DocLine l in d.Lines) {
            LineLabel ll = new LineLabel { LineNum = l.LineNum };
            string[] v;
            if (l.ItemId.HasValue && items.TryGetValue(l.ItemId.Value, out v)) { ll.Code = v[0]; ll.NameAr = v[1]; ll.NameEn = v[2]; }
            if (l.UnitId.HasValue && units.TryGetValue(l.UnitId.Value, out v)) { ll.UnitAr = v[0]; ll.UnitEn = v[1]; }
            if (d.Type.Lines == LineKind.Accounts) {
                // The same precedence as accIds above, so every account looked up here was
                // fetched.
                int acc = l.PartyId.HasValue && partyAcc.ContainsKey(l.PartyId.Value) ? partyAcc[l.PartyId.Value] : (l.AccountId ?? 0);
                if (accounts.TryGetValue(acc, out v)) { ll.AccCode = v[0]; ll.AccAr = v[1]; ll.AccEn = v[2]; }
                if (l.PartyId.HasValue && parties.TryGetValue(l.PartyId.Value, out v)) { ll.PartyAr = v[0]; ll.PartyEn = v[1]; }
            }
            lab.Lines[l.LineNum] = ll;
        }

        // One round trip for the doc-level names and the cashier, unioned.
        List<string> sel = new List<string>();
        List<int> refs = new List<int>();
        if (d.WarehouseId.HasValue) refs.Add(d.WarehouseId.Value);
        if (d.ToWarehouseId.HasValue) refs.Add(d.ToWarehouseId.Value);
        // Both warehouses go in one IN list; a transfer to the same warehouse returns a single row
        // that fills both names.
        if (refs.Count > 0) sel.Add("SELECT 'W' AS K, Id, NameAr, NameEn FROM Warehouses WHERE Id IN (" + In(refs) + ")");
        if (d.SalesRepId.HasValue) sel.Add("SELECT 'R' AS K, Id, NameAr, NameEn FROM SalesReps WHERE Id=" + d.SalesRepId.Value.ToString(CultureInfo.InvariantCulture));
        if (d.CostCenterId.HasValue) sel.Add("SELECT 'C' AS K, Id, NameAr, NameEn FROM CostCenters WHERE Id=" + d.CostCenterId.Value.ToString(CultureInfo.InvariantCulture));
        if (d.ProjectId.HasValue) sel.Add("SELECT 'P' AS K, Id, NameAr, NameEn FROM Projects WHERE Id=" + d.ProjectId.Value.ToString(CultureInfo.InvariantCulture));
        // The poster is named when set, otherwise the creator.
        int? who = d.PostedBy ?? d.CreatedBy;
        // FullName and UserName are aliased to the two name columns so every branch of the UNION
        // has the same shape.
        if (who.HasValue) sel.Add("SELECT 'U' AS K, Id, FullName AS NameAr, UserName AS NameEn FROM Users WHERE Id=" + who.Value.ToString(CultureInfo.InvariantCulture));
        if (sel.Count > 0)
            foreach (var r in db.Query(string.Join(" UNION ALL ", sel.ToArray()), rd => new {
                K = Db.S(rd, "K"), Id = Db.I(rd, "Id"), P = new LabelPair { Ar = Db.S(rd, "NameAr"), En = Db.S(rd, "NameEn") } })) {
                // Checked against each id separately, not with else, so one row can fill both the
                // source and the target warehouse.
                if (r.K == "W" && d.WarehouseId == r.Id) lab.Warehouse = r.P;
                if (r.K == "W" && d.ToWarehouseId == r.Id) lab.ToWarehouse = r.P;
                if (r.K == "R") lab.Rep = r.P;
                if (r.K == "C") lab.CostCenter = r.P;
                if (r.K == "P") lab.Project = r.P;
                // The full name is preferred; a blank one falls back to the login name.
                if (r.K == "U") lab.Cashier = string.IsNullOrWhiteSpace(r.P.Ar) ? r.P.En : r.P.Ar;
            }

        EditionRegistry.FillPrintLabels(db, d, lab.Edition);
        // Json is built last, after the edition entries, so the checksum covers everything in the
        // payload.
        lab.Json = Write(lab);
        return lab;
    }

    // ---------------------------------------------------------------- the payload

    /// <summary>Compact, hand-rolled JSON with a FIXED key order and both scripts as stored, so
    /// the bytes the checksum speaks for are the same on every machine. The checksum is a
    /// SHA-256 over the exact UTF-8 bytes of the stored payload, and the store verifies it
    /// before it trusts a row.</summary>
    private static string Write(DocLabels lab) {
        StringBuilder b = new StringBuilder();
        // The version goes first, and the keys follow in a fixed order, so equal labels always
        // give equal bytes and the same checksum.
        b.Append("{\"v\":").Append(ModelVersion.ToString(CultureInfo.InvariantCulture));
        List<string> doc = new List<string>();
        Pair(doc, "wh", lab.Warehouse); Pair(doc, "toWh", lab.ToWarehouse);
        Pair(doc, "rep", lab.Rep); Pair(doc, "cc", lab.CostCenter); Pair(doc, "prj", lab.Project);
        if (!string.IsNullOrEmpty(lab.Cashier)) doc.Add(Str("cashier") + ":" + Str(lab.Cashier));
        // The doc object is omitted entirely when every name is empty; Parse then leaves the
        // defaults.
        if (doc.Count > 0) b.Append(",\"doc\":{").Append(string.Join(",", doc.ToArray())).Append("}");
        b.Append(",\"lines\":[");
        bool first = true;
        // Lines are sorted by number so that dictionary order cannot change the bytes.
        foreach (LineLabel l in lab.Lines.Values.OrderBy(x => x.LineNum)) {
            List<string> f = new List<string>();
            f.Add("\"n\":" + l.LineNum.ToString(CultureInfo.InvariantCulture));
            Field(f, "c", l.Code); Field(f, "ar", l.NameAr); Field(f, "en", l.NameEn);
            Field(f, "ua", l.UnitAr); Field(f, "ue", l.UnitEn);
            Field(f, "ac", l.AccCode); Field(f, "aa", l.AccAr); Field(f, "ae", l.AccEn);
            Field(f, "pa", l.PartyAr); Field(f, "pe", l.PartyEn);
            if (!first) b.Append(","); first = false;
            b.Append("{").Append(string.Join(",", f.ToArray())).Append("}");
        }
        b.Append("]");
        // Empty edition values are skipped, so an edition made of only empty values writes
        // "ed":{}.
        if (lab.Edition.Count > 0) {
            List<string> e = new List<string>();
            foreach (KeyValuePair<string, string> kv in lab.Edition)
                if (!string.IsNullOrEmpty(kv.Value)) e.Add(Str(kv.Key) + ":" + Str(kv.Value));
            b.Append(",\"ed\":{").Append(string.Join(",", e.ToArray())).Append("}");
        }
        b.Append("}");
        return b.ToString();
    }
    /// <summary>
    /// Empty fields are dropped, and Parse reads a missing key back as "", so the round trip is
    /// unchanged.
    /// </summary>
    private static void Field(List<string> f, string k, string v) { if (!string.IsNullOrEmpty(v)) f.Add(Str(k) + ":" + Str(v)); }
    private static void Pair(List<string> f, string k, LabelPair p) { if (!p.IsEmpty) f.Add(Str(k) + ":[" + Str(p.Ar) + "," + Str(p.En) + "]"); }
    private static string Str(string s) {
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in s ?? "") {
            if (c == '"') b.Append("\\\"");
            else if (c == '\\') b.Append("\\\\");
            else if (c < 0x20 || c == 0x2028 || c == 0x2029)
                b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }
    /// <summary>Reads what Write produces; a payload that is not a JSON object, or a line without
    /// its number, comes back as an exception the verifier turns into "rebuild".</summary>
    private static DocLabels Parse(string json) {
        JavaScriptSerializer js = new JavaScriptSerializer();
        // Raises the serializer's payload limit to 4 MB for vouchers with many lines.
        js.MaxJsonLength = 4 * 1024 * 1024;
        Dictionary<string, object> m = js.DeserializeObject(json) as Dictionary<string, object>;
        if (m == null) throw new FormatException("labels");
        DocLabels lab = new DocLabels { Json = json };
        object o;
        if (m.TryGetValue("doc", out o) && o is Dictionary<string, object>) {
            Dictionary<string, object> doc = (Dictionary<string, object>)o;
            lab.Warehouse = PairOf(doc, "wh"); lab.ToWarehouse = PairOf(doc, "toWh");
            lab.Rep = PairOf(doc, "rep"); lab.CostCenter = PairOf(doc, "cc"); lab.Project = PairOf(doc, "prj");
            lab.Cashier = S(doc, "cashier");
        }
        if (m.TryGetValue("lines", out o) && o is IEnumerable) {
            foreach (object x in (IEnumerable)o) {
                Dictionary<string, object> l = x as Dictionary<string, object>;
                if (l == null) continue;
                LineLabel ll = new LineLabel {
                    LineNum = Convert.ToInt32(l["n"], CultureInfo.InvariantCulture),
                    Code = S(l, "c"), NameAr = S(l, "ar"), NameEn = S(l, "en"),
                    UnitAr = S(l, "ua"), UnitEn = S(l, "ue"),
                    AccCode = S(l, "ac"), AccAr = S(l, "aa"), AccEn = S(l, "ae"),
                    PartyAr = S(l, "pa"), PartyEn = S(l, "pe") };
                lab.Lines[ll.LineNum] = ll;
            }
        }
        if (m.TryGetValue("ed", out o) && o is Dictionary<string, object>)
            foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)o)
                lab.Edition[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
        return lab;
    }
    private static string S(Dictionary<string, object> m, string k) { object v; return m.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }
    private static LabelPair PairOf(Dictionary<string, object> m, string k) {
        object v; LabelPair p = new LabelPair();
        // Only a two-element array is accepted; any other shape leaves both names empty.
        if (m.TryGetValue(k, out v) && v is object[] && ((object[])v).Length == 2) { p.Ar = Convert.ToString(((object[])v)[0]); p.En = Convert.ToString(((object[])v)[1]); }
        return p;
    }
}
}
