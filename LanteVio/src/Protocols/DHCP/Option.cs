/*
 * Base for DHCP option classes: the constructor checks raw bytes against the subclass's CheckArray
 * attribute, and ToString lists each public property by reflection.
 */
using System;
using System.Linq;
using System.Reflection;

namespace LanteVio.Protocols.DHCP
{
    /// <summary>
    /// Base class for Extensions (see DHCPPacket.ExtensionType) in DHCP.
    /// </summary>
    public class Option
    {
        /// <summary>
        /// Construct a new Option object from it's raw data.
        /// </summary>
        /// <param name="data"></param>
        public Option(byte[] data)
        {
            // GetType() on this already returns the subclass, so its attribute applies, and a bad
            // length throws before the subclass constructor reads data.
            CheckArrayAttribute.Check(this, data);
        }


        #region Utility Methods

        public override string ToString()
        {
            Type type = GetType();
            string typeName = type.Name;
            PropertyInfo[] props = type.GetProperties();
            if (props.Length > 0)
            {
                typeName += ":";
            }
            typeName += Environment.NewLine;
            // For a MessageType holding Discover, this yields "MessageType:" and then "  Type =
            // Discover", each on its own line.
            foreach (PropertyInfo prop in props)
            {
                typeName += "  " + prop.Name + " = ";
                // Indexed properties need arguments to read, so only a placeholder is printed.
                if (prop.GetIndexParameters().Length == 0)
                {
                    object value = prop.GetValue(this, null);
                    typeName += (value != null)? value.ToString():"null";
                }
                else
                {
                    typeName += "indexed";
                }
                typeName += Environment.NewLine;
            }
            return typeName;
        }
        #endregion
    }
}
