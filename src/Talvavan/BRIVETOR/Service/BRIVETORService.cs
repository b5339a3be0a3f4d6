using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceProcess;
using PelsaNix;

namespace Talvavan.BRIVETOR.Service
{
    /// <summary>
    /// The background service (brivetor -service): it hosts BRIVETORServiceHost for clients on
    /// this machine and, one at a time, verifies and recovers licences, downloads the chipset
    /// catalog and removes unlicensed end-of-life products.
    /// </summary>
    public class BRIVETORService : ServiceBase
    {
        /// <summary>
        /// Loopback address. OnStart listens here with CreateBinding, and clients must use the same
        /// URL.
        /// </summary>
        internal const string EndpointUrl = "http://127.0.0.1:8781/BRIVETORService";

        private readonly object work = new object();
        private ServiceHost host;
        private List<TaskTimer> timers = new List<TaskTimer>();

        public BRIVETORService()
        {
            ServiceName = "BRIVETORService";
        }

        /// <summary>
        /// One minute above the install limit. For example, if InstallTimeoutMinutes were 30, both
        /// timeouts would be 31 minutes.
        /// </summary>
        internal static BasicHttpBinding CreateBinding()
        {
            // Installs run through Execute, so a call may last as long as an install.
            return new BasicHttpBinding
            {
                SendTimeout = TimeSpan.FromMinutes(Constants.InstallTimeoutMinutes + 1),
                ReceiveTimeout = TimeSpan.FromMinutes(Constants.InstallTimeoutMinutes + 1)
            };
        }

        protected override void OnStart(string[] args)
        {
            QLogger.Log("Service: starting");
            host = new ServiceHost(typeof(BRIVETORServiceHost));
            host.AddServiceEndpoint(typeof(IQIKService), CreateBinding(), EndpointUrl);
            host.Open();
            // All three tasks share the work lock through Every. Only one runs at a time, even
            // when their intervals coincide.
            timers = new List<TaskTimer>
            {
                Every(Constants.LicenseVerifyIntervalMinutes, () => { LicenseManager.Recover(); LicenseManager.Verify(); }),
                Every(Constants.TaskTimerIntervalMinutes, () => ChipsetCatalogManager.Download()),
                Every(Constants.TaskTimerIntervalMinutes, EoLUninstallHandler.RemoveEolProducts)
            };
            QLogger.Log("Service: listening on {0}", EndpointUrl);
        }

        protected override void OnStop()
        {
            QLogger.Log("Service: stopping");
            // Timers go first so that no new scheduled task starts while the host closes and the
            // session resets.
            timers.ForEach(timer => timer.Dispose());
            host?.Close();
            SessionHandler.reset();
        }

        private TaskTimer Every(int minutes, Action task)
        {
            // A task that overruns makes later ticks wait on the lock rather than run in parallel.
            return new TaskTimer(state => { lock (work) task(); }, TimeSpan.FromMinutes(minutes), true);
        }
    }
}
