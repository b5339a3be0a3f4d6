/*
 * Collects static helpers for a Windows tool that finds, installs and tracks packages. They cover
 * resource and reflection access, XML and JSON serialization, path arithmetic, and registry
 * lookups of installed components under a components key and a packages key. They also split
 * command lines into an executable plus arguments, check prerequisite runtimes and silently
 * install missing ones, talk to the licence and lock-state API, and refresh the process
 * environment. Most methods catch failures, log them and return a sentinel such as null, false, an
 * empty string or DateTime.MinValue instead of throwing. Command resolution runs splitCommandLine,
 * then FindExecutablePath, then LocateInPATH, and CheckRequiredFrameworks checks .NET before the
 * VC runtime.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using PelsaNix.LIME;
using System.Management;
using System.Security.Policy;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;
using Microsoft.Win32;

namespace PelsaNix
{
    public static class Util
    {
        #region Assembly/Directory Functions
        /// <summary>
        /// Framework names offered as supported; every entry is initialised to true, so within this
        /// class it is the key set that carries the information.
        /// </summary>
        public static Dictionary<string, bool> SupportedFrameworks = new Dictionary<string, bool>()
        {
            {".NET Framework",    true},
            {"VC Runtime x64",    true},
            {"VC Runtime x86",    true},
            {"VC Runtime Arm64",  true},
            {"Perl",              true},
            {"JRE",               true},
            {"Python",            true},
            {"GTK",               true},
            {"CMake",             true},
            {"VsCode",            true},
            {"7zip",              true},
            {"Android NDK",       true},
            {".NET Core x86",     true},
            {".NET Core x64",     true},
            {".NET Runtime x86",  true},
            {".NET Runtime x64",  true}
        };
        /// <summary>
        /// A subset of the framework names, again all mapped to true, holding only the VC runtime
        /// and .NET Core/Runtime variants for x86 and x64.
        /// </summary>
        public static Dictionary<string, bool> DropdownFrameworks = new Dictionary<string, bool>()
        {
            {"VC Runtime x64",    true},
            {"VC Runtime x86",    true},
            {".NET Core x64",     true },
            {".NET Core x86",     true },
            {".NET Runtime x64",  true},
            {".NET Runtime x86",  true }
        };

        /// <summary>
        /// This property and the next two all read from the entry assembly, which is the process's
        /// main executable, not the assembly this class is compiled into.
        /// </summary>
        public static Version AppVersion
        {
            get { return Assembly.GetEntryAssembly().GetName().Version; }
        }

        public static string AppName
        {
            get { return Assembly.GetEntryAssembly().GetName().Name; }
        }

        public static string AppLocation
        {
            get { return Assembly.GetEntryAssembly().Location; }
        }

        /// <summary>
        /// Maps a short catalog destination key to the longer destination label used elsewhere; a
        /// lookup with an unknown key throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, string> CatalogDestinationToDestination = new Dictionary<string, string>
        {
            { "Artifactory", "Public ARTIFACTORY" },
            { "S3", "Public S3" }
        };

        public static bool IsSerializable(object obj)
        {
            // True when the object implements ISerializable or its runtime type carries
            // [Serializable]; the attribute is checked on the concrete type, not the declared one.
            return obj is ISerializable || Attribute.IsDefined(obj.GetType(), typeof(SerializableAttribute));
        }

        public static IEnumerable<T> OrderByAlphaNumeric<T>(this IEnumerable<T> source, Func<T, string> selector)
        {
            // Finds the length of the longest digit run across all items so every number can be
            // zero-padded to that width. For "file2" and "file10" the runs are "2" and "10", so
            // max is 2. With no digits at all, Max over an empty set of nullable ints gives null.
            var max = source
               .SelectMany(i => Regex.Matches(selector(i), @"\d+").Cast<Match>().Select(m => (int?)m.Value.Length)).Max();

            // Sorts on a padded key so numbers compare by value: with max 2, "file2" becomes
            // "file02" and sorts before "file10". A null max pads to width 0, leaving keys
            // unchanged. The source is enumerated twice, once for max and once here.
            return source.OrderBy(i => Regex.Replace(selector(i), @"\d+", m => m.Value.PadLeft(max.GetValueOrDefault(), '0')));
        }

        public static T ByteArrayToStructure<T>(byte[] bytes) where T : struct
        {
            // Pins the array so the garbage collector cannot move it while Marshal reads
            // Marshal.SizeOf(T) bytes from its address; the array must be at least that long.
            var gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            var obj = (T)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(T));
            gch.Free();
            return obj;
        }

        public static byte[] StructureToByteArray<T>(T data) where T : struct
        {
            // Allocates exactly the unmanaged size of T and pins it so StructureToPtr can write
            // straight into the managed array; false means no old contents are freed first.
            var bytes = new byte[Marshal.SizeOf(typeof(T))];
            var gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(data, gch.AddrOfPinnedObject(), false);
            gch.Free();
            return bytes;
        }

        public static string getEmbeddedResourceString(string resourcePath)
        {
            Stream stream = null;
            // Manifest resource names use dots as separators, so "Res/Data\file.txt" is turned
            // into "Res.Data.file.txt" before lookup.
            resourcePath = resourcePath.Replace('\\', '.').Replace('/', '.');
            try
            {
                var assembly = Assembly.GetEntryAssembly();
                stream = assembly.GetManifestResourceStream(resourcePath);
                if (stream == null)
                {
                    // Failed, try a partial match using endswith
                    var partialResource = assembly.GetManifestResourceNames().Where(r => r.EndsWith(resourcePath)).FirstOrDefault();
                    // The exact name failed, so the first resource whose full name ends with the
                    // converted path is tried instead; the assembly name prefix is usually what
                    // the caller left off. No suffix match returns null.
                    if (partialResource == null)
                        return null;
                    stream = assembly.GetManifestResourceStream(partialResource);
                    if (stream == null)
                        return null;
                }
                // The stream is read as text with the reader's default encoding detection;
                // exceptions fall through to the empty catch and the method returns null.
                using (var sr = new StreamReader(stream))
                    return sr.ReadToEnd();
            }
            catch { }
            finally
            {
                // Disposes the stream on every path out of the try, including the early returns;
                // the CanRead check skips a stream already closed by the reader.
                if (stream != null && stream.CanRead)
                    stream.Dispose();
            }
            return null;
        }

        public static byte[] getEmbeddedResourceBytes(string resourcePath)
        {
            try
            {
                var assembly = Assembly.GetEntryAssembly();
                // Unlike the string variant, the path is used as given and prefixed with the
                // assembly name, so the caller must already supply dot-separated names.
                var resourceName = assembly.GetName().Name + "." + resourcePath;
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                using (var ms = new MemoryStream())
                {
                    // A missing resource yields a null stream, so CopyTo throws and the catch
                    // returns null.
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch
            {
            }
            return null;
        }

        public static Boolean LoadObject<T>(string filename, out T obj)
        {
            // obj starts as default(T) so it has a value on every return; the result is false if
            // the file is absent, deserialization throws, or the XML yields null.
            obj = default(T);
            if (!File.Exists(filename))
                return false;
            try
            {
                using (var f = File.OpenRead(filename))
                    obj = (T)new XmlSerializer(typeof(T)).Deserialize(f);
            }
            catch
            {
            }
            return obj != null;
        }

        public static Boolean SaveObject<T>(string filename, T obj)
        {
            if (obj == null)
                return false;

            try
            {
                // Creates the parent folder first so File.Create succeeds on a new path; any IO or
                // serialization exception returns false, possibly after a truncated file has been
                // created.
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
                using (var f = File.Create(filename))
                    new XmlSerializer(typeof(T)).Serialize(f, obj);
                return true;
            }
            catch
            {
            }
            return false;
        }

        // Patch a string in a byte array, will remain the same length (adding padding if needed, replace must be <= search length)
        // Useful to replace a string in a file without breaking offsets
        public static bool PatchString(byte[] data, string search, string replace)
        {
            // Both strings are encoded as UTF-16 little-endian, so this only finds text stored in
            // that encoding. For example "ab" becomes the four bytes 61 00 62 00.
            Byte[] searchBytes = System.Text.Encoding.Unicode.GetBytes(search);
            Byte[] replaceBytes = System.Text.Encoding.Unicode.GetBytes(replace);

            int matchLen = 0;

            for (int i = 0; i < data.Length; ++i)
            {
                // matchLen counts how many bytes of the pattern have matched so far; a mismatch
                // resets it and rewinds i so overlapping starts are not skipped.
                if (data[i] == searchBytes[matchLen])
                {
                    matchLen++;
                    if (matchLen == searchBytes.Length)
                    {
                        // Found
                        for (int j = 0; j < searchBytes.Length; ++j)
                        {
                            // Writes replacement bytes over the match and zero-fills the rest, so
                            // the array length never changes. Replacing "ab" with "c" writes 63 00
                            // 00 00. A longer replacement is cut to the search length. Only the
                            // first occurrence is patched.
                            data[i - searchBytes.Length + j + 1] = j < replaceBytes.Length ? replaceBytes[j] : (byte)0;
                        }
                        return true;
                    }
                }
                else
                {
                    // The search starts again one byte after the start of the partial match.
                    i -= matchLen;
                    matchLen = 0;
                }
            }
            return false;
        }

        #endregion

        #region Hashing

        /// <summary>
        /// Hashes the UTF-8 bytes of the text, so non-ASCII characters contribute more than one
        /// byte each.
        /// </summary>
        public static uint FNV1Hash32(string text, uint offset = 0)
        {
            return FNV1Hash32(Encoding.UTF8.GetBytes(text), offset);
        }

        public static uint FNV1Hash32(byte[] buffer, uint offset = 0)
        {
            // Zero selects the standard 32-bit FNV offset basis; any other value continues from a
            // previous hash. FNV1Hash32(b, FNV1Hash32(a)) therefore equals the hash of a followed
            // by b, unless that intermediate hash happens to be zero.
            uint hash = offset == 0 ? 2166136261 : offset;

            uint prime = 16777619;
            foreach (byte data in buffer)
            {
                // Multiply-then-XOR is the FNV-1 order (FNV-1a XORs first); uint multiplication
                // wraps modulo 2^32 in the default unchecked context.
                hash *= prime;
                hash ^= data;
            }

            return hash;
        }

        #endregion

        public static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        public static Boolean IsAdmin()
        {
            // Checks membership of the built-in Administrators role for the current token; under
            // UAC a non-elevated admin token reports false.
            WindowsIdentity user = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(user);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static bool CheckFreeSpace(string destDir, long spaceRequired)
        {
            // Free space is checked on the drive that holds the path's root, for example "C:\" for
            // "C:\build\out"; the folder itself need not exist yet.
            var root = Path.GetPathRoot(destDir);
            DriveInfo dInfo = new DriveInfo(root);
            var freeSpaceBefore = dInfo.AvailableFreeSpace;
            // Strictly greater, so exactly spaceRequired bytes free still counts as not enough.
            return freeSpaceBefore > spaceRequired;
        }

        public static bool CheckFileDestination(string path, bool createFolder = true, bool deleteExisting = true)
        {
            try
            {
                // Creating the parent folder first lets the caller write to the returned path
                // straight away.
                if (createFolder)
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (!File.Exists(path))
                    return true;
                if (deleteExisting)
                {
                    // Delete existing (readonly files will have permissions forcibly removed)
                    File.SetAttributes(path, FileAttributes.Normal);
                    // Returns true when the path is free, or when a file exists but deleteExisting
                    // is false; any exception, such as a locked file, returns false.
                    File.Delete(path);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string safeGetFullPath(string path)
        {
            try
            {
                // Null or empty input and any exception from GetFullPath, such as illegal
                // characters, return the input unchanged rather than throwing.
                if (!string.IsNullOrEmpty(path))
                {
                    return Path.GetFullPath(path);
                }
            }
            catch { }
            return path;
        }

        public static bool safeFileDelete(string path)
        {
            try
            {
                // Returns true both when the file is deleted and when it was never there; false
                // means a delete was attempted and threw.
                if (File.Exists(path))
                    File.Delete(path);
                return true;
            }
            catch { }
            return false;
        }

        public static bool safeDirectoryDelete(string path, bool recursive = false)
        {
            try
            {
                // Without recursive, a non-empty directory makes Delete throw and the method
                // returns false.
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive);
                return true;
            }
            catch { }
            return false;
        }


        // Join a path, but ignore the root if path is rooted (stop handling file include issues with UWP cl.exe)
        public static string safePathCombine(string root, string path, bool appendForRooted = false)
        {
            try
            {
                // An empty part simply yields the other part, so combining with "" never adds a
                // trailing separator.
                if (string.IsNullOrEmpty(path))
                    return root;
                if (string.IsNullOrEmpty(root))
                    return path;

                // Handle previously rooted paths which we can't get rid of a slash for, but here appear "broken" as rooted paths
                if (path.StartsWith("\\") && !path.StartsWith("\\\\"))
                    path = path.TrimStart(new char[] { '\\' });

                // If the path is rooted, just return the path so we treat it as absolute
                if (Path.IsPathRooted(path) && !appendForRooted)
                    return path;

                // For a path such as "\include\a.h" the leading backslash has been stripped above,
                // so it lands under root; UNC paths beginning "\\" are left rooted and returned
                // as-is unless appendForRooted is set.
                return Path.Combine(root, path);
            }
            catch { }
            // Any exception from the path APIs falls back to returning root alone.
            return root;
        }

        public static bool isSubPath(this String folder, String root)
        {
            // Compares case-insensitively after converting backslashes to slashes and dropping
            // trailing separators; a folder equal to root also counts as a sub-path.
            if (folder == null || root == null)
                return false;
            folder = folder.Replace('\\', '/').TrimEnd(new char[] { '/', '\\' });
            root = root.Replace('\\', '/').TrimEnd(new char[] { '/', '\\' });
            // The appended "/" stops false prefix hits: "c:/foobar/" does not start with
            // "c:/foo/", while "c:/foo/bar/" does.
            return (folder.ToLower() + "/").StartsWith(root.ToLower() + "/");
        }

        public static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            // Converts every separator to the platform's own, backslash on Windows, so mixed input
            // such as "a/b\c" comes out uniform.
            if (Path.DirectorySeparatorChar == '\\')
                path = path.Replace("/", "\\");
            if (Path.DirectorySeparatorChar == '/')
                path = path.Replace("\\", "/");
            return path;
        }

        public static string GetRelativePath(string toPath, string fromPath)
        {
            // If either path is missing, the other is returned unchanged.
            if (string.IsNullOrEmpty(toPath))
                return fromPath;
            if (string.IsNullOrEmpty(fromPath))
                return toPath;

            // Ancestors are compared using directories only, so the file names of both paths are
            // ignored except for the tail of toPath that is copied into the result.
            var workingDir = Path.GetDirectoryName(toPath);

            var dir = Path.GetDirectoryName(fromPath);
            var relPath = "";
            // dir is an ancestor only where a separator follows it in workingDir.
            while (!String.IsNullOrEmpty(dir) && !(workingDir.Replace('\\', '/') + "/").StartsWith(dir.TrimEnd('/', '\\').Replace('\\', '/') + "/"))
            {
                relPath += "../";
                dir = Path.GetDirectoryName(dir);
            }
            // Walks fromPath's directory upward, adding "../" per step, until it is a prefix of
            // toPath's directory. Example: toPath "C:\a\b\f.txt", fromPath "C:\a\c\x.txt":
            // "C:\a\c" fails, one "../" is added, "C:\a" matches. The comparison is
            // case-sensitive.
            dir = dir?.TrimEnd(new char[] { '/', '\\' });

            // Drops the common ancestor plus its separator from toPath, giving "../b\f.txt" in the
            // example, which NormalizePath turns into "..\b\f.txt" on Windows. With no common
            // ancestor, dir ends empty and all of toPath is appended.
            relPath += string.IsNullOrEmpty(dir) ? toPath : toPath.Substring(dir.Length + 1);

            return NormalizePath(relPath);
        }

        public static DateTime GetModifiedTimestamp(string path)
        {
            try
            {
                var info = new FileInfo(path);
                // Returns local last-write time; DateTime.MinValue stands for a missing file or
                // any error, so callers can compare against it.
                if (info.Exists)
                    return info.LastWriteTime;
            }
            catch { }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Check if Package is Installed
        /// </summary>
        /// <param name="componentName">Component Name of the Package eg: BRIVETORTool</param>
        /// <param name="componentID">Component Guid if componentID is not known then pass Guid.Empty</param>
        /// <param name="packageFile">Package File with full path</param>
        /// <param name="version">Version of installed package</param>
        /// <returns>True if Installed else returns false</returns>
        public static bool IsPackageInstalled(string componentName, out string packageFile, out string version, Guid componentID = default(Guid))
        {
            packageFile = null;
            version = null;
            // A non-empty GUID takes precedence and the name is ignored; either way the components
            // key is searched before the packages key, and the first hit wins.
            if (componentID != Guid.Empty)
            {
                //check in BRIVETORInstalled Components
                bool found = SearchRegistryForInstallation(Constants.BRIVETORRegistryComponents, out packageFile, out version, componentID, "");

                //If Not found in BRIVETORInstalled Components then check BRIVETORInstalled Packages
                if (!found)
                {
                    // The out values from a failed first search are null, and the second search
                    // overwrites them anyway.
                    found = SearchRegistryForInstallation(Constants.BRIVETORRegistryPackages, out packageFile, out version, componentID, "");
                }
                return found;
            }
            else
            {
                //check in BRIVETORInstalled Components
                bool found = SearchRegistryForInstallation(Constants.BRIVETORRegistryComponents, out packageFile, out version, default(Guid), componentName);

                //If Not found in BRIVETORInstalled Components then check BRIVETORInstalled Packages
                if (!found)
                {
                    found = SearchRegistryForInstallation(Constants.BRIVETORRegistryPackages, out packageFile, out version, default(Guid), componentName);
                }
                return found;
            }
        }
        /// <summary>
        /// Scans each subkey of the given HKLM path in the 64-bit registry view and returns the
        /// packageFile and Version values of the first subkey whose ComponentID or ComponentName
        /// matches. Exceptions are logged and return false with both outputs null.
        /// </summary>
        private static bool SearchRegistryForInstallation(string path, out string packageFile, out string version, Guid componentIDToBeSearched = default(Guid), string componentNameToBeSearched = "")
        {
            packageFile = null;
            version = null;
            try
            {
                // Registry64 is forced so a 32-bit process still reads the native view instead of
                // the WOW6432Node copy.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                 RegistryView.Registry64))
                {
                    using (RegistryKey key = baseKey.OpenSubKey(path))
                    {
                        if (key != null)
                        {
                            foreach (string subKey in key.GetSubKeyNames())
                            {
                                PackageInfo packageInfo = new PackageInfo();
                                RegistryKey componentkey = key.OpenSubKey(subKey);
                                if (componentIDToBeSearched != Guid.Empty)
                                {
                                    var componentID = componentkey.GetValue("ComponentID") as string;
                                    // Guid.ToString() gives lowercase digits with hyphens and no
                                    // braces, and the comparison is ordinal, so a stored value in
                                    // another format, such as uppercase or braced, does not match.
                                    if (componentID != null && componentIDToBeSearched.ToString().Equals(componentID.ToString()))
                                    {
                                        packageFile = componentkey.GetValue("packageFile") as string;
                                        version = componentkey.GetValue("Version") as string;
                                        return true;
                                    }
                                }
                                else
                                {
                                    var componentName = componentkey.GetValue("ComponentName") as string;
                                    if (componentName != null && componentNameToBeSearched.Equals(componentName))
                                    {
                                        packageFile = componentkey.GetValue("packageFile") as string;
                                        version = componentkey.GetValue("Version") as string;
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; a failure partway through the scan reports
                // not-found.
                QLogger.Log(String.Format("Exception occurred: {0}", ex.Message));
                return false;
            }

            return false;
        }


        public static bool ParseVersion(string versionString, out Version version)
        {
            // On any failure version stays at 0.0. Version accepts two to four dot-separated
            // numeric parts, so "1" or "1.2.x" throws and returns false.
            version = new Version();
            try
            {
                if (!string.IsNullOrWhiteSpace(versionString))
                {
                    // Leading or trailing whitespace is tolerated by the Version constructor,
                    // while empty or whitespace-only input never reaches it.
                    version = new Version(versionString);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Builds a list of candidate folders, registered component folders, the target's own
        /// folder, the app folder, System32 and PATH, and returns the full path of the best copy of
        /// targetName found in them. If none qualifies, targetName comes back unchanged.
        /// </summary>
        public static string GetInstallationPath(string targetName, bool useFileVersion = false)
        {
            string filename = targetName;
            DateTime lastModified = DateTime.MinValue;
            var version = new Version();

            var paths = new List<string>();

            // Check for directory support/installation
            paths.Add(GetComponentFolder(Constants.QPMComponentID));
            // GetComponentFolder returns null for unregistered components; those nulls stay in the
            // list and are skipped in the loop below.
            paths.Add(GetComponentFolder(Constants.BRIVETORPublisherComponentID));
            paths.Add(GetComponentFolder(Constants.BRIVETORToolComponentID));
            // Covers a targetName that already contains a directory, resolved against the current
            // directory.
            paths.Add(System.IO.Path.GetDirectoryName(Path.GetFullPath(targetName)));

            // Setup paths
            paths.Add(System.IO.Path.GetDirectoryName(AppLocation));
            paths.Add(GetFolderPath(Environment.SpecialFolder.System, X86RedirectMode.x64));
            // LocateInPATH returns a directory for PATH hits, which Path.Combine below joins with
            // targetName.
            paths.Add(LocateInPATH(targetName));

            // Dev Code - Add implied /bin path
            if (AppLocation.ToLower().Contains("\\debug\\"))
                paths.Add(System.IO.Path.GetDirectoryName(AppLocation) + "\\..\\..\\..\\bin\\debug");
            // When the app runs from a build output folder, a bin folder three levels up is also
            // searched, compared case-insensitively on the lowercased location.
            if (AppLocation.ToLower().Contains("\\release\\"))
                paths.Add(System.IO.Path.GetDirectoryName(AppLocation) + "\\..\\..\\..\\bin\\release");

            // Look for last accessed version
            foreach (var path in paths)
            {
                // Skips empty entries and any starting with '\', '/' or '.', which excludes UNC,
                // drive-relative and relative candidates.
                if (string.IsNullOrEmpty(path) || "\\/.".Contains(path[0]))
                    continue;
                var test = System.IO.Path.Combine(path, targetName);
                if (File.Exists(test))
                {
                    var info = new FileInfo(test);
                    var fvi = FileVersionInfo.GetVersionInfo(test);
                    // Files without a version resource are never chosen, even if they are the only
                    // copy.
                    if (fvi?.FileVersion != null)
                    {
                        var v = new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
                        // With useFileVersion the highest file version wins; otherwise the most
                        // recently written file wins, and the first existing file always beats the
                        // MinValue start. Ties keep the earlier candidate in list order.
                        if ((useFileVersion && v > version) || (!useFileVersion && (lastModified == DateTime.MinValue || info.LastWriteTime > lastModified)))
                        {
                            lastModified = info.LastWriteTime;
                            filename = System.IO.Path.GetFullPath(test);
                            version = v;
                        }
                    }
                }
            }

            // lastModified above MinValue means a file was selected, so the log line only appears
            // on a real hit.
            if (lastModified > DateTime.MinValue)
                QLogger.LogDebug($"{targetName} v{version} ({lastModified.ToString("d")}) found at {filename}");

            // Returns a full path when a file was picked, otherwise the original possibly relative
            // targetName.
            return filename;
        }

        public static string GetBRIVETORToolInstallationPathFromReg()
        {
            // If the component is not registered, GetComponentFolder returns null and Path.Combine
            // yields just the bare file name.
            return Path.Combine(GetComponentFolder(Constants.BRIVETORToolComponentID), @"brivetor.exe");
        }

        /// <summary>
        /// Reads InstallLocation from the component's subkey under the components key in the 64-bit
        /// view; a missing key or non-string value gives null.
        /// </summary>
        public static string GetComponentFolder(string component)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                 RegistryView.Registry64))
            {
                // component is used as a subkey name, so it must be the exact registry key name,
                // typically an ID string.
                using (RegistryKey key = baseKey.OpenSubKey(Constants.BRIVETORRegistryComponents + "\\" + component))
                {
                    if (key != null)
                        return key.GetValue("InstallLocation") as string;
                }
            }
            return null;
        }

        /// <summary>
        /// A file in the current directory returns its full file path; a PATH hit returns only the
        /// directory, so callers must combine it with the file name.
        /// </summary>
        public static string LocateInPATH(string fileName, bool skipLAN = false)
        {
            // Look in current directory first
            if (File.Exists(fileName))
                return Path.GetFullPath(fileName);
            // PATH entries are split on ';' only; quoted entries keep their quotes, which makes
            // Combine or File.Exists fail for them and that entry is skipped.
            var value = Environment.GetEnvironmentVariable("PATH");
            foreach (var path in value.Split(';'))
            {
                try
                {
                    var p = path.Trim();
                    // skipLAN drops UNC entries such as "\\server\tools" so the search does not
                    // touch network shares.
                    if (skipLAN)
                    {
                        if (p.StartsWith(@"\\") || p.StartsWith("//"))
                            continue;
                    }
                    // Exceptions from a malformed entry are logged per entry and the search
                    // continues with the next one.
                    if (File.Exists(System.IO.Path.Combine(p, fileName)))
                        return p;
                }
                catch (Exception e)
                {
                    QLogger.LogException(e, "Failed to process path: {0}", path);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns special folder paths in a chosen bitness: System maps to System32 or SysWOW64,
        /// the two Program Files folders are read from the registry in the matching view, and
        /// anything else uses Environment.GetFolderPath.
        /// </summary>
        public static string GetFolderPath(Environment.SpecialFolder folder, X86RedirectMode redirectMode = X86RedirectMode.x64)
        {
            // Default resolves to the running process's own bitness before any view is chosen.
            if (redirectMode == X86RedirectMode.Default)
                redirectMode = Environment.Is64BitProcess ? X86RedirectMode.x64 : X86RedirectMode.x86;

            const string productKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion";
            // x64 and x86 pick the explicit 64- or 32-bit registry view; any other mode falls back
            // to RegistryView.Default.
            var view = redirectMode == X86RedirectMode.x64 ? RegistryView.Registry64 : redirectMode == X86RedirectMode.x86 ? RegistryView.Registry32 : RegistryView.Default;

            // Note, we don't always use reg for these paths (ie - when we want redirection or don't trust the registry)
            switch (folder)
            {
                case Environment.SpecialFolder.System:
                    // Only the x64 mode yields System32; every other mode, including a resolved
                    // x86, yields SysWOW64.
                    if (redirectMode == X86RedirectMode.x64)
                        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32");
                        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64");
                case Environment.SpecialFolder.CommonProgramFiles:
                    // Reads the folder value from the Windows CurrentVersion key in the selected
                    // view, so x86 returns the "(x86)" Program Files location on 64-bit Windows.
                    return RegistryHelper.readValue(RegistryHive.LocalMachine, productKeyName, @"CommonFilesDir", view);
                case Environment.SpecialFolder.ProgramFiles:
                    return RegistryHelper.readValue(RegistryHive.LocalMachine, productKeyName, @"ProgramFilesDir", view);
            }

            return Environment.GetFolderPath(folder);
        }

        /// <summary>
        /// Splits a command line into an executable path and its argument string, resolving the
        /// executable on disk where possible; script and installer files are rewritten to run
        /// through "cmd /c".
        /// </summary>
        public static void splitCommandLine(string cmdLine, out string command, out string args)
        {
            // Trimming first lets both the quoted regex and the space split start at the real
            // first character.
            cmdLine = cmdLine.Trim();

            // Simple case, quoted arguments with optional args
            var match = Regex.Match(cmdLine, @"^("".*?"")(.*)$");
            // A leading quoted token such as "\"C:\Program Files\app.exe\" -x" gives group 1 with
            // the quotes and group 2 " -x"; the lazy .*? stops at the first closing quote.
            if (match.Success)
            {
                command = match.Groups[1].Value;
                if (FindExecutablePath(command.Trim(new char[] { '"' }), out string path))
                    command = path;
                args = match.Groups[2].Value;
            }
            else
            {
                // Does first item match
                var tokens = cmdLine.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                // Without quotes, the first space-separated token is tried as the command and the
                // rest as arguments; a single token becomes the command with empty arguments.
                command = tokens.Length > 1 ? tokens[0] : cmdLine;
                args = tokens.Length > 1 ? tokens[1] : "";
                // The trailing space lets the loop below test the whole line as a candidate, so an
                // unquoted "C:\Program Files\app.exe" with no arguments is still found.
                cmdLine += " ";
                // Walk up in cmdLine until we find a match on the file (this catches spaces in the command as new args entered)
                if (FindExecutablePath(command, out string path))
                    command = path;
                else
                {
                    // Tries ever longer prefixes ending at each space. For "C:\Program
                    // Files\app.exe -x", "C:\Program" fails, then "C:\Program Files\app.exe"
                    // resolves and args becomes " -x". If no prefix resolves, the first-token
                    // split stays.
                    int start = 0;
                    while (start >= 0)
                    {
                        // The search starts at start + 1, so the first probe looks from index 1
                        // onward and later probes move past the previous space.
                        start = cmdLine.IndexOf(' ', start + 1);
                        if (start >= 0 && FindExecutablePath(cmdLine.Substring(0, start), out path))
                        {
                            command = path;
                            args = cmdLine.Substring(start);
                            break;
                        }
                    }
                }
            }
            // Arguments are trimmed only after the split, since the loop above returns them with a
            // leading space.
            args = args.Trim();


            // remove any quotes (will be added by the shell anyway)
            command = command.Trim().Trim(new char[] { '"' });

            // scripts are problematic, cmd needs some massaging, but can at least execute them
            if (Regex.IsMatch(command, @"\.(bat|cmd|vbs|ps1|msi)$", RegexOptions.IgnoreCase))
            {
                // A script path with spaces is re-quoted so cmd parses it as one token.
                if (command.IndexOf(" ") >= 0)
                    command = "\"" + command + "\"";
                // The whole command is wrapped in one quoted string after /c. For "C:\my
                // dir\run.bat" with args "a" the result is command "cmd" and args /c ""C:\my
                // dir\run.bat" a".
                args = "/c \"" + command + " " + args + "\"";
                command = "cmd";
            }
        }

        /// <summary>
        /// Tries the name as given and then with .exe, .com, .bat and .cmd appended; each variant
        /// is tested as a file relative to the current directory and, for bare names, looked up on
        /// PATH. The first hit sets fullPath and returns true.
        /// </summary>
        private static bool FindExecutablePath(string file, out string fullPath)
        {
            fullPath = null;
            // Attempt to find file without modifications, then add 
            var exts = new[] { "", ".exe", ".com", ".bat", ".cmd" };
            try
            {
                // A bare name has no directory part, so GetFileName returns it unchanged; only
                // such names get the cmd shortcut and the PATH search.
                var checkForPath = Path.GetFileName(file) == file;

                // Support commands/shortcuts with no specified file type
                foreach (var e in exts)
                {
                    // Extensions are tried in array order, so "tool" prefers an existing "tool"
                    // file over "tool.exe", and "tool.exe" over "tool.bat".
                    var f = file + e;
                    if (File.Exists(f))
                    {
                        fullPath = Path.GetFullPath(f);
                        return true;
                    }
                    // No extension support only for natively supported commands that aren't files
                    if (checkForPath)
                    {
                        // "cmd" and "cmd.exe" resolve to a fixed System32 path without touching
                        // the file system.
                        if (file.Equals("cmd", StringComparison.OrdinalIgnoreCase) || file.Equals("cmd.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            fullPath = "C:\\Windows\\System32\\cmd.exe";
                            return true;
                        }
                    }
                    // Check path if not already fully qualified
                    if (checkForPath)
                    {
                        // LAN entries are skipped so resolving a bare command does not stall on
                        // network shares.
                        var dir = LocateInPATH(f, skipLAN: true);
                        if (dir != null && File.Exists(Path.Combine(dir, f)))
                        {
                            {
                                fullPath = Path.Combine(dir, f);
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
        /// A missing column gives null; a DBNull cell's ToString() is the empty string, so empty
        /// and missing can be told apart.
        /// </summary>
        public static string GetColumnValue(DataRow row, string columnName)
        {
            if (!row.Table.Columns.Contains(columnName))
                return null;
            return row[columnName]?.ToString();
        }

        /// <summary>
        /// Returns the cell parsed as a boolean ("true"/"false", case-insensitive, surrounding
        /// spaces allowed), falling back to defaultValue for a missing column or unparseable text
        /// such as "1".
        /// </summary>
        public static bool GetColumnValue(DataRow row, string columnName, bool defaultValue)
        {
            if (!row.Table.Columns.Contains(columnName))
                return defaultValue;
            return bool.TryParse(row[columnName]?.ToString(), out bool value) ? value : defaultValue;
        }

        /// <summary>
        /// A missing column and unparseable text both end in null, because Version.TryParse sets
        /// its out value to null on failure.
        /// </summary>
        public static Version GetVersionColumnValue(DataRow row, string columnName)
        {
            if (!row.Table.Columns.Contains(columnName))
                return null;
            var version = new Version();
            var versionString = GetColumnValue(row, columnName);
            Version.TryParse(versionString, out version);
            return version;
        }

        /// <summary>
        /// Returns BRIVETOR installed package file path
        /// </summary>
        /// <param name="component">Component Name of the Package eg: BRIVETORTool</param>
        /// <returns>Returns BRIVETOR installed package File path</returns>
        public static string GetInstalledPackagePath(string component)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                 RegistryView.Registry64))
            {
                // Reads the packageFile value from the component's subkey in the 64-bit view; a
                // missing key or non-string value gives null.
                using (RegistryKey key = baseKey.OpenSubKey(Constants.BRIVETORRegistryComponents + "\\" + component))
                {
                    if (key != null)
                        return key.GetValue("packageFile") as string;
                }
            }
            return null;
        }

        /// <summary>
        /// This function will get the reference count from the registry for the given package name
        /// </summary>
        /// <param name="PackageName">Name of the package. eg: BRIVETOR, QPM</param>
        /// <returns>returns the reference count. Default it will be 0</returns>
        public static int GetReferenceCount(string PackageName)
        {
            // Defaults to 0 when the package has no value under the dependencies key.
            int ReferenceCount = 0;
            if (RegistryHelper.readValue(RegistryHive.LocalMachine, Constants.BRIVETORRegistryDependencies, PackageName, RegistryView.Registry64) != null)
            {
                // int.Parse throws FormatException for a non-numeric stored value, and nothing
                // here catches it.
                ReferenceCount = int.Parse(RegistryHelper.readValue(RegistryHive.LocalMachine, Constants.BRIVETORRegistryDependencies, PackageName, RegistryView.Registry64));
            }
            return ReferenceCount;
        }

        /// <summary>
        /// Indented JSON with enums written as names, System.Version as its string form, and
        /// SemVersion through the project converter.
        /// </summary>
        public static string SerialzeObject<T>(T input)
        {
            // Null properties are written as JSON null here, unlike the next method.
            return JsonConvert.SerializeObject(input, Formatting.Indented,
                       new JsonSerializerSettings
                       {
                           Converters = new List<JsonConverter> { new StringEnumConverter(),
                                                                  new Newtonsoft.Json.Converters.VersionConverter(),
                                                                  new SemVersionConverter() }
                       }
                   );
        }

        public static string SerialzeObjectIgnoringNull<T>(T input)
        {
            // Same converters as SerialzeObject, but null members are left out of the output.
            return JsonConvert.SerializeObject(input, Formatting.Indented,
                       new JsonSerializerSettings
                       {
                           Converters = new List<JsonConverter> { new StringEnumConverter(),
                                                                  new Newtonsoft.Json.Converters.VersionConverter(),
                                                                  new SemVersionConverter()},
                           NullValueHandling= NullValueHandling.Ignore
                       }
                   );
        }

        /// <summary>
        /// Ensures both prerequisites in order, .NET first and then the VC runtime, downloading and
        /// installing each missing one. It returns false with a message as soon as one cannot be
        /// installed, so the VC step never runs after a .NET failure.
        /// </summary>
        public static Boolean CheckRequiredFrameworks(out string ErrorMessage)
        {
            ErrorMessage = string.Empty;
            bool dotNetInstalled = false;
            bool vcRuntimeInstalled = false;

            // The minimum .NET version comes from Constants.RequiredDotNetVersion inside
            // CheckFrameworkVersion.
            var isDotNetInstalled = CheckFrameworkVersion("DotNet"); //Check .Net 4.7.2
            if (!isDotNetInstalled)
            {
                dotNetInstalled = DownloadDotNetFramework(Constants.DotNetURL);
                if (!dotNetInstalled)
                {
                    ErrorMessage += @"Please install .Net framework 4.7.2 or higher for BRIVETOR/QPM to function correctly" + Environment.NewLine;
                    return false;
                }
            }

            // Only the x86 VC runtime is checked here.
            var isVCRuntimeInstalled = CheckFrameworkVersion("VCRuntime");
            if (!isVCRuntimeInstalled)
            {
                vcRuntimeInstalled = DownloadVCRedisFramework(Constants.VC2015_2022);
                if (!vcRuntimeInstalled)
                {
                    ErrorMessage += @"Please install Visual C++(VC) Runtime 2015-2022 redistributable (x64 and x86) from https://learn.microsoft.com/en-us/cpp/windows/latest-supported-vc-redist?view=msvc-170#visual-studio-2015-2017-2019-and-2022 for application to function correctly";
                    return false;
                }
                else
                {
                    // After a successful VC install, the Installed and Version values are written
                    // under these two keys; any exception while writing returns false even though
                    // the install itself succeeded.
                    string x86SubKeyName = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";
                    string x64SubKeyName = @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";

                    try
                    {
                        using (RegistryKey baseKeyx86 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                        {
                            // Writes go through RegistryHelper; the base keys opened around these
                            // calls are not passed to it.
                            RegistryHelper.HKLMwriteValue(x86SubKeyName, "Installed", 1);
                            RegistryHelper.HKLMwriteValue(x86SubKeyName, "Version", "14.34.31931.00");
                        }

                        using (RegistryKey baseKeyx64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        {
                            RegistryHelper.HKLMwriteValue(x64SubKeyName, "Installed", 1);
                            RegistryHelper.HKLMwriteValue(x64SubKeyName, "Version", "14.34.31931.00");
                        }
                        return true;
                    }
                    catch
                    {
                        
                    }
                    // Reached only when a registry write threw.
                    return false;

                }
            }
            return true;
        }

        public static bool CheckFrameworkVersion(string framework)
        {

            switch (framework)
            {
                case "DotNet":
                    // Any single installed framework version at or above the minimum is enough.
                    var versions = Runtimes.InstalledNetFrameworks();

                    // Trim results to just the minimum framework support for this app (const in the project)
                    var minVersion = new Version(Constants.RequiredDotNetVersion);
                    foreach (var fx in versions)
                    {
                        if (fx >= minVersion)
                        {
                            return true;
                        }
                    }
                    break;

                case "VCRuntime":
                    Version minVCRuntimeVersionFound;
                    // Delegates to the runtime probe; the found-version output is discarded.
                    return Runtimes.isVCRuntimeInstalled(VCVersion.VC2015_2022, VCRuntime.x86, out minVCRuntimeVersionFound);

                default:
                    // Unknown framework names are treated as present.
                    return true;
            }
            return false;
        }

        public static bool CheckSemVersionPublishPermission()
        {
            // Asks the licence API whether the semantic-version feature is licensed for the
            // product; any result other than OK counts as not enabled.
            if ((ResultCode)PelsaNix.LIME.LimeApi.Lime_CheckLicense(Constants.BRIVETORProductID, Constants.SemanticVersionFeatureID) == ResultCode.OK)
            {
                QLogger.LogDebug("SemanticVersion Support is enabled");
                return true;
            }
            else
            {
                QLogger.LogDebug("SemanticVersion Support is not enabled");
                return false;
            }
        }

        /// <summary>
        /// Reloads machine and then user environment variables into the current process, so
        /// variables changed by an installer become visible without a restart. User values override
        /// machine ones, except PATH, which becomes machine PATH, a ';', then user PATH.
        /// </summary>
        public static void UpdateProcessEnvVar()
        {
            // Keys are compared lowercased, so "Path" and "PATH" both match.
            string pathValueKeyword = "path";
            var idictMachineEnv = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine);
            var idictUserEnv = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.User);
            string path = "";
            // Machine values are applied first so the user loop below can override them.
            foreach (System.Collections.DictionaryEntry item in idictMachineEnv)
            {
                if (item.Key.ToString().ToLower() == pathValueKeyword)
                {
                    // Keeps the machine PATH with a trailing ';' so the user PATH can be appended;
                    // for "C:\A" and "C:\B" the result is "C:\A;C:\B".
                    path = item.Value?.ToString() + ";";
                }
                try
                {
                    Environment.SetEnvironmentVariable(item.Key.ToString(), item.Value.ToString(), EnvironmentVariableTarget.Process);
                }
                catch (Exception ex)
                {
                    QLogger.LogException(ex, "Exception in Machine Env Set variable " + item.Key.ToString());
                }
            }
            // If the user scope has no PATH, the machine PATH set in the first loop stays in
            // effect.
            foreach (System.Collections.DictionaryEntry item in idictUserEnv)
            {
                try
                {
                    if (item.Key.ToString().ToLower() == pathValueKeyword)
                    {
                        // Each variable that fails to set is logged and skipped; the rest still
                        // apply.
                        path += item.Value?.ToString();
                        Environment.SetEnvironmentVariable(item.Key.ToString(), path, EnvironmentVariableTarget.Process);
                    }

                    else
                    {
                        Environment.SetEnvironmentVariable(item.Key.ToString(), item.Value.ToString(), EnvironmentVariableTarget.Process);
                    }
                }
                catch (Exception ex)
                {
                    QLogger.LogException(ex, "Exception in User Set Env variable " + item.Key.ToString());
                }
            }
        }

        /// <summary>
        /// Finds the first component subkey whose ComponentName equals componentName exactly and
        /// collects its installed versions. It returns true on a match even when the list ends up
        /// empty or holds a null.
        /// </summary>
        public static bool CheckIfComponentInstalled(string componentName, out List<string> installedVersion)
        {
            installedVersion = new List<string>();
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                 RegistryView.Registry64))
                {
                    using (RegistryKey key = baseKey.OpenSubKey(Constants.BRIVETORRegistryComponents))
                    {
                        if (key != null)
                        {
                            foreach (string subKey in key.GetSubKeyNames())
                            {
                                RegistryKey plugInkey = key.OpenSubKey(subKey);
                                // Each subkey is read for ComponentName; a non-string value
                                // compares as null and never matches a non-null name.
                                if (plugInkey.GetValue("ComponentName") as string == componentName)
                                {
                                    QLogger.Log("Found {0}", componentName);
                                    // Only the string "1" enables multi-install mode; a missing
                                    // value, "0" or a non-string value such as a DWORD becomes the
                                    // single-version branch.
                                    var isMultipleInstall = plugInkey.GetValue("MultipleInstall", "0") as string;
                                    if (isMultipleInstall == "1")
                                    {
                                        QLogger.Log("isMultipleInstall {0}", isMultipleInstall);
                                        // In multi-install mode the versions come from a JSON
                                        // array of installation objects, one entry per version
                                        // field.
                                        var jsonString = plugInkey.GetValue("InstalledVersions", null) as string;
                                        if (!String.IsNullOrEmpty(jsonString))
                                        {
                                            QLogger.Log("jsonString {0}", jsonString);
                                            var installations =
                                                JsonConvert.DeserializeObject<List<Installation>>(jsonString);
                                            foreach (var install in installations)
                                            {
                                                QLogger.Log("version {0}", install.version);
                                                installedVersion.Add(install.version);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Adds the single Versions value, which may be null if
                                        // absent.
                                        installedVersion.Add(plugInkey.GetValue("Versions", null) as string);
                                    }

                                    // Any exception, including malformed JSON, is logged and leads
                                    // to false.
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                QLogger.Log(String.Format("Exception occurred: {0}", ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Downloads an installer to a new temp folder, runs it silently without reboot, and maps
        /// its exit code to success; download or launch failures fall through to the final error
        /// log and return false.
        /// </summary>
        public static Boolean DownloadDotNetFramework(string url)
        {
            string executionFilePath = "";
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    string executionFile = @"net462.exe";
                    // Each call gets a fresh random temp folder, so repeated downloads never
                    // collide; the folder is not removed afterwards.
                    executionFilePath = Path.Combine(CreateDownloadFolder(), executionFile);

                    // Sets TLS 1.2 process-wide through ServicePointManager, which affects every
                    // later connection made via that API.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    webClient.DownloadFile(url, executionFilePath);
                    if (System.IO.File.Exists(executionFilePath))
                    {
                        var argument = @"/q /norestart";
                        int exitcode;
                        // The path is quoted so a temp path containing spaces stays one token.
                        var ret = Shell.executeShellCommand("\"" + executionFilePath + "\"", argument, out exitcode, true);
                        if (ret)
                        {
                            if (exitcode == 0)  //success
                            {
                                return true;
                            }
                            else if (exitcode == 3010)
                            {
                                // Exit code 3010 is still reported as success, with a logged note
                                // that a restart is needed.
                                QLogger.Log("A system restart is needed to complete the installation of .Net framework 4.7.2");
                                return true;
                            }
                            else
                            {
                                QLogger.Log(string.Format("Error installing .Net framework 4.7.2. Error code {0}.", exitcode));
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                QLogger.Log(ex, "DownLoadFile exception");
                
            }
            // Also reached when the launch itself reports failure, so this message does not always
            // mean the download failed.
            QLogger.Log("Error downloading file: " + url + ".");
            return false;
        }

        /// <summary>
        /// Returns the name of the running Program
        /// </summary>
        /// <returns>Returns the name of the running Program</returns>
        public static string GetTheRunningProgramName()
        {
            try
            {
                // Replace removes ".exe" anywhere in the friendly name, not only at the end.
                return AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "");
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Couldn't get the running exe name");
            }
            return "unknown";
        }



        /// <summary>
        /// Returns the OS Name
        /// </summary>
        /// <returns>Returns the OS Name</returns>
        public static string GetTheOSName()
        {
            try
            {
                // Reads ProductName under the WOW6432Node path; a missing key or value raises an
                // exception that is logged and yields "Windows".
                return Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\Windows NT\\CurrentVersion").GetValue("ProductName").ToString();
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Couldn't get the OS name");
            }
            return "Windows";
        }


        /// <summary>
        /// Returns the data associated with this instance
        /// </summary>
        /// <returns>Returns the data associated with this instance</returns>
        public static CPUInfo GetCPUInfo()
        {
            try
            {
                // Queries WMI for the processor manufacturer and name.
                SelectQuery query = new SelectQuery("select Manufacturer, Name from Win32_Processor");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                ManagementObjectCollection cpus = searcher.Get();

                // Returns on the first processor in the collection, so on multi-socket machines
                // only one is reported.
                foreach (ManagementObject cpu in cpus)
                {
                    return new CPUInfo
                    {
                        CPUVendor = ((string)cpu["Manufacturer"]),
                        CPUName = ((string)cpu["Name"])
                    };
                }
            }
            catch(Exception ex)
            {
                QLogger.LogException(ex, "Exception while getting cpu info");
            }
            
            // Empty strings, not null, signal no result, so callers can use the fields without
            // null checks.
            return new CPUInfo { CPUVendor = "", CPUName ="" };
        }

        /// <summary>
        /// Returns the host name
        /// </summary>
        /// <returns>Returns the host name</returns>
        public static string GetHostname()
        {
            try
            {
                return Dns.GetHostName();
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Exception while getting host name");
            }
            return "";
        }

        /// <summary>
        /// Returns the Current Program version
        /// </summary>
        public static string GetTheRunningProgramVersion()
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).FileVersion;

            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Couldn't get the file version ");
            }
            return "0.0.0.0";
        }

        /// <summary>
        /// Sets BRIVETOR to UpgradePending, RevokePending, or Default State.
        /// </summary>
        /// <param name="key">Key corresponding to the Value to be Set</param>
        /// <param name="lockAction">Lock action to be done</param>
        /// <returns>Returns true if Lock State is Set successfully. Returns false if Operation failed.</returns>
        public static ResultCode setLockState(string key, LockState lockAction)
        {
            // Passes the lock action to the native API as its numeric value; any result other than
            // OK maps to SetLockStateFailed.
            if ((ResultCode)LimeApi.Lime_SetLockState(key, (uint)lockAction) != ResultCode.OK)
            {
                QLogger.Log(string.Format("Unable to {0} ", LockState.UNLOCK), lockAction);
                return ResultCode.SetLockStateFailed;
            }
            QLogger.Log("BRIVETOR State has been Set to {0}", lockAction);
            return ResultCode.OK;
        }

        /// <summary>
        /// Returns the lock state as UpgradePending, RevokePending or Default
        /// </summary>
        /// <param name="lockStatusMessage">Gets the lock status</param>
        /// <returns>Returns enum LockState</returns>
        public static LockState getLockState(out string lockStatusMessage)
        {
            // The native call fills a buffer of up to 65536 characters with JSON describing the
            // lock state.
            StringBuilder returnData = new StringBuilder(65536);
            LimeReturnCodes status = (PelsaNix.LIME.LimeApi.Lime_GetLockState(returnData, returnData.Capacity));
            // The JSON is parsed before the status is checked, so malformed output throws even
            // when the call reports failure.
            LockStateInfo lockStateInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<LockStateInfo>(returnData.ToString());
            if (status == LimeReturnCodes.LIME_SUCCESS)
            {
                QLogger.Log("Lock State: " + lockStateInfo.state + ", " + "Message: " + lockStateInfo.errorMessage);
                lockStatusMessage = lockStateInfo.errorMessage;
                return (LockState)lockStateInfo.state;
            }
            else
            {
                // On a failed call the state defaults to UNLOCK and the message explains that
                // default.
                lockStatusMessage = "Unable to Get the lock Status, Default to Unlocked";
                QLogger.Log(lockStatusMessage);
                return LockState.UNLOCK;
            }
        }

        /// <summary>
        /// Same download-and-run flow as the .NET installer, but only exit code 0 counts as
        /// success.
        /// </summary>
        public static Boolean DownloadVCRedisFramework(string url)
        {
            string executionFilePath = "";
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    string executionFile = @"VCRedis.exe";
                    executionFilePath = Path.Combine(CreateDownloadFolder(), executionFile);
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    webClient.DownloadFile(url, executionFilePath);
                    if (System.IO.File.Exists(executionFilePath))
                    {
                        var argument = @"/q /norestart";
                        int exitcode;
                        var ret = Shell.executeShellCommand("\"" + executionFilePath + "\"", argument, out exitcode, true);
                        if (ret)
                        {
                            if (exitcode == 0)  //success
                            {
                                return true;
                            }
                            else
                            {
                                QLogger.Log(string.Format("Error installing VC Runtime 2015-2022 Redistributable Error code {0}.", exitcode));
                                return false;                                
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                QLogger.Log(ex, "DownLoadFile exception");

            }
            QLogger.Log("Error downloading file: " + url + ".");
            return false;
        }

        private static string CreateDownloadFolder()
        {
            // GetRandomFileName yields a random name that is used here as a folder under the temp
            // path.
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Linux and OSX pass through; every other value, including Undefined, becomes Windows.
        /// </summary>
        public static TargetOS GetTargetOs(TargetOS newOSVal)
        {
            QLogger.Log("Target OS value {0}", newOSVal);

            if (newOSVal == TargetOS.Linux)
                return TargetOS.Linux;

            if (newOSVal == TargetOS.OSX)
                return TargetOS.OSX;


            return TargetOS.Windows;
        }

        public static string GetCatalogPathforOS(TargetOS newOSVal)
        {
            // Windows catalog is the default, so any value other than Linux or OSX selects it.
            var catalogPath = Constants.EditorWindowsCatalog;

            if (newOSVal == TargetOS.Linux)
                catalogPath = Constants.EditorLinuxCatalog;

            if (newOSVal == TargetOS.OSX)
                catalogPath = Constants.EditorOSXCatalog;

            QLogger.LogDebug("Catalog Path: {0}", catalogPath);

            return catalogPath;
        }

        /// <summary>
        /// Get Product Classification
        /// </summary>
        public static Boolean GetProductClassification(string productClassfication, out ProductClassification classification)
        {
            // Enum.TryParse here is case-sensitive and also accepts numeric strings, so "0" parses
            // to the enum's zero value.
            return Enum.TryParse<ProductClassification>(productClassfication, out classification);
        }
        /// <summary>
		/// is Clo Only Product
		/// </summary>
		public static bool IsCloOnlyProduct(string productClassfication)
        {
            try
            {
                // Hyphens become underscores because enum names cannot contain '-'; "Clo-only"
                // maps to Clo_only. Empty input is logged and returns false.
                if (String.IsNullOrEmpty(productClassfication))
                {
                    QLogger.LogError("Product Classification field is empty");
                    return false;
                }

                //replace - with _ to convert it to enum
                if(GetProductClassification(productClassfication?.Replace("-", "_"), out var classification)
                    && classification == ProductClassification.Clo_only)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "IsCloOnlyProduct : Exception occured");
            }

            return false;

        }

        /// <summary>
        /// Deletes only the files directly inside the folder; subfolders and the folder itself
        /// remain. The first failed delete stops the loop and returns false.
        /// </summary>
        public static bool EmptyDir(string folder)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(folder);
                // A missing folder makes GetFiles throw, which is logged and returns false.
                FileInfo[] files = di.GetFiles();

                foreach (FileInfo fi in files)
                    fi.Delete();
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex);
                return false;
            }
            return true;

        }
        public static bool EmptyDirRecursive(string folder)
        {
            try
            {
                foreach (string subfolder in Directory.GetDirectories(folder))
                {
                    // Recurses depth-first so each subfolder is emptied before its own emptiness
                    // check; the recursive result is ignored.
                    EmptyDirRecursive(subfolder);
                    if (Directory.GetFiles(subfolder).Length == 0 &&
                        Directory.GetDirectories(subfolder).Length == 0)
                        Directory.Delete(subfolder, false);
                }
                // The root folder is never deleted; the overall result is the file cleanup of the
                // root alone.
                return Util.EmptyDir(folder);
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Desrialize the encrypted scheduler file before creating a task
        /// </summary>
        /// <returns>Decrypted Json Object</returns>
        public static string DecryptFile(string filePath)
        {
            try
            {

                // Opens the file through QCCReader; a file that fails its validity check returns
                // null without reading.
                using (var qccReader = new QCCReader(filePath))
                {
                    if (!qccReader.isQCCValid)
                    {
                        QLogger.Log("The scheduler file is invalid. No task can be created from file");
                        return null;
                    }

                    // Returns the stored string payload; any read or format exception is logged
                    // and yields null.
                    return qccReader.ReadObject<string>(-1, true);
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "The scheduler file could not be read. No task will be created from file");
                return null;
            }

        }
        /// <summary>
        /// This function will encrypt the plain text file.
        /// Handling Jira:EPICTOOLSSE-110
        /// </summary>
        /// <returns>Returns true is encryption succeeds. Else false</returns>
        public static Boolean EncryptFile(string sourceFile)
        {
            // Writes the encrypted form to a temp file first, so the source is only replaced after
            // a successful write.
            var temporaryFileName = Path.GetTempFileName();
            bool FailedToWrite = false;
            try
            {
                using (var qccWriter = new QCCWriter(temporaryFileName))
                {
                    using (var sourceReader = new StreamReader(sourceFile))
                    {
                        var fileContents = sourceReader.ReadToEnd();
                        if (!qccWriter.WriteObject<string>(fileContents, true))
                        {
                            QLogger.Log("UnableToWrite");
                            FailedToWrite = true;
                        }
                    }
                }
                // On a failed write the temp file is removed and the source is left untouched.
                if (FailedToWrite == true)
                {
                    File.Delete(temporaryFileName);
                    return false;
                }
                // The source is deleted before the move because File.Move does not overwrite an
                // existing target.
                if (File.Exists(sourceFile))
                {
                    File.Delete(sourceFile);
                }
                if (File.Exists(temporaryFileName))
                {
                    // After the move the temp name no longer exists, so the following delete has
                    // nothing to remove.
                    File.Move(temporaryFileName, sourceFile);
                    File.Delete(temporaryFileName);
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Encryption failed with message - " + ex.Message);
                return false;
            }
            return true;
        }

        public static bool StringContains(this string source, string toCheck)
        {
            // Case-insensitive, culture-invariant search; a null source makes the lifted
            // comparison null >= 0, which is false.
            return source?.IndexOf(toCheck, StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Sorts version strings in place in semantic-version order and puts a single-space
        /// placeholder first. For ["1.10.0", " ", "1.2.0"] the result is [" ", "1.2.0", "1.10.0"].
        /// The same list instance is returned.
        /// </summary>
        public static List<string> SortVersionList(List<string> stringList)
        {
            try
            {
                if (stringList != null && stringList.Count > 0)
                {
                    List<SemVersion> list = new List<SemVersion>();
                    foreach (var stringVal in stringList)
                    {
                        // Only an exact single space is treated as the placeholder; empty or other
                        // whitespace strings go to SemVersion.Parse.
                        if(stringVal != " ")
                            list.Add(SemVersion.Parse(stringVal));
                    }

                    list.Sort(SemVersion.Compare);

                    // The list is cleared only after every entry parsed and sorted; a parse
                    // exception leaves it unchanged and is logged.
                    stringList.Clear();
                    stringList.Add(" ");

                    foreach (var version in list)
                    {
                        stringList.Add(version.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                QLogger.Log(ex, "Sort version list exception");
            }
            return stringList;
        }

        /// <summary>
        /// Maps the runtime's platform ID to the target OS enum; Unix is reported as Linux.
        /// </summary>
        public static TargetOS CurrentOSPlatform()
        {
            var OSValue =  Environment.OSVersion;
            switch(OSValue.Platform)
            {
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                    return TargetOS.Windows;
                case PlatformID.Unix:
                    return TargetOS.Linux;
                case PlatformID.MacOSX:
                    return TargetOS.OSX;
                default:
                    // Any other platform ID, such as Xbox or Other, yields Undefined.
                    return TargetOS.Undefined;
            }            
        }

        public static string SanitizeRegistryString(string name)
        {
            // Keeps only ASCII letters, digits, spaces, underscores and periods, so "My-App (x64)"
            // becomes "MyApp x64".
            return Regex.Replace(name, @"[^a-zA-Z0-9 _\.]", "");
        }
    }
}
