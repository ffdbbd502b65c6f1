/*
 * Runs one whole update in the background and reports it through State and Progress. It waits for
 * a port whose device answers the echo, waits until SetFirmware has supplied an image, uploads it,
 * then sends a reset. The semaphore starts at 0, so the upload cannot begin before a firmware
 * stream is set, while the device search can already run. Cancel signals the shared token and
 * blocks the calling thread until the background task clears IsUpdateInProgress.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Updater.Services.Commands;

namespace Updater.Services
{
    internal class UpdateService
    {
        private readonly SemaphoreSlim _firmwareLockSemaphore = new SemaphoreSlim(0, 1);
        /// <summary>
        /// One source serves the object's whole life, so after Cancel any later StartUpdate sees a
        /// canceled token and ends in Error.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private System.IO.Stream _firmware;

        private bool IsUpdateInProgress { get; set; }

        public event Action<int> Progress;
        public event Action<UpdateState> State;

        public void SetFirmware(System.IO.Stream value)
        {
            _firmware = value;
            // A pick that the update has not taken yet is replaced, not counted twice.
            if (_firmwareLockSemaphore.CurrentCount == 0)
            {
                _firmwareLockSemaphore.Release();
            }
        }

        public void StartUpdate()
        {
            Task.Run(async () =>
            {
                IsUpdateInProgress = true;
                try
                {
                    State?.Invoke(UpdateState.Connect);
                    var cancellationToken = cancellationTokenSource.Token;
                    string port;
                    using (var monitor = new DeviceMonitor())
                    {
                        port = await monitor.WaitForDevice(cancellationToken);
                        State?.Invoke(UpdateState.Connected);
                    }

                    await _firmwareLockSemaphore.WaitAsync(cancellationToken);

                    State?.Invoke(UpdateState.Update);

                    var result = false;
                    using (var updater = new CommandUpdate(port, _firmware))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        updater.Progress += Updater_Progress;
                        result = await updater.Execute(cancellationToken);
                    }

                    if (result)
                    {
                        State?.Invoke(UpdateState.Reboot);
                        using (var resetCommand = new CommandReset(port))
                        {
                            // The reset's result is not inspected; Done follows whenever the
                            // upload succeeded.
                            await resetCommand.Execute(cancellationToken);
                        }
                        State?.Invoke(UpdateState.Done);
                    }
                    else
                    {
                        State?.Invoke(UpdateState.Error);
                    }
                }
                catch (Exception e)
                {
                    // Cancellation and any other exception land here, so a canceled run reports
                    // Error rather than a separate state.
                    State?.Invoke(UpdateState.Error);
                }

                IsUpdateInProgress = false;
            });
        }

        private void Updater_Progress(int value)
        {
            Progress?.Invoke(value);
        }
        private static readonly TimeSpan _cancelSleepInterval = TimeSpan.FromMilliseconds(100);

        internal void Cancel()
        {
            cancellationTokenSource.Cancel();
            // Polls every 100 ms, and returns at once when no update is running.
            while (IsUpdateInProgress)
            {
                Thread.Sleep(_cancelSleepInterval);
            }
        }
    }
}
