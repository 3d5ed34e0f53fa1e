using System;
using System.IO;
using Pelralin.Core.Services;
using Pelralin.Core.Updates;

namespace Pelralin.App
{
    /// <summary>حالة البرنامج في هذه العملية: الشركة المفتوحة وجلستها واللغة.</summary>
    public static class AppState
    {
        public static Session Session;
        /// <summary>The open company's file; kept after CloseCompany so it can be reopened.</summary>
        public static string CompanyPath;
        public static string Version = UpdateVersion.Text(UpdateVersion.Installed);

        static string LanguageFile { get { return Path.Combine(AppPaths.DataRoot, "language.txt"); } }

        /// <summary>"ar" or "en", kept between runs.</summary>
        public static string Language
        {
            get { return File.Exists(LanguageFile) && File.ReadAllText(LanguageFile).Trim() == "en" ? "en" : "ar"; }
            set { Directory.CreateDirectory(AppPaths.DataRoot); File.WriteAllText(LanguageFile, value); }
        }

        /// <summary>Releases the company database (before a backup or restore copies its file).</summary>
        public static void CloseCompany()
        {
            if (Session == null) return;
            Session.Db.Dispose();
            Session = null;
        }
    }

    public static class Icons
    {
        /// <summary>No icon art ships with the program: every icon is a blank image of the asked size.</summary>
        public static System.Drawing.Image Get(string name, int size)
        {
            return new System.Drawing.Bitmap(Math.Max(1, size), Math.Max(1, size));
        }
    }

    public static class Prompt
    {
        public static string Ask(System.Windows.Forms.IWin32Window owner, string question, string initial)
        {
            return InputBox.Ask(owner, "app.title", question, initial, false);
        }
    }
}
