using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using VK_Core.Compat;
using Xunit;

namespace VK_Core.Tests
{
    public class CompatTests
    {
        [Fact]
        public void NewFamilyInstanceOnLevel_ActivatesTheTypeAndPlacesIt()
        {
            var doc = new Document();
            var fs = Model.Type(doc, "КС", "КС15.9");
            var level = new Level(doc, "Уровень 1");
            FamilyInstance fi = null;
            // The stub refuses to place an inactive type, so the call succeeding shows that the
            // helper activated the type before placing it.
            Model.InTx(doc, () => fi = RevitCompat.NewFamilyInstanceOnLevel(doc, new XYZ(1, 2, 3), fs, level, StructuralType.NonStructural));
            Assert.True(fs.IsActive);
            Assert.Same(fs, fi.Symbol);
            Assert.Same(fi, doc.GetElement(fi.Id));
            Assert.Equal(2, Model.At(fi).Y);
        }

        [Fact]
        public void NewFamilyInstanceOnWorkPlane_ActivatesTheTypeAndPlacesIt()
        {
            var doc = new Document();
            var fs = Model.Type(doc, "Люк", "Люк");
            FamilyInstance fi = null;
            Model.InTx(doc, () => fi = RevitCompat.NewFamilyInstanceOnWorkPlane(doc, new XYZ(4, 5, 6), fs, new SketchPlane(doc), StructuralType.NonStructural));
            Assert.True(fs.IsActive);
            Assert.Same(fs, fi.Symbol);
            Assert.Equal(6, Model.At(fi).Z);
        }

        [Fact]
        public void IdsTagsAndUnits_AreReadAcrossReleases()
        {
            Assert.Equal(-1, RevitCompat.IdVal(null));
            Assert.Equal(42, RevitCompat.IdVal(new ElementId(42)));
            Assert.Equal(1.0, RevitCompat.MmToInternal(304.8), 9);

            var doc = new Document();
            var view = new View(doc, "План");
            var pipe = new Pipe(doc, null, XYZ.Zero, XYZ.BasisX);
            Assert.Equal(new[] { pipe.Id }, RevitCompat.GetTaggedLocalElementIds(new IndependentTag(doc, view, pipe.Id)));
            // A tag on an invalid id yields an empty collection, not one that holds the invalid
            // id.
            Assert.Empty(RevitCompat.GetTaggedLocalElementIds(new IndependentTag(doc, view, ElementId.InvalidElementId)));
        }
    }
}
