/*
 * Finds the serial port the device is on: WaitForDevice first tries every port present now, then
 * waits for ports that appear later. A WMI device-change watcher, started in the constructor,
 * compares current port names with the last snapshot in _ports. It queues new names in portsAdded,
 * which the waiting task drains once a second. Dispose stops the watcher.
 */
using System;
using System.Linq;
using System.Management;
using System.Threading;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using Updater.Services.Commands;

namespace Updater.Services
{
    public class DeviceMonitor : IDisposable
    {
        private static readonly TimeSpan _checkDelay = TimeSpan.FromSeconds(1);
        private IEnumerable<string> _ports;
        private ManagementEventWatcher _watcher;
        List<string> portsAdded = new List<string>();

        public DeviceMonitor()
        {
            _ports = SerialPort.GetPortNames().OrderBy(name => name).Distinct();

            var query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent");

            _watcher = new ManagementEventWatcher(query);
            _watcher.EventArrived += OnDeviceEventArrived;
            _watcher.Start();
        }

        public async Task<string> WaitForDevice(CancellationToken token)
        {
            // Refreshing the snapshot here keeps the ports tried in this loop from being queued
            // again as new arrivals.
            _ports = SerialPort.GetPortNames().OrderBy(name => name).Distinct().ToList();
            foreach (var port in _ports)
            {
                var isCorrect = await PortVerifier.VerifyPort(port, token);
                if (isCorrect)
                {
                    return port;
                }
            }

            // По сути повторяется код описанный выше.
            return await WaitForDeviceToAppeared(token);
        }

        /* Задача ожидания появления новых устройств. */
        private async Task<string> WaitForDeviceToAppeared(CancellationToken token)
        {
            return await Task.Run(async () => {
                while (true)
                {
                    List<string> portsAddedCopy;
                    lock(portsAdded)
                    {
                        // Copying and clearing happen under the lock and verification happens
                        // outside it, so the event handler is never blocked behind serial I/O. A
                        // port that fails verification is dropped and is queued again only after
                        // it disappears and reappears.
                        portsAddedCopy = portsAdded.ToList();
                        portsAdded.Clear();
                    }
                        foreach (var port in portsAddedCopy)
                        {
                            var isCorrect = await PortVerifier.VerifyPort(port, token);
                            if (isCorrect)
                            {
                                return port;
                            }
                        }

                        // Cancellation ends the loop by throwing here or from VerifyPort.
                        await Task.Delay(_checkDelay, token);
                    }
            });
        }

        private void OnDeviceEventArrived(object sender, EventArrivedEventArgs e)
        {
            var ports = SerialPort.GetPortNames().OrderBy(name => name).Distinct().ToList();
            var added = ports.Except(_ports).ToList();


            
            lock(portsAdded){
                portsAdded.AddRange(added);
            }

            _ports = ports;
        }

        public void Dispose()
        {
            _watcher.Stop();
            _watcher.Dispose();
        }
    }
}
