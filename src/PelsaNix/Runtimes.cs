/*
 * Detects which runtimes and frameworks are present on the machine, mostly by reading registry
 * keys under HKLM and HKCR, and for Perl and Python by running a shell command and parsing what it
 * prints. Each Installed* method walks every value of a version enum and calls the matching
 * is*Installed check. For each check that returns true, it collects the Version reported through
 * the out parameter. Those checks map the enum value to a version prefix or base number and pass
 * it to a private reader that opens the key. A second group of members stores and reads back an
 * Android NDK download URL under a fixed HKLM key, and GetArgumentsForRuntimes maps a display name
 * to installer switches.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using static PelsaNix.Constants;

namespace PelsaNix
{
    /// <summary>
    /// Every member is static and reads or writes the registry or a child process directly, so each
    /// result reflects the machine at the moment of the call and nothing is cached between calls.
    /// </summary>
    public static class Runtimes
    {
        /// <summary>
        /// Entries come back in VCVersion enum order, one per value whose check succeeds; when
        /// nothing matches, the list is empty rather than null.
        /// </summary>
        public static List<Version> InstalledVCRuntimes(VCRuntime runtime)
        {
            List<Version> vcRuntimes = new List<Version>();

            // Enum.GetValues yields the values in ascending numeric order, which fixes the order
            // of the returned list.
            foreach (VCVersion ver in Enum.GetValues(typeof(VCVersion)))
            {
                Version version;
                if (isVCRuntimeInstalled(ver, runtime, out version))
                {
                    vcRuntimes.Add(version);
                }
            }

            return vcRuntimes;
        }

        /// <summary>
        /// Returns one Version per NetVersion whose check succeeds, in enum order; the list is
        /// empty, not null, when none is found.
        /// </summary>
        public static List<Version> InstalledNetFrameworks()
        {
            List<Version> netFrameworks = new List<Version>();

            foreach (NetVersion ver in Enum.GetValues(typeof(NetVersion)))
            {
                Version version;
                if (isNetFrameworkInstalled(ver, out version))
                {
                    netFrameworks.Add(version);
                }
            }

            return netFrameworks;
        }

        /// <summary>
        /// Maps each NetVersion to the NDP subkey prefix that isNetVersionInstalled scans for,
        /// except Net45, which is derived from the v4\Full Release value instead. An unlisted value
        /// returns false with version left at 0.0.
        /// </summary>
        public static bool isNetFrameworkInstalled(NetVersion framework, out Version version)
        {
            version = new Version();
            switch (framework)
            {
                case NetVersion.Net20:
                    return isNetVersionInstalled("v2.0", out version);
                case NetVersion.Net30:
                    return isNetVersionInstalled("v3.0", out version);
                case NetVersion.Net35:
                    return isNetVersionInstalled("v3.5", out version);
                case NetVersion.Net40:
                    // StartsWith("v4") matches any NDP subkey whose name begins with v4, and the
                    // first such name in enumeration order is the one examined.
                    return isNetVersionInstalled("v4", out version);
                case NetVersion.Net45:
                    return isNet45Installed(out version);
            }
            return false;
        }

        /// <summary>
        /// Same enumeration pattern as the other Installed* methods, with the architecture passed
        /// through unchanged to every per-version check.
        /// </summary>
        public static List<Version> InstalledDotNetCores(DotNetCoreTypes dotNetCoreType)
        {
            List<Version> netCores = new List<Version>();

            foreach (DotNetCoreVersion ver in Enum.GetValues(typeof(DotNetCoreVersion)))
            {
                Version version;
                if (IsDotNetCoreInstalled(dotNetCoreType, ver, out version))
                {
                    netCores.Add(version);
                }
            }

            return netCores;
        }
        /// <summary>
        /// Turns the enum into a major.minor prefix such as "6.0" for IsDotNetCoreVersionInstalled;
        /// any other value returns false.
        /// </summary>
        public static bool IsDotNetCoreInstalled(DotNetCoreTypes dotNetCoreType, DotNetCoreVersion framework, out Version version)
        {
            version = new Version();
            switch (framework)
            {
                case DotNetCoreVersion.Net4:
                    return IsDotNetCoreVersionInstalled(dotNetCoreType, "4.0", out version);

                case DotNetCoreVersion.Net5:
                    return IsDotNetCoreVersionInstalled(dotNetCoreType, "5.0", out version);

                case DotNetCoreVersion.Net6:
                    return IsDotNetCoreVersionInstalled(dotNetCoreType, "6.0", out version);

                case DotNetCoreVersion.Net7:
                    return IsDotNetCoreVersionInstalled(dotNetCoreType, "7.0", out version);

                case DotNetCoreVersion.Net8:
                    return IsDotNetCoreVersionInstalled(dotNetCoreType, "8.0", out version);

                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Looks in the 32-bit view of HKLM for an SDK entry and parses the first value name that
        /// starts with ver. Example: with ver "6.0" and a value named "6.0.400", Version.TryParse
        /// gives 6.0.400 and true. If the key is absent, OpenSubKey returns null and the following
        /// call throws; the catch logs this and returns false.
        /// </summary>
        public static bool IsDotNetCoreVersionInstalled(DotNetCoreTypes dotNetCoreType, string ver, out Version version)
        {
            version = new Version();

            string InstalledVersionpath;
            switch (dotNetCoreType)
            {
                case DotNetCoreTypes.x86:
                    // The two paths differ only in the x86/x64 segment, and both sit under
                    // WOW6432Node and are opened through the 32-bit view.
                    InstalledVersionpath = @"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x86\sdk";
                    break;

                case DotNetCoreTypes.x64:
                    InstalledVersionpath = @"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x64\sdk";
                    break;

                default:
                    QLogger.LogError("Dot Net Core Arch Type is not Valid.");
                    return true;
                    
            }

            try
            {

                using (RegistryKey hklmRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey InstalledVersions = hklmRegistryKey.OpenSubKey(InstalledVersionpath))
                    {

                        // The versions are stored as value names on this key, not as subkeys,
                        // which is why GetValueNames is used.
                        string[] subkeys = InstalledVersions.GetValueNames();
                        foreach (var item in subkeys)
                        {

                            // Only the first name with the prefix is tried. If that name fails to
                            // parse, false is returned without looking at later names.
                            if (item.StartsWith(ver))
                            {
                                return Version.TryParse(item, out version);
                            }

                        }

                    }
                }
            }
            catch
            {
                QLogger.LogDebug("Error Parsing Version for Dot Net Core. Assuming not installed.");
                return false;
            }

            return false;
        }

        /// <summary>
        /// Collects one .NET runtime version per DotNetRuntimeVersion value, for the given
        /// architecture, in enum order.
        /// </summary>
        public static List<Version> InstalledDotNetRuntime(DotNetRuntimeTypes dotNetRuntimeType)
        {
            List<Version> netRuntime = new List<Version>();

            foreach (DotNetRuntimeVersion ver in Enum.GetValues(typeof(DotNetRuntimeVersion)))
            {
                Version version;
                if (IsDotNetRuntimeInstalled(dotNetRuntimeType, ver, out version))
                {
                    netRuntime.Add(version);
                }
            }

            return netRuntime;
        }
        /// <summary>
        /// Same prefix mapping as IsDotNetCoreInstalled ("4.0" through "8.0"), forwarded to the
        /// runtime lookup.
        /// </summary>
        public static bool IsDotNetRuntimeInstalled(DotNetRuntimeTypes dotNetRuntimeType, DotNetRuntimeVersion framework, out Version version)
        {
            version = new Version();
            switch (framework)
            {
                case DotNetRuntimeVersion.Net4:
                    return IsDotNetRuntimeVersionInstalled(dotNetRuntimeType, "4.0", out version);

                case DotNetRuntimeVersion.Net5:
                    return IsDotNetRuntimeVersionInstalled(dotNetRuntimeType, "5.0", out version);

                case DotNetRuntimeVersion.Net6:
                    return IsDotNetRuntimeVersionInstalled(dotNetRuntimeType, "6.0", out version);

                case DotNetRuntimeVersion.Net7:
                    return IsDotNetRuntimeVersionInstalled(dotNetRuntimeType, "7.0", out version);

                case DotNetRuntimeVersion.Net8:
                    return IsDotNetRuntimeVersionInstalled(dotNetRuntimeType, "8.0", out version);

                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Same lookup as IsDotNetCoreVersionInstalled, but over the sharedfx\Microsoft.NETCore.App
        /// key, whose value names are installed runtime versions.
        /// </summary>
        public static bool IsDotNetRuntimeVersionInstalled(DotNetRuntimeTypes dotNetRuntimeType, string ver, out Version version)
        {
            version = new Version();

            string InstalledVersionpath;
            switch (dotNetRuntimeType)
            {
                case DotNetRuntimeTypes.x86:
                    InstalledVersionpath = @"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.NETCore.App";
                    break;

                case DotNetRuntimeTypes.x64:
                    InstalledVersionpath = @"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.NETCore.App";
                    break;

                default:
                    QLogger.LogError("Dot Net Runtime Arch Type is not Valid.");
                    return true;

            }

            try
            {

                using (RegistryKey hklmRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey InstalledVersions = hklmRegistryKey.OpenSubKey(InstalledVersionpath))
                    {

                        // As with the SDK key, the versions are value names here, so a missing key
                        // leads to the catch below and a false result.
                        string[] subkeys = InstalledVersions.GetValueNames();
                        foreach (var item in subkeys)
                        {

                            if (item.StartsWith(ver))
                            {
                                return Version.TryParse(item, out version);
                            }

                        }

                    }
                }
            }
            catch
            {

                QLogger.LogDebug("Error Parsing Version for Dot Net Runtime. Assuming not installed.");
                return false;
            }

            return false;
        }

        /// <summary>
        /// Converts the VCVersion to the Visual Studio major number used in the registry (10, 11,
        /// 12 or 14) and asks getInstalledVCRuntimeVersion for the version installed for the given
        /// architecture.
        /// </summary>
        public static bool isVCRuntimeInstalled(VCVersion VCver, VCRuntime runtime, out Version version)
        {
            version = new Version();
            int baseVersion = 0;
            switch (VCver)
            {
                case VCVersion.VC2010:
                    baseVersion = 10;
                    break;
                case VCVersion.VC2012:
                    baseVersion = 11;
                    break;
                case VCVersion.VC2013:
                    baseVersion = 12;
                    break;
                case VCVersion.VC2014:
                    baseVersion = 12;
                    break;
                case VCVersion.VC2015_2022:
                    baseVersion = 14;
                    break;
                default:
                    return false;
            }

            bool result = getInstalledVCRuntimeVersion(baseVersion, out version, runtime);
            // Example: a 2015-2022 entry reporting 14.0.x is treated as not installed, while one
            // reporting 14.38.x passes.
            if (result  && VCver == VCVersion.VC2015_2022 && version.Minor == 0)
            {
                // Visual C++ 2015-2022 Redistributable workaround.
                // Intentionally fail the check if minor is 0.
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Reads one of two registry layouts. For bases below 14 it reads Installed and Version
        /// from a per-version key under WOW6432Node: VCRedist for 10, Runtimes for 11 and 12. For
        /// 14 it scans Installer\Dependencies under HKCR in the 64-bit view. Any exception is
        /// logged and gives false.
        /// </summary>
        private static bool getInstalledVCRuntimeVersion(int baseVersion, out Version version, VCRuntime runtime)
        {
            version = new Version();
            try
            {
                // The lower-cased enum name, for example x64, forms the last segment of the older
                // paths and the suffix matched in the dependency names.
                string arch = runtime.ToString().ToLower();
                if (baseVersion < 14)
                {
                    string path = baseVersion == 10 ? $@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\{baseVersion}.0\VC\VCRedist\{arch}" : $@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\{baseVersion}.0\VC\Runtimes\{arch}";
                    string installed = RegistryHelper.HKLMreadValue(path, "Installed");
                    string ver = RegistryHelper.HKLMreadValue(path, "Version");
                    int iInstalled = 0;
                    // A missing or non-numeric Installed value, or 0, means not installed, and the
                    // Version value is then ignored.
                    if (!int.TryParse(installed, out iInstalled) || iInstalled == 0)
                    {
                        return false;
                    }
                    // A stored version such as "v11.0.1" carries a leading v that Version.TryParse
                    // rejects, so every v is stripped first. A missing Version value gives null,
                    // and TryParse returns false.
                    return Version.TryParse(ver?.Replace("v", ""), out version);
                }
                else
                {
                    //Fetch the version instead of checking whether the key exists
                    string path = "Installer\\Dependencies";

                    // Subkey names are compared case-insensitively with "VC,redist." plus arch.
                    // The first matching key with a parsable Version value wins, and matching keys
                    // whose Version does not parse are skipped.
                    string[] subkeys = RegistryHelper.readKeys(RegistryHive.ClassesRoot, path, RegistryView.Registry64);
                    foreach (var item in subkeys)
                    {
                        if (item.StartsWith("VC,redist." + arch, StringComparison.OrdinalIgnoreCase))
                        {
                            string ret = RegistryHelper.readValue(RegistryHive.ClassesRoot, path + "\\" + item, "Version", RegistryView.Registry64);
                            if (Version.TryParse(ret, out version))
                            {
                                return true;
                            }
                        }
                    }
                    //If we are here, version not found
                    QLogger.LogWarning("Unable to find atleast one installed VC Runtime");
                    return false;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, $"Exception in identifying VCRuntime base version - {baseVersion}");
            }
            return false;
        }

        /// <summary>
        /// True if any product under Products or Dependencies has a name that starts with
        /// appName, ignoring case. Registry errors give false.
        /// </summary>
        public static bool isProductInstalled(string appName)
        {
            // Products is searched first; Dependencies is read only when Products has no match,
            // because || short-circuits.
            return isProductInstalled(appName, @"SOFTWARE\Classes\Installer\Products") ||
                isProductInstalled(appName, @"SOFTWARE\Classes\Installer\Dependencies");
        }

        /// <summary>
        /// Opens regKey under HKLM through the process's default registry view and tests each
        /// subkey's name against appname as a case-insensitive prefix.
        /// </summary>
        private static bool isProductInstalled(string appname, string regKey)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regKey))
                {
                    foreach (String keyName in key.GetSubKeyNames())
                    {
                        // If DisplayName exists but is not a string, ?? still selects it and the
                        // as cast yields null, so ProductName is not consulted for that subkey.
                        using (RegistryKey subkey = key.OpenSubKey(keyName))
                        {
                            // Installer\Products keeps the name as ProductName.
                            string installedAppName = (subkey.GetValue("DisplayName") ?? subkey.GetValue("ProductName")) as string;
                            // Subkeys without a string name are skipped.
                            if (installedAppName != null && installedAppName.StartsWith(appname, StringComparison.InvariantCultureIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Scans NDP subkeys in the 32-bit view for the first name starting with ver, preferring
        /// its Full child and falling back to the key itself. The version comes from the Version
        /// value, except for v4 when Version reports 4.x with a minor above 0. In that case the
        /// digits after \v in InstallPath are used instead; for example, Version 4.8.1 with
        /// InstallPath ending in \v4.0.1\ yields 4.0.1.
        /// </summary>
        private static bool isNetVersionInstalled(string ver, out Version version)
        {
            version = new Version();
            try
            {
                using (RegistryKey hklmRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey InstalledVersions = hklmRegistryKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                    {
                        foreach (String keyName in InstalledVersions.GetSubKeyNames())
                        {
                            if (keyName.StartsWith(ver))
                            {
                                RegistryKey Vx = InstalledVersions.OpenSubKey(keyName + @"\Full");
                                if (Vx == null)
                                {
                                    Vx = InstalledVersions.OpenSubKey(keyName);
                                }
                                int install = (int)Vx.GetValue("Install", 0);
                                string installLoc = Vx.GetValue("InstallPath", "").ToString();
                                // A key whose Install value is missing or not 1 is passed over,
                                // and the scan moves on to the next subkey name.
                                if (install == 1)
                                {
                                    string ret = (string)Vx.GetValue("Version", null);
                                    if (Version.TryParse(ret, out version) && keyName == "v4" && version.Major == 4 && version.Minor > 0)
                                    {
                                        //http://aka.ms/netframework-release-guide
                                        Match m = Regex.Match(installLoc, @"\\v([\d\.]+)");
                                        if (m.Success)
                                            ret = m.Groups[1].Value;
                                    }
                                    // ret is null when the Version value is absent, and false is
                                    // then returned even though Install was 1.
                                    return ret != null && Version.TryParse(ret, out version);
                                }
                            }
                        }
                    }
                }

            }
            catch { }
            return false;
        }

        /// <summary>
        /// Maps the v4\Full Release DWORD to a 4.5-or-later version through descending thresholds,
        /// where the first threshold the value reaches wins. Example: Release 461814 is below
        /// 528040 but at least 461808, so the result is 4.7.2. A missing key or a Release of 0
        /// gives false, and any other value below the lowest threshold gives 4.5. There is no try
        /// block, so a registry exception reaches the caller.
        /// </summary>
        private static bool isNet45Installed(out Version version)
        {
            version = new Version();
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                if (ndpKey != null)
                {
                    int releaseKey = (int)ndpKey.GetValue("Release", 0);
                    if (releaseKey == 0)
                    {
                        return false;
                    }
                    else if (releaseKey >= 533320)
                    {
                        version = new Version(4, 8, 1, 0);
                    }
                    else if (releaseKey >= 528040)
                    {
                        version = new Version(4, 8, 0, 0);
                    }
                    else if (releaseKey >= 461808)
                    {
                        version = new Version(4, 7, 2, 0);
                    }
                    else if (releaseKey >= 461308)
                    {
                        version = new Version(4, 7, 1, 0);
                    }
                    else if (releaseKey >= 460798)
                    {
                        version = new Version(4, 7, 0, 0);
                    }
                    else if (releaseKey >= 394802)
                    {
                        version = new Version(4, 6, 2, 0);
                    }
                    else if (releaseKey >= 394254)
                    {
                        version = new Version(4, 6, 1, 0);
                    }
                    else if (releaseKey >= 393295)
                    {
                        version = new Version(4, 6, 0, 0);
                    }
                    else if (releaseKey >= 379893)
                    {
                        version = new Version(4, 5, 2, 0);
                    }
                    else if (releaseKey >= 378675)
                    {
                        version = new Version(4, 5, 1, 0);
                    }
                    else
                    {
                        version = new Version(4, 5, 0, 0);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs perl through cmd to print its version, for example "v5.32.1", and builds a Version
        /// from everything after the leading v. At most one entry is returned, and a failed start
        /// or a non-zero exit code gives an empty list.
        /// </summary>
        public static List<Version> InstalledPerlRuntimes()
        {
            List<Version> pythonversions = new List<Version>();

            string result;
            int exitCode;
            bool success = Shell.executeShellCommand("cmd", "/C perl -e \"print $^V\"", out result, out exitCode);
            if (success && exitCode == 0)
            {
                if (Regex.IsMatch(result, @"v\d{0,4}\.\d{0,4}\.\d{0,4}"))
                {
                    Version version = new Version(result.Substring(1)); //remove v and assing to version
                    pythonversions.Add(version);
                }

            }


            return pythonversions;
        }

        /// <summary>
        /// Collects one entry per JavaVersion value whose JRE check succeeds, in enum order.
        /// </summary>
        public static List<Version> InstalledJRERuntimes()
        {
            List<Version> javaRuntimes = new List<Version>();

            foreach (JavaVersion ver in Enum.GetValues(typeof(JavaVersion)))
            {
                Version version;
                if (isJREInstalled(ver, out version))
                {
                    javaRuntimes.Add(version);
                }
            }

            return javaRuntimes;
        }

        /// <summary>
        /// Maps Java6 to Java8 to the 1.x prefix used in the JavaSoft subkey names, for example
        /// 1.8, and defers to getInstalledJREVersion; other values return false.
        /// </summary>
        public static bool isJREInstalled(JavaVersion javaVer, out Version version)
        {
            version = new Version();
            double dJavaVer = 0;
            switch (javaVer)
            {
                case JavaVersion.Java6:
                    dJavaVer = 1.6;
                    break;
                case JavaVersion.Java7:
                    dJavaVer = 1.7;
                    break;
                case JavaVersion.Java8:
                    dJavaVer = 1.8;
                    break;
                default:
                    return false;
            }

            return getInstalledJREVersion(dJavaVer, out version);
        }

        /// <summary>
        /// Asks both python and the py launcher (-3) for their version; both commands always run.
        /// Each one that succeeds, exits with 0 and prints "Python X.Y.Z" contributes the token
        /// after the first space, so "Python 3.11.4" gives 3.11.4. The list therefore holds zero,
        /// one or two entries, and the two can be equal.
        /// </summary>
        public static List<Version> InstalledPythonRuntimes()
        {
            List<Version> pythonversions = new List<Version>();

            string result = null;
            string result_py = null;
            int exitCode;
            int exitCode_py;
            bool success = Shell.executeShellCommand("cmd", "/c python --version", out result, out exitCode);
            bool success_py = Shell.executeShellCommand("cmd", "/c py -3 --version", out result_py, out exitCode_py);
            if (success && exitCode == 0)
            {
                if (Regex.IsMatch(result, @"Python\s\d{0,4}\.\d{0,4}\.\d{0,4}"))
                {
                    Version version = new Version(result = result.Split(' ')[1]); //remove Python and assing to version
                    pythonversions.Add(version);
                }



            }

            if (success_py && exitCode_py == 0)
            {
                if (Regex.IsMatch(result_py, @"Python\s\d{0,4}\.\d{0,4}\.\d{0,4}"))
                {
                    Version version = new Version(result_py = result_py.Split(' ')[1]); //remove Python and assing to version
                    pythonversions.Add(version);
                }



            }


            return pythonversions;
        }

        /// <summary>
        /// Opens the JavaSoft JRE key in the 64-bit view and returns true as soon as a subkey name
        /// starts with ver. A missing key gives false, and an exception is logged and gives false.
        /// </summary>
        private static bool getInstalledJREVersion(double ver, out Version version)
        {
            version = new Version();
            try
            {
                using (RegistryKey hklmRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    RegistryKey key = hklmRegistryKey.OpenSubKey(@"SOFTWARE\JavaSoft\Java Runtime Environment");
                    if (key == null)
                        return false;
                    foreach (String keyName in key.GetSubKeyNames())
                    {
                        // The invariant culture makes 1.8 format as "1.8" rather than "1,8" on
                        // machines with a comma decimal separator, so the prefix still matches.
                        if (keyName.StartsWith(ver.ToString(CultureInfo.InvariantCulture)))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e);
            }
            return false;
        }

        /// <summary>
        /// Returns at most one entry, taken from the single GtkSharp version reader.
        /// </summary>
        public static List<Version> InstalledGTK()
        {
            List<Version> gtkVersions = new List<Version>();
            Version version;

            if (getInstalledGTKVersion(out version))
            {
                gtkVersions.Add(version);
            }

            return gtkVersions;
        }

        /// <summary>
        /// Looks for the GtkSharp Version key under WOW6432Node first and then at the plain path,
        /// both through the 64-bit view, and parses the key's default value.
        /// </summary>
        private static bool getInstalledGTKVersion(out Version version)
        {
            version = new Version();
            try
            {
                using (RegistryKey hklmRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    RegistryKey key = hklmRegistryKey.OpenSubKey(@"SOFTWARE\WOW6432Node\Xamarin\GtkSharp\Version");
                    if (key == null)
                        key = hklmRegistryKey.OpenSubKey(@"SOFTWARE\Xamarin\GtkSharp\Version");
                    if (key == null)
                        return false;
                    // A missing default value makes ToString throw, and text that is not a version
                    // makes Version.Parse throw. Both are logged in the catch and give false.
                    string ret = key.GetValue("").ToString();
                    version = Version.Parse(ret);
                    return true;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e);
            }
            return false;
        }

        /// <summary>
        /// On the first call the NDK key does not exist, so newRegistryKey writes downloadPath and
        /// the method returns an empty string. On later calls the key exists, the stored
        /// downloadURL is read back and returned, and the downloadPath argument is ignored. If
        /// creating the key throws, the read is still attempted.
        /// </summary>
        public static string getInstalledAndroidNDKUrl(string downloadPath)
        {
            string url = "";
            string urlstr;

            if (!newRegistryKey(out urlstr, downloadPath))
            {
                if (readRegistryKey(out urlstr, downloadPath))
                    url = urlstr;
            }

            return url;
        }

        /// <summary>
        /// true means this call created the values; false covers both an existing key and a write
        /// that threw.
        /// </summary>
        private static bool newRegistryKey(out string urlstr, string downloadPath)
        {
            urlstr = "";
            try
            {
                if (!RegistryHelper.HKLMkeyExists(Constants.BRIVETORAndroidNDK))
                {
                    writeRegKeyFramework(downloadPath);
                    return true;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e);
            }

            return false;
        }

        /// <summary>
        /// Returns true whenever HKLMreadValue does not throw; an exception is logged and gives
        /// false, with urlstr left empty.
        /// </summary>
        private static bool readRegistryKey(out string urlstr, string downloadPath)
        {
            urlstr = "";
            try
            {
                urlstr = RegistryHelper.HKLMreadValue(Constants.BRIVETORAndroidNDK, "downloadURL");
                return true;
            }
            catch (Exception e)
            {
                QLogger.LogException(e);
            }
            return false;
        }

        /// <summary>
        /// Deletes, one call per value name, the same three values that writeRegKeyFramework
        /// writes.
        /// </summary>
        public static void DeleteAndroidNDKRegKey()
        {
            RegistryHelper.HKLMdeleteValue(Constants.BRIVETORAndroidNDK, "InstallationDate");
            RegistryHelper.HKLMdeleteValue(Constants.BRIVETORAndroidNDK, "downloadURL");
            RegistryHelper.HKLMdeleteValue(Constants.BRIVETORAndroidNDK, "Install Location");
        }

        /// <summary>
        /// Stores the local time in sortable yyyy-MM-dd HH:mm:ss form, the given download path and
        /// the fixed Constants.AndroidNDKPath. It returns true whenever no write throws; a throw
        /// reaches the caller.
        /// </summary>
        public static bool writeRegKeyFramework(string downloadPath)
        {

            RegistryHelper.HKLMwriteValue(Constants.BRIVETORAndroidNDK, "InstallationDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            RegistryHelper.HKLMwriteValue(Constants.BRIVETORAndroidNDK, "downloadURL", downloadPath);
            String driveName = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
            RegistryHelper.HKLMwriteValue(Constants.BRIVETORAndroidNDK, "Install Location", Constants.AndroidNDKPath);
            return true;
        }
        /// <summary>
        /// Maps a display name to silent-install switches. The VC, Perl, .NET Core and .NET Runtime
        /// entries get "/q /norestart" and JRE gets "/s". Every other listed name, and any unknown
        /// name, gets an empty string. Matching is exact and case-sensitive.
        /// </summary>
        public static string GetArgumentsForRuntimes(string frameworkName)
        {
            switch (frameworkName)
            {
                case "VC Runtime x64":
                    return "/q /norestart";
                case "VC Runtime x86":
                    return "/q /norestart";
                case "Perl":
                    return "/q /norestart";
                case "JRE":
                    return "/s";
                case ".NET Framework":
                    return "";
                case "GTK":
                    return "";
                case "Android NDK":
                    return "";
                case "SQL Server Express":
                    return "";
                case "SQL Server Compact":
                    return "";
                case "Python":
                    return "";
                case "MSXML":
                    return "";
                case ".NET Core x86":
                    return "/q /norestart";
                case ".NET Core x64":
                    return "/q /norestart";
                case ".NET Runtime x86":
                    return "/q /norestart";
                case ".NET Runtime x64":
                    return "/q /norestart";

                default:
                    break;
            }
            return "";
        }
    }
}
