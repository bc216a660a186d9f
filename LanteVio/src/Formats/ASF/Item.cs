/*
 * Base for the ASF objects that Handler returns; each subclass implements WriteToStream.
 */
using System.IO;

namespace LanteVio.Formats.ASF
{
    public abstract class Item
    {
        public abstract void WriteToStream(Stream stream);
    }
}
