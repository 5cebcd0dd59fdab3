/*
 * Drives the license prompt: it exposes trial and status values for binding, polls the license
 * service on a background worker, and turns user commands into a registry write, a trial start or
 * a store launch. Check starts the worker, whose loop ends once a license is obtained,
 * cancellation is requested or the status reads Installed; completion then raises Cancelled or
 * Error. CancelCommand stops that worker through the shared _checkWorker field. Each command
 * raises an event that the hosting window listens to, so the window decides when to close.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows;

using Evvefen.StripLib.Core;
using Evvefen.StripLib.Licensing;

using Evvefen.Strip.Windows;

namespace Evvefen.Strip.Licensing {

  public class LicenseCheck : ViewModelBase {

    /// <summary>
    /// Set by Check and null until Check runs, which is why CancelCommand tests it before
    /// cancelling.
    /// </summary>
    private BackgroundWorker _checkWorker;
    private readonly ILicenseService licenseService;
    private readonly IClock clock;

    public event EventHandler LicenseInvalid;
    public event EventHandler Error;
    public event EventHandler Cancelled;
    public event EventHandler PurchaseLicenseStoreURLLaunched;
    public event EventHandler LicenseKeySaved;
    public event EventHandler TrialLicenseStarted;

    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The license service is read from the instance once, so later assignments to Instance don't
    /// change which service is queried.
    /// </summary>
    public LicenseCheck(Type componentType, App instance) : base(instance) {
      ComponentType = componentType;
      Instance = instance;
      licenseService = instance.LicenseService;
      clock = new SystemClock();
    }

    private License _license;

    /// <summary>
    /// Collapsed once a trial has begun or the state is Expired, so a trial can be started only
    /// while neither holds.
    /// </summary>
    public Visibility StartLicenseVisible { 
      get { 
        if(licenseService.TrialHasStarted() || LicenseStatus.State == LicenseState.Expired) {
          return Visibility.Collapsed;
        } else {
          return Visibility.Visible;
        }
      }
    }

    /// <summary>
    /// The inverse of StartLicenseVisible, but Hidden rather than Collapsed, so the message keeps
    /// its layout space while not shown.
    /// </summary>
    public Visibility TrialMessageVisible {
      get {
        if (licenseService.TrialHasStarted() || LicenseStatus.State == LicenseState.Expired) {
          return Visibility.Visible;
        } else {
          return Visibility.Hidden;
        }
      }
    }

    public string TrialMessage {
      get {
        return LicenseStatus.ToString();
      }
    }

    /// <summary>
    /// Not cached: each read, including those made by the two visibility properties and
    /// TrialMessage, asks the service again.
    /// </summary>
    public LicenseStatus LicenseStatus {
      get {
        return licenseService.GetStatus();
      }
    }

    public void Check(){

      _checkWorker = new BackgroundWorker(){
        WorkerSupportsCancellation = true
      };

      _checkWorker.DoWork += new DoWorkEventHandler((s, e) => {

        // Retries GetLicense until it yields a non-null license; the Installed test also lets the
        // loop end without one when the service reports that state.
        while (_license == null && !_checkWorker.CancellationPending && licenseService.GetStatus().State != LicenseState.Installed) {
          try {

            _license = licenseService.GetLicense();

          } catch (Exception ex) {
            logger.Warn(ex, "invalid license key");

            // With a LicenseInvalid subscriber, the loop retries after notifying it; with none,
            // the worker result is flagged as cancelled.
            if (LicenseInvalid != null) {
              LicenseInvalid(this, EventArgs.Empty);
            } else {
              e.Cancel = true;
            }
          }
        }

        if (_checkWorker.CancellationPending) {
          e.Cancel = true;
        }
      });

      _checkWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((s, e) => {
        if (e.Cancelled) {
          logger.Warn("license check cancelled");
          if (Cancelled != null) {
            Cancelled(this, EventArgs.Empty);
          }
        } else if (e.Error != null) {
          logger.Warn(e.Error, "an error occured processing update");
          if (Error != null) {
            // The exception itself is passed as the sender, so handlers read it from that
            // argument.
            Error(e.Error, EventArgs.Empty);
          }
        }
      });

      _checkWorker.RunWorkerAsync();
    }


    private Type _componentType;
    public virtual Type ComponentType {
      get {
        return _componentType;
      }
      set {
        _componentType = value;
        OnPropertyChanged(this, "ComponentType");
      }
    }

    private App _instance;
    public virtual App Instance {
      get {
        return _instance;
      }
      set {
        _instance = value;
        OnPropertyChanged(this, "Instance");
      }
    }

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

    private ICommand _saveCommand;
    public ICommand SaveCommand {
      get {
        if (_saveCommand == null) {
          // Enabled only when a parameter is passed and a key has been typed; the subkey is opened
          // writable, or created when absent.
          _saveCommand = new Commands.RelayCommand((o) => {

            var licenseKey = LicenseKey;

            //registerKey
            var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PKIRegistryLicenseProvider.RegistrySubKey, true) ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(PKIRegistryLicenseProvider.RegistrySubKey);
            // The value name is the component type's GUID, the same name
            // PKIRegistryLicenseProvider.GetLicense reads under the same subkey.
            key.SetValue(ComponentType.GUID.ToString(), licenseKey);

            LicenseKeySaved?.Invoke(this, EventArgs.Empty);
          }, o => o != null && !string.IsNullOrEmpty(this.LicenseKey));
        }
        return _saveCommand;
      }
    }

    private ICommand _cancelCommand;
    public ICommand CancelCommand {
      get {
        if (_cancelCommand == null) {
          // The parameter must be the Window to close, because the cast fails otherwise.
          _cancelCommand = new Commands.RelayCommand(o => {
            if(_checkWorker != null) {
              _checkWorker.CancelAsync();
            }
            ((Window)o).Close();
          }, o => o != null);
        }
        return _cancelCommand;
      }
    }

    private ICommand beginTrialCommand;

    public ICommand BeginTrialCommand {
      get {
        if(beginTrialCommand == null) {
          beginTrialCommand = new Strip.Commands.RelayCommand(x => {

            // Guarded so a repeated click doesn't restart the trial; the start time comes in UTC
            // from the system clock.
            if (!licenseService.TrialHasStarted()) {
              licenseService.BeginTrial(clock.GetCurrentUtcDateTime());
              TrialLicenseStarted?.Invoke(this, EventArgs.Empty);
            }
          });
        }
        return beginTrialCommand;
      }
    }

    private ICommand purchaseLicenseWindowCommand;
    public ICommand PurchaseLicenseWindowCommand {
      get {
        if (purchaseLicenseWindowCommand == null) {
          purchaseLicenseWindowCommand = new Strip.Commands.RelayCommand(x => {
            // UseShellExecute hands the URL to the shell, so it opens in the default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Evvefen.StripLib.Properties.Resources.CodebookStorePurchaseURL) { UseShellExecute = true });
            PurchaseLicenseStoreURLLaunched?.Invoke(this, EventArgs.Empty);
          });
        }
        return purchaseLicenseWindowCommand;
      }
    }
  }
}
