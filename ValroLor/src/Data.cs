/*
 * Loads a sectioned, tab-separated parts catalogue into parallel column arrays and lookup
 * dictionaries, either from a gzip file or from a small built-in trial sample. It then answers
 * part-number, word and translated queries and builds cross-reference reports over that data.
 * ReadCatalogue fills the arrays section by section, then links each part to its link and
 * application rows through singly linked head/next arrays, groups parts, and builds the reverse
 * translation maps. Every later method addresses parts, links, applications and sources by row
 * position, so those indices must stay consistent with one another. Analyze turns a part into an
 * Xref of same-number records, supersession core and equivalents, which the stock and description
 * methods consume. MachineParts grades a machine's family parts by how their application rows fit,
 * then can refine those grades from a data plate's CPL and ESN.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Diagnostics;

namespace ValroLor
{
    /// <summary>
    /// Rows are stored column-wise: part i spans Brand, Number, Norm, Name, Group and PCat at index
    /// i; link i spans LA, LB, LRel, LSrc and LPage; application i spans APart through APage. The
    /// enHits, trCache, cplTokCache and govIdSource caches fill lazily on first use and are never
    /// cleared, so they assume the loaded columns do not change afterwards.
    /// </summary>
    public class Data
    {
        /// <summary>
        /// Brand value that marks government identification records; IsIdentificationLink, Analyze,
        /// FinderStockText and DescribeCore all test for exact, case-sensitive equality with it.
        /// </summary>
        public const string GovBrand = "NSN";
        /// <summary>
        /// Shown to the reader as the note under the same-number section of the detail text.
        /// </summary>
        public const string PrefixLegend = "M- = Interstate-McBee, FP = FP Diesel, CU = Blumaq, C = DCEC";
        /// <summary>
        /// Fit grades rise with the strength of the evidence; MachineParts compares them with
        /// Math.Max and Math.Min, so their numeric order carries meaning.
        /// </summary>
        public const int FitUnknown = 0;
        public const int FitVerify = 1;
        public const int FitPossible = 2;
        public const int FitVerified = 3;
        public const int FitCpl = 4;
        /// <summary>
        /// FitCpl and FitEsn rank above FitVerified; the plate-aware MachineParts writes them as
        /// the literals 4 and 5.
        /// </summary>
        public const int FitEsn = 5;
        /// <summary>
        /// Source columns indexed by source row; SrcId holds the original identifier when the row
        /// supplied one, otherwise the row id.
        /// </summary>
        public string[] SrcTitle, SrcPublisher, SrcId, SrcUrl, SrcRowId;
        /// <summary>
        /// Trust score per source; DescribeCore lists sources by descending trust, and MachineParts
        /// treats 0.95 or more as trusted.
        /// </summary>
        public double[] SrcTrust;
        public bool[] SrcOriginalIdKnown;
        /// <summary>
        /// Norm is each part's normalised number key; Lower, SameNumber and SearchNumber
        /// binary-search it by ordinal comparison, so rows must arrive sorted ordinally by Norm.
        /// </summary>
        public string[] Brand, Number, Norm, Name;
        /// <summary>
        /// Group id per part; only ids shared by two or more parts are listed in GroupMembers.
        /// </summary>
        public int[] Group;
        /// <summary>
        /// Link rows: LA and LB are part indices, LSrc a source row or a negative value for none.
        /// The code reads LRel as 'S' equivalence, 'R' supersession from LA to LB, 'X' recon
        /// pairing and 'K' kit (LA) containing part (LB).
        /// </summary>
        public int[] LA, LB, LSrc;
        public char[] LRel;
        public string[] LPage;
        /// <summary>
        /// LinkHead[p] is the first edge id for part p, or -1. Edge id e is 2*link for the LA side
        /// and 2*link+1 for the LB side, and LinkNext[e] is the next edge of the same part; link 3
        /// joining parts 10 and 20 gives edge 6 on part 10 and edge 7 on part 20.
        /// </summary>
        public int[] LinkHead, LinkNext;
        /// <summary>
        /// Engine rows referenced by AEng: display text, parsed model tokens and make.
        /// </summary>
        public string[] Eng;
        public EngModel[][] EngM;
        public string[] EngineMake;
        // Part category; -1 when the catalogue gives no category.
        public int[] PCat;
        /// <summary>
        /// Application rows: the part, the engine row, the source, and family, emissions, CPL,
        /// engine make and page text.
        /// </summary>
        public int[] APart, AEng, ASrc;
        public string[] AFam, AEmi, ACpl, AEngineMake, APage;
        /// <summary>
        /// AppHead[p] is the first application row of part p, or -1; AppNext chains the rest.
        /// </summary>
        public int[] AppHead, AppNext;
        internal string VaultBrand;
        internal string VaultScope;
        /// <summary>
        /// Index words, sorted ordinally for the binary searches in EnHits, IsEnglishWord and
        /// SearchGroups; WordPosts[i] lists the part rows carrying Words[i].
        /// </summary>
        public string[] Words;
        public int[][] WordPosts;
        /// <summary>
        /// Start empty rather than null so readers work when the catalogue has no CAT section.
        /// </summary>
        public string[] CatCode = new string[0];
        public string[][] CatName = new string[0][];
        public double LoadSeconds;
        /// <summary>
        /// Reads the WHEREUSED, PARTSTATE and XREFS sections during loading and appends their
        /// detail to the part description.
        /// </summary>
        internal readonly TrialVaultDetails vaultDetails = new TrialVaultDetails();
        /// <summary>
        /// True when "FLIS" appears as a whole token: case-sensitive, bounded on each side by the
        /// string's edge or a character that is neither letter nor digit. "FLIS-data" passes,
        /// "XFLIS" and "flis" do not, and null counts as empty.
        /// </summary>
        public static bool GovIdSourceTitle(string title)
        {
            string text = title ?? "";
            int at = text.IndexOf("FLIS", StringComparison.Ordinal);
            while (at >= 0) {
                bool start = at == 0 || !char.IsLetterOrDigit(text[at - 1]);
                bool end = at + "FLIS".Length == text.Length || !char.IsLetterOrDigit(text[at + "FLIS".Length]);
                if (start && end) { return true; }
                // Resuming one character past the last hit lets a later standalone occurrence
                // still be found after an embedded one is rejected.
                at = text.IndexOf("FLIS", at + 1, StringComparison.Ordinal);
            }
            return false;
        }
        // A private catalogue record can name an NSN, but that does not make the
        // source a government identification register.  Only exact FLIS title terms
        // (or imported NSN links) make it one.
        bool[] govIdSource;
        /// <summary>
        /// Out-of-range indices and a missing source table give false. The flag array is built from
        /// all titles on first use and rebuilt whenever its length stops matching SrcTitle.
        /// </summary>
        public bool IsGovIdSource(int source)
        {
            if (SrcTitle == null || source < 0 || source >= SrcTitle.Length) { return false; }
            if (govIdSource == null || govIdSource.Length != SrcTitle.Length) {
                govIdSource = new bool[SrcTitle.Length];
                for (int i = 0; i < SrcTitle.Length; i++) { govIdSource[i] = GovIdSourceTitle(SrcTitle[i]); }
            }
            return govIdSource[source];
        }
        /// <summary>
        /// Only 'S' links qualify; such a link counts as identification when either end is a
        /// GovBrand record or its source title marks a government register. The link index is not
        /// range-checked.
        /// </summary>
        public bool IsIdentificationLink(int link)
        {
            if (LRel[link] != 'S') { return false; }
            return Brand[LA[link]] == GovBrand || Brand[LB[link]] == GovBrand || IsGovIdSource(LSrc[link]);
        }
        public Data()
        {
        }
        internal bool IsTrialSample { get; private set; }
        /// <summary>
        /// Builds a six-part catalogue with one 'S' link between parts 0 and 1, empty engine and
        /// application sections, a word index and one word translation, all through the same parser
        /// as real files. The empty #ENG and #APPS sections are needed because the index build
        /// after parsing reads their arrays.
        /// </summary>
        internal static Data TrialSampleData()
        {
            Data data = ReadCatalogue(new StringReader(
                "#SRC 1\n" +
                "0\tTrial demonstration\tSample Parts Supply\t0\n" +
                "#PARTS 6\n" +
                "Cummins\tKKDEMO1001\tKKDEMO1001\tFuel filter\t1\n" +
                "Cummins\tKKDEMO1002\tKKDEMO1002\tFuel filter\t1\n" +
                "Cummins\tKKDEMO1003\tKKDEMO1003\tOil filter\t2\n" +
                "Cummins\tKKDEMO1004\tKKDEMO1004\tM11 water pump\t3\n" +
                "Cummins\tKKDEMO1005\tKKDEMO1005\tGasket\t4\n" +
                "Cummins\tKKDEMO1006\tKKDEMO1006\tAir filter\t5\n" +
                "#LINKS 1\n0\t1\tS\t0\n" +
                "#ENG 0\n#APPS 0\n" +
                "#WORDS 8\nair\t5\nfilter\t0,1,2,5\nfuel\t0,1\ngasket\t4\nm11\t3\noil\t2\npump\t3\nwater\t3\n" +
                "#I18W 1\nfilter\tfiltre\tfiltro\tfilter\t滤清器\n"));
            // Set after parsing so callers can tell the sample from a loaded catalogue.
            data.IsTrialSample = true;
            return data;
        }
        public static Data Load(string file)
        {
            // The standalone app is a self-contained trial distribution.  It does
            // not open or reuse the operator's freely updatable catalogue cache.
            if (TrialCatalogue.IsActive) {
                // In trial mode the vault supplies the data and the file argument is ignored.
                return TrialVault.LoadAtStartup();
            }
            // The returned state is passed back to EndDataLoad once parsing succeeds; if
            // ReadCatalogue throws, the end call is not reached.
            string state = CatalogueCacheSources.BeginDataLoad(file);
            Data data;
            using (FileStream read = File.OpenRead(file))
            using (GZipStream gzip = new GZipStream(read, CompressionMode.Decompress))
            {
                // UTF-8 without byte-order-mark detection, through a 65536-byte (1 << 16) buffer.
                data = ReadCatalogue(new StreamReader(gzip, Encoding.UTF8, false, 1 << 16));
            }
            CatalogueCacheSources.EndDataLoad(data, file, state);
            return data;
        }
        // Read the sectioned catalogue text; the trial sample uses the same path.
        internal static Data ReadCatalogue(TextReader reader)
        {
            Stopwatch watch = Stopwatch.StartNew();
            Data d = new Data();
            Dictionary<string, string> intern = new Dictionary<string, string>();
            // Interns repeated strings so equal brands, names, families, emissions and CPL texts
            // share one instance; the second rex("Gasket") returns the object stored by the first.
            Func<string, string> rex = s => { string hi; if (intern.TryGetValue(s, out hi)) return hi; intern[s] = s; return s; };
            TextReader text = reader;
            {
                string line;
                while ((line = text.ReadLine()) != null)
                {
                    if (line.StartsWith("#"))
                    {
                        // "#PARTS 6" splits into section "PARTS" and count 6; a header without a
                        // count makes int.Parse throw.
                        string[] head = line.Substring(1).Split(' ');
                        string sec = head[0]; int n = int.Parse(head[1]);
                        // Vault sections are handed to vaultDetails, which reads its n rows from
                        // the same reader before the loop continues.
                        if (sec == "WHEREUSED" || sec == "PARTSTATE" || sec == "XREFS") { d.vaultDetails.ReadSection(sec, n, text, d, rex); continue; }
                        if (sec == "SRC")
                        {
                            d.SrcTitle = new string[n]; d.SrcPublisher = new string[n];
                            d.SrcTrust = new double[n]; d.SrcId = new string[n]; d.SrcUrl = new string[n];
                            d.SrcRowId = new string[n]; d.SrcOriginalIdKnown = new bool[n];
                            for (int i = 0; i < n; i++)
                            {
                                // Source row columns: 0 row id, 1 title, 2 publisher, 3 trust, and
                                // optionally 4 URL and 5 original id.
                                string[] t = text.ReadLine().Split('\t');
                                d.SrcTitle[i] = t[1]; d.SrcPublisher[i] = t[2];
                                // A trust value that fails to parse becomes 0, since TryParse
                                // writes 0 on failure.
                                double dv; double.TryParse(t[3], NumberStyles.Any, CultureInfo.InvariantCulture, out dv); d.SrcTrust[i] = dv;
                                // Row "7, T, P, 0.9" with no column 5 gives SrcId "7" and
                                // SrcOriginalIdKnown false; a non-empty column 5 of "A12" makes
                                // SrcId "A12".
                                d.SrcRowId[i] = t[0]; d.SrcOriginalIdKnown[i] = t.Length > 5 && t[5] != ""; d.SrcId[i] = d.SrcOriginalIdKnown[i] ? t[5] : t[0]; d.SrcUrl[i] = t.Length > 4 ? t[4] : "";
                            }
                        }
                        else if (sec == "PARTS")
                        {
                            d.Brand = new string[n]; d.Number = new string[n]; d.Norm = new string[n]; d.Name = new string[n]; d.Group = new int[n]; d.PCat = new int[n];
                            for (int i = 0; i < n; i++)
                            {
                                string[] t = text.ReadLine().Split('\t');
                                // Columns are brand, printed number, normalised key, name and
                                // group; Number and Norm are stored as read, while Brand and Name
                                // are interned.
                                d.Brand[i] = rex(t[0]); d.Number[i] = t[1]; d.Norm[i] = t[2]; d.Name[i] = rex(t[3]); d.Group[i] = int.Parse(t[4]);
                                // A missing or empty sixth column gives category -1; a non-numeric
                                // one makes int.Parse throw.
                                d.PCat[i] = t.Length > 5 && t[5] != "" ? int.Parse(t[5]) : -1;
                            }
                        }
                        else if (sec == "CAT")
                        {
                            d.CatCode = new string[n]; d.CatName = new string[n][];
                            for (int i = 0; i < n; i++)
                            {
                                string[] t = text.ReadLine().Split('\t');
                                // Each CAT row needs six columns: a code followed by five name
                                // columns kept in file order.
                                d.CatCode[i] = t[0]; d.CatName[i] = new string[] { t[1], t[2], t[3], t[4], t[5] };
                            }
                        }
                        else if (sec == "LINKS")
                        {
                            d.LA = new int[n]; d.LB = new int[n]; d.LRel = new char[n]; d.LSrc = new int[n];
                            d.LPage = new string[n];
                            for (int i = 0; i < n; i++)
                            {
                                string[] t = text.ReadLine().Split('\t');
                                // Only the first character of the relation column is kept; the
                                // page column is optional and defaults to "".
                                d.LA[i] = int.Parse(t[0]); d.LB[i] = int.Parse(t[1]); d.LRel[i] = t[2][0]; d.LSrc[i] = int.Parse(t[3]);
                                d.LPage[i] = t.Length > 4 ? t[4] : "";
                            }
                        }
                        else if (sec == "ENG")
                        {
                            d.Eng = new string[n]; d.EngM = new EngModel[n][]; d.EngineMake = new string[n];
                            for (int i = 0; i < n; i++)
                            {
                                string[] t = text.ReadLine().Split('\t');
                                // Column 0 is not stored; the engine text, model list and make
                                // fall back to "" when their columns are missing.
                                d.Eng[i] = t.Length > 1 ? t[1] : "";
                                d.EngM[i] = EngModel.Parse(t.Length > 2 ? t[2] : "");
                                d.EngineMake[i] = t.Length > 3 ? t[3] : "";
                            }
                        }
                        else if (sec == "APPS")
                        {
                            d.APart = new int[n]; d.AEng = new int[n]; d.ASrc = new int[n];
                            d.AFam = new string[n]; d.AEmi = new string[n]; d.ACpl = new string[n];
                            d.AEngineMake = new string[n]; d.APage = new string[n];
                            for (int i = 0; i < n; i++)
                            {
                                string[] t = text.ReadLine().Split('\t');
                                d.APart[i] = int.Parse(t[0]); d.AEng[i] = int.Parse(t[1]);
                                // Part, engine row, family, emissions, CPL and source are
                                // required; engine make and page are optional.
                                d.AFam[i] = rex(t[2]); d.AEmi[i] = rex(t[3]); d.ACpl[i] = rex(t[4]); d.ASrc[i] = int.Parse(t[5]);
                                d.AEngineMake[i] = t.Length > 6 ? t[6] : ""; d.APage[i] = t.Length > 7 ? t[7] : "";
                            }
                        }
                        else if (sec == "WORDS")
                        {
                            d.Words = new string[n]; d.WordPosts = new int[n][];
                            for (int i = 0; i < n; i++)
                            {
                                string line2 = text.ReadLine();
                                // A row such as "filter" tab "0,1,2,5" becomes the word and its
                                // posting array; a row without a tab makes Substring throw.
                                int tab = line2.IndexOf('\t');
                                d.Words[i] = line2.Substring(0, tab);
                                string[] nums = line2.Substring(tab + 1).Split(',');
                                int[] arr = new int[nums.Length];
                                for (int k = 0; k < nums.Length; k++) { arr[k] = int.Parse(nums[k]); }
                                d.WordPosts[i] = arr;
                            }
                        }
                        else if (sec == "FAM")
                        {
                            // Family -> parts map.
                            for (int i = 0; i < n; i++)
                            {
                                string fam = text.ReadLine(); int tab = fam.IndexOf('\t');
                                string[] nums = fam.Substring(tab + 1).Split(',');
                                int[] arr = new int[nums.Length];
                                for (int k = 0; k < nums.Length; k++) { arr[k] = int.Parse(nums[k]); }
                                // A family name seen twice keeps the later row's parts.
                                d.Family[fam.Substring(0, tab)] = arr;
                            }
                        }
                        else if (sec == "MACH")
                        {
                            for (int i = 0; i < n; i++)
                            {
                                string[] t = text.ReadLine().Split('\t');
                                // MACH rows need at least ten columns; ModelFamily falls back to
                                // Model when its column is missing or empty.
                                d.Machines.Add(new Machine {
                                    Make = t[0], Model = t[1], Type = t[2], YearFrom = t[3], YearTo = t[4],
                                    YearStatus = t[5], Market = t[6], Engine = t[7], Family = t[8], Emissions = t[9],
                                    // Older rows may lack the trailing columns, and the last one may be empty.
                                    ModelFamily = t.Length > 10 && t[10] != "" ? t[10] : t[1],
                                    Models = EngModel.Parse(t.Length > 11 ? t[11] : ""),
                                    Jv = t.Length > 12 && t[12] == "jv",
                                    MakerUnknown = t.Length > 12 && t[12] == "unknown"
                                });
                            }
                        }
                        else if (sec == "I18N" || sec == "I18W")
                        {
                            // Phrases translate as wholes; words translate one by one and drive search.
                            Dictionary<string, string[]> dict = sec == "I18N" ? d.Phr : d.Wrd;
                            // The order lists keep each key's first-seen position so BuildReverse
                            // fills the reverse maps in file order; a repeated key keeps its first
                            // row.
                            List<string> order = sec == "I18N" ? d.phrOrder : d.wrdOrder;
                            for (int i = 0; i < n; i++)
                            {
                                string[] t = text.ReadLine().Split('\t');
                                // Rows with fewer than five columns are skipped; the four
                                // translation columns are indexed by TrCompute through L.Cur - 1.
                                if (t.Length >= 5 && !dict.ContainsKey(t[0]))
                                {
                                    dict[t[0]] = new string[] { t[1], t[2], t[3], t[4] };
                                    order.Add(t[0]);
                                }
                            }
                        }
                        else if (sec == "CPL")
                        {
                            for (int i = 0; i < n; i++)
                            {
                                string[] t = text.ReadLine().Split('\t');
                                // Rows need eleven columns; any numeric column that fails to parse
                                // becomes 0.
                                if (t.Length >= 11)
                                {
                                    int hp, rpm, myf, myt, src;
                                    int.TryParse(t[3], out hp); int.TryParse(t[4], out rpm);
                                    int.TryParse(t[5], out myf); int.TryParse(t[6], out myt); int.TryParse(t[9], out src);
                                    CplRow row = new CplRow { Cpl = t[0], Model = t[1], Family = t[2], Hp = hp, Rpm = rpm,
                                        MyFrom = myf, MyTo = myt, App = t[7], Emi = t[8], Src = src, Page = t[10] };
                                    List<CplRow> rows;
                                    // Rows are grouped under their CPL string so CplInfo can
                                    // summarise every row for one CPL.
                                    if (!d.Cpls.TryGetValue(row.Cpl, out rows)) { rows = new List<CplRow>(); d.Cpls[row.Cpl] = rows; }
                                    rows.Add(row);
                                }
                            }
                        }
                        else if (sec == "CPLP")
                        {
                            // Bill-of-material rows stay apart from the engine/market
                            // application table that Search depends on.
                            for (int i = 0; i < n; i++)
                            {
                                string[] t = text.ReadLine().Split('\t');
                                int part;
                                // Rows without a numeric part column are skipped. CplParts holds
                                // each part once per CPL, while CplPartEvidence keeps every row,
                                // duplicates included, with its role, size, source and page.
                                if (t.Length >= 2 && int.TryParse(t[1], out part))
                                {
                                    List<int> rows;
                                    if (!d.CplParts.TryGetValue(t[0], out rows)) { rows = new List<int>(); d.CplParts[t[0]] = rows; }
                                    if (!rows.Contains(part)) { rows.Add(part); }
                                    int source = -1;
                                    // A missing or non-numeric source becomes -1.
                                    if (t.Length > 4 && !int.TryParse(t[4], out source)) { source = -1; }
                                    d.CplPartEvidence.Add(new CplPartRow {
                                        Cpl = t[0], Part = part, Role = t.Length > 2 ? t[2] : "", Size = t.Length > 3 ? t[3] : "",
                                        Src = source, Page = t.Length > 5 ? t[5] : ""
                                    });
                                }
                            }
                        }
                        else if (sec == "ESNR")
                        {
                            for (int i = 0; i < n; i++)
                            {
                                string[] t = text.ReadLine().Split('\t');
                                if (t.Length >= 11)
                                {
                                    long from, to; int applies, replaces, src;
                                    // Unparsable bounds become 0; a To of 0 is read later as an
                                    // open-ended range.
                                    long.TryParse(t[3], out from); long.TryParse(t[4], out to);
                                    // Applies and Replaces default to -1 when not numeric;
                                    // MachineParts skips rules with Applies below zero.
                                    if (!int.TryParse(t[5], out applies)) { applies = -1; }
                                    if (!int.TryParse(t[6], out replaces)) { replaces = -1; }
                                    int.TryParse(t[9], out src);
                                    d.EsnRules.Add(new EsnRule { Family = t[0], Models = t[1], Plant = t[2], From = from, To = to,
                                        Applies = applies, Replaces = replaces, Role = t[7], Text = t[8], Src = src, Page = t[10] });
                                }
                            }
                        }
                        else if (sec == "ESNC")
                        {
                            for (int i = 0; i < n; i++)
                            {
                                string[] t = text.ReadLine().Split('\t');
                                // Column 0 is the ESN key, matched later against Plate.EsnKey; an
                                // unparsable part column becomes -1 and is skipped when the
                                // plate's parts are gathered.
                                if (t.Length >= 10)
                                {
                                    int part, qty, src;
                                    if (!int.TryParse(t[6], out part)) { part = -1; }
                                    int.TryParse(t[7], out qty); int.TryParse(t[8], out src);
                                    EsnCatLine row = new EsnCatLine { Model = t[1], Cpl = t[2], So = t[3], Config = t[4], Option = t[5],
                                        Part = part, Qty = qty, Src = src, Page = t[9] };
                                    List<EsnCatLine> rows;
                                    if (!d.EsnCat.TryGetValue(t[0], out rows)) { rows = new List<EsnCatLine>(); d.EsnCat[t[0]] = rows; }
                                    rows.Add(row);
                                }
                            }
                        }
                        else if (sec == "I18S")
                        {
                            for (int i = 0; i < n; i++)
                            {
                                string[] t = text.ReadLine().Split('\t');
                                // Synonym pairs come from columns 1 (foreign form) and 2
                                // (English); column 0 is not read.
                                if (t.Length >= 3) { d.synList.Add(new KeyValuePair<string, string>(t[1], t[2])); }
                            }
                        }
                    }
                }
            }
            // The part count sizes both head arrays, so every part index named by a link or
            // application row must be below it.
            int total = d.Number.Length;
            d.LinkHead = Enumerable.Repeat(-1, total).ToArray();
            d.LinkNext = new int[d.LA.Length * 2];
            for (int i = 0; i < d.LA.Length; i++)
            {
                // Each link is pushed onto the front of both ends' lists, so Links(p) yields the
                // newest link row first; a link whose two ends are the same part appears twice in
                // that part's list.
                d.LinkNext[2 * i] = d.LinkHead[d.LA[i]]; d.LinkHead[d.LA[i]] = 2 * i;
                d.LinkNext[2 * i + 1] = d.LinkHead[d.LB[i]]; d.LinkHead[d.LB[i]] = 2 * i + 1;
            }
            d.AppHead = Enumerable.Repeat(-1, total).ToArray();
            d.AppNext = new int[d.APart.Length];
            for (int i = 0; i < d.APart.Length; i++)
            {
                // One edge per application row, again prepended, so AppHead walks rows in reverse
                // file order.
                d.AppNext[i] = d.AppHead[d.APart[i]]; d.AppHead[d.APart[i]] = i;
            }
            Dictionary<int, int> gc = new Dictionary<int, int>();
            // First pass counts parts per group so the second can skip singleton groups; Members
            // then falls back to a one-element list for them.
            for (int i = 0; i < total; i++) { int v; gc.TryGetValue(d.Group[i], out v); gc[d.Group[i]] = v + 1; }
            for (int i = 0; i < total; i++)
            {
                if (gc[d.Group[i]] < 2) continue;
                List<int> lst;
                if (!d.GroupMembers.TryGetValue(d.Group[i], out lst))
                {
                    lst = new List<int>(); d.GroupMembers[d.Group[i]] = lst;
                }
                lst.Add(i);
            }
            // Must run after parsing, because it reads Phr, Wrd, their order lists and synList.
            d.BuildReverse();
            // The timing covers parsing and index building, not opening the file.
            d.LoadSeconds = watch.Elapsed.TotalSeconds;
            return d;
        }
        /// <summary>
        /// Builds the reverse maps from normalised foreign text to English keys: Rev from every
        /// translation of every phrase, then every word, and RevStem keyed by the stemmed form.
        /// Synonyms fill SynRev and SynRevStem and are also added to Rev.
        /// </summary>
        private void BuildReverse()
        {
            // Ignores empty keys and values and never adds a value twice; a list grows to at most
            // eight entries in insertion order, except that a first-flagged value is moved or
            // inserted to the front regardless of the cap.
            Action<Dictionary<string, List<string>>, string, string, bool> add = (dict, k, en, first) =>
            {
                if (k == "" || en == "") { return; }
                List<string> l;
                if (!dict.TryGetValue(k, out l)) { l = new List<string>(); dict[k] = l; }
                if (l.Contains(en))
                {
                    if (first) { l.Remove(en); l.Insert(0, en); }
                    return;
                }
                if (first) { l.Insert(0, en); }
                else if (l.Count < 8) { l.Add(en); }
            };
            // Phrases are processed before words, so a foreign key shared by both lists its phrase
            // translations first.
            foreach (var bundle in new[] { Tuple.Create(phrOrder, Phr), Tuple.Create(wrdOrder, Wrd) })
            {
                foreach (string key in bundle.Item1)
                {
                    // Every translation column of the entry is indexed back to its English key.
                    foreach (string tr in bundle.Item2[key])
                    {
                        string t = NormKey(tr);
                        add(Rev, t, key, false); add(RevStem, Stem(t), key, false);
                    }
                }
            }
            foreach (var s in synList)
            {
                // The synonym's foreign side is the key and its English side the value.
                string g = NormKey(s.Key), x = NormKey(s.Value);
                add(SynRev, g, x, false); add(SynRevStem, Stem(g), x, false); add(Rev, g, x, false);
            }
        }
        /// <summary>
        /// Synonym hits win outright: if SynRev or, with stem, SynRevStem yields anything, only
        /// those are returned. Otherwise translation hits are ranked by EnHits descending, then by
        /// fewer words; null means no match.
        /// </summary>
        private List<string> Lookup(string k, bool stem)
        {
            List<string> syn = new List<string>(), l;
            if (SynRev.TryGetValue(k, out l)) { syn.AddRange(l); }
            if (stem && SynRevStem.TryGetValue(Stem(k), out l))
            {
                foreach (string e in l) { if (!syn.Contains(e)) syn.Add(e); }
            }
            if (syn.Count > 0) { return syn; }
            List<string> res = new List<string>();
            if (Rev.TryGetValue(k, out l)) { res.AddRange(l); }
            if (stem && RevStem.TryGetValue(Stem(k), out l))
            {
                foreach (string e in l)
                {
                    if (!res.Contains(e)) res.Add(e);
                }
            }
            // With "fuel filter" at 2 hits and "filter" at 4, "filter" comes first; equal counts
            // favour the shorter phrase.
            foreach (string e in res.OrderByDescending(EnHits).ThenBy(x => x.Split(' ').Length))
            {
                if (!syn.Contains(e)) syn.Add(e);
            }
            return syn.Count > 0 ? syn : null;
        }
        /// <summary>
        /// Works word by word on a space-separated key, so "fuel filters" becomes "fuel filter".
        /// </summary>
        private static string Stem(string k)
        {
            string[] w = k.Split(' ');
            for (int i = 0; i < w.Length; i++)
            {
                // Drop a trailing -s or -x so singular and plural query the same.
                if (w[i].Length >= 4 && (w[i].EndsWith("s") || w[i].EndsWith("x")) && !w[i].Any(IsCjk))
                {
                    w[i] = w[i].Substring(0, w[i].Length - 1);
                }
            }
            return string.Join(" ", w);
        }
        // How many parts carry this English term (its rarest word), from the
        // posting lists alone.
        private Dictionary<string, int> enHits = new Dictionary<string, int>();
        /// <summary>
        /// The hit count is the smallest posting-list size over the term's significant words, so a
        /// phrase is as common as its rarest word. Single letters, IndexStop words and all-digit
        /// words are skipped; an absent word scores 0, and a term with no significant words scores
        /// 0. Results are cached per term.
        /// </summary>
        private int EnHits(string en)
        {
            int hit;
            if (enHits.TryGetValue(en, out hit)) { return hit; }
            hit = int.MaxValue; bool word = false;
            foreach (string w in en.Split(' '))
            {
                if (w.Length < 2 || IndexStop.Contains(w) || w.All(char.IsDigit)) { continue; }
                word = true;
                int i = 0, j = Words.Length;
                // Lower-bound search: i ends at the first index whose word is not ordinally below
                // w.
                while (i < j) { int m = (i + j) / 2; if (string.CompareOrdinal(Words[m], w) < 0) i = m + 1; else j = m; }
                hit = Math.Min(hit, i < Words.Length && Words[i] == w ? WordPosts[i].Length : 0);
            }
            if (!word) { hit = 0; }
            enHits[en] = hit;
            return hit;
        }
        // Runs of CJK convey meaning by character and must not be separated.
        public static string NormKey(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string t = s.ToLowerInvariant().Replace("ß", "ss").Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(t.Length);
            bool gap = false;
            foreach (char c in t)
            {
                if (c >= '\u0300' && c <= '\u036F') continue;
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || (c >= '\u4E00' && c <= '\u9FFF')))
                {
                    gap = true; continue;
                }
                if (gap && sb.Length > 0) sb.Append(' ');
                gap = false;
                sb.Append(c);
            }
            return sb.ToString();
        }
        /// <summary>
        /// A wider range than NormKey keeps: CJK radicals through the unified block, plus the
        /// full-width and half-width forms.
        /// </summary>
        public static bool IsCjk(char c)
        {
            return (c >= '\u2E80' && c <= '\u9FFF') || (c >= '\uFF00' && c <= '\uFFEF');
        }
        // Pad by display width: a CJK character is two columns wide.
        public static string PadW(string s, int n)
        {
            s = s ?? "";
            int w = 0; foreach (char c in s) { w += IsCjk(c) ? 2 : 1; }
            return w < n ? s + new string(' ', n - w) : s;
        }
        /// <summary>
        /// Null counts as width 0.
        /// </summary>
        public static int WidthW(string s)
        {
            int w = 0; foreach (char c in s ?? "") { w += IsCjk(c) ? 2 : 1; }
            return w;
        }
        // Break prose within a column: CJK text may break between characters, Latin
        // text only at spaces.  A break between Latin atoms gets one plain space.
        // A spaced '=' stays joined to both neighbours, and a spaced '-', ':', ';',
        // '!' or '?' stays with the atom before it.
        public static List<string> WrapColumns(string text, int cols)
        {
            var atoms = new List<string>(); var spaced = new List<bool>();
            var cur = new StringBuilder(); bool curSpaced = false; bool pending = false;
            Action flush = () => {
                if (cur.Length > 0) { atoms.Add(cur.ToString()); spaced.Add(curSpaced); cur.Length = 0; }
            };
            foreach (char ch in text ?? "")
            {
                if (char.IsWhiteSpace(ch)) { flush(); pending = true; continue; }
                if (cur.Length > 0)
                {
                    char prev = cur[cur.Length - 1];
                    // No break after an opening bracket in the first set or before a closing mark
                    // in the second, so punctuation stays with its CJK neighbour.
                    if ("（「『《".IndexOf(prev) < 0 && "，。、：；！？）」』》".IndexOf(ch) < 0
                        && (IsCjk(ch) || IsCjk(prev))) { flush(); }
                }
                // Whether whitespace came before the atom's first character decides later whether
                // a space is written before it.
                if (cur.Length == 0) { curSpaced = pending; pending = false; }
                cur.Append(ch);
            }
            flush();
            // Runs backwards from the second-to-last atom down to index 1, so both neighbours
            // exist; atoms "a", "=", "b" with spaces around the "=" collapse to "a = b".
            for (int i = atoms.Count - 2; i > 0; i--)
            {
                if (atoms[i] == "=" && spaced[i] && spaced[i + 1])
                {
                    atoms[i - 1] += " = " + atoms[i + 1];
                    atoms.RemoveRange(i, 2); spaced.RemoveRange(i, 2);
                }
            }
            // "filter - fuel" becomes the atoms "filter -" and "fuel", so a line break can never
            // start with the dash.
            for (int i = atoms.Count - 1; i > 0; i--)
            {
                if (spaced[i] && (atoms[i] == "-" || atoms[i] == ":" || atoms[i] == ";" || atoms[i] == "!" || atoms[i] == "?"))
                {
                    atoms[i - 1] += " " + atoms[i]; atoms.RemoveAt(i); spaced.RemoveAt(i);
                }
            }
            List<string> lines = new List<string>();
            StringBuilder cur2 = new StringBuilder();
            int w = 0;
            for (int i = 0; i < atoms.Count; i++)
            {
                int aw = WidthW(atoms[i]);
                // Only atoms that followed whitespace get a separating space; CJK atoms split
                // without whitespace rejoin with none.
                int gap = cur2.Length > 0 && spaced[i] ? 1 : 0;
                // With cols 10, "fuel" (4) plus a space plus "filter" (6) makes 11, so "filter"
                // starts a new line.
                if (cur2.Length > 0 && w + gap + aw > cols) { lines.Add(cur2.ToString()); cur2.Length = 0; w = 0; gap = 0; }
                if (gap == 1) { cur2.Append(' '); }
                cur2.Append(atoms[i]); w += gap + aw;
            }
            if (cur2.Length > 0) lines.Add(cur2.ToString());
            return lines;
        }
        /// <summary>
        /// Language index 0, extended UI languages, empty names and an empty phrase table return
        /// the name unchanged. Results are cached per language in trCache, which has five slots,
        /// and translated from column L.Cur - 1.
        /// </summary>
        public string TrName(string name)
        {
            if (L.Cur == 0 || AdditionalUiLanguages.Extended(L.Cur) || string.IsNullOrEmpty(name) || Phr.Count == 0) { return name; }
            // Each language's cache is created on first use.
            Dictionary<string, string> cache = trCache[L.Cur];
            if (cache == null) { cache = new Dictionary<string, string>(); trCache[L.Cur] = cache; }
            string hit;
            if (cache.TryGetValue(name, out hit)) { return hit; }
            hit = TrCompute(name, L.Cur - 1);
            // Cap the cache so a long run of unique names cannot grow it without bound.
            if (cache.Count < 250000) { cache[name] = hit; }
            return hit;
        }
        /// <summary>
        /// A name that normalises to a known phrase translates whole. Otherwise its tokens are
        /// matched greedily, longest first, up to six tokens against Phr, with single tokens also
        /// tried against Wrd; unmatched tokens stay as written, and the result is capitalised and
        /// may carry the approximate marker.
        /// </summary>
        private string TrCompute(string name, int li)
        {
            string whole = NormKey(name);
            if (whole == "") { return name; }
            string[] whole_t;
            if (Phr.TryGetValue(whole, out whole_t)) { return whole_t[li]; }
            // The raw tokens keep their original spelling for anything that stays untranslated.
            List<string> raw = name.Split(new[] { ' ', ',', ';', '(', ')', '[', ']', '/', '&', '+', ':', '\t' },
                StringSplitOptions.RemoveEmptyEntries).ToList();
            List<string> toks = raw.Select(NormKey).ToList();
            // Tokens that normalise to nothing are removed from both lists in step, from the end,
            // so raw[k] and toks[k] keep matching.
            for (int i = raw.Count - 1; i >= 0; i--)
            {
                if (toks[i] == "") { raw.RemoveAt(i); toks.RemoveAt(i); }
            }
            List<string> outp = new List<string>();
            int hits = 0;
            bool approx = false;  // a word was kept because it is not in the dictionary
            int k = 0;
            while (k < toks.Count)
            {
                int bestLen = 0;
                string bestT = null;
                // For "fuel filter housing" the three-token phrase is tried first, then two, then
                // one; the first hit stops the search.
                for (int len = Math.Min(6, toks.Count - k); len >= 1 && bestLen == 0; len--)
                {
                    string p = string.Join(" ", toks.GetRange(k, len).ToArray());
                    string[] t;
                    if (Phr.TryGetValue(p, out t) || (len == 1 && Wrd.TryGetValue(p, out t)))
                    {
                        bestLen = len; bestT = t[li];
                    }
                }
                // A single token that holds a digit stays as written even when the dictionary
                // knows it; a matched multi-token phrase with digits still translates.
                if (bestLen == 0 || (bestLen == 1 && toks[k].Any(char.IsDigit)))
                {
                    outp.Add(raw[k]);
                    // Only a kept word of two or more characters with no digit marks the result
                    // approximate.
                    if (!toks[k].Any(char.IsDigit) && toks[k].Length > 1) { approx = true; }
                    k++;
                }
                else
                {
                    // For translation columns 0 and 1, a translation that is not the first piece
                    // and starts with a capital followed by a lowercase letter is lowercased, so
                    // "Filtre" in mid-name becomes "filtre".
                    if (outp.Count > 0 && (li == 0 || li == 1) && bestT.Length > 1 && char.IsUpper(bestT[0]) && char.IsLower(bestT[1]))
                    {
                        bestT = char.ToLowerInvariant(bestT[0]) + bestT.Substring(1);
                    }
                    outp.Add(bestT); hits++; k += bestLen;
                }
            }
            // Nothing translated means the original name, without the marker.
            if (hits == 0) { return name; }
            StringBuilder sb = new StringBuilder();
            foreach (string o in outp)
            {
                if (o == "") { continue; }
                // Pieces are joined by single spaces, except between two pieces that meet
                // CJK-to-CJK.
                if (sb.Length > 0 && (!IsCjk(sb[sb.Length - 1]) || !IsCjk(o[0]))) { sb.Append(' '); }
                sb.Append(o);
            }
            string res = sb.ToString();
            if (res.Length > 0 && char.IsLower(res[0])) { res = char.ToUpperInvariant(res[0]) + res.Substring(1); }
            // One dictionary hit with no kept words is shown plain; two or more translated pieces,
            // or any kept word, earn the "≈ " prefix.
            return (hits <= 1 && !approx ? "" : "≈ ") + res;
        }
        // English candidates for one query word as search options: single words are
        // OR-ed into one option, phrases become options of their own.
        List<List<string[]>> Options(List<string> cands)
        {
            List<List<string[]>> options = new List<List<string[]>>();
            List<string> word = new List<string>();
            int w = -1;
            int best = -1;  // hit count of the first candidate kept
            Func<string, string[]> words = c => c.Split(' ')
                .Where(x => x.Length >= 2 && !IndexStop.Contains(x) && !x.All(char.IsDigit)).Distinct().ToArray();
            // Vague means one significant word next to a lone letter, such as "filter a".
            Func<string, bool> vague = c =>
                words(c).Length == 1 && c.Split(' ').Any(x => x.Length == 1 && char.IsLetter(x[0]));
            // Never let a phrase lookup drop a filler word from the token stream.
            if (cands.Any(c => words(c).Length == 0)) { return options; }
            // A vague candidate (one word plus a stray letter) is dropped once a
            // precise candidate exists.
            bool precise = cands.Any(c => words(c).Length > 0 && !vague(c));
            // "oil" becomes "=oil", which SearchGroups matches as a whole index word instead of as
            // a prefix.
            Func<string, string> relax = x => x.Length <= 3 ? "=" + x : x;  // short words are acronyms; match them exactly
            foreach (string c in cands)
            {
                string[] p = words(c).Select(relax).ToArray();
                if (p.Length == 0) { continue; }
                if (precise && vague(c)) { continue; }  // drop the vague candidate
                // The first candidate that gets this far sets the reference count; a later one is
                // skipped when fifty times its count is still below it. With a reference of 100, a
                // candidate with 1 hit is dropped (50 < 100) and one with 2 is kept (100 is not
                // below 100).
                int hit = EnHits(c);
                // A candidate with under a fiftieth of the first one's hits is too rare
                // to be the meaning intended: skip it.
                if (best < 0) { best = hit; }
                else if (hit * 50L < best) { continue; }
                if (p.Length == 1)
                {
                    if (!word.Contains(p[0])) word.Add(p[0]);
                    // A null slot reserves the merged word option's position in the list.
                    if (w < 0) { w = options.Count; options.Add(null); }
                }
                else if (options.Count < 4)
                {
                    options.Add(p.Select(x => new string[] { x }).ToList());
                }
            }
            // The slot reserved at the first single word receives the combined OR group.
            if (w >= 0) options[w] = new List<string[]> { word.ToArray() };  // ambiguity is OR, not AND
            return options.Where(o => o != null).Take(3).ToList();
        }
        // Translate a foreign-language query into catalogue English so it can be found.
        // Returns null when nothing matched; the result serves as a second source
        // rather than a replacement, since a catalogue may be bilingual.
        public List<List<string[]>> TranslateQuery(string q, out string english)
        {
            english = null;
            if (Rev.Count == 0) { return null; }
            string nq = NormKey(q);
            if (nq == "") { return null; }
            // Each segment lists its alternative options.
            var segs = new List<List<List<string[]>>>();
            // Set by any dictionary hit, even when Options yields nothing, so a query made only of
            // literal words returns null.
            bool matched = false;
            Action<List<string>> addWord = cands =>
            {
                List<List<string[]>> g = Options(cands); matched = true;
                if (g.Count > 0) { segs.Add(g); }
            };
            Action<string> addText = t =>
            {
                // Literal text needs at least two characters and must be on neither stop list.
                if (t.Length >= 2 && !QueryStop.Contains(t) && !IndexStop.Contains(t))
                {
                    segs.Add(new List<List<string[]>> { new List<string[]> { new string[] { t } } });
                }
            };
            string[] toks = nq.Split(' ');
            int i = 0;
            while (i < toks.Length)
            {
                if (toks[i].Any(IsCjk))
                {
                    string run = toks[i];
                    var pending = new StringBuilder();
                    int k = 0;
                    while (k < run.Length)
                    {
                        int bestLen = 0;
                        List<string> bestGroup = null;
                        for (int len = Math.Min(10, run.Length - k); len >= 1 && bestLen == 0; len--)
                        {
                            // A lone non-CJK character inside a CJK run is not looked up on its
                            // own; such characters gather in pending and are added as literal
                            // text, while unmatched CJK characters are dropped.
                            if (len == 1 && !IsCjk(run[k])) { continue; }
                            if ((bestGroup = Lookup(run.Substring(k, len), false)) != null)
                            {
                                bestLen = len;
                            }
                        }
                        if (bestLen > 0)
                        {
                            if (pending.Length > 0) { addText(pending.ToString()); pending.Length = 0; }
                            addWord(bestGroup); k += bestLen;
                        }
                        else
                        {
                            if (!IsCjk(run[k])) { pending.Append(run[k]); }
                            k++;
                        }
                    }
                    if (pending.Length > 0) { addText(pending.ToString()); }
                    i++;
                    continue;
                }
                int bestN = 0;
                List<string> bestW = null;
                for (int len = Math.Min(6, toks.Length - i); len >= 1 && bestN == 0; len--)
                {
                    // A phrase window may not include a CJK token.
                    if (Enumerable.Take(Enumerable.Skip(toks, i), len).Any(x => x.Any(IsCjk))) continue;
                    string phrase = string.Join(" ", toks, i, len);
                    // The stop list applies only to a single word; a longer phrase may
                    // still hold one.
                    if (len == 1 && QueryStop.Contains(phrase)) { continue; }
                    // Stemmed matching lets 'filters' find 'filter' as well.
                    if ((bestW = Lookup(phrase, true)) != null)
                    {
                        bestN = len;
                    }
                }
                if (bestN > 0) { addWord(bestW); i += bestN; continue; }
                // Only words of four or more characters that the index lacks are split; a word the
                // index holds is searched as written.
                List<List<string>> loose = toks[i].Length >= 4 && !IsEnglishWord(toks[i]) ? LooseMatch(toks[i]) : null;
                if (loose != null)
                {
                    // A run such as 'hydraulicfilter' splits into dictionary words.
                    foreach (List<string> g in loose) { addWord(g); }
                }
                else
                {
                    addText(toks[i]);
                }
                i++;
            }
            if (!matched || segs.Count == 0) { return null; }
            // The product starts from one empty alternative. Segments of 2 and 3 options give 6
            // alternatives; a further 2-option segment stays at 6, because each step stops once
            // six combinations exist.
            List<List<string[]>> acc = new List<List<string[]>> { new List<string[]>() };
            foreach (var seg in segs)
            {
                List<List<string[]>> next = new List<List<string[]>>();
                foreach (List<string[]> prev in acc)
                {
                    foreach (List<string[]> g in seg)
                    {
                        if (next.Count >= 6) { break; }
                        List<string[]> a = new List<string[]>(prev);
                        foreach (string[] e in g)
                        {
                            // Terms already present in the combination are not added again.
                            if (!a.Any(x => x.SequenceEqual(e))) { a.Add(e); }
                        }
                        next.Add(a);
                    }
                }
                acc = next;
            }
            // A translation that only repeats the query adds nothing.
            english = string.Join(" ", acc[0].Select(g => g[0].TrimStart('=')).ToArray());
            // Compared with the normalised query, so a query already in catalogue English returns
            // null.
            if (english == nq) { english = null; return null; }
            return acc;
        }
        // The machine tab's name filter: every typed word occurs in the catalogue name, or one
        // reading from TranslateQuery does, each of its groups by any one word ("=" marks a whole
        // word).
        public static bool Match(string name, string[] words, List<List<string[]>> alts)
        {
            string nm = (name ?? "").ToLowerInvariant();
            return words.All(w => nm.Contains(w)) || alts != null && alts.Any(alt => alt.All(g => g.Any(a =>
                a.StartsWith("=") ? MainForm.HasWord(nm, a.Substring(1)) : nm.Contains(a))));
        }
        /// <summary>
        /// Exact membership in the sorted index words, by the same lower-bound search as EnHits.
        /// </summary>
        private bool IsEnglishWord(string t)
        {
            int i = 0, j = Words.Length;
            while (i < j) { int m = (i + j) / 2; if (string.CompareOrdinal(Words[m], t) < 0) i = m + 1; else j = m; }
            return i < Words.Length && Words[i] == t;
        }
        // Match a word the index does not hold: first as a known word plus an ending
        // ('fuels'), then as a run of known words ('filterhydraulic').  Unknown
        // residue returns null, so the word stays literal.
        private List<List<string>> LooseMatch(string t)
        {
            List<string> one = null;
            foreach (string e in Endings)
            {
                if (t.Length > e.Length + 2 && t.EndsWith(e, StringComparison.Ordinal)
                    && (one = Lookup(t.Substring(0, t.Length - e.Length), false)) != null
                    && !QueryStop.Contains(t.Substring(0, t.Length - e.Length)))
                {
                    return new List<List<string>> { one };
                }
            }
            var res = new List<List<string>>();
            int p = 0;
            while (p < t.Length)
            {
                int len = 0;
                List<string> g = null;
                // Longest piece first, down to three characters.
                for (int n = t.Length - p; n >= 3 && len == 0; n--)
                {
                    string w = t.Substring(p, n);
                    // Stop words never count as a piece of the run.
                    List<string> hit = QueryStop.Contains(w) ? null : Lookup(w, false);
                    if (hit != null) { len = n; g = hit; }
                }
                if (len == 0)
                {
                    // A short unknown tail is ignored.
                    if (res.Count > 0 && t.Length - p <= 2) { break; }
                    // A joining 's' between known words is skipped.
                    if (res.Count > 0 && t[p] == 's' && p + 1 < t.Length) { p++; continue; }
                    return null;
                }
                res.Add(g);
                p += len;
            }
            // A word that yields only one piece returns null.
            return res.Count >= 2 ? res : null;
        }
        public static string Clean(string s)
        {
            // The full alphanumeric key.  A dictionary's dash or dot must not split a
            // part number, because the catalogue stores '202-62140' as '20262140'.
            StringBuilder sb = new StringBuilder();
            // Uppercases and keeps Unicode letters and digits only, so spaces, dashes, dots and
            // slashes all vanish.
            foreach (char c in (s ?? "").ToUpperInvariant())
            {
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Lower bound on the sorted Norm column: the first row whose key is not ordinally below
        /// key.
        /// </summary>
        private int Lower(string key)
        {
            int i = 0, j = Norm.Length;
            while (i < j) { int m = (i + j) / 2; if (string.CompareOrdinal(Norm[m], key) < 0) i = m + 1; else j = m; }
            return i;
        }
        /// <summary>
        /// Rows with equal Norm keys lie together in the sorted column, so this collects every
        /// record sharing the part's number, the part itself included.
        /// </summary>
        public List<int> SameNumber(int part)
        {
            List<int> r = new List<int>();
            string key = Norm[part];
            for (int i = Lower(key); i < Norm.Length && Norm[i] == key; i++) { r.Add(i); }
            return r;
        }
        /// <summary>
        /// Counting stops at 50, which keeps ranking cost bounded and lets heavily linked parts
        /// tie.
        /// </summary>
        private int LinkCount(int p)
        {
            int n = 0; int e = LinkHead[p];
            while (e != -1 && n < 50) { n++; e = LinkNext[e]; }
            return n;
        }
        /// <summary>
        /// Orders hits by: key equal to the cleaned query or a suffix of it, then brand tier, then
        /// more links, then key. "FP3925" ranks a part with key "3925" first, because the query
        /// ends with that key.
        /// </summary>
        public List<int> Rank(List<int> hits, string q)
        {
            string qn = Clean(q);
            // The first brand literal ranks 0, the next two 1, and all others 2.
            return hits.OrderBy(p => (Norm[p] == qn || qn.EndsWith(Norm[p])) ? 0 : 1)
                       .ThenBy(p => Brand[p] == "Cummins" ? 0 : (Brand[p] == "Fleetguard" || Brand[p] == "Holset" ? 1 : 2))
                       .ThenByDescending(p => LinkCount(p))
                       .ThenBy(p => Norm[p]).ToList();
        }
        /// <summary>
        /// Parts whose name starts with the query come first, then the first brand literal, then
        /// more links plus a bonus of three for any application row.
        /// </summary>
        public List<int> RankWords(List<int> hits, string q)
        {
            string qn = (q ?? "").ToLowerInvariant().Trim();
            return hits.OrderBy(p => (Name[p] ?? "").ToLowerInvariant().StartsWith(qn) ? 0 : 1)
                       .ThenBy(p => Brand[p] == "Cummins" ? 0 : 1)
                       .ThenByDescending(p => LinkCount(p) + (AppHead[p] != -1 ? 3 : 0))
                       .ToList();
        }
        /// <summary>
        /// Exact matches come first with no limit, then prefix matches until max results exist, so
        /// exact hits alone can exceed max. Prefix stripping needs at least four characters after
        /// the prefix, starting with a digit: "FP3925" also searches "3925", while "CU3925" is not
        /// stripped as "C" because 'U' is not a digit.
        /// </summary>
        public List<int> SearchNumber(string q, int max)
        {
            string qn = Clean(q);
            List<int> result = new List<int>();
            // A cleaned query of fewer than two characters returns nothing.
            if (qn.Length < 2) return result;
            List<string> keys = new List<string> { qn };
            string[] mnems = { "M", "FP", "CU", "AP", "DS", "C", "R", "IF" };
            foreach (string mn in mnems)
            {
                if (qn.StartsWith(mn) && qn.Length > mn.Length + 3 && char.IsDigit(qn[mn.Length]))
                    keys.Add(qn.Substring(mn.Length));
            }
            HashSet<int> seen = new HashSet<int>();
            foreach (string k in keys)
            {
                for (int i = Lower(k); i < Norm.Length && Norm[i] == k; i++)
                    if (seen.Add(i)) result.Add(i);
            }
            foreach (string k in keys)
            {
                for (int i = Lower(k); i < Norm.Length && result.Count < max && Norm[i].StartsWith(k, StringComparison.Ordinal); i++)
                    if (seen.Add(i)) result.Add(i);
            }
            return result;
        }
        public List<int> SearchGroups(List<string[]> groups, int max)
        {
            HashSet<int> acc = null;
            foreach (string[] g in groups)
            {
                HashSet<int> set = new HashSet<int>();
                foreach (string w in g)
                {
                    bool strict = w.StartsWith("=");
                    string exact = strict ? w.Substring(1) : w;
                    int i = 0, j = Words.Length;
                    while (i < j) { int m = (i + j) / 2; if (string.CompareOrdinal(Words[m], exact) < 0) i = m + 1; else j = m; }
                    // "filt" collects the postings of "filter", "filters" and so on, up to forty
                    // words.
                    for (int k = i; k < Words.Length && Words[k].StartsWith(exact, StringComparison.Ordinal) && k < i + 40; k++)
                    {
                        // In the sorted range the exact word comes first, so any other word ends a
                        // strict term.
                        if (strict && Words[k] != exact) { break; }
                        foreach (int p in WordPosts[k]) { set.Add(p); }
                    }
                }
                if (acc == null) { acc = set; } else { acc.IntersectWith(set); }
                if (acc.Count == 0) { break; }
            }
            return acc == null ? new List<int>() : acc.Take(max).ToList();
        }
        public List<int> SearchWords(string q, int max)
        {
            // Splits on space, comma, semicolon, slash and dash, then drops one-character and
            // all-digit terms; every remaining term becomes its own group, so all must match as
            // prefixes.
            List<string> terms = (q ?? "").ToLowerInvariant().Split(new[] { ' ', ',', ';', '/', '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(t => t.Length >= 2 && !t.All(char.IsDigit)).ToList();
            if (terms.Count == 0) return new List<int>();
            return SearchGroups(terms.Select(t => new string[] { t }).ToList(), max);
        }
        // Hits for the query as typed come first, then hits for its translation.
        public List<int> WordSearch(string q, int max, out string english)
        {
            List<int> hits = SearchWords(q, max);
            List<List<string[]>> cross = TranslateQuery(q, out english);
            if (cross != null)
            {
                HashSet<int> seen = new HashSet<int>(hits);
                foreach (List<string[]> g in cross)
                {
                    foreach (int p in SearchGroups(g, max))
                    {
                        if (seen.Add(p)) { hits.Add(p); }
                    }
                }
            }
            return hits;
        }
        // Links touching a part: only the row index is stored, and sides and relation
        // are read from the three columns on demand.
        public IEnumerable<int> Links(int part)
        {
            for (int e = LinkHead[part]; e != -1; e = LinkNext[e]) { yield return e; }
        }
        public int Other(int e, int part)
        {
            int l = e / 2;
            return LA[l] != part ? LA[l] : LB[l];
        }
        public List<int> Members(int part)
        {
            List<int> l;
            return GroupMembers.TryGetValue(Group[part], out l) ? l : new List<int> { part };
        }
        public string Label(int p)
        {
            return Brand[p] + "  " + Number[p] + (string.IsNullOrEmpty(Name[p]) ? "" : "  -  " + TrName(Name[p]));
        }
        private string Sources(int count)
        {
            return count <= 1 ? L.T("src1") : L.F("srcN", count);
        }
        public class Xref
        {
            public int Main;
            public List<int> Same;
            public HashSet<int> Core;
            internal readonly List<int> DetailLinks = new List<int>();
            public List<string> Fwd = new List<string>();      // supersessions
            public List<string> Recon = new List<string>();    // rebuilt from these
            public List<string> Contains = new List<string>(); // parts of this kit
            public List<KeyValuePair<int, int>> ContainsBy = new List<KeyValuePair<int, int>>();
            public Dictionary<int, HashSet<int>> Kits = new Dictionary<int, HashSet<int>>();
            public Dictionary<int, List<int>> Eq = new Dictionary<int, List<int>>();
            public List<int> OneToOne = new List<int>();
            public Dictionary<int, List<string>> Several = new Dictionary<int, List<string>>();
            public List<int> CatalogueOne = new List<int>();
            public Dictionary<int, List<string>> CatalogueSeveral = new Dictionary<int, List<string>>();
            public List<int> Gov = new List<int>();            // identification references
            public Dictionary<int, List<string>> GovAlso = new Dictionary<int, List<string>>();
            public List<int> GovPeers = new List<int>();       // records linked only through identification sources
            // Equivalents listed when the anchor part is itself a government (NSN) record.
            public List<int> Recorded = new List<int>();
            public Dictionary<int, List<string>> RecordedAlso = new Dictionary<int, List<string>>();
        }
        public Xref Analyze(int part)
        {
            Xref x = new Xref();
            x.Same = SameNumber(part);
            // The first Cummins record that shares the number; with none, the part asked for.
            x.Main = x.Same.Where(p => Brand[p] == "Cummins").DefaultIfEmpty(part).First();
            x.Core = new HashSet<int>(x.Same);
            Queue<int> q = new Queue<int>(x.Same);
            // The cap of 40 is checked before each dequeue, so one part's same-number batch can
            // push Core a little past it.
            while (q.Count > 0 && x.Core.Count < 40)
            {
                int p = q.Dequeue();
                foreach (int e in Links(p))
                {
                    int l = e / 2; if (LRel[l] != 'R') continue;
                    // Supersessions count in both directions, so predecessors and successors both
                    // join Core.
                    int other = LA[l] == p ? LB[l] : LA[l];
                    foreach (int m in SameNumber(other)) if (x.Core.Add(m)) q.Enqueue(m);
                }
            }
            foreach (int p in x.Core)
            {
                foreach (int e in Links(p))
                {
                    int l = e / 2;
                    // forward means the core part is the LA end of the link.
                    bool forward = LA[l] == p;
                    int o = forward ? LB[l] : LA[l];
                    if (LRel[l] == 'R')
                    {
                        x.DetailLinks.Add(l);
                        // Always written from LA to LB, whichever end is in Core.
                        x.Fwd.Add(forward ? Number[p] + "  ->  " + Number[o] : Number[o] + "  ->  " + Number[p]);
                        continue;
                    }
                    if (LRel[l] == 'X')
                    {
                        x.DetailLinks.Add(l);
                        x.Recon.Add(forward ? Number[p] + " (ReCon) = " + Number[o] : Number[o] + " (ReCon) = " + Number[p]);
                        continue;
                    }
                    if (LRel[l] == 'K')
                    {
                        // Direction is kit -> part.  When the anchor is the kit these
                        // links list its parts; when it is a part, they say which kits
                        // use it.
                        if (forward) { x.Contains.Add(Label(o)); x.ContainsBy.Add(new KeyValuePair<int, int>(p, o)); }
                        else { HashSet<int> s; if (!x.Kits.TryGetValue(o, out s)) { s = new HashSet<int>(); x.Kits[o] = s; } s.Add(p); }
                        continue;
                    }
                    // 'S' links between two core members say nothing new and are skipped.
                    if (LRel[l] != 'S' || x.Core.Contains(o)) continue;
                    if (!x.Eq.ContainsKey(o)) x.Eq[o] = new List<int>();
                    x.Eq[o].Add(l);
                }
            }
            // An equivalence row can be exclusively a government identification register,
            // an NSN group leader, a catalogue mapping, or (for non-Cummins seeds) a
            // secondary variant.  Keep those groups distinct; all are evidence-based.
            bool nsnMain = Brand[x.Main] == GovBrand;
            // Numbers of first-brand equivalents, used to drop them from RecordedAlso when the
            // anchor is a GovBrand record.
            HashSet<string> recordedCummins = nsnMain ? new HashSet<string>(x.Eq.Keys.Where(k => Brand[k] == "Cummins").Select(k => Number[k])) : null;
            foreach (int o in x.Eq.Keys)
            {
                // Collects the first-brand numbers this equivalent also maps to outside Core.
                List<string> several = new List<string>();
                foreach (int e in Links(o))
                {
                    int l = e / 2; if (LRel[l] != 'S') continue;
                    int c = LA[l] == o ? LB[l] : LA[l];
                    if (x.Core.Contains(c) || Brand[c] != "Cummins") continue;
                    bool ofSameC = false;
                    foreach (int e2 in Links(c))
                    {
                        int l2 = e2 / 2;
                        // A partner that supersedes to or from a core member is another generation
                        // of the same part, not a separate mapping.
                        if (LRel[l2] == 'R' && x.Core.Contains(LA[l2] == c ? LB[l2] : LA[l2])) { ofSameC = true; break; }
                    }
                    if (!ofSameC && !several.Contains(Number[c])) several.Add(Number[c]);
                }
                // OneToOne is filled independently of the chain below, so its entries also appear
                // in Recorded, Gov, GovPeers or a catalogue list.
                if (Brand[o] != "Cummins" && several.Count > 0) x.Several[o] = several;
                else x.OneToOne.Add(o);
                // Exactly one of Recorded, Gov, GovPeers, CatalogueSeveral or CatalogueOne
                // receives each equivalent, tested in that order.
                if (nsnMain)
                {
                    x.Recorded.Add(o);
                    List<string> also = several.Where(n => !recordedCummins.Contains(n)).ToList();
                    if (also.Count > 0) x.RecordedAlso[o] = also;
                }
                else if (Brand[o] == GovBrand)
                {
                    x.Gov.Add(o);
                    if (several.Count > 0) x.GovAlso[o] = several;
                }
                else if (x.Eq[o].All(IsIdentificationLink))
                {
                    x.GovPeers.Add(o);
                }
                else if (Brand[o] != "Cummins" && several.Count > 0) x.CatalogueSeveral[o] = several;
                else x.CatalogueOne.Add(o);
            }
            // Deterministic reader order: established brand, denser equivalence evidence,
            // then brand and number.  Eq is hash-backed, so relying on the arrival order
            // of these leader lists made ties unreproducible.
            Func<List<int>, List<int>> order = l => l
                .OrderBy(k => Brand[k] == "Cummins" ? 0 : 1)
                .ThenByDescending(k => x.Eq[k].Count)
                .ThenBy(k => Brand[k])
                .ThenBy(k => Number[k])
                .ToList();
            // Gov, Several and CatalogueSeveral stay unordered here; DescribeCore sorts the lists
            // it shows.
            x.OneToOne = order(x.OneToOne);
            x.CatalogueOne = order(x.CatalogueOne);
            x.GovPeers = order(x.GovPeers);
            x.Recorded = order(x.Recorded);
            return x;
        }
        public int EquivCount(int part)
        {
            List<int> same = SameNumber(part);
            HashSet<int> r = new HashSet<int>();
            foreach (int m in same)
            {
                foreach (int e in Links(m))
                {
                    int l = e / 2; if (LRel[l] != 'S') continue;
                    if (IsIdentificationLink(l)) continue;
                    int c = LA[l] == m ? LB[l] : LA[l];
                    if (!same.Contains(c)) r.Add(c);
                }
            }
            return r.Count;
        }
        // Follow R supersessions forward from this exact record to its current part.
        public int Latest(int part)
        {
            int cur = part;
            HashSet<int> seen = new HashSet<int> { part };
            for (int guard = 0; guard < 12; guard++)
            {
                int nxt = -1;
                foreach (int p in SameNumber(cur))
                {
                    foreach (int e in Links(p))
                    {
                        int l = e / 2; if (LRel[l] != 'R' || LA[l] != p || seen.Contains(LB[l])) continue;
                        nxt = LB[l]; break;
                    }
                }
                if (nxt < 0) break;
                seen.Add(nxt);
                cur = nxt;
            }
            return cur;
        }
        // Strip spaces, dashes and case so different spellings of a number match
        private static string StockKey(string s) { return Clean(s); }
        // Duplicate lines for one number are totalled.
        public Dictionary<string, int> Stock = new Dictionary<string, int>();
        /// <summary>
        /// Path of the last file loaded by LoadStock.
        /// </summary>
        public string StockFile = "";
        /// <summary>
        /// Notes keyed by stock key, appended after stock quantities; they are not filled in this
        /// class.
        /// </summary>
        public Dictionary<string, string> StockExtra = new Dictionary<string, string>();
        public int LoadStock(string file)
        {
            Dictionary<string, int> s = new Dictionary<string, int>();
            char[] sep = { ';', ',', '\t', '|' };
            foreach (string line in File.ReadAllLines(file, System.Text.Encoding.Default))
            {
                // A comma separates fields only in a line without a semicolon, tab or pipe, so a
                // decimal comma survives in the other layouts.
                string[] f = line.Split(line.IndexOfAny(new[] { ';', '\t', '|' }) >= 0 ? new[] { ';', '\t', '|' } : sep).Select(x => x.Trim().Trim('"')).Where(x => x != "").ToArray();
                if (f.Length == 0 || !f[0].Any(char.IsDigit)) continue;  // not a part number: a header
                string part = StockKey(f[0]);
                if (part.Length < 3) continue;
                int qty = 1;
                for (int i = 1; i < f.Length; i++)
                {
                    double q;
                    // The decimal comma becomes a point, so "3,5" parses as 3.5 and Math.Round's
                    // default to-even rule gives 4.
                    if (double.TryParse(f[i].Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out q))
                    { qty = (int)Math.Round(q); break; }
                }
                // A number seen on several lines sums their quantities.
                int held; s.TryGetValue(part, out held); s[part] = held + qty;
            }
            Stock = s; StockFile = file;
            return s.Count;
        }
        private string StockKeyOf(int p)
        {
            // The number exactly as written first; only when it is absent does the
            // normalised catalogue key stand in for it.
            int qty;
            string exact = StockKey(Number[p]);
            if (Stock.TryGetValue(exact, out qty) && qty > 0) { return exact; }
            if (Stock.TryGetValue(Norm[p], out qty) && qty > 0) { return Norm[p]; }
            return null;
        }
        // Own stock first; otherwise the first one-for-one equivalent that is in stock.
        public string StockText(int part, Xref x)
        {
            if (Stock.Count == 0) return "";
            if (x == null) x = Analyze(part);
            string own = OwnStockText(x);
            if (own != null) return own;
            foreach (int p in x.OneToOne)
            {
                string k = StockKeyOf(p);
                if (k != null)
                {
                    string exactNote;
                    StockExtra.TryGetValue(k, out exactNote);
                    // Only the first in-stock entry of the ordered OneToOne list is reported.
                    string alt = L.F("inStockAlt", Brand[p] + " " + Number[p], Stock[k]);
                    return alt + (exactNote != null ? "  " + exactNote : "");
                }
            }
            return "";
        }
        // The finder's version: own stock first, then the first catalogue one-for-one
        // equivalent in stock; nothing more for a government record.
        public string FinderStockText(int part, Xref x)
        {
            if (Stock.Count == 0) return "";
            if (x == null) x = Analyze(part);
            string own = OwnStockText(x);
            if (own != null) return own;
            // A GovBrand anchor gets own stock only, never an equivalent.
            if (Brand[x.Main] == GovBrand) return "";
            foreach (int p in x.CatalogueOne)
            {
                string k = StockKeyOf(p);
                if (k != null)
                {
                    string exactNote;
                    StockExtra.TryGetValue(k, out exactNote);
                    string alt = L.F("dInStockXref", Brand[p] + " " + Number[p], Stock[k]);
                    return alt + (exactNote != null ? "  " + exactNote : "");
                }
            }
            return "";
        }
        private string OwnStockText(Xref x)
        {
            List<string> own = new List<string>();
            foreach (int p in x.Core)
            {
                string k = StockKeyOf(p);
                if (k != null && !own.Contains(k)) own.Add(k);
            }
            if (own.Count == 0) return null;
            int total = own.Sum(k => Stock[k]);
            string extra;
            StockExtra.TryGetValue(own[0], out extra);
            return L.F("inStock", total + (own.Count == 1 && own[0] == StockKey(Number[x.Main]) ? "" : " (" + string.Join(", ", own.ToArray()) + ")")) + (extra != null ? "  " + extra : "");
        }

        /// <summary>
        /// Digit tokens per CPL string, kept for repeated lookups.
        /// </summary>
        private Dictionary<string, HashSet<string>> cplTokCache = new Dictionary<string, HashSet<string>>();
        private HashSet<string> CplTokens(string s)
        {
            HashSet<string> hit;
            if (cplTokCache.TryGetValue(s, out hit)) { return hit; }
            hit = new HashSet<string>();
            foreach (Match m in Regex.Matches(s, @"\d{2,5}"))
            {
                hit.Add(m.Value.TrimStart('0'));
            }
            cplTokCache[s] = hit;
            return hit;
        }
        private int PartIndex(string number)
        {
            string want = Clean(number);
            if (want == "") { return -1; }
            // Exact key first, then a Clean() hit the index key missed (a suffix
            // hit would wrongly enter the result set, hence the guard).
            List<int> cand = SearchNumber(want, 5);
            foreach (int p in cand)
            {
                if (Norm[p] == want || Clean(Number[p]) == want) { return p; }
            }
            return -1;
        }
        public string CplInfo(string cpl, string machineFamily)
        {
            if (cpl == "") { return ""; }
            List<CplRow> rows;
            if (!Cpls.TryGetValue(cpl, out rows) || rows.Count == 0) { return L.F("cplUnknown", cpl); }
            string[] groups = rows.GroupBy(r => r.Model + "|" + r.Hp + "|" + r.Rpm).Take(3).Select(g =>
            {
                var first = g.First();
                int myf = g.Where(x => x.MyFrom > 0).Select(x => x.MyFrom).DefaultIfEmpty(0).Min();
                int myt = g.Select(x => x.MyTo).DefaultIfEmpty(0).Max();
                return first.Model + (first.Hp > 0 ? " " + first.Hp + " hp" + (first.Rpm > 0 ? " @" + first.Rpm : "") : "")
                    + (myf > 0 ? " " + myf + (myt > myf ? "-" + myt : "") : "")
                    + (first.App != "" ? " " + first.App : "") + (first.Emi != "" ? " " + first.Emi : "");
            }).ToArray();
            string text = "CPL " + cpl + ": " + string.Join("  |  ", groups);
            List<string> fams = rows.Select(x => x.Family).Where(f => f != "").Distinct().ToList();
            // Warns only when a machine family is given, the rows name families, and none of them
            // is the machine's; the first family named is shown.
            if (machineFamily != "" && fams.Count > 0 && !fams.Contains(machineFamily))
            {
                text += "\r\n" + L.F("cplFamilyWarn", cpl, fams[0]);
            }
            return text;
        }
        public IEnumerable<EsnRule> RulesFor(Machine m)
        {
            // A gas-engine ESN rule must speak only for gas machines.
            bool gas = GasEngine.IsMatch(m.Engine ?? "");
            foreach (EsnRule ru in EsnRules)
            {
                if (ru.Family != "" && ru.Family != m.Family) { continue; }
                if (!gas && GasEngine.IsMatch(ru.Models + " " + ru.Text)) { continue; }
                yield return ru;
            }
        }
        // A closed rule always speaks; an open-ended one only near its own starting
        // serial (within one million).
        private static bool RuleSpeaksFor(EsnRule ru, long esn)
        {
            // Integer division compares the millions: From 45000000 with To 0 speaks for 46500000
            // (46 - 45 = 1) but not for 47100000 (47 - 45 = 2).
            return ru.To > 0 || Math.Abs(esn / 1000000 - ru.From / 1000000) <= 1;
        }
        public string EsnInfo(Plate plate, Machine m)
        {
            if (plate.EsnNum == 0) { return ""; }
            List<string> lines = new List<string>();
            List<EsnCatLine> cat;
            if (EsnCat.TryGetValue(plate.EsnKey, out cat) && cat.Count > 0)
            {
                lines.Add(L.F("esnCatalog", "ESN " + plate.EsnKey + " " + cat[0].Model + (cat[0].Cpl != "" ? " CPL" + cat[0].Cpl : "") + (cat[0].So != "" ? " " + cat[0].So : "")));
            }
            // A rule counts when it speaks for the serial and the serial lies in its range, where
            // To 0 means no upper bound.
            int n = RulesFor(m).Count(r => RuleSpeaksFor(r, plate.EsnNum) && plate.EsnNum >= r.From && (r.To == 0 || plate.EsnNum <= r.To));
            if (n > 0) { lines.Add(L.F("esnRules", n)); }
            return string.Join("\r\n", lines.ToArray());
        }
        public class FitRow
        {
            public int Part;
            public int Fit;   // one of the Fit* constants
            public int Cat;
            public int Sources;
            public string Evidence;
        }
        // The machine's parts refined by its data plate: an ESN catalogue or ESN rule
        // match ranks highest, then the plate CPL.
        public List<FitRow> MachineParts(Machine m, int[] fam, Plate plate)
        {
            // Starts from the family grading and overrides it in this order: ESN catalogue
            // listing, then an in-range ESN rule, then an out-of-range rule without plant, then
            // the plate CPL. An empty plate returns the family grading unchanged.
            List<FitRow> result = MachineParts(m, fam);
            if (plate == null || plate.Empty) { return result; }
            string cplKey = plate.CplKey;
            long esnNum = plate.EsnNum;
            // Parts listed for the plate CPL, and parts listed only for other CPLs.
            HashSet<int> cpl = null;
            HashSet<int> otherCpl = new HashSet<int>();
            if (cplKey != "")
            {
                cpl = new HashSet<int>();
                List<int> rows;
                if (CplParts.TryGetValue(cplKey, out rows))
                {
                    foreach (int p in rows) { foreach (int q in SameNumber(p)) { cpl.Add(q); } }
                }
                // Parts on any other CPL's bill of material; a part on both bills stays in both
                // sets, and the plate CPL is tested first.
                foreach (KeyValuePair<string, List<int>> rowsForAnotherPlate in CplParts)
                {
                    if (rowsForAnotherPlate.Key == cplKey) { continue; }
                    foreach (int p in rowsForAnotherPlate.Value)
                    {
                        foreach (int q in SameNumber(p)) { otherCpl.Add(q); }
                    }
                }
                // Application rows of this family that name a CPL confirm or
                // contradict the plate.
                foreach (FitRow x in result)
                {
                    for (int q = AppHead[x.Part]; q != -1; q = AppNext[q])
                    {
                        if (ACpl[q] == "" || AFam[q] != m.Family) { continue; }
                        // The first application row naming the plate CPL confirms the part and
                        // stops the scan; rows before it that name other CPLs have already added
                        // it to otherCpl.
                        if (CplTokens(ACpl[q]).Contains(cplKey)) { cpl.Add(x.Part); break; }
                        otherCpl.Add(x.Part);
                    }
                }
            }
            // Parts the ESN catalogue lists for this engine serial.
            HashSet<int> esnCat = null;
            if (esnNum > 0)
            {
                List<EsnCatLine> part;
                if (EsnCat.TryGetValue(plate.EsnKey, out part))
                {
                    esnCat = new HashSet<int>();
                    foreach (EsnCatLine line in part)
                    {
                        if (line.Part < 0) { continue; }
                        foreach (int p in SameNumber(line.Part)) { esnCat.Add(p); }
                    }
                }
            }
            Dictionary<int, string> esnApp = new Dictionary<int, string>();
            Dictionary<int, string> esnApproxApp = new Dictionary<int, string>();
            if (esnNum > 0)
            {
                foreach (EsnRule ru in RulesFor(m))
                {
                    // Rules without an applied part, or outside the serial's million window, are
                    // ignored.
                    if (ru.Applies < 0 || !RuleSpeaksFor(ru, esnNum)) { continue; }
                    bool hit = esnNum >= ru.From && (ru.To == 0 || esnNum <= ru.To);
                    string note = "ESN " + ru.From + (ru.To == 0 ? "+" : "-" + ru.To) + (ru.Plant != "" ? " (" + ru.Plant + ")" : "");
                    foreach (int p in SameNumber(ru.Applies))
                    {
                        // An in-range rule gives FitEsn evidence; an out-of-range rule without a
                        // plant only suggests a fit, and one with a plant adds nothing.
                        if (hit) { esnApp[p] = note; continue; }
                        // No-plant is unrecorded origin evidence, not a failed plant test.
                        if (ru.Plant == "") { esnApproxApp[p] = note; }
                    }
                }
            }
            foreach (FitRow x in result)
            {
                string n;
                // ESN evidence replaces the grade outright, while CPL evidence adjusts it: the
                // plate CPL raises it to at least FitCpl, another CPL caps it at FitVerify.
                if (esnCat != null && esnCat.Contains(x.Part))
                {
                    x.Fit = 5;
                    x.Evidence = L.F("evEsnCat", plate.EsnKey);
                }
                else if (esnApp.TryGetValue(x.Part, out n)) { x.Fit = 5; x.Evidence = "ESN: " + n; }
                else if (esnApproxApp.TryGetValue(x.Part, out n)) { x.Fit = 1; x.Evidence = L.T("evNotEsn") + " " + n; }
                else if (cpl != null)
                {
                    if (cpl.Contains(x.Part)) { x.Fit = Math.Max(x.Fit, 4); x.Evidence = "CPL " + cplKey + (x.Evidence != "" ? " - " + x.Evidence : ""); }
                    else if (otherCpl.Contains(x.Part)) { x.Fit = Math.Min(x.Fit, 1); x.Evidence = L.T("evOtherCpl") + " " + x.Evidence; }
                }
            }
            // Add the plate's parts that the machine list did not hold.
            HashSet<int> have = new HashSet<int>(result.Select(r => r.Part));
            // Parts missing from the family list are appended, ESN-catalogue parts first, so a
            // part listed both ways gets grade 5.
            if (esnCat != null)
            {
                foreach (int p in esnCat) { if (have.Add(p)) { result.Add(new FitRow { Part = p, Fit = 5, Evidence = L.F("evEsnCat", plate.EsnKey), Cat = PCat[p] }); } }
            }
            if (cpl != null)
            {
                foreach (int p in cpl) { if (have.Add(p)) { result.Add(new FitRow { Part = p, Fit = 4, Evidence = "CPL " + cplKey, Cat = PCat[p] }); } }
            }
            return result;
        }
        // Parts listed for a CPL, from the bill of material and from application rows.
        public List<int> PartsForCpl(string cpl)
        {
            // Bill-of-material parts come first in their stored order, then parts whose
            // application CPL text holds cpl as a token; each part appears once. cpl must already
            // be a digit token without leading zeros to match application rows.
            List<int> result = new List<int>();
            HashSet<int> seen = new HashSet<int>();
            List<int> rows;
            if (CplParts.TryGetValue(cpl, out rows))
            {
                foreach (int p in rows) { if (seen.Add(p)) { result.Add(p); } }
            }
            for (int a = 0; a < ACpl.Length; a++)
            {
                if (ACpl[a] != "" && CplTokens(ACpl[a]).Contains(cpl) && seen.Add(APart[a])) { result.Add(APart[a]); }
            }
            return result;
        }
        // Every family part with how well its application rows fit this machine.
        public List<FitRow> MachineParts(Machine m, int[] fam)
        {
            // Only application rows of the machine's family count. Each row scores 0 when the
            // machine has no models, 2 when the row names none, 4 for a shared model token, 3 for
            // a shared size with compatible electronic flags, and 1 otherwise; the best row sets
            // the grade.
            List<FitRow> result = new List<FitRow>();
            int mgen = m.Generation;
            bool elec = m.Models.Any(x => x.Elec == 'E');
            // Generation tolerance is 0 when the machine's emissions or market text gives a
            // generation bucket, otherwise 1.
            int tol = Machine.Bucket(m.Emissions) >= 0 || Machine.Bucket(m.Market) >= 0 ? 0 : 1;
            foreach (int part in fam)
            {
                int best = -1, bestApp = -1;
                HashSet<int> sources = new HashSet<int>();
                bool trusted = false;
                string evidence = "";
                HashSet<int> gens = new HashSet<int>();
                for (int q = AppHead[part]; q != -1; q = AppNext[q])
                {
                    if (AFam[q] != m.Family) { continue; }
                    EngModel[] models = EngM[AEng[q]];
                    int match;
                    if (m.Models.Length == 0) { match = 0; }
                    else if (models.Length == 0) { match = 2; }
                    else if (models.Any(x => m.Models.Any(y => y.Tok == x.Tok))) { match = 4; }
                    else if (models.Any(x => m.Models.Any(y => y.Size != "" && y.Size == x.Size && (x.Elec == ' ' || y.Elec == ' ' || x.Elec == y.Elec)))) { match = 3; }
                    else { match = 1; }
                    // Only exact model matches count as sources and can mark the part trusted.
                    if (match == 4 && ASrc[q] >= 0)
                    {
                        sources.Add(ASrc[q]);
                        // Trusted means a trust score of at least 0.95, or a publisher name
                        // containing the lead brand string in any case.
                        if (SrcTrust[ASrc[q]] >= 0.95 || SrcPublisher[ASrc[q]].IndexOf("Cummins", StringComparison.OrdinalIgnoreCase) >= 0) { trusted = true; }
                    }
                    if (match >= 2)
                    {
                        int gen = Machine.Bucket(AEmi[q] + " " + Eng[AEng[q]]);
                        if (gen >= 0) { gens.Add(gen); }
                    }
                    // Among equal scores, a row with engine text replaces a best row without it.
                    if (match > best || (match == best && bestApp >= 0 && Eng[AEng[bestApp]] == "" && Eng[AEng[q]] != ""))
                    {
                        best = match; bestApp = q;
                    }
                }
                int fit;
                // A best score of 4 with trust or two distinct sources is FitVerified; 4 with one
                // untrusted source, or 2 or 3, is FitPossible; 1 is FitVerify; 0 is FitUnknown.
                if (best <= 0) { fit = FitUnknown; }
                else if (best == 4 && (trusted || sources.Count >= 2)) { fit = FitVerified; }
                else if (best >= 2) { fit = FitPossible; }
                else { fit = FitVerify; }
                // For electronic machines, an unknown machine generation demotes FitVerified to
                // FitPossible, and a known one demotes FitPossible or better to FitVerify when no
                // application generation lies within the tolerance.
                if (elec && gens.Count > 0)
                {
                    if (mgen < 0) { if (fit == FitVerified) { fit = FitPossible; } }
                    else if (fit >= FitPossible && !gens.Any(g => Math.Abs(g - mgen) <= tol)) { fit = FitVerify; }
                }
                if (bestApp >= 0)
                {
                    EngModel[] models = EngM[AEng[bestApp]];
                    int gen = Machine.Bucket(AEmi[bestApp] + " " + Eng[AEng[bestApp]]);
                    string eng = Eng[AEng[bestApp]];
                    // Evidence lists the best row's model tokens with a short generation label, or
                    // else its engine text cut to 46 characters plus "..." when longer than 48.
                    evidence = models.Length > 0
                        ? string.Join(", ", models.Select(x => x.Tok).ToArray()) + (gen >= 0 ? " - " + Machine.GenShort(gen) : "")
                        : eng.Length > 48 ? eng.Substring(0, 46) + "..." : eng;
                }
                result.Add(new FitRow { Part = part, Fit = fit, Evidence = evidence, Sources = sources.Count, Cat = PCat[part] });
            }
            return result;
        }
        // Machines whose family and engine models match the part's application rows;
        // '*' marks an exact engine model match.
        private void MachinesUsing(HashSet<int> core, StringBuilder sb)
        {
            List<int> apps = new List<int>();
            foreach (int p in core)
            {
                for (int q = AppHead[p]; q != -1; q = AppNext[q])
                {
                    if (AFam[q] != "") { apps.Add(q); }
                }
            }
            if (apps.Count == 0) { return; }
            HashSet<string> fams = new HashSet<string>(apps.Select(q => AFam[q]));
            Dictionary<Machine, bool> hits = new Dictionary<Machine, bool>();
            foreach (Machine m in Machines)
            {
                if (m.Family == "" || !fams.Contains(m.Family) || m.Models.Length == 0) { continue; }
                bool elec = m.Models.Any(x => x.Elec == 'E');
                int mgen = m.Generation;
                int tol = Machine.Bucket(m.Emissions) >= 0 || Machine.Bucket(m.Market) >= 0 ? 0 : 1;
                int best = 0;
                HashSet<int> gens = new HashSet<int>();
                foreach (int q in apps)
                {
                    if (AFam[q] != m.Family) { continue; }
                    EngModel[] models = EngM[AEng[q]];
                    int match;
                    if (models.Length == 0) { match = 1; }
                    else if (models.Any(x => m.Models.Any(y => y.Tok == x.Tok))) { match = 2; }
                    else if (models.Any(x => m.Models.Any(y => y.Size != "" && y.Size == x.Size && (x.Elec == ' ' || y.Elec == ' ' || x.Elec == y.Elec)))) { match = 1; }
                    else { match = 0; }
                    if (match > 0)
                    {
                        int gen = Machine.Bucket(AEmi[q] + " " + Eng[AEng[q]]);
                        if (gen >= 0) { gens.Add(gen); }
                    }
                    best = Math.Max(best, match);
                }
                if (best == 0) { continue; }
                // A machine is kept unless it is electronic, has a known generation, and no
                // matched row's generation falls within the tolerance.
                if (!elec || gens.Count == 0 || mgen < 0 || gens.Any(g => Math.Abs(g - mgen) <= tol))
                {
                    hits[m] = best == 2;
                }
            }
            if (hits.Count == 0) { return; }
            var makes = hits.GroupBy(h => h.Key.Make)
                .Select(g => new {
                    Make = g.Key,
                    Models = g.GroupBy(h => h.Key.ModelFamily)
                        .Select(f => new { Name = f.Key, Exact = f.Any(x => x.Value) })
                        .OrderByDescending(f => f.Exact).ThenBy(f => f.Name).ToList()
                })
                .OrderByDescending(g => g.Models.Count(f => f.Exact))
                .ThenByDescending(g => g.Models.Count)
                .ToList();
            sb.AppendLine(L.F("dMachines", hits.Count, makes.Count));
            AppendDetailRows(sb, makes.Take(20).Select(g => new string[] {
                g.Make + " (" + g.Models.Count + ")",
                string.Join(", ", g.Models.Take(14).Select(f => f.Name + (f.Exact ? "*" : ""))) + (g.Models.Count > 14 ? ", " + L.F("dMore", g.Models.Count - 14) : "")
            }));
            if (makes.Count > 20) { sb.AppendLine("   " + L.F("dMoreBrands", makes.Count - 20)); }
            sb.AppendLine("   " + L.T("dMachinesNote"));
            sb.AppendLine();
        }
        // Rows of columns padded by display width; the last column is not padded.
        private static void AppendDetailRows(StringBuilder sb, IEnumerable<string[]> rows)
        {
            // Column widths come from the first row's column count, so every row needs at least
            // that many columns; an empty sequence writes nothing.
            List<string[]> list = rows.ToList();
            if (list.Count == 0) { return; }
            int[] widths = new int[list[0].Length - 1];
            foreach (string[] row in list)
            {
                for (int c = 0; c < widths.Length; c++) { widths[c] = Math.Max(widths[c], WidthW(row[c])); }
            }
            foreach (string[] row in list)
            {
                sb.Append("   ");
                for (int c = 0; c < widths.Length; c++) { sb.Append(PadW(row[c], widths[c])).Append("  "); }
                sb.AppendLine(row[widths.Length]);
            }
        }
        // A name cut short in one record is completed from the one same-brand record
        // that continues it.
        private string DetailName(Xref x)
        {
            // An empty main name gives the first non-empty name among Same, or null. A name
            // containing a space and ending in a letter can be completed: "FUEL FILT" becomes
            // "FUEL FILTER" when exactly one distinct same-brand core name extends it with letters
            // only.
            string name = Name[x.Main];
            if (string.IsNullOrWhiteSpace(name))
            {
                return x.Same.Select(p => Name[p]).FirstOrDefault(n => !string.IsNullOrEmpty(n));
            }
            if (!name.Any(char.IsWhiteSpace) || !char.IsLetter(name[name.Length - 1])) { return name; }
            List<string> longer = x.Core.Where(p => string.Equals(Brand[p], Brand[x.Main], StringComparison.OrdinalIgnoreCase))
                .Select(p => Name[p])
                .Where(n => n != null && n.Length > name.Length && n.StartsWith(name, StringComparison.OrdinalIgnoreCase) && n.Skip(name.Length).All(char.IsLetter))
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToList();
            return longer.Count == 1 ? longer[0] : name;
        }
        public string Describe(int part)
        {
            return DescribeCore(part, Analyze(part), null);
        }
        internal string DescribeForFinder(int part, out FinderDetailRecord record)
        {
            Xref x = Analyze(part);
            record = FinderDetailRecord.FromPack(this, part, x);
            return DescribeCore(part, x, record);
        }
        private string DescribeCore(int part, Xref x, FinderDetailRecord record)
        {
            StringBuilder sb = new StringBuilder();
            List<int> same = x.Same;
            int main = x.Main;
            HashSet<int> core = x.Core;
            sb.AppendLine(Brand[main] + "  " + Number[main]);
            string name = DetailName(x);
            if (!string.IsNullOrEmpty(name))
            {
                string shown = TrName(name);
                sb.AppendLine(shown);
                // The original English name is added when the interface language is not index 0
                // and translation changed it.
                if (L.Cur != 0 && shown != name) { sb.AppendLine(L.T("dEnglish") + " " + name); }
                if (shown.StartsWith("≈")) { sb.AppendLine(L.T("dApprox")); }
            }
            bool nsnMain = Brand[main] == GovBrand;
            string stock = FinderStockText(part, x);
            if (stock != "") { sb.AppendLine(">>> " + stock); }
            // The latest number is followed from the main record, not the part asked for.
            int latest = Latest(main);
            if (latest != main) { sb.AppendLine(L.F("dLatest", Number[latest])); }
            sb.AppendLine();
            Action<string> note = t =>
            {
                // Notes wrap at 57 columns behind a three-space indent.
                foreach (string line in WrapColumns(t, 57)) { sb.AppendLine("   " + line); }
            };
            // Same-number GovBrand records are left for the government section.
            List<int> sameOthers = same.Where(p => p != main && Brand[p] != GovBrand).ToList();
            if (sameOthers.Count > 0)
            {
                sb.AppendLine(L.T("dSame"));
                note(L.F("dSameNote", PrefixLegend));
                AppendDetailRows(sb, sameOthers.Select(p => new string[] { Brand[p], Number[p], TrName(Name[p] ?? "") }));
                sb.AppendLine();
            }
            // From here on, part means the main record, which RelatedNumbers and vaultDetails
            // receive.
            part = main;
            List<string> fwd = x.Fwd;
            List<string> recon = x.Recon;
            Dictionary<int, HashSet<int>> kits = x.Kits;
            if (fwd.Count > 0)
            {
                sb.AppendLine(L.T("dReplaced"));
                foreach (string r in fwd.Distinct().Take(30)) { sb.AppendLine("   " + r); }
                sb.AppendLine();
            }
            if (recon.Count > 0)
            {
                sb.AppendLine("RECON");
                foreach (string r in recon.Distinct().Take(10)) { sb.AppendLine("   " + r); }
                sb.AppendLine();
            }
            Dictionary<int, List<int>> eq = x.Eq;
            // A GovBrand anchor lists Recorded instead of the catalogue one-for-one list.
            List<int> oneForOne = nsnMain ? x.Recorded : x.CatalogueOne;
            Dictionary<int, List<string>> several = x.CatalogueSeveral;
            Func<int, string> evidence = o =>
            {
                // Counts distinct non-negative sources over the equivalent's links and titles the
                // first sourced link, with its page; two sources with page 12 on the first read as
                // the plural text, the title and " p12".
                HashSet<int> srcs = new HashSet<int>(eq[o].Select(l => LSrc[l]).Where(s => s >= 0));
                int first = eq[o].Where(l => LSrc[l] >= 0).DefaultIfEmpty(-1).First();
                string title = first < 0 ? "" : SrcTitle[LSrc[first]];
                if (first >= 0 && LPage != null && LPage[first] != "") { title += " p" + LPage[first]; }
                return (Sources(Math.Max(1, srcs.Count)) + " " + title).TrimEnd();
            };
            if (oneForOne.Count > 0)
            {
                sb.AppendLine(L.T(nsnMain ? "dNsnRefs" : "dOneForOne") + "  (" + oneForOne.Count + ")");
                if (nsnMain) { note(L.T("dNsnNote")); }
                // At most 150 one-for-one rows and 80 several-mapping rows are shown.
                AppendDetailRows(sb, oneForOne.Take(150).Select(o =>
                {
                    List<string> also;
                    return new string[] { Brand[o], Number[o], (TrName(Name[o] ?? "") + "   " + evidence(o)).Trim()
                        + (nsnMain && x.RecordedAlso.TryGetValue(o, out also) ? "   " + L.T("dAlso") + " " + string.Join(", ", also.Take(6)) : "") };
                }));
                sb.AppendLine();
            }
            if (several.Count > 0)
            {
                sb.AppendLine(L.T("dSeveral") + "  (" + several.Count + ")");
                AppendDetailRows(sb, several.OrderBy(k => Brand[k.Key]).ThenBy(k => Number[k.Key]).Take(80)
                    .Select(kv => new string[] { Brand[kv.Key], Number[kv.Key], L.T("dAlso") + " " + string.Join(", ", kv.Value.Take(6)) + "   " + evidence(kv.Key) }));
                sb.AppendLine();
            }
            RelatedNumbers.AppendPack(sb, this, part, x, record == null ? null : new Action<RelatedNumbers.Result>(record.SetOtherNumbers));
            // Gov equivalents plus same-number GovBrand records other than main, each once.
            List<int> gov = x.Gov.Concat(same.Where(p => p != main && Brand[p] == GovBrand)).Distinct().ToList();
            if (gov.Count > 0)
            {
                sb.AppendLine(L.T("dNsn") + "  (" + gov.Count + ")");
                note(L.T("dNsnNote"));
                // Ordered by number of equivalence links, then ordinally by number.
                AppendDetailRows(sb, gov.OrderByDescending(g => eq.ContainsKey(g) ? eq[g].Count : 0).ThenBy(g => Number[g], StringComparer.Ordinal).Take(80)
                    .Select(o =>
                    {
                        List<string> also;
                        return new string[] { Number[o], (TrName(Name[o] ?? "") + "   " + (eq.ContainsKey(o) ? evidence(o) : "")).Trim()
                            + (x.GovAlso.TryGetValue(o, out also) ? "   " + L.F("dNsnAlso", string.Join(", ", also.Take(6))) : "") };
                    }));
                sb.AppendLine();
            }
            if (x.GovPeers.Count > 0)
            {
                sb.AppendLine(L.T("dNsnPeers") + "  (" + x.GovPeers.Count + ")");
                note(L.T("dNsnNote"));
                AppendDetailRows(sb, x.GovPeers.Take(80).Select(o => new string[] { Brand[o], Number[o], (TrName(Name[o] ?? "") + "   " + evidence(o)).Trim() }));
                sb.AppendLine();
            }
            if (x.ContainsBy.Count > 0)
            {
                HashSet<string> listed = new HashSet<string>();
                int count = 0;
                sb.AppendLine(L.T("dContains"));
                // The anchor's own kit rows first, then same-numbered records, then the rest.
                foreach (KeyValuePair<int, int> entry in x.ContainsBy.Select((c, i) => new { c, i })
                    .OrderBy(a => a.c.Key == main ? 0 : same.Contains(a.c.Key) ? 1 : 2).ThenBy(a => a.i).Select(a => a.c))
                {
                    // A kit part reached through several core records is listed once, up to 40
                    // lines.
                    string label = Label(entry.Value);
                    if (!listed.Add(label)) { continue; }
                    sb.AppendLine("   " + label + (entry.Key == main ? "" : "   " + L.F("dListedFor", Brand[entry.Key] + " " + Number[entry.Key])));
                    if (++count >= 40) { break; }
                }
                sb.AppendLine();
            }
            if (kits.Count > 0)
            {
                // Other parts of the same kits, listed when their names share a word with ours.
                Dictionary<int, List<string>> together = new Dictionary<int, List<string>>();
                // Gathers kit companions outside Core for every kit holding a core part,
                // remembering up to three kit numbers each.
                foreach (int kit in kits.Keys)
                {
                    foreach (int e in Links(kit))
                    {
                        int l = e / 2;
                        if (LRel[l] != 'K' || LA[l] != kit) { continue; }
                        int other = LB[l];
                        if (core.Contains(other)) { continue; }
                        if (!together.ContainsKey(other)) { together[other] = new List<string>(); }
                        if (together[other].Count < 3) { together[other].Add(Number[kit]); }
                    }
                }
                sb.AppendLine(L.T("dPartOf") + "  (" + kits.Count + ")");
                // Kits that list main itself come first, at most 15.
                foreach (int kit in kits.Keys.OrderBy(kk => kits[kk].Contains(main) ? 0 : 1).Take(15))
                {
                    sb.AppendLine("   " + Label(kit) + (kits[kit].Contains(main) ? "" : "   " + L.F("dKitLists",
                        string.Join(", ", kits[kit].Select(m => Brand[m] + " " + Number[m]).Distinct().Take(3).ToArray()))));
                }
                sb.AppendLine();
                HashSet<string> myWords = new HashSet<string>();
                foreach (int member in core)
                {
                    foreach (string w in (Name[member] ?? "").ToLowerInvariant().Split(new[] { ' ', ',', '-', '/', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Words of four or more characters, minus "assy", "assembly" and "kit",
                        // mark what the anchor part is.
                        if (w.Length >= 4 && w != "assy" && w != "assembly" && w != "kit") { myWords.Add(w); }
                    }
                }
                Func<int, int> overlap = o => (Name[o] ?? "").ToLowerInvariant()
                    .Split(new[] { ' ', ',', '-', '/', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
                    .Distinct().Count(w => myWords.Contains(w));
                // A companion is related when its name shares at least one of those words; at most
                // twelve are shown, most shared words first.
                Dictionary<int, List<string>> related = together.Where(k => overlap(k.Key) > 0).ToDictionary(k => k.Key, k => k.Value);
                if (related.Count > 0)
                {
                    sb.AppendLine(L.T("dTogether"));
                    AppendDetailRows(sb, related.OrderByDescending(k => overlap(k.Key)).ThenBy(k => Brand[k.Key] == "Cummins" ? 0 : 1).ThenBy(k => Number[k.Key]).Take(12)
                        .Select(kv => new string[] { Brand[kv.Key], Number[kv.Key], (TrName(Name[kv.Key] ?? "") + "   " + L.F("dKitRef", string.Join(", ", kv.Value))).Trim() }));
                    sb.AppendLine();
                }
            }
            Dictionary<string, HashSet<int>> engines = new Dictionary<string, HashSet<int>>();
            HashSet<int> sources = new HashSet<int>();
            foreach (int member in core)
            {
                for (int q = AppHead[member]; q != -1; q = AppNext[q])
                {
                    string eng = Eng[AEng[q]];
                    // An application's engine label carries its CPL, so the same engine under
                    // different CPLs gives separate lines.
                    if (ACpl[q] != "") { eng += "  (CPL " + ACpl[q] + ")"; }
                    // Sources are gathered before blank engine labels are skipped, so those rows
                    // still count toward the source list.
                    if (ASrc[q] >= 0) { sources.Add(ASrc[q]); }
                    if (eng.Trim() == "") { continue; }
                    if (!engines.ContainsKey(eng)) { engines[eng] = new HashSet<int>(); }
                    engines[eng].Add(ASrc[q]);
                }
            }
            if (engines.Count > 0)
            {
                sb.AppendLine(L.T("dEngines"));
                AppendDetailRows(sb, engines.OrderByDescending(k => k.Value.Count).ThenBy(k => k.Key).Take(30)
                    .Select(kv => new string[] { Sources(kv.Value.Count), kv.Key }));
                sb.AppendLine();
            }
            MachinesUsing(core, sb);
            foreach (int member in core)
            {
                foreach (int e in Links(member))
                {
                    // Link sources join the application sources for the combined list below.
                    if (LSrc[e / 2] >= 0) { sources.Add(LSrc[e / 2]); }
                }
            }
            if (sources.Count > 0)
            {
                sb.AppendLine(L.T("dSources") + "  (" + sources.Count + ")");
                // The twelve sources with the highest trust are shown.
                foreach (int src in sources.OrderByDescending(s => SrcTrust[s]).Take(12))
                {
                    sb.AppendLine("   " + SrcPublisher[src] + " - " + SrcTitle[src]);
                }
            }
            vaultDetails.Append(sb, this, part);
            return sb.ToString();
        }
        /// <summary>
        /// CPL rows by CPL string and bill-of-material parts by CPL, both filled from the
        /// catalogue.
        /// </summary>
        public Dictionary<string, List<CplRow>> Cpls = new Dictionary<string, List<CplRow>>();
        public Dictionary<string, List<int>> CplParts = new Dictionary<string, List<int>>();
        /// <summary>
        /// Phr and Wrd map an English phrase or word to its four translations; Rev and RevStem map
        /// normalised translations back to English.
        /// </summary>
        public Dictionary<string, string[]> Phr = new Dictionary<string, string[]>();
        public Dictionary<string, string[]> Wrd = new Dictionary<string, string[]>();
        public Dictionary<string, List<string>> Rev = new Dictionary<string, List<string>>();
        public Dictionary<string, List<string>> RevStem = new Dictionary<string, List<string>>();
        /// <summary>
        /// Synonym reverse maps, consulted before Rev and RevStem by Lookup.
        /// </summary>
        private Dictionary<string, List<string>> SynRev = new Dictionary<string, List<string>>(), SynRevStem = new Dictionary<string, List<string>>();
        private List<string> phrOrder = new List<string>(), wrdOrder = new List<string>();
        private List<KeyValuePair<string, string>> synList = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// One cache per language index, created on first use by TrName.
        /// </summary>
        private Dictionary<string, string>[] trCache = new Dictionary<string, string>[5];
        /// <summary>
        /// Function words of several languages; they stay out of single-word lookups, literal query
        /// text and loose word splits.
        /// </summary>
        private static readonly HashSet<string> QueryStop = new HashSet<string> {
            "a", "au", "aux", "de", "du", "des", "d", "l", "la", "le", "les", "pour", "en", "et", "un", "une",
            "el", "los", "las", "del", "para", "y", "con", "por",
            "fur", "und", "der", "die", "das", "den", "dem", "mit", "von", "zum", "zur",
            "the", "and", "for", "of", "with" };
        /// <summary>
        /// Words too common to narrow a search; EnHits and Options skip them when counting and
        /// building terms.
        /// </summary>
        private static readonly HashSet<string> IndexStop = new HashSet<string> {
            "and", "for", "the", "with", "of", "kit", "cummins", "genuine", "parts", "part", "assy", "assembly", "std", "set" };
        /// <summary>
        /// The first ending whose stem is found wins, so "s" is tried before "es".
        /// </summary>
        private static readonly string[] Endings = { "s", "es", "en", "n", "e", "x" };
        /// <summary>
        /// Case-insensitive, whole-token test for gas-engine markers in engine, model and rule
        /// text.
        /// </summary>
        private static readonly Regex GasEngine = new Regex(@"\b(G8\.3|GTA\d|GSL|GSK|C8\.3G|B5\.9G|B5\.9-\d+G|LPG|CNG|NATURAL GAS|GAS ENGINE)\b",
                                                            RegexOptions.IgnoreCase);
        public List<CplPartRow> CplPartEvidence = new List<CplPartRow>();
        public List<EsnRule> EsnRules = new List<EsnRule>();
        public Dictionary<string, List<EsnCatLine>> EsnCat = new Dictionary<string, List<EsnCatLine>>();
        public Dictionary<string, int[]> Family = new Dictionary<string, int[]>();
        public List<Machine> Machines = new List<Machine>();
        public Dictionary<int, List<int>> GroupMembers = new Dictionary<int, List<int>>();
        /// <summary>
        /// Engine data-plate entry; all keys are recomputed from the raw text on every access.
        /// </summary>
        public class Plate
        {
            // Plate numbers compare by their digits: 242-0411 = 2420411.
            public static string Digits(string s)
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in s ?? "") { if (char.IsDigit(c)) sb.Append(c); }
                return sb.ToString();
            }
            /// <summary>
            /// "0042-11" gives digits "004211" and key "4211".
            /// </summary>
            public string CplKey { get { return Digits(Cpl).TrimStart('0'); } }
            public string EsnKey { get { return Digits(Esn); } }
            /// <summary>
            /// Needs at least six digits that fit in a long; "12345" gives 0, which every caller
            /// treats as no ESN.
            /// </summary>
            public long EsnNum { get { long v; return EsnKey.Length >= 6 && long.TryParse(EsnKey, out v) ? v : 0; } }
            /// <summary>
            /// Empty when there is no CPL key, no usable ESN and only whitespace in So.
            /// </summary>
            public bool Empty { get { return CplKey == "" && EsnNum == 0 && So.Trim() == ""; } }
            public string Esn = "", Cpl = "", So = "";
        }
        public class CplRow
        {
            public string Cpl, Model, Family, App, Emi, Page;
            public int Hp, Rpm, MyFrom, MyTo, Src;
        }
        public class CplPartRow
        {
            public string Cpl, Role, Size, Page;
            public int Part;
            /// <summary>
            /// -1 until a numeric source column is read.
            /// </summary>
            public int Src = -1;
        }
        public class EsnRule
        {
            public string Family, Models, Plant, Role, Text, Page;
            /// <summary>
            /// A To of 0 marks an open-ended rule.
            /// </summary>
            public long From, To;
            public int Src;
            /// <summary>
            /// -1 means no part is named; MachineParts skips rules whose Applies is negative.
            /// </summary>
            public int Applies = -1, Replaces = -1;
        }
        public class EsnCatLine
        {
            public string Model, Cpl, So, Config, Option, Page;
            /// <summary>
            /// Part is -1 when the row's part column was not numeric.
            /// </summary>
            public int Part, Qty, Src;
        }
    }
}
