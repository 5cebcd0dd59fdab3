/*
 * Backs the main window's tool and menu actions: pasting a copied entry, clearing searches,
 * compacting the database, the sync button and menu labels, the search-scope toggles and view
 * switching. Most commands are RelayCommands created on first access and cached in fields, and
 * many only raise an event for the window to act on. Paste and compact do their work off the UI
 * thread and wrap it in LongRunningOperationStarted and LongRunningOperationEnded. Changes go
 * through DefaultUnitOfWork.Instance and are committed at once only when AllowEdit is false; while
 * editing they stay pending for a later commit.
 */
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Evvefen.Strip;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using Evvefen.Strip.Windows;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.Dropbox;
using Evvefen.StripLib.Sync.CodebookCloud;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Windows.Controls;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;
namespace Evvefen.Strip.Windows
{
	public partial class MainWindowViewModel : ViewModelBase
	{
		#region fields

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		public static double EntryListVisualOffset = 120.0;

		#endregion

		#region events

		/// <summary>
		/// Raised with the new entry as sender, after it has been added to Entries and the
		/// long-running operation has ended.
		/// </summary>
		public event ModelBaseHandler<Entry> PastedEntry;

		#endregion

		#region ICommand PasteCommand

		public ICommand PasteCommand
		{
			get
			{
				// The command can run only while both EntryToCopy and SelectedCategory are set,
				// because the task reads both.
				return _pasteCommand ?? (_pasteCommand = new RelayCommand(o =>
					{
						// Raised before the background task starts, with ConcurrentEditsAllowed
						// false, so the window can block edits while the copy is built.
						LongRunningOperationStarted.RaiseEvent(this, new LongRunningOperationArgs {
							Title = Resources.PastingEntry
							,
							ConcurrentEditsAllowed = false
						});

						// Captured here on the calling thread so the continuation, which changes
						// the bound Entries collection and raises UI events, runs on the main
						// thread scheduler.
						var scheduler = ApplicationContext.MainThreadScheduler;
						Task.Run(() =>
							{
								// A note keeps an empty name for now; when it has exactly one
								// field, its name is set further down from that field's first
								// line.
								var newEntryName = String.Empty;
								if (!EntryToCopy.IsNote)
								{
									newEntryName = EntryToCopy.name + " copy";
								}

								// Image, idx, type and template flag come from the source, but the
								// copy goes into the currently selected category, which need not
								// be the source's category.
								var newEntry = 
									new Entry {
										name = newEntryName
										,
										image = EntryToCopy.image
										,
										idx = EntryToCopy.idx
										,
										type = EntryToCopy.type
										,
										is_template = EntryToCopy.is_template
										,
										category_id = SelectedCategory.id
										,
										Category = SelectedCategory
									};

								// Fields and attachments created below point to the entry through
								// newEntry.TrackingId and not through an id.
								DefaultUnitOfWork.Instance.Register(newEntry);

								// Built from the pending item values so the merge calls below can
								// take uncommitted items into account.
								var pendingUnitOfWork = 
									new PendingUnitOfWorkView(pendingUnitOfWorkItems.Values.ToArray(),
										DefaultUnitOfWork.Instance, AllowEdit);

								var insertCopyPostfix = String.Empty;
								var fieldsToCopy = MergeFieldsForSelectedEntry(EntryToCopy, pendingUnitOfWork);
								// Example: a note with one field whose first line is "Shopping"
								// gets the copy text added at the end of that line; the entry name
								// comes from the changed value, and the entry is registered again
								// after the rename.
								if (EntryToCopy.IsNote && fieldsToCopy.Count == 1)
								{
									insertCopyPostfix = fieldsToCopy[0].InsertCopyTextAtEndOfFirstLine(fieldsToCopy[0].value);
									newEntry.name = fieldsToCopy[0].ShortFirstLineOfValue(insertCopyPostfix);
									fieldsToCopy[0].value = insertCopyPostfix;
									DefaultUnitOfWork.Instance.Register(newEntry);
								}
								
								var attachmentsToCopy = MergeAttachmentsForSelectedEntry(EntryToCopy, pendingUnitOfWork);
								foreach (var field in fieldsToCopy)
								{
									// Each copied field gets a new Field object without an id, so
									// the source entry's fields are left as they are.
									var newField = new Field {
										idx = field.idx,
										value = field.value,
										FieldType = field.FieldType,
										type_id = field.FieldType?.id,
										EntryTrackingId = newEntry.TrackingId
									};

									DefaultUnitOfWork.Instance.Register(newField);
								}

								foreach (var attachment in attachmentsToCopy)
								{
									var newAttachment = new Attachment {
										idx = attachment.idx,
										name = attachment.name,
										size = attachment.size,
										attachment_type = attachment.attachment_type,
										created_at = attachment.created_at,
										updated_at = attachment.updated_at,
										mime_type = attachment.mime_type,
										EntryTrackingId = newEntry.TrackingId,
										Thumbnail = attachment.Thumbnail
									};

									//override missing references because we query those from the db...
									if (newAttachment.Thumbnail.HasValue())
									{
										newAttachment.Thumbnail.Value.id = String.Empty;
										newAttachment.Thumbnail.Value.attachment_id = String.Empty;
									}

									// The attachment bytes are read from the binaries table by the
									// source attachment's id; the value goes in as a ? parameter
									// and is not spliced into the SQL.
									var bytes = 
										ApplicationContext.Connection.QueryScalar<byte[]>("select data from binaries where attachment_id = ?;", attachment.id);

									var newBinary = new Binary {
										data = bytes,
										Attachment = newAttachment
									};

									newAttachment.Binary = newBinary;

									DefaultUnitOfWork.Instance.Register(newAttachment);

									// Set inside the loop, so an entry with no attachments to copy
									// keeps its default value.
									newEntry.HasAttachments = true;
								}

								// While editing, the registered entry, fields and attachments stay
								// in the unit of work and are committed later.
								if(!AllowEdit)
								{
									DefaultUnitOfWork.Instance.Commit();
								}

								return newEntry;
							}).ContinueWith(t => {
								// If the task faulted, the error is logged and the operation ends
								// without adding an entry; nothing registered above is rolled back
								// here.
								if (t.Exception != null)
								{
									logger.Error(t.Exception, "Pasting entry failed.");
									LongRunningOperationEnded.RaiseEvent(this, EventArgs.Empty);
									return;
								}
								var newEntry = t.Result;
								Entries.Add(newEntry);
								LongRunningOperationEnded.RaiseEvent(this, EventArgs.Empty);
								// Raised last so handlers see the entry already in Entries and the
								// busy state already cleared.
								PastedEntry.RaiseEvent(newEntry, EventArgs.Empty);
							}, scheduler);
					}, o => EntryToCopy != null && SelectedCategory != null));
			}
		}

