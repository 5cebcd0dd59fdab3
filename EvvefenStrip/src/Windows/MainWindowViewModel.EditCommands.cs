/*
 * Builds the view model's editing, import, export and clipboard commands. Each command is created
 * on first access of its property and then cached in a backing field. Many commands change
 * view-model state such as the selection, AllowEdit, or the Entries, Fields and FieldTypes
 * collections, and then raise an event so the window can react. Deletions, new fields and favorite
 * changes are handed to DefaultUnitOfWork.Instance. Outside edit mode, deletions are committed at
 * once and finished in a continuation on ApplicationContext.MainThreadScheduler. Import and the
 * three exports share one shape: a first step that raises OpenFile or SaveFile and stops when
 * FileName is empty, a work step, and completion and failure steps that end the long-running
 * operation and then set Status or raise Error.
 */
namespace Evvefen.Strip.Windows
{
    using Commands;
    using Controls;
    using Core;
    using Data;
    using Images;
    using Microsoft.Win32;
    using StripLib.Properties;
    using StripLib.Core;
    using StripLib.Core.Extensions;
    using StripLib.Data;
    using StripLib.Export;
    using StripLib.Import;
    using StripLib.Model;
    using StripLib.Stats;
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Security.Cryptography;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;

    public partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Pastes the clipboard text into the TextBox passed as the command parameter, replacing
        /// its selection. A parameter that is not a TextBox makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public ICommand PasteClipboardCommand
        {
            get
            {
                if (_pasteClipboardCommand == null)
                {
                    _pasteClipboardCommand = new RelayCommand(
                        x =>
                        {
                            var textBox = (TextBox)x;
                            
                            // The selection is read from the TextBox's Tag rather than from the
                            // control itself. When Tag holds no SelectionRange, an empty range at
                            // the caret is used, so the paste becomes a plain insertion.
                            var selectionRange = textBox.Tag as SelectionRange;
                            if (selectionRange == null)
                            {
                                selectionRange = new SelectionRange
                                {
                                    Start = textBox.CaretIndex,
                                    End = textBox.CaretIndex
                                };
                            }

                            var clipboardText = _clipboard.GetData();
                            var text = textBox.Text;

                            // Example: text "abcdef", Start 1, End 3, clipboard "XY". Remove(1, 2)
                            // gives "adef", Insert(1, "XY") gives "aXYdef", and the caret lands at
                            // 1 + 2 = 3, right after the pasted text.
                            if (selectionRange.ContainsTextSelection())
                            {
                                text = text.Remove(selectionRange.Start, selectionRange.End - selectionRange.Start);
                            }
                            text = text.Insert(selectionRange.Start, clipboardText);
                            textBox.Text = text;
                            textBox.CaretIndex = selectionRange.Start + clipboardText.Length;
                            return;
                        },
                        y =>
                        {
                            // The command is enabled only while the clipboard holds non-empty
                            // text, so the execute step never inserts an empty or null string.
                            return !string.IsNullOrEmpty(_clipboard.GetData());
                        });
                }
                return _pasteClipboardCommand;
            }
        }

        public event EventHandler DisplayDatabaseInformation;
        /// <summary>
        /// These one-line commands do no work of their own; each only raises its event for the
        /// window to handle. They have no can-execute delegate, and ViewPreferences always asks for
        /// the General tab.
        /// </summary>
        public ICommand DatabaseInformationCommand { get { return databaseInformationCommand ?? (databaseInformationCommand = new RelayCommand(x => { DisplayDatabaseInformation?.Invoke(this, EventArgs.Empty); })); } }

        public ICommand CustomizeLabelsCommand { get { return _customizeLabelsCommand ?? (_customizeLabelsCommand = new RelayCommand(x => { CustomizeLabels?.Invoke(this, EventArgs.Empty); })); } }

        public ICommand ViewPreferencesCommand { get { return _viewPreferencesCommand ?? (_viewPreferencesCommand = new RelayCommand(x => { ViewPreferences?.Invoke(this, PreferencesTab.General); })); } }

        public ICommand GeneratePasswordCommand { get { return _generatePasswordCommand ?? (_generatePasswordCommand = new RelayCommand(x => { GeneratePassword?.Invoke(this, EventArgs.Empty); })); } }

