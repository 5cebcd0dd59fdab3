/*
 * Builds the application's startup settings by layering three sources: constructor defaults, then
 * parsed command-line arguments, then a JSON config file whose keys override both. Each JSON key
 * is applied through AssignIfPresent, so a bad value for one key is logged and leaves that setting
 * unchanged without stopping the others. A file that cannot be read or parsed is reported through
 * the onError callback. After merging, a null culture and a missing or non-HTTP(S) cloud URL are
 * replaced with defaults. Changes to MinLogLevel raise both PropertyChanged and
 * MinLogLevelChanged.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Startup
{
	/// <summary>
	/// Defines Application Configuration Settings
	/// </summary>
	public class ApplicationConfiguration : INotifyPropertyChanged
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Backing field for MinLogLevel, written only through its setter so that both change
		/// events fire.
		/// </summary>
		private LogLevel minLogLevel;
		private const string DefaultCodebookCloudUrl = "https://sync-service.example";
		public const string CodebookCloudTermsOfServiceUrl = "https://sync-service.example/tos";

		public ApplicationConfiguration()
		{
			Theme = ApplicationThemeType.System;
			CodebookCloudUrl = DefaultCodebookCloudUrl;
			// Assigning through the property raises both events, but a new instance has no
			// subscribers yet.
			MinLogLevel = LogLevel.Info;
			Culture = CultureInfo.CurrentCulture;
		}

		public ApplicationThemeType Theme { get; set; }
		public bool Debug { get; set; }
		public bool NoLoginOnStartup { get; set; }
		public bool LocalReleaseChannel { get; set; }
		public string CodebookCloudUrl { get; set; }
		public CultureInfo Culture { get; set; }

		public event EventHandler<LogLevel> MinLogLevelChanged;

		public LogLevel MinLogLevel
		{
			get => minLogLevel;
			// Raises both events on every assignment, even when the level is unchanged, because it
			// does not compare with the old value.
			set
			{
				minLogLevel = value;
				OnPropertyChanged("MinLogLevel");
				MinLogLevelChanged?.Invoke(this, minLogLevel);
			}
		}

		/// <summary>
		/// Creates a new ApplicationConfiguration from the merge of command line arguments, config file, and defaults
		/// </summary>
		/// <param name="applicationConfigurationFilePath">The file path to the external application configuration</param>
		/// <param name="commandlineArguments">A string of an array representing the command line arguments</param>
		public static ApplicationConfiguration Build(IApplicationContext applicationContext, string applicationConfigurationFilePath, string[] commandlineArguments, Action<string> onError)
		{
			// Starts from constructor defaults, so any setting absent from both sources keeps its
			// default value.
			var appConfigSettings = new ApplicationConfiguration();

			var commands = new CommandlineParser();

			// Only options the parser reports as Parsed are copied. If parsing fails, every
			// command-line option is ignored and the config file still applies.
			if (commands.Parse(commandlineArguments))
			{
				if (commands.Debug.Parsed)
				{
					appConfigSettings.Debug = commands.Debug.Value;
					logger.Info($"Set debug flag from command line to {appConfigSettings.Debug}");
				}

				if (commands.Theme.Parsed)
				{
					appConfigSettings.Theme = commands.Theme.Value;
					logger.Info($"Set theme from command line to {appConfigSettings.Theme}");
				}

				if (commands.NoLoginOnStartup.Parsed)
				{
					appConfigSettings.NoLoginOnStartup = commands.NoLoginOnStartup.Value;
					logger.Info($"Set no-login flag from command line to {appConfigSettings.NoLoginOnStartup}");
				}

				if (commands.LocalReleaseChannel.Parsed)
				{
					appConfigSettings.LocalReleaseChannel = commands.LocalReleaseChannel.Value;
					logger.Info($"Set include local release channel flag from command line to {appConfigSettings.LocalReleaseChannel}");
				}

				// An empty URL on the command line is skipped, so the default URL stays in place.
				if (commands.CodebookCloudUrl.Parsed && !string.IsNullOrEmpty(commands.CodebookCloudUrl.Value))
				{
					appConfigSettings.CodebookCloudUrl = commands.CodebookCloudUrl.Value;
					logger.Info($"Set Codebook Cloud url from command line to {appConfigSettings.CodebookCloudUrl}");
				}

				if (commands.MinLogLevel.Parsed)
				{
					appConfigSettings.MinLogLevel = commands.MinLogLevel.Value;
					logger.Info($"Set min log level from command line to {appConfigSettings.MinLogLevel}");
				}

				if (commands.Culture.Parsed)
				{
					appConfigSettings.Culture = commands.Culture.Value;
					logger.Info($"Set culture from command line to {appConfigSettings.Culture}");
				}
			}

			// The config file is applied after the command line, so a key present in both takes
			// the file's value.
			try
			{
				if(!applicationContext.FileSystem.FileExists(applicationConfigurationFilePath))
				{
					logger.Debug($"Codebook config file does not exist:{applicationConfigurationFilePath}");
					return appConfigSettings;
				}

				var jsonConfig = applicationContext.FileSystem.ReadAllBytes(applicationConfigurationFilePath);

				// A malformed file makes Parse throw. The outer catch then logs the error and
				// calls onError, and the settings keep their command-line values.
				var overrides = JObject.Parse(Encoding.UTF8.GetString(jsonConfig));

				AssignIfPresent(overrides, "debug", (t) =>
				{
					appConfigSettings.Debug = t.Value<bool>();
					logger.Info($"Overriding debug flag from config file with {appConfigSettings.Debug}");
				});

				AssignIfPresent(overrides, "theme", (t) =>
				{
					// Matching ignores case, so "dark" and "Dark" parse the same. A value that
					// does not parse leaves Theme unchanged and logs nothing.
					if (Enum.TryParse<ApplicationThemeType>(t.Value<string>(), true, out var applicationThemeType))
					{
						appConfigSettings.Theme = applicationThemeType;
						logger.Info($"Overriding theme from config file with {appConfigSettings.Theme}");
					}
				});

				AssignIfPresent(overrides, "no-login", (t) =>
				{
					appConfigSettings.NoLoginOnStartup = t.Value<bool>();
					logger.Info($"Overriding no-login flag from config file with {appConfigSettings.NoLoginOnStartup}");
				});

				AssignIfPresent(overrides, "include-local-channel", (t) =>
				{
					appConfigSettings.LocalReleaseChannel = t.Value<bool>();
					logger.Info($"Overriding include local release channel flag from config file with {appConfigSettings.LocalReleaseChannel}");
				});

				AssignIfPresent(overrides, "codebook-cloud-url", (t) =>
				{
					appConfigSettings.CodebookCloudUrl = t.Value<string>();
					logger.Info($"Overriding Codebook Cloud url from config file with {appConfigSettings.CodebookCloudUrl}");
				});

				AssignIfPresent(overrides, "min-log-level", (t) =>
				{
					// If FromString throws for the given name, AssignIfPresent catches it and
					// MinLogLevel keeps its earlier value.
					var level = LogLevel.FromString(t.Value<string>());
					appConfigSettings.MinLogLevel = level;
					logger.Info($"Overriding min log level from config file with {appConfigSettings.MinLogLevel}");
				});

				AssignIfPresent(overrides, "culture", (t) =>
				{
					var cultureName = t.Value<string>();
					// An unknown or null culture name throws inside AssignIfPresent's catch, so
					// Culture keeps its earlier value.
					appConfigSettings.Culture = new CultureInfo(cultureName);
					logger.Info($"Overriding culture from config file with {appConfigSettings.Culture}");
				});
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Error occurred during merge of policy to startup configuration");
				onError?.Invoke(ex.Message);
			}

			// Culture can be null if a null was assigned from the command line. This restores the
			// current culture in that case.
			if (appConfigSettings.Culture is null)
			{
				logger.Info($"Culture was not set, setting to default {CultureInfo.CurrentCulture}");
				appConfigSettings.Culture = CultureInfo.CurrentCulture;
			}

			if (string.IsNullOrEmpty(appConfigSettings.CodebookCloudUrl) ||
				!IsUrl(appConfigSettings.CodebookCloudUrl))
			{
				logger.Info("Codebook Cloud url was invalid, setting to default https://sync-service.example");
				appConfigSettings.CodebookCloudUrl = DefaultCodebookCloudUrl;
			}

			return appConfigSettings;
		}

		private static void AssignIfPresent(JObject json, string key, Action<JToken> action)
		{
			try
			{
				// The ContainsKey check matches the key's exact case, so only an exact-case key
				// reaches the lookup below.
				if (!json.ContainsKey(key)) return;
				if (json.TryGetValue(key, StringComparison.CurrentCultureIgnoreCase, out var token))
				{
					action?.Invoke(token);
				}
			} 
			catch(Exception ex)
			{
				logger.Error(ex, "Failed to assign property with key:" + key + " from JSON");
			}
		}

		private static bool IsUrl(string url)
		{
			// Accepts only absolute URIs whose scheme is http or https.
			return Uri.TryCreate(url, UriKind.Absolute, out var res)
			       && (res.Scheme == Uri.UriSchemeHttp || res.Scheme == Uri.UriSchemeHttps);
		}

		public override string ToString()
		{
			// Writes one "key: value" line per setting, using the config-file key names. Culture
			// is not included.
			return $"theme: {Theme}{Environment.NewLine}" +
			       $"debug: {Debug}{Environment.NewLine}" +
			       $"codebook-cloud-url: {CodebookCloudUrl}{Environment.NewLine}" +
			       $"min-log-level: {MinLogLevel}{Environment.NewLine}" +
				   $"no-login: {NoLoginOnStartup}{Environment.NewLine}" +
				   $"include-local-channel: {LocalReleaseChannel}";
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			// Returns false and raises no event when the value is equal under the type's default
			// comparer.
			if (EqualityComparer<T>.Default.Equals(field, value)) return false;
			field = value;
			OnPropertyChanged(propertyName);
			return true;
		}
	}
}
