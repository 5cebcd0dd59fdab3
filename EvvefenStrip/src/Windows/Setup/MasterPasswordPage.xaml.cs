/*
 * Lets the user choose a master password during setup, stores it in the shared setup view model,
 * and then moves on to the preferences page. The page uses the host window's SetupWindowViewModel
 * as its own DataContext, so the warnings, button setup and stored password it writes are the ones
 * the host window shows. All wiring happens in the Loaded handler. Both password boxes refresh the
 * strength warning when they change and trigger Next on Return. A password already held in the
 * model is restored into both boxes, and the Skip, Previous and Next buttons are reconfigured for
 * this page.
 */
using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NLog;
using Evvefen.Strip.Core;
using Evvefen.Strip.Extensions;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model.Passwords;
using Evvefen.StripLib.Properties;

namespace Evvefen.Strip.Windows.Setup; 

/// <summary>
/// Interaction logic for MasterPasswordPage.xaml
/// </summary>
public partial class MasterPasswordPage : System.Windows.Controls.Page
{
	private static readonly Logger logger = LogManager.GetCurrentClassLogger();
  private readonly IApplicationContext applicationContext;
  private SetupWindowViewModel Model { get; }
	private PasswordStrengthCheck passwordStrengthCheck;

	public MasterPasswordPage(IApplicationContext applicationContext, IPageHostWindow<Page> pageHostWindow)
	{
    this.applicationContext = applicationContext;
    InitializeComponent();
    // The `as` cast gives null if the host's DataContext is some other type, and every handler
    // below dereferences Model. So the host must set a SetupWindowViewModel before it constructs
    // this page.
    DataContext = Model = pageHostWindow.Window.DataContext as SetupWindowViewModel;
    passwordStrengthCheck = new PasswordStrengthCheck();
		
		// Runs on each load of the page, so returning to it sets this page's own Skip, Previous
		// and Next behaviour on the shared view model again.
		Loaded += (sender, args) =>
		          {
							  MasterPassword.GotFocus += (s, e) =>
							                             {
								                             MasterPassword.ApplyPasswordBoxRevealModeFix();
							                             };

							  MasterPassword.PasswordChanged += (s, e) =>
							                                     {
							                                     Model.NextCommand.CanExecute(null);
                                                                 var masterPasswordWarning = passwordStrengthCheck.TestPasswordForWarnings(MasterPassword.Password);
                                                                 // Both boxes write to the same property, so the
                                                                 // warning shown belongs to whichever box changed
                                                                 // last.
                                                                 Model.MasterPasswordWarnings = masterPasswordWarning.WarningText;
                                                                 };
							  MasterPassword.KeyUp += (s, e) =>
							                          {
							                            // Return advances only when the Next predicate
							                            // passes, meaning both boxes are non-empty and
							                            // identical.
							                            if (e.Key == Key.Return && Model.NextCommand.CanExecute(null))
							                            {
							                              Model.NextCommand.Execute(null);
							                            }
							                          };

							  ConfirmMasterPassword.GotFocus += (s,e) =>
							                            {
								                          ConfirmMasterPassword.ApplyPasswordBoxRevealModeFix();
							                            };

							  ConfirmMasterPassword.PasswordChanged += (s, e) =>
							                                           {
							                                             Model.NextCommand.CanExecute(null);
                                                                         var confirmMasterPasswordWarning = passwordStrengthCheck.TestPasswordForWarnings(ConfirmMasterPassword.Password);
                                                                         Model.MasterPasswordWarnings = confirmMasterPasswordWarning.WarningText;
							                                           };
							  ConfirmMasterPassword.KeyUp += (s, e) =>
							                             {
							                               if (e.Key == Key.Return && Model.NextCommand.CanExecute(null))
							                               {
							                                 Model.NextCommand.Execute(null);
							                               }
							                             };

							  // Restores a password already kept in the view model, for example
							  // after coming back from the preferences page. Both boxes are
							  // filled, so Next is enabled at once.
							  if(! String.IsNullOrEmpty(Model.MasterPassword))
							  {
								  MasterPassword.Password = Model.MasterPassword;
								  ConfirmMasterPassword.Password = Model.MasterPassword;
							  }

							  MasterPassword.Focus();

							  Model.SetSkip(Visibility.Collapsed);
							  Model.SetPrevious(
							    Visibility.Visible,
							    Evvefen.StripLib.Properties.Resources.Previous,
							    () => true,
							    pageHostWindow.GoToPreviousPage
							  );
							  // The ordinal comparison is case-sensitive: "Secret" and "secret"
							  // differ, so Next stays disabled until the two entries match
							  // exactly.
							  Model.SetNext(Visibility.Visible, Evvefen.StripLib.Properties.Resources.Next,
							    () => ! string.IsNullOrEmpty(MasterPassword.Password) &&
							          ! string.IsNullOrEmpty(ConfirmMasterPassword.Password) &&
							          (string.CompareOrdinal(MasterPassword.Password, ConfirmMasterPassword.Password) == 0),
							    () =>
							    {
							      // The password is copied out of the password boxes only at this
							      // point. This model copy is what the restore step above reads on
							      // a later visit.
							      Model.MasterPassword = MasterPassword.Password;
							      pageHostWindow.NavigateToPage(Page.Preferences);
							    }
							  );
						  };
	}
}
