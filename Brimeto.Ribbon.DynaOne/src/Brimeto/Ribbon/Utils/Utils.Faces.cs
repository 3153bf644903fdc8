using AutodeskAPI = Autodesk.Revit.DB;

namespace Brimeto.Ribbon.Utils
{
	public partial class Utils
	{
		/// <summary>
		/// The face that the picked reference points at; a reference picked in a link is first made
		/// into a reference inside the linked document.
		/// </summary>
		public static AutodeskAPI.Face GetFaceFromElement(AutodeskAPI.Element element, AutodeskAPI.Reference pickedRef, AutodeskAPI.RevitLinkInstance link)
		{
			AutodeskAPI.Reference reference = link == null ? pickedRef : pickedRef.CreateReferenceInLink();
			return element?.GetGeometryObjectFromReference(reference) as AutodeskAPI.Face;
		}
	}
}
