using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Brimeto.Ribbon.SelectionFilters
{
	/// <summary>
	/// Lets the user pick only points that lie on a face of an element of the document.
	/// </summary>
	public class FaceSelectionFilter : ISelectionFilter
	{
		private readonly Document doc;

		public FaceSelectionFilter(Document doc)
		{
			this.doc = doc;
		}

		public bool AllowElement(Element elem) => true;

		public bool AllowReference(Reference reference, XYZ position)
			=> doc.GetElement(reference)?.GetGeometryObjectFromReference(reference) is Face;
	}

	/// <summary>
	/// Lets the user pick only points that lie on a curve or an edge of an element of the document.
	/// </summary>
	public class LineSelectionFilter : ISelectionFilter
	{
		private readonly Document doc;

		public LineSelectionFilter(Document doc)
		{
			this.doc = doc;
		}

		public bool AllowElement(Element elem) => true;

		public bool AllowReference(Reference reference, XYZ position)
		{
			GeometryObject geomObj = doc.GetElement(reference)?.GetGeometryObjectFromReference(reference);
			return geomObj is Curve || geomObj is Edge;
		}
	}
}
