/*
 * Produces random SIP identifiers (branch, tag, Call-ID and a hex string) from one cryptographic
 * random number generator, locking it around each read.
 */
using System;
using System.Security.Cryptography;

namespace LanteVio
{
    public class SIPGenerator
    {
        private RandomNumberGenerator _Random;

        public SIPGenerator()
        {
            _Random = RandomNumberGenerator.Create();
        }

        /// <summary>
        /// Rejection sampling avoids modulo bias: for range 10, limit is 4294967290, so values 0 to
        /// 4294967289 are kept and each digit is equally likely. maxValue must be positive.
        /// </summary>
        private int Next(int maxValue)
        {
            byte[] buffer = new byte[4];
            uint range = (uint)maxValue;
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            uint value;
            do
            {
                lock (_Random)
                    _Random.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);
            return (int)(value % range);
        }

        public string CreateBranch()
        {
            // The value is 0 to 999999998; 42 becomes "z9hG4bK000000042".
            string ret = Next(999999999).ToString();
            ret = ret.PadLeft(9, '0');
            return "z9hG4bK" + ret;
        }

        public string CreateTag()
        {
            // Padded to 10 digits, so 42 gives "0000000042".
            return Next(999999999).ToString().PadLeft(10, '0');
        }

        public string CreateLine()
        {
            byte[] buffer = new byte[8];
            lock (_Random)
                _Random.GetBytes(buffer);
            return Common.GetHexString(buffer);
        }

        public string CreateCallID()
        {
            return Next(999999999).ToString().PadLeft(10, '0');
        }
    }
}
