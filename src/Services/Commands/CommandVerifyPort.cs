/*
 * Checks whether a serial port has the expected device behind it. It sends an echo request in the
 * default group and treats a reply map with rc equal to 0 as a match. DeviceMonitor uses it,
 * through PortVerifier, to pick the port.
 */
using Updater.Services.DFU;
using Updater.Services.DFU.Packets;
using Updater.Services.UART;
using Updater.Services.CBOR;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Updater.Services.Commands
{
    public class CommandVerifyPort : CommandBase
    {
        private readonly byte CommandEcho = 0x00;
        private readonly byte SequenceID = 0x42;

        public CommandVerifyPort(string port) : base(port)
        {

        }

        // Порт с целью проверки его правильности посылает простое сообщение(echo). 
        // В ответ на него должно прийти сообщение с кодом результата rc, равным 0. 
        protected override bool ExecuteInternal(SerialPort port, CancellationToken token)
        {
            // PacketSerializer writes this as a single-pair map under key a.
            var packet = new Echo {text = "1"};

            var serializedPacket = PacketSerializer.Serialize(packet);
            var dfu = new MessageHeader(ManagementGroup.Default, CommandEcho, SequenceID, serializedPacket.Length);
            var bytes = UARTEncoder.Encode(dfu, serializedPacket);
            // отправка echo сообщениия.
            port.Write(bytes, 0, bytes.Length);
            // чтение ответа.
            var answer = port.ReadLine();
            var decodedAnswer = UARTEncoder.Decode(answer);
            var reader = new Reader(new MemoryStream(decodedAnswer.Item2));
            // прочитанный хэдер. 
            var mainMap = reader.ReadHeader();

            // обертка не map. 
            if (mainMap.Item1 != FieldType.Map)
            {
                return false;
            }

            // количество Map лепестков. 
            var recordsLeft = mainMap.Item2;
            // Stays -1 if no rc key arrives, so such a reply fails the check. Keys other than rc
            // are skipped together with their values, so the reader stays aligned on the next key.
            var result = -1;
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
