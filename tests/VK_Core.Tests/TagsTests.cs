/*
 * Tests the VK_Core.Tags helpers against an in-memory Revit Document, with each test building its
 * own pipes, views and tags so no state is shared. They cover grouping risers by plan distance,
 * reading pipe geometry and label text, deleting tags per view, and placing tag text so boxes
 * don't overlap. For the optimizer, RefreshExisting must run before Place so that pipes already
 * tagged in the view are known.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using VK_Core.Tags;
using Xunit;

namespace VK_Core.Tests
{
    public class TagsTests
    {
        /// <summary>
        /// Builds a vertical pipe from z=0 to z=10 ft at plan point (x, y), with no system unless
        /// one is given.
        /// </summary>
        private static Pipe Riser(Document doc, double x, double y, MEPSystem sys = null)
            => new Pipe(doc, sys, new XYZ(x, y, 0), new XYZ(x, y, 10));

        [Fact]
        public void GroupByXY_GroupsRisersTransitivelyByPlanDistance()
        {
            var doc = new Document();
            // 0.4 ft is 121.92 mm: a and c are 243.84 mm apart, each within 150 mm of b.
            var a = Riser(doc, 0, 0);
            var far = Riser(doc, 5, 0);
            var b = Riser(doc, 0.4, 0);
            var c = Riser(doc, 0.8, 0);

            // The threshold is in millimetres. a and c are 243.84 mm apart but are joined through
            // b, so grouping is transitive, while far is 1524 mm away. The expected order is
            // groups in order of their first member's input position, with members kept in input
            // order.
            var groups = TagTools.GroupByXY(new[] { a, far, b, c }, 150);

            Assert.Equal(new[] { new[] { a, b, c }, new[] { far } }, groups.Select(g => g.ToArray()));
        }

        [Fact]
        public void PipeGeometryAndLabel_AreReadFromTheCurveAndSystem()
        {
            var doc = new Document();
            var riser = Riser(doc, 1, 2, new MEPSystem(doc, "К1"));
            // A 0.02 ft offset over 10 ft of height is enough to make this pipe not count as
            // vertical.
            var sloped = new Pipe(doc, null, new XYZ(0, 0, 0), new XYZ(0.02, 0, 10));

            Assert.True(TagTools.IsVertical(riser));
            Assert.False(TagTools.IsVertical(sloped));
            var mid = TagTools.Mid(riser);
            // The midpoint of (1,2,0)–(1,2,10) is (1,2,5).
            Assert.Equal(new[] { 1.0, 2.0, 5.0 }, new[] { mid.X, mid.Y, mid.Z });
            Assert.Equal("К1", TagTools.SysName(riser));
            // A pipe with no system yields an empty string, not null.
            Assert.Equal("", TagTools.SysName(sloped));
            // The label is the system name followed by the length in millimetres: 10 ft × 304.8 =
            // 3048.
            Assert.Equal("К1 3048", TagTools.LabelText(riser));
        }

        [Fact]
        public void DeleteTagsForPipes_DeletesOnlyTagsOfThosePipesInThatView()
        {
            var doc = new Document();
            var plan = new View(doc, "План 1");
            var other = new View(doc, "План 2");
            var p1 = Riser(doc, 0, 0);
            var p2 = Riser(doc, 1, 0);
            var t1 = new IndependentTag(doc, plan, p1.Id);
            var t2 = new IndependentTag(doc, plan, p2.Id);
            var t3 = new IndependentTag(doc, other, p1.Id);

            // t2 sits in the same view on another pipe, and t3 is on p1 but in another view, so
            // only t1 may go.
            Model.InTx(doc, () => TagTools.DeleteTagsForPipes(doc, plan, new List<Pipe> { p1 }));

            Assert.Null(doc.GetElement(t1.Id));
            Assert.NotNull(doc.GetElement(t2.Id));
            Assert.NotNull(doc.GetElement(t3.Id));
        }

        [Fact]
        public void TagPlacementOptimizer_PlacesFreeShiftsOnCollisionAndSkipsTagged()
        {
            var doc = new Document();
            var plan = new View(doc, "План");
            var p1 = Riser(doc, 0, 0);
            var p2 = Riser(doc, 0, 0);
            var tagged = Riser(doc, 0, 0);
            new IndependentTag(doc, plan, tagged.Id);
            var opt = new TagTools.TagPlacementOptimizer(plan);
            // Loads the tags already in the view, which is how the pipe named tagged becomes known
            // to the optimizer.
            opt.RefreshExisting(doc, plan);
            var pos = new XYZ(10, 10, 0);

            // A free spot comes back as the same XYZ instance, unshifted.
            Assert.Same(pos, opt.Place(pos, "К1 3048", p1));
            // p2 asks for the same spot that p1's box now occupies, so it has to move.
            var shifted = opt.Place(pos, "К1 3048", p2);
            Assert.NotNull(shifted);
            // The first free spot is straight up, once the boxes keep the 1.05 gap.
            Assert.Equal(10, shifted.X, 9);
            Assert.True(shifted.Y - 10 > 0.6 + 0.2 + 1.05);
            // A pipe already tagged in the view gets null even at an empty position.
            Assert.Null(opt.Place(new XYZ(50, 50, 0), "К1", tagged));
        }
    }
}
