/*
 * Decides whether a procurement notice is currently open for bids and collects evidence that it
 * fits a seller profile. Assess is the entry point, and it runs in a fixed order. First Activity
 * classifies the notice lifecycle. DocumentPassages turns readable current documents into located
 * sentences. MatchPassage and the category loop fill the assessment's Matches. Requirements adds
 * eligibility checks, and the summary fields are derived last. Every helper writes into one shared
 * OpportunityAssessment, whose Requirements strings carry a leading state that Assess later reads
 * by prefix. Text tests mostly go through Plain, so patterns are written in lowercase and without
 * accents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    /// <summary>Deterministic bid activity and contextual supplier matching.</summary>
    public static class OpportunityRules
    {
        /// <summary>
        /// Invariant culture is used for every date parse and number format, so results do not
        /// depend on the host's regional settings.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Turns null into an empty string, so concatenation, Split and Regex calls below never
        /// receive null.
        /// </summary>
        private static string S(string value)
        {
            return value ?? "";
        }

        /// <summary>
        /// Decomposes to FormD, drops the separated combining marks and lowercases invariantly. For
        /// example, "Peças" becomes "pecas", which is why the patterns spell words like "pecas" and
        /// "manutencao" unaccented. Null gives "".
        /// </summary>
        private static string Plain(string value)
        {
            StringBuilder builder = new StringBuilder();
            string raw = S(value).Normalize(NormalizationForm.FormD);
            foreach (char c in raw)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    builder.Append(char.ToLowerInvariant(c));
            return builder.ToString();
        }

        /// <summary>
        /// Folds the value with Plain before matching and sets no IgnoreCase, so every pattern
        /// passed here must be lowercase and unaccented to match anything.
        /// </summary>
        private static bool Has(string value, string pattern)
        {
            return Regex.IsMatch(Plain(value), pattern, RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Splits on commas, semicolons and line breaks, trims, drops empties, removes
        /// case-insensitive duplicates keeping the first spelling, and keeps at most 100 entries.
        /// "Cummins; cummins, Deutz" yields ["Cummins", "Deutz"]; null yields an empty array.
        /// </summary>
        private static string[] List(string value)
        {
            return S(value)
                .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim()).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(100).ToArray();
        }

        /// <summary>
        /// Matches the word whole, using letters and digits of any script as boundaries instead of
        /// \b. Regex.Escape keeps dots and hyphens literal. "cummins" matches in "cummins-parts"
        /// because a hyphen is not a letter or digit, but it does not match in "cumminsx".
        /// </summary>
        private static bool Word(string text, string word)
        {
            return Regex.IsMatch(S(text), @"(?<![\p{L}\p{N}])" + Regex.Escape(word) + @"(?![\p{L}\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Maps a free-text category to a canonical name, taking the first pattern that matches, so
        /// order decides ties: "filter pump" becomes "filters". Any other text comes back folded
        /// and trimmed, for example "Hoses" becomes "hoses".
        /// </summary>
        private static string Category(string value)
        {
            string p = Plain(value);
            if (Has(p, @"\b(filter[s]?|filtro[s]?|filtres?|(?:ol)?filtern?)\b")) return "filters";
            if (Has(p, @"\b(pump[s]?|bomba[s]?|pompes?|pumpen)\b")) return "pumps";
            if (Has(p, @"\b(injector[s]?|injetor(?:es)?|injection|injecao|injecteurs?|injektoren?|inyectores?)\b")) return "injectors";
            if (Has(p, @"\b(gasket[s]?|junta[s]?|joints?|dichtungen?)\b")) return "gaskets";
            if (Has(p, @"\b(bearing[s]?|rolamento[s]?|roulements?|lager|rodamientos?)\b")) return "bearings";
            if (Has(p, @"\b(engine[s]?|motor(?:es|en)?|moteurs?|pecas|parts|pieces|ersatzteile|repuestos)\b")) return "engine parts";
            return p.Trim();
        }

        /// <summary>
        /// Tests for any part, engine, generator or maintenance term. This is broader than the six
        /// categories, so a passage about generators counts as demand but matches no canonical
        /// category.
        /// </summary>
        private static bool Demand(string text)
        {
            return Has(text, @"\b(pecas|parts|filter[s]?|filtro[s]?|filtres?|(?:ol)?filtern?|pump[s]?|bomba[s]?|pompes?|pumpen|motor(?:es|en)?|moteurs?|engine[s]?|pieces|ersatzteile|repuestos|gerador(?:es)?|generator[s]?|manutencao|maintenance|wartung|mantenimiento|injetor(?:es)?|injector[s]?|injecteurs?|injektoren?|inyectores?|junta[s]?|gasket[s]?|joints?|dichtungen?|rolamento[s]?|bearing[s]?|roulements?|lager|rodamientos?)\b");
        }

        /// <summary>
        /// Canonicalizes the profile category and then tests the passage with that category's own
        /// pattern. Unrecognized categories fall back to a whole-word match of the folded category
        /// inside the folded text.
        /// </summary>
        private static bool CategoryMatches(string text, string category)
        {
            string normalized = Category(category);
            switch (normalized)
            {
                case "filters":
                    return Has(text, @"\b(filter[s]?|filtro[s]?|filtres?|(?:ol)?filtern?)\b");
                case "pumps":
                    return Has(text, @"\b(pump[s]?|bomba[s]?|pompes?|pumpen)\b");
                case "injectors":
                    return Has(text, @"\b(injector[s]?|injetor(?:es)?|injection|injecao|injecteurs?|injektoren?|inyectores?)\b");
                case "gaskets":
                    return Has(text, @"\b(gasket[s]?|junta[s]?|joints?|dichtungen?)\b");
                case "bearings":
                    return Has(text, @"\b(bearing[s]?|rolamento[s]?|roulements?|lager|rodamientos?)\b");
                case "engine parts":
                    return Has(text, @"\b(engine[s]?|motor(?:es|en)?|moteurs?|pecas|parts|pieces|ersatzteile|repuestos)\b");
                default:
                    return Word(Plain(text), Plain(category));
            }
        }


        /// <summary>
        /// Finds exclusion phrases in several languages. A single hit anywhere drops the whole text
        /// it is called on, such as "do not purchase filters". The German "keine" form allows up to
        /// 80 characters before the verb, but stops at sentence punctuation or a line break.
        /// </summary>
        private static bool Negated(string text)
        {
            return Has(text, @"\b(nao\s+(?:adquirir|comprar|fornecer|incluir)|do\s+not\s+(?:purchase|buy|supply|include)|not\s+required|excluded|excluido|proibid[oa]|ne\s+pas\s+(?:acheter|fournir|inclure|acquerir)|non\s+(?:requis(?:e|es|s)?|necessaires?)|exclu(?:e|es|s)?|keine?\b[^.!?\r\n]{0,80}\b(?:beschaffen|kaufen|liefern)|nicht\s+(?:erforderlich|benotigt|beschaffen|kaufen)|ausgeschlossen|no\s+(?:adquirir|comprar|suministrar|incluir|requerid[oa]s?|necesari[oa]s?)|excluid[oa]s?|prohibid[oa]s?)\b");
        }

        /// <summary>
        /// Entries have the form "state | key | evidence". Assess derives Eligibility by testing
        /// for the "failed |" and "unknown |" prefixes, so the separator and state spelling must
        /// stay as they are.
        /// </summary>
        private static void Requirement(OpportunityAssessment a, string state, string key, string evidence)
        {
            a.Requirements.Add(state + " | " + key + " | " + evidence);
        }

        /// <summary>
        /// Applied to a document's type and title. Any award, contract, result or "previous"
        /// wording marks the whole document as historical.
        /// </summary>
        private static bool HistoricalDocumentText(string text)
        {
            return Has(text, @"\b(award(?:ed|s)?|contract[s]?|contrato[s]?|adjudicacao|adjudicad[oa]|homologacao|homologad[oa]|resultado|historical|historic[oa]s?|previous|prior|past|anterior(?:es)?)\b|\brelated\s+procurement\b");
        }

        /// <summary>
        /// Applied to a single line to spot a heading that begins historical content. The anchored
        /// alternative catches numbered headings such as "3.1 adjudicacao:" or a bare "award
        /// notice", but not the same word in the middle of a sentence.
        /// </summary>
        private static bool HistoricalSectionText(string text)
        {
            return Has(text, @"\b(historical|historic[oa]s?)\b|\b(previous|prior|past)\s+(awards?|contracts?|procurements?|purchases?|annex(?:es)?|records?|evidence)\b|\b(contratos|contratacoes|compras|adjudicacoes|homologacoes)\s+anteriores\b|^\s*(?:[0-9]+(?:\.[0-9]+)*[.)]?\s+)?(?:award(?:ed)?(?:\s+notice)?|adjudicacao|homologacao|resultado\s+(?:de|do)\s+(?:julgamento|certame|licitacao))\s*(?::|[-–—]|$)");
        }

        /// <summary>
        /// Builds the reference that prefixes document evidence. The Locator part is appended only
        /// when it is non-empty.
        /// </summary>
        private static string DocumentLocator(OpportunityDocument d)
        {
            return "Document " + S(d.Id) + " (" + S(d.Title) + "); " + S(d.Url) + (S(d.Locator).Length > 0 ? "; " + d.Locator : "");
        }

        /// <summary>
        /// Returns a new list on every call, and callers append items and documents to it. TED
        /// keeps only four named fields, each as its own passage with its language tagged on the
        /// locator. SAM keeps title and description-prose.
        /// </summary>
        private static List<KeyValuePair<string, string>> NoticePassages(OpportunityNotice n)
        {
            List<KeyValuePair<string, string>> passages = new List<KeyValuePair<string, string>>();
            if (n.Provider == "TED")
            {
                // Each official language is kept as its own passage so translations
                // are never concatenated.
                foreach (OpportunitySourceField f in n.SourceFields ?? new List<OpportunitySourceField>())
                    if (f != null && (f.Name == "title-proc" || f.Name == "description-proc" || f.Name == "title-lot" || f.Name == "description-lot"))
                        passages.Add(new KeyValuePair<string, string>(S(f.Value), S(f.Locator) + (S(f.Language).Length == 0 ? "" : " [" + f.Language + "]")));
            }
            // SAM returns here, so it never reaches the combined title/description fallback, even
            // though its own fallback uses only the title.
            if (n.Provider == "SAM")
            {
                // SAM title and the human description endpoint are distinct source fields.
                foreach (OpportunitySourceField f in n.SourceFields ?? new List<OpportunitySourceField>())
                    if (f != null && (f.Name == "title" || f.Name == "description-prose"))
                        passages.Add(new KeyValuePair<string, string>(S(f.Value), S(f.Locator)));
                if (passages.Count == 0) passages.Add(new KeyValuePair<string, string>(S(n.Title), "SAM notice title"));
                return passages;
            }
            // Reached by TED notices with none of the four fields and by every other provider.
            // Title and description are then joined as one passage.
            if (passages.Count == 0) passages.Add(new KeyValuePair<string, string>(S(n.Title) + "\n" + S(n.Description), "notice title/description"));
            return passages;
        }

        /// <summary>
        /// Yields one (sentence, exact locator) pair per sentence of usable document text, and
        /// records an "unknown" requirement for each document or section it refuses. Text is used
        /// only when the URL is https without user info, the type and title are not historical, and
        /// they name a current procurement document.
        /// </summary>
        private static List<KeyValuePair<string, string>> DocumentPassages(OpportunityNotice n, OpportunityAssessment a)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            foreach (OpportunityDocument document in n.Documents ?? new List<OpportunityDocument>())
            {
                if (document == null) continue;
                string location = DocumentLocator(document);
                string kind = S(document.Type) + " " + S(document.Title);
                // Unread documents still leave a trace, using the document's own Note when
                // present, so missing text is never silently treated as no requirement.
                if (string.IsNullOrWhiteSpace(document.Text))
                {
                    Requirement(a, "unknown", "document_extraction", location + ": " +
                        (S(document.Note).Length > 0 ? document.Note : "Official document remains unread/unparsed."));
                    continue;
                }
                // Requires an absolute https URL with no embedded user info. documentUri is read
                // below only when this check succeeded.
                bool https = Uri.TryCreate(document.Url, UriKind.Absolute, out Uri documentUri) &&
                    documentUri.Scheme == Uri.UriSchemeHttps && documentUri.UserInfo.Length == 0;
                // A "/contratos/" path segment marks a contract record even when the title looks
                // neutral. Has folds the path, so the match ignores case.
                bool textHistorical = HistoricalDocumentText(kind) || (https && Has(documentUri.AbsolutePath, @"/contratos/"));
                // A document type "Edital" with any title passes via "edital". A title like "Termo
                // de Referência" passes after folding, as long as nothing in kind reads as
                // historical.
                bool currentClaim = https && !textHistorical && Has(kind,
                    @"\b(edital|termo\s+de\s+referencia|projeto\s+basico|aviso\s+de\s+contratacao|tender\s+notice|solicitation|invitation|technical\s+specification[s]?)\b");
                if (!currentClaim)
                {
                    Requirement(a, "unknown", "document_classification", location + (textHistorical ?
                        ": historical/award/contract evidence is not a current buying requirement." :
                        ": document purpose is unclassified; manually establish its current requirement scope before using its text."));
                    continue;
                }
                // A Note starting with "partial" or "unparsed" still lets the text be used, but
                // adds an extraction warning next to it.
                if (Has(document.Note, @"^(partial|unparsed)\b"))
                    Requirement(a, "unknown", "document_extraction", location + ": " + document.Note);
                // historicalSection carries across lines. Once a historical or annex heading is
                // seen, every later line is skipped until a current-scope heading resets it.
                bool historicalSection = false;
                int lineNumber = 0;
                foreach (string line in Regex.Split(document.Text, @"\r\n|\n|\r"))
                {
                    lineNumber++;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    Match page = Regex.Match(line, @"^\s*(\[(?:page|pagina)\s+[0-9]+(?:,\s*(?:row|linha)\s+[0-9]+)?\])\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    string textWithoutPage = page.Success ? line.Substring(page.Length) : line;
                    string exactLocation = location + "; " + (page.Success ? page.Groups[1].Value : "line " + lineNumber.ToString(IC));
                    // The heading line itself is reported for review and not emitted as a passage.
                    // "Annex"/"anexo" headings also start a skipped section.
                    if (HistoricalSectionText(textWithoutPage) || Has(textWithoutPage, @"^\s*(annex|anexo|appendix|apendice)\b"))
                    {
                        historicalSection = true;
                        Requirement(a, "unknown", "document_classification", exactLocation +
                            ": historical or annex scope needs manual review: " + textWithoutPage);
                        continue;
                    }
                    // A heading such as "current requirements" or "objeto da presente contratacao"
                    // ends skipping. Because there is no continue, the heading line itself is then
                    // emitted.
                    if (Has(textWithoutPage, @"^\s*(?:(?:current|present)\s+(?:buying\s+)?(?:requirements|specifications|items|scope|procurement)|(?:requisitos|especificacoes|itens|objeto)\s+(?:atuais|da\s+(?:presente|atual)\s+contratacao))\b"))
                        historicalSection = false;
                    if (historicalSection) continue;
                    // Splits after terminal punctuation followed by whitespace and drops the
                    // punctuation, so "Item A. Item B" yields "Item A" and "Item B".
                    foreach (string sentence in Regex.Split(textWithoutPage, @"[.!?]\s+"))
                        if (!string.IsNullOrWhiteSpace(sentence)) result.Add(new KeyValuePair<string, string>(sentence, exactLocation));
                }
            }
            return result;
        }

        /// <summary>
        /// Succeeds only when the deadline has a time of day and a resolvable offset or zone. It
        /// tries in order: an offset in the string, a UTC zone name, a numeric zone offset, then a
        /// named system zone. A raw value ending "10:00" with zone "UTC-03:00" is reparsed as
        /// "...10:00-03:00", giving 13:00 UTC.
        /// </summary>
        internal static bool ExactDeadline(OpportunityNotice n, out DateTime utc)
        {
            utc = DateTime.MinValue;
            string raw = S(n.DeadlineRaw).Trim();
            // Date-only values are never exact. Activity handles them with its own timezone
            // margin.
            if (!Regex.IsMatch(raw, @"[T ]\d{2}:\d{2}"))
                return false;
            DateTimeOffset offset;
            // Accepts endings like "Z", "+01:00" or "-0300". Without one, TryParse would assume a
            // zone, so the offset route is taken only when it is written.
            if (Regex.IsMatch(raw, @"(?:Z|[+-]\d{2}:?\d{2})$", RegexOptions.IgnoreCase) &&
                DateTimeOffset.TryParse(raw, IC, DateTimeStyles.AllowWhiteSpaces, out offset))
            {
                utc = offset.UtcDateTime;
                return true;
            }
            DateTime local;
            if (!DateTime.TryParse(raw, IC, DateTimeStyles.AllowWhiteSpaces, out local))
                return false;
            // Forcing Unspecified makes ConvertTimeToUtc treat the value as wall-clock time in the
            // source zone.
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            string zone = S(n.DeadlineZone).Trim();
            if (zone == "UTC" || zone == "GMT" || zone == "Z")
            {
                utc = DateTime.SpecifyKind(local, DateTimeKind.Utc);
                return true;
            }
            if (Regex.IsMatch(zone, @"^(?:UTC)?[+-]\d{2}:\d{2}$") &&
                DateTimeOffset.TryParse(raw + zone.Replace("UTC", ""), IC, DateTimeStyles.AllowWhiteSpaces, out offset))
            {
                utc = offset.UtcDateTime;
                return true;
            }
            // A time without any zone is not treated as exact, since its instant cannot be fixed.
            if (zone.Length == 0)
                return false;
            try
            {
                // The IANA Sao Paulo name is mapped to the Windows identifier, and other names are
                // passed as given. Times that fall in a daylight-saving gap or overlap return
                // false rather than picking an instant.
                TimeZoneInfo source = TimeZoneInfo.FindSystemTimeZoneById(zone == "America/Sao_Paulo" ? "E. South America Standard Time" : zone);
                if (source.IsInvalidTime(local) || source.IsAmbiguousTime(local))
                    return false;
                utc = TimeZoneInfo.ConvertTimeToUtc(local, source);
                return true;
            }
            catch (TimeZoneNotFoundException) { return false; }
            catch (InvalidTimeZoneException) { return false; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Returns "cancelled", "historical" or "". Cancellation is checked first, so a cancelled
        /// award reads as cancelled. Only the stage, not the source status, can mark a notice
        /// historical.
        /// </summary>
        internal static string ExplicitClosure(OpportunityNotice n)
        {
            string stage = Plain(n.Stage).Trim(), status = Plain(n.SourceStatus).Trim();
            if (n.Cancelled || n.ProcedureTerminated ||
                Regex.IsMatch(stage + " " + status, @"\b(cancelled|canceled|cancelad[oa]|revoked|revogad[oa]|anulad[oa])\b"))
                return "cancelled";
            if (!Regex.IsMatch(stage, @"\b(award(?:ed)?|contract|contrato|adjudicad[oa]|homologad[oa]|performed|delivery|payment)\b"))
                return "";
            return "historical";
        }

        /// <summary>
        /// Checks are ordered, and the first that applies decides the result. "active" is returned
        /// only after the closure, review flags, deadline, freshness, provider, feed and stage
        /// tests all pass. National notices are handed to OpportunityNationalRules entirely.
        /// </summary>
        private static string Activity(OpportunityNotice n, DateTime now, out string reason)
        {
            if (OpportunityNationalSources.IsNational(n)) return OpportunityNationalRules.Activity(n, now, out reason);
            string stage = Plain(n.Stage).Trim();
            string closure = ExplicitClosure(n);
            if (closure == "cancelled") { reason = "Official cancellation/revocation or procedure termination overrides open evidence."; return "cancelled"; }
            if (closure == "historical") { reason = "Award/contract evidence is historical procurement, not a current bid invitation."; return "historical"; }
            if (n.LifecycleNeedsReview || n.LotDeadlineAmbiguous)
            {
                reason = "The source lifecycle/change scope or lot-to-receipt association is unresolved; review the official publication and related notices." +
                    (n.Provider == "TED" ? " " + S(n.ProviderReviewNote) : "");
                return "review";
            }
            DateTime deadline;
            bool exactDeadline = ExactDeadline(n, out deadline);
            // Uses <=, so a deadline equal to now already counts as passed.
            if (exactDeadline && deadline <= now) { reason = "The stated bid deadline has passed (or is exactly now)."; return "historical"; }
            DateTime date;
            // Handles values that parse but are not exact: date-only values, and times whose zone
            // could not be resolved.
            if (!exactDeadline && DateTime.TryParse(S(n.DeadlineRaw), IC, DateTimeStyles.AllowWhiteSpaces, out date))
            {
                // A date-only closing date stays open through the whole stated day; it is
                // only past once no timezone offset up to UTC+14 can still be on that day.
                bool dateOnly = !Regex.IsMatch(S(n.DeadlineRaw), @"[T ]\d{2}:\d{2}");
                // For date-only D the test becomes D+1 00:00 <= now-14h, so the notice turns
                // historical only from D+1 14:00 UTC, the end of D in the UTC+14 zone. A timed
                // value uses its own parsed time with the same margin. The MaxValue guard avoids
                // overflow in AddDays.
                DateTime laterPlausible = dateOnly
                    ? (date.Date == DateTime.MaxValue.Date ? DateTime.MaxValue : date.Date.AddDays(1))
                    : date;
                if (DateTime.SpecifyKind(laterPlausible, DateTimeKind.Utc) <= now.AddHours(-14))
                { reason = "The closing date is past across all timezone offsets; its original timezone/precision remains unresolved."; return "historical"; }
            }
            // Retrieval must be set, UTC-kinded, no more than 5 minutes ahead of now, and under 6
            // hours old; retrieval 7 hours ago gives "stale". This runs after the past-deadline
            // checks, so a passed deadline wins over staleness.
            if (n.RetrievedUtc == DateTime.MinValue || n.RetrievedUtc.Kind != DateTimeKind.Utc || n.RetrievedUtc > now.AddMinutes(5) || now - n.RetrievedUtc > TimeSpan.FromHours(6))
            { reason = "Source evidence needs re-verification; the current-open freshness window is six hours."; return "stale"; }
            if (!exactDeadline) { reason = (n.FeedOpen ? "The official proposal feed reported open; " : "") + "the exact closing instant/timezone is unresolved. Review on the official source."; return "review"; }
            if (n.Provider == "TED") { reason = "The TED publication preserves a candidate receipt deadline, but bounded publication evidence does not establish current/superseding procedure status. Review the official source and related publications."; return "review"; }
            if (!n.FeedOpen) { reason = "A future deadline alone is not current authoritative open-feed evidence."; return "review"; }
            // The folded stage must equal one listed word exactly, so "open tender" fails while
            // "open" passes.
            if (!Regex.IsMatch(stage, @"^(tender|proposal|proposals|edital|open|solicitation|recebendo_propostas)$")) { reason = "The source stage is not a verified bid invitation."; return "review"; }
            reason = "The official open-proposal feed was freshly checked and the exact bid deadline is in the future.";
            return "active";
        }

        /// <summary>
        /// Returns the first engine model in the text, uppercased, or "". Only the exact brand
        /// strings "CUMMINS" and "DEUTZ" have patterns; any other brand gets "(?!)", which never
        /// matches. "motor qsb6.7" yields "QSB6.7".
        /// </summary>
        private static string EngineModel(string text, string brand)
        {
            string pattern = brand == "CUMMINS" ? @"\b(?:QSL|QSB|ISB|ISL|ISM|ISX|KTA|NTA|NT)[0-9]{1,2}(?:[.-][A-Z0-9]+)*\b" :
                brand == "DEUTZ" ? @"\b(?:F[0-9]{1,2}L[0-9]{3,4}|TCD\s?[0-9]{1,2}(?:\.[0-9])?(?:\s?L[0-9])?)\b" : "(?!)";
            Match m = Regex.Match(S(text), pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!m.Success) return "";
            return m.Value.ToUpperInvariant();
        }

        /// <summary>
        /// Yields tokens that contain at least one digit. Tokens are runs of letters and digits
        /// joined by "-" or ".", or three digit groups split by spaces, like "12 345 678". The
        /// spaced form is tried first at each position. "filtro 12 345 678 ref ABC-12" yields "12
        /// 345 678" and "ABC-12".
        /// </summary>
        private static IEnumerable<string> References(string text)
        {
            foreach (Match m in Regex.Matches(S(text), @"(?<![\p{L}\p{N}])[0-9]{2}[ \u00a0][0-9]{3}[ \u00a0][0-9]{3}(?![\p{L}\p{N}])|(?<![\p{L}\p{N}])[A-Za-z0-9]+(?:[-.][A-Za-z0-9]+)*(?![\p{L}\p{N}])"))
                if (m.Value.Any(char.IsDigit)) yield return m.Value;
        }

        /// <summary>
        /// Profile references are "Brand:Reference" entries split at the first colon. Entries with
        /// no colon, or a colon at the start or end, are skipped. So are entries whose brand
        /// CanonicalBrand rejects with ArgumentException, and entries whose reference gets no
        /// NumberKey.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> SellerReferences(OpportunityProfile profile)
        {
            foreach (string pair in List(profile.References))
            {
                int i = pair.IndexOf(':');
                if (i < 1 || i == pair.Length - 1) continue;
                string brand;
                try { brand = BrandCatalogRules.CanonicalBrand(pair.Substring(0, i)); } catch (ArgumentException) { continue; }
                string reference = pair.Substring(i + 1).Trim();
                if (BrandCatalogRules.NumberKey(brand, reference) != null) yield return new KeyValuePair<string, string>(brand, reference);
            }
        }

        /// <summary>
        /// The whole piece is dropped when it is negated. Otherwise only the text before the first
        /// contact label is matched, so phone numbers after "telefone" are not read as part
        /// numbers.
        /// </summary>
        private static void MatchPassage(OpportunityAssessment a, string text, string locator, OpportunityItem item, OpportunityProfile profile, UnifiedPartCatalog catalog)
        {
            // Contact details often look like part numbers; the text before a contact
            // label is assessed on its own.
            foreach (string requirementText in Regex.Split(S(text), @"[;\r\n]+"))
            {
                if (Negated(requirementText)) continue;
                Match contact = Regex.Match(requirementText, @"\b(contact|contato|telephone|téléphone|telefone|telefon|telefono|responsavel|interlocuteur|interlocutrice|kontaktperson|ansprechpartner(?:in)?|persona\s+de\s+contacto|personne\s+[aà]\s+contacter)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                string productText = contact.Success ? requirementText.Substring(0, contact.Index) : requirementText;
                if (!string.IsNullOrWhiteSpace(productText)) MatchProductPassage(a, productText, locator, item, profile, catalog);
            }
        }

        /// <summary>
        /// Records part matches from the catalog and engine candidates for each brand the seller
        /// offers. Brands come from the profile brand list and the brands of seller references.
        /// Without an item reference, the text must show demand and contain no contact or email
        /// words.
        /// </summary>
        private static void MatchProductPassage(OpportunityAssessment a, string text, string locator, OpportunityItem item, OpportunityProfile profile, UnifiedPartCatalog catalog)
        {
            if (Negated(text)) return;
            bool itemReference = item != null && S(item.Reference).Length > 0;
            if (!itemReference && (!Demand(text) || Has(text, @"\b(contact|contato|telephone|telefone|telefon|telefono|email|responsavel|ansprechpartner)\b"))) return;
            HashSet<string> profileBrands = new HashSet<string>(List(profile.Brands), StringComparer.OrdinalIgnoreCase);
            foreach (string rawBrand in profileBrands.Concat(SellerReferences(profile).Select(s => s.Key)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string brand;
                try { brand = BrandCatalogRules.CanonicalBrand(rawBrand); } catch (ArgumentException) { continue; }
                // When the item declares a brand, every other brand is skipped.
                if (item != null && S(item.Brand).Length > 0 && !string.Equals(item.Brand.Trim(), brand, StringComparison.OrdinalIgnoreCase)) continue;
                // An item row that declares its brand is authoritative; otherwise the brand
                // must appear as a word in the passage.
                bool brandPresent = (item != null && string.Equals(S(item.Brand).Trim(), brand, StringComparison.OrdinalIgnoreCase)) || Word(text, brand);
                if (!brandPresent) continue;
                string engine = EngineModel(text, brand);
                // An item reference is authoritative and is the only candidate. Otherwise every
                // digit-bearing token in the text is tried.
                string[] referenceCandidates = itemReference ? new[] { item.Reference } : References(text).ToArray();
                foreach (string reference in referenceCandidates)
                {
                    string key = BrandCatalogRules.NumberKey(brand, reference);
                    if (key == null || catalog == null) continue;
                    // The seller must carry the brand outright, or hold a reference of that brand
                    // with the same number key. Matching a catalog brand alone is not enough.
                    if (!profileBrands.Contains(brand) && !SellerReferences(profile).Any(r => r.Key == brand && BrandCatalogRules.NumberKey(brand, r.Value) == key)) continue;
                    // Keeps only catalog parts whose number is validated and whose key and brand
                    // equal the candidate's exactly.
                    foreach (CatalogPart part in catalog.Search(reference, brand, true, 50).Where(p => !p.UnvalidatedNumber && p.NumberKey == key && p.Brand == brand))
                    {
                        // A candidate, or a part without non-candidate evidence, is a lead
                        // rather than validated coverage.
                        bool unverified = part.Status == "candidate" || part.Evidence.Count == 0 ||
                            part.Evidence.All(e => e == null || e.Candidate);
                        string level = unverified ? "category_candidate" : "exact_reference";
                        string fitment = "unknown: verify engine, serial, cpl, configuration and machine-to-engine mapping";
                        // Without a recognized engine model the fitment stays the generic unknown
                        // text. With one, the catalog's compatibility status and its missing
                        // fields are reported.
                        if (engine.Length > 0)
                        {
                            CatalogCompatibility c = catalog.Assess(part.Id, new EngineIdentity { Brand = brand, Model = engine });
                            fitment = c.Status + ": " + (c.MissingFields.Count == 0 ? "serial, cpl, configuration and machine-to-engine mapping need review" : "missing " + string.Join(", ", c.MissingFields.ToArray())) + "; machine-to-engine mapping requires evidence";
                        }
                        a.Matches.Add(new OpportunityEvidenceMatch { PartId = part.Id, Brand = brand, Reference = part.DisplayNumber, Level = level, Evidence = text, Locator = locator, Fitment = fitment });
                    }
                }
                // Added once per brand whenever a model appears, even if no catalog part matched,
                // so a passage naming only "QSB6.7" still produces an engine candidate.
                if (engine.Length > 0) a.Matches.Add(new OpportunityEvidenceMatch { Brand = brand, Reference = engine, Level = "engine_candidate", Evidence = text, Locator = locator, Fitment = "unknown: serial, cpl, configuration and machine-to-engine mapping are not established" });
            }
        }

        /// <summary>
        /// Appends every eligibility requirement. The first entry is always "unknown", so Assess's
        /// Eligibility can only be "failed" or "review". Genuine-parts checks cover notice
        /// passages, items and documents. Certificate, authorization, registration and country
        /// checks then run over the combined passage list.
        /// </summary>
        private static void Requirements(OpportunityAssessment a, OpportunityNotice n, OpportunityProfile p, DateTime now, List<KeyValuePair<string, string>> documents)
        {
            Requirement(a, "unknown", "manual_document_review", "Review the complete current official documents and lot-specific bid requirements before relying on this assessment.");
            if (!n.DetailsComplete)
                Requirement(a, "unknown", "detail_completeness", S(n.DetailNote).Length == 0 ? "Official item/document retrieval has not completed." : n.DetailNote);
            // The genuine check runs on notice passages before items and documents are appended,
            // so each source is checked once. The list is extended below for the shared loop.
            List<KeyValuePair<string, string>> passages = NoticePassages(n);
            foreach (KeyValuePair<string, string> passage in passages)
                if (GenuineOnlyText(passage.Key) && !Negated(passage.Key)) GenuineRequirement(a, p, passage.Value + ": " + passage.Key);
            foreach (OpportunityItem item in n.Items ?? new List<OpportunityItem>())
            {
                if (item == null) continue;
                passages.Add(new KeyValuePair<string, string>(S(item.Description), S(item.Locator).Length > 0 ? item.Locator : "Item " + item.Id));
                // GenuineRequired is three-valued: true forces the check, null falls back to the
                // item text, and false skips it.
                if (item.GenuineRequired == true || (item.GenuineRequired == null && GenuineOnlyText(item.Description)))
                    GenuineRequirement(a, p, "Item " + item.Id + ": " + item.Description);
                // Applies only when the seller declares aftermarket or parallel supply. The result
                // is "failed" only when equivalents are explicitly forbidden and the seller cannot
                // supply genuine parts; unset or other values stay "unknown".
                if (Has(p.GenuineCapability, @"\b(aftermarket|paralel[oa]s?)\b") && !string.Equals(item.Equivalents, "permitted", StringComparison.OrdinalIgnoreCase))
                    Requirement(a, string.Equals(item.Equivalents, "forbidden", StringComparison.OrdinalIgnoreCase) && !SupportsGenuine(p) ? "failed" : "unknown", "substitution_permission",
                        "Item " + item.Id + ": substitution is " + (S(item.Equivalents).Length == 0 ? "unknown" : item.Equivalents) + "; a replacement chain does not prove interchangeability.");
            }
            foreach (KeyValuePair<string, string> document in documents)
                if (GenuineOnlyText(document.Key) && !Negated(document.Key)) GenuineRequirement(a, p, document.Value + ": " + document.Key);
            passages.AddRange(documents);
            foreach (KeyValuePair<string, string> passage in passages)
            {
                string t = passage.Key, ev = passage.Value + ": " + t;
                // "ISO-9001" is reduced to "ISO9001" and looked up by substring in the profile
                // certificates with non-word characters removed. The profile entry's first
                // yyyy-MM-dd date is read as its expiry.
                foreach (Match m in Regex.Matches(t, @"\bISO\s*[-:]?\s*[0-9]{4,5}\b", RegexOptions.IgnoreCase))
                {
                    string required = Regex.Replace(m.Value, @"\W", "").ToUpperInvariant();
                    string profileValue = List(p.Certificates).FirstOrDefault(c => Regex.Replace(c, @"\W", "").ToUpperInvariant().Contains(required));
                    Match profileDate = Regex.Match(S(profileValue), @"\b[0-9]{4}-[0-9]{2}-[0-9]{2}\b");
                    bool optional = Has(t, @"\b(optional|opcional|not\s+required|nao\s+obrigatori[oa])\b");
                    bool mandatory = Has(t, @"\b(required|mandatory|must|obrigatori[oa]|exigid[oa]|devera|deve\s+apresentar)\b");
                    // "optional" wins over "mandatory". Without a mandatory word, a matching
                    // profile entry or a parseable date, the state is unknown. An expiry before
                    // today's UTC date fails, and an expiry on or after it is satisfied.
                    string state = optional ? "not_applicable" : (!mandatory || profileValue == null || !profileDate.Success || !DateTime.TryParseExact(profileDate.Value, "yyyy-MM-dd", IC, DateTimeStyles.None, out DateTime expires)) ? "unknown" : (expires.Date < now.Date ? "failed" : "satisfied");
                    Requirement(a, state, "certificate", ev + "; " + m.Value + "; current dated profile evidence: " + S(profileValue));
                }
                // Fails only when the profile explicitly says no, via KnownNo. Any other value,
                // including empty, needs review.
                if (Has(t, @"\b(authorized\s+(?:dealer|distributor)|autorizacao\s+(?:do\s+)?fabricante|oem\s+authori[sz]ation)\b"))
                    Requirement(a, KnownNo(p.OemAuthorization) ? "failed" : "unknown", "oem_authorization", ev + "; verify manufacturer authorization scope/expiry against profile evidence: " + p.OemAuthorization);
                if (Has(t, @"\b(cnpj|local\s+presence|presenca\s+local|registration\s+required|registro\s+obrigatorio)\b"))
                    Requirement(a, "unknown", "local_registration", "Verify the stated registration/local-presence requirement against dated official evidence: " + ev);
                // An empty country is unknown, and a Brazil-like country is still unknown because
                // local establishment needs proof. Any other stated country fails.
                if (Has(t, @"\b(brazilian\s+suppliers\s+only|somente\s+fornecedores\s+brasileiros)\b"))
                    Requirement(a, S(p.Country).Length == 0 ? "unknown" : (Has(p.Country, @"\b(brazil|brasil|br)\b") ? "unknown" : "failed"), "country_restriction", ev + "; Brazilian suppliers only; profile country: " + p.Country + ". Local establishment still requires evidence.");
            }
        }

        /// <summary>
        /// The folded value must start with no, false, non or nao, followed by the end or a ; , :
        /// separator. "Não; pending" is true, while "none" and "no." are false.
        /// </summary>
        private static bool KnownNo(string value)
        {
            return Regex.IsMatch(Plain(value).Trim(), @"^(no|false|non|nao)(?:$|[;,:])");
        }

        /// <summary>
        /// True for "genuine"/"original parts" wording or "only originals" phrases, unless the same
        /// text allows equivalents or says not required. "pecas originais ou equivalentes" is
        /// false.
        /// </summary>
        private static bool GenuineOnlyText(string value)
        {
            bool onlyOriginal = Has(value, @"\b(?:pieces\s+d['’]origine|pieces\s+originales?|filtres?\s+originaux)\b[^.!?\r\n]{0,40}\b(?:uniquement|seulement)\b|\bnur\s+original(?:ersatz)?teile\b|\b(?:solo|solamente|unicamente)\s+piezas\s+originales\b");
            return (onlyOriginal ||
                Has(value, @"\b(genuine|genuin[oa]s?|pecas\s+originais|original\s+parts)\b")) && !Has(value, @"\b(not\s+required|nao\s+obrigatori[oa]|(?:or|ou|and|e)\s+(?:aftermarket|equivalents?|equivalentes?|paralel[oa]s?)|ou\s+equivalents?|oder\s+gleichwertig(?:e|en)?|o\s+equivalentes?)\b");
        }

        /// <summary>
        /// Exact yes/true/oui/sim counts as support. Otherwise a genuine word is needed with no
        /// negating or unknown word anywhere, so "genuine and aftermarket" passes and "not genuine"
        /// does not.
        /// </summary>
        private static bool SupportsGenuine(OpportunityProfile p)
        {
            string value = Plain(p.GenuineCapability).Trim();
            if (Regex.IsMatch(value, @"^(yes|true|oui|sim)$")) return true;
            return Has(value, @"\b(genuine|genuin[oa]s?|original|originais|both|ambos)\b") &&
                !Has(value, @"\b(no|not|nao|without|sem|unknown|desconhecid[oa])\b");
        }

        /// <summary>
        /// Satisfied when the seller supports genuine parts. Failed on an explicit no or an
        /// aftermarket-only profile. Otherwise unknown.
        /// </summary>
        private static void GenuineRequirement(OpportunityAssessment a, OpportunityProfile p, string evidence)
        {
            Requirement(a, SupportsGenuine(p) ? "satisfied" :
                (KnownNo(p.GenuineCapability) || Has(p.GenuineCapability, @"\b(aftermarket|paralel[oa]s?)\b") ? "failed" : "unknown"),
                "genuine_parts", evidence + "; profile capability: " + p.GenuineCapability);
        }

        /// <summary>
        /// Requires a UTC nowUtc and a non-null notice; a null profile becomes a default one.
        /// OpportunityAccess.RequireRead runs both before any work and before returning.
        /// </summary>
        public static OpportunityAssessment Assess(OpportunityNotice notice, OpportunityProfile profile, UnifiedPartCatalog catalog, DateTime nowUtc)
        {
            OpportunityAccess.RequireRead();
            if (notice == null) throw new ArgumentNullException("notice");
            if (nowUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("Assessment time must be UTC.", "nowUtc");
            profile = profile ?? new OpportunityProfile();
            OpportunityAssessment a = new OpportunityAssessment { ProfileVersion = profile.Version, RulesVersion = OpportunityNationalSources.IsNational(notice) ? "national-1" : "us-1" };
            string activityReason;
            a.Activity = Activity(notice, nowUtc, out activityReason);
            a.Explanation = activityReason;
            // Collected once and reused by part matching, category matching and Requirements. This
            // call also adds extraction and classification requirements.
            List<KeyValuePair<string, string>> documents = DocumentPassages(notice, a);
            // Used only to suppress CPV matches when the notice title or description contains a
            // negation.
            string fullText = S(notice.Title) + "\n" + S(notice.Description);

            // Notice passages are split again on line breaks and sentence ends before matching.
            // Document passages were already split by DocumentPassages, and item descriptions are
            // passed whole with the item, so its brand and reference apply.
            foreach (KeyValuePair<string, string> passage in NoticePassages(notice))
                foreach (string sentence in Regex.Split(passage.Key, @"[\r\n]+|[.!?]\s+"))
                    if (sentence.Length > 0) MatchPassage(a, sentence, passage.Value, null, profile, catalog);
            foreach (OpportunityItem item in notice.Items ?? new List<OpportunityItem>())
                if (item != null) MatchPassage(a, item.Description, S(item.Locator).Length > 0 ? item.Locator : "item " + item.Id, item, profile, catalog);
            foreach (KeyValuePair<string, string> document in documents) MatchPassage(a, document.Key, document.Value, null, profile, catalog);

            // Each profile category is matched independently, so one passage can produce several
            // category_candidate entries.
            foreach (string category in List(profile.Categories))
            {
                // Match the selected notice's own CPV codes, passages, items and documents.
                if (notice.Provider == "TED" || OpportunityNationalSources.IsNational(notice))
                {
                    if (!Negated(fullText))
                        foreach (string code in OpportunityEuropeClassification.MatchingCodes(notice.CpvCodes, Category(category)).Distinct(StringComparer.Ordinal))
                            a.Matches.Add(new OpportunityEvidenceMatch { Level = "category_candidate", Evidence = "Curated CPV category " + category + ": " + code, Locator = (notice.Provider == "TED" ? "TED classification-cpv" : "Official source CPV classification") + "; publication " + notice.SourceId, Fitment = "unknown: CPV category only; brand, reference, configuration and technical fitment require separate evidence" });
                }
                // A fresh passage list per category. Items contribute their category together with
                // their description, so an item tagged "filters" matches even when the description
                // is terse.
                List<KeyValuePair<string, string>> relevant = NoticePassages(notice);
                foreach (OpportunityItem i in notice.Items ?? new List<OpportunityItem>()) if (i != null) relevant.Add(new KeyValuePair<string, string>(S(i.Category) + " " + S(i.Description), S(i.Locator).Length > 0 ? i.Locator : "item " + i.Id));
                relevant.AddRange(documents);
                foreach (KeyValuePair<string, string> passage in relevant)
                    if (!Negated(passage.Key) && Demand(passage.Key) && CategoryMatches(passage.Key, category))
                        a.Matches.Add(new OpportunityEvidenceMatch { Level = "category_candidate", Evidence = passage.Key, Locator = passage.Value, Fitment = "unknown: category relevance requires manual technical review" });
            }
            a.Relevant = a.Matches.Count > 0;
            // The level is the strongest present, ranked exact_reference over engine_candidate
            // over category_candidate. Unverified catalog parts also count as category_candidate.
            a.MatchLevel = a.Matches.Any(m => m.Level == "exact_reference") ? "exact_reference" : a.Matches.Any(m => m.Level == "engine_candidate") ? "engine_candidate" : a.Relevant ? "category_candidate" : "none";
            // Runs after matching, so MatchLevel does not depend on requirements, and before
            // Eligibility, which reads every requirement appended here.
            Requirements(a, notice, profile, nowUtc, documents);
            if (OpportunityNationalSources.IsNational(notice))
            {
                // Vendor eligibility is not inferred from notice data; each aspect is left
                // for review of the current official bidding documents.
                string[] names = { "registration", "delivery_location", "bid_language", "bidder_restrictions", "certificates", "bid_security", "official_submission" };
                foreach (string name in names)
                    Requirement(a, "unknown", name, "Eligibility not assessed automatically from notice data. Review current official bidding documents, submission route and supporting business evidence.");
            }
            // Any failed entry makes the result "failed"; otherwise any unknown entry makes it
            // "review".
            a.Eligibility = a.Requirements.Any(r => r.StartsWith("failed |", StringComparison.Ordinal)) ? "failed" :
                a.Requirements.Any(r => r.StartsWith("unknown |", StringComparison.Ordinal)) ? "review" : "no_known_restriction";
            a.Explanation += " " + (a.Relevant ? "Match: " + a.MatchLevel + ". Technical relevance is separate from bidder eligibility." : "No contextual product/category evidence matched this seller profile.");
            OpportunityAccess.RequireRead();
            return a;
        }
    }
}
