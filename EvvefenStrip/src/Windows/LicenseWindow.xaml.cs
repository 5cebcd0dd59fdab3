/*
 * Hosts the license prompt and exits the application whenever the window closes, unless a key was
 * saved or a trial started. Exit and the store launch close the window without setting the flag,
 * so both lead to ExitApplicationCommand.
 */
using System;
using System.Windows;

using Evvefen.Strip.Licensing;

namespace Evvefen.Strip.Windows {
  public partial class LicenseWindow : System.Windows.Window {
    public LicenseCheck Model { get; set; }

    public LicenseWindow(LicenseCheck model) {
      DataContext = Model = model;

      InitializeComponent();

      Exit.Click += new RoutedEventHandler((s, a) => {
        this.Close();
      });

      model.PurchaseLicenseStoreURLLaunched += new EventHandler((s, e) => {
        this.Close();
      });

      // Captured by the handlers below; it must be set before Close so that the Closing handler
      // sees it.
      bool preventApplicaionFromExiting = false;
      model.LicenseKeySaved += new EventHandler((s, e) => {
        preventApplicaionFromExiting = true;
        this.Close();
      });

      model.TrialLicenseStarted += new EventHandler((s, e) => {
        preventApplicaionFromExiting = true;
        this.Close();
      });

      this.Closing += new System.ComponentModel.CancelEventHandler((s, e) => {
        if (!preventApplicaionFromExiting) {
          Model.ExitApplicationCommand.Execute(null);
        }
      });

      // Queues a redraw at Input priority once the window handle exists.
      SourceInitialized += (s, e) => {
        this.Dispatcher.Invoke(this.InvalidateVisual, System.Windows.Threading.DispatcherPriority.Input);
      };
    }
  }
}