        public ICommand FindCommand { get { return _findCommand ?? (_findCommand = new RelayCommand(o => { FindEvent?.Invoke(this, EventArgs.Empty); })); } }

        public ICommand AddCategoryCommand
        {
            get
            {
                // SelectedCategory is replaced with a blank Category before AddCategory is raised,
                // so handlers see the new, empty category as the selection. The command is
                // disabled while the sync lock is held.
                return _addCategoryCommand ?? (_addCategoryCommand = new RelayCommand(o => {
                    SelectedCategory = new Category();
                    AddCategory?.Invoke(this, EventArgs.Empty);
                },
                o => !ApplicationContext.SyncLockHeld));
            }
        }

        public event EventHandler EditCategory;
        public event EventHandler EditCategoryComplete;
        public ICommand EditCategoryCommand
        {
            get
            {
                // Editing needs a selected category and is blocked while
                // ApplicationContext.SyncLockHeld is true.
                return _editCategoryCommand ?? (_editCategoryCommand = new RelayCommand(o => { EditCategory?.Invoke(this, EventArgs.Empty); },
                                                                                        o => SelectedCategory != null && !ApplicationContext.SyncLockHeld));
            }
        }

        public event EventHandler DeleteCategory;
        public ICommand DeleteCategoryCommand
        {
            get
            {
                return _deleteCategoryCommand ?? (_deleteCategoryCommand = new RelayCommand(o =>
                {
                    // The parameter is the list of categories to delete. With no
                    // ConfirmDeleteCategory handler the deletion goes ahead unasked; a handler
                    // returning false cancels it before anything is registered.
                    var categories = (IList)o;
                    if (ConfirmDeleteCategory != null && !ConfirmDeleteCategory(categories))
                    {
                        return;
                    }

                    // A count of 1 uses the singular title DeletingCategory; 2 or more use
                    // DeletingCategories.
                    string title = categories.Count > 1 ? Resources.DeletingCategories : Resources.DeletingCategory;

                    LongRunningOperationStarted?.Invoke(this, new LongRunningOperationArgs
                    {
                        Title = title,
                        ConcurrentEditsAllowed = false
                    });

                    // Every category is registered for deletion before the single Commit, so all
                    // of them go through one commit.
                    foreach (Category category in categories)
                    {
                        DefaultUnitOfWork.Instance.RegisterDeleted(category);
                    }

                    var taskScheduler = ApplicationContext.MainThreadScheduler;
                    // The continuation runs on the main thread scheduler because it raises UI
                    // events. It runs on success and failure alike, so LongRunningOperationEnded
                    // is always raised once the commit task finishes; the categories leave the
                    // view only when the commit succeeded.
                    DefaultUnitOfWork.Instance.Commit().ContinueWith(t =>
                    {
                        // Categories are removed from the view and DeleteCategory is raised only
                        // when the commit task's result is true.
                        if (t.Result)
                        {
                            RemoveCategories(categories);
    
                            DeleteCategory?.Invoke(this, EventArgs.Empty);
                        }
                        LongRunningOperationEnded?.Invoke(this, EventArgs.Empty);
                    }, taskScheduler);
                },
                o => !AllowEdit && SelectedCategory != null));
            }
        }

        public event EventHandler AddNoteEntry;
        public ICommand AddNoteEntryCommand
        {
            get
            {
                return _addNoteEntryCommand ?? (_addNoteEntryCommand = new RelayCommand(o =>
                {
                    // The note entry takes its category id from SelectedCategory, which the
                    // can-execute check guarantees is not null. It gets a fixed notepad icon and
                    // is flagged IsNote.
                    var entry = new Entry
                    {
                        category_id = SelectedCategory.id,
                        IsNote = true,
                        image = "icon_notepad.png"
                    };

                    // The note's one field has index 0 and no field type. It is linked to the
                    // entry by object, by id and by tracking id.
                    var field = new Field
                    {
                        idx = 0,
                        FieldType = null,
                        Entry = entry,
                        entry_id = entry.id,
                        EntryTrackingId = entry.TrackingId
                    };

                    // EditBegin is called only on the switch from viewing to editing, so adding a
                    // second item while already in edit mode does not call it again.
                    if (!AllowEdit)
                    {
                        AutoLock.Instance.EditBegin();
                    }
                    AllowEdit = true;
                    this.Entries.Add(entry);

                    SelectedEntry = entry;
                    SelectedField = field;

                    // Only the field is registered with the unit of work here; the entry is added
                    // to Entries and selected but is not passed to Register.
                    DefaultUnitOfWork.Instance.Register(field);

                    // Both AddNoteEntry and AddField are raised, so handlers for adding a field
                    // also run for the note's field.
                    AddNoteEntry?.Invoke(this, EventArgs.Empty);
                    AddField?.Invoke(this, EventArgs.Empty);
                },
                o => SelectedCategory != null));
            }
        }

