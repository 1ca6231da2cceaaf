/*
 * Keeps a company setup profile as one encoded text value under a single workspace setting, and
 * builds a profile from the individual legacy setting keys when that value is empty. Saving checks
 * access, works on a clone, validates it, writes the encoded profile together with the legacy
 * keys, and restores the previous settings dictionary if any step throws. Clone, Validate, Save
 * and FreezeSeller all go through Encode, so the 64 KB limit applies to each of them. FreezeSeller
 * flattens the settings and the profile into one separated string, and FromDocument and
 * AlgerianRules read the profile back out of such a string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    /// <summary>Company setup profile stored in the workspace settings.</summary>
    public static class CompanyProfileStore
    {
        /// <summary>
        /// The value under this key is the whole encoded profile. An empty value means no profile
        /// has been saved yet, and Load then falls back to the legacy keys.
        /// </summary>
        public const string Key = "company.profile.v1";
        /// <summary>
        /// The limit is 65536 bytes of UTF-8 rather than characters. Encode and Decode both check
        /// it.
        /// </summary>
        private const int MaximumBytes = 64 * 1024;

        private static string Setting(ImsStore ims, string key)
        {
            string value;
            // A missing key and a null value both come back as "", so callers treat absent and
            // empty settings the same way.
            return ims.Settings.TryGetValue(key, out value) ? value ?? "" : "";
        }

        public static CompanyProfile Load(ImsStore ims)
        {
            string raw = Setting(ims, Key);
            // When no profile is stored, a profile is built from the legacy keys. That profile has
            // Completed left false, so Snapshot treats it as unfinished.
            return raw == "" ? FromSettings(ims) : Decode(raw);
        }

        public static CompanyProfile FromSettings(ImsStore ims)
        {
            CompanyProfile profile = new CompanyProfile
            {
                Company = Setting(ims, "company"),
                Activity = Setting(ims, "activity"),
                Address = Setting(ims, "address"),
                Phone = Setting(ims, "phone"),
                Email = Setting(ims, "email"),
                Capital = Setting(ims, "capital"),
                Rib = Setting(ims, "rib"),
                Bank = Setting(ims, "bank"),
                Currency = CurrencyLedger.Code(Setting(ims, "currency")),
                Language = L.Codes[L.Cur]
            };
            // A workspace counts as legacy Algerian if its currency is DZD or if any of the four
            // legacy registration keys holds a value.
            bool legacyAlgerian = profile.Currency == "DZD" ||
                new[] { "nif", "nis", "rc", "ai" }.Any(k => Setting(ims, k) != "");
            // A fresh workspace gets neither a country nor a currency, so both have to be chosen
            // before Validate will pass. Otherwise the country is "DZ" for legacy Algerian data
            // and "" for anything else.
            bool fresh = ims.NewWorkspace(profile.Company, profile.Address);
            profile.Country = fresh ? "" : (legacyAlgerian ? "DZ" : "");
            if (fresh) profile.Currency = "";
            profile.Identifiers = CompanyCountries.Identifiers(profile.Country);
            // Each identifier that the country defines takes its value from the setting with the
            // same key; keys with no setting end up as "".
            foreach (CompanyIdentifier i in profile.Identifiers) i.Value = Setting(ims, i.Key);
            return profile;
        }

        public static CompanyProfile Clone(CompanyProfile profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            // Encoding and then decoding gives a copy that shares no identifier list with the
            // original. It throws if the profile is over 64 KB or holds a non-bool flag.
            return Decode(Encode(profile));
        }

        /// <summary>Switches the profile to another country, carrying its registration identifiers over.</summary>
        public static void ChangeCountry(CompanyProfile profile, string country)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            // The code is normalized first, so " dz " becomes "DZ". Choosing the current country
            // again returns without touching the registration.
            country = (country ?? "").Trim().ToUpperInvariant();
            if (country == profile.Country) return;
            // The order of these calls matters. The current identifiers are first folded into the
            // registration under the old country, the new country's field list is then derived
            // from that registration, and finally the registration is saved under the new country
            // with no identifier list.
            string registration = PartyRegistration.Save(
                profile.Country, profile.Registration, profile.Identifiers,
                "", "", "", "");
            System.Collections.Generic.List<CompanyIdentifier> fields = PartyRegistration.Fields(
                country, registration, "", "", "", "");
            registration = PartyRegistration.Save(
                country, registration,
                new CompanyIdentifier[0],
                "", "", "", "");
            profile.Country = country;
            profile.Registration = registration;
            profile.Identifiers = fields;
        }

        public static void Validate(CompanyProfile p)
        {
            if (p == null) throw new ArgumentNullException("profile");
            // Bound runs before the format checks, so a null country fails with the length
            // message. A value such as "dz" passes Bound but then fails the uppercase pattern.
            Bound(p.Country, 2); Bound(p.Language, 2); Bound(p.Role, 10);
            if (!Regex.IsMatch(p.Country ?? "", "^[A-Z]{2}$"))
                throw new ArgumentException("Select a country using its two-letter ISO code.");
            if (!L.Codes.Contains(p.Language)) throw new ArgumentException("Select an available interface language.");
            if (!new[] { "buyer", "supplier", "both" }.Contains(p.Role)) throw new ArgumentException("Select Buyer, Supplier or Both.");
            if (string.IsNullOrWhiteSpace(p.Company) || string.IsNullOrWhiteSpace(p.Address))
                throw new ArgumentException("Company name and address are required.");
            Bound(p.Company, 500); Bound(p.Activity, 500); Bound(p.Address, 1000);
            Bound(p.Phone, 450); Bound(p.Email, 450); Bound(p.Capital, 240); Bound(p.Rib, 500); Bound(p.Bank, 500);
            if (!Regex.IsMatch(p.Currency ?? "", "^[A-Z]{3}$"))
                throw new ArgumentException("Enter the three-letter ISO currency code.");
            // TemplateId and TemplateVersion have to be set together. An empty id with version 3
            // fails, and so does "std_1" with version 0.
            if (p.TemplateVersion < 0 || p.TemplateVersion > 1000000 ||
                (p.TemplateId != "" && !Regex.IsMatch(p.TemplateId ?? "", "^[A-Za-z0-9_-]{1,80}$")) ||
                ((p.TemplateId == "") != (p.TemplateVersion == 0)))
                throw new ArgumentException("Invalid invoice template reference.");
            if (p.Identifiers == null || p.Identifiers.Count > 32)
                throw new ArgumentException("Use up to 32 company identifiers.");
            // Keys are compared without regard to case, so "NIF" and "nif" count as duplicates.
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CompanyIdentifier i in p.Identifiers)
            {
                if (i == null || !Regex.IsMatch(i.Key ?? "", "^[A-Za-z0-9_.-]{1,64}$") || !keys.Add(i.Key))
                    throw new ArgumentException("Every identifier needs a unique key.");
                Bound(i.Label, 100); Bound(i.Value, 240);
                if (string.IsNullOrWhiteSpace(i.Label)) throw new ArgumentException("Every identifier needs a label.");
                if (i.Required && string.IsNullOrWhiteSpace(i.Value))
                    throw new ArgumentException("Required company identifier: " + i.Label);
            }
            // The encoded text is thrown away. The call is there only so that an oversized profile
            // is rejected during validation.
            Encode(p);
            PartyRegistration.Validate(p.Registration);
        }

        private static void Bound(string text, int size)
        {
            // A null field fails here. CR and LF are allowed, but other control characters such as
            // tab are rejected.
            if (text == null || text.Length > size || text.Any(c => char.IsControl(c) && c != '\r' && c != '\n'))
                throw new ArgumentException("A company field is too long or contains unsupported control characters.");
        }

        public static void Save(ImsStore ims, CompanyProfile profile)
        {
            SaveCore(ims, profile, null);
        }

        public static void SaveWithTax(ImsStore ims, CompanyProfile profile, string tax)
        {
            // A comma is turned into a point, so "19,5" parses as 19.5. AllowDecimalPoint on its
            // own rejects signs, spaces and thousands separators, so "-1" and " 5" fail. The range
            // 0 to 100 includes both ends.
            if (!decimal.TryParse((tax ?? "").Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out decimal percent) ||
                percent < 0 || percent > 100)
                throw new ArgumentException("Enter a VAT / sales tax rate from 0 to 100.");
            SaveCore(ims, profile, percent.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private static void SaveCore(ImsStore ims, CompanyProfile profile, string tax)
        {
            // All three access checks run before anything is read or written.
            PlanAccess.Require("stock");
            EmployeeAccess.Require("settings.manage");
            EmployeeAccess.Require("data.write");
            if (!ims.Loaded || ims.ReadOnly) throw new InvalidOperationException(
                L.T(ims.ReadOnly ? "imsReadOnly" : "imsNotLoaded"));
            // The clone is what gets changed (template, Completed, registration), so the caller's
            // object stays as it was even when the save fails.
            CompanyProfile p = Clone(profile);
            Validate(p);
            p.Registration = PartyRegistration.Save(
                p.Country, p.Registration, new CompanyIdentifier[0], "", "", "", "");
            // Once a base currency has been confirmed, the profile currency has to match it.
            if (CurrencyLedger.Confirmed(ims) && p.Currency != CurrencyLedger.BaseCurrency(ims))
                throw new InvalidOperationException(CurrencyText.T("moneyErrStockBase"));
            ims.EnsureFree("settings.txt");
            // This copy serves two purposes: it is used to roll back on failure and to list the
            // changed keys afterwards.
            Dictionary<string, string> previous = new Dictionary<string, string>(ims.Settings);
            try
            {
                // This is computed from the stored company and address before they are overwritten
                // below.
                bool freshWorkspace = ims.NewWorkspace(Setting(ims, "company"), Setting(ims, "address"));
                if (p.TemplateId == "")
                {
                    CompanyInvoiceTemplate standard = CompanyTemplateStore.EnsureStandard(ims);
                    p.TemplateId = standard.Id;
                    p.TemplateVersion = standard.Version;
                }
                p.Completed = true;
                ims.Settings[Key] = Encode(p);
                // Keep the existing legacy settings fields synchronized.
                ims.Settings["company"] = p.Company; ims.Settings["activity"] = p.Activity;
                ims.Settings["address"] = p.Address; ims.Settings["phone"] = p.Phone;
                ims.Settings["email"] = p.Email; ims.Settings["capital"] = p.Capital;
                ims.Settings["rib"] = p.Rib; ims.Settings["bank"] = p.Bank; ims.Settings["currency"] = p.Currency;
                if (p.Country == "DZ")
                    foreach (string key in new[] { "nif", "nis", "rc", "ai" })
                    {
                        CompanyIdentifier identifier = p.Identifiers.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
                        // A DZ profile that lacks one of these identifiers writes "" for it, which
                        // clears any older legacy value.
                        ims.Settings[key] = identifier == null ? "" : identifier.Value;
                    }
                // A fresh workspace outside DZ starts with "0" in tva, and an explicit rate passed
                // to SaveWithTax overrides it on the next step.
                if (freshWorkspace && p.Country != "DZ")
                    ims.Settings["tva"] = "0";
                if (tax != null)
                    ims.Settings["tva"] = tax;
                ims.SaveSettings();
            }
            catch
            {
                // The same dictionary is cleared and refilled rather than replaced, so anything
                // holding ims.Settings sees the restored values.
                ims.Settings.Clear();
                foreach (KeyValuePair<string, string> kv in previous) ims.Settings[kv.Key] = kv.Value;
                throw;
            }
            // The marker is removed only after settings were saved. If it cannot be deleted, the
            // save still succeeds.
            string marker = System.IO.Path.Combine(ims.Folder, "new-workspace.txt");
            if (System.IO.File.Exists(marker)) {
                try { System.IO.File.Delete(marker); }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // A key is listed when it is new or its value differs, sorted ordinally. For example,
            // changing only the phone and the tva gives "phone, tva".
            string[] changed = ims.Settings.Where(kv => !previous.ContainsKey(kv.Key) || previous[kv.Key] != kv.Value).Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal).ToArray();
            if (changed.Length > 0) {
                try { ims.Audit("settings", "", string.Join(", ", changed)); }
                catch (Exception) { } // The committed profile remains safe even if the local audit write fails.
            }
        }

        public static Dictionary<string, object> Snapshot(ImsStore ims)
        {
            CompanyProfile p = Load(ims);
            // An unfinished profile yields an empty dictionary instead of an error.
            if (!p.Completed) return new Dictionary<string, object>();
            // A stored profile that no longer passes validation throws here rather than being
            // shared.
            Validate(p);
            var data = new Dictionary<string, object>
            {
                { "country", p.Country }, { "language", p.Language }, { "company", p.Company }, { "address", p.Address },
                { "contact", string.Join(" · ", new[] { p.Phone, p.Email }.Where(x => x != "").ToArray()) }, { "currency", p.Currency }
            };
            data["identifiers"] = p.Identifiers.Where(x => x.Visible).Select(x => (object)new Dictionary<string, object> { { "key", x.Key }, { "label", x.Label }, { "value", x.Value } }).ToList();
            // The reviewed snapshot is limited to 32 KB.
            if (Encoding.UTF8.GetByteCount(SupplierDeskJson.Encode(data)) > 32 * 1024)
                throw new InvalidDataException("The reviewed business details exceed the 32 KB sharing limit. Shorten the visible details before sharing.");
            return data;
        }

        public static string FreezeSeller(ImsStore ims)
        {
            // Fields are separated by 0x1f, which is replaced by a space inside values so that a
            // value cannot split a field.
            List<string> facts = ImsStore.SettingKeys.Select(k => k + "=" + Setting(ims, k).Replace('\x1f', ' ')).ToList();
            foreach (KeyValuePair<string, string> kv in ims.Settings.Where(kv => kv.Key.StartsWith("stamp.", StringComparison.Ordinal))) facts.Add(kv.Key + "=" + kv.Value.Replace('\x1f', ' '));
            CompanyProfile p = Load(ims);
            // Store the exact complete profile, including the explicit interface
            // language, so a received invoice cannot lose or invent a language flag.
            if (p.Completed) {
                // The profile is Base64 encoded so that its text cannot contain the 0x1f
                // separator.
                facts.Add(Key + "=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Encode(p))));
                facts.Add("template.id=" + p.TemplateId);
                facts.Add("template.version=" + p.TemplateVersion.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return string.Join("\x1f", facts.ToArray());
        }
        public static CompanyProfile FromDocument(ImsDoc doc)
        {
            string raw;
            // A null document, or one whose seller data has no profile, gives null rather than an
            // error.
            if (doc == null || !ImsStore.SellerOf(doc).TryGetValue(Key, out raw)) return null;
            // 131072 Base64 characters decode to at most 98304 bytes, so Decode's 64 KB check is
            // the tighter of the two limits.
            if (raw.Length > 131072)
                throw new InvalidDataException("The frozen company profile exceeds its limit.");
            // Bad Base64 is wrapped as InvalidDataException, and errors raised inside Decode pass
            // through unchanged.
            try { return Decode(Encoding.UTF8.GetString(Convert.FromBase64String(raw))); }
            catch (FormatException ex) { throw new InvalidDataException("The frozen company profile is damaged.", ex); }
        }
        /// <summary>Historic legacy documents keep legacy Algerian rules; company-profile documents use their own country.</summary>
        public static bool AlgerianRules(ImsStore ims, ImsDoc doc)
        {
            // A document with seller data follows its own frozen profile. Without a profile it
            // follows DZ rules unless an issuer country other than DZ is recorded. A document with
            // no seller data falls back to the active profile.
            if (doc != null && !string.IsNullOrEmpty(doc.Seller)) {
                CompanyProfile p = FromDocument(doc);
                if (p != null) return p.Country == "DZ";
                string country;
                return !ImsStore.SellerOf(doc).TryGetValue("document.issuer.country", out country) || country == "DZ";
            }
            CompanyProfile active = Load(ims);
            return active != null && active.Country == "DZ";
        }

        private static Dictionary<string, object> Data(CompanyProfile p)
        {
            var d = new Dictionary<string, object>
            {
                { "version", 1 }, { "country", p.Country }, { "language", p.Language == "pt" || p.Language == "ar" ? "en" : p.Language }, { "languageExplicit", p.LanguageExplicit }, { "role", p.Role }, { "company", p.Company }, { "activity", p.Activity },
                { "address", p.Address }, { "phone", p.Phone }, { "email", p.Email }, { "capital", p.Capital },
                { "rib", p.Rib }, { "bank", p.Bank }, { "currency", p.Currency }, { "templateId", p.TemplateId }, { "templateVersion", p.TemplateVersion }, { "completed", p.Completed }
            };
            if (!string.IsNullOrEmpty(p.Registration))
                d["registration"] = p.Registration;
            if (p.Language == "pt" || p.Language == "ar")
                d["interfaceLanguage"] = p.Language;
            // A null identifier list is encoded as an empty array.
            d["identifiers"] = (p.Identifiers ?? new List<CompanyIdentifier>()).Select(x => (object)new Dictionary<string, object> { { "key", x.Key }, { "label", x.Label }, { "value", x.Value }, { "visible", x.Visible }, { "required", x.Required } }).ToList();
            return d;
        }
        internal static string Encode(CompanyProfile p)
        {
            string text = SupplierDeskJson.Encode(Data(p));
            if (Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new InvalidDataException("Company profile exceeds its 64 KB limit.");
            return text;
        }
        private static bool Bool(Dictionary<string, object> d, string key, bool fallback)
        {
            object raw;
            if (!d.TryGetValue(key, out raw)) return fallback;
            // A missing flag takes the fallback value, but a present value that is not a bool,
            // such as the text "true", throws.
            if (!(raw is bool)) throw new InvalidDataException("Company profile contains an invalid flag.");
            return (bool)raw;
        }
        private static CompanyProfile Decode(string text)
        {
            if (Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new InvalidDataException("Company profile exceeds its 64 KB limit.");
            // Only version "1" is accepted, and anything else is rejected before any field is
            // read.
            Dictionary<string, object> d = SupplierDeskJson.Decode(text); if (SupplierDeskJson.Text(d, "version") != "1") throw new InvalidDataException("Unsupported company profile version.");
            var p = new CompanyProfile
            {
                Country = SupplierDeskJson.Text(d, "country"), Language = SupplierDeskJson.Text(d, "language"), Role = SupplierDeskJson.Text(d, "role"), Company = SupplierDeskJson.Text(d, "company"),
                Activity = SupplierDeskJson.Text(d, "activity"), Address = SupplierDeskJson.Text(d, "address"), Phone = SupplierDeskJson.Text(d, "phone"), Email = SupplierDeskJson.Text(d, "email"),
                Capital = SupplierDeskJson.Text(d, "capital"), Rib = SupplierDeskJson.Text(d, "rib"), Bank = SupplierDeskJson.Text(d, "bank"), Currency = SupplierDeskJson.Text(d, "currency"), TemplateId = SupplierDeskJson.Text(d, "templateId"), Completed = Bool(d, "completed", false), LanguageExplicit = Bool(d, "languageExplicit", false)
            };
            string interfaceLanguage = SupplierDeskJson.Text(d, "interfaceLanguage");
            if (interfaceLanguage == "pt" || interfaceLanguage == "ar") p.Language = interfaceLanguage;
            // Older or partial data defaults to language "en" and role "both".
            if (p.Language == "") p.Language = "en"; if (p.Role == "") p.Role = "both";
            p.Registration = SupplierDeskJson.Text(d, "registration");
            string version = SupplierDeskJson.Text(d, "templateVersion");
            // NumberStyles.None accepts digits only, so "-1" or "+5" are rejected. An empty value
            // leaves the version at 0.
            if (version != "" && !int.TryParse(version, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out p.TemplateVersion))
                throw new InvalidDataException("Invalid company template version.");
            foreach (object o in SupplierDeskJson.Arr(d, "identifiers"))
            {
                // An identifier entry that is not an object makes the whole profile invalid.
                var i = o as Dictionary<string, object>; if (i == null) throw new InvalidDataException("Invalid company identifier.");
                p.Identifiers.Add(new CompanyIdentifier { Key = SupplierDeskJson.Text(i, "key"), Label = SupplierDeskJson.Text(i, "label"), Value = SupplierDeskJson.Text(i, "value"), Visible = Bool(i, "visible", true), Required = Bool(i, "required", false) });
            }
            // The limit of 32 is checked only after every entry has been read, matching the limit
            // in Validate.
            if (p.Identifiers.Count > 32) throw new InvalidDataException("Company profile has too many identifiers.");
            return p;
        }
    }
}
