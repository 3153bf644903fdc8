using System.Windows.Controls;

namespace Brimeto.Ribbon.DynaOne
{
    /// <summary>
    /// Interaction logic for BrowseUserControl.xaml
    /// </summary>
    public partial class BrowseUserControl : UserControl
    {
        /// <summary>
        /// Only builds the controls defined in the XAML.
        /// </summary>
        public BrowseUserControl()
        {
            InitializeComponent();
        }
    }
}