        public event EventHandler AddEntry;
        public ICommand AddEntryCommand
        {
            get
            {
                return _addEntryCommand ?? (_addEntryCommand = new RelayCommand(o =>
                {
                    // The search text is cleared before the new entry is created and added.
                    SearchText = string.Empty;

                    // The new entry copies the selected category, its id and its image, so it
                    // starts with the category's icon. Unlike a note, it gets no field here.
                    var entry = new Entry
                    {
                        Category = SelectedCategory,
                        category_id = SelectedCategory.id,
                        image = SelectedCategory.image,
                    };

                    // Same edit-mode switch as for notes: EditBegin runs once on entering edit
                    // mode, and later adds keep AllowEdit true.
                    if (!AllowEdit)
                    {
                        AutoLock.Instance.EditBegin();
                    }
                    AllowEdit = true;
                    this.Entries.Add(entry);
             
                    SelectedEntry = entry;

                    AddEntry?.Invoke(this, EventArgs.Empty);
                },
                o => SelectedCategory != null));
            }
        }

        public event EventHandler DeleteEntry;
        public ICommand DeleteEntryCommand
        {
            get
            {
                return _deleteEntryCommand ?? (_deleteEntryCommand = new RelayCommand(o =>
                {
                    // The parameter is the list of entries to delete. A missing ConfirmDeleteEntry
                    // handler counts as consent; a handler returning false skips the whole block.
                    var selectedEntries = (System.Collections.IList)o;
                    if (ConfirmDeleteEntry == null || ConfirmDeleteEntry(selectedEntries))
                    {
                        {
                            // A count of 1 uses DeletingEntry; more than one uses DeletingEntries.
                            string title = selectedEntries.Count > 1 ? Resources.DeletingEntries : Resources.DeletingEntry;

                            LongRunningOperationStarted?.Invoke(this, new LongRunningOperationArgs
                            {
                                Title = title,
                                ConcurrentEditsAllowed = false
                            });

                            var taskScheduler = ApplicationContext.MainThreadScheduler;
                            foreach (Entry entry in selectedEntries)
                            {
                                // Each entry's fields are looked up through fieldRepository and
                                // registered for deletion before the entry itself, so the unit of
                                // work holds the fields first and then their entry.
                                var fields = fieldRepository.FindByEntryId(entry.id);
                                fields.EachWithIndex((f, i) =>
                                {
                                    DefaultUnitOfWork.Instance.RegisterDeleted(f);
                                });
                                DefaultUnitOfWork.Instance.RegisterDeleted(entry);
                            }

                            if (!AllowEdit)
                            {
                                // When not editing, the deletions are committed first and the
                                // entries leave Entries only in the continuation, on the main
                                // thread scheduler, and only when the commit succeeded.
                                // ContinueWith without options runs either way, so the
                                // long-running operation is always ended.
                                DefaultUnitOfWork.Instance.Commit().ContinueWith(t =>
                                {
                                    if (!t.Result)
                                    {
                                        LongRunningOperationEnded?.Invoke(this, EventArgs.Empty);
                                        return;
                                    }

                                    // The loop runs from the last index down to 0. If removing an
                                    // entry from Entries also shrinks the passed selection list,
                                    // the lower indexes that are still to be visited stay valid.
                                    for (int i = selectedEntries.Count - 1; i >= 0; i--)
                                    {
                                        var entry = (Entry)selectedEntries[i];
                                        Entries.Remove(entry);
                                    }

                                    LongRunningOperationEnded?.Invoke(this, EventArgs.Empty);

                                    DeleteEntry?.Invoke(this, EventArgs.Empty);

                                }, taskScheduler);
                            }
                            else
                            {
                                // In edit mode nothing is committed here: the deletions stay
                                // registered in the unit of work, and the entries leave Entries at
                                // once on the calling thread. The long-running operation is ended
                                // and DeleteEntry is raised right away.
                                for (int i = selectedEntries.Count - 1; i >= 0; i--)
                                {
                                    var entry = (Entry)selectedEntries[i];
                                    Entries.Remove(entry);
                                }

                                LongRunningOperationEnded?.Invoke(this, EventArgs.Empty);
                                DeleteEntry?.Invoke(this, EventArgs.Empty);
                            }
                        }
                    }

                    return;

                },
                o => SelectedEntry != null));
            }
        }

