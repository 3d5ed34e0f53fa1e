using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Dynamic;
using System.Xml.Serialization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;

namespace Pelralin.Core.Licensing
{
/// <summary>
/// Offline certificate of the ZATCA Phase 2 (integration) service. This file decides who gets
/// the right to SEND to ZATCA: nothing that talks to ZATCA is allowed without a document signed
/// by the publisher's key.
/// 
/// Operations, none of them inferred from another document's presence (§1.2.11):
///   ONBOARD             CSR, compliance CSID, technical checks, compliance invoices, production CSID
///   RENEW_CSID          renewing the production CSID
///   CHANGE_ENVIRONMENT  moving a tax identity between Developer Portal, Sandbox, Simulation and Production
///   CHANGE_ZATCA_DATA   changing the company data registered with ZATCA
/// </summary>
public static class Phase2
{
  public const string Module = "ZATCA-P2";

  public const string EntBegin = "-----BEGIN ALVANOR ZATCA PHASE2 ENTITLEMENT-----";
  public const string EntEnd = "-----END ALVANOR ZATCA PHASE2 ENTITLEMENT-----";

  public const string AuthBegin = "-----BEGIN ALVANOR ZATCA PHASE2 AUTHORISATION-----";
  public const string AuthEnd = "-----END ALVANOR ZATCA PHASE2 AUTHORISATION-----";

  public const string ReqHead = "ALVANOR-P2REQ1:";
  public const string AuthReqHead = "ALVANOR-P2AUTHREQ1:";

  public const string OpOnboard = "ONBOARD";
  public const string OpRenew = "RENEW_CSID";
  public const string OpEnvironment = "CHANGE_ENVIRONMENT";
  public const string OpZatcaData = "CHANGE_ZATCA_DATA";
  public const string EnvSimulation = "SIMULATION";
  public const string EnvProduction = "PRODUCTION";
  public const string EnvDeveloper = "DEVELOPER";

  public const string KeyEntitlement = "zatca.p2.entitlement";

  public const int DefaultValidityHours = 72;
  public const int MaxValidityHours = 168;

  /// <summary>
  /// Used by NoWhiteSpace as the keep-predicate, so every Unicode whitespace character is dropped,
  /// not only spaces and line breaks.
  /// </summary>
  private static bool Token(char ch) { return !char.IsWhiteSpace(ch); }

  /// <summary>
  /// A code pasted across several lines decodes the same as one unbroken line. Null input becomes
  /// empty, which then fails the prefix check in DecodeCode.
  /// </summary>
  private static string NoWhiteSpace(string value)
  {
    return new string((value ?? "").Where(Token).ToArray());
  }

  // ------------------------------------------------------------------
  // Copy-codes: base64 text and a 4-byte checksum, accepted whether or not it is broken into lines.
  // ------------------------------------------------------------------

  public static string EncodeCode(string head, Fields f)
  {
    // The layout is head + base64(payload) + "." + eight hex digits of checksum. The checksum
    // catches copy errors only; anyone can recompute it, so it proves nothing about who made the
    // code.
    byte[] b = f.Bytes();
    return head + Convert.ToBase64String(b) + "." + Check(b);
  }

  public static Fields DecodeCode(string head, string text)
  {
    string clean = NoWhiteSpace(text);
    Func<Exception> bad = () => new BusinessException(
      "رمز الطلب غير صحيح أو ناقص. انسخه كاملًا من برنامج العميل (يبدأ بـ " + head + ").");
    // The prefix is compared ordinally after whitespace removal, so a request code can never be
    // read as an authorisation request or the other way round.
    if (!clean.StartsWith(head, StringComparison.Ordinal)) throw bad();
    clean = clean.Substring(head.Length);
    // Base64 text never contains '.', so the last dot always separates the checksum. A dot at
    // position 0 means an empty payload, which is rejected.
    int dot = clean.LastIndexOf('.');
    if (dot <= 0) throw bad();
    byte[] raw;
    // Every decoding failure, including a parse error inside Fields, ends in the same message, so
    // the user is always told to copy the whole code again.
    try { raw = Convert.FromBase64String(clean.Substring(0, dot)); } catch { throw bad(); }
    // The comparison ignores case because BitConverter gives uppercase hex but a retyped code may
    // be lowercase.
    if (!string.Equals(Check(raw), clean.Substring(dot + 1), StringComparison.OrdinalIgnoreCase)) throw bad();
    try { return Fields.Parse(raw); } catch { throw bad(); }
  }

