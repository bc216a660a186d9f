/*
 * Builds a UdpClient that receives datagrams sent to a multicast group on a given port. The socket
 * setup differs between Linux and other platforms.
 */
using System.Net.Sockets;
using System.Net;

namespace LanteVio
{
    public class MulticastReceiver
    {
        public MulticastReceiver()
        {
        }
        public static UdpClient Create(IPEndPoint channel)
        {
            if (Common.IsLinux)
            {
                // on linux does not accept broadcast, so use multicast
                UdpClient ret = new UdpClient(channel.Port);
                ret.JoinMulticastGroup(channel.Address);
                return ret;
            }
            else
            {
                // ReuseAddress has to be set before Bind so that other sockets can bind the same
                // port. After binding to all interfaces, broadcast is enabled and the group is
                // joined.
                UdpClient ret = new UdpClient();
                ret.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                ret.Client.Bind(new IPEndPoint(IPAddress.Any, channel.Port));
                ret.EnableBroadcast = true;
                ret.JoinMulticastGroup(channel.Address);
                return ret;
            }
        }
    }
}
