/*
 * Builds its model from the running application, which must implement IApplicationContext, and
 * wires the model's events to copying the key and closing.
 */
using System;
using System.Windows;

namespace Evvefen.Strip.Windows {
  /// <summary>
  /// Interaction logic for ViewLicenseWindow.xaml
  /// </summary>
  public partial class ViewLicenseWindow : Window {

    ViewLicenseWindowViewModel Model;

    public ViewLicenseWindow() {
      InitializeComponent();

      Model = new ViewLicenseWindowViewModel((Evvefen.StripLib.Core.IApplicationContext)App.Current);
      DataContext = Model;
      Model.CopyKey += this.CopyLicenseKey;
      Model.Cancel += (s, e) => {
        Close();
      };
    }

    private void CopyLicenseKey(object sender, EventArgs e) {
      // Copies through the shared SecureClipboard instance rather than the WPF Clipboard.
      Core.SecureClipboard.Instance.SetValue(Model.LicenseKey);
    }
  }
}