  /// <summary>
  /// Uses the first 4 bytes of the SHA-256 digest as 8 uppercase hex characters; bytes
  /// 0x0A,0xFF,0x10,0x3C become "0AFF103C".
  /// </summary>
  private static string Check(byte[] b)
  {
    using (SHA256 s = SHA256.Create())
      return BitConverter.ToString(s.ComputeHash(b), 0, 4).Replace("-", "");
  }

  private static string LegalIdOf(CompanyInfo c)
  {
    // Falls back from LegalId to VatNo to CrNo, and gives "" when all three are empty. The request
    // and CheckEntitlement both call this, so the same fallback is used on each side of the
    // comparison.
    return !string.IsNullOrEmpty(c.LegalId) ? c.LegalId : (!string.IsNullOrEmpty(c.VatNo) ? c.VatNo : (c.CrNo ?? ""));
  }

  private static void RequireOwnerOperator(Session s)
  {
    // The user needs both the settings.edit permission and admin status; either one alone is
    // refused.
    s.Demand("settings.edit");
    if (!s.IsAdmin) throw new PermissionDeniedException("هذه العملية لمدير البرنامج فقط.");
  }

  // ------------------------------------------------------------------
  // Linking request: what this device says about itself.
  // ------------------------------------------------------------------

  public static string EntitlementRequest(Session s)
  {
    RequireOwnerOperator(s);
    LicenseStatus lic = LicenseGate.Status;
    if (!lic.Ok) throw new LicenseRequiredException("فعّل البرنامج على هذا الجهاز أولًا.");
    // Sub licences and remote company connections are refused here, and CheckEntitlement applies
    // the same root-only rule again later.
    if (lic.License.Role == "sub" || s.Company.Remote)
      throw new LicenseRequiredException("الربط مع فاتورة يتم من الجهاز الرئيسي فقط (الجهاز الذي عليه قاعدة البيانات).");
    // §1.2.10: the tax identity must be complete before the code is made, because a request
    // generated before the tax number is typed would leave out the very line the certificate is
    // supposed to anchor.
    if (string.IsNullOrEmpty(s.Company.VatNo))
      throw new BusinessException("أدخل الرقم الضريبي للمنشأة في بيانات الشركة أولًا.");
    // The seller's national address is required before onboarding rather than discovered later
    // in a failed compliance check.
    string detail; string problem = NationalAddress.Problem(s.Company, out detail);
    if (problem != null) throw new BusinessException(problem + " أكمل العنوان الوطني للمنشأة في «بيانات الشركة» قبل طلب الربط مع فاتورة.");

    Fields f = new Fields()
      .Add("v", "1").Add("kind", "P2REQ").Add("module", Module)
      .Add("company.name", s.Company.NameAr).Add("company.id", LegalIdOf(s.Company))
      .Add("company.vat", s.Company.VatNo).Add("company.uid", s.Company.CompanyUid)
      .Add("license", lic.License.LicenseId)
      .Add("device.policy", DeviceIdentity.PolicyVersion.ToString(CultureInfo.InvariantCulture));
    // Every current device signal goes into the request under "device.", so the returned
    // entitlement can be matched against this machine.
    foreach (KeyValuePair<string, string> p in DeviceIdentity.Current())
      f.Add("device." + p.Key, p.Value);
    // A fresh GUID makes each request code unique, even when two requests come from the same
    // device and company.
    f.Add("request", Guid.NewGuid().ToString("D"))
      .Add("app", typeof(Phase2).Assembly.GetName().Version.ToString(3))
      .Add("created", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
    return EncodeCode(ReqHead, f);
  }

  /// <summary>The subset of a request's device/* fields that is a device signal, keyed by signal id.</summary>
  private static Dictionary<string, string> Signals(Fields f)
  {
    Dictionary<string, string> d = new Dictionary<string, string>();
    // Only signal names listed in DeviceIdentity.Names are read. Empty values are left out, so a
    // missing signal is absent from the map rather than present with an empty value.
    foreach (string id in DeviceIdentity.Names)
    {
      string v = f.Get("device." + id);
      if (!string.IsNullOrEmpty(v)) d[id] = v;
    }
    return d;
  }

  // ------------------------------------------------------------------
  // Linking document. These checks run against what is STORED, so that an activation that was
  // valid yesterday stops working today if anything it was issued for changes (§1.2.7).
  // ------------------------------------------------------------------

  public static string CheckEntitlement(SignedDoc e, CompanyInfo c)
  {
    if (e == null) return "الربط مع فاتورة (المرحلة الثانية) غير مفعّل لهذه المنشأة. التفعيل يتم من مالك البرنامج فقط.";
    if (!e.Verified()) return "ملف تفعيل المرحلة الثانية غير صادر من مالك البرنامج أو تم تعديله.";
    Fields f = e.Payload;
    // The format, kind, module and product are all checked, so a document validly signed for
    // another purpose or product is still rejected.
    if (f.Get("format") != "1" || f.Get("kind") != "P2ENT" || f.Get("module") != Module || f.Get("product") != "PELRALIN")
      return "ملف التفعيل ليس لهذه الخدمة أو لهذا المنتج.";
    // A null company fails here. Ids and names are compared after CompanyIdentity normalisation,
    // not as raw text.
    if (c == null || CompanyIdentity.NormId(f.Get("company.id")) != CompanyIdentity.NormId(LegalIdOf(c)) || CompanyIdentity.NormName(f.Get("company.name")) != CompanyIdentity.NormName(c.NameAr))
      return "ملف التفعيل صادر لمنشأة أخرى.";
    if (CompanyIdentity.NormId(f.Get("company.vat")) != CompanyIdentity.NormId(c.VatNo))
      return "الرقم الضريبي في ملف التفعيل لا يطابق الرقم الضريبي للشركة.";
    // A company with no CompanyUid always fails, so the entitlement cannot be moved to another
    // company database.
    if (string.IsNullOrEmpty(c.CompanyUid) || f.Get("company.uid") != c.CompanyUid)
      return "ملف التفعيل صادر لقاعدة بيانات شركة أخرى (لا يُنقل بين الشركات).";
    // The device policy must match exactly; signals gathered under another policy are not compared
    // at all.
    if (f.Get("device.policy") != DeviceIdentity.PolicyVersion.ToString(CultureInfo.InvariantCulture))
      return "صيغة ربط الجهاز في ملف التفعيل غير مدعومة.";
    string why;
    if (!DeviceIdentity.Matches(Signals(f), DeviceIdentity.Current(), out why))
      return "ملف التفعيل صادر لجهاز آخر. الربط مع فاتورة يعمل على الجهاز الرئيسي المرخّص فقط.";
    // The licence must still be a root one: a sub licence can never authorise the root to go online.
    LicenseStatus lic = LicenseGate.Status;
    // The licence is re-read on every check, so losing root status turns the feature off without
    // the entitlement changing.
    if (!lic.Ok || lic.License.Role == "sub")
      return "ترخيص هذا الجهاز ليس ترخيص جهاز رئيسي صالحًا.";
    return null;
  }

  private static SignedDoc Stored(Db db)
  {
    string raw = CompanyService.GetSetting(db, KeyEntitlement, "");
    if (string.IsNullOrEmpty(raw)) return null;
    // Stored text that cannot be parsed counts as no entitlement, which gives the "not activated"
    // message instead of an exception.
    try { return SignedDoc.Parse(raw, EntBegin, EntEnd); } catch { return null; }
  }

  public static Phase2Status Status(Db db, CompanyInfo c)
  {
    SignedDoc e = Stored(db);
    string why = CheckEntitlement(e, c);
    return new Phase2Status
    {
      Active = why == null,
      Message = why ?? "الربط مع فاتورة (المرحلة الثانية) مفعّل من مالك البرنامج لهذه المنشأة على هذا الجهاز.",
      EntitlementId = e == null ? null : e.Payload.Get("entitlement"),
      Issued = e == null ? null : e.Payload.Get("issued")
    };
  }

  /// <summary>Throws unless this company may talk to ZATCA right now.</summary>
  public static void Require(Session s)
  {
    // The remote check comes first, so a remote session never reads or verifies the stored
    // entitlement.
    if (s.Company.Remote) throw new LicenseRequiredException("الربط مع فاتورة يتم من الجهاز الرئيسي فقط.");
    Phase2Status st = Status(s.Db, s.Company);
    if (!st.Active) throw new LicenseRequiredException(st.Message);
  }

  public static Phase2Status ImportEntitlement(Session s, string text)
  {
    RequireOwnerOperator(s);
    SignedDoc e;
    // The text is fully checked before it is saved, and the raw text is what gets stored, so
    // Stored() parses and verifies it again on every later use.
    try { e = SignedDoc.Parse(text, EntBegin, EntEnd); }
    catch { throw new BusinessException("هذا ليس ملف تفعيل المرحلة الثانية."); }
    string why = CheckEntitlement(e, s.Company);
    if (why != null) throw new LicenseRequiredException(why);
    CompanyService.SetSetting(s.Db, KeyEntitlement, text);
    new AuditService(s.Db).Log(s.User, "phase2Entitlement", "Company", null, e.Payload.Get("entitlement"));
    return Status(s.Db, s.Company);
  }

  // ------------------------------------------------------------------
  // Operation-bound authorisation (§1.2.8-1.2.10).
  // A challenge is created here and travels to the vendor; the returned document names that
  // challenge, the exact operation and environment, a validity window and an auth id that
  // is consumed on use. Each operation needs its own document.
  // ------------------------------------------------------------------

  public static readonly string[] Operations = { OpOnboard, OpRenew, OpEnvironment, OpZatcaData };

  public static string AuthorisationRequest(Session s, string operation, string environment)
  {
    RequireOwnerOperator(s);
    Require(s);
    // The operation must be one of Operations and the environment one of the three constants;
    // anything else is refused before a row is written.
    if (Array.IndexOf(Operations, operation) < 0) throw new BusinessException("عملية غير معروفة.");
    if (environment != EnvSimulation && environment != EnvProduction && environment != EnvDeveloper)
      throw new BusinessException("بيئة غير معروفة.");

    // 32 random bytes give a 44-character base64 challenge.
    byte[] chal = new byte[32];
    using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(chal);
    string challenge = Convert.ToBase64String(chal);

    // A pending row (Status 'P') is written before the code is returned. A returned authorisation
    // can only be consumed while this row exists and is still pending.
    s.Db.Insert("Phase2Auth", new Row()
      .Set("Challenge", challenge).Set("Operation", operation).Set("Environment", environment)
      .Set("RequestedAt", DateTime.Now).Set("RequestedBy", s.User.Id).Set("Status", "P"));

    // Require(s) above has already confirmed the stored entitlement, so e is not null here.
    SignedDoc e = Stored(s.Db);
    Fields f = new Fields()
      .Add("v", "1").Add("kind", "P2AUTHREQ").Add("module", Module)
      .Add("entitlement", e.Payload.Get("entitlement"))
      .Add("company.name", s.Company.NameAr).Add("company.id", LegalIdOf(s.Company))
      .Add("company.vat", s.Company.VatNo).Add("company.uid", s.Company.CompanyUid)
      .Add("device.policy", DeviceIdentity.PolicyVersion.ToString(CultureInfo.InvariantCulture));
    foreach (KeyValuePair<string, string> p in DeviceIdentity.Current())
      f.Add("device." + p.Key, p.Value);
    // The challenge goes into the code so the vendor's document can be tied back to this exact
    // pending row.
    f.Add("challenge", challenge).Add("operation", operation).Add("environment", environment)
      .Add("created", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));

    new AuditService(s.Db).Log(s.User, "phase2AuthRequest", "Company", null, operation + " / " + environment);
    return EncodeCode(AuthReqHead, f);
  }

