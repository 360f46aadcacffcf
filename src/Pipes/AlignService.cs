/*
 * Moves a whole network of connected MEP elements sideways in plan so that the target element's
 * midpoint lands on the base element's axis line. AlignChainPerpXY reads both axes and computes a
 * horizontal offset. It then gathers the chain by walking connector links out from the target and
 * moves each chain member by that offset inside one transaction. Pins are cleared before the moves
 * and restored afterwards, so pinned members move too. Heights never change because the offset has
 * zero Z.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace VK_Core.Pipes
{
    public static class AlignService
    {
        /// <summary>
        /// Сдвигает всю связанную с целью цепочку в плане перпендикулярно оси основы
        /// ровно на перпендикулярное отклонение цели (проекция XY).
        /// Возвращает (число сдвинутых, delta).
        /// </summary>
        public static (int Moved, XYZ Delta) AlignChainPerpXY(Document doc, Element target, Element baseElement,
            double tolFeet)
        {
            Line b = GetAxisLine(baseElement);
            Line t = GetAxisLine(target);
            if (b == null || t == null) return (0, XYZ.Zero);

            XYZ origin = b.GetEndPoint(0);
            XYZ d = b.Direction.Normalize();
            // Only the plan direction of the base axis is used; a vertical base has no plan
            // direction, so the X axis stands in for it.
            XYZ u = new XYZ(d.X, d.Y, 0.0).Normalize();
            if (u.GetLength() < 1e-9) u = XYZ.BasisX;

            XYZ targetCtr = MidPoint(t);
            // Worked example: base from (0,0) along X, target midpoint (5,2) gives rel (5,2,0),
            // along (5,0,0), perp (0,2,0) and delta (0,-2,0), which puts the midpoint onto the
            // base line.
            XYZ rel = new XYZ(targetCtr.X - origin.X, targetCtr.Y - origin.Y, 0.0);
            XYZ along = u.Multiply(rel.DotProduct(u));
            XYZ perp = rel - along;
            XYZ delta = new XYZ(-perp.X, -perp.Y, 0.0);
            // An offset no longer than tolFeet counts as already aligned, so nothing is moved and
            // (0, zero) is returned.
            if (delta.GetLength() <= tolFeet) return (0, XYZ.Zero);

            // The chain includes the target itself, and also the base if the base is connected to
            // the target.
            IEnumerable<Element> chain = GetConnectedChain(target);
            int moved = 0;
            using (Transaction tx = new Transaction(doc, "Выровнять цепочку труб (перпендикуляр в плане)"))
            {
                tx.Start();
                // Pin states are saved before unpinning so RestorePins can put each one back after
                // the moves.
                var saved = Unpin(chain);
                foreach (Element el in chain)
                {
                    // Any failure rolls back the whole transaction, undoing the earlier moves and
                    // the unpinning, then rethrows.
                    try
                    {
                        if (el.Location is LocationCurve lc)
                            lc.Curve = lc.Curve.CreateTransformed(Transform.CreateTranslation(delta));
                        else if (el.Location is LocationPoint lp)
                            lp.Move(delta);
                        // The count includes every member processed without an exception, whatever
                        // its location kind.
                        moved++;
                    }
                    catch { tx.RollBack(); throw; }
                }
                RestorePins(doc, saved);
                tx.Commit();
            }
            return (moved, delta);
        }

        private static Line GetAxisLine(Element el)
        {
            if (el.Location is LocationCurve lc)
            {
                Curve c = lc.Curve;
                // A curve that is not a line is replaced by the straight chord between its ends.
                return c as Line ?? Line.CreateBound(c.GetEndPoint(0), c.GetEndPoint(1));
            }
            return null;
        }

        private static XYZ MidPoint(Line l) => (l.GetEndPoint(0) + l.GetEndPoint(1)) / 2.0;

        /// <summary>
        /// Depth-first walk over connector links; the id set stops revisits, so loops in the
        /// network end and each element appears once.
        /// </summary>
        private static IEnumerable<Element> GetConnectedChain(Element start)
        {
            var done = new HashSet<long>();
            var stack = new Stack<Element>();
            var list = new List<Element>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                Element cur = stack.Pop();
                if (!done.Add(cur.Id.Value)) continue;
                list.Add(cur);
                foreach (Connector c in GetConnectors(cur))
                {
                    foreach (Connector o in c.AllRefs)
                    {
                        if (o?.Owner != null && !done.Contains(o.Owner.Id.Value))
                            stack.Push(o.Owner);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Pipes and ducts expose connectors directly, and family instances such as fittings expose
        /// them through their MEP model; anything else yields none and ends the walk there.
        /// </summary>
        private static IEnumerable<Connector> GetConnectors(Element el)
        {
            if (el is MEPCurve mc && mc.ConnectorManager != null)
                foreach (Connector c in mc.ConnectorManager.Connectors) yield return c;

            if (el is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
                foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors) yield return c;
        }

        private static Dictionary<ElementId, bool> Unpin(IEnumerable<Element> elems)
        {
            var m = new Dictionary<ElementId, bool>();
            // Elements whose pin state can't be read or changed are left out of the map and so are
            // not restored later.
            foreach (var e in elems)
                try { m[e.Id] = e.Pinned; if (e.Pinned) e.Pinned = false; } catch { }
            return m;
        }

        private static void RestorePins(Document doc, Dictionary<ElementId, bool> st)
        {
            foreach (var kv in st)
                try { var e = doc.GetElement(kv.Key); if (e != null) e.Pinned = kv.Value; } catch { }
        }
    }
}
