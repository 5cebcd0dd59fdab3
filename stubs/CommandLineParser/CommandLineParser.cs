// Stands in for CommandLineParser.CommandLineParser (CommandLineArgumentsParser package): matches the
// command line against the registered arguments. Words that do not start with a hyphen are left alone;
// an unknown argument, a value argument without its value or a value that cannot be converted ends the
// parse with ParsingSucceeded false.
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLineParser.Arguments;

namespace CommandLineParser
{
    public class CommandLineParser
    {
        public List<Argument> Arguments { get; set; } = new List<Argument>();

        /// <summary>
        /// Argument names match without regard to case.
        /// </summary>
        public bool IgnoreCase { get; set; }

        /// <summary>
        /// A single hyphen (-name) is accepted besides two (--name).
        /// </summary>
        public bool AcceptHyphen { get; set; }

        /// <summary>
        /// A value argument may be written --name=value.
        /// </summary>
        public bool AcceptEqualSignSyntaxForValueArguments { get; set; }

        public bool ParsingSucceeded { get; private set; }

        public void ParseCommandLine(string[] args)
        {
            ParsingSucceeded = false;
            var comparison = IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            for (var i = 0; i < (args?.Length ?? 0); i++)
            {
                string name;
                if (args[i].StartsWith("--"))
                    name = args[i].Substring(2);
                else if (AcceptHyphen && args[i].StartsWith("-") && args[i].Length > 1)
                    name = args[i].Substring(1);
                else
                    continue;

                string value = null;
                var equalSign = name.IndexOf('=');
                if (AcceptEqualSignSyntaxForValueArguments && equalSign > 0)
                {
                    value = name.Substring(equalSign + 1);
                    name = name.Substring(0, equalSign);
                }

                var argument = Arguments.FirstOrDefault(a => string.Equals(a.LongName, name, comparison));
                if (argument == null || (!argument.TakesValue && value != null))
                    return;

                if (argument.TakesValue && value == null)
                {
                    if (i + 1 >= args.Length)
                        return;
                    value = args[++i];
                }

                try
                {
                    argument.Parse(value);
                }
                catch (Exception)
                {
                    return;
                }
            }

            ParsingSucceeded = true;
        }
    }
}
