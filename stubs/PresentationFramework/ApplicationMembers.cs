// Stand-ins for WPF's System.Windows.ResourceDictionary and System.Windows.WindowCollection
// (PresentationFramework), named by IApplicationContext's Application members, so the library's
// context interface loads in the tests on Linux. They hold nothing.
namespace System.Windows
{
    public class ResourceDictionary
    {
    }

    public class WindowCollection
    {
    }
}
