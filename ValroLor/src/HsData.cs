/*
 * Loads a gzip-compressed, tab-separated HS classification file once and answers lookups from it:
 * which tariff covers a country, the national lines under an HS6, HS6 descriptions, a suggested
 * HS6 for an item, and the ad-valorem rate in a duty string. Get fills a shared cache from Load,
 * and every public lookup first calls the plan and employee access checks. Suggest and Load share
 * the same word normalisation, so rule phrases and item names compare equal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {
public class HsData {
    public List<HsTariff> Tariffs = new List<HsTariff>();
    /// <summary>
    /// Keyed "tariff|hs6" with a dot-free HS6, e.g. "3|847130"; Lines must build its key the same
    /// way.
    /// </summary>
    public Dictionary<string, List<HsLine>> ByTariffHs6 = new Dictionary<string, List<HsLine>>();
    /// <summary>
    /// Index 0 holds the French text and index 1 the English text, as Hs6Desc reads them.
    /// </summary>
    public Dictionary<string, string[]> Hs6Text = new Dictionary<string, string[]>();
    public Dictionary<string, string[]> CatDefault = new Dictionary<string, string[]>();
    public List<HsRule> Rules = new List<HsRule>();

    static HsData loaded;
    static string loadError;

    public static HsData Get(string file) {
        PlanAccess.Require("hs");
        EmployeeAccess.Require("landed.read");
        // A failed load is cached too, so later calls return null without retrying; read LoadError
        // for the reason.
        if (loaded != null || loadError != null) return loaded;
        try { loaded = Load(file); }
        catch (Exception ex) { loadError = ex.Message; }
        return loaded;
    }
    public static string LoadError { get { return loadError; } }

    static HsData Load(string file) {
        var d = new HsData();
        // Holds the whole last header line, so a header with anything after its name leaves its
        // rows unmatched and skipped.
        string kind = "";
        using (var raw = File.OpenRead(file))
        using (var gz = new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress))
        using (var r = new StreamReader(gz, Encoding.UTF8)) {
            string line;
            while ((line = r.ReadLine()) != null) {
                if (line.StartsWith("#")) { kind = line; continue; }
                var p = line.Split('\t');
                switch (kind) {
                case "#HS6":
                    // Rows with too few tab-separated fields are skipped silently in every
                    // section.
                    if (p.Length < 4) break;
                    // A repeated key overwrites the earlier row; column 1 is not stored.
                    d.Hs6Text[p[0]] = new string[] { p[2], p[3] };
                    break;
                case "#TAR":
                    if (p.Length < 7) break;
                    d.Tariffs.Add(new HsTariff {
                        Code = p[0], Countries = p[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                        Lang = p[2], Digits = Int(p[3]), Date = p[4], Lines = Int(p[5]), Licence = p[6]});
                    break;
                case "#L":
                    if (p.Length < 9) break;
                    var ln = new HsLine { Tariff = Int(p[0]), Code = p[1], Hs6 = p[2], Desc = p[3],
                        Path = p[4], DescFr = p[5], DescEn = p[6], Unit = p[7], Duty = p[8] };
                    var key = ln.Tariff + "|" + ln.Hs6;
                    List<HsLine> lst;
                    // Several lines can share one tariff and HS6, so each key keeps a list in file
                    // order.
                    if (!d.ByTariffHs6.TryGetValue(key, out lst)) d.ByTariffHs6[key] = lst = new List<HsLine>();
                    lst.Add(ln);
                    break;
                case "#RDEF":
                    if (p.Length < 3) break;
                    d.CatDefault[p[0]] = new string[] { p[1], p[2] };
                    break;
                case "#RULE":
                    if (p.Length < 3) break;
                    // Phrases are separated by '|' and each is normalised to words; phrases with
                    // no words are dropped, and the fourth column is optional.
                    d.Rules.Add(new HsRule { Category = p[0], Hs6 = p[1], Flag = p.Length > 3 ? p[3] : "",
                        Phrases = p[2].Split('|').Select(s => Words(s)).Where(w => w.Length > 0).ToArray() });
                    break;
                }
            }
        }
        return d;
    }
    /// <summary>
    /// Non-numeric text becomes 0 rather than failing the load.
    /// </summary>
    static int Int(string s) { int n; return int.TryParse(s, out n) ? n : 0; }
    /// <summary>
    /// Lowercases, splits on anything outside a-z and 0-9 (accented letters split too) and trims a
    /// plural 's' from words over three letters not ending in "ss": "Hex Bolts" gives hex, bolt,
    /// while "glass" and "gas" stay as they are.
    /// </summary>
    static string[] Words(string s) {
        return Regex.Split((s ?? "").ToLowerInvariant(), "[^a-z0-9]+").Where(w => w.Length > 0)
            .Select(w => (w.Length > 3 && w.EndsWith("s") && !w.EndsWith("ss")) ? w.Substring(0, w.Length - 1) : w)
            .ToArray();
    }

    // the tariff that covers a country (null if none)
    public HsTariff TariffFor(string iso2, out int index) {
        PlanAccess.Require("hs");
        EmployeeAccess.Require("landed.read");
        // The first tariff in file order wins, and country codes must match exactly, including
        // case.
        for (int i = 0; i < Tariffs.Count; i++)
            if (Tariffs[i].Countries.Contains(iso2)) { index = i; return Tariffs[i]; }
        index = -1; return null;
    }
    // HS codes of a tariff living under an HS6
    public List<HsLine> Lines(int tariff, string hs6) {
        PlanAccess.Require("hs");
        EmployeeAccess.Require("landed.read");
        List<HsLine> lst;
        // A miss returns a new empty list that is not stored.
        return ByTariffHs6.TryGetValue(tariff + "|" + (hs6 ?? "").Replace(".", ""), out lst) ? lst : new List<HsLine>();
    }
    public string Hs6Desc(string hs6, bool french) {
        PlanAccess.Require("hs");
        EmployeeAccess.Require("landed.read");
        hs6 = (hs6 ?? "").Replace(".", "");
        string[] fa;
        // Index 0 is French, index 1 English; "8471.30" is looked up as "847130".
        if (Hs6Text.TryGetValue(hs6, out fa)) return french ? fa[0] : fa[1];
        // nearest HS4 heading
        if (hs6.Length >= 4 && Hs6Text.TryGetValue(hs6.Substring(0, 4), out fa)) return (french ? fa[0] : fa[1]) + " (...)";
        // Reached when neither the HS6 nor its first four digits (e.g. "8471") has text.
        return "";
    }

    // suggest an HS6 for an item; empty when neither a rule nor a category default applies
    public string Suggest(string category, string name, out string flag) {
        PlanAccess.Require("hs");
        EmployeeAccess.Require("landed.read");
        flag = "";
        var ws = new HashSet<string>(Words(name));
        // The longest matching phrase wins, and on equal length the first one found is kept: for
        // "steel hex bolts", "hex bolt" (2 words) beats "bolt" (1).
        HsRule best = null; int bestLen = 0;
        foreach (var r in Rules.Where(r => r.Category == category))
            foreach (var ph in r.Phrases)
                if (ph.Length > bestLen && ph.All(ws.Contains)) { best = r; bestLen = ph.Length; }
        // A rule flagged "check" yields "check"; any other rule yields "rule".
        if (best != null) { flag = best.Flag == "check" ? "check" : "rule"; return best.Hs6; }
        string[] def;
        // A null category never matches a rule but is looked up here as "".
        if (CatDefault.TryGetValue(category ?? "", out def)) {
            // Only a "high" default gives "default"; any other confidence is reported as "check".
            flag = def[1] == "high" ? "default" : "check";
            return def[0];
        }
        return "";
    }

    // "6.5%" / "Free" -> 6.5 / 0 ; null if not an ad-valorem rate
    public static decimal? AdValorem(string duty) {
        var s = (duty ?? "").Trim();
        if (s == "") return null;
        // A listed exemption word or a bare "0" counts as a zero rate.
        if (Regex.IsMatch(s, @"^(free|exempt|exonéré|ex|libre|frei|免税|0)$", RegexOptions.IgnoreCase)) return 0;
        // Anchored to the whole string, so "6,5 %" parses to 6.5 but "6.5% + 2 EUR/kg" returns
        // null.
        var m = Regex.Match(s, @"^(\d+(?:[.,]\d+)?)\s*%$");
        decimal v;
        return (m.Success && decimal.TryParse(m.Groups[1].Value.Replace(',', '.'),
                System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out v))
            ? (decimal?)v : null;
    }
}
}
