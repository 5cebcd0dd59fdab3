/*
 * Backs a search-and-type window: each change to SearchText is debounced and searched on a
 * background task, the matching entries replace Entries on the UI thread, and choosing an entry
 * loads its fields. Commands then act on the chosen entry or field: copying a value (or a
 * generated TOTP code) to the clipboard, touching and saving the entry, or typing into the window
 * held as the app's foreground window. Typing runs from InsertTextForField or DefaultActionCommand
 * through InsertAction and ExpandActionTemplate into InsertText. InsertText attaches to the
 * target's input thread and hands the text to SendStringAction or SendStringRaw. Those turn
 * characters and key tags into Win32 SendInput calls through SendCharUnicode and SendCharVk,
 * choosing 32- or 64-bit input structs by pointer size.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using NLog;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using Evvefen.Strip.Win32;
using Evvefen.StripLib;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using FontFamily = System.Windows.Media.FontFamily;
using FontStyle = System.Windows.FontStyle;
using FontWeight = System.Windows.FontWeight;
using ListBox = System.Windows.Controls.ListBox;
using Window = System.Windows.Window;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// View model for the search-and-type window. The typing code reads Fields, which the
    /// SelectedEntry setter loads, so an entry should be selected before DefaultActionCommand or
    /// ExpandActionTemplate can produce useful output.
    /// </summary>
    public class OmniWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// One instance is reused for every SearchText change, so its Debounce call can fold rapid
        /// edits into a single search.
        /// </summary>
        private readonly DebounceDispatcher debounceDispatcher = new DebounceDispatcher();

        private EntryRepository entryRepository;
        private FieldRepository fieldRepository;
        private ObservableCollection<Entry> entries;
        private Entry selectedEntry;
        private IList<Field> fields;
        private Field selectedField;
        private string searchText;
        /// <summary>
        /// Each command is built on first access to its property and cached here, so every binding
        /// gets the same instance.
        /// </summary>
        private ICommand touchSelectedEntryCommand;
        private ICommand copyCommand;
        private ICommand _defaultActionCommand;
        private ICommand insertTextCommand;
        private ICommand cancelChangesCommand;
        /// <summary>
        /// Shared empty collection that Reset assigns to Entries; the same instance is reused on
        /// every Reset.
        /// </summary>
        private ObservableCollection<Entry> EmptyEntries = new ObservableCollection<Entry>();
        /// <summary>
        /// Debounce delay for SearchText, in milliseconds, passed to the debounce dispatcher on
        /// every change.
        /// </summary>
        private int SearchTextDelayInMilliseconds = 200;

        /// <summary>
        /// Raised by CancelChangesCommand; the view model takes no other action on cancel.
        /// </summary>
        public event EventHandler CancelChanges;

        /// <summary>
        /// Raised by DefaultActionCommand only after it has typed something. It is not raised when
        /// no entry is selected or no username and password pair is found.
        /// </summary>
        public event EventHandler DefaultActionCommandComplete;

        /// <summary>
        /// Starts with an empty Entries collection so bindings have a collection before the first
        /// search.
        /// </summary>
        public OmniWindowViewModel(IApplicationContext application) : base(application)
        {
            Entries = new ObservableCollection<Entry>();
        }

        /// <summary>
        /// Replaced as a whole rather than edited in place: each search assigns a new collection
        /// and raises a change notice for Entries.
        /// </summary>
        public ObservableCollection<Entry> Entries
        {
            get { return entries; }
            set
            {
                entries = value;
                OnPropertyChanged(this, "Entries");
            }
        }

        /// <summary>
        /// Setting the entry also reloads Fields from the field repository by the entry's id, or to
        /// an empty collection for null. This keeps the field list, and everything that reads
        /// Fields, in step with the selection.
        /// </summary>
        public Entry SelectedEntry
        {
            get { return selectedEntry; }
            set
            {
                selectedEntry = value;
                OnPropertyChanged(this, "SelectedEntry");
                Fields = SelectedEntry == null ? new ObservableCollection<Field>() : FieldRepository.FindByEntryId(SelectedEntry.id);
            }
        }

        public IList<Field> Fields
        {
            get { return fields; }
            set { fields = value; OnPropertyChanged(this, "Fields"); }
        }

        public Field SelectedField
        {
            get { return selectedField; }
            set
            {
                selectedField = value;
                OnPropertyChanged(this, "SelectedField");
            }
        }

        /// <summary>
        /// Created on first access from the application's current database connection and kept
        /// afterwards, so later calls reuse that instance.
        /// </summary>
        public EntryRepository EntryRepository => entryRepository ??
                                                  (entryRepository =
                                                      new EntryRepository(ApplicationContext.Connection.DatabaseConnection));

        /// <summary>
        /// Built the same lazy way as EntryRepository; the extra true argument is passed to the
        /// repository as is.
        /// </summary>
        public FieldRepository FieldRepository => fieldRepository ??
                                                  (fieldRepository =
                                                      new FieldRepository(ApplicationContext.Connection.DatabaseConnection, true));

        /// <summary>
        /// Clears the result list by pointing Entries at the shared empty collection; SelectedEntry
        /// and Fields are left unchanged.
        /// </summary>
        public void Reset()
        {
            Entries = EmptyEntries;
        }

        /// <summary>
        /// Search text bound to the input box; assigning the same value again does nothing.
        /// </summary>
        public string SearchText
        {
            get
            {
                return searchText;
            }
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    OnPropertyChanged(this, "SearchText");
                    OnPropertyChanged(this, "ClearSearchButtonVisible");
                    // The callback reads the searchText field when it runs, not the value at this
                    // call, so the search uses the latest text. The query itself runs on a
                    // thread-pool task to keep the repository work off the UI thread.
                    debounceDispatcher.Debounce(SearchTextDelayInMilliseconds, (p) =>
                    {
                        Task.Run(() => { Search(searchText); }).FireAndForgetSafeAsync();
                    });
                }
            }
        }

        /// <summary>
        /// Shows the clear button for any non-empty search text; Hidden rather than Collapsed keeps
        /// its layout space.
        /// </summary>
        public Visibility ClearSearchButtonVisible
        {
            get
            {
                if (!string.IsNullOrEmpty(SearchText))
                {
                    return Visibility.Visible;
                }

                return Visibility.Hidden;
            }
        }

        /// <summary>
        /// Runs the repository query on the calling thread, which is a background task when reached
        /// from SearchText. It then has Entries assigned on the UI thread so the bound collection
        /// changes there, and raises SearchComplete.
        /// </summary>
        public void Search(string text)
        {
            IList<Entry> results = EntryRepository.FindStandardEntriesByTerm(text);
            RunOnUiThread(() => { Entries = new ObservableCollection<Entry>(results); });
            SearchComplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unless the application is in debug mode, calls Touch on the selected entry before saving
        /// it, so debug runs save without touching.
        /// </summary>
        public virtual ICommand TouchSelectedEntryCommand
        {
            get
            {
                if (touchSelectedEntryCommand == null)
                {
                    touchSelectedEntryCommand = new RelayCommand(x =>
                    {
                        if (!ApplicationContext.DebugMode)
                        {
                            SelectedEntry?.Touch();
                        }

                        EntryRepository.Save(SelectedEntry);
                    });
                }

                return touchSelectedEntryCommand;
            }
        }

        /// <summary>
        /// Copies the selected item of the ListBox passed as the command parameter; a null
        /// parameter or no selection does nothing. For a field whose type mode equals the TOTP
        /// mode, the stored value is passed to a new Totp with a TotpClock and the code it
        /// generates is copied instead.
        /// </summary>
        public virtual ICommand CopyCommand
        {
            get
            {
                if (copyCommand == null)
                {
                    copyCommand = new RelayCommand(x =>
                    {
                        ListBox lb = (ListBox)x;
                        if (lb == null)
                        {
                            return;
                        }

                        Field item = (Field)lb.SelectedItem;

                        if (item == null)
                        {
                            return;
                        }

                        string value;
                        var fieldModel = item;
                        if (string.Compare(fieldModel.FieldType.mode, FieldType.Modes.Totp,
                                StringComparison.CurrentCulture) == 0)
                        {
                            var totpModel = new Totp(fieldModel.value, new TotpClock());
                            value = totpModel.Generate();
                        }
                        else
                        {
                            value = fieldModel.value;
                        }

                        // Copying goes through the shared SecureClipboard instance rather than the
                        // plain clipboard API.
                        SecureClipboard.Instance.SetValue(value);
                    });
                }

                return copyCommand;
            }
        }

        /// <summary>
        /// Types into the target window for the selected entry. A non-empty Action-mode field with
        /// the lowest idx wins and its value is typed as a template; otherwise a
        /// username-and-password template is built from the fields.
        /// </summary>
        public virtual ICommand DefaultActionCommand
        {
            get
            {
                if (_defaultActionCommand != null)
                {
                    return _defaultActionCommand;
                }

                _defaultActionCommand = new RelayCommand(x =>
                {
                    if (SelectedEntry == null)
                    {
                        return;
                    }

                    // Ordering by idx makes the first qualifying field in idx order win when
                    // several match.
                    Field actionField = Fields
                        .OrderBy(f => f.idx)
                        .FirstOrDefault(f => f.FieldType.mode.Equals(FieldType.Modes.Action));

                    if (actionField != null && !string.IsNullOrEmpty(actionField.value))
                    {
                        InsertAction(actionField.value);
                    }
                    else
                    {
                        // Username is the first field, by idx, whose mode is "email" or whose type
                        // name is "username" or "login" in any case; password is the first whose
                        // mode is "password" or "pin".
                        Field usernameField = Fields
                            .OrderBy(f => f.idx)
                            .FirstOrDefault(f => f.FieldType.mode.Equals("email") ||
                                                 f.FieldType.name.Equals("username",
                                                     StringComparison.CurrentCultureIgnoreCase)
                                                 || f.FieldType.name.Equals("login",
                                                     StringComparison.CurrentCultureIgnoreCase));
                        Field passwordField = Fields
                            .OrderBy(f => f.idx)
                            .FirstOrDefault(f => f.FieldType.mode.Equals("password") ||
                                                 f.FieldType.mode.Equals("pin"));

                        // Both are required; with either missing nothing is typed and
                        // DefaultActionCommandComplete is not raised.
                        if (usernameField == null || passwordField == null)
                        {
                            return;
                        }

                        // Builds a template from the fields' type names, which
                        // ExpandActionTemplate replaces with values. Example: fields named Email
                        // and Password give "#[Email]<tab>#[Password]<enter>", typed as the email
                        // value, Tab, the password value, then Enter.
                        InsertAction($"#[{usernameField.FieldType.name}]<tab>#[{passwordField.FieldType.name}]<enter>");
                    }

                    DefaultActionCommandComplete?.Invoke(this, EventArgs.Empty);
                });

                return _defaultActionCommand;
            }
        }
        
        /// <summary>
        /// The command parameter must be the Field to type; it is cast directly.
        /// </summary>
        public virtual ICommand InsertTextCommand
        {
            get
            {
                return insertTextCommand ??
                       (insertTextCommand = new RelayCommand(x => { InsertTextForField((Field)x); }));
            }
        }

        /// <summary>
        /// Action-mode fields are expanded as templates and their tags are run as keys. Other
        /// fields type their DisplayValue literally, so text such as &lt;tab&gt; inside such a
        /// value is typed as characters.
        /// </summary>
        private void InsertTextForField(Field field)
        {
            if (field.FieldType.mode == FieldType.Modes.Action)
            {
                InsertAction(field.value);
            }
            else
            {
                InsertText(field.DisplayValue, false);
            }
        }

        /// <summary>
        /// Turns an action template into the literal text to type, leaving key tags such as
        /// &lt;tab&gt; in place for SendStringAction. Placeholders are #[name] with a field type
        /// name, matched in any case, plus #[TOTP] and #[2-Step Code].
        /// </summary>
        public string ExpandActionTemplate(string action)
        {
            // First pass lower-cases every placeholder that names a field, matching
            // case-insensitively with the name escaped, so the exact-case Replace below can find
            // it. Example: fields Username and Password turn "#[USERNAME]<tab>#[password]" into
            // "#[username]<tab>#[password]".
            string template = Fields.OrderBy(f => f.idx)
                .Aggregate(action, (current, f) => Regex.Replace(current, Regex.Escape("#[" + f.FieldType.name + "]"),
                    "#[" + f.FieldType.name.ToLower() + "]",
                    RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture));

            // The two code placeholders are normalized the same way even when no field carries
            // those names.
            template = Regex.Replace(template, Regex.Escape("#[TOTP]"),
                "#[totp]", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);

            template = Regex.Replace(template, Regex.Escape("#[2-Step Code]"),
                "#[2-step code]", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);

            // Second pass swaps each lower-case placeholder for its field's DisplayValue in idx
            // order. It then fills #[totp] and #[2-step code] with the DisplayValue of the first
            // TOTP-mode field; with no such field the new value is null and String.Replace removes
            // the placeholder.
            return Fields.OrderBy(f => f.idx)
                .Aggregate(template, (current, f) => current.Replace("#[" + f.FieldType.name.ToLower() + "]", f.DisplayValue))
                .Replace("#[totp]", Fields.OrderBy(f => f.idx)
                    .FirstOrDefault(f2 => string.Equals(f2.FieldType?.mode, FieldType.Modes.Totp, StringComparison.OrdinalIgnoreCase))?.DisplayValue)
                    .Replace("#[2-step code]", Fields.OrderBy(f => f.idx)
                    .FirstOrDefault(f3 => string.Equals(f3.FieldType?.mode, FieldType.Modes.Totp, StringComparison.OrdinalIgnoreCase))?.DisplayValue);
        }

        /// <summary>
        /// Expands the template against the current Fields and types the result with tag handling
        /// on.
        /// </summary>
        private void InsertAction(string action)
        {
            string actionExpanded = ExpandActionTemplate(action);

            InsertText(actionExpanded, true);
        }

        /// <summary>
        /// Gathers handles of windows below the given window. Each handle reported by
        /// EnumChildWindows is added, followed by the result of recursing into it. The callback
        /// returns true, so enumeration runs to the end.
        /// </summary>
        private IList<IntPtr> GetChildWindowsRecursive(IntPtr window)
        {
            List<IntPtr> children = new List<IntPtr>();
            Native.EnumChildWindows(window,
                delegate(IntPtr hwnd, IntPtr param)
                {
                    children.Add(hwnd);
                    var subChildren = GetChildWindowsRecursive(hwnd);
                    children.AddRange(subChildren);
                    return true;
                }, IntPtr.Zero);
            return children;
        }

        /// <summary>
        /// Types content into the window held in app.ForegroundWindow. The app's keyboard listener
        /// is paused while typing and resumed at the end. This thread's input is attached to the
        /// target window's thread before SetForegroundWindow, and detached after typing.
        /// </summary>
        private void InsertText(string content, bool isAction = false)
        {
            // Class names are read into a 256-character buffer and are only used in the Contains
            // checks below.
            StringBuilder className = new StringBuilder(256);
            App app = (App)App.Current;
            app.KeyboardListener.Pause = true;

            Native.GetClassName(app.ForegroundWindow, className, className.Capacity);
            logger.Info("ClassName={0}", className.ToString());
            int pid = 0;

            // The returned value is the target's thread id; the process id goes to pid and is not
            // used further.
            uint windowThreadProcessId = Native.GetWindowThreadProcessId(app.ForegroundWindow, out pid);
            bool result = Native.AttachThreadInput(Native.GetCurrentThreadId(), windowThreadProcessId,
                true);
            logger.Info("Attach thread status:{0}", result);

            Native.SetForegroundWindow(app.ForegroundWindow);

            // Windows Store Apps host their input window inside an ApplicationFrameWindow, so the typed string
            // has to be directed to the app's core input window rather than to the frame window.
            // https://social.msdn.microsoft.com/Forums/sharepoint/en-US/71c5bee6-4eff-4aaf-aa95-619880cb8b26/ssettext-to-inactive-metro-modern-ui-app?forum=dxam_dev
            if (className.ToString().Contains("ApplicationFrameWindow"))
            {
                // The frame's descendants are searched for a CoreWindow class. That window is
                // found again by class and title through FindWindowEx, and its own descendants are
                // then searched for the input-source window.
                IList<IntPtr> appFrameChildren = GetChildWindowsRecursive(app.ForegroundWindow);

                foreach (var hwnd in appFrameChildren)
                {
                    StringBuilder childClassName = new StringBuilder(256);
                    Native.GetClassName(hwnd, childClassName, childClassName.Capacity);
                    var childClass = childClassName.ToString();
                    if (childClass.Contains("Windows.UI.Core.CoreWindow"))
                    {
                        int childPid = 0;
                        uint childWindowThreadProcessId = Native.GetWindowThreadProcessId(hwnd, out childPid);
                        StringBuilder windowClassName = new StringBuilder(256);
                        Native.GetWindowText(hwnd, windowClassName, windowClassName.Capacity);
                        var childCoreWindowClass = windowClassName.ToString();
                        logger.Info("ChildClassName={0} Text={1} PID={2} Thread={3}", childClass, childCoreWindowClass,
                            childPid, childWindowThreadProcessId);

                        // FindWindowEx, with HWND_TOP as both parent and child-after, searches by
                        // the child's class and title; a zero result skips this child.
                        var appCoreWindow =
                            Native.FindWindowEx(Native.HWND_TOP, Native.HWND_TOP, childClass, childCoreWindowClass);
                        if (appCoreWindow != IntPtr.Zero)
                        {
                            IList<IntPtr> appCoreChildren = GetChildWindowsRecursive(appCoreWindow);
                            foreach (var subChild in appCoreChildren)
                            {
                                int appCorePid = 0;
                                // The thread id is read from appCoreWindow, not from subChild, so
                                // the attach below targets the core window's thread.
                                uint appCoreWindowThreadProcessId =
                                    Native.GetWindowThreadProcessId(appCoreWindow, out appCorePid);
                                StringBuilder subChildClassName = new StringBuilder(256);
                                Native.GetClassName(subChild, subChildClassName, subChildClassName.Capacity);
                                var subClass = subChildClassName.ToString();
                                logger.Info("SubClassName={0} PID={1} Thread={2}", subClass, appCorePid,
                                    appCoreWindowThreadProcessId);

                                // found
                                if (subClass.Contains("Windows.UI.Core.CoreComponentInputSource"))
                                {
                                    // This also re-points the detach at the end to this thread.
                                    // The input-source window becomes the typing target by being
                                    // stored in app.ForegroundWindow, which stays set on the App
                                    // for later calls.
                                    windowThreadProcessId = appCoreWindowThreadProcessId;
                                    result = Native.AttachThreadInput(Native.GetCurrentThreadId(),
                                        windowThreadProcessId,
                                        true);
                                    logger.Info("Attach thread status:{0}", result);

                                    app.ForegroundWindow = subChild;
                                    app.ShowAndSetForegroundWindow(app.ForegroundWindow, IntPtr.Zero, false);
                                    // The break ends only the inner loop; the frame's remaining
                                    // CoreWindow children are still examined.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Actions go through tag parsing; plain field text is typed as is.
            if (isAction)
            {
                SendStringAction(content);
            }
            else
            {
                SendStringRaw(content);
            }

            // Detaches from whichever thread id windowThreadProcessId holds now.
            bool removeResult = Native.AttachThreadInput(Native.GetCurrentThreadId(), windowThreadProcessId,
                false);
            logger.Info("Detach thread status:{0}", removeResult);

            app.KeyboardListener.Pause = false;
        }

        /// <summary>
        /// Types text that may contain the key tags &lt;enter&gt;, &lt;tab&gt;, &lt;space&gt;,
        /// &lt;shifttab&gt; and &lt;waitN&gt;, where N is a whole number of seconds, all matched in
        /// any case.
        /// </summary>
        private void SendStringAction(string content)
        {
            // Split into the text segments that lie between the tags.
            string[] tagContent =
                Regex.Split(content, "(<wait[0-9]+>|<enter>|<tab>|<space>|<shifttab>)",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture);

            // Because ExplicitCapture makes the group non-capturing, the Split above yields only
            // the text between tags, one piece more than there are matches. Example:
            // "ab<tab>cd<enter>" gives pieces "ab", "cd", "" and matches <tab>, <enter>.
            MatchCollection matches =
                Regex.Matches(content, "(<wait[0-9]+>|<enter>|<tab>|<space>|<shifttab>)",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);

            // Send string before any tags
            SendStringRaw(tagContent[0]);

            // Each tag is carried out before the piece that follows it, so piece i+1 exists for
            // match i. The example types ab, Tab, cd, Enter, then an empty piece that
            // SendStringRaw skips.
            for (int i = 0; i < matches.Count; i++)
            {
                string tag = matches[i].Captures[0].Value;
                // Do tag processing
                if (tag.IndexOf("<wait", 0, StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    // <wait3> is stripped to "3" and sleeps 3 × 1000 = 3000 ms.
                    Thread.Sleep(Convert.ToInt32(
                                     Regex.Replace(tag, "<wait", "", RegexOptions.IgnoreCase).Replace(">", "")) *
                                 1000);
                }
                else if (tag.IndexOf("<space>", 0, StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    // 0x20 is the space virtual-key code.
                    SendCharVk(0x20);
                }
                else if (tag.IndexOf("<tab>", 0, StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    SendCharVk((ushort)System.Windows.Forms.Keys.Tab);
                }
                else if (tag.IndexOf("<enter>", 0, StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    SendCharVk((ushort)System.Windows.Forms.Keys.Enter);
                }
                else if (tag.IndexOf("<shifttab>", 0, StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    // Sends Shift down, Tab down, then Shift up and Tab up, following the order
                    // SendCharVk uses.
                    SendCharVk((ushort)System.Windows.Forms.Keys.ShiftKey, (ushort)System.Windows.Forms.Keys.Tab);
                }

                // add a sleep between tag processing and the next string segment for reliability
                Thread.Sleep(100);
                SendStringRaw(tagContent[i + 1]);
            }
        }

        /// <summary>
        /// Types text as Unicode key events, one text element at a time; null or empty text is
        /// logged and ignored.
        /// </summary>
        private void SendStringRaw(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                logger.Info("Null value provided to SendStringRaw, exiting");
                return;
            }

            TextElementEnumerator sourceEnumerator = StringInfo.GetTextElementEnumerator(content);
            while (sourceEnumerator.MoveNext())
            {
                // Each text element is turned into the code point at its start. A surrogate pair
                // such as U+1D11E therefore arrives as one value, and SendCharUnicode splits it
                // back into two UTF-16 units.
                int currentUtf32Char = Char.ConvertToUtf32(sourceEnumerator.GetTextElement(), 0);
                SendCharUnicode(currentUtf32Char);
            }

            // SendKeys.Flush processes the messages waiting in this thread's queue before
            // returning.
            System.Windows.Forms.SendKeys.Flush();
        }

        /// <summary>
        /// Pointer size selects the INPUT struct layout: 8 bytes means the 64-bit layout, because
        /// the size passed to SendInput must match the marshalled struct.
        /// </summary>
        private bool Is64BitPlatform()
        {
            return (IntPtr.Size == 8);
        }

        /// <summary>
        /// Presses the given virtual keys and then releases them. Each key down is sent in its own
        /// SendInput call in argument order and saved. The saved inputs are then resent with
        /// KEYEVENTF_KEYUP added, in the same order, so all keys are held together before any is
        /// released.
        /// </summary>
        private void SendCharVk(params ushort[] vk)
        {
            if (Is64BitPlatform())
            {
                List<Native.INPUT64> inputs = new List<Native.INPUT64>();
                foreach (var curVk in vk)
                {
                    Native.INPUT64 input = new Native.INPUT64
                    {
                        type = Native.INPUT_KEYBOARD,
                        ki = new Native.KEYBDINPUT
                        {
                            wVk = curVk,
                            wScan = 0,
                            time = 0,
                            dwFlags = 0,
                            dwExtraInfo = IntPtr.Zero
                        }
                    };
                    uint retVal = Native.SendInput(1, new Native.INPUT64[] { input }, Marshal.SizeOf(typeof(Native.INPUT64)));
                    inputs.Add(input);
                }

                for (int i = 0; i < inputs.Count; i++)
                {
                    var input = inputs[i];
                    input.ki.dwFlags |= Native.KEYEVENTF_KEYUP;
                    uint retVal = Native.SendInput(1, new Native.INPUT64[] { input },
                        Marshal.SizeOf(typeof(Native.INPUT64)));
                }
            }
            else
            {
                // Same sequence as the 64-bit branch, using the 32-bit struct layout.
                List<Native.INPUT32> inputs = new List<Native.INPUT32>();

                foreach (var curVk in vk)
                {
                    Native.INPUT32 input = new Native.INPUT32
                    {
                        type = Native.INPUT_KEYBOARD,
                        ki = new Native.KEYBDINPUT
                        {
                            wVk = curVk,
                            wScan = 0,
                            time = 0,
                            dwFlags = 0,
                            dwExtraInfo = IntPtr.Zero
                        }
                    };
                    uint retVal = Native.SendInput(1, new Native.INPUT32[] { input }, Marshal.SizeOf(typeof(Native.INPUT32)));
                    inputs.Add(input);
                }

                for (int i = 0; i < inputs.Count; i++)
                {
                    var input = inputs[i];
                    input.ki.dwFlags |= Native.KEYEVENTF_KEYUP;
                    uint retVal = Native.SendInput(1, new Native.INPUT32[] { input },
                        Marshal.SizeOf(typeof(Native.INPUT32)));
                }
            }
        }

        /// <summary>
        /// Sends one code point as Unicode key events: wVk is 0 and KEYEVENTF_UNICODE makes wScan
        /// carry a UTF-16 unit. Each unit gets a down and an up event, all sent in one SendInput
        /// call; 'A' gives 2 events, U+1D11E gives 4 (high down, high up, low down, low up).
        /// </summary>
        private void SendCharUnicode(int utf32)
        {
            try
            {
                // Convert from UTF-32 to UTF-16
                string utf16 = Char.ConvertFromUtf32(utf32);

                // The two branches build the same events and differ only in struct type and size.
                if (Is64BitPlatform())
                {
                    // Allocate a KEYBOARDINPUT for each UTF-16 char
                    Native.INPUT64[] keyboardInput = new Native.INPUT64[utf16.Length * 2];

                    // Send each UTF-16 char to the operating system
                    for (int i = 0; i < keyboardInput.Length; i = i + 2)
                    {
                        // Key act of character down
                        keyboardInput[i] = new Native.INPUT64
                        {
                            type = Native.INPUT_KEYBOARD,
                            ki = new Native.KEYBDINPUT
                            {
                                wVk = 0,
                                wScan = (short)utf16[i / 2],
                                time = 0,
                                dwFlags = Native.KEYEVENTF_UNICODE,
                                dwExtraInfo = IntPtr.Zero
                            }
                        };

                        // Key act of character up
                        keyboardInput[i + 1] = new Native.INPUT64
                        {
                            type = Native.INPUT_KEYBOARD,
                            ki = new Native.KEYBDINPUT
                            {
                                wVk = 0,
                                wScan = (short)utf16[i / 2],
                                time = 0,
                                dwFlags = Native.KEYEVENTF_UNICODE | Native.KEYEVENTF_KEYUP,
                                dwExtraInfo = IntPtr.Zero
                            }
                        };
                    }

                    // Make sure there was at least one KEYBOARDINPUT entry
                    if (keyboardInput.Length > 0)
                    {
                        // Send this complete sequence of characters to the operating system
                        uint retVal = Native.SendInput((uint)keyboardInput.Length, keyboardInput,
                            Marshal.SizeOf(typeof(Native.INPUT64)));
                    }
                }
                else
                {
                    // Allocate a KEYBOARDINPUT for each UTF-16 char
                    Native.INPUT32[] keyboardInput = new Native.INPUT32[utf16.Length * 2];

                    // Send each UTF-16 char to the operating system
                    for (int i = 0; i < keyboardInput.Length; i = i + 2)
                    {
                        // Key act of character down
                        keyboardInput[i] = new Native.INPUT32
                        {
                            type = Native.INPUT_KEYBOARD,
                            ki = new Native.KEYBDINPUT
                            {
                                wVk = 0,
                                wScan = (short)utf16[i / 2],
                                time = 0,
                                dwFlags = Native.KEYEVENTF_UNICODE,
                                dwExtraInfo = IntPtr.Zero
                            }
                        };

                        // Key act of character up
                        keyboardInput[i + 1] = new Native.INPUT32
                        {
                            type = Native.INPUT_KEYBOARD,
                            ki = new Native.KEYBDINPUT
                            {
                                wVk = 0,
                                wScan = (short)utf16[i / 2],
                                time = 0,
                                dwFlags = Native.KEYEVENTF_UNICODE | Native.KEYEVENTF_KEYUP,
                                dwExtraInfo = IntPtr.Zero
                            }
                        };
                    }

                    // Make sure there was at least one KEYBOARDINPUT entry
                    if (keyboardInput.Length > 0)
                    {
                        // Send this complete sequence of characters to the operating system
                        uint retVal = Native.SendInput((uint)keyboardInput.Length, keyboardInput,
                            Marshal.SizeOf(typeof(Native.INPUT32)));
                    }
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // For example, ConvertFromUtf32 throws this for negative values, values above
                // 0x10FFFF or surrogate code points; the character is logged and skipped, and the
                // rest of the text still goes out.
                logger.Info("Failed to send character - argument out of range");
            }
        }

        /// <summary>
        /// Raises CancelChanges with empty arguments; with no subscribers it does nothing.
        /// </summary>
        public ICommand CancelChangesCommand
        {
            get
            {
                if (cancelChangesCommand == null)
                {
                    cancelChangesCommand = new RelayCommand(x =>
                    {
                        if (CancelChanges != null)
                        {
                            CancelChanges(this, EventArgs.Empty);
                        }
                    });
                }

                return cancelChangesCommand;
            }
        }

        /// <summary>
        /// Reloads the selected entry by id; assigning through SelectedEntry also reloads Fields.
        /// Does nothing when nothing is selected.
        /// </summary>
        public void UpdateSelectedEntry()
        {
            if (SelectedEntry != null)
            {
                SelectedEntry = entryRepository.FindById(SelectedEntry.id);
            }
        }

        /// <summary>
        /// Reruns the current search synchronously on the calling thread and assigns Entries
        /// directly, without the debounce or the UI-thread hand-off used by SearchText.
        /// </summary>
        public void UpdateSearchResults()
        {
            var results = EntryRepository.FindStandardEntriesByTerm(SearchText);
            Entries = new ObservableCollection<Entry>(results);
        }
        /// <summary>
        /// NLog logger named after this class, shared by all instances.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Raised at the end of Search; being private, only code in this class can subscribe.
        /// </summary>
        private event EventHandler SearchComplete;
    }
}
