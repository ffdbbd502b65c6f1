/*
 * Holds the 8-byte header that precedes every request and reply payload: direction, flags, a
 * 16-bit payload length, a 16-bit command group, the sequence number and the command id, with both
 * 16-bit fields big-endian. Requests are built with the field constructor and turned into bytes by
 * Serialize. Replies are parsed by the byte-array constructor, which UARTEncoder calls with offset
 * 2 to skip the frame's length prefix.
 */
using System;
using System.Net;

namespace Updater.Services.DFU
{
    /// <summary>
    /// Десериализует сообщение от устройства, понятное приложению, 
    /// которое представляет собой последовательность байт. 
    /// </summary>
    public class MessageHeader
    {
        public Direction Direction;
        public byte Flags;
        public ushort PayloadLength;
        public ManagementGroup CommandGroup;
        public byte SequenceNumber;
        public byte CommandId;

        public MessageHeader()
        {
        }

        /// <summary>
        /// задает сообщение DFU. 
        /// </summary>
        public MessageHeader(ManagementGroup group, byte command, int sequenceID, int length)
        {
            Direction = Direction.Write;
            Flags = 0;
            CommandGroup = group;
            CommandId = command;
            PayloadLength = (ushort)length;
            // Only the low 8 bits of sequenceID are kept, so 256 becomes 0; length is likewise cut
            // to 16 bits.
            SequenceNumber = (byte)sequenceID;
        }

        /// <summary>
        /// инициализация сообзения из массива байт, получаемых 
        /// от утройства. 
        /// </summary>
        public MessageHeader(byte[] src, int offset = 0)
        {
            Direction = (Direction)src[offset];
            Flags = src[1 + offset];
            // Example: bytes 0x01 0x2C at offset + 2 give a payload length of 300.
            PayloadLength = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(src, 2 + offset));
            CommandGroup = (ManagementGroup)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(src, 4 + offset));
            SequenceNumber = src[6 + offset];
            CommandId = src[7 + offset];
        }

        /// <summary>
        /// cериализация сообщения в последовательность байт – пакет DFU
        /// </summary>
        public byte[] Serialize()
        {
            var result = new byte[8];
            result[0] = (byte)Direction;
            result[1] = Flags;

            // Written most significant byte first, the reverse of the parsing constructor, so a
            // length of 300 becomes 0x01 0x2C.
            var payLoadLength = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)PayloadLength));
            var groupId = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)CommandGroup));
            Array.Copy(payLoadLength, 0, result, 2, 2);
            Array.Copy(groupId, 0, result, 4, 2);
            result[6] = SequenceNumber;
            result[7] = CommandId;

            return result;
        }
    }
}
