using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using Microsoft.Win32;
using static Evvefen.Strip.Core.HelpHelper;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Core;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;
using static Evvefen.Strip.Windows.CodebookCloud.ExportRemoveErrorAlert;
using static Evvefen.Strip.Windows.CodebookCloud.CloudStatusNotification;
using System.Windows.Interop;
using Evvefen.Strip.Core;
using Evvefen.Strip.Data;
using Evvefen.Strip.Extensions;
using Evvefen.Strip.Windows.CodebookCloud;

namespace Evvefen.Strip.Windows
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Runs on every sync status change. The ribbon's command states and the status display are
        /// refreshed each time, a failure is recorded only once, and the subscription status is
        /// fetched when sync starts.
        /// </summary>
        private void UpdateSyncServiceStatus(object s, StripLib.Core.MessageDetails message, SyncServiceStatus status)
        {
            Ribbon.InvalidateCommandRequery();
            MainWindow.ShowStatus(s, status, message);

            if (status == SyncServiceStatus.Fail)
            {
                // When a cloud sync error occurs, this event can be raised a second time when the 
                // exit failure notificaiton is removed. Thus, we're caching this variable here and
                // only saving the error when we know it has changed.
                if (!MainWindow.CodebookCloudSyncErrorExists)
                {
                    // The error is stored before the event is raised, so handlers run with the
                    // stored error already in place.
                    MainWindow.StoreCodebookCloudError(Application, message);
                    MainWindow.CodebookCloudSyncErrorOccurred?.Invoke(MainWindow, message);
                }
            }

            // Update the Cloud Services Subscription Status
            // If the sync is starting up, run the GetSubscriptionStatus 
            // function asynchronously to avoid blocking the UI thread
            // while waiting for a response from Codebook Cloud.
            if (status == SyncServiceStatus.Start)
            {
                // This is fetched only while the status is uninitialized. A failed response sets
                // it back to NotInitialized, so the next Start tries again.
                if (ApplicationContext.CurrentSubscriptionStatus.IsNotInitialized())
                {
                    Task.Run(() =>
                    {
                        return MainWindow.codebookCloudClient.GetSubscriptionStatus();
                    }).ContinueWith((t) =>
                    {
                        // If GetSubscriptionStatus threw, t.Result rethrows it here wrapped in an
                        // AggregateException.
                        Response<SubscriptionStatus> response = t.Result;

                        // Both context properties are written on the UI thread, not on the
                        // thread-pool continuation.
                        MainWindow.ApplicationContext.RunOnUiThread(() =>
                        {
                            ApplicationContext.CurrentSubscriptionStatus = (
                                response.Status == ResponseStatus.Success)
                                ? response.Value : SubscriptionStatus.NotInitialized;
                            // This flag is derived from the status assigned just above, in the
                            // same UI-thread call, so the two never disagree.
                            ApplicationContext.CurrentSyncStatusAvailability.CodebookCloudSubscriptionPresent 
                                = ApplicationContext.CurrentSubscriptionStatus.IsCodebookCloudSyncAvailable();
                        });
                    });
                }
            }
        }

        public delegate void ErrorMessageHandler(string title, string message);

        public delegate void MessageError(object sender, Error error);
        public delegate void MessageSuccess(object sender, MessageSendInfo info);

    }
}
