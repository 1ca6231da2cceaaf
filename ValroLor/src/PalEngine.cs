using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor
{
    /// <summary>
    /// Deterministic packing loop: 20 fixed starts (five orderings, four fills), then random
    /// starts up to the limit. It keeps the best plan that has a valid loading order and
    /// passes the validator. It stops once nothing is left with no warnings, or at the
    /// deadline. The seed is fixed, so the same input on the same version always gives the
    /// same answer.
    /// </summary>
    public static class PalEngine
    {
        /// <summary>
        /// Fixed random seed: the plan is made of independent starts, and a fixed seed is what
        /// makes the same input on the same version always give the same answer.
        /// </summary>
        public const int Seed = 20261021;
        public const int FixedStarts = 20;
        public const int CandidateStarts = 500;
        public const int MaxCandidates = 5;
        // Footprint fills to try.
        static readonly double[] Fills = { 0.85, .95, 1.05, .75 };
        

        /// <summary>Order: sort key 0-4; -1 keeps the candidate's own order.</summary>
        public static List<PalUnit> Order(IEnumerable<PalUnit> units, int key)
        {
            if (key < 0) return units.ToList();
            var o = units.OrderByDescending(b => b.BottomOnly).ThenBy(b => b.NoStack);
            switch (key)
            {
                case 3: o = o.ThenByDescending(b => b.H); break;                      // height
                case 2: o = o.ThenByDescending(b => (double)b.L * b.W); break;        // footprint
                case 1: o = o.ThenByDescending(b => (double)b.L * b.W * b.H); break;  // volume
                case 4: o = o.ThenByDescending(b => b.H / 50);
                       o = o.ThenByDescending(b => (double)b.L * b.W); break;         // height band, footprint
                default:o = o.ThenByDescending(b => b.Kg); break;                     // weight
            }
            // Break ties with the catalogue Ord so the result never depends on list
            // ordering - two cargoes that read as identical still rank the same way.
            return o.ThenByDescending(b => b.Kg).ThenBy(b => b.Ord).ToList();
        }

        // ----------------------------------------------------------------------------------
        // Column tower: while the floor is too full, pairs that may stack are built as one unit.
        // ----------------------------------------------------------------------------------
        static List<PalUnit> Columns(List<PalUnit> units, PalBox s, double floorFill,
                                     double minSupport, int hmax, Random rnd)
        {
            double cap = (double)s.L * s.W * floorFill;
            double area = units.Sum(b => (double)b.L * b.W);
            if (area <= cap) return units;

            // Pairs that are safe by themselves: the carried one can take the top one.
            var pairs = new List<Tuple<PalUnit, PalUnit>>();
            foreach (PalUnit bot in units)
                foreach (PalUnit top in units)
                {
                    // Computed before the self check: a relaxed top may ride on a bottom whose
                    // relaxed carry covers its weight, and that lifts the no-stack and max-on-top
                    // rules for the pair.
                    bool suspect = top.Relax && bot.RelaxCarry >= top.Kg;   // taken over for extra weight
                    if (bot == top) continue;
                    if (bot.NoStack && !suspect) continue;                        // cannot carry at all
                    if (top.BottomOnly || bot.H + top.H > hmax) continue;        // bottom-only cargo never goes on top
                    // The top may weigh at most 5% more than the bottom; a 500 kg bottom carries a
                    // top of up to 525 kg.
                    if (top.Kg > bot.Kg * 1.05) continue;
                    if (!suspect && bot.MaxOnTop >= 0 && top.Kg > bot.MaxOnTop) continue;
                    // Share of the top's footprint that rests on the bottom, taking the better of
                    // the two quarter turns. A 1200x800 top on a 1200x1000 bottom gives 1.0; on an
                    // 800x600 bottom it gives 0.6 turned, or 0.5 straight.
                    double cover = Math.Max((double)Math.Min(top.L, bot.L) * Math.Min(top.W, bot.W),
                                            (double)Math.Min(top.W, bot.L) * Math.Min(top.L, bot.W))
                                   / ((double)top.L * top.W);
                    // The 1e-9 keeps a cover that equals the minimum support from being dropped by
                    // rounding.
                    if (cover < minSupport - 1e-9) continue;
                    // The top may reach at most 100 mm past the bottom's longest side.
                    if (Math.Max(top.L, top.W) > Math.Max(bot.L, bot.W) + 100) continue;
                    pairs.Add(Tuple.Create(bot, top));
                }

            var used = new HashSet<PalUnit>();
            var rest = new List<PalUnit>(units);
            var noise = units.ToDictionary(b => b, b => rnd == null ? 0.0 : rnd.NextDouble());
            // Pairs with the largest top footprint go first, since stacking them frees the most
            // floor. With a random source each unit gets one fixed noise value, so a pair's rank
            // moves by up to 60% either way but stays the same throughout the sort.
            foreach (var p in pairs.OrderByDescending(p => (double)p.Item2.L * p.Item2.W * (1 + (rnd == null ? 0 : .6 * (noise[p.Item1] + noise[p.Item2] - 1)))).ThenByDescending(p => p.Item2.Kg))
            {
                // Stacking stops as soon as the footprint fits the fill, so no more columns are
                // built than the floor needs.
                if (area <= cap) break;
                // A unit may join only one column; every pair was listed in both directions, so
                // this check also stops a unit being used twice.
                if (used.Contains(p.Item1) || used.Contains(p.Item2)) continue;
                used.Add(p.Item1); used.Add(p.Item2);
                rest.Remove(p.Item1); rest.Remove(p.Item2);

                PalUnit bot = p.Item1, top = p.Item2;
                // The top is turned when that gives more overlap. The column's footprint is the
                // larger of the two in each direction, so it covers both pieces.
                bool rot = (double)Math.Min(top.W, bot.L) * Math.Min(top.L, bot.W)
                         > (double)Math.Min(top.L, bot.L) * Math.Min(top.W, bot.W);
                int l = Math.Max(bot.L, rot ? top.W : top.L), w = Math.Max(bot.W, rot ? top.L : top.W);
                var col = new PalUnit {
                    Key = bot.Key, No = bot.No, Stack = "column",
                    L = l, W = w, H = bot.H + top.H, Kg = bot.Kg + top.Kg,
                    NoStack = true, BottomOnly = true, MaxOnTop = 0,
                    Inner = new List<PalUnit> { bot, top }, Ord = bot.Ord };
                rest.Add(col);
                area -= (double)top.L * top.W;       // footprint freed: what was the top
            }
            return rest;
        }

        /// <summary>
        /// Best mixed layout of one footprint across the box width: rows with the long side
        /// across and rows with the short side across, for depths in 50 mm steps, ranked by
        /// pieces per length used. Returns {long rows, short rows, pieces, depth, long, short} or null.
        /// </summary>
        public static int[] Pattern(int a, int b, int width, int maxDepth, int available)
        {
            // Afterwards a is the long side and b the short side, so the returned form and step
            // are always long first.
            if (a < b) { int t = a; a = b; b = t; }
            int[] best = null;
            double bestRate = 0;
            for (int across = 0; across * a <= width; across++)
                for (int along = 0; across * a + along * b <= width; along++)
                {
                    if (across + along == 0) continue;
                    // Depth starts at the short side, because no shorter row could hold a piece.
                    for (int depth = b; depth <= maxDepth; depth += 50)
                    {
                        // Rows with the long side across hold pieces along their short side, and
                        // the other way round. At depth 2400 with 1200x800 pieces, that is 3 per
                        // across row and 2 per along row.
                        int perAcross = depth / b, perAlong = depth / a;
                        if (across > 0 && perAcross == 0) continue;
                        if (along > 0 && perAlong == 0) continue;
                        int pieces = across * perAcross + along * perAlong;
                        if (pieces > available || pieces == 0) continue;
                        // The used length is the deepest of the row kinds. The rate is pieces per
                        // millimetre of box length, so a deeper layout wins only when it is
                        // denser.
                        int usedL = Math.Max(across > 0 ? perAcross * b : 0, along > 0 ? perAlong * a : 0);
                        double rate = (double)pieces / usedL;
                        // On equal rate the shorter depth wins, which leaves more length for later
                        // walls. The first find is kept by the strict greater-than test alone.
                        if (rate > bestRate + 1e-9 || (Math.Abs(rate - bestRate) < 1e-9 && best != null && usedL < best[3]))
                        {
                            bestRate = rate;
                            best = new[] { across, along, pieces, usedL, a, b };
                        }
                    }
                }
            return best;
        }

        // ----------------------------------------------------------------------------------
        // One loading pass: fill one box wall row by wall row.
        // ----------------------------------------------------------------------------------
        internal static PalPlan Once(PalBox box, PalSettings st, List<PalUnit> units, int sort,
                            double floorFill, Random rnd, PalCtl ctl, bool acceptFloor)
        {
            var plan = new PalPlan { Box = box, Input = units };
            // The usable height is the box height less the top clearance, and it is used for every
            // stack and column test.
            int hmax = box.H - st.ClearTop;
            plan.Hmax = hmax;

            double minSupport = st.Support / 100.0;
            plan.FloorBase = st.PerMetre(box);
            // Accepting floor load raises only the limit, not the base, so the plan can still show
            // the normal per-metre figure.
            plan.FloorLimit = st.PerMetre(box) * (acceptFloor ? st.FloorAccept / 100.0 : 1);

            var work = new List<PalUnit>();
            foreach (PalUnit b in units)
                if (PalPacker.FitsDoor(b, box, st.ClearDoor)) work.Add(b);
                else plan.Left.Add(b);
            // Columns are built only from pieces that pass the door, so a column is never wider
            // than the door allows.
            if (work.Count > 0) work = Columns(work, box, floorFill, minSupport, hmax, rnd);
            work = Order(work, sort);

            var pk = new PalPacker(box, minSupport, hmax, ctl,
                plan.FloorLimit > 0 ? st.FloorCap / 100.0 * plan.FloorLimit : 0);
            int wall = 0;
            int cursor = 0;                                    // x where the next wall row starts
            int rowStart = 0;
            var wallStart = new List<int>();
            // The cap for each wall grows with the wall's depth but is charged for at least one
            // metre. At 80% floor cap and a 1000 kg/m limit, a 600 mm wall is still allowed 800
            // kg.
            Func<int, double> wallCap = d => plan.FloorLimit > 0
                ? st.FloorCap / 100.0 * plan.FloorLimit * Math.Max(d, 1000) / 1000.0
                : double.MaxValue;
            while (work.Count > 0 && cursor < box.L)
            {
                PalUnit b0 = work.First();

                // Layout candidates for the first unit's footprint.
                Func<PalUnit, bool> OrientFits = b => (b.L == b0.L && b.W == b0.W) || (b.L == b0.W && b.W == b0.L);
                var pat = work.Where(b => OrientFits(b)).Where(b => b.H <= hmax).ToList();
                // A mixed layout needs at least two pieces of the same footprint, either way
                // round, and is never deeper than 4 m or the length left.
                int[] ptn = pat.Count >= 2 ? Pattern(b0.L, b0.W, box.W, Math.Min(box.L - cursor, 4000), pat.Count) : null;
                // Ranked: the mixed layout first, then the pure orientations that fit.
                var ranked = new List<KeyValuePair<bool, int>>();
                if (ptn != null) ranked.Add(new KeyValuePair<bool, int>(true, ptn[3]));
                if (b0.H <= hmax)   // bounded by wall height
                {
                    var pure = new List<int[]>();
                    foreach (var o in new[] { new[] { b0.L, b0.W }, new[] { b0.W, b0.L } })
                    {
                        if (o[0] > box.L - cursor || o[1] > box.W) continue;
                        // Square footprints give the same depth both ways, and this keeps only one
                        // of them.
                        if (pure.Any(q => q[0] == o[0])) continue;
                        pure.Add(o);
                    }
                    // Depths whose wall cap the first piece alone would break go last. Among the
                    // rest, the one that fills more of the width goes first, then the shorter
                    // depth.
                    foreach (var o in pure.OrderBy(o => b0.Kg > wallCap(o[0]) + 1e-6 ? 1 : 0)
                                          .ThenByDescending(o => box.W / o[1] * o[1]).ThenBy(o => o[0]))
                        ranked.Add(new KeyValuePair<bool, int>(false, o[0]));
                }
                // A first piece that fits no orientation is put aside; otherwise the loop would
                // never advance.
                if (ranked.Count == 0) { plan.Left.Add(b0); work.RemoveAt(0); continue; }
                List<PalUnit> placed = new List<PalUnit>();
                double nbefore = pk.CapFails;
                foreach (var cand in ranked)
                {
                    int depth = cand.Value;
                    pk.Open(cursor, cursor + depth, wall);
                    pk.WallCap = wallCap(depth);
                    if (cand.Key)
                    {
                        // Pieces are placed on the floor, rows with the long side across first and
                        // then rows with the long side along, moving across the width by zz. A
                        // failed placement ends that row only.
                        int form = ptn[4], step = ptn[5], zz = 0;
                        var elig = new Queue<PalUnit>(pat.Take(ptn[2]));
                        for (int i = 0; i < ptn[0]; i++)
                        {
                            for (int x = cursor; x + step <= cursor + depth && elig.Count > 0; x += step)
                            { PalUnit u = elig.Peek(); if (!pk.PlaceAt(u, x, zz, 0, step, form, u.H)) break; placed.Add(elig.Dequeue()); }
                            zz += form;
                        }
                        for (int i = 0; i < ptn[1]; i++)
                        {
                            for (int x = cursor; x + form <= cursor + depth && elig.Count > 0; x += form)
                            { PalUnit u = elig.Peek(); if (!pk.PlaceAt(u, x, zz, 0, form, step, u.H)) break; placed.Add(elig.Dequeue()); }
                            zz += step;
                        }
                    }
                    var done = new HashSet<PalUnit>(placed);
                    // Anything not placed by the pattern may still fill the open wall, so gaps get
                    // used.
                    foreach (PalUnit u in work) if (!done.Contains(u) && pk.TryPlace(u)) placed.Add(u);
                    if (placed.Count > 0) break;
                }
                if (placed.Count == 0)
                {
                    // Once the payload is reached, no later wall can take the first piece either,
                    // so it is put aside and lighter pieces may still load.
                    if (pk.Kg + b0.Kg > box.Payload) { plan.Left.Add(b0); work.RemoveAt(0); continue; }
                    if (pk.CapFails > nbefore)
                    {
                        // When the floor cap refused the piece, skip ahead to the first x where it
                        // fits instead of putting it aside.
                        int room = pk.Room(b0, cursor + 10);
                        if (room > cursor) { cursor = room; continue; }
                        // If even the lightest cargo finds no room further on, no later
                        // wall row will help.
                        PalUnit light = work.OrderBy(u => u.Kg).ThenBy(u => u.Ord).First();
                        if (light == b0 || pk.Room(light, cursor + 10) < 0) break;
                    }
                    plan.Left.Add(b0); work.RemoveAt(0);     // this stock cannot load here now
                    continue;
                }
                var doneSet = new HashSet<PalUnit>(placed);
                work = work.Where(u => !doneSet.Contains(u)).ToList();
                // The wall's depth is measured from the cursor to the furthest end of its parts,
                // so the next wall starts right behind it.
                int cun = pk.P.Where(q => q.Wall == wall).Max(q => q.X + q.Dx) - cursor;
                wallStart.Add(rowStart); cursor += cun; ++wall; rowStart = cursor;
            }
            plan.Left.AddRange(work); plan.Attempts = pk.Attempts; plan.Walls = wall; plan.UsedL = cursor;
            foreach (PalUnit h in pk.CapHit) plan.CapHit.Add(h);
            var all = pk.P;

            // Centre of gravity across the box: spread the free width of each wall row so the cargo is centred.
            double mom = st.CogWid / 100.0 * box.W;
            // The cargo is split at the cut nearest the middle that crosses no piece. The front
            // part moves by sa and the rear part by sr, with sa never above sr, so the halves
            // never overlap.
            for (int w = 0; w < wall; w++)
            {
                var row = all.Where(q => q.Wall == w).ToList();
                int used = row.Max(q => q.Y + q.Dy), slack = box.W - used;
                if (slack <= 0) continue;
                int bestCut = -1;
                foreach (int c in row.Select(q => q.Y).Distinct().Where(c => c > 0))
                {
                    if (row.Any(p => p.Y < c && c < p.Y + p.Dy)) continue;
                    if (bestCut < 0 || Math.Abs(c - box.W / 2) < Math.Abs(bestCut - box.W / 2)) bestCut = c;
                }
                // With no clean cut, the whole row moves by half its free width.
                if (bestCut <= 0) { foreach (PalPlaced q in row) q.Y += slack / 2; continue; }
                var front = row.Where(p => p.Y < bestCut).ToList();
                var rear = row.Where(p => p.Y >= bestCut).ToList();
                double ka = front.Sum(p => p.U.Kg), kr = rear.Sum(p => p.U.Kg), ka2 = ka + kr;
                double ma = front.Sum(p => p.U.Kg * (p.Y + p.Dy / 2.0));
                double mr = rear.Sum(p => p.U.Kg * (p.Y + p.Dy / 2.0));
                int sa = 0, sr = slack;
                // Moving only the rear by the full slack is the default; the solve runs only when
                // that leaves the centre outside the side limit.
                if (ka2 > 0 && Math.Abs((ma + mr + kr * slack) / ka2 - box.W / 2.0) > mom + 1e-6)
                {
                    // na is the total moment still missing to reach the middle. It is taken first
                    // from the rear, then from the front, and kept within 0 and slack.
                    double na = ka2 * box.W / 2.0 - ma - mr;
                    double fa, fr2;
                    if (na <= 0) { fa = 0; fr2 = 0; }
                    else if (na >= ka2 * slack) { fa = slack; fr2 = slack; }
                    else if (kr > 0 && na <= kr * slack) { fa = 0; fr2 = na / kr; }
                    else { fr2 = slack; fa = ka > 0 ? (na - kr * slack) / ka : 0; }
                    sa = Math.Max(0, Math.Min(slack, (int)Math.Round(fa)));
                    sr = Math.Max(sa, Math.Min(slack, (int)Math.Round(fr2)));
                }
                foreach (PalPlaced q in front) q.Y += sa;
                foreach (PalPlaced q in rear) q.Y += sr;
            }

            // Along the box: reorder whole wall rows so the cargo centres, then shift the
            // load back towards the goal.
            var piles = Enumerable.Range(0, wall).Select(w =>
            {
                var rowParts = all.Where(q => q.Wall == w).ToList();
                // A wall starts where its cursor was, or earlier if a part reached back before it,
                // so the later shift keeps its inner gaps.
                int start = Math.Min(wallStart[w], rowParts.Min(q => q.X));
                return new { W = w, Start = start, Depth = rowParts.Max(q => q.X + q.Dx) - start,
                             Kg = rowParts.Sum(q => q.U.Kg),
                             Mom = rowParts.Sum(q => q.U.Kg * (q.X + q.Dx / 2.0 - start)) };
            }).ToList();
            var HDepth = new int[piles.Count]; for (int i2 = 0; i2 < piles.Count; i2++) HDepth[i2] = piles[i2].Depth;
            var Hkg = new double[piles.Count]; for (int i2 = 0; i2 < piles.Count; i2++) Hkg[i2] = piles[i2].Kg;
            var HMom = new double[piles.Count]; for (int i2 = 0; i2 < piles.Count; i2++) HMom[i2] = piles[i2].Mom;
            // Heaviest rows first, each put at the front or the back, whichever keeps the cargo nearer the middle.
            var prefix = new List<int>(); var suffix = new List<int>();
            // The heaviest rows are placed first, so the light rows fine-tune the balance last. On
            // a tie the front wins because of the less-or-equal test.
            foreach (var r in piles.OrderByDescending(w => w.Kg).ThenBy(w => w.W))
            {
                if (Cog(HDepth, Hkg, HMom, Seq(prefix, suffix, r.W, true))
                    <= Cog(HDepth, Hkg, HMom, Seq(prefix, suffix, r.W, false))) prefix.Insert(0, r.W);
                else suffix.Add(r.W);
            }
            var order = new List<int>(prefix); order.AddRange(suffix);
            double totkg = piles.Sum(i => i.Kg);
            double mw = 0; int d0 = 0;
            foreach (int w in order) { var r = piles[w]; mw += r.Mom + r.Kg * d0; d0 += r.Depth; }
            double cogw = totkg > 0 ? mw / totkg : 0;
            // The goal is the mid point, moved towards the door by 80% of the allowed offset, so
            // the load ends just inside the tolerance.
            double goal = box.L / 2.0 - st.CogLen / 100.0 * 0.8 * box.L;   // aim just inside the limit
            // The shift is never more than the free length, so the moved rows always stay inside
            // the box.
            int dr = cogw < goal ? (int)Math.Round(Math.Max(0, Math.Min(box.L - cursor, goal - cogw))) : 0;
            plan.Offset = dr;
            d0 = dr;
            foreach (int w in order)
            {
                var r = piles[w]; int su = d0 - r.Start;
                foreach (PalPlaced q in all.Where(q => q.Wall == w)) q.X += su;
                d0 += r.Depth;
            }

            // Side by side: mirror a whole wall row across the box when that brings the
            // cargo nearer the middle.
            double sotkg = all.Sum(p => p.U.Kg * (p.Y + p.Dy / 2.0));
            for (int w = 0; w < wall; w++)
            {
                var row = all.Where(q => q.Wall == w).ToList();
                double moment = row.Sum(p => p.U.Kg * (p.Y + p.Dy / 2.0));
                double feet = row.Sum(p => p.U.Kg * (box.W - p.Y - p.Dy / 2.0));
                // Mirroring a row changes the total side moment by feet minus moment. The row is
                // flipped only if that brings the total nearer the middle by more than the 1e-6
                // margin.
                if (Math.Abs(sotkg - moment + feet - totkg * box.W / 2.0) + 1e-6
                        < Math.Abs(sotkg - totkg * box.W / 2.0))
                {
                    foreach (PalPlaced q in row) { q.Y = box.W - q.Y - q.Dy; }
                    sotkg += feet - moment;
                }
            }

            foreach (PalPlaced q in all)
            {
                // Columns are split back into their pieces here, stacked in order from the
                // column's base and centred on its footprint, so all later checks see the real
                // pieces.
                if (q.U.Inner == null) { plan.P.Add(q); continue; }
                int z = q.Z;
                foreach (PalUnit bb in q.U.Inner)
                {
                    bool rot = (double)Math.Min(bb.W, q.Dx) * Math.Min(bb.L, q.Dy) > (double)Math.Min(bb.L, q.Dx) * Math.Min(bb.W, q.Dy);
                    int dx = rot ? bb.W : bb.L, dy = rot ? bb.L : bb.W;
                    plan.P.Add(new PalPlaced { U = bb, X = q.X + (q.Dx - dx) / 2, Y = q.Y + (q.Dy - dy) / 2, Z = z, Dx = dx, Dy = dy, Dz = bb.H, Wall = q.Wall });
                    z += bb.H;
                }
            }
            foreach (PalUnit h in plan.Left.ToList())
                if (h.Inner != null) { plan.Left.Remove(h); plan.Left.AddRange(h.Inner); if (plan.CapHit.Contains(h)) foreach (PalUnit u in h.Inner) plan.CapHit.Add(u); }

            // Repair runs before Finish, so the final per-metre, warning and order figures include
            // any piece it removed.
            Repair(plan, st);
            Finish(plan, st);
            return plan;
        }

        /// <summary>Row order with row w put at the front or at the back of the others.</summary>
        static List<int> Seq(List<int> front, List<int> back, int w, bool atFront)
        {
            var seq = new List<int>();
            if (atFront) seq.Add(w);
            seq.AddRange(front); seq.AddRange(back);
            if (!atFront) seq.Add(w);
            return seq;
        }

        static double Cog(int[] depth, double[] kg, double[] mom, List<int> seq)
        {
            double m = 0, k = 0; int d = 0;
            int total = seq.Sum(w => depth[w]);
            foreach (int w in seq) { m += mom[w] + kg[w] * d; k += kg[w]; d += depth[w]; }
            return k > 0 ? Math.Abs(m / k - total / 2.0) : 0;   // distance from the middle
        }

        /// <summary>
        /// Bring the floor load per metre within the limit: shift the rows behind the heaviest
        /// row at the worst metre into the free length while the centre of gravity stays within
        /// its limit; failing that, take off a piece at that metre with nothing on top of it,
        /// the lightest one whose removal is enough, else the heaviest.
        /// </summary>
        static void Repair(PalPlan plan, PalSettings st)
        {
            PalBox box = plan.Box;
            double limit = plan.FloorLimit;
            if (limit <= 0) return;
            // The loop is bounded at 400 passes because each removal can move the worst metre
            // elsewhere.
            for (int pass = 0; pass < 400 && plan.P.Count > 0; pass++)
            {
                int at;
                double over = PalRules.PerMetre(plan.P, box.L, out at);
                if (over <= limit + 1e-6) return;

                var walls = plan.P.GroupBy(p => p.Wall)
                    .Select(g => new { W = g.Key, X0 = g.Min(p => p.X), X1 = g.Max(p => p.X1),
                                       Kg = g.Sum(p => p.U.Kg) })
                    .OrderBy(w => w.X0).ToList();
                var hdrs = walls.Where(w => w.X0 < at + 1000 && w.X1 > at)
                    .OrderByDescending(w => w.Kg).ThenBy(w => w.X0).ToList();
                int slack = box.L - plan.P.Max(p => p.X1);
                bool moved = false;
                if (hdrs.Count > 0 && slack > 0)
                {
                    var hw = hdrs[0];

                    // Shift the rows from the end of the heaviest row onward; if there are
                    // none, from its start.
                    var after = new HashSet<int>(walls.Where(w => w.X0 >= hw.X1).Select(w => w.W));
                    // When nothing lies behind the heaviest row, the row itself is shifted.
                    if (after.Count == 0) after = new HashSet<int>(walls.Where(w => w.X0 >= hw.X0).Select(w => w.W));
                    var sub = plan.P.Where(p2 => after.Contains(p2.Wall)).ToList();
                    double tres = st.CogLen / 100.0 * box.L;
                    double total = plan.P.Sum(p2 => p2.U.Kg);
                    // The shift is tried in 10 mm steps. The first step that meets both the floor
                    // limit and the length tolerance is kept, and every other step is undone
                    // before the next one.
                    for (int mv = 10; mv <= slack; mv += 10)
                    {
                        foreach (PalPlaced q in sub) q.X += mv;
                        int p2;
                        double m = PalRules.PerMetre(plan.P, box.L, out p2);
                        double cog = total > 0 ? plan.P.Sum(q => q.U.Kg * (q.X + q.Dx / 2.0)) / total : box.L / 2.0;
                        if (!(m <= limit + 1e-6 && Math.Abs(cog - box.L / 2.0) <= tres + 1e-6))
                        { foreach (PalPlaced q in sub) q.X -= mv; continue; }
                        moved = true;
                        break;
                    }
                }
                if (!moved)
                {
                    // Only pieces with nothing on them may be taken off, since taking out a
                    // carrier would leave its load hanging. The 5 mm margin allows for rounding in
                    // the tops.
                    var pool = plan.P.Where(p2 => p2.X < at + 1000 && p2.X1 > at
                        && !plan.P.Any(q => !ReferenceEquals(q, p2) && Math.Abs(q.Z - p2.Top) <= 5
                            && q.X < p2.X1 && p2.X < q.X1 && q.Y < p2.Y + p2.Dy && p2.Y < q.Y + q.Dy)).ToList();
                    if (pool.Count == 0) return;
                    PalPlaced c = null;
                    foreach (PalPlaced cand in pool.OrderBy(p => p.U.Kg).ThenBy(p => p.U.Ord))
                    {
                        List<PalPlaced> left = plan.P.Where(p3 => !ReferenceEquals(p3, cand)).ToList();
                        int p2;
                        if (PalRules.PerMetre(left, box.L, out p2) <= limit + 1e-6) { c = cand; break; }
                    }
                    if (c == null)
                        c = pool.OrderByDescending(p => p.U.Kg).ThenBy(p => p.U.Ord).First();
                    plan.P.Remove(c);
                    plan.Left.Add(c.U);
                    plan.FloorLeft.Add(c.U);
                }
            }
        }

        /// <summary>Mass, centre of gravity and the derived screen warnings.</summary>
        static void Finish(PalPlan plan, PalSettings st)
        {
            PalBox box = plan.Box;
            plan.Kg = plan.P.Sum(p => p.U.Kg);
            if (plan.Kg > 0)
            {
                plan.CogX = plan.P.Sum(p => p.U.Kg * (p.X + p.Dx / 2.0)) / plan.Kg;
                plan.CogY = plan.P.Sum(p => p.U.Kg * (p.Y + p.Dy / 2.0)) / plan.Kg;
                plan.CogZ = plan.P.Sum(p => p.U.Kg * (p.Z + p.Dz / 2.0)) / plan.Kg;
            }
            else { plan.CogX = box.L / 2.0; plan.CogY = box.W / 2.0; plan.CogZ = 0; }
            int at;
            plan.MaxPerM = PalRules.PerMetre(plan.P, box.L, out at);
            plan.MaxPerMAt = at;
            // Nonconformity is judged on the length offset only; the side and height checks count
            // as warnings.
            plan.NonConf = Math.Abs(plan.CogOff) > st.CogLen / 100.0 * box.L + 1e-6;
            plan.Warnings = (Math.Abs(plan.CogY - box.W / 2.0) > st.CogWid / 100.0 * box.W ? 1 : 0)
                          + (plan.CogZ > st.CogHeight / 100.0 * box.H ? 1 : 0)
                          + (plan.FloorLimit > 0 && plan.MaxPerM > .95 * plan.FloorLimit + 1e-6 ? 1 : 0);
            plan.Secure = PalRules.Securing(plan, st);
            foreach (PalUnit h in plan.Left) plan.Why[h] = Reason(plan, st, h);
            plan.OrderOk = PalOrder.Steps(plan);
        }

        static string Reason(PalPlan plan, PalSettings st, PalUnit u)
        {
            if (!PalPacker.FitsDoor(u, plan.Box, st.ClearDoor)) return "door";
            if (u.H > plan.Hmax) return "height";
            // A piece counts as too large only when it fails in both orientations.
            if (u.L > plan.Box.L || u.W > plan.Box.W) if (u.W > plan.Box.L || u.L > plan.Box.W) return "size";
            if (plan.Kg + u.Kg > plan.Box.Payload + 1e-6) return "payload";
            if (plan.FloorLeft.Contains(u) || plan.CapHit.Contains(u)) return "floor";
            return "stack";
        }

        static bool Better(PalPlan a, PalPlan b)
        {
            // The ranking is fewest pieces left, then in tolerance, then fewest warnings, then
            // fewest securing items, then shortest used length. A full tie keeps the earlier plan.
            if (a.Left.Count != b.Left.Count) return a.Left.Count < b.Left.Count;
            if (a.NonConf != b.NonConf) return !a.NonConf;
            if (a.Warnings != b.Warnings) return a.Warnings < b.Warnings;
            if (a.Secure.Count != b.Secure.Count) return a.Secure.Count < b.Secure.Count;
            return a.UsedL < b.UsedL;
        }

        static bool Done(PalPlan p) { return p != null && p.Left.Count == 0 && !p.NonConf && p.Warnings == 0; }

        // ---------------------------------------------- the loop itself ----------------------------
        public static PalPlan Best(PalBox box, PalSettings st, List<PalUnit> units, PalCtl ctl, int maxStarts,
                                           bool acceptFloor, int bestBefore, int total, out List<string> refused)
        {
            PalPlan best = null;
            int starts = 0, refusedCount = 0;
            List<string> firstRefusal = null;          // why kept for the log when nothing validates
            bool stopped = false;
            // The fixed starts always run, even if the caller asked for fewer.
            maxStarts = Math.Max(FixedStarts, maxStarts);
            Action<PalPlan> keep = p =>
            {
                p.StartNo = starts;
                if (!p.OrderOk)
                {
                    // no loading order passes for this attempt
                    ++refusedCount;
                    if (firstRefusal == null) firstRefusal = new List<string> { "start " + starts + ": no loading order passes V11 / V12" };
                    return;
                }
                // Only a plan that beats the current best is validated, which saves running the
                // validator on every start.
                if (best != null && !Better(p, best)) return;
                List<string> bad = PalRules.Validate(p, p.Input, st);
                if (ctl != null && ctl.RefuseAll) bad.Add("V0 refused by the test hook");
                if (bad.Count > 0) { ++refusedCount; if (firstRefusal == null) { firstRefusal = new List<string> { "start " + starts + " refused by the validator:" }; firstRefusal.AddRange(bad); } return; }
                best = p;
            };
            Action shareProgress = () =>
            {
                if (ctl != null && ctl.Progress != null)
                    ctl.Progress(starts, maxStarts, bestBefore + (best != null ? best.P.Count : 0), total);
            };
            // A stop while searching is not the same as a bad start: a stopped search
            // reports no refusal reasons, so the caller sees it as stopped, not impossible.
            bool late = false, hard = false;
            try
            {

                // Ordering keys: weight, volume, footprint, height, height band and footprint.
                // Each one with each of the four fills.
                foreach (int key in Enumerable.Range(0, 5))
                {
                    foreach (double fill in Fills)
                    {
                        // The deadline is obeyed only once some plan exists, so a late start still
                        // returns an answer if one can be found.
                        if (ctl != null && ctl.Late && best != null) { late = true; break; }
                        starts++;
                        keep(Once(box, st, units, key, fill, null, ctl, acceptFloor));
                        shareProgress();
                    }
                    if (late) break;
                }

                // Further starts up to maxStarts: random ordering with a random fill.
                Random rnd = new Random(Seed);
                while (!late && !Done(best) && starts < maxStarts)
                {
                    if (ctl != null && ctl.Late) { late = true; break; }
                    starts++;
                    double fill = 0.70 + 0.40 * rnd.NextDouble();
                    var wave = Order(units, rnd.Next(4));
                    // Bottom-only pieces stay first and no-stack pieces next; only the order
                    // inside each group is random.
                    var list = wave.Select(b => new { b, k = (b.BottomOnly ? 0 : 1) * 1000
                        + (b.NoStack ? 1 : 0) * 100 + rnd.NextDouble() * 99 })
                        .OrderBy(t => t.k).Select(t => t.b).ToList();
                    keep(Once(box, st, list, -1, fill, rnd, ctl, acceptFloor));
                    if (starts % 10 == 0) shareProgress();
                }
            }
            catch (PalStopped) { --starts; if (ctl != null && ctl.HardHit && !ctl.Stop) hard = true; else stopped = true; }
            shareProgress();
            refused = null;
            if (best == null)
            {
                // A failed search names why, so the operator can judge without the viewer.
                if (!stopped && !hard && firstRefusal != null)
                {
                    refused = firstRefusal;
                    refused.Insert(0, box.Code + ": " + refusedCount + " of " + starts + " starts refused, none valid");
                }
                return null;
            }
            best.StartsDone = starts; best.Capped = late || hard; best.Stopped = stopped;
            return best;
        }
        public static PalOutcome Run(List<PalUnit> units, List<PalBox> boxes, PalSettings st, PalCtl ctl,
                                         bool acceptFloor, bool candidates)
        {
            // The caller's deadline is put back once the main search is done.
            DateTime deadline = ctl != null ? ctl.Deadline : DateTime.MaxValue;
            if (ctl != null)
            {
                // When candidates are tried as well, the main search gets 60% of the
                // remaining time.
                if (candidates)
                {
                    // A deadline more than a day away is treated as having no limit and is left
                    // alone.
                    if (deadline < DateTime.UtcNow.AddDays(1)) ctl.Deadline = DateTime.UtcNow.AddTicks((long)(Math.Max(0L, (deadline - DateTime.UtcNow).Ticks) * 0.6));
                }
            }
            PalOutcome o;
            try { o = Chain(units, boxes, st, ctl, Math.Max(FixedStarts, st.Starts), acceptFloor, false); }
            finally { if (ctl != null) ctl.Deadline = deadline; }
            // No candidate is tried when the plan is already complete and in tolerance, or when
            // some unit is already relaxed.
            if (!candidates || o.Stopped || !o.Valid || o.Plans.Count == 0 || (o.Left.Count == 0 && !o.Plans.Any(p => p.NonConf)) || units.Any(u => u.Relax)) return o;

            // Relax one light case at a time so it may ride on a pallet, when the plan
            // leaves cargo behind or is out of tolerance.
            List<PalUnit> plats = units.Where(u => u.Stack == "pallet").ToList();
            if (plats.Count == 0) return o;
            double maxCarry = plats.Max(u => u.Kg) * st.RelaxShare / 100.0;
            if (ctl != null && ctl.Trying != null) ctl.Trying();

            // Progress reports are silenced during the retries.
            var save = ctl != null ? ctl.Progress : null;
            if (ctl != null) ctl.Progress = null;
            try
            {
                // Lightest cases first, at most five.
                foreach (PalUnit only in units.Where(u => u.Stack == "case" && u.Kg <= maxCarry + 1e-9)
                            .OrderBy(u => u.Kg).ThenBy(u => u.Ord).Take(5).ToList())
                {
                    if (ctl != null && (ctl.Late || ctl.Stop)) break;
                    // Each trial works on clones, so marking one case as relaxed never changes the
                    // caller's units.
                    var trial = units.Select(u => u.Clone()).ToList();
                    PalUnit t = trial.First(u => u.Key == only.Key);
                    t.Relax = true; t.NoStack = true; t.MaxOnTop = 0;
                    PalOutcome r = Chain(trial, boxes, st, ctl, 520, acceptFloor, true);
                    if (!r.Stopped && r.Valid && r.Left.Count == 0 && r.Plans.Count > 0
                            && !r.Plans.Any(p => p.NonConf)) { o.Candidate = only.Key; o.CandidateOutcome = r; break; }
                }
            }
            catch (PalStopped) { /* the planner was stopped */ }
            finally { if (ctl != null) ctl.Progress = save; }
            return o;
        }

        /// <summary>
        /// Suggestions for the operator; an accepted centre-of-gravity share silences that question.
        /// </summary>
        public static PalDecisions Decide(PalOutcome o, List<PalUnit> units, List<PalBox> boxes,
                                          PalSettings st, PalCtl ctl, bool acceptFloor, bool cogAccepted)
        {
            return Decide(o, units, boxes, st, ctl, acceptFloor, cogAccepted ? double.MaxValue : 0, "a");
        }

        /// <summary>
        /// Moment a asks about the centre of gravity, the floor load, leftover cargo and the
        /// relaxed case; moment b only reports the relaxed case. The reruns get at least a
        /// fifth of the set time, and the caller's deadline is put back afterwards.
        /// </summary>
        public static PalDecisions Decide(PalOutcome o, List<PalUnit> units, List<PalBox> boxes,
                                          PalSettings st, PalCtl ctl, bool acceptFloor, double cogAccCm,
                                          string moment)
        {
            PalDecisions d = new PalDecisions();
            if (o == null || !o.Valid || o.Stopped || o.Plans.Count == 0) return d;   // the viewer already said why
            d.Relax = o.Candidate ?? "";
            if (moment == "b") return d;
            PalBox box0 = o.Plans[0].Box;
            double worst = o.Plans.Max(p => Math.Abs(p.CogOff) / p.Box.L * 100);
            PalPlan worstP = o.Plans.OrderByDescending(p => Math.Abs(p.CogOff) / p.Box.L).First();
            // The question only exists for a plan that is within the screen's allowance but
            // out of the one in force: anything worse was decided at a more permissive share,
            // anything inside it needs no question at all.
            if (worst > st.CogLen + 1e-9 && worst <= st.CogLenMax + 1e-9 && Math.Abs(worstP.CogOff) / 10.0 > cogAccCm + 0.05 + 1e-9)
            {
                d.Cog = true; d.CogCm = Math.Abs(worstP.CogOff) / 10.0;
                d.CogLimCm = st.CogLen / 100.0 * worstP.Box.L / 10.0;
                d.CogMaxCm = st.CogLenMax / 100.0 * worstP.Box.L / 10.0;
            }

            DateTime deadline = ctl != null ? ctl.Deadline : DateTime.MaxValue;
            Action<int, int, int, int> save = ctl != null ? ctl.Progress : null;
            if (ctl != null)
            {
                // The reruns get at least a fifth of the set time from now, even when the caller's
                // deadline has already passed.
                DateTime dl = DateTime.UtcNow.AddSeconds(st.Time / 5.0);
                if (deadline < dl) ctl.Deadline = dl;
                ctl.Progress = null;
                if (ctl.Trying != null) ctl.Trying();
            }
            try
            {
                Func<List<PalUnit>, List<PalBox>, bool, int, PalOutcome> rerun = (us, bs, af, starts) =>
                    Chain(us.Select(u => u.Clone()).ToList(), bs.Select(b => b.Copy()).ToList(), st, ctl, starts, af, true);
                Func<bool> stopped = () => ctl != null && (ctl.Stop || ctl.Late);

                // 1 Cargo left for the floor limit: rerun with the accepted floor load and
                // offer it when any of that cargo then loads.
                List<string> dense = o.Left.Where(u => o.Why.TryGetValue(u, out string w) && w == "floor").Select(u => u.Key).ToList();
                if (!acceptFloor && dense.Count > 0
                        && boxes.All(b => b.Code == box0.Code) && !stopped())
                {
                    PalOutcome r = rerun(units, boxes, true, 520);
                    if (!r.Stopped && r.Valid && dense.Any(k => r.Find(k) != null))
                    { d.Floor = true; d.FloorKg = st.PerMetre(box0) * st.FloorAccept / 100.0; }
                }

                // 2 Cargo left over: name the first piece, and see whether one more container
                // of a standard size takes all of the rest.
                if (o.Left.Count > 0)
                {
                    d.Apart = o.Left.OrderBy(u => u.Ord).First().Key;
                    // An extra container is suggested only when there are fewer than three. Sizes
                    // are tried from smallest to largest, and the first that takes everything
                    // wins.
                    if (boxes.Count < 3)
                    {
                        string[] bigger = { "20GP", "40GP", "40HC" };
                        foreach (string code in bigger)
                        {
                            if (stopped()) break;
                            PalBox b = PalBoxes.Get(code); b.PerMetre = st.PerMetre(b);
                            PalOutcome r = rerun(o.Left, new List<PalBox> { b }, false, FixedStarts);
                            if (!r.Stopped && r.Valid && r.Left.Count == 0)
                            { d.AddBox = code; d.AddCount = o.Left.Count; d.AddKg = o.Left.Sum(u => u.Kg); break; }
                        }
                    }
                }
                // 3 Everything loads but a plan is beyond the allowed centre-of-gravity share:
                // try leaving out one of the five pieces that pull hardest to the heavy side.
                else if (worst > st.CogLenMax + 1e-9)
                {
                    foreach (PalPlan w in o.Plans.Where(p => Math.Abs(p.CogOff) / p.Box.L * 100 > st.CogLenMax + 1e-9))
                    {
                        double mid = w.Box.L / 2.0; int side = Math.Sign(w.CogOff);
                        List<string> cand = w.P.Where(q => Math.Sign(q.X + q.Dx / 2.0 - mid) == side)
                            .OrderByDescending(q => q.U.Kg * Math.Abs(q.X + q.Dx / 2.0 - mid))
                            .ThenBy(q => q.U.Ord).Take(5).Select(q => q.U.Key).ToList();
                        foreach (string k in cand)
                        {
                            if (stopped()) break;
                            PalOutcome r = rerun(units.Where(u => u.Key != k).ToList(), boxes, acceptFloor, FixedStarts);
                            if (!r.Stopped && r.Valid && r.Left.Count == 0
                                    && r.Plans.All(x => Math.Abs(x.CogOff) <= st.CogLen / 100.0 * x.Box.L + 1e-6))
                            { d.Apart = k; break; }
                        }
                        // Only the first plan out of tolerance is tried, which keeps the reruns
                        // bounded.
                        break;
                    }
                }
            }
            catch (PalStopped) { }
            finally { if (ctl != null) { ctl.Deadline = deadline; ctl.Progress = save; } }
            return d;
        }

        /// <summary>
        /// Fill the boxes one after another with what the previous box left, sharing the
        /// remaining time evenly across the boxes still to fill.
        /// </summary>
        static PalOutcome Chain(List<PalUnit> units, List<PalBox> boxes, PalSettings st, PalCtl ctl,
                                int maxStarts, bool acceptFloor, bool trial)
        {
            PalOutcome o = new PalOutcome { Input = units };
            List<PalUnit> left = units;
            DateTime deadline = ctl != null ? ctl.Deadline : DateTime.MaxValue;
            try
            {
                for (int b = 0; b < boxes.Count && left.Count > 0; b++)
                {
                    if (ctl != null)
                    {
                        ctl.Deadline = deadline;
                        if (trial && b > 0 && ctl.Late) { o.Stopped = true; break; }
                        DateTime now = DateTime.UtcNow;
                        // The remaining time is split evenly over the boxes still to fill; the
                        // last box gets all of what is left.
                        if (deadline != DateTime.MaxValue && deadline > now && boxes.Count - b > 1) ctl.Deadline = now.AddTicks((deadline - now).Ticks / (boxes.Count - b));
                    }
                    List<string> refused;
                    PalPlan r = Best(boxes[b], st, left, ctl, maxStarts, acceptFloor, o.Loaded, units.Count, out refused);
                    if (r == null && refused != null) { o.Invalid.AddRange(refused); break; }   // no safe start, report why
                    if (r == null) { o.Stopped = true; break; }
                    r.BoxNo = b + 1;
                    o.Plans.Add(r); o.StartsDone += r.StartsDone; o.Stopped |= r.Stopped; o.Capped |= r.Capped;
                    left = r.Left.OrderBy(u => u.Ord).ToList();
                    if (r.Stopped) break;        // deadline or operator stop ends the whole run
                }
            }
            finally { if (ctl != null) ctl.Deadline = deadline; }
            // When nothing was planned, the leftovers are a copy, so the caller's list is never
            // shared with the outcome.
            o.Left = ReferenceEquals(left, units) && o.Plans.Count == 0 ? new List<PalUnit>(units) : left;
            if (o.Plans.Count > 0)
                foreach (PalUnit h in o.Left) { string w; o.Why[h] = o.Plans[o.Plans.Count - 1].Why.TryGetValue(h, out w) ? w : "stack"; }
            if (!o.Stopped && o.Invalid.Count == 0) o.Invalid.AddRange(PalRules.Accounted(o));
            return o;
        }
    }
}
