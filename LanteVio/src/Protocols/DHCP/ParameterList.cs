/*
 * Decodes the parameter-request option: each byte becomes an ExtensionType in order, so 01 03 06
 * gives Subnet_Mask, Router, Domain_Server; CheckArray() accepts any length, including zero.
 */
using System.Collections.Generic;

namespace LanteVio.Protocols.DHCP
{
    /// <summary>
    /// DHCP Parameter List Extension.
    /// </summary>
    [CheckArray()]
    public class ParameterList:Option
    {
        public ParameterList(byte[] data): base(data)
        {
            List<DHCPPacket.ExtensionType> parameters = new List<DHCPPacket.ExtensionType>();
            foreach(byte b in data)
            {
                parameters.Add((DHCPPacket.ExtensionType)b);
            }
            Parameters = parameters;
        }

        public IEnumerable<DHCPPacket.ExtensionType> Parameters { get; set; }
    }
}
