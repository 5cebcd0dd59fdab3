using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Threading;
using Action = System.Action;
using BackgroundWorker = System.ComponentModel.BackgroundWorker;
using MessageBox = System.Windows.MessageBox;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;
using Native = Evvefen.Strip.Win32.Native;

namespace Evvefen.Strip.Windows
{
	public class ViewModelBase : INotifyPropertyChanged, INotifyPropertyChangedProxy
	{
		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		private readonly IApplicationContext _application;

		private ICommand _closeWindowCommand;

		private ICommand _hyperlinkCommand;

		/// <summary>
		/// Static, so it is shared by every view model. It is set only when the user confirms
		/// exiting with unsaved edits.
		/// </summary>
		public static bool ExitApplicationConfirmed;

		private ICommand exitApplicationCommand;

		public event EventArgHandler<string> CodebookCloudAuthenticationFailed;

		public ViewModelBase(IApplicationContext application)
		{
			_application = application;
		}

		public virtual IApplicationContext ApplicationContext => _application;

        public virtual event PropertyChangedEventHandler PropertyChanged;

		public virtual void OnPropertyChanged(object target, string propertyName)
		{
			if (PropertyChanged != null)
			{
				// A null target raises the event on this instance. A proxy can pass another object
				// so that listeners see it as the sender.
				PropertyChanged(target ?? this, new PropertyChangedEventArgs(propertyName));
			}
		}

		public virtual ISQLCipherContext Context => _application.Connection;

		/// <summary>
		/// Obtains the database connection settings for the application.
		/// </summary>
		public ISQLCipherContext UserSettingsContext { get; set; }

		/// <summary>
		/// Searches the whole InnerException chain, so a TypeInitializationException at any depth
		/// makes the exception ignorable. A null exception gives false.
		/// </summary>
		protected virtual bool ExceptionIsIgnorable(Exception ex)
		{
			var isIgnorable = false;
			while (ex != null)
			{
				if (ex is TypeInitializationException)
				{
					isIgnorable = true;
					break;
				}
				ex = ex.InnerException;
			}
			return isIgnorable;
		}

		public event EventHandler CloseWindow;

		public virtual ICommand CloseWindowCommand
		{
			get
			{
				if (_closeWindowCommand == null)
				{
					// The parameter must be a Window, and can-execute refuses null. CloseWindow is
					// raised after the window has closed.
					_closeWindowCommand = new RelayCommand(o =>
						{
							((Window)o).Close();
							if (CloseWindow != null) CloseWindow(this, EventArgs.Empty);
						},
						o => o != null
					);
				}
				return _closeWindowCommand;
			}
		}

		public virtual ICommand HyperlinkCommand
		{
			get
			{
				if (_hyperlinkCommand == null)
				{
					_hyperlinkCommand = new RelayCommand(o =>
						{
							try
							{
								// Only Win32Exception is caught here. Any other exception from
								// starting the process propagates to the caller.
								Process.Start(new ProcessStartInfo(o.ToString()) { UseShellExecute = true });
							}
							catch (System.ComponentModel.Win32Exception)
							{
								// Do nothing.  No browser is available to launch the URL.
							}
						});
				}
				return _hyperlinkCommand;
			}
		}

