/*
 * Works out which dated customs and import-VAT schedule applies to a shipment, then applies it to
 * lines and expenses. SelectionFor picks the tax date and the schedule identity. ProfileFor,
 * PreferenceAllowed, DutyAmount, AdditionalVatBaseCharge and RecordSelection build on that choice.
 * Shipments with CalculationRevision below 2 take older, simpler paths in most of these methods,
 * so earlier results keep their meaning. Problems reruns the same rules to list review messages in
 * five languages, taken from LandedCustomsText, while LandedCustomsUiText supplies the matching
 * form labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValroLor
{
    // Official source and review date, kept beside every schedule. Government rates
    // change frequently, so each customs profile, duty, arrangement and expense-base
    // decision must be dated and reviewed rather than inferred from an older one.
    public static class LandedCustomsRules
    {
        /// <summary>
        /// Edition tag stamped onto built-in selections; a user-applied schedule replaces it with
        /// its own revision number.
        /// </summary>
        public const string Edition = "2026-10-29";
        /// <summary>
        /// Used as the selection Source for covered Estonian schedules and, joined with the base
        /// source by "; ", as the Legal text of each Estonian vat step.
        /// </summary>
        public const string EstoniaVatSource = "https://www.emta.ee/en/business-client/taxes-and-payment/value-added-tax/vat-rates-and-supply-exempt-tax/standard-vat-rate";
        public const string EstoniaBaseSource = "https://www.emta.ee/en/business-client/taxes-and-payment/value-added-tax/taxation-goods/taxable-value-imported-goods";

        // Invariant strict date.
        public static bool Date(string value, out DateTime date)
        {
            // Accepts only the exact dash-separated year-month-day form under the invariant
            // calendar, with no time part or surrounding whitespace. Null is turned into empty and
            // fails. On failure date holds default(DateTime), so callers must check the return
            // value before comparing dates.
            return DateTime.TryParseExact(value ?? "", "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Builds the schedule identity that ProfileFor, RecordSelection, PreferenceAllowed and
        /// Problems rely on. It only reads the shipment, so evaluators can call it repeatedly
        /// without side effects.
        /// </summary>
        public static LandedCustomsSelection SelectionFor(Shipment s)
        {
            string country = LandedRoute.CustomsCountry(s);
            // A declaration date takes precedence, and a blank one falls back to the assessment
            // date. That date may itself be null, hence the ?? when TaxDate is set.
            string d = string.IsNullOrWhiteSpace(s.DeclarationDate) ? s.AssessmentDate : s.DeclarationDate;
            DateTime date;
            LandedCustomsSelection r = new LandedCustomsSelection { Country = country, TaxDate = d ?? "", Edition = Edition };
            // Dated needs a parsable date that is not later than today, so a future-dated
            // declaration counts as undated. That blocks the built-in Estonian schedule and makes
            // Problems report "date".
            r.Dated = Date(d, out date) && date <= DateTime.Today;
            UserTaxSchedule custom = UserTaxSchedule.Applied(s);
            // A user-applied schedule overrides everything, including the Dated check. Id is
            // prefixed "user-", and Edition is the revision in invariant form, so revision 3
            // records "3" and a later edit of the schedule changes the stored edition.
            if (custom != null) { r.Id = "user-" + custom.Id; r.Edition = custom.Revision.ToString(CultureInfo.InvariantCulture); r.Source = custom.Name; return r; }
            // Built-in standard-rate coverage exists only for Estonia with a valid, non-future
            // date on or after the first cutover. Earlier or undated Estonian shipments fall to
            // the generic branch, where StandardRateCovered stays false.
            if (country == "EE" && r.Dated && date >= new DateTime(2024, 1, 1))
            {
                // Dates on or after the second cutover get the later schedule, which is open-ended
                // (blank EffectiveTo). Dates between the two cutovers get the earlier schedule,
                // which is closed.
                bool higher = date >= new DateTime(2025, 7, 1);
                r.Id = higher ? "EE-ordinary-standard-20250701" : "EE-ordinary-standard-20240101";
                r.EffectiveFrom = higher ? "2025-07-01" : "2024-01-01";
                r.EffectiveTo = higher ? "" : "2025-06-30";
                r.Source = EstoniaVatSource; r.StandardRateCovered = true;
            }
            else { r.Id = country == "DZ" ? "DZ-manual-reviewed-20261018" : "generic-manual-review"; r.Source = country == "DZ" ? "Algeria profile research 2026-10-18" : ""; }
            return r;
        }

        /// <summary>
        /// Returns the profile the calculation uses. A user schedule wins outright, and
        /// pre-revision-2 shipments keep the older lookup. Otherwise the profile follows the
        /// customs country from SelectionFor, with Estonia rebuilt from the dated selection.
        /// </summary>
        public static TaxProfile ProfileFor(Shipment s)
        {
            UserTaxSchedule custom = UserTaxSchedule.Applied(s);
            // The UserDefined flag is set on the schedule's own Rules object before it is
            // returned; Problems uses it to skip the built-in Estonian checks.
            if (custom != null) { custom.Rules.UserDefined = true; return custom.Rules; }
            // Older revisions key the profile on destination country rather than on the customs
            // country derived from the route.
            if (s.CalculationRevision < 2) return TaxProfiles.For(s.DestCountry, s.CustomsCurrency);
            LandedCustomsSelection sel = SelectionFor(s);
            TaxProfile p = TaxProfiles.For(sel.Country, s.CustomsCurrency);
            if (sel.Country == "EE")
            {
                // Estonia replaces the looked-up profile with a generic one whose rate comes from
                // the selection. The later schedule gives 24m, the earlier gives 22m, and no
                // coverage gives 0m. Example: a covered date between the cutovers has
                // EffectiveFrom of the earlier schedule, so it gets 22m.
                p = TaxProfiles.Generic("EE", s.CustomsCurrency,
                    sel.StandardRateCovered ? (sel.EffectiveFrom == "2025-07-01" ? 24m : 22m) : 0m);
                // The profile is confirmed only when the rate is covered and the customs currency
                // is EUR. A covered date with another currency keeps the right rate but stays
                // unconfirmed, and Problems reports "profile".
                p.Confirmed = sel.StandardRateCovered && s.CustomsCurrency == "EUR";
                // Every vat step takes over the profile's confirmation and cites both sources;
                // steps of other kinds keep what Generic gave them.
                foreach (TaxStep st in p.Steps)
                    if (st.Kind == "vat") { st.Confirmed = p.Confirmed; st.Legal = EstoniaVatSource + "; " + EstoniaBaseSource; }
            }
            return p;
        }

        // Persist the schedule used for a calculated value and refresh it during an
        // intentional compatible recompute. Do not do this from a pure evaluator.
        public static void RecordSelection(Shipment s)
        {
            // Overwrites any earlier Id, Edition and Source on the shipment with the current
            // selection. The tax date and the coverage flags are not stored.
            LandedCustomsSelection sel = SelectionFor(s); s.CustomsRuleId = sel.Id; s.CustomsRuleEdition = sel.Edition; s.CustomsRuleSource = sel.Source;
        }

        /// <summary>
        /// Decides whether a line may use its preferential rate. From revision 2 this needs an ad
        /// valorem line with PrefEligible set, a non-negative PrefRate, a nonblank origin and Id, a
        /// parsable tax date, and at least one claim that ValidClaim accepts for this line at that
        /// date.
        /// </summary>
        public static bool PreferenceAllowed(Shipment s, ShipLine line)
        {
            DateTime date;
            // Older revisions check only the shipment-level PrefOrigin and OriginProofAvailable
            // plus the line flags; no dated claim is needed.
            if (s.CalculationRevision < 2)
                return !string.IsNullOrEmpty(s.PrefOrigin) && s.OriginProofAvailable
                    && line.PrefEligible && line.PrefRate >= 0;
            // Specific and compound lines are refused here, so Problems reports them as
            // "specificPreference" rather than "proof".
            if (line.DutyKind != "advalorem" || !line.PrefEligible || line.PrefRate < 0
                || string.IsNullOrWhiteSpace(line.OriginCountry) || string.IsNullOrWhiteSpace(line.Id)) return false;
            LandedCustomsSelection sel = SelectionFor(s);
            // Unlike the Dated flag, this parse accepts a future tax date; the claim checks then
            // compare issue and expiry dates against it.
            if (!Date(sel.TaxDate, out date)) return false;
            // A null claim list is treated as empty, which gives false.
            return (s.OriginClaims ?? new List<LandedOriginClaim>()).Any(p => ValidClaim(p, line, date));
        }

        /// <summary>
        /// A claim counts only if it is marked verified and has nonblank Id, Arrangement,
        /// ProofType, Reference and VerifiedBy. Its origin must match the line case-insensitively
        /// and its LineIds must contain the line Id. It must be issued on or before the tax date
        /// and verified on or before today. A blank ValidUntil is open-ended; otherwise it must
        /// parse and fall on or after both the tax date and the issue date. Example: expiry one day
        /// before the tax date fails.
        /// </summary>
        private static bool ValidClaim(LandedOriginClaim p, ShipLine line, DateTime at)
        {
            DateTime issue, verified, until;
            return p != null && p.Verified && !string.IsNullOrWhiteSpace(p.Id)
                && !string.IsNullOrWhiteSpace(p.Arrangement) && !string.IsNullOrWhiteSpace(p.ProofType)
                && !string.IsNullOrWhiteSpace(p.Reference) && !string.IsNullOrWhiteSpace(p.VerifiedBy)
                && string.Equals(p.OriginCountry, line.OriginCountry, StringComparison.OrdinalIgnoreCase)
                && p.LineIds != null && p.LineIds.Contains(line.Id)
                && Date(p.IssueDate, out issue) && issue <= at && Date(p.VerifiedDate, out verified) && verified <= DateTime.Today
                && (string.IsNullOrWhiteSpace(p.ValidUntil) || (Date(p.ValidUntil, out until) && until >= at && until >= issue));
        }

        /// <summary>
        /// Computes a line's duty in customs currency. Ad valorem is base × percentage / 100, and
        /// specific is quantity × rate / basis quantity; compound adds the two. Example: 500 kg at
        /// 12 per 100 kg gives 60, and a compound line with base 1000 at 5 percent adds 50 for 110,
        /// which is then passed to RoundMoney.
        /// </summary>
        public static decimal DutyAmount(Shipment s, ShipLine line, decimal customsBase, decimal percentage)
        {
            // Older revisions treat every line as ad valorem and round with R2 instead of the
            // currency-aware RoundMoney.
            if (s.CalculationRevision < 2) return LandedEngine.R2(customsBase * percentage / 100m);
            if (line.DutyKind == "advalorem") return LandedEngine.RoundMoney(s, customsBase * percentage / 100m, s.CustomsCurrency);
            // A non-ad-valorem line must be reviewed, be specific or compound, and have a
            // non-negative rate and a positive basis quantity. Otherwise the "duty" message is
            // thrown, and Problems relies on that exception to detect bad terms.
            if (!line.DutyReviewed || (line.DutyKind != "specific" && line.DutyKind != "compound")
                || line.DutySpecificRate < 0 || line.DutySpecificBasisQuantity <= 0)
                throw new InvalidOperationException(LandedCustomsText.T("duty"));
            decimal quantity;
            // The quantity source follows DutySpecificUnit. "kg" uses the line weight, and
            // "quantity" uses Qty only when QuantityUnit is not the empty string. Any other
            // non-empty code must equal DutySupplementaryUnit to use the supplementary quantity.
            if (line.DutySpecificUnit == "kg") quantity = line.WeightKg;
            else if (line.DutySpecificUnit == "quantity" && line.QuantityUnit != "") quantity = line.Qty;
            else if (line.DutySpecificUnit != "" && line.DutySpecificUnit == line.DutySupplementaryUnit) quantity = line.DutySupplementaryQuantity;
            else throw new InvalidOperationException(LandedCustomsText.T("duty"));
            // A zero or negative quantity throws its own "dutyQuantity" message, separate from the
            // "duty" message for bad terms.
            if (quantity <= 0) throw new InvalidOperationException(LandedCustomsText.T("dutyQuantity"));
            // The division is safe because the basis quantity was checked positive above; the
            // percentage term is added only for compound duty.
            return LandedEngine.RoundMoney(s, quantity * line.DutySpecificRate / line.DutySpecificBasisQuantity
                + (line.DutyKind == "compound" ? customsBase * percentage / 100m : 0m), s.CustomsCurrency);
        }

        // Unknown Estonian/special treatment stops at exclusion instead of automatically
        // adding or omitting import VAT.
        public static bool AdditionalVatBaseCharge(Shipment s, Expense e)
        {
            // Returns true only for revision-2 shipments whose customs country is Estonia, when
            // the expense was decided as first destination or known onward and its source is
            // recorded. An "excluded" treatment, a blank treatment or a missing source all return
            // false.
            return s.CalculationRevision >= 2 && LandedRoute.CustomsCountry(s) == "EE"
                && (e.VatBaseTreatment == "first_destination" || e.VatBaseTreatment == "known_onward")
                && !string.IsNullOrWhiteSpace(e.VatBaseSource);
        }

        /// <summary>
        /// Lazily yields localized review messages, so nothing runs until the result is enumerated;
        /// pre-revision-2 shipments yield none. Line messages are prefixed with the line number and
        /// a colon.
        /// </summary>
        public static IEnumerable<string> Problems(Shipment s, TaxProfile profile)
        {
            if (s.CalculationRevision < 2) yield break;
            LandedCustomsSelection sel = SelectionFor(s);
            if (!sel.Dated) yield return LandedCustomsText.T("date");
            if (s.CustomsProcedure != "ordinary_import") yield return LandedCustomsText.T("procedure");
            // When a currency is known for the customs country, that is when CustomsCurrencyOf
            // returns non-empty, the shipment's customs currency must match it.
            string profileCurrency = TaxProfiles.CustomsCurrencyOf(sel.Country, "");
            if (profileCurrency != "" && s.CustomsCurrency != profileCurrency) yield return LandedCustomsText.T("profile");
            // Built-in Estonian profiles also need standard-rate coverage and EUR; user-defined
            // profiles skip this check.
            if (!profile.UserDefined && sel.Country == "EE" && (!sel.StandardRateCovered || s.CustomsCurrency != "EUR")) yield return LandedCustomsText.T("profile");
            foreach (ShipLine line in s.Lines)
            {
                // The HS code must be exactly six ASCII digits, so null, a dotted form or an
                // eight-digit code are all reported.
                if (line.Hs6 == null || line.Hs6.Length != 6 || !line.Hs6.All(c => c >= '0' && c <= '9')) yield return line.Number + ": " + LandedCustomsText.T("classification");
                if (line.DutyConfirmed && string.IsNullOrWhiteSpace(line.DutySource)) yield return line.Number + ": " + LandedCustomsText.T("tariffSource");
                // Origin must be two uppercase ASCII letters. Lowercase codes are reported here
                // even though ValidClaim compares origins case-insensitively.
                if (line.OriginCountry == null || line.OriginCountry.Length != 2 || !line.OriginCountry.All(c => c >= 'A' && c <= 'Z')) yield return line.Number + ": " + LandedCustomsText.T("origin");
                if (line.DutyKind != "advalorem")
                {
                    // DutyAmount is called with a zero base and percentage only to run its
                    // validation. Any exception it throws, including the quantity one, is reported
                    // under the single "duty" message.
                    bool ok = true; try { DutyAmount(s, line, 0m, 0m); } catch (Exception) { ok = false; }
                    if (!ok) yield return line.Number + ": " + LandedCustomsText.T("duty");
                }
                // A preference the line claims but PreferenceAllowed rejects is reported as
                // "proof" for ad valorem lines and "specificPreference" otherwise.
                if (line.PrefEligible && line.PrefRate >= 0 && !PreferenceAllowed(s, line)) yield return line.Number + ": " + LandedCustomsText.T(line.DutyKind == "advalorem" ? "proof" : "specificPreference");
            }
            foreach (Expense e in s.Expenses)
            {
                ExpenseType t = LandedRules.TypeOf(e.Type);
                // An expense counts as decided when its treatment is one of the three known values
                // and a source is recorded.
                bool decided = new[] { "first_destination", "known_onward", "excluded" }.Contains(e.VatBaseTreatment) && !string.IsNullOrWhiteSpace(e.VatBaseSource);
                // With a built-in Estonian profile, an expense needs a decided VAT treatment when
                // it is positive, at or after the destination-port stage, applicable, not already
                // added to the customs value, and not of a computed type.
                if (!profile.UserDefined && sel.Country == "EE" && e.Current > 0 && e.Stage >= Stage.DestPort && e.Treatment != "not_applicable" && e.CustomsAdjustment != "add" && !(t != null && t.Computed) && !decided)
                    yield return LandedCustomsText.T("vatTreatment") + ": " + (e.Description ?? e.Type);
                // For any country, choosing an inclusive treatment without a source is reported,
                // while "excluded" without a source is not.
                if ((e.VatBaseTreatment == "first_destination" || e.VatBaseTreatment == "known_onward") && string.IsNullOrWhiteSpace(e.VatBaseSource))
                    yield return LandedCustomsText.T("vatSource");
            }
        }
    }

    /// <summary>
    /// Message text for Problems and for the exceptions thrown by DutyAmount.
    /// </summary>
    public static class LandedCustomsText
    {
        /// <summary>
        /// Passes the five translations in the fixed order en, fr, es, de, zh to
        /// AdditionalUiLanguages.Select together with L.Cur, so every caller must keep that
        /// argument order.
        /// </summary>
        public static string P(string en, string fr, string es, string de, string zh)
            { return AdditionalUiLanguages.Select(new[] { en, fr, es, de, zh }, L.Cur); }
        public static string T(string key)
        {
            // Any unknown key, including "vatSource" used by Problems, falls through to the
            // default message about the VAT-base source.
            switch (key)
            {
                case "date": return P("Enter the applicable customs or assessment date (YYYY-MM-DD).", "Indiquez la date douanière ou d’estimation applicable (AAAA-MM-JJ).", "Indique la fecha aduanera o de estimación (AAAA-MM-DD).", "Gültiges Zoll- oder Bewertungsdatum eingeben (JJJJ-MM-TT).", "请输入适用的海关或估算日期（年-月-日）。");
                case "procedure": return P("Review the customs procedure; automatic coverage is limited to ordinary imports.", "Vérifiez le régime douanier ; seul l’import ordinaire est couvert automatiquement.", "Revise el régimen aduanero; solo se cubren importaciones ordinarias.", "Zollverfahren prüfen; automatisch sind nur gewöhnliche Einfuhren abgedeckt.", "请审核海关程序；自动计算仅适用于普通进口。");
                case "profile": return P("No dated standard VAT profile covers these inputs.", "Aucun profil de TVA standard daté ne couvre ces données.", "No hay un perfil fechado de IVA estándar para estos datos.", "Kein datiertes Standard-MwSt.-Profil deckt diese Angaben ab.", "没有覆盖这些输入的注明日期标准增值税规则。");
                case "origin": return P("Confirm the product’s two-letter country of origin.", "Confirmez le pays d’origine du produit (deux lettres).", "Confirme el país de origen del producto (dos letras).", "Zweistelligen Warenursprung bestätigen.", "请确认产品的两位原产国代码。");
                case "classification": return P("Enter the reviewed HS classification using exactly six digits.", "Saisissez le classement SH vérifié en six chiffres exactement.", "Indique la clasificación SA revisada con exactamente seis dígitos.", "Geprüfte HS-Einreihung mit genau sechs Ziffern eingeben.", "请输入经审核的六位数字HS分类。");
                case "tariffSource": return P("Record the tariff source or reviewed customs declaration supporting the confirmed duty.", "Indiquez la source tarifaire ou la déclaration douanière vérifiée justifiant le droit confirmé.", "Indique la fuente arancelaria o declaración aduanera revisada que respalda el derecho confirmado.", "Tarifquelle oder geprüfte Zollanmeldung für den bestätigten Zoll erfassen.", "请记录支持已确认关税的税则来源或经审核的海关申报。");
                case "vatTreatment": return P("Review import VAT treatment for the post-entry charge and record its source.", "Vérifiez le traitement TVA à l’importation des frais après entrée et indiquez la source.", "Revise el tratamiento del IVA de importación del cargo posterior a la entrada e indique su fuente.", "Einfuhr-MwSt.-Behandlung der Kosten nach Eintritt prüfen und Quelle erfassen.", "请审核入境后费用的进口增值税处理并记录来源。");
                case "duty": return P("Review the specific/compound duty, rate, quantity basis and unit.", "Vérifiez le droit spécifique/composé, son taux, sa quantité de base et son unité.", "Revise el derecho específico/compuesto, tasa, cantidad base y unidad.", "Spezifischen/Mischzoll, Satz, Bezugsmenge und Einheit prüfen.", "请审核从量/复合税、税率、计税数量和单位。");
                case "dutyQuantity": return P("The quantity required for the specific duty is missing.", "La quantité nécessaire au droit spécifique manque.", "Falta la cantidad necesaria para el derecho específico.", "Die für den spezifischen Zoll erforderliche Menge fehlt.", "缺少从量税所需的数量。");
                case "proof": return P("Preference needs a verified arrangement, dated proof and covered product line.", "La préférence exige un accord vérifié, une preuve datée et la ligne couverte.", "La preferencia requiere un acuerdo verificado, prueba fechada y línea cubierta.", "Präferenz benötigt geprüftes Abkommen, datierten Nachweis und erfasste Warenposition.", "优惠税率需要经核实的安排、注明日期的证明和涵盖的产品行。");
                case "specificPreference": return P("A percentage-only preference cannot cover specific/compound duty. Review and record the complete selected duty terms.", "Une préférence en pourcentage ne couvre pas un droit spécifique/composé. Vérifiez et saisissez les conditions complètes du droit retenu.", "Una preferencia porcentual no cubre derechos específicos/compuestos. Revise y registre las condiciones completas elegidas.", "Eine reine Prozentpräferenz deckt spezifischen/Mischzoll nicht ab. Vollständige gewählte Zollbedingungen prüfen und erfassen.", "仅百分比优惠无法涵盖从量/复合税。请审核并记录完整的所选税则条件。");
                default: return P("Record the source for the import VAT base decision.", "Indiquez la source de la décision sur la base TVA à l’importation.", "Indique la fuente de la decisión sobre la base del IVA de importación.", "Quelle der Entscheidung zur Einfuhr-MwSt.-Bemessungsgrundlage angeben.", "请记录进口增值税计税基础决定的来源。");
            }
        }
    }

    /// <summary>
    /// Form labels for the customs section, built with the same five-language pattern through
    /// LandedCustomsText.P.
    /// </summary>
    public static class LandedCustomsUiText
    {
        public static string T(string key)
        {
            switch (key)
            {
                case "title": return P("Customs dates, duties and origin evidence", "Dates douanières, droits et preuves d’origine", "Fechas aduaneras, derechos y pruebas de origen", "Zolldaten, Zölle und Ursprungsnachweise", "海关日期、税费和原产地证据");
                case "terms": return P("Customs terms by product", "Conditions douanières par produit", "Condiciones aduaneras por producto", "Zollbedingungen je Produkt", "按产品的海关条件");
                case "proofs": return P("Origin evidence", "Preuves d’origine", "Pruebas de origen", "Ursprungsnachweise", "原产地证据");
                case "assessment": return P("Assessment date", "Date d’estimation", "Fecha de estimación", "Bewertungsdatum", "估算日期");
                case "declaration": return P("Declaration date", "Date de déclaration", "Fecha de declaración", "Anmeldedatum", "申报日期");
                case "unassessed": return P("Procedure not assessed", "Régime non vérifié", "Régimen sin evaluar", "Verfahren ungeprüft", "未审核程序");
                case "ordinary": return P("Ordinary import", "Importation ordinaire", "Importación ordinaria", "Gewöhnliche Einfuhr", "普通进口");
                case "other": return P("Other — manual review", "Autre — examen manuel", "Otro — revisión manual", "Anderes — manuell prüfen", "其他－人工审核");
                case "origin": return P("Origin country", "Pays d’origine", "País de origen", "Ursprungsland", "原产国");
                case "kind": return P("Duty method", "Méthode du droit", "Método del derecho", "Zollmethode", "关税方式");
                case "advalorem": return P("Percentage of value", "Pourcentage de valeur", "Porcentaje del valor", "Prozent des Wertes", "从价税率");
                case "specific": return P("Specific quantity duty", "Droit à la quantité", "Derecho por cantidad", "Mengenzoll", "从量税");
                case "compound": return P("Percentage + quantity", "Pourcentage + quantité", "Porcentaje + cantidad", "Prozent + Menge", "从价＋从量");
                case "specificRate": return P("Specific amount", "Montant spécifique", "Importe específico", "Spezifischer Betrag", "从量金额");
                case "basisQuantity": return P("Per quantity", "Par quantité", "Por cantidad", "Je Menge", "每计税数量");
                case "basisUnit": return P("Basis unit", "Unité de base", "Unidad base", "Bezugseinheit", "计税单位");
                case "suppQuantity": return P("Supplementary quantity", "Quantité supplémentaire", "Cantidad suplementaria", "Zusatzmenge", "补充数量");
                case "suppUnit": return P("Supplementary unit", "Unité supplémentaire", "Unidad suplementaria", "Zusatzeinheit", "补充单位");
                case "reviewed": return P("Duty reviewed", "Droit vérifié", "Derecho revisado", "Zoll geprüft", "税则已审核");
                case "claim": return P("Claim preference", "Demander la préférence", "Solicitar preferencia", "Präferenz beantragen", "申报优惠");
                // This text names the literal unit codes "kg" and "quantity" that DutyAmount
                // matches, so renaming either code means changing both places.
                case "coverage": return P("Use the applicable date, product origin and reviewed tariff terms. Specific amount is in customs currency: basis unit kg, quantity (explicit product unit), or a matching supplementary-unit code. Standard VAT coverage excludes special procedures and product-specific measures.", "Utilisez la date, l’origine produit et les conditions tarifaires vérifiées. Le montant spécifique est en devise douanière : kg, quantity (unité produit explicite), ou code d’unité supplémentaire correspondant. Les régimes spéciaux et mesures produits ne sont pas couverts.", "Use fecha, origen y condiciones arancelarias revisadas. Importe específico en moneda aduanera: kg, quantity (unidad explícita) o código de unidad suplementaria coincidente. No se cubren regímenes especiales ni medidas por producto.", "Gültiges Datum, Warenursprung und geprüfte Tarifbedingungen verwenden. Spezifischer Betrag in Zollwährung: kg, quantity (explizite Produkteinheit) oder passender Zusatzeinheitcode. Sonderverfahren und Produktmaßnahmen nicht abgedeckt.", "请使用适用日期、产品原产国和已审核税则。从量金额以海关货币计：单位可为kg、quantity（明确产品单位）或匹配的补充单位代码。标准增值税覆盖不包括特殊程序及产品措施。");
                case "arrangement": return P("Preferential arrangement", "Accord préférentiel", "Acuerdo preferencial", "Präferenzabkommen", "优惠安排");
                case "proofType": return P("Proof type", "Type de preuve", "Tipo de prueba", "Nachweisart", "证明类型");
                case "issued": return P("Issue date", "Date d’émission", "Fecha de emisión", "Ausstellungsdatum", "签发日期");
                case "expires": return P("Valid until (if applicable)", "Valide jusqu’au (si applicable)", "Válido hasta (si procede)", "Gültig bis (falls zutreffend)", "有效截止日期（如适用）");
                case "covered": return P("Covered products", "Produits couverts", "Productos cubiertos", "Erfasste Produkte", "涵盖产品");
                case "verified": return P("Verified", "Vérifié", "Verificado", "Geprüft", "已核实");
                case "verifier": return P("Verified by", "Vérifié par", "Verificado por", "Geprüft von", "核实人员");
                case "verifiedDate": return P("Verification date", "Date de vérification", "Fecha de verificación", "Prüfdatum", "核实日期");
                // Any key not listed above returns this origin-evidence guidance.
                default: return P("A document checkbox alone cannot establish preference. Record the arrangement, proof type/reference, applicable dates, covered products and reviewer. Different agreements require different proofs; verify eligibility against the official arrangement.", "Une case cochée ne suffit pas. Indiquez l’accord, le type/référence, les dates, les produits et le vérificateur. Les preuves diffèrent selon l’accord ; vérifiez l’éligibilité auprès de la source officielle.", "Una casilla no establece preferencia. Indique acuerdo, tipo/referencia, fechas, productos y revisor. Cada acuerdo exige pruebas diferentes; verifique la elegibilidad en la fuente oficial.", "Ein Häkchen begründet keine Präferenz. Abkommen, Nachweisart/-referenz, Daten, Produkte und Prüfer erfassen. Abkommen verlangen verschiedene Nachweise; Berechtigung offiziell prüfen.", "仅勾选文件框不足以证明优惠资格。请记录安排、证明类型/参考、适用日期、涵盖产品和核实人员。不同协议要求不同证明；请依据官方安排核实资格。");
            }
        }
        private static string P(string en, string fr, string es, string de, string zh)
            { return LandedCustomsText.P(en, fr, es, de, zh); }
    }

    /// <summary>
    /// Per-expense outcome record with public, mutable fields. State and Why start as empty strings
    /// rather than null, and PerLine stays null until it is assigned.
    /// </summary>
    public class ExpenseResult
    {
        public Expense E;
        public Party Payer;
        public LandedRules.Cell Rule;
        public bool Included;
        public decimal AmountRep;
        public decimal EstimateRep;
        public bool InCv;
        public string State = "";
        public string Why = "";
        public decimal[] PerLine;
    }
}
