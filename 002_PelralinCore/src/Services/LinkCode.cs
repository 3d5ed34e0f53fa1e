/*
 * Turns a LinkInfo into one pasteable text code and back: a fixed header, the Base64 of the field
 * bytes, a dot, then a short SHA-256 checksum of those same bytes. Decode reverses these steps in
 * order and turns every failure, whether format, checksum, parse or field rule, into the same
 * localized BusinessException. A code that decodes is therefore both intact and filled in well
 * enough to connect. DeviceRow is a plain record of a linked device, whose revoked state comes
 * only from RevokedAt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Licensing;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// The readable package that links an extra device — not a license. It
    /// carries the main computer's address, the exact database name, the
    /// company identity, and the login this device should use.
    /// </summary>
    public sealed class LinkInfo
    {
        public string Computer;              // main PC name (for display)
        public List<string> Addresses = new List<string>();   // how to reach SQL Server
        public int Port = MultiDevice.Port;
        public string Database;              // the exact DB on the server
        public string CompanyCode;
        public string CompanyName;
        public string Login;                 // SQL login for this device
        public string Password;
        public string DeviceName;            // the name chosen on the main PC
    }

    public static class LinkCode
    {
        /// <summary>
        /// Decode rejects any text not starting with this exact, case-sensitive prefix.
        /// </summary>
        public const string Head = "MEHWAR-LINK1:";

        public static string Encode(LinkInfo i)
        {
            var f = new Fields()
                .Add("v", "1")
                .Add("computer", i.Computer)
                .Add("port", i.Port.ToString(CultureInfo.InvariantCulture))
                .Add("addr", string.Join(",", i.Addresses ?? new List<string>()))
                .Add("db", i.Database)
                .Add("code", i.CompanyCode)
                .Add("company", i.CompanyName)
                .Add("login", i.Login)
                .Add("pwd", i.Password)
                .Add("device", i.DeviceName);
            // The checksum is computed over these raw bytes, not the Base64 text, so Decode must
            // decode before it can check.
            var body = f.Bytes();
            return Head + Convert.ToBase64String(body) + "." + Check(body);
        }

        public static LinkInfo Decode(string text)
        {
            // All whitespace is removed first, so a code that was wrapped or indented when pasted
            // still decodes.
            var raw = new string((text ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            if (!raw.StartsWith(Head, StringComparison.Ordinal)) throw Bad();
            raw = raw.Substring(Head.Length);
            // Base64 never contains a dot, so the last dot always separates body from checksum;
            // dot <= 0 also rejects an empty body.
            var dot = raw.LastIndexOf('.');
            if (dot <= 0) throw Bad();
            byte[] body;
            try { body = Convert.FromBase64String(raw.Substring(0, dot)); }
            catch { throw Bad(); }
            // Case is ignored because BitConverter writes uppercase hex, while a hand-typed
            // checksum may be lowercase.
            if (!string.Equals(Check(body), raw.Substring(dot + 1), StringComparison.OrdinalIgnoreCase)) throw Bad();
            Fields f;
            try { f = Fields.Parse(body); } catch { throw Bad(); }

            int port;
            var li = new LinkInfo
            {
                Computer = f.Get("computer"),
                Database = f.Get("db"),
                CompanyCode = f.Get("code"),
                CompanyName = f.Get("company"),
                Login = f.Get("login"),
                Password = f.Get("pwd"),
                DeviceName = f.Get("device"),
                Addresses = (f.Get("addr") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList()
            };
            // Only version "1" is accepted, and the port must parse and fall within 1..65535; for
            // example "0" or "70000" is refused.
            if (f.Get("v") != "1" || !int.TryParse(f.Get("port"), out port) || port < 1 || port > 65535) throw Bad();
            li.Port = port;
            // Besides presence checks, the login must begin with "mehwar_dev_" and the password
            // must have at least 16 characters.
            if (string.IsNullOrEmpty(li.Computer) || !SqlCompany.ValidDbName(li.Database) || string.IsNullOrEmpty(li.CompanyCode)
                || string.IsNullOrEmpty(li.DeviceName) || li.Login == null || !li.Login.StartsWith("mehwar_dev_", StringComparison.Ordinal)
                || li.Password == null || li.Password.Length < 16)
                throw Bad();
            return li;
        }

        static string Check(byte[] b)
        {
            // Keeps the first 4 hash bytes, giving 8 hex characters such as "1A2B3C4D" once the
            // dashes are removed.
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b), 0, 4).Replace("-", "");
        }

        static BusinessException Bad() => new BusinessException(L.T("err.linkCode"));
    }

    public sealed class DeviceRow
    {
        public int Id;
        public string Name;
        public string MachineName;
        public string Login;
        public DateTime? CreatedAt;
        public DateTime? RevokedAt;
        public DateTime? LastSeenAt;
        /// <summary>
        /// A device counts as revoked once RevokedAt has any value, whatever that date is.
        /// </summary>
        public bool Revoked => RevokedAt.HasValue;
    }
}
