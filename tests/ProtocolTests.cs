/*
 * Checks the wire format piece by piece: the CBOR Writer and Reader against hand-built bytes,
 * Crc16 against a known check value, the UART frame against a layout rebuilt from its parts, and
 * the UploadChunk map. Bytes builds the expected arrays and Written captures the Writer's output,
 * so each assertion compares whole byte arrays.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Updater.Services.CBOR;
using Updater.Services.DFU;
using Updater.Services.DFU.Packets;
using Updater.Services.UART;
using Xunit;

namespace Updater.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Runs the writes on a Writer over a fresh MemoryStream and returns every byte they
        /// produced.
        /// </summary>
        private static byte[] Written(Action<Writer> write)
        {
            var stream = new MemoryStream();
            write(new Writer(stream));
            return stream.ToArray();
        }

        /// <summary>
        /// Joins the parts in order: strings as ASCII, byte arrays as they are, and any other value
        /// as one byte through Convert.ToByte, which throws for values outside 0 to 255.
        /// </summary>
        private static byte[] Bytes(params object[] parts)
        {
            return parts.SelectMany(part => part is string text ? Encoding.ASCII.GetBytes(text)
                : part is byte[] array ? array : new[] { Convert.ToByte(part) }).ToArray();
        }

        [Fact]
        public void WriterEncodesAsItsCommentsSay()
        {
            Assert.Equal(Bytes(0x0A), Written(w => w.Write(10)));
            Assert.Equal(Bytes(0x18, 0x64), Written(w => w.Write(100)));
            // 500 doesn't fit in one byte, and Writer then goes to the four-byte form 0x1A rather
            // than the two-byte 0x19.
            Assert.Equal(Bytes(0x1A, 0, 0, 0x01, 0xF4), Written(w => w.Write(500)));
            Assert.Equal(Bytes(0x65, "hello"), Written(w => w.Write("hello")));
            var text = new string('x', 30);
            // Thirty characters are more than the 23 a length can hold inside the initial byte, so
            // the length moves to one following byte, 0x1E.
            Assert.Equal(Bytes(0x78, 0x1E, text), Written(w => w.Write(text)));
            var array = new byte[300];
            array[299] = 7;
            // 0x5A is a byte string with a four-byte length, here 0x012C = 300; the 7 in the last
            // place checks that all the data follows.
            Assert.Equal(Bytes(0x5A, 0, 0, 0x01, 0x2C, array), Written(w => w.Write(array)));
            Assert.Equal(Bytes(0xA3), Written(w => w.WriteHeader(3)));
        }

        [Fact]
        public void ReaderReadsIntegersStringsAndTheBreak()
        {
            var reader = new Reader(new MemoryStream(Bytes(
                0x1A, 0, 0, 0x01, 0xF4, 0x29, 0x38, 0x63, 0x65, "hello", 0x0A, 0xFF)));
            Assert.Equal(500, reader.ReadInt());
            // 0x29 is a negative integer carrying 9 in its initial byte, which means -1 - 9 = -10;
            // 0x38 0x63 carries 99 in one following byte, so -100.
            Assert.Equal(-10, reader.ReadInt());
            Assert.Equal(-100, reader.ReadInt());
            Assert.Equal("hello", reader.ReadString());
            Assert.False(reader.IsEndOfCollection);
            Assert.Equal(10, reader.ReadInt());
            // IsEndOfCollection turns true only when the next byte is the break 0xFF.
            Assert.True(reader.IsEndOfCollection);

            // A skipped integer, map or array leaves the reader at the value after it.
            reader = new Reader(new MemoryStream(Bytes(
                0x19, 0x01, 0xF4, 0xA1, 0x61, "a", 0x18, 0x64, 0x82, 0x01, 0x65, "hello", 0x0A)));
            // The three values are 500 in two-byte form, the one-pair map {"a": 100} and the array
            // [1, "hello"]; each skip must pass over the nested keys and items too.
            reader.SkipValue();
            reader.SkipValue();
            reader.SkipValue();
            Assert.Equal(10, reader.ReadInt());
        }

        [Fact]
        public void Crc16OfTheCheckString()
        {
            var data = Encoding.ASCII.GetBytes("123456789");
            // "123456789" is the conventional CRC check input, so this single value pins the
            // polynomial and the initial value together.
            Assert.Equal(0x31C3, Crc16.Calculate(data, data.Length));
        }

        [Fact]
        public void UartFrameRoundTrips()
        {
            var payload = PacketSerializer.Serialize(new Echo { text = "1" });
            var frame = UARTEncoder.Encode(new MessageHeader(ManagementGroup.Image, 1, 0x10, 0), payload);

            // The frame starts with the two marker bytes 0x06 0x09 and ends with a line feed; the
            // Base64 text lies between them, and Decode is given the line without that final line
            // feed.
            Assert.Equal(Bytes(0x06, 0x09), frame.Take(2).ToArray());
            Assert.Equal(0x0A, frame.Last());
            var line = Encoding.ASCII.GetString(frame, 0, frame.Length - 1);
            var body = Convert.FromBase64String(line.Substring(2));
            // The content is an eight-byte header, with the payload length in its fourth byte and
            // the sequence number 0x10 and command id 1 in its last two, followed by the payload.
            var content = Bytes(2, 0, 0, payload.Length, 0, 1, 0x10, 1, payload);
            var crc = Crc16.Calculate(content, content.Length);
            // The body is a two-byte length that counts the content plus the two CRC bytes, then
            // the content, then the CRC high byte first; since Bytes caps each part at 255, this
            // layout only fits a small payload.
            Assert.Equal(Bytes(0, content.Length + 2, content, crc >> 8, crc & 0xFF), body);

            var decoded = UARTEncoder.Decode(line);
            Assert.Equal(ManagementGroup.Image, decoded.Item1.CommandGroup);
            Assert.Equal(1, decoded.Item1.CommandId);
            Assert.Equal(0x10, decoded.Item1.SequenceNumber);
            Assert.Equal(payload, decoded.Item2);
        }

        [Fact]
        public void UploadChunkIsAMapWithLengthOnlyWhenGiven()
        {
            var data = Bytes(1, 2, 3);
            // These are the pairs both chunks share: "data" as the three-byte string 0x43, "off"
            // 256 in four-byte form, and "image" slot 0 as a single zero byte.
            var pairs = Bytes(0x64, "data", 0x43, data, 0x63, "off", 0x1A, 0, 0, 0x01, 0, 0x65, "image", 0);

            var first = new UploadChunk { data = data, offset = 256, imageSlot = 0, totalImageLength = 1000 };
            // With totalImageLength set, "len" 1000 (0x03E8) follows as a fourth pair and the map
            // header becomes 0xA4.
            Assert.Equal(Bytes(0xA4, pairs, 0x63, "len", 0x1A, 0, 0, 0x03, 0xE8), PacketSerializer.Serialize(first));

            var next = new UploadChunk { data = data, offset = 256, imageSlot = 0 };
            // Without it, the "len" key is left out entirely and the header drops to 0xA3.
            Assert.Equal(Bytes(0xA3, pairs), PacketSerializer.Serialize(next));
        }
    }
}
