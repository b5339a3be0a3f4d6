/*
 * Expands placeholder tokens such as $Target, [InstallDir] and $Env{NAME} in installer strings,
 * works out the destination folder of a fileset from its settings and the package's settings, and
 * evaluates condition strings against machine environment variables or version numbers.
 * getTargetFolder calls ResolveVariables on custom and computed paths, so tokens are allowed in
 * destination settings. EvaluateCondition first tries the environment-variable pattern through
 * ValidateCondition and GetExpresstionMatch, and only falls back to ValidateVersion when that
 * pattern does not match. All members are static and hold no state between calls.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;

namespace PelsaNix
{
    public class BRIVETORAlias
    {
        #region Methods      
        /// <summary>
        /// Null or empty text is returned as it is. Otherwise each known token is replaced
        /// case-insensitively in a fixed order. Patterns have no word boundary, so "$Versions"
        /// becomes the version followed by "s".
        /// </summary>
        public static String ResolveVariables(String text, BRIVETORPackage package,
            String resFolder = "[Resources]", String targetFolder = ".",
            UIMode mode = UIMode.Reduced, String userArgs = "")
        {
            if (String.IsNullOrEmpty(text)) { return text; }
            String retValue = text;

            // Text without any $word or [word] token skips every lookup, including the
            // registry-free environment and date reads, and is returned unchanged.
            if ( Regex.IsMatch(text, @"\$\w+|\[\w+\]") )
            {
                // BRIVETOR core
                retValue = Regex.Replace(retValue, @"\$Project", sanitize(targetFolder), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$Resources?", sanitize(resFolder), RegexOptions.IgnoreCase);
                // $SourceRoot must be replaced before $Source, and $TargetRoot before $Target, or
                // the shorter pattern would consume the prefix and leave "Root" behind.
                retValue = Regex.Replace(retValue, @"\$SourceRoot", sanitize(package.Settings.ItemValue("txtSourceRoot")), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$Source", sanitize(package.Settings.ItemValue("txtSourceRoot")), RegexOptions.IgnoreCase);

                retValue = Regex.Replace(retValue, @"\[InstallDir\]", sanitize(targetFolder), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$InstallDir", sanitize(targetFolder), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$TargetRoot", sanitize(targetFolder), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$Target", sanitize(targetFolder), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$Fileset", sanitize(targetFolder), RegexOptions.IgnoreCase);

                retValue = Regex.Replace(retValue, @"\$DisplayName", sanitize(package.Properties.DisplayName), RegexOptions.IgnoreCase);

                retValue = Regex.Replace(retValue, @"\$Name", sanitize(package.Settings.ItemValue("txtComponentName")), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$Version", sanitize(package.Properties.Version), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$GUID", sanitize(package.GUID.ToString()), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$OS", sanitize(package.Properties.TargetOS.ToString()), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$Arch", sanitize(package.Properties.TargetArch.ToString()), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$Hostname", sanitize(Environment.MachineName), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$Username", sanitize(Environment.UserName), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$Domain", sanitize(Environment.UserDomainName), RegexOptions.IgnoreCase);
                // Date and time come from the local clock, for example "20240131" and "143005",
                // and need no sanitizing because they hold only digits.
                retValue = Regex.Replace(retValue, @"\$Date", DateTime.Now.ToString("yyyyMMdd"), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$Time", DateTime.Now.ToString("HHmmss"), RegexOptions.IgnoreCase);
                // BRIVETOR Legacy
                retValue = Regex.Replace(retValue, @"\$Silent", mode == UIMode.Silent ? "silent" : "", RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$UserArgs", sanitize(userArgs), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$CoreTargetRoot", sanitize(targetFolder), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$ConfigFile", sanitize(ConfigManager.GetConfigJSONFile()), RegexOptions.IgnoreCase);
                retValue = Regex.Replace(retValue, @"\$Desktop", sanitize(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory).ToString()), RegexOptions.IgnoreCase);

                Match m;
                // Each pass replaces the leftmost $Env{NAME} with that process-level variable, or
                // with nothing when it is unset, and then searches again until none remain. For
                // example, "$Env{TEMP}\logs" becomes the TEMP value followed by "\logs".
                while (true)
                {
                    m = Regex.Match(retValue, @"\$Env\{([^\}]+)\}");
                    if( !m.Success ) { break; }
                    string value = Environment.GetEnvironmentVariable( m.Groups[1].Value, EnvironmentVariableTarget.Process );
                    retValue = retValue.Remove(m.Index, m.Length);
                    retValue = retValue.Insert(m.Index, value ?? "");
                }
            }
            return retValue;
        }
        /// <summary>
        /// Null or empty input yields the placeholder, which defaults to an empty string. Newlines
        /// become underscores so a value cannot split a path or command across lines, and a $ is
        /// doubled so that the regular expression replacement writes it as it is.
        /// </summary>
        private static String sanitize(String str, String placeholder = "")
        {
            if (String.IsNullOrEmpty(str)) { return placeholder; }

            // Newlines are replaced before Trim, so a trailing newline survives as a trailing
            // underscore; "C:\app\n" becomes "C:\app_".
            return str.Replace('\n', '_').Trim().Replace("$", "$$");
        }
        /// <summary>
        /// Returns null for a null set. A destination that is neither a special folder, "Default
        /// AppFolder" nor "BRIVETOR Resources" returns early with the resolved custom text,
        /// skipping GetFullPath and the Resource check below.
        /// </summary>
        public static String getTargetFolder(BRIVETORPackage package, BRIVETORFileset set, String resFolder = ".",
            String targetFolder = ".", String selectedDestinationRoot = null, bool enableMultiFolder = true)
        {
            if( set == null ) { return null; }
            string installerLocation = null;
            string setDestinationDir = set.Settings.ItemValue("dropSetDestination") ?? "";
            string setDestinationCustom = set.Settings.ItemValue("txtSetDestination") ?? "";

            X86RedirectMode wowMode = package.is32BitApp ? X86RedirectMode.x86 : X86RedirectMode.x64;
            // Package-wide multi-version install applies only when the caller allows it; the
            // user-driven flag is read regardless of enableMultiFolder.
            bool isMultiFolderInstall = enableMultiFolder && package.Settings.ItemValue("PreviousVersions") == "optMultipleVersions";
            bool isUserMultiFolderInstall = package.Settings.ItemValue("chkEnableMultipleInstall") == "True";
            string version = package.Properties.Version;
            if (string.IsNullOrWhiteSpace(version)) { version = "0.0.0.0";  }

            SemVersion semanticVersion;
            if (SemVersion.TryParse(version, out semanticVersion, false))
            {
                version = semanticVersion.FullVersion().ToString();
            }

            Environment.SpecialFolder val;
            if (!package.is32BitApp)
            {
                // For a 64-bit package, an existing registered install location containing "(x86)"
                // in any letter case switches folder lookups to the x86 view.
                string targetLocation = RegistryHelper.HKLMreadValue(Constants.BRIVETORRegistryComponents + @"\" + package.Properties?.ComponentID.ToString(), "InstallLocation");
                if (targetLocation != null && targetLocation.ToLower().Contains("(x86)"))
                {
                    wowMode = X86RedirectMode.x86; // switch to x86 prog files
                }
            }
            bool isAppFolder = false;
            // Enum.TryParse also accepts numeric strings, so a numeric drop-down value selects the
            // special folder with that number.
            if (Enum.TryParse<Environment.SpecialFolder>(setDestinationDir, out val))
            {
                installerLocation = Util.GetFolderPath(val, wowMode);
            }
            else
            {
                // Square brackets are trimmed so "[Default AppFolder]" and "Default AppFolder" are
                // treated alike.
                switch (setDestinationDir.Trim(']', '['))
                {
                    case "Default AppFolder": isAppFolder = true; break;
                    case "BRIVETOR Resources": installerLocation = resFolder; break;
                    case "Custom":
                    default:
                        {
                            // custom folder may contain variables
                            var customfolder = ResolveVariables(setDestinationCustom, package, resFolder, targetFolder);
                            // With either multi-install flag the version becomes a subfolder, e.g.
                            // "D:\Tools" gives "D:\Tools\<version>".
                            if (!isMultiFolderInstall && !isUserMultiFolderInstall) { return customfolder; }
                            return Util.safePathCombine(customfolder, version, true);
                        }
                }
            }
            string programFilesPath = targetFolder;
            // Only "Default AppFolder" reaches here with no location; it becomes the Program Files
            // folder chosen by the package's bitness, plus "Talvavan" and the package name.
            if (installerLocation == null)
            {
                if (package == null) { return null; }
                var pkgFolder = Util.GetFolderPath(package.is32BitApp ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles, wowMode);
                var pkgName = package.PackageName;
                var company = package.Properties.Company;
                installerLocation = $@"{pkgFolder}\Talvavan\{pkgName}";
            }
            var tmpTargetFolder = Util.safePathCombine(installerLocation, setDestinationCustom, false);
            // A destination root chosen in the UI replaces the app folder; a rooted custom path is
            // then dropped in favour of that root.
            if (!string.IsNullOrEmpty(selectedDestinationRoot) && setDestinationDir.Trim(']', '[') == "Default AppFolder")
            {
                if (!string.IsNullOrEmpty(setDestinationCustom) && Path.IsPathRooted(setDestinationCustom))
                {
                    tmpTargetFolder = selectedDestinationRoot;
                } else
                {
                    tmpTargetFolder = Util.safePathCombine(selectedDestinationRoot, setDestinationCustom, false);
                }
            }
            // Tokens are resolved after combining, so a custom part such as "$Version\bin" expands
            // in place.
            tmpTargetFolder = ResolveVariables(tmpTargetFolder, package, resFolder, targetFolder);
            // When GetFullPath throws, the resolved but unnormalized path is kept.
            try
            {
                tmpTargetFolder = Path.GetFullPath(tmpTargetFolder);
            }
            catch
            {

            }
            // Resource filesets never get a version subfolder.
            if (set.SetType == BRIVETORFileType.Resource) { return tmpTargetFolder; }
            if (isMultiFolderInstall)
            {
                // Here the version goes between the base app folder and the custom part, e.g.
                // ProgramFiles\Talvavan\Pkg\<version>\bin, and any UI-selected root is not used.
                if (isAppFolder && !String.IsNullOrEmpty(setDestinationCustom))
                {
                    string multiFolderPath;
                    multiFolderPath = ResolveVariables(installerLocation, package, resFolder, targetFolder);
                    multiFolderPath = Util.safePathCombine(multiFolderPath, version, false);
                    multiFolderPath = Util.safePathCombine(multiFolderPath, setDestinationCustom, false);
                    try
                    {
                        multiFolderPath = Path.GetFullPath(multiFolderPath);
                    }
                    catch
                    {

                    }
                    return multiFolderPath;
                }
                else
                {
                    return Util.safePathCombine(tmpTargetFolder, version, false);
                }
            } else if(isUserMultiFolderInstall )
            {
                // For user-driven multiple installs a relative custom part is placed under the
                // caller's targetFolder instead of the app folder.
                if (isAppFolder && !String.IsNullOrEmpty(setDestinationCustom))
                {
                    if(  !Path.IsPathRooted(setDestinationCustom) )
                    {
                        var customfolder = Util.safePathCombine(targetFolder, setDestinationCustom, false);
                        try
                        {
                            customfolder = Path.GetFullPath(customfolder);
                        }
                        catch
                        {

                        }
                        return customfolder;
                    }
                }
            }

            return tmpTargetFolder;
        }
        /// <summary>
        /// Whitespace is removed only for this check; the caller's string keeps it. A null
        /// condition makes Regex.Replace throw.
        /// </summary>
        public static bool ValidateCondition(String condition)
        {
            condition = Regex.Replace(condition, @"\s", "");
            if (Regex.IsMatch(condition, Constants.EnvVarConditionPattern))
            {
                return true;
            }
            
            return false;
        }
        /// <summary>
        /// Returns false only when a recognised operator splits the text into two parsable versions
        /// and the comparison fails; empty or unparsable conditions count as true.
        /// </summary>
        static bool ValidateVersion(String condition)
        {
            if (String.IsNullOrEmpty(condition))
            {
                return true;
            }
            // ">" is tried before ">=", so "1.2>=1.0" first splits into "1.2" and "=1.0"; the
            // second part fails to parse, and the loop moves on until ">=" yields 1.2 and 1.0,
            // giving true.
            foreach (var opr in new string[] { ">", "<", ">=", "<=", "==", "!=" })
            {
                if (condition.Contains(opr))
                {
                    String[] vers = condition.Split(new string[] { opr }, StringSplitOptions.None);
                    if (vers.Length > 1)
                    {
                        System.Version ver1, ver2;
                        var v1x = System.Version.TryParse(vers.ElementAt(0), out ver1);
                        var v2x = System.Version.TryParse(vers.ElementAt(1), out ver2);
                        if (v1x && v2x)
                        {
                            bool condResult = true;
                            switch (opr)
                            {
                                case ">":
                                    condResult = ver1 > ver2;
                                    break;
                                case "<":
                                    condResult = ver1 < ver2;
                                    break;
                                case ">=":
                                    condResult = ver1 >= ver2;
                                    break;
                                case "<=":
                                    condResult = ver1 <= ver2;
                                    break;
                                case "==":
                                    condResult = ver1 == ver2;
                                    break;
                                case "!=":
                                    condResult = ver1 != ver2;
                                    break;

                            }
                            return condResult;
                        }
                    }


                }
            }
            return true;
        }
        /// <summary>
        /// Returns true only when an environment condition evaluates true or a version condition
        /// holds. A version comparison that is false also reaches the log call.
        /// </summary>
        public static bool EvaluateCondition(String condition)
        {
            bool res = false;
            if (ValidateCondition(condition))
            {
                GetExpresstionMatch(condition, Constants.EnvVarConditionPattern, out string envVar, out string operatorUsed, out string envVarValue);
                if (!String.IsNullOrEmpty(envVar) && !String.IsNullOrEmpty(operatorUsed) && !String.IsNullOrEmpty(envVarValue))
                {
                    // The variable is read from machine scope, not the process, so values set only
                    // in this process are not seen; an unset variable leaves the result false.
                    var value = Environment.GetEnvironmentVariable(envVar, EnvironmentVariableTarget.Machine);
                    if (value != null)
                    {
                        // For instance, a value of "3" with ">" and an expected "2" computes "3>2"
                        // and yields true.
                        DataTable dataTable = new DataTable();
                        // DataTable.Compute evaluates the joined text "value operator expected" as
                        // a data-column expression, where text that is no number is a quoted string.
                        res = Convert.ToBoolean(dataTable.Compute(ExpressionValue(value) + operatorUsed + ExpressionValue(envVarValue.Trim()), ""));
                    }
                }
            }
            else if (ValidateVersion(condition))
            {
                res = true;
            }
            else
            {
                QLogger.Log("Regex match fails for condition");
            }
            return res;
        }
        /// <summary>
        /// Numeric text in invariant format passes through bare; anything else is single-quoted
        /// with inner quotes doubled, so O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string ExpressionValue(string text) =>
            double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _) ? text : "'" + text.Replace("'", "''") + "'";

        /// <summary>
        /// All outputs start empty so callers can test for no match; with several matches the last
        /// one wins. Group 1 is the variable name, group 2 the operator and group 3 the expected
        /// value.
        /// </summary>
        private static void GetExpresstionMatch(String condition, string pattern, out string envVar, out string operatorUsed, out string envVarValue)
        {
            envVar = String.Empty;
            operatorUsed = String.Empty;
            envVarValue = String.Empty;

            MatchCollection matches = Regex.Matches(condition, pattern, RegexOptions.IgnoreCase);

            foreach (Match match in matches)
            {
                envVar = match.Groups[1].Value;
                operatorUsed = match.Groups[2].Value;
                envVarValue = match.Groups[3].Value;
            }
        }
        #endregion
    }

}
