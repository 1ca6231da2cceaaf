using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace ValroLor {
	/// <summary>Palletizer, the rules: checks of a result and the advice on securing the load.</summary>
	public static class PalRules {
		/// <summary>
		/// Tolerance in millimetres: a top within 5 of a base still counts as touching, and an
		/// overlap of 5 or less does not count as lying under or beside.
		/// </summary>
		const int Tol = 5;

		static string K(PalPlaced p) { return p.U.Key; }
		static int OverlapLen(int a0, int a1, int b0, int b1) { return Math.Min(a1, b1) - Math.Max(a0, b0); }

		/// <summary>The checks of the result; empty list: no defects.</summary>
		public static List<string> Validate(PalPlan plan, IList<PalUnit> input, PalSettings st) {
			var f = new List<string>();
			// The list stops at 50 entries so that a bad plan cannot flood the report.
			Action<string> kom = s => { if (f.Count < 50) f.Add(s); };
			var box = plan.Box;
			var P = plan.P;
			int n = P.Count;
			for (int i = 0; i < n; i++) {
				var p = P[i];
				if (p.X < 0 || p.Y < 0 || p.Z < 0 || p.X1 > box.L || p.Y + p.Dy > box.W || p.Top > box.H)
					kom("V1 outside the container: package " + K(p));
				if (Math.Min(p.Dx, p.Dy) > box.DoorW || p.Dz > box.DoorH - st.ClearDoor)
					kom("V3 does not pass the door: package " + K(p));
				if (p.Top > box.H - st.ClearTop) kom("V4 above the stack height: package " + K(p));
				if (p.U.BottomOnly && p.Z != 0) kom("V8 floor only, not on the floor: package " + K(p));
				// Either orientation on the floor is accepted, but the height must stay the
				// package's own.
				if (p.Dz != p.U.H || (p.Dx != p.U.L || p.Dy != p.U.W) && (p.Dx != p.U.W || p.Dy != p.U.L))
					kom("V13 size placed differs from the package's: " + K(p));
			}
			for (int i = 0; i < n; i++) for (int j = i + 1; j < n; j++) {            //V2: no overlap inside
				var a = P[i]; var b = P[j];
				if (OverlapLen(a.X, a.X1, b.X, b.X1) > 0 && OverlapLen(a.Y, a.Y + a.Dy, b.Y, b.Y + b.Dy) > 0
					&& OverlapLen(a.Z, a.Top, b.Z, b.Top) > 0)
					kom("V2 overlap: packages " + K(a) + " and " + K(b));
			}
			//V5-V7: a package does not float on nothing, nor rest on a lighter or unstackable one
			var supports = new List<int>[n]; var areas = new List<double>[n];
			for (int i = 0; i < n; i++) {
				supports[i] = new List<int>(); areas[i] = new List<double>();
				var a = P[i];
				if (a.Z == 0) continue;
				double sup = 0;
				for (int j = 0; j < n; j++) {
					if (i == j) continue;
					var b = P[j];
					if (Math.Abs(b.Top - a.Z) > Tol) continue;
					int ox = OverlapLen(a.X, a.X1, b.X, b.X1), oy = OverlapLen(a.Y, a.Y + a.Dy, b.Y, b.Y + b.Dy);
					if (ox <= 0 || oy <= 0) continue;
					supports[i].Add(j); areas[i].Add((double)ox * oy); sup += (double)ox * oy;
					// A package may be up to 5 % heavier than the one under it before this counts
					// as a defect.
					if (a.U.Kg > b.U.Kg * 1.05 + 1e-9) kom("V6 on a lighter package: " + K(a) + " on " + K(b));
					if (b.U.Relax) kom("V7 an accepted package carries nothing: " + K(a) + " on " + K(b));
					else if (b.U.NoStack && !(a.U.Relax && b.U.RelaxCarry > 0)) kom("V7 on a package that is not stackable: " + K(a) + " on " + K(b));
				}
				// Support is the summed contact area against the Support percentage of the base.
				// Example: 80 % of 1000 by 800 needs 640000 mm².
				if (sup < st.Support / 100.0 * a.Dx * a.Dy - 1e-6)
					kom("V5 support " + (100.0 * sup / ((double)a.Dx * a.Dy)).ToString("0", CultureInfo.InvariantCulture) + " %: package " + K(a));
			}
			//V9: the load a package takes, shared over the contact areas and passed down to the floor
			var acc = new double[n];
			// Top-down order: every package above passes its load on before the one under it
			// passes its own share further down.
			foreach (var t in Enumerable.Range(0, n).OrderByDescending(i => P[i].Z).ThenByDescending(i => P[i].Top)) {
				// A package with no support area is on the floor or floating; its load ends here.
				double total = areas[t].Sum(); if (total <= 0) continue;
				// A package's own weight plus what it carries is split by contact area. Example:
				// 300 kg on two supports touching 600 and 200 mm² gives 225 and 75 kg.
				for (int k = 0; k < supports[t].Count; k++) acc[supports[t][k]] += (P[t].U.Kg + acc[t]) * areas[t][k] / total;
			}
			for (int i = 0; i < n; i++) {
				var u = P[i].U;
				// A negative MaxOnTop means no limit. A package that is not stackable may still
				// carry up to RelaxCarry.
				double lim = u.NoStack ? u.RelaxCarry : (u.MaxOnTop < 0 ? double.MaxValue : u.MaxOnTop);
				// An accepted package carries nothing, whatever its own limits are.
				if (u.Relax) lim = 0;
				if (acc[i] > lim + 1e-6) kom("V9 load " + acc[i].ToString("0", CultureInfo.InvariantCulture) + " kg on package " + K(P[i]) + " (limit " + lim.ToString("0", CultureInfo.InvariantCulture) + ")");
			}
			double cargo = plan.P.Sum(p => p.U.Kg);
			if (cargo > box.Payload + 1e-6 || cargo + box.Tare > box.MaxGross + 1e-6)
				kom("V10 cargo " + cargo.ToString("0", CultureInfo.InvariantCulture) + " kg + tare " + box.Tare.ToString("0", CultureInfo.InvariantCulture) + " over the max gross " + box.MaxGross.ToString("0", CultureInfo.InvariantCulture));
			var steps = plan.P.Select(p => p.Step).ToList();
			// Steps must be a permutation of 1 to n. An empty plan has no steps to check.
			if (n > 0 && (steps.Any(s => s < 1 || s > n) || steps.Distinct().Count() != n)) kom("V11 the steps are not 1 to " + n);
			for (int i = 0; i < n; i++) foreach (int j in supports[i]) {              //V11: support before the package
				var a = P[i]; var b = P[j];
				// Only a real overlap above the tolerance ties the order; a support that touches
				// only at the edge does not.
				if (OverlapLen(a.X, a.X1, b.X, b.X1) > Tol && OverlapLen(a.Y, a.Y + a.Dy, b.Y, b.Y + b.Dy) > Tol
					&& b.Step >= a.Step)
					kom("V11 package " + K(a) + " (step " + a.Step + ") before its support " + K(b) + " (step " + b.Step + ")");
			}
			for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) {                 //V12: no load behind an earlier one
				var a = P[i]; var b = P[j];
				if (i == j || b.Step >= a.Step) continue;
				// Loading goes from the far end toward the door, so an earlier package lying at or
				// beyond this one's front across the same width would block it.
				if (b.X >= a.X1 - Tol && OverlapLen(a.Y, a.Y + a.Dy, b.Y, b.Y + b.Dy) > Tol)
					kom("V12 package " + K(a) + " (step " + a.Step + ") loaded behind " + K(b) + " (step " + b.Step + ")");
			}
			//V13: the same unit one time, none invented, none overlooked
			var inSet = new HashSet<PalUnit>(input ?? new List<PalUnit>());
			var seen = new HashSet<PalUnit>();
			foreach (var q in P) {
				if (!inSet.Contains(q.U)) kom("V13 not in the input: " + K(q));
				if (!seen.Add(q.U)) kom("V13 placed twice: " + K(q));
			}
			foreach (var q in plan.Left) {
				if (!inSet.Contains(q)) kom("V13 left but not in the input: " + q.Key);
				if (!seen.Add(q)) kom("V13 both placed and left: " + q.Key);
			}
			foreach (var q in inSet) if (!seen.Contains(q)) kom("V13 neither placed nor left: " + q.Key);
			return f;
		}

		/// <summary>V13 over the whole outcome: every package placed or left exactly once, every left one with a
		///   reason, none that was not in the input.</summary>
		public static List<string> Accounted(PalOutcome o) {
			var f = new List<string>();
			var n = new Dictionary<PalUnit, int>();
			// Counts every placement over all plans and every left package, so a package both
			// placed and left reaches 2.
			foreach (var plan in o.Plans) foreach (var q in plan.P) { int v; n.TryGetValue(q.U, out v); n[q.U] = v + 1; }
			foreach (var q in o.Left) { int v; n.TryGetValue(q, out v); n[q] = v + 1; if (!o.Why.ContainsKey(q)) f.Add("V13 left without a reason: " + q.Key); }
			foreach (var q in o.Input) { int v; n.TryGetValue(q, out v); if (v != 1) f.Add("V13 package " + q.Key + " appears " + v + " times"); }
			foreach (var q in n.Keys) if (!o.Input.Contains(q)) f.Add("V13 not in the input: " + q.Key);
			return f;
		}

		/// <summary>Sliding window: the most weight over any metre of the given length; also returns where.</summary>
		public static double PerMetre(List<PalPlaced> P, int L, out int at) {
			at = 0;
			if (P.Count == 0 || L <= 0) return 0;
			// Difference array over millimetres. Each package spreads its weight evenly over its
			// length, clipped to 0 to L.
			var d = new double[L + 2];
			foreach (var p in P) if (p.Dx > 0) {
				double kgPerMM = (double)p.U.Kg / p.Dx;
				int x0 = Math.Max(0, Math.Min(L, p.X)), x1 = Math.Max(0, Math.Min(L, p.X1));
				d[x0] += kgPerMM; d[x1] -= kgPerMM;
			}
			var col = new double[L];
			double acc = 0;
			for (int k = 0; k < L; k++) { acc += d[k]; col[k] = acc; }
			// The window is one metre, or the whole length when the container is shorter.
			int w = Math.Min(1000, L);
			double sum = 0;
			for (int k = 0; k < w; k++) sum += col[k];
			double best = sum;
			for (int k = w; k < L; k++) {
				sum += col[k] - col[k - w];
				// Strictly greater, so on a tie the first window is kept; at stays 0 when the
				// first metre is the heaviest.
				if (sum > best + 1e-9) { best = sum; at = k - w + 1; }
			}
			return best;
		}

		/// <summary>Where in the loose space the strut fits, named by the largest hole across the width and a
		///   matching hole on the other side. Null or empty: mid.</summary>
		internal static string FreePlace(List<int[]> holes, int W) {
			if (holes == null || holes.Count == 0) return "palS3_mid";
			var big = holes.OrderByDescending(h => h[1] - h[0]).First();
			// A hole starting at 0 counts as on the right, one ending at W as on the left.
			bool right = big[0] == 0, left = big[1] == W;
			if (!right && !left) return "palS3_mid";
			var small = holes.Where(h => h != big && (right ? h[1] == W : h[0] == 0)).FirstOrDefault();
			// A hole on the other side at least half as wide as the largest means the strut goes
			// on both sides.
			if (small != null && 2 * (small[1] - small[0]) >= big[1] - big[0]) return "palS3_sides";
			return right ? "palS3_right" : "palS3_left";
		}

		/// <summary>The strips of the stack, ordered by where they start, then by their number.</summary>
		internal static List<List<PalPlaced>> Walls(PalPlan plan) =>
			plan.P.GroupBy(p => p.Wall).OrderBy(g => g.Min(p => p.X)).ThenBy(g => g.Key).Select(g => g.ToList()).ToList();

		/// <summary>How the load is to be secured; each rule has its entry with its arguments: S1 the space before
		///   the first package, S2 the space behind the last with the weight of the last strip, S2b that weight
		///   over 7500 kg, S3 the loose space across a strip, S4 the space between strips, S5 a package off the
		///   floor that is not held on every side, S6 pallets in the load, S7 always. Sizes in millimetres.</summary>
		public static List<PalSecure> Securing(PalPlan plan, PalSettings st) {
			var o = new List<PalSecure>();
			var box = plan.Box;
			var P = plan.P;
			int gap = st.Void;
			//A helper: the code of the message and its arguments
			Func<string, object[], PalSecure> say = (code, args) => new PalSecure { Code = code, Args = args };
			if (P.Count > 0) {
				var walls = Walls(plan);
				int first = P.Min(p => p.X);                                  //S1: the space before the first package
				if (first > 0) o.Add(say("S1", new object[] { first }));
				int lastUsed = P.Max(p => p.X1);                              //S2: the space behind the last package
				// Open space at the door end is reported only when it is larger than the Void
				// setting.
				if (box.L - lastUsed > gap) {
					// Walls are ordered by where they start, so the last one is nearest the door.
					double w = walls.Last().Sum(p => p.U.Kg);
					o.Add(say("S2", new object[] { w }));
					if (w > 7500) o.Add(say("S2b", new object[0]));
				}
				for (int k = 0; k < walls.Count; k++) {                       //S3: the loose space across each strip
					var ground = walls[k].Where(p => p.Z == 0).ToList();      //only the floor counts: the blocks rest on it
					int bestFree = 0;
					List<int[]> hole = null;
					// Each distinct start of a floor package is a cut across the width. The cut
					// with the most covered width decides the loose space of the strip.
					foreach (int x in ground.Select(p => p.X).Distinct()) {
						var spans = ground.Where(p => p.X <= x && x < p.X1).Select(p => new[] { p.Y, p.Y + p.Dy }).OrderBy(a => a[0]).ToList();
						int sum = 0, s = 0; var free = new List<int[]>();
						// Spans are sorted by start, and s is the covered edge so far, so
						// overlapping spans are counted once and only real gaps become holes.
						foreach (var a in spans) { if (a[0] > s) free.Add(new[] { s, a[0] }); if (a[1] > s) { sum += a[1] - Math.Max(a[0], s); s = a[1]; } }
						if (s < box.W) free.Add(new[] { s, box.W });
						// The first cut always sets a hole, even when nothing is covered.
						if (hole == null || sum > bestFree) { bestFree = sum; hole = free; }
					}
					if (box.W - bestFree > gap) o.Add(say("S3", new object[] { k + 1, box.W - bestFree, new PalSub(FreePlace(hole, box.W)) }));
				}
				for (int k = 0; k + 1 < walls.Count; k++) {                   //S4: the space between strips
					// The next strip's start minus this strip's furthest end; this can be negative
					// when strips interleave.
					int between = walls[k + 1].Min(p => p.X) - walls[k].Max(p => p.X1);
					if (between > gap) o.Add(say("S4", new object[] { k + 1, k + 2, between }));
				}
				// Packages without a step are listed last; ties follow the unit order.
				foreach (var p in P.Where(p => p.Z > 0).OrderBy(p => p.Step > 0 ? p.Step : int.MaxValue).ThenBy(p => p.U.Ord)) {
					//S5: a side is held when a wall or a package at the same height is within the gap; if a side
					//   is not held, the package is named with the heaviest package under it
					Func<PalPlaced, bool> blocks = q => !ReferenceEquals(q, p) && q.Z < p.Top && p.Z < q.Top;
					Func<PalPlaced, bool> alongY = q => OverlapLen(p.Y, p.Y + p.Dy, q.Y, q.Y + q.Dy) > 0;
					Func<PalPlaced, bool> alongX = q => OverlapLen(p.X, p.X1, q.X, q.X1) > 0;
					bool freeXm = p.X <= gap || P.Any(q => blocks(q) && alongY(q) && p.X - q.X1 >= 0 && p.X - q.X1 <= gap);
					bool freeXp = box.L - p.X1 <= gap || P.Any(q => blocks(q) && alongY(q) && q.X - p.X1 >= 0 && q.X - p.X1 <= gap);
					bool freeYm = p.Y <= gap || P.Any(q => blocks(q) && alongX(q) && p.Y - (q.Y + q.Dy) >= 0 && p.Y - (q.Y + q.Dy) <= gap);
					bool freeYp = box.W - (p.Y + p.Dy) <= gap || P.Any(q => blocks(q) && alongX(q) && q.Y - (p.Y + p.Dy) >= 0 && q.Y - (p.Y + p.Dy) <= gap);
					if (!(freeXm && freeXp && freeYm && freeYp)) {
						// The support named is the heaviest package under it within the tolerance.
						var under = P.Where(q => !ReferenceEquals(q, p) && Math.Abs(q.Top - p.Z) <= Tol && alongX(q) && alongY(q))
							.OrderByDescending(q => q.U.Kg).FirstOrDefault();
						o.Add(say("S5", new object[] { p.U.Key, under == null ? "-" : under.U.Key }));
					}
				}
				if (P.Any(p => p.U.Stack == "pallet")) o.Add(say("S6", new object[0]));    //S6: pallets in the load
			}
			o.Add(say("S7", new object[0]));                       //S7: always
			return o;
		}
	}

	/// <summary>The control of a run: a flag to stop, time limits and a progress callback.</summary>
	public sealed class PalCtl {
		public volatile bool Stop;
		public System.DateTime Deadline = System.DateTime.MaxValue;
		/// <summary>A hard time limit; once passed, Tick stops the run.</summary>
		public System.DateTime Hard = System.DateTime.MaxValue;
		public volatile bool HardHit;
		public int SlowMs;                  //a pause on each tick, for tests
		public long ThrowAfter;             //the counted tick that fails on purpose, for tests
		public bool RefuseAll;
		long attempts;
		int ticks;
		public System.Action<int, int, int, int> Progress;
		public System.Action Trying;
		public void Tick() {
			// Once the hard limit is hit, every later tick throws at once without reading the
			// clock again.
			if (Stop || HardHit) throw new PalStopped();
			// The clock is read only on every 64th tick, so a hard limit may be passed by up to 63
			// ticks before the run stops.
			if (((ticks = ticks + 1) & 63) == 0 && Hard != System.DateTime.MaxValue && System.DateTime.UtcNow > Hard) {
				HardHit = true;
				throw new PalStopped();
			}
			if (SlowMs > 0) System.Threading.Thread.Sleep(SlowMs);
			// A test fault counts ticks only while ThrowAfter is positive, and it fires on every
			// tick from then on.
			if (ThrowAfter > 0 && ++attempts >= ThrowAfter) throw new System.InvalidOperationException("engine fault injected by the test");
		}
		/// <summary>
		/// Late is a soft check for the caller; unlike Tick it throws nothing and reads the clock
		/// every time.
		/// </summary>
		public bool Late { get { var n = System.DateTime.UtcNow; return n > Deadline || n > Hard; } }
	}
	public sealed class PalStopped : System.Exception { public PalStopped() : base("stopped") { } }
}
