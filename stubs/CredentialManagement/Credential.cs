// Stand-in for the Credential class of the CredentialManagement library, which wraps the Windows
// Credential Manager and is not served here. It keeps each credential, by target, in a file in
// the user's profile, encrypted for that user; the rest of the library stays in
// src/CredentialManagement/CredentialManagement.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace CredentialManagement
{
    public class Credential : IDisposable
    {
        private static readonly string StoreFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talvavan", "Credentials", "store.dat");

        public string Username { get; set; }
        public string Password { get; set; }
        public string Target { get; set; }
        public CredentialType Type { get; set; }
        /// <summary>
        /// PersistanceType is kept but never read, so every credential goes to the same per-user
        /// file; the library passes it to the Windows Credential Manager as the credential's
        /// persistence.
        /// </summary>
        public PersistanceType PersistanceType { get; set; }

        public bool Save()
        {
            var store = ReadStore();
            store[Key] = new[] { Username, Password };
            return WriteStore(store);
        }

        public bool Load()
        {
            if (!ReadStore().TryGetValue(Key, out string[] entry))
            {
                return false;
            }
            Username = entry[0];
            Password = entry[1];
            return true;
        }

        public bool Exists() => ReadStore().ContainsKey(Key);

        public bool Delete()
        {
            var store = ReadStore();
            return store.Remove(Key) && WriteStore(store);
        }

        public void Dispose()
        {
        }

        private string Key => Type + ":" + Target;

        private static Dictionary<string, string[]> ReadStore()
        {
            if (!File.Exists(StoreFile))
            {
                return new Dictionary<string, string[]>();
            }
            byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(StoreFile), null, DataProtectionScope.CurrentUser);
            return JsonConvert.DeserializeObject<Dictionary<string, string[]>>(Encoding.UTF8.GetString(data));
        }

        private static bool WriteStore(Dictionary<string, string[]> store)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(store));
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
            File.WriteAllBytes(StoreFile, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
            return true;
        }
    }
}
