/*
 * Reads unsigned bit fields from a byte array most significant bit first, with BitReader advancing
 * one bit position across reads.
 */
namespace LanteVio
{
    public class H264Parameter
    {

        public H264Parameter()
        {

        }

        public static void Parse(byte[] data)
        {

        }
    }

    public class BitReader
    {
        private byte[] _Data;
        private int _Position;

        public BitReader(byte[] data)
        {
            _Position = 0;
            _Data = data;
        }

        private byte GetNextBit()
        {
            byte ret = (byte)((_Data[_Position / 8] >> (7 - (_Position % 8))) & 0x01);
            _Position++;
            return ret;
        }

        public ulong ReadUnsigned(int bitCount)
        {
            // Example: for data {0xA0}, ReadUnsigned(3) reads bits 1, 0, 1 and returns 5; reading
            // past the array throws IndexOutOfRangeException.
            ulong ret = 0;
            for (int z = 0; z < bitCount; z++)
                ret = (ret << 1) | GetNextBit();
            return ret;
        }

    }


}
