using System;
using System.IO;
using System.Security.AccessControl;
using System.ServiceModel;
using System.Threading.Tasks;
using PelsaNix;

namespace Talvavan.BRIVETOR.Service
{
    /// <summary>
    /// What the service does for its clients: it runs commands with the service's rights.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class BRIVETORServiceHost : IQIKService
    {
        /// <summary>
        /// Version of this contract; raised when its operations change.
        /// </summary>
        private const int ContractVersion = 1;

        public Version Version()
        {
            return typeof(BRIVETORServiceHost).Assembly.GetName().Version;
        }

        public int APIVersion()
        {
            return ContractVersion;
        }

        /// <summary>
        /// Installs the updated package silently, as PackageUpgrader does.
        /// </summary>
        public bool Upgrade(string updatedAppPath)
        {
            bool isExe = updatedAppPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            return Execute(isExe ? updatedAppPath : Util.AppLocation, isExe ? "-silent" : $"install -silent \"{updatedAppPath}\"",
                out int exitcode, true, Constants.InstallTimeoutMinutes * 60) && exitcode == 0;
        }

        /// <summary>
        /// Drops the folder's own access rules, so that it takes those of its parent again.
        /// </summary>
        public bool ResetACL(string path)
        {
            try
            {
                var security = new DirectorySecurity();
                security.SetAccessRuleProtection(false, false);
                Directory.SetAccessControl(path, security);
                return true;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Service: ResetACL failed for {0}", path);
                return false;
            }
        }

        /// <summary>
        /// Runs the command; the timeout is in seconds, negative for none.
        /// </summary>
        public bool Execute(string command, string arguments, out int exitcode, bool waitForExit = true, int timeout = 60)
        {
            QLogger.Log("Service: executing {0} {1}", command, arguments);
            if (!waitForExit)
            {
                return Shell.executeShellCommand(command, arguments, out exitcode, false);
            }
            return Shell.executeShellCommand(command, arguments, out string output, out exitcode, null, timeout < 0 ? -1 : timeout * 1000);
        }

        /// <summary>
        /// Runs a command line and hands back what it printed.
        /// </summary>
        public bool ShellExecute(string command, out string output, out int exitcode, int timeout = 60)
        {
            QLogger.Log("Service: shell executing {0}", command);
            return Shell.executeShellCommand(command, null, out output, out exitcode, null, timeout < 0 ? -1 : timeout * 1000);
        }

        /// <summary>
        /// Signs the service's session in with these credentials.
        /// </summary>
        public void SetCredentials(string userName, string password)
        {
            var status = Task.Run(() => SessionHandler.CurrentSession.Authenticate(userName, password, true)).Result;
            QLogger.Log("Service: sign-in of {0}: {1}", userName, status);
        }

        /// <summary>
        /// Keeps the user's token for the service's session, which checks it on its next use.
        /// </summary>
        public void SetUserTokens(string userName, string token)
        {
            Credentials.SaveLoginCredentials(userName, token, token);
            SessionHandler.reset();
        }
    }
}
