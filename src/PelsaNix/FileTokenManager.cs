using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace PelsaNix
{
    /// <summary>
    /// Keeps the signed-in user's tokens in a file in the user's profile, encrypted for that user.
    /// </summary>
    public static class FileTokenManager
    {
        private static readonly string TokenFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talvavan", "BRIVETOR", "token.dat");

        public static bool SaveToFile(string username, string accessToken, string refreshToken)
        {
            try
            {
                string json = JsonConvert.SerializeObject(new FileToken { username = username, accesstoken = accessToken, refreshtoken = refreshToken });
                byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(TokenFile));
                File.WriteAllBytes(TokenFile, data);
                return true;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to save the token file");
                return false;
            }
        }

        public static bool LoadFromFile(out FileToken token)
        {
            token = null;
            if (!File.Exists(TokenFile))
            {
                return false;
            }
            try
            {
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(TokenFile), null, DataProtectionScope.CurrentUser);
                token = JsonConvert.DeserializeObject<FileToken>(Encoding.UTF8.GetString(data));
                return token != null;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to read the token file");
                return false;
            }
        }

        /// <summary>
        /// True when no token file is left.
        /// </summary>
        public static bool DeleteToken()
        {
            try
            {
                File.Delete(TokenFile);
                return true;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to delete the token file");
                return false;
            }
        }
    }
}
