/*
 * Creates the main window from the registered display configuration. If Build runs with none
 * registered, or with null registered, it falls back to a default DisplayConfiguration, stores it
 * and reuses it on later builds.
 */
using Evvefen.StripLib.Startup;
using Evvefen.StripLib.Windows;

namespace Evvefen.Strip.Windows
{
    public class MainWindowBuilder : IWindowBuilder<DisplayConfiguration>
    {
        private DisplayConfiguration configuration;

        public void RegisterConfiguration(DisplayConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public System.Windows.Window Build()
        {
            if (configuration == null)
            {
                configuration = new DisplayConfiguration();
            }
            return new MainWindow(configuration);
        }
    }
}
