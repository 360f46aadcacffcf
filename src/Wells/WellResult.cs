/*
 * Plain data holder for a well selection result: diameter, ring counts, component heights, element
 * counts by mark and an error message.
 */
using System.Collections.Generic;

namespace VK_Core.Wells
{
    public class WellResult
    {
        public int MhDia, Dn, HTotal, WorkH, NeckRingsH, SupCnt, PP_h, LID_h;
        public string SupportName, PP_name;
        public bool Neck1000;
        public int K1, K2, NeckFull, Delta, Assembled;
        public Dictionary<string, int> Elems = new Dictionary<string, int>();
        public string Error;
    }
}
