using System;
using System.Collections.Generic;
using System.IO;

namespace LanteVio.Formats.ASF
{
    /// <summary>
    /// Opens ASF streams.
    /// </summary>
    public static class Handler
    {
        /// <summary>
        /// Try to read the next item in the stream.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns>One of 'ASF.Items', or null if no recognized item could be found.</returns>
        public static Item ReadNextItem(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            byte[] guidBytes = reader.ReadBytes(16);
            if (guidBytes.Length != 16)
            {
                return null;
            }
            Guid guid = new Guid(guidBytes);
            ulong size = reader.ReadUInt64();
            if (size < 24)
            {
                throw new System.IO.InvalidDataException();
            }
            if (size - 24 > int.MaxValue)
            {
                // Too large for an array, e.g. a data object over 2 GB. No item keeps its data, so
                // it is skipped and the item built from none.
                if (stream.Seek((long)(size - 24), SeekOrigin.Current) > stream.Length)
                {
                    throw new System.IO.InvalidDataException();
                }
                size = 24;
            }

            byte[] data = reader.ReadBytes((int)size - 24);
            if (data.Length != (int)size - 24)
            {
                throw new System.IO.InvalidDataException();
            }

            if (guid == Guids.Header)
            {
                return new Header(data);
            }
            if (guid == Guids.Data)
            {
                return new Data(data);
            }
            if (guid == Guids.SimpleIndex)
            {
                return new SimpleIndex(data);
            }

            return null;
        }

        /// <summary>
        /// Get all items in the stream.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static List<Item> GetItems(Stream stream)
        {
            List<Item> items = new List<Item>();
            while(true)
            {
                Item item = ReadNextItem(stream);
                if (item == null)
                {
                    // An object of another type is passed over; only the end of the stream ends the
                    // list.
                    if (stream.CanSeek && stream.Position < stream.Length)
                    {
                        continue;
                    }
                    return items;
                }
                items.Add(item);
            }
        }
    }
}
