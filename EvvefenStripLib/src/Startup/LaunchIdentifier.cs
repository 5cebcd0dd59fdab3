/*
 * Recognises a launch argument of the form codebook: followed by Key, with an optional query
 * string, and extracts the parameter named Key into Value. Matches does the recognition and, on a
 * hit, calls AssignValue, so Value is set only as a side effect of a successful match.
 */
using System;
using System.Linq;
using System.Web;
using NLog;

namespace Evvefen.StripLib.Startup
{
    public class LaunchIdentifier
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string KeyPrefix = "codebook:";
        public string Key { get; set; }
        public string Value { get; set; }
        public ProcessLaunchValue LaunchProcessor { get; set; }

        public bool Matches(string[] arguments)
        {
            if (arguments == null)
            {
                logger.Debug("null arguments provided to LaunchIdentifier, exiting");
                return false;
            }

            var search = KeyPrefix + Key;
            // Matching is a case-sensitive substring test, so the prefixed key may appear anywhere
            // inside an argument; null or empty arguments are skipped.
            var routeMatches = (arguments.Length >= 1) && arguments.Any(arg => !String.IsNullOrEmpty(arg) && arg.Contains(search));
            if(routeMatches)
            {
                logger.Debug("Search match identified, attempting to assign value");
                AssignValue(arguments);
            }

            return routeMatches;
        }

        private void AssignValue(string[] arguments)
        {
            try
            {
                var arg = arguments[0];
                var prefixIndex = arg.IndexOf(KeyPrefix, StringComparison.Ordinal);
                // For "codebook:open?open=abc", the text after the '?' is "open=abc"; the
                // query parser then sees key "open" with value "abc".
                var queryString = arg.Substring(prefixIndex + KeyPrefix.Length);
                var questionIndex = queryString.IndexOf('?');
                if (questionIndex >= 0)
                {
                    queryString = queryString.Substring(questionIndex + 1);
                }
                var query = HttpUtility.ParseQueryString(queryString);
                // ParseQueryString URL-decodes the value; without a '?', text such as open has no
                // name, so Value becomes null, and a failure here is logged while Matches still
                // returns true.
                Value = query[Key];
            }
            catch(Exception e)
            {
                logger.Error(e, "Failed to extract value for key " + Key);
            }
        }
    }
}
