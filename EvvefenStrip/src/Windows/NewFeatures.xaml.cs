/*
 * Shows the new-features window, and on any mouse press inside it stores false under the
 * display-tour-window registry value and closes the window.
 */
using System.Windows;
using System.Windows.Input;
using NLog;
using ModernWpf;
using Evvefen.Strip.Win32;

namespace Evvefen.Strip.Windows
{
    public partial class NewFeatures
    {
        private RegistryRepository registryRepository;

        public NewFeatures()
        {
            registryRepository = new RegistryRepository();
            InitializeComponent();
        }

        private void TheWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The value is written before Close, so it is saved even as the window goes away.
            registryRepository.SetValue("display-tour-window", false);
            Close();
        }
    }
}
