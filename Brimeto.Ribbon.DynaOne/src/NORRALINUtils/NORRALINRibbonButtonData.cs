using System;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace NORRALINUtils
{
    /// <summary>
    /// Everything one ribbon push button needs; SetupRibbonPushButton registers it.
    /// </summary>
    public class NORRALINRibbonButtonData
    {
        public string TabName { get; set; }
        public string PanelTitle { get; set; }
        public string ButtonName { get; set; }
        public string ButtonText { get; set; }
        public string ButtonToolTip { get; set; }
        public string ButtonLongDescription { get; set; }
        public Type AvailabilityType { get; set; }
        public ContextualHelp ContextualHelp { get; set; }
        public Assembly Assembly { get; set; }
        public Type RibbonCommandType { get; set; }
        public Type CommandType { get; set; }
        public BitmapImage BigImage { get; set; }
        public BitmapImage SmallImage { get; set; }

        /// <summary>
        /// Finds the panel on the tab, or creates it, and adds a push button that runs CommandType.
        /// The ribbon command type keeps the command type in its static Command property.
        /// </summary>
        public static PushButton SetupRibbonPushButton(UIControlledApplication application, NORRALINRibbonButtonData data)
        {
            RibbonPanel panel = application.GetRibbonPanels(data.TabName).FirstOrDefault(p => p.Name == data.PanelTitle)
                                ?? application.CreateRibbonPanel(data.TabName, data.PanelTitle);

            data.RibbonCommandType?.GetProperty("Command", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, data.CommandType);

            PushButtonData buttonData = new PushButtonData(data.ButtonName, data.ButtonText, data.Assembly.Location, data.CommandType.FullName)
            {
                AvailabilityClassName = data.AvailabilityType?.FullName,
                ToolTip = data.ButtonToolTip,
                LongDescription = data.ButtonLongDescription,
                LargeImage = data.BigImage,
                Image = data.SmallImage
            };
            if (data.ContextualHelp != null) buttonData.SetContextualHelp(data.ContextualHelp);

            return panel.AddItem(buttonData) as PushButton;
        }
    }
}

namespace NORRALINUtils.Availability
{
    /// <summary>
    /// The command can run in every Revit state, with or without an open document.
    /// </summary>
    public class AlwaysAvailable : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, Autodesk.Revit.DB.CategorySet selectedCategories)
        {
            return true;
        }
    }
}
