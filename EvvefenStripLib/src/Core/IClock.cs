/*
 * Time-source contract that returns the current local and UTC time, either as DateTime values or
 * as timestamp strings.
 */
using System;

namespace Evvefen.StripLib.Core
{
    public interface IClock
    {
        DateTime GetCurrentUtcDateTime();
        DateTime GetCurrentDateTime();
        String   GetCurrentDateTimestamp();
        String   GetCurrentUtcDateTimestamp();
    }
}
