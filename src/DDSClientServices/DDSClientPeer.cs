/*
 * Keeps one TCP connection to a peer, reusing the socket while it is connected and otherwise
 * reconnecting to the port in the MiniServerPort registry value, 11001 by default.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using Microsoft.Win32;

namespace DDSClientServices
{
	public class DDSClientPeer
	{
		public string							IP;
		public Socket							m_socket;
		public int								iDeadCountdown = 0;

		public DDSClientPeer( string szIP)
		{
			IP = szIP;
		}

		/// <summary>
		/// Returns true for a live cached socket; otherwise it builds a new one, and after a failed
		/// connect it returns false with m_socket set but unconnected.
		/// </summary>
		public bool CheckConnected()
		{
			bool bRet = false;

				// Test for a valid connection
			try
			{
				if ( m_socket != null )
				{
					if ( m_socket.Connected )
					{						// Our connection is good
						return true;
					}
					else
					{						// Otherwise make the connection close
						m_socket.Shutdown(SocketShutdown.Both);
						m_socket.Close();
						m_socket = null;
					}
				}
			}

			// Trap and log exceptions
			catch (Exception e)
			{
				Trace.WriteLine("Execption shutting down non-connected socket: " + e.ToString());
				m_socket.Close();
				m_socket = null;
			}

			
			// The port is read from the registry on every reconnect, so a change there applies to
			// the next new connection.
			int iClientPort = 11001;

			string szSubKey = "Software\\TelroLin Software\\LANBak\\LANBak Client\\";
			RegistryKey key = Registry.LocalMachine.OpenSubKey(szSubKey,false);
			object oPortValue = key.GetValue("MiniServerPort");
			if ( oPortValue != null )
			{
				iClientPort = Convert.ToInt32(oPortValue);
			}				
			key.Close();

			// Unlike the connect below, name resolution is not caught, so an unresolvable name
			// throws out of CheckConnected; only the first resolved address is used.
			IPHostEntry ipToWorkWith = Dns.Resolve(IP);
			IPAddress ipa = ipToWorkWith.AddressList[0];
			IPEndPoint ipe = new IPEndPoint(ipa, iClientPort);

			m_socket = new Socket (AddressFamily.InterNetwork, 
				SocketType.Stream, 
				ProtocolType.Tcp);

			try
			{
				m_socket.Connect(ipe);
				bRet = true;
			}
			catch (ArgumentNullException ae)
			{
				Console.WriteLine("ArgumentNullException : {0}",ae.ToString());
			}
			catch (SocketException se)
			{
				Console.WriteLine("SocketException : {0}",se.ToString());
			}
			catch (Exception e)
			{
				Console.WriteLine("Unexpected exception : {0}", e.ToString());
			}

			return bRet;
		}

		/// <summary>
		/// Errors from Shutdown or Close are logged rather than thrown, so callers carry on.
		/// </summary>
		public void CloseSocket()
		{
			try
			{
				if ( m_socket != null )
				{
					m_socket.Shutdown(SocketShutdown.Both);
					m_socket.Close();
					m_socket = null;
				}
			}
			catch ( Exception e )
			{
				Trace.WriteLine("Execption shutting down non-connected socket: " + e.ToString());
			}
		}
	}
}
