/*
 * Builds a hardware fingerprint for license checks. ReadRaw collects five WMI values. Current
 * turns each into a keyed HMAC-SHA256 token and drops any value IsGeneric rejects. Matches
 * compares a licensed token set with the current one under a tolerance rule, so one changed part
 * need not fail the check. Placeholders and WMI failures fold to empty strings, which produce no
 * token and so never count as a match.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Pelralin.Core.Licensing
{
    public static class DeviceIdentity
    {
        // Version of the fingerprint policy.
        public const int PolicyVersion = 1;

        /// <summary>
        /// The only signals Matches looks at; any other key in either dictionary is ignored.
        /// </summary>
        public static readonly string[] Names = { "UUID", "BOARD", "CPU", "DISK", "BIOS" };

        // HMAC key for the signal tokens.
        private static readonly byte[] HashKey = Encoding.UTF8.GetBytes("PELRALIN/device-signal/v1");

        /// <summary>Raw WMI signal values, keyed by signal name.</summary>
        public static Dictionary<string, string> ReadRaw()
        {
            var d = new Dictionary<string, string>();
            d["UUID"] = Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            // Manufacturer, product and serial are joined with '|'; IsGeneric accounts for that
            // separator.
            d["BOARD"] = string.Join("|", new[] { Wmi("SELECT Manufacturer FROM Win32_BaseBoard", "Manufacturer"),
                                                  Wmi("SELECT Product FROM Win32_BaseBoard", "Product"),
                                                  Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber") });
            // The serial is queried again; if it yields nothing usable, the whole BOARD signal is
            // emptied, so manufacturer and product alone never form it.
            if (IsGeneric(Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"))) d["BOARD"] = "";
            d["CPU"] = Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
            d["DISK"] = BootDiskSerial();
            d["BIOS"] = Wmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");
            return d;
        }

        public static Dictionary<string, string> Current()
        {
            var r = new Dictionary<string, string>();
            foreach (var kv in ReadRaw())
            {
                var h = HashSignal(kv.Key, kv.Value);
                // Generic values produce no entry at all, so Matches sees that signal as missing
                // from the current set.
                if (h != null) r[kv.Key] = h;
            }
            return r;
        }

        /// <summary>One-way token for one signal; null when the signal is generic.</summary>
        public static string HashSignal(string name, string value)
        {
            // Normalization makes " abc 123 " and "ABC123" produce the same token. The name prefix
            // ("CPU:ABC123") makes equal values under different signals hash differently. Only the
            // first 32 hex characters, 128 bits, are kept.
            var v = Normalize(value);
            if (IsGeneric(v)) return null;
            using (var h = new HMACSHA256(HashKey))
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(name + ":" + v))).Replace("-", "").Substring(0, 32);
        }

        /// <summary>
        /// Null becomes empty; only ASCII spaces are removed, not other whitespace.
        /// </summary>
        static string Normalize(string v) { return (v ?? "").Trim().ToUpperInvariant().Replace(" ", ""); }

        static readonly string[] GenericTokens = { "TOBEFILLEDBYO.E.M.", "DEFAULTSTRING", "SYSTEMSERIALNUMBER",
            "NONE", "N/A", "NOTAPPLICABLE", "NOTSPECIFIED", "123456789", "0123456789",
            "03000200-0400-0500-0006-000700080009", "OEM", "BASEBOARDSERIALNUMBER", "CHASSISSERIALNUMBER",
            "INVALID", "UNKNOWN", "DEFAULT" };

        /// <summary>True when a signal can't identify a machine: shorter than 4 characters, all zeros/dashes,
        /// all F's, or a known vendor placeholder.</summary>
        public static bool IsGeneric(string value)
        {
            var v = Normalize(value);
            if (v.Length < 4) return true;
            // For example, "0000-0000" and "FFFFFFFF" trim to empty and are generic; BOARD's '|'
            // separators are trimmed too.
            if (v.Trim(new[] { '0', '-', '|', '.' }) == "" || v.Trim(new[] { 'F', '-', '|' }) == "") return true;
            foreach (var g in GenericTokens) if (v == g || v.Replace("|", "") == g) return true;
            return false;
        }

        public static bool Matches(Dictionary<string, string> licensed, Dictionary<string, string> current, out string detail)
        {
            var matched = new List<string>(); var changed = new List<string>();
            foreach (var n in Names)
            {
                string lv, cv;
                // A licensed signal that is missing or empty neither matches nor counts as
                // changed.
                if (!licensed.TryGetValue(n, out lv) || string.IsNullOrEmpty(lv)) continue;
                if (current.TryGetValue(n, out cv) && string.Equals(lv, cv, StringComparison.OrdinalIgnoreCase)) matched.Add(n); else changed.Add(n);
            }
            detail = "matched: " + (matched.Count == 0 ? "-" : string.Join(",", matched))
                   + "; changed/missing: " + (changed.Count == 0 ? "-" : string.Join(",", changed));
            // With a board signal (UUID or BOARD) in the license, at least two signals must match, one of them a
            // board signal. Without one, both CPU and DISK must match.
            bool haveBoard = licensed.ContainsKey("UUID") || licensed.ContainsKey("BOARD");
            // For example, if UUID, CPU and DISK are licensed and only CPU and DISK match, the
            // result is false, since no board signal matched.
            if (haveBoard) return matched.Count >= 2 && (matched.Contains("UUID") || matched.Contains("BOARD"));
            return matched.Contains("CPU") && matched.Contains("DISK");
        }

        /// <summary>
        /// Returns the first instance whose property is not generic, trimmed; any WMI error gives
        /// "".
        /// </summary>
        static string Wmi(string query, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(query))
                    foreach (ManagementObject o in s.Get())
                    {
                        var v = o[prop];
                        if (v != null && !IsGeneric(v.ToString())) return v.ToString().Trim();
                    }
            }
            catch { }
            return "";
        }

        /// <summary>Serial of the disk holding the boot partition. USB, removable and external drives are skipped.</summary>
        static string BootDiskSerial()
        {
            try
            {
                int bootDisk = -1;
                using (var s = new ManagementObjectSearcher("SELECT DiskIndex FROM Win32_DiskPartition WHERE BootPartition=True"))
                    foreach (ManagementObject o in s.Get())
                    {
                        bootDisk = Convert.ToInt32(o["DiskIndex"]);
                        // bootDisk is an int, so the index goes into the WQL text as a plain
                        // number.
                        using (var d = new ManagementObjectSearcher("SELECT SerialNumber, InterfaceType, MediaType FROM Win32_DiskDrive WHERE Index=" + bootDisk))
                            foreach (ManagementObject r in d.Get())
                            {
                                var bus = Convert.ToString(r["InterfaceType"]);
                                var media = Convert.ToString(r["MediaType"]);
                                // USB, removable and external drives are skipped, so a plugged-in
                                // stick can't become the disk signal.
                                if (bus == "USB") continue;
                                if ((media ?? "").IndexOf("Removable", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                if ((media ?? "").IndexOf("External", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                var serial = Convert.ToString(r["SerialNumber"]);
                                if (!IsGeneric(serial)) return serial.Trim();
                            }
                    }
            }
            catch { }
            return "";
        }
    }
}
