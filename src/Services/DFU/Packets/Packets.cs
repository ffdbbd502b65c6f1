/*
 * Plain data carriers for an echo text and one firmware upload chunk.
 */
namespace Updater.Services.DFU.Packets
{
    internal struct Echo
    {
        public string text;
    }

    internal struct UploadChunk
    {
        public byte[] data;
        public int offset;
        public int imageSlot;
        public int? totalImageLength;
    }
}
