using System;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// Converts with the time zone of this machine. A value read from the database has an
    /// unspecified kind, so it is marked as UTC before the conversion.
    /// </summary>
    public class DefaultLocalDateTimeConverter : ILocalDateTimeConverter
    {
        public DateTime ToLocalDateTime(DateTime utcDateTime)
        {
            return DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc).ToLocalTime();
        }
    }
}
