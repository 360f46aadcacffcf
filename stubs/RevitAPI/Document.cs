// Stand-in for Revit's API, written for VK_Core: elements, ids, parameters, the document, its
// collector and transactions, with only the members that VK_Core calls plus the plain
// constructors needed to build a small model. Not Revit; inside Revit the library is built
// against Revit's own RevitAPI.dll.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(long value) { Value = value; }

        public long Value { get; }

        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public enum BuiltInCategory
    {
        OST_PipeFitting = -2001,
        OST_GenericModel = -2002
    }

    public class Category
    {
        public Category(BuiltInCategory builtInCategory) { Id = new ElementId((long)builtInCategory); }

        public ElementId Id { get; }
    }

    public enum BuiltInParameter
    {
        CURVE_ELEM_LENGTH,
        HOST_ID_PARAM,
        SYMBOL_NAME_PARAM
    }

    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    public class Definition
    {
        internal Definition(string name) { Name = name; }

        public string Name { get; }
    }

    public class Parameter
    {
        private object _value;
        private readonly string _valueString;

        public Parameter(string name, string value) : this(name, StorageType.String, value) { }
        public Parameter(string name, int value) : this(name, StorageType.Integer, value) { }
        public Parameter(string name, ElementId value) : this(name, StorageType.ElementId, value) { }

        /// <summary>A double in internal units; valueString is what the user sees, if it differs.</summary>
        public Parameter(string name, double value, string valueString = null) : this(name, StorageType.Double, value)
        {
            _valueString = valueString;
        }

        private Parameter(string name, StorageType storageType, object value)
        {
            Definition = new Definition(name);
            StorageType = storageType;
            _value = value;
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool HasValue => _value != null;

        public string AsString() => _value as string;
        public int AsInteger() => _value is int i ? i : 0;
        public double AsDouble() => _value is double d ? d : 0.0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        public string AsValueString() => _valueString ?? Convert.ToString(_value, CultureInfo.InvariantCulture);

        /// <summary>Sets a text value; a read-only or non-text parameter is left as it is and gives false.</summary>
        public bool Set(string value)
        {
            if (IsReadOnly || StorageType != StorageType.String) return false;
            _value = value;
            return true;
        }
    }

    public class Element
    {
        private Location _location;

        /// <summary>Adds the new element to the document, which gives it the next id.</summary>
        public Element(Document document)
        {
            Document = document;
            // Adding needs no open transaction in this stub, while in Revit new elements can be
            // made only while one is open.
            Id = document.Add(this);
        }

        public Document Document { get; }
        public ElementId Id { get; }
        public string Name { get; set; } = "";
        public bool Pinned { get; set; }
        public Category Category { get; set; }
        /// <summary>The view that owns a view-specific element, such as a tag; invalid for a model element.</summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public List<Parameter> Parameters { get; } = new List<Parameter>();

        public Location Location
        {
            get => _location;
            set { _location = value; if (value != null) value.Owner = this; }
        }

        public Parameter LookupParameter(string name) => Parameters.FirstOrDefault(p => p.Definition.Name == name);

        /// <summary>
        /// Any built-in parameter gives null for a plain element here, while Revit returns the
        /// element's parameter when it has one.
        /// </summary>
        public virtual Parameter get_Parameter(BuiltInParameter parameterId) => null;

        /// <summary>The box around the element's location curve or point; null when it has neither.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            // The view is ignored and the box spans only the location's points, so a point
            // location gives a box of zero size; Revit bounds the element's geometry.
            XYZ a, b;
            if (Location is LocationCurve lc) { a = lc.Curve.GetEndPoint(0); b = lc.Curve.GetEndPoint(1); }
            else if (Location is LocationPoint lp) { a = b = lp.Point; }
            else return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z))
            };
        }
    }

    public class ElementType : Element
    {
        public ElementType(Document document) : base(document) { }

        public override Parameter get_Parameter(BuiltInParameter parameterId)
            => parameterId == BuiltInParameter.SYMBOL_NAME_PARAM ? new Parameter("Type Name", Name) : null;
    }

    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private long _nextId = 1;

        public Document() { Create = new Autodesk.Revit.Creation.Document(this); }

        public Autodesk.Revit.Creation.Document Create { get; }

        /// <summary>True while a transaction is open; the model can be changed only then.</summary>
        public bool IsModifiable { get; internal set; }

        internal IEnumerable<Element> Elements => _elements;

        internal ElementId Add(Element element)
        {
            _elements.Add(element);
            return new ElementId(_nextId++);
        }

        internal void CheckModifiable()
        {
            if (!IsModifiable) throw new InvalidOperationException("The document is not modifiable: no transaction is open.");
        }

        public Element GetElement(ElementId id) => _elements.FirstOrDefault(e => e.Id == id);

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            CheckModifiable();
            var deleted = _elements.Where(e => elementIds.Contains(e.Id)).Select(e => e.Id).ToList();
            // Only the listed ids go; Revit also deletes the elements that depend on them, such as
            // a pipe's insulation, and returns their ids too.
            _elements.RemoveAll(e => elementIds.Contains(e.Id));
            return deleted;
        }

        public void Regenerate() => CheckModifiable();
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document) { _elements = document.Elements; }

        /// <summary>The elements owned by that view, and the model's elements.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            // Here every model element is kept whatever the view; Revit keeps only the elements
            // visible in it.
            _elements = document.Elements.Where(e => e.OwnerViewId == viewId || e.OwnerViewId == ElementId.InvalidElementId);
        }

        public FilteredElementCollector OfClass(Type type)
        {
            _elements = _elements.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _elements = _elements.Where(e => !(e is ElementType));
            return this;
        }

        /// <summary>
        /// A collector with no filter lists every element here, whereas Revit throws when no filter
        /// has been applied.
        /// </summary>
        public IList<Element> ToElements() => _elements.ToList();

        public IEnumerator<Element> GetEnumerator() => ToElements().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private bool _open;
        private List<(Element Element, bool Pinned, Location Location, object State)> _saved;

        public Transaction(Document document, string name) { _document = document; }

        public void Start()
        {
            if (_document.IsModifiable) throw new InvalidOperationException("A transaction is already open.");
            _document.IsModifiable = _open = true;
            _saved = _document.Elements.Select(e => (e, e.Pinned, e.Location, e.Location?.State)).ToList();
        }

        /// <summary>Puts back the pins and locations that the elements had at Start, and closes.</summary>
        public void RollBack()
        {
            if (!_open) throw new InvalidOperationException("The transaction has not been started.");
            // Rolling back restores only pins and locations, so elements created or deleted and
            // parameters set in the transaction stay as they are, unlike Revit, which undoes every
            // change.
            foreach (var s in _saved)
            {
                s.Element.Pinned = s.Pinned;
                s.Element.Location = s.Location;
                if (s.Location != null) s.Location.State = s.State;
            }
            _document.IsModifiable = _open = false;
        }

        public void Commit()
        {
            if (!_open) throw new InvalidOperationException("The transaction has not been started.");
            _document.IsModifiable = _open = false;
        }

        /// <summary>A transaction left open is rolled back.</summary>
        public void Dispose()
        {
            if (_open) RollBack();
        }
    }
}
