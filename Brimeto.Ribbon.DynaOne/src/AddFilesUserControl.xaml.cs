/*
 * Code-behind for a WPF user control that fills its resources from the shared resource helper
 * before its XAML is loaded.
 */
using Brimeto.AuthAPI.View;
using System.Windows.Controls;

namespace Brimeto.Ribbon.DynaOne
{
    /// <summary>
    /// Interaction logic for AddFilesUserControl.xaml
    /// </summary>
    public partial class AddFilesUserControl : UserControl
    {
        public AddFilesUserControl()
        {
            NORRALINResources.InitialiseResources(this.Resources);
            InitializeComponent();
        }
    }
}
