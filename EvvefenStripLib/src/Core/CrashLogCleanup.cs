using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using NLog;
using Evvefen.StripLib.Settings;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// Crash logs are plain text files holding the in-memory log. This removes from them every
    /// line that contains the value of a masked (password) field, and keeps what it removed as a
    /// report in the encrypted settings database for the user to review.
    /// </summary>
    public class CrashLogCleanup
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shorter values would match ordinary log text.
        /// </summary>
        private const int MinimumValueLength = 4;

        private readonly IApplicationContext applicationContext;
        private readonly UserPreferences userPreferences;

        public event EventHandler<List<CrashLogEvaluation>> CrashLogCleanupCompleted;

        public CrashLogCleanup(IApplicationContext applicationContext, UserPreferences userPreferences)
        {
            this.applicationContext = applicationContext;
            this.userPreferences = userPreferences;
        }

        public void Run()
        {
            var results = new List<CrashLogEvaluation>();
            var folder = applicationContext.CrashFolder;

            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                var values = GetMaskedValues();
                foreach (var file in Directory.GetFiles(folder))
                {
                    var lines = File.ReadAllLines(file);
                    var sensitive = lines.Where(line => IsSensitive(line, values)).ToList();
                    if (sensitive.Count == 0)
                    {
                        continue;
                    }

                    File.WriteAllLines(file, lines.Where(line => !IsSensitive(line, values)));
                    logger.Info($"Removed {sensitive.Count} sensitive lines from {file}");
                    results.Add(new CrashLogEvaluation { CrashLogData = new CrashLogData { Filename = file, SensitiveLines = sensitive } });
                }
            }

            if (results.Count > 0)
            {
                // Earlier findings the user has not deleted yet stay in the report.
                var report = userPreferences.CrashLogCleanupReportExists()
                    ? JsonConvert.DeserializeObject<List<CrashLogEvaluation>>(userPreferences.CrashLogCleanupReport) ?? new List<CrashLogEvaluation>()
                    : new List<CrashLogEvaluation>();
                report.AddRange(results);
                userPreferences.CrashLogCleanupReport = JsonConvert.SerializeObject(report);
            }

            userPreferences.CrashLogCleanupRun = true;
            CrashLogCleanupCompleted?.Invoke(this, results);
        }

        private static bool IsSensitive(string line, List<string> values)
        {
            return values.Any(line.Contains);
        }

        private List<string> GetMaskedValues()
        {
            var values = new List<string>();
            // is_masked is read with GetBoolean, which accepts both 1 and the older 'True' rows.
            using (var reader = applicationContext.Connection.QueryReader(
                       "SELECT DISTINCT fields.value, types.is_masked FROM fields JOIN types ON fields.type_id = types.id WHERE fields.value IS NOT NULL;"))
            {
                while (reader.Read())
                {
                    var value = reader.GetString(0);
                    if (reader.GetBoolean(1) && value.Length >= MinimumValueLength)
                    {
                        values.Add(value);
                    }
                }
            }
            return values;
        }

        public class CrashLogEvaluation
        {
            public CrashLogData CrashLogData { get; set; }
        }

        public class CrashLogData
        {
            public string Filename { get; set; }
            public List<string> SensitiveLines { get; set; }
        }
    }
}
