/*
 * Keeps local employee sign-in profiles, roles, per-action permission overrides and an audit trail
 * in a SQLite database under an EmployeeAccess subfolder. Either that database or a marker file
 * next to it switches the store on. Bootstrap creates the schema and first administrator once;
 * afterwards most operations open their own connection through Open, which checks the schema
 * version and enabled flag. Changes run in BEGIN IMMEDIATE transactions that check the caller's
 * session against the stored auth_stamp, apply the change, write an audit row and commit, rolling
 * back on any exception. Giving a profile a new auth_stamp ends its earlier sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValroLor {
/// <summary>Durable local authentication store with atomic regular-SQLite writes.</summary>
internal sealed class EmployeeStore {
    /// <summary>
    /// Row arrays from these columns are read by index everywhere below: 0 id, 1 login, 2
    /// display_name, 3 role, 4 active, 5 salt, 6 password_hash, 7 iterations, 8 auth_stamp, 9
    /// failures, 10 locked_until, 11 created_utc.
    /// </summary>
    const string Columns = "id,login,display_name,role,active,salt,password_hash,iterations,auth_stamp,failures,locked_until,created_utc";

    /// <summary>
    /// Folder is the full path of the EmployeeAccess subfolder, and both files live inside it.
    /// </summary>
    internal readonly string Folder, DatabasePath, MarkerPath;
    /// <summary>
    /// Read on each call through UserLimit, so a change in the plan limit takes effect without
    /// rebuilding the store.
    /// </summary>
    readonly Func<int> maxUsers;
    /// <summary>
    /// Returns whole seconds since the Unix epoch; it drives lockout times and audit timestamps,
    /// and a custom clock can be passed in.
    /// </summary>
    readonly Func<long> now;
    readonly bool canConfigure;
    /// <summary>
    /// Once true it stays true, so deleting both files later does not silently turn access back
    /// off.
    /// </summary>
    volatile bool seenEnabled;
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    static readonly long EpochTicks = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
    internal static readonly string[] Roles = { "Admin", "Manager", "Operator", "Viewer" };

    /// <summary>
    /// True if either the database or the marker file exists, or if either was seen earlier by this
    /// instance.
    /// </summary>
    internal bool Enabled {
        get {
            if (File.Exists(DatabasePath) || File.Exists(MarkerPath)) seenEnabled = true;
            return seenEnabled;
        }
    }
    /// <summary>
    /// A negative limit counts as 0, and Capacity and Bootstrap then refuse to add profiles.
    /// </summary>
    internal int UserLimit => Math.Max(0, maxUsers());
    internal bool CanConfigure => canConfigure;

    /// <summary>
    /// When the store is already enabled, the constructor runs a full check of the database and
    /// throws if it is damaged.
    /// </summary>
    internal EmployeeStore(string imsFolder, Func<int> limit, bool writable, Func<long> clock = null) {
        if (string.IsNullOrWhiteSpace(imsFolder) || limit == null) throw new ArgumentException("Choose a valid local employee data folder.");
        Folder = Path.Combine(Path.GetFullPath(imsFolder), "EmployeeAccess");
        DatabasePath = Path.Combine(Folder, "employees.sqlite3");
        MarkerPath = Path.Combine(Folder, "enabled.txt");
        maxUsers = limit;
        canConfigure = writable;
        now = clock ?? UtcSeconds;
        if (Enabled) Validate();
    }
    /// <summary>
    /// Example: 1970-01-02 00:00:00 UTC is 86400 ticks-seconds after EpochTicks, so it gives 86400.
    /// </summary>
    static long UtcSeconds() { return (DateTime.UtcNow.Ticks - EpochTicks) / TimeSpan.TicksPerSecond; }
    /// <summary>
    /// Always produces a 20-character string such as 1970-01-02T00:00:00Z, which Read requires for
    /// created_utc.
    /// </summary>
    static string Date(long value) { return new DateTime(EpochTicks + value * TimeSpan.TicksPerSecond, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ", IC); }
    static string Id() { return Guid.NewGuid().ToString("N"); }
    /// <summary>
    /// Accepts only 32 hex digits with no dashes, which is the form Id produces.
    /// </summary>
    static bool ValidId(string value) { Guid g; return value != null && value.Length == 32 && Guid.TryParseExact(value, "N", out g); }
    /// <summary>
    /// Lower-cases and trims before checking, so " Ann.B " becomes "ann.b"; anything outside a-z,
    /// 0-9, '.', '_' and '-' is rejected.
    /// </summary>
    internal static string Login(string value) {
        value = (value ?? "").Trim().ToLowerInvariant();
        if (value.Length < 3 || value.Length > 64 || !value.All(c => (c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='.'||c=='_'||c=='-')) throw new ArgumentException("Use a login of 3–64 letters, numbers, dots, underscores or hyphens.");
        return value;
    }
    static string Name(string value) { value = (value ?? "").Trim(); if (value.Length < 1 || value.Length > 80 || value.Any(char.IsControl)) throw new ArgumentException("Enter an employee name of 1–80 characters."); return value; }
    static void Role(string value) { if (!Roles.Contains(value, StringComparer.Ordinal)) throw new ArgumentException("Choose Admin, Manager, Operator or Viewer."); }
    void Writable() { if (!canConfigure) throw new System.UnauthorizedAccessException("Local employee configuration is unavailable while this inventory folder is read-only."); }
    /// <summary>
    /// Every connection passes this gate: the file must exist, user_version must be 1 or 2, and the
    /// enabled setting must be 1. Otherwise the connection is disposed and the exception is
    /// rethrown.
    /// </summary>
    FairSqliteDb Open(bool readOnly = false) {
        if (!File.Exists(DatabasePath)) throw new InvalidOperationException("Local employee access was configured but its database is missing. Restore a trusted backup; access has not been disabled.");
        var db = new FairSqliteDb(DatabasePath, readOnly);
        try {
            var version = db.Scalar("PRAGMA user_version");
            if ((version != "1" && version != "2") || db.Scalar("SELECT value FROM employee_settings WHERE key='enabled'") != "1") throw new InvalidOperationException("The local employee database is unsupported or incomplete. Restore a trusted backup.");
            return db;
        } catch { db.Dispose(); throw; }
    }
    /// <summary>
    /// Runs when the constructor finds the store enabled. It throws on a failed quick_check, on any
    /// unreadable profile, when no active Admin exists, or on bad sign-in counters.
    /// </summary>
    void Validate() {
        using (var db = Open(true)) {
            if (db.Scalar("PRAGMA quick_check") != "ok") throw new InvalidOperationException("The local employee database failed its integrity check. Restore a trusted backup.");
            var users = db.Query("SELECT " + Columns + " FROM employee_profiles");
            foreach (var r in users) { Read(r); }
            if (!users.Any(r => r[3] == "Admin" && r[4] == "1")) throw new InvalidOperationException("The local employee database has no active administrator. Restore a trusted backup.");
            SettingNumber(db, "failures"); SettingNumber(db, "locked_until");
            // Permission rows exist only in version 2. Each row must name an existing profile and
            // a known action that is not admin-only, and its allowed value must be 0 or 1.
            if (db.Scalar("PRAGMA user_version") == "2")
                foreach (var entry in db.Query("SELECT employee_id,action,allowed FROM employee_permissions"))
                    if (!ValidId(entry[0]) || !users.Any(r => r[0] == entry[0]) || !EmployeeAccess.IsKnownAction(entry[1]) || EmployeeAccess.IsAdminOnly(entry[1]) || (entry[2] != "0" && entry[2] != "1")) throw new InvalidOperationException("A local employee permission record is damaged.");
        }
    }
    /// <summary>
    /// Checks every column, not just the five it returns. Stored login and name must already be in
    /// normalized form, the password fields must build an EmployeePassword, counters must be
    /// non-negative, and created_utc must be 20 characters long. Any failure is wrapped as a
    /// damaged-record error.
    /// </summary>
    static EmployeeProfile Read(string[] row) {
        try {
            if (row.Length != 12 || !ValidId(row[0]) || Login(row[1]) != row[1] || Name(row[2]) != row[2] || (row[4] != "0" && row[4] != "1") || !ValidId(row[8])) throw new FormatException();
            Role(row[3]); new EmployeePassword(row[5], row[6], int.Parse(row[7], IC));
            if (long.Parse(row[9], IC) < 0 || long.Parse(row[10], IC) < 0 || row[11].Length != 20) throw new FormatException();
            return new EmployeeProfile(row[0], row[1], row[2], row[3], row[4] == "1");
        } catch (Exception e) { throw new InvalidOperationException("A local employee record is damaged. Restore a trusted employee database backup.", e); }
    }
    static string[] Find(FairSqliteDb db, string id) { return db.Query("SELECT " + Columns + " FROM employee_profiles WHERE id=?", id).FirstOrDefault(); }
    /// <summary>
    /// A session is valid only while its profile exists, is active and still carries the same
    /// auth_stamp. Any later stamp rotation makes this throw.
    /// </summary>
    static EmployeeProfile Session(FairSqliteDb db, EmployeeSession session) {
        if (session == null) throw new System.UnauthorizedAccessException("Sign in with your local employee profile.");
        var row = Find(db, session.Profile.Id);
        var profile = row == null ? null : Read(row);
        if (profile == null || !profile.Active || !string.Equals(row[8], session.Stamp, StringComparison.Ordinal)) throw new System.UnauthorizedAccessException("Your local employee session has ended. Sign in again.");
        return profile;
    }
    static EmployeeProfile Admin(FairSqliteDb db, EmployeeSession session) {
        var profile = Session(db, session);
        if (profile.Role != "Admin") throw new System.UnauthorizedAccessException("Only a local administrator can manage employee profiles.");
        return profile;
    }
    /// <summary>
    /// NumberStyles.None rejects signs, spaces and decimals, so only plain non-negative digits
    /// pass.
    /// </summary>
    static long SettingNumber(FairSqliteDb db, string key) {
        long value;
        if (!long.TryParse(db.Scalar("SELECT value FROM employee_settings WHERE key=?", key), NumberStyles.None, IC, out value)) throw new InvalidOperationException("The local employee sign-in state is damaged.");
        return value;
    }
    static void Setting(FairSqliteDb db, string key, long value) { db.Execute("UPDATE employee_settings SET value=? WHERE key=?", value, key); }
    /// <summary>
    /// Swallows its own error so the exception that triggered the rollback is the one the caller
    /// sees.
    /// </summary>
    static void Rollback(FairSqliteDb db) { try { db.Execute("ROLLBACK"); } catch { /* preserve original */ } }
    void Log(FairSqliteDb db, string kind, string actor, string target, string detail) { db.Execute("INSERT INTO employee_audit(time_utc,kind,actor_id,target_id,details) VALUES(?,?,?,?,?)", Date(now()), kind, actor, target, detail); }
    /// <summary>
    /// Counts only active profiles. Example: with a limit of 5 and 5 active profiles, adding or
    /// reactivating throws until one is deactivated.
    /// </summary>
    void Capacity(FairSqliteDb db) {
        int active = int.Parse(db.Scalar("SELECT COUNT(*) FROM employee_profiles WHERE active=1"), IC), limit = UserLimit;
        if (limit < 1 || active >= limit) throw new InvalidOperationException("Your current plan allows " + limit.ToString(IC) + " active local employee profiles. Deactivate a profile or upgrade before adding another. These are local profiles, not centrally managed seats.");
    }
    /// <summary>
    /// Throws only when the target is currently an active Admin, will not stay one, and is the last
    /// such profile. Example: demoting the sole active Admin finds a count of 1 and is refused.
    /// </summary>
    void LastAdmin(FairSqliteDb db, string[] target, bool staysAdmin) {
        if (target[3] == "Admin" && target[4] == "1" && !staysAdmin && int.Parse(db.Scalar("SELECT COUNT(*) FROM employee_profiles WHERE role='Admin' AND active=1"), IC) <= 1)
            throw new InvalidOperationException("Keep at least one active local administrator.");
    }
    /// <summary>
    /// New profiles start active with zero failures, no lock, and created_utc taken from the
    /// current clock.
    /// </summary>
    void Insert(FairSqliteDb db, string id, string login, string name, string role, EmployeePassword password, string stamp) {
        db.Execute("INSERT INTO employee_profiles(" + Columns + ") VALUES(?,?,?,?,1,?,?,?,?,0,0,?)", id, login, name, role, password.Salt, password.Hash, password.Iterations, stamp, Date(now()));
    }
    /// <summary>
    /// Creates the database, the first Admin and the marker, and returns a session for that Admin.
    /// It refuses when the store is already enabled or when no plan slot exists.
    /// </summary>
    internal EmployeeSession Bootstrap(string login, string name, string password) {
        Writable();
        login = Login(login); name = Name(name);
        if (Enabled || UserLimit < 1) throw new InvalidOperationException("Local employee access is already configured or no active plan is available.");
        var employeePassword = EmployeePassword.Create(password);
        Directory.CreateDirectory(Folder);
        var profileId = Id(); var stamp = Id();
        using (var db = new FairSqliteDb(DatabasePath, false)) {
            db.Execute("PRAGMA synchronous=FULL");
            db.Execute("BEGIN IMMEDIATE");
            try {
                // Inside the write transaction, the database must still be version 0 with no
                // tables, so an existing file is never overwritten.
                if (db.Scalar("PRAGMA user_version") != "0" || db.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type='table'") != "0") throw new InvalidOperationException("The local employee database already exists. It was not overwritten.");
                db.Execute("CREATE TABLE employee_profiles(id TEXT PRIMARY KEY,login TEXT NOT NULL UNIQUE,display_name TEXT NOT NULL,role TEXT NOT NULL,active INTEGER NOT NULL,salt TEXT NOT NULL,password_hash TEXT NOT NULL,iterations INTEGER NOT NULL,auth_stamp TEXT NOT NULL,failures INTEGER NOT NULL,locked_until INTEGER NOT NULL,created_utc TEXT NOT NULL)");
                db.Execute("CREATE TABLE employee_settings(key TEXT PRIMARY KEY,value TEXT NOT NULL)");
                db.Execute("INSERT INTO employee_settings(key,value) VALUES('enabled','1'),('failures','0'),('locked_until','0')");
                db.Execute("CREATE TABLE employee_audit(id INTEGER PRIMARY KEY AUTOINCREMENT,time_utc TEXT NOT NULL,kind TEXT NOT NULL,actor_id TEXT NOT NULL,target_id TEXT NOT NULL,details TEXT NOT NULL)");
                Insert(db, profileId, login, name, "Admin", employeePassword, stamp);
                Log(db, "enabled", "employee:" + profileId, profileId, "Local employee access enabled; bootstrap administrator created.");
                // Setting version 1 inside the transaction means a rollback leaves a version-0
                // file that Open would reject.
                db.Execute("PRAGMA user_version=1"); db.Execute("COMMIT");
            } catch { Rollback(db); throw; }
        }
        // The marker is written only after the commit, and Enabled also checks for the database
        // itself.
        seenEnabled = true;
        File.WriteAllText(MarkerPath, "Local employee access enabled. Keep this file with employees.sqlite3.\r\n", new UTF8Encoding(false));
        return new EmployeeSession(new EmployeeProfile(profileId, login, name, "Admin", true), stamp);
    }
    /// <summary>
    /// Enforces two lockouts: a store-wide one after 20 straight failures (60 s) and a per-profile
    /// one after 5 (300 s). Success clears both counters.
    /// </summary>
    internal EmployeeSession Authenticate(string login, string password) {
        // A malformed login is not rejected outright. It becomes an empty string, so it follows
        // the same failed-sign-in path and still counts toward the store-wide limit.
        try { login = Login(login); } catch (ArgumentException) { login = ""; }
        using (var db = Open()) {
            db.Execute("BEGIN IMMEDIATE");
            try {
                var now = this.now();
                var row = db.Query("SELECT " + Columns + " FROM employee_profiles WHERE login=?", login).FirstOrDefault();
                var profile = row == null ? null : Read(row);
                // A throttled attempt commits its audit row before throwing. The catch then calls
                // Rollback, which has nothing left to undo.
                if (SettingNumber(db, "locked_until") > now || (row != null && long.Parse(row[10], IC) > now)) { Log(db, "login-throttled", "", profile == null ? "unknown" : profile.Id, "Sign-in temporarily rate limited."); db.Execute("COMMIT"); throw new System.UnauthorizedAccessException("Sign-in failed. Check your login and password, or wait before retrying."); }
                // When no row matches, Verify still runs on a fixed credential built here with
                // 600000 iterations. ok stays false anyway, because it also needs a profile.
                var stored = row == null ? new EmployeePassword(Convert.ToBase64String(new byte[32]), Convert.ToBase64String(new byte[32]), 600000) : new EmployeePassword(row[5], row[6], int.Parse(row[7], IC));
                // Passwords longer than 256 characters are verified as an empty string, and
                // inactive profiles fail even with the right password.
                bool ok = stored.Verify(password != null && password.Length <= 256 ? password : "") && profile != null && profile.Active;
                if (!ok) {
                    // Example: with 19 prior store-wide failures, this makes 20 and sets
                    // locked_until to now+60. Counters are capped at 1000000.
                    var failures = Math.Min(1000000L, SettingNumber(db, "failures") + 1);
                    Setting(db, "failures", failures);
                    if (failures >= 20) Setting(db, "locked_until", now + 60);
                    // Example: a profile with 4 failures goes to 5 and is locked until now+300.
                    // Below 5, its lock is reset to 0.
                    if (row != null) { var p = Math.Min(1000000L, long.Parse(row[9], IC) + 1); db.Execute("UPDATE employee_profiles SET failures=?,locked_until=? WHERE id=?", p, p >= 5 ? now + 300 : 0L, profile.Id); }
                    Log(db, "login-failed", "", profile == null ? "unknown" : profile.Id, "Credentials rejected."); db.Execute("COMMIT"); throw new System.UnauthorizedAccessException("Sign-in failed. Check your login and password, or wait before retrying.");
                }
                db.Execute("UPDATE employee_profiles SET failures=0,locked_until=0 WHERE id=?", profile.Id); Setting(db, "failures", 0); Setting(db, "locked_until", 0);
                // The session carries the stored auth_stamp, which Session later compares against.
                Log(db, "login", "employee:" + profile.Id, profile.Id, "Local employee signed in."); db.Execute("COMMIT"); return new EmployeeSession(profile, row[8]);
            } catch { Rollback(db); throw; }
        }
    }
    internal EmployeeProfile Current(EmployeeSession session) { using (var db = Open(true)) return Session(db, session); }
    /// <summary>
    /// Admin-only. Every row goes through Read, so one damaged record makes the whole list throw.
    /// </summary>
    internal List<EmployeeProfile> Profiles(EmployeeSession session) { using (var db = Open(true)) { Admin(db, session); return db.Query("SELECT " + Columns + " FROM employee_profiles ORDER BY login").Select(Read).ToList(); } }
    /// <summary>
    /// Needs no admin role, only that this instance is the active store and someone is signed in.
    /// </summary>
    internal List<EmployeeProfile> PublicProfiles() {
        if (!ReferenceEquals(EmployeeAccess.Store, this) || EmployeeAccess.Current == null) throw new System.UnauthorizedAccessException("Sign in to this local employee store first.");
        using (var db = Open(true)) return db.Query("SELECT " + Columns + " FROM employee_profiles ORDER BY login").Select(Read).ToList();
    }
    /// <summary>
    /// Returns the newest 500 audit rows first.
    /// </summary>
    internal List<string[]> Audit(EmployeeSession session) { using (var db = Open(true)) { Admin(db, session); return db.Query("SELECT time_utc,kind,actor_id,target_id,details FROM employee_audit ORDER BY id DESC LIMIT 500"); } }
    /// <summary>
    /// Same rows as Audit, but gated by the audit.read action of the active session instead of the
    /// Admin role.
    /// </summary>
    internal List<string[]> AuditRows() {
        if (!ReferenceEquals(EmployeeAccess.Store, this)) throw new System.UnauthorizedAccessException("Sign in to this local employee store first.");
        EmployeeAccess.Require("audit.read");
        using (var db = Open(true)) { Session(db, EmployeeAccess.ActiveSession); return db.Query("SELECT time_utc,kind,actor_id,target_id,details FROM employee_audit ORDER BY id DESC LIMIT 500"); }
    }
    /// <summary>
    /// Returns null for admin-only actions and for version-1 databases, which have no permission
    /// table. Otherwise it returns the stored true or false override.
    /// </summary>
    internal bool? Override(EmployeeSession session, string action) {
        using (var db = Open(true)) {
            var profile = Session(db, session);
            if (EmployeeAccess.IsAdminOnly(action) || db.Scalar("PRAGMA user_version") == "1") return null;
            var value = db.Scalar("SELECT allowed FROM employee_permissions WHERE employee_id=? AND action=?", profile.Id, action);
            if (value == "") return null;
            if (value == "0") return false;
            if (value == "1") return true;
            throw new InvalidOperationException("A local employee permission record is damaged.");
        }
    }
    /// <summary>
    /// Returns an empty map on version-1 databases, where no permission table exists yet.
    /// </summary>
    internal Dictionary<string, bool> Permissions(EmployeeSession session, string id) {
        using (var db = Open(true)) {
            Admin(db, session);
            var result = new Dictionary<string, bool>(StringComparer.Ordinal);
            if (db.Scalar("PRAGMA user_version") == "2")
                foreach (var row in db.Query("SELECT action,allowed FROM employee_permissions WHERE employee_id=?", id))
                    result.Add(row[0], row[1] == "1");
            return result;
        }
    }
    /// <summary>
    /// Replaces all overrides for one profile, creating the permission table and moving to version
    /// 2 on first use. It also gives the profile a new auth_stamp, which ends that employee's
    /// sessions.
    /// </summary>
    internal void SetPermissions(EmployeeSession session, string id, IDictionary<string, bool> permissions) {
        Writable(); PlanAccess.Require("permissions");
        // Rejects unknown or admin-only actions and data.export, so none of them can be
        // overridden, and rejects more entries than there are actions.
        if (permissions == null || permissions.Count > EmployeeAccess.Actions.Length || permissions.Keys.Any(a => !EmployeeAccess.IsKnownAction(a) || EmployeeAccess.IsAdminOnly(a) || a == "data.export")) throw new ArgumentException("Custom permissions cannot alter administrator management safeguards or unsupported actions.");
        using (var db = Open()) {
            db.Execute("BEGIN IMMEDIATE");
            try {
                var actor = Admin(db, session);
                if (Find(db, id) == null) throw new InvalidOperationException("Employee profile not found.");
                if (db.Scalar("PRAGMA user_version") == "1") {
                    db.Execute("CREATE TABLE employee_permissions(employee_id TEXT NOT NULL REFERENCES employee_profiles(id),action TEXT NOT NULL,allowed INTEGER NOT NULL,PRIMARY KEY(employee_id,action))");
                    db.Execute("PRAGMA user_version=2");
                }
                db.Execute("DELETE FROM employee_permissions WHERE employee_id=?", id);
                foreach (var entry in permissions) db.Execute("INSERT INTO employee_permissions(employee_id,action,allowed) VALUES(?,?,?)", id, entry.Key, entry.Value);
                db.Execute("UPDATE employee_profiles SET auth_stamp=? WHERE id=?", Id(), id);
                Log(db, "permissions-changed", "employee:" + actor.Id, id, "Business custom permissions changed; previous sessions invalidated.");
                // Refresh runs only after the commit, so it sees the new rows.
                db.Execute("COMMIT"); EmployeeAccess.Refresh();
            } catch { Rollback(db); throw; }
        }
    }
    /// <summary>
    /// Inputs are checked before the transaction. Admin role, plan capacity and login uniqueness
    /// are checked inside it, so concurrent adds cannot both pass.
    /// </summary>
    internal void Add(EmployeeSession session, string login, string name, string role, string password) {
        Writable();
        login = Login(login); name = Name(name); Role(role); EmployeePassword.ValidatePassword(password);
        using (var db = Open()) {
            db.Execute("BEGIN IMMEDIATE");
            try {
                var actor = Admin(db, session); Capacity(db);
                // Inactive profiles keep their login, so it cannot be reused.
                if (db.Scalar("SELECT id FROM employee_profiles WHERE login=?", login) != "") throw new InvalidOperationException("That employee login already exists, including inactive profiles.");
                var employeePassword = EmployeePassword.Create(password); var id = Id();
                Insert(db, id, login, name, role, employeePassword, Id());
                Log(db, "profile-added", "employee:" + actor.Id, id, "Role: " + role); db.Execute("COMMIT");
            } catch { Rollback(db); throw; }
        }
    }
    /// <summary>
    /// Does nothing, and writes no audit row, when the profile is already in the requested state.
    /// It still commits and refreshes.
    /// </summary>
    internal void SetActive(EmployeeSession session, string id, bool active) {
        Writable();
        using (var db = Open()) {
            db.Execute("BEGIN IMMEDIATE");
            try {
                var actor = Admin(db, session);
                var target = Find(db, id) ?? throw new InvalidOperationException("Employee profile not found.");
                Read(target);
                if ((target[4] == "1") != active) {
                    if (active) Capacity(db);
                    // When reactivating, the target is inactive, so LastAdmin never blocks. When
                    // deactivating an Admin, staysAdmin is false, so the last-admin count applies.
                    LastAdmin(db, target, active && target[3] == "Admin");
                    db.Execute("UPDATE employee_profiles SET active=?,auth_stamp=? WHERE id=?", active, Id(), id);
                    Log(db, active ? "profile-reactivated" : "profile-deactivated", "employee:" + actor.Id, id, "");
                }
                db.Execute("COMMIT"); EmployeeAccess.Refresh();
            } catch { Rollback(db); throw; }
        }
    }
    /// <summary>
    /// Checks the last-admin rule before comparing roles. Setting the same role is a no-op that
    /// writes no audit row.
    /// </summary>
    internal void SetRole(EmployeeSession session, string id, string role) {
        Writable(); Role(role);
        using (var db = Open()) {
            db.Execute("BEGIN IMMEDIATE");
            try {
                var actor = Admin(db, session);
                var target = Find(db, id) ?? throw new InvalidOperationException("Employee profile not found.");
                Read(target); LastAdmin(db, target, role == "Admin" && target[4] == "1");
                if (target[3] != role) {
                    db.Execute("UPDATE employee_profiles SET role=?,auth_stamp=? WHERE id=?", role, Id(), id);
                    Log(db, "role-changed", "employee:" + actor.Id, id, target[3] + " -> " + role);
                }
                db.Execute("COMMIT"); EmployeeAccess.Refresh();
            } catch { Rollback(db); throw; }
        }
    }
    /// <summary>
    /// An admin reset also clears the target's lockout and gives it a new stamp, so it can sign in
    /// at once with the new password.
    /// </summary>
    internal void ResetPassword(EmployeeSession session, string id, string password) {
        Writable(); EmployeePassword.ValidatePassword(password);
        using (var db = Open()) {
            db.Execute("BEGIN IMMEDIATE");
            try {
                var actor = Admin(db, session); if (Find(db, id) == null) throw new InvalidOperationException("Employee profile not found.");
                var employeePassword = EmployeePassword.Create(password);
                db.Execute("UPDATE employee_profiles SET salt=?,password_hash=?,iterations=?,auth_stamp=?,failures=0,locked_until=0 WHERE id=?", employeePassword.Salt, employeePassword.Hash, employeePassword.Iterations, Id(), id);
                Log(db, "password-reset", "employee:" + actor.Id, id, "Password reset; previous sessions invalidated."); db.Execute("COMMIT"); EmployeeAccess.Refresh();
            } catch { Rollback(db); throw; }
        }
    }
    /// <summary>
    /// The old password is checked through Authenticate, in its own committed transaction, so a
    /// wrong one counts toward lockouts. Its returned session is discarded.
    /// </summary>
    internal EmployeeSession ChangePassword(EmployeeSession session, string previous, string password) {
        EmployeePassword.ValidatePassword(password);
        var profile = Current(session);
        Authenticate(profile.Login, previous);
        using (var db = Open()) {
            db.Execute("BEGIN IMMEDIATE");
            try {
                // Checks the session again inside this transaction, in case it was ended between
                // the two steps.
                var actual = Session(db, session);
                var employeePassword = EmployeePassword.Create(password); var stamp = Id();
                db.Execute("UPDATE employee_profiles SET salt=?,password_hash=?,iterations=?,auth_stamp=?,failures=0,locked_until=0 WHERE id=?", employeePassword.Salt, employeePassword.Hash, employeePassword.Iterations, stamp, actual.Id);
                Log(db, "password-changed", session.Actor, actual.Id, "Password changed; other sessions invalidated.");
                // The caller must switch to the returned session, since the stamp of the one it
                // passed in has just been replaced.
                db.Execute("COMMIT"); return new EmployeeSession(actual, stamp);
            } catch { Rollback(db); throw; }
        }
    }
    /// <summary>
    /// Does nothing for a null session or a disabled store. The audit row is written without an
    /// explicit transaction.
    /// </summary>
    internal void Logout(EmployeeSession session) { if (session == null || !Enabled) return; using (var db = Open()) { Session(db, session); Log(db, "logout", session.Actor, session.Profile.Id, "Local employee signed out."); } }
}
}