        public event EventHandler AddField;
        public ICommand AddFieldCommand
        {
            get
            {
                return _addFieldCommand ?? (_addFieldCommand = new RelayCommand(o =>
                {
                    // The first item of FieldTypes is the default type. When the list is empty, a
                    // field type named "Unknown" with index 0 and mode Field is created, added and
                    // saved through fieldTypeRepository. It is saved before its id is read into
                    // type_id.
                    var type = FieldTypes.FirstOrDefault();
                    if (type == null)
                    {
                        var newFieldType = new FieldType
                        {
                            name = "Unknown",
                            idx = 0,
                            mode = FieldType.Modes.Field
                        };

                        this.FieldTypes.Add(newFieldType);
                        fieldTypeRepository.Save(newFieldType);
                        type = newFieldType;
                    }

                    // The new field's index is the current field count, so it goes at the end.
                    // With 3 fields holding indexes 0 to 2, the new one gets 3.
                    var idx = Fields.Count;

                    var field = new Field
                    {
                        idx = idx,
                        entry_id = SelectedEntry.id,
                        type_id = type.id,
                        FieldType = type,
                        EntryTrackingId = SelectedEntry.TrackingId
                    };

                    DefaultUnitOfWork.Instance.Register(field);

                    // A sort description using FieldTypesSortKey and FieldTypesSortDirection is
                    // added to FieldTypes' default view. The view is moved to its first item,
                    // which then replaces the field's FieldType.
                    var view = CollectionViewSource.GetDefaultView(this.FieldTypes);
                    view.SortDescriptions.Add(new SortDescription(FieldTypesSortKey, FieldTypesSortDirection));
                    view.MoveCurrentToFirst();
                    field.FieldType = (FieldType)view.CurrentItem;

                    Fields.Add(field);
                    SelectedField = field;

                    AddField?.Invoke(this, EventArgs.Empty);
                },
                o => AllowEdit && SelectedEntry != null && SelectedEntry.IsStandardEntry));
            }
        }

        public event EventHandler DeleteField;
        public ICommand DeleteFieldCommand
        {
            get
            {
                return _deleteFieldCommand ?? (_deleteFieldCommand = new RelayCommand(o =>
                {
                    // The null check covers direct calls of Execute, which bypass the can-execute
                    // delegate. The field is held in a local because SelectedField is cleared
                    // before the field is registered for deletion and removed from Fields.
                    if (SelectedField != null)
                    {
                        var field = SelectedField;
                        SelectedField = null;

                        DefaultUnitOfWork.Instance.RegisterDeleted(field);
                        Fields.Remove(field);

                        DeleteField?.Invoke(this, EventArgs.Empty);
                    }
                },
                o => AllowEdit && SelectedEntry != null && SelectedEntry.IsStandardEntry && SelectedField != null));
            }
        }

        public event EventHandler EditEntry;
        public event EventHandler EditEntryCancelled;
        public ICommand EditEntryCommand
        {
            get
            {
                return _editEntryCommand ?? (_editEntryCommand = new RelayCommand(o =>
                {
                    AllowEdit = true;
                    // The command parameter, not the view model, is passed as the event sender, so
                    // EditEntry handlers receive whatever the view bound as the parameter.
                    EditEntry?.Invoke(o, EventArgs.Empty);
                },
                o => SelectedEntry != null && !AllowEdit));
            }
        }

