using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Zennorio.Updater2
{
    /// <summary>
    /// Rules of update.json's "regex_match" array, each
    /// <c>{ "match": { "clientInfoKey": "regex", ... }, "url": "other.json" }</c>.
    /// </summary>
    internal static class JsonRegexMatch
    {
        /// <summary>
        /// Returns the url of the first rule whose regexes all match the client info values, or
        /// null when none does. A broken rule goes to onError and is skipped.
        /// </summary>
        public static string FindFirstMatch(Dictionary<string, string> clientInfo, JArray rules, Action<Exception> onError)
        {
            foreach (JToken rule in rules)
            {
                try
                {
                    var match = (JObject)rule["match"];
                    bool allMatch = match.Properties().All(p =>
                        clientInfo.TryGetValue(p.Name, out string value) && value != null &&
                        Regex.IsMatch(value, (string)p.Value));
                    if (allMatch)
                        return (string)rule["url"];
                }
                catch (Exception ex)
                {
                    onError?.Invoke(ex);
                }
            }
            return null;
        }
    }
}