		#endregion
		#region cancel in-note search

				#region cancel in-note search events        
								
				public event EventHandler CancelInNoteSearch;
				
				#endregion
		
				public ICommand CancelInNoteSearchCommand
				{
					get
					{
						if (cancelInNoteSearchCommand == null)
						{
							// No CanExecute predicate, so the command is always enabled; the
							// event's handlers do the work.
							cancelInNoteSearchCommand = new RelayCommand(x =>
							{
								CancelInNoteSearch.RaiseEvent(this, EventArgs.Empty);
							});
						}
		
						return cancelInNoteSearchCommand;
					}
				}

				#endregion
		#region cancel search

		public ICommand CancelSearch
		{
			get
			{
				// Enabled only while there is search text to clear.
				return _cancelSearch ?? (_cancelSearch = new RelayCommand(o => 
					{
						// The search text is cleared first so the reassignments below run with no
						// search active.
						SearchText = null;
						if (SelectedCategory != null)
						{
							//trigger a update to the category filter to go with full text search...
							SelectedCategory = SelectedCategory;
						}
						
						if (SelectedEntry != null)
						{
							//trigger lazy load...
							SelectedEntry = SelectedEntry;
						}
					}, o => !String.IsNullOrEmpty(SearchText)));
			}
		}

		#endregion
		#region compact

