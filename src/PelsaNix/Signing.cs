/*
 * Reads and edits the Authenticode certificate table of a PE file in place.
 * SecurityDirectoryOffset follows the pointer at 0x3C to the "PE\0\0" signature and skips the
 * 20-byte COFF header. It then uses the optional header's magic to find the data directories and
 * returns the file offset of the fifth, 8-byte security entry. ReadDirectory reads that entry as a
 * table offset and size, which isSigned tests and Unsign clears. Sign does no parsing and hands
 * the work to signtool.
 */
using System;
using System.IO;

namespace PelsaNix
{
    /// <summary>
    /// Authenticode signatures of executables: the PE security directory says where the
    /// certificate table lies, which is at the end of the file.
    /// </summary>
    public static class Signing
    {
        /// <summary>
        /// Errors opening or reading the file are not caught here and reach the caller.
        /// </summary>
        public static bool isSigned(string exePath)
        {
            using (var stream = new FileStream(exePath, FileMode.Open, FileAccess.Read))
            {
                long entry = SecurityDirectoryOffset(stream);
                return entry > 0 && ReadDirectory(stream, entry).Item2 > 0;
            }
        }

        /// <summary>
        /// Removes the certificate table and clears its directory entry.
        /// </summary>
        public static bool Unsign(string exePath)
        {
            try
            {
                using (var stream = new FileStream(exePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    long entry = SecurityDirectoryOffset(stream);
                    if (entry <= 0)
                    {
                        // A file that is not a PE image is reported as a failure.
                        return false;
                    }
                    var directory = ReadDirectory(stream, entry);
                    if (directory.Item2 == 0)
                    {
                        // With no certificate table there is nothing to remove, and this counts as
                        // success.
                        return true;
                    }
                    stream.Position = entry;
                    // Eight zero bytes clear both the offset and the size of the entry.
                    stream.Write(new byte[8], 0, 8);
                    // The file is cut back only when the table runs to the end of the file.
                    // Otherwise only the entry is cleared and the table bytes stay in place.
                    if (directory.Item1 + directory.Item2 >= stream.Length)
                    {
                        stream.SetLength(directory.Item1);
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to remove the signature of {0}", exePath);
                return false;
            }
        }

        /// <summary>
        /// Signs with the PFX certificate through the Windows SDK's signtool.
        /// </summary>
        public static bool Sign(string exePath, byte[] certificate, string certPassword)
        {
            // GetTempFileName creates an empty file, and the finally block deletes it whether
            // signing succeeds or throws.
            string pfx = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(pfx, certificate);
                // The call succeeds only if signtool starts and exits with code 0.
                return Shell.executeShellCommand("signtool", $"sign /fd sha256 /f \"{pfx}\" /p \"{certPassword}\" \"{exePath}\"", out string output, out int exitCode)
                    && exitCode == 0;
            }
            finally
            {
                File.Delete(pfx);
            }
        }

        /// <summary>
        /// File offset of the security entry of the optional header's data directories, or -1.
        /// </summary>
        private static long SecurityDirectoryOffset(Stream stream)
        {
            // The reader is not disposed, because disposing a BinaryReader would close the
            // caller's stream.
            var reader = new BinaryReader(stream);
            // 0x40 bytes is the size of the DOS header, which holds the pointer at 0x3C.
            if (stream.Length < 0x40)
            {
                return -1;
            }
            stream.Position = 0x3C;
            long peHeader = reader.ReadInt32();
            // The bound makes sure the 2-byte magic at peHeader + 0x18 lies inside the file.
            if (peHeader <= 0 || peHeader + 0x18 + 2 > stream.Length)
            {
                return -1;
            }
            stream.Position = peHeader;
            if (reader.ReadUInt32() != 0x00004550) // "PE\0\0"
            {
                return -1;
            }
            long optionalHeader = peHeader + 4 + 20;
            stream.Position = optionalHeader;
            ushort magic = reader.ReadUInt16();
            // The magic 0x20b selects 112 bytes of fields before the directories, and any other
            // value selects 96. For example, a PE header at 0x80 puts the optional header at 0x98.
            // For 0x20b the directories then start at 0x108 and the security entry lies at 0x128.
            long directories = optionalHeader + (magic == 0x20b ? 112 : 96);
            return directories + 4 * 8;
        }

        private static Tuple<long, long> ReadDirectory(Stream stream, long entry)
        {
            var reader = new BinaryReader(stream);
            stream.Position = entry;
            // Item1 is the table's file offset and Item2 its size, each an unsigned 32-bit value.
            return Tuple.Create((long)reader.ReadUInt32(), (long)reader.ReadUInt32());
        }
    }
}
