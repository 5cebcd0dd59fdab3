/*
 * Backs the license-viewing window: the current key is fetched from the license service once at
 * construction, and the copy and cancel commands only raise events that the window handles.
 */
using System;
using System.Windows;
using System.Windows.Input;

using Evvefen.Strip.Commands;

using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows {
  public class ViewLicenseWindowViewModel : ViewModelBase {


    public event EventHandler CopyKey;
    public event EventHandler Cancel;

    private string _licenseKey;
    public string LicenseKey {
      get {
        return _licenseKey;
      }
      set {
        _licenseKey = value;
        OnPropertyChanged(this, "LicenseKey");
      }
    }

    public ViewLicenseWindowViewModel(IApplicationContext application) : base(application) {
      // Read once, so a key saved afterwards isn't shown until a new model is built.
      LicenseKey = application.LicenseService.GetLicense().LicenseKey;
    }

    private ICommand _copyKeyToClipboardCommand;

    public ICommand CopyKeyToClipboardCommand {
      get {
        if (_copyKeyToClipboardCommand == null) {
          _copyKeyToClipboardCommand = new RelayCommand(x => {
            if (_copyKeyToClipboardCommand != null) {
              CopyKey(this, EventArgs.Empty);
            }
          });
        }
        return _copyKeyToClipboardCommand;
      }
    }

    private ICommand _cancelCommand;

    public ICommand CancelCommand {
      get {
        if (_cancelCommand == null) {
          _cancelCommand = new RelayCommand(x => {
            // Closing is left to the window's Cancel handler.
            Cancel?.Invoke(this, EventArgs.Empty);
          });
        }
        return _cancelCommand;
      }
    }
  }
}
