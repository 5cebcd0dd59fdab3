// Stand-in for WPF's System.Windows.Threading.DispatcherPriority (WindowsBase), for the tests on Linux.
namespace System.Windows.Threading
{
    public enum DispatcherPriority
    {
        Invalid = -1, Inactive, SystemIdle, ApplicationIdle, ContextIdle, Background, Input, Loaded, Render, DataBind, Normal, Send
    }
}
