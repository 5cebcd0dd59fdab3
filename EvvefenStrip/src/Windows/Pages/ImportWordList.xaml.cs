namespace Evvefen.Strip.Windows.Pages
{
    using Commands;
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Core;
    using StripLib.Core.Extensions;
    using StripLib.Diceware;
    using StripLib.Model;
    using StripLib.Stats;
    using ModernWpf.Controls.Primitives;
    /// <summary>
    /// Interaction logic for ImportWordListPage.xaml
    /// </summary>
    public partial class ImportWordList : OnboardingPageFunction<OnboardingPageViewModel, OnboardingWindowViewModel>
    {
        private const string RedColor = "#DA5D5D";
        private const string RedBorderColor = "#690707";
        private const string CodebookBlueColor = "#146A94";

        private readonly WordList wordList = new WordList();
        private readonly SolidColorBrush AccentColorBrush = (SolidColorBrush)Application.Current.Resources["AccentColor"];
        private readonly SolidColorBrush TransparentBrush = new SolidColorBrush(Colors.Transparent);
        private readonly SolidColorBrush AccentLowFocusColorBrush = (SolidColorBrush)Application.Current.Resources["UIControlLowFocusBackgroundColor"];

        public ImportWordList(Window host, OnboardingPageViewModel model) : base(host, model)
        {
            InitializeComponent();

            // Runs on Loaded because the inner "Text" TextBox and "BorderElement" of each
            // AutoCompleteBox exist only once its template is applied.
            Loaded += (s, a) =>
            {
                // Same order as the XAML and GetAllTextValues, five boxes per group.
                var boxes = new[]
                {
                    Word1, Word2, Word3, Word4, Word5,
                    Word6, Word7, Word8, Word9, Word10,
                    Word11, Word12, Word13, Word14, Word15,
                    Word16, Word17, Word18, Word19, Word20
                };

                // Seems simpler to interact with the text box in a shared context and not reuse templates
                foreach (var box in boxes)
                {
                    var textBox = box.FindChildOfTypeByName<TextBox>("Text");
                    textBox.SetValue(TextBoxHelper.IsDeleteButtonVisibleProperty, false);
                    textBox.Style = (Style)Application.Current.Resources["CodebookDefaultTextBoxStyle"];
                    textBox.VerticalAlignment = VerticalAlignment.Center;
                    textBox.VerticalContentAlignment = VerticalAlignment.Center;

                    // ItemFilter replaces the box's own filtering, so suggestions are prefix
                    // matches against the fixed list.
                    box.ItemsSource = DicewareData.WORDS;
                    box.ItemFilter = dicewareWordFilter;

                    // Rejects any keystroke that would leave text no word starts with, so a box
                    // only ever holds a prefix of some word.
                    box.PreviewTextInput += LimitInputToDicewareWords;
                    DataObject.AddPastingHandler(box, ValidatePasteValue);

                    // These handlers are here and not XAML so we can customize based on the AutoCompleteBox itself
                    box.GotFocus += (sender, args) => SetActiveBorderGroup((AutoCompleteBox)sender);
                    // Leaving a box colors it by exact membership and re-checks the whole 20-word
                    // list.
                    box.LostFocus += (sender, args) => SetValidationState((AutoCompleteBox)sender);
                }

                // These indicate when an autocomplete selection is made
                Word1.DropDownClosed += (sender, args) => Focus(Word1, Word2, WordGroup.Group1);
                Word2.DropDownClosed += (sender, args) => Focus(Word2, Word3, WordGroup.Group1);
                Word3.DropDownClosed += (sender, args) => Focus(Word3, Word4, WordGroup.Group1);
                Word4.DropDownClosed += (sender, args) => Focus(Word4, Word5, WordGroup.Group1);
                Word5.DropDownClosed += (sender, args) => Focus(Word5, Word6, WordGroup.Group1);

                Word6.DropDownClosed += (sender, args) => Focus(Word6, Word7, WordGroup.Group2);
                Word7.DropDownClosed += (sender, args) => Focus(Word7, Word8, WordGroup.Group2);
                Word8.DropDownClosed += (sender, args) => Focus(Word8, Word9, WordGroup.Group2);
                Word9.DropDownClosed += (sender, args) => Focus(Word9, Word10, WordGroup.Group2);
                Word10.DropDownClosed += (sender, args) => Focus(Word10, Word11, WordGroup.Group2);

                Word11.DropDownClosed += (sender, args) => Focus(Word11, Word12, WordGroup.Group3);
                Word12.DropDownClosed += (sender, args) => Focus(Word12, Word13, WordGroup.Group3);
                Word13.DropDownClosed += (sender, args) => Focus(Word13, Word14, WordGroup.Group3);
                Word14.DropDownClosed += (sender, args) => Focus(Word14, Word15, WordGroup.Group3);
                Word15.DropDownClosed += (sender, args) => Focus(Word15, Word16, WordGroup.Group3);

                Word16.DropDownClosed += (sender, args) => Focus(Word16, Word17, WordGroup.Group4);
                Word17.DropDownClosed += (sender, args) => Focus(Word17, Word18, WordGroup.Group4);
                Word18.DropDownClosed += (sender, args) => Focus(Word18, Word19, WordGroup.Group4);
                Word19.DropDownClosed += (sender, args) => Focus(Word19, Word20, WordGroup.Group4);
                // The last box wraps back to the first.
                Word20.DropDownClosed += (sender, args) => Focus(Word20, Word1, WordGroup.Group4);

                HostModel.NextButtonText = StripLib.Properties.Resources.Next;
                HostModel.NextButtonVisible = Visibility.Visible;
                // Kept in step with RescueWordListValid by the PropertyChanged handler below.
                HostModel.NextButtonEnabled = Model.RescueWordListValid;
                HostModel.NextButtonCommand = new RelayCommand(x =>
                {
                    // Since validation happens with every keystroke this is always ready to go
                    var wordListText = GetAllTextValues();
                    // The key is derived again here. An error stays on this page with its message
                    // shown.
                    var keyResult = wordList.GetKey(wordListText);
                    if (keyResult.ErrorExists())
                    {
                        Model.ErrorMessage = keyResult.Error.ToLocalizedString();
                        return;
                    }

                    Model.ErrorMessage = string.Empty;
                    // When the command refuses the key, nothing is stored and the page does not
                    // navigate.
                    if (Model.StoreSyncKeyCommand.CanExecute(keyResult.Value))
                    {
                        StatsService.RecordEvent(StatsEventPayloadAction.SyncKeyWordListEntered);
                        Model.StoreSyncKeyCommand.Execute(keyResult.Value);
                        NavigateTo(new SyncKeyAvailablePage(Host, Model, StripLib.Properties.Resources.SyncKeyImported, StripLib.Properties.Resources.SyncKeyImportedIsReady));
                    }
                });

                Model.PropertyChanged += (sender, args) =>
                {
                    // Only changes to RescueWordListValid touch the button.
                    if (string.CompareOrdinal(args.PropertyName, nameof(Model.RescueWordListValid)) == 0)
                        HostModel.NextButtonEnabled = Model.RescueWordListValid;
                };

                // Focuses the inner TextBox so typing starts in the first word. The null check
                // covers a template without that part.
                FindChild<TextBox>(Word1, "Text")?.Focus();
            };
        }

        /// <summary>
        /// The AutoCompleteBox has a way to filter values we don't need to rely on the registered <see cref="PreviewTextInput"/> handler
        /// However, in the case of a paste event we don't want to filter the value until the pasteText is matched against our known word list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ValidatePasteValue(object sender, DataObjectPastingEventArgs e)
        {
            var allowPaste = false;
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
                return;

            var pasteText = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
            // A paste is kept only if it is a case-insensitive prefix of some word; an empty or
            // unmatched paste is cancelled.
            if (!string.IsNullOrEmpty(pasteText) && DicewareData.WORDS.Any(x => x.StartsWith(pasteText, StringComparison.CurrentCultureIgnoreCase)))
            {
                allowPaste = true;
                ValidateRescueWordList();
            }

            if (!allowPaste)
                e.CancelCommand();
        }

        private void LimitInputToDicewareWords(object sender, TextCompositionEventArgs e)
        {
            if (!(sender is AutoCompleteBox textBox))
                return;

            // An empty box tests only the typed characters.
            var textResult = "";
            if (string.IsNullOrEmpty(textBox.Text))
            {
                textResult = e.Text;
            }
            else
            {
                //Bugs happen where the unfiltered text does not include the user entered text
                //so the result only includes the autocompleted value as the start of the filter and
                //our filter ends up removing nearly everything from the dropdown
                if (FindChild<TextBox>(textBox, "Text") is TextBox tbx)
                {
                    // Text after the caret is ignored, so a selected autocomplete tail is not
                    // counted. With "ab" typed and a suggestion's remainder selected,
                    // SelectionStart is 2 and typing "c" tests "abc".
                    var prefix = tbx.Text.Substring(0, tbx.SelectionStart);
                    textResult = prefix + e.Text;
                }
            }

            // Case-insensitive, while the dropdown filter below is case-sensitive.
            var foundAny = DicewareData.WORDS.Any(x => x.StartsWith(textResult, StringComparison.CurrentCultureIgnoreCase));

            logger.Trace($"Any matches found for text:{textResult} result:{foundAny}");

            if (!foundAny)
                e.Handled = true;
            else
                base.OnPreviewTextInput(e);
        }

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private bool dicewareWordFilter(string term, object source)
        {
            // A case-sensitive, current-culture prefix match. The source items are the strings of
            // DicewareData.WORDS.
            return ((string)source).StartsWith(term);
        }

        /// <summary>
        /// Transitions the selected border between word groups and performs validation on the word group <see cref="WordGroup"/> that last focus on a valid word
        /// </summary>
        /// <param name="current">The current auto complete box with the newly entered word</param>
        /// <param name="next">The next textbox that should be focused</param>
        /// <param name="group">The word group that is being validated</param>
        private void Focus(AutoCompleteBox current, AutoCompleteBox next, WordGroup group)
        {
            // An empty box neither validates nor moves focus.
            if (string.IsNullOrEmpty(current.Text))
                return;

            // Needs an exact ordinal match. A partial or differently cased entry is cleared, and
            // focus still moves on.
            if (!DicewareData.WORDS.Any(x => string.CompareOrdinal(x, current.Text) == 0))
                current.Text = string.Empty;
            var groupText = GetWordGroupText(group);
            // The group is checked only once all five of its boxes hold text.
            var hasText = groupText.All(x => !string.IsNullOrEmpty(x));

            var parentBorder = FindParent<Border>(current);
            var parentPanel = FindParent<StackPanel>(current);
            // Accent colors are the default; they turn red only when the group check fails.
            var border = AccentColorBrush;
            var panel = AccentLowFocusColorBrush;
            var redBrush = GetBrushForColor(RedColor);
            var redBrushB = GetBrushForColor(RedBorderColor);

            if (hasText)
            {
                // Type parameters are not important here because we aren't using the result
                var result = new WordList().ValidateGroup(groupText);
                if (result.ErrorExists())
                {
                    border = redBrushB;
                    panel = redBrush;
                    Model.ErrorMessage = result.Error.ToLocalizedString();
                }
                else
                {
                    // Check other word groups that have valid words and see if those are still valid
                    // This is where we grudgingly accept that we aren't handling every use case (like an invalid group being changed to valid mid validation)
                    var otherGroups = new[] {WordGroup.Group1, WordGroup.Group2, WordGroup.Group3, WordGroup.Group4}.Except(new[] {group}).ToArray();
                    var errorExists = false;
                    foreach (var otherGroup in otherGroups)
                    {
                        var otherGroupText = GetWordGroupText(otherGroup);
                        // Groups with no text at all are skipped.
                        if (!otherGroupText.Any(x => !string.IsNullOrEmpty(x)))
                            continue;

                        result = wordList.ValidateGroup(otherGroupText);
                        if (result.ErrorExists())
                        {
                            Model.ErrorMessage = result.Error.ToLocalizedString();
                            errorExists = true;
                        }
                    }

                    // The message is cleared only when no other group reports an error.
                    if (!errorExists)
                        Model.ErrorMessage = string.Empty;
                }
            }

            // Only this group's border and panel are recolored. SetActiveBorderGroup keeps these
            // red brushes in place.
            parentBorder.BorderBrush = border;
            parentPanel.Background = panel;
            next.FindChildOfTypeByName<TextBox>("Text").Focus();

            // Runs after focus moves so the highlight follows the next box, which may be in
            // another group.
            SetActiveBorderGroup(next);
        }

        /// <summary>
        /// Set's the border of the current text entry group.  Indicates to the user what the selected word group is.
        /// </summary>
        /// <param name="current">The auto complete text box including the newly focused text box</param>
        private void SetActiveBorderGroup(AutoCompleteBox current)
        {
            var borders = new[] { BorderGroup1, BorderGroup2, BorderGroup3, BorderGroup4 };
            var panels = new[] { WordGroup1, WordGroup2, WordGroup3, WordGroup4 };
            var currentBorder = FindParent<Border>(current);
            var currentPanel = FindParent<StackPanel>(current);
            var redBrush = GetBrushForColor(RedColor);
            var redBrushBorder = GetBrushForColor(RedBorderColor);
            // Brushes are compared by color because GetBrushForColor returns a new instance on
            // each call, so reference equality would never match.
            var comparer = new SolidColorBrushComparer();

            foreach (var border in borders)
            {
                // Red error borders are left alone so a failed group stays marked while focus
                // moves. The cast assumes any existing brush is a SolidColorBrush.
                if (border.BorderBrush == null || !comparer.Equals((SolidColorBrush)border.BorderBrush, redBrushBorder))
                {
                    var highlight = border.Equals(currentBorder) ? AccentColorBrush : TransparentBrush;
                    border.BorderBrush = highlight;
                }
            }
            foreach(var panel in panels)
            {
                // Same rule for panels, keyed on the red background.
                if(panel.Background == null || !comparer.Equals((SolidColorBrush)panel.Background, redBrush))
                {
                    var highlight = panel.Equals(currentPanel) ? AccentLowFocusColorBrush : TransparentBrush;
                    panel.Background = highlight;
                }
            }
        }

        /// <summary>
        /// Sets the border of the text entry based on whether the word exists in the <see cref="DicewareData.WORDS"/> collection
        /// </summary>
        /// <param name="box">The AutoCompleteBox that needs highlighting</param>
        private void SetValidationState(AutoCompleteBox box)
        {
            var brushConverter = new BrushConverter();
            // Blue only for an exact entry in the word list.
            var colorCode = DicewareData.WORDS.Contains(box.Text) ? CodebookBlueColor : RedColor;
            var colorBrush = brushConverter.ConvertFromString(colorCode) as SolidColorBrush;

            // "BorderElement" is the single box's border inside its template, not the group
            // border.
            if (box.FindChildOfTypeByName<Border>("BorderElement") is Border b)
                b.BorderBrush = colorBrush;

            ValidateRescueWordList();
        }

        /// <summary>
        /// Updates the red error banner and <see cref="OnboardingPageViewModel.RescueWordListValid"/> based on whether the current rescue word list is in a valid state
        /// </summary>
        private void ValidateRescueWordList()
        {
            var wordList = new WordList();
            var result = GetAllTextValues();

            // Any empty or whitespace-only entry makes the list invalid and leaves the current
            // error message untouched.
            var entriesAreWords = result.Any(string.IsNullOrEmpty);
            if (entriesAreWords)
            {
                Model.RescueWordListValid = false;
                return;
            }

            // All 20 words are checked together. A failure shows its localized message.
            var listResult = wordList.GetKey(result);
            if (listResult.ErrorExists())
            {
                Model.RescueWordListValid = false;
                Model.ErrorMessage = listResult.Error.ToLocalizedString();
                return;
            }

            Model.RescueWordListValid = true;
            Model.ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Returns the text entered into the supplied word group
        /// </summary>
        /// <param name="group">The desired word group to pull text from</param>
        /// <returns>Word group text minus whitespace</returns>
        private string[] GetWordGroupText(WordGroup group)
        {
            // Order within each group is Word n to n+4, matching the phrase position.
            switch (group)
            {
                case WordGroup.Group1:
                    return new[] { Word1.Text.Trim(), Word2.Text.Trim(), Word3.Text.Trim(), Word4.Text.Trim(), Word5.Text.Trim() };
                case WordGroup.Group2:
                    return new[] { Word6.Text.Trim(), Word7.Text.Trim(), Word8.Text.Trim(), Word9.Text.Trim(), Word10.Text.Trim() };
                case WordGroup.Group3:
                    return new[] { Word11.Text.Trim(), Word12.Text.Trim(), Word13.Text.Trim(), Word14.Text.Trim(), Word15.Text.Trim() };
                case WordGroup.Group4:
                    return new[] { Word16.Text.Trim(), Word17.Text.Trim(), Word18.Text.Trim(), Word19.Text.Trim(), Word20.Text.Trim() };
                default:
                    // Only the four groups exist.
                    throw new ArgumentException("Unsupported word group requested");
            }
        }

        /// <summary>
        /// Returns the text entered into all the rescue word list entries
        /// </summary>
        /// <returns>An string array of all current text values minus whitespace</returns>
        private string[] GetAllTextValues()
        {
            // Word1 to Word20 in order defines the phrase order given to GetKey. Trimming turns
            // whitespace-only entries into empty strings.
            return new[]
            {
                Word1, Word2, Word3, Word4, Word5,
                Word6, Word7, Word8, Word9, Word10,
                Word11, Word12, Word13, Word14, Word15,
                Word16, Word17, Word18, Word19, Word20
            }.Select(x => x.Text.Trim()).ToArray();
        }

        /// <summary>
        /// Simple brush color converter
        /// </summary>
        /// <param name="colorCode">An HTML color code like #FFFFFF</param>
        /// <returns>A <see cref="SolidColorBrush"/> instance for the color code</returns>
        private SolidColorBrush GetBrushForColor(string colorCode)
        {
            var brushConverter = new BrushConverter();
            // Returns a fresh brush per call, or null when the conversion is not a
            // SolidColorBrush.
            return brushConverter.ConvertFromString(colorCode) as SolidColorBrush;
        }
    }
}
