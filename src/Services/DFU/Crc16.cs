/*
 * Computes a bitwise CRC-16 over the first len bytes, most significant bit first, by default with
 * polynomial 0x1021 and initial value 0. UARTEncoder appends it to every outgoing frame.
 */
namespace Updater.Services.DFU
{
    internal static class Crc16
    {
        public static ushort Crc16InitialValue = 0x0000;
        public static ushort CcittPolynomial = 0x1021;

        public static ushort Calculate(byte[] src, int len)
        {
            return Calculate(src, len, CcittPolynomial, Crc16InitialValue);
        }

        public static ushort Calculate(byte[] src, int len, ushort polynomial, ushort initialCrc)
        {
            var crc = initialCrc;
            const int paddingByteCount = 2;
            // Two extra zero bytes are shifted in after the data to push its last 16 bits through
            // the division; with len 0 and initial value 0 the result is 0.
            for (var byteIndex = 0; byteIndex < len + paddingByteCount; ++byteIndex)
            {
                for (var bitIndex = 0; bitIndex < 8; ++bitIndex)
                {
                    var isNeedToXor = crc & 0x8000;
                    crc <<= 1;
                    if (byteIndex < len)
                    {
                        crc |= (src[byteIndex] & (0x80 >> bitIndex)) == 0 ? (ushort)0 : (ushort)1;
                    }

                    if (isNeedToXor != 0)
                    {
                        crc ^= polynomial;
                    }
                }
            }

            return crc;
        }
    }
}
