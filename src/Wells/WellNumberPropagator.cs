/*
 * Fills empty VK_WellNo values using nearby elements that already carry a number. It collects
 * every non-type element that has this parameter and a center point, then averages the plan X and
 * Y of each numbered group into one reference point. Each unnumbered element receives the number
 * of the nearest reference point if that point lies within the tolerance. Returns the count of
 * parameters set and needs an open transaction.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace VK_Core.Wells
{
    public static class WellNumberPropagator
    {
        private const string PARAM_WELL_NO = "VK_WellNo";

        public static int Propagate(Document doc, double xyToleranceMM = 75.0)
        {
            var all = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();

            var wells = new System.Collections.Generic.List<(Element el, XYZ c, string wellNo, Parameter wellP)>();
            foreach (var e in all)
            {
                var p = e.LookupParameter(PARAM_WELL_NO);
                if (p == null) continue;
                var c = CenterPoint(e);
                if (c == null) continue;
                var v = SafeStr(p.AsString());
                wells.Add((e, c, v, p));
            }

            // Numbers are grouped case-insensitively, so "K1" and "k1" pool into one point keyed
            // by whichever spelling comes first.
            var referencePoints = wells
                .Where(t => !string.IsNullOrWhiteSpace(t.wellNo))
                .GroupBy(t => t.wellNo, StringComparer.OrdinalIgnoreCase)
                .Select(g => (id: g.Key, p: new XYZ(g.Average(t => t.c.X), g.Average(t => t.c.Y), 0)))
                .ToList();

            if (referencePoints.Count == 0) return 0;

            double tolInternal = UnitUtils.ConvertToInternalUnits(xyToleranceMM, UnitTypeId.Millimeters);
            int changed = 0;

            foreach (var item in wells.Where(t => string.IsNullOrWhiteSpace(t.wellNo)))
            {
                // Z is dropped on both sides, so distance is measured in plan only. With the 75 mm
                // default, an element 60 mm away is filled and one 80 mm away is not.
                XYZ pt = new XYZ(item.c.X, item.c.Y, 0);
                string best = null;
                double bestD = double.MaxValue;

                foreach (var rp in referencePoints)
                {
                    double d = pt.DistanceTo(rp.p);
                    if (d < bestD) { bestD = d; best = rp.id; }
                }

                // Read-only parameters are skipped and not counted.
                if (best != null && bestD <= tolInternal && !item.wellP.IsReadOnly)
                {
                    item.wellP.Set(best);
                    changed++;
                }
            }

            return changed;
        }

        /// <summary>
        /// Whitespace-only values count as empty; other values are trimmed before grouping.
        /// </summary>
        private static string SafeStr(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Uses the location point when there is one, otherwise the midpoint of the model bounding
        /// box; elements with neither are skipped.
        /// </summary>
        private static XYZ CenterPoint(Element el)
        {
            if (el.Location is LocationPoint lp) return lp.Point;
            var bb = el.get_BoundingBox(null);
            if (bb == null) return null;
            return (bb.Min + bb.Max) * 0.5;
        }
    }
}
