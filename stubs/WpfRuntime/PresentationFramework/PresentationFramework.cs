// Run-time stand-in for WPF's PresentationFramework: Mono has no WPF. It holds only the types that
// the tests reach when they run the add-in's and the library's code. There is no screen: a window
// is never shown, so it is never loaded, and ShowDialog returns at once as if it was closed.
using System;
using System.Collections.Generic;

namespace System.Windows
{
    public class ResourceDictionary : Dictionary<object, object>
    {
        public System.Collections.ObjectModel.Collection<ResourceDictionary> MergedDictionaries { get; } = new System.Collections.ObjectModel.Collection<ResourceDictionary>();
        public Uri Source { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        public object DataContext { get; set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Handlers are dropped, so Loaded never fires; WPF raises it once the element is laid out
        /// and ready.
        /// </summary>
        public event RoutedEventHandler Loaded { add { } remove { } }
    }


    public class Window : System.Windows.Controls.ContentControl
    {
        public string Title { get; set; }
        public event EventHandler Closed;
        public void Show() { }
        public bool? ShowDialog() => false;
        /// <summary>
        /// Raises Closed on each call with no Closing event first; WPF raises Closing and lets its
        /// handlers cancel.
        /// </summary>
        public void Close() => Closed?.Invoke(this, EventArgs.Empty);
    }

    public enum MessageBoxButton { OK, OKCancel, YesNoCancel = 3, YesNo = 4 }
    public enum MessageBoxImage { None = 0, Error = 16, Question = 32, Warning = 48, Information = 64 }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public static class MessageBox
    {
        /// <summary>
        /// Nothing is shown and None returns at once; WPF blocks until the user picks a button and
        /// returns that choice.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText) => MessageBoxResult.None;
        public static MessageBoxResult Show(string messageBoxText, string caption) => MessageBoxResult.None;
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon) => MessageBoxResult.None;
    }

    public class Application
    {
        public static void LoadComponent(object component, Uri resourceLocator) { }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement { }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class ItemsControl : Control { }

    public class UserControl : ContentControl { }

    public abstract class ValidationRule
    {
        public abstract ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo);
    }

    public class ValidationResult
    {
        public ValidationResult(bool isValid, object errorContent) { IsValid = isValid; ErrorContent = errorContent; }
        public static ValidationResult ValidResult { get; } = new ValidationResult(true, null);
        public bool IsValid { get; }
        public object ErrorContent { get; }
    }
}

namespace Microsoft.Win32
{
    public abstract class CommonDialog
    {
        /// <summary>There is no user to choose: the dialog is cancelled.</summary>
        public bool? ShowDialog() => false;
    }

    public abstract class FileDialog : CommonDialog
    {
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; } = "";
        public string[] FileNames => new string[0];
    }

    public sealed class OpenFileDialog : FileDialog
    {
        public bool Multiselect { get; set; }
    }
}
