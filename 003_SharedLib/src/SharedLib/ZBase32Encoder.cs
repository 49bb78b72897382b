using System;
using System.Text;

// z-base-32 encoding.
//
// Encodes characters in groups of five sets of four. Each group is extended to 
// five bytes, padded with zeros as required.
// See http://www.faqs.org/rfcs/rfc4648.html:  Where the final unit of input data 
// does not have enough bits to fill the last output character, zero bits are used 
// for padding until the conversion is complete.
// Those five byte bundles are converted to eight bytes which are encoded in
// characters according to the EncodingTable. Where padding occurs, results are 
// guaranteed by the encoding, but not enforced on decoding.

namespace SharedLib
{
    public static class ZBase32Encoder
    {

        private const string EncodingTable = "ybndrfg8ejkmcpqxot1uwisza345h769";

        public static string Encode(byte[] data)
        {
            int byteCount = data.Length;
            // Capacity is only an estimate; 7 bytes give 56/5 = 11 while 12 characters are
            // produced.
            StringBuilder builder = new StringBuilder(byteCount * 8 / 5);

            for (int i = 0; i < byteCount; i += 5)
            {
                // Each group takes up to 5 input bytes; only the last group can be shorter.
                int charCount = Math.Min(5, byteCount - i);
                ulong quanta = 0;
                int bits;

                for (int j = 0; j < charCount; ++j)
                {
                    // Bytes are packed big-endian into at most 40 bits, so a ulong never
                    // overflows.
                    quanta = (quanta << 8) | data[i + j];
                }

                // Every 5 bits become one character; a 2-byte tail gives 16 bits, so 4 characters,
                // the last holding 1 data bit.
                for (bits = charCount * 8; bits > 0; bits -= 5)
                {
                    int encoding = bits >= 5 ? (int)(quanta >> (bits - 5)) & 31
                            : (int)(quanta & (ulong)(31 >> (5 - bits))) << (5 - bits);
                    builder.Append(EncodingTable[encoding]);
                }
            }
            return builder.ToString();
        }
    }
}
