/*
 * Code-behind for a notice that the application is up to date. The window is its own data context
 * and exposes a message built from a resource template, the version and the OS description, along
 * with a command that closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;

namespace Evvefen.Strip.Windows
{
    public partial class CodebookUpToDateWindow : Window
    {
        private readonly IApplicationContext applicationContext;
        private ICommand dismissCommand;

        public CodebookUpToDateWindow(IApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;
            DataContext = this;
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DismissCommand.Execute(null);
        }

        /// <summary>
        /// The version fills {0} and the OS name fills {1}. Both are read again on every access, so
        /// nothing is cached.
        /// </summary>
        public string CodebookIsUpToDateMessage => string.Format(Evvefen.StripLib.Properties.Resources.CodebookForWindowsIsUpToDateMessageTemplate, ApplicationVersion, OperatingSystemDisplayName);

        public string ApplicationVersion => applicationContext.Version();
        public string OperatingSystemDisplayName => applicationContext.OperatingSystem.GetOSInfo();

        public ICommand DismissCommand
        {
            // The command is created on first use and reused after that. Button_Click also routes
            // through it, so both paths close the window the same way.
            get { return dismissCommand ?? (dismissCommand = new RelayCommand(x =>
                    {
                        Close();
                    }));
            }
        }
    }
}
