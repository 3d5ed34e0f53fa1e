/*
 * Handles sign-in, password storage, permission checks and the audit trail for users and roles.
 * UserService.Login looks up the account, verifies the password through Passwords, counts failures
 * on the Users row and enforces a lock window read back from AuditLog. On success it builds a
 * Session carrying the role's permission names and price basis. UserService's mutating methods
 * first call Session.Demand, then check admin-only and own-rights rules, then write and record an
 * AuditService row. A null Session passed to CreateUser, CreateRole or SetRolePermissions skips
 * those gates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using L = Pelralin.Core.Localization.L;
using Pelralin.Core.Licensing;

namespace Pelralin.Core.Services
{
    /// <summary>The current user + loaded permission set. Services check Session.Can(...).</summary>
    public sealed class Session
    {
        /// <summary>
        /// Permission names copied at construction, so later role edits never reach a live Session.
        /// Duplicates collapse, and lookups use the set's default ordinal comparison.
        /// </summary>
        private readonly HashSet<string> _perms;
        /// <summary>
        /// Null means not yet resolved; the PriceBasis getter fills it on first read.
        /// </summary>
        private string _priceBasis;

        public Db Db { get; private set; }
        public User User { get; private set; }
        public CompanyInfo Company { get; set; }
        /// <summary>
        /// Assumes User is set. The flag comes from the role, through the Roles join in
        /// UserService's select.
        /// </summary>
        public bool IsAdmin { get { return User.IsAdmin; } }

        public Session(Db db, User user, IEnumerable<string> perms, CompanyInfo company)
        {
            Db = db; User = user; Company = company;
            _perms = new HashSet<string>(perms);
        }

        /// <summary>
        /// An admin passes every check whatever the set holds; anyone else needs an exact name
        /// match.
        /// </summary>
        public bool Can(string perm) { return User.IsAdmin || _perms.Contains(perm); }

        // The basis comes from the user's role. The null-Db guard keeps a Session built without a
        // database working (it gets the Sale default).
        public string PriceBasis
        {
            get
            {
                // Only the first read queries the role; Login assigns the value up front, so a
                // logged-in session never takes this path.
                if (_priceBasis == null)
                    _priceBasis = (User != null && Db != null) ? new UserService(Db).RolePriceBasis(User.RoleId) : "Sale";
                return _priceBasis;
            }
            set { _priceBasis = value; }   // a test / one-shot mode picks its own basis
        }

        // A party with a basis of its own keeps it; a Sale party prices at the session's basis.
        public string SaleBasisFor(string partyBasis)
        {
            // Example: a party whose basis normalizes to anything other than "Sale" keeps it; one
            // that normalizes to "Sale" takes the session's role basis, normalized the same way.
            string b = PriceService.Normalize(partyBasis);
            return b != "Sale" ? b : PriceService.Normalize(PriceBasis);
        }

        // The archive and permission checks only — no password-change or licence gate.
        internal void DemandPermissionOnly(string perm)
        {
            // The archive test runs first, so on an archive copy the archive error wins even when
            // the permission is also missing.
            RefuseArchiveWrite(perm);
            if (!Can(perm)) throw new PermissionDeniedException(Pelralin.Core.Localization.L.T("err.permission", Perm.Describe(perm)));
        }

        // An archive copy refuses every write permission; the archive flag is re-read at most every
        // 10 seconds.
        private void RefuseArchiveWrite(string perm)
        {
            // Read-only permissions and a Session without a database skip the archive test
            // entirely.
            if (Db == null || LicenseGate.IsReadOnlyPerm(perm)) return;
            // Once ArchiveCopy is true nothing here clears it, so the refusal sticks for the life
            // of that Db object.
            if (!Db.ArchiveCopy)
            {
                // The timestamp lives on Db, so every Session sharing it shares the throttle.
                // Example: checked at 10:00:00, a demand at 10:00:08 skips the lookup, and one at
                // 10:00:11 repeats it.
                if ((DateTime.Now - Db.ArchiveCheckedAt).TotalSeconds > 10)
                {
                    // The stamp is written before the lookup, so the next lookup waits another ten
                    // seconds even if this one finds no archive.
                    Db.ArchiveCheckedAt = DateTime.Now;
                    if (CompanyCopies.IsArchive(Db)) Db.ArchiveCopy = true;
                }
            }
            if (Db.ArchiveCopy) throw new BusinessException(Pelralin.Core.Localization.L.T("err.archiveCopy"));
        }

        public void Demand(string perm)
        {
            // The password-change gate comes first and applies to read-only permissions and admins
            // too. SetPassword's self path skips Demand, so such a user can still change their own
            // password.
            if (User != null && User.MustChangePwd) throw new PasswordChangeRequiredException(Pelralin.Core.Localization.L.T("err.mustChangePwd"));
            RefuseArchiveWrite(perm);
            // The licence gate applies to write permissions only.
            if (!LicenseGate.IsReadOnlyPerm(perm)) LicenseGate.RequireWrite(Company);
            if (!Can(perm)) throw new PermissionDeniedException(Pelralin.Core.Localization.L.T("err.permission", Perm.Describe(perm)));
        }
    }

    /// <summary>PBKDF2 password hashing (no plaintext stored).</summary>
    public static class Passwords
    {
        // 100 000 PBKDF2-SHA256 rounds.
        private const int Iterations = 100000;

        /// <summary>
        /// Each call draws a new 16-byte salt from the cryptographic generator. The same password
        /// therefore gives a different hash every time, and both are returned as Base64.
        /// </summary>
        public static void Hash(string password, out string hash, out string salt)
        {
            byte[] s = new byte[16];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(s);
            salt = Convert.ToBase64String(s);
            hash = Compute(password, s);
        }

        private static string Compute(string password, byte[] salt)
        {
            // Deterministic for a given password and salt, which Verify relies on. The 32 derived
            // bytes always encode to a 44-character string.
            using (var pbk = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt, Iterations, System.Security.Cryptography.HashAlgorithmName.SHA256))
                return Convert.ToBase64String(pbk.GetBytes(32));
        }

        public static bool Verify(string password, string hash, string salt)
        {
            // A null password is hashed as empty, so it fails like any wrong password rather than
            // throwing.
            string h = Compute(password ?? "", Convert.FromBase64String(salt));
            // A length mismatch returns at once. Every stored hash made by Compute has the same
            // length, so this exit reveals nothing about the content.
            if (h.Length != hash.Length) return false;
            // The XOR accumulator visits every character whatever the first mismatch, so timing
            // does not expose a matching prefix. Example: 'B' ^ 'C' = 1 makes d nonzero and the
            // result false.
            int d = 0; for (int i = 0; i < h.Length; i++) d |= h[i] ^ hash[i];
            return d == 0;
        }
    }

    public sealed class AuditService
    {
        private readonly Db _db;
        public AuditService(Db db) { _db = db; }

        public void Log(User user, string action, string entity, int? entityId, string details)
        {
            // One AuditLog row per call. A null user is stored as DBNull with an empty name, and
            // null entity or details become "". The local DateTime.Now written here is what
            // Login's lock check later compares against.
            _db.Insert("AuditLog", new Row()
                .Set("LoggedAt", DateTime.Now)
                .Set("UserId", user == null ? (object)DBNull.Value : user.Id)
                .Set("UserName", user == null ? "" : user.UserName)
                .Set("ActionCode", action)
                .Set("Entity", entity ?? "")
                .Set("EntityId", Db.N(entityId))
                .Set("Details", details ?? "")
                .Set("Device", _db.DeviceName));
        }
    }

    /// <summary>Users, login and roles/permission management.</summary>
    public sealed class UserService
    {
        /// <summary>
        /// Once FailedLogins reaches this, Login looks up the lock window before checking the
        /// password.
        /// </summary>
        public const int MaxFailedLogins = 5;                                // bruteforce ceiling
        /// <summary>
        /// Static and mutable, so a change applies to every UserService in the process.
        /// </summary>
        public static int LockMinutes = 15;                                  // how long the lock sits

        /// <summary>
        /// The inner join drops users whose RoleId has no Roles row, so such an account fails login
        /// as if unknown.
        /// </summary>
        private const string Select = "SELECT u.*, r.IsAdmin FROM Users u INNER JOIN Roles r ON r.Id=u.RoleId";
        private readonly Db _db;

        public UserService(Db db) { _db = db; }

        /// <summary>
        /// Only these columns are mapped; the hash, salt and failure count stay off User and are
        /// read separately in Login.
        /// </summary>
        public static User Map(System.Data.IDataRecord r)
        {
            return new User
            {
                Id           = Db.I(r, "Id"),
                UserName     = Db.S(r, "UserName"),
                FullName     = Db.S(r, "FullName"),
                RoleId       = Db.I(r, "RoleId"),
                IsActive     = Db.B(r, "IsActive"),
                MustChangePwd= Db.B(r, "MustChangePwd"),
                IsAdmin      = Db.B(r, "IsAdmin"),
            };
        }

        public List<User> List() { return _db.Query(Select + " ORDER BY u.UserName", Map); }

        public List<string> PermissionsOf(int roleId)
        {
            return _db.Query("SELECT Perm FROM RolePermissions WHERE RoleId=?", r => Db.S(r, "Perm"), roleId);
        }

        /// <summary>Validate credentials and build a Session carrying the role's permissions.</summary>
        public Session Login(string userName, string password, CompanyInfo company)
        {
            var audit = new AuditService(_db);                               // every try logged
            // The name is trimmed before lookup. If several rows match, only the first is used
            // below.
            var rows = _db.Query(Select + " WHERE u.UserName=?",
                r => new { U = Map(r), Hash = Db.S(r, "PwdHash"), Salt = Db.S(r, "PwdSalt"), Fails = Db.I(r, "FailedLogins") },
                (userName ?? "").Trim());
            // An unknown account runs the same PBKDF2 work as a wrong password
            // (both throw a generic message), so a timing gap can't enumerate names.
            if (rows.Count == 0)
            {
                // The result is discarded; only the PBKDF2 cost matters here. The attempted name
                // is logged as details because there is no user id.
                Passwords.Verify(password ?? "", DummyHash, DummySalt);
                audit.Log(null, "loginFail", "User", null, userName);
                throw new BusinessException(L.T("err.login"));
            }
            var x = rows[0];

            if (x.Fails >= MaxFailedLogins)                                   // locked account
            {
                // The lock's clock runs from the LAST failure. One indexed row, most recent failure only.
                DateTime? last = _db.Query("SELECT MAX(LoggedAt) AS T FROM AuditLog WHERE ActionCode='loginFail' AND EntityId=?",
                    r => Db.NT(r, "T"), x.U.Id)[0];
                // Example: last failure 10:00, LockMinutes 15, now 10:07:00 → locked with
                // Ceiling(8.0) = 8 minutes left. At 10:14:30 it is Ceiling(0.5) = 1, and the Max
                // keeps it at least 1. From 10:15 a correct password resets the count, but a wrong
                // one logs a new loginFail and restarts the window.
                if (last.HasValue && DateTime.Now < last.Value.AddMinutes(LockMinutes))
                {
                    // This logs "loginLocked", not "loginFail", so attempts during the lock do not
                    // extend it.
                    audit.Log(x.U, "loginLocked", "User", x.U.Id, null);
                    int remaining = (int)Math.Ceiling((last.Value.AddMinutes(LockMinutes) - DateTime.Now).TotalMinutes);
                    throw new BusinessException(L.T("err.lockedFor", Math.Max(1, remaining)));
                }
            }
            // The password is checked before IsActive. An inactive account with a wrong password
            // gets the generic error and a counted failure; the inactive message appears only
            // after a correct password.
            if (!Passwords.Verify(password, x.Hash, x.Salt))
            {
                _db.Execute("UPDATE Users SET FailedLogins=FailedLogins+1 WHERE Id=?", x.U.Id);
                audit.Log(x.U, "loginFail", "User", x.U.Id, null);
                throw new BusinessException(L.T("err.login"));               // the message never says which field was wrong
            }
            if (!x.U.IsActive) { audit.Log(x.U, "loginRefused", "User", x.U.Id, "inactive"); throw new BusinessException(L.T("err.userInactive")); }
            // Success clears the failure counter, ending any lock.
            _db.Execute("UPDATE Users SET FailedLogins=0, LastLoginAt=? WHERE Id=?", DateTime.Now, x.U.Id);
            audit.Log(x.U, "login", "User", x.U.Id, null);

            // Assigning PriceBasis here spares the getter's lazy query.
            return new Session(_db, x.U, PermissionsOf(x.U.RoleId), company) { PriceBasis = RolePriceBasis(x.U.RoleId) };
        }

        // A valid salt/hash so an unknown name still pays full PBKDF2.
        private static readonly string DummyHash, DummySalt;
        /// <summary>
        /// Runs once per process, before first use, hashing a random throwaway password. That gives
        /// Login a well-formed hash and salt to burn time on.
        /// </summary>
        static UserService() { Passwords.Hash("unused-" + Guid.NewGuid().ToString("N"), out DummyHash, out DummySalt); }

        public string RolePriceBasis(int roleId)
        {
            // A database without Roles.PriceBasis treats every role as a Sale role.
            if (!_db.ColumnExists("Roles", "PriceBasis")) return "Sale";
            // The column check runs on every call, so a database without the column reports "Sale"
            // for every role.
            return PriceService.Normalize(Convert.ToString(_db.Scalar("SELECT PriceBasis FROM Roles WHERE Id=?", roleId)));
        }

        public void SetRolePriceBasis(Session s, int roleId, string basis)
        {
            s.Demand("users.manage");
            // A non-admin may not change an admin role or their own role.
            if (!s.IsAdmin && (IsAdminRole(roleId) || roleId == s.User.RoleId))
                throw new PermissionDeniedException(Pelralin.Core.Localization.L.T("err.ownGroup"));
            string b = PriceService.Normalize(basis), old = RolePriceBasis(roleId);
            // Comparison is after normalization, so an unchanged value writes nothing and logs
            // nothing.
            if (b == old) return;
            _db.Execute("UPDATE Roles SET PriceBasis=? WHERE Id=?", b, roleId);
            new AuditService(_db).Log(s.User, "update", "RolePriceBasis", roleId, old + " -> " + b);
        }

        // --- users ------------------------------------------------------------

        public int PrimaryAdminId() { return _db.ScalarInt("SELECT MIN(Id) FROM Users"); }

        /// <summary>
        /// A role id with no row counts as non-admin.
        /// </summary>
        public bool IsAdminRole(int roleId)
        { return _db.ScalarInt("SELECT COUNT(*) FROM Roles WHERE Id=? AND IsAdmin=True", roleId) > 0; }

        private bool IsAdminUser(int userId)
        {
            // Unlike wasAdmin in UpdateUser, this also counts an inactive admin account.
            return _db.ScalarInt("SELECT COUNT(*) FROM Users u INNER JOIN Roles r ON r.Id=u.RoleId WHERE u.Id=? AND r.IsAdmin=True", userId) > 0;
        }

        // Only an admin creates, edits or resets an admin account; a normal user never
        // carries the admin flag. null = a direct service caller (tests / one-shot mode): no gate.
        private static void AdminOnly(Session s)
        {
            // A null session passes.
            if (s != null && !s.IsAdmin) throw new PermissionDeniedException(Pelralin.Core.Localization.L.T("err.adminOnly"));
        }

        // A non-admin may grant only permissions they themselves hold.
        private static void WithinOwnRights(Session s, IEnumerable<string> perms)
        {
            // The first permission the caller lacks throws, naming it; nothing is granted partway.
            if (s == null || s.IsAdmin) return;
            foreach (string p in perms)
                if (!s.Can(p)) throw new PermissionDeniedException(Pelralin.Core.Localization.L.T("err.grantBeyond", Perm.Describe(p)));
        }

        public int CreateUser(Session s, string userName, string fullName, string password, int roleId)
        {
            // With a null session every gate is skipped, and MustChangePwd is stored false, so
            // only accounts made through a session must change their password at first login.
            if (s != null) s.Demand("users.manage");
            if (IsAdminRole(roleId)) AdminOnly(s);
            // The role's current permission set must be fully held by a non-admin creator.
            WithinOwnRights(s, PermissionsOf(roleId));
            if (string.IsNullOrWhiteSpace(userName)) throw new BusinessException(Pelralin.Core.Localization.L.T("err.required", Pelralin.Core.Localization.L.T("lbl.userName")));
            if (password == null || password.Length < 6) throw new BusinessException(Pelralin.Core.Localization.L.T("err.pwdWeak"));
            // The duplicate test and the insert both use the trimmed name, matching Login's
            // trimmed lookup.
            if (_db.ScalarInt("SELECT COUNT(*) FROM Users WHERE UserName=?", userName.Trim()) > 0) throw new BusinessException(Pelralin.Core.Localization.L.T("err.duplicateCode", userName));
            string hash, salt;
            Passwords.Hash(password, out hash, out salt);
            int id = _db.Insert("Users", new Row().Set("UserName", userName.Trim()).Set("FullName", fullName ?? "")
                                     .Set("PwdHash", hash).Set("PwdSalt", salt).Set("RoleId", roleId)
                                     .Set("IsActive", true).Set("MustChangePwd", s != null).Set("FailedLogins", 0));
            new AuditService(_db).Log(s == null ? null : s.User, "create", "User", id, userName);
            return id;
        }

        public void UpdateUser(Session s, int id, string fullName, int roleId, bool active)
        {
            // The session is required here, unlike in CreateUser.
            s.Demand("users.manage");
            bool wasAdmin = _db.ScalarInt("SELECT COUNT(*) FROM Users u INNER JOIN Roles r ON r.Id=u.RoleId WHERE u.Id=? AND r.IsAdmin=True AND u.IsActive=True", id) > 0;
            bool toAdmin  = _db.ScalarInt("SELECT COUNT(*) FROM Roles WHERE Id=? AND IsAdmin=True", roleId) > 0;
            int oldRole   = _db.ScalarInt("SELECT RoleId FROM Users WHERE Id=?", id);
            // Editing any admin account, active or not, or moving someone into an admin role needs
            // an admin.
            if (IsAdminUser(id) || toAdmin) AdminOnly(s);
            if (!s.IsAdmin && id == s.User.Id && roleId != oldRole) throw new PermissionDeniedException(Pelralin.Core.Localization.L.T("err.ownGroup"));
            // Rights are checked only when the role changes; renaming or toggling active within
            // the same role is not.
            if (roleId != oldRole) WithinOwnRights(s, PermissionsOf(roleId));
            // The primary admin is the lowest user id. Example: moving user 1 to a non-admin role
            // makes toAdmin false and is refused.
            if (id == PrimaryAdminId() && (!active || !toAdmin)) throw new BusinessException(Pelralin.Core.Localization.L.T("err.primaryAdmin"));
            // The count is read before the update. Example: two active admins, one deactivated →
            // count 2, allowed. For the last one the count is 1, so it is refused.
            if (wasAdmin && (!active || !toAdmin) && ActiveAdminCount() <= 1) throw new BusinessException(Pelralin.Core.Localization.L.T("err.lastAdmin"));
            // Saving a user also clears their failure counter, which lifts a lock.
            _db.Execute("UPDATE Users SET FullName=?, RoleId=?, IsActive=?, FailedLogins=? WHERE Id=?",
                fullName ?? "", roleId, active, 0, id);                      // clears the failed-login count
            new AuditService(_db).Log(s.User, "update", "User", id, "role=" + roleId + " active=" + active);
        }

        public int ActiveAdminCount()
        {
            return _db.ScalarInt("SELECT COUNT(*) FROM Users u INNER JOIN Roles r ON r.Id=u.RoleId WHERE r.IsAdmin=True AND u.IsActive=True");
        }

        /// <summary>Admin resets, anyone changes own. Clears MustChangePwd on self-change.</summary>
        public void SetPassword(Session s, int userId, string newPassword)
        {
            // The self path skips Demand and every admin gate; only the length rule applies.
            bool self = s.User.Id == userId;
            if (!self) s.Demand("users.manage");
            if (!self && IsAdminUser(userId)) AdminOnly(s);                  // only an admin resets an admin
            if (newPassword == null || newPassword.Length < 6) throw new BusinessException(Pelralin.Core.Localization.L.T("err.pwdWeak"));
            string hash, salt;
            Passwords.Hash(newPassword, out hash, out salt);
            // MustChangePwd is !self: a reset by someone else forces the target to change it at
            // next login, and a self change clears it. Both clear the failure counter.
            _db.Execute("UPDATE Users SET PwdHash=?, PwdSalt=?, MustChangePwd=?, FailedLogins=0 WHERE Id=?",
                hash, salt, !self, userId);
            // Updating the in-memory User lets this session's Demand calls stop refusing at once.
            if (self) s.User.MustChangePwd = false;
            new AuditService(_db).Log(s.User, "update", "UserPassword", userId, null);
        }

        public void ChangeOwnPassword(Session s, string oldPassword, string newPassword)
        {
            // The current hash is re-read from the database rather than trusted from the session.
            var rows = _db.Query("SELECT PwdHash, PwdSalt FROM Users WHERE Id=?",
                r => new[] { Db.S(r, "PwdHash"), Db.S(r, "PwdSalt") }, s.User.Id);
            // A wrong old password gets the generic login message but does not add to
            // FailedLogins.
            if (rows.Count == 0 || !Passwords.Verify(oldPassword, rows[0][0], rows[0][1]))
                throw new BusinessException(Pelralin.Core.Localization.L.T("err.login"));
            SetPassword(s, s.User.Id, newPassword);
        }

        // --- roles ------------------------------------------------------------

        public List<SimpleEntity> Roles()
        { return _db.Query("SELECT * FROM Roles ORDER BY Id", r => new SimpleEntity { Id = Db.I(r, "Id"), NameAr = Db.S(r, "NameAr"), NameEn = Db.S(r, "NameEn"), Kind = Db.B(r, "IsAdmin") ? "A" : "" }); }

        public int CreateRole(Session s, string nameAr, string nameEn, bool isAdmin)
        {
            if (s != null) s.Demand("users.manage");
            // Creating an admin-rank role needs an admin session; a null session passes.
            if (isAdmin) AdminOnly(s);                                       // admin rank
            if (string.IsNullOrWhiteSpace(nameAr)) throw new BusinessException(Pelralin.Core.Localization.L.T("err.required", Pelralin.Core.Localization.L.T("lbl.name")));
            // An English name left null falls back to the Arabic one.
            int id = _db.Insert("Roles", new Row().Set("NameAr", nameAr).Set("NameEn", nameEn ?? nameAr).Set("IsAdmin", isAdmin));
            new AuditService(_db).Log(s == null ? null : s.User, "create", "Role", id, nameAr);
            return id;
        }

        public void SetRolePermissions(Session s, int roleId, IEnumerable<string> perms)
        {
            if (s != null) s.Demand("users.manage");
            // Duplicates are dropped; insert order then follows the set's enumeration.
            List<string> want = new List<string>(new HashSet<string>(perms));
            // Every name must appear in Perm.All(), checked before any gate or write. The first
            // unknown name throws.
            var known = new HashSet<string>(Perm.All());               // one place — Perm.All()
            foreach (string p in want)
                if (!known.Contains(p)) throw new BusinessException(Pelralin.Core.Localization.L.T("err.permission", p));
            // A caller that passes no session (a test) skips every gate — same shape as the
            // existing AdminOnly. Real callers always pass one.
            if (s != null && !s.IsAdmin)
            {
                // A non-admin may not edit an admin role or their own role.
                if (IsAdminRole(roleId)) throw new PermissionDeniedException(Pelralin.Core.Localization.L.T("err.adminOnly"));
                if (roleId == s.User.RoleId) throw new PermissionDeniedException(Pelralin.Core.Localization.L.T("err.ownGroup"));
                var before = new HashSet<string>(PermissionsOf(roleId));
                // Only additions need the caller's rights, so a non-admin may remove permissions
                // they do not hold.
                WithinOwnRights(s, want.FindAll(p => !before.Contains(p)));   // only the ADDITIONS
            }

            // Delete-then-rewire is one step or none: a crash or a constraint failure between the
            // DELETE and the re-INSERTs would leave the group with fewer permissions than before.
            _db.InTransaction(() =>
            {
                // The old set is re-read inside the transaction so the audit diff matches what is
                // actually replaced.
                var old = new HashSet<string>(PermissionsOf(roleId));
                _db.Execute("DELETE FROM RolePermissions WHERE RoleId=?", roleId);
                foreach (string p in want) _db.Execute("INSERT INTO RolePermissions (RoleId, Perm) VALUES (?, ?)", roleId, p);
                var granted = want.FindAll(p => !old.Contains(p));
                // Example: old {a,b} and want {b,c} give granted [c] and revoked [a], logged as
                // "+c -a".
                var revoked = old.Where(p => !want.Contains(p)).ToList();
                new AuditService(_db).Log(s == null ? null : s.User, "update", "RolePermissions", roleId,
                    "+" + string.Join(",", granted.ToArray()) + " -" + string.Join(",", revoked.ToArray()));
            });
        }
    }
}
