/*
 * Opens a package from a plain file or from the payload region of a self-extracting .exe. It
 * checks the fixed file header and any cypher block, loads the block index, and then reads blocks
 * in sequence or by ID. Initialize runs ReadFileHeader, ReadIndex and ReadBlockHeader in that
 * order, each relying on state the one before leaves, and any failure leaves isQCCValid false.
 * nextBlock holds the header just read, with the stream placed at the start of that block's
 * payload. Each ReadToStream decodes the payload through fresh decrypt and gunzip layers and then
 * reads the next header; reaching the index block counts as the end of the data.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;

namespace PelsaNix
{
    public class QCCReader : IDisposable
    {
        /// <summary>
        /// Same value the writer puts in every block header and in the cypher block signature; a
        /// mismatch in either makes the read fail.
        /// </summary>
        private const int QCCMagic = 725828433;

        private Stream qccStream = null;
        private CryptoStreamFixed cryptoStream = null;
        private GZipStream gZipStream = null;
        private Stream inputStream = null;
        private bool disposed = false;

        private QCCParameters qccParams;

        public bool isQCCValid { get; private set; }

        public uint BlockCount { get; private set; }
        /// <summary>
        /// Also true when the next header is the index block, which the writer appends last and
        /// which holds no caller data, so a loop reading until isEOF stops before it.
        /// </summary>
        public bool isEOF => qccStream == null || qccStream.Position >= qccStream.Length || isIndex;
        public bool isIndex => hasNextBlock && nextBlock.PayloadType == (byte)PayloadType.Index;
        /// <summary>
        /// Set true while ReadIndex runs and left true only when the header announces an index that
        /// cannot be loaded.
        /// </summary>
        public bool isIncomplete { get; private set;}

        /// <summary>
        /// Entry 0 is the marker checked in ReadIndex and entry i is the offset of the header of
        /// block ID i, so valid IDs run from 1 to Count - 1; null when there is no index.
        /// </summary>
        private List<long> blockIndex;
        /// <summary>
        /// -1 stands for "no index"; ReadFileHeader maps any header offset of zero or less to it.
        /// </summary>
        private long indexOffset = -1;

        public QCCBlockHeader nextBlock { get; private set; }
        /// <summary>
        /// False after any failed header read, because ReadBlockHeader clears nextBlock before it
        /// reads.
        /// </summary>
        public bool hasNextBlock => nextBlock.Magic == QCCMagic;

        public QCCReader(string path, QCCParameters QCCParams = null)
        {
            // The extension test ignores case; if the footer is not valid, the code falls through
            // and opens the whole file as a plain package.
            if (path.ToLower().EndsWith(".exe"))
            {
                SfxFooter footer = Sfx.readFooter(path);
                if(footer.isValid)
                {
                    // Reads only the payload region the footer describes, so the package inside
                    // the executable is parsed as if it were a file of its own.
                    Initialize(new FileSubStream(path, footer.PayloadOffset, footer.PayloadLength), QCCParams);
                    return;
                }
            }
                
            Initialize(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), QCCParams);
        }

        private bool Initialize(Stream stream, QCCParameters QCCParams = null)
        {
            if (!stream.CanRead)
            {
                throw new IOException("Stream is not readable");
            }

            qccStream = stream;
            
            // The default matches the writer's default, so a package written with default
            // parameters reads back with default parameters.
            qccParams = QCCParams ?? new QCCParameters(true, CompressMethod.GZIP);

            // The order matters: ReadFileHeader sets isQCCValid, which ReadBlockHeader requires,
            // and fills BlockCount and indexOffset for ReadIndex. ReadIndex then restores the
            // position to just after the header, so the last call reads the first block's header.
            isQCCValid = ReadFileHeader() && ReadIndex() && ReadBlockHeader();

            return isQCCValid;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Close(true);
                }
            }
            disposed = true;
        }

        /// <summary>
        /// Only marks the reader disposed; streams are closed only through Dispose or Close.
        /// </summary>
        ~QCCReader()
        {
            Dispose(false);   
        }

        private void createStreams()
        {
            // Ends the layers left from the previous block but keeps the underlying package stream
            // open.
            Close(false);
            inputStream = qccStream;

            // A new decryptor is built for every block because the writer encrypts each payload
            // from a fresh encryptor with the same key and IV.
            if (qccParams.Encryption != EncryptMethod.None)
            {
                Aes fAES = qccParams.AES;
                ICryptoTransform decryptor = qccParams.AES.CreateDecryptor(fAES.Key, fAES.IV);
                cryptoStream = new CryptoStreamFixed(qccStream, decryptor, CryptoStreamMode.Read);
                inputStream = cryptoStream;
            }

            if (qccParams.Compression != CompressMethod.None)
            {
                // Gunzip sits on top of decryption, the reverse of the writer's
                // compress-then-encrypt. leaveOpen keeps the crypto layer alive so Close can end
                // it separately.
                gZipStream = new GZipStream(inputStream, CompressionMode.Decompress, true);
                inputStream = gZipStream;
            }
        }

        public bool SeekBlock(int blockID)
        {
            try
            {
                // ID 0 is the marker slot and is rejected. With 3 data blocks the index holds 4
                // entries, so IDs 1 to 3 pass and 4 does not; without an index every ID fails.
                if (blockID > 0 && blockIndex != null && blockID < blockIndex.Count)
                {
                    qccStream.Position = blockIndex[blockID];
                    return ReadBlockHeader();
                }
            }
            catch { }
            return false;
        }

        private bool ReadFileHeader()
        {
            QCCFileHeader header = new QCCFileHeader();
            int headerLen = Marshal.SizeOf(typeof(QCCFileHeader));
            byte[] headerBytes = new byte[headerLen];

            // Cleared first so that a rejected header leaves the package invalid. It is set true
            // before ReadIndex runs, because ReadBlockHeader refuses to read while it is false.
            isQCCValid = false;

            try
            {
                if (qccStream.Read(headerBytes, 0, headerLen) != headerLen)
                {
                    return false;
                }

                header = Util.ByteArrayToStructure<QCCFileHeader>(headerBytes);

                if (!qccParams.LoadFileHeader(header))
                {
                    return false;
                }

                BlockCount = header.BlockCount;
                // An offset of zero or less means the package has no index.
                indexOffset = header.IndexOffset > 0 ? header.IndexOffset : -1;

                if (indexOffset > 0)
                {
                    // The writer counts the index block itself in BlockCount, so one is taken off
                    // to give the number of data blocks; a header count of 4 becomes 3.
                    BlockCount--;
                }
                
                // The cypher block follows the fixed header directly; CypherLen is 0 when the
                // package is not encrypted.
                if (header.CypherLen > 0)
                {
                    headerBytes = new byte[header.CypherLen];
                    if (qccStream.Read(headerBytes, 0, header.CypherLen) != header.CypherLen)
                    {
                        return false;
                    }

                    if (qccParams.Encryption == EncryptMethod.RSA)
                    {
                        if (qccParams.RSAKey == null)
                        {
                            return false;
                        }

                        // A wrong private key makes the RSA decryption throw, and the catch below
                        // turns that into a false result.
                        headerBytes = RSA.Decrypt(qccParams.RSAKey, headerBytes);
                    }

                    QCCCypherBlock cypherBlock = new QCCCypherBlock();
                    cypherBlock.Init();
                    cypherBlock = Util.ByteArrayToStructure<QCCCypherBlock>(headerBytes);

                    // The signature check catches a cypher block that decrypted with the wrong key
                    // or parsed from damaged bytes.
                    if (cypherBlock.Signature != QCCMagic)
                    {
                        return false;
                    }

                    if (!qccParams.LoadCypherBlock(cypherBlock))
                    {
                        return false;
                    }
                }

                isQCCValid = true;
                return true;
            }
            catch { }
            return false;
        }

        private bool ReadBlockHeader(int id = -1)
        {
            QCCBlockHeader header = new QCCBlockHeader();
            int headerLen = Marshal.SizeOf(typeof(QCCBlockHeader));
            byte[] headerBytes = new byte[headerLen];

            // Cleared before any check so that every failure path leaves hasNextBlock false.
            nextBlock = header;

            // Because nextBlock was just cleared, isIndex is false here, so this test reduces to
            // "package valid and stream not at its end".
            if (!isQCCValid || (isEOF && !isIndex))
            {
                return false;
            }

            try
            {
                if (id > 0 && !SeekBlock(id))
                {
                    return false;
                }

                if (qccStream.Read(headerBytes, 0, headerLen) != headerLen)
                {
                    return false;
                }

                header = Util.ByteArrayToStructure<QCCBlockHeader>(headerBytes);

                // A wrong magic means the stream does not sit on a block header, so the header is
                // not accepted.
                if (header.Magic != QCCMagic)
                {
                    return false;
                }

                nextBlock = header;
                return true;
            }
            catch { }
            // After an exception the header is zeroed so that no partly parsed header is reported
            // as the next block.
            header.Magic = 0;
            header.BlockID = 0;
            nextBlock = header;
            return false;
        }

        private bool ReadIndex()
        {
            // Stays true only if the index exists but fails one of the checks below.
            isIncomplete = true;

            // Skipped when the header names no index or no data blocks; such a package counts as
            // complete.
            if (indexOffset > 0 & BlockCount != 0)
            {
                // Holds one offset per data block plus the leading marker. For 3 data blocks that
                // is 3 * 8 + 8 = 32 bytes.
                int indexDataLen = (int)(BlockCount * sizeof(long)) + (1 * sizeof(long));
                // Saved so that the finally block returns the stream to just past the header and
                // cypher block, where the first block header starts.
                long currentPos = qccStream.Position;

                try
                {
                    if (qccStream.Length < indexOffset )
                    {
                        return false;
                    }

                    qccStream.Position = indexOffset;

                    if (!ReadBlockHeader())
                    {
                        return false;
                    }
                    
                    // The index payload must decode to exactly the expected size, so an index that
                    // disagrees with BlockCount is rejected.
                    if (!isIndex || nextBlock.OriginalSize != indexDataLen)
                    {
                        return false;
                    }

                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Decodes the index like any other block. ReadToStream then reads whatever
                        // follows the index, but that result is discarded when the position is
                        // restored and Initialize reads the first header again.
                        if (!ReadToStream(ms))
                        {
                            return false;
                        }

                        byte[] indexData = ms.ToArray();
                        // Splits the bytes into 8-byte values with BitConverter, the same byte
                        // order the writer's GetBytes produced.
                        blockIndex = Enumerable.Range(0, indexData.Length / sizeof(long)).Select(i => BitConverter.ToInt64(indexData, (sizeof(long) * i))).ToList();


                        if (blockIndex[0] != QCCParameters.QCCMagicLong)
                        {
                            blockIndex = null;
                            return false;
                        }
                    }

                    isIncomplete = false;
                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    qccStream.Position = currentPos;
                }
            }

            isIncomplete = false;
            return true;
        }

        /// <summary>
        /// Closes the decoding layers and closes the package stream only when all is true.
        /// Exceptions from closing are swallowed so that ending a broken layer does not throw.
        /// </summary>
        public void Close(bool all = true)
        {
            if (cryptoStream != null && cryptoStream.CanRead)
            {
                try
                {
                    cryptoStream.Close();
                }
                catch
                { }
            }
            if (gZipStream != null && gZipStream.CanRead)
            {
                try
                {
                    gZipStream.Close();
                }
                catch
                { }
            }

            if (all && qccStream != null && qccStream.CanRead)
            {
                try
                {
                    qccStream.Close();
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Returns default(T) when the block cannot be read; a blockID of -1 reads the block that
        /// nextBlock describes.
        /// </summary>
        public T ReadObject<T>(int blockID = -1, bool useXMLSerializer = true)
        {
            T readObject = default(T);

            using (MemoryStream memStream = new MemoryStream())
            {
                if (!ReadToStream(memStream, blockID))
                {
                    return readObject;
                }

                // Rewound because ReadToStream leaves the memory stream positioned after the data
                // it wrote.
                memStream.Position = 0;

                if (useXMLSerializer)
                {
                    readObject = (T)new XmlSerializer(typeof(T)).Deserialize(memStream);
                }
                else
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
                    // The binder limits which types the payload can make the formatter create.
                    formatter.Binder = new ObjectTypeBinder(typeof(T));
                    readObject = (T)formatter.Deserialize(memStream);
                }

                return readObject;
            }
        }

        /// <summary>
        /// Lets the binary formatter make only the object's own types, this program's, and the
        /// public types of System and its generic collections, so a package names no other type.
        /// </summary>
        private class ObjectTypeBinder : SerializationBinder
        {
            private readonly Type objectType;

            public ObjectTypeBinder(Type objectType)
            {
                this.objectType = objectType;
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Resolves the type from the names stored in the payload; a name that cannot be
                // resolved yields null and is rejected below.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                // && binds tighter than ||, so the public, non-delegate and namespace tests apply
                // only to types from the core library. objectType and any type in this program's
                // assembly pass without them.
                if (type == null || !(type == objectType || type.Assembly == typeof(QCCReader).Assembly || type.Assembly == typeof(object).Assembly
                    && type.IsPublic && !typeof(Delegate).IsAssignableFrom(type) && (type.Namespace == "System" || type.Namespace == "System.Collections.Generic")))
                {
                    throw new SerializationException("The package holds a type that is not read: " + typeName);
                }
                return type;
            }
        }

        public bool ReadToFile(string path, int blockID = -1)
        {
            // The StreamWriter creates or truncates the file, only its BaseStream receives the
            // bytes, and disposing the writer closes the file.
            using (StreamWriter newTask = new StreamWriter(path))
            {
                return ReadToStream(newTask.BaseStream, blockID);
            }
        }

        public bool ReadToStream(Stream outputStream, int blockID = -1)
        {
            // A positive blockID jumps through the index first; otherwise the block already in
            // nextBlock is read.
            if (blockID > 0 && !SeekBlock(blockID))
            {
                return false;
            }

            if(!outputStream.CanWrite)
            {
                throw new IOException("Stream is not writable");
            }

            if (!hasNextBlock || !isQCCValid)
            {
                return false;
            }

            // The whole stored payload must lie inside the stream, which rejects a package cut
            // short before the decoding starts.
            if (qccStream.Position + nextBlock.PayloadSize > qccStream.Length)
            {
                return false;
            }

            bool success = false;

            try
            {
                createStreams();

                byte[] buffer = new byte[1048576];
                // The output stream must report a Position, because the bytes written are measured
                // from it.
                long startPos = outputStream.Position;
                long currentPos = qccStream.Position;
                long toRead = nextBlock.OriginalSize;

                while (toRead > 0)
                {
                    // Copies at most 1 MiB per pass. For OriginalSize 2,500,000 the passes are
                    // 1,048,576, 1,048,576 and 402,848 bytes.
                    long readChunk = buffer.Length < toRead ? buffer.Length : toRead;
                    int read = inputStream.Read(buffer, 0, (int)readChunk);
                    // A read of 0 before OriginalSize bytes have been decoded means the payload
                    // ended early.
                    if (read == 0)
                    {
                        return false;
                    }

                    outputStream.Write(buffer, 0, read);
                    toRead -= read;
                }
                // The decrypt and gunzip layers may read ahead of or stop short of the stored
                // payload, so the position is set from PayloadSize to land exactly on the next
                // header.
                qccStream.Position = (currentPos + nextBlock.PayloadSize);
                // An empty block counts as a success even though no bytes were written.
                success = (nextBlock.OriginalSize == 0 || (outputStream.Position - startPos == nextBlock.OriginalSize));
            }
            catch { isQCCValid = false; }
            finally
            {
                Close(false);
            }

            // Advances nextBlock to the following header, or to the index block, at which point
            // isEOF becomes true.
            ReadBlockHeader();
            return success;
        }
    }

    /// <summary>
    /// Fixed byte layout stored right after the file header. KeyLen and IVLen tell how many bytes
    /// of the 32-byte AESKey and AESIV arrays are in use.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct QCCCypherBlock
    {
        [FieldOffset(0)]
        public int Signature;
        [FieldOffset(4)]
        public byte KeyLen;
        [FieldOffset(5)]
        public byte IVLen;
        [FieldOffset(6)]
        public bool isDefaultKey;
        [FieldOffset(7)]
        public byte Reserved;
        
        [FieldOffset(8)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] AESKey;

        [FieldOffset(40)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] AESIV;

        /// <summary>
        /// The arrays must exist at their full 32-byte size before the struct is marshalled to
        /// bytes, as the writer does after Init.
        /// </summary>
        public void Init() { KeyLen = IVLen = 0; Signature = 0; Reserved = 0; AESKey = new byte[32]; AESIV = new byte[32]; }
    }
}
