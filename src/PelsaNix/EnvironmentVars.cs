/*
 * Reads and rewrites Windows environment variables directly in the registry, machine-wide under
 * HKLM or per user under HKCU, always through the 64-bit view and without expanding %VAR%
 * references so they survive a rewrite. Values are treated as ';'-separated lists: entries are
 * split, compared case-insensitively and joined again, and most writes end with a WM_SETTINGCHANGE
 * broadcast so open windows reload the environment. AddToPath moves entries that would push PATH
 * to MaxSystemPathLength into a QPMPath variable that PATH references as %QPMPath%, and
 * RemoveFromPath searches both. Registry methods log exceptions through QLogger and return false
 * or null instead of throwing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace PelsaNix
{
    public static class EnvironmentVars
    {
        /// <summary>
        /// Standard Win32 values: the message goes to every top-level window, and
        /// SendMessageTimeout skips a window that appears hung rather than waiting out the 2000 ms
        /// timeout used below.
        /// </summary>
        private const int HWND_BROADCAST = 0xffff;
        private const int WM_SETTINGCHANGE = 0x001A;
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        /// <summary>
        /// Subkey of HKLM holding machine-wide variables; HKCUEnv is its per-user counterpart under
        /// HKCU.
        /// </summary>
        private static string HKLMEnv = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        private static string HKCUEnv = @"Environment";
        /// <summary>
        /// Unanchored, so IsMatch is true for any entry that contains a %name% token, such as
        /// "%JAVA_HOME%\bin" as well as "%PATH%"; \w* also lets "%%" match.
        /// </summary>
        private static string pattern = @"%(\w*)%";
        private static char separator = ';';
        /// <summary>
        /// PATH length at or above which AddToPath overflows entries into QPMPath and
        /// CheckSystemPathLength reports false; lengths are measured on the unexpanded text.
        /// </summary>
        private static int MaxSystemPathLength = 2048;
        /// <summary>
        /// Reference placed in PATH for the overflow variable; its 9 characters are reserved when
        /// handleLongSystemPath picks the split point.
        /// </summary>
        private static string QPMPath = "%QPMPath%";

        /// <summary>
        /// Normalizes a name/value pair in place: the name is trimmed, empty entries are dropped,
        /// and each entry loses surrounding double quotes but not spaces, then entries are rejoined
        /// with no trailing ';'. For example, "C:\a";;C:\b; becomes C:\a;C:\b, and an empty value
        /// stays empty.
        /// </summary>
        public static void CleanInput(ref string name, ref string value)
        {
            name = name.Trim();

            string[] values = value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
            string cleanedValue = string.Empty;
            foreach (string val in values)
            {
                string tempVal = val.Trim('"');
                cleanedValue += tempVal + separator;
            }
            value = cleanedValue;
            value = value.TrimEnd(separator);
        }
        /// <summary>
        /// Gets the environment variable value based on AllUsers parameter passed
        /// </summary>
        /// <param name="Name">Name of the environment variable</param>
        /// <param name="AllUsers">tells whether it is for all users or single user</param>
        /// <returns></returns>
        public static string GetEnvironmentVariable(string Name, bool AllUsers = true)
        {
            // Returns the raw registry text, so "%SystemRoot%\x" comes back as written; a missing
            // key or value, or any exception, ends in null.
            try
            {
                RegistryKey localKey = RegistryKey.OpenBaseKey(AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);
                RegistryKey EnvKey = localKey.OpenSubKey(AllUsers ? HKLMEnv : HKCUEnv);
                return (string)EnvKey.GetValue(Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
            catch (Exception exp)
            {
                QLogger.LogException(exp, "GetEnvironmentVariable");
            }

            return null;
        }

        /// <summary>
        ///  For given list of path value separated by semicolon , will add one by one to ENV variable
        /// </summary>
        /// <param name="Value">Value of the path. Separated by semicolon.</param>
        /// <param name="AllUsers"></param>
        /// <returns></returns>
        public static bool AddPATHEnvironmentVariable(string Value, bool AllUsers = true)
        {
            // Adds entries one at a time through AddToPath with duplicate cleaning. Entries
            // containing a %VAR% reference are skipped, so "C:\a;%JAVA_HOME%\bin;C:\b" adds only
            // C:\a and C:\b. Results are ANDed: one failure makes the return false, but later
            // entries are still tried, and an empty Value returns true with nothing written.
            try
            {
                var result = true;
                string[] shortExpand = Value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string val in shortExpand)
                {
                    string value = val.Trim();
                    Regex regEx1 = new Regex(pattern);
                    if (!regEx1.IsMatch(value))
                    {
                        result &= AddToPath(val, AllUsers, true);
                    }
                }
                return result;
            }
            catch (Exception exp)
            {
                QLogger.LogException(exp);
                return false;
            }
        }

        /// <summary>
        /// Adds the user/machine environment variable.
        /// </summary>
        /// <param name="Name">Name of the ENV variable</param>
        /// <param name="Value">value to be assigned to env variable.</param>
        /// <param name="append">if set to <c>true</c> [append].</param>
        /// <param name="AllUsers">if set to <c>true</c> [all users].</param>
        /// <returns></returns>
        public static bool AddEnvironmentVariable(string Name, string Value, bool append = true, bool AllUsers = true)
        {
            // When the variable exists, a new value is built from the existing value and the
            // entries of Value and written only if non-empty; otherwise SetNewEnvironmentVariable
            // creates it. Example with existing A;B for variable X: append with Value B;C gives
            // A;B;C, append false gives B;C, and Value C;%X% gives C;A;B.
            try
            {
                RegistryKey localKey = RegistryKey.OpenBaseKey(AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);
                QLogger.LogDebug("Setting ENV var: {0} = {1}", Name, Value);
                // CreateSubKey opens the key writable, creating it if absent, which the SetValue
                // below needs.
                RegistryKey EnvKey = localKey.CreateSubKey(AllUsers ? HKLMEnv : HKCUEnv);

                EnvironmentVariableTarget target = AllUsers ? EnvironmentVariableTarget.Machine : EnvironmentVariableTarget.User;
                string existingValue = (string)EnvKey.GetValue(Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (existingValue != null)
                {
                    string[] shortExpand = Value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
                    // A %Name% entry marks where the existing value goes and switches the merge to
                    // dropping any new entry already present, whatever append is: with existing
                    // A;B, Value B;%X% yields A;B.
                    bool selfReference = shortExpand.Any(v => v.Trim() == "%" + Name + "%");

                    // Without a self-reference the existing value is kept in front when appending.
                    string result = append && !selfReference ? existingValue.TrimEnd(separator) + separator : string.Empty;

                    foreach (string val in shortExpand)
                    {
                        string value = val.Trim();
                        Regex regEx1 = new Regex(pattern);
                        if (regEx1.IsMatch(value) && value == "%" + Name + "%")
                        {
                            existingValue = existingValue.TrimEnd(separator);
                            result += existingValue + separator;
                        }
                        else
                        {
                            // Whole-entry, case-insensitive check against the current entries. A
                            // new entry is always added; one already present is still added only
                            // when neither appending nor self-referencing, so a plain replace
                            // keeps every entry of Value.
                            string[] existingValues = existingValue.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
                            int count = 0;
                            foreach (string temp in existingValues)
                            {
                                if (temp.ToLower() == value.ToLower())
                                    count++;
                            }
                            if (count == 0 || !(append || selfReference))
                                result += value + separator;
                        }
                    }

                    // Without a self-reference and without appending, the existing value is
                    // replaced by all the new entries. If nothing is left, the variable stays
                    // unchanged.
                    if (!string.IsNullOrEmpty(result))
                    {
                        result = result.TrimEnd(separator);
                        // The value keeps its kind, so %VAR% entries stay expandable.
                        EnvKey.SetValue(Name, result, EnvKey.GetValueKind(Name));
                        // Tells running windows the environment changed; the 2000 ms timeout
                        // bounds the wait on each window.
                        WinUtil.SendMessageTimeout((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "Environment", SMTO_ABORTIFHUNG, 2000, IntPtr.Zero);
                    }
                }
                else
                    SetNewEnvironmentVariable(Name, Value, target);

                // True also when the merge left nothing to write and the variable stayed
                // unchanged.
                return true;
            }
            catch (Exception exp)
            {
                QLogger.LogException(exp, "AddEnvironmentVariable");
            }

            return false;
        }

        /// <summary>
        /// Launches the tool whose path is read from the registry, with the argument "Broadcast",
        /// via ApplicationLoader.StartProcessAsCurrentUser, and only logs whether the launch
        /// succeeded; failures never reach the caller.
        /// </summary>
        public static void SendBroadCastMessageOnUserSession()
        {            
            try
            {
                bool result = ApplicationLoader.StartProcessAsCurrentUser(Util.GetBRIVETORToolInstallationPathFromReg(),
                    "Broadcast");
                QLogger.Log(result ? "Successfully sent the broadcast message," : "Couldn't send the broadcast message.");
            }
            catch(Exception ex)
            {
                QLogger.LogException(ex, "Exception starting \"brivetor.exe broadcast\" on user session");
            }
        }

        /// <summary>
        /// Creates a variable that does not exist yet. Entries are trimmed and any %name%
        /// self-reference is dropped, since there is no old value for it to stand for: name X with
        /// "C:\a;%X%;C:\b" writes "C:\a;C:\b". The write goes through
        /// Environment.SetEnvironmentVariable with the Machine or User target instead of the
        /// registry key, followed by the same broadcast.
        /// </summary>
        private static void SetNewEnvironmentVariable(string name, string value, EnvironmentVariableTarget target)
        {
            string[] shortExpand = value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
            string result = string.Empty;
            foreach (string val in shortExpand)
            {
                string valQvar = val.Trim();
                Regex regEx1 = new Regex(pattern);
                if (!regEx1.IsMatch(valQvar) || !(valQvar == "%" + name + "%"))
                {
                    result += valQvar + separator;
                }
            }
            result = result.TrimEnd(separator);
            Environment.SetEnvironmentVariable(name, result, target);
            WinUtil.SendMessageTimeout((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "Environment", SMTO_ABORTIFHUNG, 2000, IntPtr.Zero);
        }

        /// <summary>
        /// Removes the entries of Value from the variable. If Value is a single entry equal to the
        /// whole current value, ignoring case and outer ';', the variable is deleted; otherwise
        /// each matching entry is cut out and the rest rewritten, and an empty remainder deletes
        /// it. A variable that does not exist is left alone and true is returned.
        /// </summary>
        public static bool RemoveEnvironmentVariable(string Name, string Value, bool AllUsers = true)
        {
            try
            {
                RegistryKey localKey = RegistryKey.OpenBaseKey(AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);
                QLogger.LogDebug("Removing ENV var: {0} = {1}", Name, Value);
                RegistryKey EnvKey = localKey.CreateSubKey(AllUsers ? HKLMEnv : HKCUEnv);
                string existingValue = (string)EnvKey.GetValue(Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                string result = existingValue;
                // Normalized so the last entry also ends in ';', which lets the Replace below
                // match whole entries only; ";A;B;" becomes "A;B;".
                result = (result ?? string.Empty).Trim(separator) + separator;

                if (existingValue != null)
                {
                    string[] shortExpand = Value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
                    // A single entry that is the whole value deletes the variable.
                    if (shortExpand.Count() == 1 && existingValue.Trim(separator).Trim().ToLower() == shortExpand[0].Trim().ToLower())
                    {
                        EnvKey.DeleteValue(Name, false);
                        return true;
                    }
                    else
                    {
                        foreach (string val in shortExpand)
                        {
                            string value = val.Trim();
                            Regex regEx1 = new Regex(pattern);
                            if (!regEx1.IsMatch(value) || !(value == "%" + Name + "%"))
                            {
                                string[] existingValues = existingValue.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
                                // Each match is cut by wrapping result in ';' and replacing
                                // ";entry;" with ";". Example: result "A;B;C;" and Value entry b
                                // turn ";A;B;C;" into ";A;C;", Substring(1) leaves "A;C;", and it
                                // is later trimmed to "A;C". Kept entries keep their original
                                // case.
                                foreach (string temp in existingValues)
                                {
                                    // Whole entries are removed, as they are written.
                                    if (temp.ToLower() == value.ToLower())
                                        result = (separator + result).Replace(separator + temp + separator, separator.ToString()).Substring(1);
                                }
                            }
                        }
                    }

                    // With every entry removed nothing is left, and the variable is deleted.
                    if (!string.IsNullOrEmpty(result))
                    {
                        result = result.TrimEnd(separator);
                        EnvKey.SetValue(Name, result, EnvKey.GetValueKind(Name));
                        WinUtil.SendMessageTimeout((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "Environment", SMTO_ABORTIFHUNG, 2000, IntPtr.Zero);
                    }
                    else
                        EnvKey.DeleteValue(Name, false);
                }

                return true;
            }
            catch (Exception exp)
            {
                QLogger.LogException(exp, "AddEnvironmentVariable");
            }

            return false;
        }

        /// <summary>
        /// Null passes through as null. Expansion uses this process's own environment block, so
        /// values just written to the registry by the methods here are not seen.
        /// </summary>
        public static string ExpandEnvironmentVariables(string value)
        {
            if (value != null)
                return Environment.ExpandEnvironmentVariables(value);
            return null;
        }

        #region Add/Remove Paths
        /// <summary>
        /// Cleans the duplicate paths.
        /// All duplicate entries in <see cref="path"/> is removed leaving only the
        /// original paths
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        private static string CleanDuplicatePaths(string path)
        {
            // Keeps the first occurrence of each entry, judged by its trimmed, expanded,
            // lowercased form, and writes it back trimmed but unexpanded. If SystemRoot is
            // C:\Windows, "%SystemRoot%;C:\Windows;c:\windows" becomes "%SystemRoot%". Expansion
            // uses the current process environment, and a trailing backslash makes an entry count
            // as different.
            QLogger.Log("Cleaning duplicate paths for path - " + path);
            List<string> expandedPaths = new List<string>();
            var result = "";
            foreach (string separatedPath in path.Split(separator))
            {
                string currentPath = Environment.ExpandEnvironmentVariables(separatedPath.Trim()).ToLower();

                if (!expandedPaths.Contains(currentPath))
                {
                    result += string.Format("{0}{1}", separatedPath.Trim(), separator);
                    expandedPaths.Add(currentPath);
                }
            }

            QLogger.Log("After cleaning - " + result.TrimEnd(separator));
            return result.TrimEnd(separator);
        }

        /// <summary>
        /// Adds to path environment variable
        /// </summary>
        /// <param name="folder">path of folder to add to Path variable </param>
        /// <param name="AllUsers">Decide whether to put it for <see cref="AllUsers"/> or for <see cref="CurrentUser"/>environment variable</param>
        /// <example>AddToPath(@"c:\windows", true)</example>
        public static bool AddToPath(string folder, bool AllUsers = true, bool cleanDuplicates = true)
        {
            // Appends one folder to PATH unless PATH or QPMPath already lists it, comparing
            // trimmed entries without a trailing backslash and ignoring case. If the appended PATH
            // would reach MaxSystemPathLength, handleLongSystemPath splits it and the tail is
            // appended to QPMPath. Returns true when the folder was already present or written,
            // false after a logged exception.
            try
            {
                //remove the trailing '\' if given in folder
                folder = folder.Trim().TrimEnd('\\');
                using (RegistryKey rootKey = RegistryKey.OpenBaseKey(AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
                using (RegistryKey local_key = rootKey.CreateSubKey(AllUsers ? HKLMEnv : HKCUEnv))
                {
                    // Raw, unexpanded PATH; an absent value reads as an empty string.
                    string existing_path = (string)local_key.GetValue("PATH", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    string[] existing_paths = existing_path.ToLower().Split(separator);

                    if (existing_paths.Any(i => String.Equals(i.Trim().TrimEnd('\\'), folder, StringComparison.OrdinalIgnoreCase)))
                    {
                        QLogger.Log("Folder already there in Path, returning without adding to path");
                        return true;
                    }

                    string existing_qipath = (string)local_key.GetValue("QPMPath", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    existing_paths = existing_qipath.ToLower().Split(separator);

                    if (existing_paths.Any(i => String.Equals(i.Trim().TrimEnd('\\'), folder, StringComparison.OrdinalIgnoreCase)))
                    {
                        QLogger.Log("Folder already there in QPMPath, returning without adding to path");
                        return true;
                    }

                    string newPath = "";

                    // Example: PATH "C:\a;" and folder "C:\b\", already trimmed to C:\b, give
                    // "C:\a;C:\b".
                    var expectedNewPath = string.Format("{0}{1}{2}", existing_path.TrimEnd(separator), separator, folder);
                    string newQPMPath = string.Empty;
                    // Because the test is >=, a result of exactly 2048 characters is split as
                    // well.
                    if (expectedNewPath.Length >= MaxSystemPathLength)
                    {
                        handleLongSystemPath(expectedNewPath, out newPath, out newQPMPath);

                    }
                    else
                    {
                        newPath = string.Format("{0}{1}{2}", existing_path.TrimEnd(separator), separator, folder);
                    }

                    // Stays empty if handleLongSystemPath caught an exception, and PATH is then
                    // left as it was.
                    if (!string.IsNullOrWhiteSpace(newPath))
                    {
                        if (cleanDuplicates)
                        {
                            newPath = CleanDuplicatePaths(newPath);
                        }
                        QLogger.LogDebug("Setting PATH = {0}", newPath);
                        // REG_EXPAND_SZ, so %QPMPath% and any other %VAR% entries are expanded
                        // when Windows builds the environment.
                        local_key.SetValue("PATH", newPath, RegistryValueKind.ExpandString);
                    }

                    //If handled path variable too long error, then append to QPMPath
                    if (!string.IsNullOrWhiteSpace(newQPMPath))
                    {
                        QLogger.Log("Existing QPMPath = " + existing_qipath);
                        QLogger.Log("QPMPath getting appended = " + newQPMPath);
                        if (cleanDuplicates)
                        {
                            // Only the old QPMPath is de-duplicated; the overflow tail is appended
                            // as it came from PATH.
                            existing_qipath = CleanDuplicatePaths(existing_qipath);
                        }
                        existing_qipath = existing_qipath + separator + newQPMPath;
                        // Removes the leading ';' left when QPMPath was empty, so "" + ";" +
                        // "C:\x" becomes "C:\x".
                        existing_qipath = existing_qipath.TrimStart(';');
                        QLogger.LogDebug("Setting QPMPath = " + existing_qipath);                        
                        local_key.SetValue("QPMPath", existing_qipath, RegistryValueKind.ExpandString);
                    }

                    // Sent after any write to PATH or QPMPath.
                    WinUtil.SendMessageTimeout((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "Environment", SMTO_ABORTIFHUNG, 2000, IntPtr.Zero);
                    return true;
                }
            }
            catch (Exception exp)
            {
                QLogger.LogException(exp, "AddToPath");
            }

            return false;
        }

        /// <summary>
        /// Splits an over-long PATH so that it ends with %QPMPath%, and returns the rest as the
        /// text to append to QPMPath. Both outputs start empty, so an exception, for instance when
        /// no ';' lies in the search window, makes the caller write nothing.
        /// </summary>
        private static void handleLongSystemPath(string expectedNewPath, out string path, out string QPMPathValue)
        {
            path = string.Empty;
            QPMPathValue = string.Empty;

            try
            {
                //Check if the path got too long, then we should add to QPMPath (if not already added)
                QLogger.LogDebug(string.Format("System environment variable PATH of length {0} has reached maximum length: {1}. Adding QPMPPath", expectedNewPath.Length, MaxSystemPathLength));

                //Split at the last semicolon that fits and move the rest to QPMPath
                var lastSemiColon = expectedNewPath.Substring(0, MaxSystemPathLength - QPMPath.Length).LastIndexOf(';');
                // Worked example: 2048 - 9 = 2039, so only the first 2039 characters are searched.
                // If the last ';' there is at index 2020, path1 is the 2020 characters before it
                // and path2 starts with that ';'. PATH then becomes path1 + ";%QPMPath%", and the
                // text after the ';' goes to QPMPath.
                var path1 = expectedNewPath.Substring(0, lastSemiColon);
                var path2 = expectedNewPath.Substring(lastSemiColon);

                //1. Append path1 and %QPMPath% to New Path
                if (path1.Contains(QPMPath))
                    path = path1;
                else
                    path = string.Format("{0}{1}{2}", path1, separator, QPMPath);

                //2. Remove QPMPath from path2 if it is there and fill in the QPMPath env variable value 
                if (path2.Contains(QPMPath))
                {
                    // When %QPMPath% itself fell into the tail, its first occurrence is removed
                    // there, so QPMPath does not list itself.
                    int startIdx = path2.IndexOf(QPMPath);
                    QPMPathValue = path2.Remove(startIdx, QPMPath.Length);
                    QPMPathValue = QPMPathValue.TrimStart(';');
                }
                else
                {
                    QPMPathValue = path2;
                    QPMPathValue = QPMPathValue.TrimStart(';');
                }

            }
            catch (Exception exp)
            {
                QLogger.LogException(exp, "handleLongSystemPath");
            }
        }

        /// <summary>
        /// Removes from path environment variable
        /// </summary>
        /// <param name="folder">path of folder to remove from Path variable </param>
        /// <param name="AllUsers">Decide whether to remove it from <see cref="AllUsers"/> or <see cref="CurrentUser"/> environment variable</param>
        /// <example>RemoveFromPath(@"c:\windows", true)</example>
        public static bool RemoveFromPath(string folder, bool AllUsers = true, bool exactMatch = false, bool cleanDuplicates=true)
        {
            // Removes folder from PATH and from QPMPath and rewrites each one that changed. The
            // folder is lowercased, trimmed and stripped of a trailing backslash, and every entry
            // equal to it after the same normalization is dropped. Unless exactMatch is set, and
            // when folder is longer than two characters, entries containing it as whole path
            // segments are dropped too: "tools" removes "C:\tools\bin" and "D:\tools" but not
            // "C:\mytools". Kept entries are written trimmed without trailing backslashes. Returns
            // true only if at least one variable was rewritten.
            folder = folder.ToLower().Trim().TrimEnd('\\');
            try
            {
                using (RegistryKey rootKey = RegistryKey.OpenBaseKey(AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
                using (RegistryKey local_key = rootKey.CreateSubKey(AllUsers ? HKLMEnv : HKCUEnv))
                {
                    string existing_path = (string)local_key.GetValue("PATH", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    string existing_qipath = (string)local_key.GetValue("QPMPath", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);

                    string[] existingPaths = new string[] { existing_path, existing_qipath };

                    bool updated = false;
                    for (int i = 0; i < existingPaths.Length; i++)
                    {
                        var currentExistingPath = existingPaths[i];

                        if (!string.IsNullOrEmpty(currentExistingPath))
                        {
                            string newPath = "";
                            bool pathRemoved = false;

                            // Escaped so that characters such as '.' or '\' in folder are matched
                            // literally.
                            var folderToRegexEscaped = Regex.Escape(folder);

                            foreach (string separatedPath in currentExistingPath.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                // A folder of two characters or fewer, such as "c:", is never
                                // matched by segment, only by whole entry.
                                bool matches = folder.Length > 2 ? Regex.IsMatch(separatedPath.Trim(), @"(^|\\)" + folderToRegexEscaped + @"(\\|$)", RegexOptions.IgnoreCase)
                                    : false;

                                if (separatedPath.Trim().TrimEnd('\\').ToLower() != folder
                                    && (exactMatch || !matches))
                                {
                                    newPath += string.Format("{0}{1}", separatedPath.Trim().TrimEnd('\\'), separator);
                                }
                                else
                                {
                                    pathRemoved = true;
                                }
                            }

                            // De-duplication alone also counts as a change, so a variable can be
                            // rewritten even if folder was not in it.
                            if (cleanDuplicates)
                            {
                                var cleanedPath = CleanDuplicatePaths(newPath);
                                if (cleanedPath != newPath)
                                {
                                    pathRemoved = true;
                                }
                                newPath = cleanedPath;
                            }

                            if (pathRemoved)
                            {
                                QLogger.LogDebug("Setting PATH = {0}", newPath);
                                // Index 0 is PATH and 1 is QPMPath, following the order of
                                // existingPaths.
                                local_key.SetValue(i == 0 ? "PATH" : "QPMPath", newPath.TrimStart(separator).TrimEnd(separator), RegistryValueKind.ExpandString);
                                WinUtil.SendMessageTimeout((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "Environment", SMTO_ABORTIFHUNG, 2000, IntPtr.Zero);
                                updated = true;
                            }
                        }                      
                    }                    

                    return updated;
                }
            }
            catch (Exception exp)
            {
                QLogger.LogException(exp, "RemoveFromPath");
            }

            return false;
        }
        #endregion

        #region Find in path
        /// <summary>
        /// Finds the specified path in path environment variable of current process
        /// </summary>
        /// <param name="pathToBeFound">string to be found. comparison is case insensitive</param>
        /// <returns></returns>
        public static bool FindInPath(string pathToBeFound)
        {
            try
            {
                // Reads the current process's PATH, not the registry, so registry changes made by
                // AddToPath do not show up here. Entries are compared whole, ignoring case but not
                // trailing backslashes or %VAR% forms. If PATH is unset, the exception is logged
                // and false is returned.
                string fullPath = Environment.GetEnvironmentVariable("PATH");
                bool pathAlreadyPresent = false;
                foreach (string path_entry in fullPath.Split(';'))
                {
                    if (String.Equals(path_entry, pathToBeFound, StringComparison.CurrentCultureIgnoreCase))
                    {
                        pathAlreadyPresent = true;
                        break;
                    }
                }

                return pathAlreadyPresent;
            }
            catch (Exception exp)
            {
                QLogger.LogException(exp, "FindInPath");
            }
            return false;
        }
        #endregion

        #region Check path length
        /// <summary>
        /// Checks path length.
        /// </summary>
        /// <param name="AllUsers">whether system or user.</param>
        /// <returns></returns>
        public static bool CheckSystemPathLength(bool AllUsers = true)
        {
            // True when the raw PATH of the chosen hive is shorter than MaxSystemPathLength; false
            // when it has reached that length or on any exception. %VAR% references are counted
            // unexpanded.
            try
            {
                using (RegistryKey rootKey = RegistryKey.OpenBaseKey(AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
                using (RegistryKey local_key = rootKey.CreateSubKey(AllUsers ? HKLMEnv : HKCUEnv))
                {
                    string existing_path = (string)local_key.GetValue("PATH", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (existing_path.Length >= MaxSystemPathLength)
                    {
                        QLogger.LogDebug("PATH = {0}", existing_path);
                        return false;
                    }
                }
            }
            catch (Exception exp)
            {
                QLogger.LogException(exp, "CheckSystemPathLength");
                return false;
            }

            return true;
        }
        #endregion
    }
}
