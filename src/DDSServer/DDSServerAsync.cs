namespace DDSServer
{
	using System;
	using System.Threading;
	using System.Net;
	using System.Net.Sockets;
	using System.IO;
	using System.Diagnostics;
	using System.Windows.Forms;
	using Microsoft.Win32;

	/// <summary>
	/// Owns the listener thread, the maintenance module and the multicast announcer; Start and Stop
	/// bring them up and down together.
	/// </summary>
	public class DDSServerAsync
	{
		/// <summary>
		/// Static, so every instance shares one accept handshake; each accept callback sets it so
		/// the listener loop can post the next BeginAccept.
		/// </summary>
		public static ManualResetEvent allDone = new ManualResetEvent(false);
		
		private Thread			  oThread = null;
		/// <summary>
		/// Static, so all server instances share one maintenance thread and one data store handed
		/// to each receiving engine.
		/// </summary>
		private static DDSServerMaintenanceModule m_ddsServerMaintenanceModule = new DDSServerMaintenanceModule();
		private DDSServerUDPBroadcaster ddsServerUDPBroadcaster = new DDSServerUDPBroadcaster();
		private RemoteEndPointTracker m_RemoteEndPointTracker = new RemoteEndPointTracker ();
		private Socket			  listener = null;

		public DDSServerAsync()
		{
		}
				
		public bool Start ( string computerName, ref string szErrorMsg)
		{
			// A second Start while the listener thread exists is a no-op that reports success.
			if ( oThread != null  )
			{
				return true;
			}

			// Nothing is started if the tracker fails to initialise; szErrorMsg then carries the
			// reason.
			if ( ! m_RemoteEndPointTracker.Init( ref szErrorMsg ) )
			{
				return false;
			}

			m_ddsServerMaintenanceModule.Start();
			ddsServerUDPBroadcaster.Start(computerName); 
			
			oThread = new Thread ( new ThreadStart( DDSServerListener ));
			oThread.Start();

			// give thread time to initialise
			while ( !oThread.IsAlive )
			{
			}

			ServerEMailer emailer = new ServerEMailer();
			emailer.SendServerStartEMail();
			
			return true;
		}

		public void Stop( )
		{
			if ( oThread == null )
				return;

			ddsServerUDPBroadcaster.Stop();

			// Interrupt wakes the listener from Sleep or WaitOne with ThreadInterruptedException,
			// the only exit from its outer loop.
			oThread.Interrupt();

			if ( oThread != null )
			{
				oThread.Join();
				oThread = null;			
			}

			// The maintenance module is stopped only after the listener thread has joined.
			m_ddsServerMaintenanceModule.Stop();

			Trace.WriteLine ("\nDDSServer::Stop exiting...");


			ServerEMailer emailer = new ServerEMailer();
			emailer.SendServerStopEMail();
		}

		public static void WriteLogEntry( string sz ) 
		{
			// Opened in append mode, so every entry is added to the end of the file.
			TextWriter writer = new StreamWriter("c:\\DDSServerLog.obj", true );
			writer.WriteLine( sz );
			writer.Close();
		}


		public void DDSServerListener()
		{
			bool bKeepRunning = true;
			
			while ( bKeepRunning )
			{
				try
				{
					// Port 11000 is used unless the registry supplies ServerPort; a missing key
					// throws and the outer catch retries after five seconds.
					int iPort = 11000;
					string szKey = "Software\\TelroLin Software\\LANBak\\LANBak Server\\";
					bool bReadWrite = false;
					RegistryKey rkLANBak = Registry.LocalMachine.OpenSubKey(szKey, bReadWrite);
					object oValue = rkLANBak.GetValue("ServerPort");
					
					if ( oValue != null )
					{
						iPort = Convert.ToInt32(oValue);
					}
					rkLANBak.Close();

					// Establish the local endpoint for the socket.

					IPAddress ipAddress=null;

					do
					{
						if (!SystemInformation.Network)  //Is computer is connected to a network
						{
							Thread.Sleep(5000);
						}
						System.Diagnostics.Trace.WriteLine("DDSServerListener attempting to listen...");

						IPHostEntry info = Dns.Resolve(Dns.GetHostName());
				 
						// backup servers with 2 or more nics are configured so that the ddsserver listens
						// on the nic assgined to the first entry in the enumerated list - iff the nic is not
						// loopback. Where the host name resolves to loopback for good (a Unix hosts
						// file), that is the address the clients reach it by, so it is used.
						
						ipAddress = info.AddressList[0];      

						string s = ipAddress.ToString();
			
						string localHost=IPAddress.Loopback.ToString();
						
						// Same as 127.0.0.1

						if (s != localHost || Environment.OSVersion.Platform == PlatformID.Unix)
						{
							break;
						}
						else
						{
							Thread.Sleep(5000);
						}

					} while (true);

					IPEndPoint localEndPoint = new IPEndPoint( ipAddress, iPort );

					// Create a TCP/IP socket.
					listener = new Socket(AddressFamily.InterNetwork,
						SocketType.Stream, ProtocolType.Tcp );

					// Bind the socket to the local endpoint and listen for incoming connections.
					listener.Bind(localEndPoint);
					listener.Listen(100);

					while ( true )
					{
						// Set the event to nonsignaled state.
						allDone.Reset();
		  
						// Sleep a while to allow a 'burst' of connection requests 
						// to build
						Thread.Sleep(10);

						// Start an asynchronous socket to listen for connections.
						listener.BeginAccept( new AsyncCallback( AcceptCallback ),listener );
                
						// Wait until a connection is made before continuing.
						allDone.WaitOne();
					}

				}
				catch ( System.Threading.ThreadInterruptedException) 
				{
					// Interruption is the normal shutdown path and leaves the retry loop; any
					// other exception closes the socket and starts over after five seconds, unless
					// the interruption comes during that wait.
					Trace.WriteLine( "DDSServer Listener exiting...");
					bKeepRunning = false;
				}
				catch ( System.Exception e )
				{
					Trace.WriteLine ( e.ToString() );
					Trace.WriteLine ("DDSServer Listener exception.  Backing off..." );
					try
					{
						Thread.Sleep( 5000 );
					}
					catch ( System.Threading.ThreadInterruptedException) 
					{
						Trace.WriteLine( "DDSServer Listener exiting...");
						bKeepRunning = false;
					}
				}
				finally
				{
					if ( listener != null )
					{
						listener.Close();
					}
					listener = null;
				}
			}
		}
                
		public void AcceptCallback(IAsyncResult ar)
		{
			// Signal the main thread to continue.
			allDone.Set();

			// Get the socket that handles the client request.
			Socket listener = (Socket) ar.AsyncState;
				
			try
			{
				Socket clientSocket = listener.EndAccept(ar);
				IPEndPoint clientEndPoint = (IPEndPoint) clientSocket.RemoteEndPoint;
				// A refused endpoint is still handed to the engine, with bAllowed false.
				bool bAllowed = m_RemoteEndPointTracker.AllowConnection ( clientEndPoint );

				// Receiving runs on this pool thread; an exception is only traced and the client
				// socket is not closed here.
				DBackupCommsEngine.DDSServerCommsEngineAsync ddsServerCommsEngine = 
					new DBackupCommsEngine.DDSServerCommsEngineAsync( clientSocket, m_ddsServerMaintenanceModule.GetDDSDataStore(), bAllowed );
				ddsServerCommsEngine.DoRecieveBackupData();
			}
			catch ( System.Exception e )
			{
				Trace.WriteLine( e.ToString() );
			}
		}
	}
}
