/*
 * Holds the bindable state of a progress window: a title, an optional lease manager and two task
 * rows, a main one and a sub one, each with text, a numeric range, an indeterminate flag and a
 * visibility flag. Each setter compares with the stored value first and raises PropertyChanged
 * only on a real change. Backing fields carry DoNotNotify, so PropertyChanged.Fody leaves
 * notification to these hand-written setters. The task rows are created once with the model and
 * cannot be replaced from outside, so callers report progress by setting properties on MainProcess
 * and Subprocess.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Brimeto.CommonTools;
using PropertyChanged;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// One task row. Its defaults give a visible, indeterminate bar over the range 0 to 100 with no
    /// text until the caller sets Description and Detail.
    /// </summary>
    [AddINotifyPropertyChangedInterface, PropChangedInvokeNoWarn]
    public class ProgressProcessModel : INotifyPropertyChanged
    {
        public string Description
        {
            get => _description;
            set
            {
                // Ordinal comparison, so a value that differs only in case still counts as a
                // change and notifies.
                if (string.Equals(_description, value, StringComparison.Ordinal)) return;
                _description = value;
                OnPropertyChanged(new(nameof(Description)));
            }
        }
        [DoNotNotify]
        private string _description = null;

        public string Detail
        {
            get => _detail;
            set
            {
                if (string.Equals(_detail, value, StringComparison.Ordinal)) return;
                _detail = value;
                OnPropertyChanged(new(nameof(Detail)));
            }
        }
        [DoNotNotify]
        private string _detail = null;

        public long Value
        {
            get => _value;
            set
            {
                // Setting the same number again, for example Value = 40 twice, raises only one
                // notification.
                if (_value == value) return;
                _value = value;
                OnPropertyChanged(new(nameof(Value)));
            }
        }
        [DoNotNotify]
        private long _value = 0;

        public long Minimum
        {
            get => _minimum;
            set
            {
                if (_minimum == value) return;
                _minimum = value;
                OnPropertyChanged(new(nameof(Minimum)));
            }
        }
        [DoNotNotify]
        private long _minimum = 0;

        public long Maximum
        {
            get => _maximum;
            set
            {
                if (_maximum == value) return;
                _maximum = value;
                OnPropertyChanged(new(nameof(Maximum)));
            }
        }
        [DoNotNotify]
        private long _maximum = 100;

        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            set
            {
                if (_isIndeterminate == value) return;
                _isIndeterminate = value;
                OnPropertyChanged(new(nameof(IsIndeterminate)));
            }
        }
        [DoNotNotify]
        private bool _isIndeterminate = true;

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value) return;
                _isVisible = value;
                OnPropertyChanged(new(nameof(IsVisible)));
            }
        }
        [DoNotNotify]
        private bool _isVisible = true;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shared raise point for every setter; it does nothing while no handler is attached.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }

    [AddINotifyPropertyChangedInterface, PropChangedInvokeNoWarn]
    public class ProgressModel : INotifyPropertyChanged
    {
        public string WindowTitle
        {
            get => _windowTitle;
            set
            {
                if (string.Equals(_windowTitle, value, StringComparison.Ordinal)) return;
                _windowTitle = value;
                OnPropertyChanged(new(nameof(WindowTitle)));
            }
        }
        [DoNotNotify]
        private string _windowTitle = null;

        public ProgressProcessModel MainProcess
        {
            get => _mainProcess;
            private set
            {
                // ProgressProcessModel does not override Equals, so this compares references and
                // only a different instance notifies.
                if (Equals(_mainProcess, value)) return;
                _mainProcess = value;
                OnPropertyChanged(new(nameof(MainProcess)));
            }
        }
        [DoNotNotify]
        private ProgressProcessModel _mainProcess = new();

        public ProgressProcessModel Subprocess
        {
            get => _subprocess;
            private set
            {
                if (Equals(_subprocess, value)) return;
                _subprocess = value;
                OnPropertyChanged(new(nameof(Subprocess)));
            }
        }
        /// <summary>
        /// The sub task row starts hidden, so only the main task shows until the caller sets
        /// Subprocess.IsVisible to true.
        /// </summary>
        [DoNotNotify]
        private ProgressProcessModel _subprocess = new() { IsVisible = false };

        public LeaseManager AppLeaseManager
        {
            get => _appLeaseManager;
            private set
            {
                if (Equals(_appLeaseManager, value)) return;
                _appLeaseManager = value;
                OnPropertyChanged(new(nameof(AppLeaseManager)));
            }
        }
        [DoNotNotify]
        private LeaseManager _appLeaseManager = null;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler FlowEnding;

        public ProgressModel() : this(null) { }
        /// <summary>
        /// The lease manager may be null, and the parameterless constructor passes null. Both
        /// values go through the setters, but no handler can be attached yet, so these
        /// notifications reach no one.
        /// </summary>
        public ProgressModel(LeaseManager leaseManager)
        {
            WindowTitle = Texts.LongProcess;
            AppLeaseManager = leaseManager;
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
