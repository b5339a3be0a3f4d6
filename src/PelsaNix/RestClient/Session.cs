/*
 * Wraps an authenticated REST session around a SessionManager and the Lime licensing library. It
 * logs in, keeps the current OauthTokens in mTokens, and sends GET, PUT and POST commands for
 * catalogs, entitlements, licenses, publishing and CLO data. SendGetRequest, SendPutRequest and
 * SendPostRequest refresh the token once through retryCredentials and resend, report connection
 * loss or required reauthentication to the registered callback, and keep isLoggedIn current; many
 * other methods call the SessionManager directly and skip all of that. License operations pair a
 * request built by LimeApi with the server's reply fed back into LimeApi, and offline variants
 * hand out or accept that raw text instead.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using System.Threading;

using SessionMgmt.LIME;
using System.Text;
using PelsaNix.LIME;
using Newtonsoft.Json.Linq;
using PelsaNix.LIME.Model;
using System.Net.Http;
using System.IO;


namespace PelsaNix.RestClient
{
    public class Session
    {
        public enum SessionStatus
        {
            OK,
            Error,
            RequireReauth
        }

        /// <summary>
        /// Performs the actual HTTP calls and carries the access token they send; this class
        /// changes that token only through SetAccessToken and ClearAccessTokens, so every path that
        /// replaces mTokens must also push the new access token here before the next request.
        /// </summary>
        private SessionManager sessionMgr;
        /// <summary>
        /// Current login state: username, access and refresh tokens and the last AuthStatus. It is
        /// replaced by Authenticate and by every caller of retryCredentials, including with a
        /// failed result, and set to null by Logout, so readers must expect null.
        /// </summary>
        public OauthTokens mTokens { get; set; }

        /// <summary>
        /// Error message from the server's reply to the last failed user-profile check in
        /// Authenticate.
        /// </summary>
        private static string _ldap_response;
        /// <summary>
        /// Read-once value: the getter returns the stored message and resets it to an empty string,
        /// so a second read gives "" until Authenticate stores another failure; before any failure
        /// it returns null.
        /// </summary>
        public static string LDAP_Response
        {
            get
            {
                string response = _ldap_response;
                _ldap_response = "";
                return response;
            }
        }

        /// <summary>
        /// Capacity, in characters, of the StringBuilders handed to LimeApi as output buffers; each
        /// call passes the builder's Capacity as the size it may fill. GetVerifyRequest uses ten
        /// times this, 655360.
        /// </summary>
        const int MAX_BUFFER_SIZE = 65536;
        /// <summary>
        /// Invoked by the three Send*Request wrappers with ConnectionFailure or RequireReauth;
        /// while it is null those events are only logged.
        /// </summary>
        private ReauthenticateCallback reAuthCallback;
        /// <summary>
        /// Set true by successful logins and successful wrapped responses, false at the start of
        /// Authenticate, on a rejected token and on Logout; GetEntitlementsForProducts reads it to
        /// decide whether to stop early.
        /// </summary>
        public bool isLoggedIn;

        private readonly object retryCredentialsLockObj = new object();

        /// <summary>
        /// Static with a count of one, so only one retryCredentials runs at a time across every
        /// Session in the process; it is not re-entrant, so nothing that holds it may call back
        /// into retryCredentials.
        /// </summary>
        private static readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Registers a logging error callback with the web client, initializes it, then loads the
        /// stored OAuth token and applies its access token. Any exception is only logged, leaving
        /// mTokens null if it happened before the load; sessionMgr is created before the try, so it
        /// exists either way.
        /// </summary>
        public Session(string appName, string appVersion, string clientType)
        {
            QLogger.Log("Init new session manager");

            sessionMgr = new SessionManager();
            try
            {
                // Registered before InitializeWebClient, so errors the web client reports through
                // this callback from this point on are logged with a [Web] prefix.
                LimeWebClientAPI.LimeWeb_SetErrorCallback((string msg) =>
                {
                    QLogger.LogError("[Web] " + msg);
                });
                LimeWebClientAPI.InitializeWebClient(appName, appVersion, clientType, false);
                mTokens = sessionMgr.GetWebClientOauthToken();
                // mTokens can be null when no token was stored; the null-conditional then passes a
                // null access token instead of throwing.
                sessionMgr.SetAccessToken(mTokens?.accessToken);
            }
            catch (Exception)
            {
                QLogger.Log("Exception occurred while Loading the LimeWebClient.dll, Please ignore if it is on a new machine");
            }
        }

        /// <summary>
        /// The logged value is true when the callback being set is null; passing null turns
        /// reauthentication notifications back into log lines only.
        /// </summary>
        public void SetCallback(ReauthenticateCallback callback)
        {
            QLogger.Log("SetCallback(): {0}", callback == null);
            reAuthCallback = callback;
        }

        //This function takes the username as the param and makes a server side call 
        //get user information from the server.
        public async Task<UserDetails> GetUserDetails(string username, bool useFileToken = false)
        {
            // Returns null for a blank username or an unclassified failure, a UserDetails holding
            // only a status for server-unavailable (ConnectionFailure) or rejected-token
            // (RequireReauth) results, and the deserialized profile on success, whose status stays
            // at its default. It calls sessionMgr directly, so it does its own single retry and
            // never fires the reauth callback.
            UserDetails userDetails = new UserDetails();
            if (string.IsNullOrWhiteSpace(username)) return null;
            string command = "user_profile/" + username.Trim();
            // Captured before the request so retryCredentials can tell whether another caller
            // already replaced the token while this request was in flight.
            OauthTokens tokensUsed = mTokens;
            SessionResponse response = await sessionMgr.SendGetReq(command);
            // On a rejected token the session is refreshed once and the same command resent only
            // if the new tokens report Success; otherwise the original response is classified
            // below. mTokens is overwritten with whatever retryCredentials returns, even a failed
            // result.
            if (response != null && response.HasInvalidToken)
            {
                mTokens = await retryCredentials(tokensUsed, false);
                if (mTokens != null && mTokens.status == AuthStatus.Success)
                {
                    response = await sessionMgr.SendGetReq(command);
                }
            }

            // Classification order: success first, then unavailable, then a token still rejected
            // after the retry.
            if (response != null && response.IsSuccessStatusCode)
            {
                QLogger.Log("Successfully verified user details for {0}", username);
                userDetails = JsonConvert.DeserializeObject<UserDetails>(response.respStr);
                return userDetails;
            }
            else if (response != null && response.IsServiceUnavailable)
            {
                QLogger.LogError("GetUserDetails found server unavailable, response code {0}", response?.respCode);
                userDetails.status = ReauthStatus.ConnectionFailure;
                return userDetails;
            }
            else if (response != null && response.HasInvalidToken)
            {
                QLogger.LogError("GetUserDetails found invalid token, response code {0}", response?.respCode);
                userDetails.status = ReauthStatus.RequireReauth;
                return userDetails;
            }
            else
            {
                QLogger.Log("Unable to get user details. Response Code: {0}, Response str: {1}", response?.respCode, response?.respStr);
            }

            // Reached for responses that are neither success, unavailable nor invalid-token, and
            // when no response came back at all.
            return null;
        }

        //Function to authenticate using the username and password. This function returns the resulting authentication status.
        public async Task<AuthStatus> Authenticate(string username, string password, bool saveCredentials, bool useFileToken = false)
        {
            // Logs in with LoginAPIGEE, then confirms the account with a user_profile lookup
            // before reporting Success. Any exception, such as a null token object or null profile
            // response, is logged and reported as NoConnection.
            try
            {
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    QLogger.Log("Authenticate had empty username and/or password");
                    return AuthStatus.Failed;
                }
                // Cleared up front so a failed attempt never leaves an earlier login flagged as
                // active.
                isLoggedIn = false;

                // Replaces the session's tokens whatever the outcome; the returned status picks
                // the branch below.
                mTokens = sessionMgr.LoginAPIGEE(username, password);

                if (mTokens.status == AuthStatus.Success)
                {
                    isLoggedIn = true;
                    // Applied before the profile lookup because that request has to carry the new
                    // access token.
                    sessionMgr.SetAccessToken(mTokens.accessToken);

                    string command = "user_profile/" + username.Trim();
                    // Goes to sessionMgr directly, not SendGetRequest, so a rejected token here
                    // never enters retryCredentials; that lets retryCredentials call Authenticate
                    // through the figure-head fallback while it still holds the semaphore.
                    var validationResp = await sessionMgr.SendGetReq(command);

                    if (!validationResp.IsSuccessStatusCode)
                    {
                        isLoggedIn = false;
                        // A failed profile check turns the login into LimeServerDown when the
                        // service is unavailable, else LDAPFailure; mTokens keeps its Success
                        // status in both cases, only the returned value and isLoggedIn change.
                        if (validationResp.IsServiceUnavailable)
                        {
                            QLogger.Log("Lime Server is down. Try again after some time.");
                            return AuthStatus.LimeServerDown;
                        }
                        else
                        {
                            QLogger.Log("OAUTH succeeded, but ldap lookup failed");
                            QLogger.LogError(string.Format("user details request failed with {0}: {1}", validationResp.respCode, validationResp.respStr));
                            // The body is parsed as ServerError and its errorMessage kept for
                            // LDAP_Response; a body that does not parse throws into the catch
                            // below, and NoConnection is returned instead of LDAPFailure.
                            _ldap_response = JsonConvert.DeserializeObject<ServerError>(validationResp?.respStr)?.errorMessage;
                            return AuthStatus.LDAPFailure;
                        }
                    }
                    // Rewrites the password already held in the credential manager to the
                    // credentials file, as retryCredentials also does; when nothing is stored
                    // there, nothing is written.
                    string oldUsername, oldPassword;
                    var credsLoaded = Credentials.TryLoadFromCredManager(out oldUsername, out oldPassword);
                    if (credsLoaded)
                    {
                        Credentials.SaveCredsToFile(oldPassword);
                    }
                    return mTokens.status;
                }
                else if (mTokens.status == AuthStatus.Failed || mTokens.status == AuthStatus.OauthServerDown)
                {
                    QLogger.Log(String.Format("Authentication failed. Status = {0}", mTokens.status));
                } return mTokens.status;

            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in authentication");
            }

            // Reached only when an exception was caught above.
            return AuthStatus.NoConnection;
        }

        /// <summary>
        /// Tries to reuse the username and access token already in mTokens, such as those the
        /// constructor loaded. Returns Success, NoConnection or InvalidToken from the
        /// GetUserDetails result and records the same status in mTokens; a missing username or
        /// token, or a null result, yields Failed without touching mTokens.
        /// </summary>
        private async Task<AuthStatus> TryAuthenticationWithBRIVETORIdentity()
        {
            string username = mTokens?.username;
            string accessToken = mTokens?.accessToken;

            AuthStatus status = AuthStatus.Failed;
            //Make a attempt to login with BRIVETOR_LastUser(ie. actual user who is using BRIVETOR GUI)
            if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(accessToken))
            {
                QLogger.Log(string.Format("CheckCredentials found {0}, authenticating...", username));
                // Trimmed in place so both the applied token and the profile URL built from the
                // username are free of surrounding whitespace.
                mTokens.username = mTokens.username.Trim();
                mTokens.accessToken = mTokens.accessToken.Trim();

                sessionMgr.SetAccessToken(mTokens.accessToken);
                QLogger.Log("Found saved access token, checking if it is valid");
                // GetUserDetails may itself refresh through retryCredentials and replace mTokens,
                // so the mTokens written to below can be a different object from the one read
                // above.
                UserDetails details = await GetUserDetails(mTokens.username);
                // A successful profile leaves status at default(ReauthStatus), which is how
                // success is recognized here.
                if (details != null && details.status == default(ReauthStatus))
                {
                    QLogger.Log("Credentials are valid");
                    mTokens.status = AuthStatus.Success;
                    isLoggedIn = true;
                    return mTokens.status;
                }
                else if (details != null && details.status == ReauthStatus.ConnectionFailure)
                {
                    QLogger.Log("Connection failure");
                    mTokens.status = AuthStatus.NoConnection;
                    return mTokens.status;
                }
                else if (details != null && details.status == ReauthStatus.RequireReauth)
                {
                    mTokens.status = AuthStatus.InvalidToken;
                    return AuthStatus.InvalidToken;
                }
            }
            return status;

        }


        /// <summary>
        /// Loads the stored figure-head identity and, when a password is present, runs the full
        /// Authenticate flow with it, which replaces mTokens. Without stored credentials it returns
        /// Failed and makes no server call.
        /// </summary>
        private async Task<AuthStatus> TryAuthenticationWithFigureHeadCreds()
        {
            AuthStatus status = AuthStatus.Failed;
            //Make a attempt to login with figurehead usser
            if (Credentials.Load(Constants.FigureHeadIdentity, out string figureHeadName, out string figureHeadPassword) && figureHeadPassword != null)
            {
                QLogger.Log("Login with BRIVETOR_LastUser Failed. Trying FigureHeadCreds");
                status = await Authenticate(figureHeadName, figureHeadPassword, true);
                if (status == AuthStatus.Success)
                {
                    QLogger.Log("Login with FigureHeadCreds successful.");
                }
                else
                {
                    QLogger.LogError(String.Format("Login with Figure Head Credentials Failed. Error:{0}", status.ToString()));
                }
            }
            return status;
        }


        //This function is called while launching the BRIVETOR. This function check if there is any credentials saved.
        public async Task<OauthTokens> CheckCredentials()
        {
            // Startup check: first the session's own saved token, then the figure-head credentials
            // only when that gives Failed or InvalidToken. NoConnection or Success from the first
            // step is returned without trying the fallback.
            try
            {
                QLogger.Log("CheckCredentials");

                AuthStatus status = AuthStatus.Failed;

                status = await TryAuthenticationWithBRIVETORIdentity();
                if (status.Equals(AuthStatus.Failed) || status.Equals(AuthStatus.InvalidToken))
                {
                    status = await TryAuthenticationWithFigureHeadCreds();
                }

                if (mTokens != null)
                {
                    // Returns a new object carrying the final status, so its status can differ
                    // from mTokens.status; for example, a rejected saved token with no stored
                    // figure-head credentials leaves mTokens at InvalidToken while this copy
                    // reports Failed.
                    var returnTokens = new OauthTokens()
                    {
                        status = status,
                        username = mTokens.username,
                        accessToken = mTokens.accessToken,
                        refreshToken = mTokens.refreshToken
                    };
                    return returnTokens;
                }
            }
            catch
            {
            }
            // Reached when mTokens is null or an exception was swallowed; the returned OauthTokens
            // holds only default values.
            QLogger.LogError(string.Format("No credentials found, user must login"));
            return new OauthTokens();
        }

        /// <summary>
        /// Returns the live mTokens object itself and its JSON through serializedToken; when
        /// mTokens is null the JSON text is "null". If serialization throws, serializedToken stays
        /// null and null is returned.
        /// </summary>
        public OauthTokens GetSavedTokens(out string serializedToken)
        {
            serializedToken = null;
            try
            {
                serializedToken = JsonConvert.SerializeObject(mTokens);
                return mTokens;
            }
            catch
            {
            }
            return null;
        }

        //This function returns the current session's accesstoken.
        public string GetAccessToken()
        {
            return mTokens?.accessToken;
        }
        //This function returns the current session's refreshtoken.
        public string GetRefreshToken()
        {
            return mTokens?.refreshToken;
        }

        //This function deactivates open licenses and returns all licenses to a new computer 
        public void Logout()
        {
            // Deactivates every locally activated license first, because DeactivateLicense sends
            // an authenticated PUT and the tokens are cleared further down. Each deactivation is
            // waited on in turn, blocking the caller, and its result is ignored; entries without
            // an activation id are skipped.
            List<LicenseInfo> localLicences = GetAllLicenses();

            QLogger.Log("Deactivating all licenses on logout");

            foreach (LicenseInfo info in localLicences)
            {
                if (info.activationKey != null && !string.IsNullOrEmpty(info.activationKey.licenseActivationId))
                {
                    // Running the call through Task.Run makes its awaits resume on pool threads
                    // rather than on the thread blocked in Wait.
                    Task.Run(() => DeactivateLicense(info.activationKey.licenseActivationId)).Wait();
                }
            }

            try
            {
                // 4095-character buffer for the text LogoutV2 reports; it is only logged.
                StringBuilder output = new StringBuilder(4095);
                LimeReturnCodes rc = LimeWebClientAPI.LogoutV2(output, output.Capacity);
                QLogger.Log("Status of APIGEE logout - {0} {1}", rc, output);
                // Tokens and saved login credentials are cleared whether or not LogoutV2 throws;
                // local license files are deleted only on the path without an exception.
                sessionMgr.ClearAccessTokens();
                Credentials.DeleteLoginCredentials();
                mTokens = null;
                DeleteLicenses();
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Failed to revoke token");
                sessionMgr.ClearAccessTokens();
                Credentials.DeleteLoginCredentials();
                mTokens = null;
            }
            isLoggedIn = false;
        }

        /// <summary>
        /// Initializes Lime against Constants.LIMELicenseRoot with an empty first argument, then
        /// removes the license files; failure is logged but not reported to the caller.
        /// </summary>
        private void DeleteLicenses()
        {
            LimeApi.InitializeLime("", Constants.LIMELicenseRoot);
            var rc = LimeApi.Lime_DeleteLicenseFiles();
            if (rc == LimeReturnCodes.LIME_SUCCESS)
            {
                QLogger.Log("Deleted LicenseFiles Successfully");
            }
            else
            {
                QLogger.LogError("License files may not have been deleted, error code = {0}", rc);
            }
        }

        public string GetLoggedInUser()
        {
            return mTokens?.username;
        }

        public async Task<int> GetCatalogVersion()
        {
            // Returns the catalog version number, or 0 when the request fails, the response is not
            // valid, or parsing throws.
            try
            {
                var response = await SendGetRequest("catalog/version");
                if (response != null && response.IsValidResponse)
                {
                    var catVersion = JsonConvert.DeserializeObject<CatalogVersion>(response.respStr);
                    return catVersion.version;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetCatalogVersion");
            }
            return 0;
        }

        public async Task<Catalog> GetCatalogForUser(TargetOS OS)
        {
            try
            {
                SessionResponse response;
                // The OSX value is sent as "macOS"; every other value is sent by its enum name, so
                // renaming a TargetOS member changes the query the server receives.
                if (OS == TargetOS.OSX)
                {
                    response = await SendGetRequest("catalog?OS=macOS");
                }
                else
                {
                    response = await SendGetRequest("catalog?OS=" + OS.ToString());
                }
                if (response != null && response.IsValidResponse)
                {
                    return JsonConvert.DeserializeObject<Catalog>(response.respStr);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetCatalogForUser");
            }
            return null;
        }

        public async Task<Catalog> GetCatalogForUser(TargetOS OS, TargetArch Arch)
        {
            // Same as the single-argument overload plus an archtype parameter taken from the
            // TargetArch enum name, e.g. OS=macOS&archtype=<name> for OSX.
            string arch = Arch.ToString();
            try
            {
                SessionResponse response;
                if (OS == TargetOS.OSX)
                {
                    response = await SendGetRequest("catalog?OS=macOS&archtype=" + arch);
                }
                else
                {
                    response = await SendGetRequest("catalog?OS=" + OS.ToString() + "&archtype=" + arch);
                }
                if (response != null && response.IsValidResponse)
                {
                    return JsonConvert.DeserializeObject<Catalog>(response.respStr);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetCatalogForUser");
            }
            return null;
        }

        public async Task<CatalogV3> GetCatalogV3ForUser()
        {
            // Fetches the endpoint named by Constants.CatalogV3Endpoint through SendGetRequest and
            // returns null on any failure.
            try
            {
                var response = await SendGetRequest(Constants.CatalogV3Endpoint);
                if (response != null && response.IsValidResponse)
                {
                    return JsonConvert.DeserializeObject<CatalogV3>(response.respStr);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetCatalogForUser");
            }
            return null;
        }

        /// <summary>
        /// Gets fresh tokens after a rejected request, under the static semaphore so concurrent
        /// failures refresh only once. tokens is the set the failed request used; if mTokens
        /// already differs, another caller has refreshed and those tokens are reapplied and
        /// returned. Otherwise RefreshAPIGEE is tried, then the figure-head login. Every caller
        /// assigns the result to mTokens, so a failed refresh leaves mTokens holding that failed
        /// object.
        /// </summary>
        private async Task<OauthTokens> retryCredentials(OauthTokens tokens, bool useFileToken = false)
        {
            await _semaphoreSlim.WaitAsync();
            OauthTokens newTokens = new OauthTokens(); ;
            try
            {
                OauthTokens oldTokens = mTokens;

                // Worked case: two requests both fail with token A; the first to enter refreshes
                // to token B and stores it in mTokens; the second then sees B, which differs from
                // A, and returns B without refreshing again.
                if (oldTokens.accessToken != tokens.accessToken)
                {
                    QLogger.Log("The token has already been modified by the previous thread. Skipping Refresh");
                    sessionMgr.SetAccessToken(oldTokens.accessToken);
                    // Released here because this early return skips the release at the end of the
                    // method.
                    _semaphoreSlim.Release();
                    return oldTokens;
                }

                // Only the first five characters of each token reach the log.
                QLogger.Log("Refreshing the access token - " + tokens?.accessToken?.Substring(0, 5) + "***** with refresh token - " + tokens?.refreshToken?.Substring(0, 5) + "****");
                // First try to refresh the apigee token
                newTokens = sessionMgr.RefreshAPIGEE();

                // Only an explicit Failed triggers the figure-head fallback; any other non-Success
                // status from the refresh is returned as is.
                if (newTokens.status == AuthStatus.Failed)
                {
                    QLogger.Log("APIGEE Token refresh failed.");

                    // This path goes through Authenticate, which calls sessionMgr directly and
                    // never re-enters retryCredentials, so it can run while the semaphore is held.
                    var retVal = await TryAuthenticationWithFigureHeadCreds();
                    if (retVal.Equals(AuthStatus.Success))
                    {
                        QLogger.Log("Authorization successful with FigureHead Credentials");
                        // Authenticate stored the new login in mTokens, so that object becomes the
                        // result.
                        newTokens = mTokens;
                    }
                    else
                    {
                        QLogger.Log("Couldn't authorize with any account");
                    }
                }

                //After refresh, the APIGEE "status"(in newTokens) may or may not be "Failed", so we should not be checking it again over here.
                if (newTokens.status == AuthStatus.Success)
                {
                    QLogger.Log("After refresh, Access token - " + newTokens?.accessToken?.Substring(0, 5) + "*****  Refresh token - " + newTokens?.refreshToken?.Substring(0, 5) + "****");

                    //Successfully refreshed apigee token(in newTokens)
                    QLogger.Log("OAUTH succeeded, saving credentials");

                    var json = JsonConvert.SerializeObject(newTokens);
                    // The new access token must reach sessionMgr before the caller resends its
                    // command.
                    sessionMgr.SetAccessToken(newTokens.accessToken);
                    //BRIVETOR is successfully retrieving from apigee after refresh because the cred manager has the last saved apigee password,
                    //so while retrieving from apigee if we save to cred manager, apigee password will be overwritten by user's lime password(if saved preference is lime password.)
                    //instead as we have the last saved apigee password with us we can save it to credmanager and file again.
                    var credsLoaded = Credentials.TryLoadFromCredManager(out string oldUsername, out string oldPassword);
                    if (credsLoaded)
                    {
                        Credentials.SaveCredsToFile(oldPassword);
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to retry credentials");
            }

            // Release for the normal and exception paths; the early return above released on its
            // own. An exception leaves newTokens at whatever was last assigned.
            _semaphoreSlim.Release();
            return newTokens;
        }

        public async Task<SessionResponse> SendGetRequest(string command, bool useFileToken = false)
        {
            // GET wrapper for most server queries. On a 401 that also carries the invalid-token
            // marker it refreshes once through retryCredentials and resends only if the refresh
            // succeeded; the final response then sets isLoggedIn or fires the reauth callback.
            // Returns null if the first send threw; a later exception returns the last response
            // obtained.
            SessionResponse response = null;
            try
            {
                // Snapshot of the tokens this request uses, compared inside retryCredentials to
                // detect a refresh already done by another caller.
                OauthTokens tokensUsed = mTokens;
                response = await sessionMgr.SendGetReq(command);
                //request with refresh token if we fail with 401(Unauthorised)
                if (response.IsUnauthorized && response.HasInvalidToken)
                {
                    mTokens = await retryCredentials(tokensUsed, useFileToken);
                    // A status other than Success or Failed leaves the original response in place
                    // without a log line.
                    if (mTokens.status == AuthStatus.Success)
                    {
                        response = await sessionMgr.SendGetReq(command);
                    }
                    else if (mTokens.status == AuthStatus.Failed)
                    {
                        QLogger.LogError("Failed to get new Oauth token");
                    }
                }

                // Order matters: unavailable wins over invalid token, which wins over a generic
                // failure; only a success status reaches the branch that sets isLoggedIn.
                if (response.IsServiceUnavailable)
                {
                    QLogger.LogError("Connection failure");
                    reAuthCallback?.Invoke(ReauthStatus.ConnectionFailure);
                }
                else if (response.HasInvalidToken)
                {
                    QLogger.LogError(String.Format("Server returned Unauthorized. Response Code : {0} Respnse String: {1}", response?.respCode, response?.respStr));
                    // The callback runs before isLoggedIn is cleared, so a handler that reads
                    // isLoggedIn still sees the earlier value.
                    reAuthCallback?.Invoke(ReauthStatus.RequireReauth);
                    isLoggedIn = false;
                    if (reAuthCallback == null)
                    {
                        QLogger.LogError("Failed to trigger re-authentication");
                    }
                }
                else if (!response.IsSuccessStatusCode)
                {
                    QLogger.LogError(String.Format("SendGetRequest '{0}' error {1}: {2}", command, response.respCode, response.respStr));
                }
                else if (response.IsSuccessStatusCode)
                {
                    isLoggedIn = true;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in SendGetRequest('" + command + "')");
            }
            return response;

        }

        public async Task<SessionResponse> SendPutRequest(string command, string payload, bool AllowErr400 = false)
        {
            // Same refresh, resend and classification flow as SendGetRequest, for a PUT; the
            // payload is resent unchanged after a refresh.
            SessionResponse response = null;
            try
            {
                OauthTokens tokensUsed = mTokens;
                response = await sessionMgr.SendPutReq(command, payload);
                //request with refresh token if we fail with 401(Unauthorised)
                if (response.IsUnauthorized && response.HasInvalidToken)
                {
                    mTokens = await retryCredentials(tokensUsed);
                    if (mTokens.status == AuthStatus.Success)
                    {
                        response = await sessionMgr.SendPutReq(command, payload);
                    }
                    else if (mTokens.status == AuthStatus.Failed)
                    {
                        QLogger.LogError("Failed to get new Oauth token");
                    }
                }

                if (response.IsServiceUnavailable)
                {
                    QLogger.LogError("Connection failure");
                    reAuthCallback?.Invoke(ReauthStatus.ConnectionFailure);
                }
                else if (response.HasInvalidToken)
                {
                    QLogger.LogError(String.Format("Server returned Unauthorized. Response Code : {0} Respnse String: {1}", response?.respCode, response?.respStr));
                    reAuthCallback?.Invoke(ReauthStatus.RequireReauth);
                    isLoggedIn = false;
                    if (reAuthCallback == null)
                    {
                        QLogger.LogError("Failed to trigger re-authentication");
                    }
                }
                else if (!response.IsSuccessStatusCode)
                {
                    QLogger.LogError(String.Format("SendPutRequest '{0}' error {1}: {2}", command, response.respCode, response.respStr));
                }
                else if (response.IsSuccessStatusCode)
                {
                    isLoggedIn = true;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in SendPutRequest('" + command + "')");
            }
            return response;

        }

        public async Task<SessionResponse> SendPostRequest(string command, string payload, bool AllowErr400 = false)
        {
            // POST counterpart of SendPutRequest, with the same single refresh-and-resend and the
            // same callback and isLoggedIn handling.
            SessionResponse response = null;
            try
            {
                OauthTokens tokensUsed = mTokens;
                response = await sessionMgr.SendPostReq(command, payload);
                //request with refresh token if we fail with 401(Unauthorised)
                if (response.IsUnauthorized && response.HasInvalidToken)
                {
                    mTokens = await retryCredentials(tokensUsed);
                    if (mTokens.status == AuthStatus.Success)
                    {
                        response = await sessionMgr.SendPostReq(command, payload);
                    }
                    else if (mTokens.status == AuthStatus.Failed)
                    {
                        QLogger.LogError("Failed to get new Oauth token");
                    }
                }

                if (response.IsServiceUnavailable)
                {
                    QLogger.LogError("Connection failure");
                    reAuthCallback?.Invoke(ReauthStatus.ConnectionFailure);
                }
                else if (response.HasInvalidToken)
                {
                    QLogger.LogError(String.Format("Server returned Unauthorized. Response Code : {0} Respnse String: {1}", response?.respCode, response?.respStr));
                    reAuthCallback?.Invoke(ReauthStatus.RequireReauth);
                    isLoggedIn = false;
                    if (reAuthCallback == null)
                    {
                        QLogger.LogError("Failed to trigger re-authentication");
                    }
                }
                else if (!response.IsSuccessStatusCode)
                {
                    QLogger.LogError(String.Format("SendPostRequest '{0}' error {1}: {2}", command, response.respCode, response.respStr));
                }
                else if (response.IsSuccessStatusCode)
                {
                    isLoggedIn = true;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in SendPostRequest('" + command + "')");
            }
            return response;

        }

        //This function activates the license by taking the productId and LicenseId(this is alwayes empty as service always sends the default enterpries license) as the params. 
        public async Task<LimeResponse> ActivateLicense(string productId, string licenseId = "")
        {
            // Online activation in three steps: LimeApi builds the request text, the text is PUT
            // to activate, and the reply goes back to LimeApi, which yields the activation id.
            // Success carries that id in the LimeResponse; failures carry a Lime code and message,
            // or the parsed ServerError for LIME_SERVER_ERROR.
            try
            {
                StringBuilder sb = new StringBuilder(MAX_BUFFER_SIZE);
                // Receives the activation id written by Lime_ActivateLicenseResponse.
                StringBuilder actId = new StringBuilder(MAX_BUFFER_SIZE);
                LimeReturnCodes rc = LimeApi.Lime_ActivateLicenseRequest(productId, licenseId, sb, sb.Capacity);
                if (rc != LimeReturnCodes.LIME_SUCCESS)
                {
                    QLogger.LogError("Lime_ActivateLicenseRequest failed, {0}, {1}", productId, licenseId);
                    return new LimeResponse(rc, "Lime_ActivateLicenseRequest failed", false);
                }

                var response = await SendPutRequest("activate", sb.ToString(), true);
                // An unavailable server returns the server's text as the message; otherwise the
                // reply must pass IsValid before Lime sees it.
                if (response.IsServiceUnavailable)
                {
                    return new LimeResponse(rc, response.respStr, false);
                }
                else if (!response.IsValid)
                {
                    return new LimeResponse(rc, "Activation error", false);
                }
                StringBuilder errorMessage = new StringBuilder(MAX_BUFFER_SIZE);

                rc = LimeApi.Lime_ActivateLicenseResponse(response.respStr, actId, actId.Capacity, errorMessage, errorMessage.Capacity);
                if (rc == LimeReturnCodes.LIME_SUCCESS)
                {
                    return new LimeResponse(rc, actId.ToString(), true);
                }
                else if (rc == LimeReturnCodes.LIME_SERVER_ERROR)
                {
                    // The error is logged before it is parsed into the returned response.
                    PrintServerError("activate", rc, errorMessage.ToString());
                    return parseServerErrorMessage(rc, errorMessage.ToString());
                }
                else
                {
                    return new LimeResponse(rc, "Unexpected Error ", false);;
                }

            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred during activation");
            }
            return new LimeResponse(LimeReturnCodes.LIME_OTHER_ERROR, "Exception occurred during activation", false);;
        }

        public string GetActivateRequest(string productId, string licenseId)
        {
            // Offline half of activation: returns the request text Lime_ActivateLicenseRequest
            // builds, for the caller to carry to the server some other way; null on a Lime error
            // or exception.
            try
            {
                StringBuilder sb = new StringBuilder(MAX_BUFFER_SIZE);
                LimeReturnCodes rc = LimeApi.Lime_ActivateLicenseRequest(productId, licenseId, sb, sb.Capacity);
                if (rc == LimeReturnCodes.LIME_SUCCESS)
                {
                    return sb.ToString();
                }
                else
                {
                    QLogger.LogError("Lime Activation Error {0}", rc);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred during activation");
            }
            return null;
        }

        public LimeResponse ProcessActivateResponse(string response)
        {
            // Offline counterpart of the second half of ActivateLicense: feeds a reply obtained
            // elsewhere to Lime. Returns the activation id on success, the parsed server error for
            // LIME_SERVER_ERROR, and null for a null reply, any other Lime error or an exception.
            QLogger.Log("Processing offline activateLicenseResponse");
            if (response == null)
            {
                QLogger.Log("Activation Response was null");
                return null;
            }
            try
            {
                StringBuilder actId = new StringBuilder(MAX_BUFFER_SIZE);
                StringBuilder errorMessage = new StringBuilder(MAX_BUFFER_SIZE);
                LimeReturnCodes rc = LimeApi.Lime_ActivateLicenseResponse(response, actId, actId.Capacity, errorMessage, errorMessage.Capacity);
                if (rc == LimeReturnCodes.LIME_SUCCESS)
                {
                    return new LimeResponse(rc, actId.ToString(), true);
                }
                else
                {
                    // The error text is logged for every failure code, but only LIME_SERVER_ERROR
                    // is turned into a response.
                    PrintServerError("activate", rc, errorMessage.ToString());
                    if (rc == LimeReturnCodes.LIME_SERVER_ERROR)
                    {
                        return parseServerErrorMessage(rc, errorMessage.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred during activation");
            }
            return null;
        }

        //This function Deactivates the license by taking the activation id as the param.
        public async Task<LimeResponse> DeactivateLicense(string activationId)
        {
            // Only null is rejected up front; an empty id reaches Lime_DeactivateLicenseRequest.
            // Mirrors ActivateLicense: build the request, PUT it to deactivate, pass the reply
            // back to Lime.
            if (activationId == null)
            {
                QLogger.LogError("Deactivation Error: invalid activationId");
                return new LimeResponse(LimeReturnCodes.LIME_INVALID_ID, "Invalid activation ID", false);
            }

            try
            {
                StringBuilder request = new StringBuilder(MAX_BUFFER_SIZE);
                LimeReturnCodes rc = LimeApi.Lime_DeactivateLicenseRequest(activationId, request, request.Capacity);

                if (rc != LimeReturnCodes.LIME_SUCCESS)
                {
                    QLogger.LogError("Lime_DeactivateLicenseRequest failed, {0}", activationId);
                    return new LimeResponse(rc, "Lime_DeactivateLicenseRequest failed", false);
                }

                // Goes through SendPutRequest, so an expired token is refreshed once before the
                // deactivation is reported as failed.
                SessionResponse response = await SendPutRequest("deactivate", request.ToString(), true);
                if (response.IsServiceUnavailable)
                {
                    return new LimeResponse(rc, response.respStr, false);
                }
                else if (!response.IsValid)
                {
                    return new LimeResponse(rc, "Deactivation error", false);
                }
                StringBuilder errorMessage = new StringBuilder(MAX_BUFFER_SIZE);

                rc = LimeApi.Lime_DeactivateLicenseResponse(response.respStr, errorMessage, errorMessage.Capacity);
                if (rc == LimeReturnCodes.LIME_SUCCESS)
                {
                    QLogger.Log("Successful Deactivation");
                    return new LimeResponse(rc, "Successful deactivation", true);
                }
                else
                {
                    // A Lime error other than LIME_SERVER_ERROR leaves the try and ends in the
                    // generic LIME_OTHER_ERROR result below.
                    PrintServerError("deactivate", rc, errorMessage.ToString());
                    if (rc == LimeReturnCodes.LIME_SERVER_ERROR)
                    {
                        return parseServerErrorMessage(rc, errorMessage.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred during deactivation");
            }
            return new LimeResponse(LimeReturnCodes.LIME_OTHER_ERROR, "Unexpected error occurred during deactivation", false);
        }

        // Generate request for offline
        public string GetDeactivateRequest(string activationId)
        {
            // Offline deactivation request text, or null for a null id, a Lime error or an
            // exception.
            if (activationId == null)
            {
                QLogger.LogError("Deactivation Error: invalid activationId");
                return null;
            }
            try
            {
                StringBuilder request = new StringBuilder(MAX_BUFFER_SIZE);
                LimeReturnCodes rc = LimeApi.Lime_DeactivateLicenseRequest(activationId, request, request.Capacity);
                if (rc == LimeReturnCodes.LIME_SUCCESS)
                {
                    return request.ToString();
                }
                else
                {
                    QLogger.LogError(String.Format("Lime Deactivation Error {0}", rc));
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred during deactivation");
            }
            return null;
        }

        //parse the deactivation response from the user.
        public LimeResponse ProcessDeactivateResponse(string response)
        {
            // Unlike ProcessActivateResponse this never returns null: a null reply, a non-server
            // Lime error and an exception all give LIME_OTHER_ERROR results with different
            // messages.
            QLogger.Log("Processing offline deactivateLicenseResponse");
            if (response == null)
            {
                QLogger.Log("Deactivation Response was null");
                return new LimeResponse(LimeReturnCodes.LIME_OTHER_ERROR, "Deactivation Response is null", false);
            }
            try
            {
                StringBuilder errorMessage = new StringBuilder(MAX_BUFFER_SIZE);
                LimeReturnCodes rc = LimeApi.Lime_DeactivateLicenseResponse(response, errorMessage, errorMessage.Capacity);
                if (rc == LimeReturnCodes.LIME_SUCCESS)
                {
                    QLogger.Log("Successful Deactivation");
                    return new LimeResponse(rc, "Successful deactivation", true);
                }
                else
                {
                    PrintServerError("deactivate", rc, errorMessage.ToString());
                    if (rc == LimeReturnCodes.LIME_SERVER_ERROR)
                    {
                        return parseServerErrorMessage(rc, errorMessage.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred during deactivation");
            }

            return new LimeResponse(LimeReturnCodes.LIME_OTHER_ERROR, "Unexpected error occurred", false);
        }

        // Send verify requests generated from Lime_VerifyLicenseRequest
        private async Task<int> ProcessSingleVerifyRequest(List<GenericLimeMessage> requests)
        {
            // Sends each verify message as its own PUT and lets Lime process each reply. Returns
            // the HTTP code at the first unauthorized response, which ends the loop; 199 if
            // something outside the per-message handling throws; otherwise 0, even when single
            // messages failed and were only logged.
            try
            {
                string requestStr = string.Empty;
                SessionResponse response = null;
                foreach (var req in requests)
                {
                    try
                    {
                        // Each message is serialized on its own, so the server sees one license
                        // per request.
                        requestStr = JsonConvert.SerializeObject(req);
                        // Send Request to server
                        response = await SendPutRequest("verify", requestStr, true);

                        // Process server response
                        if (response != null)
                        {
                            if (response.IsUnauthorized)
                            {
                                // Later messages stay unsent; SendPutRequest has already tried one
                                // token refresh before this point.
                                return response.respCode;
                            }
                            else if (response.IsExpectedStatusCode)
                            {
                                // Only replies the SessionResponse marks as an expected status
                                // reach Lime_VerifyLicenseResponse; other codes are only logged.
                                StringBuilder errorMessage = new StringBuilder(MAX_BUFFER_SIZE);
                                LimeReturnCodes rc = LimeApi.Lime_VerifyLicenseResponse(response.respStr, errorMessage, errorMessage.Capacity);
                                if (rc != LimeReturnCodes.LIME_SUCCESS)
                                {
                                    PrintServerError("verify", rc, errorMessage.ToString());
                                }
                            }
                            else
                            {
                                QLogger.LogError("Failed to send verify request to server: {0}, {1}", response.respCode, requestStr);
                            }
                        }

                    }
                    catch (Exception)
                    {
                        // A failure on one message is logged and the loop moves on to the next.
                        QLogger.LogError("Failed to send verify request to server: {0}, {1}", response.respCode, requestStr);
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Failed to ProcessSingleVerifyRequest");
                return 199;
            }
            return 0;
        }


        public string GetVerifyRequest()
        {
            // Builds one verify request covering every local license as a JSON list, hence the
            // buffer ten times MAX_BUFFER_SIZE. Returns null on a Lime error or exception.
            try
            {
                StringBuilder limeReqJson = new StringBuilder(MAX_BUFFER_SIZE * 10);
                LimeReturnCodes rc = LimeApi.Lime_VerifyLicenseRequest(limeReqJson, limeReqJson.Capacity);
                if (rc == LimeReturnCodes.LIME_SUCCESS)
                {
                    return limeReqJson.ToString();
                }
                else
                {
                    QLogger.LogError(String.Format("Lime Verify Error {0}", rc));
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred during verify");
            }
            return null;
        }

        public async Task<int> VerifyLicense()
        {
            // Turns the combined verify request into a list of messages and sends them one by one
            // through ProcessSingleVerifyRequest. Returns 0 when there is nothing to send or all
            // were processed, the HTTP code on unauthorized, and 199 on an exception.
            try
            {
                var body = GetVerifyRequest();
                if (body == null) return 0;

                List<GenericLimeMessage> requests = JsonConvert.DeserializeObject<List<GenericLimeMessage>>(body);
                QLogger.Log("{0} licenses to verify", requests.Count);

                var status = await ProcessSingleVerifyRequest(requests);
                return status;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred during VerifyLicense");
                return 199;
            }
        }

        public void ProcessVerifyResponse(string response)
        {
            // Offline counterpart of the verify reply handling: passes the reply to
            // Lime_VerifyLicenseResponse and only logs failures; the caller gets no result.
            QLogger.Log("Processing offline verifyLicenseResponse");
            try
            {
                StringBuilder errorMessage = new StringBuilder(MAX_BUFFER_SIZE);
                LimeReturnCodes rc = LimeApi.Lime_VerifyLicenseResponse(response, errorMessage, errorMessage.Capacity);
                if (rc != LimeReturnCodes.LIME_SUCCESS)
                {
                    PrintServerError("verify", rc, errorMessage.ToString());
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred during verify");
            }
        }

        public async Task<List<Entitlement>> GetEntitlementsForProducts(List<Product> products)
        {
            // Queries products one at a time and keeps each non-null entitlement. A null result
            // while isLoggedIn is false stops the loop and returns the partial list; a null result
            // while still logged in is skipped. Null or empty input returns an empty list, never
            // null.
            List<Entitlement> entitlements = new List<Entitlement>();
            if (products == null || products.Count < 1)
            {
                QLogger.LogError("No products available for entitlements");
                return entitlements;
            }
            try
            {
                foreach (Product product in products)
                {
                    Entitlement entitlement = await GetEntitlementForProduct(product);
                    if (entitlement != null)
                    {
                        entitlements.Add(entitlement);
                    }
                    else if (!isLoggedIn) // May have timed-out, invalid OAUTH token, or server problem
                    {
                        return entitlements; // return what we have so far for reauthentication
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred getting entitlements");
            }
            return entitlements;
        }

        public async Task<Entitlement> GetEntitlementForProduct(Product product)
        {
            // Calls sessionMgr directly, so a rejected token is neither refreshed nor reported
            // through the callback, only logged. Success sets isLoggedIn but failures do not clear
            // it, so the early stop in GetEntitlementsForProducts relies on the flag's earlier
            // state. A product whose license list is empty also yields null.
            Entitlement entitlement = null;
            if (product == null)
            {
                QLogger.LogError("No products available for entitlements");
                return entitlement;
            }
            try
            {
                string command = "products/" + product.id + "/entitlements";
                SessionResponse response = await sessionMgr.SendGetReq(command); // GET
                if (response != null && response.IsSuccessStatusCode)
                {
                    isLoggedIn = true;
                    var licenses = JsonConvert.DeserializeObject<List<EntitlementLicenseGroup>>(response.respStr);
                    if (licenses.Count() > 0)
                    {
                        entitlement = new Entitlement(product.id, licenses);

                    }
                }
                else if (response != null && response.IsUnauthorized)
                {
                    QLogger.LogError("Failed to get entitlement. Credentials may have expired. " + response.respStr);
                }
                else
                {
                    QLogger.LogError("Failed to get entitlement for " + product.name + ". Server Error with response: " + response?.respStr);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred getting entitlement for " + product.name);
            }
            return entitlement;
        }

        public List<LicenseInfo> GetAllLicenses()
        {
            // Lime returns the activation ids as one bracketed, comma-separated string:
            // "[id1,id2]" is trimmed and split into id1 and id2, while "[]" becomes one empty
            // entry that the loop skips. Each id's details are then fetched and deserialized; ids
            // whose lookup fails are logged and left out.
            var licenses = new List<LicenseInfo>();
            try
            {
                StringBuilder activationIDArray = new StringBuilder(MAX_BUFFER_SIZE);

                LimeReturnCodes rc = LimeApi.Lime_GetLicenses(activationIDArray, activationIDArray.Capacity);
                if (rc == LimeReturnCodes.LIME_SUCCESS)
                {
                    var activationStrArray = activationIDArray.ToString().Trim(new char[] { '[', ']' }).Split(',');
                    foreach (var actId in activationStrArray)
                    {
                        if (!string.IsNullOrEmpty(actId))
                        {
                            StringBuilder licenseInfo = new StringBuilder(MAX_BUFFER_SIZE);
                            rc = LimeApi.Lime_GetLicenseInfo(actId, licenseInfo, licenseInfo.Capacity);
                            if (rc == LimeReturnCodes.LIME_SUCCESS)
                            {
                                string LicenseInfoJson = licenseInfo.ToString();
                                licenses.Add(JsonConvert.DeserializeObject<LicenseInfo>(LicenseInfoJson));
                            }
                            else
                            {
                                QLogger.LogError(String.Format("Lime_GetLicenseInfo Error {0}", rc));
                            }
                        }
                    }
                }
                else
                {
                    QLogger.LogError(string.Format("Lime_GetLicenses Error {0}", rc));
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred getting licenses");
            }
            QLogger.Log(string.Format("Lime_GetLicenses returning {0} licenses", licenses.Count));
            return licenses;
        }

        public LicenseInfo GetLicense(string activationID)
        {
            // Returns an empty LicenseInfo, not null, on a Lime error or exception, so callers
            // have to inspect its fields to detect failure.
            var license = new LicenseInfo();
            try
            {
                StringBuilder licenseInfo = new StringBuilder(MAX_BUFFER_SIZE);
                LimeReturnCodes rc = LimeApi.Lime_GetLicenseInfo(activationID, licenseInfo, licenseInfo.Capacity);
                if (rc == LimeReturnCodes.LIME_SUCCESS)
                {
                    string LicenseInfoJson = licenseInfo.ToString();
                    license = JsonConvert.DeserializeObject<LicenseInfo>(LicenseInfoJson);
                }
                else
                {
                    QLogger.Log(String.Format("Lime_GetLicenseInfo Error {0}", rc));
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred getting license");
            }
            return license;
        }

        /*
         * Takes a generic offline request (ie. json generated from offline rest api), determines the type of request
         * and sends it to the server
         * Currently used for offline license recovery
         */
        public async Task<SessionResponse> SendOfflineRequest(string request)
        {
            try
            {
                string command = null;
                // deactivateLicenseRequest contains activateLicenseRequest as a substring, so the
                // deactivate test must come first or deactivations would be sent to activate.
                if (request.Contains("deactivateLicenseRequest"))
                {
                    command = "deactivate";
                }
                else if (request.Contains("activateLicenseRequest"))
                {
                    command = "activate";
                }
                else if (request.Contains("recoverLicenseRequest"))
                {
                    command = "recover";

                }
                else if (request.Contains("verifyLicenseRequest"))
                {
                    try
                    {
                        // Text that deserializes as a single GenericLimeMessage goes to verify; if
                        // deserialization throws, the text is treated as a batch and sent to
                        // verify/batch.
                        var msg = JsonConvert.DeserializeObject<GenericLimeMessage>(request);
                        command = "verify";
                    }
                    catch (Exception) // Batch Verify request from file (no prefix for licenseRequests list)
                    {
                        QLogger.Log("Processing offline batch verify");
                        command = "verify/batch";
                    }
                }

                // With no recognized marker, command is still null here and is passed on as is.
                var response = await SendPutRequest(command, request);

                return response;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in SendOfflineRequest");
            }

            return null;
        }
        /*
         * Get the signed URL for the release notes of the package
         */
        public ReleaseNotes RequestParseReleasenoteURL(string componentGUID, string version, string targetOs, bool useCDN, string targetArch)
        {
            // Synchronous wrapper that blocks on GetSignedURL in release-note mode. An empty reply
            // or the NoConnection marker gives a ReleaseNotes with isSuccess false and a null
            // errorcode; otherwise the reply is deserialized. A deserialization exception is
            // logged and the ReleaseNotes created first is returned.
            var downloadlinks = new ReleaseNotes();
            try
            {
                string response = Task.Run(() => GetSignedURL(componentGUID, useCDN, true, version, targetOs, targetArch)).Result;
                if (string.IsNullOrEmpty(response) || response == "NoConnection")
                {
                    downloadlinks.isSuccess = false;
                    downloadlinks.errorcode = null;
                    return downloadlinks;
                }
                else
                {
                    downloadlinks = JsonConvert.DeserializeObject<ReleaseNotes>(response);
                }

            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetSignedURL");
            }
            return downloadlinks;
        }

        //This function retrieves the downloadURL form the server. The senario were we will hit this function is when we are making a download request.
        public async Task<string> GetSignedURL(string tokenID, bool useCDN = true, bool isReleaseNote = false, string version = null, string targetOs = null, string targetArch = null)
        {
            // Release notes use download/releasenotes, or download/releasenotes/direct without
            // CDN, plus tokenID, version and targetOs with targetArch as a query: abc, 1.0,
            // Windows and x64 with CDN give download/releasenotes/abc/1.0/Windows?targetArch=x64.
            // Packages use download/v2 or download/direct plus tokenID. Returns the body on a
            // valid response, else an empty string or the marker below.
            try
            {
                SessionResponse response;
                if (isReleaseNote)
                {
                    string baseUrl = useCDN ? "download/releasenotes" : "download/releasenotes/direct";
                    response = await SendGetRequest(baseUrl + "/" + tokenID + "/" + version + "/" + targetOs + "?targetArch=" + targetArch);
                }
                else
                {
                    string baseUrl = useCDN ? "download/v2" : "download/direct"; //GET
                    response = await SendGetRequest(baseUrl + "/" + tokenID);
                }

                if (response != null && response.IsValidResponse)
                {
                    return response.respStr;
                }
                // The send-failure body is mapped to the NoConnection marker that
                // RequestParseReleasenoteURL checks for; a null response throws here and ends in
                // the empty-string return.
                if (response.respStr.Equals("Failed sending request"))
                {
                    return "NoConnection";
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetSignedURL");
            }

            return string.Empty;
        }

        //This function returns the licenses that are accociated with the accounts. This is used for users that have logged out and logged in. 
        //This function returns a bool to indicate the status.
        public async Task<bool> RecoverLicense()
        {
            try
            {
                // Asks Lime for a recover request, PUTs it to recover, and expects a JSON list of
                // messages back. Each message is re-serialized on its own and handed to
                // Lime_RecoverLicenseResponse; failures of single messages are only logged and the
                // method still returns true. An invalid response returns false.
                StringBuilder request = new StringBuilder(MAX_BUFFER_SIZE);
                LimeReturnCodes rc = LimeApi.Lime_RecoverLicenseRequest(request, request.Capacity);
                if (rc != LimeReturnCodes.LIME_SUCCESS)
                {
                    QLogger.LogError("Lime_RecoverLicenseRequest failed {0}", rc);
                    return false;
                }

                var response = await SendPutRequest("recover", request.ToString());
                if (response.IsValidResponse)
                {
                    var recoverResponses = JsonConvert.DeserializeObject<List<GenericLimeMessage>>(response.respStr);
                    QLogger.Log("Processing {0} recover responses", recoverResponses.Count());
                    foreach (var recoverResponse in recoverResponses)
                    {
                        // Create json representation of GenericLimeMessage for input to Lime_RecoverLicenseResponse
                        string recoverResponseStr = JsonConvert.SerializeObject(recoverResponse);

                        StringBuilder outputsb = new StringBuilder(MAX_BUFFER_SIZE);
                        rc = LimeApi.Lime_RecoverLicenseResponse(recoverResponseStr, outputsb, outputsb.Capacity);
                        if (rc != LimeReturnCodes.LIME_SUCCESS)
                        {
                            PrintServerError("recover", rc, outputsb.ToString());
                        }
                    }

                    QLogger.Log("Finished RecoverLicense");
                    return true;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in RecoverLicense");
                return false;
            }
            QLogger.LogError("Lime_RecoverLicenseRequest failed");
            return false;
        }

        public string GetRecoverRequest()
        {
            // Offline recover request text for the caller to carry to the server; null on a Lime
            // error or exception.
            try
            {
                StringBuilder request = new StringBuilder(MAX_BUFFER_SIZE);
                LimeReturnCodes rc = LimeApi.Lime_RecoverLicenseRequest(request, request.Capacity);
                if (rc == LimeReturnCodes.LIME_SUCCESS)
                {
                    return request.ToString();
                }
                else
                {
                    QLogger.LogError(String.Format("Lime Recover Error {0}", rc));
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred during recover");
            }
            return null;
        }

        public bool ProcessRecoverResponse(string response)
        {
            // Offline counterpart of RecoverLicense's reply handling: the text must be a JSON list
            // of messages. Returns false for null input or any exception, true otherwise,
            // including when single messages fail.
            QLogger.Log("Processing offline recoverLicenseResponse");
            if (response == null)
            {
                QLogger.Log("Recover Response was null");
                return false;
            }
            try
            {
                QLogger.Log("Parsing offline recover responses");
                List<GenericLimeMessage> recoverResponses = JsonConvert.DeserializeObject<List<GenericLimeMessage>>(response.ToString());
                foreach (var recoverResponse in recoverResponses)
                {
                    // Create json representation of GenericLimeMessage for input to Lime_RecoverLicenseResponse
                    string recoverResponseStr = JsonConvert.SerializeObject(recoverResponse);

                    StringBuilder outputsb = new StringBuilder(MAX_BUFFER_SIZE);
                    LimeReturnCodes rc = LimeApi.Lime_RecoverLicenseResponse(recoverResponseStr, outputsb, outputsb.Capacity);
                    if (rc != LimeReturnCodes.LIME_SUCCESS)
                    {
                        PrintServerError("recover", rc, outputsb.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred during recover");
                return false;
            }
            return true;
        }

        //This function checks if there is a file present on server for for consumption.
        public async Task<bool> IsComponentFilePresent(string componentID, string fileName)
        {
            // The body is read with Convert.ToBoolean, which accepts "true" or "false" in any
            // letter case; any other body throws and, like a failed request, ends in the final
            // return of true.
            try
            {
                string command = "components/" + componentID + "/files/" + fileName;
                SessionResponse response = await SendGetRequest(command);
                if (response.IsSuccessStatusCode)
                {
                    return Convert.ToBoolean(response.respStr);
                }
                else
                {
                    QLogger.LogError("CheckIfFileIsPresent: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in checking if file {0} is present on storage for component {1}", fileName, componentID);
            }
            return true; // Assume server failure and allow user to publish to side-step this check
        }
        //This function checks if public file is present on server for consumption.
        public async Task<bool> IsComponentFilePresentPublic(FilePresentInServerRequest req)
        {
            try
            {
                // POSTs the request, with dates written as yyyy-MM-dd HH:mm:ss, to the component
                // file's public endpoint; the same true-on-failure rule as IsComponentFilePresent
                // applies.
                var DataRequest = JsonConvert.SerializeObject(req, new JsonSerializerSettings
                {
                    DateFormatString = "yyyy-MM-dd HH:mm:ss"
                });

                string command = "components/" + req.componentId + "/files/" + req.filename + "/public";
                SessionResponse response = await SendPostRequest(command, DataRequest);
                if (response.IsSuccessStatusCode)
                {
                    return Convert.ToBoolean(response.respStr);
                }
                else
                {
                    QLogger.LogError("CheckIfFileIsPresent: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in checking if file {0} is present on storage for component {1}", req.filename, req.componentId);
            }
            return true; // Assume server failure and allow user to publish to side-step this check
        }
        // Gets the URL for the person requesting it to upload the valid files
        public async Task<string> GetUploadURL(string componentID, string fileName)
        {
            try
            {
                // Returns the server's body as the upload URL, or an empty string on a non-success
                // code or an exception.
                string command = "components/" + componentID + "/files/uploadurl/" + fileName;
                SessionResponse response = await SendGetRequest(command);
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("GetUploadURL: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting upload URL for file {0} for component {1}", fileName, componentID);
            }
            return string.Empty;
        }
        // Gets the URL for the person requesting it to upload the valid files
        public async Task<string> GetUploadURLPublic(GetUrlToUploadPackageRequest req)
        {

            try
            {
                string command = "components/release/uploadurl/public";

                // The empty settings keep default serialization, so dates here use the library's
                // default format, unlike the file-presence request.
                var DataRequest = JsonConvert.SerializeObject(req, new JsonSerializerSettings
                {
                });

                SessionResponse response = await SendPostRequest(command, DataRequest);
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("GetUploadURL: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting upload URL for file {0} for component {1}", req.fileName, req.componentUuid);
            }
            return string.Empty;
        }
        public async Task<ArtifactoryTokenResponse> FetchArtifactoryToken()
        {
            try
            {
                // Uses its own HttpClient with a fixed host, authenticated by the
                // ArtifactoryPublishToken app setting rather than the session's OAuth token.
                // Returns the parsed token on success, null on a failed status or exception.
                var httpClient = new HttpClient();
                httpClient.BaseAddress = new Uri("https://artifactory.example");
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + System.Configuration.ConfigurationManager.AppSettings["ArtifactoryPublishToken"]);

                var artifactoryTokenRequest = new ArtifactoryTokenRequest(3600);
                var content = new StringContent(JsonConvert.SerializeObject(artifactoryTokenRequest), Encoding.UTF8, "application/json");

                // The POST blocks on .Result, while reading the body below is awaited.
                var response = httpClient.PostAsync("/access/api/v1/tokens", content).Result;

                string result = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var artifactoryTokenResponse = JsonConvert.DeserializeObject<ArtifactoryTokenResponse>(result);
                    QLogger.Log("FetchArtifactoryToken: Artifactory-API Request has been successfully completed   -- Success ");
                    return artifactoryTokenResponse;
                }
                else
                {
                    QLogger.LogError(string.Format("FetchArtifactoryToken: Artifactory-API Response Failed  -- StatusCode : {0}", response.StatusCode));
                    return null;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting Artifactory token." );
                return null;
            }
        }

        public async Task<ResultCode> UploadObjectToArtifactory(string url, string filePath)
        {
            try
            {
                // A fresh token is fetched for every upload before the file is sent.
                var artifactoryTokenResponse = await FetchArtifactoryToken();
                if (artifactoryTokenResponse == null)
                {
                    return ResultCode.PublishError;
                }
                // PUTs the file's contents as a stream to the given URL. Returns OK only for a
                // success status; a missing token, a failed status or an exception gives
                // PublishError.
                HttpClient httpClient = new HttpClient();

                var request = new HttpRequestMessage(HttpMethod.Put, url);
                request.Headers.Add("Authorization", "Bearer " + artifactoryTokenResponse.accessToken);

                request.Content = new StreamContent(File.OpenRead(filePath));
                var response = await httpClient.SendAsync(request);
                string result = await response.Content.ReadAsStringAsync();

                QLogger.Log("Response from server - " + response.ReasonPhrase);
                if (response.IsSuccessStatusCode)
                {
                    QLogger.Log("File " + Path.GetFileName(filePath) + " uploaded successfully");
                    return ResultCode.OK;
                }

            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occured in uploading to artifactory");
              
            }
            return ResultCode.PublishError;

        }

        public async Task<string> GetProjUploadURL(UploadRequest req)
        {
            try
            {
                // POSTs the request, with dates written as yyyy-MM-dd HH:mm:ss, through
                // SendPostRequest and returns the body as the upload URL, or an empty string.
                var dataRequest = JsonConvert.SerializeObject(req, new JsonSerializerSettings
                {
                    DateFormatString = "yyyy-MM-dd HH:mm:ss"
                });
                string command = "components/brivetorProjFile/uploadUrl";

                SessionResponse response = await SendPostRequest(command, dataRequest);
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("GetUploadURL: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting upload URL for file {0} for component {1}", req.fileName, req.componentUuid);
            }
            return string.Empty;
        }

        //This function gets the download url for the proj file
        public async Task<string> GetProjFileDownloadURL(string componentUuid, string version, string os, string targetArch)
        {
            try
            {
                // The four values are concatenated into the query as given; the call goes to
                // sessionMgr directly, so no token refresh or callback happens. Returns the body
                // or an empty string.
                string command = "components/brivetorProjFile?componentUuid=" + componentUuid + "&version=" + version + "&targetOs=" + os + "&targetArch=" + targetArch;

                var response = await sessionMgr.SendGetReq(command);
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("GetProjFileDownloadURL: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting download URL for component {1}", componentUuid);
            }
            return string.Empty;
        }
        // Overloaded parse Release Note for UPLOAD
        public ReleaseNotes RequestparseReleaseNoteUploadURL(ReleaseNotesPublishRequest publishReleaseNotes)
        {
            var downloadlinks = new ReleaseNotes();

            // Blocks on GetReleaseNoteUploadURLs; an empty reply gives a failed ReleaseNotes,
            // otherwise the reply is deserialized. There is no try block, so a deserialization or
            // task exception reaches the caller.
            string response = Task.Run(() => GetReleaseNoteUploadURLs(publishReleaseNotes)).Result;
            if (string.IsNullOrEmpty(response))
            {
                QLogger.LogDebug("Could not get ReleaseNote upload URL for Component {0}", publishReleaseNotes.componentId);
                downloadlinks.isSuccess = false;
                downloadlinks.errorcode = null;
            }
            else
            {
                downloadlinks = JsonConvert.DeserializeObject<ReleaseNotes>(response);
            }
            return downloadlinks;
        }

        // One GUID Replacement for Component and Package
        public async Task<string> ComponenetDisableRequest(ComponentDisableRequest req)
        {

            try
            {
                // POSTs the request to the component's files/remove/ path through sessionMgr
                // directly, bypassing refresh and callback handling; returns the body or an empty
                // string.
                string command = "components/" + req.componentId + "/files/remove/";
                var oldGUIDReq = JsonConvert.SerializeObject(req, new JsonSerializerSettings { });
                
                SessionResponse response = await sessionMgr.SendPostReq(command, oldGUIDReq);
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("DisableComponenet: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in Disable Componenet {0}", req.componentId);
            }
            return string.Empty;
        }


        //This function returns the release note link for the user to upload the data to the server
        public async Task<string> GetReleaseNoteUploadURLs(ReleaseNotesPublishRequest req)
        {
            try
            {
                // Public requests use the .../public path; others keep the path with a trailing
                // slash. Sent through SendPostRequest, so a rejected token is refreshed once.
                string baseUrl = "components/releasenotes/uploadUrl/";

                if (req.isPublic)
                {
                    baseUrl = "components/releasenotes/uploadUrl/public";
                }
                var sendpublishReleaseNote = JsonConvert.SerializeObject(req, new JsonSerializerSettings{ });
                SessionResponse response = await SendPostRequest(baseUrl, sendpublishReleaseNote);
                
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("CreateUploadEntry: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in creating upload entry for component {0}", req.componentId);
            }
            return string.Empty;
        }

        // Create Component entry for promoting 
        public async Task<string> ComponenetPromoteRequest(PublishRequest req, string componentID, string oldPkgId)
        {

            try
            {
                // oldPkgId travels as the packageId query value while the request body carries the
                // publish data; sent through sessionMgr directly with no token refresh.
                string command = "components/" + componentID + "/files/promote?packageId=" + oldPkgId;

                var DataRequest = JsonConvert.SerializeObject(req, new JsonSerializerSettings
                {
                    DateFormatString = "yyyy-MM-dd HH:mm:ss"
                });
                SessionResponse response = await sessionMgr.SendPostReq(command, DataRequest);
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("PromoteRequest: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in Promoting the Release for component {0}", componentID);
            }
            return string.Empty;
        }

        public async Task<string> VerifyEccn(string eccNumber)
        {
            try
            {
                // Calls sessionMgr directly and returns the server's body unchanged, or an empty
                // string on a failed status or exception.
                string command = "eccn/verify/" + eccNumber;

                var response = await sessionMgr.SendGetReq(command);
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("Eccn Validation : Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in Validating the ECCN  {0}", eccNumber);
            }
            return string.Empty;
        }

        // Create the Component entry in the server
        public async Task<string> CreateUploadEntry(NewPublishRequest req, string componentID, bool isPublicRelease)
        {
            try
            {
                // Public releases use one fixed path without the component id; other releases use
                // the component's files path. Sent as PUT through SendPutRequest.
                string baseUrl = "components/" + componentID + "/files/";
                if (isPublicRelease)
                {
                    baseUrl = "components/files/public";
                }

                var DataRequest = JsonConvert.SerializeObject(req, new JsonSerializerSettings
                {
                    DateFormatString = "yyyy-MM-dd HH:mm:ss"
                });
                SessionResponse response = await SendPutRequest(baseUrl, DataRequest);
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("CreateUploadEntry: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in creating upload entry for component {0}", componentID);
            }
            return string.Empty;
        }

        public async Task<List<Component>> GetAllowedComponents()
        {
            try
            {
                // Calls sessionMgr directly, so an expired token yields null here rather than a
                // refresh or a callback.
                string baseUrl = "publishaccess";
                var response = await sessionMgr.SendGetReq(baseUrl);
                if (response.IsValidResponse)
                {
                    return JsonConvert.DeserializeObject<List<Component>>(response.respStr);
                }
                else
                {
                    QLogger.LogError("CheckAccessRequest: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting components user can publish for");
            }
            return null;
        }

        public async Task<List<BusinessUnits>> GetBusinessUnits()
        {
            try
            {
                // A null response from SendGetRequest makes the property access throw, which is
                // caught and gives null, as an invalid response does.
                string command = "sdk/businessunits";

                var response = await SendGetRequest(command);
                if (response.IsValidResponse)
                {
                    return JsonConvert.DeserializeObject<List<BusinessUnits>>(response.respStr);
                }
                else
                {
                    QLogger.LogError("GetBusinessUnits: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting list of business units");
            }
            return null;
        }
        public async Task<List<PlatformOperatingSystem>> GetPlatformOS()
        {
            try
            {
                // Same pattern as GetBusinessUnits for the platform OS list.
                string command = "sdk/platformos";

                var response = await SendGetRequest(command);
                if (response.IsValidResponse)
                {
                    return JsonConvert.DeserializeObject<List<PlatformOperatingSystem>>(response.respStr);
                }
                else
                {
                    QLogger.LogError("GetPlatformOS: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting list of platform OSs");
            }
            return null;
        }

        public async Task<string> UpdateComponentChipsetInfo(UpdateComponentChipsetInfoRequest request)
        {
            try
            {
                // POSTs the serialized request through SendPostRequest and returns the body, or an
                // empty string.
                string command = "sdk/updateComponentMapping";
                var response = await SendPostRequest(command, JsonConvert.SerializeObject(request));
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("UpdateComponentChipsetInfo: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in updating component bu/chipset associations");
            }
            return string.Empty;
        }

        public async Task<bool> DownloadChipsetCatalog()
        {
            try
            {
                // Fetches the chip catalog and requires a non-null chipList. The re-serialized
                // ChipsetCatalogData is written, not the raw body, so JSON fields the type does
                // not declare are dropped before ChipsetCatalogApi sees them.
                string baseUrl = "entitlements/chipproducts";
                SessionResponse response = await SendGetRequest(baseUrl);

                if (response != null && response.IsValidResponse)
                {
                    ChipsetCatalogData respDataStructured = JsonConvert.DeserializeObject<ChipsetCatalogData>(response.respStr);
                    if (respDataStructured.chipList == null)
                    {
                        PrintServerError("GetChipsetEntitlements", LimeReturnCodes.LIME_OTHER_ERROR, response.respStr);
                        return false;
                    }
                    LimeReturnCodes rc = ChipsetCatalogApi.WriteCatalogToFile(JsonConvert.SerializeObject(respDataStructured));
                    if (rc != LimeReturnCodes.LIME_SUCCESS)
                    {
                        PrintServerError("WriteChipsetEntitlementsToFile", rc, null);
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in DownloadChipsetCatalog");
            }
            return false;
        }

        public void PrintServerError(string command, LimeReturnCodes rc, string errorMessage)
        {
            // With no message only the Lime code is logged; otherwise the message is parsed as
            // ServerError JSON, and a parse error is not caught here but propagates to the caller.
            if (string.IsNullOrEmpty(errorMessage))
            {
                QLogger.Log("{0} Failure: {1}", command, rc);
                return;
            }

            var serverError = JsonConvert.DeserializeObject<ServerError>(errorMessage.ToString());
            QLogger.LogError("{0} Failure: {1}, {2}, {3}, {4}", command, serverError.errorCode,
                              serverError.errorId, serverError.errorMessage, serverError.errorDetails);
        }

        public LimeResponse parseServerErrorMessage(LimeReturnCodes rc, string errorMessage)
        {
            // Builds a LimeServerErrorResponse from ServerError JSON. Any failure, including a
            // null message, returns a plain LimeResponse whose code is the integer 99 cast to
            // LimeReturnCodes and whose message includes the exception text.
            try
            {
                var serverError = JsonConvert.DeserializeObject<ServerError>(errorMessage.ToString());
                LimeResponse response = new LimeServerErrorResponse(rc, serverError.errorId, serverError.errorMessage, serverError.errorDetails);
                return response;

            }
            catch (Exception e)
            {
                QLogger.Log("parseServerErrorMessage Failure");
                int rc1 = 99;
                string message = "Json parsing failure:" + e;
                LimeResponse response = new LimeResponse((LimeReturnCodes)rc1, message, false);
                return response;
            }
        }

        public async Task<string> GetIconDownloadURL(string productId, AppType appType, bool useCDN = true)
        {
            try
            {
                // The isSuite flag is lower-cased into the query, e.g. isSuite=true. With CDN it
                // is true for AppType.suiteHeader; on the direct path it is true for
                // AppType.suiteProduct. The call goes to sessionMgr directly and success sets
                // isLoggedIn.
                string baseUrl = "";
                if (useCDN)
                {
                    bool isSuite = appType.Equals(AppType.suiteHeader);
                    string isGUISuite = isSuite.ToString().ToLower();
                    baseUrl = "download/icon/" + productId + "?isSuite=" + isGUISuite;
                }
                else
                {
                    bool isSuite = appType.Equals(AppType.suiteProduct);
                    string isGUISuite = isSuite.ToString().ToLower();
                    baseUrl = "download/icon/direct/" + productId + "?isSuite=" + isGUISuite;
                }
                
                var response = await sessionMgr.SendGetReq(baseUrl);
                if (response != null && response.IsSuccessStatusCode)
                {
                    isLoggedIn = true;
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("GetDownloadURL: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting icon download URL for product {0}", productId);
            }
            return string.Empty;
        }

        public async Task<string> GetIconUploadURL(IconUploadDTO iconUploadDTO)
        {
            try
            {
                // POSTs the serialized DTO through sessionMgr directly and returns the body, or an
                // empty string on failure.
                string baseUrl = "products/icon/uploadUrl";
                var response = await sessionMgr.SendPostReq(baseUrl, JsonConvert.SerializeObject(iconUploadDTO));
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("GetUploadURL: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting icon upload URL for product {0}", iconUploadDTO.uuid);
            }
            return string.Empty;
        }

        public async Task<string> GetIconUploadURLV3(IconUploadDTO iconUploadDTO)
        {
            try
            {
                // Same as GetIconUploadURL but posts to the uploadUrl/v2 path.
                string baseUrl = "products/icon/uploadUrl/v2";
                var response = await sessionMgr.SendPostReq(baseUrl, JsonConvert.SerializeObject(iconUploadDTO));
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("GetUploadURL: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting icon upload URL for product {0}", iconUploadDTO.uuid);
            }
            return string.Empty;
        }

        public async Task<string> RemoveIcon(IconDeleteDTO iconDeleteDTO)
        {
            try
            {
                // Same flow as the icon upload calls, posting to products/icon/remove.
                string baseUrl = "products/icon/remove";
                var response = await sessionMgr.SendPostReq(baseUrl, JsonConvert.SerializeObject(iconDeleteDTO));
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("GetUploadURL: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting icon upload URL for product {0}", iconDeleteDTO.uuid);
            }
            return string.Empty;
        }
        public async Task<string> GetIncludedComponents(string componentID, string packageID , string componentversion)
        {
            try
            {
                //get components/{componentUuid}/componentsJson?packageUuid=package_Uuid&componentVersion=Component_version
                string baseUrl = "components/" + componentID + "/componentsJson?packageUuid=" + packageID + "&componentVersion=" + componentversion;
                var response = await sessionMgr.SendGetReq(baseUrl);
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("GetIncludedComponents: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting included components for componentID:{} packageID:{} version:{}", componentID, packageID, componentversion);
            }
            return string.Empty;
        }



        //+++++++++++++++++++++++++++++++++++++API for integration of QPM CLO ++++++++++++++++++++++++++++++++++++

        //This fuction gets Clo repo related details for the projects in QPM
        public ResultCode GetCloRepoDetails(string cloProjectName , out List<CloRepoDetails> cloReposList)
        {       
                // Blocks on the GET for the CLO project's repos. Returns OK with cloReposList
                // filled only when the body parses and has a non-zero count and a non-empty
                // results list; otherwise Error, or Exception if anything throws, with
                // cloReposList left null.
                string command;
            cloReposList = null;
            try
            {
                command = "clo/qnaro/repo?projectProjectName="+ cloProjectName;
                var response = Task.Run(() => sessionMgr.SendGetReq(command)).Result; // GET

                if (response.IsSuccessStatusCode)
                {
                        
                        var cloResponse = JsonConvert.DeserializeObject<CloRepo>(response.respStr);
                        if (cloResponse == null || (cloResponse != null && (cloResponse.count == 0 || cloResponse.results.Count == 0)))
                        {
                            QLogger.LogError("No repo details found for CLO Project - " + cloProjectName);
                            return ResultCode.Error;
                        }
                        cloReposList = cloResponse.results;
                        return ResultCode.OK;
                   
                }
                else
                {
                    QLogger.LogError("GetCloRepoDetails: Invalid response received from server. Response code={0}", response.respCode);
                    return ResultCode.Error;
                }


            }
            catch(Exception e)
            {
                QLogger.LogException(e, "Exception in getting Clo Project repo details for Project " + cloProjectName);
                return ResultCode.Exception;
            }


        }
        //This function gets the releaes for a specific productid
        public ResultCode GetCloReleases(string productUuid, out List<CloRelease> cloRelease, int numOfReleases = 0)
        {
            // Blocks on the release query for a product. numOfReleases above zero adds a limit,
            // e.g. 5 gives clo/product/{id}/releases?noOfReleases=5; zero or less sends no limit.
            // A parsed body returns OK even when the list is null or empty; a null body, failed
            // status or exception returns Error.
            string command;
            cloRelease = null;
            try
            {
                command = "clo/product/" + productUuid + "/releases";

                if (numOfReleases > 0)
                {
                    command += string.Format("?noOfReleases={0}", numOfReleases);
                }

                var response = Task.Run(() => sessionMgr.SendGetReq(command)).Result; // GET

                if (response.IsSuccessStatusCode)
                {

                    var cloResponse = JsonConvert.DeserializeObject<CloProductRelease>(response.respStr);
                    if(cloResponse == null)
                    {
                        QLogger.Log("GetCloReleases: Invalid response recieved");
                        return ResultCode.Error;
                    }

                    cloRelease = cloResponse?.CloProductReleaseList;
                    if (cloRelease  == null || cloRelease?.Count == 0)
                    {
                        QLogger.Log("No Release details found for " + productUuid);
                    }
                    else
                    {
                        cloRelease = cloResponse.CloProductReleaseList;
                    }
                    return ResultCode.OK;

                }
                else
                {
                    QLogger.LogError("GetCloReleases: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting download URL for component " + productUuid);
            }
            return ResultCode.Error;
        }

        //Function to get the CLO credentials 
        public ResultCode GetCloCred(out string serviceAccountUserName,out string serviceAccountPAT)
        {
            // The user name comes from Constants, not the server, and the whole response body is
            // taken as the access token. Both outputs stay null unless OK is returned.
            string command;
            serviceAccountUserName = null;
            serviceAccountPAT = null;
            try
            {
                command = "clo/getCloToken";
                var response = Task.Run(() => sessionMgr.SendGetReq(command)).Result; // GET
                if (response.IsSuccessStatusCode)
                {   
                    serviceAccountUserName = Constants.QPM_CLO_USERNAME;
                    serviceAccountPAT = response.respStr;
                    return ResultCode.OK;
                }
                else
                {
                    QLogger.LogError("GetCloCred: Invalid response received from server. Response code={0}", response.respCode);
                }

            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting download URL for component " );
            }
            return ResultCode.Error;
        }

        //This function returns the download url for the functional manifest file for the corresponding product uuid
        public string GetManifestFileDownloadUrl(string productUuid, string version)
        {
            // Blocks on the GET and returns the body as the manifest download URL, or an empty
            // string on failure.
            string command;
            try
            {
                command = "clo/files?productUuid=" + productUuid + "&version=" + version;

                var response = Task.Run(() => sessionMgr.SendGetReq(command)).Result; // GET

                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("GetManifestFileDownloadUrl: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting manifest file download URL for " + productUuid + " ");
            }
            return string.Empty;

        }

        //This function is used to get the Upload url for the functional manifest file to upload to AWS s3 buckets
        public async Task<string> GetManifestFileUploadUrl(CloManifestFilePublishRequest publishManifestFile)
        {

            try
            {
                // POSTs the publish request, with dates written as yyyy-MM-dd HH:mm:ss, through
                // sessionMgr directly and returns the body as the upload URL, or an empty string.
                var DataRequest = JsonConvert.SerializeObject(publishManifestFile, new JsonSerializerSettings
                {
                    DateFormatString = "yyyy-MM-dd HH:mm:ss"
                });

                string command = "clo/manifest/uploadUrl";
                SessionResponse response = await sessionMgr.SendPostReq(command, DataRequest);
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("GetManifestFileUploadUrl: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting upload URL for Manifest File " + publishManifestFile.manifestFileName + " for Product ID  " + publishManifestFile.productUuid);
            }
            return string.Empty;
        }

        //This function is used to get the Upload url for the Release notes file to upload to AWS s3 buckets
        public async Task<string> GetReleaseNoteUploadUrl(CloReleaseNotesPublishRequest publishReleaseNote)
        {

            try
            {
                // Same flow as GetManifestFileUploadUrl, for the release note file.
                var DataRequest = JsonConvert.SerializeObject(publishReleaseNote, new JsonSerializerSettings
                {
                    DateFormatString = "yyyy-MM-dd HH:mm:ss"
                });

                string command = "clo/releasenote/uploadUrl";
                SessionResponse response = await sessionMgr.SendPostReq(command, DataRequest);
                if (response.IsSuccessStatusCode)
                {
                    return response.respStr;
                }
                else
                {
                    QLogger.LogError("GetManifestFileUploadUrl: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in getting upload URL for Manifest File " + publishReleaseNote.releaseNoteFileName + " for Product ID  " + publishReleaseNote.productUuid);
            }
            return string.Empty;
        }

        //This function is used to publish the Functional manifest files and releazse note to the QPM CLO.
        public async Task<CloUploadResponse> CreateCloUploadEntry( CloRelease req)
        {
            try
            {
                // POSTs the release to the CLO add endpoint through sessionMgr directly and
                // returns the parsed CloUploadResponse, or null on a failed status or exception.
                string baseUrl = "clo/product/addCloProductReleases";

                var DataRequest = JsonConvert.SerializeObject(req, new JsonSerializerSettings
                {
                    DateFormatString = "yyyy-MM-dd HH:mm:ss"
                });

                SessionResponse response = await sessionMgr.SendPostReq(baseUrl, DataRequest);
                if (response.IsSuccessStatusCode)
                {
                    CloUploadResponse uploadResponse = JsonConvert.DeserializeObject<CloUploadResponse>(response.respStr);
                    return uploadResponse;
                }
                else
                {
                    QLogger.LogError(string.Format("CreateCloUploadEntry: Invalid response received from server. Response code={0}", response.respCode));
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in creating upload entry for component " + req.productUuid);
            }
            return null;
        }
        //+++++++++++++++++++++++++++++++++++++End of API for integration of QPM CLO ++++++++++++++++++++++++++++++++++++
    }
}
