/*
 * Holds in-memory reference tables of cities, airports, freight charges, units, packages and
 * currencies, all read from tab-separated text. Load clears every table and reads six files from a
 * directory. MergeBundled then adds rows from embedded resources, skipping keys already present,
 * so rows read earlier take precedence. Both feed Read, which validates each row according to the
 * table index and also builds a country-and-kind grouping for location search. Search methods
 * compare text through Fold, and port lookups go to Ports and come back as LocationReference
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {

public static class ReferenceCatalog {
/// <summary>
/// Keyed by Id without regard to case; holds only cities and airports, because ports are looked up
/// through Ports and never stored here.
/// </summary>
static readonly Dictionary<string, LocationReference> locations = new Dictionary<string, LocationReference>(StringComparer.OrdinalIgnoreCase);
static readonly Dictionary<string, FreightChargeReference> charges = new Dictionary<string, FreightChargeReference>(StringComparer.OrdinalIgnoreCase);
static readonly Dictionary<string, UnitReference> units = new Dictionary<string, UnitReference>(StringComparer.OrdinalIgnoreCase);
static readonly Dictionary<string, PackageReference> packages = new Dictionary<string, PackageReference>(StringComparer.OrdinalIgnoreCase);
static readonly Dictionary<string, CurrencyReference> currencies = new Dictionary<string, CurrencyReference>(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// Keyed as country, a bar, then kind, such as "FR|city"; each list receives the same objects
/// stored in locations.
/// </summary>
static readonly Dictionary<string, List<LocationReference>> locationGroups = new Dictionary<string, List<LocationReference>>(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// The array index is the table number given to Read: 0 cities, 1 airports, 2 charges, 3 units, 4
/// packages, 5 currencies. Files and Resources must keep the same order.
/// </summary>
static readonly string[] Files = { "locations.tsv", "airports.tsv", "charges.tsv", "units.tsv", "packages.tsv", "currencies.tsv" };
static readonly string[] Resources = { "ValroLor.ReferenceLocations", "ValroLor.ReferenceAirports", "ValroLor.ReferenceCharges", "ValroLor.ReferenceUnits", "ValroLor.ReferencePackages", "ValroLor.ReferenceCurrencies" };

public static IList<FreightChargeReference> Charges {
// Each read builds a new read-only list sorted by Key, so callers cannot change the dictionary
// through it.
get { return charges.Values.OrderBy(x => x.Key, StringComparer.Ordinal).ToList().AsReadOnly(); }
}

public static IList<UnitReference> Units {
get { return units.Values.OrderBy(x => x.Code, StringComparer.Ordinal).ToList().AsReadOnly(); }
}

public static IList<PackageReference> Packages {
get { return packages.Values.OrderBy(x => x.Code, StringComparer.Ordinal).ToList().AsReadOnly(); }
}

public static IList<CurrencyReference> CurrencyMetadata {
get {
	return currencies.Values.OrderBy(x => x.Code, StringComparer.Ordinal).ToList().AsReadOnly();
}
}

/// <summary>
/// Clearing first makes a reload replace earlier data. A missing or unreadable file is skipped,
/// since file-not-found and directory-not-found errors derive from IOException. A null or empty
/// directory leaves every table empty, and the result is true only if at least one row was kept.
/// </summary>
public static bool Load(string directory) {
	locations.Clear();
	locationGroups.Clear();
	charges.Clear();
	units.Clear();
	packages.Clear();
	currencies.Clear();
	if (!string.IsNullOrEmpty(directory)) {
		for (int i = 0; i < Files.Length; i++) {
			try {
				using (StreamReader reader = new StreamReader(Path.Combine(directory, Files[i]), Encoding.UTF8))
					Read(reader, i);
			} catch (IOException) {
				continue;
			} catch (UnauthorizedAccessException) {
				continue;
			}
		}
	}
	return locations.Count + charges.Count + units.Count + packages.Count + currencies.Count > 0;
}

/// <summary>
/// Nothing is cleared here, so calling it after Load only fills keys the files lacked. A resource
/// that is absent yields a null stream and is skipped.
/// </summary>
public static void MergeBundled() {
	for (int i = 0; i < Resources.Length; i++) {
		using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resources[i])) {
			if (stream == null)
				continue;
			using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
				Read(reader, i);
		}
	}
}

static void Read(TextReader reader, int table) {
	string line;
	while ((line = reader.ReadLine()) != null) {
		if (line.Trim() == "" || line.TrimStart().StartsWith("#", StringComparison.Ordinal))
			continue;
		string[] p = line.Split('\t');
		// Missing columns read as "", so a short row fails validation instead of throwing.
		Func<int, string> f = i => i < p.Length ? p[i].Trim() : "";
		if (table <= 1) {
			// Location columns: 0 id, 1 kind, 2 name, 3 country, 4 admin1, 5 aliases, 6 latitude,
			// 7 longitude, 8 source, 9 edition, 10 facility type. Name, source, edition and a
			// two-letter country are required.
			string id = f(0), kind = f(1), country = f(3).ToUpperInvariant(), facility = f(10);
			if (!Regex.IsMatch(country, "^[A-Z]{2}$") || f(2) == "" || f(8) == "" || f(9) == "")
				continue;
			if (kind == "city" && !Regex.IsMatch(id, "^GEONAMES:[0-9]+$"))
				continue;
			if (kind == "airport" && (!Regex.IsMatch(id, "^OURAIRPORTS:[0-9]+$") || !OpenAirport(facility)))
				continue;
			// The table index also restricts the kind, so a city row in the airports file is
			// dropped. Any kind other than city or airport fails both of these checks.
			if (table == 0 && kind != "city")
				continue;
			if (table == 1 && kind != "airport")
				continue;
			if (locations.ContainsKey(id))
				continue;
			LocationReference item = new LocationReference {
				Id = id, Kind = kind, Name = f(2), Country = country, Admin1 = f(4),
				Aliases = f(5), Source = f(8), Edition = f(9), FacilityType = facility
			};
			double lat, lon;
			// Coordinates are set only when both parse in the invariant culture and are in range.
			// For example, "48.85" and "2.35" are stored, while a latitude of "91" leaves both
			// unset.
			if (double.TryParse(f(6), NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
			 && double.TryParse(f(7), NumberStyles.Float, CultureInfo.InvariantCulture, out lon)
			 && !double.IsNaN(lat) && !double.IsNaN(lon) && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180) {
				item.Latitude = lat;
				item.Longitude = lon;
			}
			// Folded copies are computed once here, so LocationRank compares against them without
			// folding each row on every search.
			item.SearchName = Fold(item.Name);
			item.SearchAliases = Fold(item.Aliases);
			locations[id] = item;
			string groupKey = country + "|" + kind;
			List<LocationReference> group;
			if (!locationGroups.TryGetValue(groupKey, out group)) {
				group = new List<LocationReference>();
				locationGroups[groupKey] = group;
			}
			group.Add(item);
			continue;
		}
		if (table == 2) {
			// The key must equal code, mode and duplicate joined by colons, as in "123456:M:D" for
			// code 123456, mode M and duplicate D. A name, source and edition are also required.
			if (!Regex.IsMatch(f(1), "^[0-9]{6}$") || f(0) != f(1) + ":" + f(6) + ":" + f(7) || f(5) == "" || f(9) == "" || f(10) == "" || charges.ContainsKey(f(0)))
				continue;
			charges[f(0)] = new FreightChargeReference { Key = f(0), Code = f(1), Group = f(2), Subgroup = f(3),
				Detail = f(4), Name = f(5), Mode = f(6), Duplicate = f(7), Status = f(8), Source = f(9), Edition = f(10) };
			continue;
		}
		if (table == 3) {
			// code, name, description, symbol, category, status, source, edition (8 columns)
			if (!Regex.IsMatch(f(0), "^[A-Z0-9]{1,3}$") || f(1) == "" || f(5) == "X" || f(5) == "D" || units.ContainsKey(f(0)))
				continue;
			// Unit codes have one to three upper-case letters or digits. Rows with status X or D
			// are dropped before this point.
			units[f(0)] = new UnitReference { Code = f(0), Name = f(1), Description = f(2), Symbol = f(3),
				Category = f(4), Status = f(5), Source = f(6), Edition = f(7) };
			continue;
		}
		if (table == 4) {
			if (!Regex.IsMatch(f(0), "^[A-Z0-9]{2}$") || f(1) == "" || f(4) == "X" || packages.ContainsKey(f(0)))
				continue;
			// Package codes have exactly two characters, and rows with status X are dropped.
			packages[f(0)] = new PackageReference { Code = f(0), Name = f(1), Description = f(2), NumericCode = f(3), Status = f(4), Source = f(5), Edition = f(6) };
			continue;
		}
		// Any other table index is read as currencies and needs a three-letter code.
		if (!Regex.IsMatch(f(0), "^[A-Z]{3}$") || currencies.ContainsKey(f(0)))
			continue;
		int value;
		// Minor units are kept only for integers from 0 to 4. "2" gives 2, while "" or "5" gives
		// null.
		int? minorUnits = int.TryParse(f(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= 0 && value <= 4 ? value : (int?)null;
		currencies[f(0)] = new CurrencyReference { Code = f(0), Name = f(1), NumericCode = f(2), MinorUnits = minorUnits, Source = f(4), Edition = f(5) };
	}
}

static bool OpenAirport(string type) {
	// Only these four facility types count as airports. A row with any other type is dropped while
	// loading.
	return type == "large_airport" || type == "medium_airport" || type == "small_airport" || type == "seaplane_base";
}

/// <summary>Search official location records for one exact country and type.</summary>
public static List<LocationReference> SearchLocations(string country, string kind, string query, int limit) {
	return SearchLocations(country, kind, query, limit, false);
}

/// <summary>
/// Search official location records. Airports without a default selection
/// are excluded unless the caller asks for the complete set.
/// </summary>
public static List<LocationReference> SearchLocations(string country, string kind, string query, int limit, bool includeSmallAirports) {
	country = (country ?? "").Trim().ToUpperInvariant();
	kind = (kind ?? "").Trim().ToLowerInvariant();
	// The country is upper-cased first, so "fr" is accepted. A limit of zero or less returns an
	// empty list.
	if (!Regex.IsMatch(country, "^[A-Z]{2}$") || limit <= 0)
		return new List<LocationReference>();
	if (kind == "port")
		return Ports.Search(country, query, limit).Select(FromPort).ToList();
	List<LocationReference> group;
	if (!locationGroups.TryGetValue(country + "|" + kind, out group))
		return new List<LocationReference>();
	string q = Fold(query);
	// Rows ranked -1 do not match. The rest are ordered by rank, then name ignoring case, then Id,
	// which gives a stable order.
	return group
		.Where(p => kind != "airport" || p.HasDefaultAirportSelection || includeSmallAirports)
		.Select(p => new { Location = p, Rank = LocationRank(p, q) })
		.Where(x => x.Rank >= 0)
		.OrderBy(x => x.Rank).ThenBy(x => x.Location.Name, StringComparer.OrdinalIgnoreCase)
		.ThenBy(x => x.Location.Id, StringComparer.Ordinal)
		.Take(limit)
		.Select(x => x.Location)
		.ToList();
}

public static LocationReference FindLocation(string id) {
	// An exact match in the stored locations wins. Any other id, with or without a "PORT:" prefix,
	// is passed on to Ports.Find.
	id = (id ?? "").Trim();
	LocationReference item;
	if (locations.TryGetValue(id, out item))
		return item;
	// Port codes are resolved through the same facade used by cities and airports.
	Port port = Ports.Find(id.StartsWith("PORT:", StringComparison.OrdinalIgnoreCase) ? id.Substring(5) : id);
	return port == null ? null : FromPort(port);
}

public static string DisplayLocation(string id) {
	LocationReference item = FindLocation(id);
	// Yields "Name [CC] — Id" for a known id. An unknown id is returned as given, and null becomes
	// "".
	return item == null ? id ?? "" : item.Name + " [" + item.Country + "] — " + item.Id;
}

static LocationReference FromPort(Port p) {
	// The "PORT:" prefix lets FindLocation resolve this Id again through Ports.
	return new LocationReference { Id = "PORT:" + p.Key, Kind = "port", Name = Ports.NameOf(p),
		Country = p.CountryCode, Aliases = p.Aliases, Source = p.Source, Edition = p.Edition,
		Latitude = p.Latitude, Longitude = p.Longitude, FacilityType = p.Function };
}

public static int? CurrencyMinorUnits(string code) {
	CurrencyReference currency = FindCurrency(code);
	// Null covers both an unknown code and a currency whose minor units did not parse.
	return currency == null ? (int?)null : currency.MinorUnits;
}

public static CurrencyReference FindCurrency(string code) {
	CurrencyReference currency;
	return currencies.TryGetValue((code ?? "").Trim(), out currency) ? currency : null;
}

public static FreightChargeReference FindCharge(string key) {
	FreightChargeReference value;
	return charges.TryGetValue((key ?? "").Trim(), out value) ? value : null;
}
public static UnitReference FindUnit(string code) {
	UnitReference value;
	return units.TryGetValue((code ?? "").Trim(), out value) ? value : null;
}
public static PackageReference FindPackage(string code) {
	PackageReference value;
	return packages.TryGetValue((code ?? "").Trim(), out value) ? value : null;
}
public static List<FreightChargeReference> SearchCharges(string query, int limit) {
	string q = Fold(query);
	// The key and name are joined and folded per row. An empty query matches every row, and a
	// negative limit yields an empty list.
	return charges.Values
		.Where(x => Match(x.Key + "|" + x.Name, q))
		.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
		.ThenBy(x => x.Key, StringComparer.Ordinal)
		.Take(Math.Max(0, limit))
		.ToList();
}
public static List<UnitReference> SearchUnits(string query, int limit) {
	string q = Fold(query);
	return units.Values
		.Where(x => Match(x.Code + "|" + x.Name + "|" + x.Symbol, q))
		.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
		.ThenBy(x => x.Code, StringComparer.Ordinal)
		.Take(Math.Max(0, limit))
		.ToList();
}
public static List<PackageReference> SearchPackages(string query, int limit) {
	string q = Fold(query);
	return packages.Values
		.Where(x => Match(x.Code + "|" + x.Name, q))
		.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
		.ThenBy(x => x.Code, StringComparer.Ordinal)
		.Take(Math.Max(0, limit))
		.ToList();
}

static bool Match(string text, string query) {
	// The query must already be folded; only the text is folded here.
	return query == "" || Fold(text).IndexOf(query, StringComparison.Ordinal) >= 0;
}

/// <summary>
/// Lower ranks sort first: 0 exact id, 1 id prefix, 2 name prefix, 3 alias prefix, 4 substring in
/// name or aliases, and -1 no match. For example, "par" against "Paris" gives 2.
/// </summary>
static int LocationRank(LocationReference p, string q) {
	if (q == "")
		return 5;
	string id = Fold(p.Id);
	if (id == q)
		return 0;
	if (id.StartsWith(q, StringComparison.Ordinal))
		return 1;
	if (p.SearchName.StartsWith(q, StringComparison.Ordinal))
		return 2;
	// Aliases are split on '|', and each piece is tested as a prefix.
	if (p.SearchAliases.Split(new[] { '|' }).Any(a => a == q || a.StartsWith(q, StringComparison.Ordinal)))
		return 3;
	return p.SearchName.IndexOf(q, StringComparison.Ordinal) >= 0
		|| p.SearchAliases.IndexOf(q, StringComparison.Ordinal) >= 0 ? 4 : -1;
}

/// <summary>
/// Decomposes the text, drops non-spacing marks, upper-cases it in the invariant culture and
/// recomposes it. For example, "  São Paulo " becomes "SAO PAULO", and null becomes "".
/// </summary>
internal static string Fold(string value) {
	StringBuilder b = new StringBuilder();
	string text = (value ?? "").Trim().Normalize(NormalizationForm.FormD);
	for (int i = 0; i < text.Length; i++) {
		char ch = text[i];
		if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
			continue;
		b.Append(char.ToUpperInvariant(ch));
	}
	return b.ToString().Normalize(NormalizationForm.FormC);
}
}
}
