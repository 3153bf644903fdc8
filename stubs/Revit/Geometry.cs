// Stand-in for the Revit host API (RevitAPI): elements and geometry. Only enough for the add-in's
// helpers to compile; XYZ and bound lines do their plain math. A stand-in document holds no
// elements, so collectors are empty and lookups return null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_GenericModel = -2000151,
        OST_TitleBlocks = -2000280
    }

    public enum BuiltInParameter
    {
        INSTANCE_STRUCT_USAGE_PARAM,
        STRUCTURAL
    }

    public class ElementId
    {
        private readonly long value;
        public ElementId(long id) { value = id; }
        public ElementId(BuiltInCategory category) { value = (long)category; }
        public long Value => value;
        public static bool operator ==(ElementId a, ElementId b) => a?.value == b?.value;
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override bool Equals(object obj) => obj is ElementId other && other.value == value;
        public override int GetHashCode() => value.GetHashCode();
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source)
            => new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ Normalize() => Multiply(1.0 / Math.Sqrt(DotProduct(this)));
        public double DistanceTo(XYZ source)
            => Math.Sqrt((X - source.X) * (X - source.X) + (Y - source.Y) * (Y - source.Y) + (Z - source.Z) * (Z - source.Z));
        public double AngleTo(XYZ source)
            => Math.Acos(Math.Max(-1.0, Math.Min(1.0, DotProduct(source) / Math.Sqrt(DotProduct(this) * source.DotProduct(source)))));
    }

    /// <summary>Translations only.</summary>
    public class Transform
    {
        /// <summary>
        /// This stub holds only a translation, with no rotation or scale, unlike Revit's Transform,
        /// which also has basis vectors.
        /// </summary>
        private Transform(XYZ origin) { Origin = origin; }
        public XYZ Origin { get; }
        public bool IsIdentity => Origin.DistanceTo(XYZ.Zero) == 0;
        public static Transform Identity => new Transform(XYZ.Zero);
        public static Transform CreateTranslation(XYZ vector) => new Transform(vector);
        internal XYZ OfPoint(XYZ p) => new XYZ(p.X + Origin.X, p.Y + Origin.Y, p.Z + Origin.Z);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public abstract class GeometryObject { }

    public class IntersectionResult
    {
        internal IntersectionResult(XYZ point) { XYZPoint = point; }
        public XYZ XYZPoint { get; }
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract Curve CreateTransformed(Transform transform);
        public abstract IntersectionResult Project(XYZ point);
    }

    /// <summary>A bound line; parameters are normalized (0 at the start, 1 at the end).</summary>
    public class Line : Curve
    {
        private readonly XYZ p0, p1;
        private Line(XYZ p0, XYZ p1) { this.p0 = p0; this.p1 = p1; }
        /// <summary>
        /// This stub accepts any two points, unlike Revit, which throws when the endpoints are
        /// closer than the short-curve tolerance.
        /// </summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line(endpoint1, endpoint2);
        public override XYZ GetEndPoint(int index) => index == 0 ? p0 : p1;
        /// <summary>
        /// This stub ignores the normalized flag and always treats the parameter as normalized; in
        /// Revit a raw parameter on a line runs from 0 to the line's length.
        /// </summary>
        public override XYZ Evaluate(double parameter, bool normalized)
            => new XYZ(p0.X + (p1.X - p0.X) * parameter, p0.Y + (p1.Y - p0.Y) * parameter, p0.Z + (p1.Z - p0.Z) * parameter);
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(p0), transform.OfPoint(p1));
        public override IntersectionResult Project(XYZ point)
        {
            XYZ d = new XYZ(p1.X - p0.X, p1.Y - p0.Y, p1.Z - p0.Z);
            XYZ v = new XYZ(point.X - p0.X, point.Y - p0.Y, point.Z - p0.Z);
            double t = Math.Max(0.0, Math.Min(1.0, v.DotProduct(d) / d.DotProduct(d)));
            return new IntersectionResult(Evaluate(t, true));
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves;
        private CurveLoop(IEnumerable<Curve> curves) { this.curves = curves.ToList(); }
        public static CurveLoop Create(IList<Curve> curves) => new CurveLoop(curves);
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => curves.GetEnumerator();
    }

    public class CurveArray : IEnumerable
    {
        private readonly List<Curve> curves = new List<Curve>();
        public void Append(Curve curve) { curves.Add(curve); }
        public IEnumerator GetEnumerator() => curves.GetEnumerator();
    }

    public class Edge
    {
        /// <summary>
        /// This stub always returns null, unlike Revit, which returns the edge's curve.
        /// </summary>
        public Curve AsCurve() => null;
    }

    public class EdgeArray : IEnumerable
    {
        public IEnumerator GetEnumerator() => Enumerable.Empty<Edge>().GetEnumerator();
    }

    public class Face : GeometryObject { }

    public class Solid : GeometryObject
    {
        public EdgeArray Edges { get; } = new EdgeArray();
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        public GeometryElement GetTransformed(Transform transform) => new GeometryElement();
        public IEnumerator<GeometryObject> GetEnumerator() => Enumerable.Empty<GeometryObject>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        public GeometryElement GetInstanceGeometry() => new GeometryElement();
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>
        /// This stub ignores the profile, direction and distance and returns an empty solid, unlike
        /// Revit, which builds the extrusion.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) => new Solid();
    }

    public static class SolidUtils
    {
        /// <summary>
        /// This stub ignores the input solid and returns an empty one, unlike Revit, which returns
        /// a moved copy.
        /// </summary>
        public static Solid CreateTransformed(Solid solid, Transform transform) => new Solid();
    }

    public class Plane
    {
        public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3) => new Plane();
    }

    public class Options
    {
        public View View { get; set; }
    }

    public class Reference
    {
        public ElementId ElementId { get; set; }
        public ElementId LinkedElementId { get; set; }
        public XYZ GlobalPoint { get; set; }
        public Reference CreateReferenceInLink() => new Reference { ElementId = LinkedElementId, GlobalPoint = GlobalPoint };
    }

    public class Parameter
    {
        public string AsValueString() => null;
        /// <summary>
        /// This stub stores nothing and always returns false, unlike Revit, which sets the value
        /// and returns true on success.
        /// </summary>
        public bool Set(string value) => false;
    }

    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) => this;
    }

    public class Element
    {
        private static long nextId = 1;
        internal Element(Document document)
        {
            Document = document;
            Id = new ElementId(nextId++);
        }
        public Document Document { get; }
        public ElementId Id { get; }
        public string Name { get; set; }
        public ElementId OwnerViewId { get; set; }
        /// <summary>
        /// This stub always returns null, unlike Revit, which returns the element's geometry when
        /// it has any.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => null;
        public Parameter get_Parameter(BuiltInParameter parameterId) => null;
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => null;
    }

    public class View : Element
    {
        internal View(Document document) : base(document) { }
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) { }
    }

    public class Viewport : Element
    {
        internal Viewport(Document document) : base(document) { }
        public ElementId ViewId { get; set; }
    }

    public class ScheduleSheetInstance : Element
    {
        internal ScheduleSheetInstance(Document document) : base(document) { }
        public ElementId ScheduleId { get; set; }
    }

    public class FamilyInstance : Element
    {
        internal FamilyInstance(Document document) : base(document) { }
    }

    public class TextNoteType : Element
    {
        internal TextNoteType(Document document) : base(document) { }
    }

    public class SketchPlane : Element
    {
        internal SketchPlane(Document document) : base(document) { }
        public static SketchPlane Create(Document document, Plane plane) => new SketchPlane(document);
    }

    public class ModelCurve : Element
    {
        internal ModelCurve(Document document) : base(document) { }
    }

    public class DirectShape : Element
    {
        internal DirectShape(Document document) : base(document) { }
        public string ApplicationId { get; set; }
        public static DirectShape CreateElement(Document document, ElementId categoryId) => new DirectShape(document);
        /// <summary>
        /// This stub ignores the shape, unlike Revit, which validates the geometry and assigns it
        /// to the element.
        /// </summary>
        public void SetShape(IList<GeometryObject> shape) { }
    }

    public class RevitLinkInstance : Element
    {
        internal RevitLinkInstance(Document document) : base(document) { }
        /// <summary>
        /// This stub always returns null, unlike Revit, which returns the linked document when the
        /// link is loaded.
        /// </summary>
        public Document GetLinkDocument() => null;
        public Transform GetTotalTransform() => Transform.Identity;
    }

    /// <summary>The stand-in document holds no elements, so every collector is empty.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        public FilteredElementCollector(Document document) { }
        public FilteredElementCollector OfClass(Type type) => this;
        public FilteredElementCollector OfCategory(BuiltInCategory category) => this;
        public FilteredElementCollector WhereElementIsNotElementType() => this;
        public ICollection<ElementId> ToElementIds() => new List<ElementId>();
        public IEnumerator<Element> GetEnumerator() => Enumerable.Empty<Element>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        internal Document(Autodesk.Revit.DB.Document document) { this.document = document; }
        private readonly Autodesk.Revit.DB.Document document;
        /// <summary>
        /// This stub ignores the curve and the sketch plane and only makes a new element.
        /// </summary>
        public Autodesk.Revit.DB.ModelCurve NewModelCurve(Autodesk.Revit.DB.Curve curve, Autodesk.Revit.DB.SketchPlane sketchPlane)
            => new Autodesk.Revit.DB.ModelCurve(document);
    }
}
