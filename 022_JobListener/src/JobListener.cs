/*
 * Accepts TCP connections for LPR printing and, when enabled, for a legacy client port, and passes
 * each connection to a handler from the matching factory. Start binds the listeners and runs one
 * long-running accept loop for each listener that bound. Each accepted socket is processed without
 * blocking its loop: a handler is created and started on the socket's stream, its JobProcessing
 * goes to the callback given to Start, and the handler is released once receiving ends. Receiving
 * tasks still in progress are kept in a locked set, so Stop can return a task that finishes when
 * they do. A change to the configured port runs Stop and then Start with the earlier callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Common;
using Contracts;
using Configuration;
using JobReceiver;
using Logging;
using NLog;

namespace JobListener
{
    /// <summary>
    /// JobListener represents the TCP listeners for the configured ports that handle LPR and legacy clients.
    /// </summary>
    public class JobListener : IJobListener
    {
        private TcpListener lprListener;
        private TcpListener legacyClientListener;
        private readonly IReceiveConfiguration receiveConfiguration;
        private readonly ILprHandlerFactory lprHandlerFactory;
        private readonly ILegacyClientHandlerFactory legacyClientHandlerFactory;
        /// <summary>
        /// Completed by Stop; Start replaces it with a fresh source, and the accept loops test it
        /// before taking each accepted socket.
        /// </summary>
        private TaskCompletionSource<bool> stopSignal;
        /// <summary>
        /// Kept so that a port change can restart the listeners with the same callback.
        /// </summary>
        private Func<JobProcessing, Task<bool>> processJob;
        private const string lpr = "Line Printer Daemon";
        private const string legacyClient = "Legacy Client";


        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Receiving tasks of connections still being read; it is added to and removed from by
        /// concurrent connection continuations and read by Stop, so every access goes through
        /// savingLock.
        /// </summary>
        private readonly HashSet<Task<long?>> saving = new HashSet<Task<long?>>();
        private readonly object savingLock = new object();

        public JobListener(IReceiveConfiguration receiveConfiguration, ILprHandlerFactory lprHandlerFactory, ILegacyClientHandlerFactory legacyClientHandlerFactory)
        {
            this.receiveConfiguration = receiveConfiguration;
            this.lprHandlerFactory = lprHandlerFactory;
            this.legacyClientHandlerFactory = legacyClientHandlerFactory;
            // The handler subscribes for the listener's whole lifetime, so every later
            // configuration change reaches ConfigurationChanged.
            receiveConfiguration.ConfigurationChanged += ConfigurationChanged;
        }

        /// <summary>
        /// Restarts only when the Port key is among the changed keys; changes to other keys,
        /// including the legacy client port, leave the listeners running.
        /// </summary>
        private void ConfigurationChanged(string[] changedValues)
        {
            var portChange = receiveConfiguration.GetKey(nameof(receiveConfiguration.Port));
            if (changedValues.Contains(portChange))
            {
                // The task returned by Stop is not awaited, so connections already accepted keep
                // processing while the new listeners start.
                Stop();
                Start(processJob);
            }
        }

        /// <summary>
        /// Returns true when at least one listener bound; false means neither the LPR port nor the
        /// legacy port, if enabled, could be opened.
        /// </summary>
        public bool Start(Func<JobProcessing, Task<bool>> processJob)
        {
            stopSignal = new TaskCompletionSource<bool>();
            this.processJob = processJob;

            // InitializeListener returns null when binding fails, and that null is what marks a
            // listener as not started.
            lprListener = InitializeListener(receiveConfiguration.Port, lpr);
            bool lprListenerStarted = lprListener != null;

            #region Start LegacyClient Port
            // The legacy client port is bound only when the configuration enables it.
            if (receiveConfiguration.LegacyClientEnabled)
            {
                legacyClientListener = InitializeListener(receiveConfiguration.LegacyClientPort, legacyClient);
            }
            bool lcListenerStarted = legacyClientListener != null;
            #endregion
            
            #region Start LPR Listener Task
            if (lprListenerStarted)
            {
                // LongRunning gives the accept loop its own thread, so it does not hold a
                // thread-pool thread.
                Task.Factory.StartNew(
                    () => Run(
                        lprListener,
                        lprHandlerFactory.Create,
                        lprHandlerFactory.Release,
                        lpr),
                    TaskCreationOptions.LongRunning);
            }
            #endregion
            
            #region Start LegacyClient Listener Task
            if (lcListenerStarted)
            {
                Task.Factory.StartNew(
                    () => Run(
                        legacyClientListener,
                        legacyClientHandlerFactory.Create,
                        legacyClientHandlerFactory.Release,
                        legacyClient),
                    TaskCreationOptions.LongRunning);
            }
            #endregion

            // Either listener is enough: for example, a blocked LPR port with a working legacy
            // port still returns true.
            return lprListenerStarted || lcListenerStarted;
        }

        /// <summary>
        /// Binds and starts a listener, returning null instead of throwing when the port cannot be
        /// opened.
        /// </summary>
        private TcpListener InitializeListener(int port, string protocol)
        {
            try
            {
                // A server listens on all interfaces, otherwise only on loopback, so local clients
                // alone can connect.
                IPAddress ipAddress = receiveConfiguration.IsServer ? IPAddress.Any : IPAddress.Loopback;
                logger.Info($"[{AppDomain.CurrentDomain.FriendlyName}] Starting {protocol} server on address [{ipAddress}:{port}].");

                var tcpListener = new TcpListener(ipAddress, port);
                tcpListener.Start();
                return tcpListener;
            }
            catch (Exception e)
            {
                logger.Error(e, $"Cannot listen for {protocol} jobs, port [{port}] is blocked.");
                return null;
            }
        }

        /// <summary>
        /// Loops until the stop signal completes; it is async void, so callers cannot await it and
        /// its faults are not observed by Start.
        /// </summary>
        private async void Run(TcpListener listener, Func<IHandler> createHandler, Action<IHandler> releaseHandler, string protocol)
        {
            logger.Info($"Listening for {protocol} jobs.");
            while (true)
            {
                Task<Socket> acceptingSocket = listener.AcceptSocketAsync();
                // Before is called on the stop signal with the pending accept, and a true result
                // ends the loop without taking a socket.
                if (await stopSignal.Task.Before(acceptingSocket).ConfigureAwait(false))
                {
                    break;
                }

                Socket acceptedSocket = await acceptingSocket.ConfigureAwait(false);
                // Not awaited, because ProcessConnection is async void; the loop moves on to the
                // next accept while this connection is still being read.
                ProcessConnection(acceptedSocket, createHandler, releaseHandler, protocol);
            }
            logger.Info($"[{AppDomain.CurrentDomain.FriendlyName}] Stopped listening for {protocol} jobs.");
        }

        /// <summary>
        /// Owns the socket, its stream and the handler for one connection; the finally block
        /// disposes the first two and releases the handler whether receiving succeeded or threw.
        /// </summary>
        private async void ProcessConnection(Socket acceptedSocket, Func<IHandler> createHandler, Action<IHandler> releaseHandler, string protocol)
        {
            NetworkStream stream = null;
            // Created before the try so that releaseHandler in the finally block always gets the
            // same instance.
            var handler = createHandler();
            try
            {
                Guid jobId = Guid.NewGuid();
                using (new ActivityScope(jobId))
                {
                    stream = new NetworkStream(acceptedSocket);

                    var senderAddress = GetSenderAddressFromSocket(acceptedSocket);
                    JobProcessing jobProcessing = handler.Start(stream, jobId, senderAddress);

                    // The returned task is not awaited; the callback's own work runs independently
                    // of this connection's lifetime.
                    processJob(jobProcessing);
                    // Registered so that Stop can wait for this job to finish receiving.
                    AddTaskToPending(jobProcessing.Receiving, jobId, protocol);

                    try
                    {
                        await jobProcessing.Receiving.ConfigureAwait(false);
                    }
                    finally
                    {
                        // Removes the task whether receiving completed or faulted, so a failed job
                        // cannot keep Stop waiting forever.
                        RemoveTaskFromPending(jobProcessing.Receiving, jobId, protocol);
                    }
                }
            }
            catch (Exception e)
            {
                logger.ErrorWithDump(e, $"Failed to accept job through {protocol}.", receiveConfiguration.DumpMemoryOnCrash);
            }
            finally
            {
                // Disposal waits until Receiving completes, because the handler reads from this
                // stream until then.
                stream?.Dispose();
                acceptedSocket?.Dispose();
                releaseHandler(handler);
            }
        }

        /// <summary>
        /// Returns the remote IP as text, the machine name for loopback connections, or null when
        /// the remote endpoint is not an IPEndPoint.
        /// </summary>
        private static string GetSenderAddressFromSocket(Socket acceptedSocket)
        {
            logger.Debug("Getting job sender IP address from incoming socket.");
            var inetEndPoint = acceptedSocket.RemoteEndPoint as IPEndPoint;
            var address = inetEndPoint?.Address;
            if (address == null)
            {
                logger.Warn("Could not obtain any IP address from incomming socket, remote endpoint is not IP based.");
                return null;
            }

            string senderIpAddress;
            if (IPAddress.IsLoopback(address))
            {
                logger.Debug("Job sender's IP address could not be established because of used loopback connection, using local machine's NetBIOS name instead.");
                senderIpAddress = Environment.MachineName; // Use this machine name
            }
            else
            {
                senderIpAddress = address.ToString();
            }
            logger.Info($"Job sender address is [{senderIpAddress}].");
            return senderIpAddress;
        }

        private void AddTaskToPending(Task<long?> runningTask, Guid jobId, string protocol)
        {
            lock (savingLock)
            {
                saving.Add(runningTask);
            }
            logger.Debug($"New {protocol} connection received, jobId=[{jobId}].");
        }

        private void RemoveTaskFromPending(Task<long?> runningTask, Guid jobId, string protocol)
        {
            lock (savingLock)
            {
                saving.Remove(runningTask);
            }
            logger.Debug($"{protocol} connection processing finished, jobId=[{jobId}].");
        }

        /// <summary>
        /// Signals the accept loops, stops both listeners and returns a task for all receiving
        /// still in progress; errors while stopping are logged, not thrown.
        /// </summary>
        public Task Stop()
        {
            try
            {
                // TrySetResult keeps a second Stop, such as one from a port change, from throwing
                // on an already completed signal.
                stopSignal?.TrySetResult(true);

                lprListener?.Stop();

                if (receiveConfiguration.LegacyClientEnabled)
                {
                    legacyClientListener?.Stop();
                }
            }
            catch (Exception e)
            {
                logger.ErrorWithDump(e, "Failed to stop listening on port", receiveConfiguration.DumpMemoryOnCrash);
            }

            // The set is copied under the lock, so later additions or removals do not change what
            // the returned task waits for.
            lock (savingLock)
            {
                return Task.WhenAll(saving.ToArray());
            }
        }
    }
}
