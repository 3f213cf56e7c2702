using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Zennorio.Updater2
{
    /// <summary>
    /// update.json's "devices" object: machine id -> metadata file name beside update.json.
    /// </summary>
    internal class DeviceSpecificUpdates
    {
        private readonly Dictionary<string, string> fileNamesByUuid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Null when the root has no "devices" object.</summary>
        public static DeviceSpecificUpdates Parse(JObject root)
        {
            if (!(root?["devices"] is JObject devices))
                return null;

            var result = new DeviceSpecificUpdates();
            foreach (JProperty device in devices.Properties())
                result.fileNamesByUuid[device.Name] = (string)device.Value;
            return result;
        }

        public bool HasMatch(string uuid, out string metadataFilename)
        {
            metadataFilename = null;
            return uuid != null && fileNamesByUuid.TryGetValue(uuid, out metadataFilename) && !string.IsNullOrEmpty(metadataFilename);
        }

        /// <summary>
        /// Replaces the last path segment of the url, keeping its query:
        /// ("https://host/app/update.json?v=1", "x.json") gives "https://host/app/x.json?v=1".
        /// </summary>
        public static string ReplaceUrlFileName(string url, string fileName)
        {
            int queryStart = url.IndexOf('?');
            string path = queryStart < 0 ? url : url.Substring(0, queryStart);
            string query = queryStart < 0 ? string.Empty : url.Substring(queryStart);
            return path.Remove(path.LastIndexOf('/') + 1) + fileName + query;
        }
    }
}
