/*
 * Holds the GUIDs that Handler compares each object's first 16 bytes against to pick a header,
 * data or simple-index Item; each getter builds a new Guid on every call.
 */
using System;

namespace LanteVio.Formats.ASF
{
    public static class Guids
    {
        public static Guid Header
        {
            get { return new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C"); }
        }
        public static Guid Data
        {
            get { return new Guid("75B22636-668E-11CF-A6D9-00AA0062CE6C"); }
        }
        public static Guid SimpleIndex
        {
            get { return new Guid("33000890-E5B1-11CF-89F4-00A0C90349CB"); }
        }
    }
}
