/*
 * Builds report windows around a ReporterModel for error or feedback reports and wires the window
 * and model together. The window's Closed event calls the model's DialogClosing, and the model's
 * FlowEnding closes the window. The Get methods return a window that is not yet shown; the Report
 * methods show it modally and return its model once it closes.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MaterialDesignThemes.Wpf;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Interactievensel voor ReporterDialog.xaml
    /// </summary>
    public partial class ReporterDialog : MetroWindow
    {
        const string feedbackDefaultTitle = "Feedback Report";
        const string exceptionDefaultTitle = "Error Report";


        public ReporterModel Model =>
            DataContext as ReporterModel;

        public ReporterDialog()
        {
            InitializeComponent();
        }

        static ReporterDialog GetReporterDialog(Exception ex, AssemblyName assemblyName, string customApp, string defaultTitle)
        {
            var model = new ReporterModel() { Exception = ex };
            var dialog = new ReporterDialog() { DataContext = model };
            dialog.Closed += model.DialogClosing;
            model.FlowEnding += dialog.FlowEnding;

            model.WindowTitle = defaultTitle;
            if (!string.IsNullOrWhiteSpace(customApp))
            {
                model.WindowTitle = defaultTitle + ": " + customApp;
            }
            else if (assemblyName != null)
            {
                var appname = assemblyName.Name;
                var appver = assemblyName.Version;
                model.WindowTitle = string.Format("{0}: {1} v{2}.{3}.{4}",
                    defaultTitle, appname, appver.Major, appver.Minor, appver.Build);
            }

            return dialog;
        }

        public static ReporterDialog GetExceptionReporter(Exception ex, string customApp = null)
        {
            // Each public entry reads the calling assembly itself, because inside
            // GetReporterDialog the caller would be this assembly and the title would name the
            // toolkit.
            var assembly = Assembly.GetCallingAssembly()?.GetName();

            return GetReporterDialog(ex, assembly, customApp, exceptionDefaultTitle);
        }

        public static ReporterModel ReportException(Exception ex, string customApp = null)
        {
            var assembly = Assembly.GetCallingAssembly()?.GetName();

            var dialog = GetReporterDialog(ex, assembly, customApp, exceptionDefaultTitle);
            // Blocks until the window closes, so the returned model already holds its final
            // Status.
            dialog.ShowDialog();
            return dialog.Model;
        }

        public static ReporterDialog GetFeedbackReporter(string customApp = null)
        {
            var assembly = Assembly.GetCallingAssembly()?.GetName();
            
            return GetReporterDialog(null, assembly, customApp, feedbackDefaultTitle);
        }

        public static ReporterModel ReportFeedback(string customApp = null)
        {
            var assembly = Assembly.GetCallingAssembly()?.GetName();
            
            var dialog = GetReporterDialog(null, assembly, customApp, feedbackDefaultTitle);
            dialog.ShowDialog();
            return dialog.Model;
        }

        /// <summary>
        /// Raised by the model after a send. Closing here fires Closed, and DialogClosing then sees
        /// the thank-you state.
        /// </summary>
        void FlowEnding(object sender, EventArgs e)
        {
            Close();
        }
    }
}
