/*
 * Code-behind for a user control that only loads its app listing layout from XAML.
 */
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Interactievensel voor BrimetoAppListing.xaml
    /// </summary>
    public partial class BrimetoAppListing : UserControl
    {
        public BrimetoAppListing()
        {
            InitializeComponent();
        }
    }
}
