/*
 * Code-behind for the main Material Design window, which acts as the view for a Model. Once
 * loaded, it creates a lease helper from the model's AppInfo and this window. On close, it drops
 * that helper and runs the close command of its data context.
 */
using Brimeto.AuthAPI;
using Brimeto.AuthAPI.View;
using Brimeto.Ribbon.Resources;
using MaterialDesignExtensions.Controls;
using System.Diagnostics;
using System.Windows;

namespace Brimeto.Ribbon.DynaOne
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MaterialWindow, ICMLView<Model>
    {
        public MainWindow()
        {
            // Called before InitializeComponent so anything added to Resources is already there
            // when the XAML is parsed.
            NORRALINResources.InitialiseResources(this.Resources);
            InitializeComponent();
        }

        private LeaseManagerGUIHelper LeaseManagerGUIHelper;

        /// <summary>
        /// Model must be assigned before the window loads, because its AppInfo is read here and a
        /// null Model would throw.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LeaseManagerGUIHelper = new LeaseManagerGUIHelper(Model.AppInfo, this);
        }

        public bool ContinueExecution { get; set; } = false;


        private void Window_Closed(object sender, System.EventArgs e)
        {
            // DataContext must be a Model. Any other object fails the cast, and a null one fails
            // when CloseWindow is accessed.
            LeaseManagerGUIHelper = null;
            ((Model)DataContext).CloseWindow.Execute(null);
        }

        public Model Model { get; set; }
        public bool IsModal => false;
        public void ExecuteOnClick()
        {
        }
        public bool IsClosed { get; set; }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {//open browser with url
            ProcessStartInfo sInfo = new ProcessStartInfo(LocalisedTexts.DynaOneDocsLink);
            sInfo.UseShellExecute = true;
            Process.Start(sInfo);
        }
    }
}
