/*
 * Parses a raw DHCP message. The fixed BOOTP fields are read from known offsets in the first 236
 * bytes, the four-byte magic cookie at 236 is checked, and the options that follow are walked as
 * type-length-value records. Only the message-type, max-message-size and parameter-list options
 * become Option objects in the public properties; their constructors check each option's length
 * through CheckArray and throw on a mismatch. All other options are skipped, and the fixed fields
 * are kept in private fields.
 */
using System;
using System.Text;
using System.Net;

namespace LanteVio.Protocols.DHCP
{
    /// <summary>
    /// Implements a Dynamic Host Configuration Packet, as defined in RFC 2132 and predecessors.
    /// </summary>
    public class DHCPPacket
    {
        private PacketType _PacketType;
        private NetworkType _NetworkType;
        private byte _NetworkAddressLength;
        private byte _Hops;
        private uint _TransactionID;
        private ushort _Time;
        private bool _HasValidIP;
        private IPAddress _ClientIP;
        private IPAddress _OwnIP;
        private IPAddress _ServerIP;
        private IPAddress _RelayAgentIP;
        private byte[] _ClientMAC;
        private string _ServerName;
        private string _FileName;

        public DHCPPacket(byte[] buffer)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            // 240 bytes is the fixed header plus the magic cookie, the least the parser reads
            // before any options.
            if (buffer.Length < 240) throw new ArgumentOutOfRangeException("buffer.length");

            _PacketType = (PacketType)buffer[0];
            // Any op byte other than 1 or 2 is stored as Invalid rather than rejected.
            if (_PacketType != PacketType.Request && _PacketType != PacketType.Reply)
            {
                _PacketType = PacketType.Invalid;
            }
            // The hardware type byte is cast as is, so unlisted values keep their number.
            _NetworkType = (NetworkType)buffer[1];
            _NetworkAddressLength = buffer[2];
            _Hops = buffer[3];
            // Little-endian: bytes 4..7 of 01 02 03 04 give 0x04030201.
            _TransactionID = ((uint)buffer[7]) << 24 | ((uint)buffer[6]) << 16 | ((uint)buffer[5]) << 8 | buffer[4];
            // Big-endian, unlike the transaction ID: bytes 8..9 of 01 02 give 258.
            _Time = (ushort)(buffer[8] << 8 | buffer[9]);
            // Only the lowest bit of byte 10 is tested; byte 11 is not read.
            _HasValidIP = (buffer[10] & 0x1) == 0x1;
            // Each address is taken as four bytes in network order straight into IPAddress: client
            // at 12, own at 16, server at 20 and relay agent at 24.
            _ClientIP = new IPAddress(new byte[] { buffer[12], buffer[13], buffer[14], buffer[15] });
            _OwnIP = new IPAddress(new byte[] { buffer[16], buffer[17], buffer[18], buffer[19] });
            _ServerIP = new IPAddress(new byte[] { buffer[20], buffer[21], buffer[22], buffer[23] });
            _RelayAgentIP = new IPAddress(new byte[] { buffer[24], buffer[25], buffer[26], buffer[27] });
            _ClientMAC = new byte[16];
            // All 16 bytes of the hardware address field are kept, whatever _NetworkAddressLength
            // says.
            Buffer.BlockCopy(buffer, 28, _ClientMAC, 0, _ClientMAC.Length);
            byte[] serverName = new byte[64];
            Buffer.BlockCopy(buffer, 44, serverName, 0, serverName.Length);
            // Fixed-size ASCII field: trailing NULs are removed first, then surrounding
            // whitespace.
            _ServerName = ASCIIEncoding.ASCII.GetString(serverName).TrimEnd('\0').Trim();
            byte[] filename = new byte[128];
            Buffer.BlockCopy(buffer, 108, filename, 0, filename.Length);
            // Unlike the server name, only trailing NULs are removed here.
            _FileName = ASCIIEncoding.ASCII.GetString(filename).TrimEnd('\0');

