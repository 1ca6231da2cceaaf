/*
 * Contract tests for a fair-edition metadata catalog. They swap in a fake feed fetcher and a fake
 * clock, build JSON feeds by hand, and check the status and saved data that the catalog returns.
 * The four groups share one temporary root folder and one start time, but each group opens its own
 * store subfolder. Every check reports through one callback, which counts and records results. The
 * fetch and clock overrides are static, so they are saved before the groups run and restored
 * afterwards.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;


namespace ValroLor
{
	// Static contract tests for the reviewed fair-edition catalog.  They run against
	// explicit fixtures only: no publisher service, user database or official HTML is used.
	public static class FairDirectoryCatalogTests
	{
		static readonly CultureInfo IC = CultureInfo.InvariantCulture;

		/// <summary>
		/// Formats with second precision and a literal trailing Z, so sub-second ticks are dropped.
		/// That is why RunCases truncates the start time to whole seconds before comparing stamps.
		/// </summary>
		static string Stamp(DateTime value)
		{
			return value.ToString("yyyy-MM-ddTHH:mm:ssZ", IC);
		}

		/// <summary>
		/// Builds a JSON string literal that escapes only backslash, quote, CR and LF. Backslashes
		/// go first, so the backslashes added for the other characters are not doubled again.
		/// </summary>
		static string Q(string value)
		{
			return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"")
				.Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
		}

		static FairEdition Eima()
		{
			// Single throws unless the built-in list holds exactly one edition with this id.
			return FairSources.DefaultEditions().Single(e => e.Id == "eima-2026");
		}

		static string Entry(FairEdition e, DateTime verified, string note)
		{
			// official_search_url gets the same value as directory_url, and availability is always
			// "published". The year is written as a bare JSON number, which lets Validation change
			// it with a plain text replace of "year":2026.
			return "{\"id\":" + Q(e.Id) + ",\"fair\":" + Q(e.Fair) + ",\"year\":" + e.Year +
				",\"country\":" + Q(e.Country) + ",\"city\":" + Q(e.City) +
				",\"start_date\":" + Q(e.StartDate) + ",\"end_date\":" + Q(e.EndDate) +
				",\"directory_url\":" + Q(e.DirectoryUrl) + ",\"official_search_url\":" + Q(e.DirectoryUrl) +
				",\"availability\":\"published\",\"note\":" + Q(note) +
				",\"verified_utc\":" + Q(Stamp(verified)) + "}";
		}

		static string Feed(DateTime generated, string version, params string[] entries)
		{
			// The leading space and newline and the trailing newline wrap the object in extra
			// whitespace, so every test also checks that the parser accepts whitespace around the
			// JSON.
			return " \n{\"schema_version\":1,\"catalog_version\":" + Q(version) +
				",\"generated_utc\":" + Q(Stamp(generated)) + ",\"editions\":[" +
				string.Join(",", entries) + "]}\n";
		}

		static FairEdition NewEdition(DateTime verified)
		{
			// An edition id that none of the built-in editions use, so the tests can see when the
			// catalog adds a new edition.
			return new FairEdition()
			{
				Id = "eima-2030",
				Fair = "EIMA International",
				Year = 2030,
				Country = "Italy",
				City = "Bologna",
				StartDate = "2030-11-10",
				EndDate = "2030-11-14",
				DirectoryUrl = "https://www.eima.it/en/",
				VerifiedUtc = Stamp(verified)
			};
		}

		static string Cache(FairStore store)
		{
			// Location of the catalog's saved state file inside a store folder. The tests read it
			// to check whether anything was written, and one test corrupts it.
			return Path.Combine(store.Folder, "directory-catalog-state.json");
		}

		static void Group(Action<bool, string> check, Action action)
		{
			// Turns an exception thrown inside a group into a failed check, so the remaining
			// groups still run and are counted.
			try { action(); }
			catch (Exception ex) { check(false, "Unexpected catalog test exception: " + ex); }
		}

		// Runs every case, writes a PASS/FAIL report and returns 0 only when all pass.
		public static int Run(string outputFile)
		{
			int n = 0;
			int fail = 0;
			var sb = new StringBuilder();
			// Every check increments n, and only failed checks increment fail. Results keep the
			// order in which they were reported.
			RunCases(delegate(bool ok, string msg)
			{
				n++;
				if (!ok) { fail++; }
				sb.AppendLine((ok ? "PASS " : "FAIL ") + msg);
			});

			// The summary goes in front of the report after all checks have run. Example: 2
			// failures out of 40 checks gives the header "2 FAIL — 40 checks".
			sb.Insert(0, (fail == 0 ? "ALL PASS" : fail + " FAIL") + " — " + n + " checks\r\n");
			// UTF-8 without a byte order mark.
			File.WriteAllText(outputFile, sb.ToString(), new UTF8Encoding(false));
			return fail == 0 ? 0 : 1;
		}

		public static void RunCases(Action<bool, string> check)
		{
			// FetchOverride and UtcNowOverride are static, and each group replaces both, so the
			// original values are captured here and put back in the finally block.
			var oldFetch = FairDirectoryCatalog.FetchOverride;
			var oldNow = FairDirectoryCatalog.UtcNowOverride;
			// A fresh GUID folder under the application base directory, so stores left by earlier
			// runs cannot affect this run.
			string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
				"faircatalog-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(root);
			var start = DateTime.UtcNow.AddMinutes(-10);
			// Removes the sub-second part of the time, e.g. 10:20:30.456 becomes 10:20:30, so
			// Stamp(start) round-trips exactly through saved state.
			start = new DateTime(start.Ticks - (start.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);

			try
			{
				// The groups run in this fixed order. Each one sets the clock override it needs
				// before it calls Check.
				Group(check, delegate { Scheduling(check, root, start); });
				Group(check, delegate { Validation(check, root, start); });
				Group(check, delegate { RightsAndAtomicity(check, root, start); });
				Group(check, delegate { CancellationAndReadOnly(check, root, start); });
			}
			finally
			{
				FairDirectoryCatalog.FetchOverride = oldFetch;
				FairDirectoryCatalog.UtcNowOverride = oldNow;
			}
		}

		static void Scheduling(Action<bool, string> check, string root, DateTime start)
		{
			// The lambdas read clock and body each time they run, so reassigning these locals
			// later changes what the catalog sees without installing a new override.
			DateTime clock = start;
			int requests = 0;
			string body = Feed(start.AddMinutes(-1), "synthetic-1",
				Entry(Eima(), start.AddMinutes(-2), "SYNTHETIC reviewed metadata"),
				Entry(NewEdition(start.AddMinutes(-2)), start.AddMinutes(-2), "SYNTHETIC newly discovered edition"));

			// The isolated override proves the viewer is usable before any store exists
			// and never reaches for any other feed URL.
			FairDirectoryCatalog.UtcNowOverride = () => clock;
			// Counts every fetch attempt. It throws on any URL other than FeedUrl, so a request to
			// another address shows up as a failed check.
			FairDirectoryCatalog.FetchOverride = delegate(string url) {
				requests++;
				if (url != FairDirectoryCatalog.FeedUrl)
				{
					throw new Exception("Unexpected feed URL.");
				}
				return body;
			};
			var pickerEntries = FairDirectoryCatalog.Entries(null);
			// Changes the returned copy. The next check proves that a later call does not return
			// this object again.
			pickerEntries[0].Edition.Fair = "SYNTHETIC detached mutation";
			// requests == 0 and an empty root folder show that Entries(null) uses only the
			// built-in editions. No store folder has been created yet at this point.
			check(FairDirectoryCatalog.Entries(null).Count >= 8 &&
				FairDirectoryCatalog.Entries(null).All(e => e.Edition.Fair != "SYNTHETIC detached mutation") &&
				requests == 0 && Directory.GetFiles(root).Length == 0,
				"An uninitialized picker gets detached built-in editions without database files or HTTP.");
			check(FairDirectoryCatalog.Entries(null).Single(e => e.Edition.Id == "automechanika-2028").OfficialSearchUrl ==
				"https://automechanika.messefrankfurt.com/frankfurt/en.html",
				"Bundled upcoming Automechanika opens its event homepage rather than claiming the 2026 directory is for 2028.");

			using (var store = new FairStore(Path.Combine(root, "schedule"), false))
			{
				// Reading and the first Exhibitions tab visit are due and perform neither
				// network nor disk writes.
				var state = FairDirectoryCatalog.ReadState(store);
				// A store that has never been checked is due, and its LastSuccessUtc is empty.
				// ReadState alone must not create the state file.
				check(FairDirectoryCatalog.IsDue(state, clock) && state.LastSuccessUtc == "" &&
					requests == 0 && !File.Exists(Cache(store)),
					"First tab use has a due catalog check, while simply reading status performs no network or state write.");

				// No key, account or approval prompt is needed for the first real check.
				state = FairDirectoryCatalog.Check(store, false, () => false);
				// The first success schedules the next check exactly 14 days after the fake clock.
				// For example, a start of 10:20:30 on day 1 gives a next check of 10:20:30 on day
				// 15.
				check(state.Status == "current" && requests == 1 &&
					state.FeedVersion == "synthetic-1" &&
					state.NextCheckUtc == Stamp(start.AddDays(14)) &&
					state.LastSuccessUtc == Stamp(start),
					"The default feed works without setup and schedules the next successful check exactly fourteen days later.");
				// CountRecords counts exhibitor records, which a metadata refresh must leave at
				// zero.
				check(state.Entries.Any(e => e.Edition.Id == "eima-2030") && store.CountRecords() == 0,
					"A metadata refresh adds a future edition without creating or copying any exhibitor record.");

				var added = store.Editions().Single(e => e.Id == "eima-2030");
				check(added.PermissionStatus == "unverified" && added.PermissionEvidence == "" &&
					!added.RedistributionAllowed && added.Completeness == "not_imported",
					"New edition facts never grant commercial reuse permission or declare an imported directory complete.");

				// An already loaded session does not recheck every time someone switches
				// tabs.  At the exact boundary it re-reads the unchanged catalog and
				// schedules its next independent check from that confirming read.
				clock = (start.AddDays(14)).AddSeconds(-1);
				// One second before the boundary an unforced Check must not fetch, so requests
				// stays at 1.
				state = FairDirectoryCatalog.Check(store, false, () => false);
				check(requests == 1 && !FairDirectoryCatalog.IsDue(state, clock),
					"Normal tab visits do not recheck before the fourteen-day boundary.");
				clock = start.AddDays(14);
				// At exactly start + 14 days the check is due, so the boundary is inclusive. It
				// fetches again and schedules the following check from this clock.
				state = FairDirectoryCatalog.Check(store, false, () => false);
				check(requests == 2 && state.Status == "current" &&
					state.NextCheckUtc == Stamp(clock.AddDays(14)),
					"An unchanged pretty-printed feed remains valid after reopening and becomes due at the exact boundary.");

				// A newer published feed is accepted immediately by Refresh now.
				body = Feed(start.AddMinutes(1), "synthetic-2",
					Entry(Eima(), start, "SYNTHETIC second review"),
					Entry(NewEdition(start), start, "SYNTHETIC future edition"));
				// The second argument forces a fetch even though the check is not yet due.
				state = FairDirectoryCatalog.Check(store, true, () => false);
				check(requests == 3 && state.Status == "current" && state.FeedVersion == "synthetic-2",
					"Refresh now can fetch a newer reviewed version even before the automatic due date.");
				string knownGood = state.LastSuccessUtc;

				// From here every fetch throws, to simulate being offline.
				FairDirectoryCatalog.FetchOverride = delegate(string url) {
					requests++;
					throw new IOException("SYNTHETIC offline fixture");
				};
				state = FairDirectoryCatalog.Check(store, true, () => false);
				// After the failure the clock is still start + 14 days, so the expected retry time
				// is 24 hours later. The last good version and entries must survive the failure.
				check(state.Status == "failed" && state.LastSuccessUtc == knownGood &&
					state.FeedVersion == "synthetic-2" && state.Entries.Any(e => e.Edition.Id == "eima-2030") &&
					state.NextCheckUtc == Stamp(clock.AddHours(24)),
					"A failed fetch retains the last good metadata and schedules a one-day retry rather than a fourteen-day silence.");

				int beforeRetryGate = requests;
				// 23 hours into the 24-hour retry window, an unforced check must not fetch.
				clock = clock.AddHours(23);
				FairDirectoryCatalog.Check(store, false, () => false);
				check(requests == beforeRetryGate,
					"Repeated tab visits during the failure retry window do not hammer the publisher.");

				// At exactly 24 hours the retry is due. The fetcher now returns the current body
				// again.
				clock = clock.AddHours(1);
				FairDirectoryCatalog.FetchOverride = delegate(string url) {
					requests++;
					return body;
				};
				state = FairDirectoryCatalog.Check(store, false, () => false);
				check(state.Status == "current" && state.LastError == "" && requests == beforeRetryGate + 1,
					"A due retry restores normal status after connectivity returns.");

				// Corrupting the primary state does not erase either the saved catalog or its
				// reachability state.  The first good load writes a backup for this exact feed.
				File.WriteAllText(Cache(store), "{SYNTHETIC corrupt primary state", new UTF8Encoding(false));
				// Reading a corrupt primary file must fall back to the backup and set
				// RecoveredFromBackup.
				state = FairDirectoryCatalog.ReadState(store);
				check(state.RecoveredFromBackup && state.Entries.Any(e => e.Edition.Id == "eima-2030") &&
					state.FeedVersion == "synthetic-2",
					"Even the first usable catalog has a backup containing its actual reviewed metadata.");
				state = FairDirectoryCatalog.Check(store, false, () => false);
				// The pattern *.tmp-* looks for leftover temporary files after the state is
				// written.
				check(state.Status == "current" && FairDirectoryCatalog.ReadState(store).FeedVersion == "synthetic-2" &&
					Directory.GetFiles(store.Folder, "*.tmp-*").Length == 0,
					"Recovery replaces a corrupt primary safely and leaves no incomplete state temporary files.");

				// An in-flight lock is consulted inside the fetch boundary, not merely before
				// the test fixture's transfer hook.  A competing tab must observe the owner's
				// checking state and must not start, record or silently skip a second fetch.
				int nested = 0;
				// The hook calls Check again on the same thread while the outer fetch is still
				// running. The inner call must return "checking" instead of starting a second
				// fetch, and nested == 1 proves the hook ran only once.
				FairDirectoryCatalog.FetchOverride = delegate(string url) {
					nested++;
					var nestedState = FairDirectoryCatalog.Check(store, true, () => false);
					if (nestedState.Status != "checking")
					{
						throw new Exception("Concurrent check was not coalesced.");
					}
					return body;
				};
				state = FairDirectoryCatalog.Check(store, true, () => false);
				check(nested == 1 && state.Status == "current",
					"Concurrent requests for the same local catalog are coalesced into one publisher fetch.");
			}
		}

		static void Validation(Action<bool, string> check, string root, DateTime start)
		{
			// The clock stays fixed at start for all of Validation, so each feed below is judged
			// only by its own timestamps.
			FairDirectoryCatalog.UtcNowOverride = () => start;
			string good = Feed(start.AddMinutes(-1), "synthetic-good",
				Entry(Eima(), start.AddMinutes(-2), "SYNTHETIC good metadata"));
			string body = good;
			FairDirectoryCatalog.FetchOverride = url => body;

			using (var store = new FairStore(Path.Combine(root, "validation"), false))
			{
				// Forced first check. known holds the success time, which every rejected feed
				// below must leave unchanged.
				var state = FairDirectoryCatalog.Check(store, true, () => false);
				string known = state.LastSuccessUtc;

				// Replaces the EIMA directory link with a host that only begins with the official
				// host name.
				body = good.Replace("www.eima.it/en/catalogo.php", "www.eima.it.evil.test/fake");
				var rejected = FairDirectoryCatalog.Check(store, true, () => false);
				check(rejected.Status == "failed" && rejected.LastSuccessUtc == known &&
					store.Editions().Single(e => e.Id == "eima-2026").DirectoryUrl == Eima().DirectoryUrl,
					"An unapproved or lookalike organizer domain cannot replace the saved official link.");

				// Adds a permission_status field to the entry. The schema must refuse this field.
				body = good.Replace("\"availability\":\"published\"",
					"\"availability\":\"published\",\"permission_status\":\"permitted\"");
				rejected = FairDirectoryCatalog.Check(store, true, () => false);
				check(rejected.Status == "failed" && store.Editions().All(
					e => e.PermissionStatus != "permitted"),
					"The metadata schema rejects publisher-supplied permission grants.");

				// LastIndexOf('}') finds the root object's closing brace, because only a newline
				// follows it. The exhibitors array is inserted at root level.
				body = good.Substring(0, good.LastIndexOf('}')) +
					",\"exhibitors\":[{\"name\":\"SYNTHETIC forbidden mirror\"}]}";
				rejected = FairDirectoryCatalog.Check(store, true, () => false);
				check(rejected.Status == "failed" && store.CountRecords() == 0,
					"A purported metadata feed cannot carry a copied exhibitor database.");

				// A generation stamp one second later than the fake clock.
				body = Feed(start.AddSeconds(1), "synthetic-future",
					Entry(Eima(), start, "SYNTHETIC future stamp"));
				check(FairDirectoryCatalog.Check(store, true, () => false).Status == "failed",
					"Future-dated catalog generations are rejected.");

				// Generated 91 days and reviewed 92 days before the clock, both beyond the
				// ninety-day limit.
				body = Feed(start.AddDays(-91), "synthetic-outdated",
					Entry(Eima(), start.AddDays(-92), "SYNTHETIC stale facts"));
				check(FairDirectoryCatalog.Check(store, true, () => false).Status == "failed",
					"A publisher review older than ninety days is not presented as freshly reviewed data.");

				// Generated at start − 3 minutes, which is older than the accepted generation at
				// start − 1 minute.
				body = Feed(start.AddMinutes(-3), "synthetic-old",
					Entry(Eima(), start.AddMinutes(-4), "SYNTHETIC rollback"));
				check(FairDirectoryCatalog.Check(store, true, () => false).Status == "failed",
					"An older catalog snapshot cannot roll back a newer accepted generation.");

				// Same generated_utc as the accepted feed, but with a different note.
				body = good.Replace("SYNTHETIC good metadata", "SYNTHETIC conflicting same generation");
				check(FairDirectoryCatalog.Check(store, true, () => false).Status == "failed",
					"Conflicting content at the same generation time is rejected.");

				// 128 × 1024 + 1 = 131073 ASCII characters, one byte over the limit in UTF-8.
				body = new string('x', 128 * 1024 + 1);
				state = FairDirectoryCatalog.Check(store, true, () => false);
				check(state.Status == "failed" && state.FeedVersion == "synthetic-good" &&
					state.LastSuccessUtc == known,
					"Responses above 128 KB are rejected while preserving the last reviewed catalog.");

				// The first entry is valid and new. The second entry's year changes from 2026 to
				// 2031, which makes the whole feed invalid, so the first entry must not be stored
				// either.
				var fresh = NewEdition(start.AddMinutes(-2));
				body = Feed(start, "synthetic-batch-invalid",
					Entry(fresh, start.AddMinutes(-2), "SYNTHETIC valid first entry"),
					Entry(Eima(), start.AddMinutes(-2), "SYNTHETIC invalid second entry")
						.Replace("\"year\":2026", "\"year\":2031"));
				state = FairDirectoryCatalog.Check(store, true, () => false);
				check(state.Status == "failed" && !store.Editions().Any(e => e.Id == fresh.Id),
					"The complete feed is validated before any edition metadata is written.");
			}
		}

		static void RightsAndAtomicity(Action<bool, string> check, string root, DateTime start)
		{
			FairDirectoryCatalog.UtcNowOverride = () => start;
			using (var store = new FairStore(Path.Combine(root, "source-scope"), false))
			{
				// A detailed permission grant is specific to one directory.  A refreshed
				// public browser/search URL does not transfer it to a different imported
				// directory at the same official organizer origin.
				var existing = Eima();
				// The exhibitor and its edition are imported with a permission grant. Later feed
				// updates must keep the grant, the evidence and the imported data.
				existing.VerifiedUtc = Stamp(start.AddMinutes(-2));
				existing.PermissionStatus = "permitted";
				existing.PermissionEvidence = "SYNTHETIC PRIVATE SOURCE-SCOPED PERMISSION";
				existing.RedistributionAllowed = true;
				var exhibitor = new FairExhibitor
				{
					EditionId = existing.Id,
					Name = "SYNTHETIC preserved supplier",
					SourceId = "SYNTHETIC",
					ProfileUrl = "https://www.eima.it/en/999999/synthetic",
					SourceUrl = "https://www.eima.it/en/999999/synthetic",
					VerifiedUtc = Stamp(start.AddMinutes(-2))
				};
				store.Import(existing, new List<FairExhibitor> { exhibitor }, true);

				// A different reviewed URL is a normal, freshly reviewed metadata update
				// and must not disappear merely because the old partial file was preserved.
				var fresh = Eima();
				// Only the directory URL differs from the saved edition. The feed carries this new
				// URL for the same edition id.
				fresh.DirectoryUrl = "https://www.eima.it/en/new-catalog.php";
				string body = Feed(start.AddMinutes(-1), "synthetic-url-change",
					Entry(fresh, start.AddMinutes(-2), "SYNTHETIC fresh browser handoff"));
				FairDirectoryCatalog.FetchOverride = url => body;
				var state = FairDirectoryCatalog.Check(store, true, () => false);
				var saved = store.Editions().Single(e => e.Id == existing.Id);
				var entry = state.Entries.Single(e => e.Edition.Id == existing.Id);
				// The saved edition keeps its imported URL, its grant and "complete", even though
				// the feed reported a different URL.
				check(state.Status == "current" && saved.DirectoryUrl == existing.DirectoryUrl &&
					saved.PermissionStatus == "permitted" && saved.PermissionEvidence == existing.PermissionEvidence &&
					saved.Completeness == "complete",
					"A refreshed public browser URL cannot transfer an existing import permission to a different directory source.");
				// The entry exposes the feed's URL as OfficialSearchUrl and keeps the saved URL on
				// Edition. Its note names the source-specific permission.
				check(entry.OfficialSearchUrl == fresh.DirectoryUrl &&
					entry.Edition.DirectoryUrl == existing.DirectoryUrl &&
					entry.Note.Contains("source-specific permission"),
					"The browser handoff can refresh independently while the saved import source and grant remain explicit.");
				// The state file must not contain the private evidence text. Its only copy stays
				// in the store.
				check(store.CountRecords() == 1 && store.GetExhibitor(exhibitor.Id).Name == exhibitor.Name &&
					!File.ReadAllText(Cache(store)).Contains(existing.PermissionEvidence),
					"Catalog updates preserve offline exhibitors and do not duplicate private permission evidence into the public-feed cache.");

				// A newly saved local edition remains compatible, but its own saved URL
				// and verification date take precedence over defaults.
				var local = new FairEdition
				{
					Id = "synthetic-local-2031",
					Fair = "SYNTHETIC local exhibition",
					Year = 2031,
					Country = "Synthetic country",
					City = "Synthetic city",
					StartDate = "2031-05-01",
					EndDate = "2031-05-03",
					DirectoryUrl = "https://official.example.test/synthetic",
					VerifiedUtc = Stamp(start.AddMinutes(-2))
				};
				store.SaveEdition(local);
				// An edition saved only in the store is listed with its own URL and VerifiedUtc,
				// and its note says it was not reviewed.
				entry = FairDirectoryCatalog.Entries(store).Single(e => e.Edition.Id == local.Id);
				check(entry.Edition.DirectoryUrl == local.DirectoryUrl &&
					entry.VerifiedUtc == local.VerifiedUtc && entry.Note.Contains("not reviewed"),
					"Saved-only editions remain available with their own verification date and are not falsely attributed to the reviewed feed.");

				// A conflicting historical edition date cannot leave an earlier valid
				// catalog insertion behind: the whole metadata refresh is one transaction.
				var validFirst = NewEdition(start.AddMinutes(-2));
				var conflict = Eima();
				// The same id as the imported edition, but with a different start date. It comes
				// second in the batch, after a valid new edition.
				conflict.StartDate = "2026-11-11";
				conflict.VerifiedUtc = Stamp(start.AddMinutes(-2));
				bool rejected = false;
				try { store.SaveEditionsMetadata(new List<FairEdition> { validFirst, conflict }); }
				catch (InvalidOperationException) { rejected = true; }
				// The exception must roll back the earlier insert of validFirst as well, and must
				// leave the imported edition's date and exhibitor unchanged.
				check(rejected && !store.Editions().Any(e => e.Id == validFirst.Id) &&
					store.Editions().Single(e => e.Id == existing.Id).StartDate == existing.StartDate && store.CountRecords() == 1,
					"A later imported-edition collision rolls back earlier SQL writes in the same metadata batch.");

				// A different date for an existing imported edition is not new information
				// and cannot silently replace the imported identity, but it is visible.
				fresh.StartDate = "2026-11-12";
				body = Feed(start, "synthetic-date-change",
					Entry(fresh, start.AddMinutes(-2), "SYNTHETIC conflicting schedule"));
				state = FairDirectoryCatalog.Check(store, true, () => false);
				// The feed is accepted overall, but the stored start date wins, and the summary
				// must mention that metadata was retained.
				check(state.Status == "current" &&
					state.Entries.Single(e => e.Edition.Id == existing.Id).Edition.StartDate == existing.StartDate &&
					state.Summary.Contains("retained"),
					"Conflicting edition dates keep the historical identity and disclose the retained metadata.");
			}
		}

		static void CancellationAndReadOnly(Action<bool, string> check, string root, DateTime start)
		{
			var clock = start;
			int requests = 0;
			string body = Feed(start.AddMinutes(-1), "synthetic-cancel",
				Entry(Eima(), start.AddMinutes(-2), "SYNTHETIC cancellation fixture"));
			FairDirectoryCatalog.UtcNowOverride = () => clock;

			using (var store = new FairStore(Path.Combine(root, "cancel"), false))
			{
				// No store or HTTP work occurs for a check that is already cancelled.
				FairDirectoryCatalog.FetchOverride = delegate(string url) { requests++; return body; };
				// The cancel predicate is already true, so Check must return "cancelled" before
				// any fetch or state write.
				var state = FairDirectoryCatalog.Check(store, false, () => true);
				check(state.Status == "cancelled" && requests == 0 && !File.Exists(Cache(store)),
					"Cancellation before a check makes no request and creates no metadata state file.");

				// First commit this fixture so cancellation after transfer preserves it.
				state = FairDirectoryCatalog.Check(store, true, () => false);
				string savedAt = state.LastSuccessUtc;
				clock = clock.AddHours(1);
				bool stop = false;
				// The hook sets stop only after the transfer, so the cancellation is seen after
				// the body has arrived.
				FairDirectoryCatalog.FetchOverride = delegate(string url) { requests++; stop = true; return body; };
				state = FairDirectoryCatalog.Check(store, true, () => stop);
				// A cancellation after the transfer schedules a retry one hour later, not the 24
				// hours used after a failure. The saved version and success time are kept.
				check(state.Status == "cancelled" && state.LastSuccessUtc == savedAt &&
					state.NextCheckUtc == Stamp(clock.AddHours(1)) &&
					state.FeedVersion == "synthetic-cancel",
					"Cancellation after transfer preserves saved facts and schedules a bounded later retry.");
			}

			// A read-only session reads the saved catalog but never performs network or writes.
			using (var store = new FairStore(Path.Combine(root, "cancel"), true))
			{
				// The read-only store opens the same folder after the writable store has been
				// disposed. The state file's text is compared before and after to detect writes.
				string before = File.ReadAllText(Cache(store));
				int requestsBefore = requests;
				var state = FairDirectoryCatalog.Check(store, true, () => false);
				check(state.Status == "read_only" && requests == requestsBefore &&
					File.ReadAllText(Cache(store)) == before && state.Entries.Count > 0,
					"A read-only session keeps saved links usable without network or state writes.");
			}
		}
	}
}
