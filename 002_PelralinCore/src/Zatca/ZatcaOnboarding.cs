/*
 * Runs the onboarding of an e-invoicing unit in three calls that must come in order: Start, then
 * RunChecks, then Activate. Start makes a fresh key, gets a compliance certificate, stores the
 * unit with status COMPLIANCE, and only after that consumes the authorisation file. RunChecks
 * signs sample documents with the stored key and submits them to the compliance endpoint. Activate
 * gets a production certificate, checks that it matches the key, and makes the unit ACTIVE. All
 * three calls share the ZatcaEgs row and a secrets bag keyed by company UID, unit id and
 * environment, and each call passes through Gate first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;
using Pelralin.Core.Services;

namespace Pelralin.Core.Zatca
{
    /// <summary>
    /// Holds the result of one compliance submission, copied from the SubmitResult together with a
    /// readable name.
    /// </summary>
    public sealed class ComplianceCheck
    {
        public string Name;
        public string TypeCode;
        public bool Simplified;
        public bool Passed;
        public int Http;
        public string Status = "";
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
    }

    /// <summary>إعداد الربط مع الفوترة الإلكترونية: إنشاء الوحدة، طلب شهادة الامتثال،
    /// فحوص الامتثال، ثم التفعيل. كل خطوة مقصورة على مدير النظام وتشترط ترخيص المرحلة
    /// الثانية، وإنشاء الوحدة يشترط ملف تفويض موقَّعًا.</summary>
    public static class ZatcaOnboarding
    {
        /// <summary>
        /// Fills defaults from company data. The branch falls back to a fixed main-branch label
        /// when the city is empty, the location uses the national address line or else the plain
        /// address, and each call creates a new serial.
        /// </summary>
        public static CsrInfo Suggested(Session s, string version)
        {
            var co = s.Company;
            string activity = CompanyService.GetSetting(s.Db, "company.activityAr", "");
            return new CsrInfo
            {
                CommonName = "Mehwar-" + s.Db.DeviceName,
                SerialNumber = CsrInfo.NewSerial(version),
                OrganizationIdentifier = (co.VatNo ?? "").Trim(),
                OrgUnit = string.IsNullOrWhiteSpace(co.City) ? "الفرع الرئيسي" : co.City.Trim(),
                Organization = TaxInvoiceService.SellerName(s.Db),
                Country = "SA",
                InvoiceType = "1100",
                Location = string.IsNullOrWhiteSpace(co.NationalAddressLine) ? (co.Address ?? "").Trim() : co.NationalAddressLine,
                Industry = string.IsNullOrWhiteSpace(activity) ? "تجارة" : activity.Trim(),
            };
        }

        /// <summary>يقرأ التفويض ويتحقق منه دون استهلاكه: العملية والبيئة وصلاحية المنتج.
        /// يُرجع البيئة المصرَّح بها.</summary>
        public static string AuthorisedEnvironment(Session s, string authText, string operation)
        {
            SignedDoc doc;
            try
            {
                // Any parse failure is turned into one business message, whatever its cause.
                doc = SignedDoc.Parse(authText, Phase2.AuthBegin, Phase2.AuthEnd);
            }
            catch
            {
                throw new BusinessException("هذا ليس ملف تفويض للمرحلة الثانية.");
            }
            // A null result means the check passed; any other value is the reason for failing. The
            // file is only read here and is not consumed.
            string fail = Phase2.CheckAuthorisation(s, doc, operation, DateTime.UtcNow);
            if (fail != null) throw new LicenseRequiredException(fail);
            return doc.Payload.Get("environment");
        }

        /// <summary>
        /// Checks run in order: the settings.edit permission, then admin status, then the phase-two
        /// licence.
        /// </summary>
        static void Gate(Session s)
        {
            s.Demand("settings.edit");
            if (!s.User.IsAdmin) throw new BusinessException("الربط مع فاتورة يتم بواسطة مدير النظام فقط.");
            Phase2.Require(s);
        }

        /// <summary>إنشاء الوحدة الجديدة: مفتاح جديد وطلب CSR وطلب شهادة الامتثال، ثم حفظ
        /// الوحدة ومفتاحها وسرها في معاملة واحدة، ثم استهلاك التفويض.</summary>
        public static EgsUnit Start(Session s, string authText, CsrInfo info, string otp, IZatcaTransport transport)
        {
            Gate(s);
            string env = AuthorisedEnvironment(s, authText, "ONBOARD");
            // The company VAT number must be valid and must equal the trimmed identifier in the
            // request, otherwise no CSR is built.
            if (!ZatcaIds.ValidVat(s.Company.VatNo) || info.OrganizationIdentifier.Trim() != s.Company.VatNo.Trim())
                throw new BusinessException("الرقم الضريبي في طلب الشهادة يجب أن يطابق الرقم الضريبي للمنشأة.");
            GuardProduction(s.Db, env);

            var api = new ZatcaApi(env, transport);
            byte[] csr;
            string status;
            using (var key = EgsKey.Generate())
            {
                csr = ZatcaCsr.Build(info, key, env);
                // The compliance certificate is requested before anything is written, so a failed
                // call leaves no unit row and no secrets behind.
                Csid ccsid = api.ComplianceCsid(ZatcaCsr.ForApi(csr), otp);

                int id = 0;
                s.Db.InTransaction(() =>
                {
                    // The insert supplies the id. The key-file name and the secrets file both
                    // depend on that id, so they come after it in the same transaction.
                    id = s.Db.Insert("ZatcaEgs", new Row()
                        .Set("Env", env).Set("Device", s.Db.DeviceName).Set("Status", "COMPLIANCE")
                        .Set("CommonName", info.CommonName.Trim()).Set("SerialNumber", info.SerialNumber.Trim())
                        .Set("OrgUnit", info.OrgUnit.Trim()).Set("InvoiceTypes", info.InvoiceType)
                        .Set("Location", info.Location.Trim()).Set("Industry", info.Industry.Trim())
                        .Set("Icv", 0).Set("LastHash", "")
                        .Set("ComplianceRequestId", ccsid.RequestId).Set("ComplianceCert", ccsid.CertificateBase64)
                        .Set("CreatedAt", DateTime.Now).Set("CreatedBy", s.User.Id));
                    s.Db.Execute("UPDATE ZatcaEgs SET KeyFile=? WHERE Id=?",
                        ZatcaSecrets.FileName(s.Company.CompanyUid, id, env), id);
                    // The private key is stored as base64 SEC1 next to the compliance secret;
                    // RunChecks and Activate reload it from here.
                    ZatcaSecrets.Save(s.Company.CompanyUid, id, env,
                        new ZatcaSecrets.Bag { Key = Convert.ToBase64String(key.ToSec1()), ComplianceSecret = ccsid.Secret });
                    new AuditService(s.Db).Log(s.User, "zatcaOnboard", "ZatcaEgs", id, env + " compliance CSID request " + ccsid.RequestId);
                });
                // التفويض يُستهلك بعد نجاح طلب الشهادة وحفظ الوحدة، لا قبل. وإن تعذر
                // الاستهلاك فالوحدة تُحذف مع أسرارها.
                try
                {
                    status = Phase2.ConsumeAuthorisation(s, authText, "ONBOARD");
                    // Consumption returns the environment. If it differs from the one authorised
                    // earlier, the catch below treats that as a failure.
                    if (status != env) throw new BusinessException("بيئة التفويض تغيّرت.");
                }
                catch
                {
                    // Undoes the stored unit: the row is deleted and its secrets file removed
                    // before the exception is rethrown.
                    s.Db.Execute("DELETE FROM ZatcaEgs WHERE Id=?", id);
                    ZatcaSecrets.Delete(s.Company.CompanyUid, id, env);
                    throw;
                }
                return EgsUnit.Get(s.Db, id);
            }
        }

        static void GuardProduction(Db db, string env)
        {
            // A production unit may always be onboarded. Any other environment is refused while an
            // ACTIVE production unit exists.
            if (env == "PRODUCTION") return;
            if (db.ScalarInt("SELECT COUNT(*) FROM ZatcaEgs WHERE Env=? AND Status=?",
                "PRODUCTION", "ACTIVE") > 0)
                throw new BusinessException("المنشأة مربوطة فعليًا ببيئة الإنتاج لدى الهيئة؛ لا يمكن ربط بيئة اختبار (المطورين أو المحاكاة) فوقها.");
        }

        /// <summary>فاتورة تجريبية لفحوص الامتثال. البائع من بيانات المنشأة؛ وفي الفاتورة
        /// الضريبية مشترٍ اختباري ثابت، والمبسطة بلا مشترٍ.</summary>
        public static UblDoc Sample(Session s, string typeCode, bool simplified, long icv, string pih)
        {
            var co = s.Company;
            // The id comes from the counter, so icv 3 gives "CMP-3". The seller ID uses scheme CRN
            // when a CR number exists, and otherwise OTH with the legal id.
            var doc = new UblDoc
            {
                TypeCode = typeCode, Simplified = simplified,
                Id = "CMP-" + icv.ToString(System.Globalization.CultureInfo.InvariantCulture),  // فريد في الدفعة
                Uuid = Guid.NewGuid().ToString(), Icv = icv, Pih = pih,
                IssueLocal = Now(), PaymentMeans = "10", SupplyDate = DateTime.Today,
                Seller = new UblParty
                {
                    Name = TaxInvoiceService.SellerName(s.Db), VatNo = co.VatNo,
                    IdScheme = string.IsNullOrWhiteSpace(co.CrNo) ? "OTH" : "CRN",
                    IdValue = string.IsNullOrWhiteSpace(co.CrNo) ? (co.LegalId ?? "").Trim() : co.CrNo.Trim(),
                    Street = co.Street, BuildingNo = co.BuildingNo, AdditionalNo = co.AdditionalNo,
                    District = co.District, City = co.City, PostalCode = co.PostalCode, Region = co.Region,
                    CountryCode = ZatcaIds.Country(co.Country) ?? "SA",
                },
            };
            // Only the standard (non-simplified) sample has a buyer; the simplified one has none.
            if (!simplified)
                doc.Buyer = new UblParty
                {
                    Name = "عميل اختبار الامتثال", VatNo = "399999999800003",   // رقم ضريبي صيغته سليمة للاختبار
                    Street = "شارع الاختبار", BuildingNo = "1111", District = "حي الاختبار",
                    City = "الرياض", PostalCode = "12222", CountryCode = "SA",
                };
            // One line: 1 × 100 net, 15% VAT of 15.
            doc.Lines.Add(new UblLine { No = 1, Name = "صنف اختبار الامتثال",
                Qty = 1, NetPrice = 100m, Net = 100m, VatRate = 15m, Vat = 15m, Category = "S" });
            if (doc.IsNote)
            {
                // Notes refer to "CMP-1", which is the id of the first invoice, since the counter
                // starts at 1.
                doc.BillingRef = "CMP-1";
                doc.Reason = typeCode == "381" ? "إرجاع بضاعة" : "تعديل قيمة التوريد";
            }
            return doc;
        }

        /// <summary>وقت الإصدار: قبل الآن بدقيقة، مقطوعًا إلى الثانية.</summary>
        static DateTime Now()
        {
            DateTime n = DateTime.Now.AddMinutes(-1);
            // Removes the ticks below one second; 10:15:30.750 becomes 10:14:30.000 after the
            // one-minute shift.
            return new DateTime(n.Ticks - (n.Ticks % TimeSpan.TicksPerSecond));
        }

        /// <summary>فحوص الامتثال: لكل فئة مفعَّلة في الوحدة (ضريبية ثم مبسطة) تُرسل فاتورة
        /// وإشعار دائن وإشعار مدين موقَّعة بمفتاح الوحدة إلى بيئة الامتثال، بعداد وسلسلة
        /// هاش تبدأ من أولها.</summary>
        public static List<ComplianceCheck> RunChecks(Session s, int egsId, IZatcaTransport transport)
        {
            Gate(s);
            EgsUnit egs = EgsUnit.Get(s.Db, egsId);
            // Only a unit still in COMPLIANCE status can run checks; an active unit is rejected
            // here.
            if (egs == null || egs.Status != "COMPLIANCE")
                throw new BusinessException("الوحدة ليست في مرحلة فحص الامتثال.");
            if (egs.Device != s.Db.DeviceName)
                throw new BusinessException("فحص الامتثال يتم من الجهاز الذي أُنشئت عليه الوحدة.");
            ZatcaSecrets.Bag bag = ZatcaSecrets.Load(s.Company.CompanyUid, egs.Id, egs.Env);
            var api = new ZatcaApi(egs.Env, transport);
            // Authenticates with the compliance certificate and secret stored by Start.
            var csid = new Csid { Token = Token(egs.ComplianceCert), Secret = bag.ComplianceSecret, RequestId = egs.ComplianceRequestId };
            ZatcaCert cert = ZatcaCert.FromBase64(egs.ComplianceCert);

            var results = new List<ComplianceCheck>();
            // PIH أول فاتورة في السلسلة
            string pih = "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==";
            long icv = 1;

            // Standard comes before simplified; a unit with both enabled sends six documents, with
            // icv 1 to 6.
            var kinds = new List<bool>();
            if (egs.Standard) kinds.Add(false);   // ضريبية
            if (egs.Simplified) kinds.Add(true);  // مبسطة

            using (EgsKey key = EgsKey.FromSec1Base64(bag.Key))
            {
                foreach (bool simplified in kinds)
                {
                    string[] types = new[] { "388", "381", "383" };
                    foreach (string type in types)
                    {
                        // The counter keeps rising across both kinds instead of restarting for the
                        // simplified set.
                        UblDoc doc = Sample(s, type, simplified, icv++, pih);
                        SignedUbl su = ZatcaSigner.Sign(doc, key, cert, DateTime.UtcNow);
                        SubmitResult r = api.ComplianceInvoice(csid, su.InvoiceHash, doc.Uuid, su.Xml);
                        results.Add(new ComplianceCheck
                        {
                            Name = (simplified ? "مبسطة" : "ضريبية") + " — " + TypeName(type),
                            TypeCode = type, Simplified = simplified,
                            Passed = r.Accepted, Http = r.Http, Status = r.Status,
                            Errors = r.Errors, Warnings = r.Warnings,
                        });
                        // Each document's hash becomes the previous-hash of the next document,
                        // chaining them in submission order.
                        pih = su.InvoiceHash;
                    }
                }
            }
            // The audit line joins each check as name=OK or name=FAIL plus the HTTP code,
            // separated by "; ".
            new AuditService(s.Db).Log(s.User, "zatcaCompliance", "ZatcaEgs", egs.Id,
                string.Join("; ", results.Select(r => r.Name + "=" + (r.Passed ? "OK" : "FAIL " + r.Http))));
            return results;
        }

        public static string TypeName(string type)
        {
            switch (type)
            {
                case "388": return "فاتورة";
                case "381": return "إشعار دائن";
                // Any code other than 388 or 381 is named as a debit note.
                default: return "إشعار مدين";
            }
        }

        /// <summary>رمز ترويسة Authorization: نص الشهادة مرمَّزًا base64.</summary>
        public static string Token(string certBase64)
        {
            // Encodes the base64 certificate text again as base64; a null certificate gives an
            // empty token.
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(certBase64 ?? ""));
        }

        /// <summary>طلب شهادة الإنتاج وتفعيل الوحدة. يعيد الوحدة المحدَّثة.</summary>
        public static EgsUnit Activate(Session s, int egsId, IZatcaTransport transport)
        {
            Gate(s);
            EgsUnit egs = EgsUnit.Get(s.Db, egsId);
            if (egs == null || egs.Status != "COMPLIANCE")
                throw new BusinessException("الوحدة ليست في مرحلة فحص الامتثال.");
            GuardProduction(s.Db, egs.Env);
            ZatcaSecrets.Bag bag = ZatcaSecrets.Load(s.Company.CompanyUid, egs.Id, egs.Env);
            var api = new ZatcaApi(egs.Env, transport);
            Csid prod;
            // A production certificate saved by an earlier attempt is reused, so a retry does not
            // request a new one.
            if (!string.IsNullOrEmpty(bag.PendingProductionCert))
            {
                // شهادة إنتاج سابقة محفوظة لم يكتمل تفعيلها تُستعمل كما هي مع سرها
                // بدل طلب جديد.
                prod = new Csid { CertificateBase64 = bag.PendingProductionCert, Secret = bag.ProductionSecret,
                                  Token = bag.ProductionToken, RequestId = "(reused)" };
            }
            else
            {
                prod = api.ProductionCsid(new Csid
                {
                    Token = Token(egs.ComplianceCert), Secret = bag.ComplianceSecret,
                    RequestId = egs.ComplianceRequestId,
                });
                // The new certificate and secret are saved as pending right away, before the key
                // check and the database update, so they are still on hand if a later step fails.
                bag.PendingProductionCert = prod.CertificateBase64;
                bag.ProductionSecret = prod.Secret;
                bag.ProductionToken = prod.Token;
                ZatcaSecrets.Save(s.Company.CompanyUid, egs.Id, egs.Env, bag);
            }

            ZatcaCert cert = ZatcaCert.FromBase64(prod.CertificateBase64);
            // شهادة الإنتاج يجب أن تطابق مفتاح الوحدة؛ إلا في بيئة المطورين حيث تُستعمل
            // شهادة الامتثال للتوقيع عند عدم التطابق.
            string signingCert = prod.CertificateBase64;
            using (EgsKey key = EgsKey.FromSec1Base64(bag.Key))
            {
                // Compares the certificate's public point with the key's point through their
                // base64 forms.
                if (Convert.ToBase64String(cert.PublicPoint) != Convert.ToBase64String(key.PublicPoint()))
                {
                    if (egs.Env != "DEVELOPER") throw new BusinessException("الشهادة المستلمة لا تطابق مفتاح هذه الوحدة.");
                    // In the developer environment a mismatch falls back to the compliance
                    // certificate, and its expiry date is then the one stored.
                    signingCert = egs.ComplianceCert;
                    cert = ZatcaCert.FromBase64(signingCert);
                }
            }
            bag.ProductionSecret = prod.Secret;
            bag.ProductionToken = prod.Token;
            // Clearing the pending certificate makes any later Activate request afresh instead of
            // reusing one.
            bag.PendingProductionCert = "";
            s.Db.InTransaction(() =>
            {
                // وحدة واحدة فعّالة لكل جهاز: تفعيل هذه الوحدة يحيل الوحدات الفعّالة الأخرى
                // على الجهاز نفسه إلى التقاعد.
                s.Db.Execute("UPDATE ZatcaEgs SET Status=? WHERE Device=? AND Status=? AND Id<>?",
                    "RETIRED", egs.Device, "ACTIVE", egs.Id);
                // The certificate stored is the one used for signing, which may be the compliance
                // certificate in the developer case.
                s.Db.Execute("UPDATE ZatcaEgs SET Status=?, ProductionCert=?, CertExpires=?, ActivatedAt=? WHERE Id=?",
                    "ACTIVE", signingCert, cert.NotAfter, DateTime.Now, egs.Id);
                ZatcaSecrets.Save(s.Company.CompanyUid, egs.Id, egs.Env, bag);
                new AuditService(s.Db).Log(s.User, "zatcaActivate", "ZatcaEgs", egs.Id, egs.Env + " production CSID " + prod.RequestId);
            });
            return EgsUnit.Get(s.Db, egs.Id);
        }
    }
}
