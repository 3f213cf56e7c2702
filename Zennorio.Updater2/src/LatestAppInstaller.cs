/*
 * Holds one installer release (version, UTC release date, MD5, mirror URLs and an optional list of
 * versions to offer a downgrade to) and fetches it from an update JSON document.
 * DownloadLatestInfo downloads the root document and then chooses, in this order, a
 * device-specific metadata file found by system UUID, a file picked by regex rules matched against
 * client info, or the root itself; every path ends in ParseJObject and the validating constructor.
 * Each JSON fetch runs on a background task that stores its text in static fields under a lock,
 * while the caller polls those fields for up to two seconds. MetadataFileUrl builds the
 * query-string URLs, and ToJson and SaveTo write an instance back with the keys ParseJObject
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Zennorio.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zennorio.Updater2
{
    public class LatestAppInstaller
    {
        /// <summary>
        /// Two seconds, used both as the polling limit in DownloadJObject and as the request
        /// timeout and abort delay in DownloadString.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Builds the URL of each product's update.json with the client info dictionary appended as
        /// query parameters.
        /// </summary>
        public static class MetadataFileUrl
        {
            internal const string ArborSonic3DBase = "https://files.vendor.example/arborsonic3d/";
            internal const string DynaTreeBase = "https://files.vendor.example/dynatree/";
            internal const string LegacyPullingTestBase = "https://files.vendor.example/pullingtest/";
            internal const string RootDetectorBase = "https://files.vendor.example/rootdetector/";
            internal const string ArborElectroBase = "https://files.vendor.example/arborelectro/";
            internal const string PortableLumberGraderBase = "https://files.vendor.example/portablelumbergrader/";
            internal const string ZennorioTimerCompanionBase = "https://files.vendor.example/timer-companion/";

            [NotNull]
            public static string GetArborSonic3D([NotNull] [ItemNotNull] Dictionary<string, string> clientInfoDict) =>
                GetFromBaseUrl($"{ArborSonic3DBase}update.json", clientInfoDict);

            [NotNull]
            public static string GetDynaTree([NotNull] [ItemNotNull] Dictionary<string, string> clientInfoDict) =>
                GetFromBaseUrl($"{DynaTreeBase}update.json", clientInfoDict);

            [NotNull]
            public static string GetArborElectro([NotNull] [ItemNotNull] Dictionary<string, string> clientInfoDict) =>
                GetFromBaseUrl($"{ArborElectroBase}update.json", clientInfoDict);

            [NotNull]
            public static string GetRootDetector([NotNull] [ItemNotNull] Dictionary<string, string> clientInfoDict) =>
                GetFromBaseUrl($"{RootDetectorBase}update.json", clientInfoDict);

            [NotNull]
            public static string GetLegacyPullingTest([NotNull] [ItemNotNull] Dictionary<string, string> clientInfoDict) =>
                GetFromBaseUrl($"{LegacyPullingTestBase}update.json", clientInfoDict);

            [NotNull]
            public static string GetPortableLumberGrader([NotNull] [ItemNotNull] Dictionary<string, string> clientInfoDict) =>
                GetFromBaseUrl($"{PortableLumberGraderBase}update.json", clientInfoDict);

            [NotNull]
            public static string GetZennorioTimerCompanion([NotNull] [ItemNotNull] Dictionary<string, string> clientInfoDict) =>
                GetFromBaseUrl($"{ZennorioTimerCompanionBase}update.json", clientInfoDict);

            /// <summary>
            /// Joins pairs as key=value with "&amp;", URL-encoding values but not keys; for example
            /// {"os": "Windows 10"} gives "?os=Windows+10", and an empty dictionary leaves a bare
            /// "?". On any exception it logs and returns baseUrl without parameters.
            /// </summary>
            [NotNull]
            internal static string GetFromBaseUrl([NotNull] string baseUrl, [NotNull] [ItemNotNull] Dictionary<string, string> clientInfoDict)
            {
                try
                {
                    return $"{baseUrl}?" +
                           string.Join(
                               "&",
                               clientInfoDict.Select(pair =>
                                   $"{pair.Key}={WebUtility.UrlEncode(pair.Value)}"));
                }
                catch (Exception ex)
                {
                    // Attaching the pairs to the exception is itself guarded, so a failure here
                    // cannot stop the log call.
                    try
                    {
                        foreach (KeyValuePair<string, string> pair in clientInfoDict)
                            ex.Data.SafeAdd(pair.Key, pair.Value);
                    }
                    catch
                    {
                        // ignored
                    }

                    ZennorioUtils.RaiseSilentErrorLog("Failed to generate url parameters!", ex);
                    return baseUrl;
                }
            }

            /// <summary>
            /// Collects machine and locale details under case-insensitive keys. All entries share
            /// one try block, so a failing entry stops the collection and only the earlier ones are
            /// returned. Values may be null, such as "version" when currentVersion is null.
            /// </summary>
            [NotNull]
            [ItemNotNull]
            public static Dictionary<string, string> GetClientInfoDict(System.Version currentVersion, [NotNull] string appDataDirPath)
            {
                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    result.Add("is64os", Environment.Is64BitOperatingSystem.ToString());
                    result.Add("uid", ZennorioUtils.TryGetSystemUUID(appDataDirPath));
                    result.Add("version", currentVersion?.ToString());
                    // Always the string "false".
                    result.Add("debug", false.ToString().ToLowerInvariant());
                    result.Add("os", Environment.OSVersion.VersionString);
                    result.Add("osfriendly", ZennorioUtils.TryGetOSFriendlyVersion());
                    result.Add("osbuildnumber", FormattableString.Invariant($"{ZennorioUtils.TryGetOsBuildNumber()}"));
                    result.Add("osbuildnumber_ubr", FormattableString.Invariant($"{ZennorioUtils.TryGetOsBuildNumberUbr()}"));
                    result.Add("culture", CultureInfo.CurrentCulture.Name);
                    result.Add("timezone", TimeZoneInfo.Local.ToString());
                    result.Add("region", RegionInfo.CurrentRegion.ThreeLetterISORegionName);
                }
                catch (Exception ex)
                {
                    ZennorioUtils.RaiseSilentErrorLog("Failed to generate ClientInfoDict!", ex);
                }

                return result;
            }
        }

        /// <summary>
        /// The constructor stores a copy of the mirrors and Mirrors hands out a fresh copy, so
        /// callers cannot change an instance's list.
        /// </summary>
        [NotNull]
        [ItemNotNull]
        private readonly string[] urls;

        /// <summary>
        /// The "K" specifier writes "Z" for UTC values, and every stored ReleaseDate is UTC.
        /// </summary>
        private const string ReleaseDateFormat = "yyyy-MM-dd'T'HH:mm:ssK";

        /// <summary>
        /// Rules: the version has exactly two or three fields, the release date has a known Kind
        /// and is stored as UTC, md5 is non-empty, and there is at least one mirror with none
        /// blank.
        /// </summary>
        public LatestAppInstaller(
            [NotNull] Version version,
            DateTime releaseDate,
            [NotNull] string md5,
            [NotNull] [ItemNotNull] string[] mirrors,
            [ItemNotNull] [CanBeNull] Version[] offerDowngradeFor = null)
        {
            if (version.Major == -1 ||
                version.Minor == -1 ||
                version.Revision != -1)
            {
                throw new ArgumentException($"Invalid version: {version}! (either 2 or 3 fields required)");
            }

            if (releaseDate.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException($"{nameof(DateTimeKind)}.{DateTimeKind.Unspecified} is not supported!");

            if (string.IsNullOrEmpty(md5))
                throw new ArgumentException("Invalid MD5 hash!");

            if (mirrors == null || mirrors.Length == 0)
                throw new ArgumentException("Must have at least one mirror to download from!");

            foreach (string mirror in mirrors)
            {
                if (string.IsNullOrWhiteSpace(mirror))
                    throw new ArgumentException("Invalid mirror found!");
            }

            Version = version ?? throw new ArgumentNullException(nameof(version));
            ReleaseDate = releaseDate.ToUniversalTime();
            MD5 = md5;

            urls = (string[])mirrors.Clone();
            OfferDowngradeFor = offerDowngradeFor;
        }

        public Version Version { get; }
        public DateTime ReleaseDate { get; }
        public string MD5 { get; }
        [NotNull]
        [ItemNotNull]
        public string[] Mirrors => (string[])urls.Clone();

        [ItemNotNull]
        [CanBeNull]
        public Version[] OfferDowngradeFor { get; }

        /// <summary>
        /// True only when currentVersion equals a listed version exactly; Version compares every
        /// field, so "1.2" does not match "1.2.0".
        /// </summary>
        public bool OfferDowngrade([NotNull] Version currentVersion)
        {
            if (currentVersion == null)
                throw new ArgumentNullException(nameof(currentVersion));

            Version[] offerDowngradeFor = OfferDowngradeFor;
            if (offerDowngradeFor == null)
                return false;

            return offerDowngradeFor.Any(v => currentVersion == v);
        }

        [NotNull]
        public JObject ToJson()
        {
            // Uses the same keys that ParseJObject reads, so SaveTo output can be loaded back as
            // an instance.
            var obj = new JObject(
                new JProperty("version", Version.ToString()),
                new JProperty("releaseDate", FromTimestamp(ReleaseDate)),
                new JProperty("md5", MD5),
                new JProperty("mirrors", new JArray((object[])urls)));

            // The key is left out when the list is null or empty, and parsing treats a missing key
            // as null, so an empty list comes back as null.
            if (OfferDowngradeFor?.Length > 0)
            {
                obj.Add(
                    new JProperty(
                        "offerDowngradeFor",
                        new JArray(
                            OfferDowngradeFor.Select(v => v.ToString()).ToArray())));
            }

            return obj;
        }

        [NotNull]
        public override string ToString() => ToJson().ToString(Formatting.Indented);

        public void SaveTo([NotNull] string filePath) => File.WriteAllText(filePath, ToString());

        /// <summary>
        /// Unspecified is rejected because "K" writes no offset for it, and the text would then
        /// lose its time zone.
        /// </summary>
        [MustUseReturnValue]
        [NotNull]
        internal static string FromTimestamp(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException($"{nameof(DateTimeKind)}.{DateTimeKind.Unspecified} is not supported!");

            return dt.ToString(ReleaseDateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The text must match the format exactly or a FormatException is thrown; AdjustToUniversal
        /// makes the result UTC.
        /// </summary>
        [MustUseReturnValue]
        internal static DateTime ToTimestamp([NotNull] string str)
        {
            return DateTime.ParseExact(
                str,
                ReleaseDateFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// Missing or malformed fields throw from the casts or Version.Parse, and the constructor's
        /// rules apply on top; DownloadLatestInfo catches all of these.
        /// </summary>
        [CanBeNull]
        private static LatestAppInstaller ParseJObject([NotNull] JObject obj)
        {
            var version = Version.Parse((string)obj["version"]);
            DateTime releaseDate = ToTimestamp((string)obj["releaseDate"]);
            string md5 = (string)obj["md5"];
            string[] mirrors = ((JArray)obj["mirrors"]).Select(token => (string)token).ToArray();
            Version[] offerDowngradeFor = null;

            if (obj.ContainsKey("offerDowngradeFor"))
            {
                var versions = (JArray)obj["offerDowngradeFor"];
                offerDowngradeFor = versions
                    .Select(arrayItem => (string)arrayItem)
                    .Select(str => Version.Parse(str))
                    .ToArray();
            }

            return new LatestAppInstaller(version, releaseDate, md5, mirrors, offerDowngradeFor);
        }

        /// <summary>
        /// Returns null when the root has no "regex_match" array or no rule yields a path;
        /// otherwise returns an absolute URL with client info appended.
        /// </summary>
        [CanBeNull]
        private static string GetDownloadUrlFromJsonRegexMatch(
            [NotNull] string updateJsonUrl,
            [NotNull] JObject updateJsonRoot,
            [NotNull] [ItemNotNull] Dictionary<string, string> clientInfoDict,
            [CanBeNull] IUpdaterIntegration updaterIntegration)
        {
            if (string.IsNullOrEmpty(updateJsonUrl))
                throw new ArgumentException("Invalid url!");

            if (clientInfoDict == null)
                throw new ArgumentNullException(nameof(clientInfoDict));

            JArray rules = GetJsonRegexMatchRules(updateJsonRoot);
            if (rules == null)
                return null;

            string relativePath = JsonRegexMatch.FindFirstMatch(
                clientInfoDict,
                rules,
                ex => updaterIntegration?.LogWarning(
                    "Exception from updater json regex matching!",
                    ex));

            if (string.IsNullOrEmpty(relativePath))
                return null;

            string redirectedUrl;
            // The "http" prefix also covers "https".
            if (relativePath.StartsWith("http", StringComparison.Ordinal))
            {
                // The url is already absolute.
                redirectedUrl = relativePath;
            }
            else
            {
                // The url is relative, combine with base url.
                redirectedUrl = updateJsonUrl.Remove(updateJsonUrl.LastIndexOf('/') + 1) + relativePath;
            }

            return MetadataFileUrl.GetFromBaseUrl(redirectedUrl, clientInfoDict);
        }

        /// <summary>
        /// Only an array-valued "regex_match" is used; a value of any other type is treated as no
        /// rules.
        /// </summary>
        private static JArray GetJsonRegexMatchRules([NotNull] JObject updateJsonRoot)
        {
            if (updateJsonRoot == null)
                throw new ArgumentNullException(nameof(updateJsonRoot));

            if (!updateJsonRoot.ContainsKey("regex_match"))
                return null;

            JToken foundRegexMatch = updateJsonRoot["regex_match"];
            if (foundRegexMatch.Type != JTokenType.Array)
                return null;

            return (JArray)foundRegexMatch;
        }

        /// <summary>
        /// State shared between the background task in DownloadJsonInBackground and the polling in
        /// DownloadJObject. rawJsonSet tells "not finished yet" apart from "finished with null",
        /// which marks a failed download.
        /// </summary>
        private static readonly object syncLock = new object();
        private static bool rawJsonSet = false;
        [CanBeNull]
        private static string rawJsonString = null;

        private static void ClearRawJsonString()
        {
            lock (syncLock)
            {
                rawJsonSet = false;
                rawJsonString = null;
            }
        }

        private static void SetRawJson([CanBeNull] string rawJson)
        {
            lock (syncLock)
            {
                rawJsonSet = true;
                rawJsonString = rawJson;
            }
        }

        /// <summary>
        /// Reads the flag and the value under one lock, so a finished result is never seen
        /// half-written.
        /// </summary>
        private static bool IsRawJsonSet(out string rawJson)
        {
            lock (syncLock)
            {
                if (!rawJsonSet)
                {
                    rawJson = null;
                    return false;
                }

                rawJson = rawJsonString;
                return true;
            }
        }

        /// <summary>
        /// Returns null after logging through app.LogError on any failure. A device-specific file
        /// takes precedence over a regex-matched file, which takes precedence over the root
        /// document.
        /// </summary>
        [CanBeNull]
        public static LatestAppInstaller DownloadLatestInfo(
            [NotNull] string defaultUrl,
            [NotNull] [ItemNotNull] Dictionary<string, string> clientInfoDict,
            [NotNull] IUpdaterIntegration app,
            [NotNull] string appDataDirPath,
            [CanBeNull] string urlOverride = null)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));

            try
            {
                // A non-empty urlOverride replaces defaultUrl for the root document and, through
                // it, for the relative URLs derived from it.
                string updateJsonUrl = string.IsNullOrEmpty(urlOverride) ? defaultUrl : urlOverride;

                JObject updateJsonRoot = DownloadJObject(updateJsonUrl);
                DeviceSpecificUpdates deviceSpecificUpdates =
                    DeviceSpecificUpdates.Parse(updateJsonRoot);

                // Prefer device specific updates
                if (deviceSpecificUpdates != null)
                {
                    string uuid = ZennorioUtils.TryGetSystemUUID(appDataDirPath);
                    // When the UUID is matched, the metadata file it names replaces the file name
                    // in the root URL, and that file is fetched and parsed instead.
                    if (deviceSpecificUpdates.HasMatch(uuid, out string metadataFilename))
                    {
                        string url = DeviceSpecificUpdates.ReplaceUrlFileName(updateJsonUrl, metadataFilename);
                        JObject obj = DownloadJObject(url);
                        return ParseJObject(obj);
                    }
                }

                // Regex rules are tried only with a non-empty URL and a non-null dictionary.
                string urlFromJsonRegexMatch = !string.IsNullOrEmpty(updateJsonUrl) && clientInfoDict != null
                    // ReSharper disable once AssignNullToNotNullAttribute
                    ? GetDownloadUrlFromJsonRegexMatch(updateJsonUrl, updateJsonRoot, clientInfoDict, app)
                    : null;
                if (!string.IsNullOrEmpty(urlFromJsonRegexMatch))
                {
                    JObject obj = DownloadJObject(urlFromJsonRegexMatch);
                    return ParseJObject(obj);
                }

                // With no device match and no regex match, the root document itself describes the
                // release.
                return ParseJObject(updateJsonRoot);
            }
            catch (Exception ex)
            {
                app.LogError("Failed to get latest installer data!", ex);
                return null;
            }
        }

        /// <summary>
        /// Starts the download on a background task and polls every 100 ms, throwing
        /// TimeoutException after two seconds. A null result (failed download) or an empty one
        /// throws FormatException. DateParseHandling.None keeps "releaseDate" as raw text for
        /// ToTimestamp.
        /// </summary>
        [NotNull]
        private static JObject DownloadJObject([NotNull] string url)
        {
            DownloadJsonInBackground(url);

            var sw = Stopwatch.StartNew();

            string rawJsonString;

            while (true)
            {
                if (sw.Elapsed > DefaultTimeout)
                    throw new TimeoutException("Timeout while downloading json.");

                if (IsRawJsonSet(out rawJsonString))
                    break;

                Thread.Sleep(100);
            }

            if (string.IsNullOrEmpty(rawJsonString))
                throw new FormatException($"Unable to parse JSON string: {(rawJsonString == null ? "null" : "\"\"")}!");

            using (var stringReader = new StringReader(rawJsonString))
            using (var jsonTextReader = new JsonTextReader(stringReader)
            {
                CloseInput = true,
                DateParseHandling = DateParseHandling.None,
            })
            {
                return JObject.Load(
                    jsonTextReader,
                    new JsonLoadSettings
                    {
                        LineInfoHandling = LineInfoHandling.Ignore,
                    });
            }
        }

        /// <summary>
        /// The earlier result is cleared before the task starts, so polling cannot pick up a
        /// previous document. A failed download stores null, so polling ends at once instead of
        /// waiting for the timeout.
        /// </summary>
        private static void DownloadJsonInBackground([NotNull] string url)
        {
            ClearRawJsonString();

            Task.Factory.StartNew(() =>
            {
                try
                {
                    string jsonText = DownloadString(url);
                    SetRawJson(jsonText);
                }
                catch (Exception ex)
                {
                    ZennorioUtils.RaiseSilentErrorLog("Failed to download json file!", ex);
                    SetRawJson(null);
                }
            });
        }

        [MustUseReturnValue]
        [NotNull]
        internal static string DownloadString([NotNull] string url)
        {
            // Applies the same two-second timeout to the response and to reads, and allows
            // redirects.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = true;
            request.Timeout = (int)DefaultTimeout.TotalMilliseconds;
            request.ReadWriteTimeout = request.Timeout;

            // Work around for request.Timeout not also applying to request.GetResponse() on application shut down?
            Task.Factory
                .StartNew(() => { Thread.Sleep(DefaultTimeout); })
                .ContinueWith(_ =>
                {
                    try
                    {
                        // Aborting makes a pending GetResponse throw a WebException; if the
                        // request has already finished, any exception from Abort is swallowed.
                        request.Abort();
                    }
                    catch
                    {
                        // ignored
                    }
                });

            var response = (HttpWebResponse)request.GetResponse();

            // StreamReader decodes the body using its own encoding detection, with UTF-8 as the
            // default.
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        [MustUseReturnValue]
        [NotNull]
        public static string CalculateMD5([NotNull] string filePath)
        {
            // MD5 is cryptographically broken and should not be used for secure applications.
            // However, this isn't a security-critical check, do not care about that.

            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] hash = md5.ComputeHash(stream);
                    // The result is 32 lowercase hex characters with no dashes; for example, the
                    // bytes 0xAB 0x01 become "ab01".
                    return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
        }
    }
}
