// Stand-in for WPF's System.Windows.Window (PresentationFramework), so library types whose
// signatures name it load in the tests on Linux. No window is shown.
namespace System.Windows
{
    public class Window
    {
    }
}
