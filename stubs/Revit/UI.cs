/*
 * Stand-in for the Revit host API (RevitAPIUI): external applications, commands and events, the
 * ribbon, the UI application and documents, task dialogs and picking.
 *
 * Driving the stand-in host:
 * - UIControlledApplication records what an add-in registers: CreatedTabs, GetRibbonPanels(tab)
 *   and RibbonPanel.GetItems() (PushButton: Name, ItemText, AssemblyName, ClassName,
 *   AvailabilityClassName, ToolTip, LongDescription, GetContextualHelp()).
 * - ExternalEvent.Raise queues the event's handler; UIApplication.RunPendingExternalEvents() is the
 *   host's idling loop: it runs queued handlers, including those raised while it runs, until none
 *   is pending.
 * - UIApplication.OpenAndActivateDocument opens a file in the format of Document.cs and records it.
 * - There is no user: TaskDialog.Show returns TaskDialogResult.Close and Selection.PickObject
 *   throws Autodesk.Revit.Exceptions.OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest
    {
        Accepted,
        Pending,
        Denied,
        TimedOut
    }

    public class ExternalEvent
    {
        /// <summary>Events raised and not yet run; UIApplication.RunPendingExternalEvents runs them.</summary>
        internal static readonly Queue<ExternalEvent> Queued = new Queue<ExternalEvent>();

        private readonly IExternalEventHandler handler;
        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public bool IsPending { get; private set; }

        /// <summary>Queues the handler; an event already pending is not queued twice.</summary>
        public ExternalEventRequest Raise()
        {
            if (IsPending) return ExternalEventRequest.Pending;
            IsPending = true;
            Queued.Enqueue(this);
            return ExternalEventRequest.Accepted;
        }

        internal void Run(UIApplication app)
        {
            IsPending = false;
            handler.Execute(app);
        }
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        private static readonly FailureDefinitionId OpenWarningId = new FailureDefinitionId(Guid.Empty);

        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument
        {
            get => Application.ActiveUIDocument;
            set => Application.ActiveUIDocument = value;
        }

        /// <summary>
        /// Opens the file at modelPath (or takes the document already open from it), raises its
        /// "OpenWarnings" through Application.FailuresProcessing, records the open with its options
        /// and makes it the active document. A missing file throws
        /// Autodesk.Revit.Exceptions.FileNotFoundException; a file that is not a Revit file throws
        /// Autodesk.Revit.Exceptions.InvalidOperationException.
        /// </summary>
        public UIDocument OpenAndActivateDocument(ModelPath modelPath, OpenOptions openOptions, bool detachAndPrompt, IOpenFromCloudCallback openFromCloudCallback)
        {
            string path = modelPath.UserVisiblePath;
            Document doc = Application.Documents.FirstOrDefault(d => d.PathName == path);
            if (doc == null)
            {
                if (!File.Exists(path))
                    throw new Autodesk.Revit.Exceptions.FileNotFoundException($"'{path}' does not exist.");
                JObject header = RevitFileFormat.Read(path);

                doc = new Document(Application, path, header, openOptions);
                Application.Documents.Items.Add(doc);
                doc.Record($"Open (Audit={openOptions?.Audit}, DetachFromCentralOption={openOptions?.DetachFromCentralOption}, Worksets={openOptions?.GetOpenWorksetsConfiguration()?.Option})");

                if (header["OpenWarnings"] is JArray warnings && warnings.Count > 0)
                    Application.RaiseFailuresProcessing(new FailuresAccessor(
                        warnings.Select(w => new FailureMessageAccessor(OpenWarningId, (string)w, FailureSeverity.Warning))));
            }
            ActiveUIDocument = doc.UIDocument;
            return doc.UIDocument;
        }

        /// <summary>
        /// Stand-in only: the host's idling loop. Runs the handlers of raised external events in the
        /// order raised, including events raised meanwhile, until none is pending; returns how many ran.
        /// </summary>
        public int RunPendingExternalEvents()
        {
            int count = 0;
            while (ExternalEvent.Queued.Count > 0)
            {
                ExternalEvent.Queued.Dequeue().Run(this);
                count++;
            }
            return count;
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public global::Autodesk.Revit.UI.Selection.Selection Selection { get; } = new global::Autodesk.Revit.UI.Selection.Selection();
    }

    public class UIControlledApplication
    {
        /// <summary>Revit runs WPF, which knows pack:// URIs (as the add-ins' icons use) from its start.</summary>
        public UIControlledApplication()
        {
            if (!UriParser.IsKnownScheme("pack"))
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
        }

        private readonly List<string> tabs = new List<string>();
        private readonly Dictionary<string, List<RibbonPanel>> panels = new Dictionary<string, List<RibbonPanel>>();

        /// <summary>Stand-in only: the tabs created, in order.</summary>
        public IReadOnlyList<string> CreatedTabs => tabs;

        /// <summary>Throws Autodesk.Revit.Exceptions.ArgumentException when the tab exists already.</summary>
        public void CreateRibbonTab(string tabName)
        {
            if (tabs.Contains(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"Tab '{tabName}' already exists.");
            tabs.Add(tabName);
            panels[tabName] = new List<RibbonPanel>();
        }

        /// <summary>Throws Autodesk.Revit.Exceptions.ArgumentException when the tab does not exist or the panel exists already.</summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (GetRibbonPanels(tabName).Any(p => p.Name == panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"Panel '{panelName}' already exists in tab '{tabName}'.");
            RibbonPanel panel = new RibbonPanel(panelName);
            panels[tabName].Add(panel);
            return panel;
        }

        /// <summary>Throws Autodesk.Revit.Exceptions.ArgumentException when the tab does not exist.</summary>
        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!panels.ContainsKey(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"Tab '{tabName}' does not exist.");
            return new List<RibbonPanel>(panels[tabName]);
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; set; }

        /// <summary>Throws Autodesk.Revit.Exceptions.ArgumentException when an item of that name is in the panel already.</summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (items.Any(i => i.Name == itemData.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"Item '{itemData.Name}' already exists in panel '{Name}'.");
            RibbonItem item = new PushButton((PushButtonData)itemData);
            items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => new List<RibbonItem>(items);
    }

    public enum ContextualHelpType
    {
        None,
        Url,
        ChmFile,
        ContextId
    }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
            HelpType = helpType;
            HelpPath = helpPath;
        }
        public ContextualHelpType HelpType { get; set; }
        public string HelpPath { get; set; }
    }

    public abstract class RibbonItemData
    {
        internal ContextualHelp ContextualHelp;
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public void SetContextualHelp(ContextualHelp contextualHelp) { ContextualHelp = contextualHelp; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public abstract class RibbonItem
    {
        private ContextualHelp contextualHelp;

        internal RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ToolTip = data.ToolTip;
            LongDescription = data.LongDescription;
            contextualHelp = data.ContextualHelp;
        }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ContextualHelp GetContextualHelp() => contextualHelp;
        public void SetContextualHelp(ContextualHelp contextualHelp) { this.contextualHelp = contextualHelp; }
    }

    public abstract class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data) : base(data)
        {
            ItemText = data.Text;
            Image = data.Image;
            LargeImage = data.LargeImage;
        }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }

    public enum TaskDialogIcon
    {
        TaskDialogIconNone,
        TaskDialogIconWarning,
        TaskDialogIconError,
        TaskDialogIconInformation,
        TaskDialogIconShield
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
        Close = 32
    }

    public enum TaskDialogCommandLinkId
    {
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003,
        CommandLink4 = 1004
    }

    public enum TaskDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
        Retry = 4,
        Yes = 6,
        No = 7,
        Close = 8,
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003,
        CommandLink4 = 1004
    }

    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) { }

        /// <summary>The stand-in host has no user: the dialog is closed at once.</summary>
        public TaskDialogResult Show() => TaskDialogResult.Close;
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class DialogBoxShowingEventArgs : EventArgs
    {
        internal DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        public string DialogId { get; }
        public bool OverrideResult(int resultCode) => true;
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Nothing,
        Element,
        PointOnElement,
        Edge,
        Face,
        LinkedElement
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        /// <summary>The stand-in host has no user: every pick is cancelled.</summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
            => throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user cancelled the pick.");
    }
}
