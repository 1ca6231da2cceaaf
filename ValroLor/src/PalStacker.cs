using System;
using System.Collections.Generic;

namespace ValroLor
{
    // Loads cases onto one pallet. Each case goes to the lowest free corner where it fits; the cases it
    // rests on share its weight by the area they bear, so it must rest fully on the deck or on case tops.
    // Cases not marked upright may also be turned onto any side.
    internal sealed class PalStacker
    {
        private const int Cell = 200;
        private const int Tol = 5;                // mm. Case tops that round differently are still flat.
        private const double Heavy = 1.05;
        private readonly int PL, PW, Hmax;
        private readonly double MaxKg;
        public readonly List<PalCtnAt> P = new List<PalCtnAt>();
        public readonly HashSet<string> Parts = new HashSet<string>(StringComparer.Ordinal);
        public double Kg;
        public long Vol;
        private readonly SortedSet<long> eps = new SortedSet<long>();       // Pack key: z<<42 | x<<21 | y
        private readonly List<int>[] grid;      // Spatial hash over the plan. A case sits only in its cells.
        private readonly int gx, gy;
        private int[] stamp = new int[16];      // Which cases the current lookup has already visited
        private int stampNo;
        private int failCount = -1;             // No point retrying a shape once the load has not changed
        private string failShape;
        private readonly List<int[]> failBig = new List<int[]>();   // Sizes that found no place once.
        private int failBigCount = -1;                              // Larger or equal sizes are now hopeless.

        public PalStacker(int l, int w, int hmax, double maxKg)
        {
            PL = l; PW = w; Hmax = hmax; MaxKg = maxKg;
            gx = l / Cell + 1; gy = w / Cell + 1;
            grid = new List<int>[gx * gy];
            for (int i = 0; i < grid.Length; i++) grid[i] = new List<int>();
            eps.Add(Key(0, 0, 0));
        }

        /// <summary>
        /// Packs z above x above y, so sorting the keys orders corners by height first, then x,
        /// then y. x and y each get 21 bits, so a value of 2^21 or more spills into the next field.
        /// </summary>
        private static long Key(int x, int y, int z) { return ((long)z << 42) + ((long)x << 21) + y; }

        // Cases whose plan shares a grid cell with the given box, each once.
        private IEnumerable<int> Near(int x, int y, int dx, int dy)
        {
            // Each lookup takes a new stamp number, so marks left by earlier lookups never need
            // clearing. A case that spans several cells is still yielded once.
            stampNo++;
            if (stamp.Length < P.Count + 1)
                Array.Resize(ref stamp, Math.Max(P.Count + 1, stamp.Length * 2));
            // The end cell uses the last millimetre the box covers, so a box that ends exactly on
            // a cell edge does not reach into the next cell.
            int x0 = Math.Max(0, x / Cell), x1 = Math.Min(gx - 1, (x + dx - 1) / Cell);
            int y0 = Math.Max(0, y / Cell), y1 = Math.Min(gy - 1, (y + dy - 1) / Cell);
            for (int ix = x0; ix <= x1; ix++)
                for (int iy = y0; iy <= y1; iy++)
                    foreach (int i in grid[ix * gy + iy])
                        if (stamp[i] != stampNo) { stamp[i] = stampNo; yield return i; }
        }

        // Does the box hit a case already placed?
        private bool Overlap(int x, int y, int z, int dx, int dy, int dz)
        {
            foreach (int i in Near(x, y, dx, dy))
            {
                var c = P[i];
                if (x < c.X + c.Dx && c.X < x + dx && y < c.Y + c.Dy && c.Y < y + dy
                    && z < c.Z + c.Dz && c.Z < z + dz) return true;
            }
            return false;
        }

        // The highest case top over the point x, y that is not above z; the deck if there is none.
        private int DropZ(int x, int y, int z)
        {
            int t = 0;
            foreach (int i in Near(x, y, 1, 1))
            {
                var c = P[i];
                if (x >= c.X && x < c.X + c.Dx && y >= c.Y && y < c.Y + c.Dy && c.Top <= z && c.Top > t) t = c.Top;
            }
            return t;
        }

        // The furthest end face of a case that crosses the line at y and height z and ends not past x.
        private int PushX(int x, int y, int z)
        {
            int r = 0;
            // Looks only along the strip from zero up to x. Max(1, x) keeps the strip at least one
            // millimetre wide when x is zero.
            foreach (int i in Near(0, y, Math.Max(1, x), 1))
            {
                var c = P[i];
                int ex = c.X + c.Dx;
                if (ex > x || ex <= r || y < c.Y || y >= c.Y + c.Dy || z < c.Z || z >= c.Top) continue;
                r = ex;
            }
            return r;
        }
        private int PushY(int x, int y, int z)
        {
            int r = 0;
            foreach (int i in Near(x, 0, 1, Math.Max(1, y)))
            {
                var c = P[i];
                int ey = c.Y + c.Dy;
                if (ey > y || ey <= r || x < c.X || x >= c.X + c.Dx || z < c.Z || z >= c.Top) continue;
                r = ey;
            }
            return r;
        }

