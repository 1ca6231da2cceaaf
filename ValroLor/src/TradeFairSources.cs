/*
 * Registers the translated interface text for trade fair product search, and provides a built-in
 * list of fair editions with their directory status and notes. It also adds any missing editions
 * to a FairStore, checks JSON text against size and nesting limits before handing it to MiniJson,
 * and offers helpers that read fields from the parsed dictionaries. FairSqliteDb calls the native
 * sqlite3 library directly, using NUL-terminated UTF-8 byte arrays. Its usual sequence is: open
 * with the constructor, then Execute, Query, Visit, Scalar or PrepareCommand, then Dispose. Each
 * statement is finalized or reset before its method returns, even when that method throws.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace ValroLor {
internal static class TradeFairsProductText {
 /// <summary>
 /// Each a(...) call passes a key and then five texts, in English, French, Spanish, German and
 /// Chinese order. Keys with the fairRole_ and fairScope_ prefixes end in lowercase underscore
 /// codes such as oe_supplier and company_website.
 /// </summary>
 internal static void Add(){Action<string,string,string,string,string,string> a=L.A;
a("fairUnifiedSearch","Search product, part reference, company or brand","Rechercher un produit, une référence, une entreprise ou une marque","Buscar producto, referencia, empresa o marca","Produkt, Teilenummer, Firma oder Marke suchen","搜索产品、零件编号、公司或品牌");
a("fairOptionalBrands","Brands (optional)","Marques (facultatif)","Marcas (opcional)","Marken (optional)","品牌（可选）");
a("fairSearchIndexed","Search saved data","Rechercher localement","Buscar datos guardados","Gespeicherte Daten suchen","搜索已保存数据");
a("fairIndexedReady","Search saved fair data instantly. Use Search live for an online lookup, then save useful suppliers.","Recherchez les données enregistrées. Utilisez la recherche en ligne puis enregistrez les fournisseurs utiles.","Busque datos guardados. Use la búsqueda en línea y guarde proveedores útiles.","Gespeicherte Daten durchsuchen. Online suchen und interessante Lieferanten speichern.","搜索已保存数据；使用实时搜索在线查询并保存有用供应商。");
a("fairIndexedEmpty","No saved records match. Adjust the filters, search live or import a permitted catalogue in Sources.","Aucune fiche correspondante. Ajustez les filtres, cherchez en ligne ou importez un catalogue autorisé dans Sources.","Sin coincidencias. Ajuste filtros, busque en línea o importe un catálogo autorizado en Fuentes.","Keine Treffer. Filter anpassen, online suchen oder ein erlaubtes Verzeichnis unter Quellen importieren.","无匹配记录。请调整筛选、在线搜索或在来源中导入获准名录。");
a("fairSearchingIndexed","Searching saved fair data…","Recherche dans les données enregistrées…","Buscando datos guardados…","Gespeicherte Daten werden durchsucht…","正在搜索已保存数据…");
a("fairSearchCancelled","Search cancelled. Previous results are retained.","Recherche annulée. Résultats précédents conservés.","Búsqueda cancelada. Se conservan los resultados anteriores.","Suche abgebrochen. Bisherige Ergebnisse bleiben erhalten.","搜索已取消，保留之前的结果。");
a("fairSupplierRole","Supplier type","Type de fournisseur","Tipo de proveedor","Lieferantentyp","供应商类型");
a("fairMoreFilters","More filters","Autres filtres","Más filtros","Weitere Filter","更多筛选");
a("fairAllSuppliers","All supplier types","Tous les types","Todos los tipos","Alle Lieferantentypen","所有供应商类型");
a("fairRole_component_manufacturer","Component manufacturer","Fabricant de composants","Fabricante de componentes","Komponentenhersteller","零部件制造商");
a("fairRole_oe_supplier","Original equipment supplier","Fournisseur de première monte","Proveedor de equipo original","Erstausrüster","原装配套供应商");
a("fairRole_authorized_distributor","Authorized distributor","Distributeur agréé","Distribuidor autorizado","Autorisierter Händler","授权经销商");
a("fairRole_aftermarket_manufacturer","Aftermarket manufacturer","Fabricant de pièces de rechange","Fabricante de recambios","Ersatzteilhersteller","售后零件制造商");
a("fairRole_reseller","Reseller","Revendeur","Revendedor","Wiederverkäufer","转售商");
a("fairProductSource","Product evidence","Preuve produit","Prueba del producto","Produktnachweis","产品证据");
a("fairAllProductSources","All product sources","Toutes les sources produit","Todas las fuentes","Alle Produktquellen","所有产品来源");
a("fairScope_fair_directory","Listed by fair directory","Répertorié par le salon","Listado por la feria","Im Messeverzeichnis gelistet","官方展会名录列明");
a("fairScope_company_website","Company website capability","Offre du site de l’entreprise","Oferta en la web de la empresa","Angebot auf der Firmenwebsite","公司网站所述供应能力");
a("fairEnrichWebsite","Check website products","Vérifier les produits du site","Consultar productos web","Website-Produkte prüfen","查询网站产品");
a("fairEnrichWorking","Checking the published company website for missing product details…","Vérification du site de l’entreprise pour les produits manquants…","Consultando la web de la empresa…","Firmenwebsite auf fehlende Produktangaben prüfen…","正在查询公司公布网站中的缺失产品资料…");
a("fairReviewWebsite","Review website findings","Vérifier les résultats du site","Revisar resultados web","Website-Ergebnisse prüfen","审核网站查询结果");
a("fairSaveWebsiteFindings","Save selected findings","Enregistrer la sélection","Guardar seleccionados","Auswahl speichern","保存选中的结果");
a("fairWebsiteFindingsSaved","Selected website findings saved with their sources and dates.","Résultats enregistrés avec leurs sources et dates.","Resultados guardados con fuentes y fechas.","Ausgewählte Ergebnisse mit Quellen und Datum gespeichert.","已保存选中结果及其来源与日期。");
a("fairProductEvidence","Product and supplier evidence","Preuves produit et fournisseur","Pruebas de productos y proveedores","Produkt- und Lieferantennachweise","产品及供应商证据");
a("fairWebsiteScopeNote","Company website evidence describes what the company offers. It does not confirm what it displays at this fair. Review the selected findings before saving.","Le site décrit l’offre de l’entreprise, sans confirmer les produits exposés à ce salon. Vérifiez la sélection avant d’enregistrer.","La web describe la oferta de la empresa; no confirma lo expuesto en esta feria. Revise antes de guardar.","Die Firmenwebsite beschreibt das Angebot; sie bestätigt keine auf dieser Messe gezeigten Produkte. Auswahl vor dem Speichern prüfen.","公司网站证据说明其供应能力，不能证明该产品在本届展会展出。请审核后保存。");}
}
public static class FairSources {
 static Func<FairEdition,string> nbe;
 /// <summary>
 /// Every edition built here starts with the same defaults: Completeness "not_imported",
 /// PermissionStatus "unverified", empty PermissionEvidence, RedistributionAllowed false, and one
 /// fixed VerifiedUtc stamp.
 /// </summary>
 static FairEdition Edition(string id,string fair,int year,string start,string end,string country,string city,string url,string coverage){
  return new FairEdition{Id=id,Fair=fair,Year=year,StartDate=start,EndDate=end,Country=country,City=city,DirectoryUrl=url,Completeness="not_imported",PermissionStatus="unverified",PermissionEvidence="",RedistributionAllowed=false,VerifiedUtc="2026-10-23T23:35:00Z"};
 }
 /// <summary>
 /// Matches fixed edition ids with ordinal, case-sensitive == tests. Any id not listed returns
 /// "unverified", including intermat-2027, a differently cased id such as "EIMA-2026", or null.
 /// </summary>
 public static string DirectoryStatus(string editionId){
  if(editionId=="bauma-2025"||editionId=="agritechnica-2025"||editionId=="automechanika-2026")return"historical";
  if(editionId=="bauma-2028"||editionId=="agritechnica-2027"||editionId=="automechanika-2028")return"not_yet_published";
  if(editionId=="eima-2026")return"published";
  if(editionId=="bauma-china-2026"||editionId=="automechanika-dubai-2026")return"published";
  if(editionId=="conexpo-2029"||editionId=="bauma-india-2028"||editionId=="minexpo-2028"||editionId=="hillhead-2028")return"not_yet_published";
  if(editionId=="sitp-2026")return"official_browser";
  if(editionId=="conexpo-2026"||editionId=="bauma-india-2026"||editionId=="hillhead-2026")return"historical";
  return"unverified";
 }
 /// <summary>
 /// The checks run in a fixed order. A null edition gives "unverified". If FairSeries.IsHistorical
 /// reports true for DateTime.Today, the result is "historical". Any Completeness other than
 /// "not_imported" gives "published". Only after those does the id table apply. For example,
 /// bauma-2028 saved with Completeness "partial" reports "published", not the table's
 /// "not_yet_published", unless it is already historical.
 /// </summary>
 public static string DirectoryStatus(FairEdition edition){
  if(edition==null)return"unverified";
  if(FairSeries.IsHistorical(edition,DateTime.Today))return"historical";
  if(edition.Completeness!="not_imported")return"published"; // persisted evidence wins over the bundled registry
  return DirectoryStatus(edition.Id);
 }
  /// <summary>
  /// Builds a new list of eighteen editions on each call, so callers may change the list or its
  /// items without affecting later calls. bauma-india-2028 has empty start and end dates.
  /// </summary>
  public static List<FairEdition> DefaultEditions(){
  return new List<FairEdition>{
   Edition("eima-2026","EIMA International",2026,"2026-11-10","2026-11-14","Italy","Bologna","https://www.eima.it/en/catalogo.php","not_imported"),
   Edition("bauma-2025","BAUMA Munich",2025,"2025-04-07","2025-04-13","Germany","Munich","https://exhibitors.bauma.de/en/","historical_not_imported"),
   Edition("bauma-2028","BAUMA Munich",2028,"2028-04-03","2028-04-09","Germany","Munich","https://bauma.de/en/trade-fair/exhibitor-directory/exhibitors-brands/","not_yet_published"),
   Edition("agritechnica-2025","AGRITECHNICA",2025,"2025-11-09","2025-11-15","Germany","Hanover","https://digital.agritechnica.com/","historical_not_imported"),
   Edition("agritechnica-2027","AGRITECHNICA",2027,"2027-11-14","2027-11-20","Germany","Hanover","https://www.agritechnica.com/en/visit/faq","not_yet_published"),
   Edition("automechanika-2026","Automechanika Frankfurt",2026,"2026-09-08","2026-09-12","Germany","Frankfurt","https://automechanika.messefrankfurt.com/frankfurt/en/exhibitor-search.html","historical_not_imported"),
   Edition("automechanika-2028","Automechanika Frankfurt",2028,"2028-09-05","2028-09-09","Germany","Frankfurt","https://automechanika.messefrankfurt.com/frankfurt/en/exhibitor-search.html","not_yet_published"),
   Edition("intermat-2027","INTERMAT Paris",2027,"2027-04-21","2027-04-24","France","Paris","https://www.intermatconstruction.com/en","directory_unverified"),
   GlobalEdition("bauma-china-2026","bauma CHINA",2026,"2026-11-23","2026-11-27","China","Shanghai","https://bauma-china.com/en/trade-fair/exhibitor-directory/exhibitors-brands/"),
   GlobalEdition("conexpo-2029","CONEXPO-CON/AGG",2029,"2029-03-13","2029-03-17","United States","Las Vegas","https://www.conexpoconagg.com/"),
   GlobalEdition("automechanika-dubai-2026","Automechanika Dubai",2026,"2026-11-10","2026-11-12","United Arab Emirates","Dubai","https://automechanika-dubai.ae.messefrankfurt.com/dubai/en/exhibitor-list.html"),
   GlobalEdition("bauma-india-2028","bauma CONEXPO INDIA",2028,"","","India","Greater Noida","https://bcindia.com/en/"),
   GlobalEdition("minexpo-2028","MINExpo INTERNATIONAL",2028,"2028-09-26","2028-09-28","United States","Las Vegas","https://www.minexpo.com/"),
   GlobalEdition("hillhead-2028","Hillhead",2028,"2028-06-27","2028-06-29","United Kingdom","Buxton","https://www.hillhead.com/"),
   GlobalEdition("sitp-2026","SITP Algeria",2026,"2026-11-23","2026-11-26","Algeria","Algiers","https://www.algeriaexhibitions.dz/en/events/SITP-2026"),
   GlobalEdition("conexpo-2026","CONEXPO-CON/AGG",2026,"2026-03-03","2026-03-07","United States","Las Vegas","https://www.conexpoconagg.com/show-experience/exhibitor-directory"),
   GlobalEdition("bauma-india-2026","bauma CONEXPO INDIA",2026,"2026-09-15","2026-09-18","India","Greater Noida","https://bcindia.com/en/trade-fair/exhibitor-directory/exhibitors-brands/"),
   GlobalEdition("hillhead-2026","Hillhead",2026,"2026-06-23","2026-06-25","United Kingdom","Buxton","https://www.hillhead.com/exhibitor-list")};
 }
 /// <summary>
 /// Same as Edition except VerifiedUtc is overwritten with a later stamp. Every id created here has
 /// a DirectoryNote.
 /// </summary>
 static FairEdition GlobalEdition(string id,string fair,int year,string start,string end,string country,string city,string url){
  FairEdition e=Edition(id,fair,year,start,end,country,city,url,"not_imported");
  e.VerifiedUtc="2026-10-25T12:00:00Z";
  return e;
 }
 /// <summary>
 /// Returns fixed notes only for the ten ids built by GlobalEdition. Any other id, including null,
 /// falls to default and returns "", so callers should read "" as no note.
 /// </summary>
 public static string DirectoryNote(string editionId){
  switch(editionId){
   case "bauma-china-2026":
    return "One show, two Shanghai venues: SNIEC 24–27 November 2026; SWEECC 23–26 November 2026. Overall event 23–27 November. The official 2026 community directory covers both venues.";
   case "conexpo-2029":
    return "The organizer confirms 13–17 March 2029 at Las Vegas Convention Center. Its currently linked exhibitor directory is explicitly for 2026; a 2029 directory was not verified.";
   case "automechanika-dubai-2026":
    return "10–12 November 2026 at Dubai Exhibition Centre (DEC), Expo City Dubai. The 2026 venue has moved from Dubai World Trade Centre; the official 2026 exhibitor list is live.";
   case "bauma-india-2028":
    return "December 2028 at India Expo Centre, Greater Noida. Exact dates TBA. The organizer's linked live list and PDF are for 2026, not 2028.";
   case "minexpo-2028":
    return "The official organizer confirms 26–28 September 2028. Its currently linked exhibitor list and floor plan are for 2024; a 2028 directory was not verified. Confirm the 2028 venue with the organizer.";
   case "hillhead-2028":
    return "27–29 June 2028 at Hillhead Quarry, Buxton. The currently linked directory is labelled 2026 Exhibitors; a 2028 directory was not verified.";
   case "sitp-2026":
    return "23–26 November 2026 at Palais des Expositions, Pins Maritimes, Mohammadia, Algiers. The official event page is available; a public 2026 exhibitor directory was not verified.";
   case "conexpo-2026":
    return "Historical edition, 3–7 March 2026 in Las Vegas. The organizer's directory landing page explicitly identifies the linked list as 2026 Exhibiting Companies. These records do not confirm attendance in 2029.";
   case "bauma-india-2026":
    return "Historical edition, 15–18 September 2026 at India Expo Centre, Greater Noida. The official landing page links the 2026 live exhibitor list and the PDF updated 12 September 2026. These records do not confirm attendance in 2028.";
   case "hillhead-2026":
    return "Historical edition, 23–25 June 2026 at Hillhead Quarry, Buxton. The official directory is labelled 2026 Exhibitors. These records do not confirm attendance in 2028.";
   default: return "";
  }
 }
 /// <summary>
 /// A read-only store is left untouched. Ids are compared ordinally, so an existing "EIMA-2026" row
 /// would not stop "eima-2026" from being added. A second call adds nothing once every default id
 /// is present.
 /// </summary>
 public static void Initialize(FairStore store){
  if(store.ReadOnly)return;
  // Existing edition rows are never replaced; only missing defaults are added.
  var existing=new HashSet<string>(store.Editions().Select(e=>e.Id),StringComparer.Ordinal);
  foreach(FairEdition e in DefaultEditions()) if(!existing.Contains(e.Id))store.SaveEdition(e);
 }
 /// <summary>
 /// A null store gives false instead of throwing. Otherwise the edition is passed straight to the
 /// store's own check.
 /// </summary>
 public static bool PermissionCurrent(FairStore store,FairEdition edition){return store!=null&&store.PermissionCurrent(edition);}
 /// <summary>
 /// Any value that is not a Dictionary&lt;string,object&gt; (null, a list, a string) becomes a new
 /// empty ordinal dictionary. Chained lookups through Value, Array and Flag therefore return
 /// defaults instead of failing. Writes to that fallback are not kept anywhere.
 /// </summary>
 internal static Dictionary<string,object> Object(object value){
  return value as Dictionary<string,object>??new Dictionary<string,object>(StringComparer.Ordinal);
 }
 /// <summary>
 /// Pre-scans the text so oversized or hostile input is rejected before MiniJson.Parse runs. Null
 /// text, more than 10,485,760 chars, or more than 10,485,760 UTF-8 bytes all throw the size
 /// FormatException. The cheaper char-length test runs first, so overlong text is never
 /// byte-counted.
 /// </summary>
 internal static object ParseJson(string text){
  if(text==null||text.Length>10*1024*1024||Encoding.UTF8.GetByteCount(text)>10*1024*1024)
    throw new FormatException("Trade Fairs JSON exceeds its 10 MB limit.");
  // depth is the count of currently open brackets. objects counts every { or [ ever opened.
  // Brackets inside strings are skipped, e.g. in {"a":"}"} the quoted } is ignored and depth ends
  // at 0. The 65th nested opening bracket, or the 200,001st container, throws.
  int depth=0,objects=0; bool inString=false,escape=false;
  foreach(char c in text){
   // A backslash marks the next char as escaped, so \" stays inside the string. In "a\\" the first
   // backslash sets escape, the second clears it, and the final quote then closes the string.
   if(inString){ if(escape)escape=false; else if(c=='\\')escape=true; else if(c=='"')inString=false; continue; }
   if(c=='"') inString=true;
   else if(c=='{'||c=='['){ if(++depth>64||++objects>200000)throw new FormatException("Trade Fairs JSON is too deeply nested or contains too many objects."); }
   else if(c=='}'||c==']') if(--depth<0)throw new FormatException("Trade Fairs JSON has an unmatched closing bracket.");
  }
  // Catches an unterminated string or an unclosed bracket before parsing. For example, {"a":[1}
  // leaves depth at 1 (the { and [ raise it to 2, the } drops it to 1), so it throws "incomplete".
  if(inString||depth!=0)throw new FormatException("Trade Fairs JSON is incomplete.");
  return MiniJson.Parse(text);
 }
 /// <summary>
 /// A missing key or a null value gives "". Other values are formatted with the invariant culture,
 /// so numbers never use a locale decimal comma.
 /// </summary>
 internal static string Value(Dictionary<string,object> value,string key){object v;return value.TryGetValue(key,out v)&&v!=null?Convert.ToString(v,System.Globalization.CultureInfo.InvariantCulture):"";}
 /// <summary>
 /// Only an actual List&lt;object&gt; counts. Any other value, or a missing key, yields a new empty
 /// list.
 /// </summary>
 internal static List<object> Array(Dictionary<string,object> value,string key){object v;return value.TryGetValue(key,out v)&&v is List<object>?(List<object>)v:new List<object>();}
 /// <summary>
 /// True only for a boxed bool true. A string "true" or the number 1 reads as false.
 /// </summary>
 internal static bool Flag(Dictionary<string,object> value,string key){object v;return value.TryGetValue(key,out v)&&v is bool&&(bool)v;}
 /// <summary>
 /// Requires a year that parses as an invariant integer: "2026" passes, while "", "2026.5" or a
 /// missing year throws FormatException. Other fields default to "" when absent. Completeness and
 /// PermissionStatus are always reset to "not_imported" and "unverified", whatever the row
 /// contains.
 /// </summary>
 internal static FairEdition ReadEdition(Dictionary<string,object> row){
  int year;
  if(!int.TryParse(Value(row,"year"),NumberStyles.Integer,CultureInfo.InvariantCulture,out year))
   throw new FormatException("An edition needs an explicit exhibition year.");
  return new FairEdition{Id=Value(row,"id"),Fair=Value(row,"fair"),Year=year,Country=Value(row,"country"),City=Value(row,"city"),StartDate=Value(row,"start_date"),EndDate=Value(row,"end_date"),DirectoryUrl=Value(row,"directory_url"),Completeness="not_imported",PermissionStatus="unverified",VerifiedUtc=Value(row,"verified_utc")};
 }
}
// Direct SQLite 3.x interop. Release contains the x86 sqlite3.dll beside the EXE.
internal sealed class FairSqliteDb:IDisposable {
 /// <summary>
 /// 0, 100 and 101 are SQLite's OK, ROW and DONE result codes. Transient (-1) is SQLITE_TRANSIENT,
 /// which tells SQLite to copy bound text during the bind call, so the managed byte array need not
 /// outlive it.
 /// </summary>
 const int Ok=0,Row=100,Done=101; IntPtr db; static readonly IntPtr Transient=new IntPtr(-1);
/// <summary>
/// No byte-order mark. Invalid surrogates throw when encoding, and invalid UTF-8 from SQLite throws
/// when decoding, instead of being silently replaced.
/// </summary>
static readonly Encoding Utf8=new UTF8Encoding(false,true);
/// <summary>
/// Holds one compiled statement that can run many times with different arguments. It is prepared
/// with no bindings, and each Execute binds its own.
/// </summary>
internal sealed class PreparedCommand:IDisposable{
readonly FairSqliteDb owner;IntPtr statement;
internal PreparedCommand(FairSqliteDb database,string sql){owner=database;statement=owner.Prepare(sql,new object[0]);}
/// <summary>
/// Parameters are 1-based, hence i+1. bool binds as 0 or 1, int and long bind as int64, and every
/// other type (double, DateTime, etc.) binds as invariant-culture text. Any result rows are stepped
/// through and discarded, and no change count is returned.
/// </summary>
internal void Execute(params object[] args){
if(statement==IntPtr.Zero||owner.db==IntPtr.Zero)throw new ObjectDisposedException("SQLite command");
// The finally block resets the statement and clears its bindings even after a failure. The next
// Execute therefore starts clean, with every unbound placeholder reading as NULL.
try{
for(int i=0;i<args.Length;i++){object v=args[i];int r;
if(v==null)r=sqlite3_bind_null(statement,i+1);
else if(v is bool)r=sqlite3_bind_int64(statement,i+1,((bool)v)?1:0);
else if(v is int||v is long)r=sqlite3_bind_int64(statement,i+1,System.Convert.ToInt64(v,CultureInfo.InvariantCulture));
else{byte[] b=Z(Convert.ToString(v,CultureInfo.InvariantCulture));r=sqlite3_bind_text(statement,i+1,b,b.Length-1,Transient);}
// The message comes from the owning connection's last error, which is why the command keeps a
// reference to its owner.
if(r!=Ok)throw new InvalidOperationException("Trade fairs database: "+owner.Error());
}
// Steps through every row so the statement reaches DONE even for SQL that returns rows. Any other
// final code is an error.
int step;do{step=sqlite3_step(statement);}while(step==Row);
if(step!=Done)throw new InvalidOperationException("Trade fairs database: "+owner.Error());
}finally{sqlite3_reset(statement);sqlite3_clear_bindings(statement);}
}
/// <summary>
/// Finalizes only once. Afterwards statement is zero, so Execute throws ObjectDisposedException.
/// </summary>
public void Dispose(){if(statement!=IntPtr.Zero){sqlite3_finalize(statement);statement=IntPtr.Zero;}}
}
 /// <summary>
 /// Calls use cdecl. Strings are passed as NUL-terminated UTF-8 byte arrays built by Z, not as
 /// marshalled .NET strings.
 /// </summary>
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_open_v2(byte[] path,out IntPtr handle,int flags,IntPtr vfs);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_close_v2(IntPtr handle);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_busy_timeout(IntPtr handle,int ms);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern IntPtr sqlite3_errmsg(IntPtr handle);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_prepare_v2(IntPtr handle,byte[] sql,int bytes,out IntPtr stmt,IntPtr tail);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_bind_text(IntPtr stmt,int index,byte[] text,int bytes,IntPtr destroy);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_bind_null(IntPtr stmt,int index);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_bind_int64(IntPtr stmt,int index,long value);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_step(IntPtr stmt);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_finalize(IntPtr stmt);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_reset(IntPtr stmt);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_clear_bindings(IntPtr stmt);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_column_count(IntPtr stmt);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern IntPtr sqlite3_column_text(IntPtr stmt,int column);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_column_bytes(IntPtr stmt,int column);
 [System.Runtime.InteropServices.DllImport("sqlite3.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)] static extern int sqlite3_changes(IntPtr handle);
 /// <summary>
 /// A null value becomes "". The returned array includes the NUL terminator, which is why binds
 /// pass b.Length-1. For example, "é" gives 3 bytes and binds with length 2.
 /// </summary>
 static byte[] Z(string value){return Utf8.GetBytes((value??"")+"\0");}
 /// <summary>
 /// Copies exactly the given number of bytes from native memory. A null pointer (SQL NULL) or zero
 /// length gives "", so NULL and an empty text column read the same.
 /// </summary>
 static string PtrText(IntPtr value,int bytes){if(value==IntPtr.Zero||bytes==0)return"";byte[] b=new byte[bytes];System.Runtime.InteropServices.Marshal.Copy(value,b,0,bytes);return Utf8.GetString(b);}
 /// <summary>
 /// Measures the NUL-terminated message byte by byte, stopping at 65536, before decoding it. A null
 /// message pointer gives a fixed fallback text.
 /// </summary>
 string Error(){IntPtr p=sqlite3_errmsg(db);if(p==IntPtr.Zero)return"Unknown SQLite error.";int n=0;while(System.Runtime.InteropServices.Marshal.ReadByte(p,n)!=0&&n<65536)n++;return PtrText(p,n);}
 /// <summary>
 /// A read-only connection opens with SQLITE_OPEN_READONLY. Otherwise it uses READWRITE plus
 /// CREATE, which creates the file if missing. Both modes add FULLMUTEX (0x10000) for serialized
 /// access to the handle.
 /// </summary>
 public FairSqliteDb(string path,bool readOnly){
  // The first native call raises DllNotFoundException if sqlite3.dll is absent, or
  // BadImageFormatException if its bitness differs. Each case is rewrapped with a readable message
  // after Dispose releases any handle.
  try{
   int flags=(readOnly?0x00000001:0x00000002|0x00000004)|0x00010000;
   int rc=sqlite3_open_v2(Z(path),out db,flags,IntPtr.Zero);
   // SQLite can return a handle even when opening fails, so the error text is read before Dispose
   // closes that handle.
   if(rc!=Ok){string message=db==IntPtr.Zero?"Cannot open database.":Error();Dispose();throw new InvalidOperationException("Trade fairs database: "+message);}
   // The busy timeout waits up to 5000 ms on a locked database before failing. foreign_keys
   // applies per connection, so it must be set on every open.
   sqlite3_busy_timeout(db,5000);Execute("PRAGMA foreign_keys=ON");
  }catch(DllNotFoundException ex){Dispose();throw new InvalidOperationException("The Trade Fairs feature needs the supplied x86 sqlite3.dll beside Tellelio & Nordara Software. Reinstall the complete application package.",ex);
  }catch(BadImageFormatException ex){Dispose();throw new InvalidOperationException("The Trade Fairs database library must be the supplied x86 sqlite3.dll.",ex);}
 }
/// <summary>
/// A length of -1 makes SQLite read the SQL up to its NUL terminator. Binding follows the same type
/// rules as PreparedCommand.Execute. If any bind fails, the statement is finalized before
/// rethrowing, so callers own a statement only when this returns normally.
/// </summary>
IntPtr Prepare(string sql,object[] args){
 if(db==IntPtr.Zero)throw new ObjectDisposedException("FairStore");
 IntPtr stmt;if(sqlite3_prepare_v2(db,Z(sql),-1,out stmt,IntPtr.Zero)!=Ok)throw new InvalidOperationException("Trade fairs database: "+Error());
 try{
  for(int i=0;i<args.Length;i++){
   object v=args[i]; int rc;
   if(v==null)rc=sqlite3_bind_null(stmt,i+1);
   else if(v is bool)rc=sqlite3_bind_int64(stmt,i+1,((bool)v)?1:0);
   else if(v is int||v is long)rc=sqlite3_bind_int64(stmt,i+1,System.Convert.ToInt64(v,CultureInfo.InvariantCulture));
   else{byte[] b=Z(Convert.ToString(v,CultureInfo.InvariantCulture));rc=sqlite3_bind_text(stmt,i+1,b,b.Length-1,Transient);}
   if(rc!=Ok)throw new InvalidOperationException("Trade fairs database: "+Error());
  }
  return stmt;
 }catch{sqlite3_finalize(stmt);throw;}
}
 public int Execute(string sql,params object[] args){
  IntPtr s=Prepare(sql,args);
  try{int r;do{r=sqlite3_step(s);}while(r==Row);if(r!=Done)throw new InvalidOperationException("Trade fairs database: "+Error());return sqlite3_changes(db);}
  finally{sqlite3_finalize(s);}
 }
 /// <summary>
 /// Buffers every row as strings. Integers come back as decimal text and NULL as "". The column
 /// count is read for each row.
 /// </summary>
 public List<string[]> Query(string sql,params object[] args){
  IntPtr s=Prepare(sql,args);
  try{var rows=new List<string[]>();int r;while((r=sqlite3_step(s))==Row){string[] row=new string[sqlite3_column_count(s)];for(int i=0;i<row.Length;i++)row[i]=PtrText(sqlite3_column_text(s,i),sqlite3_column_bytes(s,i));rows.Add(row);}if(r!=Done)throw new InvalidOperationException("Trade fairs database: "+Error());return rows;}
  finally{sqlite3_finalize(s);}
 }
 /// <summary>
 /// Streams each row to the visitor without building a list. A null visitor is rejected before
 /// anything is prepared. If the visitor throws, the statement is still finalized.
 /// </summary>
 internal void Visit(string sql,Action<string[]> visitor,params object[] args){
  if(visitor==null)throw new ArgumentNullException("visitor");
  IntPtr s=Prepare(sql,args);
  try{int r;while((r=sqlite3_step(s))==Row){string[] row=new string[sqlite3_column_count(s)];for(int i=0;i<row.Length;i++)row[i]=PtrText(sqlite3_column_text(s,i),sqlite3_column_bytes(s,i));visitor(row);}if(r!=Done)throw new InvalidOperationException("Trade fairs database: "+Error());}
  finally{sqlite3_finalize(s);}
 }
/// <summary>
/// The caller owns the returned command and must dispose it. Once this database is disposed, its
/// Execute throws.
/// </summary>
internal PreparedCommand PrepareCommand(string sql){return new PreparedCommand(this,sql);}
 /// <summary>
 /// Runs the whole query, then returns the first column of the first row, or "" when there is no
 /// row. A SQL NULL and a missing row therefore look the same.
 /// </summary>
 public string Scalar(string sql,params object[] args){var r=Query(sql,args);return r.Count>0&&r[0].Length>0?r[0][0]:"";}
 /// <summary>
 /// sqlite3_close_v2 defers the actual close while any statement is still unfinalized. db is
 /// zeroed, so a later Prepare throws ObjectDisposedException.
 /// </summary>
 public void Dispose(){if(db!=IntPtr.Zero){sqlite3_close_v2(db);db=IntPtr.Zero;}}
}
}
