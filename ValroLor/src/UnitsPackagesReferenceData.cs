/*
 * Holds reference records for locations, freight charges, units, packages and currencies as plain
 * classes with public fields. Every string field starts as an empty string rather than null.
 */
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;

namespace ValroLor {
public sealed class LocationReference {
	public string Id = "", Kind = "", Name = "", Country = "", Admin1 = "", Aliases = "";
	public double? Latitude, Longitude;
	public string Source = "", Edition = "", FacilityType = "";
	/// <summary>
	/// True only for an airport whose FacilityType is medium_airport or large_airport; any other
	/// kind or facility type gives false.
	/// </summary>
	public bool HasDefaultAirportSelection { get { return Kind == "airport" && (FacilityType == "medium_airport" || FacilityType == "large_airport"); } }
	internal string SearchName = "", SearchAliases = "";
}
public sealed class FreightChargeReference {
	public string Key = "", Code = "", Group = "", Subgroup = "", Detail = "", Name = "", Mode = "", Duplicate = "", Status = "", Source = "", Edition = "";
}
public sealed class UnitReference {
	public string Code = "", Name = "", Description = "", Symbol = "", Category = "", Status = "", Source = "", Edition = "";
}
public sealed class PackageReference {
	public string Code = "", Name = "", Description = "", NumericCode = "", Status = "", Source = "", Edition = "";
}
public sealed class CurrencyReference {
	public string Code = "", Name = "", NumericCode = "", Source = "", Edition = "";
	/// <summary>
	/// Nullable, so a record without a value stays distinguishable from one whose value is zero.
	/// </summary>
	public int? MinorUnits;
}
}