  /// <summary>
  /// Structural re-check of an authorisation document (§1.2.10).
  /// <see cref="ConsumeAuthorisation"/> runs it inside its transaction before marking the
  /// authorisation used.
  /// </summary>
  public static string CheckAuthorisation(Session s, SignedDoc a, string operation, DateTime nowUtc)
  {
    string er = CheckEntitlement(Stored(s.Db), s.Company);
    if (er != null) return er;
    if (a == null || !a.Verified()) return "ملف التفويض غير صادر من مالك البرنامج أو تم تعديله.";
    Fields f = a.Payload;
    if (f.Get("format") != "1" || f.Get("kind") != "P2AUTH" || f.Get("module") != Module || f.Get("product") != "PELRALIN")
      return "ملف التفويض ليس لهذه الخدمة.";
    // The stored entitlement is read again here. Because the check above passed, it is non-null.
    if (f.Get("entitlement") != Stored(s.Db).Payload.Get("entitlement"))
      return "ملف التفويض صادر لتفعيل آخر.";
    if (f.Get("company.uid") != s.Company.CompanyUid || CompanyIdentity.NormId(f.Get("company.vat")) != CompanyIdentity.NormId(s.Company.VatNo))
      return "ملف التفويض صادر لمنشأة أو قاعدة بيانات أخرى.";
    string why;
    if (!DeviceIdentity.Matches(Signals(f), DeviceIdentity.Current(), out why))
      return "ملف التفويض صادر لجهاز آخر.";
    if (f.Get("operation") != operation) return "ملف التفويض صادر لعملية أخرى (" + f.Get("operation") + ").";
    DateTime nb, na;
    // Both bounds are parsed as UTC, and times with no zone are assumed to be UTC. A missing or
    // malformed bound rejects the document.
    if (!DateTime.TryParse(f.Get("notbefore"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out nb)
      || !DateTime.TryParse(f.Get("notafter"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out na))
      return "ملف التفويض تالف (مدة الصلاحية).";
    // Both ends of the window are inclusive.
    if (nowUtc < nb || nowUtc > na)
      return "انتهت صلاحية ملف التفويض (صالح من " + nb.ToString("yyyy-MM-dd HH:mm") + " إلى " + na.ToString("yyyy-MM-dd HH:mm") + " UTC). اطلب تفويضًا جديدًا.";
    // Replay: a used authorisation must not be presentable again (§1.2.10).
    if (s.Db.ScalarInt("SELECT COUNT(*) FROM Phase2Auth WHERE AuthId=?", f.Get("auth")) > 0)
      return "ملف التفويض هذا استُخدم من قبل (التفويض لمرة واحدة فقط).";
    // There must be exactly one pending row for this challenge, operation and environment. The
    // environment value comes from the document itself.
    if (s.Db.ScalarInt("SELECT COUNT(*) FROM Phase2Auth WHERE Challenge=? AND Operation=? AND Environment=? AND Status='P'",
          f.Get("challenge"), operation, f.Get("environment")) != 1)
      return "ملف التفويض لا يطابق طلبًا معلّقًا من هذا البرنامج (أو استُخدم الطلب من قبل).";
    return null;
  }

  /// <summary>
  /// Validates the authorisation against the operation and marks it used, atomically. Returns the
  /// environment it authorises, which the caller must then apply.
  /// </summary>
  public static string ConsumeAuthorisation(Session s, string text, string operation)
  {
    RequireOwnerOperator(s);
    Require(s);
    SignedDoc a;
    try { a = SignedDoc.Parse(text, AuthBegin, AuthEnd); }
    catch { throw new BusinessException("هذا ليس ملف تفويض للمرحلة الثانية."); }
    string env = null;
    // The check and the update run in one transaction, so two concurrent consumes cannot both
    // succeed.
    s.Db.InTransaction(() => {
      string why = CheckAuthorisation(s, a, operation, DateTime.UtcNow);
      if (why != null) throw new LicenseRequiredException(why);
      // The WHERE clause includes Status='P', so at most the still-pending row changes. If n is
      // not 1, another consume already got there first.
      int n = s.Db.Execute("UPDATE Phase2Auth SET Status='C', AuthId=?, ConsumedAt=?, ConsumedBy=? WHERE Challenge=? AND Operation=? AND Status='P'",
        a.Payload.Get("auth"), DateTime.Now, s.User.Id, a.Payload.Get("challenge"), operation);
      if (n != 1) throw new LicenseRequiredException("ملف التفويض استُخدم من قبل (التفويض لمرة واحدة فقط).");
      // The returned environment comes from the signed document, not from the caller.
      env = a.Payload.Get("environment");
      new AuditService(s.Db).Log(s.User, "phase2AuthUsed", "Company", null, a.Payload.Get("auth") + " " + operation + " / " + env);
    });
    return env;
  }
}
}
