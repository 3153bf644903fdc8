using Autodesk.Revit.UI;

namespace NORRALINUtils
{
    /// <summary>
    /// Revit application entry shared by the add-ins: creates the ribbon tab, then lets the add-in
    /// add its panel.
    /// </summary>
    public abstract class AbstractNORRALINApp : IExternalApplication
    {
        public virtual string TabTitle => "Brimeto";
        public abstract string PanelTitle { get; }
        public abstract string StartupButtonName { get; }

        public abstract void AddRibbonPanel(UIControlledApplication application);

        public Result OnStartup(UIControlledApplication application)
        {
            // Several add-ins share the tab, so it may already exist.
            try { application.CreateRibbonTab(TabTitle); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }

            AddRibbonPanel(application);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
