using System;
using System.IO;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Logging;

namespace Evvefen.Strip.Services
{
    /// <summary>
    /// Writes the in-memory log to a new file in the crash folder when an unhandled error occurs,
    /// headed by the application version and operating system. The crash log cleanup reviews
    /// these files later for sensitive lines.
    /// </summary>
    public class ErrorReportWriterService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IApplicationContext application;

        public ErrorReportWriterService(IApplicationContext application)
        {
            this.application = application;
        }

        public void Write(RollingLog log)
        {
            try
            {
                Directory.CreateDirectory(application.CrashFolder);
                var file = Path.Combine(application.CrashFolder, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log");
                File.WriteAllText(file,
                    $"Version: {application.Version()}{Environment.NewLine}" +
                    $"OS: {application.OperatingSystem?.GetOSInfo()}{Environment.NewLine}{Environment.NewLine}" +
                    log);
                logger.Info($"Error report written to {file}");
            }
            catch (Exception e)
            {
                // The report is written while handling another error; failing here must not
                // raise a second one.
                logger.Error(e, "Failed to write the error report");
            }
        }
    }
}
