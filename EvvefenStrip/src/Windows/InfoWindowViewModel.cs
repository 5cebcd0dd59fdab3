using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Backs the database information and customize labels tabs. Label edits are registered with
    /// the application's unit of work and committed with it; deleting a label deletes its fields
    /// in the same commit. The window shows the confirmations and the follow-up dialogs through
    /// the events and ConfirmDeleteFieldType.
    /// </summary>
    public class InfoWindowViewModel : ViewModelBase
    {
        private const string SortDirectionKey = "field-type-sort-direction";

        private readonly App application;
        private IEnumerable<FieldType> fieldTypes;
        private FieldType selectedFieldType;
        private IList<ChangesetRemote> changesetRemotes;
        private long entryCount, categoryCount, fieldCount;
        private ICommand addFieldTypeCommand, deleteFieldTypeCommand, mergeFieldTypeCommand;
        private ICommand displaySyncKeyCommand, deleteChangesetRemoteCommand, cancelChangesCommand;

        public event EventHandler AddFieldType;
        public event EventHandler CancelChanges;
        public event EventHandler DisplaySyncKey;
        public event EventHandler MergeFieldType;

        public InfoWindowViewModel(App application) : base(application)
        {
            this.application = application;
            FieldTypeSortDirection = application.Registry.GetValue(SortDirectionKey, ListSortDirection.Ascending);
            Reset();
        }

        /// <summary>
        /// Asked with the label and the number of fields using it; true deletes both.
        /// </summary>
        public Func<FieldType, int, bool> ConfirmDeleteFieldType { get; set; }

        public ListSortDirection FieldTypeSortDirection { get; set; }

        /// <summary>
        /// Every mode a label can have, for the mode column.
        /// </summary>
        public IList<string> Modes { get; } = new[]
        {
            FieldType.Modes.Field, FieldType.Modes.Password, FieldType.Modes.Pin, FieldType.Modes.Note,
            FieldType.Modes.Url, FieldType.Modes.Number, FieldType.Modes.Email, FieldType.Modes.Phone,
            FieldType.Modes.Totp, FieldType.Modes.Date, FieldType.Modes.Action
        };

        /// <summary>
        /// A label whose name or mode changes is registered for the next commit.
        /// </summary>
        public IEnumerable<FieldType> FieldTypes
        {
            get => fieldTypes;
            set
            {
                fieldTypes = value;
                foreach (var fieldType in fieldTypes)
                {
                    fieldType.PropertyChanged -= RegisterChange;
                    fieldType.PropertyChanged += RegisterChange;
                }
                OnPropertyChanged(this, nameof(FieldTypes));
            }
        }

        public FieldType SelectedFieldType
        {
            get => selectedFieldType;
            set { selectedFieldType = value; OnPropertyChanged(this, nameof(SelectedFieldType)); }
        }

        public IList<ChangesetRemote> ChangesetRemotes
        {
            get => changesetRemotes;
            set { changesetRemotes = value; OnPropertyChanged(this, nameof(ChangesetRemotes)); }
        }

        public long EntryCount
        {
            get => entryCount;
            set { entryCount = value; OnPropertyChanged(this, nameof(EntryCount)); }
        }

        public long CategoryCount
        {
            get => categoryCount;
            set { categoryCount = value; OnPropertyChanged(this, nameof(CategoryCount)); }
        }

        public long FieldCount
        {
            get => fieldCount;
            set { fieldCount = value; OnPropertyChanged(this, nameof(FieldCount)); }
        }

        /// <summary>
        /// Adds a label with the default name and mode at the end, selects it and raises
        /// AddFieldType so the window starts editing its name.
        /// </summary>
        public ICommand AddFieldTypeCommand => addFieldTypeCommand ?? (addFieldTypeCommand = new RelayCommand(x =>
        {
            var fieldType = new FieldType { name = FieldType.Defaults.Name, mode = FieldType.Defaults.Mode, idx = FieldTypes.Count() };
            DefaultUnitOfWork.Instance.Register(fieldType);
            FieldTypes = FieldTypes.Concat(new[] { fieldType }).ToList();
            SelectedFieldType = fieldType;
            AddFieldType?.Invoke(this, EventArgs.Empty);
        }));

        public ICommand DeleteFieldTypeCommand => deleteFieldTypeCommand ?? (deleteFieldTypeCommand = new RelayCommand(x =>
        {
            var fieldType = SelectedFieldType;
            var fieldRepository = new FieldRepository(Connection, true);
            var fields = fieldType.Exists() ? fieldRepository.FindByFieldTypeId(fieldType.id) : new List<Field>();
            if (ConfirmDeleteFieldType == null || !ConfirmDeleteFieldType(fieldType, fields.Count))
            {
                return;
            }

            DefaultUnitOfWork.Instance.RegisterDeleted(fields.Cast<ModelBase>().Append(fieldType).ToArray());
            DefaultUnitOfWork.Instance.Commit().ContinueWith(t => RunOnUiThread(Reset));
        }, x => SelectedFieldType != null));

        public ICommand MergeFieldTypeCommand => mergeFieldTypeCommand ?? (mergeFieldTypeCommand = new RelayCommand(
            x => MergeFieldType?.Invoke(this, EventArgs.Empty),
            x => SelectedFieldType != null && SelectedFieldType.Exists()));

        public ICommand DisplaySyncKeyCommand => displaySyncKeyCommand ?? (displaySyncKeyCommand = new RelayCommand(
            x => DisplaySyncKey?.Invoke(this, EventArgs.Empty),
            x => application.SyncKeyValue != null && application.SyncKeyValue.Length > 0));

        /// <summary>
        /// Forgets a device that sent changesets; the parameter is its ChangesetRemote.
        /// </summary>
        public ICommand DeleteChangesetRemoteCommand => deleteChangesetRemoteCommand ?? (deleteChangesetRemoteCommand = new RelayCommand(x =>
        {
            new ChangesetRemoteRepository(Connection, application.Clock).DeleteByUUID(((ChangesetRemote)x).UUID);
            Reset();
        }, x => x is ChangesetRemote));

        public ICommand CancelChangesCommand => cancelChangesCommand ?? (cancelChangesCommand = new RelayCommand(
            x => CancelChanges?.Invoke(this, EventArgs.Empty)));

        private ISQLiteConnection Connection => application.Connection.DatabaseConnection;

        /// <summary>
        /// Reloads the labels in their saved order, the device list and the counts.
        /// </summary>
        public void Reset()
        {
            FieldTypes = new FieldTypeRepository(Connection).GetAll(new OrderByOption(nameof(FieldType.idx), ListSortDirection.Ascending));
            SelectedFieldType = null;
            ChangesetRemotes = new ChangesetRemoteRepository(Connection, application.Clock).GetAll();
            EntryCount = new EntryRepository(Connection).GetCount();
            CategoryCount = new CategoryRepository(Connection).GetCount();
            FieldCount = new FieldRepository(Connection, true).GetCount();
        }

        /// <summary>
        /// Keeps the sort direction and commits the label edits made so far, then reloads the
        /// labels so later edits are tracked from their saved values.
        /// </summary>
        public void Save()
        {
            application.Registry.SetValue(SortDirectionKey, FieldTypeSortDirection);
            DefaultUnitOfWork.Instance.Commit();
            Reset();
        }

        private void RegisterChange(object sender, PropertyChangedEventArgs e)
        {
            DefaultUnitOfWork.Instance.Register((FieldType)sender);
        }
    }
}
