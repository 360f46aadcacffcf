/*
 * Bridges differences in the Revit API by finding members through reflection at run time and
 * calling whichever form is present, so callers always use one fixed signature. Each method tries
 * its candidate members in a fixed order and returns the first usable result. If no candidate
 * works, it falls back to -1, an empty list, an invalid id or a NotSupportedException. The
 * family-instance helpers activate an inactive symbol and regenerate the document before creating
 * anything, so they must run inside a transaction the caller has opened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace VK_Core.Compat
{
    public static class RevitCompat
    {
        /// <summary>
        /// Reads Value first and then IntegerValue, widening either one to long; a null id, or an
        /// id with neither property, yields -1.
        /// </summary>
        public static long IdVal(ElementId id)
        {
            if (id == null) return -1;
            var t = typeof(ElementId);
            var p = t.GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
            if (p != null)
            {
                var v = p.GetValue(id);
                // A long is returned unchanged; any other non-null value goes through
                // Convert.ToInt64, which throws if the value is not convertible or does not fit.
                if (v is long l) return l;
                if (v != null) return Convert.ToInt64(v);
            }
            var p2 = t.GetProperty("IntegerValue", BindingFlags.Instance | BindingFlags.Public);
            if (p2 != null)
            {
                var v = p2.GetValue(id);
                if (v is int i) return i;
                if (v != null) return Convert.ToInt64(v);
            }
            return -1;
        }

        /// <summary>
        /// Tries the level-object overload before the level-id overload, checking the factory's
        /// runtime type before ItemFactoryBase, and then a static FamilyInstance method. A
        /// candidate is used only if it exists and returns a FamilyInstance; otherwise the next one
        /// is tried. An exception thrown inside an invoked overload arrives wrapped in a
        /// TargetInvocationException and ends the search.
        /// </summary>
        public static FamilyInstance NewFamilyInstanceOnLevel(Document doc, XYZ p, FamilySymbol fs, Level level, StructuralType st)
        {
            if (!fs.IsActive) { fs.Activate(); doc.Regenerate(); }
            var factory = doc.Create;
            var tFactory = factory.GetType();
            var tItemFactoryBase = typeof(Autodesk.Revit.Creation.ItemFactoryBase);

            var args = new object[] { p, fs, level, st };
            // argsOld carries level.Id for the overloads that take an ElementId in the level slot.
            var argsOld = new object[] { p, fs, level.Id, st };

            var mi = tFactory.GetMethod("NewFamilyInstance", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(XYZ), typeof(FamilySymbol), typeof(Level), typeof(StructuralType) }, null);
            if (mi != null && mi.Invoke(factory, args) is FamilyInstance withLevel) return withLevel;

            // The same signature is resolved on ItemFactoryBase but still invoked on the same
            // factory instance.
            var miBase = tItemFactoryBase.GetMethod("NewFamilyInstance", BindingFlags.Public | BindingFlags.Instance, null,
                new[] { typeof(XYZ), typeof(FamilySymbol), typeof(Level), typeof(StructuralType) }, null);
            if (miBase != null && miBase.Invoke(factory, args) is FamilyInstance withLevelBase) return withLevelBase;

            var miOld = tFactory.GetMethod("NewFamilyInstance", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(XYZ), typeof(FamilySymbol), typeof(ElementId), typeof(StructuralType) }, null);
            if (miOld != null && miOld.Invoke(factory, argsOld) is FamilyInstance withOldSig) return withOldSig;

            var miBaseOld = tItemFactoryBase.GetMethod("NewFamilyInstance", BindingFlags.Public | BindingFlags.Instance, null,
                new[] { typeof(XYZ), typeof(FamilySymbol), typeof(ElementId), typeof(StructuralType) }, null);
            if (miBaseOld != null && miBaseOld.Invoke(factory, argsOld) is FamilyInstance withOldSigBase) return withOldSigBase;

            // Matches any public static method of FamilyInstance by parameter shape alone,
            // whatever its name, and takes the first one that reflection returns.
            var staticCreate = typeof(FamilyInstance).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(method => { var pars = method.GetParameters(); return pars.Length == 5 && pars[0].ParameterType == typeof(Document) && pars[1].ParameterType == typeof(ElementId) && pars[2].ParameterType == typeof(XYZ) && (pars[3].ParameterType == typeof(Level) || pars[3].ParameterType == typeof(ElementId)) && pars[4].ParameterType == typeof(StructuralType); });

            if (staticCreate != null)
            {
                // The fourth argument is built to match the type the found method declares, either
                // the Level object or its id.
                object lvl = staticCreate.GetParameters()[3].ParameterType == typeof(Level) ? level : level.Id;
                if (staticCreate.Invoke(null, new object[] { doc, fs.Id, p, lvl, st }) is FamilyInstance si) return si;
            }

            throw new NotSupportedException("Нет подходящей перегрузки NewFamilyInstance(..., Level, ...).");
        }

        /// <summary>
        /// Follows the same scheme as the level variant, but only with the SketchPlane overload
        /// (factory type, then ItemFactoryBase) and with no static fallback.
        /// </summary>
        public static FamilyInstance NewFamilyInstanceOnWorkPlane(Document doc, XYZ p, FamilySymbol fs, SketchPlane sp, StructuralType st)
        {
            if (!fs.IsActive) { fs.Activate(); doc.Regenerate(); }
            var factory = doc.Create;
            var tFactory = factory.GetType();
            var tItemFactoryBase = typeof(Autodesk.Revit.Creation.ItemFactoryBase);

            var args = new object[] { p, fs, sp, st };

            var mi = tFactory.GetMethod("NewFamilyInstance", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(XYZ), typeof(FamilySymbol), typeof(SketchPlane), typeof(StructuralType) }, null);
            if (mi != null && mi.Invoke(factory, args) is FamilyInstance withSp) return withSp;

            var miBase = tItemFactoryBase.GetMethod("NewFamilyInstance", BindingFlags.Public | BindingFlags.Instance, null,
                new[] { typeof(XYZ), typeof(FamilySymbol), typeof(SketchPlane), typeof(StructuralType) }, null);
            if (miBase != null && miBase.Invoke(factory, args) is FamilyInstance withSpBase) return withSpBase;

            throw new NotSupportedException("Нет подходящей перегрузки NewFamilyInstance(..., SketchPlane, ...).");
        }

        /// <summary>
        /// Chooses among the public static PipeInsulation.Create methods by parameter count. A
        /// four-parameter method ending in double is used only when a thickness is given. Otherwise
        /// a three-parameter method is used, and if none exists, the four-parameter one is called
        /// with 0.0. For example, a thicknessMm of 50 becomes about 0.164 internal feet before the
        /// call.
        /// </summary>
        public static ElementId PipeInsulationCreate(Document doc, ElementId hostId, ElementId typeId, double? thicknessMm = null)
        {
            var creates = typeof(PipeInsulation).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == "Create").ToList();

            var withThickness = creates.FirstOrDefault(m => { var ps = m.GetParameters(); return ps.Length == 4 && ps[3].ParameterType == typeof(double); });
            var withoutThickness = creates.FirstOrDefault(m => m.GetParameters().Length == 3);

            object result = null;

            if (withThickness != null && thicknessMm.HasValue)
            {
                double feet = UnitUtils.ConvertToInternalUnits(thicknessMm.Value, UnitTypeId.Millimeters);
                result = withThickness.Invoke(null, new object[] { doc, hostId, typeId, feet });
            }
            else if (withoutThickness != null)
            {
                result = withoutThickness.Invoke(null, new object[] { doc, hostId, typeId });
            }
            else if (withThickness != null)
            {
                result = withThickness.Invoke(null, new object[] { doc, hostId, typeId, 0.0 });
            }

            // The result may be an ElementId, an Element or some other object with a public Id
            // property. A null result, which occurs when no Create method matched, gives
            // InvalidElementId.
            if (result is ElementId eid) return eid;
            if (result is Element el) return el.Id;

            var pi = result?.GetType().GetProperty("Id", BindingFlags.Public | BindingFlags.Instance);
            return (ElementId)(pi?.GetValue(result) ?? ElementId.InvalidElementId);
        }

        /// <summary>
        /// Tries GetTaggedLocalElementIds first and copies its result into a list. It then tries
        /// the single-id properties TaggedLocalElementId and TaggedElementId, skipping
        /// InvalidElementId. If TaggedElementId holds an object rather than an id, that object's
        /// HostElementId is used. The final fallback is an empty array, which is read-only, unlike
        /// the lists returned elsewhere.
        /// </summary>
        public static IList<ElementId> GetTaggedLocalElementIds(IndependentTag tag)
        {
            var m = tag.GetType().GetMethod("GetTaggedLocalElementIds", BindingFlags.Public | BindingFlags.Instance);
            if (m != null && m.Invoke(tag, null) is IEnumerable<ElementId> col) return col.ToList();

            var p1 = tag.GetType().GetProperty("TaggedLocalElementId", BindingFlags.Public | BindingFlags.Instance);
            if (p1?.GetValue(tag) is ElementId id1 && id1 != ElementId.InvalidElementId) return new List<ElementId> { id1 };

            var p2 = tag.GetType().GetProperty("TaggedElementId", BindingFlags.Public | BindingFlags.Instance);
            if (p2 != null)
            {
                var v = p2.GetValue(tag);
                if (v is ElementId id2 && id2 != ElementId.InvalidElementId) return new List<ElementId> { id2 };
                var host = v?.GetType().GetProperty("HostElementId")?.GetValue(v);
                if (host is ElementId id3 && id3 != ElementId.InvalidElementId) return new List<ElementId> { id3 };
            }

            return Array.Empty<ElementId>();
        }

        /// <summary>
        /// Revit stores lengths in feet, so 1 mm becomes about 0.00328.
        /// </summary>
        public static double MmToInternal(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
    }
}
