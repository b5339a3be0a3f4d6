/*
 * Static helpers for RSA key pairs kept as Base64 CSP key blobs, for RSA encryption with OAEP
 * padding over bytes or UTF-8 strings, and for creating AES CBC keys; the package code uses the
 * byte overloads to wrap the cypher block.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PelsaNix
{
    public class RSA
    {
        /// <summary>
        /// Item1 is the private blob and Item2 the public one; the key is not kept in the key
        /// container after export.
        /// </summary>
        public static Tuple<string,string> CreateKeyPair(int size = 2048)
        {
            CspParameters cspParams = new CspParameters { ProviderType = 1 };
            RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(size, cspParams);
            rsaProvider.PersistKeyInCsp = false;

            string publicKey = Convert.ToBase64String(rsaProvider.ExportCspBlob(false));
            string privateKey =  Convert.ToBase64String(rsaProvider.ExportCspBlob(true));
            rsaProvider.Clear();
            return new Tuple<string, string>(privateKey, publicKey);
        }

        public static string Encrypt(string publicKey, string data)
        {
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            return Convert.ToBase64String(Encrypt(publicKey, dataBytes));
        }

        public static string Decrypt(string privateKey, string encryptedString)
        {
            byte[] encryptedBytes = Decrypt(privateKey, Convert.FromBase64String(encryptedString));
            return Encoding.UTF8.GetString(encryptedBytes);
        }

        /// <summary>
        /// With OAEP and a 2048-bit key the input may be at most 214 bytes, and the output is
        /// always 256 bytes.
        /// </summary>
        public static byte[] Encrypt(string publicKey, byte[] data)
        {
            CspParameters cspParams = new CspParameters { ProviderType = 1 };
            RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(cspParams);
            rsaProvider.PersistKeyInCsp = false;

            rsaProvider.ImportCspBlob(Convert.FromBase64String(publicKey));
            byte[] encryptedData = rsaProvider.Encrypt(data, true);

            rsaProvider.Clear();
            return encryptedData;
        }

        /// <summary>
        /// Needs the private blob; a wrong key or damaged data makes Decrypt throw.
        /// </summary>
        public static byte[] Decrypt(string privateKey, byte[] encryptedBytes)
        {
            CspParameters cspParams = new CspParameters { ProviderType = 1 };
            RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(cspParams);
            rsaProvider.PersistKeyInCsp = false;

            rsaProvider.ImportCspBlob(Convert.FromBase64String(privateKey));
            byte[] decryptedData = rsaProvider.Decrypt(encryptedBytes, true);

            rsaProvider.Clear();

            return decryptedData;
        }

        /// <summary>
        /// A supplied Key must have a valid AES length and replaces KeySize. The IV is new on every
        /// call, even when the key is reused.
        /// </summary>
        public static Aes GenerateRandomAESKey(int keySize = 256, byte[] Key = null)
        {
            Aes AES = new AesCryptoServiceProvider
            {
                BlockSize = 128,
                KeySize = keySize,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };

            if (Key != null)
            {
                AES.Key = Key;
            }
            else
            {
                AES.GenerateKey();
            }

            AES.GenerateIV();

            return AES;
        }
    }
}
