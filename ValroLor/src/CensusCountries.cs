/*
 * Keeps a fixed table of four-digit partner codes with display names, and builds two identity
 * strings for a Census import query and its fetched result. CensusCountries answers lookups from
 * an ordinal dictionary built once from the ordered table. CensusIdentity.Scope checks a query and
 * turns it into a canonical pipe-separated key. Revision reuses that key, joins it with the
 * report's source details and every observation through length-prefixed fields, and hashes the
 * result with SHA-256. The same content therefore always gives the same hex string, whatever the
 * order of the observations.
 */
using System; using System.Collections.Generic; using System.Data; using System.Drawing; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Windows.Forms;
namespace ValroLor {
    /// <summary>
    /// Read-only lookup over the partner table; nothing here changes after type initialization, so
    /// calls need no ordering or locking.
    /// </summary>
    internal static class CensusCountries {
        /// <summary>
        /// Table order is the order Codes returns. Keys must be unique: ToDictionary below throws
        /// on a duplicate, which would make the first use of this class fail with a
        /// TypeInitializationException.
        /// </summary>
        private static readonly KeyValuePair<string,string>[] Members = new[] {
new KeyValuePair<string,string>("1000","United States of America"),
new KeyValuePair<string,string>("1010","Greenland"),
new KeyValuePair<string,string>("1220","Canada"),
new KeyValuePair<string,string>("1610","Saint Pierre and Miquelon"),
new KeyValuePair<string,string>("2010","Mexico"),
new KeyValuePair<string,string>("2050","Guatemala"),
new KeyValuePair<string,string>("2080","Belize"),
new KeyValuePair<string,string>("2110","El Salvador"),
new KeyValuePair<string,string>("2150","Honduras"),
new KeyValuePair<string,string>("2190","Nicaragua"),
new KeyValuePair<string,string>("2230","Costa Rica"),
new KeyValuePair<string,string>("2250","Panama"),
new KeyValuePair<string,string>("2320","Bermuda"),
new KeyValuePair<string,string>("2360","Bahamas"),
new KeyValuePair<string,string>("2390","Cuba"),
new KeyValuePair<string,string>("2410","Jamaica"),
new KeyValuePair<string,string>("2430","Turks and Caicos Islands"),
new KeyValuePair<string,string>("2440","Cayman Islands"),
new KeyValuePair<string,string>("2450","Haiti"),
new KeyValuePair<string,string>("2470","Dominican Republic"),
new KeyValuePair<string,string>("2481","Anguilla"),
new KeyValuePair<string,string>("2482","British Virgin Islands"),
new KeyValuePair<string,string>("2483","Saint Kitts and Nevis"),
new KeyValuePair<string,string>("2484","Antigua and Barbuda"),
new KeyValuePair<string,string>("2485","Montserrat"),
new KeyValuePair<string,string>("2486","Dominica"),
new KeyValuePair<string,string>("2487","Saint Lucia"),
new KeyValuePair<string,string>("2488","Saint Vincent and the Grenadines"),
new KeyValuePair<string,string>("2489","Grenada"),
new KeyValuePair<string,string>("2720","Barbados"),
new KeyValuePair<string,string>("2740","Trinidad and Tobago"),
new KeyValuePair<string,string>("2774","Sint Maarten"),
new KeyValuePair<string,string>("2777","Curacao"),
new KeyValuePair<string,string>("2779","Aruba"),
new KeyValuePair<string,string>("2831","Guadeloupe"),
new KeyValuePair<string,string>("2839","Martinique"),
new KeyValuePair<string,string>("3010","Colombia"),
new KeyValuePair<string,string>("3070","Venezuela"),
new KeyValuePair<string,string>("3120","Guyana"),
new KeyValuePair<string,string>("3150","Suriname"),
new KeyValuePair<string,string>("3170","French Guiana"),
new KeyValuePair<string,string>("3310","Ecuador"),
new KeyValuePair<string,string>("3330","Peru"),
new KeyValuePair<string,string>("3350","Bolivia"),
new KeyValuePair<string,string>("3370","Chile"),
new KeyValuePair<string,string>("3510","Brazil"),
new KeyValuePair<string,string>("3530","Paraguay"),
new KeyValuePair<string,string>("3550","Uruguay"),
new KeyValuePair<string,string>("3570","Argentina"),
new KeyValuePair<string,string>("3720","Falkland Islands (Islas Malvinas)"),
new KeyValuePair<string,string>("4000","Iceland"),
new KeyValuePair<string,string>("4010","Sweden"),
new KeyValuePair<string,string>("4031","Svalbard and Jan Mayen"),
new KeyValuePair<string,string>("4039","Norway"),
new KeyValuePair<string,string>("4050","Finland"),
new KeyValuePair<string,string>("4091","Faroe Islands"),
new KeyValuePair<string,string>("4099","Denmark, except Greenland"),
new KeyValuePair<string,string>("4120","United Kingdom"),
new KeyValuePair<string,string>("4190","Ireland"),
new KeyValuePair<string,string>("4210","Netherlands"),
new KeyValuePair<string,string>("4231","Belgium"),
new KeyValuePair<string,string>("4239","Luxembourg"),
new KeyValuePair<string,string>("4271","Andorra"),
new KeyValuePair<string,string>("4272","Monaco"),
new KeyValuePair<string,string>("4279","France"),
new KeyValuePair<string,string>("4280","Germany (Federal Republic of Germany)"),
new KeyValuePair<string,string>("4330","Austria"),
new KeyValuePair<string,string>("4351","Czech Republic"),
new KeyValuePair<string,string>("4359","Slovakia"),
new KeyValuePair<string,string>("4370","Hungary"),
new KeyValuePair<string,string>("4411","Liechtenstein"),
new KeyValuePair<string,string>("4419","Switzerland"),
new KeyValuePair<string,string>("4470","Estonia"),
new KeyValuePair<string,string>("4490","Latvia"),
new KeyValuePair<string,string>("4510","Lithuania"),
new KeyValuePair<string,string>("4550","Poland"),
new KeyValuePair<string,string>("4621","Russia"),
new KeyValuePair<string,string>("4622","Belarus"),
new KeyValuePair<string,string>("4623","Ukraine"),
new KeyValuePair<string,string>("4631","Armenia"),
new KeyValuePair<string,string>("4632","Azerbaijan"),
new KeyValuePair<string,string>("4633","Georgia"),
new KeyValuePair<string,string>("4634","Kazakhstan"),
new KeyValuePair<string,string>("4635","Kyrgyzstan"),
new KeyValuePair<string,string>("4641","Moldova (Republic of Moldova)"),
new KeyValuePair<string,string>("4642","Tajikistan"),
new KeyValuePair<string,string>("4643","Turkmenistan"),
new KeyValuePair<string,string>("4644","Uzbekistan"),
new KeyValuePair<string,string>("4700","Spain"),
new KeyValuePair<string,string>("4710","Portugal"),
new KeyValuePair<string,string>("4720","Gibraltar"),
new KeyValuePair<string,string>("4730","Malta"),
new KeyValuePair<string,string>("4751","San Marino"),
new KeyValuePair<string,string>("4752","Holy See (Vatican City)"),
new KeyValuePair<string,string>("4759","Italy"),
new KeyValuePair<string,string>("4791","Croatia"),
new KeyValuePair<string,string>("4792","Slovenia"),
new KeyValuePair<string,string>("4793","Bosnia and Herzegovina"),
new KeyValuePair<string,string>("4794","North Macedonia"),
new KeyValuePair<string,string>("4801","Serbia"),
new KeyValuePair<string,string>("4803","Kosovo"),
new KeyValuePair<string,string>("4804","Montenegro"),
new KeyValuePair<string,string>("4810","Albania"),
new KeyValuePair<string,string>("4840","Greece"),
new KeyValuePair<string,string>("4850","Romania"),
new KeyValuePair<string,string>("4870","Bulgaria"),
new KeyValuePair<string,string>("4890","Turkey"),
new KeyValuePair<string,string>("4910","Cyprus"),
new KeyValuePair<string,string>("5020","Syria (Syrian Arab Republic)"),
new KeyValuePair<string,string>("5040","Lebanon"),
new KeyValuePair<string,string>("5050","Iraq"),
new KeyValuePair<string,string>("5070","Iran"),
new KeyValuePair<string,string>("5081","Israel"),
new KeyValuePair<string,string>("5082","Gaza Strip administered by Israel"),
new KeyValuePair<string,string>("5083","West Bank administered by Israel"),
new KeyValuePair<string,string>("5110","Jordan"),
new KeyValuePair<string,string>("5130","Kuwait"),
new KeyValuePair<string,string>("5170","Saudi Arabia"),
new KeyValuePair<string,string>("5180","Qatar"),
new KeyValuePair<string,string>("5200","United Arab Emirates"),
new KeyValuePair<string,string>("5210","Yemen (Republic of Yemen)"),
new KeyValuePair<string,string>("5230","Oman"),
new KeyValuePair<string,string>("5250","Bahrain"),
new KeyValuePair<string,string>("5310","Afghanistan"),
new KeyValuePair<string,string>("5330","India"),
new KeyValuePair<string,string>("5350","Pakistan"),
new KeyValuePair<string,string>("5360","Nepal"),
new KeyValuePair<string,string>("5380","Bangladesh"),
new KeyValuePair<string,string>("5420","Sri Lanka"),
new KeyValuePair<string,string>("5460","Burma (Myanmar)"),
new KeyValuePair<string,string>("5490","Thailand"),
new KeyValuePair<string,string>("5520","Vietnam"),
new KeyValuePair<string,string>("5530","Laos (Lao People's Democratic Republic)"),
new KeyValuePair<string,string>("5550","Cambodia"),
new KeyValuePair<string,string>("5570","Malaysia"),
new KeyValuePair<string,string>("5590","Singapore"),
new KeyValuePair<string,string>("5600","Indonesia"),
new KeyValuePair<string,string>("5601","Timor-Leste"),
new KeyValuePair<string,string>("5610","Brunei"),
new KeyValuePair<string,string>("5650","Philippines"),
new KeyValuePair<string,string>("5660","Macao"),
new KeyValuePair<string,string>("5682","Bhutan"),
new KeyValuePair<string,string>("5683","Maldives"),
new KeyValuePair<string,string>("5700","China"),
new KeyValuePair<string,string>("5740","Mongolia"),
new KeyValuePair<string,string>("5790","North Korea (Democratic People's Republic of Korea)"),
new KeyValuePair<string,string>("5800","South Korea (Republic of Korea)"),
new KeyValuePair<string,string>("5820","Hong Kong"),
new KeyValuePair<string,string>("5830","Taiwan"),
new KeyValuePair<string,string>("5880","Japan"),
new KeyValuePair<string,string>("6021","Australia"),
new KeyValuePair<string,string>("6022","Norfolk Island"),
new KeyValuePair<string,string>("6023","Cocos (Keeling) Islands"),
new KeyValuePair<string,string>("6024","Christmas Island (in the Indian Ocean)"),
new KeyValuePair<string,string>("6029","Heard Island and McDonald Islands"),
new KeyValuePair<string,string>("6040","Papua New Guinea"),
new KeyValuePair<string,string>("6141","New Zealand"),
new KeyValuePair<string,string>("6142","Cook Islands"),
new KeyValuePair<string,string>("6143","Tokelau"),
new KeyValuePair<string,string>("6144","Niue"),
new KeyValuePair<string,string>("6150","Samoa (Western Samoa)"),
new KeyValuePair<string,string>("6223","Solomon Islands"),
new KeyValuePair<string,string>("6224","Vanuatu"),
new KeyValuePair<string,string>("6225","Pitcairn Islands"),
new KeyValuePair<string,string>("6226","Kiribati"),
new KeyValuePair<string,string>("6227","Tuvalu"),
new KeyValuePair<string,string>("6412","New Caledonia"),
new KeyValuePair<string,string>("6413","Wallis and Futuna"),
new KeyValuePair<string,string>("6414","French Polynesia"),
new KeyValuePair<string,string>("6810","Marshall Islands"),
new KeyValuePair<string,string>("6820","Micronesia, Federated States of"),
new KeyValuePair<string,string>("6830","Palau"),
new KeyValuePair<string,string>("6862","Nauru"),
new KeyValuePair<string,string>("6863","Fiji"),
new KeyValuePair<string,string>("6864","Tonga"),
new KeyValuePair<string,string>("7140","Morocco"),
new KeyValuePair<string,string>("7210","Algeria"),
new KeyValuePair<string,string>("7230","Tunisia"),
new KeyValuePair<string,string>("7250","Libya"),
new KeyValuePair<string,string>("7290","Egypt"),
new KeyValuePair<string,string>("7321","Sudan"),
new KeyValuePair<string,string>("7323","South Sudan"),
new KeyValuePair<string,string>("7380","Equatorial Guinea"),
new KeyValuePair<string,string>("7410","Mauritania"),
new KeyValuePair<string,string>("7420","Cameroon"),
new KeyValuePair<string,string>("7440","Senegal"),
new KeyValuePair<string,string>("7450","Mali"),
new KeyValuePair<string,string>("7460","Guinea"),
new KeyValuePair<string,string>("7470","Sierra Leone"),
new KeyValuePair<string,string>("7480","Cote d'Ivoire"),
new KeyValuePair<string,string>("7490","Ghana"),
new KeyValuePair<string,string>("7500","Gambia"),
new KeyValuePair<string,string>("7510","Niger"),
new KeyValuePair<string,string>("7520","Togo"),
new KeyValuePair<string,string>("7530","Nigeria"),
new KeyValuePair<string,string>("7540","Central African Republic"),
new KeyValuePair<string,string>("7550","Gabon"),
new KeyValuePair<string,string>("7560","Chad"),
new KeyValuePair<string,string>("7580","Saint Helena"),
new KeyValuePair<string,string>("7600","Burkina Faso"),
new KeyValuePair<string,string>("7610","Benin"),
new KeyValuePair<string,string>("7620","Angola"),
new KeyValuePair<string,string>("7630","Congo, Republic of the Congo"),
new KeyValuePair<string,string>("7642","Guinea-Bissau"),
new KeyValuePair<string,string>("7643","Cabo Verde"),
new KeyValuePair<string,string>("7644","Sao Tome and Principe"),
new KeyValuePair<string,string>("7650","Liberia"),
new KeyValuePair<string,string>("7660","Congo, Democratic Republic of the Congo (formerly Zaire)"),
new KeyValuePair<string,string>("7670","Burundi"),
new KeyValuePair<string,string>("7690","Rwanda"),
new KeyValuePair<string,string>("7700","Somalia"),
new KeyValuePair<string,string>("7741","Eritrea"),
new KeyValuePair<string,string>("7749","Ethiopia"),
new KeyValuePair<string,string>("7770","Djibouti"),
new KeyValuePair<string,string>("7780","Uganda"),
new KeyValuePair<string,string>("7790","Kenya"),
new KeyValuePair<string,string>("7800","Seychelles"),
new KeyValuePair<string,string>("7810","British Indian Ocean Territory"),
new KeyValuePair<string,string>("7830","Tanzania (United Republic of Tanzania)"),
new KeyValuePair<string,string>("7850","Mauritius"),
new KeyValuePair<string,string>("7870","Mozambique"),
new KeyValuePair<string,string>("7880","Madagascar"),
new KeyValuePair<string,string>("7881","Mayotte"),
new KeyValuePair<string,string>("7890","Comoros"),
new KeyValuePair<string,string>("7904","Reunion"),
new KeyValuePair<string,string>("7905","French Southern and Antarctic Lands"),
new KeyValuePair<string,string>("7910","South Africa"),
new KeyValuePair<string,string>("7920","Namibia"),
new KeyValuePair<string,string>("7930","Botswana"),
new KeyValuePair<string,string>("7940","Zambia"),
new KeyValuePair<string,string>("7950","Eswatini"),
new KeyValuePair<string,string>("7960","Zimbabwe"),
new KeyValuePair<string,string>("7970","Malawi"),
new KeyValuePair<string,string>("7990","Lesotho"),
new KeyValuePair<string,string>("9030","Puerto Rico"),
new KeyValuePair<string,string>("9110","Virgin Islands of the United States"),
new KeyValuePair<string,string>("9350","Guam"),
new KeyValuePair<string,string>("9510","American Samoa"),
new KeyValuePair<string,string>("9610","Northern Mariana Islands"),
new KeyValuePair<string,string>("9800","United States Minor Outlying Islands")
        };
        /// <summary>
        /// Ordinal comparison means a lookup matches only the exact characters. A padded " 1000" or
        /// any other variant of a stored key is not found.
        /// </summary>
        private static readonly Dictionary<string,string> Names = Members.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        /// <summary>
        /// Builds a new array on every read, in table order, so callers may change the result
        /// without affecting the table.
        /// </summary>
        internal static string[] Codes { get { return Members.Select(p => p.Key).ToArray(); } }
        /// <summary>
        /// Null returns false instead of reaching ContainsKey, which would throw on a null key.
        /// </summary>
        internal static bool Contains(string code) { return code != null && Names.ContainsKey(code); }
        /// <summary>
        /// Falls back in steps. A known code gives its name, an unknown code is returned unchanged
        /// (for example "9999" gives "9999"), and null gives an empty string, so the result is
        /// never null.
        /// </summary>
        internal static string Name(string code) { string name; return code != null && Names.TryGetValue(code,out name) ? name : code ?? ""; }
    }

