/*
 * Downloads US Census monthly import statistics for one exact product code, partner, flow and span
 * of months within one year, and turns each month's JSON reply into per-measure observations.
 * Download checks the query and copies it, then builds one canonical URL per month with
 * BuildMonthUrl and fetches it through the injected transport. ParseMonth rebuilds that URL to
 * confirm the evidence matches, rejects any reply whose columns or row do not match the requested
 * scope exactly, and keeps raw strings next to parsed values. Months with no record become
 * "unavailable" placeholders. A failure after at least one good month ends the loop and yields a
 * partial report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor
{
    public sealed class CensusClient
    {
        /// <summary>
        /// Base address for every month URL; Download also uses it as the report's SourceUrl when
        /// more than one month is requested.
        /// </summary>
        private const string Endpoint = "https://api.census.gov/data/timeseries/intltrade/imports/hs";
        /// <summary>
        /// Starting text of every observation's ClassificationContext; ParseMonth and Download add
        /// notes to the end of it and never replace it.
        /// </summary>
        private const string Classification = "Classification edition/concordance vintage unknown; exact selected code and statistical month retained. Current Schedule C membership does not establish historical validity.";
        private readonly string apiKey;
        /// <summary>
        /// Takes a canonical URL, the API key and the cancellation callback, and returns the raw
        /// response; Download checks a null result and the status code itself.
        /// </summary>
        private readonly Func<string, string, Func<bool>, UsSourceResponse> transport;

        public CensusClient(string apiKey)
            : this(apiKey, OpportunityUsHttp.GetCensus)
        {
        }

        /// <summary>
        /// Accepts any transport so the HTTP layer can be replaced; a null or blank apiKey is
        /// accepted here and rejected only when Download runs.
        /// </summary>
        internal CensusClient(string apiKey, Func<string, string, Func<bool>, UsSourceResponse> transport)
        {
            if (transport == null)
            {
                throw new ArgumentNullException("transport");
            }

            this.apiKey = apiKey;
            this.transport = transport;
        }

        /// <summary>
        /// Builds a new array on each read, with the world code "-" first and then every code from
        /// CensusCountries.
        /// </summary>
        public static string[] PartnerCodes
        {
            get { return new[] { "-" }.Concat(CensusCountries.Codes).ToArray(); }
        }

        public static string PartnerName(string code)
        {
            return code == "-" ? "World (all countries)" : CensusCountries.Name(code);
        }

        private static void Validate(CensusQuery q)
        {
            if (q == null)
            {
                throw new ArgumentNullException("query");
            }
            // The upper bound uses the current UTC year, so a year becomes valid at UTC midnight,
            // not local midnight.
            if (q.Year < 2010 || q.Year > DateTime.UtcNow.Year)
            {
                throw new ArgumentException("Select a Census statistical year between 2010 and the current year.");
            }
            // Together these three tests keep both months in 1..12 with FromMonth <= ToMonth; for
            // example 3..5 passes and 5..3 is refused.
            if (q.FromMonth < 1 || q.ToMonth > 12 || q.FromMonth > q.ToMonth)
            {
                throw new ArgumentException("Select one to twelve months within the same statistical year.");
            }
            // Only 6 or 10 ASCII digits pass, so every later length check (6 versus 10) has just
            // two cases; null is treated as empty and fails.
            if (!Regex.IsMatch(q.Product ?? "", "^(?:[0-9]{6}|[0-9]{10})$"))
            {
                throw new ArgumentException("Select one exact HS6 or HTS10 product code; no padding or parent/child combinations are supported.");
            }
            if (q.Partner != "-" && !CensusCountries.Contains(q.Partner))
            {
                throw new ArgumentException("Select world '-' or one known current four-digit Census Schedule C partner code.");
            }
            if (q.Flow != "GEN" && q.Flow != "CON")
            {
                throw new ArgumentException("Select general imports GEN or consumption imports CON separately.");
            }
        }

        private static CensusQuery Copy(CensusQuery q)
        {
            // Download works from this snapshot, so a caller changing the query during the month
            // loop cannot alter the URLs or the checks on returned rows.
            return new CensusQuery { Year = q.Year, FromMonth = q.FromMonth, ToMonth = q.ToMonth, Product = q.Product, Partner = q.Partner, Flow = q.Flow };
        }

        private static string Period(CensusQuery q, int month)
        {
            // Gives the "time" value in YYYY-MM form, e.g. year 2023 and month 7 give "2023-07";
            // ParseMonth compares returned cells against the same string.
            return q.Year.ToString("0000", CultureInfo.InvariantCulture) + "-" + month.ToString("00", CultureInfo.InvariantCulture);
        }

        private static string Level(CensusQuery q)
        {
            // Validate has already limited Product to 6 or 10 digits, so any code that is not 6
            // long is treated as HS10.
            return q.Product.Length == 6 ? "HS6" : "HS10";
        }

        private static string SummaryLevel(CensusQuery q)
        {
            // World queries ask for "HS" summary rows and single-partner queries for "HSCY";
            // ParseMonth requires the returned SUMMARY_LVL2 to match.
            return q.Partner == "-" ? "HS" : "HSCY";
        }

        private static string[] Measures(CensusQuery q)
        {
            // HS6 gives three value measures and HTS10 adds the two quantity slots, so for Flow
            // "GEN" an HTS10 query yields GEN_VAL_MO, GEN_CIF_MO, GEN_CHA_MO, GEN_QY1_MO and
            // GEN_QY2_MO.
            string[] names = q.Product.Length == 6 ? new[] { "VAL_MO", "CIF_MO", "CHA_MO" } : new[] { "VAL_MO", "CIF_MO", "CHA_MO", "QY1_MO", "QY2_MO" };
            return names.Select(m => q.Flow + "_" + m).ToArray();
        }

        public static string BuildMonthUrl(CensusQuery query, int month)
        {
            Validate(query);
            // The month must fall inside the validated window, so a URL is never built for a month
            // outside the query.
            if (month < query.FromMonth || month > query.ToMonth)
            {
                throw new ArgumentException("Month is outside the selected Census query window.");
            }
            var get = new List<string> { "I_COMMODITY_LDESC", "CTY_NAME" };
            get.AddRange(Measures(query));
            // Quantity units and their missing-value flags exist only for 10-digit codes;
            // ParseMonth later requires these same four columns for HTS10.
            if (query.Product.Length == 10)
            {
                get.AddRange(new[] { "UNIT_QY1", "UNIT_QY2", query.Flow + "_QY1_MO_FLAG", query.Flow + "_QY2_MO_FLAG" });
            }
            get.AddRange(new[] { "LAST_UPDATE", "YEAR", "MONTH" });
            // The URL goes through CanonicalCensusUrl so that ParseMonth can compare it exactly
            // with the canonical form of the URL it was given.
            return OpportunityUsHttp.CanonicalCensusUrl(Endpoint
                + "?get=" + string.Join(",", get.ToArray())
                + "&time=" + Period(query, month)
                + "&I_COMMODITY=" + query.Product
                + "&COMM_LVL=" + Level(query)
                + "&CTY_CODE=" + query.Partner
                + "&SUMMARY_LVL=DET&SUMMARY_LVL2=" + SummaryLevel(query)
                + "&DISTRICT=-&RP=-&CTY_SUBCODE=-");
        }

        private static FormatException Invalid(string message)
        {
            return new FormatException("Census: " + message);
        }

        /// <summary>
        /// Returns null for an optional column that is absent or for a JSON null cell; a required
        /// missing column, a non-string cell (such as a bare number), a string over 16384
        /// characters, or any control character other than tab throws.
        /// </summary>
        private static string Cell(List<object> row, Dictionary<string, int> columns, string name, bool optional)
        {
            int i;
            if (!columns.TryGetValue(name, out i))
            {
                if (optional)
                {
                    return null;
                }
                throw Invalid("missing required response column " + name + ".");
            }
            if (row[i] == null)
            {
                return null;
            }
            string s = row[i] as string;
            if (s == null || s.Length > 16384 || s.Any(c => char.IsControl(c) && c != '\t'))
            {
                throw Invalid("invalid string response cell.");
            }
            return s;
        }

        private static void Equal(List<object> row, Dictionary<string, int> columns, string name, string expected, bool optional)
        {
            // An absent optional column is skipped; once the column is present, a null cell
            // returns null, fails the comparison and throws.
            if (optional && !columns.ContainsKey(name))
            {
                return;
            }
            if (Cell(row, columns, name, false) != expected)
            {
                throw Invalid("returned " + name + " does not match the exact requested scope; unsupported totals/detail are not combined.");
            }
        }

        private static string CanonicalNumber(string raw)
        {
            // Brings numeric text to one form for comparison: "007.50" becomes "7.5" and "000"
            // becomes "0", so trailing and leading zeros cannot cause a false mismatch.
            var parts = raw.Split('.');
            string whole = parts[0].TrimStart('0');
            if (whole == "")
            {
                whole = "0";
            }
            string frac = parts.Length > 1 ? parts[1].TrimEnd('0') : "";
            return whole + (frac.Length == 0 ? "" : "." + frac);
        }

        private static decimal? Number(string raw, bool quantity, ref string context)
        {
            // Missing text is not zero: it yields null and a note in the context that is passed by
            // reference.
            if (raw == null || raw == "")
            {
                context += " Source value unavailable.";
                return null;
            }
            // Value measures must be whole digits; quantities may also have one decimal fraction.
            // Signs, exponents and grouping separators throw.
            if (!Regex.IsMatch(raw, quantity ? @"^[0-9]+(?:\.[0-9]+)?$" : "^[0-9]+$"))
            {
                throw Invalid("invalid nonnegative monthly numeric source string.");
            }
            decimal d;
            // A failed parse, or a round trip that changes the digits, gives null with a note and
            // not an exception; e.g. "12.50" parses and prints as "12.5", and both sides become
            // "12.5", so the value is kept.
            if (!decimal.TryParse(raw, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d)
                || CanonicalNumber(raw) != CanonicalNumber(d.ToString("0.############################", CultureInfo.InvariantCulture)))
            {
                context += " Source numeric precision/range exceeds exact decimal representation; raw value retained.";
                return null;
            }
            return d;
        }

        private static bool KnownUnit(string unit)
        {
            return unit == "KG" || unit == "NO" || unit == "PCS";
        }

        private static CensusObservation Observation(CensusQuery q, int month, string measure, string url)
        {
            // Any measure name containing "_QY" is a quantity; its unit is left blank here and
            // filled from UNIT_QY1 or UNIT_QY2 in ParseMonth.
            bool quantity = measure.IndexOf("_QY", StringComparison.Ordinal) >= 0;
            return new CensusObservation
            {
                Product = q.Product,
                CommodityLevel = Level(q),
                Partner = q.Partner,
                PartnerName = PartnerName(q.Partner),
                Period = Period(q, month),
                Flow = q.Flow,
                Measure = measure,
                Unit = quantity ? "" : "USD",
                Currency = quantity ? "" : "USD",
                Valuation = quantity ? "source quantity slot " + (measure.Contains("QY1") ? "1" : "2") : (q.Flow == "GEN" ? "general imports " : "consumption imports ") + (measure.Contains("_CIF_") ? "CIF value" : measure.Contains("_CHA_") ? "import charges (includes freight, insurance and other charges)" : "customs value"),
                SourceUrl = url,
                SummaryLevel = "DET",
                SummaryLevel2 = SummaryLevel(q),
                ClassificationContext = Classification
            };
        }

        public static List<CensusObservation> ParseMonth(string json, CensusQuery query, int month, string publicUrl)
        {
            // Rebuilding the expected URL also re-runs Validate and the month-window check on the
            // query passed in.
            string expectedUrl = BuildMonthUrl(query, month);
            if (OpportunityUsHttp.CanonicalCensusUrl(publicUrl) != expectedUrl)
            {
                throw new ArgumentException("Census evidence URL does not match the exact selected month and scope.");
            }
            if (string.IsNullOrWhiteSpace(json) || json.Length > 1048576)
            {
                throw Invalid("response is empty or exceeds the bounded single-month payload.");
            }
            object root;
            try { root = MiniJson.Parse(json.TrimStart('\uFEFF')); }
            catch (FormatException) { throw Invalid("malformed JSON response."); }
            var rows = root as List<object>;
            // Only a header row, or a header plus exactly one data row, is accepted; two or more
            // data rows mean a broader or duplicated scope and are refused.
            if (rows == null || rows.Count < 1 || rows.Count > 2)
            {
                throw Invalid("expected header and at most one exact-scope row; duplicate/detail rows are refused.");
            }
            var header = rows[0] as List<object>;
            if (header == null || header.Count < 1 || header.Count > 64)
            {
                throw Invalid("invalid bounded response header.");
            }
            var columns = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < header.Count; i++)
            {
                string name = header[i] as string;
                if (string.IsNullOrEmpty(name) || name.Length > 128 || columns.ContainsKey(name))
                {
                    throw Invalid("missing or duplicate response column.");
                }
                // Any GEN_ or CON_ column must be one of the requested measures or, for HTS10
                // only, one of the two requested flag columns, so columns for the other flow or
                // extra measures reject the whole reply.
                if (name.StartsWith("GEN_", StringComparison.Ordinal) || name.StartsWith("CON_", StringComparison.Ordinal))
                {
                    if (!Measures(query).Contains(name))
                    {
                        if (query.Product.Length != 10 || (name != query.Flow + "_QY1_MO_FLAG" && name != query.Flow + "_QY2_MO_FLAG"))
                        {
                            throw Invalid("unexpected flow, cumulative measure or quantity level.");
                        }
                    }
                }
                columns.Add(name, i);
            }
            string[] required = new[] { "I_COMMODITY", "I_COMMODITY_LDESC", "COMM_LVL", "CTY_CODE", "CTY_NAME", "SUMMARY_LVL", "SUMMARY_LVL2", "LAST_UPDATE" }.Concat(Measures(query)).ToArray();
            // Statistical-month evidence may come either from "time" or from both YEAR and MONTH;
            // all named descriptive and scope columns are required as well.
            if (required.Any(n => !columns.ContainsKey(n)) || (!columns.ContainsKey("time") && (!columns.ContainsKey("YEAR") || !columns.ContainsKey("MONTH"))))
            {
                throw Invalid("response lacks required measures or complete statistical-month evidence.");
            }
            if (query.Product.Length == 10)
            {
                string[] quantityColumns = { "UNIT_QY1", "UNIT_QY2", query.Flow + "_QY1_MO_FLAG", query.Flow + "_QY2_MO_FLAG" };
                if (quantityColumns.Any(n => !columns.ContainsKey(n)))
                {
                    throw Invalid("HTS10 response lacks paired quantity units/flags.");
                }
            }
            var observations = new List<CensusObservation>();
            // A header-only reply is valid and returns no observations; Download then adds the
            // "unavailable" placeholders.
            if (rows.Count == 1)
            {
                return observations;
            }
            var row = rows[1] as List<object>;
            // Rows must be exactly as wide as the header so that each column index taken from the
            // header points to a cell.
            if (row == null || row.Count != header.Count)
            {
                throw Invalid("row width does not match header.");
            }
            Equal(row, columns, "I_COMMODITY", query.Product, false);
            Equal(row, columns, "COMM_LVL", Level(query), false);
            Equal(row, columns, "CTY_CODE", query.Partner, false);
            Equal(row, columns, "SUMMARY_LVL", "DET", false);
            Equal(row, columns, "SUMMARY_LVL2", SummaryLevel(query), false);
            // time, YEAR and MONTH are optional one by one, but each one present must agree with
            // the requested month, e.g. "2023-07", "2023" and "07".
            Equal(row, columns, "time", Period(query, month), true);
            Equal(row, columns, "YEAR", query.Year.ToString("0000", CultureInfo.InvariantCulture), true);
            Equal(row, columns, "MONTH", month.ToString("00", CultureInfo.InvariantCulture), true);
            string context = "";
            foreach (string d in new[] { "DISTRICT", "RP", "CTY_SUBCODE" })
            {
                if (columns.ContainsKey(d))
                {
                    // These columns are checked only when returned, and must hold "-", the same
                    // all-districts value the URL requests; each one found is noted in every
                    // observation's context.
                    Equal(row, columns, d, "-", false);
                    context += " Returned " + d + "=-.";
                }
            }
            foreach (string measure in Measures(query))
            {
                var obs = Observation(query, month, measure, expectedUrl);
                obs.ProductLabel = Cell(row, columns, "I_COMMODITY_LDESC", false) ?? "";
                obs.PartnerName = Cell(row, columns, "CTY_NAME", false) ?? "";
                obs.SourceUpdatedRaw = Cell(row, columns, "LAST_UPDATE", false) ?? "";
                obs.ClassificationContext += context;
                // RawValue keeps the source text even when no Value can be parsed, with null shown
                // as "".
                obs.RawValue = Cell(row, columns, measure, false) ?? "";
                bool isQuantity = measure.Contains("_QY");
                string ctx = obs.ClassificationContext;
                if (isQuantity)
                {
                    string slot = measure.Contains("QY1") ? "1" : "2";
                    obs.Unit = Cell(row, columns, "UNIT_QY" + slot, false) ?? "";
                    string flag = Cell(row, columns, measure + "_FLAG", false);
                    obs.Status = flag ?? "";
                    // Checked in order: a null flag, then flag "M", then unit "X", then any other
                    // nonblank flag; only a blank flag with a usable unit gets a parsed Value, and
                    // every earlier case leaves Value null.
                    if (flag == null)
                    {
                        ctx += " Source quantity flag unavailable (null); no verified blank reported flag.";
                    }
                    else if (obs.Status == "M")
                    {
                        ctx += " Source quantity missing (M); numeric placeholder is not usable.";
                    }
                    else if (obs.Unit == "X")
                    {
                        ctx += " Source X unit: no quantity unit; numeric placeholder is not usable.";
                    }
                    else if (obs.Status != "")
                    {
                        ctx += " Unrecognized source quantity flag; raw flag retained and usable quantity unknown.";
                    }
                    else
                    {
                        obs.Value = Number(obs.RawValue, true, ref ctx);
                    }
                    // Runs after the flag checks, so a quantity may carry both a flag note and an
                    // unknown-unit note; only KG, NO and PCS count as known.
                    if (!KnownUnit(obs.Unit) && obs.Unit != "X")
                    {
                        ctx += " Source quantity unit unknown/unverified; no pieces or weight conversion.";
                    }
                }
                else
                {
                    obs.Value = Number(obs.RawValue, false, ref ctx);
                }
                obs.ClassificationContext = ctx;
                observations.Add(obs);
            }
            return observations;
        }

        private static void Check(Func<bool> cancelled)
        {
            // Every cancellation check first calls OpportunityAccess.RequireRead, so the
            // exceptions that call throws come out at each checkpoint along with cancellation.
            OpportunityAccess.RequireRead();
            if (cancelled != null && cancelled())
            {
                throw new OperationCanceledException("Census download cancelled.");
            }
        }

        private static bool JsonContent(string type)
        {
            // Parameters after ";" are dropped and case is ignored, so "application/json;
            // charset=utf-8" and "application/problem+json" both pass, while "text/html" fails.
            string media = (type ?? "").Split(';')[0].Trim();
            return string.Equals(media, "application/json", StringComparison.OrdinalIgnoreCase)
                || (media.StartsWith("application/", StringComparison.OrdinalIgnoreCase) && media.EndsWith("+json", StringComparison.OrdinalIgnoreCase));
        }

        public CensusReport Download(CensusQuery query, Func<bool> cancelled, Action<string> progress)
        {
            Validate(query);
            var snapshot = Copy(query);
            Check(cancelled);
            // The key is checked after the query but before any request; blank, very long or
            // control-character keys stop the download before anything is sent.
            if (string.IsNullOrWhiteSpace(apiKey) || apiKey.Length > 4096 || apiKey.Any(char.IsControl))
            {
                throw new ArgumentException("Set a protected Census API key before requesting data.");
            }
            // A single-month report points at that month's exact URL; a report spanning several
            // months has only the base endpoint, and each observation keeps its own month URL.
            var report = new CensusReport { Query = snapshot, SourceUrl = snapshot.FromMonth == snapshot.ToMonth ? BuildMonthUrl(snapshot, snapshot.FromMonth) : Endpoint, RetrievedUtc = DateTime.UtcNow, ClassificationContext = Classification };
            var queried = new List<string>();
            var published = new List<string>();
            var empty = new List<string>();
            var failed = new List<string>();
            for (int month = snapshot.FromMonth; month <= snapshot.ToMonth; month++)
            {
                Check(cancelled);
                string url = BuildMonthUrl(snapshot, month);
                string period = Period(snapshot, month);
                if (progress != null) progress("Census: querying exact " + Level(snapshot) + " " + snapshot.Product + ", " + snapshot.Partner + ", " + snapshot.Flow + ", " + period + ".");
                try
                {
                    Check(cancelled);
                    UsSourceResponse response = transport(url, apiKey, cancelled);
                    Check(cancelled);
                    // Only a 200 with a JSON media type, or a 204, counts as a reply; any other
                    // status, a null response or a non-JSON 200 is treated as a failed month.
                    if (response == null || (response.StatusCode != 204 && (response.StatusCode != 200 || !JsonContent(response.ContentType))))
                    {
                        throw Invalid("expected HTTP 200 JSON or valid no-record HTTP 204; authentication/error pages are not data.");
                    }
                    // A 204 is an empty month without parsing; otherwise the body passes through
                    // SafeJsonEvidence together with the key before ParseMonth checks it.
                    var month_observations = response.StatusCode == 204 ? new List<CensusObservation>() : ParseMonth(OpportunityUsHttp.SafeJsonEvidence(response.Body, apiKey), snapshot, month, url);
                    Check(cancelled);
                    queried.Add(period);
                    // Each measure gets a placeholder with Status "unavailable" and no Value, so a
                    // month with no record shows as missing and never as zero.
                    if (month_observations.Count == 0)
                    {
                        foreach (string measure in Measures(snapshot))
                        {
                            var missing = Observation(snapshot, month, measure, url);
                            missing.Status = "unavailable";
                            missing.ClassificationContext += " No source record for this exact query (" + (response.StatusCode == 204 ? "HTTP 204" : "header-only JSON") + "); missing is not zero.";
                            month_observations.Add(missing);
                        }
                    }
                    report.Observations.AddRange(month_observations);
                    // A month counts as published only if at least one measure parsed to a number;
                    // months with only flagged or unparseable values are listed as unavailable.
                    if (month_observations.Any(r => r.Value.HasValue))
                    {
                        published.Add(period);
                    }
                    else
                    {
                        empty.Add(period);
                    }
                }
                catch (OperationCanceledException) { throw new OperationCanceledException("Census download cancelled."); }
                catch (UnauthorizedAccessException) { throw; }
                catch (Exception)
                {
                    // Cancellation is checked before the failure is recorded, so a cancelled
                    // download is never reported as a partial one.
                    Check(cancelled);
                    // If the first month fails, no month was ever confirmed valid, so the whole
                    // download throws and no report is returned.
                    if (queried.Count == 0)
                    {
                        throw new InvalidDataException("Census query failed schema, exact-scope or source availability validation; no valid empty month was established.");
                    }
                    failed.Add(period);
                    // Stops at the first failure after a good month; e.g. months 3..5 with month 4
                    // failing give queried "2023-03", failed "2023-04", and month 5 is never
                    // requested.
                    break;
                }
            }
            Check(cancelled);
            // Complete only when every month in the window was queried; in the example above 1 of
            // 3 months gives false.
            report.ScopeComplete = queried.Count == snapshot.ToMonth - snapshot.FromMonth + 1;
            report.Coverage = "Months queried: " + string.Join(", ", queried.ToArray()) + " (" + queried.Count.ToString(CultureInfo.InvariantCulture) + "/" + (snapshot.ToMonth - snapshot.FromMonth + 1).ToString(CultureInfo.InvariantCulture) + "); published values: " + (published.Count == 0 ? "none" : string.Join(", ", published.ToArray())) + "; unavailable/no published usable values: " + (empty.Count == 0 ? "none" : string.Join(", ", empty.ToArray())) + "; failed: " + (failed.Count == 0 ? "none" : string.Join(", ", failed.ToArray())) + (report.ScopeComplete ? ". Complete query coverage does not assert all statistical months/measures are published." : ". Partial scope; remaining months were not queried and this report cannot replace a complete saved head.");
            // Collects distinct nonblank update stamps from all observations, sorted by ordinal
            // order and joined with newlines.
            report.SourceUpdatedRaw = string.Join("\n", report.Observations.Select(r => r.SourceUpdatedRaw).Where(s => s != "").Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToArray());
            report.Summary = "US Census national monthly " + (snapshot.Flow == "GEN" ? "general imports (physical arrivals)" : "consumption imports (customs-cleared entries)") + "; " + Level(snapshot) + " " + snapshot.Product + "; origin partner " + snapshot.Partner + ". Customs value, CIF value and import charges are separate whole USD measures, never added. " + (snapshot.Product.Length == 6 ? "HS6 quantities unavailable; no HTS10 suffix is inferred." : "HTS10 quantity slots retain source units and raw missing flags; no assumed pieces or net weight.") + " Missing values are not zero. Classification/concordance vintage unknown; code continuity across periods is not established. No overlapping totals, buyer list, brand share or market-size claim is calculated. " + (report.ScopeComplete ? "Requested months queried; see published/unavailable coverage." : "Partial source failure; incomplete report is not a complete saved snapshot.") + " This product uses the Census Bureau Data API but is not endorsed or certified by the Census Bureau.";
            // The revision is computed only after observations, coverage, summary and update
            // stamps are set, then copied onto every observation so each one carries the report's
            // value.
            report.Revision = CensusIdentity.Revision(report);
            foreach (CensusObservation r in report.Observations) r.Revision = report.Revision;
            Check(cancelled);
            return report;
        }
    }
}
