using System;
using System.Collections.Generic;
using System.Linq;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// The changes saved but not yet written to the database, so lists can show them before the
    /// commit completes: the units of work waiting in the commit queue, plus the current unit of
    /// work while an edit is open. When several units hold the same item, the latest one wins.
    /// </summary>
    public class PendingUnitOfWorkView
    {
        private readonly UnitOfWork[] units;

        public PendingUnitOfWorkView(UnitOfWork[] pendingUnits, DefaultUnitOfWork currentUnit, bool allowEdit)
        {
            units = allowEdit && currentUnit != null ? pendingUnits.Append(currentUnit).ToArray() : pendingUnits;
        }

        public List<T> GetNewItems<T>() where T : ModelBase => Latest(u => u.GetNewItems<T>(), item => item.TrackingId);

        public List<T> GetExistingItems<T>() where T : ModelBase => Latest(u => u.GetExistingItems<T>(), item => item.id);

        public List<T> GetDeletedItems<T>() where T : ModelBase => Latest(u => u.GetDeletedItems<T>(), item => item.TrackingId);

        private List<T> Latest<T>(Func<UnitOfWork, List<T>> items, Func<T, string> key)
        {
            return units.SelectMany(items)
                .GroupBy(key)
                .Select(group => group.Last())
                .ToList();
        }
    }
}