        public event EventHandler SaveEntry;
        public IAsyncCommand SaveCommand
        {
            get
            {
                if (saveCommand == null)
                {
                    saveCommand = new AsyncCommand(
                        () =>
                        {
                            // AllowEdit is cleared on the calling thread before the task starts.
                            // SaveEntry is then raised on a thread-pool thread through Task.Run,
                            // so its handlers run off the UI thread.
                            AllowEdit = false;
                            return Task.Run(() =>
                            {
                                SaveEntry?.Invoke(this, EventArgs.Empty);
                            });
                        },
                        () => SelectedEntry != null && AllowEdit);
                }
                return saveCommand;
            }
        }

        public event EventHandler<IList> ToggleFavoriteEntry;
        public ICommand ToggleFavoriteEntryCommand
        {
            get
            {
                return _toggleFavoriteEntryCommand ?? (_toggleFavoriteEntryCommand = new RelayCommand(o =>
                {
                    var selectedEntries = (System.Collections.IList)o;
                    var entries = selectedEntries;
                    foreach (Entry entry in entries)
                    {
                        // Each entry is registered with the unit of work before its IsFavorite
                        // flag is flipped, so the change is recorded against a tracked entry.
                        DefaultUnitOfWork.Instance.Register(entry);

                        entry.IsFavorite = !entry.IsFavorite;

                        // In edit mode or debug mode the Touch step is skipped, and the entry
                        // keeps whatever tracking state the flag flip leaves.
                        if (!AllowEdit && !ApplicationContext.DebugMode)
                        {
                            // to avoid marking the entry as changed when we only intend to set the favorite flag
                            // we call touch here to prevent the shadow pass from copying the entry and also mark it
                            // as not having been touched.
                            entry.Touch();
                            entry.Touched = false;
                        }
                    }

                    // ToggleFavoriteEntry receives the same list that was toggled.
                    ToggleFavoriteEntry?.Invoke(this, entries);
                },
                o => SelectedEntry != null));
            }
        }

        public IAsyncCommand ResetCommand
        {
            get
            {
                return _resetCommand ?? (_resetCommand = new AsyncCommand(
                    () =>
                    {
                        // All three steps run on a thread-pool thread in this order. AllowEdit is
                        // cleared first, then EditEntryCancelled and then editCancelledRequested
                        // are raised, so handlers already see editing switched off.
                        return Task.Run(() =>
                        {
                            AllowEdit = false;
                            EditEntryCancelled?.Invoke(this, EventArgs.Empty);
                            editCancelledRequested?.Invoke(this, EventArgs.Empty);
                        });
                    },
                    () => SelectedEntry != null && AllowEdit));
            }
        }

        public ICommand ToggleSyncLockCommand
        {
            get
            {
                return _toggleSyncLockCommand ?? (_toggleSyncLockCommand = new RelayCommand(o =>
                    {
                        // The command is always enabled. Each run flips the lock: it releases a
                        // lock that is held and requests one otherwise.
                        if (ApplicationContext.SyncLockHeld)
                        {
                           
                            ApplicationContext.ReleaseSyncLock();
                        }
                        else
                        {
                            ApplicationContext.RequestSyncLock();
                        }
                    },
                    o => true));
            }
        }

