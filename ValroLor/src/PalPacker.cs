/*
 * Packs box units into a container one wall section at a time, finding positions from a sorted set
 * of candidate corner points and checking each placement before it is recorded. Open sets the
 * x-range of a section and seeds one candidate point at its back floor corner. TryPlace or PlaceAt
 * then call Fits, which checks bounds, payload, overlap, support, stacking load and weight limits,
 * and Commit, which records the unit and adds new candidate points. A coarse grid of placed-item
 * indices keeps every geometric query local. Load carried by each placed unit is passed down
 * through its supporters, and a per-x density array enforces a weight cap per 1000-unit window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor
{
    internal sealed class PalPacker
    {
        /// <summary>
        /// Cell is the side length of a spatial grid cell; HeightTol is how far a neighbour's top
        /// may differ from z and still count as support.
        /// </summary>
        const int Cell = 200, HeightTol = 5;
        /// <summary>
        /// A unit may weigh at most 5% more than any unit it rests on.
        /// </summary>
        const double HeavyTol = 1.05;

        readonly PalBox S;
        readonly double MinSupport;
        readonly PalCtl C;
        /// <summary>
        /// Total weight placed across all sections; Open does not reset it, and Fits checks it
        /// against the container payload.
        /// </summary>
        public double Kg;
        public readonly int Hmax;

        /// <summary>
        /// Each cell lists the indices into P of placed units whose footprint touches it, at index
        /// ix * gy + iy.
        /// </summary>
        readonly List<int>[] grid;
        readonly int gx, gy;
        /// <summary>
        /// stamp[i] == stampNo marks index i as already returned by the current Near query, so
        /// nothing needs clearing between queries.
        /// </summary>
        int[] stamp = new int[16];
        int stampNo;

        public readonly List<PalPlaced> P = new List<PalPlaced>();
        public long Attempts, CapFails;
        /// <summary>
        /// Units that were rejected only because of the section cap or the window cap.
        /// </summary>
        public readonly HashSet<PalUnit> CapHit = new HashSet<PalUnit>();
        PalUnit cur;

        /// <summary>
        /// Weight per unit of length along x; a unit's weight is spread evenly over its length when
        /// committed.
        /// </summary>
        readonly double[] dens;
        readonly double metreCap;

        public PalPacker(PalBox s, double minSupport, int hmax, PalCtl c, double metreCap)
        {
            S = s; MinSupport = minSupport; Hmax = hmax; C = c;
            // The extra cell covers the remainder, e.g. L = 1360 gives 7 cells spanning 0..1399.
            gx = s.L / Cell + 1; gy = s.W / Cell + 1;
            grid = new List<int>[gx * gy];
            for (int i = 0; i < grid.Length; i++) grid[i] = new List<int>();
            this.metreCap = metreCap;
            this.dens = new double[Math.Max(1, s.L)];
        }

        /// <summary>
        /// Checks every 1000-unit window along x that overlaps [x, x+dx), adding this unit's weight
        /// per length to the committed densities. A cap of zero or less disables the check.
        /// </summary>
        bool MetreOk(int x, int dx, double kg)
        {
            if (metreCap <= 0 || dx <= 0) return true;
            int n = dens.Length, w = Math.Min(1000, n);
            // a and b are the first and last window starts that touch the unit, clamped to the
            // array. For n = 5000, x = 2500, dx = 400 they are 1501 and 2899.
            int a = Math.Max(0, Math.Min(n - w, x - w + 1));
            int b = Math.Max(0, Math.Min(n - w, x + dx - 1));
            double per = kg / dx;
            double sum = 0;
            for (int i = a; i < a + w; i++) sum += dens[i] + (i >= x && i < x + dx ? per : 0);
            if (sum > metreCap + 1e-6) return false;
            // Slides the window one step: the position entering on the right is added and the one
            // leaving on the left is removed, each with the unit's share if inside it.
            for (int m = a + 1; m <= b; m++)
            {
                int out1 = m - 1, in1 = m + w - 1;
                sum += dens[in1] + (in1 >= x && in1 < x + dx ? per : 0)
                     - dens[out1] - (out1 >= x && out1 < x + dx ? per : 0);
                if (sum > metreCap + 1e-6) return false;
            }
            return true;
        }

        // eerste toegestane xpos voor dit stuk; -1 als nooit (of limiet bereikt)
        public int Room(PalUnit b, int from)
        {
            if (metreCap <= 0) return -1;
            // Scans in steps of 10 for at most 1000 units past from. Only length, width and the
            // window cap are tested, not overlap or sections.
            for (int xx = Math.Max(0, from); xx < S.L && xx <= from + 1000; xx += 10)
            {
                bool any = false;
                foreach (var d in Orients(b))
                {
                    if (d[1] > S.W || xx + d[0] > S.L) continue;
                    any = true;
                    if (MetreOk(xx, d[0], b.Kg)) return xx;
                }
                // No orientation fits at this x, and a larger x cannot help, so the scan stops.
                if (!any) return -1;
            }
            return -1;
        }

        /// <summary>
        /// Yields each placed index whose footprint shares a grid cell with the rectangle, once per
        /// query even if it spans several cells.
        /// </summary>
        IEnumerable<int> Near(int x, int y, int dx, int dy)
        {
            int gxA = Math.Max(0, x / Cell), gxB = Math.Min(gx - 1, (x + dx - 1) / Cell);
            int gyA = Math.Max(0, y / Cell), gyB = Math.Min(gy - 1, (y + dy - 1) / Cell);
            if (stamp.Length < P.Count + 1) Array.Resize(ref stamp, Math.Max(P.Count + 1, stamp.Length * 2));
            stampNo++;
            for (int ix = gxA; ix <= gxB; ix++)
                for (int iy = gyA; iy <= gyB; iy++)
                    foreach (int i in grid[ix * gy + iy])
                    {
                        if (stamp[i] == stampNo) continue;
                        stamp[i] = stampNo;
                        yield return i;
                    }
        }

        /// <summary>
        /// Intervals are half-open, so units that only touch faces do not overlap.
        /// </summary>
        bool Overlap(int x, int y, int z, int dx, int dy, int dz)
        {
            foreach (int i in Near(x, y, dx, dy))
            {
                var q = P[i];
                if (x < q.X + q.Dx && q.X < x + dx &&
                    y < q.Y + q.Dy && q.Y < y + dy &&
                    z < q.Z + q.Dz && q.Z < z + dz) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the highest top at or below z among units covering the point (x, y), or 0 for
        /// the floor.
        /// </summary>
        int DropZ(int x, int y, int z)
        {
            int zz = 0;
            foreach (int i in Near(x, y, 1, 1))
            {
                var q = P[i];
                if (x >= q.X && x < q.X + q.Dx && y >= q.Y && y < q.Y + q.Dy &&
                    q.Top <= z && q.Top > zz) zz = q.Top;
            }
            return zz;
        }

        /// <summary>
        /// Moves a point at height z back toward xmin to the nearest right face of a unit that
        /// covers row y at that height.
        /// </summary>
        int PushX(int x, int y, int z, int xmin)
        {
            int xx = xmin;
            foreach (int i in Near(xmin, y, Math.Max(1, x - xmin), 1))
            {
                var q = P[i];
                int zz = q.X + q.Dx;
                if (zz <= x && zz > xx && y >= q.Y && y < q.Y + q.Dy &&
                    z >= q.Z && z < q.Top) xx = zz;
            }
            return xx;
        }

        /// <summary>
        /// Same projection along y toward 0, against the far faces of units covering column x.
        /// </summary>
        int PushY(int x, int y, int z)
        {
            int yy = 0;
            foreach (int i in Near(x, 0, 1, Math.Max(1, y)))
            {
                var q = P[i];
                int zz = q.Y + q.Dy;
                if (zz <= y && zz > yy && x >= q.X && x < q.X + q.Dx &&
                    z >= q.Z && z < q.Top) yy = zz;
            }
            return yy;
        }

        /// <summary>
        /// Only rotations about the vertical axis are tried; a square footprint yields one
        /// orientation.
        /// </summary>
        internal static IEnumerable<int[]> Orients(PalUnit b)
        {
            yield return new[] { b.L, b.W, b.H };
            if (b.L != b.W) yield return new[] { b.W, b.L, b.H };
        }

        /// <summary>
        /// Length is not checked, because the unit is taken to enter lengthwise; clear is headroom
        /// deducted from the door height.
        /// </summary>
        public static bool FitsDoor(PalUnit b, PalBox s, int clear)
        {
            foreach (var d in Orients(b))
                if (d[1] <= s.DoorW && d[2] <= s.DoorH - clear) return true;
            return false;
        }

        // kunnen de dragende stukken, en wat daar weer onder staat, het extra
        // gewicht nog hebben; add telt per stuk op wat er in deze proef bijkomt
        bool CanCarry(List<int> sup, List<double> share, double w, Dictionary<int, double> add, int depth)
        {
            // Support chains deeper than 60 are rejected.
            if (depth > 60) return false;
            for (int k = 0; k < sup.Count; k++)
            {
                var q = P[sup[k]];
                double part = w * share[k];
                double m;
                // add totals the extra load that this trial puts on each supporter, so a unit
                // reached through several paths is charged for all of them.
                add.TryGetValue(sup[k], out m);
                m += part;
                add[sup[k]] = m;
                // A relaxed unit may rest directly on NoStack units that have a positive
                // RelaxCarry, which then replaces MaxOnTop; this applies only at the first level.
                bool relax = cur != null && cur.Relax && depth == 0 && q.U.RelaxCarry > 0;
                if (q.U.NoStack && !relax) return false;
                double cap = relax ? q.U.RelaxCarry : q.U.MaxOnTop;
                // A negative cap means no limit.
                if (cap >= 0 && q.Load + m > cap + 1e-6) return false;
                if (!CanCarry(q.Sup, q.Share, part, add, depth + 1)) return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the load that CanCarry accepted, splitting w by each supporter's shares all the
        /// way down.
        /// </summary>
        void Carry(List<int> sup, List<double> share, double w)
        {
            for (int k = 0; k < sup.Count; k++)
            {
                var q = P[sup[k]];
                double part = w * share[k];
                q.Load += part;
                Carry(q.Sup, q.Share, part);
            }
        }

        /// <summary>
        /// Each coordinate takes 21 bits, so sorted keys order by z, then x, then y.
        /// </summary>
        static long Key(int x, int y, int z) { return ((long)z << 42) | ((long)x << 21) | (long)y; }

        // punten waar iets kan staan; eerst één punt achterin de wand
        readonly SortedSet<long> eps = new SortedSet<long>();
        public int X0, X1;
        public int WallNo;
        public double WallKg;
        public double WallCap = double.MaxValue;

        /// <summary>
        /// Only WallKg is reset; placed units and Kg carry over into the next section.
        /// </summary>
        public void Open(int x0, int x1, int wall)
        {
            X0 = x0; X1 = x1; WallNo = wall;
            eps.Clear(); eps.Add(Key(x0, 0, 0));
            WallKg = 0;
        }

        /// <summary>
        /// Points outside the section, the width or the height limit are dropped, and duplicates
        /// merge in the set.
        /// </summary>
        void AddEp(int x, int y, int z)
        {
            if (x < X0 || x >= X1 || y < 0 || y >= S.W || z < 0 || z >= Hmax) return;
            eps.Add(Key(x, y, z));
        }

        bool Fits(PalUnit b, int x, int y, int z, int dx, int dy, int dz,
            out List<int> sup, out List<double> share)
        {
            sup = null; share = null;
            Attempts++;
            if (C != null) C.Tick();
            // cur lets CanCarry see whether the unit being tried is relaxed.
            cur = b;
            if (x < X0 || x + dx > X1 || y < 0 || y + dy > S.W || z + dz > Hmax) return false;
            if (Kg + b.Kg > S.Payload + 1e-6) return false;
            // The section cap is only reported after the geometric and support checks, so CapFails
            // counts units that would otherwise have fitted.
            bool wallFull = WallKg + b.Kg > WallCap + 1e-6;
            if (b.BottomOnly && z > 0) return false;
            if (Overlap(x, y, z, dx, dy, dz)) return false;
            sup = new List<int>(); share = new List<double>();
            if (z > 0)
            {
                double area = 0;
                foreach (int i in Near(x, y, dx, dy))
                {
                    var q = P[i];
                    if (Math.Abs(q.Top - z) > HeightTol) continue;
                    int ox = Math.Min(x + dx, q.X + q.Dx) - Math.Max(x, q.X);
                    int oy = Math.Min(y + dy, q.Y + q.Dy) - Math.Max(y, q.Y);
                    if (ox > 0 && oy > 0)
                    {
                        // A supporter of 20 kg lets at most 21 kg rest on it.
                        if (b.Kg > q.U.Kg * HeavyTol) return false;
                        sup.Add(i); share.Add((double)ox * oy); area += (double)ox * oy;
                    }
                }
                // With MinSupport 0.6 a 1200 by 800 footprint needs 576000 of covered area.
                if (area < MinSupport * dx * dy - 1e-6) return false;
                // Shares become fractions of the supporting area and add up to 1.
                for (int k = 0; k < share.Count; k++) share[k] /= area;
                if (!CanCarry(sup, share, b.Kg, new Dictionary<int, double>(), 0)) return false;
            }
            // wand of strekkende meter te zwaar: telt als capaciteitsfout
            if (wallFull || !MetreOk(x, dx, b.Kg)) { CapHit.Add(b); CapFails++; return false; }
            return true;
        }

        void Commit(PalUnit b, int x, int y, int z, int dx, int dy, int dz,
            List<int> sup, List<double> share)
        {
            var q = new PalPlaced { U = b, X = x, Y = y, Z = z, Dx = dx, Dy = dy, Dz = dz, Sup = sup, Share = share, Wall = WallNo };
            P.Add(q);
            int idx = P.Count - 1;
            Kg += b.Kg; WallKg += b.Kg;
            if (metreCap > 0)
            {
                double per = b.Kg / dx;
                for (int i = Math.Max(0, x); i < x + dx && i < dens.Length; i++) dens[i] += per;
            }
            // The unit is listed in every cell its footprint touches.
            for (int ix = x / Cell; ix <= (x + dx - 1) / Cell && ix < gx; ix++)
                for (int iy = y / Cell; iy <= (y + dy - 1) / Cell && iy < gy; iy++)
                    grid[ix * gy + iy].Add(idx);
            if (z > 0) Carry(sup, share, b.Kg);
            // The point just used is removed, and new candidates go to the right of, in front of
            // and on top of the unit, each also projected back or dropped onto the surface below.
            eps.Remove(Key(x, y, z));
            AddEp(x + dx, y, z);
            AddEp(x + dx, PushY(x + dx, y, z), z);
            AddEp(x + dx, y, DropZ(x + dx, y, z));
            AddEp(x, y + dy, z);
            AddEp(PushX(x, y + dy, z, X0), y + dy, z);
            AddEp(x, y + dy, DropZ(x, y + dy, z));
            AddEp(x, y, z + dz);
            AddEp(PushX(x, y, z + dz, X0), y, z + dz);
            AddEp(x, PushY(x, y, z + dz), z + dz);
        }

        // één stuk op een gegeven plek; lukt het niet dan wordt niets geplaatst
        public bool PlaceAt(PalUnit b, int x, int y, int z, int dx, int dy, int dz)
        {
            if (!Fits(b, x, y, z, dx, dy, dz, out var sup, out var share)) return false;
            Commit(b, x, y, z, dx, dy, dz, sup, share);
            return true;
        }

        public bool TryPlace(PalUnit b)
        {
            // Points are tried in key order, lowest level first, and the first point and
            // orientation that fit are committed.
            foreach (long k in eps.ToList())
            {
                int z = (int)(k >> 42), x = (int)((k >> 21) & 0x1FFFFF), y = (int)(k & 0x1FFFFF);
                // Keys sort by z first, so once z > 0 every remaining point is above the floor.
                if (b.BottomOnly && z > 0) break;
                foreach (var d in Orients(b))
                {
                    if (!Fits(b, x, y, z, d[0], d[1], d[2], out var sup, out var share)) continue;
                    Commit(b, x, y, z, d[0], d[1], d[2], sup, share);
                    return true;
                }
            }
            return false;
        }
    }
}
