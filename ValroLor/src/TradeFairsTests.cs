/*
 * Runs an offline self-test suite for the fair-directory store, importers and update checker, and
 * writes a PASS/FAIL report to a file. RunStage holds a lock while it resets the shared static
 * report, the counters and a fresh scratch folder, then runs the test methods for the chosen
 * stage. Each test method runs inside Section, so an unexpected exception becomes one failed check
 * instead of ending the run. The test methods build synthetic editions, exhibitors and JSON or
 * delimited text with small helpers, pass them to FairStore, FairImporters and FairUpdates, and
 * record each expectation through Ok. The update tests swap the fetch hook for an in-memory
 * responder and put the previous hook back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    /// <summary>Self-contained offline tests: no directory is fetched from a network or reads an organiser file.</summary>
    public static class TradeFairsTests
    {
        /// <summary>
        /// Invariant culture keeps numbers and timestamp text the same whatever the machine's
        /// regional settings, so generated fixtures and report counts format the same way on every
        /// host.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Serializes whole runs. The report, the counters and root are static, so two concurrent
        /// RunStage calls would otherwise reset each other's counts and interleave their report
        /// lines.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Report text for the current run. It is replaced at the start of each RunStage and is
        /// only meaningful while Gate is held.
        /// </summary>
        static StringBuilder report;
        /// <summary>
        /// checks counts every Ok call and failures counts the false ones. Both feed the summary
        /// line and the guard that flags a stage that ran nothing.
        /// </summary>
        static int failures, checks;
        /// <summary>
        /// Scratch directory for this run. Folder builds per-section store paths beneath it, and
        /// the HTML and CSV tests write fixture files straight into it.
        /// </summary>
        static string root;

        /// <summary>
        /// Records one expectation: it always increments checks, counts a failure only when value
        /// is false, and appends a PASS or FAIL line carrying the message.
        /// </summary>
        static void Ok(bool value, string message)
        {
            checks++;
            if (!value) failures++;
            report.AppendLine((value ? "PASS " : "FAIL ") + message);
        }

        /// <summary>
        /// Returns true only when the action throws ArgumentException, InvalidOperationException or
        /// FormatException, including subclasses such as ArgumentNullException. An action that
        /// completes returns false, and any other exception type escapes to Section, where it is
        /// reported as unexpected.
        /// </summary>
        static bool Throws(Action action) { try { action(); return false; } catch (ArgumentException) { return true; } catch (InvalidOperationException) { return true; } catch (FormatException) { return true; } }
        /// <summary>
        /// Writes a blank line and the heading, then runs one test method. An exception escaping
        /// the method becomes a single failed check, so later sections still run, but the remaining
        /// checks of that method are skipped.
        /// </summary>
        static void Section(string title, Action action)
        {
            report.AppendLine("\r\n" + title);
            try { action(); } catch (Exception ex) { Ok(false, "Unexpected exception: " + ex); }
        }

        /// <summary>
        /// Shortcut that runs every stage.
        /// </summary>
        public static void Run(string outputFile) { RunStage("all", outputFile); }

        /// <summary>
        /// Runs the sections chosen by stage and writes the report to outputFile. Stage text is
        /// trimmed and lower-cased, and null means all. For example, " V1.1 " becomes "v1.1", which
        /// selects both importer sections.
        /// </summary>
        public static void RunStage(string stage, string outputFile)
        {
            lock (Gate)
            {
                // State is reset inside the lock, so each run starts with empty text and zero
                // counts no matter what an earlier run left.
                report = new StringBuilder();
                failures = checks = 0;
                // The folder name joins a UTC timestamp with a GUID, so runs started within the
                // same second still get distinct folders. It sits under the application base
                // directory, and nothing here deletes it.
                root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "fairtest-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", IC) + "-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(root);
                report.AppendLine("Synthetic offline fixtures only; no organizer directory or user's inventory was fetched or modified.");
                report.AppendLine("Scratch: " + root);
                string requested = (stage ?? "all").Trim().ToLowerInvariant();
                // Selection uses independent if statements, so one stage word can enable several
                // sections. For example, "1" runs both the core section and the HTML adapter
                // section, while "core" runs only the core section.
                if (requested == "all" || requested == "1" || requested == "v1" || requested == "core")
                    Section("Version 1: durable database, safe imports and search", Core);
                // The HTML adapter section has no alias of its own and runs only for "all", "1" or
                // "v1".
                if (requested == "all" || requested == "1" || requested == "v1")
                    Section("Version 1: official EIMA page adapter", EimaImporter);
                // This condition and the next one use identical aliases, so the two importer
                // sections always run together.
                if (requested == "all" || requested == "1.1" || requested == "v1.1" || requested == "importers")
                    Section("Version 1.1: five separate edition-aware directory adapters", Importers);
                if (requested == "all" || requested == "1.1" || requested == "v1.1" || requested == "importers")
                    Section("Version 1.1: local CSV and TSV exchange", DelimitedImporters);
                if (requested == "all" || requested == "1.2" || requested == "v1.2" || requested == "matching")
                    Section("Version 1.2: relationship evidence and supplier shortlist", Matching);
                // "changes" runs only the audit section, while "1.3" and "v1.3" also run the
                // update-gate section that follows.
                if (requested == "all" || requested == "1.3" || requested == "v1.3" || requested == "changes")
                    Section("Version 1.3: audit history and update safety", Audit);
                if (requested == "all" || requested == "1.3" || requested == "v1.3")
                    Section("Version 1.3: permission, integrity and discovery gates", Updates);
                // An unlisted name still produces a report, holding one failed check. This list
                // must stay in step with the conditions above, or a valid stage would also be
                // flagged as unknown.
                if (!new[] { "all", "1", "v1", "core", "1.1", "v1.1", "importers", "1.2", "v1.2", "matching", "1.3", "v1.3", "changes" }.Contains(requested))
                    Ok(false, "Unknown stage: " + requested);
                // Catches a stage that selects nothing yet would report success. An unknown stage
                // already has one check from the line above, so this only fires for a listed alias
                // that matches no section.
                if (checks == 0) Ok(false, "No checks ran for this stage.");
                // The summary is inserted at the very start of the report. For example, it reads
                // "2 FAIL — 40 checks" or "ALL PASS — 40 checks".
                report.Insert(0, (failures == 0 ? "ALL PASS" : failures.ToString(IC) + " FAIL") + " — " + checks.ToString(IC) + " checks\r\n");
                // A relative output path resolves against the process's current directory, not the
                // scratch folder. The file is written as UTF-8 without a byte-order mark, and an
                // existing file is overwritten.
                File.WriteAllText(Path.GetFullPath(outputFile), report.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Gives each section's FairStore its own subdirectory under the run's scratch folder, so
        /// sections never share a database.
        /// </summary>
        static string Folder(string name) { return Path.Combine(root, name); }
        /// <summary>
        /// Returns a UTC time five minutes in the past with a trailing Z. This keeps fixture
        /// verification times safely before the current time even with small clock differences.
        /// </summary>
        static string Stamp() { return DateTime.UtcNow.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm:ssZ", IC); }

        /// <summary>
        /// Builds an edition for the given year, with start and end dates a few days apart in the
        /// same month. Its permission status, evidence text and redistribution flag are all set so
        /// imports are expected to be allowed. Individual tests then change these fields to
        /// exercise the permission gates.
        /// </summary>
        static FairEdition Edition(string id, int year)
        {
            // The start and end dates are built as year-month-day text from the year argument, so
            // they always fall inside the edition's own year.
            return new FairEdition { Id = id, Fair = "SYNTHETIC TEST FAIR", Country = "Synthetic host country", City = "Synthetic city",
                Year = year, StartDate = year.ToString(IC) + "-11-01", EndDate = year.ToString(IC) + "-11-05", DirectoryUrl = "https://www.eima.it/en/", VerifiedUtc = Stamp(),
                PermissionStatus = "permitted", PermissionEvidence = "SYNTHETIC TEST ONLY: permission fixture, not an organizer licence.", RedistributionAllowed = true };
        }

        /// <summary>
        /// Builds one exhibitor under the given source ID with a fixed hall and stand, and with
        /// URLs derived from that source ID. It adds one claim with relation "possible" per brand
        /// name, and each claim's evidence URL is the profile URL. Two calls with the same source
        /// and arguments give distinct objects with equal content, which the duplicate and location
        /// tests depend on.
        /// </summary>
        static FairExhibitor Record(string source, string name, params string[] brands)
        {
            var e = new FairExhibitor { SourceId = source, Name = name, Country = "Synthetic supplier country", Website = "https://synthetic.example.test/",
                Categories = "Diesel engines; spare parts", ProfileUrl = "https://www.eima.it/en/999999/" + source, SourceUrl = "https://www.eima.it/en/999999/" + source,
                VerifiedUtc = Stamp(), Hall = "TEST-HALL", Stand = "TEST-STAND" };
            foreach (string brand in brands) e.Brands.Add(new FairBrandClaim { Brand = brand, Relation = "possible", EvidenceText = "SYNTHETIC TEST ONLY: directory mentions this brand.", EvidenceUrl = e.ProfileUrl, VerifiedUtc = Stamp() });
            return e;
        }

        /// <summary>
        /// Builds a query that matches any of the given brands. All other fields keep
        /// FairSearchQuery's defaults, and the tests override them one at a time.
        /// </summary>
        static FairSearchQuery Query(params string[] brands) { return new FairSearchQuery { Brands = brands.ToList() }; }

        static string Q(string text)
        {
            var s = new StringBuilder("\"");
            foreach (char c in text ?? "")
            {
                if (c == '"' || c == '\\') s.Append('\\').Append(c);
                else if (c < 32) s.Append("\\u").Append(((int)c).ToString("x4", IC));
                else s.Append(c);
            }
            return s.Append('"').ToString();
        }

        /// <summary>
        /// Emits the edition fields as JSON members without surrounding braces. Callers can
        /// therefore wrap them in an edition object or append further members such as data_url.
        /// </summary>
        static string Metadata(FairEdition e)
        {
            return "\"id\":" + Q(e.Id) + ",\"fair\":" + Q(e.Fair) + ",\"year\":" + e.Year.ToString(IC) + ",\"country\":" + Q(e.Country) +
                ",\"city\":" + Q(e.City) + ",\"start_date\":" + Q(e.StartDate) + ",\"end_date\":" + Q(e.EndDate) + ",\"directory_url\":" + Q(e.DirectoryUrl);
        }

        /// <summary>
        /// Builds a normalized JSON payload with one exhibitor named name, one possible brand
        /// claim, one location and "partial" completeness. The edition block comes from Metadata,
        /// so it matches the edition handed to the importer. Each call embeds the current time, so
        /// two calls can produce different text; the update tests therefore build a body once and
        /// hash that same string.
        /// </summary>
        static string Data(FairEdition edition, string name)
        {
            return "{\"schema_version\":1,\"edition\":{" + Metadata(edition) + "},\"completeness\":\"partial\",\"exhibitors\":[" +
                "{\"source_id\":\"SYNTHETIC-TEST-ONLY\",\"name\":" + Q(name) + ",\"country\":\"Synthetic country\",\"website\":\"https://synthetic.example.test/\",\"phone\":\"SYNTHETIC PHONE\",\"categories\":[\"Diesel engines\"],\"brands\":[" +
                "{\"brand\":\"DEUTZ\",\"relation\":\"possible\",\"evidence_url\":\"https://www.eima.it/en/999999/synthetic\",\"evidence_text\":\"SYNTHETIC TEST ONLY brand mention.\",\"verified_utc\":" + Q(Stamp()) + "}]," +
                "\"locations\":[{\"hall\":\"TEST-HALL\",\"stand\":\"TEST-STAND\",\"section\":\"TEST-SECTION\"}],\"profile_url\":\"https://www.eima.it/en/999999/synthetic\",\"source_url\":\"https://www.eima.it/en/999999/synthetic\",\"verified_utc\":" + Q(Stamp()) + ",\"attendance\":\"listed\"}]}";
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the UTF-8 bytes. BitConverter yields uppercase
        /// pairs separated by dashes, which are removed and lower-cased, giving 64 characters.
        /// </summary>
        static string Sha(string text)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Builds an update manifest with a single edition entry. A null checksum means the real
        /// hash of body, so tests pass another string to force a mismatch. count is declared
        /// independently of body, so a wrong value simulates a truncated payload. generatedUtc
        /// defaults to Stamp().
        /// </summary>
        static string Manifest(FairEdition edition, string body, int count, bool complete, string checksum, string dataUrl, string generatedUtc = null)
        {
            return "{\"schema_version\":1,\"generated_utc\":" + Q(generatedUtc ?? Stamp()) + ",\"editions\":[{" + Metadata(edition) + ",\"data_url\":" + Q(dataUrl) +
                ",\"sha256\":" + Q(checksum ?? Sha(body)) + ",\"format\":\"json\",\"complete\":" + (complete ? "true" : "false") + ",\"record_count\":" + count.ToString(IC) + ",\"coverage_evidence\":\"https://www.eima.it/en/SYNTHETIC-TEST-COVERAGE\"}]}";
        }

        /// <summary>
        /// Runs one store through permission gates, permitted imports, the file header, OR and AND
        /// brand search, location handling, batch rollback, edition validation, filters, settings
        /// and permission expiry, then reopens it read-only. The checks build on each other, so the
        /// total of five records asserted later depends on every earlier successful import: two,
        /// then a second location and a location-less row, then one past-year row.
        /// </summary>
        static void Core()
        {
            string dir = Folder("v1");
            var edition = Edition("synthetic-2035", 2035);
            var both = Record("both", "SYNTHETIC TEST dual-brand supplier", "Atlas Copco", "DEUTZ");
            var cummins = Record("one", "SYNTHETIC TEST Cummins supplier", "Cummins");
            using (var store = new FairStore(dir))
            {
                // A new folder must start with no records and no editions, which shows the store
                // seeds nothing by itself.
                Ok(store.CountRecords() == 0 && store.Editions().Count == 0, "New installation has zero fabricated exhibitors or permissions.");
                var unpermitted = Edition("no-permission-2035", 2035);
                unpermitted.PermissionStatus = "unverified"; unpermitted.PermissionEvidence = "";
                // The check requires both a throw and an unchanged record count, so a partial
                // write before the throw would still fail it.
                Ok(Throws(() => store.Import(unpermitted, new List<FairExhibitor> { both }, true)) && store.CountRecords() == 0, "Unpermitted commercial import is blocked before writing records.");
                // Status becomes permitted while the evidence text stays empty, so SaveEdition is
                // expected to refuse.
                unpermitted.PermissionStatus = "permitted";
                Ok(Throws(() => store.SaveEdition(unpermitted)), "A checkbox alone cannot grant permission without recorded evidence.");
                // The third argument marks the batch as the complete directory, which the next
                // check expects to show as "complete" completeness.
                var first = store.Import(edition, new List<FairExhibitor> { both, cummins }, true);
                Ok(first.Added == 2 && store.CountRecords() == 2 && store.Editions()[0].Completeness == "complete", "Permitted import persists two records and explicit complete coverage.");
                // Reads the first 16 bytes of the database file with ReadWrite sharing, because
                // the open store may still hold the file. SQLite files begin with this fixed text
                // ending in a zero byte.
                var header = new byte[16];
                using (var fs = new FileStream(store.DatabasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) fs.Read(header, 0, header.Length);
                Ok(Encoding.ASCII.GetString(header) == "SQLite format 3\0", "Unified offline store is an actual SQLite database.");
                // Only the dual-brand record carries either of these brands, so OR search returns
                // one hit.
                Ok(store.Search(Query("Atlas Copco", "DEUTZ")).Count == 1, "Multi-brand OR search finds the relevant dual-brand company.");
                // No record carries both of these brands, so AND search must return none.
                var all = Query("Atlas Copco", "Cummins"); all.AllBrands = true;
                Ok(store.Search(all).Count == 0, "Multi-brand AND requires every chosen brand on the same exhibitor record.");
                all = Query("Atlas Copco", "DEUTZ"); all.AllBrands = true;
                Ok(store.Search(all).Count == 1, "Multi-brand AND matches an explicitly evidenced two-brand record.");
                // Record() gives every claim the "possible" relation, so excluding possible
                // matches must leave nothing for this brand.
                var verifiedOnly = Query("DEUTZ"); verifiedOnly.IncludePossible = false;
                Ok(store.Search(verifiedOnly).Count == 0, "Mention-only relationships are excluded when possible matches are disabled.");
                // Takes the first hit directly. If the list were empty, the indexer would throw
                // and Section would report the rest of Core as one unexpected exception.
                var hit = store.Search(Query("DEUTZ"))[0];
                Ok(hit.Exhibitor.Hall == "TEST-HALL" && hit.Exhibitor.Stand == "TEST-STAND" && hit.Exhibitor.ProfileUrl.StartsWith("https://www.eima.it/", StringComparison.Ordinal), "Results preserve exact source hall, stand and official profile link.");
                // The batch lists the dual-brand record twice. Unchanged is expected to be 2, not
                // 3, and the total stays 2, so the repeated identical row counts once.
                Ok(store.Import(edition, new List<FairExhibitor> { both, cummins, both }, true).Unchanged == 2 && store.CountRecords() == 2, "Repeated imports and identical duplicate locations are idempotent.");
                // Same source ID and name as the dual-brand record but a different hall and stand.
                // The later count of two for that brand means each location is stored as its own
                // record with its own Id.
                var secondLocation = Record("both", both.Name, "Atlas Copco", "DEUTZ");
                secondLocation.Hall = "TEST-HALL-2"; secondLocation.Stand = "TEST-STAND-2";
                // Clears hall, stand and section to check that empty location fields come back as
                // empty strings rather than being filled in.
                var unknown = Record("unknown", "SYNTHETIC TEST no location yet", "DEUTZ");
                unknown.Hall = unknown.Stand = unknown.Section = "";
                store.Import(edition, new List<FairExhibitor> { both, cummins, secondLocation, unknown }, true);
                Ok(store.Search(Query("Atlas Copco")).Count == 2 && store.GetExhibitor(secondLocation.Id).Stand == "TEST-STAND-2", "Separate booth locations for the same exhibitor are preserved without guessed pairings.");
                Ok(store.GetExhibitor(unknown.Id).Hall == "" && store.GetExhibitor(unknown.Id).Stand == "", "Unknown hall and stand remain blank rather than being invented.");
                // The batch pairs a valid new record with one whose profile URL uses a script
                // scheme. The count must match the earlier snapshot, so the valid row must not be
                // committed either.
                var invalid = Record("invalid", "SYNTHETIC TEST invalid source", "DEUTZ"); invalid.ProfileUrl = "javascript:alert(1)";
                int countBeforeInvalid = store.CountRecords();
                Ok(Throws(() => store.Import(edition, new List<FairExhibitor> { Record("new", "SYNTHETIC TEST must roll back", "DEUTZ"), invalid }, true)) && store.CountRecords() == countBeforeInvalid, "Invalid source URL rolls back the complete batch.");
                // Sets a verification time one day ahead, written in round-trip "o" format rather
                // than the fixtures' Z format.
                invalid = Record("invalid", "SYNTHETIC TEST future verification", "DEUTZ"); invalid.VerifiedUtc = DateTime.UtcNow.AddDays(1).ToString("o", IC);
                Ok(Throws(() => store.Import(edition, new List<FairExhibitor> { invalid }, false)), "A future verification timestamp is rejected.");
                // The record's EditionId disagrees with the edition passed to Import.
                invalid = Record("invalid", "SYNTHETIC TEST wrong edition", "DEUTZ"); invalid.EditionId = "a-different-year";
                Ok(Throws(() => store.Import(edition, new List<FairExhibitor> { invalid }, false)), "Records cannot be silently moved between exhibition editions.");
                // Keeps the same edition ID but moves the year by one. An empty complete batch is
                // used, and the record count is re-checked so nothing is written.
                var changedYear = Edition(edition.Id, 2036);
                Ok(Throws(() => store.Import(changedYear, new List<FairExhibitor>(), true)) && store.CountRecords() == countBeforeInvalid, "Reusing an imported edition ID for a later year is rejected atomically.");
                // Puts two rows with the same source ID but different names in one batch. The
                // store is expected to refuse rather than keep either one.
                var contradictory = Record("both", "SYNTHETIC TEST contradictory name", "DEUTZ");
                Ok(Throws(() => store.Import(edition, new List<FairExhibitor> { both, contradictory }, false)), "Contradictory duplicate rows are rejected rather than choosing a guessed value.");
                // A past-year edition adds the fifth record, which the upcoming-only checks below
                // rely on.
                var historical = Edition("synthetic-2020", 2020);
                var oldRow = Record("historic", "SYNTHETIC TEST historical exhibitor", "DEUTZ");
                store.Import(historical, new List<FairExhibitor> { oldRow }, true);
                var allEditions = store.Search(Query("DEUTZ"));
                // The default query is expected to return only rows from the future-year edition.
                Ok(allEditions.All(item => item.Edition.Year == 2035), "Default upcoming search excludes confirmed historical attendance.");
                var upcomingQuery = Query("DEUTZ"); upcomingQuery.UpcomingOnly = false;
                Ok(store.Search(upcomingQuery).Any(item => item.Edition.Year == 2020), "Historical records remain searchable when upcoming-only is disabled.");
                // Country and category are partial substrings of the fixture values. The date
                // window falls inside the edition's days, so overlap is what matches. Three hits
                // are expected: the dual-brand row, its second location and the location-less row,
                // all in the future edition. The past-year row is excluded by upcoming-only.
                var filter = Query("DEUTZ"); filter.Country = "supplier country"; filter.Category = "spare parts"; filter.FromDate = "2035-11-03"; filter.ToDate = "2035-11-04";
                Ok(store.Search(filter).Count == 3, "Country, category and overlapping exhibition date filters combine correctly.");
                // Sets the end date before the start date.
                filter.ToDate = "2035-10-30";
                Ok(Throws(() => store.Search(filter)), "Reversed search dates are rejected.");
                // The text contains a quote and a comment marker. Zero hits and an unchanged total
                // of five show it is treated as literal search text.
                var injection = new FairSearchQuery { Text = "' OR 1=1 --" };
                Ok(store.Search(injection).Count == 0 && store.CountRecords() == 5, "SQL-like search text remains data and cannot broaden results.");
                // The key contains a quote and the value mixes CJK characters with an en dash, so
                // both must round-trip exactly.
                store.SetSetting("test' OR 1=1 --", "中文 – synthetic test");
                Ok(store.GetSetting("test' OR 1=1 --") == "中文 – synthetic test", "Unicode and quote characters survive parameterized SQLite writes.");
                Ok(store.GetSetting("missing", "fallback") == "fallback", "Missing optional configuration returns its explicit fallback.");
                // Sets the per-edition expiry setting to yesterday. The import must throw, and the
                // five stored records must remain.
                store.SetSetting("permissions.expires." + edition.Id, DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd", IC));
                Ok(Throws(() => store.Import(edition, new List<FairExhibitor>(), true)) && store.CountRecords() == 5, "Expired organizer permission blocks manual imports without deleting saved data.");
                // An unparseable expiry must also block, rather than being read as no expiry.
                store.SetSetting("permissions.expires." + edition.Id, "not-a-date");
                Ok(Throws(() => store.Import(edition, new List<FairExhibitor>(), true)), "An invalid permission expiry cannot silently grant commercial use.");
                // Resets the expiry to empty before this store is closed.
                store.SetSetting("permissions.expires." + edition.Id, "");
            }
            // The second constructor argument opens the same folder read-only, so data must
            // survive disposal and reopening.
            using (var reopened = new FairStore(dir, true))
            {
                Ok(reopened.CountRecords() == 5 && reopened.Search(Query("Atlas Copco")).Count == 2, "Offline reopen preserves source rows and brand matching without network access.");
                // Both the import and the settings write must throw in the read-only session.
                Ok(Throws(() => reopened.Import(edition, new List<FairExhibitor>(), true)) && Throws(() => reopened.SetSetting("test", "changed")), "Read-only session refuses imports and settings changes.");
            }
        }

        /// <summary>
        /// Feeds a small profile page in the fair's official HTML layout through the HTML adapter
        /// format. It checks location extraction, profile links, brand relation, year agreement,
        /// host restriction and multi-location pages. It then reads a saved file with and without a
        /// source-URL sidecar, and finally imports the parsed rows into a store.
        /// </summary>
        static void EimaImporter()
        {
            var edition = Edition("synthetic-eima-2026", 2026);
            // The edition's fair name and dates are set to agree with the header text of the page
            // below.
            edition.Fair = "EIMA International"; edition.StartDate = "2026-11-10"; edition.EndDate = "2026-11-14";
            // The page header states the city, the exhibition days and the year. The stand anchor
            // carries hall and stand in its query string, and the company heading contains a brand
            // word.
            string html = @"<!doctype html><html><head><title>SYNTHETIC TEST ONLY - EIMA International 2026</title></head><body><header><div class='payoff'>BOLOGNA<br>NOVEMBER 10-14, 2026</div></header><h1>SYNTHETIC TEST ONLY DEUTZ company</h1><div class='SEposizione'><a href='/en/mappa.php?padstand=TEST-HALL.TEST-STAND'><span class='pad-str'>Hall TEST-HALL</span> Stand TEST-STAND</a></div><section id='SEinfo'><div class='SEinfo'>SYNTHETIC TEST ADDRESS<br>Italy<br><a href='https://synthetic.example.test/'>Website</a></div><div class='SEinfo'>Tel: SYNTHETIC PHONE<br><a href='mailto:synthetic@example.test'>synthetic@example.test</a></div><div class='SEtipologia'><a>Diesel engines</a></div></section></body></html>";
            // The last argument is the page's source URL. The next checks expect it to become both
            // the profile URL and the source URL.
            var imported = FairImporters.ReadText(html, "eima-html", edition, "https://www.eima.it/en/999999/SYNTHETIC-TEST-ONLY");
            Ok(imported.Count == 1 && imported[0].Name.Contains("SYNTHETIC TEST ONLY"), "EIMA official-layout HTML imports a clearly synthetic company profile.");
            Ok(imported[0].Hall == "TEST-HALL" && imported[0].Stand == "TEST-STAND", "EIMA adapter preserves the exact single source hall/stand pair.");
            Ok(imported[0].ProfileUrl == "https://www.eima.it/en/999999/SYNTHETIC-TEST-ONLY" && imported[0].SourceUrl == "https://www.eima.it/en/999999/SYNTHETIC-TEST-ONLY", "EIMA results link directly to the original official profile.");
            // BrandKey is expected to normalize the claim's brand to its key. The brand appears
            // only inside the company name, so its relation must stay "possible" and never become
            // "authorized".
            Ok(imported[0].Brands.Any(b => FairStore.BrandKey(b.Brand) == "DEUTZ" && b.Relation == "possible") && imported[0].Brands.All(b => b.Relation != "authorized"), "A DEUTZ mention in the company name remains only a possible match.");
            // Uses the same page with an edition from a later year, so the year stated on the page
            // must not be overridden by the chosen edition.
            var wrong = Edition("synthetic-eima-2035", 2035); wrong.Fair = "EIMA International";
            Ok(Throws(() => FairImporters.ReadText(html, "eima-html", wrong, "https://www.eima.it/en/999999/SYNTHETIC-TEST-ONLY")), "A 2026 EIMA profile cannot be relabelled as confirmed future attendance.");
            // A source URL on an unrelated host is expected to be refused.
            Ok(Throws(() => FairImporters.ReadText(html, "eima-html", edition, "https://unrelated.example.test/profile")), "EIMA HTML adapter refuses an unofficial source host.");
            // Inserts a second stand anchor inside the same location block, just before the info
            // section, producing a page with two hall/stand pairs.
            string twoLocations = html.Replace("</div><section id='SEinfo'>", "<a href='/en/mappa.php?padstand=TEST-HALL-2.TEST-STAND-2'><span class='pad-str'>Hall TEST-HALL-2</span> Stand TEST-STAND-2</a></div><section id='SEinfo'>");
            var locations = FairImporters.ReadText(twoLocations, "eima-html", edition, "https://www.eima.it/en/999999/SYNTHETIC-TEST-ONLY");
            // Rows follow the order of the anchors in the page, and each row keeps its own hall
            // together with its own stand.
            Ok(locations.Count == 2 && locations[0].Hall == "TEST-HALL" && locations[0].Stand == "TEST-STAND" && locations[1].Hall == "TEST-HALL-2" && locations[1].Stand == "TEST-STAND-2", "Two exact EIMA profile locations produce two source pairs without mixing halls and stands.");
            // A page saved without any record of its source URL gives ReadFile nothing to link to,
            // so it must throw.
            string saved = Path.Combine(root, "SYNTHETIC-TEST-ONLY-eima-profile.html");
            File.WriteAllText(saved, html, new UTF8Encoding(false));
            Ok(Throws(() => FairImporters.ReadFile(saved, edition)), "A saved HTML filename alone cannot invent an official source URL.");
            // The sidecar is named by appending .source-url.txt to the saved file name and holds
            // the official profile URL.
            File.WriteAllText(saved + ".source-url.txt", "https://www.eima.it/en/999999/SYNTHETIC-TEST-ONLY", new UTF8Encoding(false));
            var sidecarImport = FairImporters.ReadFile(saved, edition);
            Ok(sidecarImport.Count == 1 && sidecarImport[0].ProfileUrl == "https://www.eima.it/en/999999/SYNTHETIC-TEST-ONLY" && sidecarImport[0].SourceUrl == "https://www.eima.it/en/999999/SYNTHETIC-TEST-ONLY" && sidecarImport[0].Hall == "TEST-HALL", "A saved EIMA page imports with its explicitly recorded official source URL sidecar.");
            // Imports with completeness false, so the edition is expected to read "partial".
            using (var store = new FairStore(Folder("eima")))
            {
                var result = store.Import(edition, imported, false);
                // Upcoming-only is turned off so the check does not depend on whether this edition
                // has already passed on the day the test runs.
                var q = Query("DEUTZ"); q.UpcomingOnly = false;
                Ok(result.Added == 1 && store.Search(q).Count == 1 && store.Editions()[0].Completeness == "partial", "EIMA adapter output is validated and searchable from SQLite with partial coverage shown.");
            }
        }

        /// <summary>
        /// Runs the shared normalized JSON payload through each fair-specific format name. It then
        /// tests the generic "json" format on multiple locations, future dates, incomplete records,
        /// nesting depth and escaped text. Finally it checks the built-in edition registry and
        /// directory status.
        /// </summary>
        static void Importers()
        {
            // These two arrays are read in parallel by index, so they must keep the same length
            // and order.
            string[] names = { "EIMA International", "BAUMA Munich", "AGRITECHNICA", "Automechanika Frankfurt", "INTERMAT Paris" };
            string[] formats = { "eima-json", "bauma-json", "expoplatform-json", "automechanika-json", "intermat-json" };
            for (int i = 0; i < names.Length; i++)
            {
                var edition = Edition("synthetic-adapter-" + i.ToString(IC) + "-2035", 2035); edition.Fair = names[i];
                string data = Data(edition, "SYNTHETIC TEST ONLY " + names[i]);
                // The source URL is a feed URL on an unrelated host. Profile and location data are
                // expected to come from the payload itself.
                var rows = FairImporters.ReadText(data, formats[i], edition, "https://licensed-feed.example.test/data.json");
                Ok(rows.Count == 1 && rows[0].EditionId == edition.Id && rows[0].Hall == "TEST-HALL" && rows[0].Stand == "TEST-STAND", names[i] + " normalized adapter preserves explicit edition and booth metadata.");
                // Adds a suffix to the edition ID and moves the year by one, so the payload's
                // edition block no longer matches.
                var future = Edition(edition.Id + "-new", 2036); future.Fair = names[i];
                Ok(Throws(() => FairImporters.ReadText(data, formats[i], future, "https://licensed-feed.example.test/data.json")), names[i] + " adapter rejects source/selected edition mismatch.");
                // The edition ID matches but the year differs and the exhibitor list is empty. The
                // mismatch must be caught even with no record to compare.
                string emptyWrongYear = "{\"schema_version\":1,\"edition\":{\"id\":" + Q(edition.Id) + ",\"year\":2036},\"exhibitors\":[]}";
                Ok(Throws(() => FairImporters.ReadText(emptyWrongYear, formats[i], edition, "https://licensed-feed.example.test/data.json")), names[i] + " validates edition identity even when a file contains zero exhibitors.");
            }
            var generic = Edition("synthetic-json-2035", 2035);
            string sample = Data(generic, "SYNTHETIC TEST ONLY multi-location");
            // Appends a second location object after the first inside the locations array, with an
            // empty section.
            string twoLocations = sample.Replace("\"section\":\"TEST-SECTION\"}", "\"section\":\"TEST-SECTION\"},{\"hall\":\"TEST-HALL-2\",\"stand\":\"TEST-STAND-2\",\"section\":\"\"}");
            var multiple = FairImporters.ReadText(twoLocations, "json", generic, "https://licensed-feed.example.test/data.json");
            Ok(multiple.Count == 2 && multiple[0].Hall == "TEST-HALL" && multiple[0].Stand == "TEST-STAND" && multiple[1].Hall == "TEST-HALL-2" && multiple[1].Stand == "TEST-STAND-2", "Explicit locations remain distinct; no cross-product hall/stand pairing is invented.");
            // Rewrites every verified_utc in the payload, both the claim's and the exhibitor's, to
            // a time decades ahead.
            string badDate = Regex.Replace(sample, "\"verified_utc\":\"[^\"]*\"", "\"verified_utc\":\"2099-01-01T00:00:00Z\"");
            Ok(Throws(() => FairImporters.ReadText(badDate, "json", generic, "https://licensed-feed.example.test/data.json")), "Normalized files reject future verification dates.");
            // The exhibitor has a name but no source ID, URLs or verification time.
            string malformed = "{\"schema_version\":1,\"edition\":{" + Metadata(generic) + "},\"exhibitors\":[{\"name\":\"SYNTHETIC incomplete record\"}]}";
            Ok(Throws(() => FairImporters.ReadText(malformed, "json", generic, "https://licensed-feed.example.test/data.json")), "Incomplete normalized records fail validation rather than creating unsourced companies.");
            // Drops the closing brace and appends a member holding 70 nested arrays, then closes
            // the object again. The check expects this depth to be refused.
            string excessiveNesting = sample.Substring(0, sample.Length - 1) + ",\"synthetic_depth_test\":" + new string('[', 70) + "0" + new string(']', 70) + "}";
            Ok(Throws(() => FairImporters.ReadText(excessiveNesting, "json", generic, "https://licensed-feed.example.test/data.json")), "An excessively nested JSON import is rejected before the recursive parser can exhaust its stack.");
            // The name holds a quote, a backslash and 100 braces plus 100 brackets. Q escapes the
            // quote and backslash, so the brackets sit inside a JSON string and must not count as
            // nesting.
            string escapedBrackets = "SYNTHETIC TEST escaped \" quote \\ path " + new string('{', 100) + new string(']', 100) + " end";
            var escaped = FairImporters.ReadText(Data(generic, escapedBrackets), "json", generic, "https://licensed-feed.example.test/data.json");
            // The name must also decode back to exactly the original text.
            Ok(escaped.Count == 1 && escaped[0].Name == escapedBrackets, "JSON nesting protection ignores braces inside correctly escaped quoted company text.");

            // Expects at least five default editions, every one unverified with empty evidence and
            // no redistribution, and all with distinct IDs.
            var defaults = FairSources.DefaultEditions();
            Ok(defaults.Count >= 5 && defaults.All(e => e.PermissionStatus == "unverified" && e.PermissionEvidence == "" && !e.RedistributionAllowed) && defaults.Select(e => e.Id).Distinct().Count() == defaults.Count, "Official default registry contains separate edition metadata and grants no reuse permissions.");
            // Two separate calls must return the same verification timestamps in the same order,
            // so these are fixed values rather than computed at call time.
            Ok(defaults.Select(e => e.VerifiedUtc).SequenceEqual(FairSources.DefaultEditions().Select(e => e.VerifiedUtc)), "Built-in source verification timestamps describe the recorded research rather than the current launch time.");
            // A past-year edition is expected to report "historical", and a future edition with
            // "partial" completeness is expected to report "published".
            var historical = Edition("synthetic-old-directory", 2020);
            var imported = Edition("synthetic-imported-directory", 2035); imported.Completeness = "partial";
            Ok(FairSources.DirectoryStatus(historical) == "historical" && FairSources.DirectoryStatus(imported) == "published", "Directory status respects actual exhibition dates and imported coverage.");
        }

        /// <summary>
        /// Wraps every value in quotes and doubles any embedded quote, then joins the values with
        /// the separator. Null becomes an empty quoted cell. For example, a"b becomes "a""b". No
        /// line terminator is added.
        /// </summary>
        static string DelimitedLine(IEnumerable<string> values, char separator)
        {
            return string.Join(separator.ToString(), values.Select(value => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"").ToArray());
        }

        /// <summary>
        /// Builds one header and one fully quoted data row, then checks CSV and TSV parsing and
        /// local file import. It also checks rejection of an edition mismatch, missing or duplicate
        /// columns, short or long rows, and an unterminated quote.
        /// </summary>
        static void DelimitedImporters()
        {
            var edition = Edition("synthetic-delimited-2035", 2035);
            // Header column order. The values below line up with it by index, so values[5] is
            // categories, values[9] is the profile URL and values[10] is the source URL.
            string[] columns = { "edition_id", "year", "source_id", "name", "country", "categories", "brands", "hall", "stand", "profile_url", "source_url", "verified_utc" };
            // The name combines a comma, doubled quotes and an embedded newline, each of which
            // survives only if quoting is honoured.
            string name = "SYNTHETIC TEST, \"Quoted\"\nDEUTZ company";
            // The brands cell separates two brands with a semicolon, and the check expects two
            // claims from it.
            string[] values = { edition.Id, "2035", "SYNTHETIC-DELIMITED-ONLY", name, "Synthetic country", "Engines,\nreplacement parts", "DEUTZ;Atlas Copco", "TEST-HALL", "TEST-STAND", "https://www.eima.it/en/999999/synthetic-delimited", "https://www.eima.it/en/999999/synthetic-delimited", Stamp() };
            string header = string.Join(",", columns);
            // The CSV uses CRLF line endings while the TSV below uses bare LF, so both endings are
            // exercised.
            string csv = header + "\r\n" + DelimitedLine(values, ',') + "\r\n";
            // The source URL argument is empty because delimited rows carry their own profile and
            // source URL columns.
            var parsed = FairImporters.ReadText(csv, "csv", edition, "");
            Ok(parsed.Count == 1 && parsed[0].Name == name && parsed[0].Categories == values[5], "Quoted CSV preserves embedded commas, newlines and doubled quotation marks in company data.");
            Ok(parsed[0].Brands.Count == 2 && parsed[0].Hall == "TEST-HALL" && parsed[0].Stand == "TEST-STAND" && parsed[0].SourceUrl == values[10], "CSV exchange retains multiple brand claims, exact location and explicit official provenance.");
            string path = Path.Combine(root, "SYNTHETIC-TEST-ONLY-exhibitors.csv");
            File.WriteAllText(path, csv, new UTF8Encoding(false));
            Ok(FairImporters.ReadFile(path, edition).Single().Name == name, "Local UTF-8 CSV file uses the same validated importer without a network request.");
            string tsv = string.Join("\t", columns) + "\n" + DelimitedLine(values, '\t') + "\n";
            var tabular = FairImporters.ReadText(tsv, "tsv", edition, "");
            Ok(tabular.Count == 1 && tabular[0].Name == name && tabular[0].ProfileUrl == values[9] && tabular[0].Stand == "TEST-STAND", "TSV supports quoted multiline text while preserving the source location and profile.");
            // Cloning leaves the original values intact for the later checks.
            string[] mismatched = (string[])values.Clone(); mismatched[0] = "synthetic-wrong-edition-2036"; mismatched[1] = "2036";
            Ok(Throws(() => FairImporters.ReadText(header + "\n" + DelimitedLine(mismatched, ','), "csv", edition, "")), "CSV row edition/year mismatch is rejected rather than relabelling attendance.");
            // This header lacks the source and profile columns.
            Ok(Throws(() => FairImporters.ReadText("edition_id,year,name,verified_utc\n", "csv", edition, "")), "CSV with a missing required source-profile column is rejected.");
            // Appends a second name column to the full header.
            Ok(Throws(() => FairImporters.ReadText(header + ",name\n", "csv", edition, "")), "Duplicate CSV header names are rejected rather than silently selecting a column.");
            // The data row holds only the first three values.
            Ok(Throws(() => FairImporters.ReadText(header + "\n" + DelimitedLine(values.Take(3), ','), "csv", edition, "")), "A short CSV data row cannot shift values into unrelated fields.");
            // The data row has one value more than the header.
            Ok(Throws(() => FairImporters.ReadText(header + "\n" + DelimitedLine(values.Concat(new[] { "SYNTHETIC EXTRA COLUMN" }), ','), "csv", edition, "")), "An over-wide CSV data row cannot silently discard unexpected source data.");
            // A quoted cell is opened and never closed before the end of input.
            Ok(Throws(() => FairImporters.ReadText(header + "\n\"SYNTHETIC unterminated quoted cell", "csv", edition, "")), "Truncated quoted CSV fails instead of importing a partially read exhibitor.");
        }

        /// <summary>
        /// Imports one batch of records whose claims differ in relation and evidence. It then
        /// checks exact brand matching, which relations survive without proper proof, how evidence
        /// hosts are judged, alias lookup, company separation and shortlist behaviour. Later
        /// single-record imports use completeness false, so earlier rows stay listed.
        /// </summary>
        static void Matching()
        {
            var edition = Edition("matching-2035", 2035);
            var possible = Record("possible", "SYNTHETIC TEST brand mention", "DEUTZ");
            var authorized = Record("authorized", "SYNTHETIC TEST verified dealer", "DEUTZ");
            // The evidence URL is on the brand's own domain and comes with explicit text, so the
            // authorized relation is expected to stay.
            authorized.Brands[0].Relation = "authorized"; authorized.Brands[0].EvidenceText = "SYNTHETIC TEST ONLY: explicit manufacturer-issued authorized distributor proof."; authorized.Brands[0].EvidenceUrl = "https://www.deutz.com/en/service/SYNTHETIC-TEST-ONLY/";
            var manufacturer = Record("manufacturer", "SYNTHETIC TEST manufacturer", "DEUTZ");
            manufacturer.Brands[0].Relation = "manufacturer"; manufacturer.Brands[0].EvidenceText = "SYNTHETIC TEST ONLY: explicit original manufacturer profile proof."; manufacturer.Brands[0].EvidenceUrl = "https://www.deutz.com/en/SYNTHETIC-TEST-ONLY/";
            var independent = Record("independent", "SYNTHETIC TEST independent supplier", "DEUTZ");
            // The evidence URL is on the supplier's own site, and the independent relation is
            // expected to survive that.
            independent.Brands[0].Relation = "independent"; independent.Brands[0].EvidenceText = "SYNTHETIC TEST ONLY: supplies independently compatible replacement parts."; independent.Brands[0].EvidenceUrl = independent.Website + "SYNTHETIC-TEST-ONLY/";
            var badProof = Record("badproof", "SYNTHETIC TEST unproven dealer", "DEUTZ");
            // Authorized claim with an empty evidence URL.
            badProof.Brands[0].Relation = "authorized"; badProof.Brands[0].EvidenceUrl = "";
            // The brand is a longer hyphenated name that starts with the searched brand.
            var deutzFahr = Record("deutzfahr", "SYNTHETIC TEST DEUTZ-FAHR business", "DEUTZ-FAHR");
            // Record with no brands; its name contains the three-letter alias only as part of
            // longer words.
            var similarOnly = Record("category", "SYNTHETIC TEST catalogue category business", new string[0]);
            // The claim uses the short alias form of the brand.
            var cat = Record("cat", "SYNTHETIC TEST Caterpillar supplier", "CAT");
            // Shares the authorized record's website and has a similar name, but its country
            // differs.
            var subsidiary = Record("subsidiary", "SYNTHETIC TEST verified dealer — Subsidiary", "DEUTZ");
            subsidiary.Website = authorized.Website; subsidiary.Country = "Different synthetic country";
            using (var store = new FairStore(Folder("matching")))
            {
                // Complete import of all nine records into a new edition.
                store.Import(edition, new List<FairExhibitor> { possible, authorized, manufacturer, independent, badProof, deutzFahr, similarOnly, cat, subsidiary }, true);
                var brand = store.Search(Query("DEUTZ"));
                // Six hits are expected: every record carrying the exact brand, which is all
                // except the hyphenated-brand, brandless and alias records.
                Ok(brand.Count == 6 && brand.All(r => r.Exhibitor.SourceId != "deutzfahr"), "DEUTZ exact brand matching does not absorb the separate DEUTZ-FAHR brand.");
                // The query text adds a suffix word to the brand, which is expected to resolve to
                // the same brand. With possible claims excluded, three remain: manufacturer,
                // authorized and independent.
                var verifiedOnly = Query("DEUTZ AG"); verifiedOnly.IncludePossible = false;
                var verified = store.Search(verifiedOnly);
                Ok(verified.Count == 3 && verified.SelectMany(r => r.Matches).All(c => c.Relation != "possible"), "Verified-only matching retains manufacturer, authorized and independent classifications.");
                // Reads the stored record back by Id, so the check sees the relation the store
                // kept, not the one submitted.
                Ok(store.GetExhibitor(badProof.Id).Brands[0].Relation == "possible", "An asserted authorized relationship without proof URL is downgraded.");
                // Manufacturer claim with an empty verification time.
                var missingDate = Record("missingdate", "SYNTHETIC TEST missing date", "DEUTZ"); missingDate.Brands[0].Relation = "manufacturer"; missingDate.Brands[0].VerifiedUtc = "";
                store.Import(edition, new List<FairExhibitor> { missingDate }, false);
                Ok(store.GetExhibitor(missingDate.Id).Brands[0].Relation == "possible", "Manufacturer classification without dated evidence is downgraded.");
                // Keeps the fair profile URL that Record() sets as evidence but clears the
                // evidence text.
                var homepageOnly = Record("missingtext", "SYNTHETIC TEST missing explicit proof", "DEUTZ"); homepageOnly.Brands[0].Relation = "authorized"; homepageOnly.Brands[0].EvidenceText = "";
                store.Import(edition, new List<FairExhibitor> { homepageOnly }, false);
                Ok(store.GetExhibitor(homepageOnly.Id).Brands[0].Relation == "possible", "A valid source URL by itself is insufficient for authorized status.");
                // The evidence URL is the supplier's own website, so the claim rests on the
                // supplier's own page.
                var spoofed = Record("wronghost", "SYNTHETIC TEST supplier claims authority", "DEUTZ");
                spoofed.Brands[0].Relation = "authorized"; spoofed.Brands[0].EvidenceUrl = spoofed.Website; spoofed.Brands[0].EvidenceText = "SYNTHETIC TEST ONLY authorized distributor claim on supplier-owned site.";
                store.Import(edition, new List<FairExhibitor> { spoofed }, false);
                Ok(store.GetExhibitor(spoofed.Id).Brands[0].Relation == "possible", "Supplier-owned assertions cannot establish brand authorization.");
                var wrongBrand = Record("wrongbrand", "SYNTHETIC TEST wrong brand proof", "DEUTZ");
                // The evidence host belongs to a different manufacturer.
                wrongBrand.Brands[0].Relation = "authorized"; wrongBrand.Brands[0].EvidenceUrl = "https://www.cummins.com/SYNTHETIC-TEST-ONLY/"; wrongBrand.Brands[0].EvidenceText = "SYNTHETIC TEST ONLY authorized distributor.";
                store.Import(edition, new List<FairExhibitor> { wrongBrand }, false);
                Ok(store.GetExhibitor(wrongBrand.Id).Brands[0].Relation == "possible", "Another manufacturer's official domain cannot prove DEUTZ authorization.");
                var homepageMention = Record("meremention", "SYNTHETIC TEST official homepage mention", "DEUTZ");
                // The evidence is the brand's root URL, paired with text that only mentions
                // selling parts.
                homepageMention.Brands[0].Relation = "authorized"; homepageMention.Brands[0].EvidenceUrl = "https://www.deutz.com/"; homepageMention.Brands[0].EvidenceText = "SYNTHETIC TEST ONLY sells DEUTZ parts.";
                store.Import(edition, new List<FairExhibitor> { homepageMention }, false);
                Ok(store.GetExhibitor(homepageMention.Id).Brands[0].Relation == "possible", "Brand homepage plus ordinary sales mention does not become authorization evidence.");
                var fakeHost = Record("fakehost", "SYNTHETIC TEST deceptive host", "DEUTZ");
                // The hostname begins with the brand's domain labels but belongs to another
                // registered domain.
                fakeHost.Brands[0].Relation = "authorized"; fakeHost.Brands[0].EvidenceUrl = "https://deutz.com.synthetic.example.test/"; fakeHost.Brands[0].EvidenceText = "SYNTHETIC TEST ONLY authorized dealer.";
                store.Import(edition, new List<FairExhibitor> { fakeHost }, false);
                Ok(store.GetExhibitor(fakeHost.Id).Brands[0].Relation == "possible", "A deceptive hostname containing a brand domain cannot prove authorization.");
                // Each query must find exactly the alias record and not the brandless record whose
                // name contains those letters.
                Ok(store.Search(Query("Caterpillar")).Count == 1 && store.Search(Query("CAT")).Count == 1, "Whole-value CAT alias resolves Caterpillar without matching catalogue/category words.");
                // Different CompanyId values show the two records are kept as separate companies.
                Ok(store.GetExhibitor(authorized.Id).CompanyId != store.GetExhibitor(subsidiary.Id).CompanyId, "Similar names and a shared website do not merge distinct subsidiaries in different countries.");
                // Called twice deliberately to test that shortlisting is idempotent.
                store.SetShortlist(authorized.Id, true); store.SetShortlist(authorized.Id, true);
                var shortlistQuery = Query("DEUTZ"); shortlistQuery.OnlyShortlist = true;
                Ok(store.Search(shortlistQuery).Count == 1 && store.Search(shortlistQuery)[0].Shortlisted, "Saving the same supplier twice yields one shortlist record.");
                // Reimporting the authorized record with completeness false must not reset its
                // shortlist flag.
                store.Import(edition, new List<FairExhibitor> { authorized }, false);
                Ok(store.Search(shortlistQuery).Count == 1, "Reimporting an existing exhibitor preserves its shortlist state.");
                store.SetShortlist(authorized.Id, false);
                // Unshortlisting must empty the shortlist view, and an unknown exhibitor ID must
                // throw.
                Ok(store.Search(shortlistQuery).Count == 0 && Throws(() => store.SetShortlist("does-not-exist", true)), "Removing shortlist entries works and missing exhibitor IDs are refused.");
            }
        }

        /// <summary>
        /// Follows one record through the change log: added, acknowledged, reverified without
        /// change, really updated, kept by an incomplete import, withdrawn by a complete one,
        /// returned, and then protected from a rejected batch. As the checks use them,
        /// Changes(true) gives unread events and Changes(false) the full history.
        /// </summary>
        static void Audit()
        {
            var edition = Edition("audit-2035", 2035);
            var row = Record("audit", "SYNTHETIC TEST change audit", "Atlas Copco");
            using (var store = new FairStore(Folder("audit")))
            {
                store.Import(edition, new List<FairExhibitor> { row }, true);
                // The first import must create exactly one unread event, of kind "added".
                Ok(store.Changes(true).Count == 1 && store.Changes(false)[0].Kind == "added", "First permitted record creates a dated new-exhibitor notification.");
                // Marking changes read must empty the unread list while keeping one event in the
                // history.
                store.MarkChangesRead();
                Ok(store.Changes(true).Count == 0 && store.Changes(false).Count == 1, "Acknowledging notifications preserves the audit history.");
                // Only the verification time changes on the same object, so the store's comparison
                // must ignore that field.
                row.VerifiedUtc = DateTime.UtcNow.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ssZ", IC);
                var unchangedReverify = store.Import(edition, new List<FairExhibitor> { row }, true);
                Ok(unchangedReverify.Unchanged == 1 && store.Changes(true).Count == 0, "A fresh verification date alone does not send a misleading change notification.");
                // Changing the phone is a real content change, so it must count as one update and
                // one unread event.
                row.Phone = "SYNTHETIC PHONE UPDATED";
                var updated = store.Import(edition, new List<FairExhibitor> { row }, true);
                Ok(updated.Updated == 1 && store.Changes(true).Count == 1, "Changed exhibitor details create exactly one update notification.");
                // Shortlisted before the withdrawal so the later return can show the flag survived
                // it.
                store.SetShortlist(row.Id, true);
                // An empty batch with completeness false must remove nothing.
                var incomplete = store.Import(edition, new List<FairExhibitor>(), false);
                Ok(incomplete.Removed == 0 && store.Search(Query("Atlas Copco")).Count == 1, "An incomplete directory import cannot silently withdraw unseen companies.");
                // The same empty batch with completeness true is expected to remove the one listed
                // row from current attendance.
                var complete = store.Import(edition, new List<FairExhibitor>(), true);
                Ok(complete.Removed == 1 && store.Search(Query("Atlas Copco")).Count == 0, "Missing rows are suppressed from current attendance after a complete directory import.");
                // The row is still counted and readable with attendance "withdrawn", and a
                // not_in_directory event records the reason.
                Ok(store.CountRecords() == 1 && store.GetExhibitor(row.Id).Attendance == "withdrawn" && store.Changes(false).Any(c => c.Kind == "not_in_directory"), "Missing-directory history remains in SQLite with a cautious change explanation.");
                // The reappearing row counts as one update, and the shortlist-only query must find
                // it again.
                var returned = store.Import(edition, new List<FairExhibitor> { row }, true);
                var q = Query("Atlas Copco"); q.OnlyShortlist = true;
                Ok(returned.Updated == 1 && store.Search(q).Count == 1, "A reappearing location restores searchable attendance and retained shortlist state.");
                int eventsBeforeInvalid = store.Changes(false).Count;
                // A file-scheme source URL must fail the whole batch. Event count and attendance
                // are compared with their state before the attempt.
                var invalid = Record("invalid", "SYNTHETIC TEST invalid batch", "DEUTZ"); invalid.SourceUrl = "file:///local/private";
                Ok(Throws(() => store.Import(edition, new List<FairExhibitor> { invalid }, true)) && store.Changes(false).Count == eventsBeforeInvalid && store.GetExhibitor(row.Id).Attendance == "listed", "A rejected update cannot change attendance or create notifications.");
            }
        }

        /// <summary>
        /// Drives FairUpdates.Check and Discover through FetchOverride, which answers only the feed
        /// and data URLs from the mutable manifest and body variables and throws for anything else;
        /// fetches counts every request. The first store passes the gates one at a time, then takes
        /// one good update followed by a series of bad manifests that must each keep the accepted
        /// data. The same folder is then reopened read-only, and a separate store checks replay of
        /// a complete snapshot. The finally block restores the saved hook even when a check throws.
        /// </summary>
        static void Updates()
        {
            // Saved so the static hook can be restored afterwards; otherwise the test lambda would
            // remain installed for later callers in the process.
            var originalFetch = FairUpdates.FetchOverride;
            int fetches = 0;
            // Fixed base time ten minutes in the past. stamp(n) adds n seconds, so manifests can
            // be made newer than, equal to or older than an accepted one.
            string body = ""; DateTime generation = DateTime.UtcNow.AddMinutes(-10);
            var edition = Edition("synthetic-update-2035", 2035);
            body = Data(edition, "SYNTHETIC TEST ONLY permitted update");
            // For example, stamp(6) is six seconds after the base, so a later manifest stamped
            // stamp(3) is older than one already accepted at stamp(6).
            Func<int, string> stamp = seconds => generation.AddSeconds(seconds).ToString("yyyy-MM-ddTHH:mm:ssZ", IC);
            // The manifest declares one record and completeness false, and carries the hash of
            // body.
            string manifest = Manifest(edition, body, 1, false, null, "https://updates.example.test/data.json", stamp(0));
            try
            {
                // The lambda reads manifest and body when it is called, not when it is created, so
                // reassigning them below changes what the next Check sees.
                FairUpdates.FetchOverride = url => { fetches++;
                    if (url == "https://updates.example.test/feed.json") return manifest;
                    if (url == "https://updates.example.test/data.json") return body;
                    throw new InvalidOperationException("Synthetic test refused unexpected URL: " + url);
                };
                using (var store = new FairStore(Folder("updates")))
                {
                    // Fresh store with updates.enabled unset, so zero requests are expected.
                    FairUpdates.Check(store);
                    Ok(fetches == 0, "Updates are disabled by default and make no network request.");
                    store.SetSetting("updates.enabled", "true");
                    FairUpdates.Check(store);
                    Ok(fetches == 0, "No configured licensed feed causes no network request.");
                    store.SetSetting("updates.url", "https://updates.example.test/feed.json");
                    // The feed URL is now set, but no edition has been saved yet.
                    FairUpdates.Check(store);
                    Ok(fetches == 0, "A feed URL alone cannot bypass the per-edition permission gate.");
                    // The permitted edition is saved without the per-edition updates.allowed
                    // opt-in.
                    store.SaveEdition(edition);
                    FairUpdates.Check(store);
                    Ok(fetches == 0, "Local commercial-use permission does not opt an edition into automatic downloads.");
                    // The opt-in is granted, but the expiry is set to yesterday.
                    store.SetSetting("updates.allowed." + edition.Id, "true");
                    store.SetSetting("permissions.expires." + edition.Id, DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd", IC));
                    FairUpdates.Check(store);
                    Ok(fetches == 0, "Expired organizer permission blocks automatic downloads.");
                    // Clearing the expiry opens every gate, so the next Check should make exactly
                    // two requests: the manifest and then the data.
                    store.SetSetting("permissions.expires." + edition.Id, "");
                    string result = FairUpdates.Check(store);
                    Ok(fetches == 2 && store.CountRecords() == 1 && store.Search(Query("DEUTZ")).Count == 1, "Permitted update validates a manifest and its exact JSON data through the real importer.");
                    Ok(store.GetSetting("updates.last_success").Length > 0 && !result.Contains("Last good offline data kept"), "Successful update records its status without reporting a fallback.");
                    // The accepted generation time and body hash are stored per edition under
                    // updates.accepted.<id> and updates.sha256.<id>.
                    Ok(store.GetSetting("updates.accepted." + edition.Id).Length > 0 && store.GetSetting("updates.sha256." + edition.Id) == Sha(body), "Accepted edition snapshot records its generation time and exact integrity hash.");
                    // Baseline for showing that failing updates add no change events.
                    int eventsBeforeBad = store.Changes(false).Count;
                    // Replaces the declared checksum with a fixed 64-character string in place of
                    // Sha(body), while moving the generation time forward.
                    manifest = Manifest(edition, body, 1, false, new string('0', 64), "https://updates.example.test/data.json", stamp(1));
                    result = FairUpdates.Check(store);
                    Ok(store.CountRecords() == 1 && store.Changes(false).Count == eventsBeforeBad && result.Contains("checksum"), "Checksum failure retains the last good offline records and creates no changes.");
                    // Declares 99 records while the body holds one.
                    manifest = Manifest(edition, body, 99, false, null, "https://updates.example.test/data.json", stamp(2));
                    result = FairUpdates.Check(store);
                    Ok(store.CountRecords() == 1 && store.Changes(false).Count == eventsBeforeBad && result.Contains("record count"), "A truncated or wrong-count payload cannot replace existing source data.");
                    // Same edition ID with the year moved by one. Exactly one request is expected,
                    // so the manifest is rejected before the data is fetched.
                    var relabelled = Edition(edition.Id, 2036);
                    manifest = Manifest(relabelled, body, 1, false, null, "https://updates.example.test/data.json", stamp(3));
                    int fetchesBeforeMismatch = fetches;
                    result = FairUpdates.Check(store);
                    Ok(fetches == fetchesBeforeMismatch + 1 && store.Search(Query("DEUTZ"))[0].Edition.Year == 2035 && result.Contains("metadata differs"), "A feed cannot relabel historical source rows as a different future edition.");
                    // The data URL sits on a host other than the feed's host, and again only the
                    // manifest request is expected.
                    manifest = Manifest(edition, body, 1, false, null, "https://unapproved.example.test/data.json", stamp(4));
                    fetchesBeforeMismatch = fetches;
                    result = FairUpdates.Check(store);
                    Ok(fetches == fetchesBeforeMismatch + 1 && result.Contains("approved feed host") && store.Changes(false).Count == eventsBeforeBad, "An unapproved data host is refused before its payload is fetched.");
                    // The body is not valid JSON, but the manifest hashes it, so the checksum
                    // itself matches.
                    body = "{ malformed JSON }";
                    manifest = Manifest(edition, body, 1, false, null, "https://updates.example.test/data.json", stamp(5));
                    result = FairUpdates.Check(store);
                    Ok(store.CountRecords() == 1 && store.Changes(false).Count == eventsBeforeBad && result.Contains("offline data kept"), "Malformed but correctly hashed data fails safely without replacing the offline directory.");
                    // A valid changed body at stamp(6) is accepted and becomes the newest
                    // snapshot. Later checks compare against its generation time and hash.
                    body = Data(edition, "SYNTHETIC TEST ONLY changed update");
                    manifest = Manifest(edition, body, 1, false, null, "https://updates.example.test/data.json", stamp(6));
                    FairUpdates.Check(store);
                    Ok(store.Search(Query("DEUTZ"))[0].Exhibitor.Name.Contains("changed update") && store.Changes(false).Count == eventsBeforeBad + 1, "A valid changed update produces one notification and refreshes the exact source location.");
                    // Captures the accepted snapshot so the following rejection checks can confirm
                    // it stays unchanged.
                    string acceptedAt = store.GetSetting("updates.accepted." + edition.Id), acceptedHash = store.GetSetting("updates.sha256." + edition.Id);
                    int eventsBeforeSame = store.Changes(false).Count;
                    // editions is an object instead of an array.
                    manifest = "{\"schema_version\":1,\"generated_utc\":" + Q(stamp(7)) + ",\"editions\":{\"not_an_array\":true}}";
                    int fetchesBeforeShape = fetches;
                    result = FairUpdates.Check(store);
                    Ok(fetches == fetchesBeforeShape + 1 && result.Contains("editions array") && store.Changes(false).Count == eventsBeforeSame, "Malformed manifest editions objects are rejected before any data download.");
                    // The editions array holds a null entry.
                    manifest = "{\"schema_version\":1,\"generated_utc\":" + Q(stamp(7)) + ",\"editions\":[null]}";
                    int fetchesBeforeEntry = fetches;
                    result = FairUpdates.Check(store);
                    Ok(fetches == fetchesBeforeEntry + 1 && result.Contains("must be an object") && store.Changes(false).Count == eventsBeforeSame, "A manifest array cannot hide non-object edition entries.");
                    // An extra member holds 70 nested arrays. The manifest must be refused, with
                    // record count, events and the accepted hash all unchanged.
                    manifest = "{\"schema_version\":1,\"generated_utc\":" + Q(stamp(7)) + ",\"editions\":[],\"synthetic_depth_test\":" + new string('[', 70) + "0" + new string(']', 70) + "}";
                    int fetchesBeforeManifestDepth = fetches;
                    result = FairUpdates.Check(store);
                    Ok(fetches == fetchesBeforeManifestDepth + 1 && result.Contains("deeply nested") && store.CountRecords() == 1 && store.Changes(false).Count == eventsBeforeSame && store.GetSetting("updates.sha256." + edition.Id) == acceptedHash, "An excessively nested manifest fails safely while the last good records and accepted snapshot remain intact.");
                    // Same ID and year, but a different directory URL.
                    var relabelledDirectory = Edition(edition.Id, edition.Year);
                    relabelledDirectory.DirectoryUrl = "https://unapproved.example.test/relabelled-directory";
                    manifest = Manifest(relabelledDirectory, body, 1, false, null, "https://updates.example.test/data.json", stamp(8));
                    int fetchesBeforeDirectory = fetches;
                    result = FairUpdates.Check(store);
                    Ok(fetches == fetchesBeforeDirectory + 1 && result.Contains("metadata differs") && store.Editions().Single(e => e.Id == edition.Id).DirectoryUrl == edition.DirectoryUrl, "An update cannot switch an already permitted edition to a different official directory URL.");
                    // A different body stamped stamp(3), which is earlier than the accepted
                    // stamp(6).
                    string olderBody = Data(edition, "SYNTHETIC TEST ONLY old snapshot must not restore");
                    manifest = Manifest(edition, olderBody, 1, false, null, "https://updates.example.test/data.json", stamp(3));
                    fetchesBeforeDirectory = fetches;
                    result = FairUpdates.Check(store);
                    Ok(fetches == fetchesBeforeDirectory + 1 && result.Contains("older or conflicting") && store.Changes(false).Count == eventsBeforeSame && store.Search(Query("DEUTZ"))[0].Exhibitor.Name.Contains("changed update"), "An older source snapshot cannot roll back newer offline exhibitor records.");
                    // The body of that older snapshot stamped exactly stamp(6). An equal time with
                    // a different hash is expected to be refused as conflicting.
                    manifest = Manifest(edition, olderBody, 1, false, null, "https://updates.example.test/data.json", stamp(6));
                    fetchesBeforeDirectory = fetches;
                    result = FairUpdates.Check(store);
                    Ok(fetches == fetchesBeforeDirectory + 1 && result.Contains("older or conflicting") && store.GetSetting("updates.accepted." + edition.Id) == acceptedAt && store.GetSetting("updates.sha256." + edition.Id) == acceptedHash, "The same generation time with a different data hash is rejected as a conflicting snapshot.");
                    // The exact body and time already accepted. Rechecking must not report a
                    // fallback or add an event.
                    manifest = Manifest(edition, body, 1, false, null, "https://updates.example.test/data.json", stamp(6));
                    result = FairUpdates.Check(store);
                    Ok(!result.Contains("offline data kept") && store.Changes(false).Count == eventsBeforeSame, "Rechecking the identical accepted snapshot is safe and produces no duplicate notification.");
                    // generated_utc has no Z and no offset.
                    manifest = "{\"schema_version\":1,\"generated_utc\":\"2035-01-01T00:00:00\",\"editions\":[]}";
                    result = FairUpdates.Check(store);
                    Ok(result.Contains("time zone") && store.Changes(false).Count == eventsBeforeSame, "A manifest timestamp without an explicit time zone is rejected.");
                    // generated_utc lies a day in the future, and the accepted time and hash must
                    // stay unchanged.
                    manifest = "{\"schema_version\":1,\"generated_utc\":" + Q(DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ssZ", IC)) + ",\"editions\":[]}";
                    result = FairUpdates.Check(store);
                    Ok(result.Contains("non-future") && store.GetSetting("updates.accepted." + edition.Id) == acceptedAt && store.GetSetting("updates.sha256." + edition.Id) == acceptedHash, "Future-dated manifests cannot advance the accepted source snapshot.");
                    // Revokes permission on the edition object and saves it. No requests are
                    // expected at all, while the stored row stays searchable.
                    edition.PermissionStatus = "revoked"; store.SaveEdition(edition);
                    int fetchesAfterRevoke = fetches;
                    FairUpdates.Check(store);
                    Ok(fetches == fetchesAfterRevoke && store.Search(Query("DEUTZ")).Count == 1, "Revoked permission stops new downloads while preserving previously imported offline data.");
                    var discovered = Edition("synthetic-discovery-2035", 2035);
                    // Discovery manifest whose edition entry claims permitted status, evidence and
                    // redistribution.
                    manifest = "{\"schema_version\":1,\"generated_utc\":" + Q(Stamp()) + ",\"editions\":[{" + Metadata(discovered) + ",\"permission_status\":\"permitted\",\"permission_evidence\":\"SYNTHETIC UNTRUSTED FEED ASSERTION\",\"redistribution_allowed\":true}]}";
                    // Discovery reads its own URL setting, which here points at the same feed
                    // responder.
                    store.SetSetting("updates.discovery.url", "https://updates.example.test/feed.json");
                    FairUpdates.Discover(store);
                    var discoveredEdition = store.Editions().Single(e => e.Id == discovered.Id);
                    // The saved edition must keep unverified status, empty evidence, no
                    // redistribution and completeness not_imported, whatever the feed claims.
                    Ok(discoveredEdition.PermissionStatus == "unverified" && discoveredEdition.PermissionEvidence == "" && !discoveredEdition.RedistributionAllowed && discoveredEdition.Completeness == "not_imported", "Discovery imports only edition metadata; publisher-supplied permission assertions cannot grant commercial reuse.");
                    int discoveryFetches = fetches;
                    // A second discovery fetches once more but must not add another edition with
                    // the same ID.
                    FairUpdates.Discover(store);
                    Ok(store.Editions().Count(e => e.Id == discovered.Id) == 1 && fetches == discoveryFetches + 1, "Repeated fair discovery does not duplicate edition records.");
                }
                // Reopens the updates folder read-only, where neither Check nor Discover may make
                // any request.
                using (var readOnly = new FairStore(Folder("updates"), true))
                {
                    int fetchesBeforeReadOnly = fetches;
                    FairUpdates.Check(readOnly);
                    FairUpdates.Discover(readOnly);
                    Ok(fetches == fetchesBeforeReadOnly && readOnly.Search(Query("DEUTZ")).Count == 1, "Read-only application sessions do not download or modify update data.");
                }

                // New edition and body; this manifest declares completeness true at stamp(0).
                var complete = Edition("synthetic-replay-2035", 2035);
                body = Data(complete, "SYNTHETIC TEST ONLY complete feed snapshot");
                manifest = Manifest(complete, body, 1, true, null, "https://updates.example.test/data.json", stamp(0));
                using (var store = new FairStore(Folder("updates-replay")))
                {
                    // Opens the gates directly: a permitted edition, updates enabled, a feed URL
                    // and the per-edition opt-in. This store has no expiry setting.
                    store.SaveEdition(complete);
                    store.SetSetting("updates.enabled", "true");
                    store.SetSetting("updates.url", "https://updates.example.test/feed.json");
                    store.SetSetting("updates.allowed." + complete.Id, "true");
                    FairUpdates.Check(store);
                    var manual = Record("manual-after-feed", "SYNTHETIC TEST ONLY separately imported supplier", "DEUTZ");
                    // A manual record is added through a partial import after the feed's complete
                    // snapshot, giving two listed records.
                    store.Import(complete, new List<FairExhibitor> { manual }, false);
                    Ok(store.CountRecords() == 2 && store.Search(Query("DEUTZ")).Count == 2, "A separately permitted manual import can extend an already accepted complete snapshot.");
                    int feedFetchesBeforeReplay = fetches;
                    int eventsBeforeReplay = store.Changes(false).Count;
                    // The same manifest again, with a single request expected. The manual record
                    // must stay listed and no event may be added, so the complete payload is not
                    // applied a second time.
                    FairUpdates.Check(store);
                    Ok(fetches == feedFetchesBeforeReplay + 1 && store.GetExhibitor(manual.Id).Attendance == "listed" && store.Search(Query("DEUTZ")).Count == 2 && store.Changes(false).Count == eventsBeforeReplay, "Replaying an identical complete snapshot skips payload/import and preserves later manual supplier records.");
                }
            }
            finally { FairUpdates.FetchOverride = originalFetch; }
        }
    }
}
