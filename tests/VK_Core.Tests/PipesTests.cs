using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using VK_Core.Pipes;
using Xunit;

namespace VK_Core.Tests
{
    public class PipesTests
    {
        [Fact]
        public void AlignChainPerpXY_MovesTheConnectedChainOntoTheBaseAxisAndRestoresPins()
        {
            var doc = new Document();
            var basePipe = new Pipe(doc, null, new XYZ(0, 0, 0), new XYZ(10, 0, 0));
            var target = new Pipe(doc, null, new XYZ(0, 2, 0), new XYZ(6, 2, 0));
            var elbow = new FamilyInstance(doc, Model.Type(doc, "Отвод", "90°"), new XYZ(6, 2, 0));
            elbow.MEPModel = new MEPModel(new ConnectorManager(elbow, 2));
            var next = new Pipe(doc, null, new XYZ(6, 2, 0), new XYZ(6, 8, 0));
            var loose = new Pipe(doc, null, new XYZ(0, 5, 0), new XYZ(3, 5, 0));
            // Connectors join target to elbow and elbow to next; loose shares no connector, so it
            // must stay at y 5.
            target.ConnectorManager.Connectors[1].ConnectTo(elbow.MEPModel.ConnectorManager.Connectors[0]);
            elbow.MEPModel.ConnectorManager.Connectors[1].ConnectTo(next.ConnectorManager.Connectors[0]);
            // Pinned so that moving it throws in the stub unless the service unpins it, and the
            // final check shows the pin comes back.
            elbow.Pinned = true;

            var (moved, delta) = AlignService.AlignChainPerpXY(doc, target, basePipe, 0.01);

            // Three elements are moved: target, elbow and next. delta is the base's y of 0 minus
            // the target's y of 2, giving (0, -2, 0).
            Assert.Equal(3, moved);
            Assert.Equal(new[] { 0.0, -2.0, 0.0 }, new[] { delta.X, delta.Y, delta.Z });
            Assert.Equal(0, Model.End(target, 0).Y, 9);
            Assert.Equal(0, Model.At(elbow).Y, 9);
            // next ran from y 2 to y 8, so after the shift of -2 its far end is at 6.
            Assert.Equal(6, Model.End(next, 1).Y, 9);
            Assert.Equal(5, Model.End(loose, 0).Y);
            Assert.True(elbow.Pinned);
            Assert.False(doc.IsModifiable);

            // When one element of the chain cannot be moved, the caller gets the error and the
            // chain is left as it was.
            next.Location = new LocationCurve(new UnmovableCurve(new XYZ(6, 0, 0), new XYZ(6, 6, 0)));
            // lower sits at y -1, so the chain would shift by -1. next's curve throws when moved,
            // and the checks below show target and elbow still at y 0 with the elbow pinned.
            var lower = new Pipe(doc, null, new XYZ(0, -1, 0), new XYZ(10, -1, 0));
            Assert.Throws<InvalidOperationException>(() => AlignService.AlignChainPerpXY(doc, target, lower, 0.01));
            Assert.Equal(0, Model.End(target, 0).Y, 9);
            Assert.Equal(0, Model.At(elbow).Y, 9);
            Assert.True(elbow.Pinned);
            Assert.False(doc.IsModifiable);
        }

        private class UnmovableCurve : Curve
        {
            public UnmovableCurve(XYZ start, XYZ end) : base(start, end) { }

            /// <summary>
            /// Throws on any move, so aligning a chain that holds this curve fails at that element.
            /// </summary>
            public override Curve CreateTransformed(Transform transform) => throw new InvalidOperationException();
        }

        [Fact]
        public void AlignChainPerpXY_LeavesOffsetsWithinToleranceAndTakesXForAVerticalBase()
        {
            var doc = new Document();
            var target = new Pipe(doc, null, new XYZ(0, 2, 0), new XYZ(6, 2, 0));

            var near = new Pipe(doc, null, new XYZ(0, 1.99, 0), new XYZ(10, 1.99, 0));
            // The offset is 2 - 1.99 = 0.01, within the tolerance of 0.05, so nothing moves and
            // delta is zero.
            var (moved, delta) = AlignService.AlignChainPerpXY(doc, target, near, 0.05);
            Assert.Equal(0, moved);
            Assert.Equal(0, delta.GetLength());
            Assert.Equal(2, Model.End(target, 0).Y);

            var riser = new Pipe(doc, null, new XYZ(0, 0, 0), new XYZ(0, 0, 10));
            (moved, delta) = AlignService.AlignChainPerpXY(doc, target, riser, 0.05);
            Assert.Equal(1, moved);
            Assert.Equal(-2, delta.Y, 9);
            Assert.Equal(6, Model.End(target, 1).X, 9);
        }

