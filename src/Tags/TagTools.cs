/*
 * Helpers for tagging pipes in a view. They read element ids across API variants through
 * reflection, group pipes whose midpoints lie close in plan, and delete a view's tags on given
 * pipes. They also build a label from system name and length and choose free spots for new tags.
 * TagPlacementOptimizer keeps a snapshot of the view's tags and a list of rectangles it has
 * already handed out, so each Place call avoids the earlier ones. Every id comparison goes through
 * IdValue, so ids from either API shape compare alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace VK_Core.Tags
{
    public static class TagTools
    {
        /// <summary>
        /// Числовое значение ElementId: .Value если есть (long/int), иначе IntegerValue, иначе ToString.
        /// </summary>
        private static int IdValue(ElementId id)
        {
            if (id == null) return 0;
            // ElementId.Value (long). Через reflection — компилируется и на 2024.
            var pv = typeof(ElementId).GetProperty("Value",
                BindingFlags.Instance | BindingFlags.Public);
            if (pv != null)
            {
                object raw = pv.GetValue(id, null);
                if (raw is long lv) return checked((int)lv);
                if (raw is int iv) return iv;
                if (raw is IConvertible ic) return ic.ToInt32(null);
            }
            // старое API (2024)
            var pi = typeof(ElementId).GetProperty("IntegerValue",
                BindingFlags.Instance | BindingFlags.Public);
            if (pi != null)
            {
                object raw = pi.GetValue(id, null);
                if (raw is int iv) return iv;
                if (raw is IConvertible ic) return ic.ToInt32(null);
            }
            // последний суррогат: ToString
            if (int.TryParse(id.ToString(), out int fb)) return fb;
            // Last resort when neither property exists and the id's text is not an integer.
            return id.GetHashCode();
        }

        public static bool IsVertical(Pipe p)
        {
            if (!(p.Location is LocationCurve lc)) return false;
            XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
            // Vertical means both ends lie within 0.01 ft (about 3 mm) of each other in X and in
            // Y.
            return Math.Abs(a.X - b.X) < 0.01 && Math.Abs(a.Y - b.Y) < 0.01;
        }

        public static XYZ Mid(Pipe p)
        {
            // Precondition: the pipe has a curve location; otherwise lc is null and this throws.
            var lc = p.Location as LocationCurve;
            XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
            return new XYZ((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
        }

        public static string SysName(Pipe p)
        {
            try { return p.MEPSystem?.Name ?? ""; } catch { return ""; }
        }

        private static double DistMmXY(Pipe a, Pipe b)
        {
            XYZ ma = Mid(a), mb = Mid(b);
            double dx = ma.X - mb.X, dy = ma.Y - mb.Y;
            // Plan distance between midpoints, converted from feet to millimetres: midpoints 0.5
            // ft apart give 152.4 mm.
            return Math.Sqrt(dx * dx + dy * dy) * 304.8;
        }

        /// <summary>
        /// Breadth-first flood fill: a pipe joins a group when it lies within tolMm of any member,
        /// so groups link transitively. Pipes at 0, 80 and 160 mm with tolMm 100 form one group
        /// although the outer two are 160 mm apart. Each dequeued pipe is compared with every pipe,
        /// so the cost grows with the square of the count.
        /// </summary>
        public static List<List<Pipe>> GroupByXY(IEnumerable<Pipe> pipesEnum, double tolMm)
        {
            var pipes = pipesEnum.ToList();
            var groups = new List<List<Pipe>>();
            // Ids are marked when queued, not when dequeued, so no pipe enters two groups; pipes
            // sharing an IdValue count as one.
            var done = new HashSet<int>();
            foreach (var start in pipes)
            {
                if (done.Contains(IdValue(start.Id))) continue;
                var grp = new List<Pipe>();
                var queue = new Queue<Pipe>();
                queue.Enqueue(start); done.Add(IdValue(start.Id));
                while (queue.Count > 0)
                {
                    var cur = queue.Dequeue();
                    grp.Add(cur);
                    foreach (var p in pipes)
                    {
                        if (done.Contains(IdValue(p.Id))) continue;
                        if (DistMmXY(cur, p) <= tolMm) { done.Add(IdValue(p.Id)); queue.Enqueue(p); }
                    }
                }
                if (grp.Count > 0) groups.Add(grp);
            }
            return groups;
        }

        /// <summary>
        /// Tries TaggedLocalElementId, then TaggedElementId, then the first of
        /// GetTaggedLocalElementIds, skipping nulls and the invalid id -1; returns null when none
        /// applies.
        /// </summary>
        private static ElementId GetTaggedId(IndependentTag tag)
        {
            var pLocal = typeof(IndependentTag).GetProperty(
                "TaggedLocalElementId", BindingFlags.Instance | BindingFlags.Public);
            if (pLocal != null)
            {
                var local = pLocal.GetValue(tag, null) as ElementId;
                if (local != null && IdValue(local) != -1) return local;
            }
            var pNew = typeof(IndependentTag).GetProperty(
                "TaggedElementId", BindingFlags.Instance | BindingFlags.Public);
            if (pNew != null)
            {
                var val = pNew.GetValue(tag, null) as ElementId;
                if (val != null && IdValue(val) != -1) return val;
            }
            var get = typeof(IndependentTag).GetMethod(
                "GetTaggedLocalElementIds", BindingFlags.Instance | BindingFlags.Public);
            if (get != null)
            {
                var ids = get.Invoke(tag, null) as IList<ElementId>;
                if (ids != null && ids.Count > 0) return ids[0];
            }
            return null;
        }

        public static void DeleteTagsForPipes(Document doc, View view, List<Pipe> pipes)
        {
            var pipeIdSet = new HashSet<int>(pipes.Select(p => IdValue(p.Id)));
            var toDelete  = new List<ElementId>();
            // Only tags owned by this view are examined; a tag whose target can't be read is
            // ignored.
            var existingTags = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(IndependentTag)).Cast<IndependentTag>();
            foreach (var tag in existingTags)
            {
                try
                {
                    ElementId taggedId = GetTaggedId(tag);
                    if (taggedId != null && pipeIdSet.Contains(IdValue(taggedId)))
                        toDelete.Add(tag.Id);
                }
                catch { }
            }
            // Document.Delete needs an open transaction, which the caller must supply.
            if (toDelete.Count > 0) doc.Delete(toDelete);
        }

        public static string LabelText(Pipe p)
        {
            string sys = SysName(p);
            string len = "?";
            try
            {
                Parameter pl = p.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                // The length comes as the document's formatted display string, so the label is the
                // system name, a space and that string, with "?" when there is no value.
                if (pl != null && pl.HasValue) len = pl.AsValueString();
            }
            catch { }
            return $"{sys} {len}";
        }

        public class TagPlacementOptimizer
        {
            private readonly View  _view;
            /// <summary>
            /// Snapshot of the view's tags, filled only by RefreshExisting; until that is called,
            /// HasTagFor finds nothing.
            /// </summary>
            private List<IndependentTag> _existing = new List<IndependentTag>();
            /// <summary>
            /// Rectangles handed out by Place since the last refresh, in the units of the positions
            /// given; existing tags are not included here.
            /// </summary>
            private readonly List<(double minX,double maxX,double minY,double maxY)> _rects
                = new List<(double,double,double,double)>();
            /// <summary>
            /// Clearance kept between rectangles, in those same units.
            /// </summary>
            private readonly double _minGap = 1.05;
            private readonly double _tagH   = 0.6;
            private readonly double _charW  = 0.25;
            public TagPlacementOptimizer(View v) { _view = v; }
            public void RefreshExisting(Document d, View view)
            {
                _existing = new FilteredElementCollector(d, view.Id)
                    .OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
                // Clearing the rectangles starts a fresh placement session against the new
                // snapshot.
                _rects.Clear();
            }
            private bool HasTagFor(ElementId id)
            {
                foreach (var t in _existing)
                {
                    var tid = TagTools.GetTaggedId(t);
                    // сравнение по IdValue
                    if (tid != null && TagTools.IdValue(tid) == TagTools.IdValue(id)) return true;
                }
                return false;
            }
            private (double minX,double maxX,double minY,double maxY) Rect(XYZ p, string text)
            {
                // Width is 0.25 per character, at least 1.0, plus 0.1 padding on each side; "K1
                // 1500" (7 chars) spans X ±0.975 and Y ±0.4 around the point.
                double w = Math.Max(text.Length * _charW, 1.0);
                return (p.X - w/2 - 0.1, p.X + w/2 + 0.1, p.Y - _tagH/2 - 0.1, p.Y + _tagH/2 + 0.1);
            }
            private bool Collides((double minX,double maxX,double minY,double maxY) r)
            {
                foreach (var o in _rects)
                {
                    // Two rectangles collide unless a gap wider than _minGap separates them on X
                    // or on Y.
                    if (r.maxX + _minGap < o.minX || r.minX > o.maxX + _minGap ||
                        r.maxY + _minGap < o.minY || r.minY > o.maxY + _minGap)
                        continue;
                    return true;
                }
                return false;
            }
            public XYZ Place(XYZ pos, string text, Element el)
            {
                // An element already tagged in the snapshot gets null, meaning no new tag.
                if (HasTagFor(el.Id)) return null;
                var r0 = Rect(pos, text);
                if (!Collides(r0)) { _rects.Add(r0); return pos; }
                var dirs = new[] {
                    new XYZ(0,1,0), new XYZ(1,0,0), new XYZ(0,-1,0), new XYZ(-1,0,0),
                    new XYZ(.7,.7,0), new XYZ(.7,-.7,0), new XYZ(-.7,.7,0), new XYZ(-.7,-.7,0) };
                // Searches rings outward with radius 1.05*(1+0.7*step), from 1.785 at step 1 to
                // 15.75 at step 20. Each ring tries up, right, down and left, then the diagonals;
                // the first free spot is reserved and returned, keeping pos.Z.
                for (int step = 1; step <= 20; step++)
                {
                    double d = _minGap * (1 + step * .7);
                    foreach (var dir in dirs)
                    {
                        XYZ np = new XYZ(pos.X + dir.X*d, pos.Y + dir.Y*d, pos.Z);
                        var r = Rect(np, text);
                        if (!Collides(r)) { _rects.Add(r); return np; }
                    }
                }
                // All 160 candidate spots collided.
                return null;
            }
        }
    }
}
