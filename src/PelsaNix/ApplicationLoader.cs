using System;
using System.Diagnostics;

namespace PelsaNix
{
    public static class ApplicationLoader
    {
        /// <summary>
        /// Starts a program for the user of this session and does not wait for it.
        /// </summary>
        public static bool StartProcessAsCurrentUser(string appPath, string arguments)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(appPath, arguments) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Unable to start {0} {1}", appPath, arguments);
                return false;
            }
        }
    }
}
