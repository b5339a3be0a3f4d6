/*
 * Re-verifies licenses for a session in the background and raises events when verification runs. A
 * TaskTimer calls VerifyThread on a fixed tick, and VerifyThread acts only once nextCheck has
 * passed. Unless the run is forced or offline, it also skips when a marker file was touched within
 * the verify interval. Verification runs under a named mutex. Kick resets nextCheck and sets the
 * force flag so that the next tick verifies at once, and that scheduling state is shared between
 * the timer callback and Kick.
 */
namespace PelsaNix
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using RestClient;

    public class LicenseChecker
    {
        public TaskTimer TaskTimer { get; internal set; }
        public DateTime lastCheck { get; private set; }
        public DateTime nextCheck { get; private set; }
        public event EventHandler OnLicensesUpdated;
        public event EventHandler OnLicenseVerifyRun;
        /// <summary>
        /// A named mutex, so it is shared by any process that opens the same name, not only by this
        /// instance.
        /// </summary>
        private static Mutex license_op_mutex = new Mutex(false, PelsaNix.Constants.LicenseMutexName);

        public Session currentSession { get; set; }
        public bool OfflineMode { get; set; }

        /// <summary>
        /// Set by Kick to bypass the marker-file check for one run; VerifyThread clears it at the
        /// end of a completed run.
        /// </summary>
        private bool forceRefresh { get; set; }

        /// <summary>
        /// improved license refresh
        /// </summary>
        public LicenseChecker(Session session, bool isOffline = false)
        {
            this.currentSession = session;
            this.OfflineMode = isOffline;
            this.forceRefresh = false;

            if (!this.OfflineMode && currentSession != null)
            {
                QLogger.Log("LicenseChecker running RecoverLicense");
                // Started without awaiting, so the constructor returns before recovery finishes
                // and exceptions from it are not observed here.
                _ = Task.Run(async () => await currentSession.RecoverLicense());
            }

            // Set one second in the past so that the timer's first tick passes the nextCheck test.
            this.nextCheck = DateTime.Now.AddSeconds(-1);

            this.TaskTimer = new TaskTimer(VerifyThread, TimeSpan.FromMinutes(PelsaNix.Constants.TaskTimerIntervalMinutes), true);
        }

        private void VerifyThread(object state)
        {
            if (DateTime.Now < this.nextCheck)
            {
                return;
            }

            if (!this.forceRefresh && !this.OfflineMode)
            {
                DateTime lastmod = Util.GetModifiedTimestamp(PelsaNix.Constants.LIMEVerifyMarker);
                if (lastmod != DateTime.MinValue)
                {
                    DateTime now = DateTime.Now;
                    TimeSpan diff = now.Subtract(lastmod);
                    // A marker touched within the interval suppresses this run; a missing marker
                    // yields MinValue and never suppresses.
                    if (diff.TotalMinutes < PelsaNix.Constants.LicenseVerifyIntervalMinutes)
                    {
                        QLogger.Log(String.Format("Skipping License Verify check - Marker file timestamp is {0:G}", lastmod));
                        return;
                    }
                }
            }

            this.lastCheck = DateTime.Now;
            VerifyLicenses();

            // The upper bound of Random.Next is exclusive, so with an interval of 60 and a spread
            // of 10 the delay is 50 to 69 minutes.
            int nextDelay = PelsaNix.Constants.LicenseVerifyIntervalMinutes + (new Random()).Next(-PelsaNix.Constants.LicenseVerifySpreadMinutes, PelsaNix.Constants.LicenseVerifySpreadMinutes);
            // The delay is added to the previous nextCheck rather than to the current time.
            this.nextCheck = this.nextCheck.AddMinutes(nextDelay);

            try
            {
                // Creating or truncating the file updates its timestamp, which the marker check
                // above reads; failures are ignored so that scheduling still completes.
                File.Create(PelsaNix.Constants.LIMEVerifyMarker).Dispose();
            }
            catch
            { }
    
            QLogger.Log(String.Format("Next License Verify check: {0} +/- {1} minutes", this.nextCheck.ToShortTimeString(), PelsaNix.Constants.TaskTimerIntervalMinutes));
            this.forceRefresh = false;
        }

        public void Kick()
        {
            // A past time together with forceRefresh makes the next VerifyThread call pass both of
            // its skip checks.
            this.nextCheck = DateTime.Now.AddSeconds(-1);
            this.forceRefresh = true;
            this.TaskTimer?.Kick();
        }

        private bool VerifyLicenses()
        {
            QLogger.Log("Running License Verify Thread");

            try
            {
                QLogger.Log("Acquiring lock");
                // Blocks this timer thread for up to 30000 ms while another holder has the lock.
                license_op_mutex.WaitOne(30000);
                QLogger.Log("Acquired lock");
                if (!this.OfflineMode && currentSession != null)
                {
                    QLogger.Log("LicenseChecker running VerifyLicense");
                    // Blocks on Result until the async VerifyLicense completes; only a result of 0
                    // counts as success and raises OnLicensesUpdated.
                    int libres = Task.Run(async () => await currentSession.VerifyLicense()).Result;

                    QLogger.Log(String.Format("Finished VerifyLicense, Result = {0}", libres));
                    if (libres == 0)
                    {
                        OnLicensesUpdated?.Invoke(this, EventArgs.Empty);
                        return true;
                    }
                }
                else
                {
                    // Offline runs still raise OnLicenseVerifyRun so listeners learn that a pass
                    // happened; a null session only logs.
                    if (this.OfflineMode)
                    {
                        OnLicenseVerifyRun?.Invoke(this, EventArgs.Empty);
                    }

                    string isloggedin = (currentSession == null) ? "NULL" : (currentSession.isLoggedIn) ? "logged in" : "NOT logged in";
                    QLogger.Log(String.Format("License Verify skipped (OfflineMode={0}, SessionStatus is {1}", this.OfflineMode, isloggedin));
                }

            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    // ReleaseMutex throws if this thread does not own the mutex; that exception is
                    // swallowed so the finally block always finishes.
                    license_op_mutex.ReleaseMutex();
                }
                catch
                { }                
                QLogger.Log("Released lock");
            }

            // Reached on a non-zero result, on a skipped run or after a swallowed exception.
            return false;
        }

    }
}
