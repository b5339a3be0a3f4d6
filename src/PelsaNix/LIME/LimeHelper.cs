/*
 * Checks whether a product feature is licensed through LimeApi, initialising the library against
 * Constants.LIMELicenseRoot on each call before the check, and reports each kind of failure to
 * QLogger at a different level.
 */
using System;
using System.ComponentModel;

namespace PelsaNix.LIME
{
    public static class LimeHelper
    {
        /// <summary>
        /// Returns true only when initialisation against the licence root succeeds and the
        /// product/feature check returns LIME_SUCCESS. Exceptions are logged and also give false.
        /// </summary>
        public static bool CheckLicense(string productID, string featureID)
        {
            // Starts false, so a failed initialisation, a failed check and an exception all end in
            // the same false result.
            bool result = false;

            try
            {
                // Initialisation runs again on every call, and the licence check runs only when it
                // returns LIME_SUCCESS.
                LimeReturnCodes limeReturnCodes = LimeApi.InitializeLime("", Constants.LIMELicenseRoot);
                if (limeReturnCodes != LimeReturnCodes.LIME_SUCCESS)
                {
                    // Logged with plain Log rather than LogError, and without the returned code,
                    // unlike the check failure below.
                    QLogger.Log("Initializing lime failed", new object[0]);
                }
                else
                {
                    LimeReturnCodes limeReturnCodes2 = LimeApi.Lime_CheckLicense(productID, featureID);
                    if (limeReturnCodes2 != LimeReturnCodes.LIME_SUCCESS)
                    {
                        QLogger.LogError(string.Format("License check failed for productID {0}, featureID {1}, reason {2}", productID, featureID, limeReturnCodes2), new object[0]);
                    }
                    else
                    {
                        result = true;
                    }
                }
            }
            catch (Exception exception)
            {
                QLogger.LogException(exception, string.Format("Exception occured while checking license for productID {0}, featureID {1}", productID, featureID), new object[0]);
            }

            return result;
        }
    }
}
