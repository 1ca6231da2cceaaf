/*
 * Reads the Comex Stat annual import CSV, either from a caller's reader or streamed from the
 * official annual URL, and folds the matching rows into aggregated monthly observations. Download
 * checks the HTTP response and hands the body to ReadCsv. It then confirms the transfer was
 * complete before it marks the report as official and scope-complete. ReadCsv validates the query
 * and requires the exact 13-column header, then pulls lines through ReadLine and splits them with
 * Columns, parsing every field strictly before filtering. Every normalized line, header included,
 * feeds one SHA-256 digest that becomes the revision of the report and of each observation.
 * Character, row, matched-row, observation and time limits abort the whole import with
 * FormatException instead of returning partial data.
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
    /// <summary>Official MDIC Comex Stat import data downloader/parser.</summary>
    public sealed class ComexStatClient
    {
        /// <summary>
        /// The character budget counts every char read, line breaks included, while MaxRows counts
        /// data rows after the header.
        /// </summary>
        const long MaxCharacters = 512L * 1024 * 1024, MaxRows = 15000000;
        /// <summary>
        /// MaxMatchedRows caps rows that pass the filter; MaxObservations caps distinct aggregation
        /// keys, so many matched rows may fold into far fewer observations.
        /// </summary>
        const int MaxMatchedRows = 250000, MaxObservations = 100000;
        /// <summary>
        /// The year range check lets this method double as year validation: Validate calls it and
        /// discards the returned URL.
        /// </summary>
        public static string AnnualUrl(int year)
        {
            if (year < 1997 || year > DateTime.UtcNow.Year) throw new ArgumentException("Comex year must be between 1997 and the current year.");
            return "https://balanca.mdic.gov.br/balanca/bd/comexstat-bd/ncm/IMP_" + year.ToString(CultureInfo.InvariantCulture) + ".csv";
        }
        static void Validate(ComexQuery query)
        {
            if (query == null) throw new ArgumentNullException("query");
            AnnualUrl(query.Year);
            // A ToMonth below 1 fails through FromMonth > ToMonth, because FromMonth is at least
            // 1; so 3..2 and 1..0 are refused, while 5..5 selects a single month.
            if (query.FromMonth < 1 || query.ToMonth > 12 || query.FromMonth > query.ToMonth) throw new ArgumentException("Select a valid inclusive month interval.");
            // A blank prefix is refused, so an annual file is always narrowed to at least a
            // two-digit NCM chapter.
            if (!Regex.IsMatch(query.NcmPrefix ?? "", "^[0-9]{2,8}$")) throw new ArgumentException("Select a 2–8 digit NCM product scope before downloading annual data.");
            // A blank partner means all partners; otherwise the code is later parsed as an
            // integer, so "076" and "76" select the same partner.
            if ((query.PartnerCode ?? "") != "" && !Regex.IsMatch(query.PartnerCode, "^[0-9]{1,3}$")) throw new ArgumentException("Partner must be an official numeric country code, or blank for all partners.");
        }
        /// <summary>
        /// Throws only when a callback is supplied and returns true; with a null callback the
        /// import cannot be cancelled.
        /// </summary>
        static void Cancel(Func<bool> cancelled) { if (cancelled != null && cancelled()) throw new OperationCanceledException("Comex import cancelled."); }
        /// <summary>
        /// Parses without network checks, so the report starts with an unverified source and
        /// ScopeComplete false; Download overwrites both after a complete transfer.
        /// </summary>
        public ComexReport ReadCsv(TextReader reader, ComexQuery query, Func<bool> cancelled, Action<string> progress)
        {
            Validate(query); if (reader == null) throw new ArgumentNullException("reader"); Cancel(cancelled);
            var result = new ComexReport{ RetrievedUtc=DateTime.UtcNow, SourceUrl="local CSV; origin unverified", Year=query.Year, FromMonth=query.FromMonth, ToMonth=query.ToMonth, NcmPrefix=query.NcmPrefix, PartnerCode=query.PartnerCode??"", ScopeComplete=false };
            // Aggregation key is year, month, NCM, unit and partner, so the state, transport and
            // customs office columns are summed away.
            var rows = new Dictionary<string, ComexObservation>(StringComparer.Ordinal);
            // Holds the full detail tuple of each matched row so that a repeated row is refused
            // instead of being counted twice.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            string[] required = {"CO_ANO","CO_MES","CO_NCM","CO_UNID","CO_PAIS","SG_UF_NCM","CO_VIA","CO_URF","QT_ESTAT","KG_LIQUIDO","VL_FOB","VL_FRETE","VL_SEGURO"};
            // Both values persist across ReadLine calls: the text budget covers the whole file,
            // and a CR LF split across two calls is still one line break.
            long characters=0; bool skipLf=false;
            var timer=System.Diagnostics.Stopwatch.StartNew();
            using (var sha=SHA256.Create())
            {
            string header=ReadLine(reader,ref characters,ref skipLf,cancelled); if(header==null) throw new FormatException("Comex CSV is empty.");
            // The BOM is stripped before hashing, so files with and without one get the same
            // revision.
            header=header.TrimStart('\uFEFF'); HashLine(sha,header);
            var columns=Columns(header); if(columns.Count!=required.Length||!columns.SequenceEqual(required,StringComparer.Ordinal)) throw new FormatException("Expected the official 13-column Comex Stat import CSV header.");
            string line; while((line=ReadLine(reader,ref characters,ref skipLf,cancelled))!=null)
            {
                // Cancellation, the 15-minute budget and the row count are checked before parsing,
                // so RowsRead includes rows that are later filtered out or fail.
                Cancel(cancelled); if(timer.Elapsed.TotalMinutes>15) throw new FormatException("Comex import exceeded the 15 minute processing budget; narrow the product scope or retry."); if(++result.RowsRead>MaxRows) throw new FormatException("Comex CSV exceeded the row budget.");
                if(result.RowsRead%10000==0&&progress!=null) progress("Comex: "+result.RowsRead.ToString("N0",CultureInfo.InvariantCulture)+" rows read; "+result.RowsMatched.ToString("N0",CultureInfo.InvariantCulture)+" matched.");
                // A blank line yields a single empty column and fails here, as does any row with
                // missing or extra separators.
                HashLine(sha,line); var c=Columns(line); if(c.Count!=required.Length) throw new FormatException("Comex row "+result.RowsRead+" is truncated or has an unexpected column count.");
                // Every field is parsed and range-checked before filtering, so a malformed row
                // anywhere in the file aborts the import, even outside the selected scope.
                int year=Integer(c[0],"year",1997,DateTime.UtcNow.Year),month=Integer(c[1],"month",1,12); if(year!=query.Year) throw new FormatException("Comex CSV year does not match the selected annual file.");
                // The NCM stays a string so leading zeros survive for prefix matching.
                if(!Regex.IsMatch(c[2],"^[0-9]{8}$")) throw new FormatException("Comex NCM must retain exactly eight digits.");
                int unit=Integer(c[3],"statistical unit",0,999),partner=Integer(c[4],"partner",0,999);
                if(!Regex.IsMatch(c[5],"^[A-Z]{2}$")) throw new FormatException("Invalid Comex state dimension.");
                int transport=Integer(c[6],"transport",0,999),customs=Integer(c[7],"customs office",0,9999999);
                decimal quantity=Number(c[8]),net=Number(c[9]),fob=Number(c[10]),freight=Number(c[11]),insurance=Number(c[12]);
                // Row filter: for prefix 8708 and months 3..5, NCM 87089990 in month 4 passes,
                // while month 6 or NCM 84099190 is skipped without further work.
                if(month<query.FromMonth||month>query.ToMonth||!c[2].StartsWith(query.NcmPrefix,StringComparison.Ordinal)||((query.PartnerCode??"")!=""&&partner!=Integer(query.PartnerCode,"partner",0,999))) continue;
                // RowsMatched is counted before the duplicate check, so the memory limit also
                // bounds the signature set.
                if(++result.RowsMatched>MaxMatchedRows) throw new FormatException("Matched data exceeded the memory budget; narrow the NCM or partner scope.");
                // Two rows that differ only in state, for example SP versus PR, have distinct
                // signatures and both add into one observation; two identical signatures abort.
                string signature=year+"|"+month+"|"+c[2]+"|"+unit+"|"+partner+"|"+c[5]+"|"+transport+"|"+customs; if(!seen.Add(signature)) throw new FormatException("Duplicate detailed Comex observation; refuse a potentially double-counted import.");
                string key=year+"|"+month+"|"+c[2]+"|"+unit+"|"+partner; ComexObservation obs; if(!rows.TryGetValue(key,out obs))
                {
                    // The limit is checked only when a new key would be created, so existing
                    // observations keep accumulating.
                    if(rows.Count>=MaxObservations) throw new FormatException("Too many statistical observations; narrow the product scope.");
                    // UnitCode and PartnerCode keep the raw text of the first row that created the
                    // key.
                    obs=new ComexObservation{ Year=year, Month=month, Ncm=c[2], UnitCode=c[3], PartnerCode=c[4], SourceUrl=result.SourceUrl }; rows.Add(key,obs);
                }
                // Quantity and net kg stay separate sums, as do FOB, freight and insurance.
                obs.Quantity+=quantity; obs.NetKg+=net; obs.FobUsd+=fob; obs.FreightUsd+=freight; obs.InsuranceUsd+=insurance;
            }
            // Only a header-only file is rejected; a file whose rows are all filtered out still
            // succeeds with no observations.
            if(result.RowsRead==0) throw new FormatException("Comex CSV contains a header but no observations.");
            // The empty final block completes the digest, and the revision becomes "sha256:"
            // followed by 64 lowercase hex digits.
            sha.TransformFinalBlock(new byte[0],0,0); result.Revision="sha256:"+BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();
            }
            // Ordinal ordering of the code strings makes the output order independent of
            // dictionary insertion order.
            Cancel(cancelled); result.Observations=rows.Values.OrderBy(x=>x.Year).ThenBy(x=>x.Month).ThenBy(x=>x.Ncm,StringComparer.Ordinal).ThenBy(x=>x.UnitCode,StringComparer.Ordinal).ThenBy(x=>x.PartnerCode,StringComparer.Ordinal).ToList();
            foreach(var row in result.Observations) row.Revision=result.Revision;
            // Download replaces the closing sentence verbatim, so its wording must stay in step
            // with the Replace call there.
            result.Summary="MDIC Comex Stat import context; NCM "+query.NcmPrefix+"; "+query.Year+" months "+query.FromMonth+"–"+query.ToMonth+". "+result.RowsRead.ToString("N0",CultureInfo.InvariantCulture)+" rows read, "+result.RowsMatched.ToString("N0",CultureInfo.InvariantCulture)+" source rows matched. Selected-period data only; a current year may be incomplete. NCM and statistical-unit codes require the official annual dictionaries. Quantity is distinct from net kg; USD FOB, freight and insurance remain separate. No company or brand identity, domestic demand or total-market estimate is established. Local CSV origin is unverified.";
            return result;
        }
        public ComexReport Download(ComexQuery query,Func<bool> cancelled,Action<string> progress)
        {
            // Validates and checks cancellation before any network traffic, then streams the whole
            // annual file while keeping only the selected scope.
            Validate(query);Cancel(cancelled);string url=AnnualUrl(query.Year);if(progress!=null)progress("Downloading the official annual Comex import CSV as a stream; processing only the selected product/period. This may be a large transfer.");
            // Status and Content-Range are checked before parsing and again afterwards with the
            // byte count. The reader decodes strict UTF-8, so invalid bytes throw, and it honors a
            // BOM.
            return OpportunityHttp.Read(url,MaxCharacters,900,cancelled,(response,stream)=>{if(response.StatusCode!=HttpStatusCode.OK||!string.IsNullOrEmpty(response.Headers["Content-Range"]))throw new FormatException("Comex returned partial content instead of the complete annual source; retry the download.");string content=(response.ContentType??"").ToLowerInvariant();if(content.Contains("html")||content.Contains("json"))throw new FormatException("Comex returned an error document instead of CSV.");using(var reader=new StreamReader(stream,new UTF8Encoding(false,true),true,32768)){var report=ReadCsv(reader,query,cancelled,progress);RequireCompleteDownload((int)response.StatusCode,response.Headers["Content-Range"],response.ContentLength,stream.Position);report.SourceUrl=url;report.ScopeComplete=true;foreach(var row in report.Observations)row.SourceUrl=url;report.Summary=report.Summary.Replace("Local CSV origin is unverified.","Official annual source: "+url+". Publisher: Ministério do Desenvolvimento, Indústria, Comércio e Serviços (MDIC); retrieved "+report.RetrievedUtc.ToString("u",CultureInfo.InvariantCulture)+". Revision is SHA-256 of normalized UTF-8 CSV lines (BOM ignored, line endings normalized). NCM/unit/country dictionaries: https://balanca.mdic.gov.br/balanca/bd/tabelas/NCM.csv ; https://balanca.mdic.gov.br/balanca/bd/tabelas/NCM_UNIDADE.csv ; https://balanca.mdic.gov.br/balanca/bd/tabelas/PAIS.csv.");return report;}});
        }
        /// <summary>
        /// A negative expectedBytes means no length was declared, so only status and range are
        /// checked; 1000 declared and 998 read fails.
        /// </summary>
        internal static void RequireCompleteDownload(int status,string contentRange,long expectedBytes,long receivedBytes){if(status!=200||!string.IsNullOrEmpty(contentRange)||(expectedBytes>=0&&expectedBytes!=receivedBytes))throw new FormatException("Comex annual download was incomplete; no complete statistical snapshot was produced.");}
        /// <summary>
        /// The regex admits only ASCII digits and allows leading zeros, so "007" gives 7. Values
        /// too large for int fail TryParse and get the same message.
        /// </summary>
        static int Integer(string value,string field,int min,int max){int v;if(!Regex.IsMatch(value,"^[0-9]+$")||!int.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out v)||v<min||v>max)throw new FormatException("Invalid Comex "+field+".");return v;}
        /// <summary>
        /// Accepts plain digits with an optional fraction: "12.50" passes, while "-1", "1,5", "1e3"
        /// and an empty value fail.
        /// </summary>
        static decimal Number(string value){decimal v;if(!Regex.IsMatch(value,"^[0-9]+(?:\\.[0-9]+)?$")||!decimal.TryParse(value,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out v))throw new FormatException("Invalid Comex decimal; expected nonnegative invariant numeric source value.");return v;}
        /// <summary>
        /// Each line is hashed as UTF-8 plus LF, so CR, LF and CR LF files hash alike;
        /// TransformBlock permits the output buffer to be the input.
        /// </summary>
        static void HashLine(HashAlgorithm sha,string line){var b=Encoding.UTF8.GetBytes(line+"\n");sha.TransformBlock(b,0,b.Length,b,0);}
        /// <summary>
        /// Returns the next line without its terminator and treats CR, LF and CR LF as breaks,
        /// while counting characters against the shared budget.
        /// </summary>
        static string ReadLine(TextReader reader,ref long characters,ref bool skipLineFeed,Func<bool> cancelled)
        {
            var builder=new StringBuilder();int read;
            while((read=reader.Read())>=0)
            {
                if(++characters>MaxCharacters)throw new FormatException("Comex CSV exceeded the 512 MB text budget.");
                // Checks cancellation every 4096 characters, whenever the low 12 bits of the
                // counter are zero.
                if((characters&0xfff)==0)Cancel(cancelled);
                // After a CR, an immediate LF is consumed as part of the same break, so CR LF
                // yields one line and CR CR yields an empty line.
                if(skipLineFeed)
                {
                    skipLineFeed=false;
                    if(read=='\n')continue;
                }
                if(read=='\n')return builder.ToString();
                if(read=='\r'){skipLineFeed=true;return builder.ToString();}
                // Caps a single line at 65536 characters, so a file with no line breaks fails
                // early.
                if(builder.Length>=65536)throw new FormatException("Oversized or unterminated Comex row.");
                builder.Append((char)read);
            }
            // A final unterminated line is returned; null comes only when nothing remains, so a
            // trailing newline adds no empty row.
            if(builder.Length>0)return builder.ToString();
            return null;
        }
        /// <summary>
        /// Splits on semicolons; a quote opens a field only at its start, and a doubled quote is an
        /// escaped quote. For example, "a""b";c gives [a"b, c], and "a"x fails.
        /// </summary>
        static List<string> Columns(string line)
        {
            var result=new List<string>();var sb=new StringBuilder();bool quoted=false,closed=false;
            for(int i=0;i<line.Length;i++){char ch=line[i];if(quoted){if(ch=='"'){if(i+1<line.Length&&line[i+1]=='"'){sb.Append('"');i++;}else{quoted=false;closed=true;}}else sb.Append(ch);continue;}if(ch==';'){result.Add(sb.ToString());sb.Length=0;closed=false;continue;}if(ch=='"'&&sb.Length==0&&!closed){quoted=true;continue;}if(closed||ch=='"')throw new FormatException("Malformed quoted Comex field.");sb.Append(ch);}
            // The result always has at least one element, even for an empty line.
            if(quoted)throw new FormatException("Unterminated quoted Comex field.");result.Add(sb.ToString());return result;
        }
    }
}
