/*
 * Validates and searches exhibitor evidence against a fixed vocabulary of engine-part categories
 * and five supplier roles. Almost every comparison works on the output of Normalize: lower-case
 * letter and digit words with accents removed. Alias lookup, reference keys, role regexes and
 * search terms all use that form. ValidProducts and ValidRoles turn an exhibitor row's assertions
 * into cleaned, deduplicated lists. They throw ArgumentException at the first assertion whose
 * HTTPS source, timestamp or quoted text does not back it. ProfileRoles builds role evidence from
 * free profile prose, and the Matches overloads answer searches by splitting query text into
 * category, reference and word tokens that the row must all satisfy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    /// <summary>
    /// Canonical product and supplier-role vocabularies for exhibitor search.
    /// Aliases are matched on word boundaries after deterministic normalisation
    /// and are never the stored domain value.
    /// </summary>
    public static class FairProducts
    {
        /// <summary>
        /// One product category: a canonical ID, a display label and its aliases. Only the ID is
        /// stored as a domain value; aliases exist only for matching.
        /// </summary>
        sealed class Category
        {
            public string Id, Label;
            public string[] Aliases;
            public Category(string id, string label, params string[] aliases)
            {
                Id = id; Label = label;
                // Putting the label first lets the label text itself resolve to the category.
                // Distinct ignores case, so "Pistons" and "pistons" collapse here; accented and
                // unaccented spellings are only unified later by Normalize.
                Aliases = new[] { label }.Concat(aliases).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }

        /// <summary>
        /// Accented aliases such as "pompe à eau" are compared only after Normalize, which turns
        /// them into "pompe a eau". That is why both accented and unaccented forms resolve to the
        /// same ID. Direct matches in CategoryIds come back in this declaration order.
        /// </summary>
        static readonly Category[] Vocabulary = new[]
        {
            new Category("hydraulic_pumps", "Hydraulic pumps", "hydraulic pump", "pompe hydraulique", "pompes hydrauliques"),
            new Category("water_pumps", "Water pumps", "water pump", "pompe à eau", "pompes à eau", "pompe eau", "pompes eau"),
            new Category("oil_pumps", "Oil pumps", "oil pump", "pompe à huile", "pompes à huile", "pompe huile", "pompes huile"),
            new Category("pistons", "Pistons", "piston"),
            new Category("piston_rings", "Piston rings", "piston ring", "segment de piston", "segments de piston", "segments de pistons", "piston ring sets"),
            new Category("cylinder_heads", "Cylinder heads", "cylinder head", "culasse", "culasses"),
            new Category("head_gaskets", "Cylinder-head gaskets", "head gasket", "head gaskets", "cylinder head gasket", "cylinder head gaskets", "joint de culasse", "joints de culasse"),
            new Category("injectors", "Injectors", "injector", "fuel injector", "fuel injectors", "injecteur", "injecteurs"),
            new Category("bearings", "Bearings", "bearing", "main bearing", "main bearings", "roulement", "roulements", "coussinet", "coussinets", "coussinet de palier", "coussinets de palier"),
            new Category("air_filters", "Engine air filters", "air filter", "air filters", "engine air filter", "filtre à air", "filtres à air", "filtre air", "filtres air"),
            new Category("fuel_filters", "Fuel filters", "fuel filter", "filtre à carburant", "filtres à carburant", "filtre carburant", "filtres carburant", "filtre à gasoil", "filtres à gasoil"),
            new Category("oil_filters", "Engine oil filters", "oil filter", "oil filters", "engine oil filter", "filtre à huile", "filtres à huile", "filtre huile", "filtres huile"),
            new Category("cylinder_liners", "Cylinder liners", "cylinder liner", "cylinder sleeves", "cylinder sleeve", "chemise de cylindre", "chemises de cylindre", "chemises de cylindres")
        };

        /// <summary>
        /// Membership in this array decides which roles ValidRoles and ValidateQuery accept, and
        /// its order is the output order of ProfileRoles.
        /// </summary>
        public static readonly string[] Roles = new[]
        {
            "component_manufacturer", "oe_supplier", "authorized_distributor",
            "aftermarket_manufacturer", "reseller"
        };

        /// <summary>NFKD-normalised lower-case alphanumeric words.</summary>
        public static string Normalize(string value)
        {
            var b = new StringBuilder();
            // Starting with space = true stops a leading separator from producing a leading blank.
            // Any run of non-alphanumeric characters then collapses to a single space, so "Pompe à
            // eau!!" becomes "pompe a eau".
            bool space = true;
            // A null input is treated as empty. FormKD splits accented letters into a base letter
            // plus combining marks, so the marks can be dropped one by one below.
            string text = (value ?? "").Normalize(NormalizationForm.FormKD);
            foreach (char ch in text)
            {
                // Combining marks are skipped without emitting a separator, so "é" joins its word
                // as "e" and does not split it.
                var category = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (category == UnicodeCategory.NonSpacingMark ||
                    category == UnicodeCategory.SpacingCombiningMark ||
                    category == UnicodeCategory.EnclosingMark)
                    continue;
                if (char.IsLetterOrDigit(ch))
                {
                    b.Append(char.ToLowerInvariant(ch)); space = false;
                }
                else if (!space)
                {
                    b.Append(' '); space = true;
                }
            }
            // Trim removes the single space left when the input ends in punctuation.
            return b.ToString().Trim();
        }

        internal static string ReferenceKey(string value)
        {
            // Same as Normalize but with no word breaks at all, so "12-34 567" and "1234567" both
            // give the key "1234567".
            return Normalize(value).Replace(" ", "");
        }

        /// <summary>Match the reference characters in order, but permit separator
        /// formatting differences such as `12-34567` versus `1234567`.</summary>
        internal static bool ReferenceMentioned(string reference, string evidence)
        {
            // An empty key would build a pattern of only lookarounds that matches almost anywhere,
            // so it counts as not mentioned.
            string key = ReferenceKey(reference);
            if (key.Length == 0) return false;
            // Each key character is escaped and joined with \s*, and the lookarounds stop the run
            // from sitting inside a longer alphanumeric word. Reference "12-34567" matches
            // evidence "Part 12 34567." (normalised to "part 12 34567") but not "X1234567".
            string pattern = @"(?<![\p{L}\p{Nd}])" + string.Join(@"\s*",
                key.Select(c => Regex.Escape(c.ToString())).ToArray()) +
                @"(?![\p{L}\p{Nd}])";
            // The evidence is normalised first, so hyphens, dots and slashes in it have already
            // become spaces that \s* can absorb.
            return Regex.IsMatch(Normalize(evidence), pattern, RegexOptions.CultureInvariant);
        }

        public static string Label(string categoryId)
        {
            // Unknown or null IDs fall through: the ID is returned unchanged, or "" for null.
            var category = Vocabulary.FirstOrDefault(c => c.Id == categoryId);
            return category == null ? (categoryId ?? "") : category.Label;
        }

        /// <summary>Resolve a canonical ID or an exact normalised alias (longest
        /// match first) from a proof sentence to canonical product-category IDs.</summary>
        public static List<string> CategoryIds(string value)
        {
            // Input that normalises to nothing, such as punctuation only, resolves to no category.
            string words = Normalize(value);
            if (words.Length == 0) return new List<string>();
            // Stage one compares the raw value with an ID, and the whole normalised value with a
            // whole alias. It returns every category that matches exactly, so "culasses" gives
            // only cylinder_heads.
            var direct = Vocabulary.Where(c => c.Id == value ||
                c.Aliases.Any(a => Normalize(a) == words)).Select(c => c.Id).ToList();
            if (direct.Count > 0) return direct;

            var ids = new List<string>();
            // Padding with spaces lets an alias be matched as whole words at the very start or end
            // of the text.
            string remaining = " " + words + " ";
            // Stage two scans every alias, longest first. "pompe à huile et culasse" becomes
            // "pompe a huile et culasse", claims "pompe a huile" for oil_pumps and then "culasse"
            // for cylinder_heads. The result follows alias length, not vocabulary order.
            foreach (var entry in Vocabulary.SelectMany(c => c.Aliases.Select(a =>
                        new { Category = c.Id, Alias = Normalize(a) }))
                        .OrderByDescending(a => a.Alias.Length))
            {
                // Words already claimed by a matched alias are not counted again. For
                // example, "piston ring" yields only "piston_rings", not "pistons" as well.
                if (remaining.Contains(" " + entry.Alias + " "))
                {
                    // String.Replace cannot match two occurrences that share one separating space.
                    // For example, " piston piston " becomes " | piston " after one pass, so the
                    // loop repeats until none is left. "|" can never equal a normalised word, so
                    // claimed words cannot recombine into another alias.
                    while (remaining.Contains(" " + entry.Alias + " "))
                        remaining = remaining.Replace(" " + entry.Alias + " ", " | ");
                    // A category is listed once, however many of its aliases occur.
                    if (!ids.Contains(entry.Category)) ids.Add(entry.Category);
                }
            }
            // An empty list means the text named no known category.
            return ids;
        }

        /// <summary>Split a search into terms: separated part references become
        /// “#key” tokens, the longest vocabulary aliases become “@id” tokens,
        /// and all other words stay ordinary words.</summary>
        internal static List<string> CanonicalTerms(string value)
        {
            // Maps each placeholder word to the reference key it stands for. The map is filled by
            // the regex callback below.
            var references = new Dictionary<string, string>(StringComparer.Ordinal);
            // Finds tokens joined by "-", "." or "/", optionally followed by space-separated digit
            // groups, such as "12-345" or "AB.12/7 88". They are replaced before Normalize, which
            // would otherwise split them into separate words.
            string protectedText = Regex.Replace(value ?? "",
                @"(?<![\p{L}\p{Nd}])[\p{L}\p{Nd}]+(?:[-./][\p{L}\p{Nd}]+)+(?:\s+[0-9]+)*(?![\p{L}\p{Nd}])",
                match =>
                {
                    // Separated words without any digit, such as "stop-start", are left as
                    // ordinary text.
                    if (!match.Value.Any(char.IsDigit)) return match.Value;
                    // The placeholder holds only letters and digits, so it survives Normalize as
                    // one word. The counter makes each one distinct.
                    string token = "kkreference" + references.Count
                        .ToString(CultureInfo.InvariantCulture) + "token";
                    references[token] = ReferenceKey(match.Value);
                    return " " + token + " ";
                });
            // Aliases are replaced longest first, so "engine oil filter" wins over "oil filter".
            // "Oil filter 12-345" ends up as the terms "@oil_filters" and "#12345".
            string text = " " + Normalize(protectedText) + " ";
            foreach (var entry in Vocabulary.SelectMany(c => c.Aliases.Select(a =>
                new { c.Id, Text = Normalize(a) })).OrderByDescending(a => a.Text.Length))
                text = text.Replace(" " + entry.Text + " ", " @" + entry.Id + " ");
            // Normalize strips "@" and "#", so a term starting with either can only come from an
            // alias or reference replacement, never from typed words.
            return text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => references.ContainsKey(t) ? "#" + references[t] : t)
                .ToList();
        }

        /// <summary>All digit-bearing joins of contiguous ordinary terms around
        /// a position, up to 128 characters, so a reference typed with spaces
        /// can match a stored reference key.</summary>
        internal static List<string> ReferenceKeysForTerm(List<string> terms, int position)
        {
            // Every start index from position leftwards and every end index from position
            // rightwards builds one join. The walk stops at the first "@" or "#" term, and at once
            // if the term at position is one. Terms are never empty after the split, so [0] cannot
            // fail; position must be a valid index.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            for (int start = position; start >= 0 &&
                terms[start][0] != '@' && terms[start][0] != '#'; start--)
            for (int end = position; end < terms.Count &&
                terms[end][0] != '@' && terms[end][0] != '#'; end++)
            {
                // For terms ["ab","12","345"] at position 0, this yields "ab", "ab12" and
                // "ab12345", and the digit test drops "ab". A stored reference "AB-12345" (key
                // "ab12345") can then be found from "ab 12 345".
                string phrase = string.Join("", terms.Skip(start).Take(end - start + 1).ToArray());
                if (phrase.Length <= 128 && phrase.Any(char.IsDigit)) keys.Add(phrase);
            }
            return keys.ToList();
        }

        /// <summary>Autocomplete words independent of imported exhibitor data.</summary>
        public static List<string> Suggestions(string value)
        {
            // Prefixes longer than 128 normalised characters return nothing at once.
            string term = Normalize(value);
            if (term.Length > 128) return new List<string>();
            // An empty prefix selects every alias. Otherwise an alias is kept when its normalised
            // form starts with the normalised prefix, but it is returned in its stored spelling,
            // accents included.
            var all = Vocabulary.SelectMany(c => c.Aliases).Where(a => term.Length == 0 ||
                Normalize(a).StartsWith(term, StringComparison.Ordinal)).Distinct(StringComparer.OrdinalIgnoreCase);
            // Only non-empty prefixes are capped at 20 suggestions; the empty prefix returns the
            // full alias list.
            return (term.Length == 0 ? all : all.Take(20)).ToList();
        }

        public static bool ValidScope(string scope)
        {
            // These two strings are the only evidence scopes that ValidateProof, ValidateQuery and
            // the search filters accept.
            return scope == "fair_directory" || scope == "company_website";
        }

        static string Clean(string value, int max, string field)
        {
            // Null becomes empty and surrounding whitespace is removed before the length limit is
            // applied.
            value = (value ?? "").Trim();
            // Any NUL character is rejected whatever the length. The message names the field so
            // the caller can tell which value failed.
            if (value.Length > max || value.IndexOf('\0') >= 0)
                throw new ArgumentException(field + " is too long or contains invalid text.");
            return value;
        }

        static bool SameHost(string host, string websiteHost)
        {
            if (websiteHost.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                websiteHost = websiteHost.Substring(4);
            if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                host = host.Substring(4);
            // The "." prefix admits real subdomains ("shop.example.com" under "example.com") but
            // not lookalikes that merely end with the same letters ("badexample.com").
            return host.Equals(websiteHost, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + websiteHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A “company website” proof may be the exhibitor’s
        /// published site or any of its own HTTPS pages. Subdomains count,
        /// a lookalike suffix does not, and it may never be a
        /// userinfo-shaped host spoof.</summary>
        internal static bool WebsiteEvidenceHost(string url, string website)
        {
            Uri source, web;
            // The evidence URL must be absolute HTTPS with no user-info part. The published
            // website may be HTTP or HTTPS. Hosts are compared through DnsSafeHost, which is the
            // host without credentials or port.
            return Uri.TryCreate(url, UriKind.Absolute, out source) &&
                source.Scheme == "https" && source.UserInfo.Length == 0 &&
                Uri.TryCreate(website, UriKind.Absolute, out web) &&
                (web.Scheme == "http" || web.Scheme == "https") &&
                web.UserInfo.Length == 0 &&
                SameHost(source.DnsSafeHost, web.DnsSafeHost);
        }

        /// <summary>
        /// Callers pass values already run through Clean, so none are null here. Checks run in a
        /// fixed order: scope, then source URL, then quote and timestamp, then the host that the
        /// scope requires.
        /// </summary>
        static void ValidateProof(FairExhibitor row, string scope, string url,
            string proof, string verified)
        {
            if (!ValidScope(scope))
                throw new ArgumentException("Unknown product or supplier evidence scope.");
            // The timestamp must state its zone: either a trailing "Z", or an offset such as
            // "+02:00", where the sign sits six characters from the end and the colon three from
            // the end.
            bool zoneShown = verified.EndsWith("Z", StringComparison.OrdinalIgnoreCase) ||
                (verified.Length >= 6 && (verified[verified.Length - 6] == '+' || verified[verified.Length - 6] == '-') &&
                 verified[verified.Length - 3] == ':');
            Uri source, webSource;
            DateTimeOffset when;
            if (!Uri.TryCreate(url, UriKind.Absolute, out source) || source.Scheme != "https" ||
                source.UserInfo.Length > 0 || source.Host.Length == 0)
                throw new ArgumentException("Product and supplier evidence need an original HTTPS source URL.");
            // "T" at index 10 and at least 20 characters require a yyyy-MM-ddTHH:mm:ss shape. The
            // parsed instant, converted to UTC, must not lie after the current UTC time.
            if (proof.Length == 0 || verified.Length < 20 || verified.IndexOf('T') != 10 || !zoneShown ||
                !DateTimeOffset.TryParse(verified, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out when) ||
                when.UtcDateTime > DateTime.UtcNow)
                throw new ArgumentException("Product and supplier evidence need supporting text and an explicit non-future verification timestamp.");
            // Website evidence may come from the exhibitor's site or its subdomains. Directory
            // evidence must share its host exactly, ignoring case, with the row's ProfileUrl or
            // SourceUrl, with no subdomain allowance.
            if (scope == "company_website")
            {
                if (!WebsiteEvidenceHost(url, row.Website))
                    throw new ArgumentException("Company website evidence must belong to the exhibitor's published website host.");
            }
            else if (!(Uri.TryCreate(row.ProfileUrl, UriKind.Absolute, out webSource) &&
                       source.DnsSafeHost.Equals(webSource.DnsSafeHost, StringComparison.OrdinalIgnoreCase)) &&
                     !(Uri.TryCreate(row.SourceUrl, UriKind.Absolute, out webSource) &&
                       source.DnsSafeHost.Equals(webSource.DnsSafeHost, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("Official fair product evidence must retain its official directory source host.");
            }
        }

        /// <summary>
        /// With no company name, only the first-person subjects in the pattern below can carry a
        /// role.
        /// </summary>
        public static bool RoleSupported(string role, string evidenceText) { return RoleSupported(role, evidenceText, ""); }

        /// <summary>
        /// With no website, no host-derived short name is added to the subjects.
        /// </summary>
        public static bool RoleSupported(string role, string evidenceText, string companyName) { return RoleSupported(role, evidenceText, companyName, ""); }

        public static bool RoleSupported(string role, string evidenceText, string companyName, string publishedWebsite)
        {
            // A negated or conditional role statement (e.g.
            // “we are not a manufacturer”, or “we may manufacture”)
            // is not a self-assertion.
            string proof = Normalize(evidenceText);
            // Applies to the whole text, whatever role is asked. Any negation within 35 characters
            // before a role word rejects every role, so "we are not a manufacturer" fails even a
            // reseller test.
            if (Regex.IsMatch(proof, @"\b(not|never|no longer|ne pas|pas un|pas de|non)\b.{0,35}\b(manufactur\w*|supplier|suppl\w*|authori\w*|distribut\w*|fabric\w*|fourniss\w*|revend\w*)\b"))
                return false;
            // Conditional or aspirational wording within 45 characters before a role word is also
            // rejected, as in "we plan to become a supplier".
            if (Regex.IsMatch(proof, @"\b(may|might|would|could|wish|hope|seeking|aim|plan|planning)\b.{0,45}\b(manufactur\w*|supplier|supply|distribut\w*)\b"))
                return false;
            var names = new HashSet<string>(StringComparer.Ordinal);
            string subject = Normalize(companyName);
            // One-character names are skipped, since a single letter would match almost any
            // sentence.
            if (subject.Length > 1) names.Add(subject);
            // Trading legal-form suffixes are not part of the name in prose.
            string core = null;
            string[] words = subject.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] suffixes = { "gmbh", "srl", "ltd", "limited", "inc", "incorporated", "ag", "sa", "sas", "spa", "llc", "corp", "corporation" };
            // The first legal-form word found ends the core name. "Example Pumps GmbH" adds both
            // "example pumps gmbh" and "example pumps". A suffix as the first word yields no core.
            int suffix = Array.FindIndex(words, w => suffixes.Contains(w));
            if (suffix > 0) { core = string.Join(" ", words.Take(suffix).ToArray()); if (core.Length > 1) names.Add(core); }
            // The published web host names the company even when the site
            // uses only the leading words of the registered name instead of
            // the full legal name.
            Uri web;
            if (Uri.TryCreate(publishedWebsite, UriKind.Absolute, out web))
            {
                // The registrable label is the second-to-last one, or the third-to-last under a
                // listed two-part country suffix. For labels www, example, co, uk the chosen label
                // is "example". A single-label host gives index -1 and an empty key.
                string[] labels = web.DnsSafeHost.Split('.');
                string[] significant = (core ?? subject).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var publicSuffixes = new HashSet<string>(("co.uk com.au co.nz com.br co.jp co.in co.za com.cn com.tr com.mx co.id com.ar co.kr co.il co.ke com.sg com.hk").Split(' '), StringComparer.Ordinal);
                int host = labels.Length - 2;
                if (labels.Length >= 3 && publicSuffixes.Contains(labels[labels.Length - 2] + "." + labels[labels.Length - 1])) host--;
                string registered = host >= 0 ? ReferenceKey(labels[host]) : "";
                // The one-, two- and three-word prefixes of the core name, or of the full name if
                // there is no core, are tried. A prefix whose joined key equals the host label is
                // accepted as a name. Both the spaced and joined forms are added, since the site
                // may be cited either way. The three-character minimum stops short keys from
                // matching.
                for (int take = 1; take <= System.Math.Min(3, significant.Length); take++)
                {
                    string variant = string.Join(" ", significant.Take(take).ToArray()), key = ReferenceKey(variant);
                    if (key.Length >= 3 && registered == key) { names.Add(variant); names.Add(key); }
                }
            }
            // All patterns below are tested on the normalised text. That is why they are lower
            // case and unaccented ("societe", "premiere", "agree", "pieces"). Every role must
            // follow one of these subjects plus whitespace.
            string subject_pattern = @"\b(?:we|our company|our business|nous|notre entreprise|notre societe" +
                string.Concat(names.Select(n => "|" + Regex.Escape(n)).ToArray()) + @")\s+";
            // An article ("Our company is A manufacturer") must not hide the
            // company's own role from the test.
            string verb = @"(?:are|is|sommes|est)\s+(?:(?:a|an|the|un|une)\s+)?";
            // Matches a subject followed by a manufacturing verb ("example pumps manufactures") or
            // by a form of be plus manufacturer ("we are an independent manufacturer").
            bool makes = Regex.IsMatch(proof, subject_pattern +
                @"(?:(?:manufacture|manufactures|manufacturing|fabrique|fabriquons|fabriquent)\b|" +
                verb + @"(?:(?:component|parts|independent|aftermarket)\s+)*(?:manufacturer|manufacturers|fabricant|fabricants)\b)");
            // A component-manufacturer claim needs only the manufacturing statement itself.
            if (role == "component_manufacturer") return makes;
            // OE support takes one of three forms: an explicit OE-supplier noun after be,
            // supplying within 100 characters of an original-equipment phrase, or the French
            // "fournissons … en/pour la premiere monte".
            if (role == "oe_supplier")
                return Regex.IsMatch(proof, subject_pattern +
                    verb + @"(?:original equipment suppliers?|oe suppliers?|fournisseurs?\s+(?:de\s+)?premiere monte)\b") ||
                    Regex.IsMatch(proof, subject_pattern +
                    @"(?:supply|supplies|supplying)\b.{0,100}\b(?:as (?:an?|the) original equipment supplier|to original equipment manufacturers?)\b") ||
                    Regex.IsMatch(proof, subject_pattern + @"fournissons\b.{0,80}\b(?:en|pour la) premiere monte\b");
            // Only "authorised/authorized/official distributor or dealer" or the French
            // equivalents count. A plain "distributor" is not enough here.
            if (role == "authorized_distributor")
                return Regex.IsMatch(proof, subject_pattern + verb +
                    @"(?:(?:authori[sz]ed|official)\s+(?:distributor|dealer)|(?:distributeur|concessionnaire)\s+(?:agree|officiel))\b");
            // The per-clause path splits the raw text on sentence punctuation before normalising,
            // because Normalize erases that punctuation. This keeps the 60-character window from
            // joining a manufacturing verb in one sentence to "aftermarket parts" in the next.
            if (role == "aftermarket_manufacturer")
                return Regex.IsMatch(proof, subject_pattern + verb +
                    @"(?:independent\s+)?(?:aftermarket|replacement parts) manufacturers?\b") ||
                    (evidenceText ?? "").Split(new[] { '.', ';', '!', '?', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(Normalize)
                        .Any(clause => Regex.IsMatch(clause, subject_pattern +
                            @"(?:manufacture|manufactures|manufacturing)\b.{0,60}\b(?:aftermarket|replacement)\s+(?:parts|components|pumps|filters|products|bearings|pistons|cylinder)\b|" +
                            subject_pattern +
                            @"(?:fabrique|fabriquons)\b.{0,60}\bpieces de rechange\b"));
            // Reselling verbs or reseller and distributor nouns count. So a plain distributor
            // statement supports reseller but not authorized_distributor.
            if (role == "reseller")
                return Regex.IsMatch(proof, subject_pattern +
                    @"(?:resell|resells|reselling|distribute|distributes|revendons|distribuons)\b|" +
                    subject_pattern + verb +
                    @"(?:reseller|resellers|revendeur|revendeurs|distributor|distributeur)\b");
            // Any role name outside the five known ones is never supported.
            return false;
        }

        // ------------------------------------------------- profile extraction --
        // Most fair directories carry no structured roles at all: their only
        // facts are sentences on the company's own profile page. This
        // extraction is deliberately conservative:
        //   * only sentences carrying the exhibitor's own name, or a clear
        //     first-person subject when the profile talks only about itself;
        //   * negated, conditional or aspirational sentences are rejected;
        //   * the first sentence stating a role is recorded once per role, and
        //     an authorized distributor is never also a generic reseller.
        const string ProfileGap = @"(?:\s+(?:co|ltd|limited|inc|corp|group|is|are|was|were|also|only|mainly|mostly|primarily|chiefly|principally|now|currently|still|independently|specially|specifically|professionally|exclusively|directly|always|largely|have|has|had|been|can|do|does))*";
        /// <summary>
        /// ProfileGap allows legal-form words, forms of be and have, and adverbs between subject
        /// and verb. ProfileFiller is one lower-case word plus a space, but never a preposition,
        /// pronoun or customer word. So "we are a leading chinese manufacturer" passes through "a",
        /// "leading" and "chinese", while "we are a supplier for manufacturers" stops at "for".
        /// </summary>
        const string ProfileFiller = @"(?:(?!(?:for|of|from|with|to|by|and|or|our|their|its|his|her|whose|which|that|who|customers?|clients?|partners?|users?|buyers?|supplying|serving|selling|providing|helping|working|cooperating|buying|purchasing|representing|looking|seeking|serve|serves|sell|sells)\b)[a-z0-9]+\s+)";
        /// <summary>
        /// One character that does not begin a third-party word. Repeated in {0,100} windows, it
        /// keeps the span between subject and object from introducing another party, as in
        /// "supplies parts of a partner to oems".
        /// </summary>
        const string ProfileNotThirdParty = @"(?:(?!\b(?:which|who|whose|that|of|for|from|with|agents?|distributors?|dealers?|customers?|clients?|partners?)\b).)";
        // A role-carrying profile sentence must be ABOUT the exhibitor itself:
        // its full normalised name, the name without a legal-form suffix, the
        // first two words of a longer name, or a first-person / “the company”
        // subject.
        static string ProfileSubject(string companyName, bool allowIt)
        {
            // Unlike RoleSupported, names here must exceed three characters, and a leading suffix
            // word leaves the whole name as the core. "Example Auto Parts Co Ltd" gives "example
            // auto parts co ltd", "example auto parts" and "example auto".
            var names = new List<string>();
            var subject = Normalize(companyName);
            var words = subject.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var suffixes = new[] { "co", "ltd", "limited", "inc", "incorporated", "gmbh", "srl", "sa",
                "sas", "spa", "llc", "corp", "corporation", "company", "group", "s", "ag", "bv", "plc", "pvt", "pte" };
            int cut = Array.FindIndex(words, w => suffixes.Contains(w));
            string core = string.Join(" ", (cut > 0 ? words.Take(cut) : words).ToArray());
            if (subject.Length > 3) names.Add(subject);
            if (core.Length > 3) names.Add(core);
            var coreWords = core.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (coreWords.Length >= 3) names.Add(coreWords[0] + " " + coreWords[1]);
            // Names are ordered longest first so the alternation prefers the fullest name. The
            // group ends without trailing whitespace, so callers append their own gap or verb.
            return @"\b(?:we|our (?:company|factory|firm|group|business|team|corporation|enterprise)|the (?:company|factory|firm|group|enterprise)|this (?:company|factory|enterprise)" +
                (allowIt ? "|it" : "") + string.Concat(names.Distinct().OrderByDescending(n => n.Length).Select(n => "|" + Regex.Escape(n)).ToArray()) + ")";
        }

        // A sentence naming another company as the thing being distributed,
        // represented or authorised is that other company's proof, never this
        // exhibitor's.
        static bool ProfileMentionsThirdParty(string text)
        {
            // Detects phrases such as "sole agent of", "distributors for" or "representing". When
            // one is present, "it" is not accepted as the exhibitor subject.
            return Regex.IsMatch(Normalize(text), @"\b(?:sole |exclusive |general )?(?:agents?|distributors?|dealers?|representatives?) (?:of|for)\b|\brepresent(?:s|ing)?\b");
        }

        // The roles a single self-describing sentence states.
        static HashSet<string> ProfileRoleKinds(string sentence, string companyName, bool allowIt)
        {
            // May return several kinds, including the internal "reseller_generic", which is never
            // a stored role.
            var kinds = new HashSet<string>(StringComparer.Ordinal);
            string s = Normalize(sentence);
            // Empty sentences and sentences over 2000 normalised characters state nothing.
            if (s.Length == 0 || s.Length > 2000) return kinds;
            // A negated, conditional or aspirational role statement says
            // nothing positive about the company. A “no” followed by a number
            // is not a negation.
            if (Regex.IsMatch(s, @"\b(?:not|never|no longer|non|no(?!\s+\d)|don t|doesn t|didn t|cannot|can t|won t|isn t|aren t|without)\b.{0,35}\b(?:manufactur\w*|suppl\w*|authori\w*|distribut\w*|deal\w*|sell\w*|produc\w*|factory|factories|agent\w*|trad\w*|export\w*)\b"))
                return kinds;
            // Unlike the negation test, any of these words anywhere in the sentence rejects it,
            // even far from a role word.
            if (Regex.IsMatch(s, @"\b(?:may|might|would|could|wish|hope|seeking|seek|looking for|wanted|welcome|aim|plan|planning|recruit\w*)\b")) return kinds;
            string named = ProfileSubject(companyName, allowIt);
            const string gap = ProfileGap, filler = ProfileFiller;
            // A subject, optional gap words, then is, are or was, as in "the company is".
            const string isGap = ProfileGap + @"\s+(?:is|are|was)\s+";
            const string notThirdParty = ProfileNotThirdParty;
            // Nouns that make a manufacturing claim when they follow the subject and up to six
            // filler words.
            const string make = @"(?:manufacturers?|makers?|factory|factories|producers?|manufacturing (?:company|enterprise|base|plant))\b";
            // Requires a specialisation verb tied to production within four words, as in
            // "specializes in the production of pistons".
            const string specialize = @"(?:specializ[a-z]*|specialis[a-z]*|engaged|focus[a-z]*|dedicated)\s+(?:in|on|to)\s+(?:the\s+)?(?:[a-z0-9]+\s+){0,4}?(?:production[a-z]*|producing|manufactur[a-z]*)\b";
            // “… is an authorised distributor …” and a leading “As an official
            // dealer …, we …” are explicit authorised roles.
            if (Regex.IsMatch(s, named + isGap + filler + @"{0,6}(?:authori[sz]ed|official|appointed|designated|licensed)\s+" + filler + @"{0,3}(?:distributors?|dealers?|agents?|resellers?|service (?:stations?|centers?|centres?|dealers?|providers?|partners?))\b") ||
                Regex.IsMatch(s, @"^as (?:an?|the)\s+" + filler + @"{0,4}(?:authori[sz]ed|official|appointed)\s+" + filler + @"{0,3}(?:distributor|dealer|agent|service [a-z]+)\b.{0,120}\b(?:we|our company)\b"))
                kinds.Add("authorized_distributor");
            // OE support needs "oem/oe/original equipment/supporting supplier of/for/to", or
            // supplying to OEMs or main engine plants with no third party in between.
            if (Regex.IsMatch(s, named + isGap + filler + @"{0,6}(?:oem|oe|original equipment|supporting)\s+(?:parts\s+)?(?:suppliers?|manufacturers?|partners?|enterprises?)\s+(?:of|for|to)\b") ||
                Regex.IsMatch(s, named + gap + @"\s+(?:supply|supplies|supplying|provide|provides|providing)\b" + notThirdParty + @"{0,100}\b(?:to|for)\s+(?:oems?|original equipment manufacturers?|(?:main|host) (?:engine )?(?:plants?|factories|manufacturers?))\b"))
                kinds.Add("oe_supplier");
            // Manufacturer forms include "the company is a manufacturer", "we produce", "the
            // company specializes in producing", "… and is a manufacturer", "our own production
            // plants" (no subject needed) and "we own two factories". A leading "As a … enterprise
            // specializing in production" also counts when the exhibitor is named later.
            if (Regex.IsMatch(s, named + isGap + filler + @"{0,6}" + make) ||
                Regex.IsMatch(s, named + gap + @"\s+(?:manufacture|manufactures|produce|produces|fabricate|fabricates)\b") ||
                Regex.IsMatch(s, named + gap + @"\s+" + specialize) ||
                Regex.IsMatch(s, named + @"\s" + notThirdParty + @"{0,100}?\band\s+(?:is|are)\s+" + filler + @"{0,6}" + make) ||
                Regex.IsMatch(s, named + isGap + filler + @"{0,5}(?:enterprise|company|manufacturer|factory|firm)\s+" + specialize) ||
                (Regex.IsMatch(s, @"^as (?:an?|the)\s+" + filler + @"{0,5}(?:enterprise|company|manufacturer|factory|firm)\s+" + specialize) &&
                 Regex.IsMatch(s, @"\b(?:production[a-z]*|producing|manufactur[a-z]*)\b.{0,200}" + named + @"\b")) ||
                Regex.IsMatch(s, @"\bour own (?:manufacturing|production) (?:facilit[a-z]*|plants?|factor[a-z]*|base|lines?|workshops?)\b") ||
                Regex.IsMatch(s, named + gap + @"\s+(?:own|owns)\s+(?:[a-z0-9]+\s+){0,3}(?:factory|factories|production lines?|manufacturing (?:plants?|facilit[a-z]*|base))\b"))
            {
                // Aftermarket is only ever added together with component_manufacturer, and only
                // when the sentence mentions aftermarket or replacement anywhere.
                kinds.Add("component_manufacturer");
                if (Regex.IsMatch(s, @"\b(?:aftermarket|after market|replacement)\b"))
                    kinds.Add("aftermarket_manufacturer");
            }
            // Generic supplying roles only count when the thing traded is a
            // component or parts.
            bool partsContext = Regex.IsMatch(s, @"\b(?:parts?|components?|spares?|engines?|filters?|turbo[a-z]*|injectors?|pumps?|accessories|assembl[a-z]*|bearings?|pistons?|gaskets?|seals?|liners?|sensors?)\b");
            // Explicit selling, trading or distributor wording gives a full reseller. The weaker
            // "reseller_generic" is only set when that test fails and the sentence is about parts.
            if (Regex.IsMatch(s, named + gap + @"\s+(?:sell|sells|selling|resell|resells|reselling|wholesales?|wholesaling|distribute|distributes|distributing|deal|deals|dealing|trade|trades|trading)\b") ||
                Regex.IsMatch(s, named + isGap + filler + @"{0,6}(?:trading (?:company|firm|enterprise)|traders?|wholesalers?|distributors?|dealers?|resellers?|agents?|stockists?|retailers?)\b"))
                kinds.Add("reseller");
            else if (partsContext && (Regex.IsMatch(s, named + gap + @"\s+(?:engaged in|specializ[a-z]* in|specialis[a-z]* in|focus[a-z]* on|supply|supplies|supplying|provide|provides|providing|offer|offers|offering|export|exports|exporting)\b") ||
                                      Regex.IsMatch(s, named + isGap + filler + @"{0,6}(?:suppliers?|providers?|exporters?)\b")))
                kinds.Add("reseller_generic");
            // An authorised distributor is never also reported as a plain reseller from the same
            // sentence.
            if (kinds.Contains("authorized_distributor"))
            {
                kinds.Remove("reseller");
                kinds.Remove("reseller_generic");
            }
            return kinds;
        }

        public static bool ProfileRoleSupported(string role, string sentence, string companyName)
        {
            // The third-party test runs on the same single sentence, so "it" is allowed unless
            // that sentence names another party's agency.
            var kinds = ProfileRoleKinds(sentence, companyName, !ProfileMentionsThirdParty(sentence));
            // When asked for "reseller", a generic supplier statement is accepted directly.
            // ProfileRoles instead applies the stricter promotion rule.
            return kinds.Contains(role) || (role == "reseller" && kinds.Contains("reseller_generic"));
        }

        /// <summary>Extract the exhibitor's own role evidence from its fair
        /// profile text. A generic supplier statement only becomes “Reseller”
        /// when no manufacturing or OE role was found.
        /// Returns an empty list when the profile states none of the allowed
        /// roles; callers must not invent roles otherwise.</summary>
        public static List<FairSupplierRoleEvidence> ProfileRoles(string profileText,
            string companyName, string evidenceUrl, string verifiedUtc)
        {
            // Maps each kind to the first sentence that stated it. Later sentences never replace
            // an earlier one.
            var found = new Dictionary<string, string>(StringComparer.Ordinal);
            // Computed once over the whole profile. Any third-party phrase anywhere removes "it"
            // as a subject from every sentence.
            bool allowIt = !ProfileMentionsThirdParty(profileText);
            // Splits after ; ! ? and their full-width forms, and at line breaks. It also splits
            // after a period followed by whitespace and an upper-case, digit or non-cased letter,
            // unless the period ends an abbreviation such as Co, Ltd, Inc, No or Dr. So "Example
            // Co. Ltd. is a manufacturer." stays one sentence.
            foreach (var raw in Regex.Split(profileText ?? "",
                @"(?<=[;!?。；！？])\s*" + @"|" +
                @"(?<=(?<!\b(?:[Cc][Oo]|[Ll][Tt][Dd]|[Ii][Nn][Cc]|[Nn][Oo]|[Cc][Oo][Rr][Pp]|[Mm][Ff][Gg]|[Ee][Tt][Cc]|[Ss][Tt]|[Mm][Rr]|[Dd][Rr]))\.)\s+(?=[A-Z0-9\p{Lo}])|" +
                @"[\r\n]+"))
            {
                var sentence = raw.Trim();
                // Fragments under eight characters are too short to carry a subject and a role.
                if (sentence.Length < 8) continue;
                // Stored quotes are capped at 600 characters, well inside the 8000-character
                // evidence limit of ValidRoles.
                if (sentence.Length > 600) sentence = sentence.Substring(0, 600);
                foreach (var kind in ProfileRoleKinds(sentence, companyName, allowIt))
                    if (!found.ContainsKey(kind)) found[kind] = sentence;
                // Six is every kind ProfileRoleKinds can produce, so nothing more can be found
                // after that.
                if (found.Count >= 6) break;
            }
            // A generic supplier sentence becomes Reseller only when no explicit reseller,
            // manufacturing, aftermarket or OE statement was found. It then reuses the generic
            // sentence as its quote.
            if (!found.ContainsKey("reseller") && found.ContainsKey("reseller_generic") &&
                !found.ContainsKey("component_manufacturer") && !found.ContainsKey("oe_supplier") &&
                !found.ContainsKey("aftermarket_manufacturer"))
                found["reseller"] = found["reseller_generic"];
            found.Remove("reseller_generic");
            // Output follows the order of Roles. Every record has scope fair_directory, the scope
            // for which ValidRoles also accepts ProfileRoleSupported as proof. Null URL or
            // timestamp becomes "".
            return Roles.Where(found.ContainsKey).Select(r => new FairSupplierRoleEvidence {
                Role = r, Scope = "fair_directory", EvidenceUrl = evidenceUrl ?? "",
                EvidenceText = found[r], VerifiedUtc = verifiedUtc ?? "" }).ToList();
        }

        public static List<FairProductEvidence> ValidProducts(FairExhibitor row)
        {
            if (row == null) throw new ArgumentNullException("row");
            // The 200 cap is checked on the supplied assertions before any directory categories
            // are added.
            if (row.Products != null && row.Products.Count > 200)
                throw new ArgumentException("At most 200 product assertions are allowed per exhibitor.");
            // Works on a new list, so the category rows added below do not change row.Products.
            var products = new List<FairProductEvidence>(row.Products ?? new List<FairProductEvidence>());

            // Published directory taxonomy is category-level public data, but
            // it is a formal evidence row: its source URL, quote and timestamp
            // remain visible in Product evidence.
            foreach (var category in (row.Categories ?? "").Split(new[] { ';', '|', '\r', '\n' },
                         StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
                         .Where(s => s.Length > 0 && s.IndexOf('\0') < 0)
                         .OrderByDescending(s => CategoryIds(s).Count > 0))
            {
                if (products.Count >= 200) break;
                var ids = CategoryIds(category);
                // An unrecognised entry is still kept once with an empty category ID, as a
                // free-text product label.
                if (ids.Count == 0) ids.Add("");
                foreach (var id in ids)
                {
                    if (products.Count >= 200) break;
                    var displayed = category;
                    var proof = category;
                    // Entries over 1000 characters would exceed the Product limit in Clean. A
                    // recognised one is shown by its label instead, with a quote window starting
                    // 60 characters before the first alias found. An alias at offset 500 gives a
                    // window from 440, at most 1000 characters long. Unrecognised long entries are
                    // skipped.
                    if (category.Length > 1000)
                    {
                        if (id.Length == 0) continue;
                        displayed = Label(id);
                        string normalized = Normalize(category);
                        Category matched = Vocabulary.First(c => c.Id == id);
                        string alias = matched.Aliases.Select(Normalize)
                            .First(a => (" " + normalized + " ").Contains(" " + a + " "));
                        int aliasStart = normalized.IndexOf(alias, StringComparison.Ordinal);
                        int start = Math.Max(0, aliasStart - 60);
                        proof = normalized.Substring(start, Math.Min(1000, normalized.Length - start));
                    }
                    string verified = row.VerifiedUtc ?? "";
                    DateTime verifiedWhen;
                    // Parsable timestamps are rewritten as UTC yyyy-MM-ddTHH:mm:ssZ, with
                    // zone-less values taken as UTC, so they meet ValidateProof's shape and zone
                    // checks. Unparsable text is passed on unchanged and rejected there.
                    if (DateTime.TryParse(verified, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out verifiedWhen))
                        verified = verifiedWhen.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                    // The quote contains the category text itself, so the later checks find the
                    // category alias and the product label in it. For long entries the shown label
                    // is an alias of the matched category.
                    products.Add(new FairProductEvidence {
                        CategoryId = id, Product = displayed,
                        Scope = "fair_directory", EvidenceUrl = row.ProfileUrl,
                        EvidenceText = "Official directory product category: " + proof,
                        VerifiedUtc = verified });
                }
            }

            // Keyed by ProductKey, so duplicate assertions collapse and the last one with a given
            // key is kept.
            var valid = new Dictionary<string, FairProductEvidence>(StringComparer.Ordinal);
            foreach (var p in products)
            {
                // A null entry rejects the whole row rather than being skipped.
                if (p == null) throw new ArgumentException("A product assertion is empty.");
                var clean = new FairProductEvidence {
                    CategoryId = Clean(p.CategoryId, 80, "Category"),
                    Product = Clean(p.Product, 1000, "Product"),
                    PartReference = Clean(p.PartReference, 128, "Part reference"),
                    Scope = Clean(p.Scope, 32, "Scope"),
                    EvidenceUrl = Clean(p.EvidenceUrl, 4096, "Evidence URL"),
                    EvidenceText = Clean(p.EvidenceText, 8000, "Evidence text"),
                    VerifiedUtc = Clean(p.VerifiedUtc, 64, "Verification time") };
                // An empty category ID is allowed: the assertion is then about a product label or
                // part reference alone.
                if (clean.CategoryId.Length > 0 &&
                    !Vocabulary.Any(c => c.Id == clean.CategoryId))
                    throw new ArgumentException("Unknown product category ID.");
                if (clean.Product.Length == 0 && clean.PartReference.Length == 0)
                    throw new ArgumentException("A product assertion needs a product label or part reference.");
                // Throws before any content checks if the scope, source URL, host or timestamp is
                // unacceptable.
                ValidateProof(row, clean.Scope, clean.EvidenceUrl, clean.EvidenceText, clean.VerifiedUtc);
                // A category assertion must be supported by the reviewed quote
                // too.
                if (clean.CategoryId.Length > 0 &&
                    !CategoryIds(clean.EvidenceText).Contains(clean.CategoryId))
                    throw new ArgumentException("The evidence text does not support the asserted product category.");
                // The canonical part number is prominent and must be a verbatim
                // reference in its source proof, not a cosmetic ID that nothing
                // in the evidence can be traced to.
                if (clean.PartReference.Length > 0 &&
                    !ReferenceMentioned(clean.PartReference, clean.EvidenceText))
                    throw new ArgumentException("The asserted part reference is absent from the source evidence.");
                // The product label is present in the proof, or it is an alias
                // of a canonical category that the proof names.
                var proofCategories = CategoryIds(clean.EvidenceText);
                // A whole-word phrase test on normalised text: "oil pump" is present in "we make
                // oil pumps" only as part of "oil pumps", so this alone fails for it.
                bool productPresent = (" " + Normalize(clean.EvidenceText) + " ").Contains(
                    " " + Normalize(clean.Product) + " ");
                // The fallback accepts a label that is any alias of a category the quote names.
                // Product "pompes à huile" with quote "we sell oil pumps" passes because both
                // resolve to oil_pumps.
                bool parentLabel = Vocabulary.Any(c => proofCategories.Contains(c.Id) &&
                    c.Aliases.Any(a => Normalize(a) == Normalize(clean.Product)));
                if (clean.Product.Length > 0 && !productPresent && !parentLabel)
                    throw new ArgumentException("The product label is absent from or contradicts the source evidence.");
                valid[ProductKey(clean)] = clean;
            }
            if (valid.Count > 200)
                throw new ArgumentException("At most 200 product assertions are allowed per exhibitor.");
            return valid.Values.ToList();
        }

        /// <summary>
        /// Unlike ValidProducts, no rows are derived from the directory; only the supplied role
        /// assertions are checked.
        /// </summary>
        public static List<FairSupplierRoleEvidence> ValidRoles(FairExhibitor row)
        {
            if (row == null) throw new ArgumentNullException("row");
            // At most 30 role assertions are accepted per exhibitor, checked before any cleaning.
            if (row.SupplierRoles != null && row.SupplierRoles.Count > 30)
                throw new ArgumentException("At most 30 supplier role assertions are allowed per exhibitor.");
            var valid = new Dictionary<string, FairSupplierRoleEvidence>(StringComparer.Ordinal);
            foreach (var r in row.SupplierRoles ?? new List<FairSupplierRoleEvidence>())
            {
                if (r == null) throw new ArgumentException("A supplier role assertion is empty.");
                var clean = new FairSupplierRoleEvidence {
                    Role = Clean(r.Role, 80, "Supplier role"),
                    Scope = Clean(r.Scope, 32, "Scope"),
                    EvidenceUrl = Clean(r.EvidenceUrl, 4096, "Evidence URL"),
                    EvidenceText = Clean(r.EvidenceText, 8000, "Evidence text"),
                    VerifiedUtc = Clean(r.VerifiedUtc, 64, "Verification time") };
                // Role names are matched exactly, so case or spelling variants are rejected.
                if (!Roles.Contains(clean.Role)) throw new ArgumentException("Unknown supplier role.");
                ValidateProof(row, clean.Scope, clean.EvidenceUrl, clean.EvidenceText, clean.VerifiedUtc);
                // The proof must actually state this role about this exhibitor:
                // a mere OEM fair label or a third-party role statement is not
                // support for an asserted role.
                if (!RoleSupported(clean.Role, clean.EvidenceText, row.Name, row.Website) &&
                    !(clean.Scope == "fair_directory" &&
                      ProfileRoleSupported(clean.Role, clean.EvidenceText, row.Name)))
                    throw new ArgumentException("Supplier role evidence does not explicitly support the exhibitor's asserted role. An OEM label or a third-party role statement is insufficient.");
                // The same role from the same scope and URL collapses to one record, keeping the
                // last.
                valid[RoleKey(clean)] = clean;
            }
            return valid.Values.ToList();
        }

        /// <summary>
        /// The product label and part reference enter the key in normalised form, so "12-345" and
        /// "12345" from the same source are one assertion.
        /// </summary>
        internal static string ProductKey(FairProductEvidence p) { return p.Scope + "\n" + p.CategoryId + "\n" + Normalize(p.Product) + "\n" + ReferenceKey(p.PartReference) + "\n" + p.EvidenceUrl; }
        /// <summary>
        /// The quote and timestamp are not part of the key, so two quotes from one URL count as one
        /// role record.
        /// </summary>
        internal static string RoleKey(FairSupplierRoleEvidence r) { return r.Scope + "\n" + r.Role + "\n" + r.EvidenceUrl; }

        internal static void ValidateQuery(FairSearchQuery query)
        {
            // Empty scope and role mean "any". Other values must be known ones, and over-long text
            // is rejected before any matching work.
            if (!string.IsNullOrEmpty(query.EvidenceScope) && !ValidScope(query.EvidenceScope))
                throw new ArgumentException("Unknown search evidence scope.");
            if (!string.IsNullOrEmpty(query.SupplierRole) && !Roles.Contains(query.SupplierRole))
                throw new ArgumentException("Unknown search supplier role.");
            if ((query.Text ?? "").Length > 512 || (query.Category ?? "").Length > 256)
                throw new ArgumentException("Use a shorter product, company, brand or reference query.");
        }

        static bool WordMatch(string text, string term)
        {
            // A term containing a digit must equal a whole word ("12" does not match "123"). Other
            // terms match as word prefixes ("pist" matches "pistons").
            bool numeric = term.Any(char.IsDigit);
            return Normalize(text).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(t => numeric ? t == term : t.StartsWith(term, StringComparison.Ordinal));
        }

        /// <summary>
        /// An empty requested scope accepts evidence from any scope.
        /// </summary>
        static bool Scope(string actual, string requested) { return string.IsNullOrEmpty(requested) || actual == requested; }

        /// <summary>
        /// A category search looks only at products and directory categories, never at name, brands
        /// or description.
        /// </summary>
        public static bool MatchesCategory(FairExhibitor row, string text, string evidenceScope = "")
        {
            return MatchCanonical(row, text, evidenceScope ?? "", true, false);
        }

        /// <summary>
        /// Text search also looks at the company name, brands and description.
        /// </summary>
        public static bool Matches(FairExhibitor row, string text, string evidenceScope = "")
        {
            return MatchCanonical(row, text, evidenceScope ?? "", true, true);
        }

        static bool MatchCanonical(FairExhibitor row, string text, string scope,
            bool includePossible, bool identity)
        {
            // Blank text places no restriction. Text that normalises to no terms, such as "!!!",
            // matches nothing.
            if (string.IsNullOrWhiteSpace(text)) return true;
            var terms = CanonicalTerms(text);
            if (terms.Count == 0) return false;
            var products = (row.Products ?? new List<FairProductEvidence>())
                .Where(p => p != null && Scope(p.Scope, scope)).ToList();
            // Brands with relation "possible" are used only when includePossible is set.
            var brands = (row.Brands ?? new List<FairBrandClaim>())
                .Where(b => b != null && (includePossible || b.Relation != "possible")).ToList();
            // When the query names no category, a text whose brand key equals one of the row's
            // brand keys matches at once, before any term checks.
            if (identity && !terms.Any(t => t.StartsWith("@", StringComparison.Ordinal)) &&
                brands.Any(b => FairStore.BrandKey(b.Brand) == FairStore.BrandKey(text)))
                return true;
            // Directory categories and description are fair-directory data, so they only count
            // when no scope or fair_directory is requested.
            bool direct = scope.Length == 0 || scope == "fair_directory";
            var categoryIds = direct ? FairProducts.CategoryIds(row.Categories) : new List<string>();
            for (int i = 0; i < terms.Count; i++)
            {
                string term = terms[i];
                // A "#" term needs a product whose reference key equals it exactly; a partial
                // reference does not match.
                if (term.StartsWith("#", StringComparison.Ordinal))
                {
                    if (!products.Any(p => p.PartReference.Length > 0 &&
                        ReferenceKey(p.PartReference) == term.Substring(1))) return false;
                    continue;
                }
                if (term.StartsWith("@", StringComparison.Ordinal))
                {
                    string id = term.Substring(1);
                    // A category term is met by a product with that ID or by the row's own
                    // directory categories resolved through CategoryIds.
                    if (!products.Any(p => p.CategoryId == id) && !categoryIds.Contains(id))
                        return false;
                    continue;
                }
                bool found = products.Any(p => WordMatch(p.Product, term)) ||
                    (direct && WordMatch(row.Categories, term));
                if (identity)
                    found = found || WordMatch(row.Name, term) ||
                        brands.Any(b => WordMatch(b.Brand, term)) ||
                        (direct && WordMatch(row.Description, term));
                // A word that matched nothing may still be part of a reference typed with spaces.
                // Its digit-bearing joins with neighbouring words are tried against stored
                // reference keys, so "ab 12 345" can find "AB-12345".
                if (!found)
                {
                    // A reference typed across several words also matches a
                    // stored part reference with the same normalised key.
                    var references = ReferenceKeysForTerm(terms, i);
                    found = products.Any(p => p.PartReference.Length > 0 &&
                        references.Contains(ReferenceKey(p.PartReference)));
                }
                // Terms are combined with AND: one unmatched term rejects the row.
                if (!found) return false;
            }
            return true;
        }

        public static bool MatchesText(FairExhibitor row, string text)
        {
            // Plain text search with no scope restriction, including the identity fields.
            return Matches(row, text, "");
        }

        public static bool Matches(FairExhibitor row, FairSearchQuery query)
        {
            // A missing row never matches; a missing query matches everything. ValidateQuery runs
            // before any row data is read, so a malformed query throws even for a row that would
            // fail anyway.
            if (row == null) return false;
            if (query == null) return true;
            ValidateQuery(query);
            string scope = query.EvidenceScope ?? "";
            // The country filter is a case-insensitive substring test, so a shorter query can
            // match a longer stored country name.
            if (!string.IsNullOrWhiteSpace(query.Country) &&
                (row.Country ?? "").IndexOf(query.Country.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            // A requested scope keeps only rows with at least one product or role in that scope.
            // For fair_directory, non-blank directory categories are also enough.
            if (scope.Length > 0 &&
                !((row.Products ?? new List<FairProductEvidence>()).Any(p => p != null && p.Scope == scope) ||
                  (row.SupplierRoles ?? new List<FairSupplierRoleEvidence>()).Any(r => r != null && r.Scope == scope) ||
                  (scope == "fair_directory" && !string.IsNullOrWhiteSpace(row.Categories))))
                return false;
            // The requested role must be held with evidence in the requested scope, or in any
            // scope when none is given.
            if (!string.IsNullOrWhiteSpace(query.SupplierRole) &&
                !(row.SupplierRoles ?? new List<FairSupplierRoleEvidence>()).Any(r => r != null &&
                  r.Role == query.SupplierRole && Scope(r.Scope, scope)))
                return false;
            // Requested brands are compared by brand key, ignoring empty and duplicate keys.
            // AllBrands requires every one to be held, otherwise any one suffices.
            var requested = (query.Brands ?? new List<string>()).Select(FairStore.BrandKey)
                .Where(b => b.Length > 0).Distinct().ToList();
            var held = (row.Brands ?? new List<FairBrandClaim>()).Where(b => b != null &&
                (query.IncludePossible || b.Relation != "possible")).Select(b => FairStore.BrandKey(b.Brand)).ToList();
            if (requested.Count > 0 && !(query.AllBrands ? requested.All(held.Contains) : requested.Any(held.Contains))) return false;
            // Both filters must pass. The category text never uses identity fields; the free text
            // does.
            return MatchCanonical(row, query.Category, scope, query.IncludePossible, false) &&
                MatchCanonical(row, query.Text, scope, query.IncludePossible, true);
        }
    }
}
