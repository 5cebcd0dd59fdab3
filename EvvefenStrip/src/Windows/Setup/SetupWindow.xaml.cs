/*
 * Hosts the setup wizard: a window whose navigation frame shows one of a fixed set of page
 * instances, all built once in the constructor and sharing one SetupWindowViewModel. The
 * DisplayFlow passed in picks the first page when the window loads. Pages then move the wizard
 * through IPageHostWindow by calling NavigateToPage with a Page value or GoToPreviousPage. Before
 * each navigation the button focus flags and combo box visibility are reset. After each page load
 * completes, the view model title is taken from the page shown. NavigationLeaving tells listeners
 * which page is about to be replaced.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Castle.Windsor;
using Microsoft.Win32;
using Evvefen.Strip.Core;
using Evvefen.Strip.Extensions;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows.Setup;

/// <summary>
/// Interaction logic for SetupWindow.xaml
/// </summary>
public partial class SetupWindow : Window, IPageHostWindow<Page>
{

  /// <summary>
  /// Raised from the frame's Navigating event with the page currently shown, before it is replaced.
  /// It is hooked up only after the first navigation.
  /// </summary>
  public event EventHandler<System.Windows.Controls.Page> NavigationLeaving;
	private SetupWindowViewModel Model { get; set; }
	private readonly DisplayFlow flow;
	private readonly NavigationService navigator;
	private readonly WelcomePage welcome;
	private readonly MasterPasswordPage masterPassword;
	private readonly CreateCodebookCloudAccountPage createCodebookCloudAccount;
	private readonly SelectSubscription selectSubscription;
  private readonly ScanSyncKeyPage scanSyncKey;
  private readonly PreferencesPage preferences;
  private readonly CodebookCloudActivatedPage codebookCloudActivated;
  private readonly CodebookCloudLogin codebookCloudLogin;
  /// <summary>
  /// Read only by the NewInstall flow, inside the Loaded handler, so it must be set after
  /// construction and before the window loads. If it is unset, GetValueOrDefault yields the enum's
  /// default value.
  /// </summary>
  public Page? CustomDefaultPage { get; set; }
  /// <summary>
  /// Guards the one-time subscription to the frame's Navigating and LoadCompleted events in the
  /// private NavigateToPage.
  /// </summary>
  private bool navigationHandlersAttached;

  public SetupWindow(IApplicationContext applicationContext, DisplayFlow flow)
	{
		this.flow = flow;
    InitializeComponent();
    // The model becomes the DataContext before the pages are built, because MasterPasswordPage
    // reads it from this window's DataContext in its constructor.
    DataContext = Model = new SetupWindowViewModel(applicationContext, flow);
		welcome = new WelcomePage(applicationContext, this);
		masterPassword = new MasterPasswordPage(applicationContext, this);
		createCodebookCloudAccount = new CreateCodebookCloudAccountPage(applicationContext, this, this.flow);
		selectSubscription = new SelectSubscription(applicationContext, this, this.flow);
    scanSyncKey = new ScanSyncKeyPage(applicationContext, this);
    preferences = new PreferencesPage(applicationContext, this);
    codebookCloudActivated = new CodebookCloudActivatedPage(applicationContext, this, this.flow);
    codebookCloudLogin = new CodebookCloudLogin(applicationContext, this);

    // A window without an owner is centred relative to whichever window was in the foreground,
    // found through its native handle.
    SourceInitialized += (s, e) =>
		                     {
		                       if (Owner != null)
		                       {
			                       return;
		                       }

		                       var hwnd = Native.GetForegroundWindow();
		                       ((App)System.Windows.Application.Current).CenterWindowOnScreenWithWindow(hwnd, this);
		                     };

		navigator = NavigationView.NavigationService;

    // Display page based on flow
		Loaded += (s, e) =>
		          {
                
                switch (flow)
                {
                  case DisplayFlow.NewInstall:
                    var defaultPage = CustomDefaultPage.GetValueOrDefault();
                    NavigateToPage(defaultPage);
                break;
                  case DisplayFlow.NewInstallWithInvitationCode:
                  case DisplayFlow.CreateAccount:
                    NavigateToPage(Page.SignUpForCodebookCloud);
                  break;
                  case DisplayFlow.SelectSubscription:
                    NavigateToPage(Page.CodebookCloudActivated);
                    break;
                  case DisplayFlow.SelectSubscriptionDirect:
                    NavigateToPage(Page.SelectSubscription);
                    break;
                  default:
                    // Any other flow value throws ArgumentOutOfRangeException when the window
                    // loads.
                    throw new ArgumentOutOfRangeException();
                }
              };
	}

  /// <summary>
  /// Maps a Page value to one of the instances built in the constructor. Each case reuses the same
  /// instance, so a page keeps its control state between visits.
  /// </summary>
  public void NavigateToPage(Page page) 
  {
    switch (page)
    {
      case Page.Welcome:
        NavigateToPage(welcome);
        break;
			case Page.SetupMasterPassword:
        NavigateToPage(masterPassword);
			break;
      case Page.SignUpForCodebookCloud:
				NavigateToPage(createCodebookCloudAccount);
			break;
      case Page.SelectSubscription:
				NavigateToPage(selectSubscription);
			break;
      case Page.ScanSyncKey:
				NavigateToPage(scanSyncKey);
      break;
      case Page.Preferences:
				NavigateToPage(preferences);
      break;
      case Page.CodebookCloudActivated:
				NavigateToPage(codebookCloudActivated);
        break;
        case Page.CodebookCloudLogin:
          NavigateToPage(codebookCloudLogin);
          break;
        // The finishing steps have no pages of their own here: a cloud sign-in from a scanned key
        // shows the activation page, a known master password goes on to the preferences (Finish),
        // and otherwise the master password is set first. A generated key's backup is offered
        // after setup (PostNewInstallBackupSyncKeyPrompt).
        case Page.ApplicationReady:
          NavigateToPage(codebookCloudActivated);
          break;
        case Page.Success:
        case Page.Confirm:
          NavigateToPage(preferences);
          break;
        case Page.Backup:
        case Page.RemoteSync:
          NavigateToPage(masterPassword);
          break;
        default:
          // An unmapped value shows an error box and leaves the current page where it is.
          MessageBox.Show($"{page} is not registered for navigation.", "Navigation Error", MessageBoxButton.OK, MessageBoxImage.Error);
        break;
    }
  }

	public void GoToPreviousPage()
	{
		// Does nothing when there is no back history, such as on the first page shown; the
		// controls are not reset in that case.
		if (navigator.CanGoBack)
		{
			SetControlDefaults();
			navigator.GoBack();
		}
	}

	public bool CanGoToPreviousPage()
	{
		// Returns false when the navigator is null or has no back entry.
		return navigator?.CanGoBack == true && navigator.CanGoBack;
	}

	public Window Window => this;

	/// <summary>
	/// Accepts any object. A null page is ignored and the controls are not reset.
	/// </summary>
	private void NavigateToPage(object page)
	{
		if (page == null)
		{
			return;
		}
		SetControlDefaults();
		navigator.Navigate(page);
    // The frame handlers are attached after the first Navigate call rather than in the
    // constructor. Later calls return here, so each event gets exactly one handler.
    if (navigationHandlersAttached)
    {
      return;
    }
    navigationHandlersAttached = true;
    navigator.Navigating += (s, e) =>
    {
			// Content at this point is still the outgoing page, because Navigating fires before
			// the new content replaces it.
			var page = NavigationView.Content as System.Windows.Controls.Page;
			
			if (page != null)
			{
        NavigationLeaving?.Invoke(this, page);
			}
		};
    navigator.LoadCompleted += (s, e) =>
		{
		  var page = NavigationView.Content as System.Windows.Controls.Page;

		  if (page != null)
		  {
		    // Copies the loaded page's Title into the view model, so the window's title follows
		    // the page once its load has completed.
		    Model.Title = page.Title;
		  }
		};
	}

  /// <summary>
  /// Clears focus from all three navigation buttons and hides the combo box, so none of these
  /// settings carries over from the previous page.
  /// </summary>
  private void SetControlDefaults()
	{
	  Model.SkipButtonFocus = false;
	  Model.PreviousButtonFocus = false;
	  Model.NextButtonFocus = false;
	  Model.ComboBoxVisibility = Visibility.Collapsed;
	}
}
