/*
 * Listens for server announcements sent to a UDP multicast group and passes them to a
 * DDSClientAliveServers object. The worker thread started by Start first runs Initialize, which
 * reads port and group overrides from the registry and retries socket creation and group joining
 * every five seconds. It then receives datagrams until the socket fails, and HandleUDPBroadcast
 * dispatches each one, read as ASCII "keyword:argument" text. The socket, group address and
 * endpoint are static and shared by every instance, and Stop ends the worker by closing that
 * socket and interrupting the thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using System.Text;
using Microsoft.Win32;


namespace DDSClientServices
{
	public class DDSClientUDPListener
	{
		public DDSClientUDPListener(DDSClientAliveServers ddsAliveServersObject)
		{
			ddsAliveServers = ddsAliveServersObject;
		}

		public bool Initialize()
		{
			bool bRetVal =  false;

			//Get the static registry values for alive servers
			try
			{
				string szRegKey = "Software\\TelroLin Software\\LANBak\\LANBak Client\\";
				bool bWritable = false;
				// If the key is absent, OpenSubKey returns null and GetValue throws; the empty
				// catch then keeps the field defaults for port and group.
				RegistryKey regKey = Registry.LocalMachine.OpenSubKey( szRegKey, bWritable);

				object oPort = regKey.GetValue("UDPMulticastPort");

				if (oPort != null)
				{
					GroupPort = System.Convert.ToInt32(oPort);
				}

				oPort = regKey.GetValue("UDPMulticastAddress");

				if (oPort != null)
				{
					m_szMulticastGroupAddress = oPort.ToString();
				}

				regKey.Close();

			}
			catch
			{
			}

			// listener is static, so a listening instance, or one whose CleanUp has not run yet,
			// makes a second Initialize return false.
			if (listener != null)
			{
				//Probably already initialized
				return false;
			}

			// Retries every 5 seconds until the port binds and the address parses. An interrupt
			// during Sleep falls outside the try, so it leaves Initialize as an exception that the
			// worker catches.
			do
			{
				try
				{
					//Create Listener and join the multicast group
					listener = new UdpClient(GroupPort);
					m_GroupAddress = System.Net.IPAddress.Parse( m_szMulticastGroupAddress );
					break;
				}
				catch (System.Threading.ThreadInterruptedException )
				{
					return false;
				}
				catch
				{
				}

				Thread.Sleep(5 * 1000);
			} while (true);


			do
			{
				try
				{
					// The second argument is the multicast time-to-live, 100 hops.
					listener.JoinMulticastGroup(m_GroupAddress, 100 );
					bRetVal = true;
					break;
				}
				catch (System.Threading.ThreadInterruptedException )
				{
					break;
				}
				catch (Exception )
				{
					Console.WriteLine("Unable to join multicast group");
				}

				//Wait a few seconds and try again
				Thread.Sleep(5 * 1000);

			} while (true);

			m_RemoteEP= new IPEndPoint(m_GroupAddress, GroupPort);

			return bRetVal;
		}

		public void CleanUp()
		{
			// Nulling the statics lets a later Initialize create a new socket.
			listener = null;
			m_RemoteEP = null;
			m_GroupAddress = null;
		}

		public void Start()
		{
			if (thread != null)
			{
				//a thread is already initialized (and running)
				return;
			}

			thread =new System.Threading.Thread(new System.Threading.ThreadStart(DDSClientUDPListenerWorkerPoint));
			thread.Priority = ThreadPriority.Normal;
			thread.Start();

			//
			//The next two lines are used to make sure that it is safe to continue after the thread has started (above)
			//  If you have multiple threads and then exits main while two other threads are still running (or in the middle of starting)
			//  the application terminates unexpectedly
			//  A thread that has already ended (Join(0)) is not waited for.
			while (!thread.IsAlive && !thread.Join(0));
			{
				//Wait for the thread to start.
				//if your thread never seem to start, you might have the thread with you heavy lifing being called before the thread is actual ready
			}

		}

		public void Stop()
		{
			try
			{
				if (listener != null)
				{
					listener.DropMulticastGroup(m_GroupAddress);
					listener.Close();
				}
			}
			catch
			{
			}

			try
			{
				// This second Close still runs when DropMulticastGroup threw in the block above.
				listener.Close();
			}
			catch
			{
			}


			//Check thread is already initialized
			if (thread != null)
			{
				//Note:  We are actually depending on the UDPLisner being inturrupted to exit.
				//       Therefore it is important that the thread's main loop will check events
				//       usually after a socket operation has waken it up

				//Inturrupt the thread to force it exit the socket op
				thread.Interrupt();
				
				//Optional: wait for the thread to exit
				thread.Join();
				//Clean up resource
				thread = null;
			}

			Trace.WriteLine("DDSClientUDPListener::Stop exiting...");
		}

		public void DDSClientUDPListenerWorkerPoint()
		{
			bool bExitLoop = false;

			try
			{
				if (!Initialize())
				{
					CleanUp();
					return;
				}

				IPEndPoint endpoint=null;
				

				while (!bExitLoop)
				{
					// Blocks until a datagram arrives. Closing the socket in Stop makes this
					// throw, which is the only way the loop ends, since bExitLoop stays false.
					Byte[] bin = listener.Receive( ref endpoint) ;

					string value = Encoding.ASCII.GetString(bin, 0, bin.Length);

					// A malformed announcement is dropped; the listener goes on with the next
					try
					{
						HandleUDPBroadcast( value );
					}
					catch (Exception e)
					{
						Console.WriteLine(e.ToString());
					}
				}

				listener.Close();
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}

			CleanUp();
		}

		void HandleUDPBroadcast(string szData)
		{
			char[] szSeparator = { ':' };
			String[] szArgs;

			// For example, "DDS_SERVER_SHUTDOWN:host1" splits into "DDS_SERVER_SHUTDOWN" and
			// "host1" and calls ProcessDDSServerShutdown("host1"). Text with no colon makes
			// szArgs[1] throw, which the caller logs, and other keywords are ignored.
			szArgs = szData.Split( szSeparator );
			if (szArgs[0] == "DDS_SERVER_ALIVE" )
			{
				ddsAliveServers.ProcessDDSServerAliveIP( szArgs[1], false );
			}
			else if (szArgs[0] == "DDS_SERVER_SHUTDOWN")
			{
				ddsAliveServers.ProcessDDSServerShutdown( szArgs[1] );
			}

		}

		private Thread thread;
		private DDSClientAliveServers ddsAliveServers;
		private int GroupPort = 8080;
		private static UdpClient listener;
		private string m_szMulticastGroupAddress = "224.0.0.1";
		private static IPAddress m_GroupAddress;
		private static IPEndPoint m_RemoteEP;
	}
}
