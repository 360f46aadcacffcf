/*
 * Chooses a stack of precast well parts whose summed height in millimetres comes closest to a
 * target h_total. SolveOne takes the given diameter or one from RecommendedDiameter, reads that
 * diameter's PN, PP and work rings from SETS, and picks supports and neck rings depending on
 * neck1000. It then tries every combination of support count, neck combo and the two work-ring
 * counts. It keeps the best candidate within TOL and, separately, the nearest one at any distance.
 * The returned WellResult carries part counts in Elems, plus the component heights and Delta
 * between assembled and requested height.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VK_Core.Wells
{
    public static class WaterWellSolver
    {
        /// <summary>
        /// Largest accepted gap between assembled height and h_total: a 40 mm gap passes, 41 does
        /// not, and if nothing passes only the nearest fallback is used.
        /// </summary>
        public const int TOL = 40;

        /// <summary>
        /// Support name and height: КО (70) goes with the ordinary neck and ПО (150) with neck1000,
        /// each counted SupCnt times.
        /// </summary>
        public static readonly Tuple<string, int> KO = Tuple.Create("КО", 70);
        public static readonly Tuple<string, int> PO = Tuple.Create("ПО", 150);

        /// <summary>
        /// Heights by part name. SolveOne reads from this table only the "ПП 15-1"/"ПП 20-1"
        /// heights and the "Люк" height. Its other heights come from the tuples in SETS and in
        /// SolveOne itself, so editing any other entry here does not change its result.
        /// </summary>
        public static readonly Dictionary<string, int> ELEMENT_H_MM = new Dictionary<string, int>
        {
            { "ПН10", 100 }, { "ПН15", 120 }, { "ПН20", 120 },
            { "КС7.3", 300 }, { "КС7.9", 900 }, { "КС10.3", 300 }, { "КС10.9", 900 },
            { "КС10.6", 600 }, { "КС15.6", 600 }, { "КС20.6", 600 }, { "КС15.9", 900 }, { "КС20.9", 900 },
            { "ПП10", 150 }, { "ПП15", 150 }, { "ПП20", 160 },
            { "ПП 15-1", 150 }, { "ПП 20-1", 160 }, // Ø1500/2000 with ПО at top.
            { "КО", 70 }, { "ПО", 150 },
            { "Люк", 100 }, { "Люк Т", 100 }, { "Люк Л", 100 }, { "Люк ПТМ", 100 }
        };

        /// <summary>
        /// The six КС names that SETS lists as KS_WORK rings.
        /// </summary>
        public static readonly HashSet<string> WORKING_NAMES = new HashSet<string>
        {
            "КС10.6", "КС15.6", "КС20.6", "КС10.9", "КС15.9", "КС20.9"
        };

        /// <summary>
        /// Parts listed above the work rings: the ПП variants, the КС rings in the SETS KS_NECK
        /// lists, both supports and the lid names.
        /// </summary>
        public static readonly HashSet<string> NECK_NAMES = new HashSet<string>
        {
            "ПП10", "ПП15", "ПП20", "ПП 15-1", "ПП 20-1", "КС10.3", "КС7.3", "КС7.9", "КО", "ПО", "Люк", "Люк Т", "Люк Л", "Люк ПТМ"
        };

        /// <summary>
        /// Keyed by well diameter. SolveOne uses PN, PP and KS_WORK from each entry. KS_WORK[0] is
        /// the ring counted by K1 and KS_WORK[1] the one counted by K2, so their order decides
        /// which count is which.
        /// </summary>
        public static readonly Dictionary<int, SetCfg> SETS = new Dictionary<int, SetCfg>
        {
            {
                1000, new SetCfg
                {
                    PN = Tuple.Create("ПН10", 100),
                    PP = Tuple.Create("ПП10", 150),
                    KS_WORK = new List<Tuple<string, int>>
                    {
                        Tuple.Create("КС10.9", 900),
                        Tuple.Create("КС10.6", 600)
                    },
                    KS_NECK = new List<Tuple<string, int>>
                    {
                        Tuple.Create("КС10.3", 300),
                        Tuple.Create("КС7.9", 900),
                        Tuple.Create("КС7.3", 300)
                    },
                    NECK_COMBOS = new List<Dictionary<string, int>>
                    {
                        new Dictionary<string, int> { { "КС7.3", 1 } },
                        new Dictionary<string, int> { { "КС7.3", 2 } },
                        new Dictionary<string, int> { { "КС7.9", 1 } },
                        new Dictionary<string, int> { { "КС10.3", 1 } },
                        new Dictionary<string, int> { { "КС10.3", 1 }, { "КС7.3", 1 } },
                        new Dictionary<string, int> { { "КС10.3", 2 } }
                    }
                }
            },
            {
                1500, new SetCfg
                {
                    PN = Tuple.Create("ПН15", 120),
                    PP = Tuple.Create("ПП15", 150),
                    KS_WORK = new List<Tuple<string, int>>
                    {
                        Tuple.Create("КС15.9", 900),
                        Tuple.Create("КС15.6", 600)
                    },
                    KS_NECK = new List<Tuple<string, int>>
                    {
                        Tuple.Create("КС7.9", 900),
                        Tuple.Create("КС7.3", 300)
                    },
                    NECK_COMBOS = new List<Dictionary<string, int>>
                    {
                        new Dictionary<string, int> { { "КС7.3", 1 } },
                        new Dictionary<string, int> { { "КС7.3", 2 } },
                        new Dictionary<string, int> { { "КС7.9", 1 } }
                    }
                }
            },
            {
                2000, new SetCfg
                {
                    PN = Tuple.Create("ПН20", 120),
                    PP = Tuple.Create("ПП20", 160),
                    KS_WORK = new List<Tuple<string, int>>
                    {
                        Tuple.Create("КС20.9", 900),
                        Tuple.Create("КС20.6", 600)
                    },
                    KS_NECK = new List<Tuple<string, int>>
                    {
                        Tuple.Create("КС7.9", 900),
                        Tuple.Create("КС7.3", 300)
                    },
                    NECK_COMBOS = new List<Dictionary<string, int>>
                    {
                        new Dictionary<string, int> { { "КС7.3", 1 } },
                        new Dictionary<string, int> { { "КС7.3", 2 } },
                        new Dictionary<string, int> { { "КС7.9", 1 } }
                    }
                }
            }
        };

        /// <summary>
        /// Maps pipe size dn to well diameter: up to 600 gives 1000, 601 to 1000 gives 1500, and
        /// above 1000 gives 2000.
        /// </summary>
        public static int RecommendedDiameter(int dn)
        {
            if (dn <= 600) return 1000;
            if (dn == 700) return 1500;
            if (dn <= 1000) return 1500;
            return 2000;
        }

        /// <summary>
        /// Searches 1 to 4 supports, each neck combo, and 0 to 6 of each work ring. When no
        /// candidate fits within TOL, it falls back to the nearest set, neck combo included. It
        /// returns a result with Error set only for an unsupported diameter.
        /// </summary>
        public static WellResult SolveOne(int dn, int h_total, int? mhDiaOpt, string lidText, bool neck1000)
        {
            // An explicit diameter overrides the recommendation. Any value other than 1000, 1500
            // or 2000 returns a result carrying only an Error.
            int diaUsed = mhDiaOpt ?? RecommendedDiameter(dn);
            if (!SETS.ContainsKey(diaUsed))
                return new WellResult { Error = string.Format("Ø{0} не поддержан", diaUsed) };
            // Ø1000 never uses the neck1000 variant, so it always gets ПП10, КО and the КС7 neck
            // rings.
            if (diaUsed == 1000)
                neck1000 = false;
            SetCfg cfg = SETS[diaUsed];
            string ppName;
            int ppH;
            // With neck1000 the PP becomes "ПП 15-1" or "ПП 20-1", and its height comes from
            // ELEMENT_H_MM rather than SETS.
            if (neck1000 && (diaUsed == 1500 || diaUsed == 2000))
            {
                ppName = (diaUsed == 1500) ? "ПП 15-1" : "ПП 20-1";
                ppH = ELEMENT_H_MM[ppName];
            }
            else
            {
                ppName = cfg.PP.Item1;
                ppH = cfg.PP.Item2;
            }
            string supportName = neck1000 ? PO.Item1 : KO.Item1;
            int supportH = neck1000 ? PO.Item2 : KO.Item2;
            // Neck rings come from these local lists, not from the set's KS_NECK or NECK_COMBOS:
            // КС10.3/КС10.9 under neck1000, otherwise КС7.3/КС7.9.
            List<Tuple<string, int>> neckOptions = neck1000
                ? new List<Tuple<string, int>> { Tuple.Create("КС10.3", 300), Tuple.Create("КС10.9", 900) }
                : new List<Tuple<string, int>> { Tuple.Create("КС7.3", 300), Tuple.Create("КС7.9", 900) };
            List<Dictionary<string, int>> neckCombos = neck1000
                ? new List<Dictionary<string, int>>
                {
                    new Dictionary<string, int> { { "КС10.3", 1 } },
                    new Dictionary<string, int> { { "КС10.3", 2 } },
                    new Dictionary<string, int> { { "КС10.9", 1 } },
                    new Dictionary<string, int> { { "КС10.3", 1 }, { "КС10.9", 1 } }
                }
                : new List<Dictionary<string, int>>
                {
                    new Dictionary<string, int> { { "КС7.3", 1 } },
                    new Dictionary<string, int> { { "КС7.3", 2 } },
                    new Dictionary<string, int> { { "КС7.9", 1 } }
                };
            // Any lid text becomes the lid's name in Elems, but its height is always the "Люк"
            // entry, 100.
            string lidName = string.IsNullOrWhiteSpace(lidText) ? "Люк" : lidText;
            int lidH = ELEMENT_H_MM["Люк"];
            WellResult best = null;
            int bestW = 0, bestS = 99;
            WellResult nearest = null;
            int nearestDiff = int.MaxValue;
            Dictionary<string, int> nearestCombo = null;

            for (int supCnt = 1; supCnt <= 4; supCnt++)
            {
                foreach (var combo in neckCombos)
                {
                    // Sums the combo's neck height; for example, {КС10.3:1, КС10.9:1} gives 300 +
                    // 900 = 1200.
                    int neckH = 0;
                    foreach (var kv in combo)
                    {
                        var opt = neckOptions.FirstOrDefault(x => x.Item1 == kv.Key);
                        if (opt != null)
                            neckH += opt.Item2 * kv.Value;
                    }

                    for (int k1 = 6; k1 >= 0; k1--)
                    {
                        for (int k2 = 0; k2 <= 6; k2++)
                        {
                            int work = k1 * cfg.KS_WORK[0].Item2 + k2 * cfg.KS_WORK[1].Item2;
                            // The PN put into Elems does not enter this sum. Example: Ø1000,
                            // h_total 3000, neck1000 off. supCnt 1 with one КС7.3 gives 300 + 70 +
                            // 150 + 100 = 620. Then k1 = 2 and k2 = 1 add 2400, for 3020 and a
                            // diff of 20. No in-tolerance candidate has more work height, and k1 =
                            // 0, k2 = 4 loses on ring count.
                            int assembled = work + neckH + supCnt * supportH + ppH + lidH;
                            int diff = Math.Abs(assembled - h_total);
                            // Tracks the closest height regardless of TOL. On a tie it keeps fewer
                            // rings. K1, K2, SupCnt and the neck combo are kept, and the fallback
                            // rebuilds everything else from them.
                            if (diff < nearestDiff || (diff == nearestDiff &&
                                (nearest != null ? nearest.K1 + nearest.K2 : 99) > k1 + k2))
                            {
                                nearest = new WellResult { K1 = k1, K2 = k2, SupCnt = supCnt };
                                nearestDiff = diff;
                                nearestCombo = combo;
                            }
                            // Out-of-tolerance candidates only feed the nearest fallback.
                            if (diff > TOL)
                                continue;
                            // A lone КС7.9 neck is accepted only with at least 1800 of work rings.
                            // This case arises only when neck1000 is off.
                            if (work < 1800 && combo.Count == 1 && combo.ContainsKey("КС7.9"))
                                continue;
                            // Ranking: more work height first, then fewer supports, then fewer
                            // work rings, then fewer K2 rings. Because the test is strict,
                            // candidates that tie on all keys differ only in neck combo, and the
                            // combo listed first is kept.
                            bool better = (best == null) || work > bestW
                                || (work == bestW && supCnt < bestS)
                                || (work == bestW && supCnt == bestS
                                    && ((k1 + k2) < (best.K1 + best.K2)
                                        || ((k1 + k2) == (best.K1 + best.K2) && k2 < best.K2)));
                            if (!better)
                                continue;
                            // Elems maps part name to count. The support count is supCnt, and the
                            // neck combo counts are merged in below.
                            var elems = new Dictionary<string, int>
                            {
                                { cfg.PN.Item1, 1 },
                                { ppName, 1 },
                                { supportName, supCnt },
                                { lidName, 1 }
                            };
                            foreach (var kv in combo)
                                elems[kv.Key] = elems.ContainsKey(kv.Key) ? elems[kv.Key] + kv.Value : kv.Value;
                            // Work rings with a zero count are left out of Elems.
                            if (k1 > 0) elems[cfg.KS_WORK[0].Item1] = k1;
                            if (k2 > 0) elems[cfg.KS_WORK[1].Item1] = k2;
                            best = new WellResult
                            {
                                MhDia = diaUsed,
                                Dn = dn,
                                HTotal = h_total,
                                WorkH = work,
                                NeckRingsH = neckH,
                                SupCnt = supCnt,
                                PP_h = ppH,
                                LID_h = lidH,
                                SupportName = supportName,
                                PP_name = ppName,
                                Elems = elems,
                                Neck1000 = neck1000,
                                K1 = k1,
                                K2 = k2
                            };
                            bestW = work;
                            bestS = supCnt;
                        }
                    }
                }
            }

            // Fallback when no candidate came within TOL: the nearest set is rebuilt. Delta below
            // reports the gap.
            if (best == null && nearest != null)
            {
                // Example: Ø1000, h_total 500, neck1000 off. The shortest stack is 620 (no work
                // rings, one КО, one КС7.3), a diff of 120 over TOL, so that set is rebuilt here
                // and Delta ends at +120.
                int k1 = nearest.K1;
                int k2 = nearest.K2;
                int supCnt = nearest.SupCnt;
                var combo = nearestCombo;
                int neckH = 0;
                foreach (var kv in combo)
                {
                    var opt = neckOptions.FirstOrDefault(x => x.Item1 == kv.Key);
                    if (opt != null)
                        neckH += opt.Item2 * kv.Value;
                }
                int work = k1 * cfg.KS_WORK[0].Item2 + k2 * cfg.KS_WORK[1].Item2;
                var elems = new Dictionary<string, int>
                {
                    { cfg.PN.Item1, 1 },
                    { ppName, 1 },
                    { supportName, supCnt },
                    { lidName, 1 }
                };
                foreach (var kv in combo)
                    elems[kv.Key] = kv.Value;
                if (k1 > 0) elems[cfg.KS_WORK[0].Item1] = k1;
                if (k2 > 0) elems[cfg.KS_WORK[1].Item1] = k2;
                best = new WellResult
                {
                    MhDia = diaUsed,
                    Dn = dn,
                    HTotal = h_total,
                    WorkH = work,
                    NeckRingsH = neckH,
                    SupCnt = supCnt,
                    PP_h = ppH,
                    LID_h = lidH,
                    SupportName = supportName,
                    PP_name = ppName,
                    Elems = elems,
                    Neck1000 = neck1000,
                    K1 = k1,
                    K2 = k2
                };
            }

            if (best == null)
                return new WellResult { Error = "Не удалось подобрать состав." };
            // NeckFull is everything above the work rings: neck rings, supports, PP and lid.
            best.NeckFull = best.NeckRingsH + best.SupCnt * (best.Neck1000 ? PO.Item2 : KO.Item2)
                + best.PP_h + ELEMENT_H_MM["Люк"];
            best.Assembled = best.WorkH + best.NeckRingsH + best.SupCnt * (best.Neck1000 ? PO.Item2 : KO.Item2)
                + best.PP_h + best.LID_h;
            // Delta is signed: positive means the stack is taller than h_total, for example +20 in
            // the 3000 example.
            best.Delta = best.Assembled - best.HTotal;
            return best;
        }
    }
}
