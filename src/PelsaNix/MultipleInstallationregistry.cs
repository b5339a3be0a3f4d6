using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PelsaNix
{
    /// <summary>
    /// Bookkeeping for components installed side by side in several versions: their component
    /// key has MultipleInstall = "1" and lists each version in InstalledVersions (JSON).
    /// </summary>
    public static class MultipleInstallationregistry
    {
        /// <summary>
        /// The installed versions of a component with their install folders.
        /// </summary>
        public static List<Tuple<string, string>> GetInstalledComponent(string componentName)
        {
            RegistryHelper.GetInstalledComponentInfo(out List<PackageInfo> components, false);
            return components
                .Where(c => string.Equals(c.componentName, componentName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(c => c.isMultipleInstall
                    ? c.Installations.Select(i => Tuple.Create(i.version, i.InstallLocation))
                    : new[] { Tuple.Create(c.Version, c.installLocation) })
                .ToList();
        }

        /// <summary>
        /// The package file of the requested version, or of the newest one when none is asked for.
        /// </summary>
        public static string GetInstalledPackagePath(List<Installation> installations, string requestedVersion)
        {
            if (installations == null || installations.Count == 0)
            {
                return null;
            }
            Installation installation = string.IsNullOrEmpty(requestedVersion)
                ? installations.OrderByDescending(i => new SemVersion(i.version).FullVersion()).First()
                : installations.FirstOrDefault(i => SemVersion.TryParse(i.version, out SemVersion v) && SemVersion.TryParse(requestedVersion, out SemVersion r) && v.FullEquals(r));
            return installation?.packageFile;
        }

        /// <summary>
        /// The install folder of one installed version.
        /// </summary>
        public static string GetInstallationRoot(string componentGuid, string version)
        {
            return ReadInstallations(Constants.BRIVETORRegistryComponents + "\\" + componentGuid)
                .FirstOrDefault(i => i.version == version)?.InstallLocation;
        }

        /// <summary>
        /// Removes one version; with none left, removes the component's records as a single
        /// install's uninstall does.
        /// </summary>
        public static void DeleteComponentEntry(string componentId, string version, bool isSharedComponent,
            string displayName, string productName, string componentName, string company)
        {
            string key = Constants.BRIVETORRegistryComponents + "\\" + componentId;
            List<Installation> installations = ReadInstallations(key).Where(i => i.version != version).ToList();
            if (installations.Count > 0)
            {
                RegistryHelper.HKLMwriteValue(key, "InstalledVersions", JsonConvert.SerializeObject(installations));
                return;
            }
            RegistryHelper.HKLMdeleteSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", displayName);
            RegistryHelper.HKLMdeleteSubKey(Constants.BRIVETORRegistryComponents, componentId);
            RegistryHelper.HKLMdeleteSubKey(Constants.BRIVETORRegistryPackages, componentId);
            if (!isSharedComponent && !string.IsNullOrEmpty(productName) && !string.IsNullOrEmpty(componentName))
            {
                RegistryHelper.HKLMdeleteSubKey(Constants.BRIVETORRegistryProducts + "\\" + productName, componentName);
                RegistryHelper.HKLMdeleteSubKey(Constants.BRIVETORRegistryProducts, productName);
            }
            RegistryHelper.HKLMdeleteSubKey(Constants.OBVIRORegistryRoot + "\\" + company, displayName);
        }

        internal static List<Installation> ReadInstallations(string componentKey)
        {
            string json = RegistryHelper.HKLMreadValue(componentKey, "InstalledVersions");
            return string.IsNullOrEmpty(json) ? new List<Installation>() : JsonConvert.DeserializeObject<List<Installation>>(json);
        }
    }
}
