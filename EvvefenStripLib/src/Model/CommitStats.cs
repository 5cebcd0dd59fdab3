/*
 * Holds the row counts of one commit, grouped by kind of record, and formats them as a single line
 * of text; every count starts at zero until a step sets it.
 */
namespace Evvefen.StripLib.Model
{
    /// <summary>
    /// Row counts of one unit-of-work commit, filled by the insert, update and delete steps and
    /// handed to the commit-completed handlers.
    /// </summary>
    public class CommitStats
    {
        public int CategoriesInserted { get; set; }
        public int CategoriesUpdated { get; set; }
        public int CategoriesDeleted { get; set; }
        public int EntriesInserted { get; set; }
        public int EntriesUpdated { get; set; }
        public int EntriesDeleted { get; set; }
        /// <summary>
        /// Shown in the text in brackets after the entry triple as "touched", and counted apart
        /// from EntriesUpdated.
        /// </summary>
        public int EntriesTouchedAtUpdated { get; set; }
        public int FieldsInserted { get; set; }
        public int FieldsUpdated { get; set; }
        public int FieldsDeleted { get; set; }
        public int FieldTypesInserted { get; set; }
        public int FieldTypesUpdated { get; set; }
        public int FieldTypesDeleted { get; set; }
        public int AttachmentsInserted { get; set; }
        public int AttachmentsUpdated { get; set; }
        public int AttachmentsDeleted { get; set; }
        /// <summary>
        /// Message logs have only an update count, so the text shows one number for them instead of
        /// a triple.
        /// </summary>
        public int MessageLogsUpdated { get; set; }

        public override string ToString()
        {
            // Each triple is in inserted/updated/deleted order. For example, 2 categories inserted
            // and 1 entry updated with 3 touched give "categories 2/0/0, entries 0/1/0 (touched
            // 3)".
            return $"Commit stats inserted/updated/deleted: categories {CategoriesInserted}/{CategoriesUpdated}/{CategoriesDeleted}, " +
                   $"entries {EntriesInserted}/{EntriesUpdated}/{EntriesDeleted} (touched {EntriesTouchedAtUpdated}), " +
                   $"fields {FieldsInserted}/{FieldsUpdated}/{FieldsDeleted}, types {FieldTypesInserted}/{FieldTypesUpdated}/{FieldTypesDeleted}, " +
                   $"attachments {AttachmentsInserted}/{AttachmentsUpdated}/{AttachmentsDeleted}, message logs updated {MessageLogsUpdated}";
        }
    }
}
