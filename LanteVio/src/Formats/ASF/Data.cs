/*
 * Stands for an ASF data object; the constructor ignores its bytes and WriteToStream throws
 * NotSupportedException.
 */
using System;
using System.IO;

namespace LanteVio.Formats.ASF
{
    public class Data:Item
    {
        public Data(byte[] data)
        {

        }

        public override void WriteToStream(Stream stream)
        {
            throw new NotSupportedException();
        }
    }
}