		#region compact events

		public event EventHandler Compact;
		public event Action<String> CompactComplete;

		#endregion

		#region ICommand CompactCommand

		public ICommand CompactCommand
		{
			get
			{
				return _compactCommand ?? (_compactCommand = new RelayCommand(o =>
					{
						// Handlers of Compact are expected to set CompactConfirmed before
						// returning; this check reads it straight after the event is raised.
						Compact.RaiseEvent(this, EventArgs.Empty);
						if (!CompactConfirmed)
						{
							return;
						}

						LongRunningOperationStarted.RaiseEvent(this, 
							new LongRunningOperationArgs { Title = Resources.CompactingDatabase, ConcurrentEditsAllowed = false });

						//hold the sync lock while this is happening
						using (var backgroundWorker = new BackgroundWorker())
						{
							// Shared by the two handlers: DoWork writes the sizes and
							// RunWorkerCompleted reads them.
							long fileSizePre = 0;
							long fileSizePost = 0;

							backgroundWorker.DoWork += (s, a) =>
							{
								((ICodebookCloud)ApplicationContext).RequestSyncLock();
								// The finally block releases the sync lock even if VACUUM or a
								// size read throws.
								try
								{
									fileSizePre = Context.FileSize();
									// VACUUM rebuilds the database file; the sizes taken before
									// and after it give the space saved.
									Context.ExecuteStatement("VACUUM;");
									fileSizePost = Context.FileSize();
								}
								finally
								{
									((ICodebookCloud)ApplicationContext).ReleaseSyncLock();
								}
							};

							backgroundWorker.RunWorkerCompleted += (s, a) =>
							{
								// Example: 10,000,000 bytes before and 7,500,000 after gives
								// (2,500,000 / 10,000,000) * 100 = 25, and the cast to int drops
								// any fraction.
								var compactRatio = (int)(((double)(fileSizePre - fileSizePost) / fileSizePre) * 100);

								LongRunningOperationEnded.RaiseEvent(this, EventArgs.Empty);

								var template = Resources.YourCodebookDatabaseWasCompactedByPercentTemplate;
								var message = String.Format(template, compactRatio);

								// The message is raised after the operation has ended, so the
								// window is no longer busy when it shows it.
								CompactComplete.RaiseEvent(message);
							};

							backgroundWorker.RunWorkerAsync();
						}
					}, o => !ApplicationContext.SyncLockHeld));
			}
		}

		#endregion
		#endregion
		#region integrity

		#region integrity events

		public event EventHandler IntegrityCheckRequested;

		#endregion

		#region ICommand IntegrityCheckExecuted

		public ICommand IntegrityCheckCommand
		{
			get
			{
				// Only raises IntegrityCheckRequested; like compact, it is disabled while the sync
				// lock is held.
				return _integrityCheckCommand ?? (_integrityCheckCommand = new RelayCommand(o =>
					{
						IntegrityCheckRequested.RaiseEvent(this, EventArgs.Empty);
					}, o => !ApplicationContext.SyncLockHeld));
			}
		}

		#endregion
		#endregion
		#region MainWindow sync interface

		/// <summary>
		/// Each of these binding properties raises PropertyChanged on every set, even when the
		/// value has not changed.
		/// </summary>
		public String SyncUserControlText
		{
			get { return syncUserControlText; }
			set
			{
				syncUserControlText = value;
				OnPropertyChanged(this, "SyncUserControlText");
			}
		}

		public String SyncUserControlToolTip
		{
			get { return syncUserControlToolTip; }
			set
			{
				syncUserControlToolTip = value;
				OnPropertyChanged(this, "SyncUserControlToolTip");
			}
		}

		public bool SyncOperationEnabled
		{
			get { return syncOperationEnabled; }
			set
			{
				syncOperationEnabled = value;
				OnPropertyChanged(this, "SyncOperationEnabled");
			}
		}

		public String RestoreOperationText
		{
			get { return restoreOperationText; }
			set
			{
				restoreOperationText = value;
				OnPropertyChanged(this, "RestoreOperationText");
			}
		}

