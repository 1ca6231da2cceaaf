using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor {

    /// <summary>One entry of the carrier directory.</summary>
    public class Carrier {
        public string Code = "", Name = "";
        public string[] BlPrefixes = new string[0];
        public string[] BoxPrefixes = new string[0];
        public string TrackUrl = "", LinkContainer = "", LinkBl = "", LinkStatus = "", Api = "", Status = "";
    }

    /// <summary>What the program thinks the carrier is.  <c>Basis</c> says why:
    /// "bl-prefix" and "bl-shape" look at the Bill-of-Lading number, "box-verified"
    /// at a prefix the directory lists, "box-learned" at a prefix seen on confirmed
    /// shipments, "none" when the program has no idea.
    /// Only "bl-prefix", "box-verified" and "box-learned" without alternatives are
    /// strong.</summary>
    public class CarrierGuess {
        public string Code = "";
        /// <summary>Other carriers the number could belong to, besides <c>Code</c>.</summary>
        public string[] Alternatives = new string[0];
        public string Basis = "";
        /// <summary>For "box-learned": the shipment it was read from, so the screen
        /// can say so.</summary>
        public string Ref = "";
        public bool Strong { get { return (Basis == "bl-prefix" || Basis == "box-verified" || Basis == "box-learned") && Alternatives.Length == 0; } }
    }

    /// <summary>A box prefix a person confirmed, and which shipment it was confirmed on.</summary>
    public class LearnedPrefix {
        public string Prefix = "", Carrier = "", Shipment = "", Date = "";
    }

    /// <summary>
    /// The carrier directory, read from a tab-separated table: code, name, BL
    /// prefixes, box prefixes, tracking page, link templates, link status, API
    /// and status.
    /// </summary>
    public static class Carriers {

        public static readonly List<Carrier> All = new List<Carrier>();
        public static readonly List<LearnedPrefix> Learned = new List<LearnedPrefix>();

        /// <summary>Why the file could not be read, empty when it was.</summary>
        public static string LoadError = "";

        /// <returns>True if the file was read.</returns>
        public static bool Load(string path) {
            // All is emptied before the read, so a failed load leaves the directory empty rather
            // than holding the previous table.
            All.Clear();
            LoadError = "";
            var loaded = new List<Carrier>();
            // Codes are compared without regard to case, so "maeu" and "MAEU" count as a
            // duplicate.
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try {
                foreach (var raw in InstalledReferenceTable.ReadLines(path, "ValroLor.TrackingCarriers")) {
                    if (raw.Trim() == "" || raw.TrimStart().StartsWith("#")) continue;
                    var f = raw.Split('\t');
                    // A row with fewer columns reads the missing ones as empty instead of failing.
                    Func<int, string> g = i => i < f.Length ? f[i].Trim() : "";
                    // Prefix lists may be separated by commas, spaces or both; empty pieces are
                    // dropped and the rest upper-cased, so lookups must use upper-case prefixes.
                    Func<int, string[]> pre = i => (from x in g(i).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries) select x.ToUpperInvariant()).ToArray();
                    // One bad row rejects the whole file.
                    if (g(0) == "" || g(1) == "" || !codes.Add(g(0))) throw new FormatException("Missing or duplicate carrier code/name.");
                    loaded.Add(new Carrier {
                        Code = g(0).ToUpperInvariant(), Name = g(1),
                        BlPrefixes = pre(2), BoxPrefixes = pre(3), TrackUrl = g(4),
                        LinkContainer = g(5), LinkBl = g(6), LinkStatus = g(7), Api = g(8), Status = g(9),
                    });
                }
            } catch (Exception ex) {
                // Only errors the table reader calls data errors become a load failure; any other
                // exception is rethrown.
                if (!InstalledReferenceTable.IsDataError(ex)) throw;
                LoadError = ex.Message;
                return false;
            }
            if (loaded.Count == 0) { LoadError = "The carrier directory is empty."; return false; }
            // The new rows are published only after the whole file has been read and checked.
            All.AddRange(loaded);
            return true;
        }

        /// <summary>
        /// Codes are stored upper-case and compared exactly here, so a lower-case code finds
        /// nothing.
        /// </summary>
        public static Carrier Find(string code) { return All.FirstOrDefault(c => c.Code == (code ?? "")); }

        /// <summary>
        /// An unknown code is shown as itself, and null as an empty string.
        /// </summary>
        public static string NameOf(string code) { Carrier c = Find(code); return c == null ? (code ?? "") : c.Name; }

        /// <summary>BL number shapes without a known prefix, and the carriers each
        /// may belong to, most likely first.</summary>
        private static readonly KeyValuePair<Regex, string[]>[] Shapes = {
            new KeyValuePair<Regex, string[]>(new Regex(@"^[0-9]{9}$"),    new[] { "MAEU" }),
            new KeyValuePair<Regex, string[]>(new Regex(@"^[A-Z]{3}[0-9]{7}$"), new[] { "CMDU", "APLU", "ZIMU" }),
            new KeyValuePair<Regex, string[]>(new Regex(@"^[0-9]{12}$"),   new[] { "EGLV" }),
            new KeyValuePair<Regex, string[]>(new Regex(@"^[0-9]{10}$"),   new[] { "COSU", "OOLU" }),
            new KeyValuePair<Regex, string[]>(new Regex(@"^[A-Z]{3}[0-9]{9}$"), new[] { "ARKU" }),
        };

        public static CarrierGuess FromBl(string raw) {
            var n = Iso6346.Normalize(raw);
            // The length must be above 4 so that a number that is only a prefix is not taken for a
            // BL.
            if (n.Length > 4) {
                var pre = n.Substring(0, 4);
                // When several carriers list the same prefix, the first in directory order wins.
                var c = All.FirstOrDefault(x => x.BlPrefixes.Contains(pre));
                if (c != null) return new CarrierGuess { Code = c.Code, Basis = "bl-prefix" };
            }
            // Shapes are tried in order and the first match decides; for example "ABC1234567"
            // gives CMDU with APLU and ZIMU as alternatives, leaving out any code the directory
            // lacks.
            foreach (var kv in Shapes) {
                if (!kv.Key.IsMatch(n)) continue;
                // A shape whose carriers are all missing from the directory falls through to the
                // next shape.
                var codes = kv.Value.Where(x => Find(x) != null).ToArray();
                if (codes.Length > 0) return new CarrierGuess { Code = codes[0], Alternatives = codes.Skip(1).ToArray(), Basis = "bl-shape" };
            }
            return None();
        }

        private static CarrierGuess None() { return new CarrierGuess { Basis = "none" }; }

        /// <summary>
        /// The carrier of a normalized container number, by its prefix.  Learned
        /// prefixes come first, newest confirmation first; a carrier the directory
        /// lists for the same prefix is added as an alternative.
        /// </summary>
        public static CarrierGuess FromContainer(string normalized) {
            if (normalized == null || normalized.Length < 4) return None();
            var pre = normalized.Substring(0, 4);
            // Dates are compared as ordinal strings, which orders correctly only because they are
            // written as yyyy-MM-dd.
            var said = Learned.Where(x => x.Prefix == pre && x.Carrier != "").OrderByDescending(x => x.Date, StringComparer.Ordinal).ToList();
            // Distinct keeps first occurrence, so the newest-confirmed carrier comes first.
            var codes = said.Select(x => x.Carrier).Distinct().ToList();
            var table = All.FirstOrDefault(x => x.BoxPrefixes.Contains(pre));
            // Nothing learned: only the directory can answer.
            if (codes.Count == 0) {
                if (table == null) return None();
                return new CarrierGuess { Code = table.Code, Basis = "box-verified" };
            }
            // The directory's carrier is appended last, so a learned carrier always outranks it.
            if (table != null && !codes.Contains(table.Code)) codes.Add(table.Code);
            return new CarrierGuess { Code = codes[0], Alternatives = codes.Skip(1).ToArray(), Basis = "box-learned", Ref = said[0].Shipment };
        }

        /// <summary>
        /// The BL first, then the boxes.  A strong answer wins at once; otherwise
        /// a BL that names a carrier wins over the first box that does.
        /// </summary>
        public static CarrierGuess Guess(string bl, IEnumerable<string> boxes) {
            var from_bl = FromBl(bl);
            // A strong BL answer wins without looking at any box.
            if (from_bl.Strong) return from_bl;
            CarrierGuess weak = null;
            foreach (var raw in boxes ?? new string[0]) {
                var g = FromContainer(Iso6346.Normalize(raw));
                if (g.Strong) return g;
                // Only the first weak box answer that names a carrier is kept.
                if (weak == null && g.Code != "") weak = g;
            }
            // Order of fallback: weak BL guess, then first weak box guess, then the BL result,
            // which carries Basis "none".
            return from_bl.Code != "" ? from_bl : (weak ?? from_bl);
        }

        public const string TrackTraceContainer = "https://www.track-trace.com/container";
        public const string TrackTraceBl = "https://www.track-trace.com/bol";
        public const string VesselFinder = "https://www.vesselfinder.com/";

        /// <summary>The URL that opens best, with the number already in it.
        /// An unknown carrier gets track-trace.com; a carrier without a tracking
        /// page gets nothing; a link template is used only when its status is
        /// "observed" or "tested", otherwise the carrier's tracking page.</summary>
        public static string TrackLink(Carrier c, string number, bool isContainer) {
            if (c == null) return isContainer ? TrackTraceContainer : TrackTraceBl;
            if ((c.TrackUrl ?? "") == "") return "";
            var template = isContainer ? c.LinkContainer : c.LinkBl;
            // Without a template, or with a template not marked "observed" or "tested", the plain
            // tracking page is returned.
            if ((template ?? "") == "" ||
                (c.LinkStatus != "observed" && c.LinkStatus != "tested")) return c.TrackUrl;
            var typed = Iso6346.Normalize(number);
            // For ONEY BL numbers the typed "ONEY" prefix is dropped before going into the
            // template, but only when something follows it.
            if (c.Code == "ONEY" && !isContainer && typed.StartsWith("ONEY") && typed.Length > 4) typed = typed.Substring(4);
            // The number is escaped so that any character left after normalizing cannot break the
            // URL.
            return template.Replace("{n}", Uri.EscapeDataString(typed));
        }

        /// <summary>
        /// The prefix is lower-cased to build the page path.
        /// </summary>
        public static string BicPage(string prefix) { return "https://www.bic-code.org/bic-codes/" + (prefix ?? "").ToLowerInvariant() + "/"; }
    }
}
