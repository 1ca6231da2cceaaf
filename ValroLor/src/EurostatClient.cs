/*
 * Builds one bounded monthly Eurostat Comext import request for a single product and partner,
 * downloads it, and turns the JSON-stat reply into a flat, sorted list of observations with
 * coverage text and a content hash. Download validates and copies the query, builds the URL and
 * fetches text through the shared HTTP helper, then passes it to Parse. Parse validates again and
 * requires the URL to match the query exactly. It also checks every declared dimension against the
 * requested scope before decoding any cell. Any mismatch in shape, size, code or type raises a
 * FormatException prefixed with "Eurostat:", and cancellation is polled between steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    // Bounded Eurostat Comext DS-045409 import discovery.  The strict parser
    // accepts only INTRASTAT/EXTRASTAT IMPORT (flow 1), one fixed monthly
    // window, the enumerated EU reporter scope (or one reporter), one exact
    // HS6 or CN8 product, one origin/consignment partner or WORLD, and
    // VALUE_IN_EUROS, QUANTITY_IN_100KG and SUPPLEMENTARY_QUANTITY together.
    public sealed class EurostatQuery
    {
        public int Year, FromMonth, ToMonth;
        public string Reporter = "FR", Partner = "WORLD", Product = "840999";
    }

    public sealed class EurostatObservation
    {
        public string Reporter = "", ReporterName = "", Partner = "", PartnerName = "";
        public string Product = "", ProductLabel = "", Period = "", Indicator = "", IndicatorLabel = "";
        /// <summary>
        /// Parse sets Unit, Currency and Valuation from the indicator code alone, and Status holds
        /// the raw status string or empty when none was supplied.
        /// </summary>
        public string Unit = "", Currency = "", Valuation = "", Status = "";
        // Whole EUR for VALUE_IN_EUROS; 100 kg for net mass.  Null only in an
        // explicitly rendered no-published-value case.
        public decimal? Value;
        /// <summary>
        /// Parse sets Revision to the same hash as the owning report.
        /// </summary>
        public string SourceUrl = "", Revision = "";
    }

    public sealed class EurostatReport
    {
        public EurostatQuery Query = new EurostatQuery();
        public List<EurostatObservation> Observations = new List<EurostatObservation>();
        public string Dataset = "DS-045409", SourceUrl = "", SourceUpdatedRaw = "", Revision = "";
        /// <summary>
        /// Parse sets this to true when it builds the report, after every dimension has passed its
        /// checks.
        /// </summary>
        public bool ScopeComplete;
        public string Summary = "", Coverage = "";
        public DateTime RetrievedUtc;
    }

    public sealed class EurostatSnapshot
    {
        public DateTime RetrievedUtc;
        public EurostatQuery Query = new EurostatQuery();
        public int ObservationCount, ValueCount;
        public string ScopeKey = "", SourceUrl = "", SourceUpdatedRaw = "", Revision = "", Coverage = "";
    }

    public sealed class EurostatClient
    {
        /// <summary>
        /// Members and Names are parallel arrays of 27 entries, so the name at each index belongs
        /// to the code at the same index. Reordering either one alone breaks ReporterName.
        /// </summary>
        private static readonly string[] Members={"AT","BE","BG","CY","CZ","DE","DK","EE","ES","FI","FR","GR","HR","HU","IE","IT","LT","LU","LV","MT","NL","PL","PT","RO","SE","SI","SK"};
        private static readonly string[] Names={"Austria","Belgium","Bulgaria","Cyprus","Czechia","Germany","Denmark","Estonia","Spain","Finland","France","Greece","Croatia","Hungary","Ireland","Italy","Lithuania","Luxembourg","Latvia","Malta","Netherlands","Poland","Portugal","Romania","Sweden","Slovenia","Slovakia"};
        private static readonly string[] Indicators={"VALUE_IN_EUROS","QUANTITY_IN_100KG","SUPPLEMENTARY_QUANTITY"};
        private static readonly string[] Axes={"freq","reporter","partner","product","flow","indicators","time"};
        private const string Endpoint="https://ec.europa.eu/eurostat/api/comext/dissemination/statistics/1.0/data/DS-045409";
        /// <summary>
        /// MaxCharacters limits the raw response to 2,097,152 characters. MaxCells limits the
        /// decoded cube and is also the upper bound for every integer that Integer accepts.
        /// </summary>
        private const int MaxCharacters=2 * 1024 * 1024, MaxCells=5000;

        /// <summary>
        /// Returns a copy, so callers cannot reorder the array that ReporterName and Validate index
        /// into.
        /// </summary>
        public static string[] ReporterCodes{get{return (string[])Members.Clone();}}
        /// <summary>
        /// An unknown code is returned unchanged, and a null code yields an empty string.
        /// </summary>
        public static string ReporterName(string code){int i=Array.IndexOf(Members,code);return i<0?(code??""):Names[i];}

        /// <summary>
        /// A null Reporter or Partner fails here too, because neither passes the membership or
        /// pattern checks. A product must be exactly six or eight digits, and EL is refused as a
        /// partner in favour of GR.
        /// </summary>
        private static void Validate(EurostatQuery q)
        {
            if(q==null)throw new ArgumentNullException("query");
            if(q.Year<1988 || q.Year>DateTime.UtcNow.Year)throw new ArgumentException("Select a Comext reference year between 1988 and the current year.");
            if(q.FromMonth<1 || q.ToMonth>12 || q.FromMonth>q.ToMonth)throw new ArgumentException("Select one to twelve months in the same reference year.");
            if(q.Reporter!="EU27" && !Members.Contains(q.Reporter))throw new ArgumentException("Select one EU reporting country or the 27 individual EU members.");
            if(!Regex.IsMatch(q.Product??"","^(?:[0-9]{6}|[0-9]{8})$"))throw new ArgumentException("Select one exact HS6 or CN8 product code; parent/child combinations are not supported.");
            if(q.Partner!="WORLD" && (!Regex.IsMatch(q.Partner??"","^[A-Z]{2}$") || q.Partner=="EL"))throw new ArgumentException("Select WORLD or one Comext two-letter partner-country code (Greece is GR).");
        }
        /// <summary>
        /// BuildUrl, Parse and the report all use this copy, so edits to the caller's query made
        /// later cannot change the scope.
        /// </summary>
        private static EurostatQuery Copy(EurostatQuery q){return new EurostatQuery{Year=q.Year,FromMonth=q.FromMonth,ToMonth=q.ToMonth,Reporter=q.Reporter,Partner=q.Partner,Product=q.Product};}
        private static string[] Reporters(EurostatQuery q){return q.Reporter=="EU27"?Members:new[]{q.Reporter};}
        private static string[] Periods(EurostatQuery q)
        {
            // For example, FromMonth 3 and ToMonth 5 yield three strings: the four-digit year, a
            // hyphen, then 03, 04 and 05.
            return Enumerable.Range(q.FromMonth,q.ToMonth-q.FromMonth+1).Select(m=>q.Year.ToString("0000",CultureInfo.InvariantCulture)+"-"+m.ToString("00",CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// Parse compares its source URL with this exact string, so changing the parameter order or
        /// format here makes every downloaded reply fail. For EU27 over twelve months the query has
        /// 5 fixed, 27 reporter, 3 indicator and 12 time parameters.
        /// </summary>
        public string BuildUrl(EurostatQuery query)
        {
            Validate(query);
            var q=new List<string>(){"lang=en","freq=M","partner="+query.Partner,"product="+query.Product,"flow=1"};
            foreach(string r in Reporters(query))q.Add("reporter="+r);
            foreach(string i in Indicators)q.Add("indicators="+i);
            foreach(string t in Periods(query))q.Add("time="+t);
            return "https://ec.europa.eu/eurostat/api/comext/dissemination/statistics/1.0/data/DS-045409?"+string.Join("&",q.ToArray());
        }

        private static void Cancel(Func<bool> cancelled){if(cancelled!=null && cancelled())throw new OperationCanceledException("Eurostat download cancelled.");}
        public EurostatReport Download(EurostatQuery query,Func<bool> cancelled,Action<string> progress)
        {
            // The query is validated before copying, and BuildUrl validates the copy again.
            Validate(query);EurostatQuery scope=Copy(query);Cancel(cancelled);string url=BuildUrl(scope);
            if(progress!=null)progress("Eurostat: fetching one product, one partner and the selected monthly import window in three source measures.");
            string json=OpportunityEuropeHttp.GetJson(url,cancelled);Cancel(cancelled);
            var report=Parse(json,scope,url);Cancel(cancelled);
            // Only cells with a numeric value are counted; null cells are still present in
            // Observations.
            if(progress!=null)progress(report.Observations.Count(x=>x.Value.HasValue).ToString(CultureInfo.InvariantCulture)+" published Eurostat cells; missing cells remain unavailable. See each country's actual period coverage.");
            return report;
        }

        /// <summary>
        /// Map accepts only a Dictionary&lt;string,object&gt;, which is the object shape the parser
        /// output is checked against throughout.
        /// </summary>
        private static FormatException Invalid(string message){return new FormatException("Eurostat: "+message);}      private static Dictionary<string,object> Map(object value,string name){var m=value as Dictionary<string,object>;if(m==null)throw Invalid("expected "+name+" object.");return m;}
        private static object Required(Dictionary<string,object> map,string key){object v;if(!map.TryGetValue(key,out v))throw Invalid("missing "+key+".");return v;}
        private static string Text(object value,string name){var s=value as string;if(string.IsNullOrWhiteSpace(s))throw Invalid("missing/invalid "+name+" label.");return s;}
        /// <summary>
        /// Accepts only boxed numeric types, so a numeric string is rejected. A whole value from 0
        /// to MaxCells passes: 3.0 becomes 3, while 2.5, -1 and 5001 throw.
        /// </summary>
        private static int Integer(object value,string name){if(!(value is long || value is double || value is decimal || value is int)){throw Invalid("invalid "+name+".");}decimal n;try{n=Convert.ToDecimal(value,CultureInfo.InvariantCulture);}catch{throw Invalid("invalid "+name+".");}if(n<0 || n>MaxCells || n!=decimal.Truncate(n))throw Invalid("invalid "+name+".");return (int)n;}
        private sealed class Axis{public string Name;public string[] Codes;public Dictionary<string,object> Labels;}
        /// <summary>
        /// Reads one dimension and returns its codes in position order. The category index may be a
        /// code-to-position map or an ordered list of codes. The resulting code set must equal the
        /// expected set exactly, and every code needs a non-blank label.
        /// </summary>
        private static Axis ReadAxis(string name,object raw,int size,string[] expected)
        {
            Dictionary<string,object> dim=Map(raw,name);Text(Required(dim,"label"),name);
            Dictionary<string,object> cat=Map(Required(dim,"category"),name+" category");
            Dictionary<string,object> labels=Map(Required(cat,"label"),name+" category labels");string[] codes=new string[size];
            object indexObj=Required(cat,"index");
            Dictionary<string,object> positions=indexObj as Dictionary<string,object>;
            // Because the count equals size and each position must be below size and unused, the
            // map fills every slot from 0 to size-1 exactly once.
            if(positions!=null){if(positions.Count!=size)throw Invalid(name+" index cardinality differs from size.");foreach(var entry in positions){int pos=Integer(entry.Value,name+" position");if(pos>=size || codes[pos]!=null)throw Invalid(name+" positions must be unique and contiguous.");codes[pos]=entry.Key;}}
            else{var list=indexObj as List<object>;if(list==null || list.Count!=size)throw Invalid(name+" category index is invalid.");for(int i=0;i<size;i++)codes[i]=Text(list[i],name+" code");}
            // Order is taken from the response, but membership must match the request. An extra
            // reporter, a missing month or a duplicate code all fail.
            if(codes.Distinct(StringComparer.Ordinal).Count()!=size || size!=expected.Length || !new HashSet<string>(codes,StringComparer.Ordinal).SetEquals(expected))throw Invalid(name+" codes do not match the requested scope.");
            foreach(string code in codes)Text(Required(labels,code),name+":"+code);
            // The flow codes are exactly {"1"} by this point, and the loop above has already
            // required a non-blank string label for that code.
            if(name=="flow" && !string.Equals((string)labels["1"],"IMPORT",StringComparison.OrdinalIgnoreCase))throw Invalid("flow label is not IMPORT.");
            return new Axis{Name=name,Codes=codes,Labels=labels};
        }
        /// <summary>
        /// Returns cell index to raw entry. Values must be present, while status may be absent,
        /// which gives an empty result. A single status string is applied to every cell.
        /// </summary>
        private static Dictionary<int,object> Cells(object raw,int count,bool status)
        {
            var result=new Dictionary<int,object>();
            if(raw==null){if(status)return result;throw Invalid("value member must be a sparse map or list, including an empty map for no published values.");}
            var map=raw as Dictionary<string,object>;var list=raw as List<object>;
            // The round-trip comparison rejects non-canonical keys such as "07", and
            // NumberStyles.None rejects signs and whitespace.
            if(map!=null)foreach(var kv in map){int i;if(!int.TryParse(kv.Key,NumberStyles.None,CultureInfo.InvariantCulture,out i) || i<0 || i>=count || kv.Key!=i.ToString(CultureInfo.InvariantCulture))throw Invalid("cell index is outside the declared cube.");result.Add(i,kv.Value);}
            else if(list!=null){if(list.Count!=count)throw Invalid("cell list does not match cube size.");for(int i=0;i<count;i++)result.Add(i,list[i]);}
            else if(status && raw is string){for(int i=0;i<count;i++)result.Add(i,(string)raw);}
            else throw Invalid("cell values/status must be a map or list.");
            // Null entries are allowed and later become a null Value; any other non-numeric value
            // or non-string status fails.
            foreach(object v in result.Values)if(v!=null && (status?!(v is string):(!(v is long || v is double || v is decimal || v is int))))throw Invalid("invalid "+(status?"status flag":"numeric value")+".");
            return result;
        }

        public EurostatReport Parse(string json,EurostatQuery query,string sourceUrl)
        {
            // The length cap is applied before any JSON parsing.
            Validate(query);EurostatQuery scope=Copy(query);if(json==null || json.Length==0 || json.Length>MaxCharacters)throw Invalid("empty/oversized JSON-stat response.");
            // The reply is tied to the exact request, so a response for a different scope cannot
            // be labelled as this one.
            if(sourceUrl!=BuildUrl(scope))throw Invalid("source URL differs from the bounded requested scope.");
            var root=Map(MiniJson.Parse(json.TrimStart('\uFEFF')),"dataset");
            // A leading byte-order mark is stripped before parsing. Replies that carry a warning
            // or error member, or that are not version 2.0 datasets, are refused.
            if(root.ContainsKey("warning") || root.ContainsKey("error") || Text(Required(root,"class"),"class")!="dataset" || Text(Required(root,"version"),"version")!="2.0")throw Invalid("error/asynchronous or unsupported JSON-stat response; narrow the scope and retry.");
            var extension=Map(Required(root,"extension"),"extension");
            if(Text(Required(extension,"id"),"dataset id")!="DS-045409")throw Invalid("unexpected dataset.");
            List<object> idList=Required(root,"id") as List<object>,sizeList=Required(root,"size") as List<object>;var dimensions=Map(Required(root,"dimension"),"dimension");
            // Exactly seven dimensions are required, and the loop below also requires them to be
            // the seven names in Axes with none repeated.
            if(idList==null || sizeList==null || idList.Count!=7 || sizeList.Count!=7 || dimensions.Count!=7)throw Invalid("expected exactly seven response-declared dimensions.");
            var expected=new Dictionary<string,string[]>{{"freq",new[]{"M"}},{"reporter",Reporters(scope)},{"partner",new[]{scope.Partner}},{"product",new[]{scope.Product}},{"flow",new[]{"1"}},{"indicators",Indicators},{"time",Periods(scope)}};
            var axes=new List<Axis>();var seen=new HashSet<string>(StringComparer.Ordinal);int product=1;
            // The check runs before the multiply, so the product never exceeds MaxCells. With 27
            // reporters, 3 indicators and 12 months, each check passes, for example 81 ≤ 5000/12 =
            // 416, giving 972 cells.
            for(int i=0;i<7;i++){string id=Text(idList[i],"axis id");if(!Axes.Contains(id) || !seen.Add(id))throw Invalid("unexpected or repeated dimension.");int size=Integer(sizeList[i],id+" size");if(size<1 || product>MaxCells/size)throw Invalid("cube exceeds the 5000-cell budget.");product*=size;axes.Add(ReadAxis(id,Required(dimensions,id),size,expected[id]));}
            // The status member is optional; TryGetValue leaves statusObj null when it is absent.
            var values=Cells(Required(root,"value"),product,false);object statusObj;root.TryGetValue("status",out statusObj);var statuses=Cells(statusObj,product,true);
            var report=new EurostatReport{Query=scope,Dataset="DS-045409",SourceUrl=sourceUrl,SourceUpdatedRaw=Text(Required(root,"updated"),"source updated"),RetrievedUtc=DateTime.UtcNow,ScopeComplete=true};
            // Decodes the flat index row-major with the last declared axis varying fastest. With
            // the order of Axes and sizes 1,27,1,1,1,3,12, flat 40 gives time position 4
            // (remainder 3), indicator position 0 (remainder 1) and reporter position 1.
            for(int flat=0;flat<product;flat++){var dims=new Dictionary<string,string>();var labels=new Dictionary<string,string>();int rem=flat;for(int i=axes.Count-1;i>=0;i--){Axis a=axes[i];string code=a.Codes[rem%a.Codes.Length];rem/=a.Codes.Length;dims.Add(a.Name,code);labels.Add(a.Name,(string)a.Labels[code]);}
                // A missing or null cell gives a null Value rather than zero, and a number that
                // does not fit in decimal aborts the whole parse.
                object raw,statusValue;values.TryGetValue(flat,out raw);statuses.TryGetValue(flat,out statusValue);decimal? value=null;if(raw!=null){try{value=Convert.ToDecimal(raw,CultureInfo.InvariantCulture);}catch{throw Invalid("numeric value is outside decimal precision/range.");}}
                string indicator=dims["indicators"];
                // Units other than EUR and 100 kg are not inferred; supplementary quantity is
                // labelled unit unspecified.
                report.Observations.Add(new EurostatObservation{Reporter=dims["reporter"],ReporterName=labels["reporter"],Partner=dims["partner"],PartnerName=labels["partner"],Product=dims["product"],ProductLabel=labels["product"],Period=dims["time"],Indicator=indicator,IndicatorLabel=labels["indicators"],Unit=indicator=="VALUE_IN_EUROS"?"EUR":indicator=="QUANTITY_IN_100KG"?"100 kg":"unit unspecified",Currency=indicator=="VALUE_IN_EUROS"?"EUR":"",Valuation=indicator=="VALUE_IN_EUROS"?"CIF":"",Status=statusValue as string??"",Value=value,SourceUrl=sourceUrl});
            }
            // The ordinal sort makes the observation order, and therefore the hash below,
            // independent of the order of axis codes in the reply.
            report.Observations=report.Observations.OrderBy(x=>x.Reporter,StringComparer.Ordinal).ThenBy(x=>x.Period,StringComparer.Ordinal).ThenBy(x=>x.Indicator,StringComparer.Ordinal).ToList();
            var coverage=new List<string>();
            // Builds one entry per reporter and indicator, listing the months with a published
            // value and the count out of the requested months. Twelve requested months with two
            // published give "(2/12 months)".
            foreach(string r in Reporters(scope))foreach(string i in Indicators){string[] p=report.Observations.Where(x=>x.Reporter==r && x.Indicator==i && x.Value.HasValue).Select(x=>x.Period).OrderBy(x=>x,StringComparer.Ordinal).ToArray();coverage.Add(r+" "+i+": "+(p.Length==0?"not published/unavailable":string.Join(", ",p))+" ("+p.Length.ToString(CultureInfo.InvariantCulture)+"/"+Periods(scope).Length.ToString(CultureInfo.InvariantCulture)+" months)");}
            report.Coverage=string.Join("; ",coverage.ToArray());
            report.Summary="Eurostat Comext DS-045409 monthly IMPORT product-class context; "+(scope.Product.Length==6?"HS6 ":"CN8 ")+scope.Product+"; reference/nomenclature year "+scope.Year.ToString(CultureInfo.InvariantCulture)+". Annual CN classifications may change; no HS edition is inferred and no cross-year correspondence is established. Statistical value is whole EUR/CIF; net mass is 100 kg; supplementary unit unspecified, never assumed pieces. Missing cells are not published/unavailable; raw status, when supplied, is preserved without inferring its cause. WORLD includes intra-EU trade; national reporter flows are not EU external imports or domestic demand. Partner means origin for extra-EU and consignment for intra-EU imports. No country/product/partner/measure totals or unequal-period rankings are calculated. Source metadata: https://ec.europa.eu/eurostat/cache/metadata/en/ext_go_detail_sims.htm";
            // When present, the source's no-data positions are validated, appended to the summary
            // and included in the hash.
            string noData="";object noDataObj;if(extension.TryGetValue("positions-with-no-data",out noDataObj)){noData=NoDataContext(noDataObj,axes);report.Summary+=" Source positions-with-no-data: "+noData+".";}
            // RetrievedUtc is left out of the hash, so identical data downloaded at different
            // times gets the same revision.
            var text=new StringBuilder();HashField(text,report.Dataset);HashField(text,report.SourceUrl);HashField(text,report.SourceUpdatedRaw);HashField(text,noData);
            // Values are written with G29 in the invariant culture, and a missing value is written
            // as the text null.
            foreach(EurostatObservation o in report.Observations)foreach(string field in new[]{o.Reporter,o.ReporterName,o.Partner,o.PartnerName,o.Product,o.ProductLabel,o.Period,o.Indicator,o.IndicatorLabel,o.Unit,o.Currency,o.Valuation,o.Status,o.Value.HasValue?o.Value.Value.ToString("G29",CultureInfo.InvariantCulture):"null"})HashField(text,field);
            // The revision is "sha256:" followed by the lowercase hex SHA-256 of the UTF-8
            // length-prefixed field text.
            using(var sha=SHA256.Create())report.Revision="sha256:"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-","").ToLowerInvariant();
            foreach(EurostatObservation o in report.Observations)o.Revision=report.Revision;
            return report;
        }
        /// <summary>
        /// The length prefix keeps field boundaries unambiguous: "ab","c" becomes 2:ab1:c, while
        /// "a","bc" becomes 1:a2:bc.
        /// </summary>
        private static void HashField(StringBuilder builder,string field){builder.Append(field.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(field);}
        /// <summary>
        /// Each key must name one of the seven axes, and its positions must be distinct whole
        /// numbers below that axis's size. Keys are emitted in ordinal order with sorted positions,
        /// for example time=[0,3], joined by "; ".
        /// </summary>
        private static string NoDataContext(object raw,List<Axis> axes)
        {
            Dictionary<string,object> map=Map(raw,"positions-with-no-data");var result=new List<string>();
            foreach(var entry in map.OrderBy(x=>x.Key,StringComparer.Ordinal)){if(!Axes.Contains(entry.Key))throw Invalid("unknown no-data axis.");List<object> list=entry.Value as List<object>;if(list==null)throw Invalid("invalid positions-with-no-data.");int size=axes.Single(x=>x.Name==entry.Key).Codes.Length;int[] positions=list.Select(v=>Integer(v,"no-data position")).ToArray();if(positions.Distinct().Count()!=positions.Length || positions.Any(x=>x>=size))throw Invalid("no-data position is outside the declared axis.");result.Add(entry.Key+"=["+string.Join(",",positions.OrderBy(x=>x).Select(x=>x.ToString(CultureInfo.InvariantCulture)).ToArray())+"]");}
            return string.Join("; ",result.ToArray());
        }
    }
}
