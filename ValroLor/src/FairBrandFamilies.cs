/*
 * Expands a brand into its related family names for searching and builds a note for matches that
 * came through a related name. Both methods look up one fixed table under the FairStore.BrandKey
 * form of their input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor {
public static class FairBrandFamilies {
public static List<string> SearchNames(string brand) {
    string trimmed = (brand ?? "").Trim();
    if (trimmed.Length == 0) return new List<string>();
    string[] related;
    // A brand not in the table searches only under its trimmed input; null or blank input gives an
    // empty list.
    if (!Names.TryGetValue(FairStore.BrandKey(trimmed), out related)) return new List<string> { trimmed };
    var names = new List<string> { trimmed };
    foreach (string name in related) {
        // The input comes first, and a related name is added only if no name already listed has
        // the same brand key, so the table entry matching the input is not repeated.
        if (!names.Any(n => FairStore.BrandKey(n) == FairStore.BrandKey(name))) names.Add(name);
    }
    return names;
}

public static string Reason(string brand, string foundName) {
    // An empty string means no note is needed: the names match directly, the brand is not in the
    // table, or the found name is not one of its related names.
    if (FairStore.BrandKey(brand) == FairStore.BrandKey(foundName)) return "";
    string[] related;
    if (!Names.TryGetValue(FairStore.BrandKey(brand), out related) ||
        !related.Any(n => FairStore.BrandKey(n) == FairStore.BrandKey(foundName))) return "";
    return "Found through the related name “" + foundName + "”: " + CumminsNote + ".";
}

static readonly string CumminsNote = "DCEC (Dongfeng Cummins), CCEC (Chongqing Cummins), XCEC (Xi'an Cummins) and FCEC (Foton Cummins) are Cummins joint ventures that build Cummins engines";

/// <summary>
/// Lookups use the BrandKey output with ordinal comparison, so a key here matches only when it
/// equals that output exactly.
/// </summary>
static readonly Dictionary<string, string[]> Names = new Dictionary<string, string[]>(StringComparer.Ordinal) {
    { "CUMMINS", new[] { "Cummins", "DCEC", "CCEC", "XCEC", "FCEC" } },
    { "DCEC", new[] { "DCEC", "Dongfeng Cummins", "Cummins" } },
    { "DONGFENG CUMMINS", new[] { "Dongfeng Cummins", "DCEC", "Cummins" } },
    { "CCEC", new[] { "CCEC", "Chongqing Cummins", "Cummins" } },
    { "CHONGQING CUMMINS", new[] { "Chongqing Cummins", "CCEC", "Cummins" } },
    { "XCEC", new[] { "XCEC", "Xi'an Cummins", "Cummins" } },
    { "XI'AN CUMMINS", new[] { "Xi'an Cummins", "XCEC", "Cummins" } },
    { "FCEC", new[] { "FCEC", "Foton Cummins", "Cummins" } },
    { "FOTON CUMMINS", new[] { "Foton Cummins", "FCEC", "Cummins" } },
};
}
}