		public String OverwriteOperationText
		{
			get { return overwriteOperationText; }
			set
			{
				overwriteOperationText = value;
				OnPropertyChanged(this, "OverwriteOperationText");
			}
		}

		public String MergeOperationText
		{
			get { return mergeOperationText; }
			set
			{
				mergeOperationText = value;
				OnPropertyChanged(this, "MergeOperationText");
			}
		}

		/// <summary>
		/// Sets the sync button state, its text and tooltip, and the restore, overwrite and merge
		/// menu labels for the chosen service, and starts or stops the network sync service.
		/// </summary>
		public void UpdateSyncInterface()
		{
			var syncService = SyncServiceType;
			switch (syncService)
			{
				// Undefined changes nothing and sends no start or stop request.
				case SyncServiceType.Undefined:
					return;
				case SyncServiceType.None:
					{
						SyncOperationEnabled = false;
						NetworkSyncServiceChangeRequested.RaiseEvent(this, NetworkSyncServiceRequest.Stop);
						break;
					}
				// With WiFi the sync is started from the mobile device, so the button is disabled;
				// this is the only case that asks for the network sync service to start.
				case SyncServiceType.WiFi:
					{
						SyncOperationEnabled = false;
						SyncUserControlText = Resources.SyncInitiateFromMobileDevice;
						SyncUserControlToolTip = Resources.SyncInitiateFromMobileDevice;

						NetworkSyncServiceChangeRequested.RaiseEvent(this, NetworkSyncServiceRequest.Start);

						break;
					}
				case SyncServiceType.Dropbox:
				case SyncServiceType.GoogleDrive:
					{
						// For Dropbox and Google Drive the button is enabled only while not
						// editing; otherwise text and tooltip both show the editing message.
						var syncIsEnabledInPreferences = !AllowEdit;

						var syncDisabledTooltip = Resources.SyncDisabledWhileEditing;
						var syncEnabledText = Resources.SyncOperationWithCloudTemplate.FormatWith(SyncOperation.Sync.ToLocalizedString(), SyncServiceType.ToLocalizedString());
						var syncEnabledTooltip = Resources.SyncOperationWithCloudDescriptionTemplate.FormatWith(SyncOperation.Sync.ToLocalizedString(), SyncServiceType.ToLocalizedString());

						SyncOperationEnabled = syncIsEnabledInPreferences;
						SyncUserControlText = syncIsEnabledInPreferences ? syncEnabledText : syncDisabledTooltip;
						SyncUserControlToolTip = syncIsEnabledInPreferences ? syncEnabledTooltip : syncDisabledTooltip;

						//restore menu item labels...
						var restoreOperationFromCloudTemplate = Resources.SyncOperationFromCloudDescriptionTemplate;
						var pushOperationToCloudTemplate = Resources.SyncOperationToCloudDescriptionTemplate;
						var mergeOperationTemplate = Resources.SyncOperationMergeTemplate;

						RestoreOperationText = restoreOperationFromCloudTemplate.FormatWith(SyncOperation.Restore.ToLocalizedString(), SyncServiceType.ToLocalizedString());
						OverwriteOperationText = pushOperationToCloudTemplate.FormatWith(SyncOperation.Overwrite.ToLocalizedString(), SyncServiceType.ToLocalizedString());
						MergeOperationText = mergeOperationTemplate.FormatWith(SyncOperation.Merge.ToLocalizedString(), SyncServiceType.ToLocalizedString());

						NetworkSyncServiceChangeRequested.RaiseEvent(this, NetworkSyncServiceRequest.Stop);

						break;
					}
				case SyncServiceType.LocalFolder:
					{
						// Picks the reason shown when sync is off: a missing directory takes
						// precedence over editing, so an empty directory shows the preferences
						// message even while editing.
						var syncDirectoryNotSpecified = 
							String.IsNullOrEmpty(LocalFolderSyncDirectory) ? 
								Resources.LocalSyncDirectoryNotSpecifiedInPreferences : Resources.SyncDisabledWhileEditing;

						//the user does not have a default sync directory configured
						var syncIsEnabledInPreferences = !String.IsNullOrEmpty(LocalFolderSyncDirectory) && !AllowEdit;

						var syncEnabledText = "_" + Resources.SyncOperationWithCloudTemplate.FormatWith(SyncOperation.Sync.ToLocalizedString(), SyncServiceType.ToLocalizedString());
						var syncEnabledTooltip = Resources.SyncOperationWithCloudDescriptionTemplate.FormatWith(SyncOperation.Sync.ToLocalizedString(), SyncServiceType.ToLocalizedString());

						SyncOperationEnabled = syncIsEnabledInPreferences;
						SyncUserControlText = syncIsEnabledInPreferences ? syncEnabledText : syncDirectoryNotSpecified;
						SyncUserControlToolTip = syncIsEnabledInPreferences ? syncEnabledTooltip : syncDirectoryNotSpecified;

						//restore menu item labels...
						var restoreOperationFromCloudTemplate = Resources.SyncOperationFromCloudDescriptionTemplate;
						var pushOperationToCloudTemplate = Resources.SyncOperationToCloudDescriptionTemplate;
						var mergeOperationTemplate = Resources.SyncOperationMergeTemplate;

						RestoreOperationText = restoreOperationFromCloudTemplate.FormatWith(SyncOperation.Restore.ToLocalizedString(), SyncServiceType.ToLocalizedString());
						OverwriteOperationText = pushOperationToCloudTemplate.FormatWith(SyncOperation.Overwrite.ToLocalizedString(), SyncServiceType.ToLocalizedString());
						MergeOperationText = mergeOperationTemplate.FormatWith(SyncOperation.Merge.ToLocalizedString(), SyncServiceType.ToLocalizedString());

						NetworkSyncServiceChangeRequested.RaiseEvent(this, NetworkSyncServiceRequest.Stop);

						break;
					}
				case SyncServiceType.CodebookCloud:
					{
						// Always enabled here; the text shows whether a click turns auto sync on
						// or off, or asks the user to sign in.
						SyncOperationEnabled = true;

						if (CodebookCloudAuthenticated)
						{
							SyncUserControlText = 
								((ICodebookCloud)ApplicationContext).CodebookCloudAutoSyncEnabled ? Resources.DisableCodebookCloudAutoSync : Resources.EnableCodebookCloudAutoSync;

							SyncUserControlToolTip = 
								((ICodebookCloud)ApplicationContext).CodebookCloudAutoSyncEnabled ? Resources.DisableCodebookCloudAutoSync : Resources.EnableCodebookCloudAutoSync;

							//restore menu item labels...
							var restoreOperationFromCloudTemplate = Resources.SyncOperationFromCloudDescriptionTemplate;
							var pushOperationToCloudTemplate = Resources.SyncOperationToCloudDescriptionTemplate;
							var mergeOperationTemplate = Resources.SyncOperationMergeTemplate;

							RestoreOperationText = 
								restoreOperationFromCloudTemplate.FormatWith(SyncOperation.Restore.ToLocalizedString(), SyncServiceType.ToLocalizedString());

							OverwriteOperationText = 
								pushOperationToCloudTemplate.FormatWith(SyncOperation.Overwrite.ToLocalizedString(), SyncServiceType.ToLocalizedString());

							MergeOperationText = 
								mergeOperationTemplate.FormatWith(SyncOperation.Merge.ToLocalizedString(), SyncServiceType.ToLocalizedString());
						}
						else
						{
							SyncUserControlText = Resources.SignInToAutoSyncWithCodebookCloud;
							SyncUserControlToolTip = Resources.SignInToAutoSyncWithCodebookCloud;
						}
						
						NetworkSyncServiceChangeRequested.RaiseEvent(this, NetworkSyncServiceRequest.Stop);
						break;
					}
			}
		}

