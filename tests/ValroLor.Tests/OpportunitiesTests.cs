/*
 * Exercises the Smart Opportunities sources without a network: each client is built with a local
 * function as its transport, which records the addresses it is given and returns canned JSON, CSV
 * or HTML. Each test can then check both the request that was built and the result that was
 * parsed. The tender tests (PNCP, TED, SAM.gov, Find a Tender) cover paging, partial coverage,
 * reconciliation of linked notices and refusal of malformed or mismatched answers. The trade tests
 * (Census, Eurostat, Comex Stat) cover how cells become observations and how reports are saved and
 * reloaded. The rest covers profile and notice revisions, the xlsx export and the key file import;
 * tests that write files get a directory from Lease.TempDir and delete it recursively in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ValroLor.Tests
{
    // Smart Opportunities: every outside source is reached through the transport its client takes
    // (the same constructor the screens use, with a local function in place of the network).
    public class OpportunitiesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test and disposes it afterwards, so Lease.Grant
        /// runs before each test and PlanAccess.Revoke after it, even when the test fails.
        /// </summary>
        public OpportunitiesTests() { Lease.Grant(); }
        public void Dispose() { PlanAccess.Revoke(); }

        /// <summary>
        /// Wraps a body as a successful JSON answer, with status 200 and a JSON content type with
        /// charset, in the shape the US clients' transports return; the SAM and Census tests build
        /// their replies with it.
        /// </summary>
        static UsSourceResponse Json(string body) { return new UsSourceResponse { StatusCode = 200, ContentType = "application/json; charset=utf-8", Body = body }; }

        // Open PNCP proposals; page 2 fails after page 1 was read, so the result is partial.
        [Fact]
        public void PncpSearchReadsPagesAndKeepsPartialCoverage()
        {
            // Every address handed to the transport is recorded in order, so the call count
            // decides which page is answered and the first entry can be compared with the expected
            // query address.
            var urls = new List<string>();
            // Page one announces three pages and holds two notices of the same buyer: one open,
            // with a value and a deadline, and one whose status is named Revogada.
            string page1 = "{\"data\":[{\"numeroControlePNCP\":\"12345678000190-1-000042/2025\",\"orgaoEntidade\":{\"cnpj\":\"12345678000190\",\"razaoSocial\":\"Prefeitura de Teste\"}," +
                "\"objetoCompra\":\"Aquisicao de filtros para motor diesel\",\"situacaoCompraId\":1,\"situacaoCompraNome\":\"Divulgada\",\"numeroCompra\":\"7\",\"valorTotalEstimado\":1500.50," +
                "\"dataEncerramentoProposta\":\"2025-07-01T10:00:00\"},{\"numeroControlePNCP\":\"12345678000190-1-000043/2025\",\"orgaoEntidade\":{\"cnpj\":\"12345678000190\",\"razaoSocial\":\"Prefeitura de Teste\"}," +
                "\"objetoCompra\":\"Pecas revogadas\",\"situacaoCompraId\":3,\"situacaoCompraNome\":\"Revogada\"}],\"totalPaginas\":3,\"numeroPagina\":1,\"empty\":false}";
            // The transport answers the first call with page one and throws for every later call,
            // so reading stops after one good page.
            var client = new PncpClient((url, cancelled) => { urls.Add(url); if (urls.Count == 1) return page1; throw new IOException("offline"); });
            // Passes a cancel check that always returns false and a null third argument; only To
            // is given as a date, and the lower-case state is expected upper-cased in the address.
            var report = client.Search(new PncpQuery { To = new DateTime(2025, 6, 30), State = "sp", MaxPages = 3, PageSize = 50 }, () => false, null);
            // The date appears as yyyyMMdd in dataFinal and the page size of 50 as tamanhoPagina.
            Assert.Equal("https://pncp.gov.br/api/consulta/v1/contratacoes/proposta?dataFinal=20250630&pagina=1&tamanhoPagina=50&uf=SP", urls[0]);
            Assert.Equal(2, report.Notices.Count);
            var open = report.Notices[0];
            // FeedOpen, Cancelled, the decimal value and the buyer's razaoSocial are all taken
            // from the first record.
            Assert.True(open.FeedOpen && !open.Cancelled && open.Value == 1500.50m && open.Buyer == "Prefeitura de Teste");
            // The public address comes from the control number: the CNPJ, then the year after the
            // slash, then the sequence 000042 with its leading zeros dropped, giving 42.
            Assert.Equal("https://pncp.gov.br/app/editais/12345678000190/2025/42", open.SourceUrl);
            // The revoked record stays in the result but is marked cancelled and not open.
            Assert.True(report.Notices[1].Cancelled && !report.Notices[1].FeedOpen);
            // Three pages were announced and one was read, so the report is limited and its
            // summary names the failed later page.
            Assert.True(report.Limited && report.PagesRead == 1 && report.Summary.Contains("A later page failed"));
            // A buyer CNPJ that is not the one in the control identity, or a first page that fails, gives no result.
            Assert.Throws<FormatException>(() => PncpClient.ParseSearch(page1.Replace("\"cnpj\":\"12345678000190\",\"razaoSocial\":\"Prefeitura de Teste\"},\"objetoCompra\":\"Pecas",
                "\"cnpj\":\"99999999000199\",\"razaoSocial\":\"X\"},\"objetoCompra\":\"Pecas"), false));
            // When the very first page fails, the transport's IOException reaches the caller
            // instead of an empty report.
            Assert.Throws<IOException>(() => new PncpClient((u, c) => { throw new IOException("offline"); }).Search(new PncpQuery { To = new DateTime(2025, 6, 30) }, null, null));
            // A state code the client does not recognise is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => client.Search(new PncpQuery { To = new DateTime(2025, 6, 30), State = "XX" }, null, null));
        }

        // PNCP: the exact record is re-read with its items and document list.
        [Fact]
        public void PncpDetailsLoadsItemsAndDocuments()
        {
            // A minimal record holding only the control number, buyer and object; Details has to
            // re-read the full record and add the rest.
            string record = "{\"numeroControlePNCP\":\"12345678000190-1-000042/2025\",\"orgaoEntidade\":{\"cnpj\":\"12345678000190\",\"razaoSocial\":\"Prefeitura\"},\"objetoCompra\":\"Filtros\"}";
            // Item one's wording refuses equivalents and asks for original parts; item two allows
            // equivalents and has a fractional quantity and no unit.
            string items = "[{\"numeroItem\":1,\"descricao\":\"Filtro de oleo original, nao sera aceito similar\",\"quantidade\":10,\"unidadeMedida\":\"UN\"},{\"numeroItem\":2,\"descricao\":\"Correia ou similar\",\"quantidade\":2.5}]";
            // One document is served from the PNCP archive path on pncp.gov.br, the other from an
            // outside host.
            string docs = "{\"documentos\":[{\"sequencialDocumento\":1,\"url\":\"https://pncp.gov.br/pncp-api/v1/orgaos/12345678000190/compras/2025/42/arquivos/1\",\"titulo\":\"Edital\",\"tipoDocumentoNome\":\"Edital\"}," +
                "{\"sequencialDocumento\":2,\"url\":\"https://example.com/edital.pdf\",\"titulo\":\"Copia\"}]}";
            var asked = new List<string>();
            // One transport serves all three reads and dispatches on the address: an item query,
            // the document list ending in /arquivos, and otherwise the record itself.
            var client = new PncpClient((url, c) => { asked.Add(url); return url.Contains("/itens?") ? items : url.EndsWith("/arquivos") ? docs : record; });
            // The notice handed to Details comes from the bare record, with nothing loaded beyond
            // it.
            var notice = PncpClient.ParseNotice(record, false);
            var fresh = client.Details(notice, null, null);
            // The first read is the record under orgaos/CNPJ/compras/year/sequence, built from the
            // same parts as the public address.
            Assert.Equal("https://pncp.gov.br/api/consulta/v1/orgaos/12345678000190/compras/2025/42", asked[0]);
            // DetailNote is the assertion message, so a failed detail load reports its own reason.
            Assert.True(fresh.DetailsComplete, fresh.DetailNote);
            // Equivalents reads 'forbidden' from "nao sera aceito similar" and 'permitted' from
            // "ou similar".
            Assert.Equal(new[] { "forbidden", "permitted" }, fresh.Items.Select(i => i.Equivalents).ToArray());
            Assert.Equal(true, fresh.Items[0].GenuineRequired);
            Assert.Equal(2.5m, fresh.Items[1].Quantity);
            // The two documents are picked by type or title, so their order in Documents does not
            // matter.
            var pncpDocs = fresh.Documents.Where(d => d.Type == "Edital" || d.Title == "Copia").ToList();
            // Only the archive address on the PNCP host passes IsTrustedDocumentUrl; the outside
            // copy does not.
            Assert.True(PncpClient.IsTrustedDocumentUrl(pncpDocs[0].Url) && !PncpClient.IsTrustedDocumentUrl(pncpDocs[1].Url));
            // A document refused by the archive route is never fetched.
            Assert.StartsWith("unparsed: automatic retrieval refused", client.ReadDocument(pncpDocs[1], null).Note);
        }

        /// <summary>
        /// Builds one TED search hit with a fixed English title, a German-language buyer name, one
        /// CPV code and one lot whose deadline is split into a date and a time; extra is appended
        /// just before the closing brace, so it must begin with a comma.
        /// </summary>
        static string TedNotice(string number, string type, string procedure, object extra = null)
        {
            return "{\"publication-number\":\"" + number + "\",\"notice-type\":\"" + type + "\",\"procedure-identifier\":\"" + procedure + "\",\"title-proc\":{\"eng\":[\"Engine spare parts\"]}," +
                "\"buyer-name\":{\"deu\":[\"Stadt Test\"]},\"buyer-country\":[\"DEU\"],\"classification-cpv\":[\"34300000\"],\"identifier-lot\":[\"LOT-0001\"]," +
                "\"deadline-receipt-tender-date-lot\":[\"2025-05-10+02:00\"],\"deadline-receipt-tender-time-lot\":[\"12:00:00+02:00\"]" + (extra ?? "") + "}";
        }

        // TED competition notices; a later publication of the same procedure that ends the
        // competition closes its predecessor.
        [Fact]
        public void TedSearchPostsTheQueryAndReconcilesLinkedNotices()
        {
            // Gives both dates, a country and two keywords; MaxPages 2 allows a second request,
            // which the envelope below makes unnecessary.
            var query = new TedQuery { From = new DateTime(2025, 1, 1), To = new DateTime(2025, 3, 31), Country = "DEU", Keywords = "diesel filter", MaxPages = 2, PageSize = 25 };
            // The second notice has the same procedure identifier, ends the competition and names
            // the first notice as its predecessor.
            string page = "{\"notices\":[" + TedNotice("12345-2025", "cn-standard", "proc-1") + "," +
                TedNotice("23456-2025", "cn-standard", "proc-1", ",\"competition-termination-proc\":true,\"previous-notice-id-proc\":[\"12345-2025\"]") + "],\"totalNoticeCount\":2,\"timedOut\":false}";
            // The POST transport records the address and the request body, which the assertions
            // then inspect.
            string body = null, url = null;
            var report = new TedClient((u, b, c) => { url = u; body = b; return page; }).Search(query, null, null);
            Assert.Equal("https://api.ted.europa.eu/v3/notices/search", url);
            // The body is JSON, so the keyword clause appears with escaped quotes: each word is
            // quoted and the words are joined with AND.
            Assert.Contains("buyer-country = DEU", body);
            Assert.Contains("FT = (\\\"diesel\\\" AND \\\"filter\\\")", body);
            // totalNoticeCount of 2 is reached by the first page, so only one request is made even
            // though two were allowed.
            Assert.Equal(1, report.Requests);
            Assert.False(report.Limited);
            // The predecessor is found by its publication number; reconciling it against its
            // successor leaves it cancelled and not open.
            var first = report.Notices.Single(n => n.SourceId == "12345-2025");
            Assert.True(first.Cancelled && !first.FeedOpen);
            Assert.Equal("Engine spare parts", first.Title);
            // The deadline joins the lot date, without the date's offset, to the lot time, which
            // keeps its offset.
            Assert.Equal("2025-05-10T12:00:00+02:00", first.DeadlineRaw);
            // eng comes from the title and deu from the buyer name, in that order.
            Assert.Equal("eng, deu", first.SourceLanguage);
            // Operators in keywords, a timed-out envelope and an HTML challenge page are refused.
            Assert.Throws<ArgumentException>(() => TedClient.BuildRequest(new TedQuery { From = query.From, To = query.To, Keywords = "parts OR engines" }, 1));
            Assert.Throws<FormatException>(() => TedClient.ParseSearch(page.Replace("\"timedOut\":false", "\"timedOut\":true"), query));
            Assert.Throws<FormatException>(() => TedClient.ParseSearch("<html>verify you are human</html>", query));
        }

        /// <summary>
        /// Builds one SAM.gov search row whose description link carries an api_key parameter, so
        /// the test can check that the key is removed; its one resource link stands for one
        /// attachment.
        /// </summary>
        static string SamRow(string id, string type)
        {
            return "{\"noticeId\":\"" + id + "\",\"title\":\"Filter, fluid\",\"solicitationNumber\":\"SPE7M1-25-Q-0001\",\"fullParentPathName\":\"DEFENSE LOGISTICS AGENCY\",\"postedDate\":\"2025-02-03\"," +
                "\"type\":\"" + type + "\",\"active\":\"Yes\",\"responseDeadLine\":\"2025-03-01T16:00:00-05:00\",\"uiLink\":\"https://sam.gov/opp/" + id + "/view\"," +
                "\"description\":\"https://api.sam.gov/prod/opportunities/v1/noticedesc?noticeid=" + id + "&api_key=SECRET-KEY-123\",\"resourceLinks\":[\"https://sam.gov/api/prod/opps/v3/opportunities/resources/files/1/download\"]}";
        }

        // SAM.gov notices: the key only goes to the transport and never reaches evidence.
        [Fact]
        public void SamSearchKeepsTheKeyOutOfEvidence()
        {
            // Each row gets a notice id of 32 repeated characters.
            string a = new string('a', 32), b = new string('b', 32);
            var asked = new List<string>();
            // The key is a separate transport argument, and the transport asserts on every call
            // that it arrives unchanged.
            var client = new SamClient("SECRET-KEY-123", (url, key, c) => {
                Assert.Equal("SECRET-KEY-123", key);
                asked.Add(url);
                return Json("{\"totalRecords\":2,\"limit\":25,\"offset\":0,\"opportunitiesData\":[" + SamRow(a, "Solicitation") + "," + SamRow(b, "Combined Synopsis/Solicitation") + "]}");
            });
            // Types 'o' is sent as ptype; MaxPages 1 caps the search at one page even though
            // MaxRequests would allow two.
            var query = new SamQuery { From = new DateTime(2025, 2, 1), To = new DateTime(2025, 2, 28), Types = "o", State = "VA", MaxRequests = 2, MaxPages = 1 };
            var report = client.Search(query, null, null);
            Assert.Single(asked);
            // Dates go out as month/day/year with the slashes percent-encoded; limit is 25 at
            // offset 0 though the query sets no page size, and the state comes last.
            Assert.Equal("https://api.sam.gov/opportunities/v2/search?postedFrom=02%2F01%2F2025&postedTo=02%2F28%2F2025&ptype=o&limit=25&offset=0&state=VA", asked[0]);
            Assert.Equal(2, report.Notices.Count);
            Assert.False(report.Limited, report.Summary);
            var n = report.Notices[0];
            // The Id is the SAM prefix followed by the noticeId.
            Assert.Equal("SAM:" + a, n.Id);
            Assert.Equal("https://sam.gov/opp/" + a + "/view", n.SourceUrl);
            // Stage is the lower-cased SAM type name of this row.
            Assert.Equal("solicitation", n.Stage);
            // The zone is the offset at the end of responseDeadLine.
            Assert.Equal("-05:00", n.DeadlineZone);
            // The single resource link gives a single document.
            Assert.Single(n.Documents);
            Assert.DoesNotContain(n.SourceFields, f => f.Value.Contains("SECRET-KEY-123"));
            // The description link keeps its noticeid, so it still identifies the notice, but the
            // api_key parameter is gone.
            Assert.Contains(n.SourceFields, f => f.Name == "description" && f.Value.Contains("noticeid=" + a) && !f.Value.Contains("api_key"));
            // Current searches take only solicitation types; a non-JSON answer fails the search.
            Assert.Throws<ArgumentException>(() => client.Search(new SamQuery { From = query.From, To = query.To, Types = "a" }, null, null));
            // A 200 answer with an HTML content type fails the whole search.
            Assert.Throws<InvalidOperationException>(() => new SamClient("k", (u, k, c) => new UsSourceResponse { StatusCode = 200, ContentType = "text/html", Body = "<html/>" }).Search(query, null, null));
        }

        // US Census monthly imports, one request per month; a header-only month is unavailable, not zero.
        [Fact]
        public void CensusDownloadReadsEachMonthAndSavesTheScope()
        {
            // TempDir supplies a directory that the finally block deletes recursively.
            string dir = Lease.TempDir("census");
            try
            {
                {
                    // Asks for two months of one HS6 product for all partners; '-' is the partner
                    // code the rows must carry.
                    var query = new CensusQuery { Year = 2024, FromMonth = 1, ToMonth = 2, Product = "840999", Partner = "-", Flow = "GEN" };
                    // Column names of the Census answer; the three GEN_*_MO columns are the
                    // measures read from each row.
                    string header = "[\"I_COMMODITY_LDESC\",\"CTY_NAME\",\"GEN_VAL_MO\",\"GEN_CIF_MO\",\"GEN_CHA_MO\",\"LAST_UPDATE\",\"YEAR\",\"MONTH\",\"I_COMMODITY\",\"COMM_LVL\",\"CTY_CODE\",\"SUMMARY_LVL\",\"SUMMARY_LVL2\",\"DISTRICT\",\"RP\",\"CTY_SUBCODE\"]";
                    var asked = new List<string>();
                    var client = new CensusClient("CENSUS-KEY", (url, key, c) => {
                        asked.Add(url);
                        // The first month returns one data row, the second only the header row.
                        return asked.Count == 1
                            ? Json("[" + header + ",[\"PARTS FOR ENGINES\",\"TOTAL FOR ALL COUNTRIES\",\"1200\",\"1300\",\"100\",\"2024-03-05\",\"2024\",\"01\",\"840999\",\"HS6\",\"-\",\"DET\",\"HS\",\"-\",\"-\",\"-\"]]")
                            : Json("[" + header + "]");
                    });
                    var report = client.Download(query, null, null);
                    // There is one request per month in the range, and the second address is
                    // exactly what BuildMonthUrl gives for month 2.
                    Assert.Equal(2, asked.Count);
                    Assert.Equal(CensusClient.BuildMonthUrl(query, 2), asked[1]);
                    // The empty month still counts toward a complete scope, because its cells are
                    // recorded as unavailable.
                    Assert.True(report.ScopeComplete);
                    // Two months times three measures gives six observations, whether or not a
                    // month has data.
                    Assert.Equal(6, report.Observations.Count);
                    Assert.Equal(1200m, report.Observations.Single(o => o.Period == "2024-01" && o.Measure == "GEN_VAL_MO").Value);
                    // Each of month 2's three cells has a null value and the status 'unavailable',
                    // so it can't be summed as zero.
                    Assert.True(report.Observations.Where(o => o.Period == "2024-02").All(o => o.Value == null && o.Status == "unavailable"));
                    // A row for another partner than asked is refused rather than combined.
                    Assert.Throws<FormatException>(() => CensusClient.ParseMonth("[" + header + ",[\"P\",\"CANADA\",\"1\",\"1\",\"1\",\"x\",\"2024\",\"01\",\"840999\",\"HS6\",\"1220\",\"DET\",\"HS\",\"-\",\"-\",\"-\"]]",
                        query, 1, CensusClient.BuildMonthUrl(query, 1)));
                    // The store is disposed at the end of this block, before the finally block
                    // deletes its directory.
                    using (var store = new CensusMarketStore(dir))
                    {
                        store.Save(report);
                        var saved = store.ListSaved();
                        Assert.Single(saved);
                        // Reloads by the scope key that ListSaved reports and checks that the
                        // revision and a value survive the round trip.
                        var loaded = store.Load(saved[0].ScopeKey);
                        Assert.Equal(report.Revision, loaded.Revision);
                        Assert.Equal(1200m, loaded.Observations.Single(o => o.Period == "2024-01" && o.Measure == "GEN_VAL_MO").Value);
                    }
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Builds one OCDS release tagged tender, with a GBP value, one item and one document; the
        /// ocid, release id, tender status, closing date and title vary per call.
        /// </summary>
        static string Ocds(string ocid, string release, string status, string deadline, string title)
        {
            return "{\"ocid\":\"" + ocid + "\",\"id\":\"" + release + "\",\"date\":\"2025-03-01T09:00:00Z\",\"tag\":[\"tender\"],\"language\":\"en\",\"buyer\":{\"id\":\"GB-1\",\"name\":\"Test Council\"}," +
                "\"tender\":{\"title\":\"" + title + "\",\"description\":\"Supply of spare parts\",\"status\":\"" + status + "\",\"value\":{\"amount\":25000,\"currency\":\"GBP\"},\"tenderPeriod\":{\"endDate\":\"" + deadline + "\"}," +
                "\"items\":[{\"id\":\"1\",\"description\":\"Oil filter\",\"quantity\":40,\"unit\":{\"name\":\"each\"}}],\"documents\":[{\"id\":\"d1\",\"url\":\"https://www.find-tender.service.gov.uk/doc/1\",\"title\":\"Spec\"}]}}";
        }

        // A national source (Find a Tender) read page by page through its cursor, then reconciled and
        // filtered as the National tab does; an unverified continuation URL stops paging.
        [Fact]
        public void NationalSourceSearchFollowsCursorThenReconcilesAndFilters()
        {
            // The recorded addresses show which pages were requested.
            var asked = new List<string>();
            // A continuation on the same endpoint with a cursor, which is followed as given.
            string next = OpportunityUkFtsSource.Endpoint + "?limit=25&updatedFrom=2025-03-01T00:00:00&updatedTo=2025-03-31T23:59:59&cursor=abc123";
            // The first call returns a matching release and that continuation; the second returns
            // a non-matching release and a continuation on another host.
            var source = new OpportunityUkFtsSource((url, c) => {
                asked.Add(url);
                return asked.Count == 1
                    ? "{\"releases\":[" + Ocds("ocds-h6vhtk-000001", "000100-2025", "active", "2025-04-01T12:00:00Z", "Diesel engine filters") + "],\"links\":{\"next\":\"" + next + "\"}}"
                    : "{\"releases\":[" + Ocds("ocds-h6vhtk-000002", "000101-2025", "active", "2025-04-02T12:00:00Z", "Office chairs") + "],\"links\":{\"next\":\"https://evil.example/api/1.0/ocdsReleasePackages?cursor=x\"}}";
            });
            // The keyword 'filters' matches only the first release's title; MaxPages 3 would allow
            // a third page.
            var query = new OpportunityNationalQuery { Source = "uk-fts", From = new DateTime(2025, 3, 1), To = new DateTime(2025, 3, 31), Keywords = "filters", MaxPages = 3, PageSize = 25 };
            // Reconcile runs on the raw search result, and Filter runs on the reconciled one.
            var report = OpportunityNationalSources.Filter(OpportunityNationalSources.Reconcile(source.Search(query, null, null)), query);
            // Only two reads happen: the address built from the query, with the range stretched to
            // whole days, and then the verified next link. The link to the other host is never
            // requested.
            Assert.Equal(new[] { OpportunityUkFtsSource.Endpoint + "?limit=25&updatedFrom=2025-03-01T00:00:00&updatedTo=2025-03-31T23:59:59", next }, asked.ToArray());
            // Paging stopped before the source ran out, so the report is limited.
            Assert.True(report.Limited);
            var n = Assert.Single(report.Notices);
            // The Id is the source key joined to the ocid, not to the release id.
            Assert.Equal("uk-fts:ocds-h6vhtk-000001", n.Id);
            // The public address is built from the release id.
            Assert.Equal("https://www.find-tender.service.gov.uk/Notice/000100-2025", n.SourceUrl);
            Assert.Equal(25000m, n.Value);
            // An immutable UK release never proves the tender is still open.
            Assert.False(n.FeedOpen);
            Assert.Equal("Oil filter", Assert.Single(n.Items).Description);
            // A release without an ocds process identity fails the page.
            Assert.Throws<FormatException>(() => OpportunityNationalOcdsData.Parse("{\"releases\":[" + Ocds("x-1", "1", "active", "", "T") + "]}", "uk-fts", OpportunityUkFtsSource.Endpoint, false));
        }

        /// <summary>
        /// Builds a JSON-stat dimension: index maps each code to its position and label gives its
        /// text, with code '1' labelled IMPORT and every other code labelled as the code followed
        /// by 'label'.
        /// </summary>
        static string Dim(string label, params string[] codes)
        {
            return "{\"label\":\"" + label + "\",\"category\":{\"index\":{" + string.Join(",", codes.Select((c, i) => "\"" + c + "\":" + i)) + "},\"label\":{" + string.Join(",", codes.Select(c => "\"" + c + "\":\"" + (c == "1" ? "IMPORT" : c + " label") + "\"")) + "}}}";
        }

        // Eurostat Comext monthly imports: the JSON-stat cube is read cell by cell, saved and loaded back.
        [Fact]
        public void EurostatCubeIsParsedSavedAndLoaded()
        {
            string dir = Lease.TempDir("eurostat");
            try
            {
                // Asks for one reporter, one partner, one product and two months; the query sets
                // no flow, yet flow=1 appears in the address.
                var query = new EurostatQuery { Year = 2024, FromMonth = 1, ToMonth = 2, Reporter = "FR", Partner = "WORLD", Product = "840999" };
                var client = new EurostatClient();
                // BuildUrl asks for three indicators and repeats time once per month in the range.
                string url = client.BuildUrl(query);
                Assert.Equal("https://ec.europa.eu/eurostat/api/comext/dissemination/statistics/1.0/data/DS-045409?lang=en&freq=M&partner=WORLD&product=840999&flow=1&reporter=FR" +
                    "&indicators=VALUE_IN_EUROS&indicators=QUANTITY_IN_100KG&indicators=SUPPLEMENTARY_QUANTITY&time=2024-01&time=2024-02", url);
                // Sizes 1,1,1,1,1,3,2 give 6 cells in row-major order with time varying fastest,
                // so cell = indicator × 2 + month. Cell 0 is euros for month 1, cell 1 euros for
                // month 2, cell 2 the 100 kg quantity for month 1, and cell 5 the supplementary
                // quantity for month 2, which has only a status.
                string json = "{\"class\":\"dataset\",\"version\":\"2.0\",\"extension\":{\"id\":\"DS-045409\"},\"updated\":\"2024-04-15T11:00:00+0200\"," +
                    "\"id\":[\"freq\",\"reporter\",\"partner\",\"product\",\"flow\",\"indicators\",\"time\"],\"size\":[1,1,1,1,1,3,2],\"dimension\":{" +
                    "\"freq\":" + Dim("Frequency", "M") + ",\"reporter\":" + Dim("Reporter", "FR") + ",\"partner\":" + Dim("Partner", "WORLD") + ",\"product\":" + Dim("Product", "840999") +
                    ",\"flow\":" + Dim("Flow", "1") + ",\"indicators\":" + Dim("Indicators", "VALUE_IN_EUROS", "QUANTITY_IN_100KG", "SUPPLEMENTARY_QUANTITY") + ",\"time\":" + Dim("Time", "2024-01", "2024-02") +
                    "},\"value\":{\"0\":125000,\"1\":130000,\"2\":42.5},\"status\":{\"5\":\"c\"}}";
                var report = client.Parse(json, query, url);
                // Every cell of the cube becomes an observation, including the three that have no
                // value.
                Assert.Equal(6, report.Observations.Count);
                var jan = report.Observations.Single(o => o.Period == "2024-01" && o.Indicator == "VALUE_IN_EUROS");
                Assert.Equal(125000m, jan.Value);
                // The unit follows the indicator, so VALUE_IN_EUROS reads as EUR.
                Assert.Equal("EUR", jan.Unit);
                Assert.Equal(42.5m, report.Observations.Single(o => o.Period == "2024-01" && o.Indicator == "QUANTITY_IN_100KG").Value);
                var hidden = report.Observations.Single(o => o.Period == "2024-02" && o.Indicator == "SUPPLEMENTARY_QUANTITY");
                // A cell with a status and no value keeps the status code, here 'c', and a null
                // value.
                Assert.True(hidden.Value == null && hidden.Status == "c");
                // A cube for another scope than the one asked, or an error answer, is refused.
                Assert.Throws<FormatException>(() => client.Parse(json.Replace("\"WORLD\":0", "\"US\":0").Replace("\"WORLD\":\"WORLD label\"", "\"US\":\"US label\""), query, url));
                // A top-level error member makes the answer an error even though the dataset
                // fields are present.
                Assert.Throws<FormatException>(() => client.Parse(json.Replace("\"class\"", "\"error\":{},\"class\""), query, url));
                using (var store = new EurostatMarketStore(dir))
                {
                    store.Save(report);
                    var saved = Assert.Single(store.ListSaved());
                    // ValueCount counts only cells that have a value, three of the six.
                    Assert.Equal(3, saved.ValueCount);
                    var loaded = store.Load(saved.ScopeKey);
                    Assert.Equal(report.Revision, loaded.Revision);
                    // Euros for month 2 comes from cell 1 of the saved cube.
                    Assert.Equal(130000m, loaded.Observations.Single(o => o.Period == "2024-02" && o.Indicator == "VALUE_IN_EUROS").Value);
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// The exact header line a Comex Stat file must carry; the file below that drops its last
        /// column is refused.
        /// </summary>
        const string ComexHeader = "CO_ANO;CO_MES;CO_NCM;CO_UNID;CO_PAIS;SG_UF_NCM;CO_VIA;CO_URF;QT_ESTAT;KG_LIQUIDO;VL_FOB;VL_FRETE;VL_SEGURO";

        // A local Comex Stat CSV: rows of one NCM scope are summed over states and ports; the result is saved.
        [Fact]
        public void ComexCsvImportSumsTheScopeAndSaves()
        {
            string dir = Lease.TempDir("comex");
            try
            {
                // Four rows: two January rows of NCM 84099190 that differ only in state and port,
                // a February row outside the month range, and a row of another NCM outside the
                // 8409 prefix.
                string csv = ComexHeader + "\r\n2024;01;84099190;10;160;SP;1;817600;5;12.5;1000;50;5\r\n2024;01;84099190;10;160;PR;1;917800;3;7.5;600;30;3\r\n" +
                    "2024;02;84099190;10;160;SP;1;817600;1;1;100;0;0\r\n2024;01;87089990;10;160;SP;1;817600;9;9;9;9;9\r\n";
                // Only January and NCM codes starting with 8409 are in scope.
                var query = new ComexQuery { Year = 2024, FromMonth = 1, ToMonth = 1, NcmPrefix = "8409" };
                var report = new ComexStatClient().ReadCsv(new StringReader(csv), query, null, null);
                // The two in-scope rows collapse into one observation.
                var obs = Assert.Single(report.Observations);
                // Sums of the two rows: quantity 5+3=8, kg 12.5+7.5=20, FOB 1000+600=1600, freight
                // 50+30=80, insurance 5+3=8.
                Assert.True(obs.Quantity == 8 && obs.NetKg == 20 && obs.FobUsd == 1600 && obs.FreightUsd == 80 && obs.InsuranceUsd == 8);
                // RowsRead counts all four data rows, including the two left out of the scope.
                Assert.Equal(4, report.RowsRead);
                // A local file has no verifiable origin, so the report carries the
                // UnverifiedLocalSource marker as its address.
                Assert.Equal(ComexReport.UnverifiedLocalSource, report.SourceUrl);
                // The same detailed row twice would be counted double, so the file is refused; so is another header.
                Assert.Throws<FormatException>(() => new ComexStatClient().ReadCsv(new StringReader(ComexHeader + "\n2024;01;84099190;10;160;SP;1;817600;5;12.5;1000;50;5\n2024;01;84099190;10;160;SP;1;817600;5;12.5;1000;50;5\n"), query, null, null));
                Assert.Throws<FormatException>(() => new ComexStatClient().ReadCsv(new StringReader(ComexHeader.Replace(";VL_SEGURO", "") + "\n"), query, null, null));
                using (var store = new OpportunityStore(dir))
                {
                    // The Comex report goes into the general opportunity store, and both the
                    // summed rows and the report's revision come back.
                    store.SaveMarket(report);
                    Assert.Equal(1600m, Assert.Single(store.LoadMarkets()).FobUsd);
                    Assert.Equal(report.Revision, Assert.Single(store.LoadMarketReports()).Revision);
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        // The business profile keeps versions; a saved notice keeps its notes and an older
        // snapshot can't replace a newer one.
        [Fact]
        public void ProfileAndSavedNoticesKeepTheirRevisions()
        {
            string dir = Lease.TempDir("opp-store");
            try
            {
                using (var store = new OpportunityStore(dir))
                {
                    // A fresh directory has no profile, so LoadProfile returns null.
                    Assert.Null(store.LoadProfile());
                    var profile = new OpportunityProfile { Name = "Test Parts Ltd", Country = "BR", Brands = "Cummins; Perkins", Categories = "filters" };
                    store.SaveProfile(profile);
                    // SaveProfile stamps the first saved version, 1, on the object passed in.
                    Assert.Equal(1, profile.Version);
                    // A copy whose version is set back to 0 stands for an edit made on a stale
                    // copy.
                    var stale = store.LoadProfile(); stale.Version = 0; stale.Brands = "Deutz";
                    // The version check refuses the stale copy, and the stored brands stay as
                    // first saved.
                    Assert.Throws<InvalidOperationException>(() => store.SaveProfile(stale));
                    Assert.Equal("Cummins; Perkins", store.LoadProfile().Brands);
                    // A profile with no fields set is refused with ArgumentException.
                    Assert.Throws<ArgumentException>(() => store.SaveProfile(new OpportunityProfile()));

                    // The first snapshot carries the earlier dataAtualizacaoGlobal.
                    var notice = PncpClient.ParseNotice("{\"numeroControlePNCP\":\"12345678000190-1-000042/2025\",\"orgaoEntidade\":{\"cnpj\":\"12345678000190\",\"razaoSocial\":\"Prefeitura\"},\"objetoCompra\":\"Filtros Cummins\"," +
                        "\"dataAtualizacaoGlobal\":\"2025-02-01T10:00:00\"}", false);
                    store.Save(notice, "call buyer");
                    // The control number is the same, so the Id is the same, but the update time
                    // is later and the object is longer.
                    var newer = PncpClient.ParseNotice("{\"numeroControlePNCP\":\"12345678000190-1-000042/2025\",\"orgaoEntidade\":{\"cnpj\":\"12345678000190\",\"razaoSocial\":\"Prefeitura\"},\"objetoCompra\":\"Filtros Cummins e Perkins\"," +
                        "\"dataAtualizacaoGlobal\":\"2025-03-01T10:00:00\"}", false);
                    // A null note leaves the saved note as it was.
                    store.Save(newer, null);
                    // Only one entry exists per Id: the newer snapshot replaced the first instead
                    // of being added.
                    var saved = Assert.Single(store.LoadSaved());
                    Assert.StartsWith("Filtros Cummins e Perkins", saved.Description);
                    Assert.Equal("call buyer", store.Notes(notice.Id));
                    // The older snapshot, changed so it differs from what is stored, still carries
                    // the earlier update time, and saving it is refused.
                    notice.Description += " (old copy)";
                    Assert.Throws<InvalidOperationException>(() => store.Save(notice, null));
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        // The export workbook carries one row per notice on the Tenders sheet.
        [Fact]
        public void ExportBuildsTheWorkbook()
        {
            // A minimal PNCP notice whose buyer name is distinctive enough to find in the sheet.
            var notice = PncpClient.ParseNotice("{\"numeroControlePNCP\":\"12345678000190-1-000042/2025\",\"orgaoEntidade\":{\"cnpj\":\"12345678000190\",\"razaoSocial\":\"Prefeitura Exportada\"},\"objetoCompra\":\"Filtros\"}", false);
            // Build takes the notices, a profile and two null arguments, and returns the xlsx file
            // as bytes.
            byte[] xlsx = OpportunityExport.Build(new List<OpportunityNotice> { notice }, new OpportunityProfile { Name = "Seller" }, null, null);
            var tenders = Sheets(xlsx).Single(x => x.Name == "Tenders");
            // The sheet holds a header row plus one row for the single notice.
            Assert.Equal(2, tenders.Rows.Count);
            // The first column holds the notice Id, the second the buyer.
            Assert.Equal("PNCP:12345678000190-1-000042/2025", tenders.Rows[1][0]);
            Assert.Equal("Prefeitura Exportada", tenders.Rows[1][1]);
        }

        // A second key parameter after the first is dropped from the exported source address too.
        [Fact]
        public void ExportDropsASecondKeyParameter()
        {
            var notice = PncpClient.ParseNotice("{\"numeroControlePNCP\":\"12345678000190-1-000042/2025\",\"orgaoEntidade\":{\"cnpj\":\"12345678000190\",\"razaoSocial\":\"Prefeitura\"},\"objetoCompra\":\"Filtros\"}", false);
            // Puts two credential-like parameters in one query, key first and authorization
            // second.
            notice.SourceUrl = "https://pncp.gov.br/app/editais?key=A1&authorization=SECRET9&x=1";
            var tenders = Sheets(OpportunityExport.Build(new List<OpportunityNotice> { notice }, new OpportunityProfile { Name = "Seller" }, null, null)).Single(x => x.Name == "Tenders");
            // The whole row is joined and searched, so the value must be absent from every column,
            // not only the address column.
            Assert.DoesNotContain("SECRET9", string.Join("|", tenders.Rows[1]));
        }

        // The workbook read back through the program's own xlsx reader.
        internal static List<Xlsx.Sheet> Sheets(byte[] xlsx)
        {
            // The Guid gives a unique temporary name of 32 hex digits with no hyphens, so tests
            // running in parallel don't collide.
            string file = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N") + ".xlsx");
            // The file is deleted in finally even when reading throws; the cut flag the reader
            // returns is not checked.
            try { File.WriteAllBytes(file, xlsx); bool cut; return Xlsx.Sheets(file, 1000, 64, out cut, true); }
            finally { File.Delete(file); }
        }

        // A SAM_API_KEY=/CENSUS_API_KEY= file is imported into the protected key store; an
        // import with an unknown field changes nothing.
        [Fact]
        public void UsKeyFileIsImportedIntoTheProtectedStore()
        {
            string dir = Lease.TempDir("us-keys");
            try
            {
                // The store keeps its keys in us-opportunities.bin inside the given directory.
                var store = new OpportunityUsCredentialStore(dir);
                string file = Path.Combine(dir, "keys.txt");
                // KEY=value lines with CR LF endings; the later files use bare line feeds.
                File.WriteAllText(file, "SAM_API_KEY=sam-key-1\r\nCENSUS_API_KEY=census-key-1\r\n");
                store.ImportFile(file);
                // The raw store file must not contain the key as plain text.
                Assert.DoesNotContain("sam-key-1", File.ReadAllText(Path.Combine(dir, "us-opportunities.bin")));
                File.WriteAllText(file, "CENSUS_API_KEY=census-key-2\n");
                // A file naming only the Census key replaces that key and leaves the SAM key in
                // place.
                store.ImportFile(file);
                var keys = store.Load();
                Assert.Equal("sam-key-1", keys.SamKey);
                Assert.Equal("census-key-2", keys.CensusKey);
                // Pairs a known field with an unknown one; the whole import is refused, so even
                // the SAM value x is not applied.
                File.WriteAllText(file, "SAM_API_KEY=x\nTOKEN=y\n");
                Assert.Throws<InvalidDataException>(() => store.ImportFile(file));
                // The earlier SAM key is still the stored one.
                Assert.Equal("sam-key-1", store.Load().SamKey);
            }
            finally { Directory.Delete(dir, true); }
        }

        // An attachment that is not a PDF is not read (a PDF's text through Read document: OpportunitySourceTests).
        [Fact]
        public void AttachmentThatIsNoPdfIsNotRead()
        {
            // A temporary file with a .pdf extension and a unique name.
            string file = Path.Combine(Path.GetTempPath(), "pncp-" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                File.WriteAllText(file, "<html>not a pdf</html>");
                // The extension alone does not make the file a PDF: HTML content yields this note
                // instead of text.
                Assert.Equal("unparsed: unsupported or malformed PDF.", PncpClient.ExtractPdf(file, new OpportunityDocument { Id = "1" }, null).Note);
            }
            finally { File.Delete(file); }
        }
    }
}
