/*
 * Test helpers: Type makes a family and its type in one step, and InTx runs an action inside a
 * started and committed transaction. End and At cast the location, so reading the wrong kind
 * throws.
 */
using System;
using Autodesk.Revit.DB;

namespace VK_Core.Tests
{
    /// <summary>Builds small models in the stand-in document.</summary>
    internal static class Model
    {
        public static FamilySymbol Type(Document doc, string family, string type,
            BuiltInCategory category = BuiltInCategory.OST_GenericModel)
            => new FamilySymbol(doc, new Family(doc, family), type, new Category(category));

        public static void InTx(Document doc, Action action)
        {
            using (var tx = new Transaction(doc, "test")) { tx.Start(); action(); tx.Commit(); }
        }

        public static XYZ End(Element el, int i) => ((LocationCurve)el.Location).Curve.GetEndPoint(i);
        public static XYZ At(Element el) => ((LocationPoint)el.Location).Point;
    }
}
