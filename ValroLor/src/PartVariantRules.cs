/*
 * Finds conflicting attribute values on a part and pulls candidate attributes out of free text.
 * The conflict check compares every pair of attributes that have a value. A pair conflicts when
 * key, unit and component are equal, the values differ, and both the engine-model and engine-brand
 * scopes overlap. Extraction lowercases the text and runs a fixed series of multilingual patterns
 * through Extract. Extract skips negated matches, enforces each key's unit family, normalizes unit
 * spelling and drops duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor
{
    /// <summary>Deterministic part-variant attribute rules.</summary>
    public static class PartVariantRules
    {
        /// <summary>Returns whether a part has an unresolved attribute conflict.</summary>
        public static bool HasAttributeConflict(PartVariantRecord part)
        {
            // A null part counts as having no conflict.
            return part != null && AttributesConflict(part.Attributes);
        }

        /// <summary>Same key, unit and component, different literal value, and overlapping engine scope.</summary>
        internal static bool AttributesConflict(IEnumerable<PartVariantAttribute> attributes)
        {
            // A null list is treated as empty, and null rows or rows with an empty value are
            // dropped, so a blank value never conflicts.
            List<PartVariantAttribute> rows = (attributes ?? Enumerable.Empty<PartVariantAttribute>())
                .Where(a => a != null && !string.IsNullOrEmpty(a.Value)).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                for (int j = i + 1; j < rows.Count; j++)
                {
                    var x = rows[i];
                    var y = rows[j];
                    // Null and empty keys compare equal because both become "", and the same holds
                    // for unit and component below.
                    if (!string.Equals(x.Key ?? "", y.Key ?? "", StringComparison.Ordinal)) continue;
                    if (!string.Equals(x.Unit ?? "", y.Unit ?? "", StringComparison.Ordinal)) continue;
                    if (!string.Equals(x.Component ?? "", y.Component ?? "", StringComparison.Ordinal)) continue;
                    // Values are compared as exact text, so "5" and "5.0" still conflict.
                    if (string.Equals(x.Value, y.Value, StringComparison.Ordinal)) continue;
                    // Both scopes must overlap. For example, models "V6;V8" against "v6" with
                    // empty brands conflict, but "V6" against "V8" do not.
                    if (ScopesOverlap(x.EngineModels, y.EngineModels) && ScopesOverlap(x.EngineBrand, y.EngineBrand)) return true;
                }
            }
            return false;
        }

        private static bool ScopesOverlap(string first, string second)
        {
            string[] a = ScopeTokens(first), b = ScopeTokens(second);
            // An empty token list means unrestricted, so it overlaps any other scope.
            return a.Length == 0 || b.Length == 0 || a.Intersect(b, StringComparer.Ordinal).Any();
        }

        private static string[] ScopeTokens(string value)
        {
            // Tokens are trimmed, inner whitespace is collapsed to one space and the text is
            // uppercased, so " v  6 " matches "V 6".
            return (value ?? "").Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => Regex.Replace(t.Trim(), @"\s+", " ").ToUpperInvariant()).Where(t => t != "")
                .Distinct(StringComparer.Ordinal).ToArray();
        }

        /// <summary>Literal extraction only; negated mentions are skipped.</summary>
        public static List<PartVariantAttribute> ExtractAttributes(string text)
        {
            var rows = new List<PartVariantAttribute>();
            if (string.IsNullOrEmpty(text)) return rows;
            // All patterns are written against this lowercased copy, so free-text values and
            // snippets come out lowercase.
            string lower = text.ToLowerInvariant();
            Extract(rows, lower, @"\b(?:short[\s-]+shaft|arbre\s+court|eje\s+corto|kurze[rsn]?\s+welle)\b|短轴|短軸", "shaft_configuration", "short", false);
            Extract(rows, lower, @"\b(?:long[\s-]+shaft|arbre\s+long|eje\s+largo|lange[rsn]?\s+welle)\b|长轴|長軸", "shaft_configuration", "long", false);
            // Counts are limited to 1 through 99 with no leading zero.
            Extract(rows, lower, @"\b(?<value>[1-9][0-9]?)\s*(?:mounting\s+holes|trous\s+de\s+fixation|befestigungsbohrungen|orificios\s+de\s+montaje)\b|(?<value>[1-9][0-9]?)\s*安装孔", "mounting_holes", null, false);
            Extract(rows, lower, @"\b(?:mounting\s+holes|trous\s+de\s+fixation|befestigungsbohrungen|orificios\s+de\s+montaje)\s*[:=]\s*(?<value>[1-9][0-9]?)\b", "mounting_holes", null, false);
            Extract(rows, lower, @"\b(?<value>[1-9][0-9]?)[\s-]+hole[\s-]+mount\b|\bmounting\s*:\s*(?<value>[1-9][0-9]?)\s+bolts?\b", "mounting_holes", null, false);
            // Accepts a comma decimal, so "diameter: 12,5 mm" yields value 12.5 with unit mm.
            const string number = @"\s*[:=]?\s*(?<value>[0-9]+(?:[.,][0-9]+)?)\s*(?<unit>mm|cm|in|bar|kpa|mpa|psi|l/min|l|ml)\b";
            Extract(rows, lower, @"\b(?:diameter|diamètre|diametro|diámetro|durchmesser)" + number + "|直径" + number, "diameter", null, true);
            Extract(rows, lower, @"\b(?:length|longueur|longitud|länge)" + number + "|长度" + number, "length", null, true);
            Extract(rows, lower, @"\b(?:pressure|pression|presión|druck)" + number, "pressure", null, true);
            Extract(rows, lower, @"\b(?:capacity|capacité|capacidad|kapazität)" + number, "capacity", null, true);
            // Up to 80 letters, digits, spaces or hyphens are taken, and they must end at a
            // semicolon, pipe, line break or the end of the text.
            Extract(rows, lower, @"\b(?:housing|boîtier|carcasa|gehäuse)\s*[:=]\s*(?<value>[\p{L}\p{N} -]{1,80})(?=[;|\r\n]|$)", "housing", null, false);
            Extract(rows, lower, @"\b(?:ports|orifices|anschlüsse)\s*[:=]\s*(?<value>[\p{L}\p{N} /.-]{1,80})(?=[;|\r\n]|$)", "ports", null, false);
            return rows;
        }

        private static void Extract(List<PartVariantAttribute> rows, string text, string pattern, string key, string fixedValue, bool unit)
        {
            foreach (Match m in Regex.Matches(text, pattern, RegexOptions.CultureInvariant))
            {
                // The window is at most 20 characters and is shorter near the start of the text.
                string before = text.Substring(Math.Max(0, m.Index - 20), Math.Min(20, m.Index));
                // The negation word must end right before the match. "no long shaft" is skipped,
                // while "not the long shaft" is kept.
                if (Regex.IsMatch(before, @"\b(?:not|no|without|sans|sin|nicht|kein)\s*$")) continue;
                string value = fixedValue ?? m.Groups["value"].Value.Trim().Replace(',', '.');
                string units = unit ? m.Groups["unit"].Value : "";
                // Each key accepts only its own unit family, so "length 3 bar" is dropped.
                if ((key == "diameter" || key == "length") && !new[] { "mm", "cm", "in" }.Contains(units)) continue;
                if (key == "pressure" && !new[] { "bar", "kpa", "mpa", "psi" }.Contains(units)) continue;
                if (key == "capacity" && !new[] { "l/min", "l", "ml" }.Contains(units)) continue;
                if (units == "kpa") units = "kPa"; if (units == "mpa") units = "MPa"; if (units == "l") units = "L";
                if (units == "ml") units = "mL"; if (units == "l/min") units = "L/min";
                // A value found by more than one pattern, such as two mounting-hole phrasings, is
                // kept once.
                if (rows.Any(a => a.Key == key && a.Value == value && a.Unit == units)) continue;
                // Extracted rows have no engine scope or component, so they overlap every scope in
                // the conflict check.
                rows.Add(new PartVariantAttribute { Key = key, Value = value, Unit = units, EngineBrand = "", EngineModels = "", Component = "", Evidence = new PartVariantEvidence { Snippet = m.Value, Status = "candidate", Rights = "unknown" } });
            }
        }
    }
}
