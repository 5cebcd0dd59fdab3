/*
 * Shows a password through RevealPasswordWindowViewModel, with closing flowing one way. The image
 * click runs the model's CloseCommand, which raises the model's Close event, and this window
 * handles that event by closing itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows
{
    public partial class RevealPasswordWindow : Window
    {
        private readonly RevealPasswordWindowViewModel _model;

        public RevealPasswordWindow(IApplicationContext context, string password)
        {
            InitializeComponent();
            DataContext = _model = new RevealPasswordWindowViewModel(context, password);
            _model.Close += (s, a) => Close();
        }

        private void Close_Click(object sender, MouseButtonEventArgs e)
        {
            _model.CloseCommand.Execute(null);
        }
    }
}