		#endregion
		#region search scope

		/// <summary>
		/// The four boolean flag properties depend on this value, so their change notifications are
		/// raised with it.
		/// </summary>
		public SearchScope SearchScope
		{
			get
			{
				return searchScopeValue;
			}
			set
			{
				searchScopeValue = value;
				OnPropertyChanged(this, "SearchScope");

				OnPropertyChanged(this, "SearchScopeEntriesSelected");
				OnPropertyChanged(this, "SearchScopeFieldsSelected");
				OnPropertyChanged(this, "SearchScopeImagesSelected");
				OnPropertyChanged(this, "SearchScopeLabelsSelected");
			}
		}

		/// <summary>
		/// Each flag property reads one bit of SearchScope and sets or clears it by assigning
		/// SearchScope, so all notifications fire; example: Entries|Fields with Fields set false
		/// becomes Entries.
		/// </summary>
		public bool SearchScopeEntriesSelected
		{
			get
			{
				return (SearchScope & SearchScope.Entries) == SearchScope.Entries;
			}
			set
			{
				if (value && !SearchScope.HasFlag(SearchScope.Entries))
				{
					SearchScope |= SearchScope.Entries;
				}
				else if (!value && SearchScope.HasFlag(SearchScope.Entries))
				{
					SearchScope &= ~SearchScope.Entries;
				}
				OnPropertyChanged(this, "SearchScopeEntriesSelected");
			}
		}