            // Bytes 236..239 must be 99, 130, 83, 99; any other cookie throws
            // InvalidOperationException before any option is parsed.
            if (buffer[236] != 99 || buffer[237] != 130 || buffer[238] != 83 || buffer[239] != 99)
            {
                throw new InvalidOperationException("magic cockie not found");
            }
            int index = 240;
            // The loop runs only while at least three bytes remain from index, so one or two
            // trailing bytes are left unread.
            while(buffer.Length > index + 2)
            {
                ExtensionType extensionType = (ExtensionType)buffer[index];
                if (extensionType == ExtensionType.Pad)
                {
                    // Pad is a single byte with no length.
                    index++;
                    continue;
                }
                // Every other type, End included, is followed by a length byte and then that many
                // data bytes.
                byte length = buffer[index + 1];
                // Example: a 250-byte buffer with index 245 and length 10 leaves 250 - 247 = 3
                // bytes after the type and length, so it throws.
                if (buffer.Length - (index + 2) < length)
                {
                    throw new ArgumentOutOfRangeException("buffer.length");
                }
                // A zero length yields an empty array: ParameterList accepts it, while MessageType
                // and MaxMessageSize reject it in their length check.
                byte[] data = new byte[length];
                Buffer.BlockCopy(buffer, index + 2, data, 0, data.Length);
                // Index moves past type, length and data before the switch, so an unknown type is
                // simply stepped over: 35 01 01 at 240 moves index to 243.
                index += 2 + length;
                // A repeated option replaces the earlier object in its property.
                switch (extensionType)
                {
                    case ExtensionType.DHCP_Msg_Type:
                        // Data 01 gives MessageType.Types.Discover; a length other than 1 throws
                        // from the Option base constructor.
                        MessageType = new MessageType(data);
                        break;
                    case ExtensionType.DHCP_Max_Msg_Size:
                        MaxMessageSize = new MaxMessageSize(data);
                        break;
                    case ExtensionType.Parameter_List:
                        ParameterList = new ParameterList(data);
                        break;
                    // Other types, including numbers with no enum name, end here with their data
                    // discarded.
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// These stay null when the packet lacks the option.
        /// </summary>
        public MessageType MessageType { get; set; }
        public MaxMessageSize MaxMessageSize { get; set; }
        public ParameterList ParameterList { get; set; }


        #region Declarations
        /// <summary>
        /// Values of the op byte; Invalid replaces anything other than 1 and 2.
        /// </summary>
        public enum PacketType
        {
            Request = 1,
            Reply = 2,
            Invalid = 0
        }

        /// <summary>
        /// Hardware types named here; the constructor casts any byte regardless.
        /// </summary>
        public enum NetworkType
        {
            Ethernet = 1,
            IEEE802 = 6,
            ARCNET = 7
        }

        /// <summary>
        /// DHCP Extensions as specified in RFC2132 - DHCP Options and BOOTP Vendor Extensions.
        /// </summary>
        public enum ExtensionType
        {
            Pad = 0,
            Subnet_Mask = 1,
            Time_Offset = 2,
            Router = 3,
            Time_Server = 4,
            Name_Server = 5,
            Domain_Server = 6,
            Log_Server = 7,
            Quotes_Server = 8,
            LPR_Server = 9,
            Impress_Server = 10,
            RLP_Server = 11,
            Hostname = 12,
            Boot_File_Size = 13,
            Merit_Dump_File = 14,
            Domain_Name = 15,
            Swap_Server = 16,
            Root_Path = 17,
            Extension_File = 18,
            Forward_On_Off = 19,
            SrcRte_On_Off = 20,
            Policy_Filter = 21,
            Max_DG_Assembly = 22,
            Default_IP_TTL = 23,
            MTU_Timeout = 24,
            MTU_Plateau = 25,
            MTU_Interface = 26,
            MTU_Subnet = 27,
            Broadcast_Address = 28,
            Mask_Discovery = 29,
            Mask_Supplier = 30,
            Router_Discovery = 31,
            Router_Request = 32,
            Static_Route = 33,
            Trailers = 34,
            ARP_Timeout = 35,
            Ethernet = 36,
            Default_TCP_TTL = 37,
            Keepalive_Time = 38,
            Keepalive_Data = 39,
            NIS_Domain = 40,
            NIS_Servers = 41,
            NTP_Servers = 42,
            Vendor_Specific = 43,
            NETBIOS_Name_Srv = 44,
            NETBIOS_Dist_Srv = 45,
            NETBIOS_Node_Type = 46,
            NETBIOS_Scope = 47,
            X_Window_Font = 48,
            X_Window_Manager = 49,
            Address_Request = 50,
            Address_Time = 51,
            Overload = 52,
            DHCP_Msg_Type = 53,
            DHCP_Server_Id = 54,
            Parameter_List = 55,
            DHCP_Message = 56,
            DHCP_Max_Msg_Size = 57,
            Renewal_Time = 58,
            Rebinding_Time = 59,
            Class_Id = 60,
            Client_Id = 61,
            NetWare_IP_Domain = 62,
            NetWare_IP_Option = 63,
            NIS_Domain_Name = 64,
            NIS_Server_Addr = 65,
            Server_Name = 66,
            Bootfile_Name = 67,
            Home_Agent_Addrs = 68,
            SMTP_Server = 69,
            POP3_Server = 70,
            NNTP_Server = 71,
            WWW_Server = 72,
            Finger_Server = 73,
            IRC_Server = 74,
            StreetTalk_Server = 75,
            STDA_Server = 76,
            User_Class = 77,
            Directory_Agent = 78,
            Service_Scope = 79,
            Rapid_Commit = 80,
            Client_FQDN = 81,
            Relay_Agent_Information = 82,
            iSNS = 83,
            REMOVED_Unassigned1 = 84,
            NDS_Servers = 85,
            NDS_Tree_Name = 86,
            NDS_Context = 87,
            BCMCS_Controller_Domain_Name_list = 88,
            BCMCS_Controller_IPv4_address_option = 89,
            Authentication = 90,
            client_last_transaction_time_option = 91,
            associated_ip_option = 92,
            Client_System = 93,
            Client_NDI = 94,
            LDAP = 95,
            UUID_GUID = 97,
            User_Auth = 98,
            GEOCONF_CIVIC = 99,
            PCode = 100,
            TCode = 101,
            Netinfo_Address = 112,
            Netinfo_Tag = 113,
            URL = 114,
            Auto_Config = 116,
            Name_Service_Search = 117,
            Subnet_Selection_Option = 118,
            Domain_Search = 119,
            SIP_Servers_DHCP_Option = 120,
            Classless_Static_Route_Option = 121,
            CCC = 122,
            GeoConf_Option = 123,
            V_I_Vendor_Class = 124,
            V_I_Vendor_Specific_Information = 125,
            Removed_Unassigned = 126,
            /// <summary>
            /// Several names share one value (128, 129, 130, 150, 177), so a parsed byte can't tell
            /// them apart and ToString may show any of them.
            /// </summary>
            Etherboot_signature__6_bytes = 128,
            DOCSIS_full_securit_server_IP = 128,
            TFTP_Server_IP_address__for_IP = 128,
            Kernel_options__Variable_length = 129,
            Call_Server_IP_address = 129,
            Ethernet_interface__Variable = 130,
            Discrimination_string__to = 130,
            Remote_statistics_server_IP_address = 131,
            IEEE_802_1Q_VLAN_ID = 132,
            IEEE_802_1D_p_Layer_2_Priority = 133,
            Diffserv_Code_Point__DSCP__for = 134,
            HTTP_Proxy_for_phone_specific = 135,
            OPTION_PANA_AGENT = 136,
            OPTION_V4_LOST = 137,
            OPTION_CAPWAP_AC_V4 = 138,
            OPTION_IPv4_Address_MoS = 139,
            OPTION_IPv4_FQDN_MoS = 140,
            SIP_UA_Configuration_Domains = 141,
            TFTP_server_address = 150,
            Etherboot = 150,
            GRUB_configuration_path_name = 150,
            therboot__Tentatively_Assigned__ = 175,
            IP_Telephone__Tentatively_Assigned__ = 176,
            Etherboot__Tentatively_Assigned__ = 177,
            PacketCable_and_CableHome__replaced_by = 177,
            PXELINUX_Magic = 208,
            Configuration_File = 209,
            Path_Prefix = 210,
            Reboot_Time = 211,
            OPTION_6RD = 212,
            OPTION_V4_ACCESS_DOMAIN = 213,
            Subnet_Allocation_Option__Tentatively = 220,
            Virtual_Subnet_Selection_Option = 221,
            /// <summary>
            /// Negative, so no byte cast from a packet ever equals it.
            /// </summary>
            Reserved__Private_Use_ = -30,
            End = 255
        }
        #endregion
    }
}
