/*
 * Tests device activation in two parts. First, a request code built for this computer must decode
 * back to the same device signals and legal id, even when line breaks are pasted into it. Second,
 * licences signed by a freshly generated key must be refused, and refusing them must leave no
 * licence file. The constructor and Dispose both call TestEnv.Unlicensed, so each test starts and
 * ends unlicensed. The Company collection keeps xUnit from running these tests in parallel with
 * CompanyTests.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Pelralin.App;
using Pelralin.Core.Domain;
using Pelralin.Core.Licensing;
using Pelralin.Core.Localization;
using Xunit;

namespace Pelralin.Tests
{
    // Activation as ActivationForm runs it: the request code of this computer, and the licence file import.
    [Collection("Company")]
    public sealed class ActivationTests : IDisposable
    {
        readonly string _root = TestEnv.Root;

        public ActivationTests() { TestEnv.Unlicensed(); }
        public void Dispose() { TestEnv.Unlicensed(); }

        [Fact]
        public void Request_code_of_this_computer_reads_back_with_its_device_signals()
        {
            DeviceRequest req = DeviceRequest.ForThisComputer("شركة الاختبار", "300000000000003", "1.0.0");
            string code = req.Encode();
            // Inserts a CRLF and a space after 40 characters, as a wrapped paste would; the
            // signals still have to match, so Decode must cope with that whitespace.
            DeviceRequest back = DeviceRequest.Decode(code.Substring(0, 40) + "\r\n " + code.Substring(40));
            Assert.True(back.Signals.Count >= 2);
            Assert.Equal(req.Signals, back.Signals);
            Assert.Equal(DeviceIdentity.Current(), back.Signals);
            Assert.Equal("300000000000003", back.CompanyLegalId);
            // Replaces the last character with 0, or with 1 when it already ends in 0, so exactly
            // one character differs and the integrity check must fail with this message.
            Assert.Equal("رمز الطلب تالف (فشل التحقق من سلامته). انسخه كاملاً مرة أخرى.",
                Assert.Throws<BusinessException>(delegate { DeviceRequest.Decode(code.Substring(0, code.Length - 1) + (code.EndsWith("0") ? "1" : "0")); }).Message);
            // A legal id of 123 must be refused when the request is built, while the 15-digit
            // 300000000000003 above is accepted.
            Assert.Throws<BusinessException>(delegate { DeviceRequest.ForThisComputer("شركة", "123", "1.0.0"); });
        }

        // A licence for this computer, as the owner's tool builds it from the request, signed with a key of our own.
        string LicenceFile(string keyId)
        {
            DeviceRequest req = DeviceRequest.Decode(DeviceRequest.ForThisComputer("شركة الاختبار", "300000000000003", "1.0.0").Encode());
            LicenseFile lf = new LicenseFile { Payload = LicenseFile.BuildPayload("L-1", keyId, req, req.CompanyName, req.CompanyLegalId, DateTime.UtcNow, null, null) };
            // The signature is made over the payload's bytes, so it is well formed but can only
            // fail the verifier's key check.
            lf.Signature = SignWithOwnKey(lf.Payload.Bytes());
            string path = Path.Combine(_root, keyId + ".almolic");
            File.WriteAllText(path, lf.Encode());
            return path;
        }

        /// <summary>An ECDSA P-256 (SHA-256) signature by a fresh key: well formed, but not the publisher's.</summary>
        internal static byte[] SignWithOwnKey(byte[] payload)
        {
            ECKeyPairGenerator gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            // PLAIN-ECDSA gives the fixed-width r and s concatenation, 64 bytes for P-256, instead
            // of a DER sequence.
            ISigner signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(true, gen.GenerateKeyPair().Private);
            signer.BlockUpdate(payload, 0, payload.Length);
            return signer.GenerateSignature();
        }

        [Fact]
        public void Licence_not_from_the_publisher_is_refused_and_the_device_stays_not_activated()
        {
            // Deleting any existing licence first lets the check below prove that none of the
            // three imports wrote one.
            File.Delete(LicenseVerifier.LicensePath);
            LicenseStatus st = LicenseVerifier.Import(LicenceFile("P1"));
            Assert.Equal(LicenseState.BadSignature, st.State);
            Assert.Equal("توقيع ملف الترخيص غير صحيح (الملف معدّل أو غير صادر من المالك).", st.Message);
            // P1 and P9 both give BadSignature but different messages: P1 reaches the signature
            // check and fails it, while P9 is a key id this build does not accept.
            st = LicenseVerifier.Import(LicenceFile("P9"));
            Assert.Equal(LicenseState.BadSignature, st.State);
            Assert.Equal("ملف الترخيص موقّع بمفتاح غير معتمد لهذا الإصدار.", st.Message);
            string junk = Path.Combine(_root, "junk.almolic");
            // The armour lines are present but the body is not decodable, so the verifier reports
            // Corrupt rather than BadSignature.
            File.WriteAllText(junk, "-----BEGIN PELRALIN LICENSE-----\r\n!!\r\n-----SIGNATURE-----\r\n-----END PELRALIN LICENSE-----");
            Assert.Equal(LicenseState.Corrupt, LicenseVerifier.Import(junk).State);
            Assert.False(File.Exists(LicenseVerifier.LicensePath));

            Assert.Equal(LicenseState.Missing, LicenseGate.Status.State);
            Assert.Throws<LicenseRequiredException>(delegate { LicenseGate.RequireWrite(null); });
            Ui.TestMode = true;
            using (ActivationForm f = new ActivationForm(null, null))
                Assert.Contains(All(f), delegate(Control c) { return c.Text == "✖ غير مفعّل — البرنامج غير مفعّل على هذا الجهاز."; });
            using (AboutForm f = new AboutForm())
                Assert.Contains(All(f), delegate(Control c) { return c.Text == L.T("lbl.notActivated"); });
        }

        /// <summary>
        /// Yields every descendant control depth first, each parent before its children, so labels
        /// nested in panels are found too.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> All(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }
    }
}
