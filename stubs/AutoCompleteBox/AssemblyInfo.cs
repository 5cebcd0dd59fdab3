// Stands in for the assembly attributes of System.Windows.Controls.Input.Toolkit (WPF Toolkit):
// the AutoCompleteBox default template lives in Themes/Generic.xaml.
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
