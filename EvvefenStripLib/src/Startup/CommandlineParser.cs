/*
 * Declares the application's command-line options and parses startup arguments with the
 * CommandLineParser library into typed argument objects that callers read after Parse. The
 * constructor builds each argument, gives the log level and culture fallback converters, and
 * registers all of them with one parser, so a property replaced after construction is no longer
 * filled by parsing. Parse reports success as a bool and does not let exceptions escape.
 */
using CommandLineParser.Arguments;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evvefen.StripLib.Startup
{
    public class CommandlineParser
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly CommandLineParser.CommandLineParser parser;
        public SwitchArgument Debug { get; set; }
        public ValueArgument<ApplicationThemeType> Theme { get; set; }
        public SwitchArgument NoLoginOnStartup { get; set; }
        public SwitchArgument LocalReleaseChannel { get; set; }
        public ValueArgument<string> CodebookCloudUrl { get; set; }
        public ValueArgument<LogLevel> MinLogLevel { get; set; }
        public ValueArgument<CultureInfo> Culture { get; set; }

        public CommandlineParser()
        {
            parser = new CommandLineParser.CommandLineParser();

            // Switches default to false, so each is true only when its name appears on the command
            // line.
            Debug = new SwitchArgument("debug", false);
            Theme = new ValueArgument<ApplicationThemeType>("theme");
            NoLoginOnStartup = new SwitchArgument("no-login", false);
            LocalReleaseChannel = new SwitchArgument("include-local-channel", false);
            CodebookCloudUrl = new ValueArgument<string>("codebook-cloud-url");
            // An unrecognised level name makes LogLevel.FromString throw, and the handler then
            // returns the default, so e.g. min-log-level=verbose yields Info instead of failing
            // the parse.
            MinLogLevel = new ValueArgument<LogLevel>("min-log-level")
                              {
                                  DefaultValue = LogLevel.Info,
                                  ConvertValueHandler = (v) =>
                                                            {
                                                                try
                                                                {
                                                                    return LogLevel.FromString(v);
                                                                }
                                                                catch(Exception)
                                                                {
                                                                    // Runs only during parsing, when the MinLogLevel
                                                                    // property already holds this argument, so Info is
                                                                    // returned.
                                                                    return MinLogLevel.DefaultValue;
                                                                }
                                                            }
                              };
            Culture = new ValueArgument<CultureInfo>("culture")
                          {
                              DefaultValue = CultureInfo.CurrentCulture,
                              ConvertValueHandler = (v) =>
                                                    {
                                                        try
                                                        {
                                                            // An unknown culture name throws
                                                            // CultureNotFoundException, which the catch turns
                                                            // into the captured default.
                                                            return new CultureInfo(v);
                                                        }
                                                        catch(Exception)
                                                        {
                                                            return Culture.DefaultValue;
                                                        }
                                                    }
                          };

            // Only arguments in this list are recognised by the parser.
            parser.Arguments = new List<Argument>
                                   {
                                       Debug,
                                       Theme,
                                       NoLoginOnStartup,
                                       LocalReleaseChannel,
                                       CodebookCloudUrl,
                                       MinLogLevel,
                                       Culture
                                   };

            // Option names match regardless of case.
            parser.IgnoreCase = true;
            parser.AcceptHyphen = true;
            // Lets a value be joined to its option name with an equal sign as well as given as the
            // next token.
            parser.AcceptEqualSignSyntaxForValueArguments = true;
        }

        public bool Parse(string[] args)
        {
            try
            {
                parser.ParseCommandLine(args);
                // Bad input is reported through the library's success flag; any exception is
                // logged and also reported as false.
                return parser.ParsingSucceeded;
            }
            catch(Exception e)
            {
                logger.Error(e, "Failure during command line parsing");
                return false;
            }
        }
    }
}
