/*
 * Reads a pipe type's insulation thickness and adds insulation to a list of pipes in one
 * transaction. Apply first maps each host id to the insulation already on it across the whole
 * document. Then, for each pipe, it optionally deletes that insulation and creates new insulation
 * through a compatibility helper, tallying the outcomes in a report.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using VK_Core.Compat;

namespace VK_Core.Pipes
{
    public static class InsulationService
    {
        /// <summary>Чтение «заводской» толщины изоляции типа трубы (параметра типа).</summary>
        public static double GetTypeThickness(Element typeElem)
        {
            try
            {
                if (typeElem == null) return 0;
                // параметр типа трубы: 'Insulation Thickness' / 'Толщина изоляции'
                var p = typeElem.LookupParameter("Insulation Thickness")
                     ?? typeElem.LookupParameter("Толщина изоляции");
                // Only a positive length value is returned, in internal units (feet) as AsDouble
                // gives them; a missing parameter, another storage type, zero or an exception all
                // give 0.
                if (p != null && p.StorageType == StorageType.Double)
                {
                    double v = p.AsDouble();
                    if (v > 0) return v;
                }
            }
            catch { }
            return 0;
        }

        public static InsulationApplyReport Apply(
            Document doc,
            IList<Element> pipes,
            ElementId insulationTypeId,
            double thicknessInternal,
            bool replaceExisting)
        {
            var rep = new InsulationApplyReport();
            if (pipes == null || pipes.Count == 0) return rep;

            // уже имеющиеся изоляции: хост-id → id изоляций
            var existing = new Dictionary<long, List<ElementId>>();
            // The map is built once, before any change, so insulation created during this run is
            // never in it.
            var insulations = new FilteredElementCollector(doc)
                .OfClass(typeof(PipeInsulation))
                .ToElements();
            foreach (var ins in insulations)
            {
                try
                {
                    var hostP = ins.get_Parameter(BuiltInParameter.HOST_ID_PARAM);
                    ElementId hostId = hostP?.AsElementId();
                    // Insulation with no readable host is left out of the map.
                    if (hostId == null || hostId == ElementId.InvalidElementId) continue;
                    long hv = hostId.Value;
                    if (!existing.TryGetValue(hv, out var list)) existing[hv] = list = new List<ElementId>();
                    list.Add(ins.Id);
                }
                catch { }
            }

            using (var tx = new Transaction(doc, "Изоляция труб"))
            {
                tx.Start();
                foreach (var pipe in pipes)
                {
                    try
                    {
                        long pid = pipe.Id.Value;
                        // Old insulation is deleted only when replaceExisting is set; otherwise
                        // creation is attempted on a pipe that may already carry insulation.
                        if (replaceExisting && existing.TryGetValue(pid, out var old) && old.Count > 0)
                        {
                            doc.Delete(old);
                            rep.Deleted += old.Count;
                        }

                        // A positive internal thickness is passed in millimetres, so 0.1 ft
                        // becomes 30.48 mm; zero or less passes null.
                        double? thk = thicknessInternal > 0
                            ? UnitUtils.ConvertFromInternalUnits(thicknessInternal, UnitTypeId.Millimeters)
                            : (double?)null;
                        var newId = RevitCompat.PipeInsulationCreate(doc, pipe.Id, insulationTypeId, thk);
                        if (newId != null && newId != ElementId.InvalidElementId)
                            rep.Created++;
                        else
                            rep.Skipped++;
                    }
                    catch
                    {
                        // A failure on one pipe only counts it as skipped and the loop goes on;
                        // deletions already done for that pipe stay in the committed transaction.
                        rep.Skipped++;
                    }
                }
                tx.Commit();
            }
            return rep;
        }
    }
}
