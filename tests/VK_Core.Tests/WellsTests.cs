/*
 * Tests the VK_Core.Wells code. Water and sewer solvers choose a well diameter and a stack of
 * precast elements whose height matches a required depth within tolerance. Other tests cover type
 * search by name spelling, well-number propagation to nearby elements, and collection of spec rows
 * grouped by well number. Height recomputes a stack from ELEMENT_H_MM, so a test can check that
 * HTotal + Delta equals what the returned Elems actually add up to. Tests that need a model build
 * their own in-memory Document.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using VK_Core.Wells;
using Xunit;

namespace VK_Core.Tests
{
    public class WellsTests
    {
        /// <summary>The height of every element but the bottom slab, which the solvers leave out.</summary>
        private static int Height(Dictionary<string, int> elems, string pn)
            => elems.Where(kv => kv.Key != pn).Sum(kv => WaterWellSolver.ELEMENT_H_MM[kv.Key] * kv.Value);

        [Fact]
        public void WaterSolveOne_AssemblesASetWithinTolerance()
        {
            var r = WaterWellSolver.SolveOne(200, 2500, null, null, false);

            Assert.Null(r.Error);
            Assert.Equal(1000, r.MhDia);
            Assert.InRange(r.Delta, -WaterWellSolver.TOL, WaterWellSolver.TOL);
            // Delta is the assembled stack height minus HTotal, and the bottom slab ПН10 is
            // present exactly once.
            Assert.Equal(r.HTotal + r.Delta, Height(r.Elems, "ПН10"));
            Assert.Equal(1, r.Elems["ПН10"]);
        }

        [Fact]
        public void WaterSolveOne_DiameterAndNeckRules()
        {
            // 600 maps to 1000, both 700 and 800 map to 1500, and 1200 maps to 2000.
            Assert.Equal(new[] { 1000, 1500, 1500, 2000 }, new[] { 600, 700, 800, 1200 }.Select(WaterWellSolver.RecommendedDiameter));

            // With the diameter forced to 1000 and the flag set, there is still no neck: the slab
            // is ПП10 on support КО.
            var small = WaterWellSolver.SolveOne(200, 2500, 1000, null, true);
            Assert.False(small.Neck1000);
            Assert.Equal(("ПП10", "КО"), (small.PP_name, small.SupportName));

            // Here 800 leads to Ø1500 with a ПП 15-1 slab on a ПО support, and the КО and ПП15
            // elements are left out of the set.
            var neck = WaterWellSolver.SolveOne(800, 3400, null, null, true);
            Assert.Equal(("ПП 15-1", "ПО"), (neck.PP_name, neck.SupportName));
            Assert.InRange(neck.Delta, -WaterWellSolver.TOL, WaterWellSolver.TOL);
            Assert.False(neck.Elems.ContainsKey("КО") || neck.Elems.ContainsKey("ПП15"));

            // An unsupported diameter is reported through Error, not by throwing.
            Assert.Equal("Ø1200 не поддержан", WaterWellSolver.SolveOne(200, 2500, 1200, null, false).Error);
        }

        [Fact]
        public void WaterSolveOne_FallbackRebuildsTheNearestSetWithItsNeckRings()
        {
            // 3000 can't be met within TOL, so the nearest set is returned 50 mm off. Its Elems
            // still describe that set, neck rings included, so the height check holds.
            var r = WaterWellSolver.SolveOne(800, 3000, null, null, true);

            Assert.Equal(50, System.Math.Abs(r.Delta));
            Assert.Equal(r.HTotal + r.Delta, Height(r.Elems, "ПН15"));
        }

        [Fact]
        public void SewerSolveOne_AddsTheBenchAndItsConcreteVolume()
        {
            // The sewer variant adds a 300 mm bench, whose concrete volume is 0.521 m³. The test
            // allows ±40 mm here rather than using TOL.
            var r = SewerWellSolver.SolveOne(200, 2500, 1500, null, false);

            Assert.Null(r.Error);
            Assert.Equal(300, r.HBench);
            Assert.Equal(0.521, r.V_bench);
            Assert.InRange(r.Delta, -40, 40);
            // The sewer height is the bench plus the stack without its ПН15 bottom slab.
            Assert.Equal(r.HTotal + r.Delta, r.HBench + Height(r.Elems, "ПН15"));
        }

        [Fact]
        public void SewerSolveOne_FallbackRebuildsTheNearestSetWithItsNeckRings()
        {
            var r = SewerWellSolver.SolveOne(800, 3000, null, null, true);

            Assert.Equal(50, System.Math.Abs(r.Delta));
            Assert.Equal(r.HTotal + r.Delta, r.HBench + Height(r.Elems, "ПН15"));
        }

        [Fact]
        public void SymbolSearch_FindsSpellingVariantsInTheirOwnFamilies()
        {
            var doc = new Document();
            // The lookups below expect КС7.3 to find КС 7-3, so the space and the
            // dot-versus-hyphen difference do not matter.
            var ks73 = Model.Type(doc, "КС", "КС 7-3");
            var pp151Plain = Model.Type(doc, "ПП", "ПП 15-1");
            var pp151 = Model.Type(doc, "Плита ПП1000", "ПП 15-1");
            // This type differs from КС 7-3's setup only by the OST_PipeFitting category, and it
            // is expected not to be found.
            Model.Type(doc, "КС", "КС15.6", BuiltInCategory.OST_PipeFitting);
            Model.Type(doc, "Кольца КС", "КС15.9");

            Assert.Same(ks73, SymbolSearch.FindSymbolLike(doc, "КС7.3"));
            Assert.Same(pp151, SymbolSearch.FindSymbolLike(doc, "ПП 15-1"));
            Assert.Same(pp151Plain, SymbolSearch.FindSymbolLike(doc, "ПП15"));
            Assert.Null(SymbolSearch.FindSymbolLike(doc, "КС15.6"));
            Assert.Null(SymbolSearch.FindSymbolLike(doc, "КС15.9"));
        }

        [Fact]
        public void EnsureSymbols_ActivatesFoundTypesAndHintsAtMissingOnes()
        {
            var doc = new Document();
            var ks73 = Model.Type(doc, "КС", "КС7.3");
            Model.Type(doc, "ПН", "ПН 15");

            // The request repeats КС7.3 on purpose, and the result is keyed by requested name,
            // with the duplicate giving a single entry.
            var found = SymbolSearch.EnsureSymbols(doc, new[] { "КС7.3", "КС7.3", "КС15.9" }, out var missing, out var hints);

            Assert.Same(ks73, found["КС7.3"]);
            Assert.True(ks73.IsActive);
            Assert.Equal(new[] { "КС15.9" }, missing);
            // Hints are given as "family / type". ПН 15, from another family, is not offered.
            Assert.Equal(new[] { "КС / КС7.3" }, hints["КС15.9"]);
            // Activating a type must leave no open transaction behind.
            Assert.False(doc.IsModifiable);
        }

        /// <summary>
        /// Places an element at xMm along the X axis, converted to feet at 304.8 mm per foot,
        /// carrying a VK_WellNo value that can be read-only.
        /// </summary>
        private static Element Placed(Document doc, double xMm, string no, bool readOnly = false)
        {
            var el = new Element(doc) { Location = new LocationPoint(new XYZ(xMm / 304.8, 0, 3)) };
            el.Parameters.Add(new Parameter("VK_WellNo", no) { IsReadOnly = readOnly });
            return el;
        }

        [Fact]
        public void Propagate_CopiesTheNearestNumberWithinTolerance()
        {
            var doc = new Document();
            Placed(doc, 0, "К1");
            // A vertical pipe at x=1000 mm acts as the source of К2 through its LocationCurve.
            var riser = new Element(doc) { Location = new LocationCurve(Line.CreateBound(new XYZ(1000 / 304.8, 0, 0), new XYZ(1000 / 304.8, 0, 9))) };
            riser.Parameters.Add(new Parameter("VK_WellNo", "К2"));
            var near = Placed(doc, 50, "");
            var nearK2 = Placed(doc, 960, null);
            var far = Placed(doc, 500, "");
            var locked = Placed(doc, 10, "", true);

            // Only two elements get filled: near, 50 mm from К1, and nearK2, 40 mm from the riser,
            // where a null value counts as empty. far is 500 mm from both sources and stays empty,
            // and locked is read-only.
            Assert.Equal(2, WellNumberPropagator.Propagate(doc));

            Assert.Equal("К1", near.LookupParameter("VK_WellNo").AsString());
            Assert.Equal("К2", nearK2.LookupParameter("VK_WellNo").AsString());
            Assert.Equal("", far.LookupParameter("VK_WellNo").AsString());
            Assert.Equal("", locked.LookupParameter("VK_WellNo").AsString());
        }

        /// <summary>
        /// A bare element with a well number plus any extra parameters.
        /// </summary>
        private static Element Part(Document doc, string no, params Parameter[] ps)
        {
            var el = new Element(doc);
            el.Parameters.Add(new Parameter("VK_WellNo", no));
            el.Parameters.AddRange(ps);
            return el;
        }

        [Fact]
        public void Collect_BuildsOneRowPerWellInNaturalOrder()
        {
            var doc = new Document();
            var body = new Element(doc);
            // VK_WellNo is blank, so the number is taken from ADSK_Номер_колодца. VK_D is in feet,
            // which gives 1000 mm, and the concrete volume uses a decimal comma.
            body.Parameters.AddRange(new[] { new Parameter("VK_WellNo", " "), new Parameter("ADSK_Номер_колодца", "К10"),
                new Parameter("Полная глубина", 2500), new Parameter("VK_D", 1000 / 304.8), new Parameter("Объем бетона", "0,45") });
            // The ring code КС-15.6 is taken from inside the longer type name, and this placed
            // ring plus the next one make a count of 2.
            var ring = Model.Type(doc, "Кольца", "Кольцо КС-15.6 стеновое");
            var placed = new FamilyInstance(doc, ring, XYZ.Zero);
            // The lower-case к10 still joins well К10.
            placed.Parameters.Add(new Parameter("VK_WellNo", "к10"));
            new FamilyInstance(doc, ring, XYZ.Zero).Parameters.Add(new Parameter("Номер колодца", "К10"));
            // КС-99.9 is expected in no count, and Люк, Стремянка С1 and Гидроизоляция fill
            // ManholeType, LadderMark and Waterproofing instead.
            Part(doc, "К10", new Parameter("Код ЖБИ", "ПН-15"));
            Part(doc, "К10", new Parameter("Код ЖБИ", "КС-99.9"));
            Part(doc, "К10", new Parameter("Код ЖБИ", "Люк"));
            Part(doc, "К10", new Parameter("Код ЖБИ", "Стремянка С1"));
            Part(doc, "К10", new Parameter("Код ЖБИ", "Гидроизоляция"));
            // The code can also come from VK_JBI_Code.
            Part(doc, "К2", new Parameter("VK_JBI_Code", "КС-10.9"));
            // An element with no well number yields no row.
            new Element(doc).Parameters.Add(new Parameter("Код ЖБИ", "ПН-10"));

            var rows = WellSpecService.Collect(doc);

            // Natural order puts К2 before К10, the reverse of plain string order.
            Assert.Equal(new[] { "К2", "К10" }, rows.Select(r => r.WellNo));
            var k10 = rows[1];
            Assert.Equal((2500, 1000), (k10.HtotalMM, k10.Dmm));
            Assert.Equal(0.45, k10.VconcreteM3);
            Assert.Equal(new Dictionary<string, int> { { "КС-15.6", 2 }, { "ПН-15", 1 } }, k10.Counts);
            Assert.Equal(("Люк", "Стремянка С1", "Гидроизоляция"), (k10.ManholeType, k10.LadderMark, k10.Waterproofing));
            Assert.Equal(1, rows[0].Counts["КС-10.9"]);
        }
    }
}
