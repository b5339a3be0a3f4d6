using System;
using System.Threading.Tasks;

namespace Talvavan.BRIVETOR.Service
{
    /// <summary>
    /// This class verifies and recovers the license for the main service.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Verifies and reads the new license file
        /// </summary>
        internal static bool Verify()
        {
            // Every entry point re-runs session initialization, so each call can start with no
            // prior setup.
            if (SessionHandler.initialize() == false)
            {
                return false;
            }

            QLogger.Log("Service: calling LIME.VerifyLicense");
            // The async call is awaited on a pool thread and its result read synchronously; any
            // exception arrives wrapped in AggregateException.
            var result = Task.Run(async () => await SessionHandler.CurrentSession.VerifyLicense()).Result;
            // Only LIME_SUCCESS counts as verified; any other return code is logged by its
            // numeric value.
            if (result != (int)PelsaNix.LIME.LimeReturnCodes.LIME_SUCCESS)
            {
                QLogger.LogError("Service: VerifyLicense failed with error " + result);
                return false;
            }
            QLogger.Log("Service: VerifyLicense complete");
            return true;
        }

        /// <summary>
        /// Recovers the license
        /// </summary>
        internal static bool Recover()
        {
            if (SessionHandler.initialize() == false)
            {
                return false;
            }
            QLogger.Log("Service: calling LIME.RecoverLicense");
            // Recovery reports a plain bool, unlike Verify which returns a LIME code.
            var result = Task.Run(async () => await SessionHandler.CurrentSession.RecoverLicense()).Result;
            if (result == false)
            {
                QLogger.LogError("Service: License recovery failed");
                return result;
            }
            QLogger.Log("Service: RecoverLicense complete");
            return result;
        }
    }
}
