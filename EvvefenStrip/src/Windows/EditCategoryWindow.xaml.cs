/*
 * Edits a category through a copy. The window binds to a clone while the original stays registered
 * with the default unit of work. Save copies the clone's image and name onto the original,
 * commits, and closes the window from the application's main-thread scheduler. Edit-beginning is
 * raised when the window's source initializes. Edit-ending is raised in the save continuation or,
 * failing that, on close, and a flag stops it being raised twice. Sync events disable the window
 * while a sync runs.
 */
using System.Windows;
using System.Windows.Input;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;
using TaskScheduler = System.Threading.Tasks.TaskScheduler;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Interaction logic for EditCategoryWindow.xaml
    /// </summary>
    public partial class EditCategoryWindow
    {
        private readonly StripLib.Model.Category sourceCategory;

        private readonly IApplicationContext application;

        private bool applicationEditEndingCalled;

        private bool saveCompleted;

        public EditCategoryWindow(IApplicationContext application, StripLib.Model.Category category)
        {
            InitializeComponent();

            var escapeCheck = new KeyGesture(Key.Escape);
            // Escape closes without saving, so saveCompleted stays false and the closing handlers
            // treat this as a cancel.
            var escapeBinding = new InputBinding(new RelayCommand(x =>
            {
                category = sourceCategory;
                Close();

            }), escapeCheck);
            InputBindings.Add(escapeBinding);
            
            sourceCategory = category;
            DefaultUnitOfWork.Instance.Register(sourceCategory);
            // The bindings edit only the clone, so the registered original stays unchanged until
            // Save copies values back.
            DataContext = category.Clone();

            this.application = application;

            application.SyncBeginning += (s, a) => IsEnabled = false;
            application.SyncEnded += (s, a) => IsEnabled = true;

            SourceInitialized += (s, a) =>
            {
                Dispatcher.Invoke(InvalidateVisual, System.Windows.Threading.DispatcherPriority.Input);

                application?.RaiseApplicationEditBeginning();
            };

            Closing += (s, e) =>
            {
                if (!applicationEditEndingCalled)
                {
                    application?.RaiseApplicationEditEnding();
                }

                // This runs on every close, whether or not a save happened.
                application.RaiseModelUpdated(this, true);
            };

            NameTextBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            UpdateSourceFromDataContext();

            var uiScheduler = application.MainThreadScheduler;
            // The continuation is queued on the main-thread scheduler, so the flag updates and
            // Close run there.
            DefaultUnitOfWork.Instance.Commit().ContinueWith(
                t =>
                {
                    // We want the window closed before raising ApplicationEditEnding since the
                    // workspace window only tries to activate the window if it's visible--otherwise, it
                    // assumes we've closed down and the window will be hidden.
                    applicationEditEndingCalled = true;
                    application?.RaiseApplicationEditEnding();

                    application?.ApplicationSaveCompleted(this, null);

                    // This must be set before Close so OnClosing does not remove the clone from
                    // the unit of work.
                    saveCompleted = true;
                    Close();
                },
                uiScheduler);
        }

        private void UpdateSourceFromDataContext()
        {
            // Only image and name are copied back; any other property edited on the clone is
            // dropped.
            sourceCategory.image = (DataContext as StripLib.Model.Category).image;
            sourceCategory.name = (DataContext as StripLib.Model.Category)?.name;
        }

        private void EditCategoryWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!saveCompleted)
            {
                // If we aren't saving the initial changes, revert to the original category
                var newCategory = DataContext as StripLib.Model.Category;
                DefaultUnitOfWork.Instance.RemoveNewItem(newCategory);
            }
        }
    }
}
