// Run-time stand-in for WPF's PresentationCore: Mono has no WPF. It holds only the types that the
// tests reach when they run the add-in's and the library's code; there is no screen, so nothing
// is drawn and images are not decoded.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace System.Windows.Media
{
    public abstract class ImageSource : DependencyObject { }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource { }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
    }
}

namespace System.Windows.Input
{
    public class InputLanguageManager
    {
        public static InputLanguageManager Current { get; } = new InputLanguageManager();
        public CultureInfo CurrentInputLanguage { get; set; } = CultureInfo.CurrentUICulture;
    }
}

namespace System.Windows
{
    public static class DataFormats
    {
        public static readonly string FileDrop = "FileDrop";
        public static readonly string Text = "Text";
    }

    public interface IDataObject
    {
        object GetData(string format);
        bool GetDataPresent(string format);
    }

    public class DataObject : IDataObject
    {
        private readonly Dictionary<string, object> data = new Dictionary<string, object>();
        public DataObject(string format, object data) { this.data[format] = data; }
        public object GetData(string format) => data.TryGetValue(format, out object d) ? d : null;
        public bool GetDataPresent(string format) => data.ContainsKey(format);
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public class RoutedEventArgs : EventArgs { }

    public class UIElement : DependencyObject
    {
        public bool IsEnabled { get; set; } = true;
    }
}
