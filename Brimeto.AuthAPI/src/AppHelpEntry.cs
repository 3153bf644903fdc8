/*
 * Holds the title, tooltip, icon and callback of one help entry for WPF binding. Each setter
 * raises PropertyChanged only when the stored value changes.
 */
using System;
using System.ComponentModel;
using MaterialDesignThemes.Wpf;

namespace Brimeto.AuthAPI;

public class AppHelpEntry : System.ComponentModel.INotifyPropertyChanged
{
    private string title;

    public string Title
    {
        get => this.title;
        set
        {
            // Ordinal comparison means a change of case still notifies, while an equal value,
            // including null to null, raises nothing.
            if (string.Equals(this.title, value, StringComparison.Ordinal))
                return;
            this.title = value;
            this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Title)));
        }
    }

    private string toolTip;

    public string ToolTip
    {
        get => this.toolTip;
        set
        {
            if (string.Equals(this.toolTip, value, StringComparison.Ordinal))
                return;
            this.toolTip = value;
            this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(ToolTip)));
        }
    }

    private System.Action action;

    public System.Action Action
    {
        get => this.action;
        set
        {
            // Delegates compare equal when they wrap the same method and target, so assigning an
            // equivalent delegate raises nothing.
            if (object.Equals(this.action, value))
                return;
            this.action = value;
            this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Action)));
        }
    }

    private MaterialDesignThemes.Wpf.PackIconKind icon = MaterialDesignThemes.Wpf.PackIconKind.Help;

    public MaterialDesignThemes.Wpf.PackIconKind Icon
    {
        get => this.icon;
        set
        {
            if (this.icon == value)
                return;
            this.icon = value;
            this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Icon)));
        }
    }

    /// <summary>
    /// The field: target puts the attribute on the event's backing field, so subscribers are not
    /// serialized with the entry.
    /// </summary>
    [field: System.NonSerialized]
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
    {
        // Copying to a local first means a handler removed after the null check cannot lead to a
        // null invocation.
        PropertyChangedEventHandler propertyChangedEventHandler = this.PropertyChanged;
        if (propertyChangedEventHandler == null)
            return;
        propertyChangedEventHandler(this, eventArgs);
    }
}