		public virtual ICommand ExitApplicationCommand
		{
			get
			{
				if (exitApplicationCommand == null)
				{
					exitApplicationCommand = new RelayCommand(
						x =>
						{
							var shouldShutdown = true;

							// The prompt appears only while edits are open. With no open edits,
							// shutdown proceeds without asking and ExitApplicationConfirmed is not
							// set here.
							if (AutoLock.Instance.EditCount > 0)
                            {
                                // RunOnUiThread blocks until the dialog closes, so shouldShutdown
                                // is final before the check below. With no current Application the
                                // prompt is skipped and shutdown goes ahead.
                                RunOnUiThread(() =>
								{
									//Normally we close all Codebook windows before this point, so
									//we need to search for a good window that will be available for the
									//modal dialog.
									var currentWindow = Application.Current.MainWindow;
									if (currentWindow == null)
									{
										// Falls back to the first open Window. If none exists, the
										// owner stays null and the dialog opens unowned.
										foreach (var window in Application.Current.Windows)
										{
											currentWindow = window as Window;
											if (currentWindow != null) break;
										}
									}

									var result = new MessageBoxDialog(
										StripLib.Properties.Resources.ExitApplication,
										StripLib.Properties.Resources.ChangesNotSavedExitAnywayPrompt,
										MessageBoxIcon.Question)
									{
										Owner = currentWindow,
										WindowStartupLocation = WindowStartupLocation.CenterOwner,
										Yes = { Content = StripLib.Properties.Resources.CapitalYes },
										No = { Content = StripLib.Properties.Resources.CapitalNo },
										Details = { Visibility = Visibility.Collapsed }
									}.ShowDialog();
									// Only an explicit No (false) cancels. A dialog closed without
									// a choice (null) counts as confirming the exit.
									if (result.HasValue && !result.Value)
									{
										shouldShutdown = false;
									}
                                    else
                                    {
										ExitApplicationConfirmed = true;
									}
								});
							}

							if (shouldShutdown)
							{
								// First, hide our windows.  The editor window may need to be kept around until
								// the application final save has completed, but we don't want these windows to
								// be visible (and thus responding to the user) while the door is closing.
								RunOnUiThread(() =>
								{
									foreach (Window w in Application.Current.Windows)
									{
										// The log window is left visible during shutdown.
										if (w.GetType() == typeof(LogWindow))
											continue;

										var handle = new System.Windows.Interop.WindowInteropHelper(w).Handle;
										// A window that was never shown has no handle yet, so
										// there is nothing to hide.
										if (handle != IntPtr.Zero)
										    Native.ShowWindow(handle, Native.WindowShowStyle.Hide);
									}
									_application.SetNotificationIconToolTip(StripLib.Properties.Resources.CodebookIsShuttingDown);
								});

								// Application.Current.Shutdown is deferred until the termination
								// task finishes. The continuation runs on a pool thread, so the
								// shutdown is marshalled back to the UI thread.
								_application.ApplicationTerminating()
									.ContinueWith(t =>
									{
										_application.RunOnUiThread(() => Application.Current.Shutdown());
									});
								}
						});
				}
				return exitApplicationCommand;
			}
		}

		#region Codebook Cloud commands

		
		private string codebookCloudUsername;

		public string CodebookCloudUsername
		{
			get => codebookCloudUsername;
			set
			{
				codebookCloudUsername = value;
				OnPropertyChanged(this, "CodebookCloudUsername");
			}
		}

		private bool codebookCloudAuthenticated;

		public bool CodebookCloudAuthenticated
		{
			get => codebookCloudAuthenticated;
			set
			{
				codebookCloudAuthenticated = value;
				OnPropertyChanged(this, "CodebookCloudAuthenticated");
			}
		}

		// The view displaying the Codebook Cloud account settings should register here for when the state changes.
		public event EventHandler CodebookCloudAuthenticationChanged;

		#region Sign out command

		/// <summary>
		/// Command that signs the user out of Codebook Cloud when invoked.
		/// </summary>
		private ICommand codebookCloudSignOutCommand;

		public ICommand CodebookCloudSignOutCommand
		{
			get
			{
				return codebookCloudSignOutCommand ?? (codebookCloudSignOutCommand = new RelayCommand(x =>
				{
					// Parameters that are not an ICodebookCloudClient are ignored.
					if (x is ICodebookCloudClient codebookCloudClient)
					{
                        ApplicationContext.RegistryPreferences.DeleteCodebookCloudSyncError();
                        codebookCloudClient.SignOut(AuthenticationChangeSource.Client);
                        ((ICodebookCloud)ApplicationContext).CurrentSubscriptionStatus =
                            StripLib.Sync.CodebookCloud.Subscriptions.SubscriptionStatus.NoSubscription;
                        // Reads the state back from the client instead of assuming false. The
                        // change event is raised last, so listeners see the updated property.
                        CodebookCloudAuthenticated = codebookCloudClient.Authenticated();
						CodebookCloudAuthenticationChanged?.Invoke(this, EventArgs.Empty);
					}
				}));
			}
		}
		#endregion

		#region Sign in command

		/// <summary>
		/// Command that launches the in-app sign in window when invoked.
		/// </summary>
		private ICommand codebookCloudSignInCommand;

		public ICommand CodebookCloudSignInCommand
		{
			get
			{
				return codebookCloudSignInCommand ?? (codebookCloudSignInCommand = new RelayCommand(x =>
				{
					if (x is ICodebookCloudClient codebookCloudClient)
					{
						ApplicationContext.RunOnUiThread(() =>
						{
							new CodebookCloud.NativeLoginWindow(ApplicationContext, codebookCloudClient)
							{
								Owner = Application.Current.MainWindow,
								WindowStartupLocation = WindowStartupLocation.CenterOwner,
							}.ShowDialog();
						});
					}
				}));
			}
		}
		#endregion

		#region Refresh command

		
		private ICommand codebookCloudAuthenticateCommand;