		public bool SearchScopeFieldsSelected
		{
			get
			{
				return (SearchScope & SearchScope.Fields) == SearchScope.Fields;
			}
			set
			{
				if (value && !SearchScope.HasFlag(SearchScope.Fields))
				{
					SearchScope |= SearchScope.Fields;
				}
				else if (!value && SearchScope.HasFlag(SearchScope.Fields))
				{
					SearchScope &= ~SearchScope.Fields;
				}
				OnPropertyChanged(this, "SearchScopeFieldsSelected");
			}
		}

		/// <summary>
		/// The Images toggle maps to the Attachments flag.
		/// </summary>
		public bool SearchScopeImagesSelected
		{
			get
			{
				return (SearchScope & SearchScope.Attachments) == SearchScope.Attachments;
			}
			set
			{
				if (value && !SearchScope.HasFlag(SearchScope.Attachments))
				{
					SearchScope |= SearchScope.Attachments;
				}
				else if (!value && SearchScope.HasFlag(SearchScope.Attachments))
				{
					SearchScope &= ~SearchScope.Attachments;
				}
				OnPropertyChanged(this, "SearchScopeImagesSelected");
			}
		}

		public bool SearchScopeLabelsSelected
		{
			get
			{
				return (SearchScope & SearchScope.Labels) == SearchScope.Labels;
			}
			set
			{
				if (value && !SearchScope.HasFlag(SearchScope.Labels))
				{
					SearchScope |= SearchScope.Labels;
				}
				else if (!value && SearchScope.HasFlag(SearchScope.Labels))
				{
					SearchScope &= ~SearchScope.Labels;
				}
				OnPropertyChanged(this, "SearchScopeLabelsSelected");
			}
		}

		public event EventHandler SearchScopeChanged;
		public event EventHandler SearchScopeResetDefault;

		public ICommand SearchScopeCommand
		{
			get
			{
				if (searchScopeCommand == null)
				{
					searchScopeCommand = new RelayCommand(x =>
					{
						// An empty scope is not kept: it is reset to Entries, Fields and
						// Attachments (Labels is left out), and SearchScopeResetDefault is raised
						// before SearchScopeChanged.
						if (this.SearchScope == SearchScope.None)
						{
							this.SearchScope =
								 SearchScope.Entries |
								 SearchScope.Fields |
								 SearchScope.Attachments;

							this.SearchScopeResetDefault.RaiseEvent(this, EventArgs.Empty);
						}

						this.SearchScopeChanged.RaiseEvent(this, EventArgs.Empty);
					});
				}

				return searchScopeCommand;
			}
		}

		#endregion
		#region setup sync key


		public event EventHandler SetupSyncKey;

