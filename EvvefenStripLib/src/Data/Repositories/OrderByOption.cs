/*
 * Pairs a column name with a sort direction so that a query can be ordered by that column.
 */
using Evvefen.StripLib.Data.Mappers;

namespace Evvefen.StripLib.Data.Repositories
{
    // Allow for Option Pattern Ordering//Sorting on Queries...
    public class OrderByOption
    {
        public string Column { get; set; }
        public System.ComponentModel.ListSortDirection Direction { get; set; }

        /// <summary>
        /// Both values are stored exactly as given, with no check that the column exists.
        /// </summary>
        public OrderByOption(string column, System.ComponentModel.ListSortDirection direction)
        {
            this.Column = column;
            this.Direction = direction;
        }
    }
}
