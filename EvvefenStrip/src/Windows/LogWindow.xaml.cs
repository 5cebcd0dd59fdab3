/*
 * Shows the application's rolling log in a filterable grid. At construction, Reset converts every
 * stored event into a LogEntry and puts it in a concurrent queue holding all entries. A filtered
 * observable collection holds the entries bound to the grid. New events come in through Write:
 * each is converted on a worker thread and enqueued, then added to the visible collection on the
 * UI thread if it matches the current filter. Setting Filter debounces, cancels any earlier scan,
 * rescans the whole queue in the background and swaps the visible contents in one replace. Pause
 * makes Write drop events, Clear empties both collections, and row colours come from GetBrush,
 * which is re-read after theme changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ModernWpf;
using NLog;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using Evvefen.StripLib.Collections;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Logging;
using Evvefen.StripLib.Properties;
using DebounceDispatcher = Evvefen.StripLib.Core.DebounceDispatcher;

namespace Evvefen.Strip.Windows
{
    // ReSharper disable once RedundantExtendsListEntry
    public partial class LogWindow : Window, INotifyPropertyChanged
    {
        private readonly IApplicationContext applicationContext;
        private ScrollViewer scrollViewer;
        private ICommand clearCommand;
        private ICommand copyCommand;

        /// <summary>
        /// Holds every converted entry, unfiltered. Write adds to it from pool threads, while Reset
        /// and ClearCommand replace the whole instance. Enumerating a ConcurrentQueue walks a
        /// snapshot, so a filter scan can run while new entries arrive.
        /// </summary>
        private ConcurrentQueue<LogEntry> records = new ConcurrentQueue<LogEntry>();
        /// <summary>
        /// Token of the newest filter scan. Each scan also captures its own copy, so replacing this
        /// field never changes the token an older scan checks.
        /// </summary>
        private CancellationToken token;
        private readonly DebounceDispatcher debounceDispatcher = new DebounceDispatcher();
        private string filter;
        private CancellationTokenSource tokenSource;
        private WpfObservableRangeCollection<LogEntry> filteredLogEvents = new WpfObservableRangeCollection<LogEntry>();
        /// <summary>
        /// Built in a field initializer, so it captures the synchronization context of the thread
        /// running the constructor. The window must therefore be created on the UI thread, or
        /// FromCurrentSynchronizationContext throws.
        /// </summary>
        private readonly TaskScheduler taskScheduler = TaskScheduler.FromCurrentSynchronizationContext();

        private SolidColorBrush infoBrushColor;
        private SolidColorBrush traceBrushColor;
        private SolidColorBrush errorBrushColor;
        private SolidColorBrush warnBrushColor;
        private SolidColorBrush debugBrushColor;
        private SolidColorBrush standardBrushColor;
        private bool pauseLogCollection;
        private ICommand pauseResumeCommand;
        private IList<LogLevel> logLevels;
        private bool debugMode;
		
        public LogWindow()
        {
            InitializeComponent();
            // Brushes are assigned before any entry is converted, because GetBrush returns these
            // fields when rows are drawn.
            AssignBrushColors();

            // The window is its own binding source, so XAML bindings resolve against the
            // properties below.
            DataContext = this;

            PauseLogCollection = false;
            LogLevels = new List<LogLevel>() {LogLevel.Info, LogLevel.Debug, LogLevel.Trace, LogLevel.Error};
            // If the running Application does not implement IApplicationContext, this is null and
            // the next line throws.
            applicationContext = Application.Current as IApplicationContext;
            SelectedLogLevel = applicationContext.ApplicationConfiguration.MinLogLevel;

            // LogEntry asks GetBrush for its colour on every read, so refreshing the items after
            // new brushes are assigned recolours the existing rows.
            applicationContext.ApplicationThemeUpdated += (s, a) =>
            {
                AssignBrushColors();
                LogEventsGrid.Items.Refresh();
            };

            DebugMode = applicationContext.DebugMode;

            // The handler marshals to the UI thread before touching DebugMode and the app bar
            // control.
            applicationContext.DebugModeChanged += (s, a) =>
            {
                applicationContext.RunOnUiThread(() =>
                {
                    DebugMode = a;

                    AppBarLogSelection.Visibility = a ? Visibility.Visible : Visibility.Collapsed;
                });
            };

            // Reset replaces FilteredLogEvents with a new instance. That is why the
            // CollectionChanged handler below is attached after it; attached earlier, it would
            // listen to a discarded collection.
            Reset();

            applicationContext.RollingLog.LogReceived += Write;

            ((ObservableCollection<LogEntry>) FilteredLogEvents).CollectionChanged += (s, a) =>
            {
                // Status text: a count of 1 uses the single-item resource, while 0 or, say, 42 is
                // formatted into the template with that count.
                var itemCount = FilteredLogEvents.Count;
                var names = itemCount == 1 ? Evvefen.StripLib.Properties.Resources.SingleItem : string.Format(Evvefen.StripLib.Properties.Resources.ZeroOrMultipleItemsTemplate, itemCount);
                Status.Text = names;
                ScrollToBottom();
            };

            // The collection built by Reset raises no CollectionChanged, so the status text and
            // scroll position for the preloaded history are set here once.
            if (FilteredLogEvents.Count > 0)
            {
                var itemCount = FilteredLogEvents.Count;
                var names = itemCount == 1 ? Evvefen.StripLib.Properties.Resources.SingleItem : string.Format(Evvefen.StripLib.Properties.Resources.ZeroOrMultipleItemsTemplate, itemCount);
                Status.Text = names;
                ScrollToBottom();
            }

            SourceInitialized += (s, a) => { FilterTextBox.Focus(); };

            SizeChanged += (s, a) =>
            {
                // The message column takes the width the other four columns leave. For example, a
                // 1000-wide grid with columns of 150, 60, 50 and 140 gives the message column 400.
                var accumulateColumnSizes = LogEventsGrid.ActualWidth - TimeHeaderColumn.ActualWidth - LevelHeaderColumn.ActualWidth - ThreadHeaderColumn.ActualWidth - LoggerHeaderColumn.ActualWidth; 
                MessageHeaderColumn.Width = accumulateColumnSizes;
            };

            Loaded += (s, a) =>
            {
                // Looks up the resize Thumb inside each column header. Any header without one is
                // skipped, so double-click auto-fit only applies where a thumb exists.
                var dataTimeHeaderColumnThumb = VisualTree.FindChildOfType<Thumb>(TimeColumnHeader);
                var dataLevelHeaderColumnThumb = VisualTree.FindChildOfType<Thumb>(LevelColumnHeader);
                var dataThreadHeaderColumnThumb = VisualTree.FindChildOfType<Thumb>(ThreadColumnHeader);
                var dataLoggerHeaderColumnThumb = VisualTree.FindChildOfType<Thumb>(LoggerColumnHeader);
                var dataMessageHeaderColumnThumb = VisualTree.FindChildOfType<Thumb>(MessageColumnHeader);

                if (dataTimeHeaderColumnThumb != null)
                {
                    dataTimeHeaderColumnThumb.PreviewMouseDoubleClick += (sender, args) => { ReconfigureGridColumnWidth(TimeColumn, TimeHeaderColumn, args); };
                }

                if (dataLevelHeaderColumnThumb != null)
                {
                    dataLevelHeaderColumnThumb.PreviewMouseDoubleClick += (sender, args) => { ReconfigureGridColumnWidth(LevelColumn, LevelHeaderColumn, args); };
                }

                if (dataThreadHeaderColumnThumb != null)
                {
                    dataThreadHeaderColumnThumb.PreviewMouseDoubleClick += (sender, args) => { ReconfigureGridColumnWidth(ThreadColumn, ThreadHeaderColumn, args); };
                }

                if (dataLoggerHeaderColumnThumb != null)
                {
                    dataLoggerHeaderColumnThumb.PreviewMouseDoubleClick += (sender, args) => { ReconfigureGridColumnWidth(LoggerColumn, LoggerHeaderColumn, args); };
                }

                if (dataMessageHeaderColumnThumb != null)
                {
                    dataMessageHeaderColumnThumb.PreviewMouseDoubleClick += (sender, args) => { ReconfigureGridColumnWidth(MessageColumn, MessageHeaderColumn, args); };
                }

                ScrollToBottom();
            };

            // Unsubscribes on Closing so the rolling log stops calling Write on a closed window.
            Closing += (sender, args) => applicationContext.RollingLog.LogReceived -= Write;
        }

        /// <summary>
        /// Has no change notification. It is only read by bindings after the constructor sets it
        /// from the configured minimum level.
        /// </summary>
        public LogLevel SelectedLogLevel { get; set; }

        public IList<LogLevel> LogLevels
        {
            get => logLevels;
            set
            {
                logLevels = value;
                OnPropertyChanged(this, nameof(LogLevels));
            }
        }

        public bool DebugMode
        {
            get => debugMode;
            set
            {
                debugMode = value;
                OnPropertyChanged(this, nameof(DebugMode));
            }
        }

        public string Filter
        {
            get => filter;
            set
            {
                filter = value;
                OnPropertyChanged(this, nameof(Filter));

                // Every assignment re-arms a 500 ms debounce, so fast typing leads to a scan of
                // the text as it stands when the debounce fires, not one scan per keystroke.
                debounceDispatcher.Debounce(500, p =>
                {
                    try
                    {
                        // Cancelling the previous scan keeps its results from being applied after
                        // the newer one.
                        tokenSource?.Cancel();
                        tokenSource = new CancellationTokenSource();
                        token = tokenSource.Token;
                        // Local copy: the closures check this scan's token even after the field
                        // has moved on to a newer source.
                        var scanToken = token;

                        // The filter is treated as a regular expression by MatchesFilter. An empty
                        // or null filter becomes the empty string, which matches every record.
                        var filterValue = string.IsNullOrEmpty(filter) ? string.Empty : filter.ToLower();
                        Task.Run(() =>
                        {
                            var items = new List<LogEntry>();
                            foreach (var record in records)
                            {
                                // A newer scan cancelled this one, so it stops without touching
                                // the UI.
                                if (scanToken.IsCancellationRequested)
                                {
                                    return;
                                }

                                if (MatchesFilter(record, filterValue))
                                {
                                    items.Add(record);
                                }
                            }

                            applicationContext.RunOnUiThread(() =>
                            {
                                // Checked again on the UI thread, because a newer filter may have
                                // cancelled this scan after its loop finished but before this
                                // callback ran.
                                if (!scanToken.IsCancellationRequested)
                                {
                                    // Replaces the visible contents in a single ReplaceRange call
                                    // rather than item by item.
                                    FilteredLogEvents.ReplaceRange(0, FilteredLogEvents.Count, items);
                                }
                            });
                            
                        }, scanToken).FireAndForgetSafeAsync();
                    }
                    catch (Exception e)
                    {
                    }
                });
            }
        }

        public bool PauseLogCollection
        {
            get => pauseLogCollection;
            set
            {
                pauseLogCollection = value;

                var pauseText = pauseLogCollection ? Evvefen.StripLib.Properties.Resources.Resume : Evvefen.StripLib.Properties.Resources.Pause;
                // Paused shows the resume label and icon; running shows the pause label and icon.
                // Label, tooltip and icon always change together.
                var icon = pauseLogCollection ? Geometry.Parse("M12,20C7.59,20 4,16.41 4,12C4,7.59 7.59,4 12,4C16.41,4 20,7.59 20,12C20,16.41 16.41,20 12,20M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2M10,16.5L16,12L10,7.5V16.5Z") 
                    : Geometry.Parse("M19 3H5C3.9 3 3 3.9 3 5V19C3 20.1 3.9 21 5 21H19C20.1 21 21 20.1 21 19V5C21 3.9 20.1 3 19 3M19 19H5V5H19V19M13 16V8H15V16H13M9 16V8H11V16H9");

                
                ToggleLogCaptureButton.Label = pauseText;
                ToggleLogCaptureButton.ToolTip = pauseText;
                // Keeps the accessible name in step with the visible label for UI automation
                // clients.
                ToggleLogCaptureButton.SetValue(AutomationProperties.NameProperty, pauseText);
                ToggleLogCaptureButton.Icon = new ModernWpf.Controls.PathIcon()
                {
                    Data = icon
                };

                OnPropertyChanged(this, nameof(PauseLogCollection));
            }
        }

        public WpfObservableRangeCollection<LogEntry> FilteredLogEvents
        {
            get => filteredLogEvents;
            set
            {
                filteredLogEvents = value;
                OnPropertyChanged(this, nameof(FilteredLogEvents));
            }
        }

        /// <summary>
        /// Handler for RollingLog.LogReceived. While paused, events are not even added to records,
        /// so events received during a pause are not shown after resuming. Conversion runs on the
        /// thread pool. The continuation is scheduled on the UI scheduler and also posts through
        /// RunOnUiThread. The filter is read at add time, so a new entry is tested against whatever
        /// filter is current when it reaches the UI.
        /// </summary>
        public void Write(object sender, LogEventInfo logEvent)
        {
            try
            {
                if (PauseLogCollection)
                {
                    return;
                }

                Task.Run(() =>
                {
                    var convertedLogEntry = Convert(logEvent);
                    records.Enqueue(convertedLogEntry);
                    return convertedLogEntry;
                }).ContinueWith(t =>
                {
                    applicationContext.RunOnUiThread(() =>
                    {
                        // Result rethrows, wrapped in an AggregateException, any exception raised
                        // by Convert in the first task.
                        var record = t.Result;
                        var filterValue = string.IsNullOrEmpty(Filter) ? string.Empty : Filter.ToLower();

                        if (MatchesFilter(record, filterValue))
                        {
                            FilteredLogEvents.Add(record);
                        }
                    });
                }, taskScheduler).FireAndForgetSafeAsync();
            }
            catch (Exception e)
            {
            }
        }

        public SolidColorBrush GetBrush(LogLevel level, bool hasException)
        {
            // An exception wins over the level: an Info event carrying an exception is drawn with
            // the error brush. Levels not listed below, such as Fatal, fall through to the
            // standard brush.
            if (level == LogLevel.Error || hasException)
            {
                return errorBrushColor;
            }

            if (level == LogLevel.Info)
            {
                return infoBrushColor;
            }

            if (level == LogLevel.Debug)
            {
                return debugBrushColor;
            }

            if (level == LogLevel.Trace)
            {
                return traceBrushColor;
            }

            if (level == LogLevel.Warn)
            {
                return warnBrushColor;
            }

            return standardBrushColor;
        }

        /// <summary>
        /// Auto-fits a column on a header double-click. The data and header grids use separate
        /// GridViewColumn objects, so the header column is widened to match once the data column
        /// has measured its content.
        /// </summary>
        private void ReconfigureGridColumnWidth(GridViewColumn dataColumn, GridViewColumn dataHeaderColumn, System.Windows.Input.MouseButtonEventArgs args)
        {
            // The width binding is read first, because assigning Width locally replaces it; it is
            // put back at the end.
            var originalDataColumnBinding = BindingOperations.GetBinding(dataColumn, GridViewColumn.WidthProperty);
            // NaN makes a GridViewColumn size to its content.
            dataColumn.Width = double.NaN;

            // Waits 100 ms so layout can run and ActualWidth reflects the auto-sized content
            // before it is compared.
            Task.Delay(TimeSpan.FromMilliseconds(100))
                .ContinueWith(t =>
                {
                    applicationContext.RunOnUiThread(() =>
                    {
                        // The header is only ever widened, never narrowed, to the data column's
                        // width.
                        if (dataHeaderColumn.ActualWidth < dataColumn.ActualWidth)
                        {
                            dataHeaderColumn.Width = dataColumn.ActualWidth;
                        }

                        if (originalDataColumnBinding != null)
                        {
                            BindingOperations.SetBinding(dataColumn, GridViewColumn.WidthProperty, originalDataColumnBinding);
                        }
                    });
                }).FireAndForgetSafeAsync();

            // Marks the double-click as handled so the thumb does not also apply its own handling.
            args.Handled = true;
        }

        private void AssignBrushColors()
        {
            standardBrushColor = (SolidColorBrush) Application.Current.Resources["LogWindowStandardTextForegroundColor"];
            infoBrushColor = standardBrushColor;
            // Trace uses a lighter green on the dark theme than on the light one.
            traceBrushColor = ThemeManager.Current.ApplicationTheme == ApplicationTheme.Dark 
                ? Brushes.LimeGreen : Brushes.Green;
            errorBrushColor = Brushes.Red;
            warnBrushColor = Brushes.Orange;
            debugBrushColor = (SolidColorBrush) Application.Current.Resources["TextForegroundColor"];
        }

        /// <summary>
        /// Matches case-insensitively against the full text, the exception text and the stack
        /// trace. An invalid pattern such as "(" makes Regex throw, which is caught and returns
        /// false, so nothing is shown while the typed pattern is incomplete.
        /// </summary>
        private bool MatchesFilter(LogEntry record, string filter)
        {
            try
            {
                if (string.IsNullOrEmpty(filter))
                {
                    return true;
                }

                return System.Text.RegularExpressions.Regex.Match(record.FullText, filter, System.Text.RegularExpressions.RegexOptions.IgnoreCase).Success
                       || (!string.IsNullOrEmpty(record.Exception) && System.Text.RegularExpressions.Regex.Match(record.Exception, filter, System.Text.RegularExpressions.RegexOptions.IgnoreCase).Success)
                       || (!string.IsNullOrEmpty(record.StackTrace) && System.Text.RegularExpressions.Regex.Match(record.StackTrace, filter, System.Text.RegularExpressions.RegexOptions.IgnoreCase).Success);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Created once on first access. Copies only the currently visible entries, one FullText
        /// per line, so the clipboard holds the filtered view and not the whole queue.
        /// </summary>
        public ICommand CopyCommand => copyCommand ??
                                       (copyCommand = new RelayCommand(x =>
                                       {
                                           var stringBuilder = new System.Text.StringBuilder();

                                           foreach (var logView in FilteredLogEvents)
                                           {
                                               stringBuilder.Append(logView.FullText + System.Environment.NewLine);
                                           }

                                           System.Windows.Clipboard.SetText(stringBuilder.ToString());
                                       }));

        /// <summary>
        /// Empties this window's queue and view only. The rolling log itself is left alone, so a
        /// newly opened LogWindow loads those events again through Reset.
        /// </summary>
        public ICommand ClearCommand => clearCommand ??
                                        (clearCommand = new RelayCommand(x =>
                                        {
                                            records = new ConcurrentQueue<LogEntry>();
                                            FilteredLogEvents.Clear();
                                        }));

        private void Reset()
        {
            // Materialises the conversions into an array before building the queue, so the queue
            // and the visible collection start from the same entries.
            var convertedEvents = applicationContext.RollingLog.GetAll().Select(Convert).ToArray();
            records = new ConcurrentQueue<LogEntry>(convertedEvents);
            // Goes through the property setter so bindings are told the grid now has a new
            // collection instance.
            FilteredLogEvents = new WpfObservableRangeCollection<LogEntry>(records);
        }

        public ICommand PauseResumeCommand => pauseResumeCommand ??
                                              (pauseResumeCommand = new RelayCommand(x => { PauseLogCollection = !PauseLogCollection; }));

        private void ScrollToBottom()
        {
            // The ScrollViewer is found once and cached. It is taken from the grid template as the
            // first child of its first Border child. Before the template is applied the grid has
            // no children, so the lookup is simply retried on the next call.
            if (scrollViewer == null && VisualTreeHelper.GetChildrenCount(LogEventsGrid) > 0)
            {
                if (VisualTreeHelper.GetChild(LogEventsGrid, 0) is Border border)
                    scrollViewer = (ScrollViewer) VisualTreeHelper.GetChild(border, 0);
            }

            scrollViewer?.ScrollToEnd();
        }

        /// <summary>
        /// Splits the rendered layout on '|' and expects at least five fields: timestamp, level,
        /// thread, logger, message. For "12:00:01|Info|7|App.Core.Service|Started", the logger
        /// becomes "Service". Fewer fields make the indexing throw, and a message that itself
        /// contains '|' is cut at that point in Message, while FullText keeps the whole rendering.
        /// </summary>
        private LogEntry Convert(LogEventInfo eventInfo)
        {
            var stringBuilder = new System.Text.StringBuilder();

            var rawLogEntry = RollingLog.LogLayout.Render(eventInfo);
            var logEntryParts = rawLogEntry.Split(new char[] {'|'});
            var timestamp = logEntryParts[0];
            var logLevel = logEntryParts[1];
            var threadId = logEntryParts[2];
            var logger = logEntryParts[3];
            var msg = logEntryParts[4];

            // Keeps only the part after the last dot, so a namespace-qualified logger name shows
            // as its last segment.
            if (!string.IsNullOrEmpty(logger) && logger.Contains("."))
            {
                logger = logger.Substring(logger.LastIndexOf(".", StringComparison.Ordinal) + 1);
            }

            stringBuilder.Append(rawLogEntry);

            if (eventInfo.Exception != null)
            {
                // Exception and stack trace are appended on new lines to FullText, which is the
                // text used for filtering and copying.
                stringBuilder.Append("\n" + eventInfo.Exception.ToString());
            }

            if (eventInfo.HasStackTrace)
            {
                stringBuilder.Append("\n" + eventInfo.StackTrace.ToString());
            }

            // The entry keeps GetBrush as a delegate instead of a brush, so its colour follows
            // whatever brushes are assigned when it is drawn.
            return new LogEntry(GetBrush, eventInfo.Level)
            {
                Timestamp = timestamp,
                LogLevel = logLevel,
                ThreadId = threadId,
                Logger = logger,
                Message = msg,
                FullText = stringBuilder.ToString(),
                Exception = eventInfo.Exception != null ? eventInfo.Exception.ToString() : string.Empty,
                StackTrace = eventInfo.HasStackTrace ? eventInfo.StackTrace.ToString() : string.Empty
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(object target, string propertyName)
        {
            // A null target falls back to this window as the sender.
            PropertyChanged?.Invoke(target ?? this, new PropertyChangedEventArgs(propertyName));
        }

        private void MinLogLevel_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a selected LogLevel is written back; any other selection, including null,
            // leaves the configuration unchanged.
            if (MinLogLevel.SelectedItem is LogLevel level)
            {
                applicationContext.ApplicationConfiguration.MinLogLevel = level;
            }
        }

        /// <summary>
        /// Row model for the grid. It holds the rendered fields as strings plus the original level,
        /// which is used only to pick a colour.
        /// </summary>
        public class LogEntry
        {
            private readonly Func<LogLevel, bool, SolidColorBrush> getBrushForText;
            private readonly LogLevel level;

            public LogEntry(Func<LogLevel, bool, SolidColorBrush> getBrushForText, LogLevel level)
            {
                this.getBrushForText = getBrushForText;
                this.level = level;
            }

            public string Timestamp { get; set; }
            public string LogLevel { get; set; }

            public string ThreadId { get; set; }

            public string Logger { get; set; }
            public string Message { get; set; }
            public string FullText { get; set; }
            public string Exception { get; set; }
            public string StackTrace { get; set; }

            /// <summary>
            /// Evaluated on every read, with a non-empty Exception string forcing the error brush;
            /// this is what lets Items.Refresh recolour rows after a theme change.
            /// </summary>
            public SolidColorBrush ForegroundTextColor => getBrushForText.Invoke(level, !string.IsNullOrEmpty(Exception));

            /// <summary>
            /// The text shown in the message column: the message followed, each on its own line, by
            /// the exception and stack trace when they are present.
            /// </summary>
            public string DisplayMessage
            {
                get
                {
                    var stringBuilder = new System.Text.StringBuilder();
                    stringBuilder.Append(Message);

                    if (!string.IsNullOrEmpty(Exception))
                    {
                        stringBuilder.Append("\n" + Exception);
                    }

                    if (!string.IsNullOrEmpty(StackTrace))
                    {
                        stringBuilder.Append("\n" + StackTrace);
                    }

                    return stringBuilder.ToString();
                }
            }
        }
    }
}