        public event EventHandler OpenFile;
        public ICommand ImportCommand
        {
            get
            {
                // AsyncRelayCommand receives five delegates here: a start step returning bool, a
                // work step writing e.Result, a can-execute check, a completion step receiving the
                // result, and a failure step receiving the exception.
                return _importCommand ?? (_importCommand = new AsyncRelayCommand(
                    () => {
                            // FileName is read right after OpenFile is raised. An empty or null
                            // name returns false without raising LongRunningOperationStarted, and
                            // a set name starts the operation titled with the full path.
                            OpenFile?.Invoke(this, EventArgs.Empty);

                            if (string.IsNullOrEmpty(FileName))
                            {
                                return false;
                            }
                            else
                            {
                                LongRunningOperationStarted?.Invoke(this, new LongRunningOperationArgs
                                {
                                    Title = "Importing " + FileName,
                                    ConcurrentEditsAllowed = false
                                });
                                return true;
                            }
                          },
                    e => {
                            Either<Error, Unit> result = null;
                            // The work step checks FileName again. When it is empty, result stays
                            // null and e.Result is never set.
                            if (!string.IsNullOrEmpty(FileName))
                            {
                                using (var reader = new CsvFileReader(FileName))
                                {
                                    // The importer reads the CSV through the reader and writes
                                    // through this view model's Context. Its list of valid icons
                                    // is built from IconSet.
                                    var importer = new EntryImporter()
                                    {
                                        Connection = this.Context,
                                        Reader = reader,
                                        ValidIcons = new IconSet().ToList()
                                    };

                                    result = importer.Import(); 
                                    // An import error is shown in a modal dialog with only an OK
                                    // button. The dialog is built inside RunOnUiThread because WPF
                                    // windows must be created on the dispatcher thread.
                                    if (result.ErrorExists())
                                    {
                                        ApplicationContext.RunOnUiThread(() =>
                                        {
                                            var dialog = new MessageBoxDialog("Import Failure", result.Error.Message, MessageBoxIcon.Error)
                                            {
                                                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                                Owner = Application.Current.MainWindow,
                                                Yes = { Content = Resources.OK },
                                                No = { Visibility = Visibility.Collapsed },
                                                Details = { Visibility = Visibility.Collapsed }
                                            };
                                            dialog.ShowDialog();
                                        });
                                    }

                                    // The Either is stored even when it holds an error. The
                                    // completion step can then tell an error from success by the
                                    // result rather than by an exception.
                                    e.Result = result;
                                }
                            }
                    },
                    () => {
                            return !ApplicationContext.SyncLockHeld;
                          },
                    o => {
                            LongRunningOperationEnded?.Invoke(this, EventArgs.Empty);

                            // Completion always ends the long-running operation and calls Reset
                            // before choosing the status. A null result, for instance when the
                            // work step skipped the import, counts as ImportComplete. An error in
                            // the Either sets ImportError.
                            Reset();

                            Either<Error,Unit> result = o as Either<Error,Unit>;
                            if (result != null)
                            {
                                Status = result.ErrorExists() ? Resources.ImportError : Resources.ImportComplete;
                            }
                            else
                            {
                                Status = Resources.ImportComplete;
                            }

                            StatsService.RecordEvent(StatsEventPayloadAction.Import);
                    },
                    e => {
                            // On an exception the status is cleared and only the file name is
                            // shown. For a FileName of "C:\\data\\list.csv", FileInfo.Name gives
                            // "list.csv". The message is the formatted FileImportError text, a
                            // blank line, then the exception message.
                            Status = string.Empty;

                            var filename = new FileInfo(FileName).Name;
                            LongRunningOperationEnded?.Invoke(this, EventArgs.Empty);
                            var messageFormat = string.Format(Resources.FileImportError, filename);
                            var message = $"{messageFormat}{Environment.NewLine}{Environment.NewLine}{e.Message}";
                            Error?.Invoke(Resources.ImportError, message);
                    }));
            }
        }

