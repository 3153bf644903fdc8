/*
 * Code-behind for a user control that only loads its app card layout from XAML.
 */
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Interactievensel voor BrimetoAppCard.xaml
    /// </summary>
    public partial class BrimetoAppCard : UserControl
    {
        public BrimetoAppCard()
        {
            InitializeComponent();
        }
    }
}
