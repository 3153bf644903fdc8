/*
 * Code-behind for a MahApps title-bar command area that only loads its content from XAML.
 */
using MahApps.Metro.Controls;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Interactievensel voor LicenseWindowDecorator.xaml
    /// </summary>
    public partial class LicenseWindowDecorator : WindowCommands
    {
        public LicenseWindowDecorator()
        {
            InitializeComponent();
        }
    }
}
