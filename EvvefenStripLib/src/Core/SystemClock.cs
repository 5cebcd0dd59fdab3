using System;
using System.Globalization;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// The clock of this machine. Timestamps use the audit format of the database
    /// (ModelBase.TouchedAtDateFormat) with the invariant culture, so they sort as text.
    /// </summary>
    public class SystemClock : IClock
    {
        public DateTime GetCurrentUtcDateTime()
        {
            return DateTime.UtcNow;
        }

        public DateTime GetCurrentDateTime()
        {
            return DateTime.Now;
        }

        public string GetCurrentDateTimestamp()
        {
            return GetCurrentDateTime().ToString(ModelBase.TouchedAtDateFormat, CultureInfo.InvariantCulture);
        }

        public string GetCurrentUtcDateTimestamp()
        {
            return GetCurrentUtcDateTime().ToString(ModelBase.TouchedAtDateFormat, CultureInfo.InvariantCulture);
        }
    }
}
