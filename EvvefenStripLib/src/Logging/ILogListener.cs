/*
 * Receives NLog log events passed to it through Write.
 */
using NLog;

namespace Evvefen.StripLib.Logging
{
    public interface ILogListener
    {
        void Write(LogEventInfo logEvent);
    }
}
