/*
 * Serves 16-bit samples in fixed-size blocks, either from an array or from a WAV stream decoded
 * with WAVReader. The read position carries over between calls, and the data can optionally loop.
 */
using System;
using System.IO;

namespace LanteVio
{
    public class WAVStreamer
    {
        private short[] _Samples;
        private int _Position;
        private bool _Repeat;

        public WAVStreamer(short[] samples, bool repeat)
        {
            _Repeat = repeat;
            _Samples = samples;
        }
        public WAVStreamer(Stream stream, bool repeat)
        {
            _Repeat = repeat;
            WAVReader reader = new WAVReader(stream);
            // Pairs of bytes become samples, so an odd trailing byte is dropped.
            _Samples = new short[reader.Data.Length / 2];
            for (int i = 0; i < _Samples.Length; i++)
            {
                // Little-endian: the second byte is the high byte.
                _Samples[i] = (short)((reader.Data[i * 2 + 1] << 8) | reader.Data[i * 2]);
            }
        }
        /// <summary>
        /// A new looping buffer of 1024 zeros, so each read returns silence.
        /// </summary>
        public static WAVStreamer Silence
        {
            get
            {
                return new WAVStreamer(new short[1024], true);
            }
        }
        /// <summary>
        /// Always returns exactly count samples. Once non-looping data runs out, the rest of the
        /// array stays zero.
        /// </summary>
        public short[] GetNext(int count)
        {
            short[] ret = new short[count];
            int outPos = 0; //only filled up to this position
            while (outPos < count)
            {
                int thisWant = count - outPos;
                int thisHave = _Samples.Length - _Position;

                // At the end of the data, looping wraps to the start and non-looping stops
                // filling. For example, with 5 samples, position 3 and count 4, it copies 2,
                // wraps, copies 2, and ends at position 2.
                if (thisHave <= 0)
                {
                    if (_Repeat)
                        _Position = 0;
                    else
                        break; //we are finished
                    continue;
                }
                int thisCopy = Math.Min(thisWant, thisHave);
                Array.Copy(_Samples, _Position, ret, outPos, thisCopy);
                _Position += thisCopy;
                outPos += thisCopy;
            }
            return ret;
        }
    }
}
