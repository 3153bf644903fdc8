namespace Brimeto.AuthAPI
{
    /// <summary>
    /// A window that shows a model and reports when it was closed.
    /// </summary>
    public interface ICMLView
    {
        bool IsClosed { get; set; }
    }

    public interface ICMLView<T> : ICMLView
    {
        T Model { get; set; }
        bool IsModal { get; }
        void ExecuteOnClick();
    }
}
