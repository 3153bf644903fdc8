/*
 * A progress window that sets a new ProgressModel without a lease manager as its DataContext;
 * Model returns null if the DataContext is later replaced by another type.
 */
using MahApps.Metro.Controls;
using MaterialDesignThemes.Wpf;
using PropertyChanged;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Interactievensel voor ProgressDialog.xaml
    /// </summary>
    public partial class ProgressDialog : MetroWindow
    {
        public ProgressModel Model =>
            DataContext as ProgressModel;

        public ProgressDialog()
        {
            InitializeComponent();
            DataContext = new ProgressModel();
        }
    }
}
