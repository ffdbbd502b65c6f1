/*
 * Frames requests for the serial link and unframes replies. A frame is the bytes 0x06 0x09, then
 * Base64 text of a 2-byte big-endian length, the 8-byte MessageHeader, the CBOR payload and a
 * 2-byte CRC-16, then a single 0x0A. Encode builds this, and Decode takes one received line apart.
 */
using Updater.Services.CBOR;
using Updater.Services.DFU;
using Updater.Services.DFU.Packets;
using System;
using System.Text;
using System.IO;
using System.Linq;

namespace Updater.Services.UART
{
    public static class UARTEncoder
    {
        /// <summary>
        /// These are offsets within the Base64-decoded bytes: the header follows the 2-byte length,
        /// and the payload follows the 8-byte header at 2 + 8 = 10.
        /// </summary>
        private static readonly int HeaderOffset = 2;
        private static readonly int PayloadOffset = 10;

        private static readonly byte HeaderByte0 = 0x06;
        private static readonly byte HeaderByte1 = 0x09;
        private static readonly byte EndOfMessage = 0x0A;

        /// <summary>
        /// запись ответа от устройства в массив с разделением на различные секции. 
        /// </summary>
        public static Tuple<MessageHeader, byte[]> Decode(string source)
        {
            // Leading CR and LF characters are dropped before the marker check. An empty line then
            // throws IndexOutOfRangeException, which CommandBase turns into false.
            string input = source.TrimStart('\r', '\n');
            if (input[0] == HeaderByte0 && input[1] == HeaderByte1)
            {
                var bytes = Convert.FromBase64String(input.Substring(2));
                var header = new MessageHeader(bytes, HeaderOffset);
                var payloadLength = header.PayloadLength;
                var payload = new byte[payloadLength];
                // Only PayloadLength bytes are taken, so the trailing CRC bytes stay out of the
                // returned payload.
                Array.Copy(bytes, PayloadOffset, payload, 0, payloadLength);
                var reader = new Reader(new MemoryStream(payload));
                var payloadMap = reader.ReadHeader();
                return new Tuple<MessageHeader, byte[]>(header, payload);
            }

            throw new ArgumentException();
        }

        public static byte[] Encode(MessageHeader hdr, byte[] payload)
        {
            // Overwrites whatever length the header was built with, so the caller's length
            // argument never reaches the wire.
            hdr.PayloadLength = (ushort)payload.Length;
            var header = hdr.Serialize();

            // Counts everything after the length field itself: for an empty payload 8 + 0 + 2 =
            // 10, written as 0x00 0x0A.
            var totalPayloadLength = header.Length + payload.Length + 2;

            var rawContentStream = new MemoryStream();
            rawContentStream.Write(header, 0, header.Length);
            rawContentStream.Write(payload, 0, payload.Length);
            var rawContent = rawContentStream.ToArray();
            // The CRC covers the header and payload only, not the length prefix.
            var crc16 = Crc16.Calculate(rawContent, header.Length + payload.Length);
            var crc16High = (byte)(crc16 >> 8);
            var crc16Low = (byte)(crc16 & 0x00FF);

            var totalPayloadHighByte = (byte)(totalPayloadLength >> 8);
            var totalPayloadLowByte = (byte)(totalPayloadLength & 0x00FF);

            var encodedMessageStream = new MemoryStream();
            encodedMessageStream.WriteByte(totalPayloadHighByte);
            encodedMessageStream.WriteByte(totalPayloadLowByte);
            encodedMessageStream.Write(rawContent, 0, rawContent.Length);
            encodedMessageStream.WriteByte(crc16High);
            encodedMessageStream.WriteByte(crc16Low);

            // когда в MCU приходит строка, первые два байта должны равняться указанным 
            // HeaderByte0 и HeaderByte1, затем идет сообщение, закодированное в Base64,
            // в конце посылается информация об EOM.
            var encodedMessage = Encoding.UTF8.GetBytes(Convert.ToBase64String(encodedMessageStream.ToArray()));

            var encodedPacketStream = new MemoryStream();
            encodedPacketStream.WriteByte(HeaderByte0);
            encodedPacketStream.WriteByte(HeaderByte1);
            encodedPacketStream.Write(encodedMessage, 0, encodedMessage.Length);
            encodedPacketStream.WriteByte(EndOfMessage);

            return encodedPacketStream.ToArray();
        }
    }
}
