namespace Evvefen.Strip.Startup
{
    /// <summary>
    /// A one-off task run once the main window has started.
    /// </summary>
    public interface IStartupOperation
    {
        void Run();
    }
}
