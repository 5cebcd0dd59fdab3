// Stand-in for WPF's System.Windows.Media.ImageSource (PresentationCore), so library types whose
// signatures name it load in the tests on Linux. Nothing here draws.
namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}
