// Stand-in for the MaterialDesignThemes package (namespace MaterialDesignThemes.Wpf), which the
// NuGet registry reachable here does not serve. Only the members that this project calls.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsDefinition("http://materialdesignextensions.net/winfx/xaml/controls", "MaterialDesignExtensions.Controls")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>Icons named by the project.</summary>
    public enum PackIconKind
    {
        Help,
        Library,
        Bug,
    }

    /// <summary>Shows an icon of the given kind; the stand-in shows its name as text.</summary>
    public class PackIcon : ContentControl
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new PropertyMetadata(PackIconKind.Help, (d, e) => ((PackIcon)d).Content = e.NewValue.ToString()));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }

    /// <summary>
    /// Hosts one dialog over its content. ShowDialog puts the dialog in DialogContent, opens the
    /// host and completes when IsOpen is set back to false.
    /// </summary>
    public class DialogHost : ContentControl
    {
        private TaskCompletionSource<object> closing;

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(DialogHost), new PropertyMetadata(false, IsOpenChanged));

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
            nameof(DialogContent), typeof(object), typeof(DialogHost));

        public object DialogContent
        {
            get => GetValue(DialogContentProperty);
            set => SetValue(DialogContentProperty, value);
        }

        private static void IsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var host = (DialogHost)d;
            if ((bool)e.NewValue) return;
            var c = host.closing;
            host.closing = null;
            host.DialogContent = null;
            c?.TrySetResult(null);
        }

        internal Task<object> Show(object content)
        {
            closing = new TaskCompletionSource<object>();
            DialogContent = content;
            IsOpen = true;
            return closing.Task;
        }
    }

    public static class DialogHostEx
    {
        public static Task<object> ShowDialog(this DialogHost dialogHost, object content) => dialogHost.Show(content);
    }
}

namespace MahApps.Metro.Controls
{
    /// <summary>Stand-in for MahApps.Metro's window: a plain WPF window with title-bar command slots.</summary>
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty RightWindowCommandsProperty = DependencyProperty.Register(
            nameof(RightWindowCommands), typeof(WindowCommands), typeof(MetroWindow));

        public WindowCommands RightWindowCommands
        {
            get => (WindowCommands)GetValue(RightWindowCommandsProperty);
            set => SetValue(RightWindowCommandsProperty, value);
        }
    }

    /// <summary>Stand-in for MahApps.Metro's title-bar command area.</summary>
    public class WindowCommands : ItemsControl
    {
    }
}

namespace MaterialDesignExtensions.Controls
{
    /// <summary>Stand-in for MaterialDesignExtensions' window: a plain WPF window.</summary>
    public class MaterialWindow : Window
    {
    }
}
