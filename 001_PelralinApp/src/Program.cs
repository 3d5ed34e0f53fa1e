/*
 * Sets the language from the stored setting and, when a command-line verb is given, runs it and
 * returns its exit code. Otherwise it loops between the login screen and the main window until the
 * user exits. AdminOps runs company and device operations that need administrator rights: in this
 * process when it is already elevated, or else by starting this program again elevated with
 * "--admin". The arguments travel as a JSON file, and the outcome comes back in a text result
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Any stored value other than "en" means Arabic.
            L.Arabic = AppState.Language != "en";
            EditionRegistry.LoadTexts();
            // No argument, or one not listed here, falls through to the login loop.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "--apply-pending": return UpdateCli.ApplyPending();
                case "--apply-update": return UpdateCli.Apply(args);
                case "--share-update": return UpdateCli.Share(args);
                case "--schema-info": return UpdateCli.SchemaInfo(args);
                case "--admin": return AdminOps.RunElevated(args);
            }
            // "--after-update" (the relaunch after an install) starts as usual.
            while (true)
            {
                using (var login = new LoginForm())
                {
                    // A language switch only changed AppState.Language, so L.Arabic is refreshed
                    // before the next form is built.
                    DialogResult r = login.ShowDialog();
                    // Shown again: in the language just chosen, or with a new company listed.
                    if (r == DialogResult.Retry) { L.Arabic = AppState.Language != "en"; continue; }
                    // Cancel or closing the login window ends the program with 0.
                    if (r != DialogResult.OK) return 0;
                }
                var main = new MainForm();
                Application.Run(main);
                // The company is closed once the main window ends, before either exiting or
                // showing the login again.
                AppState.CloseCompany();
                // Only a logout that isn't for an update goes back to the login screen.
                if (main.ClosingForUpdate || !main.LogoutRequested) return 0;
            }
        }
    }

    /// <summary>Operations that need an elevated process: run here when this process is elevated, otherwise
    /// in this program started elevated with the verb "--admin".</summary>
    public static class AdminOps
    {
        public static bool IsElevated
        {
            get
            {
                // Any failure to read the identity counts as not elevated, sending Run down the
                // relaunch path.
                try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
                catch { return false; }
            }
        }

        public static string Run(string op, Dictionary<string, string> args)
        {
            if (IsElevated) return RunHere(op, args);
            // A fresh folder per call, named with a GUID, so separate calls never share argument
            // or result files.
            string dir = Path.Combine(Path.GetTempPath(), "pelralin-admin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string argFile = Path.Combine(dir, "args.json"), resultFile = Path.Combine(dir, "result.txt");
                File.WriteAllText(argFile, new JavaScriptSerializer().Serialize(args));
                // The "runas" verb needs UseShellExecute, and both paths are quoted so folders
                // with spaces stay one argument each; the call blocks until the elevated process
                // exits.
                using (var p = Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                    "--admin " + op + " \"" + argFile + "\" \"" + resultFile + "\"") { UseShellExecute = true, Verb = "runas" }))
                    p.WaitForExit();
                // A missing result file, for instance when the elevated process never ran, counts
                // as an error with an empty message. Splitting with a count of 2 keeps later
                // newlines in the payload: "ok\nX" gives ["ok","X"], while "ok\n" gives ["ok",""],
                // which returns null.
                string[] res = File.Exists(resultFile) ? File.ReadAllText(resultFile).Split(new[] { '\n' }, 2) : new[] { "error", "" };
                // The elevated side's error text becomes the BusinessException message.
                if (res[0] != "ok") throw new BusinessException(res.Length > 1 ? res[1] : "");
                return res.Length > 1 && res[1] != "" ? res[1] : null;
            }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        /// <summary>The elevated side: "--admin op argsFile resultFile"; the result file holds "ok\n…" or "error\n…".</summary>
        internal static int RunElevated(string[] args)
        {
            string result;
            try
            {
                // args[1] is the operation, args[2] the JSON argument file and args[3] the result
                // file.
                var a = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(args[2]));
                // A null result is written as an empty payload; any exception is reported as
                // "error" plus its message instead of escaping.
                result = "ok\n" + (RunHere(args[1], a) ?? "");
            }
            catch (Exception ex) { result = "error\n" + ex.Message; }
            File.WriteAllText(args[3], result);
            // Exit code 0 on success, 1 on error.
            return result.StartsWith("ok") ? 0 : 1;
        }

        static string RunHere(string op, Dictionary<string, string> a)
        {
            switch (op)
            {
                case "create-company":
                    // The request arrives as a JSON string nested inside the string dictionary, so
                    // it is deserialized a second time.
                    return CompanyService.Create(a["dir"], new JavaScriptSerializer().Deserialize<NewCompanyRequest>(a["request"]));
                case "add-device":
                    // Numeric ids travel as strings and are parsed here.
                    return DeviceService.AddDevice(a["company"], a["name"], int.Parse(a["userId"]), a["user"]);
                case "reissue-device":
                    return DeviceService.Reissue(a["company"], int.Parse(a["id"]), a["user"]);
                case "revoke-device":
                    DeviceService.Revoke(a["company"], int.Parse(a["id"]), int.Parse(a["userId"]), a["user"]);
                    return null;
            }
            // An unknown operation throws, which RunElevated reports as an error.
            throw new ArgumentException(op);
        }
    }
}
