/*
 * Imports the rows of a CSV reader as categories, entries and fields inside one database
 * transaction, wrapped in session tracking. The Category and Entry columns are required. Every
 * column outside the special set becomes a field type, created on first use, while the note column
 * turns the entry into a note. Each row finds or creates its category, saves the entry, then saves
 * one field per pipe-separated value of each data column. Any exception is rethrown out of the
 * transaction and reaches the caller as an ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Export;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Import
{
    /// <summary>
    /// Connection and Reader are used without null checks, so both must be set before Import is
    /// called.
    /// </summary>
    public class EntryImporter
    {
        private const string CategoryColumn = "Category";
        private const string CategoryIdColumn = "CategoryID";
        private const string CategoryIconColumn = "Category Icon";
        private const string EntryColumn = "Entry";
        private const string EntryIdColumn = "EntryID";
        private const string EntryIconColumn = "Entry Icon";
        private const string NoteEntryColumn = "Note Entry";
        private const string FavoriteEntryColumn = "Favorite";

        /// <summary>
        /// Columns that match this list case-insensitively are kept out of the field data, and
        /// every other header becomes a field type name.
        /// </summary>
        private static readonly string[] SpecialColumns = new[]
        {
            CategoryColumn,
            CategoryIdColumn,
            CategoryIconColumn,
            EntryColumn,
            EntryIdColumn,
            EntryIconColumn,
            FavoriteEntryColumn,
            NoteEntryColumn
        };

        public ISQLCipherContext Connection;

        public CsvFileReader Reader;

        /// <summary>
        /// When null, icon columns are ignored; otherwise only icon names found in this list are
        /// copied onto categories and entries.
        /// </summary>
        public List<string> ValidIcons { get; set; }

        public Either<Error, Unit> Import()
        {
            Either<Error, Unit> result = null;

            // Process rows of the file

            try
            {
                if (!Reader.Columns.Contains(CategoryColumn, StringComparer.InvariantCultureIgnoreCase))
                    throw new Exception("Category column not present in import");

                if (!Reader.Columns.Contains(EntryColumn, StringComparer.InvariantCultureIgnoreCase))
                    throw new Exception("Entry column not present in import");

                // NoteEntryColumn is in SpecialColumns, so it is filtered out here and appended
                // last below, which makes note fields follow all other data columns of a row.
                var dataCols = Reader.Columns.Where(c =>
                        !SpecialColumns.Contains(c, StringComparer.InvariantCultureIgnoreCase))
                    .ToList();
                dataCols.Add(NoteEntryColumn);

                // Counts only imported rows, starting at 1, so the number in the missing-category
                // message is the position among non-blank rows, not the file line.
                var line = 1;

                var categoryRepository = new CategoryRepository(Connection.DatabaseConnection);
                var entryRepository = new EntryRepository(Connection.DatabaseConnection);
                var fieldRepository = new FieldRepository(Connection.DatabaseConnection, true);
                var fieldTypeRepository = new FieldTypeRepository(Connection.DatabaseConnection);

                // Import into a single outer transaction.
                Connection.PerformWithSessionTracking(() =>
                {
                    Connection.DatabaseConnection.PerformInTransaction(transaction =>
                    {
                        try
                        {
                            while (Reader.Read())
                            {
                                // A row with both Category and Entry missing or empty is skipped
                                // and does not advance line.
                                if ((Reader.Record.ContainsKey(CategoryColumn)
                                     && !string.IsNullOrEmpty(Reader.Record[CategoryColumn]))
                                    || (Reader.Record.ContainsKey(EntryColumn)
                                        && !string.IsNullOrEmpty(Reader.Record[EntryColumn])))
                                {
                                    // An entry without a category aborts the whole import.
                                    if (!Reader.Record.ContainsKey(CategoryColumn) ||
                                        string.IsNullOrEmpty(Reader.Record[CategoryColumn]))
                                        throw new Exception($"Category value missing on line {line}");

                                    var catName = Reader.Record[CategoryColumn];
                                    // Categories are reused by name, and the icon column is read
                                    // only when a category is created, so it never changes an
                                    // existing category's image.
                                    var category = categoryRepository.FindByName(catName);

                                    string categoryIcon;
                                    if (category == null)
                                    {
                                        category = new Category {name = catName};
                                        categoryIcon = Reader.Record.ContainsKey(CategoryIconColumn)
                                            ? Reader.Record[CategoryIconColumn]
                                            : null;
                                        if (ValidIcons != null && ValidIcons.Contains(categoryIcon))
                                            category.image = categoryIcon;

                                        categoryRepository.Save(transaction, category);
                                    }

                                    // For a new category this reads the id after the Save above.
                                    var entry = new Entry
                                    {
                                        category_id = category.id
                                    };

                                    if (Reader.Record.ContainsKey(EntryColumn))
                                        entry.name = Reader.Record[EntryColumn];

                                    string entryIcon;
                                    if (Reader.Record.ContainsKey(EntryIconColumn))
                                    {
                                        entryIcon = Reader.Record[EntryIconColumn];
                                        if (ValidIcons != null && ValidIcons.Contains(entryIcon))
                                            entry.image = entryIcon;
                                    }

                                    string favoriteEntry;
                                    if (Reader.Record.ContainsKey(FavoriteEntryColumn))
                                    {
                                        favoriteEntry = Reader.Record[FavoriteEntryColumn];
                                        if (!string.IsNullOrEmpty(favoriteEntry))
                                        {
                                            var isFavorite = false;
                                            // If parsing fails, isFavorite stays false, so any
                                            // text other than true or false in any letter case
                                            // leaves the entry not a favourite.
                                            bool.TryParse(favoriteEntry, out isFavorite);
                                            entry.IsFavorite = isFavorite;
                                        }
                                    }

                                    // The entry is saved before its fields, which take entry.id as
                                    // entry_id.
                                    entryRepository.Save(transaction, entry);

                                    // Starting anew for each record
                                    var idx = 0;
                                    // idx runs across all data columns of one row, e.g. Username
                                    // "a" and Password "b|c" give idx 0, 1 and 2 in column order.
                                    foreach (var colname in dataCols)
                                        if (Reader.Record.ContainsKey(colname))
                                        {
                                            // Splits on pipes not preceded by a backslash, so
                                            // "a\|b|c" gives "a\|b" and "c". An empty value still
                                            // yields one empty field.
                                            var fields = Regex.Split(Reader.Record[colname], @"(?<!\\)\|");
                                            var fieldType = fieldTypeRepository.FindByNameLowerCase(colname);
                                            // A missing field type is created in the same
                                            // transaction, except for the note column, which never
                                            // gets one.
                                            if (fieldType == null && string.Compare(colname, NoteEntryColumn,
                                                    StringComparison.CurrentCultureIgnoreCase) != 0)
                                            {
                                                // Doesn't exist, create it
                                                fieldType = new FieldType
                                                {
                                                    name = colname,
                                                    mode = FieldType.Modes.Field
                                                };
                                                fieldTypeRepository.Save(transaction, fieldType);
                                            }

                                            // The note column only has to be present in the
                                            // record, even if empty, to make the entry type 1 with
                                            // the notepad icon. This overwrites any entry icon set
                                            // above and saves the entry again.
                                            if (string.Compare(colname, NoteEntryColumn,
                                                    StringComparison.CurrentCultureIgnoreCase) == 0)
                                            {
                                                entry.type = 1;
                                                entry.image = "icon_notepad.png";
                                                entryRepository.Save(transaction, entry);
                                            }

                                            var fieldObjs = new List<Field>();
                                            foreach (var field in fields)
                                            {
                                                var replace = Regex.Replace(field, @"\\\|", "|");
                                                var fieldObj = new Field
                                                {
                                                    value = replace,
                                                    idx = idx++
                                                };
                                                if (fieldType != null)
                                                    fieldObj.FieldType = fieldType;
                                                else
                                                    fieldObj.FieldType = new FieldType();
                                                fieldObj.entry_id = entry.id;
                                                fieldObjs.Add(fieldObj);
                                            }

                                            // One Save per column, with all the split values of
                                            // that column.
                                            fieldRepository.Save(transaction, fieldObjs);
                                        }

                                    line++;
                                }
                            }

                            // Success is set only after every row has been read without error.
                            result = new Either<Error, Unit>(Unit.Default);
                        }
                        catch (Exception ex)
                        {
                            result = new Either<Error, Unit>(new Error(ex.Message));
                            // The Error is recorded and the exception rethrown, so the transaction
                            // callback fails and the outer catch converts the exception.
                            throw;
                        }
                    });
                    return true;
                }, new SessionTrackingOptions
                {
                    DisableSyncTriggerMonitor = true,
                    RequestSyncLock = true
                });
            }
            catch (Exception ex)
            {
                var stdMarker = "Current raw data";
                // Cuts the message at the marker, so "Bad value Current raw data: x" becomes "Bad
                // value ". Because IndexOf must be above zero, a message that starts with the
                // marker is kept whole.
                throw new ApplicationException(!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(stdMarker, StringComparison.Ordinal) > 0
                    ? ex.Message.Substring(0, ex.Message.IndexOf(stdMarker, StringComparison.Ordinal))
                    : ex.Message);
            }

            return result;
        }
    }
}
