/*
 * Supplies the 30-second step counter and the fraction of the current step already elapsed. Both
 * methods are virtual, so a subclass can substitute the time.
 */
using System;

namespace Evvefen.StripLib.Model
{
    // Represents the TOTP token counter as explained here:
    // https://tools.ietf.org/html/rfc6238#section-5
    // https://tools.ietf.org/html/rfc4226#section-5.2 
    public class TotpClock
    {
        private readonly int step;

        private readonly DateTime unixEpoch = new DateTime(1970, 1, 1);

        public TotpClock()
        {
            step = 30;
        }

        public virtual long GetCurrentValue()
        {
            // Integer division: 95,500 ms gives 95 s, and 95 / 30 = 3.
            return (long) DateTime.UtcNow
                       .Subtract(unixEpoch)
                       .TotalMilliseconds
                   / 1000
                   / step;
        }

        public virtual float GetPercentUntilStep()
        {
            // Returns the elapsed part of the step, from 0 up to but not including 1; e.g. at 45
            // s, 15 / 30 = 0.5.
            return (float) (DateTime.UtcNow
                                .Subtract(unixEpoch)
                                .TotalMilliseconds
                                / 1000
                                % step)
                            / step;
        }
    }
}
