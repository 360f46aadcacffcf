// Stand-in for Revit's API, written for VK_Core: points, lines, locations and unit conversion,
// with only the members that VK_Core calls. Lengths are in feet, Revit's internal unit.
using System;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public double DistanceTo(XYZ source) => (this - source).GetLength();
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);

        /// <summary>The unit vector in the same direction; a zero vector stays zero.</summary>
        public XYZ Normalize()
        {
            double length = GetLength();
            return length == 0 ? Zero : this / length;
        }

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double value) => a.Multiply(value);
        public static XYZ operator /(XYZ a, double value) => new XYZ(a.X / value, a.Y / value, a.Z / value);
    }

    public class Transform
    {
        private XYZ _origin;

        /// <summary>
        /// Only translations exist in this stub; Revit's Transform also rotates and scales.
        /// </summary>
        public static Transform CreateTranslation(XYZ vector) => new Transform { _origin = vector };

        internal XYZ OfPoint(XYZ point) => point + _origin;
    }

    public abstract class Curve
    {
        private readonly XYZ _start, _end;

        protected Curve(XYZ start, XYZ end) { _start = start; _end = end; }

        public XYZ GetEndPoint(int index) => index == 0 ? _start : index == 1 ? _end
            : throw new ArgumentOutOfRangeException(nameof(index));

        /// <summary>Virtual so that a test can stand for a curve that cannot be moved.</summary>
        public virtual Curve CreateTransformed(Transform transform)
            => Line.CreateBound(transform.OfPoint(_start), transform.OfPoint(_end));
    }

    public class Line : Curve
    {
        private Line(XYZ start, XYZ end) : base(start, end) { }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line(endpoint1, endpoint2);

        public XYZ Direction => (GetEndPoint(1) - GetEndPoint(0)).Normalize();
    }

    public abstract class Location
    {
        internal Element Owner;

        /// <summary>Where the location is, kept so that a rolled-back transaction can put it back.</summary>
        internal abstract object State { get; set; }

        /// <summary>A pinned element cannot be moved.</summary>
        protected void CheckNotPinned()
        {
            if (Owner != null && Owner.Pinned) throw new InvalidOperationException("The element is pinned.");
        }
    }

    public class LocationCurve : Location
    {
        private Curve _curve;

        public LocationCurve(Curve curve) { _curve = curve; }

        public Curve Curve
        {
            get => _curve;
            set { CheckNotPinned(); _curve = value; }
        }

        internal override object State { get => _curve; set => _curve = (Curve)value; }
    }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }

        public XYZ Point { get; private set; }

        internal override object State { get => Point; set => Point = (XYZ)value; }

        public bool Move(XYZ translation)
        {
            CheckNotPinned();
            Point = Point + translation;
            return true;
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class ForgeTypeId
    {
        /// <summary>
        /// Holds just a conversion factor, whereas Revit's ForgeTypeId is a string identifier.
        /// </summary>
        internal ForgeTypeId(double unitsPerInternal) { UnitsPerInternal = unitsPerInternal; }

        internal double UnitsPerInternal { get; }
    }

    public static class UnitTypeId
    {
        /// <summary>Internal unit: the foot, 304.8 mm.</summary>
        public static readonly ForgeTypeId Millimeters = new ForgeTypeId(304.8);
        /// <summary>Internal unit: the cubic foot, 0.3048³ m³.</summary>
        public static readonly ForgeTypeId CubicMeters = new ForgeTypeId(0.3048 * 0.3048 * 0.3048);
    }

    public static class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / unitTypeId.UnitsPerInternal;
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * unitTypeId.UnitsPerInternal;
    }
}
