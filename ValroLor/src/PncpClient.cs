/*
 * Queries Brazil's PNCP public procurement API through an injected transport and turns its JSON
 * into OpportunityNotice, OpportunityItem and OpportunityDocument records. Search reads result
 * pages in order and removes repeated notices. A failure on a later page becomes partial coverage
 * rather than an error. Details refetches one notice by its control identity, then pages through
 * its items (for a contract, the items of its linked procurement) and lists its attachments,
 * writing each shortfall into DetailNote. ReadDocument downloads only archive URLs that pass
 * IsTrustedDocumentUrl, saves them to a temporary file, and hands that file to ExtractPdf.
 * Cancellation is checked between steps and always rethrown, while web, IO and format errors are
 * often turned into notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace ValroLor
{
    public sealed class PncpClient
    {
        /// <summary>
        /// Search endpoints live under the query base. Contract refreshes, item pages and file
        /// lists use the integration base.
        /// </summary>
        private const string QueryBase="https://pncp.gov.br/api/consulta/v1/";
        private const string IntegrationBase="https://pncp.gov.br/api/pncp/v1/";
        /// <summary>
        /// MaxJson is a character cap (4 × 1024 × 1024) applied before any parsing. ItemPages ×
        /// ItemPageSize gives 1,000, the same as MaxItems. ItemPageSize is also reused as the
        /// 100-document cap.
        /// </summary>
        private const int MaxJson=4194304;private const int MaxItems=1000;private const int ItemPages=10;private const int ItemPageSize=100;
        /// <summary>
        /// Takes a URL and a cancellation probe and returns the response body text. Every network
        /// read in this class goes through it except the PDF download.
        /// </summary>
        private readonly Func<string,Func<bool>,string> fetch;
        public PncpClient():this(OpportunityHttp.Json){}
        /// <summary>
        /// Lets a caller supply any transport function of the same shape instead of
        /// OpportunityHttp.Json.
        /// </summary>
        internal PncpClient(Func<string,Func<bool>,string> transport)
        {
            if(transport==null)throw new ArgumentNullException("transport");
            fetch=transport;
        }
        /// <summary>
        /// A null probe never cancels. Every catch block below rethrows this exception before any
        /// other handling, so cancellation is never turned into a partial-result note.
        /// </summary>
        private static void Cancel(Func<bool> cancelled){if(cancelled!=null&&cancelled())throw new OperationCanceledException("PNCP request cancelled.");}
        public PncpReport Search(PncpQuery query,Func<bool> cancelled,Action<string> progress)
        {
            if(query==null)throw new ArgumentNullException("query");
            // Allows 1–10 pages and a page size of 10–50. The lower page-size bound reuses the
            // value of ItemPages, which is 10.
            if(query.MaxPages<1||query.MaxPages>ItemPages||query.PageSize<ItemPages||query.PageSize>50)throw new ArgumentException("PNCP allows 1–10 inspected pages and 10–50 records per page.");
            // The end date must be in 2021 or later and no more than one year past today's UTC
            // date.
            if(query.To.Year<2021||query.To.Date>DateTime.UtcNow.Date.AddYears(1))throw new ArgumentException("Select a valid PNCP ending date within one year ahead.");
            // Example: From 2024-01-01 and To 2024-12-31 span 365 days and pass. Any From date
            // after To is rejected.
            if(query.Historical&&(query.From.Year<2021||query.From>query.To||(query.To-query.From).TotalDays>366))throw new ArgumentException("Historical PNCP queries require a publication interval of at most 366 days.");
            string state=(query.State??"").Trim().ToUpperInvariant();
            // The value is wrapped in pipes before the lookup, so a fragment cannot match.
            // Example: " sp" becomes "|SP|" and is found, but "S" becomes "|S|" and is not.
            if(state!=""&&!"|AC|AL|AP|AM|BA|CE|DF|ES|GO|MA|MT|MS|MG|PA|PB|PR|PE|PI|RJ|RN|RS|RO|RR|SC|SP|SE|TO|".Contains("|"+state+"|"))throw new ArgumentException("Select an official Brazilian state abbreviation.");
            if(query.Historical&&state!="")throw new ArgumentException("PNCP contract queries do not document a state filter; clear it for historical discovery.");
            PncpReport report=new PncpReport{CheckedUtc=DateTime.UtcNow};
            // seen removes notices that repeat across pages, compared by Id with ordinal rules.
            // failure holds text that is appended to the Summary at the end.
            HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);string failure="";
            for(int number=1;number<=query.MaxPages;number++)
            {
                Cancel(cancelled);
                // Example URL in historical mode:
                // contratos?dataInicial=20240101&dataFinal=20241231&pagina=2&tamanhoPagina=50.
                // Otherwise the path is contratacoes/proposta?dataFinal=… with no start date.
                string url=QueryBase+(query.Historical?"contratos?dataInicial="+query.From.ToString("yyyyMMdd",CultureInfo.InvariantCulture)+"&"
                    :"contratacoes/proposta?")+"dataFinal="+query.To.ToString("yyyyMMdd",CultureInfo.InvariantCulture)+"&pagina="+number+"&tamanhoPagina="+query.PageSize;
                if(state!="")url+="&uf="+state;
                if(progress!=null)progress("PNCP: reading page "+number+" of at most "+query.MaxPages+".");
                bool terminal=false;
                // Only WebException, IOException and FormatException are absorbed, and only after
                // at least one page has succeeded. Such a failure marks the report Limited, keeps
                // its message and stops the loop. A failure on the first page, or any other
                // exception type, propagates to the caller.
                try{
                    report.Requests++;
                    PncpReport page=ParseSearch(fetch(url,cancelled),query.Historical);
                    // ParseSearch stores the envelope's page number in PagesRead, so it can be
                    // compared with the page that was requested.
                    if(page.PagesRead!=number)throw new FormatException("PNCP returned a different page than requested.");
                    if(page.Notices.Count>query.PageSize)throw new FormatException("PNCP exceeded the requested page size.");
                    // TotalPages keeps the largest total seen on any page, since the source total
                    // may change between requests.
                    report.PagesRead++;report.TotalPages=Math.Max(report.TotalPages,page.TotalPages);
                    foreach(OpportunityNotice notice in page.Notices)if(seen.Add(notice.Id))report.Notices.Add(notice);
                    // Example: with a source total of 3 and MaxPages 10, the loop stops after page
                    // 3. An empty result has a total of 0, so page 1 already ends the loop.
                    terminal=number>=page.TotalPages;
                }catch(OperationCanceledException){throw;}
                catch(Exception error){if(!(error is WebException)&&!(error is IOException)&&!(error is FormatException))throw;if(report.PagesRead==0)throw;failure=" A later page failed: "+error.Message;report.Limited=true;break;}
                if(terminal)break;
            }
            Cancel(cancelled);
            // Coverage is also partial when pages remain unread. Example: MaxPages 2 against a
            // source total of 5.
            report.Limited=report.Limited||report.PagesRead<report.TotalPages;
            // The summary records the mode, the date window, counts, whether coverage is partial,
            // the check time in "u" format, and any later-page failure.
            report.Summary="Publisher: Portal Nacional de Contratações Públicas (PNCP), Brazil. "
                +(query.Historical?"Contract publications from "+query.From.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+" through "+query.To.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+"; historical buyer evidence, not performed delivery or current bid intent. ":"Official open-proposal feed with closing date through "+query.To.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+"; no documented free-text search. ")
                +report.PagesRead+" of "+report.TotalPages+" source pages inspected; "+report.Notices.Count+" distinct records. "
                +(report.Limited?"PARTIAL coverage: more pages or a source failure remain. ":"Requested page window inspected; relevance and complete document requirements need review. ")
                +"Keyword/profile matching applies only to these inspected records. Source totals are procurement records, never machines or national product demand. Offsetless deadline timezone remains unknown. Checked "+report.CheckedUtc.ToString("u",CultureInfo.InvariantCulture)+"."+failure;
            return report;
        }
        public static PncpReport ParseSearch(string json,bool historical)
        {
            // The envelope must hold a data array. totalPaginas and numeroPagina must both be
            // unsigned integers.
            object root=Json(json);object values=MiniJson.Node(root,"data");List<object> rows=values as List<object>;
            if(rows==null)throw new FormatException("PNCP response must contain a data array.");
            int total=Int(root,"totalPaginas",true),page=Int(root,"numeroPagina",true);bool empty=Bool(root,"empty");
            // Rejects a negative total, a page below 1, more than 500 rows, zero rows without
            // empty=true, and rows when empty is true or the total is lower than the page number.
            if(total<0||page<1||rows.Count>500||(rows.Count==0&&!empty)||(rows.Count!=0&&(empty||total<page)))throw new FormatException("PNCP returned an inconsistent pagination envelope.");
            PncpReport report=new PncpReport{TotalPages=total,PagesRead=page,CheckedUtc=DateTime.UtcNow};
            // FeedOpen is set only for the proposal feed, only when the notice is not cancelled,
            // and only when situacaoCompraId is exactly "1".
            foreach(object row in rows){OpportunityNotice notice=Notice(row,historical);notice.FeedOpen=!historical&&!notice.Cancelled&&Str(row,"situacaoCompraId")=="1";report.Notices.Add(notice);}
            return report;
        }
        public static OpportunityNotice ParseNotice(string json,bool historical){return Notice(Json(json),historical);}
        private static OpportunityNotice Notice(object row,bool historical)
        {
            if(!(row is Dictionary<string,object>))throw new FormatException("PNCP notice must be a JSON object.");
            // Identity groups are: 1, the 14-digit buyer id; 2, the kind ("2" means a contract
            // here); 3, the sequence; and 4, the year. Example: "11111111111111-2-000045/2024" is
            // a contract with sequence 45 in year 2024.
            string control=Str(row,"numeroControlePNCP");Match id=Identity(control);bool contract=id.Groups[2].Value=="2";
            // A historical search must return only contracts, and the proposal feed must return
            // only procurements. Any mismatch rejects the row.
            if(historical!=contract)throw new FormatException("PNCP response identity disagrees with the requested procurement/contract stage.");
            // The buyer id stored under orgaoEntidade must equal the id embedded in the control
            // number.
            string buyerId=Str(row,"orgaoEntidade","cnpj");if(buyerId!=id.Groups[1].Value)throw new FormatException("PNCP buyer CNPJ disagrees with its control identity.");
            // Contracts and procurements store their object text under different keys.
            // Complementary information is appended on a new line.
            string description=Str(row,contract?"objetoContrato":"objetoCompra");if(string.IsNullOrWhiteSpace(description))throw new FormatException("PNCP notice has no procurement object text.");
            string extra=Str(row,"informacaoComplementar");if(extra!="")description+="\n"+extra;
            string status=Str(row,"situacaoCompraNome"),code=Str(row,"situacaoCompraId");
            // A notice counts as cancelled when its code is "2" or "3", or when its status name
            // contains revog, anulad or cancel in any letter case.
            bool cancelled=code=="2"||code=="3"||Regex.IsMatch(status,"revog|anulad|cancel",RegexOptions.IgnoreCase);
            // Only procurements carry a proposal closing date. Contracts get an empty deadline and
            // therefore the "unknown" zone.
            string deadline=contract?"":Str(row,"dataEncerramentoProposta");
            // The title uses at most the first 180 characters of the description. DeadlineZone
            // keeps a trailing Z or ±hh:mm, for example "-03:00" from "2024-05-10T09:00:00-03:00".
            // Code "4" gives the suspended stage.
            OpportunityNotice notice=new OpportunityNotice
            {
                Id="PNCP:"+control,SourceId=control,SourceUrl=AppUrl(id,contract),BuyerId=buyerId,Buyer=Str(row,"orgaoEntidade","razaoSocial"),Country="BR",
                Description=description,Title=(contract?"Contract ":"Procurement ")+Str(row,contract?"numeroContratoEmpenho":"numeroCompra")+" — "+description.Substring(0,Math.Min(180,description.Length)),
                PublicationRaw=Str(row,"dataPublicacaoPncp"),UpdatedRaw=Str(row,"dataAtualizacaoGlobal"),DeadlineRaw=deadline,
                DeadlineZone=Regex.IsMatch(deadline,"(?:Z|[+-][0-9]{2}:[0-9]{2})$",RegexOptions.IgnoreCase)?Regex.Match(deadline,"(?:Z|[+-][0-9]{2}:[0-9]{2})$",RegexOptions.IgnoreCase).Value:"unknown",
                Stage=contract?"contract":code=="4"?"suspended":"tender",SourceStatus=status==""?(contract?"published contract; performance unverified":"unknown"):status,
                Supplier=contract?Str(row,"nomeRazaoSocialFornecedor"):"",SupplierId=contract?Str(row,"niFornecedor"):"",
                Cancelled=cancelled,Framework=Bool(row,"srp"),RetrievedUtc=DateTime.UtcNow,Currency="BRL",DetailsComplete=false,
                DetailNote="PNCP summary only. Actual items, attachments and complete requirements have not been reviewed."};
            // Falls back to a lowercase key spelling for the buyer name, and to an older
            // update-date key on the next line.
            if(notice.Buyer=="")notice.Buyer=Str(row,"orgaoEntidade","razaosocial");
            if(notice.UpdatedRaw=="")notice.UpdatedRaw=Str(row,"dataAtualizacao");
            // Value stays null when the key is absent, because Decimal returns null for a missing
            // node rather than zero.
            if(contract){notice.Value=Decimal(row,"valorGlobal");notice.ValueKind="contract_global";}
            else{notice.Value=Decimal(row,"valorTotalEstimado");notice.ValueKind="estimated";}
            // External links are listed for reference only. ReadDocument refuses them, because
            // they do not match the trusted archive path.
            foreach(string location in new[]{"linkSistemaOrigem","linkProcessoEletronico"})
            {
                string url=Str(row,location);
                if(url!="")notice.Documents.Add(new OpportunityDocument{Id=location,Title="Original publisher / process link",Url=url,Type="source link",Locator=location,
                    Note="Publisher-provided external link; automatic extraction is restricted to verified official PNCP archive routes."});
            }
            // Accepts both spellings of the linked-procurement key.
            string relatedControl=Str(row,"numeroControlePNCPCompra");
            if(relatedControl==""){relatedControl=Str(row,"numeroControlePncpCompra");}
            // A contract's linked id must be a procurement (kind "1"), otherwise the whole notice
            // is rejected. The link is what Details later uses for items.
            if(contract&&relatedControl!="")
            {
                Match related=Identity(relatedControl);
                if(related.Groups[2].Value!="1")throw new FormatException("Linked PNCP procurement has the wrong identity kind.");
                notice.Documents.Add(new OpportunityDocument{Id=relatedControl,Title="Related procurement (historical requirements)",Url=AppUrl(related,false),
                    Type="related procurement",Locator="numeroControlePNCPCompra",Note="Original procurement requirements; not contract delivery evidence."});
            }
            return notice;
        }
        public OpportunityNotice Details(OpportunityNotice notice,Func<bool> cancelled,Action<string> progress)
        {
            if(notice==null)throw new ArgumentNullException("notice");Cancel(cancelled);
            // Example resource: orgaos/11111111111111/contratos/2024/45. Leading zeros in the
            // sequence are removed by the long round-trip.
            Match id=Identity(notice.SourceId);bool contract=id.Groups[2].Value=="2";string resource=Resource(id,contract);
            // Contracts are refreshed from the integration API, and procurements from the query
            // API.
            string exactUrl=(contract?IntegrationBase:QueryBase)+resource;
            if(progress!=null)progress("PNCP: refreshing the exact official record before loading its items and document links.");
            OpportunityNotice refreshed=ParseNotice(fetch(exactUrl,cancelled),contract);
            // The refreshed record, not the caller's copy, is what gets enriched and returned.
            if(refreshed.SourceId!=notice.SourceId)throw new FormatException("PNCP exact-record response has a different identity.");
            List<string> incomplete=new List<string>();
            // Items come from the procurement itself, or for a contract from its linked
            // procurement. When a contract has no link, item loading is skipped and a note is
            // recorded.
            string itemsResource=contract?"":resource;
            if(contract)
            {
                OpportunityDocument procurement=refreshed.Documents.FirstOrDefault(x=>x.Type=="related procurement");
                if(procurement!=null)itemsResource=Resource(Identity(procurement.Id),false);
                else incomplete.Add("No authoritative link to original procurement items was supplied.");
            }
            if(itemsResource!="")
            {
                // itemIds spans all pages, so a page that is served twice throws as a duplicate.
                bool complete=false;HashSet<string> itemIds=new HashSet<string>(StringComparer.Ordinal);
                // An absorbed failure keeps the items already added and records its message as a
                // shortfall.
                try{
                    for(int page=1;page<=ItemPages;page++)
                    {
                        Cancel(cancelled);
                        string url=IntegrationBase+itemsResource+"/itens?pagina="+page+"&tamanhoPagina="+ItemPageSize;
                        if(progress!=null)progress("PNCP: item page "+page+" of at most "+ItemPages+".");
                        List<OpportunityItem> items=ParseItems(fetch(url,cancelled),url);
                        if(items.Count>ItemPageSize)throw new FormatException("Item API exceeded its requested page size.");
                        foreach(OpportunityItem item in items)
                        {
                            if(!itemIds.Add(item.Id))throw new FormatException("Repeated item page or duplicate item identity.");
                            if(refreshed.Items.Count>=MaxItems)throw new FormatException("Item budget exceeded.");
                            refreshed.Items.Add(item);
                        }
                        // A short page ends the loop. Example: 230 items arrive as 100, 100 and
                        // 30, and the list is complete after page 3. A total that fills all 10
                        // pages with 100 items each is reported as capped.
                        if(items.Count<ItemPageSize){complete=true;break;}
                    }
                    if(!complete)incomplete.Add("Item inspection reached its 1,000-item/10-page cap; remaining requirements are unknown.");
                }catch(OperationCanceledException){throw;}
                catch(Exception error){if(!(error is WebException)&&!(error is IOException)&&!(error is FormatException))throw;incomplete.Add("Items incomplete: "+error.Message);}
            }
            // Attachments are listed for the notice's own resource, even when its items came from
            // a linked procurement. Failures become a note.
            try{
                Cancel(cancelled);string url=IntegrationBase+resource+"/arquivos";
                if(progress!=null)progress("PNCP: loading official document metadata; attachment extraction requires a separate selection.");
                refreshed.Documents.AddRange(ParseDocuments(fetch(url,cancelled),url));
            }catch(OperationCanceledException){throw;}
            catch(Exception error){if(!(error is WebException)&&!(error is IOException)&&!(error is FormatException))throw;incomplete.Add("Document list incomplete: "+error.Message);}
            Cancel(cancelled);
            // Details count as complete only when no shortfall was recorded.
            refreshed.DetailsComplete=incomplete.Count==0;
            refreshed.DetailNote=(refreshed.DetailsComplete
                ?"Official record, bounded item list and document metadata retrieved. Attachments and complete bid requirements still require manual review."
                :string.Join(" ",incomplete.ToArray())+" Complete requirements remain unchecked.")
                +(contract?" Items, when present, are linked original-procurement quantities, not delivered contract quantities.":" Exact refresh does not establish current open-proposal feed membership; deadline and status must be assessed separately.");
            return refreshed;
        }
        public static List<OpportunityItem> ParseItems(string json,string sourceUrl)
        {
            // Array accepts either a bare JSON array or an object holding "itens".
            List<object> source=Array(Json(json),"itens");
            if(source.Count>MaxItems)throw new FormatException("PNCP item response exceeded its budget.");
            List<OpportunityItem> items=new List<OpportunityItem>();HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
            foreach(object row in source)
            {
                string id=Str(row,"numeroItem"),description=Str(row,"descricao");
                // The item number must be a positive integer without leading zeros and unique
                // within the response. The description must not be blank.
                if(!Regex.IsMatch(id,"^[1-9][0-9]*$")||!seen.Add(id)||string.IsNullOrWhiteSpace(description))throw new FormatException("PNCP item identity or original description is missing/duplicated.");
                string extra=Str(row,"informacaoComplementar");if(extra!="")description+="\n"+extra;
                // Forbidden means a negation or prohibition word appears up to 45 characters
                // before an equivalence word, or a prohibition appears shortly after one. Example:
                // "não será aceito similar" is forbidden.
                bool forbidden=Regex.IsMatch(description,"(?:n[aã]o|vedad|proibid).{0,45}(?:equival|similar|substitu)|(?:equival|similar|substitu).{0,25}(?:vedad|proibid|n[aã]o.{0,12}permit)",RegexOptions.IgnoreCase);
                // Checked only when not forbidden. Example: "Cartucho X ou similar" counts as
                // permitted.
                bool permitted=!forbidden&&Regex.IsMatch(description,"\\bou\\s+(?:produto\\s+)?(?:equivalente|similar)\\b|(?:equivalente|similar).{0,20}(?:permitid|aceit[oa])|(?:permitid|aceit[oa]).{0,20}(?:equivalente|similar)",RegexOptions.IgnoreCase);
                // An original or genuine requirement is recorded only when equivalents are not
                // permitted and no waiver phrase such as "não exige" is present.
                bool original=!permitted&&Regex.IsMatch(description,"\\b(origina(?:l|is)|genu[ií]n[oa]s?)\\b",RegexOptions.IgnoreCase)&&!Regex.IsMatch(description,"n[aã]o.{0,24}(?:exig|necess|obrig)|dispens.{0,24}(?:original|genu)",RegexOptions.IgnoreCase);
                // GenuineRequired has three states: false when equivalents are permitted, true
                // when original is required, and null when undecided.
                items.Add(new OpportunityItem{Id=id,Description=description,Unit=Str(row,"unidadeMedida"),Quantity=Decimal(row,"quantidade"),Category=Str(row,"itemCategoriaNome"),
                    GenuineRequired=permitted?false:(original?true:(bool?)null),Equivalents=forbidden?"forbidden":permitted?"permitted":"unknown",SourceUrl=sourceUrl,Locator="PNCP item "+id});
            }
            return items;
        }
        public static List<OpportunityDocument> ParseDocuments(string json,string sourceUrl)
        {
            List<object> source=Array(Json(json),"documentos");
            // The 100-document cap reuses ItemPageSize.
            if(source.Count>ItemPageSize)throw new FormatException("PNCP document list exceeded its 100-document budget.");
            List<OpportunityDocument> documents=new List<OpportunityDocument>();HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
            foreach(object row in source)
            {
                string id=Str(row,"sequencialDocumento"),url=Str(row,"url");
                // The sequence must be a positive integer that is unique within the list, and the
                // URL must be non-empty.
                if(!Regex.IsMatch(id,"^[1-9][0-9]*$")||!seen.Add(id)||string.IsNullOrEmpty(url))throw new FormatException("PNCP document identity or URL is missing/duplicated.");
                documents.Add(new OpportunityDocument{Id=id,Title=Str(row,"titulo"),Url=url,Type=Str(row,"tipoDocumentoNome"),Locator=sourceUrl+" document "+id,
                    Note="PNCP publisher metadata; "+(IsTrustedDocumentUrl(url)?"not extracted; select this document to read bounded PDF text.":"unparsed: URL is outside verified PNCP archive routes; automatic retrieval refused.")});
            }
            return documents;
        }
        /// <summary>
        /// A URL passes only if it is absolute, on a host accepted by OpportunityHttp.PncpHost, and
        /// has no query or fragment. Its path must match the archive pattern. Example:
        /// /api/pncp/v1/orgaos/11111111111111/compras/2024/45/arquivos/1 passes, but the same path
        /// with "?x=1" fails.
        /// </summary>
        public static bool IsTrustedDocumentUrl(string url){
            Uri uri;
            return Uri.TryCreate(url,UriKind.Absolute,out uri)&&OpportunityHttp.PncpHost(uri)&&uri.Query==""&&uri.Fragment==""
            &&Regex.IsMatch(uri.AbsolutePath,"^/(?:api/pncp|pncp-api)/v1/orgaos/[0-9]{14}/(?:compras|contratos)/[0-9]{4}/[1-9][0-9]*/arquivos/[1-9][0-9]*$",RegexOptions.CultureInvariant);
        }
        public OpportunityDocument ReadDocument(OpportunityDocument document,Func<bool> cancelled)
        {
            if(document==null)throw new ArgumentNullException("document");Cancel(cancelled);
            // Returns a copy whose Note explains the outcome. The input document is not modified.
            OpportunityDocument result=new OpportunityDocument{Id=document.Id,Title=document.Title,Url=document.Url,Type=document.Type,Locator=document.Locator};
            if(!IsTrustedDocumentUrl(document.Url)){result.Note="unparsed: automatic retrieval refused; only verified official PNCP HTTPS archive URLs are supported.";return result;}
            // A fresh GUID name, combined with FileMode.CreateNew below, means an existing file is
            // never overwritten.
            string path=Path.Combine(Path.GetTempPath(),"kk-opportunity-"+Guid.NewGuid().ToString("N")+".pdf");
            try{
                string current=document.Url;
                // The callback reads up to five bytes, looping over short reads. It requires
                // "%PDF-" and rejects HTML, JSON, JavaScript or executable content types before
                // any byte is written to disk. It then writes the header followed by the rest of
                // the stream.
                bool pdf=OpportunityHttp.Read<bool>(current,12582912L,45,cancelled,(response,stream)=>{
                    byte[] header=new byte[5];int count=0,number;
                    while(count<header.Length&&(number=stream.Read(header,count,header.Length-count))>0)count+=number;
                    if(count!=5||Encoding.ASCII.GetString(header)!="%PDF-")return false;
                    string type=(response.ContentType??"").ToLowerInvariant();
                    if(type.Contains("html")||type.Contains("json")||type.Contains("javascript")||type.Contains("executable"))return false;
                    using(FileStream output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(header,0,header.Length);byte[] buffer=new byte[16384];while((number=stream.Read(buffer,0,buffer.Length))>0){Cancel(cancelled);output.Write(buffer,0,number);}}
                    return true;
                });
                if(!pdf){result.Note="unparsed: attachment is not a supported PDF; no attachment was executed.";return result;}
                return ExtractPdf(path,result,cancelled);
            }catch(OperationCanceledException){throw;}
            catch(Exception error){if(!(error is WebException)&&!(error is IOException)&&!(error is FormatException))throw;result.Note="unparsed: "+error.Message;return result;}
            finally{try{if(File.Exists(path))File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){}}
        }
        internal static OpportunityDocument ExtractPdf(string path,OpportunityDocument document,Func<bool> cancelled)
        {
            Cancel(cancelled);OpportunityDocument result=new OpportunityDocument{Id=document.Id,Title=document.Title,Url=document.Url,
                Type=document.Type,Locator=document.Locator};
            // The size and header are checked again because ExtractPdf can be called directly with
            // any path. The SHA-256 hash covers the whole file, written as lowercase hex after
            // "sha256:".
            using(FileStream input=File.OpenRead(path)){
                if(input.Length>12582912){result.Note="unparsed: PDF exceeds the 12 MB attachment budget.";return result;}
                byte[] header=new byte[5];if(input.Read(header,0,5)!=5||Encoding.ASCII.GetString(header)!="%PDF-"){result.Note="unparsed: unsupported or malformed PDF.";return result;}
                input.Position=0;using(SHA256 digest=SHA256.Create())result.Hash="sha256:"+BitConverter.ToString(digest.ComputeHash(input)).Replace("-","").ToLowerInvariant();}
            Cancel(cancelled);bool encrypted,scanned,truncated;List<PdfRow> rows=PdfText.Rows(path,out scanned,out encrypted,out truncated);Cancel(cancelled);
            StringBuilder text=new StringBuilder();int number=0;bool tooLarge=false;
            // Stops at 5,000 rows or 250,000 characters. Each row is prefixed with a 1-based page
            // number, for example "[page 1, row 1]" for the first row of page index 0.
            foreach(PdfRow row in rows){Cancel(cancelled);if(number>=5000||text.Length+row.Text.Length>250000){tooLarge=true;break;}number++;text.Append("[page ").Append(row.Page+1).Append(", row ").Append(number).Append("] ").AppendLine(row.Text);}
            result.Text=text.ToString();result.Locator="PNCP document "+document.Id+"; page/row locators embedded in extracted text";
            // Notes follow a fixed order of precedence: encrypted, then scanned, then no rows,
            // then a truncated or over-budget extraction, then success.
            result.Note="Publisher: PNCP. Extraction: existing PdfText.Rows. "+(encrypted?"unparsed: encrypted PDF.":scanned?"unparsed: scanned PDF; OCR unavailable.":rows.Count==0?"unparsed: unsupported or malformed PDF; no extractable rows.":truncated||tooLarge?"partial/unparsed: extraction budget reached; omitted requirements remain unknown.":"Extracted PDF text; layout and complete requirements require manual review; images and embedded attachments remain unparsed.");
            return result;
        }
        /// <summary>
        /// Null, empty or over-budget text is rejected before parsing. Leading byte-order-mark
        /// characters are stripped first.
        /// </summary>
        private static object Json(string json){if(json==null||json.Length==0||json.Length>MaxJson)throw new FormatException("PNCP JSON is empty or exceeds the response budget.");return MiniJson.Parse(json.TrimStart('\uFEFF'));}
        private static List<object> Array(object value,string key){List<object> rows=value as List<object>;if(rows==null)rows=MiniJson.Node(value,key) as List<object>;if(rows==null)throw new FormatException("Expected PNCP "+key+" array.");return rows;}
        private static string Str(object row,params string[] path){return MiniJson.Str(row,path);}    
        /// <summary>
        /// Only a JSON true yields true. A missing key or a non-boolean value gives false.
        /// </summary>
        private static bool Bool(object row,string key){object value=MiniJson.Node(row,key);return value is bool&&(bool)value;}
        /// <summary>
        /// NumberStyles.None accepts digits only, with no sign or spaces. Empty text gives 0 only
        /// when the field is optional.
        /// </summary>
        private static int Int(object row,string key,bool required){string text=Str(row,key);if(text==""&&!required)return 0;int value;if(!int.TryParse(text,NumberStyles.None,CultureInfo.InvariantCulture,out value))throw new FormatException("Invalid PNCP "+key+".");return value;}
        /// <summary>
        /// A missing node gives null. Otherwise only digits and a decimal point are accepted, so
        /// signs, exponents and thousands separators throw.
        /// </summary>
        private static decimal? Decimal(object row,string key){object value=MiniJson.Node(row,key);if(value==null)return null;decimal parsed;if(!decimal.TryParse(Str(row,key),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out parsed)||parsed<0)throw new FormatException("Invalid PNCP "+key+".");return parsed;}
        /// <summary>
        /// The sequence must be at least 1. The year must lie between 2021 and the next UTC year.
        /// </summary>
        private static Match Identity(string value){Match match=Regex.Match(value??"","^([0-9]{14})-([12])-([0-9]{1,10})/([0-9]{4})$");long sequence;int year;if(!match.Success||!long.TryParse(match.Groups[3].Value,out sequence)||sequence<1||!int.TryParse(match.Groups[4].Value,out year)||year<2021||year>DateTime.UtcNow.Year+1)throw new FormatException("Missing or invalid PNCP control identity.");return match;}
        private static string Resource(Match id,bool contract){return "orgaos/"+id.Groups[1].Value+(contract?"/contratos/":"/compras/")+id.Groups[4].Value+"/"+long.Parse(id.Groups[3].Value,CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);}
        /// <summary>
        /// Builds a public page link, using "editais" for procurements and "contratos" for
        /// contracts, with the leading zeros removed from the sequence.
        /// </summary>
        private static string AppUrl(Match id,bool contract){return "https://pncp.gov.br/app/"+(contract?"contratos/":"editais/")+id.Groups[1].Value+"/"+id.Groups[4].Value+"/"+long.Parse(id.Groups[3].Value,CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);}    
    }
}
