/*
 * Builds an in-memory port directory from tab-separated rows, read from a file or from embedded
 * resources, and answers lookups, display strings and ranked searches over it. Read filters each
 * row into a Port, then either merges it into an existing entry through Enrich or adds it to All
 * and both key indexes. Canonicalize runs after each file or resource batch to fold WPI-only rows
 * into a matching UN/LOCODE port. All, byKey and byWpi are shared static state: Load resets all
 * three first, while MergeFile and MergeBundled add to whatever is already loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
	// Local maritime/port directory. The UN/LOCODE is the primary identity
	// key; a WPI number is used only when a row has no UN/LOCODE.
	// Coordinates are port/harbour anchors, not berth-exact points.
	public static class Ports
	{
		/// <summary>
		/// One entry per distinct port after merging; Search enumerates this list.
		/// </summary>
		public static readonly List<Port> All=new List<Port>();
		/// <summary>
		/// Several keys can point at the same port once rows have been merged.
		/// </summary>
		private static readonly Dictionary<string,Port> byKey=new Dictionary<string,Port>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Keyed by the bare WPI number; in Read the first port to claim a number keeps it, while
		/// Enrich overwrites.
		/// </summary>
		private static readonly Dictionary<string,Port> byWpi=new Dictionary<string,Port>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Two letters followed by three letters or digits 2-9, e.g. "DZALG".
		/// </summary>
		private static readonly Regex Code=new Regex("^[A-Z]{2}[A-Z2-9]{3}$");
		private static readonly Regex Wpi=new Regex("^WPI:[0-9]{2,6}$");
		public static bool Load(string path)
		{
			All.Clear();
			byKey.Clear();
			byWpi.Clear();
			MergeFile(path);
			// False when the file could not be read or contributed no accepted rows.
			return All.Count>0;
		}
		public static bool MergeFile(string path)
		{
			// Only IO and access errors are caught. If one occurs mid-file, rows already read stay
			// merged but Canonicalize does not run.
			try{ using(StreamReader reader=new StreamReader(path,Encoding.UTF8)) Read(reader); Canonicalize();return true; }
			catch(IOException){return false;}
			catch(UnauthorizedAccessException){return false;}
		}
		public static void MergeBundled()
		{
			string[] names=new[]{"ValroLor.Ports","ValroLor.PortsWorld"};
			foreach(string name in names)
			{
				using(Stream stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
				{
					// A missing resource is skipped.
					if(stream==null)continue;
					using(StreamReader reader=new StreamReader(stream,Encoding.UTF8))Read(reader);
				}
			}
			// Runs once after both resources, so WPI rows can bind to LOCODE rows from either one.
			Canonicalize();
		}
		private static void Read(TextReader reader)
		{
			string line; while((line=reader.ReadLine())!=null)
			{
				if(line.Trim()==""||line.TrimStart().StartsWith("#",StringComparison.Ordinal))continue;
				string[] parts=line.Split('\t');
				// Short rows read as "" for their missing trailing columns.
				Func<int,string> col=i=>i<parts.Length?parts[i].Trim():"";
				string key=col(0).ToUpperInvariant();
				bool locode=Code.IsMatch(key);
				if(!locode && !Wpi.IsMatch(key))continue;
				string country=col(5).ToUpperInvariant();
				// A LOCODE row with no country takes it from the code: "DZALG" gives "DZ".
				if(country=="" && locode) country=key.Substring(0,2);
				// The row is dropped if the country is not two letters, if a LOCODE disagrees with
				// its country prefix, or if the name is empty.
				if(!Regex.IsMatch(country,"^[A-Z]{2}$") || (locode && !key.StartsWith(country,StringComparison.Ordinal)) || col(1)=="")continue;
				string function=col(12); string source=col(15);
				// Kept functions are empty, the WPI label, or those starting with "1".
				if(function!="" && function!="WPI port/terminal"
					&& !function.StartsWith("1",StringComparison.Ordinal)) continue;
				if(source=="XX")continue;
				Port p=new Port{Locode=locode?key:"",Name=col(1),Page=col(2),Verify=col(3)=="1",Note=col(4),Country=country,Aliases=col(6),Source=col(9),Edition=col(10),Status=col(11),Function=function,WpiId=col(13),CoordinateSource=col(14),SourceStatus=source};
				// For WPI rows the number comes from the key and overrides column 13: "WPI:45635"
				// gives "45635".
				if(!locode)p.WpiId=key.Substring(4);
				double lat,lon;
				// Both coordinates are set together, or both stay unset when either fails to parse
				// or is out of range.
				if(double.TryParse(col(7),NumberStyles.Float,CultureInfo.InvariantCulture,out lat)
					&& double.TryParse(col(8),NumberStyles.Float,CultureInfo.InvariantCulture,out lon)
					&& !double.IsNaN(lat) && !double.IsNaN(lon) && Math.Abs(lat)<=90 && Math.Abs(lon)<=180)
				{p.Latitude=lat;p.Longitude=lon;}
				// Each row records its own provenance before any merge, so merged ports keep every
				// source.
				p.Provenance.Add(new PortProvenance{Identity=key,Name=p.Name,Source=p.Source==""?"Local port directory":p.Source,Edition=p.Edition,Note=p.Note,Status=p.Status,Function=p.Function,CoordinateSource=p.CoordinateSource,SourceStatus=p.SourceStatus,Latitude=p.Latitude,Longitude=p.Longitude});
				Review(p);
				// Merge order: same key first, then a WPI row whose number another port already
				// owns, otherwise a new port.
				Port existing; if(byKey.TryGetValue(key,out existing))Enrich(existing,p);
				else if(!locode && byWpi.TryGetValue(p.WpiId,out existing))
				{
					Enrich(existing,p);byKey[key]=existing;
				}
				else
				{
					All.Add(p);byKey[key]=p;
					foreach(string code in p.WpiId.Split('|'))
						if(Regex.IsMatch(code,"^[0-9]{2,6}$") && !byWpi.ContainsKey(code))byWpi[code]=p;
				}
			}
		}
		private static void Enrich(Port existing,Port reference)
		{
			// The union of both alias lists plus the incoming name, deduplicated
			// case-insensitively so the first spelling wins.
			existing.Aliases=string.Join("|",(existing.Aliases+"|"+reference.Aliases+"|"+reference.Name).Split('|').Where(x=>x!="").Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
			foreach(PortProvenance source in reference.Provenance)
				if(!existing.Provenance.Any(x=>x.Signature==source.Signature))existing.Provenance.Add(source);
			// Source and Edition are rebuilt from the full provenance list rather than appended
			// to.
			existing.Source=string.Join(" | ",existing.Provenance.Select(x=>x.Source).Where(x=>x!="").Distinct(StringComparer.Ordinal).ToArray());
			existing.Edition=string.Join(" | ",existing.Provenance.Select(x=>x.Edition).Where(x=>x!="").Distinct(StringComparer.Ordinal).ToArray());
			// For these fields the first non-empty value wins.
			if(existing.Status=="")existing.Status=reference.Status;
			if(existing.Function=="")existing.Function=reference.Function;
			if(existing.SourceStatus=="")existing.SourceStatus=reference.SourceStatus;
			// Coordinates and their source are adopted only when the existing port has none.
			if(!existing.Latitude.HasValue && reference.Latitude.HasValue)
			{
				existing.Latitude=reference.Latitude;
				existing.Longitude=reference.Longitude;
				existing.CoordinateSource=reference.CoordinateSource;
			}
			// Preserve every WPI number so either identifier still finds the
			// same port.
			existing.WpiId = string.Join("|",(existing.WpiId + "|" + reference.WpiId)
				.Split('|').Where(x=>x!="").Distinct().ToArray());
			// Every number is re-pointed in both indexes, taking it over even if another port held
			// it.
			foreach(string wpi in existing.WpiId.Split('|'))
				if(wpi!=""){byWpi[wpi]=existing;byKey["WPI:"+wpi]=existing;}
			// Re-run because the name and aliases may have changed.
			Review(existing);
		}
		// Binds WPI-only rows to a UN/LOCODE port of the same country when
		// exactly one nearby port shares one of their names.
		private static void Canonicalize()
		{
			// Runs first so the reviewed aliases take part in the name matching below.
			BindReviewedBethioua();
			// Maps "country:name" (e.g. "DZ:ORAN") to the LOCODE ports carrying that identity
			// name.
			var byName=new Dictionary<string,List<Port>>(StringComparer.Ordinal);
			foreach(Port p in All.Where(x=>x.Locode!=""))
			foreach(string n in IdentityNames(p))
			{ string key=p.CountryCode+":"+n; List<Port> ls; if(!byName.TryGetValue(key,out ls)){ls=new List<Port>();byName[key]=ls;} if(!ls.Contains(p))ls.Add(p); }
			var map=new Dictionary<Port,Port>();
			foreach(Port wpi in All.Where(x=>x.Locode=="").ToArray())
			{
				HashSet<Port> matches=new HashSet<Port>();
				foreach(string n in IdentityNames(wpi)) { List<Port> ls; if(byName.TryGetValue(wpi.CountryCode+":"+n,out ls)) foreach(Port p in ls)matches.Add(p); }
				// A candidate is dropped if it already has WPI numbers that exclude this row's, or
				// if it lies more than 10 km away.
				matches.RemoveWhere(p=>(p.WpiId!="" && !(p.WpiId.Split('|').Contains(wpi.WpiId))) || TooFar(p,wpi));
				if(matches.Count==1)map[wpi]=matches.First();
			}
			// If two WPI rows point at the same LOCODE port, neither of them binds.
			foreach(var group in map.GroupBy(x=>x.Value).Where(g=>g.Count()==1))
			{ // only bind an identity to exactly one LOCODE
				KeyValuePair<Port,Port> pair=group.First(); Port canonical=pair.Value; Port wpi=pair.Key;
				Enrich(canonical,wpi); byKey[wpi.Key]=canonical; All.Remove(wpi);
			}
		}
		/// <summary>
		/// Merges the DZBHA, DZBTA and WPI 45635 records into one reviewed
		/// Bethioua port; Arzew keeps its own identity.
		/// </summary>
		private static void BindReviewedBethioua()
		{
			string[] keys=new[]{"DZBHA","DZBTA","WPI:45635"};
			// Distinct is needed because the keys may already resolve to one port.
			Port[] aliases=keys.Select(Find).Where(p=>p!=null && p.CountryCode=="DZ").Distinct().ToArray();
			if(aliases.Length==0)return;
			// The canonical port is the first key found, in the order listed.
			Port canonical=Find("DZBHA") ?? Find("DZBTA") ?? Find("WPI:45635");
			if(canonical==null || canonical.CountryCode!="DZ")return;
			foreach(Port reference in aliases.Where(p=>p!=canonical))
			{
				Enrich(canonical,reference);
				// Every key that pointed at the absorbed port now points at the canonical one.
				foreach(string key in byKey.Where(x=>x.Value==reference).Select(x=>x.Key).ToArray())
					byKey[key]=canonical;
				All.Remove(reference);
			}
			canonical.Aliases=string.Join("|",(canonical.Aliases+"|"+canonical.Name+"|Bethioua|Bethoula|Arzew El Djedid").Split('|').Where(x=>x!="").Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
			canonical.Name="Bethioua";
			// This Port carries only a provenance entry. Merging it through Enrich adds the
			// reviewed note to the provenance, Source and Edition.
			Port award=new Port();
			award.Provenance.Add(new PortProvenance{
				Identity="reviewed:Bethioua/DZBTA/ArzewElDjedid",
				Name="Bethioua / Arzew El Djedid",
				Source="OneOcean / FindAPort (reviewed identity)",
				Edition="Identity reviewed 2026-10-29",
				Note="Arzew El Djedid; UN/LOCODE DZBTA; also known as Bethioua; Arzew listed separately. Source: https://www.findaport.com/port-of-arzew-el-djedid",
				Status="identity reviewed; current service not asserted"});
			Enrich(canonical,award);
		}
		/// <summary>
		/// Uses the haversine distance with R in km. Missing coordinates on either side count as
		/// near. Example: 0.1° of latitude is about 0.001745 rad × 6371 ≈ 11.1 km, which is too
		/// far.
		/// </summary>
		private static bool TooFar(Port a, Port b)
		{
			if(!a.Latitude.HasValue||!a.Longitude.HasValue||!b.Latitude.HasValue||!b.Longitude.HasValue)return false;
			const double R=6371; double lat1=a.Latitude.Value*Math.PI/180,lat2=b.Latitude.Value*Math.PI/180,dLat=lat2-lat1,dLon=(b.Longitude.Value-a.Longitude.Value)*Math.PI/180;
			double h=Math.Sin(dLat/2)*Math.Sin(dLat/2)+Math.Cos(lat1)*Math.Cos(lat2)*Math.Sin(dLon/2)*Math.Sin(dLon/2);
			// Min(1,h) keeps rounding from pushing Asin's argument above 1.
			double d=2*R*Math.Asin(Math.Sqrt(Math.Min(1,h)));
			return d>10;
		}
		/// <summary>
		/// Example: "Alpha Harbour" yields "ALPHAHARBOUR" and "ALPHA". "Alpha (ex Beta)" yields
		/// "ALPHAEXBETA", "ALPHA" and "BETA".
		/// </summary>
		private static IEnumerable<string> IdentityNames(Port p)
		{
			HashSet<string> names=new HashSet<string>(StringComparer.Ordinal);
			foreach(string raw in (p.Name+"|"+p.Aliases).Split('|'))
			{
				string f=Fold(raw);
				AddIdentityName(names,f);
				// Names mentioning a facility word get no stripped variants, so a terminal does
				// not match its town by name.
				if(!Regex.IsMatch(f,@"\b(DRY\s*PORT|TERMINAL|BERTH|JETTY|DEPOT|OFFSHORE|METHANIER|ANCHORAGE)\b"))
				{
					AddIdentityName(names,Regex.Replace(f,@"\s+(HARBOR|HARBOUR)$",""));
					AddIdentityName(names,Regex.Replace(f,@"\([^)]*\)"," "));
					// Bracketed alternate names are added as identities of
					// their own.
					foreach(Match alternate in Regex.Matches(f,@"\(([^)]*)\)"))
						AddIdentityName(names,Regex.Replace(alternate.Groups[1].Value,@"^(EX|FORMERLY|FORMER|AKA|ANCIEN)\s+",""));
				}
			}
			// English/French spellings of Algiers, as aliases for this port only;
			// this is deliberately not a general transliteration rule.
			if(p.Locode=="DZALG"){names.Add("ALGER");names.Add("ALGIERS");}
			return names;
		}
		private static void AddIdentityName(HashSet<string> names,string text)
		{
			// Keeps only letters and digits. Names shorter than three characters, or consisting
			// only of a generic word, are ignored.
			string normalized=Regex.Replace(text,@"[^\p{L}\p{Nd}]","");
			if(normalized.Length<3 || new[]{"PORT","HARBOUR","HARBOR","TERMINAL","CITY","NORTH","SOUTH","EAST","WEST"}.Contains(normalized))return;
			names.Add(normalized);
		}
		private static void Review(Port p)
		{
			// Inland locations and dry ports are marked for review so they are
			// not offered as sea discharge ports.
			if(new[]{"DZGHA","DZKHE","DZTBS","DZBIU","DZROU","DZTLM"}.Contains(p.Locode))
				p.ReviewReason="Inland location: source maritime function requires review; not a verified sea discharge port.";
			// Checked second, so a dry-port match replaces the inland message.
			if(Regex.IsMatch(Fold(p.Name+"|"+p.Aliases),@"\bDRY[\s-]*PORT\b"))
				p.ReviewReason="Explicit dry port / inland facility; not a sea discharge port.";
		}
		/// <summary>
		/// Lookup ignores case and surrounding spaces, and null is treated as "". A "WPI:" key
		/// missing from byKey falls back to the bare number in byWpi. Returns null on a miss.
		/// </summary>
		public static Port Find(string key){key=(key??"").Trim();Port p;if(byKey.TryGetValue(key,out p))return p;if(key.StartsWith("WPI:",StringComparison.OrdinalIgnoreCase)&&byWpi.TryGetValue(key.Substring(4),out p))return p;return null;}
		public static string NameOf(Port p)
		{
			if(p==null)return "";
			string key="tkPortName_"+p.Locode;
			string translated=L.T(key);
			// The looked-up text is used only for LOCODE ports, and only when it is neither empty
			// nor the key itself.
			return p.Locode!="" && translated!=key && translated!="" ? translated : p.Name;
		}
		/// <summary>
		/// The two-space separator is what StoredValue splits on.
		/// </summary>
		public static string Shown(Port p){return p==null?"":p.Key+"  "+NameOf(p);}
		/// <summary>
		/// Preserve the writer's identifier vocabulary while making an existing
		/// code and WPI identifier show the same port name. A plain typed
		/// string that finds no port is returned unchanged.
		/// </summary>
		public static string DisplayForStored(string value)
		{
			// Unresolved input is returned unchanged; null becomes "".
			Port p=Find(value);
			if(p==null)return value??"";
			string trimmed=(value??"").Trim().ToUpperInvariant();
			// The canonical key, or free text, shows the port's own key. Any other identifier that
			// resolves is kept as typed in front of the name.
			return trimmed==p.Key || (!Code.IsMatch(trimmed) && !Wpi.IsMatch(trimmed)) ? Shown(p) : value+"  "+NameOf(p);
		}
		/// <summary>
		/// Reads the code before the first double space. Unresolved text is returned trimmed;
		/// identifier-shaped codes are stored uppercased; a matched name is stored as the port's
		/// Key.
		/// </summary>
		public static string StoredValue(string text){string t=(text??"").Trim();int sep=t.IndexOf("  ",StringComparison.Ordinal);string code=sep>0?t.Substring(0,sep):t;Port p=Find(code);if(p==null)return t;string u=code.ToUpperInvariant();return Code.IsMatch(u)||Wpi.IsMatch(u)?u:p.Key;}
		/// <summary>
		/// True only when the stored value resolves to a port in a different country; unresolved
		/// values are never cleared.
		/// </summary>
		public static bool ShouldClearForDestinationChange(string stored,string country){Port p=Find(StoredValue(stored));country=(country??"").Trim().ToUpperInvariant();return p!=null && p.CountryCode!=country;}
		public static List<Port> Search(string country,string query,int limit)
		{
			return Search(country,query,limit,false);
		}
		public static List<Port> Search(string country,string query,int limit,bool includeReview)
		{
			// Any country other than two characters, or a limit of zero or less, gives an empty
			// list.
			country=(country??"").Trim().ToUpperInvariant();if(country.Length!=2||limit<=0)return new List<Port>();
			string q=Fold(query);
			// Results are ordered by rank, then displayed name ignoring case, then key. Ports
			// needing review are left out unless includeReview is set.
			return All.Where(p=>p.CountryCode==country && (includeReview || !p.NeedsReview)).Select(p=>new{Port=p,Rank=Rank(p,q)}).Where(x=>x.Rank>=0).OrderBy(x=>x.Rank).ThenBy(x=>NameOf(x.Port),StringComparer.OrdinalIgnoreCase).ThenBy(x=>x.Port.Key,StringComparer.Ordinal).Take(limit).Select(x=>x.Port).ToList();
		}
		/// <summary>
		/// Lower ranks are better: 0 exact identity, 1 key prefix, 2 name prefix, 3 alias prefix, 4
		/// initials, 5 substring, -1 excluded. An empty query ranks every port 10, so results fall
		/// back to name order.
		/// </summary>
		private static int Rank(Port p,string query)
		{
			if(query=="")return 10;
			string key=Fold(p.Key),name=Fold(NameOf(p));
			if(key==query)return 0;
			if(p.Provenance.Any(source=>Fold(source.Identity)==query))return 0;
			if(p.WpiId.Split('|').Any(id=>id!=""&&(Fold("WPI:"+id)==query||Fold(id)==query)))return 0;
			if(key.StartsWith(query,StringComparison.Ordinal))return 1;
			if(name.StartsWith(query,StringComparison.Ordinal))return 2;
			foreach(string alt in (p.Aliases+"|"+p.Name).Split('|'))if(Fold(alt).StartsWith(query,StringComparison.Ordinal))return 3;
			// Initials come from splitting on spaces, hyphens and "(": "NEW HAVEN" gives "NH".
			string initials=string.Concat(name.Split(new[]{' ','-','('},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Substring(0,1)).ToArray());
			if(initials.StartsWith(query,StringComparison.Ordinal))return 4;
			if(name.IndexOf(query,StringComparison.Ordinal)>=0 || Fold(p.Aliases+"|"+p.Name).IndexOf(query,StringComparison.Ordinal)>=0)return 5;
			return -1;
		}
		/// <summary>
		/// Decomposes the text, drops combining marks, uppercases and recomposes, so "é" folds to
		/// "E".
		/// </summary>
		private static string Fold(string text)
		{
			StringBuilder b=new StringBuilder();
			string t=(text??"").Trim().Normalize(NormalizationForm.FormD);
			for(int i=0;i<t.Length;i++){char c=t[i];if(CharUnicodeInfo.GetUnicodeCategory(c)!=UnicodeCategory.NonSpacingMark)b.Append(char.ToUpperInvariant(c));}
			return b.ToString().Normalize(NormalizationForm.FormC);
		}
	}
}
