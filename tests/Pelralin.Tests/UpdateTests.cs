/*
 * Exercises the update command-line verbs, the interactive update check and the import of an
 * update bundle, each fed a manifest signed with a key that is not the publisher's, so every path
 * ends in a refusal. The constructor and Dispose clear the licence cache and point XDG_DATA_HOME
 * into the shared temporary root, so each test starts unlicensed and keeps its update state under
 * that root. Manifest builds the shared input. Results are mostly read back from the files the
 * verbs write, chiefly UpdatePaths.ApplyResultFile.
 */
using System;
using System.IO;
using Pelralin.App;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;
using Pelralin.Core.Updates;
using Xunit;

namespace Pelralin.Tests
{
    // The update verbs (UpdateCli), the check for updates and the update from a file, with manifests
    // that do not carry the publisher's signature.
    [Collection("Company")]
    public sealed class UpdateTests : IDisposable
    {
        /// <summary>
        /// Reading TestEnv.Root creates the temporary data folders and sets the program's folder
        /// variables on first use, so it must come before any program call.
        /// </summary>
        readonly string _root = TestEnv.Root;
        const string BadSignature = "توقيع ملف التحديث غير صحيح (الملف معدّل أو غير صادر من المالك) — رُفض.";

        /// <summary>
        /// The licence cache is cleared before each test, because other tests in the same
        /// collection leave a licence set.
        /// </summary>
        public UpdateTests()
        {
            TestEnv.Unlicensed();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "local"));   // Mono's LocalApplicationData
        }

        /// <summary>
        /// Undoes every piece of shared state a test here can change: licence cache, Ui test mode
        /// and the data-home variable.
        /// </summary>
        public void Dispose() { TestEnv.Unlicensed(); Ui.TestMode = false; Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }

        // A newer version's manifest under a live key id, signed with a key of our own, and its package.
        string Manifest(string policy, out string package)
        {
            package = Path.Combine(_root, "package-" + Guid.NewGuid().ToString("N") + ".exe");
            // A five-byte package file; its SHA-256 is written into the manifest, so the
            // manifest's hash check matches this exact file.
            File.WriteAllBytes(package, new byte[] { 0x4D, 0x5A, 1, 2, 3 });
            // The manifest version is the installed one with Build + 1, so the update always
            // counts as newer, and the installed schema signature is reused so the schema check
            // matches.
            Version v = UpdateVersion.Installed;
            UpdateManifest m = new UpdateManifest { Payload = UpdateManifest.BuildPayload("U1", 1000, "stable", new Version(v.Major, v.Minor, v.Build + 1), null,
                UpdateVersion.SchemaSignature, policy, false, false, null, "", "package.exe", "pkg/package.exe", UpdateVerifier.Sha256(package), 5,
                DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30), null) };
            // Signed with a key from ActivationTests rather than the publisher's, which is why
            // every verifying path below yields BadSignature.
            m.Signature = ActivationTests.SignWithOwnKey(m.Payload.Bytes());
            string file = Path.Combine(_root, "manifest-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, m.Encode());
            return file;
        }

        [Fact]
        public void Schema_info_writes_the_installed_version_and_schema_signature()
        {
            string f = Path.Combine(_root, "schema-info.txt");
            // SchemaInfo returns 0 and writes exactly two LF-terminated lines, version then
            // schema.
            Assert.Equal(0, UpdateCli.SchemaInfo(new[] { "--schema-info", f }));
            Assert.Equal("version=" + UpdateVersion.Text(UpdateVersion.Installed) + "\nschema=" + UpdateVersion.SchemaSignature + "\n", File.ReadAllText(f));
        }

        [Fact]
        public void Apply_pending_with_nothing_fetched_writes_none()
        {
            // LastRunUtc is reset so the first call is not throttled; it stops at the licence
            // check, yet still counts as a run, so the second call stops at the time check
            // instead.
            MachineUpdateState.LastRunUtc = DateTime.MinValue;
            Assert.Equal(3, UpdateCli.ApplyPending());
            Assert.StartsWith("task|none|unlicensed|", File.ReadAllText(UpdatePaths.ApplyResultFile));
            Assert.Equal(3, UpdateCli.ApplyPending());
            Assert.StartsWith("task|none|too soon|", File.ReadAllText(UpdatePaths.ApplyResultFile));
        }

        [Fact]
        public void Apply_refuses_a_missing_or_unsigned_manifest()
        {
            string pkg, token = Guid.NewGuid().ToString("N");
            string mf = Manifest("optional", out pkg);
            // A manifest path that does not exist is refused before any signature check; with no
            // token argument the result line starts with "-".
            Assert.Equal(3, UpdateCli.Apply(new[] { "--apply-update", mf + ".none", pkg }));
            Assert.Equal("-|refused|manifest", File.ReadAllText(UpdatePaths.ApplyResultFile));
            // With a token and a real manifest, the token leads the result line and the reason is
            // the signature message.
            Assert.Equal(3, UpdateCli.Apply(new[] { "--apply-update", mf, pkg, token, "0" }));
            Assert.Equal(token + "|refused|" + BadSignature, File.ReadAllText(UpdatePaths.ApplyResultFile));
        }

        [Fact]
        public void Share_of_an_unsigned_manifest_is_refused()
        {
            Session s = TestEnv.NewCompany();
            // the row DeviceService.AddDevice writes (its SQL login and network setup need Windows)
            s.Db.Insert("Devices", new Row().Set("Name", "POS-1").Set("CreatedAt", DateTime.Now).Set("CreatedBy", s.User.Id));
            string pkg, mf = Manifest("mandatory", out pkg);
            // Share returns 0 even when it refuses; the refusal shows only as no AppUpdates row,
            // no update floor, and the message in share-update.log.
            Assert.Equal(0, UpdateCli.Share(new[] { "--share-update", mf, pkg }));
            Assert.Equal(0, s.Db.ScalarInt("SELECT COUNT(*) FROM AppUpdates"));
            Assert.Null(UpdateFloor.Get(s.Db));
            Assert.Contains(BadSignature, File.ReadAllText(Path.Combine(UpdatePaths.ProtectedStore, "share-update.log")));
        }

        [Fact]
        public void Check_for_updates_on_an_unlicensed_device_gives_the_code_s_answer()
        {
            // In test mode Ui records messages, prefixed with their level, in Ui.Messages; the
            // device is unlicensed from the constructor.
            Ui.TestMode = true;
            Ui.Messages.Clear();
            UpdateAgent.CheckNowInteractive(null);
            Assert.Contains("INFO: التحديث التلقائي يعمل على النسخ المفعّلة فقط.", Ui.Messages);
        }

        [Fact]
        public void Update_from_a_file_without_the_publisher_s_signature_is_refused()
        {
            string pkg, mf = Manifest("optional", out pkg), bundle = Path.Combine(_root, "u" + UpdateClient.BundleExt);
            // The bundle packs the manifest text and the package into one file; WriteBundle itself
            // does not check the signature.
            UpdateClient.WriteBundle(File.ReadAllText(mf), pkg, bundle);
            Assert.Equal(BadSignature, Assert.Throws<BusinessException>(delegate { UpdateClient.ImportBundle(bundle); }).Message);
            // Ready returning null shows the refused bundle left no update staged.
            Assert.Null(UpdateClient.Ready());
        }
    }
}
