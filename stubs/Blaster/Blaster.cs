/*
 * Stand-in for the blaster board, for the tests. It "plugs in" a board at a port name: socat makes a
 * pty pair, one end linked at that name and the other opened here, and the board answers what the
 * program sends with the program's own UART framing and CBOR: an echo, image upload chunks and a
 * reset. Disposing it unplugs the board.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Updater.Services.CBOR;
using Updater.Services.DFU;
using Updater.Services.UART;

namespace Updater.Stubs
{
    public class Blaster : IDisposable
    {
        private const byte EchoCommand = 0x00;
        private const byte UploadCommand = 0x01;
        private const byte ResetCommand = 0x05;

        public Blaster(string port = "/dev/ttyUSB0")
        {
            var end = Path.Combine(Path.GetTempPath(), "blaster-" + Guid.NewGuid().ToString("N"));
            // wait-slave holds socat back until this end is open, so the port appears only once
            // the board can answer.
            _socat = Process.Start("socat", $"pty,raw,echo=0,wait-slave,link={end} pty,raw,echo=0,link={port}");
            while (!File.Exists(end))
            {
                Thread.Sleep(10);
            }

            _serial = new SerialPort(end);
            _serial.Open();
            while (!File.Exists(port))
            {
                Thread.Sleep(10);
            }

            new Thread(Answer) { IsBackground = true }.Start();
        }

        public byte[] Image => _image.ToArray();

        public bool Rebooted { get; private set; }

        private void Answer()
        {
            try
            {
                while (true)
                {
                    var line = _serial.ReadLine();
                    // CommandBase sends a lone line ending before each command.
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    var request = UARTEncoder.Decode(line);
                    var answer = new MemoryStream();
                    var writer = new Writer(answer);
                    var header = request.Item1;
                    if (header.CommandGroup == ManagementGroup.Default && header.CommandId == EchoCommand)
                    {
                        writer.WriteHeader(2);
                        writer.Write("rc");
                        writer.Write(0);
                        writer.Write("r");
                        writer.Write(ReadEchoText(request.Item2));
                    }
                    else if (header.CommandGroup == ManagementGroup.Image && header.CommandId == UploadCommand)
                    {
                        writer.WriteHeader(2);
                        writer.Write("rc");
                        writer.Write(0);
                        writer.Write("off");
                        writer.Write(WriteChunk(request.Item2));
                    }
                    else if (header.CommandGroup == ManagementGroup.Default && header.CommandId == ResetCommand)
                    {
                        writer.WriteHeader(1);
                        writer.Write("rc");
                        writer.Write(0);
                        Rebooted = true;
                    }

                    var frame = UARTEncoder.Encode(header, answer.ToArray());
                    _serial.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception)
            {
                // The board was unplugged.
            }
        }

        private static string ReadEchoText(byte[] payload)
        {
            var reader = new Reader(new MemoryStream(payload));
            var text = "";
            for (var pairs = reader.ReadHeader().Item2; pairs > 0; pairs--)
            {
                if (reader.ReadString() == "a")
                {
                    text = reader.ReadString();
                }
                else
                {
                    reader.SkipValue();
                }
            }

            return text;
        }

        /// <summary>
        /// Writes the chunk's data at its offset into the image and returns the offset after it.
        /// </summary>
        private int WriteChunk(byte[] payload)
        {
            var stream = new MemoryStream(payload);
            var reader = new Reader(stream);
            byte[] data = null;
            var offset = 0;
            for (var pairs = reader.ReadHeader().Item2; pairs > 0; pairs--)
            {
                var key = reader.ReadString();
                if (key == "data")
                {
                    data = new byte[reader.ReadHeader().Item2];
                    stream.Read(data, 0, data.Length);
                }
                else if (key == "off")
                {
                    offset = reader.ReadInt();
                }
                else
                {
                    reader.ReadInt();
                }
            }

            _image.Position = offset;
            _image.Write(data, 0, data.Length);
            return offset + data.Length;
        }

        public void Dispose()
        {
            // SIGTERM, not a kill: socat then removes its links, as the port goes when a board is
            // pulled out.
            Process.Start("kill", $"-TERM {_socat.Id}").WaitForExit();
            _socat.WaitForExit();
            _serial.Close();
        }

        private readonly Process _socat;
        private readonly SerialPort _serial;
        private readonly MemoryStream _image = new MemoryStream();
    }
}
