/*
 * Builds and reads self-extracting packages: an extractor executable followed by a payload aligned
 * to 8 bytes and a 64-byte SfxFooter recording where the payload starts and how long it is.
 * CreateSfx patches and unsigns a temporary copy of the extractor, writes extractor, gap, payload
 * and footer to the output, and then signs the output when a certificate is given. readFooter
 * looks for the footer in the last 64 bytes, or else just before an address read at a fixed
 * offset. isSFX and Extract both depend on it, and Extract copies the payload back out.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PelsaNix
{
    /// <summary>
    /// Explicit offsets fix the on-disk format regardless of field order in source: magic at 0,
    /// version at 8, payload length at 16, payload offset at 24, and a 32-byte padding array
    /// filling bytes 32 to 63.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 64)]
    public struct SfxFooter
    {
        [FieldOffset(0)]
        public ulong Magic;
        [FieldOffset(8)]
        public byte Version;
        [FieldOffset(9)]
        public byte reserved1;
        [FieldOffset(10)]
        public UInt16 reserved2;
        [FieldOffset(12)]
        public UInt32 reserved3;
        [FieldOffset(16)]
        public Int64 PayloadLength;
        [FieldOffset(24)]
        public Int64 PayloadOffset;
        [FieldOffset(32)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] padding;

        /// <summary>
        /// Checks only the magic; isSFX and Extract additionally reject a Version newer than
        /// SfxVersion.
        /// </summary>
        public bool isValid
        {
            get { return Magic == Sfx.SfxMagic; }
        }
    };

    public class Sfx
    {
        /// <summary>
        /// Written into every footer CreateSfx produces and compared with the Magic of every footer
        /// read back, so changing it would make packages built earlier unrecognisable.
        /// </summary>
        internal const long SfxMagic = 2402747724342184273; // Little-endian 'BRIVETOR2SFX!'
        /// <summary>
        /// Stamped into new footers; readers accept any footer whose version is at most this value.
        /// </summary>
        internal const byte SfxVersion = 2;

        /// <summary>
        /// CreateSfx hands FileMarker and SFXMarker to Util.PatchString as its two string
        /// arguments, and isSFXMarkerPresent inspects FileMarker alone.
        /// </summary>
        public static String FileMarker = "[BRIVETOR!SFX1]";
        public static String SFXMarker = "[BRIVETOR!SFX1]";

        /// <summary>
        /// Copies the extractor bytes into memory, patches them and writes them to a temp file,
        /// unsigning that copy if it is signed, so all edits go to the copy. Returns SigningFailed
        /// when unsigning fails, when cert is null or when signing fails, Exception on any throw,
        /// and OK only after a successful signature. The temp file is deleted in every case.
        /// </summary>
        public static ResultCode CreateSfx(String extractor, String payloadPath, String outputPath, byte[] cert, String certPwd, bool tag = true)
        {
            String tempExtractor = Path.GetTempFileName();
            try
            {
                QLogger.Log("Embedding SFX Extractor: " + extractor);
                byte[] extractorBytes = File.ReadAllBytes(extractor);
                bool isYPatched = Util.PatchString(extractorBytes, FileMarker, SFXMarker);
                File.WriteAllBytes(tempExtractor, extractorBytes);
                QLogger.Log("Patching BRIVETOR " + (isYPatched ? "success" : "failed"));
                if (Signing.isSigned(tempExtractor))
                {
                    // Unsign first
                    if (!Signing.Unsign(tempExtractor))
                    {
                        QLogger.LogError("Could not unsign SFX Extractor: " + extractor);
                        return ResultCode.SigningFailed;
                    }
                }
                FileInfo extractorInfo = new FileInfo(tempExtractor);
                FileInfo payloadInfo = new FileInfo(payloadPath);
                SfxFooter footer = new SfxFooter
                {
                    Magic = Sfx.SfxMagic,
                    Version = Sfx.SfxVersion,
                    PayloadLength = payloadInfo.Length,
                    PayloadOffset = extractorInfo.Length,
                    reserved1 = 0,
                    reserved2 = 0,
                    reserved3 = 0
                };
                Int64 prevSize = 0;
                byte[] footerBytes = Util.StructureToByteArray(footer);
                using (StreamReader reader = new StreamReader(tempExtractor))
                {
                    using (StreamReader payload = new StreamReader(payloadPath))
                    {
                        using (StreamWriter writer = new StreamWriter(outputPath))
                        {
                            reader.BaseStream.CopyTo(writer.BaseStream);
                            // Example: a 1,000,005-byte extractor gives position (125000 * 8) + 8
                            // = 1,000,008, leaving three gap bytes before the payload. A length
                            // that is already a multiple of 8 leaves the position at the end of
                            // the copied extractor.
                            if (reader.BaseStream.Length % 8 != 0) // Seek to align payload to 8 bytes offset
                                writer.BaseStream.Position = ((reader.BaseStream.Length / 8) * 8) + 8;
                            reader.BaseStream.Flush();
                            // prevSize is the aligned payload start, recorded before the payload
                            // is copied after it.
                            prevSize = writer.BaseStream.Position;
                            payload.BaseStream.CopyTo(writer.BaseStream);
                            // The payload starts at the aligned offset, not at the extractor's end.
                            footer.PayloadOffset = prevSize;
                            footerBytes = Util.StructureToByteArray(footer);
                            // The footer is the final block before signing, which is what
                            // readFooter's end-of-file read expects on an unsigned package.
                            writer.BaseStream.Write(footerBytes, 0, footerBytes.Length);
                        }
                    }
                    // The writer's using block has closed the output by now, so signing sees the
                    // complete file including the footer.
                    if (cert != null)
                    {
                        if (!Signing.Sign(outputPath, cert, certPwd))
                        {
                            QLogger.LogError("Failed to sign package file, please retry after few minutes. If issue still exists, please contact QPM team");
                            return ResultCode.SigningFailed;
                        }
                        else
                            QLogger.Log("Signed output package");
                        return ResultCode.OK;
                    }
                    QLogger.LogError("No certificate found for signature, package can't be signed, please contact QPM team");
                    return ResultCode.SigningFailed;
                }
            }
            catch (Exception e)
            {
                QLogger.Log(e, QLogOptions.SupressConsole);
                QLogger.LogError(e.Message, "Exception while creating the SFX");
                return ResultCode.Exception;
            }
            finally
            {
                File.Delete(tempExtractor);
            }

        }

        private static bool reSignExecutable(String exePath, Int64 payloadOffset)
        {
            try
            {
                using (FileStream stream = new FileStream(exePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    if (stream.Length > 0xfffff000 || stream.Length < payloadOffset + 32)
                        return false;
                    int pePointer = 0x118;
                    byte[] dwBytes = new byte[8];
                    stream.Position = pePointer;
                    if (stream.Read(dwBytes, 0, 8) != 8)
                    {
                        // Unable to read signature directory entry from optional header.
                        return false;
                    }
                    int sigAddress = BitConverter.ToInt32(dwBytes, 0);
                    int sigSize = BitConverter.ToInt32(dwBytes, 4);
                    if (sigAddress + sigSize != payloadOffset)
                    {
                        // Signature does not appear to be at end of file
                        return false;
                    }
                    stream.Position = sigAddress;
                    if (stream.Read(dwBytes, 0, 4) != 4)
                    {
                        // Unable to read length of signature from WIN_CERTIFICATE structure.
                        return false;
                    }
                    int certSize = BitConverter.ToInt32(dwBytes, 0);
                    if (certSize != sigSize)
                    {
                        // Size mismatch in signature
                        return false;
                    }
                    uint newSignatureAddress = (uint)(stream.Length - sigAddress);
                    byte[] newSignatureBytes = BitConverter.GetBytes(newSignatureAddress);
                    stream.Position = pePointer + 4;
                    stream.Write(newSignatureBytes, 0, 4);
                    stream.Position = sigAddress;
                    stream.Write(newSignatureBytes, 0, 4);
                    return true;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception re-signing EXE package");
            }
            return false;
        }

        /// <summary>
        /// Returns true for an existing file whose footer has the magic and a version not newer
        /// than SfxVersion. A missing file logs a warning, and any exception is logged; both give
        /// false.
        /// </summary>
        public static bool isSFX(String sfxPath)
        {
            try
            {
                if (!File.Exists(sfxPath))
                {
                    QLogger.LogWarning("File {0} does not exist", sfxPath);
                    return false;
                }
                SfxFooter footer = readFooter(sfxPath);
                return (footer.Magic == SfxMagic && footer.Version <= SfxVersion);
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occured during self-extractable package check for {0}", sfxPath);
            }
            return false;
        }

        /// <summary>
        /// Inspects only the static FileMarker string, not the contents of any package file.
        /// </summary>
        public static bool isSFXMarkerPresent()
        {
            return FileMarker.Contains("BRIVETOR") && FileMarker.Contains("SFX");
        }

        /// <summary>
        /// expectedSize starts as the current file length and is returned unchanged for a valid
        /// SFX. Otherwise it becomes the address plus size read at offset 0x118, and true means the
        /// marker check passes or that sum is positive and below the file length. Example: address
        /// 900000 and size 8000 on an 850000-byte file give 908000, so without the marker the
        /// result is false.
        /// </summary>
        public static bool isIncompleteSFX(String sfxPath, out Int64 expectedSize)
        {
            FileInfo info = new FileInfo(sfxPath);
            expectedSize = info.Length;
            if (isSFX(sfxPath))
            {
                // Valid SFX
                return false;
            }
            const int pePointer = 0x118;
            try
            {
                using (FileStream stream = new FileStream(sfxPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] dwBytes = new byte[8];
                    stream.Position = pePointer;
                    if (stream.Read(dwBytes, 0, 8) != 8)
                    {
                        // Unable to read signature directory entry from optional header.
                        return false;
                    }
                    int sigAddress = BitConverter.ToInt32(dwBytes, 0);
                    int sigSize = BitConverter.ToInt32(dwBytes, 4);
                    expectedSize = sigAddress + sigSize;
                }
                // Check if SFX marker is present in package
                if (isSFXMarkerPresent())
                    return true;
                return (expectedSize > 0 && expectedSize < info.Length);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Writes PayloadLength bytes starting at PayloadOffset to outputPath in blocks of at most
        /// 1 MB, shrinking the last block to the bytes left, so a 2.5 MB payload is copied as 1, 1
        /// and 0.5 MB. A wrong magic, a newer version, a read returning 0 early or any exception
        /// gives false, and the output file may then be left partly written.
        /// </summary>
        public static bool Extract(String sfxPath, String outputPath)
        {
            try
            {
                SfxFooter footer = readFooter(sfxPath);
                if (footer.Magic != SfxMagic || footer.Version > SfxVersion)
                    return false;
                using (StreamReader reader = new StreamReader(sfxPath))
                {
                    using (StreamWriter writer = new StreamWriter(outputPath))
                    {
                        reader.BaseStream.Seek(footer.PayloadOffset, System.IO.SeekOrigin.Begin);
                        long dataSize = footer.PayloadLength;
                        int copyblockSize = 1048576; // 1 mb copy block
                        byte[] bytearray = new byte[copyblockSize];
                        while (dataSize > 0)
                        {
                            if (copyblockSize > dataSize)
                                copyblockSize = (int)dataSize;
                            int length = reader.BaseStream.Read(bytearray, 0, copyblockSize);
                            if (length == 0) // Can't read anymore for some reason
                                return false;
                            writer.BaseStream.Write(bytearray, 0, length);
                            dataSize -= length;
                        }
                    }
                }
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns default(SfxFooter), whose Magic is 0, when the file is shorter than two footers
        /// (128 bytes) or anything throws, so callers test Magic rather than catching. It reads the
        /// last 64 bytes first; on a magic mismatch it reads a 32-bit address at offset 0x118 and
        /// takes the 64 bytes just before that address.
        /// </summary>
        public static SfxFooter readFooter(String sfxPath)
        {
            SfxFooter footer = default(SfxFooter);
            int footerSize = Marshal.SizeOf(typeof(SfxFooter));
            try
            {
                FileInfo info = new FileInfo(sfxPath);
                if (info.Length < footerSize * 2)
                {
                    // Definitely not a valid SFX
                    return footer;
                }
                byte[] footerBytes = new byte[footerSize];
                int readLen = 0;
                using (FileStream reader = new FileStream(sfxPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    reader.Seek(-footerSize, SeekOrigin.End);
                    readLen = reader.Read(footerBytes, 0, footerSize);
                    footer = Util.ByteArrayToStructure<SfxFooter>(footerBytes);
                    if (footer.Magic != SfxMagic)
                    {
                        // Even signed packages have footer embedded as last bits, to locate the footer, use the pe offset
                        int pePointer = 0x118;
                        byte[] dwBytes = new byte[8];
                        reader.Position = pePointer;
                        if (reader.Read(dwBytes, 0, 8) != 8)
                        {
                            return footer;
                        }
                        int sigAddress = BitConverter.ToInt32(dwBytes, 0);
                        // Example: an address of 500000 makes the second read cover bytes 499936
                        // to 499999.
                        reader.Position = sigAddress - footerSize;
                        readLen = reader.Read(footerBytes, 0, footerSize);
                        footer = Util.ByteArrayToStructure<SfxFooter>(footerBytes);
                    }
                }
            }
            catch { }
            return footer;
        }
    }
}
