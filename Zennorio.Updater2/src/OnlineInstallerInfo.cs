/*
 * Works out, from the online installer's own file name, which product it installs. FromFileName
 * matches the name against a fixed product table, keeps that product's base url and metadata-url
 * builder, and reads the installed version from the registry's Uninstall keys. DownloadUpdateJson
 * then builds client info from that version and fetches the latest-version metadata.
 * UpdateServerUrlOverride is read both when an instance is created and in DownloadUpdateJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Zennorio.Updater2
{
    /// <summary>
    /// What an online installer installs, read from its own file name: "&lt;Product&gt;_OnlineInstaller",
    /// e.g. "DynaTree_OnlineInstaller.exe", with the product named as in <see cref="LatestAppInstaller.MetadataFileUrl" />.
    /// </summary>
    public class OnlineInstallerInfo
    {
        public class UnknownFileNameFormatException : FormatException
        {
            public UnknownFileNameFormatException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Each row pairs a product name, as written before "_OnlineInstaller", with its
        /// update-server folder and the function that builds its metadata url from client info.
        /// </summary>
        private static readonly (string Product, string BaseUrl, Func<Dictionary<string, string>, string> GetMetadataUrl)[] Products =
        {
            ("ArborSonic3D", LatestAppInstaller.MetadataFileUrl.ArborSonic3DBase, LatestAppInstaller.MetadataFileUrl.GetArborSonic3D),
            ("DynaTree", LatestAppInstaller.MetadataFileUrl.DynaTreeBase, LatestAppInstaller.MetadataFileUrl.GetDynaTree),
            ("LegacyPullingTest", LatestAppInstaller.MetadataFileUrl.LegacyPullingTestBase, LatestAppInstaller.MetadataFileUrl.GetLegacyPullingTest),
            ("RootDetector", LatestAppInstaller.MetadataFileUrl.RootDetectorBase, LatestAppInstaller.MetadataFileUrl.GetRootDetector),
            ("ArborElectro", LatestAppInstaller.MetadataFileUrl.ArborElectroBase, LatestAppInstaller.MetadataFileUrl.GetArborElectro),
            ("PortableLumberGrader", LatestAppInstaller.MetadataFileUrl.PortableLumberGraderBase, LatestAppInstaller.MetadataFileUrl.GetPortableLumberGrader),
            ("ZennorioTimerCompanion", LatestAppInstaller.MetadataFileUrl.ZennorioTimerCompanionBase, LatestAppInstaller.MetadataFileUrl.GetZennorioTimerCompanion),
        };

        /// <summary>
        /// Gets or sets a folder url (ending in '/') that holds update.json and changelog.json in
        /// place of the product's folder on the update server; null for the update server.
        /// </summary>
        public static string UpdateServerUrlOverride { get; set; }

        private readonly Func<Dictionary<string, string>, string> getMetadataUrl;

        private OnlineInstallerInfo(string baseUrl, Func<Dictionary<string, string>, string> getMetadataUrl, Version installedVersion)
        {
            this.getMetadataUrl = getMetadataUrl;
            // The override replaces the base url here, so ChangelogUrl and the update.json url
            // built in DownloadUpdateJson both point into the override folder.
            BaseUrl = UpdateServerUrlOverride ?? baseUrl;
            InstalledVersion = installedVersion;
        }

        private string BaseUrl { get; }

        /// <summary>The installed version of the product, or null when it is not installed.</summary>
        public Version InstalledVersion { get; }

        public string ChangelogUrl => BaseUrl + "changelog.json";

        /// <exception cref="UnknownFileNameFormatException">The name names no product.</exception>
        public static OnlineInstallerInfo FromFileName(string exeFileNameWithoutExt, IUpdaterIntegration app, string appDataDirPath)
        {
            // The regex is anchored only at the start, so a name with a suffix such as
            // "DynaTree_OnlineInstaller (1)" still matches; the product part may contain only
            // letters and digits, matched case-insensitively.
            Match match = Regex.Match(exeFileNameWithoutExt ?? string.Empty, "^(?<product>[A-Za-z0-9]+)_OnlineInstaller", RegexOptions.IgnoreCase);
            var product = Products.FirstOrDefault(p => string.Equals(p.Product, match.Groups["product"].Value, StringComparison.OrdinalIgnoreCase));
            // For an unknown product, FirstOrDefault returns the default tuple, whose Product is
            // null. A failed match gives an empty group value, which matches no row either.
            if (!match.Success || product.Product == null)
                throw new UnknownFileNameFormatException($"Unknown online installer file name: \"{exeFileNameWithoutExt}\"!");

            return new OnlineInstallerInfo(product.BaseUrl, product.GetMetadataUrl, TryGetInstalledVersion(product.Product, app));
        }

        /// <summary>The version from the Uninstall entry whose DisplayName, spaces left out, is the product's name.</summary>
        private static Version TryGetInstalledVersion(string product, IUpdaterIntegration app)
        {
            try
            {
                // The native Uninstall key is searched before the 32-bit WOW6432Node one, and the
                // first matching entry with a parsable DisplayVersion wins.
                foreach (string uninstallPath in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                {
                    using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(uninstallPath))
                    {
                        foreach (string name in uninstall?.GetSubKeyNames() ?? Array.Empty<string>())
                        {
                            using (RegistryKey entry = uninstall.OpenSubKey(name))
                            {
                                // Spaces are removed so that a DisplayName such as "Arbor Sonic
                                // 3D" compares equal to "ArborSonic3D", ignoring case.
                                string displayName = (entry?.GetValue("DisplayName") as string)?.Replace(" ", string.Empty);
                                // An entry with the right name but an unparsable version is
                                // skipped, and the search goes on.
                                if (string.Equals(displayName, product, StringComparison.OrdinalIgnoreCase) &&
                                    Version.TryParse(entry.GetValue("DisplayVersion") as string, out Version version))
                                    return version;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A registry failure such as denied access ends the whole search, and the product
                // is then treated as not installed.
                app?.LogWarning("Failed to read the installed version!", ex);
            }
            return null;
        }

        public LatestAppInstaller DownloadUpdateJson(IUpdaterIntegration app, string appDataDirPath)
        {
            // InstalledVersion is null when the product isn't installed, and that null goes into
            // the client info.
            Dictionary<string, string> clientInfo = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(InstalledVersion, appDataDirPath);
            // With an override, the metadata url is built from the override folder's update.json
            // plus client info and passed as urlOverride; the product's own url from
            // getMetadataUrl is still computed and passed as well.
            string urlOverride = UpdateServerUrlOverride == null ? null : LatestAppInstaller.MetadataFileUrl.GetFromBaseUrl(BaseUrl + "update.json", clientInfo);
            return LatestAppInstaller.DownloadLatestInfo(getMetadataUrl(clientInfo), clientInfo, app, appDataDirPath, urlOverride);
        }
    }
}
