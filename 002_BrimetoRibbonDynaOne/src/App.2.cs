using System;
using System.Windows.Media.Imaging;

using NORRALINUtils;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Brimeto.Ribbon.Resources;

namespace Brimeto.Ribbon.DynaOne
{
	// The General information and capabilities (availability) of an application.
	class App : AbstractNORRALINApp
	{
		/// <summary>
		/// Title of the ribbon panel that holds the button; the tab name comes from the base class.
		/// </summary>
		public override string PanelTitle => LocalisedTexts.CreatePanelTitle;
		public override string StartupButtonName => "NORRALINDynaOne";
		public override void AddRibbonPanel(UIControlledApplication application)
		{
			// The button launches Command inside this assembly; availability is set by the
			// Availability type below, and the icons load from pack URIs in the DynaOne assembly's
			// resources.
			NORRALINRibbonButtonData buttonData = new NORRALINRibbonButtonData()
			{
				TabName = TabTitle,
				PanelTitle = PanelTitle,
				ButtonName = StartupButtonName,
				ButtonText = LocalisedTexts.BtnTitleDynaOne,
				ButtonToolTip = LocalisedTexts.BtnTooltipDynaOne,
				ButtonLongDescription = LocalisedTexts.BtnLongDescriptionDynaOne,
				AvailabilityType = typeof(Availability),
				ContextualHelp = new ContextualHelp(
					ContextualHelpType.ChmFile,
					LocalisedTexts.DynaOneDocsLink
					),

				Assembly = Assembly.GetExecutingAssembly(),
				RibbonCommandType = typeof(RibbonCommand),
				CommandType = typeof(Command),
				BigImage = new BitmapImage(new Uri("pack://application:,,,/DynaOne;component/Resources/icon32.png")),
				SmallImage = new BitmapImage(new Uri("pack://application:,,,/DynaOne;component/Resources/icon16.png"))
			};
			NORRALINRibbonButtonData.SetupRibbonPushButton(application, buttonData);
		}
	}
	/// <summary>
	/// Define when this application is available in the UI.
	/// </summary>
	public class Availability : NORRALINUtils.Availability.AlwaysAvailable { }
}
