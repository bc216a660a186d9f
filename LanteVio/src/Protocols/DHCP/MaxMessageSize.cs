namespace LanteVio.Protocols.DHCP
{
    /// <summary>
    /// Indicates a DHCP Agent's maximum acceptable message size.
    /// </summary>
    /// <example>
    /// DHCP_Max_Msg_Size: 01 02
    /// </example>
    [CheckArray(2)]
    public class MaxMessageSize:Option
    {
        public MaxMessageSize(byte[] data): base(data)
        {
            // Big-endian: the example bytes 01 02 give 258.
            Size = data[0] << 8 | data[1];
        }

        public int Size { get; set; }
    }
}
