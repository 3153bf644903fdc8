using System.Windows.Controls;

namespace Brimeto.Ribbon.DynaOne
{
    /// <summary>
    /// Interaction logic for OptionsUserControl.xaml
    /// </summary>
    public partial class OptionsUserControl : UserControl
    {
        /// <summary>
        /// Only builds the controls defined in the XAML.
        /// </summary>
        public OptionsUserControl()
        {
            InitializeComponent();
        }
    }
}
