/*
 * Code-behind for an error window whose button opens the localised support link in the system's
 * default handler.
 */
using Brimeto.Ribbon.Resources;
using MaterialDesignExtensions.Controls;
using System.Diagnostics;
using System.Windows;

namespace Brimeto.Ribbon.DynaOne
{
    /// <summary>
    /// Interaction logic for ErrorDialog.xaml
    /// </summary>
    public partial class ErrorDialog : Window
    {
        public ErrorDialog()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            //open browser with url
            ProcessStartInfo sInfo = new ProcessStartInfo(LocalisedTexts.BrimetoSupportLink);
            // Shell execution hands the link to the operating system instead of trying to run it
            // as a program.
            sInfo.UseShellExecute = true;
            Process.Start(sInfo);
        }
    }
}
