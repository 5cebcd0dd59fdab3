/*
 * Dialog that hosts a MergeFieldTypeWindowViewModel for the given field type. It closes with
 * DialogResult true when the merge completes and false when the merge is cancelled. While the
 * application context reports a sync in progress, the whole window is disabled, and it is enabled
 * again when the sync ends.
 */
using System.Windows;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;


namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Interaction logic for MergeFieldTypeWindow.xaml
    /// </summary>
    public partial class MergeFieldTypeWindow : Window
    {
        public MergeFieldTypeWindow(IApplicationContext applicationContext, FieldType selectedFieldType)
        {
            InitializeComponent();
            this.DataContext = Model = new MergeFieldTypeWindowViewModel(selectedFieldType);

            Model.FieldTypeMerged += (s, e) =>
            {
                this.DialogResult = true;
                this.Close();
            };

            Model.CancelMerge += (s, e) =>
            {
                this.DialogResult = false;
                this.Close();
            };
            
            applicationContext.SyncBeginning += (s, a) => { this.IsEnabled = false; };
            applicationContext.SyncEnded += (s, a) => { this.IsEnabled = true; };
        }

        public MergeFieldTypeWindowViewModel Model { get; set; }
    }
}