        internal static IEnumerable<int[]> Orients(PalCtn b)
        {
            yield return new[] { b.L, b.W, b.H };
            if (b.L != b.W) yield return new[] { b.W, b.L, b.H };
            if (!b.Upright)
            {
                yield return new[] { b.L, b.H, b.W };
                yield return new[] { b.H, b.L, b.W };
                yield return new[] { b.W, b.H, b.L };
                yield return new[] { b.H, b.W, b.L };
            }
        }

        // Cases that this one would come to rest on, all the way down, must be able to carry what they
        // would then bear, and their stacking limits must hold.
        private bool CanCarry(List<int> sup, List<double> share, double w, Dictionary<int, double> add,
            int depth)
        {
            // Each step down adds one to depth, so past 60 levels the case is refused instead of
            // recursing further.
            if (depth > 60) return false;     // A stack this tall is a data fault
            for (int i = 0; i < sup.Count; i++)
            {
                var s = P[sup[i]];
                double extra = w * share[i];
                // add sums what this one case would put on each support across every path down. A
                // support reached through two cases below is counted once with the total weight.
                add.TryGetValue(sup[i], out double cur);
                cur += extra;
                add[sup[i]] = cur;
                if (s.C.NoStack) return false;
                if (s.C.MaxOnTop >= 0 && s.Load + cur > s.C.MaxOnTop + 1e-6) return false;
                // depth + 2 counts the support itself plus this case. With MaxHigh = 2, a case may
                // rest directly on it, one level higher may not.
                if (s.C.MaxHigh > 0 && depth + 2 > s.C.MaxHigh) return false;
                if (!CanCarry(s.Sup, s.Share, extra, add, depth + 1)) return false;
            }
            return true;
        }

        /// <summary>
        /// Covers the same limits as CanCarry but without weight, so Fits can reject a spot before
        /// weight is checked.
        /// </summary>
        private bool Blocked(List<int> sup, int depth)
        {
            if (depth > 60) return true;
            foreach (int i in sup)
            {
                var s = P[i];
                if (s.C.NoStack) return true;
                if (s.C.MaxHigh > 0 && depth + 2 > s.C.MaxHigh) return true;
                if (Blocked(s.Sup, depth + 1)) return true;
            }
            return false;
        }

        // Every case it comes to rest on now bears that weight as well, all the way down.
        private void Carry(List<int> sup, List<double> share, double w)
        {
            for (int i = 0; i < sup.Count; i++)
            {
                var s = P[sup[i]];
                double extra = w * share[i];
                s.Load += extra;
                Carry(s.Sup, s.Share, extra);
            }
        }

        private void AddEp(int x, int y, int z)
        {
            // Corners on or past the pallet edge or the height limit are never stored.
            if (x >= 0 && x < PL && y >= 0 && y < PW && z >= 0 && z < Hmax) eps.Add(Key(x, y, z));
        }

        // Does the case fit: inside the pallet, hitting nothing, on the deck or fully borne by case tops
        // at its height, not much heavier than any case under it, within the pallet's weight, and with
        // nothing under it carrying more than its limit.
        private bool Fits(PalCtn b, int x, int y, int z, int dx, int dy, int dz,
            out List<int> sup, out List<double> share, ref bool geo)
        {
            sup = null; share = null;
            if (x < 0 || y < 0 || x + dx > PL || y + dy > PW || z + dz > Hmax) return false;
            if (Overlap(x, y, z, dx, dy, dz)) return false;
            sup = new List<int>(); share = new List<double>();
            double area = 0; bool heavy = false;
            if (z > 0)
            {
                foreach (int i in Near(x, y, dx, dy))
                {
                    var s = P[i];
                    // Tops within Tol of z count as flat. With Tol = 5, a top at 398 still carries
                    // a case at z = 400.
                    if (Math.Abs(s.Top - z) > Tol) continue;
                    int ox = Math.Min(x + dx, s.X + s.Dx) - Math.Max(x, s.X);
                    int oy = Math.Min(y + dy, s.Y + s.Dy) - Math.Max(y, s.Y);
                    if (ox <= 0 || oy <= 0) continue;
                    // Heavy is 1.05. A 21 kg case may not rest on a 19 kg case, because 21 is more
                    // than 19 × 1.05 = 19.95.
                    if (b.Kg > s.C.Kg * Heavy) heavy = true;
                    sup.Add(i); share.Add((double)ox * oy); area += (double)ox * oy;
                }
            }
            // Support must cover the whole base. Overlapping supports cannot add up to more than
            // the base, because the placed cases do not overlap.
            if (z > 0 && area < (double)dx * dy - 1e-6) return false;
            if (z > 0 && Blocked(sup, 0)) return false;
            // geo records that some spot passed every geometric test. After this point a spot can
            // fail only on weight.
            geo = true;
            if (Kg + b.Kg > MaxKg + 1e-6 || heavy) return false;
            if (z == 0) return true;
            // Turns bearing areas into fractions that sum to 1. For example, overlaps of 600 and
            // 400 out of 1000 give shares of 0.6 and 0.4.
            for (int i = 0; i < share.Count; i++) share[i] /= area;
            return CanCarry(sup, share, b.Kg, new Dictionary<int, double>(), 0);
        }

