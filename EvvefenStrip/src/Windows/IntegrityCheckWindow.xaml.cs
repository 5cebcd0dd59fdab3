/*
 * Runs a database integrity check when the window loads and lists what was found and corrected.
 * RunIntegrityCheck runs the check on a pool task, sends UI updates through
 * applicationContext.RunOnUiThread, and in a continuation either reports a failure or turns each
 * nonzero counter into a singular or plural message. The check field is shared by three places:
 * the task, the continuation and the Closing handler. The window re-centres over its owner
 * whenever the results list's layout changes.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using NLog;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;
using LibResources = Evvefen.StripLib.Properties.Resources;

namespace Evvefen.Strip.Windows
{
    public partial class IntegrityCheckWindow : Window
    {
        private readonly IApplicationContext applicationContext;
        private BackgroundWorker worker;
        /// <summary>
        /// Raised from Closing with true only when a check exists and reports problems.
        /// </summary>
        public event EventArgHandler<bool> IntegrityCheckComplete;
        /// <summary>
        /// Assigned on the background task and null until then; Closing treats null as no problems.
        /// </summary>
        private IntegrityCheck check;
        private ICommand dismissWindowCommand;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public IntegrityCheckWindow(IApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;
            InitializeComponent();
            DataContext = this;
            Closing += (s, a) =>
                           {
                               // If the window closes before the task creates the check,
                               // subscribers receive false.
                               var problemsIdentified = check != null && check.ProblemsIdentified();
                               if (IntegrityCheckComplete != null)
                               {
                                   IntegrityCheckComplete(this, problemsIdentified);
                               }
                           };

            // LayoutUpdated fires often, so the window is re-centred each time the results list
            // grows or changes.
            Results.LayoutUpdated += CenterOwner;
            SourceInitialized += (s, a) =>
            {
                Dispatcher.Invoke(InvalidateVisual, DispatcherPriority.Send);
            };
            this.Loaded += (s, a) =>
            {
                // The check starts on Loaded so the status controls already exist when they are
                // updated.
                RunIntegrityCheck();
            };
        }

        private void RunIntegrityCheck()
        {
            Task.Run(() =>
            {
                applicationContext.RunOnUiThread(() =>
                {
                    // Runs at Send priority on the UI thread before the check begins on the pool
                    // thread.
                    Status.Text = LibResources.IntegrityCheckInProgress;
                    Progress.Visibility=Visibility.Visible;
                    Progress.IsIndeterminate = true;
                }, DispatcherPriority.Send);

                // Runs off the UI thread against the application's shared connection, so the
                // window stays responsive.
                check = new IntegrityCheck(applicationContext.Connection);
                check.Run();

            }).ContinueWith((t) =>
            {
                if (t.IsFaulted)
                {
                    // On a fault, the exception is logged and the generic internal-failure line
                    // and the log link are shown.
                    logger.Error("Integrity check failed: {0}", t.Exception);
                    applicationContext.RunOnUiThread(() =>
                    {
                        Progress.IsIndeterminate = false;
                        Results.Visibility = Visibility.Visible;
                        Results.Items.Add(LibResources.InternalIntegrityCheckFailureMessage);
                        ViewLog.Visibility = Visibility.Visible;
                    });
                    // Returning here skips the normal rendering, which reads check and would need
                    // it fully run.
                    return;
                }
                applicationContext.RunOnUiThread(() => {
                    Progress.IsIndeterminate = false;
                    Progress.Value = 100;
                    Status.Text = LibResources.IntegrityCheckComplete;
                    
                    // Each counter adds a line only when it is positive. Its suffix is singular
                    // for exactly 1 and plural above that. For example, BadCategoryCount 3 formats
                    // the template with 3, EntriesLowerCase and ElementName.
                    if (check.ProblemsIdentified())
                    {
                        Results.Visibility = Visibility.Visible;
                        if (check.IntegrityCheckError)
                        {
                            Results.Items.Add(LibResources.InternalIntegrityCheckFailureMessage);
                        }
                        if (check.CipherIntegrityCheckError)
                        {
                            Results.Items.Add(LibResources.ExtnernalIntegrityCheckFailureMessage);
                        }
                        if (check.BadCategoryCount > 0)
                        {
                            var suffix = check.BadCategoryCount > 1 ? LibResources.EntriesLowerCase : LibResources.EntryLowerCase;
                            Results.Items.Add(string.Format(LibResources.OrphanedEntriesMovedToCategoryTemplate, check.BadCategoryCount, suffix, IntegrityCheck.ElementName));
                        }
                        if (check.BadEntryCount > 0)
                        {
                            var suffix = check.BadEntryCount > 1 ? LibResources.FieldsLowerCase : LibResources.FieldLowerCase;
                            Results.Items.Add(string.Format(LibResources.OrphanedFieldsMovedToEntryTemplate, check.BadEntryCount, suffix, IntegrityCheck.EntryName));
                        }
                        if (check.BadTypeCount > 0)
                        {
                            var suffix = check.BadTypeCount > 1 ? LibResources.FieldsLowerCase : LibResources.FieldLowerCase;
                            var verb = check.BadTypeCount > 1 ? LibResources.MissingLabelsHave : LibResources.AMissingLabelHas;
                            // The verb is pluralised as well, so 1 gives AMissingLabelHas and 2
                            // gives MissingLabelsHave.
                            Results.Items.Add(string.Format(LibResources.MissingLabelsReAssignedTemplate, check.BadTypeCount, suffix, verb, IntegrityCheck.ElementName));
                        }
                        if (check.OrphanedAttachments > 0)
                        {
                            var suffix = check.OrphanedAttachments > 1 ? LibResources.AttachmentsLowerCase : LibResources.AttachmentLowerCase;
                            Results.Items.Add(string.Format(LibResources.OrphanedAttachmentsMovedTemplate, check.OrphanedAttachments, suffix, IntegrityCheck.EntryName));
                        }
                        if (check.OrphanedBinaries > 0)
                        {
                            var suffix = check.OrphanedBinaries > 1 ? LibResources.BinariesLowerCase : LibResources.BinaryLowerCase;
                            Results.Items.Add(string.Format(LibResources.OrphanedBinariesMovedTemplate, check.OrphanedBinaries, suffix, IntegrityCheck.EntryName));
                        }

                        if (check.OrphanedThumbnails > 0)
                        {
                            var suffix = check.OrphanedThumbnails > 1 ? LibResources.ThumbnailsLowerCase : LibResources.ThumbnailLowerCase;
                            Results.Items.Add(string.Format(LibResources.CleanedUpUnusedThumbnailsTemplate, check.OrphanedThumbnails, suffix));
                        }

                        if (check.BadFieldIndexCount > 0)
                        {
                            var suffix = check.BadFieldIndexCount > 1 ? LibResources.IndexesLowerCase : LibResources.IndexLowerCase;
                            Results.Items.Add(string.Format(LibResources.IncorrectFieldIndexFixedTemplate, check.BadFieldIndexCount, suffix));
                        }
                        if (check.BadFavoriteCount > 0)
                        {
                            var suffix = check.BadFavoriteCount > 1 ? LibResources.FavoritesLowerCase : LibResources.FavoriteLowerCase;
                            Results.Items.Add(string.Format(LibResources.ImproperlyMarkedFavoritesCorrectedTemplate, check.BadFavoriteCount, suffix));
                        }
                        if (check.DeletedEntryTouchedAtCount > 0)
                        {
                            var incorrectTouchedAtDateSuffix = check.DeletedEntryTouchedAtCount > 1 ? LibResources.DatesLowerCase : LibResources.DateLowerCase;
                            // "{0:n0}" adds group separators, so 1234 appears as "1,234" under an
                            // en-US culture.
                            Results.Items.Add(string.Format("{0:n0} incorrect touched at {1} fixed", check.DeletedEntryTouchedAtCount, incorrectTouchedAtDateSuffix));
                            string.Format(LibResources.IncorrectTouchedAtFixedTemplate, check.DeletedEntryTouchedAtCount, incorrectTouchedAtDateSuffix);
                        }
                        if (check.CleanupAuditFieldsCount > 0)
                        {
                            var suffix = check.CleanupAuditFieldsCount > 1 ? "fields" : "field";
                            Results.Items.Add($"Corrected {check.CleanupAuditFieldsCount} audit {suffix}");
                        }

                        // Reached only when problems were listed. The null-conditional means
                        // nothing is raised without a context.
                        applicationContext?.ApplicationSaveCompleted(this, null);
                    }
                    else
                    {
                        // Shown instead of the list when the check found nothing.
                        SingleResult.Visibility = Visibility.Visible;
                    }

                    // The log link is visible only for internal or cipher errors. Otherwise it is
                    // Hidden, which still keeps its layout space.
                    ViewLog.Visibility = check.IntegrityCheckError || check.CipherIntegrityCheckError ? Visibility.Visible : Visibility.Hidden;
                }
                );
            });
        }

        private void CenterOwner(object sender, EventArgs args)
        {
            if (Owner != null)
            {
                // Centres over the owner. With owner Top 100, owner height 600 and window height
                // 200, the new Top is 100 + 400/2 = 300.
                var newTop = Owner.Top + (Owner.ActualHeight - ActualHeight) / 2;
                var newLeft = Owner.Left + (Owner.ActualWidth - ActualWidth) / 2;
                // Negative positions clamp to 0. For example, owner Top 0, owner height 300 and
                // window height 500 gives -100, which becomes 0.
                Top = newTop < 0 ? 0 : newTop;
                Left = newLeft < 0 ? 0 : newLeft;
            }
        }

        public ICommand DismissWindowCommand
        {
            get
            {
                return dismissWindowCommand ?? (dismissWindowCommand = new RelayCommand(x =>
                {
                    // Closing afterwards also raises IntegrityCheckComplete through the Closing
                    // handler.
                    if (worker != null && worker.IsBusy)
                    {
                        worker.CancelAsync();
                    }
                    Close();
                }));
            }
        }
    }
}
