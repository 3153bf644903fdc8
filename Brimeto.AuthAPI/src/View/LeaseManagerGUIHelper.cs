/*
 * An add-in window creates it on Loaded with its lease manager.
 * It keeps the window title in step with the lease: the title is LeaseManager.WindowTitle (name,
 * version, TRIAL mark and client once the licence was checked) and is set again each time the
 * lease manager reports a change. It lets go of the lease manager when the window closes.
 */
using System.ComponentModel;
using System.Windows;

namespace Brimeto.AuthAPI.View
{
    public class LeaseManagerGUIHelper
    {
        public LeaseManager LeaseManager { get; private set; }
        public Window Window { get; private set; }

        public LeaseManagerGUIHelper(LeaseManager leaseManager, Window window)
        {
            LeaseManager = leaseManager;
            Window = window;
            LeaseManager.PropertyChanged += LeaseManager_PropertyChanged;
            Window.Closed += (s, e) => LeaseManager.PropertyChanged -= LeaseManager_PropertyChanged;
            UpdateTitle();
        }

        private void LeaseManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // CheckLicense may finish on another thread.
            Window.Dispatcher.BeginInvoke(new System.Action(UpdateTitle));
        }

        private void UpdateTitle()
        {
            Window.Title = LeaseManager.WindowTitle;
        }
    }
}
