/*
 * Code-behind of the dialog UserStatus.AppNeedsUpdate shows
 * with the outdated CMLApplication as its DataContext; it only loads its markup.
 */
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Interaction logic for AppIsOutdatedDialog.xaml
    /// </summary>
    public partial class AppIsOutdatedDialog : UserControl
    {
        public AppIsOutdatedDialog()
        {
            InitializeComponent();
        }
    }
}
