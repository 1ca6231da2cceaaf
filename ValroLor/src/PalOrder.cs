using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor
{
    // Numbers placed packages in unloading order: wall by wall, then along the length, bottom to
    // top and back to front, and a package only after everything it stands on.
    public static class PalOrder
    {
        // The packages whose top is the bottom of this one and which are under it there.
        internal static List<int>[] Supports(List<PalPlaced> P)
        {
            // One list per package, filled even for packages that stand on the floor, so the list
            // is never null for any index.
            var sup = new List<int>[P.Count];
            for (int i = 0; i < P.Count; i++)
            {
                sup[i] = new List<int>();
                var p = P[i];
                // A package at or below the floor stands on nothing and needs no support.
                if (p.Z <= 0) continue;
                for (int j = 0; j < P.Count; j++)
                {
                    if (i == j) continue;
                    var s = P[j];
                    // Heights must meet within 5 mm and the footprints must overlap by more than 5
                    // mm both along and across, so packages that only touch at an edge do not
                    // count as support.
                    if (Math.Abs(s.Top - p.Z) <= 5
                        && Math.Min(p.X1, s.X1) - Math.Max(p.X, s.X) > 5
                        && Math.Min(p.Y + p.Dy, s.Y + s.Dy) - Math.Max(p.Y, s.Y) > 5)
                        sup[i].Add(j);
                }
            }
            return sup;
        }

        // Numbers the packages wall by wall first, and without the walls if that fails. Returns
        // false if no order satisfies both the supports and the rule on packages behind others.
        public static bool Steps(PalPlan plan)
        {
            var P = plan.P;
            if (P.Count == 0) return true;
            // Walls are ranked by their nearest X, with ties broken by the wall key, so wall
            // numbers come out the same on every run.
            var order = P.GroupBy(p => p.Wall).OrderBy(g => g.Min(p => p.X)).ThenBy(g => g.Key).Select(g => g.Key).ToList();
            foreach (var p in P) p.WallNo = order.IndexOf(p.Wall) + 1;
            var sup = Supports(P);
            // The order by walls is tried first; the second try drops the wall rank and keeps only
            // supports and position.
            if (Assign(plan, sup, true) && BehindOk(plan)) return true;
            if (Assign(plan, sup, false) && BehindOk(plan)) return true;
            return false;
        }

        static bool Assign(PalPlan plan, List<int>[] sup, bool byWall)
        {
            var P = plan.P;
            int W = plan.Box.W;
            // X is rounded to 10 mm steps, so packages within a few millimetres along the length
            // sort as one position and fall through to height, then depth. Depth is counted from
            // the far side, so W - Y - Dy is smallest for the package furthest back.
            var idx = Enumerable.Range(0, P.Count)
                .OrderBy(i => byWall ? P[i].WallNo : 0)
                .ThenBy(i => (P[i].X + 5) / 10)
                .ThenBy(i => P[i].Z)
                .ThenBy(i => W - P[i].Y - P[i].Dy)
                .ThenBy(i => P[i].U.Ord)
                .ToList();
            var done = new bool[P.Count];
            foreach (var p in P) p.Step = 0;
            // Each pass takes the first package in sort order whose supports all carry numbers
            // already. If none is free, the supports form a cycle and the attempt fails.
            for (int n = 1; n <= P.Count; n++)
            {
                int pick = -1;
                foreach (int i in idx)
                    if (!done[i] && sup[i].All(j => done[j])) { pick = i; break; }
                if (pick < 0) return false;
                done[pick] = true;
                P[pick].Step = n;
            }
            return true;
        }

        // A package numbered earlier must not lie beyond a later one that overlaps it across.
        static bool BehindOk(PalPlan plan)
        {
            var P = plan.P;
            foreach (var a in P)
                foreach (var b in P)
                    if (b.Step < a.Step && b.X >= a.X1 - 5
                        && Math.Min(a.Y + a.Dy, b.Y + b.Dy) - Math.Max(a.Y, b.Y) > 5) return false;
            return true;
        }
    }
}
