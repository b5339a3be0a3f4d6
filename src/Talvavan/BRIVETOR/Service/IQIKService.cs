/*
 * Defines the WCF contract that BRIVETORService hosts at its local endpoint, together with a
 * status enum.
 */
using System;
using System.ServiceModel;

namespace Talvavan.BRIVETOR.Service
{
    /// <summary>
    /// Starts at 1, so a default value of 0 names no member.
    /// </summary>
    public enum BRIVETORServiceStatus
    {
        Started = 1,
        Stopped = 2,
        Paused = 3,
        NotInstalled = 4
    }

    [ServiceContract]
    public interface IQIKService
    {
        [OperationContract]
        Version Version();
        [OperationContract]
        int APIVersion();

        [OperationContract]
        bool Upgrade(string updatedAppPath);

        [OperationContract]
        bool ResetACL(string path);

        /// <summary>
        /// The default values apply only to callers that compile against this interface, and the
        /// out parameters come back in the reply message.
        /// </summary>
        [OperationContract]
        bool Execute(string command, string arguments, out int exitcode, bool waitForExit= true, int timeout =60);

        [OperationContract]
        bool ShellExecute(string command, out string output, out int exitcode, int timeout = 60);

        [OperationContract]
        void SetCredentials(string userName, string password);

        [OperationContract]
        void SetUserTokens(string userName, string token);
    }

}
