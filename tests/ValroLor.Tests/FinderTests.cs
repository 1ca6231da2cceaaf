/*
 * Exercises the parts finder's catalogue classes end to end: the text pack parsed by Data, the
 * DEUTZ and Volvo TSV catalogues, the shared catalogue that joins them, the downloader and its
 * packs, the per-user saved store, the trial pace and the MainForm finder window. Each test runs
 * against a fresh temporary folder that the constructor puts in place as the ImsStore override and
 * that Dispose removes, together with any plan lease a test granted. Bundles are built on disk by
 * Folder from header-plus-rows TSV text, imported, then read back through snapshots, coverage,
 * search or assessment. Window tests reach private MainForm members by reflection and pump the
 * message loop while background work finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    // Needs the Windows file-identity API (kernel32 GetFileInformationByHandle), which Mono does not have.

    // The parts finder and its catalogues, through the classes the finder and the Catalogues dialog call.
    public class FinderTests : IDisposable
    {
        // The Cummins pack as the catalogue stand-in serves it: its sectioned text (PARTS sorted by Norm).
        internal static readonly string PackText = new StreamReader(new GZipStream(new MemoryStream(StandIns.Pack("kk-cummins.pack")), CompressionMode.Decompress)).ReadToEnd();

        /// <summary>
        /// Per-test scratch folder; every bundle, export, stock file and saved store a test writes
        /// goes under it, so Dispose can remove them all with one recursive delete.
        /// </summary>
        readonly string dir = Lease.TempDir("finder");
        /// <summary>
        /// Captured before the constructor replaces the override, so Dispose can put back whatever
        /// value was there before this test.
        /// </summary>
        readonly string oldOverride = ImsStore.Override;

        /// <summary>
        /// The override is set before Lease.Grant runs, so anything Grant sets up already sees the
        /// temporary folder.
        /// </summary>
        public FinderTests() { ImsStore.Override = dir; Lease.Grant(); }

        public void Dispose()
        {
            // Several tests grant their own PlanLease to check refusals; revoking here keeps such
            // a grant from reaching the next test.
            PlanAccess.Revoke();
            // Restored before the delete, so nothing still pointing at the override targets a
            // folder that is being removed.
            ImsStore.Override = oldOverride;
            // A file still held open makes the recursive delete throw; the two exceptions are
            // swallowed so cleanup never fails a test that passed.
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Appends extra sections (a header line such as "#ESNR 1" or "#MACH 1" followed by its
        /// tab-separated rows) to the pack text and parses the whole string, so a test can add
        /// rules or machines without a second file.
        /// </summary>
        internal static Data Pack(string extra = "") { return Data.ReadCatalogue(new StringReader(PackText + extra)); }

        /// <summary>
        /// Writes one .tsv per name/text pair into root and returns root, so the result can be
        /// passed straight to ImportBundle or PartVariantCatalog.Create.
        /// </summary>
        static string Folder(string root, params string[] nameThenText)
        {
            // CreateDirectory does nothing if root already exists, so building two bundles under
            // one parent needs no check.
            Directory.CreateDirectory(root);
            // The arguments alternate file name and file text, so the loop steps by two; an odd
            // count would make the text lookup run past the end of the array and throw.
            for (int i = 0; i < nameThenText.Length; i += 2)
                File.WriteAllText(Path.Combine(root, nameThenText[i] + ".tsv"), nameThenText[i + 1], new UTF8Encoding(false));
            return root;
        }

        /// <summary>
        /// One source, dz1, marked distributable with a denominator of 5; the coverage test reads
        /// that 5 back, and the refusal tests derive the local-use and reference-only variants by
        /// replacing the rights word.
        /// </summary>
        const string DeutzSources = "id\ttitle\tpublisher\turl\trights\tevidence\tscope\tedition\tdenominator\tdenominator_evidence\n" +
            "dz1\tDEUTZ parts list\tDEUTZ AG\thttps://parts.example.test/deutz\tdistributable\tPublic list, licence on page 2\tTCD 2012\t2020\t5\tCounted index pages\n";

        // A DEUTZ TSV bundle as the Catalogues dialog imports it.
        internal static string DeutzBundle(string dir, string name)
        {
            // Two parts, the older one superseded by the newer through a replaced_by relation; the
            // newer one has a supplier equivalent, an unverified candidate and one application
            // covering serials 10000000 to 19999999, which the import counts (2, 3, 1) and the
            // fitment assessments in the shared catalogue test rely on.
            return Folder(Path.Combine(dir, name),
                "sources", DeutzSources,
                "parts", "number\tname\tcategory\tsource\tpage\tstatus\n" +
                    "04123456\tOil filter\tfilters\tdz1\t3\tsuperseded\n04123457\tOil filter\tfilters\tdz1\t3\tcurrent\n",
                "relations", "from_brand\tfrom_number\trelation\tto_brand\tto_number\tsource\tpage\tnote\n" +
                    "DEUTZ\t04123456\treplaced_by\tDEUTZ\t04123457\tdz1\t3\t\n" +
                    "DEUTZ\t04123457\tsupplier_equivalent\tMANN\tW 712/75\tdz1\t4\t\n" +
                    "DEUTZ\t04123457\tcandidate\tHENGST\tH14W\tdz1\t4\tunverified\n",
                "applications", "number\tfamily\tmodel\tserial_from\tserial_to\tsource\tpage\tnote\n" +
                    "04123457\t2012\tTCD 2012 L04\t10000000\t19999999\tdz1\t5\t\n");
        }

        /// <summary>
        /// Loads the DEUTZ catalogue from its default directory and imports the standard bundle, so
        /// tests that only need populated data start from the same two parts.
        /// </summary>
        DeutzCatalog Deutz()
        {
            var deutz = DeutzCatalog.Load(DeutzCatalog.DefaultDirectory);
            // False leaves the local-use choice off; the bundle's source is distributable, so the
            // import is accepted.
            deutz.ImportBundle(DeutzBundle(dir, "deutz-bundle"), false);
            return deutz;
        }

        VolvoCatalog Volvo()
        {
            // Loaded the same way as Deutz(), from the catalogue's own default directory.
            var volvo = VolvoCatalog.Load(VolvoCatalog.DefaultDirectory);
            // The source is local-use, so the import passes true for the local-use choice; without
            // it the import is refused, which the Volvo test checks through its own export. The
            // aliases table ties the boxed form to the bare number so that either one finds the
            // part.
            volvo.ImportBundle(Folder(Path.Combine(dir, "volvo-bundle"),
                "sources", "id\ttitle\tpublisher\turl\trights\tevidence\n" +
                    "vv1\tVolvo Penta parts list\tVolvo Penta\thttps://parts.example.test/volvo\tlocal-use\tDealer agreement 2024\n",
                "parts", "brand\tnumber\tname\tcategory\tsource\tpage\tstatus\n" +
                    "VOLVO PENTA\t21707134\tOil filter\tfilters\tvv1\t7\tcurrent\n",
                "applications", "brand\tnumber\tfamily\tmodel\tserial_from\tserial_to\tsource\tpage\n" +
                    "VOLVO PENTA\t21707134\tD13\tD13-MH\t\t\tvv1\t8\n",
                "aliases", "brand\tnumber\talias\tsource\tpage\tnote\n" +
                    "VOLVO PENTA\t21707134\tVOE21707134\tvv1\t7\tprinted on the box label\n"), true);
            return volvo;
        }

        // Number, prefixed number, word, translated word and CPL search of the Cummins pack.
        [Fact]
        public void CumminsPackIsSearchedByNumberWordsAndCpl()
        {
            // A fresh parse for each test, so no assertion depends on state left behind by
            // another.
            var d = Pack();
            // An exact number puts part index 1 first in the hits; the 50 caps how many hits are
            // returned.
            Assert.Equal(1, d.SearchNumber("3908120", 50)[0]);
            Assert.Contains(1, d.SearchNumber("C3908120", 50));
            // A prefix search returns several parts; Rank orders them by the full number the user
            // typed, so the exact match, part 2, comes before part 1.
            Assert.Equal(new[] { 2, 1 }, d.Rank(d.SearchNumber("390812", 50), "3908121"));
            string english;
            // The hits are sorted before comparing, because only the set of parts is asserted, not
            // their order.
            Assert.Equal(new[] { 1, 2, 5 }, d.WordSearch("fuel filter", 100, out english).OrderBy(p => p).ToArray());
            // The out parameter receives the English form the query was translated to, which is
            // then searched; the French word reaches every filter part, 1 to 5.
            var french = d.WordSearch("filtre", 100, out english);
            Assert.Contains("filter", english);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, french.OrderBy(p => p).ToArray());
            Assert.Equal(new List<int> { 0 }, d.PartsForCpl("1234"));
            // Latest follows the replacement chain forward from part 3 and ends at part 4, the
            // same link the inventory test follows.
            Assert.Equal(4, d.Latest(3));
            // Describe builds the text for the details pane; it carries the part's name and the
            // numbers of its equivalents.
            string detail = d.Describe(1);
            Assert.Contains("FF5052", detail);
            Assert.Contains("Fuel filter", detail);
        }

        // Machine → family parts ranked by engine model and source trust, then refined by the plate CPL.
        [Fact]
        public void MachinePartsAreRankedByEngineAndPlate()
        {
            var d = Pack();
            Machine m = d.Machines.Single();
            // Keyed by part index so each fit level can be checked on its own; passing null means
            // no plate data, so only the model and source trust decide the level.
            var fit = d.MachineParts(m, d.Family[m.Family], null).ToDictionary(r => r.Part, r => r.Fit);
            Assert.Equal(Data.FitVerified, fit[0]);   // exact model, trusted source
            Assert.Equal(Data.FitPossible, fit[1]);   // exact model, one untrusted source
            Assert.Equal(Data.FitVerify, fit[2]);     // another engine model of the family
            // With the plate's CPL, part 0, which is listed for CPL 1234, is raised to FitCpl and
            // its evidence names the CPL. Part 1 is listed only under another CPL and falls back
            // to FitVerify.
            var plate = d.MachineParts(m, d.Family[m.Family], new Data.Plate { Cpl = "1234" }).ToDictionary(r => r.Part);
            Assert.Equal(Data.FitCpl, plate[0].Fit);
            Assert.StartsWith("CPL 1234", plate[0].Evidence);
            Assert.Equal(Data.FitVerify, plate[1].Fit); // listed only for another CPL
            // The machine tab's part filter, by typed word or by translation.
            Assert.True(Data.Match(d.Name[1], new[] { "fuel" }, null));
            Assert.False(Data.Match(d.Name[0], new[] { "fuel" }, null));
            string english;
            Assert.True(Data.Match(d.Name[1], new[] { "filtre" }, d.TranslateQuery("filtre", out english)));
        }

        // An ESN rule whose applying part is blank marks no part as fitting the plate's ESN.
        [Fact]
        public void EsnRuleWithoutAPartMarksNoPart()
        {
            // Adds one ESN rule for M11 covering serials 10000000 to 20000000 with its part column
            // left blank.
            var d = Pack("#ESNR 1\nM11\t\t\t10000000\t20000000\t\t\t\tService bulletin\t0\t\n");
            Machine m = d.Machines.Single();
            // The plate's ESN lies inside the rule's range, yet part 0 keeps the FitVerified level
            // it has without a plate, because the rule names no part to apply to.
            var plate = d.MachineParts(m, d.Family[m.Family], new Data.Plate { Esn = "12345678" }).ToDictionary(r => r.Part);
            Assert.Equal(Data.FitVerified, plate[0].Fit);
        }

        // A make spelt two ways is one entry on the machine tab, and choosing it lists the models of both spellings.
        [Fact]
        public void MakeSpeltTwoWaysListsTheModelsOfBoth()
        {
            // The using block disposes the window once the check is done, pass or fail.
            using (var w = new Window("finder-makes"))
            {
                // The extra #MACH row adds a machine whose make is spelt differently from the one
                // already in the pack. The data is placed in the private pendingFinderData field
                // and published the way the form's loader would publish it, so no file needs to be
                // loaded.
                typeof(MainForm).GetField("pendingFinderData", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(w.Main, Pack("#MACH 1\nKOMATSU\tPC450\tExcavator\t2006\t2011\tverified\t\tCummins M11\tM11\tTier 3\tPC450\tM11|10.8|E\n"));
                w.Call("PublishFinderCatalogue");
                // Selecting the one combined make fills the model box from both spellings: two
                // models.
                w.Get<ComboBox>("makeBox").SelectedIndex = 0;
                Assert.Equal(2, w.Get<ComboBox>("modelBox").Items.Count);
            }
        }

        // A pasted list line finds its part; footers and unknown numbers find none.
        [Fact]
        public void PastedListLinesFindTheirParts()
        {
            var d = Pack();
            string q;
            // The number is taken from a tab-separated list row, and q returns the query that was
            // actually looked up.
            Assert.Equal(1, PartsListXref.LookupLine(d, "1\t3908120\tFuel filter\t2", true, out q));
            Assert.Equal("3908120", q);
            Assert.Equal(1, PartsListXref.LookupLine(d, "C3908120", false, out q));
            // A footer row gives -1 and an empty q, since no part number is taken from it.
            Assert.Equal(-1, PartsListXref.LookupLine(d, "Total\t12345678", true, out q));
            Assert.Equal("", q);
            // An unknown number also gives -1, but q still holds the number, so the caller can
            // show what was searched.
            Assert.Equal(-1, PartsListXref.LookupLine(d, "9999999\tUnknown part", false, out q));
            Assert.Equal("9999999", q);
        }

        // A stock CSV overlays quantities on the pack; spellings of one number are totalled.
        [Fact]
        public void StockFileTotalsQuantitiesPerNumber()
        {
            var d = Pack();
            string file = Path.Combine(dir, "stock.csv");
            // Semicolon-separated with a header. The hyphenated spelling folds into the same
            // number as the plain one (3 + 2 = 5); "1,5" is a decimal comma; the "XY" row is not
            // counted; the row with no quantity counts as one unit; and the row with no semicolon
            // splits at the comma, giving quantity 2.
            File.WriteAllText(file, "Part number;Qty\n3908120;3\n39-08120;2\nFF5052;1,5\nXY;4\n4089909\n3803361,2\n");
            // LoadStock returns the number of distinct part numbers taken in: 3908120, FF5052,
            // 4089909 and 3803361, so 4.
            Assert.Equal(4, d.LoadStock(file));
            Assert.Equal(5, d.Stock["3908120"]);
            Assert.Equal(2, d.Stock["FF5052"]);   // decimal comma 1.5, rounded to even
            Assert.Equal(1, d.Stock["4089909"]);  // no quantity: one unit
            Assert.Equal(2, d.Stock["3803361"]);
            // Part 1 is 3908120, whose total is 5; part 2 has no stock row, so its text is empty.
            Assert.Contains("5", d.StockText(1, null));
            Assert.Equal("", d.StockText(2, null));
        }

        // DEUTZ: import a bundle into a new generation, re-import adds nothing, coverage, export and re-import.
        [Fact]
        public void DeutzBundleImportsCoversAndExports()
        {
            var deutz = DeutzCatalog.Load(DeutzCatalog.DefaultDirectory);
            // A new import reports counts that match the bundle: 2 parts, 3 relations and 1
            // application.
            var report = deutz.ImportBundle(DeutzBundle(dir, "deutz-bundle"), false);
            Assert.Equal(2, report.AddedReferences);
            Assert.Equal(3, report.AddedRelations);
            Assert.Equal(1, report.AddedApplications);
            Assert.NotNull(report.Generation);
            // The new generation's name is what current.txt holds once the import ends.
            Assert.Equal(report.Generation, File.ReadAllText(Path.Combine(DeutzCatalog.DefaultDirectory, "current.txt")).Trim());
            // Importing the same bundle a second time adds no evidence and creates no generation,
            // so Generation is null.
            var again = deutz.ImportBundle(DeutzBundle(dir, "deutz-bundle"), false);
            Assert.Equal(0, again.AddedEvidence);
            Assert.Null(again.Generation);
            // Loaded with true; the import refused through this instance at the end of the test
            // shows that this load does not allow imports.
            var reloaded = DeutzCatalog.Load(DeutzCatalog.DefaultDirectory, true);
            Assert.Equal(2, reloaded.PartsCount);
            Assert.Equal(3, reloaded.ReadSnapshot().Relations.Count);
            var row = reloaded.GetCoverage().Rows.Single();
            // The coverage denominator comes from the source's denominator column, and the
            // references are the two imported parts.
            Assert.Equal(5, row.Denominator);
            Assert.Equal(2, row.References);
            string export = Path.Combine(dir, "deutz-export");
            reloaded.ExportBundle(export, true);
            // A second export to the same folder is refused, since the folder now exists.
            Assert.Throws<InvalidDataException>(() => reloaded.ExportBundle(export, true));
            // A catalogue in another directory takes the export back in whole, which shows the
            // export round-trips.
            var copy = DeutzCatalog.Load(Path.Combine(dir, "deutz-copy"));
            Assert.Equal(2, copy.ImportBundle(export, false).AddedReferences);
            Assert.Throws<UnauthorizedAccessException>(() => reloaded.ImportBundle(export, false));
        }

        // DEUTZ: bundles that break the provenance and number rules are refused whole.
        [Fact]
        public void DeutzBundleRulesRefuseBadData()
        {
            var deutz = DeutzCatalog.Load(DeutzCatalog.DefaultDirectory);
            string parts = "number\tname\tcategory\tsource\tpage\tstatus\n";
            // Builds a bundle with only sources and parts tables; each call gets its own folder
            // name, so no bundle overwrites another.
            Func<string, string, string, string> bundle = (name, sources, rows) =>
                Folder(Path.Combine(dir, name), "sources", sources, "parts", parts + rows);
            string local = DeutzSources.Replace("distributable", "local-use");
            // Local-use data needs the local-use choice; reference-only sources may not supply rows;
            // DEUTZ numbers keep all eight digits; a source id cannot come back with other metadata.
            Assert.Throws<InvalidDataException>(() => deutz.ImportBundle(bundle("b1", local, "04123456\tFilter\t\tdz1\t3\tcurrent\n"), false));
            // A reference-only source supplying part rows is refused.
            Assert.Throws<InvalidDataException>(() => deutz.ImportBundle(bundle("b2", DeutzSources.Replace("distributable", "reference-only"), "04123456\tFilter\t\tdz1\t3\tcurrent\n"), false));
            // Seven digits instead of eight are refused.
            Assert.Throws<InvalidDataException>(() => deutz.ImportBundle(bundle("b3", DeutzSources, "4123456\tFilter\t\tdz1\t3\tcurrent\n"), false));
            // The same local-use data with the choice set to true imports and makes a generation;
            // the rows after it build on this state.
            Assert.NotNull(deutz.ImportBundle(bundle("b4", local, "04123456\tFilter\t\tdz1\t3\tcurrent\n"), true).Generation);
            // dz1 arrives again with the distributable metadata, which differs from the stored
            // local-use record, so the bundle is refused even though its part is new.
            Assert.Throws<InvalidDataException>(() => deutz.ImportBundle(bundle("b5", DeutzSources, "04123457\tFilter\t\tdz1\t3\tcurrent\n"), false));
            // Export with true refuses a catalogue holding local-use rows, and the failed export
            // leaves no folder behind.
            Assert.Throws<InvalidDataException>(() => deutz.ExportBundle(Path.Combine(dir, "no-export"), true));
            Assert.False(Directory.Exists(Path.Combine(dir, "no-export")));
            // Only the one accepted part is stored: the refused bundles left nothing.
            Assert.Equal(1, DeutzCatalog.Load(DeutzCatalog.DefaultDirectory).PartsCount);
        }

        // Volvo: import with its alias table, coverage, and the local-use export rule.
        [Fact]
        public void VolvoBundleImportsWithAliases()
        {
            var volvo = Volvo();
            // Read back through a fresh load, so the checks see what was persisted, not the
            // importing instance's memory.
            var reloaded = VolvoCatalog.Load(VolvoCatalog.DefaultDirectory, true);
            Assert.Equal(1, reloaded.PartsCount);
            var snapshot = reloaded.ReadSnapshot();
            Assert.Equal("VOE21707134", snapshot.Aliases.Single().Alias);
            Assert.Equal("VOLVO PENTA", snapshot.Applications.Single().Brand);
            var coverage = reloaded.GetCoverage();
            Assert.Equal(1, coverage.TotalAliases);
            Assert.Equal(1, coverage.Rows.Single().References);
            // The data is local-use, so export with true is refused while export with false
            // succeeds and writes the alias table too.
            Assert.Throws<InvalidDataException>(() => reloaded.ExportBundle(Path.Combine(dir, "volvo-export"), true));
            reloaded.ExportBundle(Path.Combine(dir, "volvo-export"), false);
            Assert.True(File.Exists(Path.Combine(dir, "volvo-export", "aliases.tsv")));
            // The local-use export cannot be imported without the local-use choice.
            Assert.Throws<InvalidDataException>(() => volvo.ImportBundle(Path.Combine(dir, "volvo-export"), false));
        }

        // The shared catalogue joins the Cummins pack, DEUTZ and Volvo: search, replacement chain, fitment.
        [Fact]
        public void SharedCatalogueSearchesChainsAndAssesses()
        {
            // The shared catalogue is built from all three sources at once; any of them may be
            // null, as the candidate test's single-source catalogue shows.
            var shared = UnifiedPartAdapters.CreateCatalog(Pack(), Deutz(), Volvo());
            Assert.Equal("3908120", shared.Search("3908120", "Cummins", false, 10).Single().DisplayNumber);
            // A supplier number searched with an empty brand comes back under the supplier's own
            // brand, taken from the DEUTZ relation row.
            Assert.Equal("MANN", shared.Search("W 712/75", "", false, 10).Single().Brand);
            // The alias form found through the Volvo alias table returns the bare number as its
            // display number.
            Assert.Equal("21707134", shared.Search("VOE21707134", "VOLVO PENTA", true, 10).Single().DisplayNumber);
            // IdFor builds the shared catalogue's id from brand and number; the chain and the
            // assessments address parts by these ids.
            string old = BrandCatalogRules.IdFor("DEUTZ", "04123456"), current = BrandCatalogRules.IdFor("DEUTZ", "04123457");
            // One path from the superseded part: it follows replaced_by to the current part and
            // stops there, so its end reason is "terminal".
            var path = shared.ReplacementChains(old, 8, 64).Paths.Single();
            Assert.Equal("terminal", path.EndReason);
            Assert.Equal(new[] { "04123456", "04123457" }, path.Parts.Select(p => p.DisplayNumber).ToArray());
            var engine = new EngineIdentity { Brand = "DEUTZ", Family = "2012", Model = "TCD 2012 L04", Serial = "12345678" };
            // Serial 12345678 lies inside the recorded 10000000–19999999 range, so the fit is
            // documented.
            Assert.Equal("documented_match", shared.Assess(current, engine).Status);
            // 20000000 is just past the upper bound, so the same part is outside the recorded
            // scope.
            engine.Serial = "20000000";
            Assert.Equal("outside_recorded_scope", shared.Assess(current, engine).Status);
            // With no serial the range cannot be checked; the status drops to "possible" and the
            // result names serial as the missing field.
            engine.Serial = "";
            var missing = shared.Assess(current, engine);
            Assert.Equal("possible", missing.Status);
            Assert.Contains("serial", missing.MissingFields);
        }

        // The DEUTZ brand finder redirects a supplier number to its original and lists engine applications.
        [Fact]
        public void BrandFinderRedirectsToOriginalsAndListsApplications()
        {
            var session = BrandFinderSession.Create(Deutz(), null, "DEUTZ");
            // Searching the supplier number within the DEUTZ finder returns the DEUTZ original it
            // is equivalent to, not the supplier part.
            Assert.Equal("04123457", session.Search("W 712/75", "DEUTZ", "", false, 10).Single().DisplayNumber);
            Assert.Contains("2012", session.Families("DEUTZ"));
            // The family filter lists the one part with an application in family 2012; a family
            // with no applications gives an empty list.
            Assert.Equal("04123457", session.ApplicationParts("DEUTZ", "2012", "", false, 100).Single().DisplayNumber);
            Assert.Empty(session.ApplicationParts("DEUTZ", "912", "", false, 100));
        }

        // Manufacturer references offered for a DEUTZ original; candidate links only on request.
        [Fact]
        public void ManufacturerCandidatesHonourCandidateChoice()
        {
            var session = ManufacturerCandidateSession.Create(UnifiedPartAdapters.CreateCatalog(null, Deutz(), null));
            // Without candidates, the manufacturers are the original's brand followed by its
            // supplier-equivalent brand; with true, the brand reached only through the candidate
            // relation is added.
            Assert.Equal(new[] { "DEUTZ", "MANN" }, session.Manufacturers("DEUTZ", null, false).ToArray());
            Assert.Contains("HENGST", session.Manufacturers("DEUTZ", null, true));
            // A search restricted to the supplier's manufacturer still returns the original, whose
            // candidates are then listed.
            var original = session.Search("W 712/75", "DEUTZ", null, new[] { "MANN" }, false, 10).Single();
            Assert.Equal("04123457", original.DisplayNumber);
            // The supplier offer is not an original and carries a single supplier_equivalent
            // assertion.
            var offer = session.Candidates(original.Id, new[] { "MANN" }, false).Single();
            Assert.False(offer.IsOriginal);
            Assert.Equal("supplier_equivalent", offer.Assertions.Single().Kind);
            // The candidate link appears only when candidates are requested, and is then flagged
            // as a candidate.
            Assert.Empty(session.Candidates(original.Id, new[] { "HENGST" }, false));
            Assert.True(session.Candidates(original.Id, new[] { "HENGST" }, true).Single().Candidate);
        }

        // Related variants of a water pump from the variant bundle, scoped by engine.
        [Fact]
        public void VariantsCompareDocumentedAttributesWithinEngineScope()
        {
            // Four tables: one source, a mention of the second pump, a shaft attribute for each of
            // the two pumps (short against long), and one open research question about the
            // searched pump; all of them are scoped to M11 water pumps.
            string bundle = Folder(Path.Combine(dir, "part-variants"),
                "sources", "id\ttitle\tpublisher\turl\tfile\trights\trights_evidence\tverified\n" +
                    "s1\tPump sheet\tPump maker\thttps://pumps.example.test/sheet\t\tdistributable\tlicence\t2024-01-01\n",
                "mentions", "brand\tnumber\tname\tengine_brand\tengine_models\tcomponent\tsource_id\tpage\tsnippet\tstatus\n" +
                    "CUMMINS\t4972853\tWater pump\tCUMMINS\tM11\twater-pump\ts1\t2\tM11 pump\tdocumented\n",
                "attributes", "brand\tnumber\tengine_brand\tengine_models\tcomponent\tattribute\tvalue\tunit\tsource_id\tpage\tsnippet\tstatus\n" +
                    "CUMMINS\t3803361\tCUMMINS\tM11\twater-pump\tshaft_configuration\tshort\t\ts1\t3\tshort shaft\tdocumented\n" +
                    "CUMMINS\t4972853\tCUMMINS\tM11\twater-pump\tshaft_configuration\tlong\t\ts1\t3\tlong shaft\tdocumented\n",
                "research", "id\tengine_brand\tengine_models\tcomponent\tbrand\tnumber\tquestion\tstatus\tsource_url\tresult\tverified\n" +
                    "r1\tCUMMINS\tM11\twater-pump\tCUMMINS\t3803361\tWhich impeller?\topen\t\t\t\n");
            var variants = PartVariantCatalog.Create(Pack(), bundle);
            // The searched part comes first in Matches; the other pump is related by the attribute
            // that differs.
            var result = variants.Related("Cummins", "3803361", new EngineIdentity { Brand = "CUMMINS", Model = "M11" });
            Assert.Equal("searched_part", result.Matches[0].Relationship);
            var other = result.Matches.Single(x => x.Part.Number == "4972853");
            Assert.Equal("different_configuration", other.Relationship);
            Assert.Equal("different", other.Differences.Single(x => x.Key == "shaft_configuration").Status);
            Assert.Equal("r1", result.Research.Single().Id);
            // On an ISB engine the M11-scoped data does not apply, so no match is returned and a
            // scope warning is raised instead.
            var outside = variants.Related("Cummins", "3803361", new EngineIdentity { Brand = "CUMMINS", Model = "ISB" });
            Assert.Contains("variant_outside_scope", outside.Warnings);
            Assert.Empty(outside.Matches);
        }

        /// <summary>
        /// Compresses a byte array into a gzip member in memory.
        /// </summary>
        internal static byte[] Gzip(byte[] plain)
        {
            var memory = new MemoryStream();
            // The GZipStream is disposed before ToArray, so the compressed tail is flushed into
            // memory; MemoryStream.ToArray still works after the stream is closed.
            using (var gzip = new GZipStream(memory, CompressionMode.Compress)) gzip.Write(plain, 0, plain.Length);
            return memory.ToArray();
        }

        /// <summary>
        /// SHA-256 of the bytes, formatted by the same Hex helper the downloader uses, so checksums
        /// compare in the same form.
        /// </summary>
        static string Sha(byte[] bytes) { using (var sha = SHA256.Create()) return CatalogueDownload.Hex(sha.ComputeHash(bytes)); }

        // The verified-replacements pack the catalogue stand-in serves is checked, installed as the current
        // generation, and its claims load; a damaged or mislabelled copy is refused.
        [Fact]
        public void VerifiedReplacementPackInstallsOnlyWhenItChecks()
        {
            // The install root sits under the scratch folder, so Dispose cleans it up.
            string root = Path.Combine(dir, "data", "verified-replacements");
            // A downloaded pack as the downloader hands it over (Name holds the file here).
            Func<string, byte[], CataloguePack> write = (name, bytes) => { string f = Path.Combine(dir, name); File.WriteAllBytes(f, bytes); return new CataloguePack(f, bytes.Length, Sha(bytes)); };
            byte[] served = StandIns.Pack("kk-verified-replacements.pack");
            var pack = write("served.pack", served);
            // Claims that no longer match the pack's manifest, or a checksum of another file, are refused.
            var unzipped = new MemoryStream();
            // The served pack is decompressed so that one byte of its content can be changed.
            using (var gz = new GZipStream(new MemoryStream(served), CompressionMode.Decompress)) gz.CopyTo(unzipped);
            byte[] plain = unzipped.ToArray();
            // Putting a space at the second-to-last byte changes the content while the result
            // stays a well-formed gzip file with its own correct checksum, so it is refused only
            // because its claims no longer match the manifest.
            plain[plain.Length - 2] = (byte)' ';
            var bad = write("bad.pack", Gzip(plain));
            Assert.Throws<InvalidDataException>(() => VerifiedReplacementDelivery.InstallChecked(root, bad.Name, bad.Bytes, bad.Sha256, null));
            // The intact pack paired with the other file's checksum is refused as well.
            Assert.Throws<InvalidDataException>(() => VerifiedReplacementDelivery.InstallChecked(root, pack.Name, pack.Bytes, bad.Sha256, null));
            // Before any install, Current reports false even for the intact pack.
            Assert.False(VerifiedReplacementDelivery.Current(root, pack, null));
            // InstallChecked returns the generation it made current; the claims loaded afterwards
            // report the same one.
            string generation = VerifiedReplacementDelivery.InstallChecked(root, pack.Name, pack.Bytes, pack.Sha256, null);
            Assert.True(VerifiedReplacementDelivery.Current(root, pack, null));
            // After the install, Current holds only for the pack that was installed, not for the
            // altered copy.
            Assert.False(VerifiedReplacementDelivery.Current(root, bad, null));
            // The claims object is disposed at the end of the block.
            using (var claims = VerifiedReplacementClaims.Load(root))
            {
                Assert.Equal(generation, claims.Generation);
                Assert.Contains("11N6-90710", claims.Describe(BrandCatalogRules.IdFor("HYUNDAI", "11N6-90700")));
            }
        }

        // The finder's inventory check shows stock of the selected part and its one-for-one equivalents.
        [Fact]
        public void InventoryCheckFindsStockOfThePartAndItsEquivalents()
        {
            // A store rooted in the scratch folder, loaded before items are added.
            var ims = new ImsStore(dir);
            ims.Load();
            // The fourth amount is read back as the quantity: 4 here and 2 for the supplier item.
            ims.AddItem("Cummins", "3908120", "Fuel filter", "A1", 10m, 0m, 4m, 5m, "Supplier");
            ims.AddItem("Fleetguard", "FF5052", "Fuel filter", "A2", 9m, 0m, 2m, 4m, "Supplier");
            var d = Pack();
            // For part 1, ResolveLegacy returns the requested part's own stock row plus one row
            // for its supplier equivalent, tagged with that relation kind.
            var rows = FinderInventoryLookup.ResolveLegacy(ims, d, 1, false);
            var own = rows.Single(r => r.Requested);
            Assert.Equal(4m, own.Quantity);
            var equivalent = rows.Single(r => !r.Requested);
            Assert.Equal("FF5052", equivalent.Number);
            Assert.Equal(2m, equivalent.Quantity);
            Assert.Equal("supplier_equivalent", equivalent.RelationKind);
            // A replacement is followed forward only.
            Assert.Contains(FinderInventoryLookup.ResolveLegacy(ims, d, 3, false), r => r.Number == "4089909");
            Assert.Single(FinderInventoryLookup.ResolveLegacy(ims, d, 4, false));
            // Granting this plan lease makes the same lookup refuse with
            // UnauthorizedAccessException; Dispose revokes it.
            PlanAccess.Grant(new PlanLease(60, "business", "tiers-v2", "sub_test1", new[] { "parts" }, 15, 10, false, 7, Lease.Device, 3));
            Assert.Throws<UnauthorizedAccessException>(() => FinderInventoryLookup.ResolveLegacy(ims, d, 1, false));
        }

        // Recent searches (the newest 20, case-insensitive) and favourites in the per-user store.
        [Fact]
        public void SavedFinderKeepsTwentyRecentSearchesAndFavourites()
        {
            // The path depends on the workspace and the last flag: a trailing separator on the
            // workspace gives the same file, while the flag gives a different one.
            string file = FinderSavedStore.PathFor(dir, Path.Combine(dir, "ws"), "owner", false);
            Assert.Equal(file, FinderSavedStore.PathFor(dir, Path.Combine(dir, "ws") + Path.DirectorySeparatorChar, "owner", false));
            Assert.NotEqual(file, FinderSavedStore.PathFor(dir, Path.Combine(dir, "ws"), "owner", true));
            var store = new FinderSavedStore(file);
            // Reading an empty store returns no entries and does not create the file.
            Assert.Empty(store.Recent());
            Assert.False(File.Exists(file));
            // Twenty-five searches q0 to q24 overflow the 20-entry limit, so q0 to q4 are dropped.
            for (int i = 0; i < 25; i++) store.Remember("Cummins", "q" + i);
            // Q10 matches q10 without regard to case; it replaces that entry and becomes the
            // newest, leaving Q10 followed by q24 down to q5 without q10, which is 20 entries.
            store.Remember("Cummins", "Q10");
            // The one-letter query does not change the front of the list, so it is not kept as the
            // newest search.
            store.Remember("Cummins", "x");
            var recent = store.Recent();
            Assert.Equal(20, recent.Count);
            Assert.Equal("Q10", recent[0][1]);
            Assert.Equal("q24", recent[1][1]);
            Assert.DoesNotContain(recent, r => r[1] == "q4" || r[1] == "q10");
            var part = new SavedFinderPart { Catalogue = "Cummins", Brand = "Cummins", Number = "3908120", CatalogId = "" };
            store.SetFavourite(part, true);
            // Setting the same favourite twice keeps a single entry; clearing it removes that
            // entry.
            store.SetFavourite(part, true);
            Assert.Equal("3908120", store.Favourites().Single().Number);
            store.SetFavourite(part, false);
            Assert.Empty(store.Favourites());
            store.ClearRecent();
            Assert.Empty(store.Recent());
        }

        // The download manifest keeps the known packs in order and refuses any malformed entry whole.
        [Fact]
        public void DownloadManifestIsParsedStrictly()
        {
            // A well-formed lower-case 64-character hexadecimal digest; an upper-cased copy of it
            // is refused below.
            string sha = new string('a', 64);
            Func<string, string, string, string> entry = (name, bytes, hash) => "{\"name\":\"" + name + "\",\"bytes\":" + bytes + ",\"sha256\":\"" + hash + "\"}";
            Func<string[], List<CataloguePack>> parse = entries => CatalogueDownload.ParseManifest("{\"packs\":[" + string.Join(",", entries) + "]}");
            // The unknown pack name is skipped, and the known packs come back in the parser's own
            // order, the Cummins pack before the HS pack, whatever their order in the manifest.
            var packs = parse(new[] { entry("kk-hs.pack", "10", sha), entry("kk-future.pack", "5", sha), entry("kk-cummins.pack", "20", sha) });
            Assert.Equal(new[] { "kk-cummins.pack", "kk-hs.pack" }, packs.Select(p => p.Name).ToArray());
            Assert.Equal(20, packs[0].Bytes);
            // A duplicate name, an upper-case digest, an exponent in the byte count, a zero byte
            // count or the verified-replacements pack each makes the whole manifest parse to null.
            Assert.Null(parse(new[] { entry("kk-hs.pack", "10", sha), entry("kk-hs.pack", "10", sha) }));
            Assert.Null(parse(new[] { entry("kk-hs.pack", "10", sha.ToUpperInvariant()) }));
            Assert.Null(parse(new[] { entry("kk-hs.pack", "1e3", sha) }));
            Assert.Null(parse(new[] { entry("kk-hs.pack", "0", sha) }));
            Assert.Null(parse(new[] { entry("kk-verified-replacements.pack", "17", sha) }));
            // The same single valid entry followed by 4096 spaces inside the object also parses to
            // null.
            Assert.Null(CatalogueDownload.ParseManifest("{\"packs\":[" + entry("kk-hs.pack", "10", sha) + "]," + new string(' ', 4096) + "}"));
            Assert.Null(CatalogueDownload.ParseManifest("<packs/>"));
        }

        // The derived SQLite catalogue is built once, then reused while its sources are unchanged.
        [Fact]
        public void CatalogueCacheIsBuiltOnceAndReused()
        {
            // Imports the bundle first, so that the catalogue the build delegate loads has data.
            Deutz();
            string pack = Path.Combine(dir, "kk-cummins.pack");
            // The build delegate ignores its Data argument and builds a DEUTZ-only catalogue from
            // a fresh load.
            Func<Data, UnifiedPartCatalog> build = delegate { return UnifiedPartAdapters.CreateCatalog(null, DeutzCatalog.Load(DeutzCatalog.DefaultDirectory, true), null); };
            using (var manager = new CatalogueCacheManager())
            {
                var cached = manager.Get("deutz", null, pack, build);
                // A second Get with the same key and sources returns the same object, and
                // BuildCount shows the delegate ran only once.
                Assert.Same(cached, manager.Get("deutz", null, pack, build));
                Assert.Equal(1, manager.BuildCount);
                // The cached catalogue still resolves the supplier number to the original through
                // the cached brand finder session.
                Assert.Equal("04123457", new CachedBrandFinderSession(cached, "DEUTZ").Search("W 712/75", "DEUTZ", "", false, 10).Single().DisplayNumber);
            }
        }

        // Under a trial lease the catalogue offer downloads the trial vault pack and the HS pack; the finder's
        // reader unlocks the vault with this PC's own device key (the stand-in wraps the vault key for it), pages its
        // catalogue details and refuses a damaged pack; paid catalogues stay closed to the trial.
        [Fact]
        public void TrialVaultPackOpensUnderTheTrialLeaseAndPagesDetails()
        {
            // The key's subscription part matches the subscription id in the granted lease, and
            // the lease is bound to this device id, so the downloader and vault reader see a
            // matching lease.
            string device = LicenseDeviceIdentity.Id, key = "KK1.sub_kktrial" + new string('A', 24) + "." + new string('a', 64);
            PlanAccess.Grant(new PlanLease(60, "business", "tiers-v2", "sub_kktrial" + new string('A', 24), new[] { "parts" }, 15, 10, false, 7, device, 3));
            // The scope is taken under this lease; at the end of the test the same scope no longer
            // opens under another trial lease.
            string scope = TrialVault.Scope();
            try
            {
                var offer = new CatalogueDownloader(Path.Combine(dir, "data"), key, device, "tests") { SyncEntitled = true };
                // Installs everything offered to this lease; the HS pack file appears under the
                // data folder.
                offer.Install(offer.Offer(), null);
                Assert.True(File.Exists(Path.Combine(dir, "data", "kk-hs.pack")));
                // Each call builds a fresh downloader with no data folder and reopens the vault
                // from disk, so later calls see the changed file and the changed lease.
                Func<Data> open = () => new CatalogueDownloader(null, key, device, "tests").OpenVault("cummins", scope);
                Data d = open();
                // The vault holds six part numbers. The first description shows the details
                // heading and the first model, PC437, and ends with "… +7" for the seven entries
                // it holds back instead of listing PC438.
                Assert.Equal(6, d.Number.Length);
                string detail = d.Describe(1);
                Assert.Contains(TrialVaultDetails.Heading, detail);
                Assert.Contains("PC437", detail);
                Assert.DoesNotContain("PC438", detail);
                Assert.Contains("… +7", detail);
                var first = new StringBuilder();
                // Page writes one page into the builder and returns a cursor; passing that cursor
                // back yields the remainder, which holds PC444 and none of the first page.
                var next = d.vaultDetails.Page(first, d, 1, null);
                Assert.True(next.HasMore);
                var second = new StringBuilder();
                Assert.False(d.vaultDetails.Page(second, d, 1, next).HasMore);
                Assert.Contains("PC444", second.ToString());
                Assert.DoesNotContain("PC437", second.ToString());
                // A flipped byte in the downloaded vault is damage.
                string file = Directory.GetFiles(TrialVault.VaultFolder(scope), "cummins-*.kkv").Single();
                // Flipping one bit at offset 40 of the vault file makes the next open fail with
                // the DAMAGED code.
                byte[] bytes = File.ReadAllBytes(file); bytes[40] ^= 1; File.WriteAllBytes(file, bytes);
                Assert.Equal("DAMAGED", Assert.Throws<CatalogueFailure>(() => open()).Code);
                // The trial keeps paid catalogues closed; under another trial lease the scope no longer matches.
                Assert.Throws<UnauthorizedAccessException>(() => DeutzCatalog.Load(DeutzCatalog.DefaultDirectory));
                // The same subscription prefix with other trailing letters is a different trial,
                // and the vault's scope no longer opens under it.
                PlanAccess.Grant(new PlanLease(60, "business", "tiers-v2", "sub_kktrial" + new string('B', 24), new[] { "parts" }, 15, 10, false, 7, device, 3));
                Assert.Throws<UnauthorizedAccessException>(() => open());
            }
            finally { Directory.Delete(TrialVault.VaultFolder(scope), true); }
        }

        // The trial pace allows 120 distinct references a minute, then pauses five minutes, also after a restart.
        [Fact]
        public void TrialLookupPacePausesAfterTooManyReferences()
        {
            // The clock is a closure over this local, so moving the value moves the pace's notion
            // of now.
            DateTime now = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            string file = Path.Combine(dir, "pace", "trial.lock");
            // State is kept in the lock file, so a second instance on the same file sees the same
            // count and pause.
            var pace = new TrialLookupPace(file, () => now);
            // DistinctPerMinute different references all pass.
            for (int i = 0; i < TrialLookupPace.DistinctPerMinute; i++) Assert.True(pace.Allow("P" + i));
            // "p7" repeats P7 without regard to case and a blank reference is allowed too, so
            // neither adds to the count once the limit is reached.
            Assert.True(pace.Allow("p7"));
            Assert.True(pace.Allow(" "));
            // The next new reference is refused; from then on even an already-counted reference is
            // refused, because a pause has begun.
            Assert.False(pace.Allow("P120"));
            Assert.False(pace.Allow("P7"));
            // A new instance on the same file is also paused, as after a restart.
            Assert.False(new TrialLookupPace(file, () => now).Allow("Z1"));
            // Five minutes later the pause has ended for both the old instance and a new one.
            now = now.AddMinutes(5);
            Assert.True(pace.Allow("P121"));
            Assert.True(new TrialLookupPace(file, () => now).Allow("Z1"));
        }

        /// <summary>
        /// Reads a private MainForm instance field by name; an unknown name would make GetField
        /// return null and GetValue throw.
        /// </summary>
        static object Member(MainForm form, string name)
        {
            return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Waits in 20 ms steps, processing window messages each time, until done holds or the time
        /// runs out; it never throws on timeout, so the assertion that follows is what reports a
        /// failure.
        /// </summary>
        static void Pump(Func<bool> done, int milliseconds)
        {
            for (int waited = 0; waited < milliseconds && !done(); waited += 20) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        // The finder page is not the one in front (Mono cannot switch it: TabHold asks user32), so clicks are raised directly.
        static void Click(Control button)
        {
            // OnClick is protected on Control, so it is invoked by reflection; this raises the
            // button's Click handlers just as a user click would.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });
        }

        // The finder window: the pack is loaded behind the lease and the finder's own
        // handlers search it by part number, by machine and by pasted list.
        [Fact]
        public void FinderWindowSearchesPartsMachinesAndLists()
        {
            // The pack is written to disk because the MainForm constructor takes a file path and
            // loads it in the background.
            string file = Path.Combine(dir, "kk-cummins.pack");
            File.WriteAllBytes(file, StandIns.Pack("kk-cummins.pack"));
            using (var main = Lease.Track(new MainForm(file)))
            {
                main.Show();
                // Waits up to ten seconds for the loader to publish data or to report a failure.
                Pump(() => Member(main, "data") != null || (bool)Member(main, "catalogueLoadFailed"), 10000);
                // If no data arrived, the same parsed pack is placed in pendingFinderData and
                // published through PublishFinderCatalogue, the same step the loader's completion
                // takes.
                if (Member(main, "data") == null)
                {
                    // Data.Load stamps the pack with kernel32 (not on Mono): hand the loader's completion the same pack.
                    typeof(MainForm).GetField("pendingFinderData", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, Pack());
                    typeof(MainForm).GetMethod("PublishFinderCatalogue", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, null);
                }
                var box = (TextBox)Member(main, "partBox");
                var list = (ListView)Member(main, "partList");
                var details = (TextBox)Member(main, "details");
                Assert.True(box.Enabled);
                // Setting Text starts the search; the pump waits for the result list to fill, and
                // the second column holds the part number.
                box.Text = "3908121";
                Pump(() => list.Items.Count > 0, 3000);
                Assert.Equal("3908121", list.Items[0].SubItems[1].Text);
                Assert.Contains("Fuel filter head", details.Text);
                // The "cpl 1234" form searches by CPL and leaves a single row, the CPL's one part.
                box.Text = "cpl 1234";
                Pump(() => list.Items.Count == 1 && list.Items[0].SubItems[1].Text == "3803361", 3000);
                Assert.Equal("3803361", list.Items[0].SubItems[1].Text);
                // Machine search through the Machine tab: the engine list's choice ranks the family's parts; "All" lists every category.
                var loaded = (Data)Member(main, "data");
                // Passing the pack's machine to EngineSelected ranks the family's parts and builds
                // one category button per category; the first button's Tag -1 means All.
                typeof(MainForm).GetMethod("EngineSelected", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, new object[] { loaded.Machines[0] });
                var categories = ((Control)Member(main, "catPanel")).Controls.Cast<Control>().ToList();
                Assert.Equal(-1, categories[0].Tag);
                Click(categories[0]);
                var fitting = (ListView)Member(main, "machParts");
                Assert.Equal(new[] { "3803361", "3908120", "3908121" }, fitting.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToArray());
                // The button tagged with category 0 narrows the list to that category's one part.
                Click(categories.Single(c => (int)c.Tag == 0));
                Assert.Equal("3803361", fitting.Items.Cast<ListViewItem>().Single().SubItems[1].Text);
                // Pasted-list search through the List tab: a pasted list is looked up with the "Look up" button.
                ((TabControl)Member(main, "tabs")).SelectedIndex = 2;
                ((TextBox)Member(main, "listBox")).Text = "1\t3908121\tFuel filter head\t2\r\n9999999\tUnknown part";
                Click((Control)Member(main, "lookupBtn"));
                // After the lookup both buttons show their localized captions for saving to a
                // spreadsheet and for a quotation request.
                Assert.Equal(new[] { L.T("btnSaveXlsx"), L.T("btnRfq") }, new[] { ((Control)Member(main, "saveXlsBtn")).Text, ((Control)Member(main, "rfqBtn")).Text });
                var rows = (ListView)Member(main, "listView");
                Assert.Equal(2, rows.Items.Count);
                // The matched row carries the Cummins brand, while the unknown row has no column
                // with it.
                Assert.Contains(rows.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>(), c => c.Text == "Cummins");
                Assert.DoesNotContain(rows.Items[1].SubItems.Cast<ListViewItem.ListViewSubItem>(), c => c.Text == "Cummins");
                // With no "other" category code, the last button counts an uncategorised fitting part once.
                loaded.PCat[2] = -1;
                typeof(MainForm).GetMethod("EngineSelected", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, new object[] { loaded.Machines[0] });
                Assert.Equal("? (1)", ((Control)Member(main, "catPanel")).Controls.Cast<Control>().Last().Text);
                main.Close();
            }
        }
    }
}