    /// <summary>
    /// Turns Census queries and reports into deterministic strings. Equal inputs give equal keys
    /// and hashes, so stored results can be matched or compared for change.
    /// </summary>
    internal static class CensusIdentity {
        /// <summary>
        /// Rejects the whole query with one ArgumentException if any part is out of range. It needs
        /// a year of 2010–2100, months with 1 ≤ FromMonth ≤ ToMonth ≤ 12, a product of exactly 6 or
        /// 10 digits, a partner of "-" or 4 digits, and flow GEN or CON in any case. Fields are
        /// trimmed and the flow is upper-cased before joining, with months padded to two digits.
        /// For example, product " 0901210000 ", partner "3010", flow "gen", year 2023 and months
        /// 1–3 give "intltrade/imports/hs|0901210000|3010|GEN|2023|01|03".
        /// </summary>
        internal static string Scope(CensusQuery q){if(q==null||q.Year<2010||q.Year>2100||q.FromMonth<1||q.ToMonth>12||q.FromMonth>q.ToMonth||!System.Text.RegularExpressions.Regex.IsMatch((q.Product??"").Trim(),"^(?:[0-9]{6}|[0-9]{10})$")||!System.Text.RegularExpressions.Regex.IsMatch((q.Partner??"").Trim(),"^(?:-|[0-9]{4})$")||!(new[]{"GEN","CON"}).Contains((q.Flow??"").Trim().ToUpperInvariant())) throw new ArgumentException("Choose one exact HS6/HTS10 product, origin partner/world, GEN/CON flow and one year's month interval.");return "intltrade/imports/hs|"+q.Product.Trim()+"|"+q.Partner.Trim()+"|"+q.Flow.Trim().ToUpperInvariant()+"|"+q.Year.ToString(CultureInfo.InvariantCulture)+"|"+q.FromMonth.ToString("00",CultureInfo.InvariantCulture)+"|"+q.ToMonth.ToString("00",CultureInfo.InvariantCulture);}
        /// <summary>
        /// Appends a value as its length, a colon, then the text, so "abc" becomes "3:abc" and null
        /// is written as "0:". The prefix keeps joined fields distinct: "ab","c" gives "2:ab1:c"
        /// while "a","bc" gives "1:a2:bc". The 8388608-character cap applies to the builder passed
        /// in, so each row builder and the payload builder are limited separately. Exceeding it
        /// throws before anything is appended.
        /// </summary>
        private static void Add(StringBuilder output,string value){value=value??"";if(value.Length>8388608||output.Length+value.Length>8388608)throw new ArgumentException("Census content exceeds its bounded payload budget.");output.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);}
        /// <summary>
        /// Accepts at most 2000 observations, and no observation may be null. The header holds a
        /// version tag, the validated scope (so an invalid query throws here too), the dataset, the
        /// canonicalized source URL, the raw update text, the classification context and the
        /// completeness flag. Each row lists every public instance field except Revision, sorted by
        /// name, as name then value. Skipping Revision keeps a stored hash from feeding into
        /// itself. Value is written with a "decimal:" prefix in G29 form, so 12.50m and 12.5m both
        /// give "decimal:12.5", or as "missing" when null. All other fields are cast to string, so
        /// any non-string public field would throw InvalidCastException.
        /// </summary>
        internal static string Revision(CensusReport report){if(report==null||report.Observations==null||report.Observations.Count>2000)throw new ArgumentException("Choose bounded Census source content.");StringBuilder payload=new StringBuilder();Add(payload,"CensusContent.v1");Add(payload,Scope(report.Query));Add(payload,report.Dataset);Add(payload,OpportunityUsHttp.CanonicalCensusUrl(report.SourceUrl));Add(payload,report.SourceUpdatedRaw);Add(payload,report.ClassificationContext);Add(payload,report.ScopeComplete?"complete":"partial");List<string> rows=new List<string>();foreach(CensusObservation value in report.Observations){if(value==null)throw new ArgumentException("Census observations cannot be null.");StringBuilder row=new StringBuilder();foreach(var field in typeof(CensusObservation).GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public).OrderBy(f=>f.Name,StringComparer.Ordinal)) if(field.Name!="Revision"){object raw=field.GetValue(value);Add(row,field.Name);if(field.Name=="Value")Add(row,raw==null?"missing":"decimal:"+((decimal)raw).ToString("G29",CultureInfo.InvariantCulture));else if(field.Name=="SourceUrl")Add(row,OpportunityUsHttp.CanonicalCensusUrl((string)raw));else Add(row,(string)raw);}rows.Add(row.ToString());}
            // Sorting the finished rows ordinally makes the hash independent of the order of the
            // observation list. Identical observations stay as separate rows, so duplicates still
            // change the result.
            foreach(string row in rows.OrderBy(r=>r,StringComparer.Ordinal)) Add(payload,row);
            // Hashes the UTF-8 payload and drops the dashes that BitConverter puts between bytes.
            // The result is always 64 lowercase hex characters.
            using(var sha=System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(payload.ToString()))).Replace("-","").ToLowerInvariant();}
    }
}
