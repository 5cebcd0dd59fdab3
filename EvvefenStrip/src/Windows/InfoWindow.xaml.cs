/*
 * Code-behind for a two-tab window, one tab for database information and one for customizing
 * labels (field types), with InfoWindowViewModel as its data context. The constructor binds the
 * view model and application events, and Window_Loaded then picks the starting tab, links
 * view-model callbacks to dialogs and grid behaviour, and sizes two grid columns by measuring
 * text. Edits in the field type grid are registered with the shared DefaultUnitOfWork, which is
 * committed when the window closes and before a merge. Continuations of those commits run on the
 * application's main-thread scheduler, so the dialogs and events they raise stay on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ModernWpf.Controls;
using NLog;
using Evvefen.Strip.Converters;
using Evvefen.Strip.Extensions;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using LibResources = Evvefen.StripLib.Properties.Resources;

namespace Evvefen.Strip.Windows {
    /// <summary>
    /// Interaction logic for InfoWindow.xaml
    /// </summary>
    public partial class InfoWindow {
        /// <summary>
        /// Public view model, also assigned as DataContext so the XAML bindings and this code share
        /// one instance.
        /// </summary>
        public InfoWindowViewModel Model;
        private readonly FieldTypeRepository fieldTypeRepository;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly StripLib.Core.IApplicationContext applicationContext;
        /// <summary>
        /// Added to the widest measured label name in Window_Loaded; a widest name of 120 gives a
        /// column width of 150.
        /// </summary>
        private double extraTextBoxColumnPadding = 30;
        /// <summary>
        /// Added to the widest measured mode text, which leaves extra room for the combo box.
        /// </summary>
        private double extraComboBoxColumnPadding = 60;
        /// <summary>
        /// Applied in Window_Loaded rather than in the constructor.
        /// </summary>
        private InfoWindowTab selectedTab;

        /// <summary>
        /// Opens on the database information tab.
        /// </summary>
        public InfoWindow(App application) : this(application, InfoWindowTab.DatabaseInformation) {
        }

        public InfoWindow(App application, InfoWindowTab tab) {
            this.applicationContext = application;
            this.selectedTab = tab;
            // Used only by sorting, to persist the new order indices.
            fieldTypeRepository = new FieldTypeRepository(application.Connection.DatabaseConnection);
            DataContext = (Model = new InfoWindowViewModel(application));

            application.ModelUpdated += ModelReset;
            // Removes the ModelUpdated handler on close, so the application event stops calling
            // into this window.
            Closing += (s, a) => application.ModelUpdated -= ModelReset;
            // Input is disabled while a sync runs and re-enabled when it ends.
            applicationContext.SyncBeginning += (s, a) => { IsEnabled = false; };
            applicationContext.SyncEnded += (s, a) => { IsEnabled = true; };
            // Forces a redraw on activation at Send priority, ahead of other queued dispatcher
            // work.
            Activated += (s, a) => Dispatcher.Invoke(InvalidateVisual, System.Windows.Threading.DispatcherPriority.Send);
            InitializeComponent();
        }

        /// <summary>
        /// Reloads the view model whenever the application reports an update; the bool argument is
        /// not used.
        /// </summary>
        private void ModelReset(object sender, bool arg) {
            Model.Reset();
        }

        /// <summary>
        /// Shows the chosen tab's panel, collapses the other and keeps the navigation selection in
        /// step; any other value changes nothing.
        /// </summary>
        private void SetSelectedTab(InfoWindowTab tab) {
            switch (tab) {
                case InfoWindowTab.DatabaseInformation:
                    NavigationView.SelectedItem = DatabaseInformationNavigationViewItem;
                    DatabaseInformationStackPanel.Visibility = Visibility.Visible;
                    CustomizeLabelsStackPanel.Visibility = Visibility.Collapsed;
                    break;
                case InfoWindowTab.CustomizeLabels:
                    NavigationView.SelectedItem = CustomizeLabelsNavigationViewItem;
                    DatabaseInformationStackPanel.Visibility = Visibility.Collapsed;
                    CustomizeLabelsStackPanel.Visibility = Visibility.Visible;
                    break;
                default:
                    break;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            SetSelectedTab(selectedTab);
            // After the view model adds a field type, focus moves to the first column of the
            // selected row, which is scrolled into view and opened for editing so the name can be
            // typed straight away.
            Model.AddFieldType += (target, data) => {
                FieldTypeDataGrid.Focus();
                var cellInfo = new DataGridCellInfo(Model.SelectedFieldType, FieldTypeDataGrid.Columns[0]);
                FieldTypeDataGrid.CurrentCell = cellInfo;
                FieldTypeDataGrid.ScrollIntoView(Model.SelectedFieldType);
                FieldTypeDataGrid.BeginEdit();
            };
            // The view model calls this before deleting; the message gets the name and the count
            // of fields of that type, and only an explicit Yes returns true, so a closed dialog
            // (null) counts as no.
            Model.ConfirmDeleteFieldType =
                (fieldType, fieldCount) => {
                    var name = fieldType.name;
                    var message = string.Format(LibResources.ConfirmDeleteFieldMessageTemplate, name, fieldCount);
                    bool? confirmed =
                        new MessageBoxDialog(LibResources.ConfirmDelete, message, MessageBoxIcon.Question) {
                            Owner = this,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            Yes = { Content = LibResources.CapitalYes },
                            No = { Content = LibResources.CapitalNo },
                            Details = { Visibility = Visibility.Collapsed }
                        }.ShowDialog();
                    return confirmed.HasValue && (bool)confirmed;
                };
            Model.CancelChanges += (s, a) => Close();
            Model.MergeFieldType += MergeSelectedFieldType;
            // On close, pending changes are committed, and after the commit task finishes
            // ModelUpdated is raised with true on the main thread so other views reload.
            Closing += (s, a) => {
                var scheduler = applicationContext.MainThreadScheduler;
                DefaultUnitOfWork.Instance.Commit().ContinueWith(t => {
                    applicationContext.RaiseModelUpdated(this, true);
                }, scheduler);
            };
            // The sync key window opens only if the credential window confirms the entered text
            // matches the application password by ordinal comparison; it is shown modeless.
            Model.DisplaySyncKey += (s, a) => {
                bool? authorized =
                    new CredentialInputWindow(applicationContext, LibResources.PleaseEnterYourMasterPassword, LibResources.MasterPasswordRequiredToViewSyncKey, (p) => string.CompareOrdinal(applicationContext.Password, p) == 0) {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    }.ShowDialog();
                if (authorized != null && (bool)authorized) {
                    new SyncKeyDisplayWindow(applicationContext) {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    }.Show();
                }
            };
            // Each field type's name and its mode's display text from ModeNameConverter are
            // measured, and the largest of each sets the two column widths.
            var converter = new ModeNameConverter();
            var largestLength = 0.0;
            var largestComboBoxValueLength = 0.0;
            foreach (var fieldType in Model.FieldTypes) {
                var newLength = MeasureString(fieldType.name);
                if (newLength > largestLength) largestLength = newLength;
                var comboBoxValue = (string)converter.Convert(fieldType.mode, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture);
                var newComboBoxValueLength = MeasureString(comboBoxValue);
                if (newComboBoxValueLength > largestComboBoxValueLength) largestComboBoxValueLength = newComboBoxValueLength;
            }
            LabelNameColumn.Width = new DataGridLength(largestLength + extraTextBoxColumnPadding);
            ModeNameColumn.Width = new DataGridLength(largestComboBoxValueLength + extraComboBoxColumnPadding);
        }

        /// <summary>
        /// Commits first so the merge window sees saved data, then opens it from the continuation
        /// on the main thread; a successful merge reloads the view model.
        /// </summary>
        private void MergeSelectedFieldType(object sender, EventArgs e) {
            var scheduler = applicationContext.MainThreadScheduler;
            DefaultUnitOfWork.Instance.Commit().ContinueWith(t => {
                bool? merged =
                    new MergeFieldTypeWindow(applicationContext, Model.SelectedFieldType) {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    }.ShowDialog();

                if (merged != null && (bool)merged) Model.Reset();
            }, scheduler);
        }

        /// <summary>
        /// Registers the row's model with the unit of work when editing starts, so the next commit
        /// picks up its changes; rows that are not ModelBase are skipped.
        /// </summary>
        private void FieldTypeDataGrid_OnPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e) {
            var model = e.Row.Item as ModelBase;
            if (model == null) return;
            ((UnitOfWork)DefaultUnitOfWork.Instance).Register(new[] { model });
        }

        /// <summary>
        /// Registers the row again as editing ends.
        /// </summary>
        private void FieldTypeDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) {
            ((UnitOfWork)DefaultUnitOfWork.Instance).Register(new[] { e.Row.Item as ModelBase });
        }

        /// <summary>
        /// While the text equals the default field type name it is all selected, so typing replaces
        /// it; otherwise a caret left at position 0 is moved to the end.
        /// </summary>
        private void LabelName_OnGotFocus(object sender, RoutedEventArgs e) {
            var label = (TextBox)sender;
            label.TextChanged += (o, args) => {
                if (label.Text == FieldType.Defaults.Name) {
                    label.SelectAll();
                } else if (label.CaretIndex == 0) // bring caret to the end
                    label.CaretIndex = label.Text.Length;
            };
        }

        /// <summary>
        /// Ignores which column was clicked: it flips the stored direction, orders by name,
        /// renumbers idx from 0, saves the indices, replaces the list and saves the model. With
        /// names B, A, C going to descending, C gets 0, B 1 and A 2. Marking the event handled
        /// stops the grid's own sort.
        /// </summary>
        private void FieldTypeDataGrid_OnSorting(object sender, DataGridSortingEventArgs e) {
            Model.FieldTypeSortDirection = Model.FieldTypeSortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            var sortedFieldTypes = Model.FieldTypeSortDirection == ListSortDirection.Ascending ? Model.FieldTypes.OrderBy(ft => ft.name).ToList() : Model.FieldTypes.OrderByDescending(ft => ft.name).ToList();
            sortedFieldTypes.EachWithIndex((fieldtype, index) => fieldtype.idx = index);
            fieldTypeRepository.SaveIndices(sortedFieldTypes);
            Model.FieldTypes = sortedFieldTypes;
            Model.Save();
            e.Handled = true;
        }

        /// <summary>
        /// The menu item's Tag carries the remote to delete, and the delete command runs only after
        /// an explicit Yes.
        /// </summary>
        private void DeleteChangesetRemote_Click(object sender, RoutedEventArgs e) {
            var button = (MenuItem)sender;
            if (button == null) return;
            var remote = (ChangesetRemote)button.Tag;
            if (remote == null) return;
            var message = string.Format(LibResources.ConfirmDeleteRemoteChangesetMessage, remote.Name, remote.UUID);
            bool? confirmed =
                new MessageBoxDialog(LibResources.ConfirmDelete, message, MessageBoxIcon.Question) {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Yes = { Content = LibResources.CapitalYes },
                    No = { Content = LibResources.CapitalNo },
                    Details = { Visibility = Visibility.Collapsed }
                }.ShowDialog();
            if (confirmed != null && (bool)confirmed) {
                Model.DeleteChangesetRemoteCommand.Execute(remote);
            }
        }

        /// <summary>
        /// Maps the invoked navigation item to its tab; other items are ignored.
        /// </summary>
        private void NavigationView_OnItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args) {
            if (args.InvokedItemContainer == DatabaseInformationNavigationViewItem) {
                SetSelectedTab(InfoWindowTab.DatabaseInformation);
            } else if (args.InvokedItemContainer == CustomizeLabelsNavigationViewItem) {
                SetSelectedTab(InfoWindowTab.CustomizeLabels);
            }
        }

        /// <summary>
        /// Estimates the width of the text as shown in a TextBox: the font family comes from the
        /// main window, the size from the FontSize setter of CodebookDefaultLabelStyle and the DPI
        /// from this window, and a fresh TextBox's padding and margin are added. A null value is
        /// measured as empty.
        /// </summary>
        private double MeasureString(string value) {
            var textBox = new TextBox();
            value = value ?? string.Empty;
            var font = System.Windows.Application.Current.MainWindow.FontFamily;
            var fontSizeSetter =
                    ((Style)System.Windows.Application.Current.FindResource("CodebookDefaultLabelStyle")).Setters.OfType<Setter>().FirstOrDefault(x => x.Property.Name.Contains("FontSize"));
            var fontSize = fontSizeSetter != null ? (double)fontSizeSetter.GetValue(this) : double.MinValue;
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var t = new FormattedText(value, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(font, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch), fontSize, Brushes.Black, pixelsPerDip);

            return t.Width + textBox.Padding.Left + textBox.Padding.Right + textBox.Margin.Left + textBox.Margin.Right;
        }

    }

}