        public event EventHandler SaveFile;
        private void SaveExport(IDataReader reader)
        {
            // The writer is chosen by extension. EndsWith(".csv") is case-sensitive, so a name
            // such as "list.CSV" goes to TextEntryExporter. Both writers are disposed by using
            // blocks once Export returns.
            bool asCsv = FileName.EndsWith(".csv");
            var app = (App)Application.Current;

            if (asCsv)
            {
                using (var csvExporter = new CsvFileWriter(FileName))
                {
                    var exporter = new CsvEntryExporter(app.Connection.DatabaseConnection, reader) {Writer = csvExporter};
                    exporter.Export();
                }
            }
            else
            {
                using (var secExporter = new TextEntryExporter(app.Connection.DatabaseConnection, reader, FileName))
                {
                    secExporter.Export();
                }
            }
        }
        public ICommand ExportCommand
        {
            get
            {
                return _exportCommand ?? (_exportCommand = new AsyncRelayCommand(() =>
                {
                    // Same start step as import, but it raises SaveFile. An empty FileName returns
                    // false and starts no long-running operation.
                    SaveFile?.Invoke(this, EventArgs.Empty);

                    if (string.IsNullOrEmpty(FileName))
                    {
                        return false;
                    }
                    else
                    {
                        LongRunningOperationStarted?.Invoke(this, new LongRunningOperationArgs
                        {
                            Title = "Exporting " + FileName,
                            ConcurrentEditsAllowed = false
                        });

                        return true;
                    }
                    
                }, e =>
                {
                    // Returns one row per field. The inner joins leave out categories with no
                    // entries and entries with no fields. The left join to types keeps untyped
                    // fields with a null type_name. Rows are ordered by category id, then entry
                    // id, then field idx, so each entry's fields arrive together and in order.
                    var reader = ApplicationContext.Connection.QueryReader(
@"SELECT c.id AS category_id, c.name AS category_name, c.image AS category_image, e.id AS entry_id, e.name AS entry_name, e.image AS entry_image, e.type AS entry_type, e.is_favorite AS entry_is_favorite, t.name AS type_name, f.value AS field_value FROM categories c INNER JOIN entries e ON c.id = e.category_id INNER JOIN fields f ON e.id = f.entry_id LEFT OUTER JOIN types t ON t.id = f.type_id ORDER BY c.id, e.id, f.idx ASC;", null);

                    SaveExport(reader);
                }, null, o =>
                {
                    LongRunningOperationEnded?.Invoke(this, EventArgs.Empty);
                    Status = Resources.ExportCompleted;
                    StatsService.RecordEvent(StatsEventPayloadAction.Export);
                },
                e =>
                {
                    LongRunningOperationEnded?.Invoke(this, EventArgs.Empty);
                    Error?.Invoke(Resources.ExportError, e.Message);
                }));
            }
        }

        public ICommand ExportFavoritesCommand
        {
            get
            {
                return _exportFavoritesCommand ?? (_exportFavoritesCommand = new AsyncRelayCommand(() =>
                {
                    SaveFile?.Invoke(this, EventArgs.Empty);

                    if (string.IsNullOrEmpty(FileName))
                    {
                        return false;
                    }
                    else
                    {
                        LongRunningOperationStarted?.Invoke(this, new LongRunningOperationArgs
                        {
                            Title = "Exporting " + FileName,
                            ConcurrentEditsAllowed = false
                        });

                        return true;
                    }

                }, e =>
                {
                    // Same query as the full export but limited to favorite entries. It is ordered
                    // by category and entry id only, with no ordering on field idx.
                    var reader = ApplicationContext.Connection.QueryReader(
                        @"SELECT c.id AS category_id, c.name AS category_name, c.image AS category_image, e.id AS entry_id, e.name AS entry_name, e.image AS entry_image, e.type AS entry_type, e.is_favorite AS entry_is_favorite, t.name AS type_name, f.value AS field_value FROM categories c INNER JOIN entries e ON c.id = e.category_id INNER JOIN fields f ON e.id = f.entry_id LEFT OUTER JOIN types t ON t.id = f.type_id WHERE entry_is_favorite = 1 ORDER BY c.id, e.id;", null);

                    this.SaveExport(reader);
                }, null, result =>
                {
                    LongRunningOperationEnded?.Invoke(this, EventArgs.Empty);
                    Status = Resources.ExportCompleted;
                    StatsService.RecordEvent(StatsEventPayloadAction.ExportFavorites);
                },
                e =>
                {
                    LongRunningOperationEnded?.Invoke(this, EventArgs.Empty);
                    Error?.Invoke(Resources.ExportError, e.Message);
                }));
            }
        }

