using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;
using PelsaNix;

namespace PelsaNix
{
    /// <summary>
    /// Listens on a named system event shared with the package manager and raises brivetorQpmSyncRefresh
    /// on a background thread each time the event is signalled.
    /// </summary>
    public class QIKQPMSyncNotification
    {
        EventWaitHandle handle;
        Thread InterprocessSyncThread;
        public event EventHandler brivetorQpmSyncRefresh;
        public QIKQPMSyncNotification()
        {
            try
            {
                //Interprocess communication. This should be immediate because the thread cant wait for a minute to listen to the message from the other end
                handle = new EventWaitHandle(false, EventResetMode.AutoReset, Constants.InterprocessStr);
                // Clears any signal left set before this instance existed, so a stale signal does
                // not fire a refresh at startup.
                handle.Reset();

                QLogger.Log($"Starting InterProcessThread listening for BRIVETOR events");
                InterprocessSyncThread = new Thread(() =>
                {
                    WaitForTrigger();
                })
                {
                    // Background thread so the endless wait loop never keeps the process alive on
                    // exit.
                    Name = "InterProcessthread",
                    IsBackground = true
                };
                InterprocessSyncThread.Start();
            }
            catch (Exception ex)
            {
                // On failure no listener runs and brivetorQpmSyncRefresh is never raised for this
                // instance.
                QLogger.Log(ex, $"Failed to create EventWaitHandle for BRIVETOR synchronization");
            }
        }

        public static void SendMessageToQPM3(string pipeName, string message)
        {
            using (NamedPipeClientStream pipeStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                try
                {
                    // Waits at most 5000 ms for the server; a timeout throws and is logged below,
                    // so the message is dropped rather than retried.
                    pipeStream.Connect(5000); // Connect to QPM3
                    QLogger.Log($"Connect to QPM3 pipe for notification");

                    using (var writer = new StreamWriter(pipeStream))
                    {
                        QLogger.Log($"Notifying QPM3 with message - {message}");
                        // No newline or length prefix is written; the receiver sees one message
                        // per connection, ending when the writer is disposed.
                        writer.Write(message);
                        writer.Flush();
                    }
                }
                catch (Exception ex)
                {
                    QLogger.LogException(ex, $"Error notifying QPM3 about message {message}");
                }

            }
        }

        public void WaitForTrigger()
        {
            while (true)
            {
                try
                {
                    // AutoReset releases one waiter per signal and resets itself, so each signal
                    // gives one refresh; handlers run on this thread.
                    handle.WaitOne();
                    brivetorQpmSyncRefresh?.Invoke(this, null);
                }
                catch (Exception ex2)
                {
                    // Errors are logged and the loop keeps waiting, so one failing handler does
                    // not stop listening.
                    QLogger.LogException(ex2, $"Exception occured while QIKQPMSynNotification");
                }
            }
        }
    }
}
