/*
 * Generates a full-scale sine wave whose period is measured in samples. The phase carries over
 * from one GetNext call to the next.
 */
using System;

namespace LanteVio
{
    public class SinGenerator
    {
        private int _Periode;
        private int _Pos;
        public SinGenerator(int periode)
        {
            _Periode = periode;
            _Pos = 0;
        }

        public short[] GetNext(int count)
        {
            short[] ret = new short[count];
            for (int i = 0; i < count; i++)
            {
                // Each sample is sin(2π · (pos mod periode) / periode) · 32767. For example, with
                // periode 8 and pos 2 the value is sin(π/2) · 32767 = 32767. A periode of 0 throws
                // DivideByZeroException.
                ret[i] = (short)(Math.Sin((double)(_Pos % _Periode) / _Periode * Math.PI * 2) * Int16.MaxValue);
                _Pos++;
            }
            return ret;
        }
    }
}
