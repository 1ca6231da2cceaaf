/*
 * Looks up exhibitors in the EIMA fair's live online catalogue within fixed request bounds. Search
 * validates the query, checks robots.txt, fetches the catalogue page and confirms it belongs to
 * the requested edition year. It then builds candidate profile URLs in one of two ways: from the
 * exhibitor-name selector, or, when the query maps to product category IDs, from up to three
 * category listing pages. Candidates are fetched round-robin across the requested brands and
 * parsed by FairImporters.ReadEimaHtml. Each row has its contact fields cleared, gets possible
 * brand claims and is published through the context. A small tag scanner, text helpers and a
 * robots.txt evaluator support every step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Net;
namespace ValroLor{public static class FairLiveEima{
/// <summary>
/// MaxProfiles caps fetched profiles per lookup (further lowered by query.Limit), MaxPerBrand caps
/// rounds per brand in name mode, and MaxCatalogueChars is 2,097,152 characters (2 × 1024 × 1024)
/// per fetched page.
/// </summary>
const string Catalogue="https://www.eima.it/en/catalogo.php",Robots="https://www.eima.it/robots.txt";const int MaxProfiles=12,MaxPerBrand=3,MaxCatalogueChars=2097152;
public static List<FairExhibitor> Search(FairLiveContext context,FairSearchQuery query,FairEdition edition)
{
 if(context==null)throw new ArgumentNullException("context");if(query==null)throw new ArgumentNullException("query");
 // Words pads and upper-cases the fair name, so this requires EIMA as a whole word; a name like
 // "EIMAX" fails.
 if(edition==null||Words(edition.Fair).IndexOf(" EIMA ",StringComparison.Ordinal)<0)throw new ArgumentException("Choose an EIMA exhibition edition for this live source.");
 // Brands become keys via FairStore.BrandKey and are deduplicated ordinally, so two spellings with
 // the same key are searched once.
 var brands=(query.Brands??new List<string>()).Where(b=>!string.IsNullOrWhiteSpace(b)).Select(FairStore.BrandKey).Distinct(StringComparer.Ordinal).ToList();
 // The category text stands in as the keyword when no free text is given, so a category-only query
 // still passes the check below.
 string keyword=(query.Text??"").Trim();if(keyword.Length==0)keyword=(query.Category??"").Trim();
 if(brands.Count==0&&keyword.Length==0)throw new ArgumentException("Choose a machinery brand or enter a company or product keyword for the official EIMA lookup.");
 if(brands.Count>20||brands.Any(b=>b.Length>128)||keyword.Length>128)throw new ArgumentException("Choose at most 20 short brand names and a short company keyword per live lookup.");
 context.Status("EIMA coverage: official exhibitor-name lookup, at most 3 profiles per brand/company keyword and 12 profiles total. Suppliers mentioning a brand only inside their descriptions are not searched across the whole directory. Products shown are the official product categories.");
 var rows=new List<FairExhibitor>();
 if(context.Cancelled())return rows;
 string robots=context.Fetch(Robots);
 // Unlike later failures, a refusal here throws after the Block notice instead of returning an
 // empty list, because no catalogue page has been requested yet.
 if(robots.Length>65536||!RobotsAllows(robots,"/en/catalogo.php")){context.Block("EIMA's current robots rules do not permit this directory lookup. No catalogue profiles were collected.");throw new FairLiveAccessException("EIMA's robots rules restrict this lookup; no alternative route was attempted.");}
 string html=context.Fetch(Catalogue);
 if(html.Length>MaxCatalogueChars)throw new InvalidOperationException("EIMA's catalogue page exceeds the bounded live lookup size. No full-directory extraction was attempted.");
 var tags=Tags(html);
 ValidateEdition(html,tags,edition.Year);
 // Current EIMA catalogue pages expose official product-category selectors whose option
 // values are category IDs. For a category query, consult at most three matching current
 // category pages, and when exhibitor names are also supplied consult only matching names
 // within those category pages. This is not a whole-directory or empty-keyword scan.
 var categories=FairProducts.CategoryIds((query.Category??"")+" "+keyword);
 // Product mode is chosen when the category or keyword text yields any category ID; otherwise
 // exhibitor names are matched against brands or the keyword.
 bool productMode=categories.Count>0;
 var candidates=productMode?ProductCandidates(context,html,tags,robots,edition,categories,brands):Candidates(html,tags,brands,keyword);
 if(candidates.Count==0){context.Status(productMode?"No matching product-category profile was returned by the checked current EIMA category links. This bounded lookup does not establish complete supplier coverage.":"No EIMA exhibitor names matched the requested brands/company keyword in the current official selector. This does not establish that no distributor or compatible-parts supplier mentions those brands in its profile.");return rows;}
 // used holds profile URLs already taken, so a profile matching two brands is fetched once;
 // fetched counts requests against the limit, including ones that later fail.
 var used=new HashSet<string>(StringComparer.Ordinal);int fetched=0;int round=0;
 // Each round takes, for every brand, the round-th candidate listing that brand; keyword-only
 // queries use the single key "", matching the "" key that Candidates stores. For example, with
 // brands A and B, candidates A:[u1,u2] and B:[u2,u3]: round 0 fetches u1 then u2, and round 1
 // skips u2 (already used) and fetches u3. A query.Limit of zero or less stops at the first
 // candidate. A disallowed profile ends the whole lookup rather than skipping to another.
 while(round<(productMode?MaxProfiles:MaxPerBrand)){foreach(string brand in brands.Count==0?new List<string>{""}:brands){if(context.Cancelled()){context.Status("EIMA lookup cancelled; only profiles already checked are shown.");return rows;}var candidate=candidates.Where(c=>c.Brands.Contains(brand)).Skip(round).FirstOrDefault();if(candidate==null||!used.Add(candidate.Url))continue;if(fetched>=Math.Min(MaxProfiles,query.Limit)){context.Limit("EIMA profile limit reached; results cover only the explicitly checked profiles.");return rows;}var profile=new Uri(candidate.Url);if(!RobotsAllows(robots,profile.PathAndQuery)){context.Block("EIMA robots rules disallow a matching profile. The source lookup stopped without requesting that profile or alternatives.");return rows;}
// ReserveProfile is the context's shared request budget; a refusal ends the lookup with the rows
// gathered so far.
if(!context.ReserveProfile(candidate.Url)){context.Limit("Live profile request budget reached; EIMA results are partial.");return rows;}
try{
 fetched++;
 string profileHtml=context.Fetch(candidate.Url);
 var exhibitors=FairImporters.ReadEimaHtml(profileHtml,edition,candidate.Url);
 // Without brands, rows are filtered again by keyword: in product mode through
 // FairProducts.Matches, otherwise by case-insensitive name containment. Email, phone, address and
 // IDs are blanked before publishing. Each requested brand found in the row name becomes an
 // unverified "possible" claim. With brands, a row is kept only if its own name matches one, even
 // when a category page listed it.
 foreach(var row in exhibitors){if(brands.Count==0 && !(productMode ? FairProducts.Matches(row, keyword, "") : row.Name.IndexOf(keyword,StringComparison.OrdinalIgnoreCase)>=0))continue;row.Email="";row.Phone="";row.Address="";row.CompanyId="";row.Id="";row.Brands = new List<FairBrandClaim>(brands.Where(b=>MatchesBrand(row.Name,b)).Select(b=>new FairBrandClaim{Brand=b,Relation="possible",EvidenceUrl=row.ProfileUrl,EvidenceText="The selected brand occurs in the official exhibitor name. The brand relationship has not been independently verified.",VerifiedUtc=""}));if(brands.Count==0 || row.Brands.Count > 0){rows.Add(row);context.Publish(row);}}
}catch(OperationCanceledException){context.Status("EIMA lookup cancelled; only profiles already checked are shown.");return rows;}
catch(FairLiveAccessException error){context.Block("EIMA restricted access: "+error.Message+" Only already checked profiles are shown.");return rows;}
catch(FairLiveLimitException error){context.Status("EIMA lookup limit reached: "+error.Message+" Only already checked profiles are shown.");return rows;}
catch(Exception error){context.Fail("EIMA profile lookup stopped: "+error.Message+" Results are partial; an unavailable source is not a no-match result.");return rows;}
}
// Each catch above returns immediately, so one failing profile ends the lookup with the partial
// rows rather than moving to the next candidate.
round++;
}
// Reached only when rounds run out; any candidate never taken is reported as bounded coverage.
if(candidates.Any(c=>!used.Contains(c.Url)))context.Limit("Additional matching EIMA names were not fetched because this lookup is deliberately bounded.");
return rows;
}
static List<Candidate> ProductCandidates(FairLiveContext context,string html,List<Tag> tags,string robots,FairEdition edition,List<string> categories,List<string> brands)
{
 // EIMA's current public catalogue exposes product-category options with values that are
 // short numeric category IDs and visible English category labels.
 int select=tags.FindIndex(t=>!t.Close&&t.Name=="select"&&Attr(t,"name").Equals("PRODOTTI",StringComparison.OrdinalIgnoreCase));
 // Category IDs are read only from this edition's live selector, so a missing selector fails
 // instead of falling back to stored IDs.
 if(select<0)throw new FormatException("EIMA's current product-category selector was not found. No historical category IDs were substituted.");
 var productUrls=new List<string>();int closeSelect=Closing(tags,select);
 // An option matches when its visible label maps to any requested category ID. Its value must be 1
 // to 12 ASCII digits before it is appended to the listing URL; anything else aborts rather than
 // being skipped.
 for(int index=select+1;index<closeSelect;index++){if(tags[index].Close||tags[index].Name!="option")continue;string label=Content(html,tags,index);string value=Attr(tags[index],"value");if(FairProducts.CategoryIds(label).Intersect(categories,StringComparer.Ordinal).Any()){if(value.Length==0||value.Length>12||value.Any(c=>c<'0'||c>'9'))throw new FormatException("A matching EIMA product category has an unrecognized current identifier.");productUrls.Add("https://www.eima.it/en/elenco_espositori.php?PRODOTTI="+value);}}
 var pairs=new List<Candidate>();var seen=new HashSet<string>(StringComparer.Ordinal);
 // The count here is taken before deduplication, so repeated matching options can trigger this
 // notice even when three or fewer distinct pages exist.
 if(productUrls.Count>3)context.Limit("Only three matching current product categories are consulted per EIMA lookup; coverage is partial.");
 // Each category page passes its own robots check; a disallowed page throws an access exception up
 // to Search instead of being skipped.
 foreach(string productUrl in productUrls.Distinct(StringComparer.Ordinal).Take(3)){if(context.Cancelled())return pairs;if(!RobotsAllows(robots,new Uri(productUrl).PathAndQuery))throw new FairLiveAccessException("EIMA's robots rules restrict this category lookup.");
 string page=context.Fetch(productUrl);
 if(page.Length>MaxCatalogueChars)throw new FormatException("The EIMA product category exceeds the bounded page size.");
 // Every category page must name the same edition year as the catalogue, so a page from another
 // edition aborts the lookup.
 var categoryTags=Tags(page);ValidateEdition(page,categoryTags,edition.Year);
 // Only anchors whose href passes ProfileUrl count as exhibitors; the anchor text serves as the
 // exhibitor name.
 for(int index=0;index<categoryTags.Count;index++){var tag=categoryTags[index];if(tag.Close||tag.Name!="a")continue;string url=ProfileUrl(Attr(tag,"href"));if(url.Length==0)continue;string name=Content(page,categoryTags,index);
 // Category pages identify category membership, while exhibitor names remain a
 // separate official field. Keep the two filters separate and conjunctive.
 var brandCandidates = brands.Count==0 ? new List<string>{""} : brands.Where(b=>MatchesBrand(name,b)).ToList();
 // seen keeps the first brand list for a profile URL, so a later anchor to the same profile adds
 // nothing.
 if(brandCandidates.Count==0 || !seen.Add(url))continue;pairs.Add(new Candidate{Url=url,Brands=brandCandidates});
 // Unlike Candidates, reaching 256 here returns the list collected so far with a notice instead of
 // throwing.
 if(pairs.Count>=256){context.Limit("EIMA matching profile list was bounded at 256 candidates.");return pairs;}
}}
 context.Status("EIMA product-category consultation: category IDs were discovered in this edition's current official selector. At most three category pages and twelve profiles are checked. Directory categories describe a listing and do not prove products physically exhibited.");
 return pairs;
}
static List<Candidate> Candidates(string html,List<Tag> tags,List<string> brands,string keyword)
{
 // The exhibitor-name selector is found by its name attribute, compared case-insensitively.
 int select=tags.FindIndex(t=>!t.Close&&t.Name=="select"&&Attr(t,"name").Equals("RAGSOC",StringComparison.OrdinalIgnoreCase));
 if(select<0)throw new FormatException("EIMA's public exhibitor-name selector was not found. Its current layout needs review.");
 int closeSelect=Closing(tags,select);var candidates=new List<Candidate>();var seen=new HashSet<string>(StringComparer.Ordinal);
 for(int index=select+1;index<closeSelect;index++)
 {
  var tag=tags[index];if(tag.Close||tag.Name!="option")continue;
  // An option whose closing tag lies outside the select means the markup is truncated, so the
  // whole lookup fails.
  int end=Closing(tags,index);if(end>=closeSelect)throw new FormatException("The EIMA exhibitor-name selector is incomplete.");
  // The option text runs from the end of its opening tag to the start of its closing tag,
  // flattened by Plain.
  string name=Plain(html.Substring(tag.End,tags[end].Start-tag.End));
  // Keyword mode stores the single brand key "" so Search's loop can select it; brand mode stores
  // every requested brand found in the name.
  var matched=brands.Count==0?(name.IndexOf(keyword,StringComparison.OrdinalIgnoreCase)>=0?new List<string>{""}:new List<string>()):brands.Where(b=>MatchesBrand(name,b)).ToList();
  if(matched.Count==0)continue;
  // Only options that already matched need a valid profile link; a bad link on such an option
  // aborts rather than being guessed.
  string raw=Attr(tag,"value"),url=ProfileUrl(raw);if(url.Length==0)throw new FormatException("A matching EIMA exhibitor has an unrecognized official profile link; it was not guessed.");
  if(seen.Add(url))candidates.Add(new Candidate{Url=url,Brands=matched});
  // The check fires on the 257th distinct candidate, so up to 256 are accepted.
  if(candidates.Count>256)throw new InvalidOperationException("Too many matching EIMA names for a bounded lookup. Choose more specific brands.");
 }
 return candidates;
}
static string ProfileUrl(string value)
{
 // Returns "" for anything unusable; Candidates treats that as an error, while ProductCandidates
 // skips the anchor.
 if(string.IsNullOrWhiteSpace(value)||value.Length>1024)return"";Uri uri;
 // Relative hrefs are resolved against the catalogue page. The result must be https on port 443 on
 // the exact catalogue host, with no user info, query or fragment.
 if(!Uri.TryCreate(new Uri(Catalogue),value,out uri)||uri.Scheme!="https"||uri.Port!=443||uri.UserInfo.Length!=0||!uri.Host.Equals("www.eima.it",StringComparison.OrdinalIgnoreCase)||uri.Query.Length!=0||uri.Fragment.Length!=0)return"";
 var parts=uri.AbsolutePath.Split(new[]{'/'},StringSplitOptions.RemoveEmptyEntries);
 // The path must be exactly three segments: "en", an all-digit ID and a lowercase ASCII slug. For
 // example, /en/123/example-name is accepted, while /en/abc/x or a capitalised slug returns "".
 if(parts.Length!=3||parts[0]!="en"||parts[1].Length==0||parts[1].Any(c=>c<'0'||c>'9')||parts[2].Length==0||parts[2].Any(c=>(c<'a'||c>'z')&&(c<'0'||c>'9')&&c!='-'))return"";return uri.AbsoluteUri;
}
internal static bool MatchesBrand(string name,string brand)
{
 // Both sides become space-padded word strings, so the match is word-bounded. A brand key with no
 // letters or digits reduces to blanks and never matches.
 string corpus=Words(name),needle=Words(FairStore.BrandKey(brand));if(needle.Trim().Length==0)return false;
 // Avoid treating "Deutz-Fahr" as a match for the shorter "Deutz" claim without an independent
 // canonical relationship. Word-bounded broader queries can still be entered deliberately.
 if(needle==" DEUTZ " && corpus.IndexOf(" DEUTZ FAHR ",StringComparison.Ordinal)>=0)return false;
 // The next search starts at the needle's trailing space, because that space can also open the
 // next occurrence.
 for(int start=corpus.IndexOf(needle,StringComparison.Ordinal);start>=0;start=corpus.IndexOf(needle,start+needle.Length-1,StringComparison.Ordinal))
 {
  int after=start+needle.Length;
  if(needle==" DEUTZ " && after+5<=corpus.Length && string.CompareOrdinal(corpus,after,"FAHR ",0,5)==0)continue;
  return true;
 }
 return false;
}
/// <summary>
/// Applies NFKC normalisation and invariant upper-casing, collapses each run of non-letter,
/// non-digit characters to one space, and pads both ends. For example, "Eima-International 2024"
/// becomes " EIMA INTERNATIONAL 2024 ", and null or empty input becomes " ".
/// </summary>
static string Words(string value){var value2=new StringBuilder(" ");bool space=true;foreach(char raw in(value??"").Normalize(NormalizationForm.FormKC).ToUpperInvariant()){char c=raw;if(char.IsLetterOrDigit(c)){value2.Append(c);space=false;}else if(!space){value2.Append(' ');space=true;}}if(!space)value2.Append(' ');return value2.ToString();}
static void ValidateEdition(string html,List<Tag> tags,int year)
{
 int title=tags.FindIndex(t=>!t.Close&&t.Name=="title");
 // The page title must contain the words EIMA INTERNATIONAL followed by the year as a separate
 // word.
 if(title<0||(Words(Content(html,tags,title)).IndexOf(" EIMA INTERNATIONAL "+year.ToString(IC)+" ",StringComparison.Ordinal)<0))throw new FormatException("EIMA's current catalogue does not identify the selected exhibition year. Historical entries were not relabelled.");
 // Prefers an element with class payoff and falls back to an h1 containing the words EXHIBITORS
 // CATALOGUE.
 int payoff=tags.FindIndex(t=>!t.Close&&Class(t,"payoff"));if(payoff<0)payoff=tags.FindIndex(t=>!t.Close&&t.Name=="h1"&&Words(Content(html,tags,tags.IndexOf(t))).IndexOf(" EXHIBITORS CATALOGUE ",StringComparison.Ordinal)>=0);
 if(payoff<0)throw new FormatException("EIMA's catalogue has no recognizable event-year header.");
 // Only four-digit tokens between 1900 and 2200 count as years; other numbers in the header are
 // ignored.
 string words=Words(Content(html,tags,payoff));var years=new List<int>();int parsed=0; foreach(string word in words.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries))if(word.Length==4&&int.TryParse(word,NumberStyles.None,IC,out parsed)&&parsed>=1900&&parsed<=2200)years.Add(parsed);
 // The header must name exactly one distinct year equal to the edition. An empty list fails the
 // count test before years[0] is read.
 if(years.Distinct().Count()!=1||years[0]!=year)throw new FormatException("EIMA's current event-year header differs from the selected edition. No profile lookup was made.");
}
// Exact bounded robots.txt evaluation using RFC 9309 longest-match semantics and an
// implicit global allow: Allow wins a longer match or a tie. Rules are evaluated only if
// their user-agent group is the longest matching group for this source's agent token.
internal static bool RobotsAllows(string text,string path)
{
 // Missing or oversized text counts as disallowed, so unreadable rules never grant access.
 if(text==null||text.Length>65536)return false;
 // A body that looks like an HTML page is treated as disallowed instead of being parsed as rules.
 if(text.IndexOf("<html",StringComparison.OrdinalIgnoreCase)>=0||text.IndexOf("<!doctype",StringComparison.OrdinalIgnoreCase)>=0)return false;
 var groups=new List<RobotGroup>();RobotGroup current=null;
 foreach(string raw in text.Split(new[]{'\r','\n'}))
 {
  // Text after # is dropped, and lines without a colon are ignored.
  string line=raw.Split(new[]{'#'})[0].Trim();int colon=line.IndexOf(':');if(colon<0)continue;
  string key=line.Substring(0,colon).Trim().ToLowerInvariant(),value=line.Substring(colon+1).Trim();
  // Consecutive user-agent lines share one group; a user-agent line after rules starts a new
  // group. An empty Allow or Disallow value adds no rule.
  if(key=="user-agent"){if(current==null||current.Rules.Count>0){current=new RobotGroup();groups.Add(current);}current.Agents.Add(value.ToLowerInvariant());}
  else if((key=="allow"||key=="disallow")&&current!=null&&value.Length>0)current.Rules.Add(new Rule{Path=value,Allow=key=="allow"});
 }
 const string agent="brivador-tradefairs";int best=-1;var rules=new List<Rule>();
 // A group scores the length of its longest agent token contained in this source's fixed agent
 // name, 0 for "*", and -1 when nothing matches.
 foreach(var group in groups){var matching=group.Agents.Where(a=>a=="*"||(a.Length>0&&agent.Contains(a))).Select(a=>a=="*"?0:a.Length).DefaultIfEmpty(-1).Max();
 // Groups tied at the best score are merged. If no group matches, the rule list stays empty and
 // everything is allowed.
 if(matching<best)continue;if(matching>best){rules.Clear();best=matching;}if(matching>=0)rules.AddRange(group.Rules);}
 int longest=-1;bool allowed=true;
 // Specificity counts pattern characters other than * and $. For example, Disallow /en/ (4)
 // against Allow /en/catalogo.php (16) leaves the catalogue path allowed.
 foreach(var rule in rules)if(RobotMatch(path,rule.Path)){int length=rule.Path.Count(c=>c!='*'&&c!='$');if(length>longest||(length==longest&&rule.Allow)){longest=length;allowed=rule.Allow;}}
 return allowed;
}
static bool RobotMatch(string path,string pattern)
{
 // A trailing $ requires the pattern to consume the whole path; without it, a pattern that is used
 // up early matches as a prefix.
 bool anchored=pattern.EndsWith("$",StringComparison.Ordinal);if(anchored)pattern=pattern.Substring(0,pattern.Length-1);
 int p=0,q=0,star=-1,mark=0;
 while(p<path.Length)
 {
  // On a mismatch after a *, matching restarts one path character further past the last star
  // position; this is greedy wildcard matching with backtracking.
  if(q==pattern.Length){if(!anchored)return true;if(star<0)return false;q=star+1;p=++mark;continue;}
  if(pattern[q]=='*'){star=q++;mark=p;}
  else if(pattern[q]==path[p]){q++;p++;}
  else if(star>=0){q=star+1;p=++mark;}
  else return false;
 }
 while(q<pattern.Length&&pattern[q]=='*')q++;return q==pattern.Length;
}
static string Attr(Tag tag,string key){string value;return tag.Attributes.TryGetValue(key,out value)?value:"";}
/// <summary>
/// Class names are split on whitespace and compared case-insensitively.
/// </summary>
static bool Class(Tag tag,string name){return Attr(tag,"class").Split((char[])null,StringSplitOptions.RemoveEmptyEntries).Contains(name,StringComparer.OrdinalIgnoreCase);}
static bool NameChar(char c){return char.IsLetterOrDigit(c)||c=='_'||c=='-'||c==':';}
/// <summary>
/// Scans markup into opening and closing tags with decoded attributes, using the character offsets
/// Start (at &lt;) and End (just past &gt;).
/// </summary>
static List<Tag> Tags(string html)
{
 var tags=new List<Tag>();int index=0;
 while((index=html.IndexOf('<',index))>=0)
 {
  if(tags.Count>=50000)throw new FormatException("EIMA's catalogue markup exceeds the bounded lookup limit.");
  // Comments are skipped whole; an unterminated comment aborts the scan.
  if(index+4<=html.Length&&string.CompareOrdinal(html,index,"<!--",0,4)==0){int end=html.IndexOf("-->",index+4,StringComparison.Ordinal);if(end<0)throw new FormatException("Incomplete EIMA catalogue comment.");index=end+3;continue;}
  int position=index+1;bool close=position<html.Length&&html[position]=='/';if(close)position++;int nameStart=position;
  // A < not followed by a name character, such as <!doctype or a stray <, is passed over.
  while(position<html.Length&&NameChar(html[position]))position++;if(position==nameStart){index++;continue;}
  var tag=new Tag{Name=html.Substring(nameStart,position-nameStart).ToLowerInvariant(),Start=index,Close=close};bool complete=false;
  while(position<html.Length){while(position<html.Length&&char.IsWhiteSpace(html[position]))position++;if(position>=html.Length)break;if(html[position]=='>'){position++;complete=true;break;}if(html[position]=='/'&&position+1<html.Length&&html[position+1]=='>'){position+=2;complete=true;break;}
   // Values may be single-quoted, double-quoted or unquoted; unquoted values end at whitespace or
   // >. An attribute without = gets "".
   int keyStart=position;while(position<html.Length&&NameChar(html[position]))position++;if(position==keyStart){position++;continue;}string key=html.Substring(keyStart,position-keyStart);while(position<html.Length&&char.IsWhiteSpace(html[position]))position++;string value="";if(position<html.Length&&html[position]=='='){position++;while(position<html.Length&&char.IsWhiteSpace(html[position]))position++;char quote=position<html.Length&&(html[position]=='\''||html[position]=='"')?html[position++]:'\0';int start=position;if(quote!=0){while(position<html.Length&&html[position]!=quote)position++;value=html.Substring(start,position-start);if(position<html.Length)position++;}else{while(position<html.Length&&!char.IsWhiteSpace(html[position])&&html[position]!='>')position++;value=html.Substring(start,position-start);} }
   // A repeated attribute keeps its last value. Keys over 256, values over 4096 or more than 128
   // attributes abort the scan.
   if(key.Length>256||value.Length>4096||tag.Attributes.Count>=128)throw new FormatException("An EIMA catalogue attribute exceeds the bounded lookup limit.");tag.Attributes[key]=WebUtility.HtmlDecode(value);
  }
  if(!complete)throw new FormatException("EIMA's catalogue ends inside a tag.");tag.End=position;index=position;
  // Script, style, noscript and template contents are skipped through their closing tag, which is
  // not recorded, so markup-like text inside them is never read as tags.
  if(!close&&(tag.Name=="script"||tag.Name=="style"||tag.Name=="noscript"||tag.Name=="template")){int rawEnd=html.IndexOf("</"+tag.Name,index,StringComparison.OrdinalIgnoreCase);if(rawEnd<0)throw new FormatException("EIMA's catalogue contains an incomplete script/style block.");int construct=html.IndexOf('>',rawEnd);if(construct<0)throw new FormatException("EIMA's catalogue contains an incomplete script/style block.");index=construct+1;continue;}
  tags.Add(tag);
 }
 return tags;
}
/// <summary>
/// Depth counts same-named tags only, so nested elements of the same name are paired correctly.
/// </summary>
static int Closing(List<Tag> tags,int index){string name=tags[index].Name;int depth=1;for(int i=index+1;i<tags.Count;i++)if(tags[i].Name==name){depth+=tags[i].Close?-1:1;if(depth==0)return i;}throw new FormatException("EIMA's catalogue is missing a closing "+name+" tag.");}
/// <summary>
/// Capped at 8192 characters between the tags and flattened by Plain.
/// </summary>
static string Content(string html,List<Tag> tags,int index){int close=Closing(tags,index);int length=tags[close].Start-tags[index].End;if(length>8192)throw new FormatException("An EIMA heading or date exceeds the expected size.");return Plain(html.Substring(tags[index].End,length));}
/// <summary>
/// Any nested markup is replaced by a space. Entities are decoded and non-breaking spaces become
/// spaces, then whitespace runs collapse to single spaces.
/// </summary>
static string Plain(string text){var value=new StringBuilder();bool inTag=false;foreach(char c in text){if(c=='<'){inTag=true;value.Append(' ');}else if(c=='>')inTag=false;else if(!inTag)value.Append(c);}
 return string.Join(" ",WebUtility.HtmlDecode(value.ToString()).Replace('\u00A0',' ').Split((char[])null,StringSplitOptions.RemoveEmptyEntries));}
/// <summary>
/// Used so year formatting and parsing never depend on the current culture.
/// </summary>
static readonly CultureInfo IC=CultureInfo.InvariantCulture;
/// <summary>
/// Candidate.Brands holds the brand keys that matched, or "" in keyword mode. Tag attribute names
/// are case-insensitive.
/// </summary>
sealed class Candidate{public string Url;public List<string> Brands=new List<string>();}sealed class Tag{public string Name;public int Start,End;public bool Close;public Dictionary<string,string> Attributes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);}
/// <summary>
/// RobotGroup collects user-agent tokens, lower-cased, and the Allow or Disallow rules that follow
/// them.
/// </summary>
sealed class Rule{public string Path;public bool Allow;}sealed class RobotGroup{public List<string> Agents=new List<string>();public List<Rule> Rules=new List<Rule>();}
}}
