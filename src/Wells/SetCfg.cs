/*
 * Per-diameter well element set: each Tuple pairs an element mark with its height, as summed by
 * the sewer well solver.
 */
using System;
using System.Collections.Generic;

namespace VK_Core.Wells
{
    public class SetCfg
    {
        public Tuple<string, int> PN { get; set; }
        public Tuple<string, int> PP { get; set; }
        public List<Tuple<string, int>> KS_WORK { get; set; }
        public List<Tuple<string, int>> KS_NECK { get; set; }
        public List<Dictionary<string, int>> NECK_COMBOS { get; set; }
    }
}
