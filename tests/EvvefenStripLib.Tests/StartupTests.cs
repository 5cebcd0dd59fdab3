/*
 * Covers program start-up: building ApplicationConfiguration from command-line arguments and a
 * JSON config file, the fallbacks when either is bad, the in-memory rolling log fed by the
 * program's NLog settings, and matching launch arguments by key. The configuration tests write
 * their file into a temporary folder and pass a test context that carries a real FileSystem.
 */
using System.IO;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Logging;
using Evvefen.StripLib.Startup;
using NLog;
using Xunit;

namespace Evvefen.StripLib.Tests
{
    public class StartupTests
    {
        [Fact]
        public void CommandLineSetsOptionsAndTheConfigFileOverridesThem()
        {
            using var folder = new TempFolder();
            var config = folder.File("codebook.config");
            File.WriteAllText(config, "{ \"theme\": \"light\", \"no-login\": true }");
            var context = TestContext.Create(("FileSystem", new FileSystem()));

            // Option names are accepted with one or two dashes and in any case; the file's theme
            // and no-login then override the command line, so Theme ends up Light despite
            // --Theme=Dark.
            var settings = ApplicationConfiguration.Build(context, config,
                new[] { "--debug", "--Theme=Dark", "-codebook-cloud-url=http://127.0.0.1:5000", "--min-log-level=Warn", "--culture=fr-FR" }, null);

            Assert.True(settings.Debug);
            Assert.Equal(ApplicationThemeType.Light, settings.Theme);
            Assert.True(settings.NoLoginOnStartup);
            Assert.Equal("http://127.0.0.1:5000", settings.CodebookCloudUrl);
            Assert.Equal(LogLevel.Warn, settings.MinLogLevel);
            Assert.Equal("fr-FR", settings.Culture.Name);
        }

        [Fact]
        public void BrokenConfigFileIsReportedAndBadUrlFallsBackToDefault()
        {
            using var folder = new TempFolder();
            var config = folder.File("codebook.config");
            // The unparsable JSON goes to the error callback, while the command-line options still
            // apply.
            File.WriteAllText(config, "{ not json");
            string error = null;

            var settings = ApplicationConfiguration.Build(TestContext.Create(("FileSystem", new FileSystem())), config,
                new[] { "--codebook-cloud-url=ftp://127.0.0.1/", "--debug" }, e => error = e);

            Assert.NotNull(error);
            Assert.True(settings.Debug);
            // An ftp address is not accepted as the cloud URL, which falls back to an https
            // default.
            Assert.StartsWith("https://", settings.CodebookCloudUrl);
        }

        [Fact]
        public void ShippedLoggingSettingsLoadAndTheRollingLogKeepsEventsFromTheChosenLevel()
        {
            // The program's NLog.config, copied beside the tests as beside Evvefen.Strip.exe; App's start-up lines.
            LogManager.Configuration.Install(new NLog.Config.InstallationContext());
            // MinLogLevel is changed after RollingLog is built, and the change still filters the
            // events logged later.
            var settings = new ApplicationConfiguration();
            var log = new RollingLog(settings);
            var logger = LogManager.GetLogger("StartupTests");

            logger.Info("opened");
            settings.MinLogLevel = LogLevel.Warn;
            logger.Info("hidden");
            logger.Warn("warned");

            // Only this logger's events are compared, because other loggers may write to the same
            // log.
            Assert.Equal(new[] { "opened", "warned" }, log.GetAll().FindAll(e => e.LoggerName == "StartupTests").ConvertAll(e => e.Message));
        }

        [Fact]
        public void LaunchIdentifierMatchesItsKeyAndReadsTheValue()
        {
            // The keys App registers: token (magic-link sign-in), contactId, invitationCode.
            var token = new LaunchIdentifier { Key = "token" };

            // The value is read after "key=" up to the next '&', so "abc" is taken and the source
            // parameter is ignored.
            Assert.True(token.Matches(new[] { "codebook:token=abc&source=mail" }));
            Assert.Equal("abc", token.Value);
            // The documented form: the key, '?', then the query.
            Assert.True(token.Matches(new[] { "codebook:token?token=def" }));
            Assert.Equal("def", token.Value);
            // An argument for another key does not match, and a null argument list returns false
            // instead of throwing.
            Assert.False(new LaunchIdentifier { Key = "contactId" }.Matches(new[] { "codebook:token=abc" }));
            Assert.False(token.Matches(null));
        }
    }
}
