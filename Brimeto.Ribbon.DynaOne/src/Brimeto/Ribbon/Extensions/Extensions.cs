using Autodesk.Revit.DB;

namespace Brimeto.Ribbon.Extensions
{
	public static class ElementIdExtensions
	{
		/// <summary>
		/// The numeric value of the id.
		/// </summary>
		public static long GetValue(this ElementId id) => id.Value;
	}
}
