/*
 * Static helpers for a Revit add-in: tolerance-based comparisons of doubles, lookups of files and
 * folders under the user's AppData folders, small queries on a Revit document, geometry helpers,
 * debug display that adds model lines and boxes each inside its own transaction, and task dialogs.
 * The picking helpers chain together: GetFace and GetCurve prompt for a point on an element, and
 * GetElementFromRef resolves the picked reference in the host or a linked document and reports the
 * link through its ref argument. GetCurve then reads that element's geometry through
 * GetGeometryElement and AddCurvesAndSolids. ParaWrapper wraps one element and exposes two
 * built-in parameters as string properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using AutodeskAPI = Autodesk.Revit.DB;

using Brimeto.Ribbon.SelectionFilters;
using Brimeto.Ribbon.Extensions;
using Brimeto.Ribbon.Resources;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.ApplicationServices;

namespace Brimeto.Ribbon.Utils
{
	public partial class Utils
	{
		/// <summary>
		/// Absolute tolerance shared by AreEqual and the IsGTE/IsLTE/IsGT/IsLT family, so every
		/// comparison below treats values within 1e-4 of each other as equal.
		/// </summary>
		public static readonly double ZERO = 1.0e-4;
		public static readonly int DIGITS = 4;

		/// <summary>
		/// extraTolerance widens the band on top of ZERO: AreEqual(1.0, 1.0003, 0.0005) is true
		/// because 0.0003 &lt;= 0.0006, while AreEqual(1.0, 1.0003) is false.
		/// </summary>
		public static bool AreEqual(double a, double b, double extraTolerance = 0.0)
		{
			return (Math.Abs(a - b)) <= ZERO + extraTolerance;
		}
		/// <summary>
		/// a may fall short of b by up to ZERO and still count: IsGTE(0.99995, 1.0) is true.
		/// </summary>
		public static bool IsGTE(double a, double b)
		{
			return (a >= b - ZERO);
		}
		public static bool IsLTE(double a, double b)
		{
			return (a <= b + ZERO);
		}
		/// <summary>
		/// Defined as the negation of IsLTE, so a must exceed b by more than ZERO: IsGT(1.00005,
		/// 1.0) is false, IsGT(1.0002, 1.0) is true.
		/// </summary>
		public static bool IsGT(double a, double b)
		{
			return !IsLTE(a, b);
		}
		/// <summary>
		/// Mirror of IsGT: a must be below b by more than ZERO.
		/// </summary>
		public static bool IsLT(double a, double b)
		{
			return !IsGTE(a, b);
		}

		/// <summary>
		/// Opening with FileShare.None fails if any other handle is open on the file. Only
		/// IOException and its subclasses, such as FileNotFoundException, turn into true. Other
		/// exceptions, such as UnauthorizedAccessException, propagate to the caller.
		/// </summary>
		public static bool IsFileLocked(FileInfo file)
		{
			try
			{
				using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
				{
					stream.Close();
				}
			}
			catch (IOException)
			{
				//the file is unavailable because it is:
				//still being written to
				//or being processed by another thread
				//or does not exist (has already been processed)
				return true;
			}
			//file is not locked
			return false;
		}
		/// <summary>
		/// Splitting on the invalid characters and concatenating the pieces drops those characters.
		/// The regex then also strips the listed punctuation. On Windows, "a:b(1).txt" becomes
		/// "ab(1).txt" and then "ab1.txt". A null filename throws.
		/// </summary>
		public static string RemoveInvalidChars(string filename)
		{
			char[] arrInvalid = Path.GetInvalidFileNameChars();
			string[] arrFilename = filename.Split(arrInvalid);

			string fName = string.Concat(arrFilename);
			// para eliminar caracteres como '@', '&', "'"
			fName = Regex.Replace(fName, @"(@|&|'|\(|\)|<|>|#|\{|\})", "");

			return fName;
		}
		#region "Los mensajes de color Rojo"
		/// <summary>
		/// There is no separator after the prefix: red 255, green 0, blue 10 gives "RGB255,0,10".
		/// </summary>
		public static string ColorToString(AutodeskAPI.Color color)
		{
			string red = color.Red.ToString();
			string green = color.Green.ToString();
			string blue = color.Blue.ToString();

			string colorsStr = "RGB" + red + "," + green + "," + blue;
			return colorsStr;
		}

		/// <summary>
		/// Compares only the three channels.
		/// </summary>
		public static bool ColorsAreSame(AutodeskAPI.Color c1, AutodeskAPI.Color c2)
		{
			return (c1.Red == c2.Red && c1.Green == c2.Green && c1.Blue == c2.Blue);
		}

		/// <summary>
		/// Instance method, unlike its neighbours, so it needs a Utils object. Math.Round uses
		/// banker's rounding: 2.5 becomes 2, 3.5 becomes 4.
		/// </summary>
		public string XYZToString(AutodeskAPI.XYZ pt)
		{
			string ret = string.Format("{0}, {1}, {2}", Math.Round(pt.X), Math.Round(pt.Y), Math.Round(pt.Z));
			return ret;
		}
		#endregion

		#region "Técnicas de acceso a los datos"

		/// <summary>
		/// Linear search over the candidate ids. Ids that do not resolve to a Viewport are skipped.
		/// The first viewport showing the view wins, and null is returned when none does.
		/// </summary>
		public static AutodeskAPI.Viewport GetViewport(AutodeskAPI.View view, ICollection<AutodeskAPI.ElementId> possibleViewports)
		{
			AutodeskAPI.Document doc = view.Document;
			foreach (AutodeskAPI.ElementId id in possibleViewports)
			{
				AutodeskAPI.Viewport viewPort = doc.GetElement(id) as AutodeskAPI.Viewport;
				if (viewPort != null)
				{
					if (viewPort.ViewId == view.Id)
					{
						return viewPort;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Same search as GetViewport, but the candidates are already schedule instances. Null
		/// entries are skipped, and matching is by ScheduleId.
		/// </summary>
		public static AutodeskAPI.ScheduleSheetInstance GetScheduleViewport(AutodeskAPI.View view, IEnumerable<AutodeskAPI.ScheduleSheetInstance> possibleViewports)
		{
			foreach (AutodeskAPI.ScheduleSheetInstance viewPort in possibleViewports)
			{
				if (viewPort != null)
				{
					if (viewPort.ScheduleId == view.Id)
					{
						return viewPort;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Title block instances are owned by their sheet, so matching OwnerViewId against the
		/// sheet id finds them. The first match is returned, or null if the sheet has none.
		/// </summary>
		public static AutodeskAPI.FamilyInstance GetTitleblock(AutodeskAPI.Document doc, AutodeskAPI.ElementId sheetId)
		{
			AutodeskAPI.FamilyInstance titleblock = new AutodeskAPI.FilteredElementCollector(doc)
				.OfClass(typeof(AutodeskAPI.FamilyInstance))
				.OfCategory(AutodeskAPI.BuiltInCategory.OST_TitleBlocks)
				.Cast<AutodeskAPI.FamilyInstance>()
				.FirstOrDefault<AutodeskAPI.FamilyInstance>(q => q.OwnerViewId == sheetId);
			return titleblock;
		}

		/// <summary>
		/// The bundle folder is named after the calling assembly, so the result depends on which
		/// assembly makes the call. A subfolder named after the running Revit version is preferred.
		/// Otherwise the last entry from Directory.GetDirectories is returned. That is null when
		/// the Resources folder has no subfolders, and null is also returned when the folder does
		/// not exist.
		/// </summary>
		public static string GetPathToBundleResources(UIApplication uiApp)
		{
			string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			string versionNumber = uiApp.Application.VersionNumber;

			string assemblyName = Assembly.GetCallingAssembly().GetName().Name;
			string bundleResourcesPath = Path.Combine(appdata
																									, "Autodesk"
																									, "ApplicationPlugins"
																									, $"{assemblyName}.bundle"
																									, "Contents"
																									, "Resources");
			string versionPath = Path.Combine(bundleResourcesPath, versionNumber);

			if (Directory.Exists(versionPath)) return versionPath;
			if (Directory.Exists(bundleResourcesPath))
			{
				return Directory.GetDirectories(bundleResourcesPath, "*", SearchOption.TopDirectoryOnly).LastOrDefault();
			}
			return null;
		}

		/// <summary>
		///   Return the path to a cloud model, in Revit's local file cache.
		/// ref: https://forums.autodesk.com/t5/revit-api-forum/retrieving-cloud-model-file-path/td-p/12269937
		/// </summary>
		public static string GetCloudModelLocalCacheFilepath(
			AutodeskAPI.Document doc,
			string version_number
			)
		{
			// The extension comes from the document's PathName and is used to build the cache file
			// name.
			string doc_title = doc.Title;
			string doc_extension = Path.GetExtension(doc.PathName);

			string fp = null;

			if (doc.IsModelInCloud)
			{
				AutodeskAPI.ModelPath mp = doc.GetCloudModelPath();
				string guid = mp.GetModelGUID().ToString();

				// Directory.GetFiles throws DirectoryNotFoundException if this cache folder does
				// not exist for the given version.
				string localAppData = Path.Combine(GetRevitLocalAppDataPath(version_number), @"CollaborationCache");
				string filePat = guid + doc_extension;

				// Searches recursively for "<model guid><extension>". It skips any path containing
				// "CentralCache" and takes the first remaining match; fp stays null when nothing
				// matches.
				string[] matches = Directory.GetFiles(localAppData, filePat, SearchOption.AllDirectories)
				.Where(c => !c.Contains(@"CentralCache"))
				.ToArray();

				if (matches.Length > 0)
				{
					fp = matches[0];
				}
			}
			else
			{
				// Documents that are not in the cloud return their own path unchanged.
				fp = doc.PathName;
			}

			return fp;
		}

		public static void LocaliseApp(UIApplication uiApp)
		{
			///<summary>
			/// Set pseudo-localisation language to Revit runtime language
			///  otherwise falls back to English (US)
			///</summary>
			LanguageType uiLanguage = uiApp.Application.Language;

			// Only Spanish maps to "es"; every other Revit language falls to "en". Only the
			// current thread's UI culture changes, so localised resources looked up on other
			// threads are unaffected.
			switch (uiLanguage)
			{
				case LanguageType.Spanish: // es
					Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("es");
					break;
				default:
					Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en");
					break;
			}
		}

		/// <summary>
		/// Local (non-roaming) AppData, used for the collaboration cache, e.g.
		/// "...\Local\Autodesk\Revit\Autodesk Revit 2024" for version "2024".
		/// </summary>
		private static string GetRevitLocalAppDataPath(string version_number)
		{
			string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string revitAppData = Path.Combine(localAppData
												, "Autodesk"
												, "Revit"
												, "Autodesk Revit " + version_number
			);
			return revitAppData;
		}
		/// <summary>
		/// Roaming AppData counterpart, which holds Revit.ini.
		/// </summary>
		private static string GetRevitAppDataPath(string version_number)
		{
			string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			string revitAppData = Path.Combine(roamingAppData
												, "Autodesk"
												, "Revit"
												, "Autodesk Revit " + version_number
			);
			return revitAppData;
		}

		private static string GetIniFilePath(string version_number)
		{
			var inifile = "Revit.ini";
			return Path.Combine(GetRevitAppDataPath(version_number), inifile);
		}

		public static string GetLocalFilesDirectory(string versionNumber)
		{
			string iniFilePath = GetIniFilePath(versionNumber);
			// First throws InvalidOperationException if no line starts with "ProjectPath". The
			// match is a plain prefix test with no trimming, and a missing ini file throws.
			string line1 = File.ReadLines(iniFilePath).First(x => x.StartsWith("ProjectPath"));
			string path = line1.Replace(@"ProjectPath=", "");

			// Values such as "%USERPROFILE%\Documents" are expanded before the existence check.
			string expanded_path = Environment.ExpandEnvironmentVariables(path);

			if (!Directory.Exists(expanded_path))
			{
				// Default to My Documents
				expanded_path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			}

			// A "DynaOne" subfolder is created when absent, so callers always get an existing
			// directory.
			string outputPath = Path.Combine(expanded_path, "DynaOne");
			if (!Directory.Exists(outputPath)) Directory.CreateDirectory(outputPath);

			return outputPath;
		}

		/// <summary>
		///   Create a CurveLoop, i.e. a list of Curve objects that form a closed shape
		///   This is intended to create a curve loop with a single Line per each segment.
		///   The CurveLoop is aligned with the internal coordinate system.
		/// </summary>
		/// <param name="w">Width</param>
		/// <param name="h">Height</param>
		/// <returns>The curve loop</returns>
		public static AutodeskAPI.CurveLoop CreateRectangle(double w, double h)
		{
      // Corners run counter-clockwise in the XY plane from the origin. Each line starts where the
      // previous one ends, which CurveLoop.Create requires.
      AutodeskAPI.XYZ p1 = AutodeskAPI.XYZ.Zero;
      AutodeskAPI.XYZ p2 = new AutodeskAPI.XYZ(w, 0, 0);
      AutodeskAPI.XYZ p3 = new AutodeskAPI.XYZ(w, h, 0);
      AutodeskAPI.XYZ p4 = new AutodeskAPI.XYZ(0, h, 0);

			IList<AutodeskAPI.Curve> lines = new List<AutodeskAPI.Curve>
			{
				AutodeskAPI.Line.CreateBound(p1, p2),
        AutodeskAPI.Line.CreateBound(p2, p3),
        AutodeskAPI.Line.CreateBound(p3, p4),
        AutodeskAPI.Line.CreateBound(p4, p1)
			};

      return AutodeskAPI.CurveLoop.Create(lines);
		}

		public static AutodeskAPI.XYZ GetBoundingBoxCentroid(AutodeskAPI.BoundingBoxXYZ bBox)
		{
			AutodeskAPI.XYZ p1 = bBox.Min;
			AutodeskAPI.XYZ p2 = bBox.Max;

			// The midpoint of the Min–Max diagonal, taken at normalised parameter 0.5, is in the
			// box's own coordinates; box.Transform is not applied.
			AutodeskAPI.Line line = AutodeskAPI.Line.CreateBound(p1, p2);

			AutodeskAPI.XYZ pMid = line.Evaluate(0.5, true);

			return pMid;
		}

		#endregion

		#region Geometric Operations
		///<summary>
		/// True if the angle between the vectors is 0 or pi.
		///</summary>
		public static bool VectorsAreParallel(AutodeskAPI.XYZ v1, AutodeskAPI.XYZ v2)
		{
			double angle = v1.AngleTo(v2);
			// Rounding to 10 decimals absorbs floating-point noise, so an angle of 1e-12 counts as
			// 0.
			angle = Math.Round(angle, 10); // up to double-precision digits in decimal
			double pi = Math.Round(Math.PI, 10);
			return angle == 0 || angle == pi;
		}
		///<summary>
		/// True if the angle between the vectors is 0.
		///</summary>
		public static bool VectorsAreParallelAndHaveSameDirection(AutodeskAPI.XYZ v1, AutodeskAPI.XYZ v2)
		{
			double angle = v1.AngleTo(v2);
			angle = Math.Round(angle, 10); // up to double-precision digits in decimal

			return angle == 0;
		}
		///<summary>
		/// True if the angle between the vectors is pi.
		///</summary>
		public static bool VectorsAreParallelAndHaveOppositeDirection(AutodeskAPI.XYZ v1, AutodeskAPI.XYZ v2)
		{
			double angle = v1.AngleTo(v2);
			angle = Math.Round(angle, 10); // up to double-precision digits in decimal
			double pi = Math.Round(Math.PI, 10);

			return angle == pi;
		}

		public static bool VectorsAreParallelOrOrthogonal(AutodeskAPI.XYZ v1, AutodeskAPI.XYZ v2)
		{
			// The dot product is not normalised, so this only works for unit vectors, where |dot|
			// is |cos θ|: 0 means orthogonal and 1 parallel. For (2,0,0) and (1,0,0) the dot
			// product is 2 and the test fails.
			double theta = Math.Abs(v1.DotProduct(v2));
			return AreEqual(theta, 0, 0) || AreEqual(theta, 1, 0);
		}

		/// <summary>
		/// The signed angle between two vectors, 
		/// </summary>
		/// <param name="v1">First vector</param>
		/// <param name="v2">Second vector</param>
		/// <param name="vn">Normal vector for the rotation</param>
		/// <returns>The angle in double radians</returns>
		public static double SignedAngleTo(
			AutodeskAPI.XYZ v1, AutodeskAPI.XYZ v2, AutodeskAPI.XYZ vn
			)
		{
			// Atan2 of the sine term (cross product projected on vn) over the cosine term gives a
			// result in (-π, π]. For v1 = X, v2 = Y and vn = Z this is atan2(1, 0) = π/2; swapping
			// v1 and v2 gives -π/2.
			return Math.Atan2(
				v1.CrossProduct(v2).DotProduct(vn),
				v1.DotProduct(v2)
			);
		}

		/// <summary>
		/// Transform a GeometryElement object to a lists of CurveArray and Solid objects
		/// </summary>
		/// <param name="geomElem">Input GeometryElement</param>
		/// <param name="curves">Reference to CurveArray</param>
		/// <param name="solids">Reference to solids</param>
		public static void AddCurvesAndSolids(AutodeskAPI.GeometryElement geomElem, ref AutodeskAPI.CurveArray curves, ref List<AutodeskAPI.Solid> solids)
		{
			// Walks the geometry recursively, appending curves and solids into the caller's
			// collections. GeometryInstances are expanded through GetInstanceGeometry, and any
			// other object type, such as points or meshes, is ignored.
			foreach (AutodeskAPI.GeometryObject geomObj in geomElem)
			{
				AutodeskAPI.Curve curve = geomObj as AutodeskAPI.Curve;
				if (null != curve)
				{
					curves.Append(curve);
				}
				else
				{
					AutodeskAPI.Solid solid = geomObj as AutodeskAPI.Solid;
					if (null != solid)
					{
						solids.Add(solid);
					}
					else
					{
						AutodeskAPI.GeometryInstance instance = geomObj as AutodeskAPI.GeometryInstance;
						if (null != instance)
						{
							AutodeskAPI.GeometryElement instanceElement = instance.GetInstanceGeometry();
							if (instanceElement != null) AddCurvesAndSolids(instanceElement, ref curves, ref solids);
						}
					}
				}
			}
		}

		/// <summary> Transform a BoundingBoxXYZ instance to a Solid </summary>
		///<param name="box">A given BoundingBoxXYZ</param>
		///<return> A new Solid equal to the BoundingBoxXYZ</return>
		private static AutodeskAPI.Solid BoxToSolid(AutodeskAPI.BoundingBoxXYZ box)
		{
			// The base rectangle lies at Min.Z and is extruded up by the box height along Z in box
			// coordinates. CreateTransformed then places the solid in model space using
			// box.Transform.
			AutodeskAPI.XYZ p1 = new AutodeskAPI.XYZ(box.Min.X, box.Min.Y, box.Min.Z);
			AutodeskAPI.XYZ p2 = new AutodeskAPI.XYZ(box.Max.X, box.Min.Y, box.Min.Z);
			AutodeskAPI.XYZ p3 = new AutodeskAPI.XYZ(box.Max.X, box.Max.Y, box.Min.Z);
			AutodeskAPI.XYZ p4 = new AutodeskAPI.XYZ(box.Min.X, box.Max.Y, box.Min.Z);

			AutodeskAPI.Line l1 = AutodeskAPI.Line.CreateBound(p1, p2);
			AutodeskAPI.Line l2 = AutodeskAPI.Line.CreateBound(p2, p3);
			AutodeskAPI.Line l3 = AutodeskAPI.Line.CreateBound(p3, p4);
			AutodeskAPI.Line l4 = AutodeskAPI.Line.CreateBound(p4, p1);

			List<AutodeskAPI.Curve> curves = new List<AutodeskAPI.Curve>()
			{
				l1, l2, l3, l4
			};

			double extrusionHeight = box.Max.Z - box.Min.Z;

			AutodeskAPI.CurveLoop curveLoop = AutodeskAPI.CurveLoop.Create(curves);
			List<AutodeskAPI.CurveLoop> loops = new List<AutodeskAPI.CurveLoop>
			{
				curveLoop
			};

			AutodeskAPI.Solid solid_ = AutodeskAPI.GeometryCreationUtilities.CreateExtrusionGeometry(loops, AutodeskAPI.XYZ.BasisZ, extrusionHeight);

			AutodeskAPI.Solid tSolid = AutodeskAPI.SolidUtils.CreateTransformed(solid_, box.Transform);
			return tSolid;
		}
		#endregion

		#region "Para uso interno"

		public static void CreateModelLine(AutodeskAPI.Document doc, AutodeskAPI.XYZ vector, AutodeskAPI.XYZ origin, double length = 1)
		{
			// The direction is normalised and then scaled, so the line's length equals length
			// whatever the input magnitude. The vector must not be zero.
			vector = vector.Normalize().Multiply(length);
			AutodeskAPI.Curve l = AutodeskAPI.Line.CreateBound(AutodeskAPI.XYZ.Zero, vector);

			// Transform
			AutodeskAPI.Transform tr = AutodeskAPI.Transform.CreateTranslation(origin);
			l = l.CreateTransformed(tr);

			// NewModelCurve needs a sketch plane containing the curve, so the plane is built from
			// both endpoints and a fixed third point.
			AutodeskAPI.Plane geometryPlane = AutodeskAPI.Plane.CreateByThreePoints(l.GetEndPoint(0), l.GetEndPoint(1), new AutodeskAPI.XYZ(8, 9, 10));

			// Starts its own transaction, so calling it while another transaction is open on the
			// document makes Start throw.
			using (AutodeskAPI.Transaction trans = new AutodeskAPI.Transaction(doc))
			{
				trans.Start("InternalHelpers - ShowVector");
				AutodeskAPI.SketchPlane geometrySketch = AutodeskAPI.SketchPlane.Create(doc, geometryPlane);
				doc.Create.NewModelCurve(l, geometrySketch);

				trans.Commit();
			}
		}
		/// <summary>
		/// Same as the overload above but draws the given line unchanged, in its own transaction.
		/// </summary>
		public static void CreateModelLine(AutodeskAPI.Document doc, AutodeskAPI.Line line)
		{
			using (AutodeskAPI.Transaction trans = new AutodeskAPI.Transaction(doc))
			{
				AutodeskAPI.Plane geometryPlane = AutodeskAPI.Plane.CreateByThreePoints(line.GetEndPoint(0), line.GetEndPoint(1), new AutodeskAPI.XYZ(8, 9, 10));
				trans.Start("InternalHelpers - CreateModelLine");
				AutodeskAPI.SketchPlane geometrySketch = AutodeskAPI.SketchPlane.Create(doc, geometryPlane);
				doc.Create.NewModelCurve(line, geometrySketch);
				trans.Commit();
			}
		}

		public static void ShowBox(AutodeskAPI.Document doc, AutodeskAPI.BoundingBoxXYZ box, int transparency = 0)
		{
			// The box becomes a DirectShape in the Generic Models category, tagged with the active
			// add-in id. The transparency override applies only to the active view.
			AutodeskAPI.ElementId at = new AutodeskAPI.ElementId(AutodeskAPI.BuiltInCategory.OST_GenericModel);
			string guid = doc.Application.ActiveAddInId.ToString();

			AutodeskAPI.GeometryObject gObject = BoxToSolid(box);

			List<AutodeskAPI.GeometryObject> obj = new List<AutodeskAPI.GeometryObject>()
				{ gObject};

			using (AutodeskAPI.Transaction trans = new AutodeskAPI.Transaction(doc))
			{
				trans.Start("InternalHelpers - ShowBox");
				AutodeskAPI.DirectShape ds = AutodeskAPI.DirectShape.CreateElement(doc, at);
				ds.ApplicationId = guid;
				ds.SetShape(obj);
				ds.Name = "HelperBox";

				AutodeskAPI.OverrideGraphicSettings ogs = new AutodeskAPI.OverrideGraphicSettings();
				ogs.SetSurfaceTransparency(transparency);

				doc.ActiveView.SetElementOverrides(ds.Id, ogs);

				trans.Commit();

			}
		}
		/// <summary>
		/// When the picked element is a link instance, the reference's LinkedElementId is resolved
		/// inside the linked document and link is set. Otherwise link is set to null and the host
		/// element is returned.
		/// </summary>
		public static AutodeskAPI.Element GetElementFromRef(AutodeskAPI.Document doc, AutodeskAPI.Reference pickedRef, ref AutodeskAPI.RevitLinkInstance link)
		{
			link = doc.GetElement(pickedRef.ElementId) as AutodeskAPI.RevitLinkInstance;

			if (link != null)
			{
				AutodeskAPI.Document linkDoc = link.GetLinkDocument();
				AutodeskAPI.ElementId linkId = pickedRef.LinkedElementId;
				AutodeskAPI.Element element = linkDoc.GetElement(linkId);
				return element;
			}

			return doc.GetElement(pickedRef.ElementId);
		}
		public static AutodeskAPI.GeometryElement GetGeometryElement(AutodeskAPI.Element element, AutodeskAPI.RevitLinkInstance link = null)
		{
			AutodeskAPI.Options geomOptions = new AutodeskAPI.Options();
			// In both branches the view is the active view of the host document, since a link
			// instance lives in the host.
			if (link == null) { geomOptions.View = element.Document.ActiveView; }
			else { geomOptions.View = link.Document.ActiveView; }

			AutodeskAPI.GeometryElement geomElem = element.get_Geometry(geomOptions);

			if (link != null)
			{
				AutodeskAPI.Transform transform_link = link.GetTotalTransform();

				// Linked geometry is transformed into host coordinates unless the link transform is
				// the identity, so a link that is only rotated is transformed too.
				if (!transform_link.IsIdentity)
				{
					geomElem = geomElem.GetTransformed(transform_link);
				}
			}
			return geomElem;
		}

		/// <summary>
		/// PickObject throws when the user cancels the pick. GetFaceFromElement receives the link
		/// so it can handle linked elements.
		/// </summary>
		public static AutodeskAPI.Face GetFace(UIDocument uiDoc, string msg)
		{
			AutodeskAPI.Document doc = uiDoc.Document;

			FaceSelectionFilter selFilter = new FaceSelectionFilter(doc);

			AutodeskAPI.Reference pickedRef = uiDoc.Selection.PickObject(ObjectType.PointOnElement, selFilter, msg);

			AutodeskAPI.RevitLinkInstance link = null;
			AutodeskAPI.Element element = GetElementFromRef(doc, pickedRef, ref link);

			AutodeskAPI.Face face = GetFaceFromElement(element, pickedRef, link);

			return face;
		}

		public static AutodeskAPI.Curve GetCurve(UIDocument uiDoc, string msg)
		{
			AutodeskAPI.Document doc = uiDoc.Document;
			LineSelectionFilter selFilter = new LineSelectionFilter(doc);
			AutodeskAPI.Reference pickedRef = uiDoc.Selection.PickObject(ObjectType.PointOnElement, selFilter, msg);

			AutodeskAPI.RevitLinkInstance link = null;
			AutodeskAPI.Element element = GetElementFromRef(doc, pickedRef, ref link);

			AutodeskAPI.GeometryElement geomElem = GetGeometryElement(element, link);

			if (geomElem != null)
			{
				AutodeskAPI.CurveArray curves = new AutodeskAPI.CurveArray();
				List<AutodeskAPI.Solid> solids = new List<AutodeskAPI.Solid>();

				// Curves come from the geometry directly, plus every edge of every solid, so picks
				// on solid edges can also match.
				AddCurvesAndSolids(geomElem, ref curves, ref solids);

				foreach (AutodeskAPI.Solid solid in solids)
				{
					AutodeskAPI.EdgeArray edgeArr = solid.Edges;
					foreach (AutodeskAPI.Edge edg in edgeArr)
					{
						curves.Append(edg.AsCurve());
					}
				}

				foreach (AutodeskAPI.Curve crv in curves)
				{
					AutodeskAPI.IntersectionResult result = crv.Project(pickedRef.GlobalPoint);

					if (result != null)
					{
						AutodeskAPI.XYZ intersectPt = result.XYZPoint;

						double d = intersectPt.DistanceTo(pickedRef.GlobalPoint);
						// Rounding to 6 decimals means only projections closer than 5e-7 count:
						// 4e-7 rounds to 0 and matches, 6e-7 rounds to 1e-6 and does not. The
						// first matching curve is returned, or null if none matches.
						d = Math.Round(d, 6);

						if (d == 0) { return crv; }
					}
				}
			}
			return null;
		}

		public static AutodeskAPI.TextNoteType GetTextNoteTypeByName(AutodeskAPI.Document doc, string name)
		{
			// Case-sensitive exact name match; returns the first match, or null.
			AutodeskAPI.TextNoteType textNoteType = new AutodeskAPI.FilteredElementCollector(doc).OfClass(typeof(AutodeskAPI.TextNoteType)).
				FirstOrDefault<AutodeskAPI.Element>(q => q.Name.Equals(name)) as AutodeskAPI.TextNoteType;

			return textNoteType;
		}

		public static AutodeskAPI.ElementId GetLastCreatedElementId(AutodeskAPI.Document doc)
		{
			// Returns the id of the non-type element with the largest id value, or null when the
			// document has none.
			AutodeskAPI.ElementId id = new AutodeskAPI.FilteredElementCollector(doc)
				.WhereElementIsNotElementType()
				.ToElementIds()
				.OrderByDescending(x => x.GetValue())
				.FirstOrDefault();

			return id;
		}
		#endregion

		#region Dialogs 

		/// <summary>
		/// Modal dialog titled "Info" with a single OK button.
		/// </summary>
		public static void ShowInfoTD(string instruction, string content)
		{
			TaskDialog TD = new TaskDialog("Info");
			TD.MainIcon = TaskDialogIcon.TaskDialogIconInformation;
			TD.CommonButtons = TaskDialogCommonButtons.Ok;
			TD.MainInstruction = instruction;
			TD.MainContent = content;

			TD.Show();
		}

		/// <summary>
		/// The link is opened only when the user clicks the command link. UseShellExecute hands it
		/// to the system's default handler, e.g. a browser for a URL.
		/// </summary>
		public static void ShowWarningTD(string instruction, string content, string link)
		{
			TaskDialog TD = new TaskDialog(LocalisedTexts.Warning);
			TD.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
			TD.CommonButtons = TaskDialogCommonButtons.Ok;
			TD.MainInstruction = instruction;
			TD.MainContent = content;

			TD.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, LocalisedTexts.ForMoreInfo);

			TaskDialogResult taskRes = TD.Show();

			if (TaskDialogResult.CommandLink1 == taskRes)
			{
				var infoP = new ProcessStartInfo(link)
				{
					UseShellExecute = true
				};
				Process.Start(infoP);
			}
		}

		/// <summary>
		/// Identical flow to ShowWarningTD, with the error title and icon.
		/// </summary>
		public static void ShowErrorTD(string instruction, string content, string link)
		{
			TaskDialog TD = new TaskDialog(LocalisedTexts.Error);
			TD.MainIcon = TaskDialogIcon.TaskDialogIconError;
			TD.CommonButtons = TaskDialogCommonButtons.Ok;
			TD.MainInstruction = instruction;
			TD.MainContent = content;

			TD.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, LocalisedTexts.ForMoreInfo);

			TaskDialogResult taskRes = TD.Show();

			if (TaskDialogResult.CommandLink1 == taskRes)
			{
				var infoP = new ProcessStartInfo(link)
				{
					UseShellExecute = true
				};
				Process.Start(infoP);
			}
		}
		#endregion "Dialogs" 
	}


	// Another way to manipulate paramaters of an elements
	// is to add a property to element 
	// that encapsulates the needed paramater
	internal class ParaWrapper
	{
		/// <summary>
		/// Holds the wrapped element; both properties read and write its built-in parameters
		/// through GetParameter. Setters change the document, so they must run inside an open
		/// transaction.
		/// </summary>
		private AutodeskAPI.Element element;

		private AutodeskAPI.Parameter GetParameter(AutodeskAPI.BuiltInParameter bip)
		{
			return element.get_Parameter(bip);
		}

		public ParaWrapper(AutodeskAPI.Element e)
		{
			element = e;
		}

		public string StructuralUsage
		{
			get
			{
				// Throws when the element lacks this built-in parameter, since GetParameter then
				// returns null.
				return GetParameter(AutodeskAPI.BuiltInParameter.INSTANCE_STRUCT_USAGE_PARAM).AsValueString();
			}
			set
			{
				GetParameter(AutodeskAPI.BuiltInParameter.INSTANCE_STRUCT_USAGE_PARAM).Set(value);
			}
		}

		public string Structural
		{
			get
			{
				// Returns the parameter's display text; the setter passes a string to
				// Parameter.Set.
				return GetParameter(AutodeskAPI.BuiltInParameter.STRUCTURAL).AsValueString();
			}
			set
			{
				GetParameter(AutodeskAPI.BuiltInParameter.STRUCTURAL).Set(value);
			}
		}
	}

}
