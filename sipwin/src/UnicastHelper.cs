using System;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace sipwin
{
	/// <summary>Helper to request unicast video</summary>
	public class UnicastHelper
	{
		/// <summary>ctor</summary>
		public UnicastHelper()
		{ }
		/// <summary>send unicast resquest</summary>
		/// <param name="client"></param>
		/// <param name="endPoint"></param>
		public static void SendUnicastResquest(UdpClient client,IPEndPoint endPoint)
		{
			// Fixed ASCII request sent in one datagram to the video source.
			Byte[] send=Encoding.ASCII.GetBytes("REQUEST_EARLYMEDIA_VIDEO_UNICAST");
			client.Send(send,send.Length,endPoint);
		}
	}
}
