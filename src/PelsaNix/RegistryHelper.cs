using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace PelsaNix
{
    /// <summary>
    /// Reads and writes the registry, and lists what BRIVETOR has installed from its component
    /// and package keys. The HKLM and HKCU shortcuts use the 64-bit view.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// The 64-bit view reaches the native keys on 64-bit Windows even from a 32-bit process, so
        /// it never lands in the WOW6432Node copy.
        /// </summary>
        public static string HKLMreadValue(string key, string valueName)
        {
            return readValue(RegistryHive.LocalMachine, key, valueName, RegistryView.Registry64);
        }

        public static bool HKLMwriteValue(string key, string valueName, object value)
        {
            return writeValue(RegistryHive.LocalMachine, key, valueName, value, RegistryView.Registry64);
        }

        public static bool HKLMdeleteValue(string key, string valueName)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey subKey = baseKey.OpenSubKey(key, true))
                {
                    // With false, a missing value raises no exception, so this returns true
                    // whenever the key exists and false only when the key is missing.
                    subKey?.DeleteValue(valueName, false);
                    return subKey != null;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to delete registry value {0}\\{1}", key, valueName);
                return false;
            }
        }

        public static bool HKLMkeyExists(string key)
        {
            return keyExists(RegistryHive.LocalMachine, key, RegistryView.Registry64);
        }

        public static bool HKLMdeleteSubKey(string key, string subKey, bool recursive = true)
        {
            return deleteSubKey(RegistryHive.LocalMachine, key, subKey, recursive, RegistryView.Registry64);
        }

        public static bool HKCUdeleteSubKey(string key, string subKey)
        {
            return deleteSubKey(RegistryHive.CurrentUser, key, subKey, true, RegistryView.Registry64);
        }

        /// <summary>
        /// The value as text, or null when the key or the value is not there.
        /// </summary>
        public static string readValue(RegistryHive hive, string key, string valueName, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey subKey = baseKey.OpenSubKey(key))
                {
                    // GetValue gives null for a missing value; numbers come back as decimal text,
                    // so a DWORD of 1 reads as "1".
                    return subKey?.GetValue(valueName)?.ToString();
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to read registry value {0}\\{1}", key, valueName);
                return null;
            }
        }

        /// <summary>
        /// Writes the value, creating the key when it is not there.
        /// </summary>
        public static bool writeValue(RegistryHive hive, string key, string valueName, object value, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey subKey = baseKey.CreateSubKey(key))
                {
                    // The registry type follows the object's type: an int is stored as a DWORD and
                    // a string as a string.
                    subKey.SetValue(valueName, value);
                    return true;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to write registry value {0}\\{1}", key, valueName);
                return false;
            }
        }

        public static bool keyExists(RegistryHive hive, string key, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey subKey = baseKey.OpenSubKey(key))
                {
                    // OpenSubKey gives null for a missing key; a denied open throws and is logged,
                    // and the result is also false.
                    return subKey != null;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to open registry key {0}", key);
                return false;
            }
        }

        /// <summary>
        /// Deletes subKey under key; true when it is gone afterwards.
        /// </summary>
        public static bool deleteSubKey(RegistryHive hive, string key, string subKey, bool recursive, RegistryView view = RegistryView.Registry64)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey parent = string.IsNullOrEmpty(key) ? baseKey : baseKey.OpenSubKey(key, true))
                {
                    // Without the parent the subkey cannot exist, so it counts as gone.
                    if (parent == null)
                    {
                        return true;
                    }
                    if (recursive)
                    {
                        // With false, a missing subkey raises no exception and still returns true.
                        parent.DeleteSubKeyTree(subKey, false);
                    }
                    else
                    {
                        // A subkey that has children throws here, and the result is false.
                        parent.DeleteSubKey(subKey, false);
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to delete registry key {0}\\{1}", key, subKey);
                return false;
            }
        }

        /// <summary>
        /// Names of the subkeys of key; empty when the key is not there.
        /// </summary>
        public static string[] readKeys(RegistryHive hive, string key, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey subKey = baseKey.OpenSubKey(key))
                {
                    // An empty array rather than null, so callers can loop without a check.
                    return subKey?.GetSubKeyNames() ?? new string[0];
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to list registry key {0}", key);
                return new string[0];
            }
        }

        /// <summary>
        /// The hive named by its short or long name, such as HKLM or HKEY_LOCAL_MACHINE.
        /// </summary>
        public static RegistryHive FindRegistryHive(string hiveName)
        {
            // Case and surrounding spaces are ignored, so " hklm " gives LocalMachine; null is
            // treated as empty and throws.
            switch ((hiveName ?? "").Trim().ToUpperInvariant())
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    return RegistryHive.LocalMachine;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    return RegistryHive.CurrentUser;
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    return RegistryHive.ClassesRoot;
                case "HKU":
                case "HKEY_USERS":
                    return RegistryHive.Users;
                case "HKCC":
                case "HKEY_CURRENT_CONFIG":
                    return RegistryHive.CurrentConfig;
                default:
                    throw new ArgumentException("Unknown registry hive: " + hiveName);
            }
        }

        public static void GetInstalledPackageInfo(out List<PackageInfo> packages, bool excludeBRIVETOR)
        {
            packages = ReadInstalled(Constants.BRIVETORRegistryPackages, excludeBRIVETOR);
        }

        public static void GetInstalledComponentInfo(out List<PackageInfo> packages, bool excludeBRIVETOR)
        {
            packages = ReadInstalled(Constants.BRIVETORRegistryComponents, excludeBRIVETOR);
        }

        /// <summary>
        /// Removes a component's records when its package file is gone and it cannot be
        /// uninstalled from it.
        /// </summary>
        public static void ForceClearComponent(string componentId)
        {
            // Both deletes run even when only one record exists, because a missing parent or
            // subkey still counts as deleted.
            HKLMdeleteSubKey(Constants.BRIVETORRegistryComponents, componentId);
            HKLMdeleteSubKey(Constants.BRIVETORRegistryPackages, componentId);
        }

        /// <summary>
        /// One record a subkey (named by the component's id) of the given key.
        /// </summary>
        private static List<PackageInfo> ReadInstalled(string root, bool excludeBRIVETOR)
        {
            var packages = new List<PackageInfo>();
            foreach (string id in readKeys(RegistryHive.LocalMachine, root, RegistryView.Registry64))
            {
                // The tool's own record is left out; the id is compared without regard to case.
                if (excludeBRIVETOR && string.Equals(id, Constants.BRIVETORToolComponentID, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string key = root + "\\" + id;
                // Without a ComponentID value the subkey name is parsed instead; text that is not
                // a GUID leaves Guid.Empty.
                Guid.TryParse(HKLMreadValue(key, "ComponentID") ?? id, out Guid componentId);
                // A missing value is null, which fails to parse and leaves Guid.Empty.
                Guid.TryParse(HKLMreadValue(key, "GUID"), out Guid guid);
                Guid.TryParse(HKLMreadValue(key, "ProductID"), out Guid productId);
                Guid.TryParse(HKLMreadValue(key, "FeatureID"), out Guid featureId);
                packages.Add(new PackageInfo
                {
                    displayName = HKLMreadValue(key, "DisplayName"),
                    productName = HKLMreadValue(key, "ProductName"),
                    componentName = HKLMreadValue(key, "ComponentName"),
                    installLocation = HKLMreadValue(key, "InstallLocation"),
                    installLocationRoot = HKLMreadValue(key, "InstallLocationRoot"),
                    PackageFile = HKLMreadValue(key, "packageFile"),
                    Description = HKLMreadValue(key, "Description"),
                    Version = HKLMreadValue(key, "Version"),
                    DateInstalledOn = HKLMreadValue(key, "DateInstalledOn"),
                    publisher = HKLMreadValue(key, "Publisher"),
                    GUID = guid,
                    ComponentGUID = componentId,
                    productID = productId,
                    FeatureGUID = featureId,
                    isMultipleInstall = HKLMreadValue(key, "MultipleInstall") == "1",
                    Installations = MultipleInstallationregistry.ReadInstallations(key)
                });
            }
            // Keys with neither a component name nor a display name are dropped after reading.
            return packages.Where(p => p.componentName != null || p.displayName != null).ToList();
        }
    }
}
