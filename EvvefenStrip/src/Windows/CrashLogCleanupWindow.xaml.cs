/*
 * Shows a report of crash logs that contain sensitive lines as a two-level tree: one file-name
 * node per log, with a child node for each sensitive line. Line nodes start maskable and masked.
 * Buttons open the crash folder in Explorer, open a support link, copy the whole report through
 * SecureClipboard, delete the stored report and close, or flip masking on every maskable node.
 * Nodes raise change notifications, so toggling Masked updates the display without rebuilding the
 * list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq; 
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows; 
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Shapes;
using NLog;
using Evvefen.Strip.Annotations;
using Evvefen.Strip.Core;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Extensions;
using Evvefen.StripLib.Settings;

namespace Evvefen.Strip.Windows
{
    public partial class CrashLogCleanupWindow : Window
    {
        private readonly IApplicationContext applicationContext;
        private readonly UserPreferences userPreferences;
        private List<TreeViewItemData> treeData;
        /// <summary>
        /// May be null; both the constructor and the copy handler treat null as empty.
        /// </summary>
        private readonly List<CrashLogCleanup.CrashLogEvaluation> results;

        public CrashLogCleanupWindow(IApplicationContext applicationContext, UserPreferences userPreferences, List<CrashLogCleanup.CrashLogEvaluation> results)
        {
            this.results = results;
            this.userPreferences = userPreferences;
            this.applicationContext = applicationContext;
            InitializeComponent();

            // The tree is built once here, and ToggleMasking_Click walks these same node objects.
            treeData = new List<TreeViewItemData>();
            if (results != null && results.Count > 0)
            {
                foreach (var result in results)
                {
                    // Only the file name is shown in the tree, while the copied report uses the
                    // full Filename.
                    var info = new System.IO.FileInfo(result.CrashLogData.Filename);
                    // File nodes are not maskable, so their Masked always reads false.
                    var filenameItem = new TreeViewItemData(false, false) { Name = info.Name };

                    foreach (string line in result.CrashLogData.SensitiveLines)
                    {
                        // Each sensitive line starts hidden until the user toggles masking.
                        var lineItem = new TreeViewItemData(true, true) { Name = line };
                        filenameItem.Children.Add(lineItem);
                    }
                    treeData.Add(filenameItem);
                }
            }
            TreeView.ItemsSource = treeData;
        }

        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            var fileExplorerAction = new Process();
            fileExplorerAction.StartInfo.FileName = "explorer.exe";
            fileExplorerAction.StartInfo.Arguments = "/n, /e," + applicationContext.CrashFolder;
            fileExplorerAction.Start();
        }

        private void ContactSupport_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute hands the URI to the system's default handler. Marking the event
            // handled stops the hyperlink's own navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void CopyReportToClipboard_Click(object sender, RoutedEventArgs e)
        {
            // The report lists each full path, then each sensitive line behind a tab, every line
            // ending in "\n". For example, one file with two lines gives
            // "path\n\tline1\n\tline2\n". The text is copied unmasked, whatever the tree currently
            // shows.
            var clippy = new StringBuilder();
            foreach (CrashLogCleanup.CrashLogEvaluation result in results ?? Enumerable.Empty<CrashLogCleanup.CrashLogEvaluation>())
            {
                clippy.Append(result.CrashLogData.Filename + "\n");
                foreach (string s in result.CrashLogData.SensitiveLines)
                {
                    clippy.Append("\t" + s + "\n");
                }
            }
            new SecureClipboard().SetValue(clippy.ToString());
        }

        private void DeleteReport_Click(object sender, RoutedEventArgs e)
        {
            userPreferences.DeleteCrashLogCleanupReport();
            Close();
        }

        private void ToggleMasking_Click(object sender, RoutedEventArgs e)
        {
            // Each maskable node flips its own flag, so all lines stay in step only because they
            // all start masked. After one click every line shows, and after a second click they
            // all hide again.
            foreach (TreeViewItemData nextTopItem in treeData)
            {
                if (nextTopItem.Maskable)
                {
                    nextTopItem.Masked = !nextTopItem.Masked;
                }
                if (nextTopItem.Children != null && nextTopItem.Children.Count > 0)
                {
                    foreach (TreeViewItemData nextLineItem in nextTopItem.Children)
                    {
                        if (nextLineItem.Maskable)
                        {
                            nextLineItem.Masked = !nextLineItem.Masked;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Minimal change-notification base. The handler is copied to a local before the null
        /// check, so a subscriber removed between the check and the call cannot cause a null
        /// invocation.
        /// </summary>
        public class ViewModelNotifier : INotifyPropertyChanged
        {
            /// <summary>
            /// Raised when a property on this object has a new value.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Raises this object's PropertyChanged event.
            /// </summary>
            /// <param name="propertyName">The property that has a new value.</param>
            [NotifyPropertyChangedInvocator]
            protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
            {
                var handler = PropertyChanged;
                if (handler != null)
                {
                    var e = new PropertyChangedEventArgs(propertyName);
                    handler(this, e);
                }
            }
        }

        /// <summary>
        /// One tree node. Maskable is fixed at construction, while Masked, Icon and Name notify
        /// bindings when they are set.
        /// </summary>
        public class TreeViewItemData : ViewModelNotifier
        {
            private bool maskable;
            private bool masked;
            private Path icon;
            private string name;

            public TreeViewItemData(bool maskable, bool masked)
            {
                this.maskable = maskable;
                this.masked = masked;
                // Every node starts with an empty Path and an empty child list, so Children is
                // non-null unless it is reassigned.
                Icon = new Path();
                Children = new List<TreeViewItemData>();
            }

            public bool Maskable => maskable;

            public bool Masked
            {
                // Reads true only for maskable nodes. Setting it on a file node stores the value
                // but still reads false, and the setter notifies even when the value is unchanged.
                get { return maskable && masked; }
                set
                {
                    masked = value;
                    OnPropertyChanged("Masked");
                }
            }

            public Path Icon
            {
                get { return icon; }
                set
                {
                    icon = value;
                    OnPropertyChanged("Icon");
                }
            }

            public string Name
            {
                get
                {
                    return name;
                }
                set
                {
                    name = value;
                    OnPropertyChanged("Name");
                }
            }

            public IList<TreeViewItemData> Children { get; set; }
        }
    }
}
