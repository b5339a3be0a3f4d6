/*
 * Captures a snapshot of one file or folder to be packaged: its ID, type, source and destination
 * paths, size, attributes, timestamps and install flags. Each constructor copies these from a
 * FileInfo or DirectoryInfo and uses the item's own name when no destination is given. If
 * Symlink.isSymlink accepts the attributes, the constructor then calls GetSymlinkTarget, which can
 * rewrite isFolder, Attributes and Filesize from the link target.
 */
using System;
using System.IO;
using System.Numerics;

namespace PelsaNix
{
    public class BRIVETORFileInfo
    {
        public int ID;

        public BRIVETORFileType FileType;

        public string SourcePath;

        public string DestPath;

        public bool isFolder;

        public long Filesize;

        public FileAttributes Attributes;

        public DateTime Modified;

        public DateTime Created;

        public bool Include;

        public bool DLLRegister;

        public bool AssemblyRegister;

        public bool NoOverwrite;

        public bool NoUninstall;

        /// <summary>
        /// True only when GetSymlinkTarget resolved a target, so a link whose target lookup
        /// returned null counts as not a symlink.
        /// </summary>
        public bool isSymlink
        {
            get { return symlinkTarget != null; }
        }
        public string symlinkTarget;

        public bool SymlinkOnly;

        public BRIVETORFileInfo()
        {
        }

        public BRIVETORFileInfo(int id, BRIVETORFileType fileType, FileInfo info, string destPath, bool noOverwrite = false) 
            : this()
        {
            this.ID = id;
            this.FileType = fileType;
            // Tests the Directory bit, so a FileInfo built over a folder path is still recorded as
            // a folder. Filesize then stays 0, because FileInfo.Length throws for directories.
            this.isFolder = (((uint)info.Attributes & (uint)FileAttributes.Directory) > 0);
            this.Filesize = this.isFolder ? 0 : info.Length;
            this.SourcePath = info.FullName;
            // A null destPath falls back to the bare name, so C:\src\app.exe becomes app.exe.
            this.DestPath = destPath ?? info.Name;
            this.Attributes = info.Attributes;
            this.Modified = info.LastWriteTime;
            this.Created = info.CreationTime;
            this.NoOverwrite = noOverwrite;
            if (Symlink.isSymlink(this.Attributes))
            {
                GetSymlinkTarget(this.SourcePath);
            }
        }

        public BRIVETORFileInfo(int id, BRIVETORFileType fileType, DirectoryInfo info, string destPath)
            : this()
        {
            this.ID = id;
            this.FileType = fileType;
            // Unlike the FileInfo overloads, this one leaves NoOverwrite and the other install
            // flags false.
            this.isFolder = true;
            this.Filesize = 0;
            this.SourcePath = info.FullName;
            this.DestPath = destPath ?? info.Name;
            this.Attributes = info.Attributes;
            this.Modified = info.LastWriteTime;
            this.Created = info.CreationTime;
            if (Symlink.isSymlink(this.Attributes))
            {
                GetSymlinkTarget(this.SourcePath);
            }
        }

        public BRIVETORFileInfo(int id, BRIVETORFileType fileType, FileInfo info, string destPath,
            bool include, bool dllRegister, bool assemblyRegister, bool noOverwrite, bool noUninstall)
            : this()
        {
            this.ID = id;
            this.FileType = fileType;
            // This overload always records a file, so info.Length is read and throws if the path
            // is not an existing file.
            this.isFolder = false;
            this.Filesize = this.isFolder ? 0 : info.Length;
            this.SourcePath = info.FullName;
            this.DestPath = destPath ?? info.Name;
            this.Attributes = info.Attributes;
            this.Modified = info.LastWriteTime;
            this.Created = info.CreationTime;
            this.Include = include;
            this.DLLRegister = dllRegister;
            this.AssemblyRegister = assemblyRegister;
            this.NoOverwrite = noOverwrite;
            this.NoUninstall = noUninstall;
            if (Symlink.isSymlink(this.Attributes))
            {
                GetSymlinkTarget(this.SourcePath);
            }
        }
        /// <summary>
        /// Runs after the attributes are copied, so it can override them from the target. A
        /// file-attributed link whose target is an existing directory ends with isFolder true, the
        /// Directory bit set and Filesize 0. A link to an existing file takes that file's length
        /// instead.
        /// </summary>
        private void GetSymlinkTarget(string path)
        {
            symlinkTarget = Symlink.getTargetPath(path, true);
            if (symlinkTarget != null)
            {
                if (!isFolder)
                {
                    isFolder = Directory.Exists(symlinkTarget);
                }
                if (isFolder)
                {
                    Attributes |= FileAttributes.Directory;
                }
                // A target that is neither a folder nor an existing file gets size 0.
                Filesize = (isFolder || !File.Exists(symlinkTarget)) ? 0 : new FileInfo(symlinkTarget).Length;
            }
        }
    }
}
