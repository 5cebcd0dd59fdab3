/*
 * Hosts the window for sharing with Codebook Cloud contacts, or just managing them when no share
 * command is given, over a ShareWithWindowViewModel that serves as DataContext. The constructor
 * wires the model's events and confirmation predicates to modal dialogs owned by this window, and
 * subscribes to message coordinator and contact update events, removing those subscriptions on
 * Closing. Code-behind handles layout work that bindings cannot: per-row expander resizing and
 * scrolling, flyout menus built by the model for each contact, the animated add-contact panel, and
 * a MaxHeight kept in step with the screen's work area as the window moves.
 */
using ModernWpf.Controls;
using NLog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using Evvefen.Strip.Extensions;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using LibResources = Evvefen.StripLib.Properties.Resources;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Evvefen.Strip.Windows.CodebookCloud.DeadDrop
{
    /// <summary>
    /// Interaction logic for ShareWithWindow.xaml
    /// </summary>
    public partial class ShareWithWindow : Window
    {
        /// <summary>
        /// Kept for the message coordinator handlers, which marshal model changes through it onto
        /// the UI thread.
        /// </summary>
        private readonly IApplicationContext applicationContext;
        private ShareWithWindowViewModel Model { get; set; }
        /// <summary>
        /// Extra padding added to an expanded contact row's height on top of the details panel's
        /// measured height.
        /// </summary>
        private readonly double contactDetailsExtraHeightToPreventClipping = 70;
        /// <summary>
        /// Tracks the add-contact panel's target state; it flips when an animation starts, not when
        /// it finishes.
        /// </summary>
        private bool isAddContactPanelVisible;
        /// <summary>
        /// One value shared by every row: each expansion overwrites it with that row's height
        /// before growing it, and each collapse restores the row to it.
        /// </summary>
        private double originalHeight;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null shareCommand puts the window in contact-management mode without a share button;
        /// messageCoordinator may also be null, in which case no send progress is shown.
        /// </summary>
        public ShareWithWindow(
            IApplicationContext applicationContext,
            IMessageCoordinator messageCoordinator,
            ICodebookCloudClient codebookCloudClient,
            ICommand shareCommand)
        {
            InitializeComponent();
            this.applicationContext = applicationContext;
            // The same view model instance is both the XAML binding source and the Model property
            // the handlers below use.
            DataContext = Model = new ShareWithWindowViewModel(applicationContext, messageCoordinator, codebookCloudClient, shareCommand);

            SourceInitialized += (s,a) =>
            {
                // Runs InvalidateVisual synchronously at Send, the highest dispatcher priority, as
                // soon as the window handle exists.
                Dispatcher.Invoke((Action)InvalidateVisual, DispatcherPriority.Send);
            };
            Loaded += (s,e) =>
            {
                // Decides the mode: with no command the title says sharing contacts and the share
                // button is collapsed; otherwise the button row gets at least 40 units.
                if (shareCommand == null)
                {
                    Title = LibResources.SharingContacts;
                    ShareButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    Title = LibResources.ShareWithContacts;
                    ShareButtonRow.MinHeight = 40;
                }
                
                // Subscribed here on Loaded and removed again in the Closing handler, so the
                // coordinator does not keep calling into a closed window.
                if (messageCoordinator != null)
                {
                    messageCoordinator.SendMessageStarted += SendMessageStarted;
                    messageCoordinator.SendMessageCompleted += SendMessageCompleted;
                }
                
                // Set max height to the window, so the window doesn't grow past the bottom of the screen.
                UpdateMaxHeight();
                // Top changes when the window moves or the DPI changes, so MaxHeight is recomputed
                // each time.
                LocationChanged += delegate 
                {
                    UpdateMaxHeight();
                };
                DpiChanged += delegate
                {
                    UpdateMaxHeight();
                };

                // Reset runs last, after the mode and event wiring above are in place.
                Model.Reset();
            };
            Closing += (s, a) =>
            {
                if (messageCoordinator != null)
                {
                    messageCoordinator.SendMessageStarted -= SendMessageStarted;
                    messageCoordinator.SendMessageCompleted -= SendMessageCompleted;
                }
            };

            // Errors raised by the model are shown in a modal dialog with three buttons: Dismiss,
            // contact support by email, and copy the error to the clipboard.
            Model.GeneralErrorOccurred += (s, error) =>
            {
                applicationContext.RunOnUiThread(() =>
                {
                    MessageBoxDialog dialog = new MessageBoxDialog(error.Title, error.Error.Message, error.Header, MessageBoxIcon.Error);
                    dialog.ShowContactSupport = true;
                    dialog.Yes.Content = LibResources.Dismiss;
                    dialog.Yes.Click += (sender, e) =>
                    {
                        dialog.Close();
                    };
                    dialog.No.Content = LibResources.ContactSupport;
                    dialog.No.Click += (sender, e) =>
                    {
                        try
                        {
                            string email = LibResources.SupportEmailAddress;
                            // Subject and body parts go through Uri.EscapeDataString so spaces,
                            // ampersands and question marks in them cannot split the mailto query;
                            // nulls become empty strings first.
                            string subject = Uri.EscapeDataString(LibResources.SharingError ?? string.Empty);
                            // An escaped CR LF pair, written already escaped because it is
                            // concatenated after the other parts are escaped.
                            string newline = "%0D%0A";
                            string osInfo = applicationContext.OperatingSystem.GetOSInfo();
                            string body = Uri.EscapeDataString(osInfo ?? string.Empty) + newline + newline + Uri.EscapeDataString(error.Error.Message ?? string.Empty) + newline + newline;
                            Process.Start(new ProcessStartInfo("mailto:" + email + "?subject=" + subject + "&body=" + body) { UseShellExecute = true });
                            // Close is reached only when Process.Start succeeds; if launching the
                            // mail client throws, the exception is logged and the dialog stays
                            // open.
                            dialog.Close();
                        }
                        catch (Exception ex)
                        {
                            logger.Info(ex, "Failed to launch email client for reporting sync error");
                        }
                    };
                    dialog.Details.Content = LibResources.CopyError;
                    dialog.Details.Click += (sender, e) =>
                    {
                        string osInfo = applicationContext.OperatingSystem.GetOSInfo();
                        // Unlike the email body, this text is not URI-escaped, because it goes
                        // straight to the clipboard.
                        string clipboard = osInfo + Environment.NewLine + Environment.NewLine + "Message:" + error.Error.Message;
                        DefaultCommands.UnsecureCopyToClipboardCommand.Execute(clipboard);
                        dialog.Close();
                    };
                    dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    dialog.Owner = this;
                    dialog.ShowDialog();
                });
            };

            // The model calls this with a contact key and gets true only when the user confirms;
            // retVal starts false, so a closed or declined dialog means no.
            Model.ConfirmUnTrustContactPredicate = publicKey =>
            {
                bool retVal = false;
                applicationContext.RunOnUiThread(() =>
                {
                    var messageBuilder = new StringBuilder();
                    messageBuilder.Append(
                        string.Format(
                            LibResources.AreYouCertainYouDoNoTrustTheContactInformationTemplate,
                            publicKey.FullName));
                    messageBuilder.Append(Environment.NewLine + Environment.NewLine +
                                 LibResources.YouWillNotBeAbleToShareEntriesWithThisUserWhenNotTrusted);

                    var message = messageBuilder.ToString();

                    var dialog = new MessageBoxDialog(LibResources.ConfirmRemoval, message, MessageBoxIcon.Question);
                    dialog.Owner = this;
                    dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    dialog.Yes.Content = LibResources.DoNotTrustContact;
                    dialog.No.Content = LibResources.Dismiss;
                    dialog.Details.Visibility = Visibility.Collapsed;
                    var result = dialog.ShowDialog();

                    // ShowDialog returns a nullable bool, so HasValue is checked before reading
                    // Value.
                    retVal = result.HasValue && result.Value;
                });
                return retVal;
            };
            
            // Same pattern as the untrust prompt, with remove wording: false unless the dialog
            // returns true.
            Model.ConfirmRemoveContactPredicate = publicKey =>
            {
                bool retVal = false;
                applicationContext.RunOnUiThread(() =>
                {
                    var messageBuilder = new StringBuilder();
                    messageBuilder.Append(
                        String.Format(
                            LibResources.AreYouCertainYouWishToRemoveTheContactInformationTemplate,
                            publicKey.FullName));
                    messageBuilder.Append(Environment.NewLine + Environment.NewLine +
                                 LibResources.YouWillNotBeAbleToShareEntriesWithThisUserIfRemoved);

                    var message = messageBuilder.ToString();

                    var dialog = new MessageBoxDialog(LibResources.ConfirmRemoval, message, MessageBoxIcon.Question);
                    dialog.Owner = this;
                    dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    dialog.Yes.Content = LibResources.Remove;
                    dialog.No.Content = LibResources.Dismiss;
                    dialog.Details.Visibility = Visibility.Collapsed;
                    var result = dialog.ShowDialog();

                    retVal = result.HasValue && result.Value;

                });
                return retVal;
            };

            // Returns one of two outcomes. The dialog sets retVal through its own button handlers
            // rather than its result, and starts at ViewContactDetails, so closing the dialog any
            // other way also means view details.
            Model.ConfirmPendingContactSharePredicate = publicKey =>
            {
                var retVal = ShareWithWindowViewModel.PendingContactShareResult.ViewContactDetails;
                var message =
                    string.Format(LibResources.ThisContactIsNotTrustedYetConfirmPendingContactShareResultTemplate,
                        publicKey.FullName);
                applicationContext.RunOnUiThread(() =>
                {
                    var dialog = new MessageBoxDialog(
                        LibResources.UntrustedContact,
                        message,
                        MessageBoxIcon.Question);
                    dialog.Owner = this;
                    dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    dialog.Yes.Content = LibResources.TrustAndContinue;
                    dialog.No.Content = LibResources.ViewContactDetails;
                    dialog.Details.Visibility = Visibility.Collapsed;

                    dialog.Yes.Click += (s, a) =>
                    {
                        retVal = ShareWithWindowViewModel.PendingContactShareResult.TrustAndContinueShare;
                        dialog.Close();
                    };

                    dialog.No.Click += (s, a) =>
                    {
                        retVal = ShareWithWindowViewModel.PendingContactShareResult.ViewContactDetails;
                        dialog.Close();
                    };

                    dialog.ShowDialog();

                });

                return retVal;
            };
            
            // Opens a modal magnifier showing the model's current Fingerprint value.
            Model.MagnifyFingerprint += (s, a) =>
            {
                MagnifyRequest request = new MagnifyRequest(MagnifyViewType.Fingerprint, Model.Fingerprint);
                var magnifyWindow = new MagnifyWindow(applicationContext, request);
                magnifyWindow.Owner = this;
                magnifyWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                magnifyWindow.ShowDialog();
            };

            // Queued on the application dispatcher at Loaded priority, so the list has a chance to
            // create item containers first; if the key has no container, for instance because it
            // is not generated yet, nothing happens.
            Model.ViewContactDetailsRequested += (s, publicKey) =>
            {
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    //Get the item container for the received public key
                    var itemContainer =
                        (ListViewItem)PublicKeysListView.ItemContainerGenerator.ContainerFromItem(publicKey);
                    if (itemContainer == null)
                    {
                        return;
                    }

                    //Get the expander inside the item container
                    var expander = itemContainer.FindChildOfType<Expander>();
                    if (expander == null)
                    {
                        return;
                    }

                    //Expand the expander
                    expander.IsExpanded = !expander.IsExpanded;

                    //Select and bring the item into view
                    PublicKeysListView.SelectedItem = publicKey;
                    PublicKeysListView.ScrollIntoView(publicKey);

                    //Find the scroll viewer
                    var scrollViewer = PublicKeysListView.FindChildOfType<ScrollViewer>();
                    if (scrollViewer == null)
                    {
                        return;
                    }

                    //Scroll the item container into view
                    //We need to scroll past itemContainer's top by the following value to show all
                    //   of itemContainer's warnings and errors if there are any
                    const double topExtraScrollValue = 30; 
                
                    //Transform itemContainer to the ScrollViewer and to that transform by an additional
                    //  `topExtraScrollValue` units and save it to the `transformedPoint` variable
                    var transformedPoint = itemContainer
                        .TransformToAncestor(scrollViewer)
                        .Transform(
                            new Point(
                                x: 0, //x-coordinate remains unchanged
                                y: -topExtraScrollValue));
                
                    //Update scroll value
                    scrollViewer.ScrollToVerticalOffset(
                        scrollViewer.VerticalOffset + transformedPoint.Y);

                }), DispatcherPriority.Loaded);
            };
            
            ((ICodebookCloud)applicationContext).ContactsUpdated += UpdateView;
            Closing += (s, a) => ((ICodebookCloud)applicationContext).ContactsUpdated -= UpdateView;
        }

        /// <summary>
        /// Caps the window's height at the distance from its top edge to the bottom of the work
        /// area, never below zero. Example: work area bottom 1040 and Top 300 give MaxHeight 740; a
        /// Top of 1100 gives 0.
        /// </summary>
        private void UpdateMaxHeight()
        {
            // WorkArea = screen minus taskbar
            double workAreaBottom = SystemParameters.WorkArea.Bottom;
            double windowTop = Top;
            
            // How much room is there from window top to screen bottom
            double availableHeightToBottom = Math.Max(0, workAreaBottom - windowTop);

            // Whatever is left over, you aren't allowed to exceed
            MaxHeight = availableHeightToBottom;
        }

        /// <summary>
        /// May be raised off the UI thread, so the change is marshalled through the application
        /// context.
        /// </summary>
        private void SendMessageStarted(object sender, EventArgs e)
        {
            applicationContext.RunOnUiThread(delegate
                                               {
                                                   Model.ActivityIndicatorVisibility = Visibility.Visible;
                                               });
        }

        private void SendMessageCompleted(object sender, EventArgs e)
        {
            applicationContext.RunOnUiThread(delegate
                                               {
                                                   // Hidden, not Collapsed, so the indicator keeps its
                                                   // layout space and the window does not reflow.
                                                   Model.ActivityIndicatorVisibility = Visibility.Hidden;
                                                   // Make Dialog result successful to allow receiver to continue processing.
                                                   DialogResult = true;
                                               });
        }

        /// <summary>
        /// Public entry point for other windows: the contact id is stored on the model before Reset
        /// so the reset runs with it set.
        /// </summary>
        public void ViewContactDetails(string contactId)
        {
            Model.ContactIdToView = contactId;
            Model.Reset();
        }

        /// <summary>
        /// Handler for the application context's ContactsUpdated event, subscribed in the
        /// constructor and removed on Closing; each update resets the model.
        /// </summary>
        private void UpdateView(object sender, EventArgs e)
        {
            Model.Reset();
        }

        /// <summary>
        /// Clicking the fingerprint copies it, wrapped in a template sentence, to the clipboard and
        /// then shows a confirmation with only a Dismiss button.
        /// </summary>
        private void FingerprintText_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var fingerprint = Model.Fingerprint;
            var clipboardBody = 
                string.Format(LibResources.MyCodebookFingerprintForContactVerificationIsTemplate, 
                    fingerprint);
            var message =
                string.Format(LibResources.YourCodebookFingerprintForContactVerificationHasBeenCopiedToTheClipboardTemplate, 
                    fingerprint);
            DefaultCommands.UnsecureCopyToClipboardCommand.Execute(clipboardBody);

            var confirmation = new MessageBoxDialog(LibResources.FingerprintCopied, message,
                MessageBoxIcon.Information);
            confirmation.Owner = this;
            confirmation.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            confirmation.Details.Visibility = Visibility.Collapsed;
            // Hidden rather than Collapsed, so the remaining button keeps its position.
            confirmation.No.Visibility = Visibility.Hidden;
            confirmation.Yes.Content = LibResources.Dismiss;
            confirmation.Yes.Click += (s, a) => { confirmation.Close(); };
                
            confirmation.ShowDialog();
        }

        /// <summary>
        /// Grows the row that holds the expanded expander to fit its details panel, hides the row's
        /// tagged grids, then selects the row and scrolls it near the top.
        /// </summary>
        private void Expander_OnExpanded(object sender, RoutedEventArgs e)
        {
            var container = VisualTree.FindParentOfType<ListViewItem>(sender as DependencyObject);
            var publicKey = (PublicKey)container.DataContext;

            // Saved before any resizing so Expander_OnCollapsed can restore it.
            originalHeight = container.ActualHeight;
            PublicKeysListView.ScrollIntoView(container);
            PublicKeysListView.UpdateLayout();
            container.ApplyTemplate();

            // Assumes the expander content is a GroupBox wrapping a StackPanel; the cast throws
            // for any other shape.
            GroupBox groupBox = (GroupBox)((Expander)sender).Content;
            StackPanel contactDetailsStackPanel = (StackPanel)groupBox.Content;

            // Only a panel tagged ContactDetailsStackPanel is resized; for any other panel the
            // handler stops here, after the earlier scrolling and layout steps.
            if (contactDetailsStackPanel?.Tag == null || string.CompareOrdinal(contactDetailsStackPanel.Tag as string, "ContactDetailsStackPanel") != 0)
            {
                return;
            }

            if (publicKey != null)
            {
                publicKey.DisplayingDetails = true;
            }

            // Queued at Render priority instead of run inline, so the measuring below happens
            // after this event handler and the expansion it belongs to have returned.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                // NaN means Auto in WPF, clearing any fixed size so the panel can be measured at
                // its natural size.
                contactDetailsStackPanel.Width = double.NaN;
                contactDetailsStackPanel.Height = double.NaN;

                // Measuring with infinite space yields the panel's unconstrained DesiredSize,
                // which Arrange then applies.
                contactDetailsStackPanel.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                contactDetailsStackPanel.Arrange(new Rect(contactDetailsStackPanel.DesiredSize));
                contactDetailsStackPanel.UpdateLayout();

                // Example: a 60 unit row with a 200 unit details panel becomes 60 + 200 + 70 = 330
                // units tall.
                var newHeight = originalHeight + contactDetailsStackPanel.ActualHeight + contactDetailsExtraHeightToPreventClipping;
                container.Height = newHeight;

                foreach (var childGrid in container.FindChildrenOfType<Grid>())
                {
                    // Grids tagged GridTag are hidden while details are shown;
                    // Expander_OnCollapsed makes them visible again.
                    if (childGrid.Tag != null && string.CompareOrdinal(childGrid.Tag as string, "GridTag") == 0)
                    {
                        childGrid.Visibility = Visibility.Collapsed;
                    }
                }
                                
                
                //Select and bring the item into view
                PublicKeysListView.SelectedItem = publicKey;
                PublicKeysListView.ScrollIntoView(publicKey);

                //Find the scroll viewer
                var scrollViewer = PublicKeysListView.FindChildOfType<ScrollViewer>();
                if (scrollViewer == null)
                {
                    return;
                }

                //Scroll the item container into view
                //We need to scroll past container's top by the following value to show all
                //   of itemContainer's warnings and errors if there are any
                const double topExtraScrollValue = 30; 
                
                //Transform container to the ScrollViewer and to that transform by an additional
                //  `topExtraScrollValue` units and save it to the `transformedPoint` variable
                var transformedPoint = container
                    .TransformToAncestor(scrollViewer)
                    .Transform(
                        new Point(
                            x: 0, //x-coordinate remains unchanged
                            y: - topExtraScrollValue));
                
                //Update scroll value
                scrollViewer.ScrollToVerticalOffset(
                    scrollViewer.VerticalOffset + transformedPoint.Y);
                
            }), DispatcherPriority.Render);
        }
        
        /// <summary>
        /// Reverses Expander_OnExpanded: restores the stored height, clears DisplayingDetails and
        /// shows the tagged grids again. Returns early when the expander is not inside a
        /// ListViewItem.
        /// </summary>
        private void Expander_OnCollapsed(object sender, RoutedEventArgs e)
        {
            var container = VisualTree.FindParentOfType<ListViewItem>(sender as DependencyObject);
            if (container == null)
            {
                return;
            }

            // originalHeight holds the height saved by the most recent expansion of any row.
            container.Height = originalHeight;

            var publicKey = container.DataContext as PublicKey;
            if (publicKey != null)
            {
                publicKey.DisplayingDetails = false;
            }

            foreach (var childGrid in container.FindChildrenOfType<Grid>())
            {
                if (childGrid.Tag != null && string.CompareOrdinal(childGrid.Tag as string, "GridTag") == 0)
                {
                    childGrid.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Menu command for a contact: the MenuItem's Tag carries the PublicKey, whose row expander
        /// is toggled.
        /// </summary>
        private void ViewContactDetails_OnClick(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;

            if (menuItem != null)
            {
                var publicKey = menuItem.Tag as PublicKey;


                if (publicKey != null)
                {
                    var itemContainer = (ListViewItem)PublicKeysListView.ItemContainerGenerator.ContainerFromItem(publicKey);
                    var expander = itemContainer.FindChildOfType<Expander>();
                    if (expander != null)
                    {
                        expander.IsExpanded = !expander.IsExpanded;
                    }
                }
            }
        }

        /// <summary>
        /// Hands the PublicKey from the MenuItem's Tag to the model's approve command; a sender or
        /// tag of another type is ignored.
        /// </summary>
        private void ApproveContact_OnClick(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                var publicKey = menuItem.Tag as PublicKey;
                if (publicKey != null)
                {
                    Model.ApprovePendingContactCommand.Execute(publicKey);
                }
            }
        }

        /// <summary>
        /// Handles the FlyoutBase.Opening event of the ManageContactFlyout control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void ManageContactFlyout_OnOpening(object sender, object e)
        {
            // The owner lookup depends on DropDownButton_OnLoaded having already called SetOwner
            // on this flyout; without it no key is found and the menu is left as it was.
            var menuFlyout = sender as MenuFlyout;
            if (menuFlyout != null)
            {
                var publicKey = ((menuFlyout.GetOwner() as DropDownButton)?.Tag as PublicKey);
                if (publicKey != null)
                {
                    // The items are rebuilt on each opening from the model, so the menu follows
                    // the contact's current state.
                    menuFlyout.Items.Clear();

                    foreach (MenuItem menuItem in Model.GetMenuItems(publicKey))
                    {
                        menuFlyout.Items.Add(menuItem);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the OnLoaded event of the DropDownButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void DropDownButton_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Records the button as owner of its flyout, so ManageContactFlyout_OnOpening can read
            // the contact's PublicKey from the button's Tag.
            var dropDownButton = sender as DropDownButton;
            if (dropDownButton != null)
            {
                var menuFlyout = dropDownButton.Flyout as MenuFlyout;
                if (menuFlyout != null)
                {
                    menuFlyout.SetOwner(dropDownButton);
                }
            }
        }

        /// <summary>
        /// Toggles the add-contact panel by animating its ScaleY over 500 ms; showing scales it
        /// from 0 to 1 and focuses the request box, while hiding scales it from 1 to 0.
        /// </summary>
        private void AddContactHyperlinkButton_OnClick(object sender, RoutedEventArgs e)
        {
            var animationDuration = TimeSpan.FromMilliseconds(500);

            var addContactStackPanelHeightAnimation = new DoubleAnimation()
            {
                Duration = animationDuration,
                AccelerationRatio = 0.2,
                DecelerationRatio = 0.8,
                FillBehavior = FillBehavior.HoldEnd,
                // Apply a slight easing during the animation.
                EasingFunction = new CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };

            if (!isAddContactPanelVisible)
            {
                // Made visible before scaling up so the growth is seen from the first frame.
                AddContactStackPanel.Visibility = Visibility.Visible;
                addContactStackPanelHeightAnimation.From = 0;
                addContactStackPanelHeightAnimation.To = 1;
                ContactRequest.Focus();

                AddContactStackPanelScale.BeginAnimation(ScaleTransform.ScaleYProperty, addContactStackPanelHeightAnimation);
            }
            else
            {
                addContactStackPanelHeightAnimation.From = 1;
                addContactStackPanelHeightAnimation.To = 0;
                // Collapsing waits for the animation to finish, so the shrink stays visible and
                // the panel then gives up its layout space.
                addContactStackPanelHeightAnimation.Completed += (s, a) =>
                {
                    AddContactStackPanel.Visibility = Visibility.Collapsed;

                };
                AddContactStackPanelScale.BeginAnimation(ScaleTransform.ScaleYProperty, addContactStackPanelHeightAnimation);
            }
            isAddContactPanelVisible = !isAddContactPanelVisible;

        }

        /// <summary>
        /// Enter in the contact request box sends the request, but only when the command's
        /// CanExecute allows it for a null parameter.
        /// </summary>
        private void ContactRequest_OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && Model.SendAddContactCommand.CanExecute(null))
            {
                Model.SendAddContactCommand.Execute(null);
            }
        }
    }
}
