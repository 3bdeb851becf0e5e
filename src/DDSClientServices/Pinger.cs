using System;
using System.Net;
using System.Net.Sockets;

namespace DDSClientServices
{
	/// <summary>
	/// Sends one ICMP echo request (an IcmpPacket) to a host and times the reply with the
	/// performance counter.
	/// </summary>
	public class Pinger
	{
		private const byte ICMP_ECHO = 8;
		private const byte ICMP_ECHOREPLY = 0;
		private const int PING_TIMEOUT_MS = 1000;
		private static int s_iSequence = 0;

		/// <summary>Returns the round trip in ms, or -1 when no reply came.</summary>
		public static int PingHost(string host)
		{
			IPAddress address = null;
			try
			{
				foreach (IPAddress a in Dns.GetHostAddresses(host))
				{
					if (a.AddressFamily == AddressFamily.InterNetwork)
					{
						address = a;
						break;
					}
				}
			}
			catch (SocketException)
			{
			}
			if (address == null)
				return -1;

			IcmpPacket packet = new IcmpPacket();
			packet.Type = ICMP_ECHO;
			packet.Identifier = (ushort)System.Diagnostics.Process.GetCurrentProcess().Id;
			packet.SequenceNumber = (ushort)System.Threading.Interlocked.Increment(ref s_iSequence);
			packet.Data = new byte[32];
			for (int i = 0; i < packet.Data.Length; i++)
				packet.Data[i] = (byte)('a' + i % 23);
			packet.CheckSum = CheckSum(Serialize(packet));
			byte[] request = Serialize(packet);

			Socket socket = null;
			try
			{
				// A raw socket: needs root (or CAP_NET_RAW), else no ping (-1)
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, PING_TIMEOUT_MS);

				long lFreq = 0, lStart = 0, lNow = 0;
				Win32.QueryPerformanceFrequency(ref lFreq);
				Win32.QueryPerformanceCounter(ref lStart);
				socket.SendTo(request, new IPEndPoint(address, 0));

				byte[] reply = new byte[1024];
				while (true)
				{
					EndPoint from = new IPEndPoint(IPAddress.Any, 0);
					int n = socket.ReceiveFrom(reply, ref from);
					Win32.QueryPerformanceCounter(ref lNow);
					long lMs = (lNow - lStart) * 1000 / lFreq;
					if (lMs > PING_TIMEOUT_MS)
						return -1;

					// The raw socket gives the IP header first; skip it to the ICMP message
					int iIcmp = (reply[0] & 0x0F) * 4;
					if (n >= iIcmp + 8 && reply[iIcmp] == ICMP_ECHOREPLY &&
						((reply[iIcmp + 4] << 8) | reply[iIcmp + 5]) == packet.Identifier &&
						((reply[iIcmp + 6] << 8) | reply[iIcmp + 7]) == packet.SequenceNumber &&
						((IPEndPoint)from).Address.Equals(address))
					{
						return (int)lMs;
					}
				}
			}
			catch (SocketException)
			{
				return -1;
			}
			finally
			{
				if (socket != null)
					socket.Close();
			}
		}

		// The packet in network byte order
		private static byte[] Serialize(IcmpPacket packet)
		{
			byte[] buffer = new byte[8 + packet.Data.Length];
			buffer[0] = packet.Type;
			buffer[1] = packet.SubCode;
			buffer[2] = (byte)(packet.CheckSum >> 8);
			buffer[3] = (byte)packet.CheckSum;
			buffer[4] = (byte)(packet.Identifier >> 8);
			buffer[5] = (byte)packet.Identifier;
			buffer[6] = (byte)(packet.SequenceNumber >> 8);
			buffer[7] = (byte)packet.SequenceNumber;
			Array.Copy(packet.Data, 0, buffer, 8, packet.Data.Length);
			return buffer;
		}

		// The Internet checksum: one's complement of the one's complement sum of the 16-bit words
		private static ushort CheckSum(byte[] buffer)
		{
			int sum = 0;
			for (int i = 0; i < buffer.Length; i += 2)
			{
				int word = buffer[i] << 8;
				if (i + 1 < buffer.Length)
					word |= buffer[i + 1];
				sum += word;
			}
			sum = (sum >> 16) + (sum & 0xFFFF);
			sum += (sum >> 16);
			return (ushort)~sum;
		}
	}
}
