using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Zennorio.Updater2
{
    /// <summary>
    /// The release notes (changelog.json beside update.json): an array of
    /// <c>{ "version": "1.2.0", "date": "2026-01-31", "text": { "en-US": "...", "de-DE": "..." } }</c>.
    /// </summary>
    public class Changelog
    {
        public class Entry
        {
            public Version Version { get; internal set; }
            public DateTime Date { get; internal set; }
            public Dictionary<string, string> Texts { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>The text in the language, its neutral language, or else English.</summary>
            public string GetText(CultureInfo language)
            {
                for (CultureInfo culture = language; culture != null && !culture.Equals(CultureInfo.InvariantCulture); culture = culture.Parent)
                {
                    if (Texts.TryGetValue(culture.Name, out string text))
                        return text;
                }
                return Texts.TryGetValue("en-US", out string english) ? english : Texts.Values.FirstOrDefault();
            }
        }

        private readonly List<Entry> entries = new List<Entry>();

        public static Changelog Parse(string json)
        {
            var changelog = new Changelog();
            foreach (JObject item in JArray.Parse(json).Cast<JObject>())
            {
                var entry = new Entry
                {
                    Version = Version.Parse((string)item["version"]),
                    Date = DateTime.ParseExact((string)item["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture),
                };
                foreach (JProperty text in ((JObject)item["text"]).Properties())
                    entry.Texts[text.Name] = (string)text.Value;
                changelog.entries.Add(entry);
            }
            return changelog;
        }

        /// <summary>Downloads and parses the changelog; false (with the error logged) on any failure.</summary>
        public static bool TryDownloadFrom(string url, IUpdaterIntegration app, out Changelog changelog)
        {
            try
            {
                changelog = Parse(LatestAppInstaller.DownloadString(url));
                return true;
            }
            catch (Exception ex)
            {
                app?.LogWarning("Failed to download changelog!", ex);
                changelog = null;
                return false;
            }
        }

        /// <summary>The entries of the versions after current, up to and including latest, newest first.</summary>
        public Entry[] GetEntriesAfter(Version current, Version latest) =>
            entries.Where(e => (current == null || e.Version > current) && e.Version <= latest)
                   .OrderByDescending(e => e.Version)
                   .ToArray();
    }
}
