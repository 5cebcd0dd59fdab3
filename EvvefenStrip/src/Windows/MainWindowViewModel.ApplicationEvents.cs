/*
 * Connects the main window view model to the application context, the message coordinator and the
 * view model's own private events, all inside AssignApplicationDelegates. The sync and status
 * handlers mostly dispatch to the UI thread at Send priority and pass their payloads to
 * ShowStatus. Edit, save, selection, move and search handlers share the DefaultUnitOfWork
 * singleton: selections register objects with it, edits are discarded with Reset, and save, update
 * and move paths Commit it. After a commit, a continuation on application.MainThreadScheduler
 * raises RaiseModelUpdated. pendingUnitOfWorkItems holds async saves from their request until
 * their completion, keyed by work id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;
using Application = System.Windows.Application;
using Entry = Evvefen.StripLib.Model.Entry;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

#pragma warning disable CA1416

namespace Evvefen.Strip.Windows
{
	public partial class MainWindowViewModel : ViewModelBase
	{
		public partial class LongRunningOperationArgs : EventArgs
		{
			/// <summary>
			/// The save handler sets this to false while the unit of work commits.
			/// </summary>
			public bool ConcurrentEditsAllowed { get; set; }
		}

		public class MessageSendInfo
		{
			public PublicKey PublicKey { get; set; }
			public Entry Entry { get; set; }
		}

		/// <summary>
		/// Carries the message coordinator together with the entry it applies to.
		/// </summary>
		public class ShareSheetEventArgs : EventArgs
		{
			public IMessageCoordinator MessageCoordinator { get; set; }
			public Entry Entry { get; set; }
		}

		/// <summary>
		/// Every subscription here uses +=, and the handlers capture both the application parameter
		/// and the ApplicationContext property, so either can be used to reach the UI thread.
		/// </summary>
		private void AssignApplicationDelegates(IApplicationContext application)
		{
			application.AsyncSaveEntryRequested += (s, work) =>
			{
				// The completed handler below removes the same work.Id key.
				pendingUnitOfWorkItems.Add(work.Id, work);
			};

			application.AsyncSaveEntryCompleted += (s, work) =>
			{
				// The key check makes a completion for an id that was never added, or was already
				// removed, do nothing.
				if (pendingUnitOfWorkItems.ContainsKey(work.Id))
				{
					pendingUnitOfWorkItems.Remove(work.Id);
				}
			};

			this.messageCoordinator.VerificationKeyCreated += (s, a) =>
			{
				// The whole verified-key list is fetched again each time a key is created, instead
				// of adding only the new key.
				this.PublicKeys = this.messageCoordinator.GetAllVerifiedPublicKeys();
			};

			// The availability argument is not read; raising the change makes bindings re-read
			// ShareWithFeatureAvailable.
			ApplicationContext.ShareWithStatusAvailabilityChanged += (s, available) =>
			{
				OnPropertyChanged(this, nameof(ShareWithFeatureAvailable));
			};

			ApplicationContext.SyncAuthenticationChanged += (s, status, source) =>
			{
				// The authenticated flag and the shared availability record are updated before the
				// early return, so they track every status from every source.
				CodebookCloudAuthenticated = (status == AuthenticationStatus.Authenticated);

				((ICodebookCloud)ApplicationContext).CurrentSyncStatusAvailability.CodebookCloudAuthenticated = CodebookCloudAuthenticated;

				// With an OAuth source and ConfirmationRequired, the handler returns and
				// CodebookCloudServerAuthenticationRequired keeps its previous value. With any
				// other source, ConfirmationRequired sets it true. Authenticated from any source
				// sets it false.
				if (source == AuthenticationChangeSource.OAuthAuthentication)
				{
					if (status == AuthenticationStatus.ConfirmationRequired)
					{
						return;
					}
				}

				logger.Info(
					$"AuthenticationChanged, setting CodebookCloudServerAuthenticationRequired to {status == AuthenticationStatus.ConfirmationRequired}");
				CodebookCloudServerAuthenticationRequired = (status == AuthenticationStatus.ConfirmationRequired);
			};

			ApplicationContext.SyncAuthenticationStatusDetected += (s, results) =>
			{
				// This handler does not update CurrentSyncStatusAvailability; instead it refreshes
				// the interface through UpdateSyncInterface.
				CodebookCloudAuthenticated = (results.Status == AuthenticationStatus.Authenticated);
				UpdateSyncInterface();
			};

			ApplicationContext.SyncKeyChanged += (s, value) =>
			{
				((ICodebookCloud)ApplicationContext).CurrentSyncStatusAvailability.SyncKeyPresent = (value != null);
			};

			ApplicationContext.SyncRequestCompleted += (s, m) =>
			{
				// Send is the highest dispatcher priority, so this status update runs ahead of
				// other queued UI work.
				application.RunOnUiThread(() =>
				{
					ShowStatus(s, SyncServiceStatus.CodebookCloudSyncRequestCompleted, m);
				}, DispatcherPriority.Send);
			};

			ApplicationContext.SyncRequestTimedOut += (s, m) =>
			{
				application.RunOnUiThread(() =>
				{
					ShowStatus(s, SyncServiceStatus.CodebookCloudSyncRequestTimedOut, m);
				}, DispatcherPriority.Send);
			};

			ApplicationContext.SyncToServerFailed += (s, m) =>
			{
				// The error is stored on the calling thread before the UI dispatch; the status and
				// the error event follow on the UI thread.
				StoreCodebookCloudError(application, m);

				application.RunOnUiThread(() =>
				{
					ShowStatus(s, SyncServiceStatus.CodebookCloudSyncToServerFailed, m);
					CodebookCloudSyncErrorOccurred?.Invoke(this, m);
				}, DispatcherPriority.Send);
			};

			ApplicationContext.SyncCompleted += (s, args) =>
			{
				application.RunOnUiThread(() =>
				{
					// The completion args are copied into a MessageDetails so that ShowStatus
					// receives the same payload type as the other handlers.
					ShowStatus(s, SyncServiceStatus.SyncCompleted,
						new MessageDetails { Message = args.Message, Details = args.Details });

					SyncCompleteSuccess?.Invoke(s, args);
				}, DispatcherPriority.Send);
			};

			ApplicationContext.SyncUploadCompleted += (s, a) =>
			{
				application.RunOnUiThread(() => { ShowStatus(s, SyncServiceStatus.UploadCompleted, a); }, DispatcherPriority.Send);
			};

			ApplicationContext.SyncDownloadCompleted += (s, a) =>
			{
				application.RunOnUiThread(() => { ShowStatus(s, SyncServiceStatus.DownloadCompleted, a); }, DispatcherPriority.Send);
			};

			ApplicationContext.AutoSyncStatusDetected += (s, value) =>
			{
				((ICodebookCloud)ApplicationContext).CurrentSyncStatusAvailability.AutoSyncEnabled = value;
			};

			ApplicationContext.SynchronizationProcessing += (s, m) =>
			{
				application.RunOnUiThread(() => { ShowStatus(s, SyncServiceStatus.Working, m); }, DispatcherPriority.Send);
			};

			ApplicationContext.SynchronizationProcessingComplete += (s, status, message) =>
			{
				// A null sender is logged as "unknown sender" rather than dereferenced.
				var t = s == null ? "unknown sender" : s.GetType().Name;

				logger.Debug($"{t} published:{status} {(message != null ? message.ToString() : string.Empty)}");
				application.RunOnUiThread(() => { ShowStatus(s, status, message); }, DispatcherPriority.Send);
			};

			// Fetches the subscription status on a background task. The continuation then posts
			// the result to the UI thread. A non-success response stores NotInitialized, and the
			// subscription-present flag is derived from the stored status through
			// IsCodebookCloudSyncAvailable.
			var updateSubscription = new Action(() =>
			{
				Func<Response<SubscriptionStatus>> subscriptionStatus = () => codebookCloudClient.GetSubscriptionStatus();

				var task = Task.Factory.StartNew(subscriptionStatus)
					.ContinueWith(t =>
					{
						var response = t.Result;

						(ApplicationContext).RunOnUiThread(() =>
						{
							((ICodebookCloud)ApplicationContext).CurrentSubscriptionStatus = response.Status == ResponseStatus.Success
								? response.Value
								: SubscriptionStatus.NotInitialized;

							((ICodebookCloud)ApplicationContext).CurrentSyncStatusAvailability.CodebookCloudSubscriptionPresent = ((ICodebookCloud)ApplicationContext).CurrentSubscriptionStatus.IsCodebookCloudSyncAvailable();
						});
					});
			});

			// Selecting CodebookCloud shows the status icon, refreshes the local state and fetches
			// the subscription. Any other service clears the status text, details, icon, animation
			// and status bar command.
			ApplicationContext.SyncServiceChanged += (s, a) =>
			{
				StatusWithIconVisible = (a == SyncServiceType.CodebookCloud);
				SyncServiceType = a;

				if (a == SyncServiceType.CodebookCloud)
				{
					ShowLocalSystemState(this, SyncStatusChangeType.None);
					updateSubscription();
				}
				else
				{
					Status = string.Empty;
					StatusDetails = string.Empty;
					StatusIconColor = null;
					StatusIconData = null;
					SyncAnimationEnd?.Invoke(this, EventArgs.Empty);
					StatusBarButtonCommand = null;
				}
			};

			// Resetting the unit of work drops the registered changes; the model update then
			// requests a reset so the view reloads from stored data.
			editCancelledRequested += (s, a) =>
			{
				DefaultUnitOfWork.Instance.Reset();

				ApplicationContext.RunOnUiThread(() =>
				{
					application.RaiseModelUpdated(s, requestModelReset: true);
					StatsService.RecordEvent(StatsEventPayloadAction.EditEntryCancelChanges);
					logger.Info("edit entry cancelled");
					CancelEditCompleted?.Invoke(this, EventArgs.Empty);
				});
			};

			// SaveStarted is raised on the UI thread with concurrent edits disallowed. Once the
			// commit finishes, the continuation runs on the main thread scheduler. It registers
			// the selected entry and field again so later edits are tracked, stores the selected
			// id, raises SaveEnded and a model update without reset, and calls
			// InvalidateRequerySuggested so commands re-evaluate CanExecute.
			saveStarted += (s, a) =>
			{
				ApplicationContext.RunOnUiThread(() => SaveStarted?.Invoke(this, new LongRunningOperationArgs
				{
					Title = Resources.Saving,
					ConcurrentEditsAllowed = false
				}));

				var taskScheduler = application.MainThreadScheduler;
				DefaultUnitOfWork.Instance.Commit()
					.ContinueWith(t =>
					{
						DefaultUnitOfWork.Instance.Register(this.SelectedEntry);
						DefaultUnitOfWork.Instance.Register(this.SelectedField);
						DefaultUnitOfWork.Instance.Register(this.SelectedField);
						this.SelectedEntryId = this.SelectedEntry.id;
						StatsService.RecordEvent(StatsEventPayloadAction.EditEntrySaveChanges);
						SaveEnded?.Invoke(this, EventArgs.Empty);
						application.RaiseModelUpdated(s, requestModelReset: false);
						CommandManager.InvalidateRequerySuggested();
					}, taskScheduler);
			};

			// Outside edit mode, updates are committed at once and the model update waits for the
			// commit. In edit mode, changes stay pending in the unit of work and only the model
			// update is raised.
			entriesUpdated += (s, entries) =>
			{
				if (!AllowEdit)
				{
					var taskScheduler = application.MainThreadScheduler;
					DefaultUnitOfWork.Instance.Commit().ContinueWith(t =>
					{
						application.RaiseModelUpdated(this, false);
					}, taskScheduler);
				}
				else
				{
					application.RaiseModelUpdated(this, false);
				}

				StatsService.RecordEvent(StatsEventPayloadAction.EntriesUpdated);
			};

			// Creates the list on first import, then appends every imported attachment.
			AttachmentsImported += (s, a) =>
			{
				if (Attachments == null)
				{
					Attachments = new List<Attachment>();
				}

				foreach (var attachment in a)
				{
					Attachments.Add(attachment);
				}

				// A new list instance, so the bound attachment list shows the additions.
				Attachments = new List<Attachment>(Attachments);
			};

			application.MigrationResetRequested += (s, requestModelReset) =>
			{
				// A false flag leaves the model as it is.
				if (requestModelReset)
				{
					application.RunOnUiThread(() => Reset());
				}
			};

			// An empty id selects the category named exactly "Shared Entries". Otherwise the entry
			// is loaded from the repository, its category is selected, and the entry is selected
			// if it is in Entries. SharedEntryReceived is cleared in every branch.
			application.SharedEntryDisplayRequested += (s, entryId) =>
			{
				application.RunOnUiThread(() =>
				{
					logger.Debug("Entered SharedEntryDisplayRequested");

					if (string.IsNullOrEmpty(entryId))
					{
						logger.Debug("Searching for shared entries category");
						var categories = Categories?.Where(c => string.CompareOrdinal(c.name, "Shared Entries") == 0)
							.FirstOrDefault();
						if (categories != null)
						{
							logger.Debug("Shared entries category found, assigning selected category in model");
							SelectedCategory = categories;
						}
						else
						{
							logger.Debug("Unable to locate shared entries category");
						}
					}
					else
					{
						var entry = entryRepository.FindById(entryId);
						if (entry != null)
						{
							logger.Debug("Entry found by id");
							// SingleOrDefault expects at most one category with the entry's
							// category_id.
							var category = Categories
								?.SingleOrDefault(c => string.CompareOrdinal(c.id, entry.category_id) == 0);
							if (category != null)
							{
								logger.Debug("Category of entry found, assigning to selected category in model");
								SelectedCategory = category;

								var entryModel = Entries?
									.SingleOrDefault(e => string.CompareOrdinal(e.id, entryId) == 0);
								if (entryModel != null)
								{
									SelectedEntry = entryModel;
								}
							}
							else
							{
								logger.Debug("Category of entry not found");
							}
						}
						else
						{
							logger.Debug("Entry not found by id");
						}
					}

					this.SharedEntryReceived = false;
				});
			};

			// Touch tracking only runs outside edit mode and outside a reset. Afterwards, the
			// selected entry, the selected field and a MessageLog partial for the entry are
			// registered with the unit of work.
			entrySelected += (sender, entryMoved) =>
			{
				if (!AllowEdit && !InsideReset)
				{
					// In Search sort, the entry at index 0 is not tracked, while an entry at index
					// 2 is. Under any other sort, every selection is tracked.
					if (!(EntrySort == EntrySortType.Search && Entries != null && Entries.IndexOf(entryMoved) == 0))
					{
						TrackEntryTouched();
					}
				}

				DefaultUnitOfWork.Instance.Register(SelectedEntry);

				DefaultUnitOfWork.Instance.Register(SelectedField);

				DefaultUnitOfWork.Instance.Register(MessageLog.PartialFrom(entryMoved));
			};

			categorySelected += (s, category) =>
			{
				// For the "Shared Entries" category, a MessageLog partial is registered for every
				// entry currently in Entries; the index argument is not used.
				if (category != null && string.CompareOrdinal(category.name, "Shared Entries") == 0)
				{
					Entries?.EachWithIndex((entry, i) =>
					{
						DefaultUnitOfWork.Instance.Register(MessageLog.PartialFrom(entry));
					});
				}
			};

			entryFieldSelected += (sender, args) =>
			{
				if (!AllowEdit && !InsideReset)
				{
					TrackEntryTouched();
				}

				DefaultUnitOfWork.Instance.Register(SelectedField);
			};

			// Each moved entry is registered first. Outside edit mode, the commit runs before the
			// model update and CheckReset. In edit mode, CheckReset runs at once without a commit.
			entriesMovedCategory += (s, entriesMoved) =>
			{
				foreach (var entry in entriesMoved)
				{
					DefaultUnitOfWork.Instance.Register(entry);
				}

				if (!AllowEdit)
				{
					var taskScheduler = application.MainThreadScheduler;
					DefaultUnitOfWork.Instance.Commit().ContinueWith(t =>
					{
						{
							application.RaiseModelUpdated(this, false);
							CheckReset();
						};
					}, taskScheduler);
				}
				else
				{
					CheckReset();
				}
			};

			// Only the Updated and Name sorts trigger Reset; other sorts keep the current list.
			void CheckReset()
			{
				if (EntrySort == EntrySortType.Updated || EntrySort == EntrySortType.Name)
				{
					Reset();
				}
			}

			entryMoved += (entry, args) =>
			{
				SelectedEntry = entry;
				StatsService.RecordEvent(StatsEventPayloadAction.MovedEntry);
			};

			categoriesSearchCompleted += (s, a) =>
			{
				// With empty search text, the list is reset, and in edit mode the first entry
				// becomes selected when any exist.
				if (string.IsNullOrEmpty(SearchText))
				{
					Reset();

					if (AllowEdit && Entries.Count > 0)
					{
						SelectedEntry = Entries[0];
					}
				}

				application.RaiseModelUpdated(s);
				StatsService.RecordEvent(StatsEventPayloadAction.SearchCategoryCompleted);
				SelectedEntryFocusRequest?.Invoke(this, EventArgs.Empty);
			};

			searchCompleted += (s, a) =>
			{
				// In edit mode, pending changes are discarded and the selected entry is reloaded
				// before the commit.
				if (AllowEdit)
				{
					DefaultUnitOfWork.Instance.Reset();
					ReloadSelectedEntry();
				}

				// The commit is awaited synchronously, blocking this thread until it finishes;
				// GetResult rethrows the original exception rather than an AggregateException.
				DefaultUnitOfWork.Instance.Commit().GetAwaiter().GetResult();
			};

			searchStarted += (s, a) =>
			{
				StatsService.RecordEvent(StatsEventPayloadAction.SearchStarted);
				application.RaiseModelUpdated(s);
			};

			entriesSearchCompleted += (sender, args) =>
			{
				// The first result is selected only when it differs from the current selection, so
				// the same entry is not assigned again.
				if (Entries != null && Entries.Count > 0 && SelectedEntry != Entries[0])
				{
					SelectedEntry = Entries[0];
				}

				StatsService.RecordEvent(StatsEventPayloadAction.SearchEntriesCompleted);
			};

			methodCompatibleImported += delegate(object sender, bool args)
			{
				SyncKeyPresent = args;
			};

			application.StrongPasswordChanged += delegate(object s, EventArgs a)
			{
				// A non-empty search is run again with the same text after the password change;
				// with no search text, nothing is done.
				if (!String.IsNullOrEmpty(SearchText))
				{
					Search(SearchText);
				}
			};

			debugModeChanged += delegate(object s, bool a)
			{
				BindDebugMode(a);
			};
		}
	}
}
