/*
 * Streams a firmware image to the device as image-upload requests of up to 256 bytes each, waiting
 * for one reply line before sending the next request. Each reply must report rc 0 and an off value
 * equal to the total bytes sent so far; otherwise the upload stops with false. Only the first
 * request carries the full image length. Progress receives a percentage every 4096 bytes and 100
 * on completion.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

using Updater.Services.CBOR;
using Updater.Services.DFU;
using Updater.Services.DFU.Packets;
using Updater.Services.UART;

namespace Updater.Services.Commands
{
    public class CommandUpdate : CommandBase
    {
        public event Action<int> Progress;

        private static readonly int ChunkSize = 256;
        private static readonly byte UploadChunkCommand = 0x01;
        private System.IO.Stream _firmwareStream;

        public CommandUpdate(string port, System.IO.Stream firmwareStream) : base(port)
        {
            _firmwareStream = firmwareStream;
        }


        // Эта задача посылает DFU пакеты порту. 
        protected override bool ExecuteInternal(SerialPort port, CancellationToken token)
        {
            // весь загружаемый файл прошивки. 
            var totalLength = (int)_firmwareStream.Length;
            var totalUploadedLength = 0;

            // Incremented once per accepted chunk; as a byte it wraps from 255 to 0 after 240
            // chunks.
            byte sequenceID = 0x10;
            // An empty image sends nothing, reports 100 and returns true.
            while (totalUploadedLength < totalLength)
            {
                // Cancellation throws here, and CommandBase catches it and reports false.
                token.ThrowIfCancellationRequested();

                var requiredLength = ChunkSize;
                var data = new byte[ChunkSize];
                var realreadBytesCount = _firmwareStream.Read(data, 0, requiredLength);
                if (realreadBytesCount < requiredLength)
                {
                    // Trimming the short last read keeps the sent data and the offset advance
                    // equal. For a 1000-byte image the chunks are 256, 256, 256 and 232 bytes, and
                    // the last reply must report off 1000.
                    data = data.Take(realreadBytesCount).ToArray();
                }

                var dataPacket = new UploadChunk { imageSlot = 0, offset = totalUploadedLength, data = data };
                if (totalUploadedLength == 0)
                {
                    dataPacket.totalImageLength = totalLength;
                }

                var serializedDataPacket = PacketSerializer.Serialize(dataPacket);

                var wrappedDataPacket = UARTEncoder.Encode(
                    new MessageHeader(
                        ManagementGroup.Image, UploadChunkCommand, sequenceID, serializedDataPacket.Length),
                        serializedDataPacket);

                port.Write(wrappedDataPacket, 0, wrappedDataPacket.Length);
                var answer = port.ReadLine();

                var decodedAnswer = UARTEncoder.Decode(answer);
                var reader = new Reader(new MemoryStream(decodedAnswer.Item2));
                var mainMap = reader.ReadHeader();

                if (mainMap.Item1 != FieldType.Map)
                {
                    return false;
                }

                var recordsLeft = mainMap.Item2;
                var result = -1;
                var offset = -1;
                for (; recordsLeft != 0 && reader.IsEndOfCollection == false; recordsLeft -= 1)
                {
                    var key = reader.ReadString();
                    if (key == "rc")
                    {
                        result = reader.ReadInt();
                    }
                    else if (key == "off")
                    {
                        offset = reader.ReadInt();
                    }
                    else
                    {
                        reader.SkipValue();
                    }
                }

                // Checked before this chunk is counted, so with full 256-byte chunks it fires
                // every 16 chunks. For a 10000-byte image it reports 0, 40 and 81 at offsets 0,
                // 4096 and 8192.
                if ((totalUploadedLength % 4096) == 0)
                {
                    var percentage = (totalUploadedLength * 100) / totalLength;
                    Progress?.Invoke(percentage);
                }

                if (result != 0)
                {
                    return false;
                }

                totalUploadedLength += data.Length;

                // Also fails when the reply omits off, since offset then stays -1.
                if (totalUploadedLength != offset)
                {
                    return false;
                }

                sequenceID++;
            }

            Progress?.Invoke(100);
            return true;
        }
    }
}
