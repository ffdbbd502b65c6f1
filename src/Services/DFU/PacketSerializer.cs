/*
 * Builds CBOR payloads for outgoing requests. An upload chunk becomes a map of data, off, image
 * and optionally len, and an echo becomes a map with the single key a.
 */
using System.IO;

using Updater.Services.CBOR;
using Updater.Services.DFU.Packets;

namespace Updater.Services.DFU
{
    /// <summary>
    /// Кодировка команд устройства с использованием CBOR
    /// </summary>
    internal static class PacketSerializer
    {
        public static byte[] Serialize(UploadChunk packet)
        {
            var result = new MemoryStream();
            var writer = new Writer(result);
            // The count given to WriteHeader must equal the pairs written below it: 4 when the
            // total image length is set, which CommandUpdate does only for the first chunk,
            // otherwise 3.
            var fieldCounters = packet.totalImageLength.HasValue ? 4 : 3;
            writer.WriteHeader(fieldCounters);
            writer.Write("data");
            writer.Write(packet.data);

            writer.Write("off");
            writer.Write(packet.offset);

            writer.Write("image");
            writer.Write(packet.imageSlot);

            if (packet.totalImageLength.HasValue)
            {
                writer.Write("len");
                writer.Write(packet.totalImageLength.Value);
            }

            return result.ToArray();
        }

        public static byte[] Serialize(Echo packet)
        {
            var result = new MemoryStream();
            var writer = new Writer(result);
            writer.WriteHeader(1);
            writer.Write("a");
            writer.Write(packet.text);
            return result.ToArray();
        }
    }
}