        public ICommand ExportSelectedEntriesCommand
        {
            get
            {
                return exportSelectedEntriesCommand ?? (exportSelectedEntriesCommand = new AsyncRelayCommand(() =>
                {
                    SaveFile?.Invoke(this, EventArgs.Empty);

                    if (string.IsNullOrEmpty(FileName))
                    {
                        return false;
                    }
                    else
                    {
                        LongRunningOperationStarted?.Invoke(this, new LongRunningOperationArgs
                        {
                            Title = "Exporting " + FileName,
                            ConcurrentEditsAllowed = false
                        });

                        return true;
                    }
                }, (e) =>
                {
                    // The entries to export come from the command argument. A null or empty list
                    // makes the work step do nothing, so no reader is opened and no file is
                    // written.
                    var selectedEntries = (IList)e.Argument;
                    if (selectedEntries != null && selectedEntries.Count > 0)
                    {
                        var entries = selectedEntries.Cast<Entry>().ToList();
                        // One "?" placeholder is built per entry and the ids are passed as
                        // parameters, not spliced into the SQL. With 3 entries the clause becomes
                        // "in (?,?,?)"; a null id is sent as an empty string.
                        var ids = entries.Select(entry => entry.id ?? "").ToArray();
                        var paramPlaceholders = string.Join(",", Enumerable.Repeat("?", entries.Count));

                        var reader = ApplicationContext.Connection.QueryReader(
                            $@"SELECT c.id AS category_id, c.name AS category_name, c.image AS category_image, e.id AS entry_id, e.name AS entry_name, e.image AS entry_image, e.type AS entry_type, e.is_favorite AS entry_is_favorite, t.name AS type_name, f.value AS field_value FROM
                            categories c
                            INNER JOIN entries e ON c.id = e.category_id
                            INNER JOIN fields f ON e.id = f.entry_id
                            LEFT OUTER JOIN types t ON t.id = f.type_id
                            WHERE e.id in ({paramPlaceholders})
                            ORDER BY c.id, e.id;", ids);

                        this.SaveExport(reader);
                    }
                  
                }, null, o =>
                    {
                        LongRunningOperationEnded?.Invoke(this, EventArgs.Empty);
                        Status = Resources.ExportCompleted;
                        Evvefen.StripLib.Stats.StatsService.RecordEvent(StatsEventPayloadAction.ExportFavorites);
                    },
                    e =>
                    {
                        LongRunningOperationEnded?.Invoke(this, EventArgs.Empty);
                        Error?.Invoke(Resources.ExportError, e.Message);
                    }));
            }
        }

        public ICommand ToggleFieldMaskCommand
        {
            get
            {
                return _toggleMaskCommand ?? (_toggleMaskCommand = new RelayCommand(x =>
                    {
                        // Flips the selected field's CurrentlyMasked flag; the command is enabled
                        // only while a field is selected.
                        SelectedField.CurrentlyMasked = !SelectedField.CurrentlyMasked;
                    },
                    x => SelectedField != null));
            }
        }

        public event EventHandler CopiedEntry;
        public ICommand CopyCommand
        {
            get
            {
                return _copyCommand ?? (_copyCommand = new RelayCommand(o =>
                    {
                        // EntryToCopy is reset first, so it holds an entry only when one is
                        // selected at this call.
                        EntryToCopy = null;

                        if (SelectedField != null)
                        {
                            string value;
                            // A field whose type mode matches FieldType.Modes.Totp, compared with
                            // the current culture, and whose value is not empty is treated as a
                            // TOTP secret. The clipboard gets a code generated from TotpClock
                            // instead of the stored value. Every other field copies its raw value.
                            if (SelectedField.FieldType != null &&
                                String.Compare(SelectedField.FieldType.mode, FieldType.Modes.Totp, StringComparison.CurrentCulture) == 0 && 
                                !string.IsNullOrEmpty(SelectedField.value))
                            {
                                value = new Totp(SelectedField.value, new TotpClock()).Generate();
                            }
                            else
                            {
                                value = SelectedField.value;
                            }
                            SecureClipboard.Instance.SetValue(value);
                        }

                        // Copying a field and copying an entry are independent. With both
                        // selected, one execution puts the field value on SecureClipboard and also
                        // sets EntryToCopy and raises CopiedEntry.
                        if (SelectedEntry != null)
                        {
                            EntryToCopy = SelectedEntry;
                            CopiedEntry?.Invoke(this, EventArgs.Empty);
                        }
                    },
                    o => SelectedEntry != null || SelectedField != null));
            }
        }
    }
}