		public ICommand SetupSyncKeyCommand
		{
			get
			{
				if (setupSyncKeyCommand == null)
				{
					setupSyncKeyCommand = new RelayCommand(x =>
					{
						SetupSyncKey.RaiseEvent(this, EventArgs.Empty);
					});
				}

				return setupSyncKeyCommand;
			}
		}


		#endregion
		#region views



		#region events

		public event EventHandler ViewSelected;

		#endregion

		public ICommand SelectFavoritesView
		{
			get
			{
				return _selectFavoritesView ?? (_selectFavoritesView = new RelayCommand(o => 
					{
						// The three view commands set PseudoCategorySelectedIndex to 0, 1 or 2 and
						// then raise ViewSelected.
						PseudoCategorySelectedIndex = 0;                        
						ViewSelected.RaiseEvent(this, EventArgs.Empty);
					}));
			}
		}

		public ICommand SelectRecentsView
		{
			get
			{
				return _selectRecentsView ?? (_selectRecentsView = new RelayCommand(o =>
					{
						PseudoCategorySelectedIndex = 1;						
						ViewSelected.RaiseEvent(this, EventArgs.Empty);
					}));
			}
		}

		public ICommand SelectHistoryView
		{
			get
			{
				if (selectHistoryView == null)
				{
					selectHistoryView = new RelayCommand(x =>
					{
						PseudoCategorySelectedIndex = 2;						
						ViewSelected.RaiseEvent(this, EventArgs.Empty);
					});
				}

				return selectHistoryView;
			}
		}

		#endregion
		#region update

		#region events

		public event EventHandler CheckForUpdates;

		#endregion

		public ICommand CheckForUpdatesCommand
		{
			get
			{
				if (checkForUpdatesCommand == null)
				{
					checkForUpdatesCommand = new RelayCommand(x =>
					{
						CheckForUpdates.RaiseEvent(this, EventArgs.Empty);
					});
				}

				return checkForUpdatesCommand;
			}
		}

		#endregion
		#region ViewSelectedAttachmentCommand

		#region events

		public event EventHandler<IEnumerable<Attachment>> ViewSelectedAttachment;

		#endregion

		public ICommand ViewSelectedAttachmentCommand
		{
			get
			{
				if (viewSelectedAttachmentCommand == null)
				{
					viewSelectedAttachmentCommand = new RelayCommand(x =>
					{
						// Only an IList parameter is handled; anything else is ignored, and Cast
						// throws on enumeration if an item is not an Attachment.
						if (x is IList collection)
						{
							var attachments = collection.Cast<Attachment>();
							ViewSelectedAttachment.RaiseEvent(this, attachments);
						}
					}, 
					x => !AttachmentNameEditing);
				}

				return viewSelectedAttachmentCommand;
			}
		}
		#endregion
		#region entry list selector appearance

		public System.Windows.Visibility EntryListSelectorVisibility
		{
			get { return entryListSelectorVisibility; }
			set
			{
				entryListSelectorVisibility = value;
				OnPropertyChanged(this, "EntryListSelectorVisibility");
			}
		}

		public Thickness EntryListSelectorStackPanelMargin
		{
			get { return entryListSelectorStackPanelMargin; }
			set
			{
				entryListSelectorStackPanelMargin = value;
				OnPropertyChanged(this, "EntryListSelectorStackPanelMargin");
			}
		}

		#endregion
		#region drag and drop single entry by name only

		/// <summary>
		/// Each entry's category is set and the per-entry callback runs, then EntryMoved and the
		/// category callback get the whole array once.
		/// </summary>
		public void Move(Entry[] entriesToMove, Category targetCategory)
		{
			foreach (var entry in entriesToMove)
			{
				entry.Category = targetCategory;
				entryMoved?.Invoke(entry, EventArgs.Empty);
			}

			this.EntryMoved.RaiseEvent(this, entriesToMove);
			entriesMovedCategory?.Invoke(this, entriesToMove);
		}
				
		#endregion

		public void Cancel()
		{
			Reset();
		}

		public void SaveWindowsPlacement()
		{
			_userPreferences.Save(t =>
			{
				_userPreferences.SetWindowsPlacement(WindowsPlacement);
				_userPreferences.SaveCategoryListColumnWidth(CategoryListColumnWidth.Value);
				_userPreferences.SaveEntryListColumnWidth(EntryListColumnWidth.Value);
			});
		}
				
