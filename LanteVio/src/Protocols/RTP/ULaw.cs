/*
 * Compresses each signed 16-bit sample to one byte made of a sign bit, a 3-bit exponent and a
 * 4-bit mantissa, inverted at the end. The array overload encodes sample by sample into an array
 * of the same length.
 */
using System;

namespace LanteVio.Protocols.RTP
{
    /// <summary>
    /// G.711 u-law encoder: 16-bit linear samples to 8-bit u-law (PCMU) bytes.
    /// </summary>
    public static class ULaw
    {
        private const int Bias = 0x84;
        private const int Clip = 32635;

        public static byte Encode(Int16 sample)
        {
            int value = sample;
            // Bit 15 of the sample is moved to 0x80 by shifting right 8. For -32768 this bit is
            // set, and the negated value 32768 is then clipped to 32635.
            int sign = (value >> 8) & 0x80;
            if (sign != 0)
                value = -value;
            if (value > Clip)
                value = Clip;
            value += Bias;

            int exponent = 7;
            for (int mask = 0x4000; (value & mask) == 0 && exponent > 0; mask >>= 1)
                exponent--;
            int mantissa = (value >> (exponent + 3)) & 0x0F;
            // Example: sample 0 gives value 132, the loop ends with exponent 0, and the mantissa
            // is (132 >> 3) & 15 = 0, so the result is ~0 = 0xFF.
            return (byte)~(sign | (exponent << 4) | mantissa);
        }

        public static byte[] Encode(short[] samples)
        {
            byte[] ret = new byte[samples.Length];
            for (int i = 0; i < samples.Length; i++)
                ret[i] = Encode(samples[i]);
            return ret;
        }
    }
}
