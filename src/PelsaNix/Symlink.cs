/*
 * Detects, reads and creates file-system links through WinUtil native calls. Detection either
 * tests the ReparsePoint attribute or tries to read a link target. Target reading resolves
 * relative targets against the link's own folder. The create methods make the link path absolute
 * first and report success only when the native call returns true and the last Win32 error is
 * zero.
 */
using System;
using System.IO;

namespace PelsaNix
{
    public static class Symlink
    {
        public static bool isSymlink(FileInfo fi)
        {
            return isSymlink(fi.Attributes);
        }

        public static bool isSymlink(FileAttributes attributes)
        {
            // Any reparse point matches, so junctions and other reparse types also count as links
            // here.
            return (attributes & FileAttributes.ReparsePoint) > 0;
        }

        public static bool isSymlink(string path)
        {
            // Returns false both for non-links and for any path whose target can't be read,
            // because getTargetPath swallows every exception.
            return getTargetPath(path) != null;
        }

        public static string getTargetPath(string path, bool canonical = true)
        {
            try
            {
                bool isRelative;

                string target = WinUtil.getSymlinkPath(path, out isRelative);
                if (canonical & isRelative)
                {
                    // Trimming a trailing separator stops GetDirectoryName from returning the link
                    // path itself; for example, C:\a\link\ with target ..\b gives C:\a, then
                    // C:\a\..\b, canonised to C:\b.
                    string dir = Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar));
                    string tmp = Path.Combine(dir, target);
                    target = Path.GetFullPath(tmp); // canonize the target.
                }

                return target;
            }
            catch { } // passthrough

            return null;
        }

        public static bool createHardFileLink(string linkPath, string target)
        {
            linkPath = Path.GetFullPath(linkPath);
            // Both ends are made absolute against the current directory before the native call.
            target = Path.GetFullPath(target);

            bool isOK = WinUtil.CreateHardLink(linkPath, target, IntPtr.Zero);
            return isOK && (System.Runtime.InteropServices.Marshal.GetLastWin32Error() == 0);
        }

        public static bool createFileLink(string linkPath, string target, bool makeRelative = true)
        {
            linkPath = Path.GetFullPath(linkPath);

            if (makeRelative){
                // Without makeRelative the target is passed through unchanged, even when it is
                // relative.
                target = Util.GetRelativePath(target, linkPath);
            }

            bool isOK = WinUtil.CreateSymbolicLink(linkPath, target, (int)WinUtilConsts.SymbolicLink.File);
            return isOK && (System.Runtime.InteropServices.Marshal.GetLastWin32Error() == 0);
        }

        public static bool createDirLink(string linkPath, string target, bool makeRelative = true)
        {
            linkPath = Path.GetFullPath(linkPath);

            if (makeRelative)
            {
                target = Util.GetRelativePath(target, linkPath);
            }

            bool isOK = WinUtil.CreateSymbolicLink(linkPath, target, (int)WinUtilConsts.SymbolicLink.Directory);
            return isOK && (System.Runtime.InteropServices.Marshal.GetLastWin32Error() == 0);
        }
    }
}
