/*
 * Holds process-wide employee access state: the configured store, the signed-in session and a
 * fail-closed reason. Configure and FailClosed set the mode, and Authenticate, Bootstrap,
 * ChangePassword and Logout replace the session. Has and Require combine per-session overrides
 * from the store with the role table in Allows. With no store, or a disabled store, every known
 * action is permitted; once FailClosed has run, every check is denied. Each state change raises
 * Changed so listeners can re-read the state.
 */
using System;
using System.Collections.Generic;

namespace ValroLor {
internal static class EmployeeAccess {
    static EmployeeStore store;
    static EmployeeSession session;
    static string failure;
    /// <summary>
    /// Backing delegate for Changed; add and remove swap it in a compare-exchange retry loop so
    /// concurrent subscriptions are not lost.
    /// </summary>
    static EventHandler changedHandlers;
    internal static event EventHandler Changed { add { EventHandler old; EventHandler own;
            do { old = changedHandlers; own = (EventHandler)Delegate.Combine(old, value); } while (!ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref changedHandlers, own, old), old)); } remove { EventHandler old; EventHandler own;
            do { old = changedHandlers; own = (EventHandler)Delegate.Remove(old, value); } while (!ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref changedHandlers, own, old), old)); } }
    /// <summary>
    /// A fail-closed reason counts as enabled, so callers such as CurrentActor take the managed
    /// path and reach the exception in Current rather than the unmanaged actor.
    /// </summary>
    internal static bool Enabled { get { return failure != null || store != null && store.Enabled; } }
    internal static EmployeeStore Store { get { return store; } }
    internal static EmployeeSession ActiveSession { get { return session; } }
    static readonly HashSet<string> actions = new HashSet<string>(new[] {
        "data.read", "data.write", "data.export", "stock.read", "stock.write", "stock.adjust", "sales.read", "sales.write", "sales.cancel",
        "customers.read", "customers.write", "purchasing.read", "purchasing.write", "purchasing.cancel", "landed.read", "landed.write", "shipments.read", "shipments.write",
        "tradefairs.read", "tradefairs.write", "hotels.read", "settings.manage", "employees.manage", "audit.read", "approvals.submit", "approvals.review", "approvals.manage", "warehouses.write", "payments.write", "payments.void"
    }, StringComparer.Ordinal);
    /// <summary>
    /// Sorted ordinal list of known actions, leaving out data.export even though Has and Allows
    /// still recognise it.
    /// </summary>
    internal static string[] Actions { get { List<string> output = new List<string>();
            foreach (string action in actions) if (action != "data.export") output.Add(action);
            output.Sort(StringComparer.Ordinal); return output.ToArray(); } }
    internal static bool IsKnownAction(string action) { return action != null && actions.Contains(action); }
    internal static bool IsAdminOnly(string action) { return action == "employees.manage" || action == "settings.manage" || action == "approvals.manage"; }
    static void Notify() {
        // Copies the delegate to a local so a concurrent unsubscribe cannot null it between the
        // check and the call.
        EventHandler h = changedHandlers;
        if (h != null) h(null, EventArgs.Empty);
    }
    internal static void Refresh() { Notify(); }
    internal static void Configure(EmployeeStore value) { store = value; session = null; failure = null; Notify(); }
    internal static void FailClosed(string reason) { store = null; session = null; failure = reason ?? "The local employee database is unavailable."; Notify(); }
    internal static EmployeeProfile Current {
        // Throws while fail-closed and yields null without a usable session. If the store rejects
        // the session with UnauthorizedAccessException, the session is dropped and listeners are
        // notified; any other failure also drops it but propagates.
        get { if (failure != null) throw new UnauthorizedAccessException(failure);
            if (store == null || !store.Enabled || session == null) return null;
            try { return store.Current(session); } catch (UnauthorizedAccessException) { session = null; Notify(); return null; } catch { session = null; throw; } }
    }
    internal static string CurrentActor {
        get { if (!Enabled) return "unmanaged:" + Environment.UserDomainName + "\\" + Environment.UserName;
            EmployeeProfile profile = Current;
            return profile == null ? "" : "employee:" + profile.Id; }
    }
    internal static void Authenticate(string login, string password) {
        if (failure != null || store == null) throw new UnauthorizedAccessException(failure ?? "Local employee access is not configured.");
        // Clearing first means a failed attempt leaves nobody signed in, rather than the previous
        // employee.
        session = null;
        session = store.Authenticate(login, password);
        Notify();
    }
    internal static void Bootstrap(string login, string name, string password) {
        if (failure != null || store == null) throw new UnauthorizedAccessException(failure ?? "The local employee store is unavailable.");
        session = store.Bootstrap(login, name, password);
        Notify();
    }
    /// <summary>
    /// Captures the session before clearing it so the store can end it, and notifies even when the
    /// store's logout throws.
    /// </summary>
    internal static void Logout() { EmployeeSession identity = session; session = null; try { if (store != null) store.Logout(identity); } finally { Notify(); } }
    internal static bool Has(string action) {
        if (action == null || !actions.Contains(action)) return false;
        if (failure != null) return false;
        // Unmanaged mode: with no store or a disabled store, every known action is allowed.
        if (store == null || !store.Enabled) return true;
        try { EmployeeProfile profile = Current; if (profile == null) return false;
            return AllowsSession(store, session, profile, action); } catch { return false; }
    }
    internal static bool AllowsSession(EmployeeStore source, EmployeeSession identity, EmployeeProfile profile, string action) {
        // An explicit deny override wins outright; an allow override counts only when
        // PlanAccess.Has("permissions") is true, and otherwise the role decides.
        bool? overridden = source.Override(identity, action);
        if (overridden == false) return false;
        if (overridden == true && PlanAccess.Has("permissions")) return true;
        return Allows(profile.Role, action);
    }
    internal static void Require(string action) {
        if (!Has(action)) throw new UnauthorizedAccessException("Your local employee profile is not allowed to perform this action: " + action + ". Sign in with an authorized profile or contact your local administrator.");
    }
    /// <summary>
    /// Admin gets everything and Manager everything but the three admin-only actions. Operator
    /// additionally loses adjust, cancel, void, audit, review and warehouse writes. Viewer gets
    /// only .read actions plus data.export, minus audit.read. Example: Viewer with sales.read is
    /// allowed, with audit.read denied; unknown roles get nothing.
    /// </summary>
    internal static bool Allows(string role, string action) {
        if (!actions.Contains(action)) return false;
        if (role == "Admin") return true;
        if (role == "Manager") return action != "employees.manage" && action != "settings.manage" && action != "approvals.manage";
        if (role == "Operator") return action != "employees.manage" && action != "settings.manage" && action != "stock.adjust" && action != "sales.cancel" && action != "purchasing.cancel" && action != "audit.read" && action != "approvals.review" && action != "approvals.manage" && action != "warehouses.write" && action != "payments.void";
        return role == "Viewer" && action != "audit.read" && (action.EndsWith(".read", StringComparison.Ordinal) || action == "data.export");
    }
    /// <summary>
    /// Requires a signed-in session and replaces it with the one the store returns after the
    /// change.
    /// </summary>
    internal static void ChangePassword(string previous, string password) { if (store == null || session == null) throw new UnauthorizedAccessException("Sign in first."); session = store.ChangePassword(session, previous, password); Notify(); }
}
}
