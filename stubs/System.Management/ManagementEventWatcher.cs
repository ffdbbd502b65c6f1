/*
 * Stand-in for the WMI device-change events of System.Management, which throws
 * PlatformNotSupportedException off Windows; the tests compile it in its place. It has only the
 * members DeviceMonitor calls, and raises EventArrived whenever an entry is created in /dev or
 * deleted from it, as a device that is plugged in or pulled out does.
 */
using System.IO;

namespace System.Management
{
    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public class ManagementEventWatcher : IDisposable
    {
        private readonly FileSystemWatcher _devices = new FileSystemWatcher("/dev");

        public ManagementEventWatcher(WqlEventQuery query)
        {
            _devices.Created += OnDeviceChanged;
            _devices.Deleted += OnDeviceChanged;
        }

        public event EventHandler<EventArrivedEventArgs> EventArrived;

        public void Start()
        {
            _devices.EnableRaisingEvents = true;
        }

        public void Stop()
        {
            _devices.EnableRaisingEvents = false;
        }

        public void Dispose()
        {
            _devices.Dispose();
        }

        private void OnDeviceChanged(object sender, FileSystemEventArgs e)
        {
            EventArrived?.Invoke(this, new EventArrivedEventArgs());
        }
    }
}
