/*
 * Stores and retrieves secrets in the Windows Credential Manager as Generic entries with
 * LocalComputer persistence, keyed by a target name, and builds sign-in token handling on top.
 * Sign-in tokens live in two places: a file managed by FileTokenManager, and a Credential Manager
 * entry under Constants.BRIVETORIdentity whose password holds the OauthTokens object as JSON.
 * Loading prefers the file and copies what it finds back into Credential Manager. When only the
 * Credential Manager entry exists, it is copied into the file. Each method catches exceptions,
 * logs them and reports failure as false.
 */
using CredentialManagement;
using Newtonsoft.Json;
using SessionMgmt.LIME;
using System;

namespace PelsaNix
{
    public static class Credentials
    {
        public static bool Save(string TargetKey, string Username, string Password)
        {
            try
            {
                using (Credential creds = new Credential())
                {
                    creds.Username = Username;
                    creds.Password = Password;
                    creds.Target = TargetKey;
                    creds.Type = CredentialType.Generic;
                    creds.PersistanceType = PersistanceType.LocalComputer;
                    return creds.Save();
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Exception occured while storing user credentials");
            }
            // Reached only after an exception; a plain false from Save returns earlier, without
            // this log.
            QLogger.LogDebug("Unable to save user credentials");
            return false;
        }

        public static bool Load(string TargetKey, out string Username, out string Password)
        {
            // The outs are cleared first, so a failed or throwing load leaves both null.
            Username = null;
            Password = null;
            try
            {
                using (Credential creds = new Credential())
                {
                    creds.Target = TargetKey;
                    creds.Type = CredentialType.Generic;
                    creds.PersistanceType = PersistanceType.LocalComputer;
                    bool load = creds.Load();
                    // When no entry exists for the target, Load returns false and control falls
                    // through to the debug message below.
                    if (load)
                    {
                        Username = creds.Username;
                        Password = creds.Password;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Exception occured while loading user credentials");
            }
            QLogger.LogDebug("Unable to load user credentials");
            return false;
        }

        public static bool Delete(string TargetKey)
        {
            try
            {
                using (Credential creds = new Credential())
                {

                    creds.Target = TargetKey;
                    creds.Type = CredentialType.Generic;
                    creds.PersistanceType = PersistanceType.LocalComputer;
                    // Deleting is skipped when nothing is stored, and the method still returns
                    // true, so an entry that is already absent counts as success.
                    if (creds.Exists())
                    {
                        creds.Delete();
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Exception occured while clearing user credentials");
            }
            QLogger.LogDebug("Unable to clear user credentials");
            return false;
        }

        public static bool Exists(string TargetKey)
        {
            try
            {
                using (Credential creds = new Credential())
                {
                    creds.Target = TargetKey;
                    creds.Type = CredentialType.Generic;
                    creds.PersistanceType = PersistanceType.LocalComputer;
                    return creds.Exists();
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Exception occured while checking for user credentials");
            }
            QLogger.LogDebug("Unable to check user credentials");
            return false;
        }

        public static bool SaveLoginCredentials(string username, string accesstoken, string refreshtoken)
        {
            try
            {
                // TryLoadFromFile rebuilds this same JSON shape, so both stores describe the
                // tokens the same way.
                OauthTokens oauthTokenSet = new OauthTokens()
                {
                    username = username,
                    accessToken = accesstoken,
                    refreshToken = refreshtoken,
                    status = AuthStatus.Success
                };
                // The && short-circuits: if the file write fails, the Credential Manager entry is
                // not written and the method returns false.
                return FileTokenManager.SaveToFile(username, accesstoken, refreshtoken) &&
                       Save(Constants.BRIVETORIdentity, username, JsonConvert.SerializeObject(oauthTokenSet));
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Unable to save credentials");
            }
            return false;
        }

        public static bool LoadLoginCredentials(out string Username, out string savedTokenStr)
        {
            savedTokenStr = null;
            Username = null;

            if (TryLoadFromFile(out Username, out savedTokenStr))
            {
                // The result of this copy is ignored; finding the tokens in the file is enough for
                // success.
                Save(Constants.BRIVETORIdentity, Username, savedTokenStr);
                return true;
            }

            // This is to to migrate old files to the new file as part of migration, we need to read old credentials and store it in file and from file
            if (TryLoadFromCredManager(out Username, out savedTokenStr))
            {
                // On this path, success means the copy into the file worked; Username and
                // savedTokenStr are already filled from Credential Manager even when it returns
                // false.
                return SaveCredsToFile(savedTokenStr);
            }
            return false;
        }

        public static bool SaveCredsToFile(string oauthTokenString)
        {
            try
            {
                OauthTokens oauthTokenSet = new OauthTokens();
                // Malformed JSON, or JSON that deserializes to null, ends in an exception that the
                // catch turns into false.
                oauthTokenSet = JsonConvert.DeserializeObject<OauthTokens>(oauthTokenString);
                return FileTokenManager.SaveToFile(oauthTokenSet.username, oauthTokenSet.accessToken, oauthTokenSet.refreshToken);
                    
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Exception while saving credentials");
            }
            return false;
        }

        public static bool TryLoadFromCredManager(out string username, out string savedTokenStr)
        {
            // This is a thin wrapper over Load with the sign-in target key; username and
            // savedTokenStr come back null on failure.
            if (Load(Constants.BRIVETORIdentity, out username, out savedTokenStr))
            {
                return true;
            }
            return false;
        }

        private static bool TryLoadFromFile(out string username, out string savedTokenStr)
        {
            username = null;
            savedTokenStr = null;
            try
            {
                FileToken token;
                // All three fields must be non-empty; a token file that lacks any of them counts
                // as no saved login, so the caller falls back to Credential Manager.
                if (FileTokenManager.LoadFromFile(out token) && !String.IsNullOrEmpty(token.username)
                    && !String.IsNullOrEmpty(token.accesstoken)
                    && !String.IsNullOrEmpty(token.refreshtoken))
                {
                    OauthTokens oauthTokenSet = new OauthTokens();

                    oauthTokenSet.accessToken = token.accesstoken;
                    oauthTokenSet.refreshToken = token.refreshtoken;
                    oauthTokenSet.username = token.username;
                    // The file token carries no status, so Success is filled in, matching what
                    // SaveLoginCredentials stores.
                    oauthTokenSet.status = AuthStatus.Success;
                    username = token.username;
                    savedTokenStr = JsonConvert.SerializeObject(oauthTokenSet);
                    return true;
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Exception while loading credentials");
            }
            return false;
        }

        public static bool DeleteLoginCredentials()
        {
            // The non-short-circuit & runs both deletions even when the first fails, and returns
            // true only if both succeed.
            return Delete(Constants.BRIVETORIdentity) & FileTokenManager.DeleteToken();
        }
    }
}
