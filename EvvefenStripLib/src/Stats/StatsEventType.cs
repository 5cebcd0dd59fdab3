/*
 * Kinds of stats event: crash, log, action, test or error.
 */
namespace Evvefen.StripLib.Stats
{
    public enum StatsEventType
    {
        Crash,
        Log,
        Action,
        Test,
        Error
    }
}
