// Stand-in for Windows' WMI (System.Management) on this host: Mono's System.Management throws for every query.
// Answers the WQL queries that DeviceIdentity sends from this machine's own identifiers:
// DMI (/sys/class/dmi/id), /proc/cpuinfo and the boot disk under /sys/block; the OS machine-id where DMI is absent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public sealed class ManagementObject
    {
        readonly Dictionary<string, object> _p;
        internal ManagementObject(Dictionary<string, object> p) { _p = p; }
        /// <summary>
        /// A property name the row lacks gives null here. The real indexer throws a
        /// ManagementException for an unknown property.
        /// </summary>
        public object this[string name] { get { object v; return _p.TryGetValue(name, out v) ? v : null; } }
    }

    public sealed class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> _items;
        internal ManagementObjectCollection(List<ManagementObject> items) { _items = items; }
        public int Count { get { return _items.Count; } }
        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
        public void Dispose() { }
    }

    public sealed class ManagementObjectSearcher : IDisposable
    {
        readonly string _query;
        public ManagementObjectSearcher(string query) { _query = query; }
        public void Dispose() { }

        public ManagementObjectCollection Get()
        {
            // This accepts only SELECT … FROM one class, with at most one equality on an unquoted
            // word. WQL that WMI accepts, such as quoted values, AND or LIKE, throws here. The
            // selected property list is ignored, so each object carries every property its class
            // has here.
            var m = Regex.Match(_query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(\w+))?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Invalid query");
            var rows = Rows(m.Groups[1].Value.ToLowerInvariant());
            if (m.Groups[2].Success)
                rows = rows.Where(r => r.ContainsKey(m.Groups[2].Value)
                    && string.Equals(Convert.ToString(r[m.Groups[2].Value]), m.Groups[3].Value, StringComparison.OrdinalIgnoreCase)).ToList();
            return new ManagementObjectCollection(rows.Select(r => new ManagementObject(r)).ToList());
        }

        static List<Dictionary<string, object>> Rows(string cls)
        {
            var one = new Dictionary<string, object>();
            switch (cls)
            {
                case "win32_computersystemproduct":
                    string uuid = Dmi("product_uuid");
                    string mid = Read("/etc/machine-id");
                    if (uuid == "" && mid.Length == 32)
                        uuid = (mid.Substring(0, 8) + "-" + mid.Substring(8, 4) + "-" + mid.Substring(12, 4) + "-" + mid.Substring(16, 4) + "-" + mid.Substring(20)).ToUpperInvariant();
                    one["UUID"] = uuid; break;
                case "win32_baseboard":
                    one["Manufacturer"] = Dmi("board_vendor"); one["Product"] = Dmi("board_name"); one["SerialNumber"] = Dmi("board_serial"); break;
                case "win32_bios":
                    one["SerialNumber"] = Dmi("product_serial"); break;
                case "win32_processor":
                    one["ProcessorId"] = ProcessorId(); break;
                case "win32_diskpartition":
                    // This gives a single row for the boot disk, with BootPartition as the string
                    // "True". Real WMI lists every partition and gives BootPartition as a boolean.
                    return new List<Dictionary<string, object>> { new Dictionary<string, object> { { "DiskIndex", BootDiskIndex() }, { "BootPartition", "True" } } };
                case "win32_diskdrive":
                    return Disks().Select((d, i) => DiskRow(d, i)).ToList();
                default: throw new ManagementException("Invalid class");
            }
            return new List<Dictionary<string, object>> { one };
        }

        static string Read(string path) { try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; } catch { return ""; } }
        static string Dmi(string name) { return Read("/sys/class/dmi/id/" + name); }

        // Like the CPUID-based ProcessorId of Windows: the EDX feature bits, then the signature (EAX of leaf 1).
        static string ProcessorId()
        {
            var info = Read("/proc/cpuinfo").Split('\n').TakeWhile(l => l.Trim() != "")
                .Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
            string fam, model, step, flags;
            if (!info.TryGetValue("cpu family", out fam) || !info.TryGetValue("model", out model)) return "";
            info.TryGetValue("stepping", out step); info.TryGetValue("flags", out flags);
            int f = int.Parse(fam), mo = int.Parse(model), s = step == null ? 0 : int.Parse(step);
            int eax = (s & 0xF) | ((mo & 0xF) << 4) | ((Math.Min(f, 15) & 0xF) << 8) | (((mo >> 4) & 0xF) << 16) | ((f > 15 ? f - 15 : 0) << 20);
            string[] bits = { "fpu", "vme", "de", "pse", "tsc", "msr", "pae", "mce", "cx8", "apic", "", "sep", "mtrr", "pge", "mca", "cmov",
                              "pat", "pse36", "pn", "clflush", "", "dts", "acpi", "mmx", "fxsr", "sse", "sse2", "ss", "ht", "tm", "ia64", "pbe" };
            var have = new HashSet<string>((flags ?? "").Split(' '));
            uint edx = 0;
            for (int i = 0; i < 32; i++) if (bits[i] != "" && have.Contains(bits[i])) edx |= 1u << i;
            return edx.ToString("X8") + eax.ToString("X8");
        }

        static List<string> Disks()
        {
            if (!Directory.Exists("/sys/block")) return new List<string>();
            return Directory.GetDirectories("/sys/block").Select(Path.GetFileName)
                .Where(n => !n.StartsWith("loop") && !n.StartsWith("ram") && !n.StartsWith("zram") && !n.StartsWith("sr"))
                .OrderBy(n => n).ToList();
        }

        static int BootDiskIndex()
        {
            var root = File.ReadAllLines("/proc/mounts").Select(l => l.Split(' ')).FirstOrDefault(p => p.Length > 1 && p[1] == "/");
            string dev = root == null ? "" : Path.GetFileName(root[0]);
            var disks = Disks();
            for (int i = 0; i < disks.Count; i++)
                if (dev == disks[i] || Directory.Exists("/sys/block/" + disks[i] + "/" + dev)) return i;
            return -1;
        }

        static Dictionary<string, object> DiskRow(string disk, int index)
        {
            string sys = "/sys/block/" + disk;
            string serial = Read(sys + "/serial");
            if (serial == "") serial = Read(sys + "/device/serial");
            return new Dictionary<string, object> {
                { "Index", index }, { "SerialNumber", serial },
                { "InterfaceType", Read(sys + "/device/uevent").Contains("usb") ? "USB" : disk.StartsWith("nvme") ? "SCSI" : "IDE" },
                { "MediaType", Read(sys + "/removable") == "1" ? "Removable Media" : "Fixed hard disk media" } };
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }
}
