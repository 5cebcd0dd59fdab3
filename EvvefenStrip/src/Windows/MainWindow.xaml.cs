/*
 * Builds the application's main WPF window and prepares it before it is shown. The constructor
 * attaches the Initialized and Loaded handlers, loads the XAML and takes a named system mutex.
 * When Initialized fires, the window casts the running application to IApplicationContext, creates
 * the view model from it and makes that the binding source. It then fills the pseudo category
 * list, restores the saved placement or centres the window, and registers itself as the
 * application's main window. The fields hold state for dragging, autocomplete drops, sync
 * progress, attachments and the window's services.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Startup;
using Evvefen.StripLib.Sync;
using Evvefen.Strip.Controls;
using Evvefen.Strip.Controls.Attachments;
using Evvefen.Strip.Core;
using Evvefen.Strip.Startup;
using Evvefen.Strip.Win32;
using System.Windows.Media.Animation;
using Point = System.Windows.Point;
using WindowInteropHelper = System.Windows.Interop.WindowInteropHelper;

// ReSharper disable InconsistentNaming
// ReSharper disable UnusedParameter.Local

namespace Evvefen.Strip.Windows
{
    public partial class MainWindow : Window
    {
        #region Fields and Properties

        // ReSharper disable InconsistentNaming
        // ReSharper disable UnusedAutoPropertyAccessor.Local
        // ReSharper disable ArrangeThisQualifier

        public MainWindowViewModel Model { get; set; } = default!;

        // Positions of the pseudo categories in PseudoCategoryListBox, in the order its items are
        // created in MainWindow_OnSourceInitialized.
        public const int FavoritesIndex = 0;
        public const int RecentsIndex = 1;
        public const int HistoryIndex = 2;

        /// <summary>
        /// Never null after construction, because the constructor falls back to a new
        /// DisplayConfiguration.
        /// </summary>
        private readonly DisplayConfiguration configuration;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private ProgressWindow progressWindow = default!;

        private ISyncService syncService = default!;
        private System.Threading.Mutex mainWindowMutex = default!;

        private Point originalDragPosition;
        private Field? originalDragField;
        private UserPreferences _userPreferences = default!;

        private bool autoCompleteTextDragLeft = false;
        private bool autoCompleteTextDropOccurred = false;
        private bool autoCompleteDropUpdatePending = false;
        private Field? autoCompleteDestinationField;

        private DragDropVisualizerWindow? dragDropVisualizerWindow = null;

        private bool windowsLockRegistered = false;

        private IApplicationContext applicationContext = default!;

        private Func<IWindowDialogPrompt> syncKeyCaptureWindowBuilder = default!;

        private bool applicationExiting = false;

        private StartupOperations startupOperations = new StartupOperations();

        private readonly Storyboard syncProgressStoryboard = new Storyboard();

        CrashLogCleanup? crashLogCleanup;

        private double EntryRowVisualOffset = 150.0;

        private double EntryRowEditVisualOffset = 197.0;

        private int dragDropScrollTolerance = 20;

        private TopMostWindowMonitor topMostWindowMonitor = default!;

        private bool entryListBoxSelectorKeyToggled;

        private IClipboard clipboard = new SystemClipboard();

        private bool syncInProgress;

        private readonly Dictionary<Attachment, string> dragDropAttachmentNameToFilepath = new Dictionary<Attachment, string>();

        private Services.RemoteMessageClient _messageClient = default!;

        private bool fieldValueContextMenuOpen;

        private bool isAttachmentListBoxScrolling;

        private Attachment? selectedAttachmentItem;

        private TextBlock? selectedTextBlock;

        private Point attachmentsDragPoint;

        private bool entryListBoxSelectorClicked;

        private event EventHandler<IEnumerable<Attachment>>? ViewAttachmentRequested;

        #endregion Fields and Properties

        #region CTOR and Window Event Handler Methods

        /// <summary>
        /// Overriding the metadata on Control makes ShowOnDisabled default to true for controls
        /// without their own override, so tooltips also appear on disabled controls; a static
        /// constructor does this once, before the first window exists.
        /// </summary>
        static MainWindow()
        {
            ToolTipService.ShowOnDisabledProperty.OverrideMetadata(
                typeof(Control), new FrameworkPropertyMetadata(true));
        }

        public MainWindow(DisplayConfiguration configuration)
        {
            this.configuration = configuration ?? new DisplayConfiguration();
            // Both handlers are attached before InitializeComponent, because loading the XAML can
            // raise Initialized; a handler added later could miss it.
            this.Initialized += MainWindow_OnSourceInitialized;
            this.Loaded += ThisWindow_Loaded;
            this.InitializeComponent();

            // Passing true requests ownership for the constructing thread, but ownership is
            // granted only if the mutex is newly created; the out flag that reports this is
            // discarded.
            mainWindowMutex = new System.Threading.Mutex(true, typeof(MainWindow).ToString(), out _);
        }

        private void RunOnUiThread(Action action)
        {
            // Invoke is synchronous, so the caller blocks until the action has finished on the
            // dispatcher thread.
            Application.Current.Dispatcher.Invoke(action);
        }

        private void RunOnUiThread(DispatcherPriority priority, Action action)
        {
            // Same as the overload above, but the action is queued at the given dispatcher
            // priority.
            Application.Current.Dispatcher.Invoke(action, priority);
        }

        private void RunInBackground(Action work, Action completed)
        {
            // The work runs on a worker thread; completed runs afterwards on the UI thread, also
            // when the work threw.
            Model.RunOnBackgroundThread((s, a) => work(), (s, a) => completed());
        }

        /// <summary>
        /// Despite its name, this handler is wired to Initialized, not SourceInitialized.
        /// </summary>
        private void MainWindow_OnSourceInitialized(object? sender, EventArgs e)
        {
            // This cast throws InvalidCastException if the running Application does not implement
            // IApplicationContext.
            applicationContext = (IApplicationContext) Application.Current;
            Model = new MainWindowViewModel(applicationContext);

            // The DataContext is set only after Model exists, so bindings never resolve against a
            // null model.
            ThisWindow.DataContext = Model;

            // The order of these three items must match FavoritesIndex, RecentsIndex and
            // HistoryIndex.
            PseudoCategoryListBox.ItemsSource = new List<IconTextListItem>
            {
                new()
                {
                    Icon = ApplicationGeometry.Favorites, Text = Evvefen.StripLib.Properties.Resources.Favorites
                },
                new()
                {
                    Icon = ApplicationGeometry.Recents, Text = Evvefen.StripLib.Properties.Resources.Recents
                },
                new()
                {
                    Icon = ApplicationGeometry.History, Text = Evvefen.StripLib.Properties.Resources.History
                }
            };

            Model.ShouldDisplayWelcomeMessage = configuration.ShouldDisplayWelcomeMessage;

            topMostWindowMonitor = new TopMostWindowMonitor(applicationContext, this);

            if (!string.IsNullOrEmpty(Model.WindowsPlacement))
            {
                // EnsureHandle creates the native window handle before the window is shown, so the
                // saved placement can be applied to it.
                var handle = new WindowInteropHelper(this).EnsureHandle();
                WindowPlacement.SetPlacement(handle, Model.WindowsPlacement);
            }
            else
            {
                // Used only when no placement string was saved, for example on first run or when
                // the value is empty.
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            
            // The subscription keeps the window reachable from the application context for as long
            // as that context lives.
            applicationContext.AttachmentDisplayStyleChanged += (s, a) =>
            {
                var template = (AttachmentItemsTemplateSelector)AttachmentsHost.ContentTemplateSelector;
                // Assigning the same selector again would not be a property change, so clearing it
                // first forces the host to choose its template again for the new display style.
                AttachmentsHost.ContentTemplateSelector = null;
                AttachmentsHost.ContentTemplateSelector = template;
            };
            
            // This ensures Application.Current.MainWindow refers to this instance, even when
            // another window was shown first.
            System.Windows.Application.Current.MainWindow = this;
            
            // Runs last, after placement has been restored or centring has been chosen.
            WindowSizing.WindowInitialized(this);
        }

        #endregion
    }
}
