/*
 * Marker attributes for view models that raise PropertyChanged
 * by hand next to PropertyChanged.Fody weaving. They carry no data and change no behaviour.
 */
using System;

namespace Brimeto.CommonTools
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class PropChangedInvokeNoWarnAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class PropChangedInvokeEventNoWarnAttribute : Attribute
    {
    }
}
