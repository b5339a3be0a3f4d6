/*
 * Reads and edits Windows environment variables directly in the 64-bit registry view, under the
 * machine Session Manager key or the current user's Environment key as AllUsers chooses. Values
 * are handled as ';'-separated lists: the add and remove methods merge or drop items against the
 * raw stored text, and AddToPath and RemoveFromPath do the same for PATH entries with folder-aware
 * matching. Most writes are followed by a WinUtil.SendMessageTimeout call with "Environment". The
 * registry methods catch any exception, log it and return false or null, while CleanInput and
 * ExpandEnvironmentVariables catch nothing.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Talvavan.BRIVETOR
{
    /// <summary>
    /// This functionality is private implmentation.
    /// Its only used after a state is setupat each stage. Either during install
    /// or under SetupState. Please avoid iespecially after the setup phase.
    /// </summary>
    public static class EnvironmentVars
    {
        /// <summary>
        /// Subkey paths for machine and user scope; every method picks one by AllUsers.
        /// </summary>
        private static string HKLMEnv = "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment";
        private static string HKCUEnv = "Environment";
        /// <summary>
        /// Matches a %word% token; the code pairs it with an exact, case-sensitive comparison to
        /// "%Name%" to find items that refer to the variable itself.
        /// </summary>
        private static string pattern = @"%(\w*)%";
        private static char separator = ';';
        /// <summary>
        /// The key is trimmed and quotes are removed from each value item.
        /// </summary>
        public static void CleanInput(ref string name, ref string value)
        {
            name = name.Trim();
            string[] values = value.Split(new char[] { EnvironmentVars.separator }, StringSplitOptions.RemoveEmptyEntries);
            string cleanedValue = string.Empty;

            foreach (string str in values)
            {
                string cleanedItem = str.Trim(new char[] { '"' });
                cleanedValue += cleanedItem + EnvironmentVars.separator;
            }

            value = cleanedValue;
            value = value.TrimEnd(new char[] { EnvironmentVars.separator });
        }

        /// <summary>
        /// Read env var from registry.
        /// Makes sure expansion is not automatically done - since its not the OS - but the user's responsiblity
        /// We want explicit control.
        /// </summary>
        public static string GetEnvironmentVariable(string Name, bool AllUsers = true)
        {
            // An unset variable returns the null default; a missing key or a non-string value
            // throws instead, and the catch also gives null.
            try
            {
                RegistryValueOptions options = RegistryValueOptions.DoNotExpandEnvironmentNames;
                return (string)RegistryKey.OpenBaseKey(
                    AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                    RegistryView.Registry64)
                    .OpenSubKey(AllUsers ? HKLMEnv : HKCUEnv).GetValue(Name, null, options);
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "GetEnvironmentVariable");
            }

            return null;
        }

        /// <summary>
        /// Add or update an env var
        /// </summary>
        /// <param name="Name">Either system or user env var based on all users</param>
        public static bool AddEnvironmentVariable(string Name, string Value, bool append = true, bool AllUsers = true)
        {
            try
            {
                RegistryKey root = RegistryKey.OpenBaseKey(AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                    RegistryView.Registry64);

                //No need to escape the variables or convert them.
                QLogger.LogDebug("Setting ENV var: {0} = {1}", Name, Value);
                // CreateSubKey opens the key writable, creating it if absent, which the SetValue
                // below needs.
                RegistryKey key = root.CreateSubKey(AllUsers ? HKLMEnv : HKCUEnv);
                EnvironmentVariableTarget target = AllUsers ? EnvironmentVariableTarget.Machine : EnvironmentVariableTarget.User;
                // Raw stored text, so %VAR% references in the old value stay as written; null
                // means the variable is new.
                string oldValue = (string)key.GetValue(Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);

                if (oldValue != null)
                {
                    string newValue = string.Empty;
                    string[] values = Value.Split(new char[] { separator }, StringSplitOptions.RemoveEmptyEntries);
                    // Compared case-sensitively on the trimmed item. With a self-reference
                    // newValue starts empty and the old value is inserted where %Name% stands.
                    bool selfReference = values.Any(v => v.Trim() == string.Format("%{0}%", Name));

                    // Without a %Name% item the old value is kept in front when appending, and
                    // replaced by all the items otherwise.
                    if (append && !selfReference)
                    {
                        newValue = oldValue.TrimEnd(new char[] { EnvironmentVars.separator }) + EnvironmentVars.separator;
                    }
                    foreach (string val in values)
                    {
                        string envValue = val.Trim();
                        Regex regex = new Regex(EnvironmentVars.pattern);
                        // With Name X, old value A;B and Value C;%X%, this loop adds C; and then
                        // A;B;, giving C;A;B.
                        if (regex.IsMatch(envValue) && envValue == string.Format("%{0}%", Name))
                        {
                            oldValue = oldValue.TrimEnd(new char[] { EnvironmentVars.separator });
                            newValue += oldValue + EnvironmentVars.separator;
                            continue;
                        }
                        
                        bool exists = false;
                        // Old items are compared case-insensitively but untrimmed, so a stored "
                        // A" does not match a new "A".
                        string[] oldValues = oldValue.Split(new char[] { separator }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string str2 in oldValues)
                        {
                            if (str2.ToLower() == envValue.ToLower())
                            {
                                exists = true;
                            }
                        }

                        // An item is added when the old value lacks it, or in replace mode (append
                        // false, no self-reference), where every item is added. Old A;B with Value
                        // B;C gives A;B;C when appending and B;C when replacing; with a
                        // self-reference B is skipped either way.
                        if (!exists || !(append || selfReference))
                        {
                            newValue += envValue + EnvironmentVars.separator;
                        }
                    }

                    // When nothing is left to write, no broadcast is sent, yet the method still
                    // returns true. The value keeps its kind, so %VAR% items stay expandable.
                    if (!string.IsNullOrEmpty(newValue))
                    {
                        newValue = newValue.TrimEnd(new char[] { EnvironmentVars.separator });
                        key.SetValue(Name, newValue, key.GetValueKind(Name));
                        WinUtil.SendMessageTimeout((IntPtr)65535, 26, IntPtr.Zero, "Environment", 2, 2000, IntPtr.Zero);
                    }
                }
                else
                {
                    // A variable with no stored value goes through SetNewEnvironmentVariable,
                    // which drops self-references.
                    SetNewEnvironmentVariable(Name, Value, target);
                }

                return true;
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "AddEnvironmentVariable");
            }
            
            return false;
        }

        /// <summary>
        /// Builds the value from trimmed, non-empty items and drops any %name% item, as there is no
        /// old value to put there: with name X, "A; %X% ;B" becomes A;B. Unlike the other writes it
        /// goes through Environment.SetEnvironmentVariable for the given target.
        /// </summary>
        private static void SetNewEnvironmentVariable(string name, string value, EnvironmentVariableTarget target)
        {
            string[] values = value.Split(new char[] { EnvironmentVars.separator }, StringSplitOptions.RemoveEmptyEntries);
            string newValue = string.Empty;

            foreach (string str in values)
            {
                string envValue = str.Trim();
                Regex regex = new Regex(EnvironmentVars.pattern);
                if (!regex.IsMatch(envValue) || !(envValue == string.Format("%{0}%", name)))
                {
                    newValue += envValue + EnvironmentVars.separator;
                }
            }

            newValue = newValue.TrimEnd(new char[] { EnvironmentVars.separator });
            Environment.SetEnvironmentVariable(name, newValue, target);
            WinUtil.SendMessageTimeout((IntPtr)65535, 26, IntPtr.Zero, "Environment", 2, 2000, IntPtr.Zero);
        }

        public static bool RemoveEnvironmentVariable(string Name, string Value, bool AllUsers = true)
        {
            try
            {
                RegistryKey root = RegistryKey.OpenBaseKey(AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                    RegistryView.Registry64);


                QLogger.LogDebug("Removing ENV var: {0} = {1}", Name, Value);
                RegistryKey key = root.CreateSubKey(AllUsers ? HKLMEnv : HKCUEnv);
                // The raw stored text is read, as in the add methods, so %VAR% references stay.
                string value = (string)key.GetValue(Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // Working copy with ';' trimmed from both ends and one added back at the end, so
                // every item, the last included, is followed by a separator for the Replace below.
                string newValue = value;
                newValue = newValue?.Trim(new char[] { EnvironmentVars.separator });
                newValue = newValue + EnvironmentVars.separator;
                // An unset variable leaves nothing to remove, and the method still returns true.
                if (value != null)
                {
                    string[] oldValues = Value.Split(new char[] { separator }, StringSplitOptions.RemoveEmptyEntries);
                    // A single-item Value that is the whole variable deletes it.
                    if (oldValues.Count<string>() == 1 && value.Trim(new char[] { separator }).Trim().ToLower() == oldValues[0].Trim().ToLower())
                    {
                        // Deletes without the SendMessageTimeout call that follows the other
                        // writes.
                        key.DeleteValue(Name, false);
                        return true;
                    }

                    // Stored A;B;C with Value b: the working copy ;A;B;C; has ;B; replaced by ;,
                    // leaving A;C; once the leading separator is cut.
                    foreach (string str in oldValues)
                    {
                        string envValue = str.Trim();
                        Regex regex = new Regex(EnvironmentVars.pattern);
                        if (!regex.IsMatch(envValue) || !(envValue == string.Format("%{0}%", Name)))
                        {
                            string[] currentValues = value.Split(new char[] { separator }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string str3 in currentValues)
                            {
                                if (str3.ToLower() == envValue.ToLower())
                                {
                                    // The match is case-insensitive; the whole stored item is
                                    // removed as it is written.
                                    newValue = (separator + newValue).Replace(separator + str3 + separator, separator.ToString()).Substring(1);
                                }
                            }
                        }
                    }

                    // When no item matched, the stored value is still rewritten without outer
                    // separators and announced; when every item was removed the variable is
                    // deleted, with no SendMessageTimeout call.
                    if (!string.IsNullOrEmpty(newValue))
                    {
                        newValue = newValue.TrimEnd(new char[] { EnvironmentVars.separator });
                        key.SetValue(Name, newValue, key.GetValueKind(Name));
                        WinUtil.SendMessageTimeout((IntPtr)65535, 26, IntPtr.Zero, "Environment", 2, 2000, IntPtr.Zero);
                    }
                    else
                    {
                        key.DeleteValue(Name, false);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "AddEnvironmentVariable");
            }
            return false;
        }

        /// <summary>
        /// Expansion uses this process's environment, not the registry values written by the other
        /// methods.
        /// </summary>
        public static string ExpandEnvironmentVariables(string value)
        {
            if (value != null)
            {
                return Environment.ExpandEnvironmentVariables(value);
            }
            return null;
        }

        /// <summary>
        /// Returns true when the folder was already present or has been appended, false only on an
        /// exception.
        /// </summary>
        public static bool AddToPath(string folder, bool AllUsers = true)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                    RegistryView.Registry64))
                {
                    using (RegistryKey key = root.CreateSubKey(AllUsers ? HKLMEnv : HKCUEnv))
                    {
                        // A missing PATH reads as empty text.
                        string path = (string)key.GetValue("PATH", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        // Each entry is compared whole, so "C:\Tools" is not present when PATH
                        // holds only "C:\Tools2".
                        if (path.Split(new char[] { ';' }).Any(p => p.Trim().TrimEnd('\\').ToLower() == folder.TrimEnd('\\').ToLower()))
                        {
                            return true;
                        }
                        // The folder is appended as given: PATH C:\A; with folder C:\B\ becomes
                        // C:\A;C:\B\. PATH is stored as an expandable string whatever kind it had.
                        path = string.Format("{0};{1}", path.TrimEnd(new char[] { ';' }), folder);
                        QLogger.LogDebug("Setting PATH = {0}", path);
                        key.SetValue("PATH", path, RegistryValueKind.ExpandString);
                        WinUtil.SendMessageTimeout((IntPtr)65535, 26, IntPtr.Zero, "Environment", 2, 2000, IntPtr.Zero);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "AddToPath");
            }
            return false;
        }

        public static bool RemoveFromPath(string folder, bool AllUsers = true, bool exactMatch = false)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                    RegistryView.Registry64))
                {
                    using (RegistryKey key = root.CreateSubKey(AllUsers ? HKLMEnv : HKCUEnv))
                    {
                        string path = (string)key.GetValue("PATH", string.Empty,
                            RegistryValueOptions.DoNotExpandEnvironmentNames);
                        string newVal = "";
                        // Matching ignores case and a trailing backslash on both sides, but
                        // entries are not trimmed of spaces, unlike AddToPath.
                        string val = folder.TrimEnd(new char[] { '\\' }).ToLower();
                        bool removed = false;
                        foreach (string p in path.Split(new char[] { ';' },
                            StringSplitOptions.RemoveEmptyEntries))
                        {
                            // With folder C:\App and PATH C:\App\bin;C:\Apps;D:\X, a non-exact
                            // call leaves C:\Apps;D:\X, since the added backslash keeps C:\Apps;
                            // exactMatch true keeps C:\App\bin too.
                            if ((p.TrimEnd(new char[] { '\\' }).ToLower() == val) 
                                || (!exactMatch && p.ToLower().StartsWith(val + "\\")))
                            {
                                removed = true;
                                continue;
                            }

                            // Empty entries were dropped by the split, so the rewritten PATH has
                            // none.
                            newVal += p + EnvironmentVars.separator;
                        }

                        // PATH is written when an entry was removed, even the last one. If none
                        // was, PATH is left untouched and the method returns false.
                        if (removed)
                        {
                            QLogger.LogDebug("Setting PATH = {0}", newVal);
                            key.SetValue("PATH", newVal.TrimEnd(
                                new char[] { EnvironmentVars.separator }),
                                RegistryValueKind.ExpandString);
                            WinUtil.SendMessageTimeout((IntPtr)65535, 26, IntPtr.Zero, "Environment", 2, 2000,
                                IntPtr.Zero);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "RemoveFromPath");
            }
            return false;
        }
    }
}