		/// <summary>
		/// Attempts to authenticate the user with Codebook cloud.
		/// </summary>
		public ICommand CodebookCloudRefreshAuthenticationCommand
		{
			get
			{
				if (codebookCloudAuthenticateCommand == null)
				{
					codebookCloudAuthenticateCommand = new RelayCommand(x =>
					{
						var codebookCloudClient = x as ICodebookCloudClient;
						if (codebookCloudClient != null)
						{
							var result = codebookCloudClient.RefreshAuthentication();
							// The flag is set before the username is requested. Both outcomes end
							// by raising CodebookCloudAuthenticationChanged.
							CodebookCloudAuthenticated = result.Status == AuthenticationStatus.Authenticated;
							if (result.Status == AuthenticationStatus.Authenticated)
							{
								RequestCodebookCloudUsername(codebookCloudClient);
							}
							else
							{
								if (CodebookCloudAuthenticationFailed != null)
								{
									CodebookCloudAuthenticationFailed(this, result.Error.Message);
								}
							}

							CodebookCloudAuthenticationChanged?.Invoke(this, EventArgs.Empty);
						}
					});
				}

				return codebookCloudAuthenticateCommand;
			}
		}

		/// <summary>
		/// The username is reset to empty when not authenticated or when the lookup fails. Failures
		/// are logged at Info.
		/// </summary>
		protected void RequestCodebookCloudUsername(ICodebookCloudClient codebookCloudClient)
		{
			if (codebookCloudClient.Authenticated())
			{
				var response = codebookCloudClient.GetUser();
				if (response.Status == ResponseStatus.Success)
				{
					CodebookCloudUsername = response.Value.Name;
				}
				else
				{
					logger.Info("Failed to retrieve Codebook Cloud username:" + response.Error.Message);
					CodebookCloudUsername = String.Empty;
				}
			}
			else
			{
				CodebookCloudUsername = String.Empty;
			}
		}
		#endregion

		#endregion

		#region Utility methods

		/// <summary>
		/// Runs the specified task on the UI thread.  The call blocks until the UI thread has executed
		/// the task, so it can be safely called from a background thread.  Nothing is run when no
		/// application is present.
		/// </summary>
		/// <param name="action">action to run on the UI thread</param>
		public void RunOnUiThread(Action action)
		{
			if (Application.Current != null)
			{
				// When called on the UI thread, Invoke runs the action inline.
				Application.Current.Dispatcher.Invoke(action);
			}
		}

		/// <summary>
		/// Starts the specified background task as a BackgroundWorker.  This method is provided as a convenience
		/// to protect against UI locks during long-running tasks.  After the backgroundOperation completes,
		/// uiThreadOperation is called BACK ON THE UI THREAD.  Do not manipulate the UI from backgroundOperation.  
		/// The result from backgroundOperation can be obtained from the RunWorkerCompletedEventArgs passed as
		/// a parameter to uiThreadOperation.
		/// </summary>
		/// <param name="backgroundOperation">task to run in the background</param>
		/// <param name="uiThreadOperation">result handler you will use to process the results of backgroundOperation 
		///     on the UI thread</param>
		public BackgroundWorker RunOnBackgroundThread(DoWorkEventHandler backgroundOperation,
													  RunWorkerCompletedEventHandler uiThreadOperation)
		{
			var backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += backgroundOperation;
			// Completion is forced onto the UI thread through the dispatcher. A null
			// uiThreadOperation is allowed.
			backgroundWorker.RunWorkerCompleted += (sender, args) => RunOnUiThread(() =>
			{
				if (uiThreadOperation != null)
				{
					uiThreadOperation(sender, args);
				}
			});
			// Cancellation only sets CancellationPending, and backgroundOperation must poll it to
			// stop early.
			backgroundWorker.WorkerSupportsCancellation = true;
			backgroundWorker.RunWorkerAsync();
			return backgroundWorker;
		}

		/// <summary>
		/// Starts the specified background task as a BackgroundWorker.  This method is provided as a convenience
		/// to protect the UI from long-running tasks.  Use this overload only for background tasks that
		/// do not directly affect the UI.  View models with specialized logic to respond to background task 
		/// completeness should use the overload:
		/// `public BackgroundWorker RunOnBackgroundThread(DoWorkEventHandler backgroundOperation,
		///                                               RunWorkerCompletedEventHandler uiThreadOperation)`
		/// </summary>
		/// <param name="backgroundOperation">task to run in the background</param>
		public BackgroundWorker RunOnBackgroundThread(DoWorkEventHandler backgroundOperation)
		{
			var backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += backgroundOperation;
			backgroundWorker.WorkerSupportsCancellation = true;
			backgroundWorker.RunWorkerAsync();
			return backgroundWorker;
		}

		#endregion
	}
}
