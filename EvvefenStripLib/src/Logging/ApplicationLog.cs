/*
 * Keeps recent log events in memory by adding an NLog rule whose target forwards each event to a
 * RollingLog. RollingLog stores the events in a fixed-size queue and raises LogReceived for each
 * one. When the configured minimum level changes, every logging rule is cleared and one new rule
 * is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using NLog.Layouts;
using NLog.Targets;
using Evvefen.StripLib.Collections;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Startup;

namespace Evvefen.StripLib.Logging
{
    public class RollingLog : ILogListener
    {
        public const int MaxSize = 1000;

        public static readonly Layout LogLayout =
            Layout.FromString("${longdate}|${level:uppercase=true}|${threadid}|${logger}|${message}");

        private readonly FixedSizeQueue<LogEventInfo> queue;
        public event EventHandler<LogEventInfo> LogReceived;
        /// <summary>
        /// The rule's upper bound is Error, so Fatal events do not reach this listener.
        /// </summary>
        private readonly LogLevel maxLogLevel = LogLevel.Error;


        public RollingLog(ApplicationConfiguration configuration)
        {
            var minLogLevel = configuration.MinLogLevel;
            configuration.MinLogLevelChanged += minLogLevelChanged;
            queue = new FixedSizeQueue<LogEventInfo>(MaxSize);
            // LogManager.Configuration must already exist when this runs.
            LogManager.Configuration.AddRule(minLogLevel, maxLogLevel, new CodebookLogger(this));
            LogManager.ReconfigExistingLoggers();
        }

        public void Write(LogEventInfo logEvent)
        {
            queue.Enqueue(logEvent);
            // Subscribers are called on the thread that wrote the log event, after it is queued.
            LogReceived?.Invoke(this, logEvent);
        }

        public List<LogEventInfo> GetAll()
        {
            return queue.PeakAll();
        }

        public override string ToString()
        {
            return string.Join(Environment.NewLine, queue.PeakAll().Select(l => LogLayout.Render(l)).ToArray());
        }

        private void minLogLevelChanged(object sender, LogLevel level)
        {
            // Clears every rule in the configuration, not only the one this class added.
            LogManager.Configuration.LoggingRules.Clear();
            LogManager.Configuration.AddRule(level, maxLogLevel, new CodebookLogger(this));
            LogManager.ReconfigExistingLoggers();
        }
    }

    public class CodebookLogger : TargetWithLayout
    {
        private readonly ILogListener listener;

        public CodebookLogger(ILogListener listener)
        {
            this.listener = listener;
        }

        /// <summary>
        /// The layout is not applied here; ToString renders the stored events with LogLayout.
        /// </summary>
        protected override void Write(LogEventInfo logEvent)
        {
            listener.Write(logEvent);
        }
    }
}
