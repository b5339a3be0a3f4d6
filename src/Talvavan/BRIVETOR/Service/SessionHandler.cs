/*
 * Keeps the service's login and native-library state in static fields: one lazily created Session,
 * plus flags recording whether LIME, the chipset client and the credential check have succeeded.
 * initialize runs LIME setup first and checks stored credentials only if that setup succeeds. Each
 * step returns early once its flag is set, so repeat calls do no work after a success. Both native
 * initializers read a DebugLevel registry value to decide which log callbacks to register, and
 * reset clears everything so the next call starts over.
 */
using System;
using System.Reflection;

using PelsaNix.LIME;
using PelsaNix.RestClient;
using PelsaNix;

using SessionMgmt.LIME;

namespace Talvavan.BRIVETOR.Service
{
    internal class SessionHandler
    {
        /// <summary>
        /// Read once when the type initializes, then passed to the Session as its version.
        /// </summary>
        private static String AppVersion =
           Assembly.GetEntryAssembly().GetName().Version.ToString();
        /// <summary>
        /// Created on first access through CurrentSession and set back to null by reset.
        /// </summary>
        private static Session _session;

        /// <summary>
        /// Public, so code outside this class can read or change it; here it is set to true only by
        /// a successful InitializeLIME.
        /// </summary>
        public static bool isLIMEInitialized = false;
        private static bool isChipsetClientInitialized = false;

        private static bool isLoggedIn = false;

        internal static Session CurrentSession
        {
            get
            {
                // The app name is set on SessionManager before the Session is constructed, and a
                // no-op callback is registered so status reports from the session are ignored.
                if (_session == null)
                {
                    SessionManager.APIGEE_APPNAME = "BRIVETORService";
                    _session = new Session("BRIVETORService", AppVersion, "Service");
                    _session.SetCallback((status) => { });
                }
                return _session;
            }
        }

        internal static bool initialize()
        {
            // && short-circuits, so credentials are checked only after LIME initializes, and false
            // from either step makes the whole call fail.
            return InitializeLIME() && CheckLogin();
        }

        // Reset all flags - this is usually used when the service is stopped and started 
        // again. Just to make sure that we check for LIME initializiation, fresh at first.
        internal static void reset()
        {
            isLIMEInitialized = false;
            isChipsetClientInitialized = false;
            isLoggedIn = false;            
            _session = null;
        }

        /// <summary>
        /// Returns the cached success unless force is true; otherwise it asks the session to check
        /// stored credentials and records the outcome in isLoggedIn.
        /// </summary>
        private static bool CheckLogin(bool force = false)
        {
            if (isLoggedIn && !force)
            {
                return true;
            }
            try
            {
                QLogger.Log(@"Service: Checking stored credentials", false);
                var session = CurrentSession;
                // Runs the check on a thread-pool task and blocks on Result; an exception from the
                // check arrives wrapped in an AggregateException and is caught below.
                var res = System.Threading.Tasks.Task.Run(() => session.CheckCredentials()).Result;
                QLogger.Log($@"Service: CheckLogin user: {res?.username}, result: {res?.status}");
                // Only a non-null result with status Success counts as logged in; null and every
                // other status fall through to the failure path.
                if (res == null)
                {
                    QLogger.LogError(@"No stored credentials exist");
                }
                else if (res.status != AuthStatus.Success)
                {
                    QLogger.LogError(@"Service: CheckCredentials() failed");
                }
                else
                {
                    QLogger.Log(@"Service: logged in as user '" + res.username + "'");
                    isLoggedIn = true;
                    return true;
                }
            }
            catch (Exception ex)
            {
                QLogger.Log(ex, "Service: CheckLogin exception");
            }

            // Reached from both failure branches and from the catch, so any failed check clears
            // the cached login.
            isLoggedIn = false;
            return false;
        }

