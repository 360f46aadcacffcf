// Stand-in for Revit's API, written for VK_Core: pipes, their systems, connectors and pipe
// insulation, with only the members that VK_Core calls plus the plain constructors needed to
// build a small model.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class MEPSystem : Element
    {
        public MEPSystem(Document document, string name) : base(document) { Name = name; }
    }

    public class ConnectorSet : List<Connector> { }

    public class Connector
    {
        public Connector(Element owner) { Owner = owner; }

        public Element Owner { get; }
        /// <summary>The connectors this one is joined to.</summary>
        public ConnectorSet AllRefs { get; } = new ConnectorSet();

        public void ConnectTo(Connector connector)
        {
            AllRefs.Add(connector);
            connector.AllRefs.Add(this);
        }
    }

    public class ConnectorManager
    {
        public ConnectorManager(Element owner, int count)
        {
            for (int i = 0; i < count; i++) Connectors.Add(new Connector(owner));
        }

        public ConnectorSet Connectors { get; } = new ConnectorSet();
    }

    public class MEPModel
    {
        public MEPModel(ConnectorManager connectorManager) { ConnectorManager = connectorManager; }

        public ConnectorManager ConnectorManager { get; }
    }

    public abstract class MEPCurve : Element
    {
        protected MEPCurve(Document document) : base(document) { ConnectorManager = new ConnectorManager(this, 2); }

        public ConnectorManager ConnectorManager { get; }
        public MEPSystem MEPSystem { get; set; }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        public Pipe(Document document, MEPSystem system, XYZ start, XYZ end) : base(document)
        {
            MEPSystem = system;
            Location = new LocationCurve(Line.CreateBound(start, end));
        }

        /// <summary>The length is computed from the pipe's curve and shown in millimetres.</summary>
        public override Parameter get_Parameter(BuiltInParameter parameterId)
        {
            if (parameterId != BuiltInParameter.CURVE_ELEM_LENGTH) return null;
            var curve = ((LocationCurve)Location).Curve;
            double length = curve.GetEndPoint(0).DistanceTo(curve.GetEndPoint(1));
            double mm = UnitUtils.ConvertFromInternalUnits(length, UnitTypeId.Millimeters);
            return new Parameter("Length", length, Math.Round(mm).ToString(CultureInfo.InvariantCulture)) { IsReadOnly = true };
        }
    }

    public class PipeInsulation : Element
    {
        private PipeInsulation(Document document) : base(document) { }

        public ElementId HostElementId { get; private set; }
        public double Thickness { get; private set; }

        /// <summary>Insulates a pipe of the document; any other host is refused.</summary>
        public static PipeInsulation Create(Document document, ElementId pipeId, ElementId pipeInsulationTypeId, double thickness)
        {
            document.CheckModifiable();
            // Only a pipe host is accepted here; Revit's PipeInsulation.Create also takes pipe
            // fittings and accessories.
            if (!(document.GetElement(pipeId) is Pipe))
                throw new ArgumentException("The element is not a pipe of this document.", nameof(pipeId));
            // The insulation type id is neither checked nor kept, unlike Revit, which requires a
            // valid pipe insulation type.
            return new PipeInsulation(document) { HostElementId = pipeId, Thickness = thickness };
        }

        public override Parameter get_Parameter(BuiltInParameter parameterId)
            => parameterId == BuiltInParameter.HOST_ID_PARAM ? new Parameter("Host", HostElementId) { IsReadOnly = true } : null;
    }
}