        [Fact]
        public void GetTypeThickness_ReadsTheDoubleTypeParameterUnderEitherName()
        {
            var doc = new Document();
            var ru = new ElementType(doc);
            ru.Parameters.Add(new Parameter("Толщина изоляции", 0.1));
            var text = new ElementType(doc);
            text.Parameters.Add(new Parameter("Insulation Thickness", "0.1"));

            // Only a double-stored value counts: the Russian-named double gives 0.1, while the
            // English-named text "0.1" gives 0, as does a null type.
            Assert.Equal(0.1, InsulationService.GetTypeThickness(ru));
            Assert.Equal(0, InsulationService.GetTypeThickness(text));
            Assert.Equal(0, InsulationService.GetTypeThickness(null));
        }

        [Fact]
        public void Apply_CreatesReplacesAndSkipsARefusedHost()
        {
            var doc = new Document();
            var p1 = new Pipe(doc, null, XYZ.Zero, XYZ.BasisX);
            var p2 = new Pipe(doc, null, XYZ.Zero, XYZ.BasisX);
            var notPipe = new View(doc, "План");
            var insType = new ElementType(doc);
            // p1 starts with an insulation of 0.05 feet, so Apply has one to replace.
            Model.InTx(doc, () => PipeInsulation.Create(doc, p1.Id, insType.Id, 0.05));
            // 25 mm in feet, about 0.082.
            double thk = 25 / 304.8;

            var rep = InsulationService.Apply(doc, new List<Element> { p1, p2, notPipe }, insType.Id, thk, true);

            // With replacing on, p1's old insulation is deleted and a new one made and p2 gets
            // one, while the view is refused as a host and skipped: 2 created, 1 deleted, 1
            // skipped.
            Assert.Equal((2, 1, 1), (rep.Created, rep.Deleted, rep.Skipped));
            var ins = new FilteredElementCollector(doc).OfClass(typeof(PipeInsulation)).Cast<PipeInsulation>().ToList();
            Assert.Equal(new[] { p1.Id, p2.Id }, ins.Select(i => i.HostElementId));
            Assert.All(ins, i => Assert.Equal(thk, i.Thickness, 9));

            // With replacing off, p1 gets a second insulation next to the existing one and nothing
            // is deleted, so three exist in all.
            rep = InsulationService.Apply(doc, new List<Element> { p1 }, insType.Id, 0, false);
            Assert.Equal((1, 0, 0), (rep.Created, rep.Deleted, rep.Skipped));
            Assert.Equal(3, new FilteredElementCollector(doc).OfClass(typeof(PipeInsulation)).Count());
        }

        [Fact]
        public void CollectBySystemAbbr_IgnoresSpacesHyphensUnderscoresAndCase()
        {
            var doc = new Document();
            var k1 = new Pipe(doc, new MEPSystem(doc, "К-1 бытовая"), XYZ.Zero, XYZ.BasisX);
            var v1 = new Pipe(doc, new MEPSystem(doc, "В 1"), XYZ.Zero, XYZ.BasisX);
            new Pipe(doc, new MEPSystem(doc, "Т3"), XYZ.Zero, XYZ.BasisX);
            new Pipe(doc, null, XYZ.Zero, XYZ.BasisX);

            // "к 1" matches "К-1 бытовая" once spaces, hyphens and case are set aside, even though
            // the system name goes on after the abbreviation; "Т3" and the pipe with no system
            // stay out.
            Assert.Equal(new Element[] { k1 }, PipeQuery.CollectBySystemAbbr(doc, new[] { "к 1" }));
            // "в_1" matches "В 1" and "К1" matches "К-1 бытовая"; the result comes in document
            // order, not in the order of the abbreviations.
            Assert.Equal(new Element[] { k1, v1 }, PipeQuery.CollectBySystemAbbr(doc, new[] { "в_1", "К1" }));
            // A null or empty list of abbreviations gives no pipes, rather than all of them.
            Assert.Empty(PipeQuery.CollectBySystemAbbr(doc, null));
            Assert.Empty(PipeQuery.CollectBySystemAbbr(doc, new string[0]));
        }
    }
}
