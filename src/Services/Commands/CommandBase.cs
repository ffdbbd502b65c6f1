/*
 * Runs one request/response exchange with the device over a serial port on a thread-pool thread.
 * Subclasses supply the exchange in ExecuteInternal, and this class owns the port's opening,
 * timeout and closing.
 */
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace Updater.Services.Commands
{
    /// <summary>
    /// Задачи, которые устанавливают соединения с устройствоом. 
    /// Посылают запросы на обновление, перезагрузку устройства. 
    /// </summary>

    public abstract class CommandBase: System.IDisposable
    {
        private readonly string _port;
        private static readonly int DFUReadTimeout = 1000;

        protected abstract bool ExecuteInternal(SerialPort port, CancellationToken token);

        public CommandBase(string port)
        {
            _port = port;
        }

        public async Task<bool> Execute(CancellationToken token)
        {
            return await Task.Run(() =>
            {
                try
                {
                    using (var port = new SerialPort(_port))
                    {
                        port.ReadTimeout = DFUReadTimeout;
                        port.Open();
                        // A lone 0x0A, the frame terminator UARTEncoder uses, is sent, and
                        // whatever arrives within 50 ms is dropped, so the line ExecuteInternal
                        // reads answers its own request.
                        var lineEnding = new byte[] { 0x0A };
                        port.Write(lineEnding, 0, lineEnding.Length);
                        Thread.Sleep(50);
                        port.DiscardInBuffer();
                        return ExecuteInternal(port, token);
                    }
                }
                catch (System.Exception e)
                {
                    // Every failure becomes false instead of an exception. This covers a read past
                    // the 1000 ms timeout, a busy port, bad reply framing and cancellation thrown
                    // inside ExecuteInternal.
                    return false;
                }
            });
        }

        public void Dispose()
        {
        }
    }
}
