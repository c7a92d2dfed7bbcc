/*
 * Keeps an RTSP connection alive on a background task while it is activated. Subclasses supply the
 * URI and the handler for received frames. Activate starts ConnectAsync, which loops forever: it
 * gets the URI, connects, receives, and after a connection or receive failure or a null URI waits
 * one second and tries again. Deactivate cancels the token, which ends the loop through
 * OperationCanceledException.
 */
using RtspClientSharp;
using RtspClientSharp.Rtsp;
using Serilog;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace GarvaNia.LiveStream
{
    public abstract class RtspConnection
    {
        private Task _rtspConnectionTask;
        private CancellationTokenSource _rtspConnectionCancellation;
        protected ConnectionParameters _rtspConnectionParameters;

        /// <summary>
        /// Reflects only whether a task reference is held, not the task's state. A loop that ended
        /// on its own still counts as active until Deactivate clears it.
        /// </summary>
        public bool IsActive => _rtspConnectionTask != null;

        [SuppressMessage("ReSharper", "MethodSupportsCancellation")]
        public void Activate()
        {
            // If it's active, then no need to connect it
            if (IsActive) { return; }
            // A fresh token source for each activation, because a cancelled one cannot be reused.
            _rtspConnectionCancellation = new CancellationTokenSource();
            _rtspConnectionTask = ConnectAsync(_rtspConnectionCancellation.Token);
        }

        /// <summary>
        /// This function is called by the stream to kill off an existing rtsp task
        /// </summary>
        public void Deactivate()
        {
            if (!IsActive) { return; }

            // Cancel only signals the loop to stop, so the task may still be running here.
            // Task.Dispose throws if the task has not completed, which is caught and logged below.
            _rtspConnectionCancellation.Cancel();
            if (_rtspConnectionTask != null)
            {
                try
                {
                    _rtspConnectionTask.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Error("Deactive RTSP function " + ex.Message);
                }
            }

            // Clearing the reference lets a later Activate start a new loop.
            _rtspConnectionTask = null;
        }

        protected abstract Uri RtspUri();
        protected abstract void ReceiveFrame(object sender, RtspClientSharp.RawFrames.RawFrame frame);

        private async Task ConnectAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A fixed one-second wait between attempts, with no growth in the delay.
                var recreateDelay = TimeSpan.FromSeconds(1);
                while (true)
                {
                    // The URI is fetched again on every attempt, so a changed address takes effect
                    // on the next reconnect.
                    var rtspUri = RtspUri();
                    // To support "remote" recording, we can't use local addresses.
                    // We also can't connect to a "null" address, so we check for that
                    if (rtspUri == null)
                    {
                        await Task.Delay(recreateDelay, cancellationToken);
                        continue;
                    }
                    Log.Debug("Connecting to RTSP server {Uri}", rtspUri);

                    // Uses empty credentials and TCP transport. If no data arrives for five
                    // seconds, the receive times out.
                    var connectionParameters = new ConnectionParameters(rtspUri, new NetworkCredential())
                    {
                        RtpTransport = RtpTransportProtocol.TCP,
                        ReceiveTimeout = TimeSpan.FromSeconds(5),
                    };
                    // A new client is created for each attempt and disposed at the end of that
                    // iteration, which also detaches the handler added below.
                    using (var rtspClient = new RtspClient(connectionParameters))
                    {
                        rtspClient.FrameReceived += ReceiveFrame;

                        try
                        {
                            await rtspClient.ConnectAsync(cancellationToken);
                        }
                        catch (RtspClientException e)
                        {
                            Log.Error("{ExceptionType:l} thrown while connecting to RTSP server: {ExceptionMessage}", e.GetType(), e.Message);
                            Log.Verbose(e, "Verbose exception details");
                            await Task.Delay(recreateDelay, cancellationToken);
                            // Reconnect to source and try again
                            continue;
                        }

                        try
                        {
                            // If ReceiveAsync returns without an exception, the loop reconnects at
                            // once with no delay. Exceptions other than RtspClientException or
                            // cancellation end the loop, leaving the task faulted.
                            await rtspClient.ReceiveAsync(cancellationToken);
                        }
                        catch (RtspClientException e)
                        {
                            Log.Warning("{ExceptionType:l} thrown while receiving data from RTSP server: {ExceptionMessage}", e.GetType(), e.Message);
                            Log.Verbose(e, "Verbose exceptions details");
                            await Task.Delay(recreateDelay, cancellationToken);
                            // Reconnect to source and try again
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
        }
    }
}