        /// <summary>
        /// Always queries the session and ignores the cache. It can clear isLoggedIn but never sets
        /// it, and it reports a null result as Failed. Unlike CheckLogin, it does not catch
        /// exceptions.
        /// </summary>
        public static AuthStatus GetLoginStatus()
        {
            var session = CurrentSession;
            var res = System.Threading.Tasks.Task.Run(() => session.CheckCredentials()).Result;

            // Any other non-success status leaves isLoggedIn unchanged.
            if (res == null || res.status == AuthStatus.InvalidToken || res.status == AuthStatus.Failed)
            {
                isLoggedIn = false;
            }

            return res?.status ?? AuthStatus.Failed;
        }

        private static bool InitializeLIME()
        {
            if (!isLIMEInitialized)
            {
                // A value that does not parse as an integer, null included, becomes 1, which logs
                // errors only. A value of 2 adds warnings, 3 or more adds info messages, and 0 or
                // below registers no callbacks.
                if (!int.TryParse(RegistryHelper.HKLMreadValue(@"SYSTEM\CurrentControlSet\Services\BRIVETORService", @"DebugLevel"), out int debugLevel))
                {
                    debugLevel = 1;
                }

                if (debugLevel >= 1)
                {
                    LimeApi.Lime_SetErrorCallback((msg) =>
                    {
                        QLogger.LogError($@"[LIME] " + msg);
                    });
                }
                if (debugLevel >= 2)
                {
                    LimeApi.Lime_SetWarningCallback((msg) =>
                    {
                        QLogger.LogWarning($@"[LIME] " + msg);
                    });
                }
                if (debugLevel >= 3)
                {
                    LimeApi.Lime_SetInfoCallback((msg) =>
                    {
                        QLogger.Log($@"[LIME] " + msg);
                    });
                }

                // The session's logged-in user is read before LIME starts, and a null user is
                // passed on as an empty string.
                var username = CurrentSession.GetLoggedInUser();

                QLogger.Log(@"Service: LicenseManager initializing LIME");

                if (username == null)
                {
                    username = "";
                }

                // The flag is set only on LIME_SUCCESS, so after a failure the next call repeats
                // the whole setup, callbacks included.
                if (LimeApi.InitializeLime(username, Constants.LIMELicenseRoot) != LimeReturnCodes.LIME_SUCCESS)
                {
                    QLogger.LogError(@"Service: InitializeLime failed");
                }
                else
                {
                    isLIMEInitialized = true;
                }
            }

            return isLIMEInitialized;
        }

        /// <summary>
        /// Follows the same pattern as InitializeLIME: registry-driven callbacks, then one init
        /// call whose success is cached. initialize does not call it, so callers invoke it on their
        /// own.
        /// </summary>
        public static bool InitializeChipsetClient()
        {
            if (!isChipsetClientInitialized)
            {
                if (!int.TryParse(RegistryHelper.HKLMreadValue(@"SYSTEM\CurrentControlSet\Services\BRIVETORService", @"DebugLevel"), out int debugLevel))
                {
                    debugLevel = 1;
                }

                if (debugLevel >= 1)
                {
                    ChipsetCatalogApi.ChipsetClient_SetErrorCallback((msg) =>
                    {
                        QLogger.LogError($@"[ChipsetClient] " + msg);
                    });
                }
                if (debugLevel >= 2)
                {
                    ChipsetCatalogApi.ChipsetClient_SetWarningCallback((msg) =>
                    {
                        QLogger.LogWarning($@"[ChipsetClient] " + msg);
                    });
                }
                if (debugLevel >= 3)
                {
                    ChipsetCatalogApi.ChipsetClient_SetInfoCallback((msg) =>
                    {
                        QLogger.Log($@"[ChipsetClient] " + msg);
                    });
                }

                QLogger.Log("Service: Initialising ChipsetClient");

                // Any return value other than the LIME success code leaves the flag false, so a
                // later call retries.
                if (ChipsetCatalogApi.InitializeChipsetClient() != LimeReturnCodes.LIME_SUCCESS)
                {
                    QLogger.LogError("Service: InitializeChipsetClient failed");
                }
                else
                {
                    isChipsetClientInitialized = true;
                }
            }

            return isChipsetClientInitialized;
        }
    }
}
