/*
 * Builds a package on a writable, seekable stream. The first block written also emits the file
 * header and any cypher block. Every block is a header followed by a payload that is compressed
 * and/or encrypted through fresh stream layers, and the header is rewritten once the payload size
 * is known. Block start offsets collect in blockIndex. Close(true) or Dispose appends them as a
 * final index block, then patches BlockCount and IndexOffset into the header at offset 0, in the
 * layout QCCReader expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace PelsaNix
{
    public class QCCWriter : IDisposable
    {
        /// <summary>
        /// Must equal the reader's value, which checks it in each block header and in the cypher
        /// block signature.
        /// </summary>
        private const int QCCMagic = 725828433;

        private Stream qccStream = null;
        private CryptoStreamFixed cryptoStream = null;
        private GZipStream gZipStream = null;
        private Stream outputStream = null;
        private bool disposed = false;

        /// <summary>
        /// The first entry is the marker added with the file header; after it comes one header
        /// offset per block, so an entry's position equals its BlockID.
        /// </summary>
        private List<long> blockIndex = new List<long>();

        private QCCParameters qccParams;
        private QCCFileHeader fileHeader;
        /// <summary>
        /// The header is written lazily by the first block, because writing it needs the cypher
        /// block built from the parameters.
        /// </summary>
        private bool hasFileHeader;

        /// <summary>
        /// Supplies BlockIDs starting at 1 and also counts the index block written at close.
        /// </summary>
        private uint blocksWritten;

        /// <summary>
        /// The StreamWriter creates or truncates the file; only its base stream is kept, and it is
        /// closed by Close(true).
        /// </summary>
        public QCCWriter(string path, QCCParameters QCCParams = null) : this(new StreamWriter(path).BaseStream, QCCParams) {}

        public QCCWriter(Stream stream, QCCParameters QCCParams = null)
        {
            if (!stream.CanWrite)
            {
                throw new IOException("Stream is not writable");
            }

            // Seeking is required because block headers and the file header are overwritten after
            // their payloads are written.
            if (!stream.CanSeek)
            {
                throw new IOException("Stream is not seekable");
            }

            qccStream = stream;
            // The same default the reader uses, so default-written packages read back with
            // defaults.
            qccParams = QCCParams ?? new QCCParameters(true, CompressMethod.GZIP);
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
        /// Does not finalize the file; without Dispose or Close(true) the index and header counts
        /// are never written.
        /// </summary>
        ~QCCWriter()
        {
            Dispose(false);
        }

        private void createStreams()
        {
            Close(false);
            outputStream = qccStream;

            if (qccParams.Encryption != EncryptMethod.None)
            {
                Aes fAES = qccParams.AES;
                ICryptoTransform encryptor = qccParams.AES.CreateEncryptor(fAES.Key, fAES.IV);
                cryptoStream = new CryptoStreamFixed(outputStream, encryptor, CryptoStreamMode.Write);
                outputStream = cryptoStream;
            }

            if (qccParams.Compression != CompressMethod.None)
            {
                // Compression writes into the encryption layer, which writes into the file, so
                // data is compressed and then encrypted. leaveOpen keeps the crypto layer open
                // after the gzip layer closes.
                gZipStream = new GZipStream(outputStream, CompressionMode.Compress, true);
                outputStream = gZipStream;
            }
        }

        public void Close(bool all = true)
        {
            // The gzip layer is closed before the crypto layer so its trailing bytes pass through
            // encryption before the final block is sealed.
            if (gZipStream != null && gZipStream.CanWrite)
            {
                try
                {
                    gZipStream.Close();
                }
                catch
                { }
            }

            if (cryptoStream != null && cryptoStream.CanWrite)
            {
                try
                {
                    cryptoStream.Close();
                }
                catch
                { }
            }

            // FinalizeFile runs before the stream is closed; once the stream is closed CanWrite is
            // false, so a second Close(true) does not write a second index.
            if (all && qccStream != null && qccStream.CanWrite)
            {
                try
                {
                    FinalizeFile();
                    qccStream.Close();
                }
                catch
                { }
            }
        }
        private void FinalizeFile()
        {
            // Built before WriteStream adds the index block's own offset, so the index holds the
            // marker plus one offset per data block. Three blocks give 4 longs, the 32 bytes the
            // reader expects.
            byte[] blockIndexArray = blockIndex.SelectMany(i => BitConverter.GetBytes(i)).ToArray();
            // On a stream that started empty with no block written yet, this is 0 and the header
            // is produced inside the next call, so the reader sees no index.
            long indexPos = qccStream.Length;

            qccStream.Position = indexPos;

            using (MemoryStream ms = new MemoryStream(blockIndexArray))
            {
                // The index goes through the same compression and encryption and is counted in
                // blocksWritten, which is why the reader subtracts one from BlockCount.
                WriteStream(ms, (byte)PayloadType.Index);
            }

            if (qccStream.CanSeek)
            {
                fileHeader.BlockCount = blocksWritten;
                fileHeader.IndexOffset = indexPos;

                // Only the fixed header is rewritten; the cypher block after it keeps its length
                // and bytes.
                byte[] headerBytes = Util.StructureToByteArray(fileHeader);
                qccStream.Position = 0;
                qccStream.Write(headerBytes, 0, headerBytes.Length);
                qccStream.Flush();
            }
        }

        public bool WriteObject<T>(T obj, bool useXMLSerializer = true)
        {
            if (obj == null)
            {
                throw new ArgumentNullException();
            }

            using (MemoryStream memStream = new MemoryStream())
            {
                try
                {
                    if (useXMLSerializer)
                    {
                        new XmlSerializer(typeof(T)).Serialize(memStream, obj);
                    }
                    else
                    {
                        new BinaryFormatter().Serialize(memStream, obj);
                    }
                }
                catch (Exception ex)
                {
                    // A serialization failure is logged and returns false before any block is
                    // written.
                    QLogger.LogException(ex);
                    return false;
                }

                memStream.Position = 0;
                return WriteStream(memStream, (byte)PayloadType.Object);
            }
        }

        public bool WriteFile(string path)
        {
            using (StreamReader newTask = new StreamReader(path))
            {
                // Only the reader's base stream is used; disposing the reader closes the file.
                return WriteStream(newTask.BaseStream, (byte)PayloadType.File);
            }
        }

        public bool WriteStream(Stream inputStream)
        {
            return WriteStream(inputStream, (byte)PayloadType.Custom);
        }

        private bool WriteStream(Stream inputStream, byte payloadType)
        {
            if (!inputStream.CanRead)
            {
                throw new IOException("Input stream is not readable");
            }

            try
            {
                // Fresh layers for every block let each payload be decoded on its own, matching
                // the reader's per-block createStreams.
                createStreams();

                byte[] blockHeaderBytes = null;

                if (!hasFileHeader)
                {
                    blockHeaderBytes = GenerateFileHeader();
                    qccStream.Write(blockHeaderBytes, 0, blockHeaderBytes.Length);
                    hasFileHeader = true;
                }

                long startPos = qccStream.Position;
                // Records where this block's header starts; with the marker at position 0, this
                // entry's position equals the BlockID assigned next.
                blockIndex.Add(startPos);

                // OriginalSize is the input's whole Length while copying starts at its current
                // position, so the input must be seekable and rewound. PayloadSize 0 is a
                // placeholder.
                QCCBlockHeader block = new QCCBlockHeader
                {
                    Magic = QCCMagic,
                    BlockID = ++blocksWritten,
                    OriginalSize = inputStream.Length,
                    PayloadSize = 0,
                    PayloadType = payloadType,
                    PayloadVersion = 0,
                    CompressionType = 0,
                    Reserved1 = 0,
                    Reserved2 = 0
                };

                blockHeaderBytes = Util.StructureToByteArray(block);

                qccStream.Write(blockHeaderBytes, 0, blockHeaderBytes.Length);
                qccStream.Flush();

                long payloadStartPos = qccStream.Position;

                inputStream.CopyTo(outputStream, 1048576);

                // Closing the gzip layer flushes its remaining output into the crypto layer, and
                // FlushFinalBlock writes the last padded AES block; both must finish before the
                // payload length is measured.
                if (gZipStream != null)
                {
                    gZipStream.Close();
                }
                if (cryptoStream != null)
                {
                    cryptoStream.FlushFinalBlock();
                }

                if (qccStream.CanSeek)
                {
                    // The payload size is measured from the file length, the header is rewritten
                    // in place, and the stream returns to the end for the next block.
                    block.PayloadSize = qccStream.Length - payloadStartPos;
                    blockHeaderBytes = Util.StructureToByteArray(block);

                    qccStream.Position = startPos;
                    qccStream.Write(blockHeaderBytes, 0, blockHeaderBytes.Length);
                    qccStream.Position = qccStream.Length;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as false; the layers are still closed in the
                // finally block.
                QLogger.Log(ex, QLogOptions.SupressConsole);
                QLogger.LogError(ex.Message, "Exception while creating the Package");
                return false;
            }
            finally
            {
                Close(false);
            }

            return true;
        }

        private byte[] GenerateFileHeader()
        {
            byte[] cypherBlock = GenerateCypherBlock();

            if(qccParams.Encryption == EncryptMethod.RSA)
            {
                // The cypher block is encrypted with the public key in RSAKey; the reader needs
                // the matching private key.
                cypherBlock = RSA.Encrypt(qccParams.RSAKey, cypherBlock);
            }

            // The marker takes position 0 so that block IDs, which start at 1, index the list
            // directly.
            blockIndex.Add(QCCParameters.QCCMagicLong);
            // BlockCount and IndexOffset are placeholders that FinalizeFile fills in at close.
            fileHeader = new QCCFileHeader()
            {
                Magic = QCCMagic,
                Version = 49,
                EncryptionType = (byte)qccParams.Encryption,
                EncryptionKeyID = qccParams.EncryptionKeyID,
                CompressionType = (byte)qccParams.Compression,
                CypherLen = (ushort)(cypherBlock == null ? 0 : cypherBlock.Length),
                BlockCount = 0,
                IndexOffset = 0,
                HeaderLen = 0,
                Reserved1 = 0,
                Reserved2 = 0,
                Reserved3 = 0
            };

            fileHeader.HeaderLen = (ushort)Marshal.SizeOf(typeof(QCCFileHeader));

            byte[] resultArray = Util.StructureToByteArray(fileHeader);
            if (cypherBlock != null)
            {
                resultArray = resultArray.Concat(cypherBlock).ToArray();
            }
            return resultArray;
        }

        /// <summary>
        /// Returns null when there is no encryption, which makes CypherLen 0 so the reader skips
        /// the block.
        /// </summary>
        private byte[] GenerateCypherBlock()
        {
            byte[] cypherBlockBytes = null;

            if (qccParams.Encryption != EncryptMethod.None)
            {
                QCCCypherBlock cypherBlock = new QCCCypherBlock();
                cypherBlock.Init();
                cypherBlock.Signature = QCCMagic;
                cypherBlock.isDefaultKey = qccParams.isDefaultKey;

                Aes aes = qccParams.AES;
                // The IV is always stored; without RSA it is stored unencrypted.
                if (aes.IV != null)
                {
                    cypherBlock.IVLen = (byte)aes.IV.Length;
                    Array.Copy(aes.IV, cypherBlock.AESIV, aes.IV.Length);
                }
                // The key is stored only under RSA, so for other encryption the reader has to get
                // the key from its own parameters.
                if (aes.Key != null && qccParams.Encryption == EncryptMethod.RSA)
                {
                    cypherBlock.KeyLen = (byte)aes.Key.Length;
                    Array.Copy(aes.Key, cypherBlock.AESKey, aes.Key.Length);
                }

                cypherBlockBytes = Util.StructureToByteArray(cypherBlock);
            }

            return cypherBlockBytes;
        }
    }
}
