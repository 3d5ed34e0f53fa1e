/*
 * Lets the owner machine give LAN sub-devices access to its company database, and take that access
 * back, using one SQL login per device. AddDevice and Reissue first make sure the local SQL Server
 * instance accepts network logins. They read its settings from the registry through SqlRoot, and
 * EnableNetwork restarts the service only when it changed a setting. Each device has a Devices row
 * in the company database, and the row's Id names its server login and database user. The
 * generated password is not written to the Devices row; it leaves only inside the link code built
 * by Info and LinkCode.Encode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;
using Pelralin.Core.Localization;
using Microsoft.Win32;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Sub-devices (LAN). Each device gets a Devices row and its own SQL login, which is added to the
    /// almo_app role on the company database. AddDevice turns the SQL listener on (fixed port) when it is off.
    /// </summary>
    public static class DeviceService
    {
        /// <summary>
        /// Reads every device, revoked ones included, in Id order. AddDevice, Reissue and Revoke
        /// find their device by filtering this list in memory rather than with a keyed query.
        /// </summary>
        public static List<DeviceRow> List(Db db)
        {
            return db.Query("SELECT * FROM Devices ORDER BY Id", r => new DeviceRow
            {
                Id = Db.I(r, "Id"), Name = Db.S(r, "Name"), MachineName = Db.S(r, "MachineName"),
                Login = Db.S(r, "Login"), CreatedAt = Db.NT(r, "CreatedAt"), RevokedAt = Db.NT(r, "RevokedAt"),
                LastSeenAt = Db.NT(r, "LastSeenAt")
            });
        }

        /// <summary>
        /// Example: "  Desk 1 " is trimmed to "Desk 1". Truncation to 60 characters happens before
        /// the duplicate check, so two names that share their first 60 characters collide. Revoked
        /// rows still count, so a revoked device's name cannot be reused.
        /// </summary>
        public static string CheckName(Db db, string name)
        {
            var t = (name ?? "").Trim();
            if (t.Length == 0) throw new BusinessException(L.T("err.deviceName"));
            if (t.Length > 60) t = t.Substring(0, 60);
            // The machine's own device name is refused ignoring case. The Devices check uses the
            // database's own comparison rules.
            if (string.Equals(t, Db.MachineDeviceName, StringComparison.OrdinalIgnoreCase)
                || db.ScalarInt("SELECT COUNT(*) FROM Devices WHERE Name=?", t) > 0)
                throw new BusinessException(L.T("err.deviceNameUsed", t));
            return t;
        }

        // Liveness for the owner: a remote connection stamps this at most every ten minutes.
        public static void TouchLastSeen(Db db)
        {
            // Only remote connections, that is sub-devices, stamp themselves; the owner's local
            // connection returns at once.
            if (db == null || !db.IsRemote) return;
            try
            {
                // The LastSeenAt<now-10min condition makes repeat calls within ten minutes update
                // nothing. The machine name is refreshed so the owner sees which computer is using
                // the login. Errors are swallowed so that liveness tracking never breaks the
                // caller.
                db.Execute("UPDATE Devices SET LastSeenAt=?, MachineName=? WHERE Name=? AND (LastSeenAt IS NULL OR LastSeenAt<?)",
                    DateTime.Now, Db.MachineDeviceName, db.DeviceName, DateTime.Now.AddMinutes(-10));
            }
            catch { /* best effort */ }
        }

        /// <summary>IPv4 addresses of this machine, for the link code.</summary>
        public static List<string> LanAddresses()
        {
            var list = new List<string>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down, and loopback, are skipped. Only IPv4 addresses are
                    // kept, and an address seen on two interfaces is listed once.
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var a in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (a.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        string s = a.Address.ToString();
                        if (!list.Contains(s)) list.Add(s);
                    }
                }
            }
            catch { /* no addresses */ }
            // Any failure while enumerating returns whatever was gathered so far, which may be an
            // empty list.
            return list;
        }

        // ------------------------------------------------------------------ SQL instance configuration

        /// <summary>The instance part of <c>SqlCompany.Instance</c> (what follows the backslash).</summary>
        static string InstanceName
        {
            // Example: "PC\MEHWAR" gives "MEHWAR"; a value with no backslash is returned whole.
            get { var m = SqlCompany.Instance; int i = m.IndexOf('\\'); return i < 0 ? m : m.Substring(i + 1); }
        }

        static RegistryKey SqlRoot(bool write)
        {
            // The SQL Server instance architecture decides the registry view, not the process bitness:
            // a 32-bit build on x64 Windows would otherwise open the 32-bit hive and fail.
            var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // The Instance Names\SQL key maps the instance name to the internal folder name under
            // which that instance's settings live. A missing mapping stops the call with a
            // BusinessException.
            string code;
            using (var names = machine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                code = names == null ? null : names.GetValue(InstanceName) as string;
            if (string.IsNullOrEmpty(code))
                throw new BusinessException("لم يتم العثور على نسخة SQL Server الخاصة بالمحور المحاسبي (" + InstanceName + ") على هذا الجهاز.");
            return machine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + code + @"\MSSQLServer", write);
        }

        /// <summary>
        /// Whether sub-devices can connect: mixed authentication, TCP on, and the fixed port — i.e. the state
        /// <see cref="EnableNetwork"/> leaves the instance in.
        /// </summary>
        public static bool NetworkEnabled()
        {
            // Any failure, including a missing instance, reads as "not enabled", so AddDevice and
            // Reissue will go on to call EnableNetwork. A missing LoginMode defaults to 1 (Windows
            // only), and a missing Enabled value defaults to 0. Absent values therefore count as
            // off. The port is compared as an invariant-culture string.
            try
            {
                using (var root = SqlRoot(false))
                using (var tcp = root.OpenSubKey(@"SuperSocketNetLib\Tcp"))
                using (var all = root.OpenSubKey(@"SuperSocketNetLib\Tcp\IPAll"))
                    return Convert.ToInt32(root.GetValue("LoginMode", 1)) == 2
                        && tcp != null && Convert.ToInt32(tcp.GetValue("Enabled", 0)) == 1
                        && all != null && Convert.ToString(all.GetValue("TcpPort", "")) == MultiDevice.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs a console tool hidden and returns its exit code; callers only log that code.
        /// </summary>
        static int Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // Both redirected streams are read to the end before waiting, so the child cannot
                // stall on a full pipe. The wait is capped at 120000 ms, which is two minutes.
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit(120000);
                return p.ExitCode;
            }
        }

        static void RestartInstance(Action<string> log)
        {
            // "MSSQL$" plus the instance name is the Windows service name of a named SQL Server
            // instance. The "/y" switch lets net stop also stop dependent services without asking.
            string service = "MSSQL$" + InstanceName;
            int stop = Run("net.exe", "stop \"" + service + "\" /y");
            int start = Run("net.exe", "start \"" + service + "\"");
            // The stop and start exit codes are only logged; the reachability loop below decides
            // success.
            log("restart " + service + ": stop exit " + stop + ", start exit " + start);

            // Reachability, not the service label: another process holding the port leaves the service
            // reported as running while connections to it fail.
            for (int i = 0; i < 30; i++)
            {
                // Up to 30 attempts, 2 seconds apart, gives about a minute plus connection time.
                // Success is a working connection to master.
                try { using (SqlCompany.OpenMaster()) { log("instance reachable again"); return; } }
                catch { System.Threading.Thread.Sleep(2000); }
            }
            throw new BusinessException("لم تعد خدمة SQL Server (" + service + ") للعمل بعد إعادة التشغيل. أعد تشغيل الجهاز ثم حاول مرة أخرى.");
        }

        /// <summary>
        /// Quotes an identifier by doubling any closing bracket: "a]b" becomes "[a]]b]", and null
        /// becomes "[]".
        /// </summary>
        static string Bracket(string name) => "[" + (name ?? "").Replace("]", "]]") + "]";

        // ------------------------------------------------------------------ owner: add / reissue / revoke / disable

        /// <summary>
        /// Setup of the instance: mixed authentication, TCP 14330, an inbound firewall rule limited to the local
        /// subnet, and <c>sa</c> disabled. Returns a log.
        /// </summary>
        public static string EnableNetwork()
        {
            OwnerMode.RefuseMachineWide();
            // Writes only what differs, and restarts the instance only when something did.
            var log = new StringBuilder();
            Action<string> say = s => log.AppendLine(s);

            // Only registry changes set this flag, since the instance reads them at startup. The
            // firewall rule takes effect without a restart.
            bool changed = false;
            using (RegistryKey root = SqlRoot(true))
            {
                if (Convert.ToInt32(root.GetValue("LoginMode", 1)) != 2)
                { root.SetValue("LoginMode", 2, RegistryValueKind.DWord); changed = true; say("mixed authentication on"); }

                using (RegistryKey tcp = root.CreateSubKey(@"SuperSocketNetLib\Tcp"))
                    if (Convert.ToInt32(tcp.GetValue("Enabled", 0)) != 1)
                    { tcp.SetValue("Enabled", 1, RegistryValueKind.DWord); changed = true; say("TCP on"); }

                using (RegistryKey ip = root.CreateSubKey(@"SuperSocketNetLib\Tcp\IPAll"))
                {
                    string port = MultiDevice.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Dynamic ports are cleared as well, so the instance listens only on the fixed
                    // port.
                    if (Convert.ToString(ip.GetValue("TcpPort", "")) != port || Convert.ToString(ip.GetValue("TcpDynamicPorts", "")) != "")
                    {
                        ip.SetValue("TcpPort", port, RegistryValueKind.String);
                        ip.SetValue("TcpDynamicPorts", "", RegistryValueKind.String);
                        changed = true;
                        say("fixed port " + port);
                    }
                }
            }

            // A stale rule left over from before the scope was pinned would keep the old (broader) permission.
            Run("netsh.exe", "advfirewall firewall delete rule name=\"Mehwar SQL (LAN)\"");
            // The delete just above has its exit code ignored because the rule may not exist yet.
            // Deleting first leaves exactly one rule with this name.
            int rule = Run("netsh.exe", "advfirewall firewall add rule name=\"Mehwar SQL (LAN)\" dir=in action=allow protocol=TCP localport=" + MultiDevice.Port + " remoteip=localsubnet profile=any");
            say("firewall rule (local subnet only, all profiles): exit " + rule);

            // sa goes off after the restart, once the instance answers again.
            if (changed) RestartInstance(say);

            // sa is disabled on every call, even when nothing else changed.
            using (var master = SqlCompany.OpenMaster())
                master.ExecuteRaw("ALTER LOGIN [sa] DISABLE");
            say("sa disabled");

            return log.ToString();
        }

        /// <summary>Maintenance only: back to Windows authentication, TCP off, firewall rule removed.</summary>
        public static string DisableNetwork()
        {
            // Unlike EnableNetwork, this writes the settings without comparing them first and
            // always restarts the instance.
            OwnerMode.RefuseMachineWide();
            var log = new StringBuilder();
            Action<string> say = s => log.AppendLine(s);
            using (RegistryKey root = SqlRoot(true))
            {
                root.SetValue("LoginMode", 1, RegistryValueKind.DWord);
                using (RegistryKey tcp = root.CreateSubKey(@"SuperSocketNetLib\Tcp"))
                    tcp.SetValue("Enabled", 0, RegistryValueKind.DWord);
            }
            say("Windows authentication only, TCP off");
            say("firewall rule removed: exit " + Run("netsh.exe", "advfirewall firewall delete rule name=\"Mehwar SQL (LAN)\""));
            RestartInstance(say);
            return log.ToString();
        }

        /// <summary>
        /// Builds 24 characters from a 66-character alphabet, then overwrites positions 3, 9, 15
        /// and 21 with an upper-case letter, lower-case letter, digit and symbol. The alphabets
        /// leave out I, O, l, 0 and 1.
        /// </summary>
        public static string NewPassword()
        {
            // Upper + lower + digit + symbol, so it satisfies any policy.
            const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
            const string lower = "abcdefghijkmnopqrstuvwxyz";
            const string digit = "23456789";
            const string sym = "#!@%*-_+=";
            var all = upper + lower + digit + sym;
            var b = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            var chars = new char[24];
            for (int i = 0; i < 24; i++) chars[i] = all[b[i] % all.Length];
            chars[3] = upper[b[3] % upper.Length];
            chars[9] = lower[b[9] % lower.Length];
            chars[15] = digit[b[15] % digit.Length];
            chars[21] = sym[b[21] % sym.Length];
            return new string(chars);
        }

        /// <summary>What the link code carries for device <paramref name="d"/>.</summary>
        static LinkInfo Info(Db db, string pointerFile, DeviceRow d, string password)
        {
            // The database name comes from the owner's pointer file rather than from the company
            // record. Addresses may be an empty list if no interface qualified.
            var company = CompanyService.Load(db);
            return new LinkInfo
            {
                Computer = Environment.MachineName,
                Addresses = LanAddresses(),
                Database = SqlCompany.ReadPointer(pointerFile).Database,
                CompanyCode = company.Code,
                CompanyName = company.NameAr,
                Login = d.Login,
                Password = password,
                DeviceName = d.Name
            };
        }

        /// <summary>Creates a device + its login and returns the link code to hand over.</summary>
        public static string AddDevice(string pointerFile, string name, int userId, string userName)
        {
            // Order matters: the network is enabled first, and the row is inserted before the
            // login exists because its Id names the login. Example: Id 7 gives mehwar_dev_7.
            OwnerMode.RefuseMachineWide();
            if (!NetworkEnabled()) EnableNetwork();
            using (Db db = Db.Open(pointerFile))
            {
                string clean = CheckName(db, name);
                string password = NewPassword();
                string db2 = SqlCompany.ReadPointer(pointerFile).Database;
                int id = db.Insert("Devices", new Row().Set("Name", clean).Set("CreatedAt", DateTime.Now).Set("CreatedBy", userId));
                string login = "mehwar_dev_" + id;

                using (Db master = SqlCompany.OpenMaster())
                {
                    // A leftover login with the same name is dropped first, so CREATE LOGIN does
                    // not fail on an existing name.
                    master.ExecuteRaw("IF SUSER_ID(N'" + login + "') IS NOT NULL DROP LOGIN [" + login + "]");
                    master.ExecuteRaw("CREATE LOGIN [" + login + "] WITH PASSWORD = N'" + password
                        + "', CHECK_POLICY = ON, CHECK_EXPIRATION = OFF, DEFAULT_DATABASE = " + Bracket(db2));
                    // USE switches to the company database so the user is created there and added
                    // to almo_app. The USER_ID check skips creating a user that already exists.
                    master.ExecuteRaw("USE " + Bracket(db2) + "; IF USER_ID(N'" + login + "') IS NULL CREATE USER [" + login + "] FOR LOGIN [" + login + "]; ALTER ROLE [almo_app] ADD MEMBER [" + login + "];");
                }
                // Login is filled in only after the server steps succeed; Reissue and Revoke
                // refuse a row whose Login is empty.
                db.Execute("UPDATE Devices SET Login=? WHERE Id=?", login, id);
                new AuditService(db).Log(null, "deviceAdd", "Device", id, clean + " (" + login + ") by " + userName);
                // The row is read back through List so the link code carries the stored name and
                // login.
                return LinkCode.Encode(Info(db, pointerFile, List(db).First(x => x.Id == id), password));
            }
        }

        /// <summary>
        /// Brings a revoked device back, or replaces a lost code. The new password makes any
        /// earlier link code for this login fail, and the login is re-enabled in the same batch.
        /// </summary>
        public static string Reissue(string pointerFile, int id, string userName)
        {
            if (!NetworkEnabled()) EnableNetwork();
            using (Db db = Db.Open(pointerFile))
            {
                var d = List(db).FirstOrDefault(x => x.Id == id);
                if (d == null || string.IsNullOrEmpty(d.Login)) throw new BusinessException(L.T("err.deviceMissing"));
                string password = NewPassword();
                using (Db master = SqlCompany.OpenMaster())
                {
                    master.ExecuteRaw("ALTER LOGIN " + Bracket(d.Login) + " WITH PASSWORD = N'" + password + "'; ALTER LOGIN " + Bracket(d.Login) + " ENABLE;");
                }
                // Clearing the revoke marks keeps the Devices row in step with the login that was
                // just re-enabled.
                db.Execute("UPDATE Devices SET RevokedAt=NULL, RevokedBy=NULL WHERE Id=?", id);
                new AuditService(db).Log(null, "deviceReissue", "Device", id, d.Name + " by " + userName);
                return LinkCode.Encode(Info(db, pointerFile, d, password));
            }
        }

        /// <summary>
        /// Revoking disables the login but keeps the row and its Login, so Reissue can later
        /// restore the same device.
        /// </summary>
        public static void Revoke(string pointerFile, int id, int userId, string userName)
        {
            using (Db db = Db.Open(pointerFile))
            {
                var d = List(db).FirstOrDefault(x => x.Id == id);
                if (d == null || string.IsNullOrEmpty(d.Login)) throw new BusinessException(L.T("err.deviceMissing"));
                using (Db master = SqlCompany.OpenMaster())
                {
                    master.ExecuteRaw("ALTER LOGIN " + Bracket(d.Login) + " DISABLE");
                    // Disabling a login does not end sessions that are already open. Killing each
                    // of this login's sessions cuts the device off now rather than at its next
                    // connect.
                    foreach (int sid in master.Query("SELECT session_id FROM sys.dm_exec_sessions WHERE login_name=?",
                                 r => Convert.ToInt32(r[0]), d.Login))
                        master.ExecuteRaw("KILL " + sid.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                db.Execute("UPDATE Devices SET RevokedAt=?, RevokedBy=? WHERE Id=?", DateTime.Now, userId, id);
                new AuditService(db).Log(null, "deviceRevoke", "Device", id, d.Name + " by " + userName);
            }
        }
    }
}