        private void Commit(PalCtn b, int x, int y, int z, int dx, int dy, int dz,
            List<int> sup, List<double> share)
        {
            var p = new PalCtnAt { C = b, X = x, Y = y, Z = z, Dx = dx, Dy = dy, Dz = dz, Sup = sup, Share = share };
            P.Add(p);
            int i = P.Count - 1;
            Kg += b.Kg; Vol += (long)dx * dy * dz; Parts.Add(b.Part);
            // Adds the case only to the cells its plan covers, and never past the last cell column
            // or row.
            for (int ix = x / Cell; ix <= (x + dx - 1) / Cell && ix < gx; ix++)
                for (int iy = y / Cell; iy <= (y + dy - 1) / Cell && iy < gy; iy++)
                    grid[ix * gy + iy].Add(i);
            if (z > 0) Carry(sup, share, b.Kg);
            // Removes the used corner first, so no later case is tried there.
            eps.Remove(Key(x, y, z));
            // Adds new corners beside, behind and above the case. Each is also pushed back against
            // the nearest end face or dropped to the top below, so gaps next to lower cases still
            // get tried.
            AddEp(x + dx, y, z); AddEp(x + dx, PushY(x + dx, y, z), z); AddEp(x + dx, y, DropZ(x + dx, y, z));
            AddEp(x, y + dy, z); AddEp(PushX(x, y + dy, z), y + dy, z); AddEp(x, y + dy, DropZ(x, y + dy, z));
            AddEp(x, y, z + dz); AddEp(PushX(x, y, z + dz), y, z + dz); AddEp(x, PushY(x, y, z + dz), z + dz);
        }

        public bool PlaceAt(PalCtn b, int x, int y, int z, int dx, int dy, int dz)
        {
            bool geo = false;
            if (!Fits(b, x, y, z, dx, dy, dz, out var sup, out var share, ref geo)) return false;
            Commit(b, x, y, z, dx, dy, dz, sup, share);
            return true;
        }

        // Size of a case for comparing with sizes that found no place; the first entry marks an upright
        // case, whose height stays apart from its base.
        private static int[] SizeOf(PalCtn b, bool up)
        {
            if (up) return new[] { 1, Math.Min(b.L, b.W), Math.Max(b.L, b.W), b.H };
            var a = new[] { b.L, b.W, b.H };
            Array.Sort(a);
            return new[] { 0, a[0], a[1], a[2] };
        }

        // A size that found no place says no larger size finds one either, until the load changes.
        private bool NoRoom(PalCtn b)
        {
            // The list is kept only while the case count is unchanged. On the first call after a
            // change it is cleared, and the call returns false.
            if (failBigCount != P.Count) { failBig.Clear(); failBigCount = P.Count; return false; }
            int[] a = null, u = null;
            foreach (var f in failBig)
            {
                // An upright failed size is compared only with upright cases. A free failed size
                // is compared with every case, sorted smallest side first.
                int[] s = f[0] == 1 ? (b.Upright ? u ?? (u = SizeOf(b, true)) : null) : a ?? (a = SizeOf(b, false));
                if (s != null && s[1] >= f[1] && s[2] >= f[2] && s[3] >= f[3]) return true;
            }
            return false;
        }

        public bool TryPlace(PalCtn b)
        {
            // Room is total pallet volume minus placed volume, so a case larger than what is left
            // is refused without searching.
            if (Kg + b.Kg > MaxKg + 1e-6 || (long)b.L * b.W * b.H > Room) return false;
            string shape = b.Shape;
            // The same shape failed with the same cases placed, so it fails again.
            if (failCount == P.Count && failShape == shape) return false;
            if (NoRoom(b)) return false;
            // Lowest corner first, then by x, then by y.
            bool geo = false;
            foreach (long key in eps)
            {
                int z = (int)(key >> 42), x = (int)((key >> 21) & 0x1FFFFF), y = (int)(key & 0x1FFFFF);
                foreach (var o in Orients(b))
                    if (Fits(b, x, y, z, o[0], o[1], o[2], out var sup, out var share, ref geo))
                    {
                        Commit(b, x, y, z, o[0], o[1], o[2], sup, share);
                        return true;
                    }
            }
            failShape = shape; failCount = P.Count;
            // Only sizes that found no spot even geometrically are stored, because a refusal for
            // weight says nothing about larger sizes. At most 64 are kept.
            if (!geo && failBig.Count < 64) failBig.Add(SizeOf(b, b.Upright));
            return false;
        }

        public long Room { get { return (long)PL * PW * Hmax - Vol; } }

        public PalBuilt Result(bool single)
        {
            return new PalBuilt { P = P, Kg = Kg, Single = single };
        }
    }
}
