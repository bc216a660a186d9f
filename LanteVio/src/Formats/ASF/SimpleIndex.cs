/*
 * Stands for an ASF simple-index object; its constructor and WriteToStream leave their arguments
 * untouched.
 */
using System.IO;

namespace LanteVio.Formats.ASF
{
    public class SimpleIndex:Item
    {
        public SimpleIndex(byte[] data)
        {
        }

        public override void WriteToStream(Stream stream)
        {
        }
    }
}
