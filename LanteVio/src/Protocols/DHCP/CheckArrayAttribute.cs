using System;

namespace LanteVio.Protocols.DHCP
{
    /// <summary>
    /// Declares the expected length of the raw data of an Option; -1 accepts any length.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class CheckArrayAttribute : Attribute
    {
        public CheckArrayAttribute(int length)
        {
            Length = length;
        }

        public CheckArrayAttribute()
        {
            Length = -1;
        }

        public int Length { get; set; }

        /// <summary>
        /// Validate the raw data against the CheckArray attribute of the given object's type.
        /// </summary>
        /// <param name="toCheck"></param>
        /// <param name="data"></param>
        public static void Check(object toCheck, byte[] data)
        {
            if (toCheck == null) throw new ArgumentNullException("toCheck");

            CheckArrayAttribute attribute = Attribute.GetCustomAttribute(toCheck.GetType(), typeof(CheckArrayAttribute)) as CheckArrayAttribute;
            // Types without the attribute skip validation entirely, and data may then be null.
            if (attribute != null)
            {
                if (data == null) throw new ArgumentNullException("data");
                // The value -1 comes from the parameterless form. It accepts any length, but data
                // must still be non-null.
                if (attribute.Length != -1 && data.Length != attribute.Length)
                {
                    throw new ArgumentException("data.length");
                }
            }
        }
    }
}
