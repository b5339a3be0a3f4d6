/*
 * Reaches the BRIVETOR service through a WCF channel built from the binding and endpoint address
 * that BRIVETORService supplies. Each contract operation is passed to that channel unchanged.
 * Connect must run before any forwarded call, because the channel is only assigned there. Dispose
 * shuts the factory down.
 */
using System;
using System.ServiceModel;

namespace Talvavan.BRIVETOR.Service
{
    /// <summary>
    /// Talks to the BRIVETOR service on this machine.
    /// </summary>
    public class BRIVETORServiceClient : IQIKService, IDisposable
    {
        private readonly ChannelFactory<IQIKService> factory;
        private IQIKService channel;

        /// <summary>
        /// Whether the service answered.
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// With connect false, nothing touches the service, and Connected stays false until Connect
        /// is called.
        /// </summary>
        public BRIVETORServiceClient(bool connect)
        {
            factory = new ChannelFactory<IQIKService>(BRIVETORService.CreateBinding(), new EndpointAddress(BRIVETORService.EndpointUrl));
            if (connect)
            {
                Connect();
            }
        }

        public bool Connect()
        {
            try
            {
                channel = factory.CreateChannel();
                // CreateChannel alone does not contact the service, so this cheap call is what
                // proves it answers; without it an unreachable service would only show up on the
                // first real call.
                channel.APIVersion();
                Connected = true;
            }
            catch (Exception e) when (e is CommunicationException || e is TimeoutException)
            {
                // Only communication and timeout failures count as "not reachable"; any other
                // exception leaves Connect, and with it the constructor, uncaught.
                QLogger.Log("BRIVETOR service not reachable: {0}", e.Message);
                Connected = false;
            }
            return Connected;
        }

        /// <summary>
        /// If Connect was never called, channel is still null here; if Connect failed, channel may
        /// be null or a channel that will fail again.
        /// </summary>
        public Version Version() => channel.Version();

        public int APIVersion() => channel.APIVersion();

        public bool Upgrade(string updatedAppPath) => channel.Upgrade(updatedAppPath);

        public bool ResetACL(string path) => channel.ResetACL(path);

        public bool Execute(string command, string arguments, out int exitcode, bool waitForExit = true, int timeout = 60)
            => channel.Execute(command, arguments, out exitcode, waitForExit, timeout);

        public bool ShellExecute(string command, out string output, out int exitcode, int timeout = 60)
            => channel.ShellExecute(command, out output, out exitcode, timeout);

        public void SetCredentials(string userName, string password) => channel.SetCredentials(userName, password);

        public void SetUserTokens(string userName, string token) => channel.SetUserTokens(userName, token);

        public void Dispose()
        {
            try
            {
                factory.Close();
            }
            catch (CommunicationException)
            {
                // Close shuts the factory down gracefully and can fail with a communication error;
                // Abort then tears it down at once.
                factory.Abort();
            }
        }
    }
}
