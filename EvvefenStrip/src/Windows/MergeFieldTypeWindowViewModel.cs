/*
 * Merges one field type into another that the user chooses. The constructor loads every field type
 * once from the app's database connection. The list offered for selection leaves out the source
 * type and is sorted by name. The merge command calls the field repository's merge and then
 * deletes the source type, both inside one immediate transaction, and raises FieldTypeMerged only
 * after the commit. The cancel command only raises CancelMerge, and the window closes itself on
 * either event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using ISQLiteConnection = Evvefen.StripLib.Data.ISQLiteConnection;
using SQLiteTransactionMode = Evvefen.StripLib.Data.SQLiteTransactionMode;

namespace Evvefen.Strip.Windows
{
    public class MergeFieldTypeWindowViewModel : ViewModelBase
    {
        #region Public Events
        public event EventHandler FieldTypeMerged;
        public event EventHandler CancelMerge;
        #endregion

        #region Private Properties
        private ICommand cancelMergeCommand;
        private ICommand mergeFieldTypeCommand;

        private readonly FieldType sourceFieldType;
        private FieldType selectedDestinationFieldType;

        private readonly IList<FieldType> fieldTypes;
        private ISQLiteConnection connection;
        private FieldRepository fieldRepository;
        private FieldTypeRepository fieldTypeRepository;
        #endregion

        #region Constructor
        public MergeFieldTypeWindowViewModel(FieldType sourceFieldType) : base((IApplicationContext)Application.Current)
        {
            this.sourceFieldType = sourceFieldType;

            connection = ((IApplicationContext)Application.Current).Connection.DatabaseConnection;
            fieldRepository = new FieldRepository(connection, true);
            fieldTypeRepository = new FieldTypeRepository(connection);
            // The list is fetched once here, so field types added elsewhere while the window is
            // open do not appear.
            fieldTypes = fieldTypeRepository.GetAll();
        }
        #endregion

        #region Public Properties
        public string SourceFieldTypeName => sourceFieldType.name;
        public FieldType SelectedDestinationFieldType
        {
            get => selectedDestinationFieldType;
            set { selectedDestinationFieldType = value; OnPropertyChanged(this, "SelectedDestinationFieldType"); }
        }
        /// <summary>
        /// Re-evaluated on every read. Whether the source type is excluded depends on how FieldType
        /// implements Equals.
        /// </summary>
        public IEnumerable<FieldType> AvailableFieldTypes => fieldTypes
            .Where(f => !Equals(f, sourceFieldType))
            .OrderBy(f => f.name);

        public ICommand MergeFieldTypeCommand
        {
            get
            {
                return mergeFieldTypeCommand ?? (mergeFieldTypeCommand = new RelayCommand(x =>
                {
                    // In SQLite, IMMEDIATE mode takes the write lock at the start, so no other
                    // writer can change the data between the merge and the delete.
                    var transaction = connection.BeginTransaction(SQLiteTransactionMode.IMMEDIATE);
                    try
                    {
                        fieldRepository.MergeFieldTypes(transaction, sourceFieldType, SelectedDestinationFieldType);
                        fieldTypeRepository.Delete(transaction, sourceFieldType);
                        transaction.Commit();
                    }
                    catch (Exception)
                    {
                        // Any failure undoes both steps and is rethrown, so FieldTypeMerged is not
                        // raised and the dialog stays open.
                        transaction.Rollback();
                        throw;
                    }

                    FieldTypeMerged?.Invoke(this, null);
                }, x => SelectedDestinationFieldType != null));
            }
        }

        /// <summary>
        /// Raises CancelMerge without touching the database.
        /// </summary>
        public ICommand CancelMergeCommand => cancelMergeCommand ?? (cancelMergeCommand = new RelayCommand(x =>
        {
            CancelMerge?.Invoke(this, null);
        }));
        #endregion
    }
}
