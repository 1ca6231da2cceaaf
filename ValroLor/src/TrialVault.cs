/*
 * Helpers for a catalogue vault tied to one organization and one device: a brand-label whitelist,
 * a generation-string check, unpadded URL-safe Base64 with a strict round-trip decoder, and strict
 * readers for members of a parsed JSON object. They also cover the scope hash derived from the
 * current lease, an empty catalogue and the vault folder for a scope. The parsing helpers report
 * malformed input with InvalidDataException, while Scope reports missing rights with
 * UnauthorizedAccessException. RequireScope passes only when a freshly computed Scope equals the
 * given value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
#pragma warning disable 618

namespace ValroLor
{
    internal static class TrialVault
    {
        internal static readonly string[] BrandLabels = new string[]
        { "Cummins", "Hyundai", "Caterpillar", "Bosch", "Doosan", "Volvo", "DEUTZ", "Perkins" };

        internal static string Brand(string label)
        {
            // Matching ignores case and the label is returned lower-cased; a label not in the
            // list, null included, gives null.
            if (!BrandLabels.Contains(label, StringComparer.OrdinalIgnoreCase)) return null;
            return label.ToLowerInvariant();
        }
        internal static bool ValidGeneration(string value)
        {
            // The \z anchor rejects a trailing newline that $ would allow. The value must be "v1-"
            // followed by exactly 32 lowercase hex characters.
            return value != null && Regex.IsMatch(value, @"\Av1-[a-f0-9]{32}\z");
        }
        internal static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        internal static byte[] Decode(string value, int size)
        {
            if (string.IsNullOrEmpty(value) || !Regex.IsMatch(value, @"\A[A-Za-z0-9_-]+\z")) throw new InvalidDataException();
            // Restores the standard alphabet and padding: a 6-character value gets two '='
            // characters, and an 8-character one gets none.
            byte[] data = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
            // Re-encoding must reproduce the input, which rejects non-canonical forms such as
            // leftover trailing bits. A positive size also demands that exact byte count, while a
            // size of 0 accepts any length.
            if ((size > 0 && data.Length != size) || Encode(data) != value) throw new InvalidDataException();
            return data;
        }
        internal static Dictionary<string, object> ParseObject(byte[] raw)
        {
            Dictionary<string, object> value = new CatalogueDownload.ManifestJson(new UTF8Encoding(false, true).GetString(raw)).Document() as Dictionary<string, object>;
            if (value == null) throw new InvalidDataException();
            return value;
        }
        internal static string Field(Dictionary<string, object> obj, string key)
        {
            object value;
            if (obj == null || !obj.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException();
            return (string)value;
        }
        internal static long Positive(Dictionary<string, object> obj, string key)
        {
            object value;
            long number;
            // The value must be a JSON number of plain digits above zero; 0, -1, 2.5 or the string
            // "5" all throw.
            if (!obj.TryGetValue(key, out value) || !(value is CatalogueDownload.ManifestJson.Number)
                || !long.TryParse(((CatalogueDownload.ManifestJson.Number)value).Text, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number <= 0)
                throw new InvalidDataException();
            return number;
        }
        internal const long MaximumPackBytes = 1073741824L;
        internal static string Scope()
        {
            PlanAccess.Require("parts");
            EmployeeAccess.Require("data.read");
            PlanLease lease = PlanAccess.Current;
            // Requires an active trial lease on protocol 3 whose device id is valid and equals
            // this PC's current identity; anything else is refused.
            if (!TrialCatalogue.IsTrial(lease) || !lease.IsActive || lease.Protocol != 3 || !PlanAccess.ValidDeviceId(lease.DeviceId) || lease.DeviceId != LicenseDeviceIdentity.Id)
                throw new UnauthorizedAccessException();
            using (SHA256 hash = SHA256.Create())
                return CatalogueDownload.Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(lease.OrganizationId + "\n" + lease.DeviceId)));
        }
        internal static string ActiveScope()
        {
            // Only these two exception types become null; any other exception propagates.
            try { return Scope(); }
            catch (UnauthorizedAccessException) { return null; }
            catch (InvalidOperationException) { return null; }
        }
        internal static void RequireScope(string scope)
        {
            if (Scope() != scope) throw new UnauthorizedAccessException();
        }
        internal static Data Empty()
        {
            // Six sections, each declared with a count of zero.
            return Data.ReadCatalogue(new StringReader("#SRC 0\n#PARTS 0\n#LINKS 0\n#ENG 0\n#APPS 0\n#WORDS 0\n"));
        }
        /// <summary>The trial vault is not read during startup: only the empty layer is installed here.</summary>
        internal static Data LoadAtStartup()
        {
            return Empty();
        }
        internal static string VaultFolder(string scope)
        {
            // One folder per scope under the user's local application data folder.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaDor", "CatalogueVault", "v1", scope);
            CatalogueCacheSources.OrdinaryPath(folder);
            return folder;
        }
    }
}
