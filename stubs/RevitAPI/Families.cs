// Stand-in for Revit's API, written for VK_Core: families, their types and instances, levels,
// views, tags and the creation factory, with only the members that VK_Core calls plus the plain
// constructors needed to build a small model.
using System;

namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        public Family(Document document, string name) : base(document) { Name = name; }
    }

    public class FamilySymbol : ElementType
    {
        public FamilySymbol(Document document, Family family, string name, Category category) : base(document)
        {
            Family = family;
            Name = name;
            Category = category;
        }

        public Family Family { get; }
        public string FamilyName => Family?.Name ?? "";
        public bool IsActive { get; private set; }

        public void Activate()
        {
            Document.CheckModifiable();
            IsActive = true;
        }
    }

    public class FamilyInstance : Element
    {
        public FamilyInstance(Document document, FamilySymbol symbol, XYZ point) : base(document)
        {
            Symbol = symbol;
            Name = symbol.Name;
            Category = symbol.Category;
            Location = new LocationPoint(point);
        }

        public FamilySymbol Symbol { get; }
        public MEPModel MEPModel { get; set; }
    }

    public class Level : Element
    {
        public Level(Document document, string name) : base(document) { Name = name; }
    }

    public class SketchPlane : Element
    {
        public SketchPlane(Document document) : base(document) { }
    }

    public class View : Element
    {
        public View(Document document, string name) : base(document) { Name = name; }
    }

    public class IndependentTag : Element
    {
        public IndependentTag(Document document, View view, ElementId taggedLocalElementId) : base(document)
        {
            OwnerViewId = view.Id;
            TaggedLocalElementId = taggedLocalElementId;
        }

        public ElementId TaggedLocalElementId { get; }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public class ItemFactoryBase
    {
        private readonly DB.Document _document;

        internal ItemFactoryBase(DB.Document document) { _document = document; }

        /// <summary>
        /// The level or sketch plane and the structural type are ignored, and the instance just
        /// keeps the given point; Revit would tie it to that level or plane.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
            => Place(location, symbol);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, SketchPlane sketchPlane, StructuralType structuralType)
            => Place(location, symbol);

        /// <summary>Adds an instance of an active type at that point.</summary>
        private FamilyInstance Place(XYZ location, FamilySymbol symbol)
        {
            _document.CheckModifiable();
            if (!symbol.IsActive) throw new InvalidOperationException("The family symbol is not active.");
            return new FamilyInstance(_document, symbol, location);
        }
    }

    public class Document : ItemFactoryBase
    {
        internal Document(DB.Document document) : base(document) { }
    }
}
