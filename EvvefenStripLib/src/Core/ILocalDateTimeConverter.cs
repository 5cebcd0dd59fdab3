/*
 * Contract that converts a UTC DateTime into local time.
 */
using System;

namespace Evvefen.StripLib.Core
{
    public interface ILocalDateTimeConverter
    {
        DateTime ToLocalDateTime(DateTime utcDateTime);
    }
}
