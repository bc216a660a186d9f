/*
 * Stands for an ASF header object; its constructor and WriteToStream leave their arguments
 * untouched.
 */
using System.IO;

namespace LanteVio.Formats.ASF
{
    public class Header:Item
    {
        public Header(byte[] data)
        {

        }

        public override void WriteToStream(Stream stream)
        {
        }
    }
}
