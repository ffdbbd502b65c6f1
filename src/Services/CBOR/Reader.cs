/*
 * Decodes the subset of CBOR found in device replies. Each item starts with a byte whose top three
 * bits give the major type and whose low five bits give either the value itself or how many
 * following big-endian bytes hold it. Every public read goes through ReadFieldHeader and advances
 * the wrapped stream, so callers must read map keys and values strictly in order. SkipValue and
 * IsEndOfCollection seek, so the stream must be seekable; the commands wrap replies in a
 * MemoryStream.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Updater.Services.CBOR
{
    public class Reader
    {
        private readonly Stream _stream;

        public Reader(Stream stream)
        {
            _stream = stream;
        }

        public Tuple<FieldType, int> ReadHeader()
        {
            return ReadFieldHeader();
        }

        public void SkipValue()
        {
            var header = ReadFieldHeader();
            // Integers carry their value in the header; strings are followed by their bytes,
            // arrays by their items and maps by two items a pair.
            switch (header.Item1)
            {
                case FieldType.ByteArray:
                case FieldType.String:
                    _stream.Seek(header.Item2, SeekOrigin.Current);
                    break;
                case FieldType.Array:
                case FieldType.Map:
                    // Recursion handles nesting: a map of 2 pairs whose last value is an array of
                    // 3 ints makes 4 calls at this level and 3 more inside the array.
                    var items = header.Item1 == FieldType.Map ? header.Item2 * 2 : header.Item2;
                    for (var i = 0; i < items; i++)
                    {
                        SkipValue();
                    }
                    break;
            }
        }

        public bool IsEndOfCollection
        {
            get
            {
                // Peeks one byte and steps back, so the next read still starts at it. 255 is the
                // CBOR break byte that ends an indefinite-length collection, and end of stream
                // also counts as the end.
                var next = _stream.ReadByte();
                if (next == -1)
                {
                    return true;
                }

                _stream.Seek(-1, SeekOrigin.Current);
                return next == 255;
            }
        }

        public int ReadInt()
        {
            var header = ReadFieldHeader();

            // положительные числа
            if (header.Item1 == FieldType.PositiveInt)
            {
                return header.Item2;
            }

            // отриц ч: (-1 - n).
            if (header.Item1 == FieldType.NegativeInt)
            {
                // Example: header byte 0x24 is major type 1 with value 4, giving -1 - 4 = -5.
                return (-1) - header.Item2;
            }

            throw new InvalidOperationException();
        }

        public string ReadString()
        {
            var header = ReadFieldHeader();
            if (header.Item1 != FieldType.String)
            {
                throw new InvalidOperationException();
            }

            var bytes = new byte[header.Item2];
            _stream.Read(bytes, 0, header.Item2);
            return Encoding.UTF8.GetString(bytes);
        }

        private static readonly int MaxInlineSize = 23;

        private Tuple<FieldType, int> ReadFieldHeader()
        {
            // At end of stream ReadByte returns -1, which shifts to type -1 and masks to marker
            // 31, so the header reads as (-1, -1) instead of throwing.
            var byte0 = _stream.ReadByte();
            var type = (FieldType)(byte0 >> 5);
            var lengthMarker = byte0 & 0x1F;
            var fieldLength = ReadIntegerValue(lengthMarker);
            return new Tuple<FieldType, int>(type, fieldLength);
        }

        private int ReadIntegerValue(int lengthMarker)
        {
            // Marker 31 means indefinite length and is reported as -1; markers 0 to 23 are the
            // value itself.
            if (lengthMarker == 31)
            {
                return -1;
            }
            else if (lengthMarker <= MaxInlineSize)
            {
                return lengthMarker;
            }

            var realLength = BitsToLength(lengthMarker);

            switch (realLength)
            {
                case 1:
                    var int8 = _stream.ReadByte();
                    if (int8 != -1)
                    {
                        return int8;
                    }

                    throw new EndOfStreamException();
                case 2:
                    var ub16 = new byte[2];
                    _stream.Read(ub16, 0, 2);
                    // Two bytes in network order: 0x01 0x00 gives 256, and the ushort cast keeps
                    // 0xFFFF as 65535 instead of -1.
                    return (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(ub16, 0));
                case 4:
                    var uint32 = new byte[4];
                    _stream.Read(uint32, 0, 4);
                    return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(uint32, 0));
                // Marker 27 maps to 8 bytes, which are not decoded here, so such values end in
                // ArgumentException; markers 28 to 30 already throw in BitsToLength.
                default:
                    throw new ArgumentException();
            }
        }

        private int BitsToLength(int from)
        {
            switch (from)
            {
                case 24:
                    return 1;
                case 25:
                    return 2;
                case 26:
                    return 4;
                case 27:
                    return 8;
                default:
                    throw new ArgumentException();
            }
        }
    }
}
