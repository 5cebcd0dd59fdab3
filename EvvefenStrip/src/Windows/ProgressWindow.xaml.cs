using System;
using System.Windows;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Shows the progress text of a running sync. Cancel only raises the Cancel event; the owner
    /// stops the work and closes the window.
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public event EventHandler Cancel;

        public ProgressWindow()
        {
            InitializeComponent();
        }

        public string ProgressText
        {
            set => _progressText.Text = value;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Cancel?.Invoke(this, EventArgs.Empty);
        }
    }
}
