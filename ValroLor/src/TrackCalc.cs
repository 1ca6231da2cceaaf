using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValroLor {
    /// <summary>
    /// Reads a shipment's tracking: the step timeline (typed rows and per-container carrier rows),
    /// the arrival date and how it moved, the free-time clocks per container and the issues shown
    /// in the landed-cost reading list. Pure logic on ShipTracking, no screen and no network.
    /// </summary>
    public static class TrackCalc {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Every step shown on the tracking tab: the main timeline, then the container clocks.
        /// </summary>
        public static readonly List<string> Steps = Dcsa.Timeline.Concat(Dcsa.Clocks).ToList();

        /// <summary>The journey box (Stage index) each step puts the shipment in.</summary>
        static readonly Dictionary<string, int> StageOf = new Dictionary<string, int> {
            { "BOOKED", (int)Stage.Factory }, { "LOADED", (int)Stage.ExportPort },
            { "DEPARTED", (int)Stage.MainCarriage }, { "TRANSHIP", (int)Stage.MainCarriage },
            { "ARRIVED", (int)Stage.DestPort }, { "DISCHARGED", (int)Stage.DestPort },
            { "CUSTOMS_RELEASED", (int)Stage.Customs }, { "GATE_OUT_FULL", (int)Stage.LocalTransport },
            { "DELIVERED", (int)Stage.Warehouse }, { "EMPTY_RETURNED", (int)Stage.Warehouse } };

        /// <summary>One step as shown: Have and Of count the containers when only some of them
        /// reported the step (Have is 0 when the step is complete or shipment-wide).</summary>
        public class StepView {
            public string Planned = "", Actual = "", Place = "", Note = "", Source = "";
            public int Have, Of;
        }

        /// <summary>"yyyy-MM-dd" or "yyyy-MM-dd HH:mm" to its date (midnight); anything else is null.</summary>
        public static DateTime? Date(string v) {
            DateTime d;
            if (v == null || v.Length < 10) return null;
            return DateTime.TryParseExact(v.Substring(0, 10), "yyyy-MM-dd", IC, DateTimeStyles.None, out d) ? d : (DateTime?)null;
        }

        /// <summary>
        /// The shipment-wide row of a step (no container), created on request as a typed row.
        /// </summary>
        public static Milestone Typed(ShipTracking t, string key, bool create) {
            Milestone m = t.Milestones.FirstOrDefault(x => x.Code == key && (x.Box ?? "") == "");
            if (m == null && create) { m = new Milestone { Code = key, Source = "manual" }; t.Milestones.Add(m); }
            return m;
        }

        /// <summary>
        /// The actual date of a step for one container; a shipment-wide actual covers every
        /// container. "" when none is known.
        /// </summary>
        public static string ActualFor(ShipTracking t, string key, string box) {
            box = box ?? "";
            Milestone m = box == "" ? null : t.Milestones.FirstOrDefault(x => x.Code == key && x.Box == box && (x.Actual ?? "") != "");
            if (m == null) m = t.Milestones.FirstOrDefault(x => x.Code == key && (x.Box ?? "") == "" && (x.Actual ?? "") != "");
            return m == null ? "" : m.Actual;
        }

        static List<string> BoxesOf(ShipTracking t, IEnumerable<Milestone> rows) {
            List<string> boxes = t.Boxes.Select(b => b.Number).ToList();
            return boxes.Count > 0 ? boxes : rows.Select(m => m.Box).Where(b => (b ?? "") != "").Distinct().ToList();
        }

        public static StepView View(ShipTracking t, string key) {
            var v = new StepView();
            List<Milestone> rows = t.Milestones.Where(m => m.Code == key).ToList();
            Milestone top = rows.FirstOrDefault(m => (m.Box ?? "") == "");
            List<Milestone> boxRows = rows.Where(m => (m.Box ?? "") != "").ToList();
            // A typed plan wins; otherwise the latest plan a container reported.
            v.Planned = top != null && (top.Planned ?? "") != "" ? top.Planned
                : boxRows.Select(m => m.Planned ?? "").Where(x => x != "").OrderBy(x => x, StringComparer.Ordinal).LastOrDefault() ?? "";
            Milestone shown = null;
            if (top != null && (top.Actual ?? "") != "") shown = top;
            else {
                List<string> boxes = BoxesOf(t, rows);
                List<Milestone> done = boxRows.Where(m => (m.Actual ?? "") != "" && boxes.Contains(m.Box)).ToList();
                if (done.Count > 0) {
                    // The latest report is shown; while some containers are still missing it the
                    // count says how many reported.
                    shown = done.OrderBy(m => m.Actual, StringComparer.Ordinal).Last();
                    int have = done.Select(m => m.Box).Distinct().Count();
                    v.Of = boxes.Count;
                    v.Have = have < boxes.Count ? have : 0;
                }
            }
            if (shown != null) { v.Actual = shown.Actual; v.Place = shown.Place ?? ""; v.Note = shown.Note ?? ""; v.Source = shown.Source ?? ""; }
            if (top != null) {
                if (v.Place == "") v.Place = top.Place ?? "";
                if (v.Note == "") v.Note = top.Note ?? "";
                if (v.Source == "") v.Source = top.Source ?? "";
            }
            return v;
        }

        /// <summary>The arrival at the port of discharge: the actual once complete, else the plan.</summary>
        public static string Eta(ShipTracking t) {
            if (t == null) return "";
            StepView v = View(t, "ARRIVED");
            return v.Actual != "" && v.Have == 0 ? v.Actual : v.Planned;
        }

        /// <summary>Adds the current arrival date to the ETA history when it differs from the last one logged.</summary>
        public static void LogEta(ShipTracking t, string seen, string source) {
            string eta = Eta(t);
            EtaChange last = t.EtaLog.LastOrDefault();
            if (last == null ? eta == "" : last.Eta == eta) return;
            t.EtaLog.Add(new EtaChange { Seen = seen ?? "", Eta = eta, Source = source ?? "" });
        }

        /// <summary>
        /// Days the arrival moved since the first ETA logged (later is positive); saw is when that
        /// first ETA was seen. 0 when either date is unknown.
        /// </summary>
        public static int EtaDrift(ShipTracking t, out string saw) {
            saw = "";
            if (t == null) return 0;
            EtaChange first = t.EtaLog.FirstOrDefault(x => Date(x.Eta).HasValue);
            DateTime? now = Date(Eta(t));
            if (first == null || !now.HasValue) return 0;
            saw = first.Seen;
            return (now.Value - Date(first.Eta).Value).Days;
        }

        /// <summary>The furthest journey box (Stage index) a reported step reached, or -1.</summary>
        public static int StageReached(ShipTracking t) {
            int best = -1;
            foreach (string key in Steps)
                if (View(t, key).Actual != "") best = Math.Max(best, StageOf[key]);
            return best;
        }

        /// <summary>The step reported last (latest actual date; later in the list on a tie), or "".</summary>
        public static string LastStep(ShipTracking t) {
            string best = "", when = "";
            foreach (string key in Steps) {
                string a = View(t, key).Actual;
                if (a != "" && string.CompareOrdinal(a, when) >= 0) { best = key; when = a; }
            }
            return best;
        }

        /// <summary>Delivered to the buyer (every container).</summary>
        public static bool Done(ShipTracking t) {
            StepView v = View(t, "DELIVERED");
            return v.Actual != "" && v.Have == 0;
        }

        public static bool IsOpen(ShipTracking t) { return !t.Closed && !Done(t); }

        /// <summary>Anything to follow: a document number, a container or a dated step.</summary>
        public static bool HasData(ShipTracking t) {
            return (t.MasterBl ?? "") != "" || (t.HouseBl ?? "") != "" || (t.Booking ?? "") != "" || (t.Awb ?? "") != ""
                || t.Boxes.Count > 0 || t.Milestones.Any(m => (m.Planned ?? "") != "" || (m.Actual ?? "") != "");
        }

        /// <summary>
        /// The value read back from a box: an equal value keeps the stored one, so 50.00 typed over
        /// 50 does not count as a change.
        /// </summary>
        public static decimal Kept(decimal typed, decimal current) { return typed == current ? current : typed; }

        /// <summary>The free-time clocks of every container (one shipment-wide clock set without containers).</summary>
        public static List<TrackClock> Clocks(ShipTracking t, DateTime today) {
            var list = new List<TrackClock>();
            List<string> boxes = t.Boxes.Select(b => b.Number).ToList();
            if (boxes.Count == 0) boxes.Add("");
            foreach (string box in boxes) {
                DateTime? dis = Date(ActualFor(t, "DISCHARGED", box)) ?? Date(ActualFor(t, "ARRIVED", box));
                DateTime? gate = Date(ActualFor(t, "GATE_OUT_FULL", box)) ?? Date(ActualFor(t, "DELIVERED", box));
                DateTime? back = Date(ActualFor(t, "EMPTY_RETURNED", box));
                if (t.CombinedDnD) Clock(list, t, box, "DND", dis, back, t.DemurrageDays, t.DemurrageRate, today);
                else {
                    Clock(list, t, box, "DEM", dis, gate, t.DemurrageDays, t.DemurrageRate, today);
                    Clock(list, t, box, "DET", gate, back, t.DetentionDays, t.DetentionRate, today);
                }
                Clock(list, t, box, "STO", dis, gate, t.StorageDays, t.StorageRate, today);
            }
            return list;
        }

        static void Clock(List<TrackClock> list, ShipTracking t, string box, string kind, DateTime? start, DateTime? end, int days, decimal rate, DateTime today) {
            // A clock runs only with a start date and free days given (-1 means not given).
            if (!start.HasValue || days < 0) return;
            DateTime lastFree = start.Value.AddDays(days - (t.FirstDayCounts ? 1 : 0));
            DateTime asOf = end.HasValue ? end.Value : today.Date;
            list.Add(new TrackClock {
                Start = start.Value, Ended = end.HasValue, FreeDays = days, Rate = rate, Box = box, Kind = kind,
                F = new FreeTime { LastFree = lastFree, Over = Math.Max(0, (asOf - lastFree).Days), Left = Math.Max(0, (lastFree - asOf).Days) } });
        }

        /// <summary>3 over the free time, 2 at most two free days left, 1 otherwise.</summary>
        public static int Level(TrackClock c) {
            return c.F.Over > 0 ? 3 : !c.Ended && c.F.Left <= 2 ? 2 : 1;
        }

        /// <summary>The most urgent clock: running, or ended over the free time. Null when none.</summary>
        public static TrackClock Worst(ShipTracking t, DateTime today) {
            return Clocks(t, today).Where(c => !c.Ended || c.F.Over > 0)
                .OrderByDescending(Level).ThenByDescending(c => c.F.Over).ThenBy(c => c.F.Left).FirstOrDefault();
        }

        /// <summary>
        /// Reading-list items for a shipment: containers kept with a wrong check digit, steps dated
        /// out of order, and free time left or exceeded. When the extra cost would fall on us
        /// (stranded), a final or received shipment is also flagged as probably too cheap.
        /// </summary>
        public static List<TrackIssue> Issues(Shipment s, DateTime today, bool stranded) {
            var list = new List<TrackIssue>();
            ShipTracking t = s.Tracking;
            if (t == null) return list;
            foreach (TrackedBox b in t.Boxes.Where(b => b.CheckAccepted))
                list.Add(new TrackIssue { Level = 1, Text = L.F("tkBoxKeptIssue", Iso6346.Pretty(b.Number)) });
            string prevKey = null; DateTime prev = DateTime.MinValue;
            foreach (string key in Dcsa.Timeline) {
                StepView v = View(t, key);
                DateTime? d = Date(v.Actual);
                if (!d.HasValue) continue;
                if (prevKey != null && d.Value < prev)
                    list.Add(new TrackIssue { Level = 2, Text = L.F("tkOrderWarn", L.T("tkM_" + key), L.T("tkM_" + prevKey)) });
                prevKey = key; prev = d.Value;
            }
            if (t.Closed) return list;
            bool over = false;
            foreach (var g in Clocks(t, today).Where(c => !c.Ended || c.F.Over > 0).GroupBy(c => c.Kind + "|" + c.F.LastFree.Ticks + "|" + c.Ended + "|" + c.F.Over)) {
                TrackClock c = g.First();
                string name = L.T("tkClock_" + c.Kind);
                if (c.F.Over > 0) {
                    over = true;
                    list.Add(new TrackIssue { Level = Level(c), Text = L.F("tkFreeOver", name, c.F.Over, c.F.LastFree.AddDays(1).ToString("yyyy-MM-dd", IC)) });
                    int n = g.Count(x => x.Box != "");
                    if (c.Rate > 0 && n > 0)
                        list.Add(new TrackIssue { Level = Level(c), Text = L.F("tkFreeCost", c.F.Over,
                            (c.Rate.ToString("0.##", L.DisplayCulture) + " " + (t.RateCurrency ?? "")).Trim(), n,
                            ((c.F.Over * c.Rate * n).ToString("N2", L.DisplayCulture) + " " + (t.RateCurrency ?? "")).Trim()) });
                }
                else list.Add(new TrackIssue { Level = Level(c), Text = L.F("tkFreeLeft", name, c.F.Left, c.F.LastFree.ToString("yyyy-MM-dd", IC)) });
            }
            if (over && stranded && s.Status == "final") list.Add(new TrackIssue { Level = 3, Text = L.T("tkFinalUnder") });
            if (over && stranded && s.Status == "received") list.Add(new TrackIssue { Level = 3, Text = L.T("tkReceivedUnder") });
            return list;
        }
    }
}
