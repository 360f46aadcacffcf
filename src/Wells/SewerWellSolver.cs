/*
 * Picks precast elements for a sewer manhole so that their stacked heights land within
 * WaterWellSolver.TOL of a requested total depth. SolveOne reads the diameter's element set and
 * shared heights from WaterWellSolver. It then tries every support ring count, neck combination
 * and pair of working ring counts, summing bench, rings, supports, cover slab and lid for each
 * try. Tries inside the tolerance are ranked, and if none qualifies the closest try is rebuilt
 * instead. The result carries element counts by mark, the signed height deviation and the bench
 * concrete volume; an unsupported diameter yields only Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VK_Core.Wells
{
    /// <summary>Результат подбора состава канализационного колодца.</summary>
    public class SewerWellResult
    {
        /// <summary>
        /// Heights are in millimetres; HBench is dn + 100 and SupCnt is the number of support
        /// rings.
        /// </summary>
        public int MhDia, Dn, HTotal, HBench, WorkH, NeckRingsH, SupCnt, PP_h, LID_h;
        public string SupportName, PP_name;
        public bool Neck1000;
        /// <summary>
        /// K1 and K2 count the set's two working ring marks; NeckFull is neck rings + supports +
        /// slab + lid; Delta is assembled minus requested height, so a positive value means too
        /// tall.
        /// </summary>
        public int K1, K2, NeckFull, Delta;
        /// <summary>
        /// Bench concrete volume in m³, rounded to three decimals.
        /// </summary>
        public double V_bench;
        public Dictionary<string, int> Elems = new Dictionary<string, int>();
        /// <summary>
        /// Set alone on failure, leaving every other field at its default.
        /// </summary>
        public string Error;
    }

    public static class SewerWellSolver
    {
        /// <summary>
        /// With mhDiaOpt null the diameter comes from WaterWellSolver.RecommendedDiameter(dn); it
        /// must be a key of WaterWellSolver.SETS.
        /// </summary>
        public static SewerWellResult SolveOne(int dn, int h_total, int? mhDiaOpt, string lidText, bool neck1000)
        {
            int mhDia = mhDiaOpt ?? WaterWellSolver.RecommendedDiameter(dn);
            if (!WaterWellSolver.SETS.ContainsKey(mhDia))
                return new SewerWellResult { Error = $"Ø{mhDia} не поддержан" };
            var c = WaterWellSolver.SETS[mhDia];
            // Bench height follows the pipe size, e.g. dn 200 gives 300 mm.
            int bench = dn + 100;
            string pn = c.PN.Item1;
            // A 1000 mm manhole always takes the standard neck path, whatever the caller passed.
            if (mhDia == 1000) neck1000 = false;
            string pp, support;
            int ppH;
            // Only 1500 and 2000 diameters with a 1000 neck use the dedicated slab, whose height
            // comes from the shared element table instead of the set.
            if (neck1000 && (mhDia == 1500 || mhDia == 2000))
            {
                pp = (mhDia == 1500) ? "ПП 15-1" : "ПП 20-1";
                ppH = WaterWellSolver.ELEMENT_H_MM[pp];
            }
            else
            {
                pp = c.PP.Item1;
                ppH = c.PP.Item2;
            }
            // Support ring follows the neck type: PO for a 1000 neck, KO otherwise; each is a
            // (mark, height) pair.
            support = neck1000 ? WaterWellSolver.PO.Item1 : WaterWellSolver.KO.Item1;
            int supportH = neck1000 ? WaterWellSolver.PO.Item2 : WaterWellSolver.KO.Item2;
            var neckOptions = neck1000
                ? new List<Tuple<string,int>> { Tuple.Create("КС10.3",300), Tuple.Create("КС10.9",900) }
                : new List<Tuple<string,int>> { Tuple.Create("КС7.3",300), Tuple.Create("КС7.9",900) };
            var neckCombos = neck1000
                ? new List<Dictionary<string,int>> {
                    new Dictionary<string,int>{{"КС10.3",1}},
                    new Dictionary<string,int>{{"КС10.3",2}},
                    new Dictionary<string,int>{{"КС10.9",1}},
                    new Dictionary<string,int>{{"КС10.3",1},{"КС10.9",1}} }
                : new List<Dictionary<string,int>> {
                    new Dictionary<string,int>{{"КС7.3",1}},
                    new Dictionary<string,int>{{"КС7.3",2}},
                    new Dictionary<string,int>{{"КС7.9",1}} };
            // The lid mark may be custom text, but its height always comes from the "Люк" entry,
            // so any lid name sums the same.
            string lid = string.IsNullOrWhiteSpace(lidText) ? "Люк" : lidText;
            int lidH = WaterWellSolver.ELEMENT_H_MM["Люк"];

            // best holds the top-ranked in-tolerance try; bestWork and bestSup are only compared
            // once best is set. fallback records the closest try overall.
            SewerWellResult best = null; int bestWork = 0, bestSup = 99;
            SewerWellResult fallback = null; int fallbackDelta = int.MaxValue;
            Dictionary<string, int> fallbackCombo = null;
            // Search covers 4 support counts × each combo × 7 × 7 working ring counts; k1 runs
            // downward and k2 upward, which fixes which of equally ranked tries is met first.
            for (int n = 1; n <= 4; n++)
            {
                foreach (var combo in neckCombos)
                {
                    int comboH = 0;
                    foreach (var kv in combo)
                    {
                        // A mark absent from neckOptions adds 0; e.g. {КС10.3:1, КС10.9:1} gives
                        // 300 + 900 = 1200 mm.
                        var found = neckOptions.FirstOrDefault(k => k.Item1 == kv.Key);
                        comboH += (found != null ? found.Item2 : 0) * kv.Value;
                    }
                    for (int k1 = 6; k1 >= 0; k1--)
                    {
                        for (int k2 = 0; k2 <= 6; k2++)
                        {
                            int workH = k1 * c.KS_WORK[0].Item2 + k2 * c.KS_WORK[1].Item2;
                            // Total stack height in mm: bench + working rings + neck rings + n
                            // supports + slab + lid.
                            int h = bench + workH + comboH + n * supportH + ppH + lidH;
                            int delta = Math.Abs(h - h_total);
                            // Keeps the smallest absolute deviation, and on a tie fewer working
                            // rings; while fallback is null the sum is null and ?? gives 99.
                            if (delta < fallbackDelta || (delta == fallbackDelta && (k1 + k2) < (fallback?.K1 + fallback?.K2 ?? 99)))
                            {
                                fallback = new SewerWellResult { K1 = k1, K2 = k2, SupCnt = n };
                                fallbackDelta = delta;
                                fallbackCombo = combo;
                            }
                            // Only tries within TOL compete for best; every try has already been
                            // offered to the fallback above.
                            if (delta > WaterWellSolver.TOL) continue;
                            // A lone КС7.9 neck is rejected when the working part is under 1800
                            // mm; that key occurs only in the standard neck combos.
                            if (workH < 1800 && combo.Count == 1 && combo.ContainsKey("КС7.9")) continue;
                            if (best != null)
                            {
                                // Ranking: taller working part, then fewer supports, then fewer
                                // working rings, then fewer of the second ring mark; a full tie
                                // keeps the earlier result.
                                bool better = workH > bestWork ||
                                              (workH == bestWork && n < bestSup) ||
                                              (workH == bestWork && n == bestSup && k1 + k2 < best.K1 + best.K2) ||
                                              (workH == bestWork && n == bestSup && k1 + k2 == best.K1 + best.K2 && k2 < best.K2);
                                if (!better) continue;
                            }
                            // Counts by mark: one base slab, one cover slab, n supports, one lid;
                            // a combo mark already present is added to, and zero ring counts are
                            // left out.
                            var e = new Dictionary<string, int> { { pn, 1 }, { pp, 1 }, { support, n }, { lid, 1 } };
                            foreach (var kv in combo) e[kv.Key] = e.ContainsKey(kv.Key) ? e[kv.Key] + kv.Value : kv.Value;
                            if (k1 > 0) e[c.KS_WORK[0].Item1] = k1;
                            if (k2 > 0) e[c.KS_WORK[1].Item1] = k2;
                            best = new SewerWellResult { MhDia = mhDia, Dn = dn, HTotal = h_total, HBench = bench, WorkH = workH,
                                NeckRingsH = comboH, SupCnt = n, PP_h = ppH, LID_h = lidH, SupportName = support,
                                PP_name = pp, Elems = e, Neck1000 = neck1000, K1 = k1, K2 = k2 };
                            bestWork = workH; bestSup = n;
                        }
                    }
                }
            }
            // The fallback rebuilds the closest set with its own neck combo.
            if (best == null && fallback != null)
            {
                // Heights are recomputed here because the fallback record stored only K1, K2 and
                // SupCnt.
                int k1 = fallback.K1, k2 = fallback.K2, n = fallback.SupCnt;
                int comboH = 0;
                foreach (var kv in fallbackCombo)
                {
                    var found = neckOptions.FirstOrDefault(k => k.Item1 == kv.Key);
                    comboH += (found != null ? found.Item2 : 0) * kv.Value;
                }
                int workH = k1 * c.KS_WORK[0].Item2 + k2 * c.KS_WORK[1].Item2;
                var e = new Dictionary<string, int> { { pn, 1 }, { pp, 1 }, { support, n }, { lid, 1 } };
                foreach (var kv in fallbackCombo) e[kv.Key] = kv.Value;
                if (k1 > 0) e[c.KS_WORK[0].Item1] = k1;
                if (k2 > 0) e[c.KS_WORK[1].Item1] = k2;
                best = new SewerWellResult { MhDia = mhDia, Dn = dn, HTotal = h_total, HBench = bench, WorkH = workH,
                    NeckRingsH = comboH, SupCnt = n, PP_h = ppH, LID_h = lidH, SupportName = support,
                    PP_name = pp, Elems = e, Neck1000 = neck1000, K1 = k1, K2 = k2 };
            }
            if (best == null) return new SewerWellResult { Error = "Не удалось подобрать состав." };
            // NeckFull covers everything above the working part; it uses the "Люк" height, which
            // equals LID_h.
            best.NeckFull = best.NeckRingsH + best.SupCnt * (neck1000 ? WaterWellSolver.PO.Item2 : WaterWellSolver.KO.Item2) + best.PP_h + WaterWellSolver.ELEMENT_H_MM["Люк"];
            int actualH = best.HBench + best.WorkH + best.NeckRingsH + best.SupCnt * (neck1000 ? WaterWellSolver.PO.Item2 : WaterWellSolver.KO.Item2) + best.PP_h + best.LID_h;
            // Signed deviation, e.g. assembled 2950 against requested 3000 gives -50.
            best.Delta = actualH - best.HTotal;
            // Example: Ø1000, dn 200, bench 300 gives π/4 × (1.0² − 0.2²) × 0.3 ≈ 0.226 m³.
            best.V_bench = Math.Round(ConcreteVolume_m3(best.MhDia, best.Dn, best.HBench), 3);
            return best;
        }
        internal static double ToMeters(double mm) => mm / 1000.0;
        /// <summary>
        /// Annulus area between the manhole and pipe diameters times the bench height, with each mm
        /// value converted to metres first.
        /// </summary>
        private static double ConcreteVolume_m3(int dWellMm, int dnMm, int hBenchMm)
        {
            double d1 = ToMeters(dWellMm);
            double d2 = ToMeters(dnMm);
            double h = ToMeters(hBenchMm);
            return Math.PI / 4.0 * (Math.Pow(d1, 2) - Math.Pow(d2, 2)) * h;
        }
    }
}
