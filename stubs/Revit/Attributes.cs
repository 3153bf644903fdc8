// Stand-in for the Revit host API (RevitAPI): the command attributes and the host's exceptions.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Automatic,
        Manual,
        ReadOnly
    }

    public enum RegenerationOption
    {
        Manual
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class FileNotFoundException : ApplicationException
    {
        public FileNotFoundException(string message) : base(message) { }
    }

    /// <summary>Thrown when the user cancels a pick; the stand-in host has no user, so every pick is cancelled.</summary>
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