		/// <summary>
		/// Returns true only when a different entry than last time was touched and Touch reported a
		/// change; the entry is registered, and committed at once unless editing.
		/// </summary>
		public bool TrackEntryTouched()
		{
			if (SelectedEntry == null) return false;

			// Selecting the same entry again does not touch it twice.
			if (SelectedEntry.EqualsIdOrTrackingId(lastEntryTouched)) return false;

			if (SelectedEntry.Touch())
			{
				lastEntryTouched = SelectedEntry;

				DefaultUnitOfWork.Instance.Register(SelectedEntry);
			}
			else
			{
				return false;
			}

			if (!AllowEdit)
			{
				DefaultUnitOfWork.Instance.Commit();
			}

			return true;
		}

		private IList<KeyValuePair<String, Int32>> GetFieldTypesFrequencyIndex()
		{
			return this.fieldTypeRepository.GetFieldTypeFrequencyIndex();
		}

		public IEnumerable<String> FieldValuesByFieldTypeId(String selectedValue)
		{
			return this.fieldRepository.FindFieldValuesByFieldTypeId(selectedValue);
		}

		public ISyncService CreateSyncService(SyncServiceType syncServiceType, SyncConfiguration configuration, Func<IWindowDialogPrompt> syncKeyCaptureWindowBuilder, Window owner)
		{
			return new SyncServiceFactory(this.ApplicationContext, this._userPreferences).CreateSyncService(syncServiceType, configuration, syncKeyCaptureWindowBuilder);
		}

		public void ReloadSelectedEntry()
		{
			if (SelectedEntry != null)
			{
				// Replaces the selected entry with a new instance loaded by id, which goes through
				// the SelectedEntry setter.
				SelectedEntry = entryRepository.FindById(SelectedEntry.id);
			}
		}

		private void BindDebugMode(Boolean value)
		{
			DebugModeVisibility = value ? Visibility.Visible : Visibility.Collapsed;
		}

		public void SaveSearchScope()
		{
			_userPreferences.SaveSearchScope(this.SearchScope);
		}

		public void RaiseCodebookCloudSyncRequest(SyncConfiguration configuration)
		{
			directRequestTrigger?.RaiseSyncRequest(this, configuration);
		}

		public partial class LongRunningOperationArgs : EventArgs
		{
			public String Title { get; set; }
		}

		/// <summary>
		/// t.Result throws if the task faulted. Otherwise the busy state ends and the sync lock is
		/// released before any follow-up sync is requested.
		/// </summary>
		private void HandleReplaceSharingKeyResponse(Task<Response<IList<long>>> t)
		{
			var response = t.Result;

			LongRunningOperationEnded.RaiseEvent(this, EventArgs.Empty);

			((ICodebookCloud)ApplicationContext).ReleaseSyncLock();

			if (response != null && response.Status == ResponseStatus.Success)
			{
				ReplaceSharingKeyCompleted.RaiseEvent(this, EventArgs.Empty);

				// After a successful key replacement a plain sync is requested, with no conflict
				// authority given.
				var autoPushConfiguration =
					new SyncConfiguration(SyncOperation.Sync, Maybe<ConflictAuthority>.Nothing());

				RaiseCodebookCloudSyncRequest(autoPushConfiguration);
			}
			else
			{
				ReplaceSharingKeyError.RaiseEvent(this, response?.Error);
			}
		}
		/// <summary>
		/// Runs on the UI thread because Categories is bound. Removal goes from the end so the
		/// remaining indices stay valid if removing from Categories also shrinks the list passed
		/// in. The selection is then cleared.
		/// </summary>
		private void RemoveCategories(IList categories)
		{
			RunOnUiThread(() =>
			{
				for (var i = categories.Count - 1; i >= 0; i--)
				{
					var category = (Category)categories[i];
					Categories.Remove(category);
				}

				SelectedCategory = null;
			});
		}
	}
}
