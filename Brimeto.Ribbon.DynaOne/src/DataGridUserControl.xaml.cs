using System.Windows.Controls;

namespace Brimeto.Ribbon.DynaOne
{
    /// <summary>
    /// Interaction logic for DataGridUserControl.xaml
    /// </summary>
    public partial class DataGridUserControl : UserControl
    {
        /// <summary>
        /// Only builds the controls defined in the XAML.
        /// </summary>
        public DataGridUserControl()
        {
            InitializeComponent();
        }
    }
}
