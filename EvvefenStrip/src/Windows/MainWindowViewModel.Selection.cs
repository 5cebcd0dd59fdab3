/*
 * Tracks what the main window has selected, whether a category, a pseudo-category (favorites,
 * recents or history) or an entry, and builds the lists shown for that selection. Entry, field and
 * attachment lists come from the repositories and are then merged with the pending unit-of-work
 * items, so unsaved additions, edits and deletions appear at once. Selecting a category or
 * pseudo-category sets EntrySort and then assigns Entries. The Entries setter merges pending
 * items, builds a sorted collection view and raises notifications. Selecting an entry reloads its
 * fields, attachments and sharing status from one pending-work snapshot. The file also exposes
 * sync command availability and several bindable flags that raise PropertyChanged.
 */
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using s = Evvefen.StripLib.Sync;
using Evvefen.StripLib.Core;
using System.Windows.Input;
using Evvefen.StripLib.Sync.CodebookCloud;
using System.Windows.Controls;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Properties;

namespace Evvefen.Strip.Windows
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        public bool CodebookCloudServerAuthenticationRequired
        {
            get => codebookCloudServerAuthenticationRequired;
            set
            {
                codebookCloudServerAuthenticationRequired = value;
                OnPropertyChanged(this, nameof(CodebookCloudServerAuthenticationRequired));                
            }
        }
        

        public ICommand CodebookCloudSignInSignOutCommand
        {
            get
            {
                if (codebookCloudSignInSignOutCommand == null)
                {
                    // Created once and cached. Each execution checks CodebookCloudAuthenticated at
                    // that moment, so one bound button toggles between sign-out and sign-in,
                    // passing the same client to either command.
                    codebookCloudSignInSignOutCommand = new RelayCommand(x =>
                    {
                        if (CodebookCloudAuthenticated)
                        {
                            CodebookCloudSignOutCommand.Execute(codebookCloudClient);
                        }
                        else
                        {
                            CodebookCloudSignInCommand.Execute(codebookCloudClient);
                        }
                    });
                }

                return codebookCloudSignInSignOutCommand;
            }
        }
        

        public event EventArgHandler<s.SyncOperation> SyncOperationSelected;
        public ICommand SyncOperationCommand
        {
            get
            {
                if (syncOperationCommand == null)
                {
                    syncOperationCommand = new RelayCommand(x=> 
                    {
                        // The command parameter must be a SyncOperation; any other non-null type
                        // throws InvalidCastException here. Handlers of SyncOperationSelected
                        // carry out the operation itself.
                        var syncOperation = (s.SyncOperation)x;
                        SyncOperationSelected?.Invoke(this, syncOperation);
                    }
                    , x => 
                    {
                        // The file services are always allowed; Codebook Cloud depends on its
                        // direct request trigger; any other service type disables the command.
                        switch(SyncServiceType)
                        {
                            case s.SyncServiceType.Dropbox:
                            case s.SyncServiceType.GoogleDrive:
                            case s.SyncServiceType.LocalFolder:
                                return true;
                            case s.SyncServiceType.CodebookCloud:
                                return directRequestTrigger.Available();
                            default:
                                return false;
                        }
                    });
                }

                return syncOperationCommand;
            }
        }


        public Visibility RemoteAccessVisibility
        {
            get => remoteAccessVisibility;

            set
            {
                remoteAccessVisibility = value;
                OnPropertyChanged(this, nameof(RemoteAccessVisibility));
            }
        }

        public bool SyncKeyBackupReminderPresent
        {
            get => syncKeyBackupReminderPresent;

            set
            {
                syncKeyBackupReminderPresent = value;
                OnPropertyChanged(this, nameof(SyncKeyBackupReminderPresent));
            }
        }

        public DateTime SyncKeyBackupReminderDateTime
        {
            get => syncKeyBackupReminderDateTime;

            set
            {
                syncKeyBackupReminderDateTime = value;
                OnPropertyChanged(this, nameof(SyncKeyBackupReminderDateTime));                
            }
        }


        public EditState NoteEditState
        {
            get => _noteEditState;
            set
            {
                _noteEditState = value;
                OnPropertyChanged(this, nameof(NoteEditState));
            }
        }
        

        public EntrySortType EntrySort { get; set; } = EntrySortType.None;

        public ICollectionView EntryViewSource
        {
            get => _entryViewSource;

            set
            {
                _entryViewSource = value;
                OnPropertyChanged(this, "EntryViewSource");
            }
        }

        public string ApplicationTitle => Resources.Codebook;

        public bool IsWindowsXP() => ApplicationContext.OperatingSystem.IsWindowsXP();
        public bool IsWindowsXPOrHigher() => ApplicationContext.OperatingSystem.IsWindowsXPOrHigher();

        public LabelSortType LabelSortPreference => _userPreferences.GetSortCustomLabel();

        public bool ShouldDisplayTourWindow
        {
            // The stored flag defaults to true when the registry has no value. On Windows XP the
            // getter returns false whatever is stored, while the setter still writes the value.
            get => _registryRepository.GetValue(REGISTRY_PATH_DISPLAY_TOUR_WINDOW, true) && !ApplicationContext.OperatingSystem.IsWindowsXP();
            set => _registryRepository.SetValue(REGISTRY_PATH_DISPLAY_TOUR_WINDOW, value);
        }

        const string REGISTRY_PATH_DISPLAY_TOUR_WINDOW = "display-tour-window";

        public s.SyncServiceType SyncServiceType
        {
            get => _syncServiceType;

            set
            {
                // ShareWithFeatureAvailable is notified here too, so bindings to it re-read its
                // value whenever the service type changes.
                _syncServiceType = value;
                OnPropertyChanged(this, nameof(SyncServiceType));
                OnPropertyChanged(this, nameof(ShareWithFeatureAvailable));
            }
        }

        public bool AutoLockEnabled
        {
            get => _autoLockEnabled;

            set
            {
                _autoLockEnabled = value;
                OnPropertyChanged(this, "AutoLockEnabled");
            }
        }

        public bool AllowEdit
        {
            get => _allowEdit;

            set
            {
                // This is true only when edit mode is already off and is being set off again. The
                // branch below uses it so that EditEnding is raised only on a true-to-false
                // change.
                var edit_state_changed = !_allowEdit && !value;
                var is_state_changing = _allowEdit != value;


                _allowEdit = value;
                OnPropertyChanged(this, "AllowEdit");

                // Events fire only on real transitions: false to true raises EditBeginning and
                // true to false raises EditEnding. Setting the same value again still raises
                // PropertyChanged but neither application event.
                if (value)
                {
                    if (is_state_changing)
                    {
                        ApplicationContext?.RaiseApplicationEditBeginning();
                    }
                }
                else
                {
                    if(!edit_state_changed)
                    {
                        ApplicationContext?.RaiseApplicationEditEnding();
                    }                    
                }
            }
        }

        private event EventHandler FavoritesAccessed;

        private event EventHandler RecentsAccessed;

        private event EventHandler HistoryAccessed;

        public event EventHandler<Entry[]> EntryMoved;

        public int PseudoCategorySelectedIndex
        {
            get => _pseudoCategorySelectedIndex;

            set
            {
                // A value of -1 is used by the SelectedCategory setter to clear the
                // pseudo-category; negative values skip the reload below and only notify.
                _pseudoCategorySelectedIndex = value;

                if (_pseudoCategorySelectedIndex >= 0)
                {
                    // Clearing the entry and category first empties the fields, attachments and
                    // entry list. Clearing the category here does not raise
                    // SelectedCategoryChanged, because that event fires only for non-null values.
                    SelectedEntry = null;
                    SelectedCategory = null;

                    switch (_pseudoCategorySelectedIndex)
                    {
                        case Windows.MainWindow.FavoritesIndex:
                            {
                                // EntrySort must be set before Entries is assigned, because
                                // GetEntriesView reads it to choose the sort order of the new
                                // view.
                                EntrySort = EntrySortType.Favorite;
                                Entries = entryRepository.GetFavorites();

                                FavoritesAccessed?.Invoke(this, EventArgs.Empty);
                            }
                            break;

                        case Windows.MainWindow.RecentsIndex:
                            {
                                EntrySort = EntrySortType.Accessed;
                                Entries = entryRepository.GetRecentEntries();

                                RecentsAccessed?.Invoke(this, EventArgs.Empty);
                            }
                            break;

                        case Windows.MainWindow.HistoryIndex:
                            {
                                EntrySort = EntrySortType.History;
                                // A non-selectable header entry is inserted before the first entry
                                // of each GroupTitle. Because each insert shifts the current entry
                                // to i + 1 and the loop re-reads Count, that entry is checked next
                                // and finds its title already recorded. For example, [A(g1),
                                // B(g1), C(g2)] becomes [H1, A, B, H2, C]. Each title gets only
                                // one header, so groups display correctly only if entries with the
                                // same title are adjacent.
                                var groupedEntries = entryRepository.GetAll();
                                var groupHeaderAppended = new Dictionary<string, bool>();

                                for (int i = 0; i < groupedEntries.Count; i++)
                                {
                                    var currentGroupTitle = groupedEntries[i].GroupTitle;

                                    if (!groupHeaderAppended.ContainsKey(currentGroupTitle))
                                    {
                                        var groupEntry = new Entry()
                                        {
                                            name = currentGroupTitle,
                                            IsSelectable = false,
                                            DisableTracking = true
                                        };

                                        groupHeaderAppended.Add(currentGroupTitle, true);
                                        groupedEntries.Insert(i, groupEntry);
                                    }
                                }

                                Entries = groupedEntries;

                                HistoryAccessed?.Invoke(this, EventArgs.Empty);
                            }
                            break;
                    }
                }

                OnPropertyChanged(this, "PseudoCategorySelectedIndex");
            }
        }

        public IList<Category> Categories
        {
            get => _categories;

            set
            {
                var tempItems = value;

                // Categories that the unit of work tracks for deletion are dropped, so pending
                // deletions vanish from the list before they are saved. They are collected first
                // and removed afterwards because the list cannot change while it is being
                // enumerated. Note that the caller's list is modified as well.
                if (tempItems != null)
                {
                    var itemsForDeletion = new List<Category>();

                    foreach(var category in tempItems)
                    {   
                        if(DefaultUnitOfWork.Instance.IsTrackingForDeletion(category))
                        {
                            itemsForDeletion.Add(category);
                        }                        
                    }

                    itemsForDeletion.ForEach(x => 
                    {
                        tempItems.Remove(x);
                    });                    
                }

                // The result is wrapped in a new ObservableCollection, so later changes to the
                // caller's list do not reach the bound view.
                _categories = new ObservableCollection<Category>(tempItems);
                OnPropertyChanged(this, "Categories");
            }
        }

        public event EventHandler<Category> SelectedCategoryChanged;

        public Category SelectedCategory
        {
            get => _selectedCategory;

            set
            {
                // This is computed before the field is overwritten. The change events fire only
                // for a non-null category that differs from the previous one.
                var raiseSelectedCategoryChanged = value != null && (value != _selectedCategory);

                _selectedCategory = value;

                // The persisted category id is left unchanged during a search or a reset, so the
                // last real selection can be restored afterwards.
                if (EntrySort != EntrySortType.Search && !InsideReset)
                {
                    SelectedCategoryId = value != null ? value.id : string.Empty;
                }

                OnPropertyChanged(this, "SelectedCategory");

                // During a reset only the property notification is raised. Entries are not
                // reloaded and no change events fire.
                if(InsideReset)
                {
                    return;
                }

                if (_selectedCategory == null)
                {
                    Entries = new ObservableCollection<Entry>();
                }
                else
                {
                    // Setting -1 clears any favorites, recents or history selection without
                    // reloading, because that setter only reloads for indexes of zero or above.
                    PseudoCategorySelectedIndex = -1;

                    if(EntrySort != EntrySortType.Name)
                    {
                        EntrySort = EntrySortType.Name;
                    }
                    var entriesForCategory = entryRepository.FindByCategoryId(SelectedCategory.id);

                    // This runs through the Entries setter, so pending new, edited and deleted
                    // entries for this category are merged into the repository result.
                    Entries = entriesForCategory;
                }

                if (raiseSelectedCategoryChanged)
                {
                    SelectedCategoryChanged?.Invoke(this, SelectedCategory);
                    categorySelected?.Invoke(this, SelectedCategory);
                }
            }
        }

        public IList<Entry> Entries
        {
            get => entries;

            set
            {
                // The order matters. The view is built from the merged list, and EntriesCountLabel
                // counts through EntryViewSource, so the view must be assigned before that label
                // is notified.
                IList<Entry> mergedEntries = MergePendingUnitOfWorkItem(value);

                entries = mergedEntries;
                ICollectionView entriesView = GetEntriesView(entries);
                EntryViewSource = entriesView;

                OnPropertyChanged(this, "Entries");
                OnPropertyChanged(this, "EntriesCountLabel");

                EntriesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The merge changes the passed list in place and returns it; null is returned unchanged.
        /// New entries are added only when a category is selected and they belong to it, so
        /// pseudo-categories never show unsaved new entries. Deletions are applied next, then
        /// edited entries replace their repository copies and are added or removed according to
        /// their pending category.
        /// </summary>
        private IList<Entry> MergePendingUnitOfWorkItem(IList<Entry> items)
        {
            if (items == null)
            {
                return items;
            }

            // All three queries below use this one snapshot of the pending items, taken with the
            // current AllowEdit value.
            var tracker = new PendingUnitOfWorkView(pendingUnitOfWorkItems.Values.ToArray(), DefaultUnitOfWork.Instance, AllowEdit);
            var newEntries = tracker.GetNewItems<Entry>();
            var existingEntries = tracker.GetExistingItems<Entry>();
            var entriesForDeletion = tracker.GetDeletedItems<Entry>();

            newEntries
                .Where(newEntry => SelectedCategory != null && String.CompareOrdinal(newEntry.category_id, SelectedCategory.id) == 0)
                    .ToList()
                        .ForEach(newEntryForCategory =>
                        {
                            // New entries have no id yet, so their pending attachments are matched
                            // by EntryTrackingId rather than entry_id.
                            var matchingAttachments = tracker.GetNewItems<Attachment>()
                                .Where(a => a.EntryTrackingId == newEntryForCategory.TrackingId).ToList();

                            newEntryForCategory.HasAttachments = matchingAttachments.Count > 0;
                            items.Add(newEntryForCategory);
                        });

            entriesForDeletion.ForEach(deletedItem =>
            {
                // An entry is removed if its tracking id matches, or if its id matches and is
                // non-empty. The empty-id check keeps one deleted unsaved entry from removing
                // every other unsaved entry, since all of them share an empty id.
                items.Where(item => String.CompareOrdinal(item.TrackingId, deletedItem.TrackingId) == 0 || (String.CompareOrdinal(item.id, deletedItem.id) == 0 && !String.IsNullOrEmpty(item.id)))
                    .ToList()
                        .ForEach(x => items.Remove(x));
            });

            existingEntries.ForEach(existingEntry =>
            {
                // SingleOrDefault throws if the list holds two entries with the same id, so ids in
                // the list are expected to be unique.
                var matchingEntry = items.SingleOrDefault(item => string.CompareOrdinal(item.id, existingEntry.id) == 0);

                if (matchingEntry != null)
                {
                    items.Remove(matchingEntry);
                    items.Add(existingEntry);
                }

                var matchingAttachments = tracker.GetNewItems<Attachment>().Where(a => a.entry_id == existingEntry.id).ToList();
                // An entry already flagged as having attachments stays flagged. Otherwise it is
                // flagged only if a pending new attachment references its id.
                existingEntry.HasAttachments = existingEntry.HasAttachments ? true : matchingAttachments.Count > 0;

                // These two checks follow a pending category change. For example, an entry moved
                // from X to Y shows up when viewing Y even though the repository still files it
                // under X, and it is removed after replacement when viewing X. Neither check
                // applies when no category is selected.
                bool updateCategory = SelectedCategory != null && !items.Contains(existingEntry) && string.CompareOrdinal(existingEntry.category_id, SelectedCategory.id) == 0;

                if (updateCategory)
                {
                    items.Add(existingEntry);
                }

                bool removeCategory = SelectedCategory != null && items.Contains(existingEntry) && string.CompareOrdinal(existingEntry.category_id, SelectedCategory.id) != 0;

                if (removeCategory)
                {
                    items.Remove(existingEntry);
                }
            });

            return items;
        }

        private ICollectionView GetEntriesView(IList<Entry> entries)
        {
            // GetDefaultView returns the same view for the same collection instance, so the sort
            // descriptions are cleared before new ones are added. For EntrySortType.None the
            // existing sort is left unchanged.
            ICollectionView view = CollectionViewSource.GetDefaultView(entries);

            if (EntrySort == EntrySortType.Search)
            {
                view.SortDescriptions.Clear();
                // The strings are property names on Entry that the view sorts by. In search
                // results favorites come first, then entries in name order.
                view.SortDescriptions.Add(new SortDescription("is_favorite", ListSortDirection.Descending));
                view.SortDescriptions.Add(new SortDescription("name", ListSortDirection.Ascending));
            }
            else if (EntrySort == EntrySortType.Name)
            {
                view.SortDescriptions.Clear();
                view.SortDescriptions.Add(new SortDescription("name", ListSortDirection.Ascending));
            }
            else if (EntrySort == EntrySortType.Favorite)
            {
                view.SortDescriptions.Clear();
                view.SortDescriptions.Add(new SortDescription("name", ListSortDirection.Ascending));
            }
            else if (EntrySort == EntrySortType.Accessed)
            {
                view.SortDescriptions.Clear();
                view.SortDescriptions.Add(new SortDescription("touched_at", ListSortDirection.Descending));
            }
            else if(EntrySort == EntrySortType.History)
            {
                // History has no sorting, so the header rows inserted by
                // PseudoCategorySelectedIndex stay in front of their groups.
                view.SortDescriptions.Clear();
            }

            view?.MoveCurrentToFirst();

            // In history the first row is always a group header, which cannot be selected, so the
            // current item moves to the first real entry. This needs at least two rows.
            if (PseudoCategorySelectedIndex == MainWindow.HistoryIndex && entries.Count > 1 && view != null)
            {
                view.MoveCurrentToNext();
            }

            return view;
        }

        public string EntriesCountLabel
        {
            get
            {
                // Only selectable entries are counted, so history group headers are excluded. Zero
                // uses the plural template with 0, one uses the singular resource, and any other
                // count uses the plural template.
                int count = EntryViewSource.Cast<Entry>().Count(e => e.IsSelectable);

                switch(count)
                {
                    case 0:
                        return String.Format(Resources.NumericPlualEntriesTemplate, 0);
                    case 1:
                        return Resources.OneEntry;
                }

                return String.Format(Resources.NumericPlualEntriesTemplate, count);
            }
        }

        public event EventHandler<Entry> SelectedEntryChanged;

        public Entry SelectedEntry
        {
            get => _selectedEntry;

            set
            {
                // Computed before the field is overwritten; the change events fire only for a
                // non-null entry that differs from the previous one.
                var raiseSelectedEntryChanged = value != null && (value != _selectedEntry);

                _selectedEntry = value;

                // Fields and attachments are merged from one shared snapshot of the pending work,
                // so the two lists match each other.
                var pendingUnitOfWorkView = new PendingUnitOfWorkView(pendingUnitOfWorkItems.Values.ToArray(), DefaultUnitOfWork.Instance, AllowEdit);

                Fields = MergeFieldsForSelectedEntry(SelectedEntry, pendingUnitOfWorkView);
                Attachments = MergeAttachmentsForSelectedEntry(SelectedEntry, pendingUnitOfWorkView);

                AssignSharingStatus(SelectedEntry);

                // This must follow the Fields assignment because it selects the first merged
                // field. For a null entry, Fields is an empty collection and SelectedField is left
                // unchanged.
                SelectFieldForSelectedEntry();

                OnPropertyChanged(this, "SelectedEntry");
                OnPropertyChanged(this, "EntriesCountLabel");

                if (EntrySort != EntrySortType.Search && !InsideReset)
                {
                    // As with categories, the persisted entry id does not change during a search
                    // or a reset.
                    SelectedEntryId = value != null ? value.id : string.Empty;
                }

                if (raiseSelectedEntryChanged)
                {
                    SelectedEntryChanged?.Invoke(this, value);
                    entrySelected?.Invoke(this, value);
                }
            }
        }

        private void AssignSharingStatus(Entry entry)
        {
            if (entry == null)
            {
                return;
            }

            // An entry counts as shared when any received message log exists for its id. The
            // tooltip is assigned only in that case.
            Maybe<MessageLogEntry> messageLog = messageLogRepository.GetMostRecentReceivedMessageLog(entry.id);

            entry.IsEntryShared = messageLog.HasValue();

            if (entry.IsEntryShared)
            {
                var messageLogValue = messageLog.Value;

                entry.SharedFromToolTip = messageLogValue.SharedEntryDisplayMessage;
            }
        }

        public Maybe<EntryStats> GetPersistentEntryStats(Entry entry)
        {
            // Only entries already stored can have statistics; null or unsaved entries return
            // Nothing.
            if(entry == null || !entry.Exists())
            {
                return Maybe<EntryStats>.Nothing();
            }

            // These counts come from the repositories alone, so pending unsaved fields and
            // attachments are not included.
            var fields = fieldRepository.FindByEntryId(entry.id);
            var attachments = attachmentRepository.FindByEntryId(entry.id);

            return Maybe<EntryStats>.Just(new EntryStats()
            {
                FieldCount = fields.Count,
                AttachmentCount = attachments.Count
            });
        }

        private void SelectFieldForSelectedEntry()
        {
            if (SelectedEntry != null && Fields != null && Fields.Count > 0)
            {
                SelectedField = Fields[0];
            }
        }


        /// <summary>
        /// The repository list is merged in order: pending new attachments are added, pending edits
        /// replace their stored copies, then pending deletions are removed. A null entry gives an
        /// empty collection.
        /// </summary>
        protected virtual IList<Attachment> MergeAttachmentsForSelectedEntry(Entry entry, PendingUnitOfWorkView pendingWorkView)
        {
            IList<Attachment> mergedAttachments = null;

            if (entry != null)
            {
                var entryAttachments = attachmentRepository.FindByEntryId(entry.id);

                // A stored entry matches new attachments by entry_id. An unsaved entry has no id
                // yet, so they are matched by EntryTrackingId.
                pendingWorkView.GetNewItems<Attachment>()
                    .Where(newAttachment => entry.Exists() ? String.CompareOrdinal(newAttachment.entry_id, entry.id) == 0 : String.CompareOrdinal(newAttachment.EntryTrackingId, entry.TrackingId) == 0)
                        .ToList()
                            .ForEach(matchingAttachment => entryAttachments.Add(matchingAttachment));

                pendingWorkView.GetExistingItems<Attachment>().ForEach(existingItem =>
                {
                    var itemForReplacement = entryAttachments.SingleOrDefault(item => String.CompareOrdinal(item.id, existingItem.id) == 0);

                    if (itemForReplacement != null)
                    {
                        entryAttachments.Remove(itemForReplacement);
                        entryAttachments.Add(existingItem);
                    }
                });

                pendingWorkView.GetDeletedItems<Attachment>().ForEach(deletedItem =>
                {
                    // Stored attachments match deletions by id, and unsaved ones by TrackingId,
                    // since they have no id.
                    var itemForRemoval = entryAttachments.SingleOrDefault(item => item.Exists() ? String.CompareOrdinal(item.id, deletedItem.id) == 0 : String.CompareOrdinal(item.TrackingId, deletedItem.TrackingId) == 0);

                    if (itemForRemoval != null)
                    {
                        entryAttachments.Remove(itemForRemoval);
                    }
                });

                mergedAttachments = entryAttachments;
            }
            else
            {
                mergedAttachments = new ObservableCollection<Attachment>();
            }

            return mergedAttachments;
        }

        /// <summary>
        /// Works like the attachment merge, except edits are applied before new fields are added,
        /// and the result is re-sorted by idx whenever any pending field work exists.
        /// </summary>
        protected virtual IList<Field> MergeFieldsForSelectedEntry(Entry entry, PendingUnitOfWorkView pendingWorkView)
        {
            IList<Field> mergedFields = null;

            if (entry != null)
            {
                var entryFields = fieldRepository.FindByEntryId(entry.id);

                var newFieldItems = pendingWorkView.GetNewItems<Field>();
                var existingItems = pendingWorkView.GetExistingItems<Field>();
                var deletedItems = pendingWorkView.GetDeletedItems<Field>();

                var newFieldsForEntry = newFieldItems.Where(newField => entry.Exists() ? String.CompareOrdinal(newField.entry_id, entry.id) == 0 : String.CompareOrdinal(newField.EntryTrackingId, entry.TrackingId) == 0).ToList();

                existingItems.ForEach(existingItem =>
                {
                    var itemForReplacement = entryFields.SingleOrDefault(item => String.CompareOrdinal(item.id, existingItem.id) == 0);

                    if (itemForReplacement != null)
                    {
                        entryFields.Remove(itemForReplacement);
                        // The edited copy is appended at the end, which is why the list is
                        // re-ordered by idx below.
                        entryFields.Add(existingItem);
                    }
                });

                newFieldsForEntry.ForEach(matchingField => entryFields.Add(matchingField));

                deletedItems
                    .ForEach(deletedItem =>
                    {
                        var itemForRemoval = entryFields.SingleOrDefault(item => item.Exists() ? String.CompareOrdinal(item.id, deletedItem.id) == 0 : String.CompareOrdinal(item.TrackingId, deletedItem.TrackingId) == 0);

                        if (itemForRemoval != null)
                        {
                            entryFields.Remove(itemForRemoval);
                        }
                    });

                IList<Field> unhandledEntryFields = null;

                // Re-sorting puts replaced and appended fields back in order. For example, stored
                // fields with idx 0, 1, 2 where field 0 was edited become [1, 2, 0] after
                // replacement, and the sort restores [0, 1, 2]. The check counts pending Field
                // items for any entry, not just this one. Without pending work the repository
                // order is kept as is.
                if ((newFieldsForEntry.Count > 0 || existingItems.Count > 0 || deletedItems.Count > 0))
                {
                    IList<Field> orderedEntryFieldsByIndex = new ObservableCollection<Field>(entryFields.OrderBy(field => field.idx).ToList());
                    unhandledEntryFields = orderedEntryFieldsByIndex;
                }
                else
                {
                    unhandledEntryFields = entryFields;
                }

                mergedFields = unhandledEntryFields;
            }
            else
            {
                mergedFields = new ObservableCollection<Field>();
            }

            return mergedFields;
        }

        

        

        public event EventArgHandler<GridLength> CategoryListColumnWidthChanged;

        public GridLength CategoryListColumnWidth
        {
            get => categoryListColumnWidth;

            set
            {
                // The width is sent both through PropertyChanged for bindings and through
                // CategoryListColumnWidthChanged for code listeners.
                categoryListColumnWidth = value;
                OnPropertyChanged(this, nameof(CategoryListColumnWidth));

                CategoryListColumnWidthChanged?.Invoke(this, value);
            }
        }
    }
}
