/*
 * Records the time of the latest update by overwriting one file in a shared folder with a local
 * timestamp to the millisecond, creating the folder and file first if needed, and logs the outcome
 * without rethrowing.
 */
using System;
using System.IO;
using System.Security.Policy;
using PelsaNix;

namespace PelsaNix
{
    public class BrivetorQscUpdates
    {
        /// <summary>
        /// All timestamps need to have millisecond precision. This is the format that will be used for all the updating and monitoring purposes
        /// </summary>
        private const string UPDATE_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";
        public static void NotifyQscUpdate()
        {
            try
            {
                if (!Directory.Exists(Constants.BrivetorQscUpdatesFolder))
                {
                    Directory.CreateDirectory(Constants.BrivetorQscUpdatesFolder);
                }

                if (!File.Exists(Constants.BrivetorQscUpdatesFile))
                {
                    // Disposing the stream at once releases the new empty file so the write below
                    // can open it.
                    using (File.Create(Constants.BrivetorQscUpdatesFile))
                    { }
                }

                // Local time, not UTC.
                DateTime currentTimestamp = DateTime.Now;
                string currentFormattedTimestamp = currentTimestamp.ToString(UPDATE_DATE_FORMAT);

                // Overwrites any earlier content, so the file holds only the latest timestamp.
                File.WriteAllText(Constants.BrivetorQscUpdatesFile, $"Update Timestamp: {currentFormattedTimestamp}");
                QLogger.Log($"Updated BrivetorQscUpdates timestamp - {currentFormattedTimestamp} successfully");
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers cannot tell whether the write succeeded.
                QLogger.LogException(ex, $"Exception while updating timestamp to file - {Constants.BrivetorQscUpdatesFile}");
            }
        }
    }
}
