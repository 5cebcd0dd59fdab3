using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using Evvefen.Strip.Core;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Interaction logic for PrintPreviewWindow.xaml
    /// </summary>
    public partial class PrintPreviewWindow : Window
    {
        /// <summary>
        /// This hosts a DocumentViewer with print and zoom buttons, and hides its filler
        /// rectangles.
        /// </summary>
        private IDocumentPaginatorSource previewDocument;
        private double zoomLevel;

        public PrintPreviewWindow()
        {
            InitializeComponent();

            // Custom modifications of the built-in DocumentViewer controller after it has loaded.
            // For some reason the vertical scrollbar shows at the bottom, even with ScollViewer.VerticalScrollBarVisibility="Hidden"
            Loaded += (s, a) =>
            {
                // Find and hide all Rectangle objects as these are the bottom scroll bar fillers.
                var rects = VisualTree.FindChildrenOfType<Rectangle>(DocumentViewer);
                // The check keeps the handler from failing when the search returns nothing.
                if (rects != null)
                {
                    foreach (var rect in rects)
                    {
                        rect.Visibility = Visibility.Hidden;
                    }
                }
            };
        }

        /// <summary>
        /// The setter pushes the document into the viewer. The getter returns the cached field.
        /// </summary>
        public IDocumentPaginatorSource PreviewDocument
        {
            get
            {
                return previewDocument;
            }
            set
            {
                this.previewDocument = value;
                this.DocumentViewer.Document = value;
            }
        }

        /// <summary>
        /// The getter returns the last value set here. The zoom buttons change the viewer directly
        /// and do not update this field.
        /// </summary>
        public double ZoomLevel
        {
            get
            {
                return this.zoomLevel;
            }
            set
            {
                this.zoomLevel = value;
                this.DocumentViewer.Zoom = value;
            }
        }

        private void DocumentPrint_Click(object sender, RoutedEventArgs e)
        {
            DocumentViewer.Print();
        }

        private void DocumentZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // The Can checks stop the viewer from being pushed past its zoom limits.
            if (DocumentViewer.CanIncreaseZoom)
            {
                DocumentViewer.IncreaseZoom();

                // This also gets reset after each zoom event in order to push the document
                // to the top of the viewable area.
                var rect = VisualTree.FindChildOfType<Rectangle>(DocumentViewer);
                if (rect != null)
                {
                    rect.Visibility = Visibility.Hidden;
                }
            }
        }

        private void DocumentZoomOut_Click(object sender, RoutedEventArgs e)
        {
            if (DocumentViewer.CanDecreaseZoom)
            {
                DocumentViewer.DecreaseZoom();
            }
        }

        private void DocumentZoom100Percent_Click(object sender, RoutedEventArgs e)
        {
            // This fits the page height to the viewer instead of setting a fixed zoom.
            DocumentViewer.FitToHeight();
        }
    }
}
