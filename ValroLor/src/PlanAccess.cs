/*
 * Holds a short-lived subscription lease that gates access to named features, and defines port
 * records with their provenance entries. A lease response is first read with ReadBounded, then
 * checked by Parse: a strict JSON reader builds a key/value map, and plan, policy, organization,
 * device and feature rules are enforced on it. Grant installs a valid lease into a shared static
 * field guarded by one lock, and Revoke clears it; both raise Changed only when the effective
 * policy changes. Has and Require consult that lease, and RenewalDue tells callers when to fetch a
 * new lease before it expires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace ValroLor
{
    /// <summary>
    /// Immutable once built; its age is measured from construction, so every new instance,
    /// including one made by WithSeconds, starts with a fresh clock.
    /// </summary>
    internal sealed class PlanLease
    {
        private readonly HashSet<string> features;
        private readonly Stopwatch age = Stopwatch.StartNew();

        internal int Protocol { get; private set; }
        internal int LeaseSeconds { get; private set; }
        internal string Plan { get; private set; }
        internal string PolicyVersion { get; private set; }
        internal string OrganizationId { get; private set; }
        internal int MaxUsers { get; private set; }
        internal int MaxWarehouses { get; private set; }
        internal int MaxDevices { get; private set; }
        internal string DeviceId { get; private set; }
        internal bool LegacyModules { get; private set; }

        internal double ElapsedSeconds { get { return age.Elapsed.TotalSeconds; } }
        /// <summary>
        /// A lease counts as active only while its age is under LeaseSeconds. For example, a
        /// 30-second lease is inactive from 30.0 seconds on.
        /// </summary>
        internal bool IsActive { get { return age.Elapsed.TotalSeconds < LeaseSeconds; } }

        internal string[] Features
        {
            get
            {
                // Returns a sorted copy, so callers cannot change the lease's own feature set, and
                // the order is stable across calls.
                string[] list = new string[features.Count];
                features.CopyTo(list);
                Array.Sort(list, StringComparer.Ordinal);
                return list;
            }
        }

        /// <summary>
        /// Protocol-2 form: no device limit (-1) and an empty device id.
        /// </summary>
        internal PlanLease(int seconds, string plan, string policy, string organization,
            IEnumerable<string> enabled, int users, int warehouses, bool legacy)
            : this(seconds, plan, policy, organization, enabled, users, warehouses, legacy, -1, "", 2)
        {
        }

        internal PlanLease(int seconds, string plan, string policy, string organization,
            IEnumerable<string> enabled, int users, int warehouses, bool legacy,
            int devices, string deviceId, int protocol)
        {
            Protocol = protocol;
            LeaseSeconds = seconds;
            Plan = plan;
            PolicyVersion = policy;
            OrganizationId = organization;
            // Copies the given features into a set that compares ordinally, so "Stock" and "stock"
            // are different features.
            features = new HashSet<string>(enabled, StringComparer.Ordinal);
            MaxUsers = users;
            MaxWarehouses = warehouses;
            LegacyModules = legacy;
            MaxDevices = devices;
            DeviceId = deviceId;
        }

        internal bool Includes(string feature)
        {
            return features.Contains(feature);
        }

        internal PlanLease WithSeconds(int seconds)
        {
            // Keeps every policy field but gets a new duration and a new age clock.
            return new PlanLease(seconds, Plan, PolicyVersion, OrganizationId, features,
                MaxUsers, MaxWarehouses, LegacyModules, MaxDevices, DeviceId, Protocol);
        }

        /// <summary>
        /// Compares every policy field except LeaseSeconds and age, so a renewal with the same
        /// terms counts as unchanged.
        /// </summary>
        internal bool SamePolicy(PlanLease other)
        {
            return other != null
                && Plan == other.Plan
                && PolicyVersion == other.PolicyVersion
                && OrganizationId == other.OrganizationId
                && Protocol == other.Protocol
                && MaxDevices == other.MaxDevices
                && DeviceId == other.DeviceId
                && MaxUsers == other.MaxUsers
                && MaxWarehouses == other.MaxWarehouses
                && LegacyModules == other.LegacyModules
                && features.SetEquals(other.features);
        }
    }

    internal static class PlanAccess
    {
        internal const int MaxResponseChars = 4096;

        /// <summary>
        /// The 17 feature names a lease may carry; Has, Parse and the JSON reader all check against
        /// this set.
        /// </summary>
        private static readonly HashSet<string> known = new HashSet<string>(new string[] {
            "parts", "stock", "sales", "customers", "landed", "imports", "hs", "multicurrency",
            "shipments", "tradefairs", "hotels", "purchasing", "warehouses", "permissions",
            "approvals", "audit", "opportunities" }, StringComparer.Ordinal);
        private static readonly object sync = new object();
        /// <summary>
        /// Guarded by sync; read and write it only inside the lock.
        /// </summary>
        private static PlanLease current;

        internal static event EventHandler Changed;

        internal static PlanLease Current
        {
            get { lock (sync) { return current; } }
        }

        internal static bool IsActive
        {
            get { lock (sync) { return current != null && current.IsActive; } }
        }

        internal static string PlanName
        {
            get
            {
                PlanLease lease = Current;
                if (lease == null) return "No active subscription";
                // Any plan value other than these three is shown as "Owner edition".
                if (lease.Plan == "essentials") return "Essentials";
                if (lease.Plan == "professional") return "Professional";
                if (lease.Plan == "business") return "Business";
                return "Owner edition";
            }
        }

        internal static bool Has(string feature)
        {
            // Unknown names are refused before the lock is taken, even if a lease was built with
            // them.
            if (feature == null || !known.Contains(feature)) return false;
            lock (sync)
            {
                return current != null && current.IsActive && current.Includes(feature);
            }
        }

        internal static void Require(string feature)
        {
            // The message depends on whether any active lease exists, telling apart a missing
            // feature from a missing or expired subscription.
            if (!Has(feature))
                throw new UnauthorizedAccessException(IsActive
                    ? "Your subscription does not include this feature: " + feature + ". Open My license / billing to review your plan."
                    : "A verified paid subscription is required. Open My license / billing and verify your license again.");
        }

        internal static bool RenewalDue
        {
            get
            {
                lock (sync)
                {
                    // Renewal is due at half the lease or at 25 seconds, whichever comes first. A
                    // 60-second lease is due at 25 s, a 30-second lease at 15 s, and a 10-second
                    // lease at 5 s.
                    return current != null && current.ElapsedSeconds >= Math.Min(25d, current.LeaseSeconds / 2d);
                }
            }
        }

        internal static void Grant(PlanLease lease)
        {
            // Accepts only 1 to 60 seconds, the same range that Parse enforces.
            if (lease == null || lease.LeaseSeconds < 1 || lease.LeaseSeconds > 60)
                throw new ArgumentException("Invalid license lease.");
            bool changed;
            lock (sync)
            {
                // A replacement counts as a change if there was no lease, the old one had expired,
                // or any policy field differs; a same-terms renewal is silent.
                changed = current == null || !current.IsActive || !lease.SamePolicy(current);
                current = lease;
            }
            // Raised after the lock is released, so handlers run without holding sync.
            if (changed) Notify();
        }

        internal static void Revoke()
        {
            bool changed;
            lock (sync)
            {
                changed = current != null;
                current = null;
            }
            if (changed) Notify();
        }

        private static void Notify()
        {
            // Copies the delegate first, so a handler removed on another thread between the check
            // and the call cannot cause a null call.
            EventHandler handler = Changed;
            if (handler != null) handler(null, EventArgs.Empty);
        }

        // Reads at most one character past the limit so oversized responses are rejected.
        internal static string ReadBounded(TextReader reader)
        {
            // The buffer holds 4097 chars. Filling it completely means the response is over the
            // limit.
            char[] buffer = new char[MaxResponseChars + 1];
            int count = 0;
            while (count < buffer.Length)
            {
                int read = reader.Read(buffer, count, buffer.Length - count);
                // A zero read marks end of input. Read can return fewer chars than asked, so the
                // loop keeps reading until the buffer is full or input ends.
                if (read == 0) break;
                count += read;
            }
            return count <= MaxResponseChars ? new string(buffer, 0, count) : null;
        }

        internal static PlanLease Parse(string body)
        {
            if (string.IsNullOrEmpty(body) || body.Length > MaxResponseChars) return null;
            try
            {
                Dictionary<string, object> values = new LeaseJson(body).Read();
                int protocol = Integer(values, "protocol");
                // Unknown and duplicate keys are rejected by the reader, so an exact count of 9
                // (protocol 2) or 11 (protocol 3, adding maxDevices and deviceId) means the
                // expected key set is present.
                if ((protocol != 2 && protocol != 3) || values.Count != (protocol == 3 ? 11 : 9)) return null;

                // Missing or non-integer fields become int.MinValue, and missing text fields
                // become null, so the range and equality checks below reject them.
                int seconds = Integer(values, "leaseSeconds");
                int users = Integer(values, "maxUsers");
                int warehouses = Integer(values, "maxWarehouses");
                string plan = Text(values, "plan");
                string policy = Text(values, "policyVersion");
                string organization = Text(values, "organizationId");

                object legacyValue;
                if (!values.TryGetValue("legacyModules", out legacyValue) || !(legacyValue is bool)) return null;
                bool legacy = (bool)legacyValue;
                bool tiersV2 = policy == "tiers-v2";
                // Legacy leases need policy "legacy-v1". Others need "tiers-v1" or "tiers-v2", and
                // "tiers-v2" is only valid with protocol 3.
                if (seconds < 1 || seconds > 60
                    || (legacy && policy != "legacy-v1")
                    || (!legacy && policy != "tiers-v1" && !tiersV2)
                    || (tiersV2 && protocol != 3))
                    return null;

                if (plan == "essentials")
                {
                    if (users != 2 || warehouses != 1) return null;
                }
                else if (plan == "professional")
                {
                    if (users != 5 || warehouses != 3) return null;
                }
                else if (plan == "business")
                {
                    // Business allows 15 users; warehouses must be 10 under tiers-v2 and -1
                    // otherwise.
                    if (users != 15 || warehouses != (tiersV2 ? 10 : -1)) return null;
                }
                else
                {
                    return null;
                }

                int devices = -1;
                string deviceId = "";
                if (protocol == 3)
                {
                    devices = Integer(values, "maxDevices");
                    deviceId = Text(values, "deviceId");
                    // Under tiers-v2 the device limit must be 1, 3 or 7 for essentials,
                    // professional and business; under other policies it must be -1.
                    int expected = tiersV2
                        ? (plan == "essentials" ? 1 : plan == "professional" ? 3 : 7)
                        : -1;
                    if (!ValidDeviceId(deviceId) || devices != expected) return null;
                }

                // The id must be "sub_" followed by 1 to 124 ASCII letters or digits, 5 to 128
                // chars in all.
                if (organization == null || !organization.StartsWith("sub_", StringComparison.Ordinal)
                    || organization.Length < 5 || organization.Length > 128)
                    return null;
                // Starts at index 4, right after the "sub_" prefix.
                for (int i = 4; i < organization.Length; i++)
                    if (!AsciiLetterOrDigit(organization[i])) return null;

                object featureValue;
                if (!values.TryGetValue("features", out featureValue)) return null;
                List<string> list = featureValue as List<string>;
                // A non-list value is rejected here, as is a list longer than the known set.
                if (list == null || list.Count > known.Count) return null;
                HashSet<string> enabled = new HashSet<string>(StringComparer.Ordinal);
                foreach (string feature in list)
                    if (!known.Contains(feature) || !enabled.Add(feature)) return null;

                return new PlanLease(seconds, plan, policy, organization, enabled, users, warehouses,
                    legacy, devices, deviceId, protocol);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static bool AsciiLetterOrDigit(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
        }

        internal static bool ValidDeviceId(string value)
        {
            // Accepts exactly 64 lowercase hex characters; uppercase letters fail.
            if (value == null || value.Length != 64) return false;
            foreach (char c in value)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }

        private static int Integer(Dictionary<string, object> values, string key)
        {
            object value;
            if (!values.TryGetValue(key, out value) || !(value is int)) return int.MinValue;
            return (int)value;
        }

        private static string Text(Dictionary<string, object> values, string key)
        {
            object value;
            if (!values.TryGetValue(key, out value)) return null;
            return value as string;
        }

        // Strict reader for the lease response: only the expected keys and value types.
        private sealed class LeaseJson
        {
            private readonly string text;
            private int at;

            internal LeaseJson(string value)
            {
                text = value;
            }

            private void Space()
            {
                // Only space, CR, LF and tab count as whitespace.
                while (at < text.Length && (text[at] == ' ' || text[at] == '\r' || text[at] == '\n' || text[at] == '\t'))
                    at++;
            }

            private void Expect(char c)
            {
                Space();
                // Advances past the char even when it does not match; the exception ends parsing
                // anyway.
                if (at >= text.Length || text[at++] != c) throw new FormatException();
            }

            private bool Take(char c)
            {
                Space();
                if (at < text.Length && text[at] == c)
                {
                    at++;
                    return true;
                }
                return false;
            }

            internal Dictionary<string, object> Read()
            {
                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
                Expect('{');
                // An empty object returns an empty map, which Parse then rejects on the protocol
                // check.
                if (Take('}')) return values;
                while (true)
                {
                    string key = String();
                    Expect(':');
                    object value;
                    // The key decides which value type is expected, so a value of the wrong JSON
                    // type fails here.
                    if (key == "protocol" || key == "leaseSeconds" || key == "maxUsers" || key == "maxWarehouses" || key == "maxDevices")
                        value = Number();
                    else if (key == "plan" || key == "policyVersion" || key == "organizationId" || key == "deviceId")
                        value = String();
                    else if (key == "legacyModules")
                        value = Boolean();
                    else if (key == "features")
                        value = Features();
                    else
                        throw new FormatException();
                    if (values.ContainsKey(key)) throw new FormatException();
                    values.Add(key, value);
                    if (Take('}')) break;
                    Expect(',');
                }
                Space();
                // Trailing content after the closing brace is rejected.
                if (at != text.Length) throw new FormatException();
                return values;
            }

            private List<string> Features()
            {
                List<string> list = new List<string>();
                Expect('[');
                if (Take(']')) return list;
                while (true)
                {
                    list.Add(String());
                    // Stops reading once the list exceeds the known set, which bounds its size.
                    if (list.Count > known.Count) throw new FormatException();
                    if (Take(']')) return list;
                    Expect(',');
                }
            }

            private int Number()
            {
                Space();
                int start = at;
                if (at < text.Length && text[at] == '-') at++;
                if (at >= text.Length || text[at] < '0' || text[at] > '9') throw new FormatException();
                // A leading zero stands alone. In "01", only "0" is consumed, and the leftover "1"
                // then fails the next Expect.
                if (text[at] == '0')
                {
                    at++;
                }
                else
                {
                    while (at < text.Length && text[at] >= '0' && text[at] <= '9') at++;
                }
                int result;
                // TryParse fails on values outside the int range, which turns overflow into a
                // FormatException. Fractions and exponents are never consumed, so they fail on the
                // next Expect.
                if (!int.TryParse(text.Substring(start, at - start), NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out result))
                    throw new FormatException();
                return result;
            }

            private bool Boolean()
            {
                Space();
                // Matches the exact lowercase literals.
                if (at + 4 <= text.Length && text.Substring(at, 4) == "true")
                {
                    at += 4;
                    return true;
                }
                if (at + 5 <= text.Length && text.Substring(at, 5) == "false")
                {
                    at += 5;
                    return false;
                }
                throw new FormatException();
            }

            private string String()
            {
                Expect('"');
                StringBuilder result = new StringBuilder();
                while (at < text.Length)
                {
                    char c = text[at++];
                    if (c == '"') return result.ToString();
                    // Raw control characters below U+0020 are rejected; they must be escaped.
                    if (c < ' ') throw new FormatException();
                    if (c != '\\')
                    {
                        result.Append(c);
                        continue;
                    }
                    if (at >= text.Length) throw new FormatException();
                    c = text[at++];
                    if (c == '"' || c == '\\' || c == '/') result.Append(c);
                    else if (c == 'b') result.Append('\b');
                    else if (c == 'f') result.Append('\f');
                    else if (c == 'n') result.Append('\n');
                    else if (c == 'r') result.Append('\r');
                    else if (c == 't') result.Append('\t');
                    else if (c == 'u')
                    {
                        int code;
                        // Reads exactly four hex digits. The value is appended as one UTF-16 unit,
                        // so surrogate pairs arrive as two escapes.
                        if (at + 4 > text.Length || !int.TryParse(text.Substring(at, 4), NumberStyles.AllowHexSpecifier,
                            CultureInfo.InvariantCulture, out code))
                            throw new FormatException();
                        result.Append((char)code);
                        at += 4;
                    }
                    else
                    {
                        throw new FormatException();
                    }
                }
                // Reached when the text ends before the closing quote.
                throw new FormatException();
            }
        }
    }

    public sealed class PortProvenance
    {
        public string Identity = "";
        public string Name = "";
        public string Source = "";
        public string Edition = "";
        public string Note = "";
        public string Status = "";
        public string Function = "";
        public string CoordinateSource = "";
        public string SourceStatus = "";
        public double? Latitude;
        public double? Longitude;
        /// <summary>
        /// Tab-joined fingerprint of all fields. A null coordinate becomes an empty string, and
        /// doubles are formatted with the current culture.
        /// </summary>
        internal string Signature
        {
            get
            {
                return string.Join("\t", new string[] {
                    Identity, Name, Source, Edition, Note, Status, Function, CoordinateSource,
                    SourceStatus, Latitude.ToString(), Longitude.ToString() });
            }
        }
    }

    public class Port
    {
        public string Locode = ""; public string Name = ""; public string Page = "";
        public string Note = "";
        public string Country = ""; public string Aliases = "";
        public string Source = ""; public string Edition = "";
        public string Status = ""; public string Function = "";
        public string WpiId = ""; public string CoordinateSource = ""; public string SourceStatus = "";
        public readonly List<PortProvenance> Provenance = new List<PortProvenance>();
        public double? Latitude; public double? Longitude;
        public bool Verify;
        public string ReviewReason = "";
        /// <summary>
        /// Review is needed whenever any reason text is set.
        /// </summary>
        public bool NeedsReview { get { return ReviewReason != ""; } }
        // Identifier priority: UN/LOCODE when present, otherwise WPI, otherwise none.
        public string Key
        {
            get
            {
                if (Locode != "") return Locode;
                // Uses only the first '|'-separated WPI id. For example, "123|456" yields
                // "WPI:123".
                if (WpiId != "") return "WPI:" + WpiId.Split('|')[0];
                return "";
            }
        }

        public string CountryCode
        {
            get
            {
                if (Country != "") return Country;
                // Falls back to the first two chars of a five-char LOCODE. For example, "DEHAM"
                // yields "DE".
                return Locode.Length == 5 ? Locode.Substring(0, 2) : "";
            }
        }
    }

}
