/*
 * Asks the device to reboot with an empty-payload reset command in the default group, and reports
 * whether the reply map carries rc equal to 0.
 */
using Updater.Services.DFU;
using Updater.Services.UART;
using Updater.Services.CBOR;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Updater.Services.Commands
{
    internal class CommandReset : CommandBase
    {
        private static readonly byte ResetCommand = 0x05;
        private static readonly byte SequenceID = 0x14;

        public CommandReset(string port) : base(port)
        {
        }

        protected override bool ExecuteInternal(SerialPort port, CancellationToken token)
        {
            var dfu = new MessageHeader(ManagementGroup.Default, ResetCommand, SequenceID, 0);
            // Encode sets PayloadLength from the payload itself, here 0 bytes, so the frame's
            // length field is 10: 8 header bytes plus 2 CRC bytes.
            var bytes = UARTEncoder.Encode(dfu, new byte[0]);

            port.Write(bytes, 0, bytes.Length);
            var answer = port.ReadLine();
            var decodedAnswer = UARTEncoder.Decode(answer);
            var reader = new Reader(new MemoryStream(decodedAnswer.Item2));
            var mainMap = reader.ReadHeader();

            // обертка не map. 
            if (mainMap.Item1 != FieldType.Map)
            {
                return false;
            }

            var recordsLeft = mainMap.Item2;
            // Stays -1 when the reply has no rc key, so a reply without a result code counts as
            // failure.
            var result = -1;

            // по аналогии с верификацией. 
            for (; recordsLeft != 0 && reader.IsEndOfCollection == false; recordsLeft -= 1)
            {
                var key = reader.ReadString();
                if (key == "rc")
                {
                    result = reader.ReadInt();
                }
                else
                {
                    reader.SkipValue();
                }
            }

            return result == 0;
        }
    }
}
