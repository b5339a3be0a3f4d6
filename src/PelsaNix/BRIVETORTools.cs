/*
 * Gathers shared types for package handling. Node is a package entry with version bounds and child
 * links, and PackageInfo is a bag of package details. A CryptoStream subclass finishes its final
 * block when disposed, and QCCParameters carries the compression and encryption settings for QCC
 * data. QCCParameters keeps its Aes object and Encryption method in step: assigning a key raises
 * Encryption from None to AES256. LoadFileHeader and LoadCypherBlock fill the settings from a
 * parsed header and cipher block after checking the magic value.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO.Compression;
using System.ServiceModel;
using System.Configuration.Install;
using System.Linq;
using System.Text;
using System.ComponentModel.Design;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.Drawing;

namespace PelsaNix
{
    /// <summary>
    /// Children grow through AddChild; Visited is the one settable flag and starts false.
    /// </summary>
    public class Node
    {
        public List<Node> Children { get; set; }
        public string Name { get; }
        public Guid GUID { get; }
        public string MinVersion { get; }
        public string MaxVersion { get; }
        public bool IsRoot { get; }
        public bool Visited { get; set; }
        public bool CanBeUnInstalled { get; }
        public bool Embed { get; }
        public string Condition { get; }

        /// <summary>
        /// Builds a root node that has only a minimum version. MaxVersion and Condition stay null,
        /// and Embed and CanBeUnInstalled stay false.
        /// </summary>
        public Node(string packageName, Guid guid, string version)
        {
            Name = packageName;
            GUID = guid;
            MinVersion = version;
            Children = new List<Node>();
            IsRoot = true;
            Visited = false;
        }

        /// <summary>
        /// IsRoot defaults to false here, so a node built this way is not a root unless the caller
        /// says so.
        /// </summary>
        public Node(string packageName, Guid guid, string minVer, string maxVer, bool Embed, string Condition, bool Uninstall, bool IsRoot = false)
        {
            Name = packageName;
            GUID = guid;
            MinVersion = minVer;
            MaxVersion = maxVer;
            this.Embed = Embed;
            this.Condition = Condition;
            CanBeUnInstalled = Uninstall;
            Children = new List<Node>();
            this.IsRoot = IsRoot;
            Visited = false;           
        }

        public void AddChild(Node node)
        {
            Children.Add(node);
        }
    }

    public class PackageInfo
    {
        public string displayName { get; set; }

        public string productName { get; set; }

        public string componentName { get; set; }

        public string featureName { get; set; }

        public string installLocation { get; set; }

        public string installLocationRoot { get; set; }

        public string PackageFile { get; set; }

        public string Description { get; set; }

        public string Icon { get; set; }

        public string Version { get; set; }

        public string NewerVersion { get; set; }

        public string DateInstalledOn { get; set; }

        public Guid GUID { get; set; }

        public Guid ComponentGUID { get; set; }

        public Guid FeatureGUID { get; set; }

        public string branch { get; set; }
    
        public string publishedDate { get; set; }

        public string publisher { get; set; }

        public string Size { get; set; }

        public string releaseNote { get; set; }

        public string URL { get; set; }

        public string userGuide { get; set; }

        public string repoPath { get; set; }

        public string subtitle { get; set; }

        public string fileTokens { get; set; }

        public Guid productID { get; set; }

        public ComponentType componentType { get; set; }

        public bool isMultiversion { get; set; }

        public bool isAutoUpdateEnabled { get; set; }

        public bool isAutoUpdateOptional { get; set; }

        public UpdateLevel updateLevel { get; set; }

        public UpdateSchedule updateSchedule { get; set; }

        public DateTime updateDeadlineUTC { get; set; }

        public int notificationDuration { get; set; }

        public bool updateOfflineOnly { get; set; }

        public InstallType installType { get; set; }

        public bool isMultipleInstall { get; set; }

        public List<Installation> Installations { get; set; }
    }

    internal class CryptoStreamFixed : CryptoStream
    {
        public CryptoStreamFixed(Stream stream, ICryptoTransform transform, CryptoStreamMode mode) : base(stream, transform, mode) { }

        /// <summary>
        /// Flushes the final block first if that has not happened, so the padding is written even
        /// when the caller only disposes the stream.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!HasFlushedFinalBlock) FlushFinalBlock();
            base.Dispose(false);
        }
    }

    public class QCCParameters
    {

        /// <summary>
        /// A header is accepted only when its Magic equals this value, and a cipher block only when
        /// its Signature does.
        /// </summary>
        internal const int QCCMagic = 725828433;
        /// <summary>
        /// The highest header version LoadFileHeader accepts; newer versions are rejected.
        /// </summary>
        internal const byte QCCVersion = 49;
        internal static long QCCMagicLong { get; } = 3117409382967755601L;

        public CompressMethod Compression { get; set; }

        public EncryptMethod Encryption { get; set; }

        public byte EncryptionKeyID { get; set; }

        /// <summary>
        /// Assigning AES goes through setAESKey. A null value therefore creates a random key, and
        /// an Encryption of None is raised to AES256.
        /// </summary>
        Aes _aes; public Aes AES { get => _aes; set => setAESKey(value); }

        public string RSAKey { get; set; }

        /// <summary>
        /// True only while the key came from defaultyek. LoadCypherBlock clears it and sets it
        /// again only when the block asks for the default key.
        /// </summary>
        internal bool isDefaultKey = false;

        static string defaultyek = "REPLACE_WITH_32_CHAR_DEFAULT_KEY";

        public QCCParameters(CompressMethod compression = CompressMethod.GZIP)
        {
            this.Compression = compression;
            this.Encryption = EncryptMethod.None;
        }

        public QCCParameters(bool DefaultAESKey, CompressMethod compression = CompressMethod.GZIP)
        {
            this.Compression = compression;
            this.Encryption = EncryptMethod.AES256;
            this.isDefaultKey = DefaultAESKey;
            // With true, the key is loaded from defaultyek and the IV stays random; with false,
            // both key and IV are random.
            this.setAESKey(DefaultAESKey ? defaultyek : null, null);
        }

        public QCCParameters(Aes AESKey, CompressMethod compression = CompressMethod.GZIP)
        {
            this.Compression = compression;
            this.Encryption = EncryptMethod.AES256;
            this.setAESKey(AESKey);
        }

        public QCCParameters(string RSAKey, Aes AESKey = null, CompressMethod compression = CompressMethod.GZIP)
        {
            this.RSAKey = RSAKey;
            this.Compression = compression;
            this.setAESKey(AESKey);
            // Must follow setAESKey, which has just raised Encryption from None to AES256. This
            // line then overrides it to AES256RSA, or back to None when RSAKey is null.
            this.Encryption = RSAKey == null ? EncryptMethod.None : EncryptMethod.AES256RSA;
        }

        /// <summary>
        /// A null argument creates a 256-bit CBC/PKCS7 Aes with a randomly generated key and IV.
        /// </summary>
        public void setAESKey(Aes aes = null)
        {
            if (aes == null)
            {
                aes = new AesCryptoServiceProvider()
                {
                    BlockSize = 128,
                    KeySize = 256,
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7
                };
                aes.GenerateKey();
                aes.GenerateIV();
            }
            this._aes = aes;
            if (this.Encryption == EncryptMethod.None) this.Encryption = EncryptMethod.AES256;
        }

        public void setAESKey(string key, string iv = null)
        {
            // A null key always replaces any existing AES object with a fresh random one.
            // Otherwise a new object is made only when none exists, and its Key is then
            // overwritten. The key's UTF-8 byte count must be a valid AES size: a 32-character
            // ASCII key gives 32 bytes, which is 256 bits.
            if (key == null || this._aes == null) setAESKey();
            if (key != null) _aes.Key = Encoding.UTF8.GetBytes(key);
            if (iv != null) _aes.IV = Encoding.UTF8.GetBytes(iv);
            if (this.Encryption == EncryptMethod.None) this.Encryption = EncryptMethod.AES256;
        }

        internal bool LoadFileHeader(QCCFileHeader header)
        {
            // On rejection nothing is copied, so the earlier settings remain.
            if (header.Magic != PelsaNix.QCCParameters.QCCMagic || header.Version > PelsaNix.QCCParameters.QCCVersion) return false;
            this.Encryption = (EncryptMethod)header.EncryptionType;
            this.EncryptionKeyID = header.EncryptionKeyID;
            this.Compression = (CompressMethod)header.CompressionType;
            return true;
        }

        internal bool LoadCypherBlock(QCCCypherBlock cypher)
        {
            if (cypher.Signature != PelsaNix.QCCParameters.QCCMagic) return false;
            isDefaultKey = false;
            // When both lengths are zero, the current AES is kept unchanged and the block still
            // counts as loaded.
            if (cypher.KeyLen > 0 || cypher.IVLen > 0)
            {
                var Aes = this.AES;
                // Sizes are the byte lengths times 8, so KeyLen 32 gives 256 bits and IVLen 16
                // gives 128. A zero length falls back to 256 for the key or 128 for the IV, and
                // the matching value is copied from the current AES, which must then exist.
                var tmp = new AesCryptoServiceProvider()
                {
                    BlockSize = cypher.IVLen > 0 ? cypher.IVLen * 8 : 128,
                    KeySize = cypher.KeyLen > 0 ? cypher.KeyLen * 8 : 256,
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7
                };
                if (cypher.IVLen > 0)
                {
                    tmp.IV = cypher.AESIV.Take(cypher.IVLen).ToArray();
                }
                else
                {
                    tmp.IV = Aes.IV;
                }
                if (cypher.KeyLen > 0)
                {
                    tmp.Key = cypher.AESKey.Take(cypher.KeyLen).ToArray();
                }
                else if (cypher.isDefaultKey)
                {
                    // The default key is used only when the block carries no key of its own.
                    tmp.Key = Encoding.UTF8.GetBytes(defaultyek);
                    this.isDefaultKey = true;
                }
                else
                {
                    tmp.Key = Aes.Key;
                }
                // Assigned through the AES property, so setAESKey also raises an Encryption of
                // None to AES256.
                this.AES = tmp;
            }
            return true;
        }
    }
}
