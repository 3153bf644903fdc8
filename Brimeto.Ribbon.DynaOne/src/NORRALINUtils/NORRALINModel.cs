using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.AuthAPI;

namespace NORRALINUtils
{
    /// <summary>
    /// Base of the add-in models: change notification, the licence of the add-in, the Revit event
    /// that runs model methods in Revit's API context, and the view the model is shown in.
    /// </summary>
    public abstract class NORRALINModel : INotifyPropertyChanged
    {
        public LeaseManager AppInfo { get; set; }
        public object View { get; set; }
        public RevitEventHandler RevitEventHandler { get; private set; }

        protected NORRALINModel()
        {
            RevitEventHandler = new RevitEventHandler(this);
        }

        public abstract Result Initialise(ExternalCommandData commandData, ref string message, ElementSet elements);

        /// <summary>
        /// Closes the view once; the view's own Closed handler may call this again.
        /// </summary>
        public virtual void Finalise()
        {
            if (!(View is ICMLView view) || view.IsClosed) return;
            view.IsClosed = true;
            (View as Window)?.Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Runs queued model methods, by name, inside Revit's API context. Each method takes the
    /// UIApplication.
    /// </summary>
    public class RevitEventHandler : IExternalEventHandler
    {
        private readonly NORRALINModel model;
        private readonly Queue<string> methods = new Queue<string>();
        private readonly ExternalEvent externalEvent;

        public RevitEventHandler(NORRALINModel model)
        {
            this.model = model;
            externalEvent = ExternalEvent.Create(this);
        }

        public void EnqueueModelMethod(string methodName)
        {
            methods.Enqueue(methodName);
            externalEvent.Raise();
        }

        public void Execute(UIApplication app)
        {
            if (methods.Count == 0) return;
            string methodName = methods.Dequeue();
            model.GetType().GetMethod(methodName).Invoke(model, new object[] { app });
            if (methods.Count > 0) externalEvent.Raise();
        }

        public string GetName() => model.GetType().FullName;
    }
}
