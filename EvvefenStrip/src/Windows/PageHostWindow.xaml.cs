using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Behavior for a generic host window, with hosts a WPF `Page` object.
    /// </summary>
    public partial class PageHostWindow : Window
    {
        /// <summary>
        /// Page must be set before SourceInitialized fires. Navigation and the DataContext copy
        /// both dereference it.
        /// </summary>
        public Page Page { get; set; }

        public PageHostWindow()
        {
            InitializeComponent();

            // Set the Page that will be displayed.
            SourceInitialized += (s, a) =>
            {
                // Custom navigation to the page and configure size according to the width/height.
                NavigationService navigationService = this.PageContainer.NavigationService;
                // The handler is attached before Navigate so the load completion is not missed.
                navigationService.LoadCompleted += (sender, args) =>
                {

                    // The window takes the page's DataContext, so window-level bindings resolve
                    // against the page's view model.
                    this.DataContext = Page.DataContext;

                    // Resize after page content loading.
                    SizeToContent = SizeToContent.WidthAndHeight;
                };

                // Let the navigation service load the page in the container frame.
                navigationService.Navigate(Page);
            };

            // Request a render/redraw of the window for user, which ends up repainting glyphs.
            this.Loaded += (s, a) => { this.Dispatcher.Invoke(this.InvalidateVisual, DispatcherPriority.Send); };
        }
    }
}
