/*
 * Encodes values as CBOR bytes directly onto the given stream, writing each item as a one-byte
 * header followed by any length bytes and the payload. ConstructFieldHeader builds every header,
 * putting the major type in the top three bits and either a small value or a length marker in the
 * low five. Callers start a map with WriteHeader and then write keys and values alternately with
 * the Write overloads. The writer keeps no state besides the stream, so keeping that order is up
 * to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Updater.Services.CBOR
{
    /// <summary>
    /// Member order gives the CBOR major type numbers 0 to 6, which ConstructFieldHeader shifts
    /// into the header byte.
    /// </summary>
    public enum FieldType
    {
        PositiveInt,
        NegativeInt,
        ByteArray,
        String,
        Array,
        Map,
        Tag,
    }

    public class Writer
    {
        public Writer(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Writes only the map header: a map of three pairs becomes 0xA3, and the six items for
        /// those pairs must follow.
        /// </summary>
        public void WriteHeader(int fields)
        {
            if (fields > MaxInlineSize)
            {
                throw new NotImplementedException();
            }

            var field = ConstructFieldHeader(FieldType.Map, (byte) fields);
            _stream.WriteByte(field);
        }

        public void Write(string value)
        {
            var buffer = Encoding.UTF8.GetBytes(value);
            if (buffer.Length > 255)
            {
                throw new NotImplementedException();
            }

            // Lengths up to 23 fit in the header itself, so "hello" becomes 0x65 and then five
            // bytes, while a 30-byte string becomes 0x78, 0x1E and then the bytes.
            byte size = (byte) buffer.Length;
            if (size <= MaxInlineSize)
            {
                var field = ConstructFieldHeader(FieldType.String, size);
                _stream.WriteByte(field);
            }
            else
            {
                var field = ConstructFieldHeader(FieldType.String, LengthToBits(1));
                _stream.WriteByte(field);
                _stream.WriteByte(size);
            }

            _stream.Write(buffer, 0, buffer.Length);
        }

        public void Write(byte[] value)
        {
            if (value.Length > 255)
            {
                // Lengths above 255 use the four-byte form, so a 300-byte array is preceded by
                // 0x5A 00 00 01 2C.
                var length = LengthToBits(4);
                var field = ConstructFieldHeader(FieldType.ByteArray, length);
                // HostToNetworkOrder swaps to big-endian on little-endian hosts, so GetBytes then
                // yields the most significant byte first.
                var buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value.Length));
                _stream.WriteByte(field);
                _stream.Write(buffer, 0, buffer.Length);
            }
            else
            {
                byte size = (byte) value.Length;
                if (size <= MaxInlineSize)
                {
                    var field = ConstructFieldHeader(FieldType.ByteArray, size);
                    _stream.WriteByte(field);
                }
                else
                {
                    var field = ConstructFieldHeader(FieldType.ByteArray, LengthToBits(1));
                    _stream.WriteByte(field);
                    _stream.WriteByte(size);
                }
            }

            _stream.Write(value, 0, value.Length);
        }

        public void Write(int value)
        {
            if (value >= 0)
            {
                WritePositiveNumber(value);
            }
            else
            {
                WriteNegativeNumber(value);
            }
        }

        private void WritePositiveNumber(int value)
        {
            // Example: 10 is the single byte 0x0A, 100 becomes 0x18 0x64, and 500 becomes 0x1A 00
            // 00 01 F4.
            if (value <= MaxInlineSize)
            {
                byte immediate = (byte) value;
                var field = ConstructFieldHeader(FieldType.PositiveInt, immediate);
                _stream.WriteByte(field);
            }
            else if (value <= 255)
            {
                byte bitLength = LengthToBits(1);
                byte field = ConstructFieldHeader(FieldType.PositiveInt, bitLength);
                _stream.WriteByte(field);
                _stream.WriteByte((byte) value);
            }
            else
            {
                byte bitLength = LengthToBits(4);
                byte field = ConstructFieldHeader(FieldType.PositiveInt, bitLength);
                var buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
                _stream.WriteByte(field);
                _stream.Write(buffer, 0, buffer.Length);
            }
        }

        private byte ConstructFieldHeader(FieldType fieldType, byte length)
        {
            // The length is masked to five bits, so callers pass either a value up to 23 or one of
            // the markers 24 to 27.
            return (byte) (((byte) fieldType) << 5 | (length & 0x1F));
        }

        private void WriteNegativeNumber(int value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Maps the byte size of a length field to the CBOR marker that announces it; any other
        /// size throws.
        /// </summary>
        private byte LengthToBits(int length)
        {
            switch (length)
            {
                case 1:
                    return 24;

                case 2:
                    return 25;

                case 4:
                    return 26;

                case 8:
                    return 27;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private readonly Stream _stream;
        /// <summary>
        /// Largest value a header can carry directly in its low five bits.
        /// </summary>
        private static readonly int MaxInlineSize = 23;
    }
}
