/*
 * Tracks the storage servers this client can use, keeping one AliveDDSServer per server in
 * aliveDDSServerArray, which the public methods read or change under the array's SyncRoot lock.
 * Servers arrive through ProcessDDSServerAliveIP announcements or the stored server list. A
 * one-minute timer ages servers out when their announcements stop, and a one-second ping timer
 * measures each new server's best round trip. Callers borrow a connected socket through the
 * Get...Socket methods, which raise a per-server reference count, and give it back with
 * ReleaseSocket so the minute pulse can close idle connections. When FindPrimaryServer is set, a
 * primary is chosen by free disk space among fast servers and saved in the registry.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Diagnostics;
using Microsoft.Win32;

namespace DDSClientServices
{
	public class DDSClientAliveServers
	{
		/// <summary>
		/// Per-server state: the dead countdown drops on each minute pulse and is refilled by
		/// announcements, the inactivity count closes an unborrowed socket after two idle pulses,
		/// and the ping fields collect samples until the speed is known.
		/// </summary>
		private class AliveDDSServer
		{
			public string							IP;
			public Socket							m_socket;
			/// <summary>
			/// Set to 2 by the constructor and by ResetDeadCountdown; CountdownPulse reports the
			/// server dead when it reaches 0.
			/// </summary>
			public int								iDeadCountdown = 0;
			/// <summary>
			/// Counts down only while m_iSocketRefCount is 0; reaching 0 closes the socket, and a
			/// successful CheckConnected sets it back to 2.
			/// </summary>
			public int								m_iInactivityCount = 2;
			private bool							m_bForcedServer = false;
			/// <summary>
			/// Raised by RefSocket when a socket is lent out and lowered by DeRefSocket; while it
			/// is above 0 the inactivity count is frozen.
			/// </summary>
			private int								m_iSocketRefCount = 0;
			private bool							m_bPrimaryServer = false;
			private ulong							m_ulCurrentFreeDiskSpace = 0;

			private int								m_iCurrentPingTotalMs = 0;
			/// <summary>
			/// Starts at 21 so that the first PingPulse, whose sample is dropped, is followed by 20
			/// counted samples; 0 means the speed is known.
			/// </summary>
			private int								m_iCurrentPingCountdown = iPingsInTotal + 1;
			/// <summary>
			/// Best round trip seen, in ms; it stays 65535 when no counted ping succeeds, which
			/// makes IsSlowConnection true for any threshold up to 65535.
			/// </summary>
			private int								m_iMinPingMs = 65535;
			private System.Random					randomNumbers = new System.Random(); 
			static private int						iPingsInTotal = 20;

			public AliveDDSServer( string szIP, bool bForcedServer )
			{
				IP = szIP;
				iDeadCountdown = 2;
				m_bForcedServer = bForcedServer;
			}

			public bool PrimaryServer
			{
				get
				{
					return m_bPrimaryServer;
				}
				set
				{
					m_bPrimaryServer = value;
				}
			}

			public ulong CurrentFreeDiskSpace
			{
				get
				{
					return m_ulCurrentFreeDiskSpace;
				}
				set
				{
					m_ulCurrentFreeDiskSpace = value;
				}
			}

			public bool SpeedCalculated
			{
				get
				{
					return m_iCurrentPingCountdown == 0;
				}
			}

			public int PingRate
			{
				get
				{
					return m_iMinPingMs;
				}
			}

			/// <summary>
			/// Judges by the best ping, not an average: with a threshold of 70, a best of 70 ms is
			/// slow and 69 ms is not.
			/// </summary>
			public bool IsSlowConnection(int iMinPingThresholdMs)
			{
				return m_iMinPingMs >= iMinPingThresholdMs;
			}

			/// <summary>
			/// Called once a minute by HandlePulse; true means the server should be removed. Forced
			/// servers never count down, so they stay until ProcessDDSServerShutdown or Stop.
			/// </summary>
			public bool CountdownPulse()
			{
				if ( m_bForcedServer )
					return false;

				// Example: after construction the countdown is 2; one pulse with no announcement
				// leaves 1, a second leaves 0 and the server is dropped, so it must be announced
				// at least once every two pulses.
				bool bDead = (iDeadCountdown = iDeadCountdown - 1) == 0;
				
				// A server found dead is not aged here because HandlePulse closes its socket
				// anyway.
				if ( !bDead && (m_iSocketRefCount == 0) && (m_iInactivityCount > 0) )
				{
					m_iInactivityCount--;
					if ( m_iInactivityCount == 0 )
					{
						CloseSocket();
					}
				}
				return bDead;
			}

			/// <summary>
			/// Called every second by HandlePingPulse; takes one sample per call and returns false
			/// once all samples are taken, which is what lets HandlePingPulse stop the timer.
			/// </summary>
			public bool PingPulse()
			{
				if ( m_iCurrentPingCountdown == 0 )
				{
					System.Console.WriteLine("Speed set for " + IP + " at " + m_iMinPingMs);
					return false;
				}

			// A PingHost failure, whether -1 or an exception, leaves difference at -1 and the
			// sample is skipped, but the countdown still moves on.
			int difference = -1;
				try
				{
					difference = Pinger.PingHost(IP);
				}
				catch
				{
				}
				
				if(difference != -1)
				{
					// The test is on the countdown, not on earlier successes: only the first
					// call's sample is ignored, whatever its outcome.
					if ( m_iCurrentPingCountdown != iPingsInTotal+1 )
					{
						// Only calculate the ping if we've had a good count (i.e. one we could ping at least once).
						if ( difference < m_iMinPingMs )
							m_iMinPingMs = difference;

						m_iCurrentPingTotalMs += difference;
					}
				}

				m_iCurrentPingCountdown--;

				return true;
			}
			public void ResetInactivityCount()
			{
				m_iInactivityCount = 2;
			}

			public void ResetDeadCountdown()
			{
				iDeadCountdown = 2;
			}

			/// <summary>
			/// Returns the cached socket when it is still connected. Otherwise it discards it and
			/// opens a new TCP connection to the ClientPort registry value, or 11000 by default. It
			/// returns false if the name does not resolve or the connect fails; after a failed
			/// connect m_socket is left non-null but unconnected.
			/// </summary>
			public bool CheckConnected()
			{
				bool bRet = false;
				
				try
				{
					if ( m_socket != null )
					{
						if ( m_socket.Connected )
						{
							ResetInactivityCount();
							return true;
						}
					
						// A socket that is no longer connected is shut down and dropped so a fresh
						// one is built below.
						m_socket.Shutdown(SocketShutdown.Both);
						m_socket.Close();
						m_socket = null;
					}
				}
				catch ( Exception e )
				{
					// If Shutdown throws, the socket is still closed and cleared before
					// reconnecting.
					Trace.WriteLine("Execption shutting down non-connected socket: " + e.ToString());
					m_socket.Close();
					m_socket = null;
				}
				
				// The port is read from the registry on every reconnect, so a change there takes
				// effect at the next new connection.
				int								iClientPort = 11000;

				string szSubKey = "Software\\TelroLin Software\\LANBak\\LANBak Client\\";
				RegistryKey key = Registry.LocalMachine.OpenSubKey(szSubKey,false);
				object oPortValue = key.GetValue("ClientPort");
				if ( oPortValue != null )
				{
					iClientPort = Convert.ToInt32(oPortValue);
				}				
				key.Close();
				
				
				IPHostEntry ipToWorkWith;
				try
				{
					ipToWorkWith = Dns.Resolve(IP);
				}
				catch (SocketException se)
				{
					// A name that does not resolve is a server that cannot be reached
					Console.WriteLine("SocketException : {0}",se.ToString());
					return false;
				}
				// Only the first resolved address is tried.
				IPAddress ipa = ipToWorkWith.AddressList[0];
				IPEndPoint ipe = new IPEndPoint(ipa, iClientPort);

				m_socket = new Socket (AddressFamily.InterNetwork, 
										SocketType.Stream, 
										ProtocolType.Tcp);
				// NoDelay turns off Nagle buffering so small requests go out at once.
				m_socket.SetSocketOption(SocketOptionLevel.Tcp,SocketOptionName.NoDelay,1);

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

				// A new connection gets a full inactivity count of two idle pulses before it can
				// be closed.
				if ( bRet )
				{
					ResetInactivityCount();
				}

				return bRet;
			}

			/// <summary>
			/// Shutdown is only tried on a connected socket; errors are logged rather than thrown,
			/// so pulse and shutdown paths carry on.
			/// </summary>
			public void CloseSocket()
			{
				try
				{
					if ( m_socket != null )
					{
						if ( m_socket.Connected )
						{
							m_socket.Shutdown(SocketShutdown.Both);
						}
						m_socket.Close();
						m_socket = null;
					}
				}
				catch ( Exception e )
				{
					Trace.WriteLine("Execption shutting down non-connected socket: " + e.ToString());
				}
			}

			public void RefSocket()
			{
				m_iSocketRefCount++;
			}

			public void DeRefSocket()
			{
				m_iSocketRefCount--;
			}
		}

		/// <summary>
		/// timer drives TimerEventProcessor every minute (ageing and primary choice); timer_ping
		/// drives the one-second ping pulses and is kept disabled while no server needs pinging.
		/// </summary>
		private Timer timer;
		private Timer timer_ping;
		/// <summary>
		/// Holds the AliveDDSServer entries; its SyncRoot also guards reads of m_szPrimaryServer
		/// through the PrimaryServer property.
		/// </summary>
		private ArrayList aliveDDSServerArray = new ArrayList();
		/// <summary>
		/// Uppercased server names from the configuration; while it is empty, every announced
		/// server is accepted.
		/// </summary>
		private ArrayList m_ServerFilters = new ArrayList();
		private Random randomNumbers = new System.Random(); 
		/// <summary>
		/// The static callbacks receive this instance as the state object passed when the timers
		/// are built.
		/// </summary>
		TimerCallback timerDelegate	= new System.Threading.TimerCallback(TimerEventProcessor);
		TimerCallback timerDelegate_ping = new System.Threading.TimerCallback(TimerEventProcessor_Ping);
		private bool m_bFindPrimaryServer = false;
		private string m_szPrimaryServer = "";
		/// <summary>
		/// Millisecond threshold compared with a server's best ping; Start replaces it with the
		/// registry value SLT when present.
		/// </summary>
		private int m_iSlowConnectionThresholdMs = 70;

		public DDSClientAliveServers()
		{
		}

		public DDSClientAliveServers(bool bFindPrimaryServer)
		{
			m_bFindPrimaryServer = bFindPrimaryServer;
		}

		public bool FindPrimaryServer
		{
			set
			{
				m_bFindPrimaryServer = value;
			}
			get
			{
				return m_bFindPrimaryServer;
			}
		}

		public string PrimaryServer
		{
			get
			{
				string szRet = "";
				lock ( aliveDDSServerArray.SyncRoot )
				{
					szRet = m_szPrimaryServer;
				}
				return szRet;
			}
		}

		/// <summary>
		/// Order matters: configuration is loaded and its forced servers are passed to
		/// ProcessDDSServerAliveIP before the timers exist, which is why that method can create the
		/// ping timer itself.
		/// </summary>
		public void Start()
		{
			DDSClientConfig ddsClientConfig = new DDSClientConfig();
			ddsClientConfig.LoadConfig();
			for ( int i = 0; i != ddsClientConfig.m_aForcedServers.Count; i++ )
			{
				ProcessDDSServerAliveIP(ddsClientConfig.m_aForcedServers[i].ToString(),true );
			}

			m_ServerFilters.Clear();
			for ( int i = 0; i != ddsClientConfig.m_ServerFilters.Count; i++ )
			{
				m_ServerFilters.Add( ddsClientConfig.m_ServerFilters[i].ToString() );
			}

			string szSubKey = "Software\\TelroLin Software\\LANBak\\LANBak Client\\";
			bool bUpdatePrimary = FindPrimaryServer;
			// The key is opened writable only when this instance chooses primaries, since only
			// then is PrimaryServer written.
			RegistryKey key = Registry.LocalMachine.OpenSubKey(szSubKey, bUpdatePrimary);

			string szNewPrimary = ddsClientConfig.m_szPrimaryServer;
			object val = null;
			// A primary named in the configuration wins over the registry and is stored there;
			// otherwise the previously saved primary is loaded.
			if ( FindPrimaryServer && ( szNewPrimary != "" ) )
			{
				key.SetValue("PrimaryServer", szNewPrimary );
				m_szPrimaryServer = szNewPrimary;
			}
			else
			{
				val = key.GetValue("PrimaryServer");
				if ( val != null )
				{
					m_szPrimaryServer = val.ToString();
				}
			}

			val = key.GetValue("SLT");
			if ( val != null )
			{
				m_iSlowConnectionThresholdMs = Convert.ToInt32(val);
			}

			key.Close();

			if ( timer == null)
			{
				// First ageing pulse after one minute, then every minute.
				timer = new Timer(timerDelegate, this, 60000, 60000);
			}

			if ( timer_ping == null)
			{
				// A due time of -1 creates the ping timer disabled; ProcessDDSServerAliveIP arms
				// it when a server is added.
				timer_ping = new Timer(timerDelegate_ping, this, -1, 1000);
			}
		}

		/// <summary>
		/// Timers are disposed first so no new pulses start, then every socket is closed and the
		/// list, filters and primary name are emptied; a later Start builds new timers because both
		/// are null again.
		/// </summary>
		public void Stop()
		{
			if ( timer_ping != null )
			{
				timer_ping.Dispose();
				timer_ping = null;
			}

			if ( timer != null )
			{
				timer.Dispose();
				timer = null;
			}

			lock ( aliveDDSServerArray.SyncRoot )
			{
				foreach ( AliveDDSServer ddsServer in aliveDDSServerArray )
				{
					ddsServer.CloseSocket();
				}
				aliveDDSServerArray.Clear();
			}

			{
				lock ( m_ServerFilters )
				{
					m_ServerFilters.Clear();
				}

				m_szPrimaryServer = "";
			}
		}

		/// <summary>
		/// Replaces the list with the entries of the stored server list, each made forced so minute
		/// pulses never remove it, and flags the one matching the registry primary, ignoring case.
		/// Returns ReadServerList's result; on false the list is left empty.
		/// </summary>
		public bool LoadServersFromDDSServerListINI()
		{
			string szSubKey = "Software\\TelroLin Software\\LANBak\\LANBak Client\\";
			bool bUpdatePrimary = false;
			RegistryKey key = Registry.LocalMachine.OpenSubKey(szSubKey, bUpdatePrimary);

			object val = key.GetValue("PrimaryServer");
			if ( val != null )
			{
				m_szPrimaryServer = val.ToString().ToUpper();
			}
			
			key.Close();

			aliveDDSServerArray.Clear();

			DDSServerList serverList = new DDSServerList();
			ArrayList arr = new ArrayList();
			
			bool bRetVal = serverList.ReadServerList( ref arr );
			
			if ( bRetVal )
			{
				for ( int i = 0; i != arr.Count; i++ )
				{
					string ip = arr[i].ToString();
					
					AliveDDSServer aliveDDSServer = new AliveDDSServer(ip, true);
					aliveDDSServer.PrimaryServer = ( string.Compare(ip, m_szPrimaryServer, true) == 0 );

					aliveDDSServerArray.Add( aliveDDSServer );
				}
			}

			return bRetVal;
		}
		/// <summary>
		/// Runs every minute on a thread-pool thread; when this instance chooses primaries and none
		/// is set yet, it tries ChoosePrimaryServer before ageing the servers, so a primary is only
		/// picked once every server's ping sampling has finished.
		/// </summary>
		private static void 
			TimerEventProcessor(Object thisObject)
		{
			DDSClientAliveServers aliveServers = (DDSClientAliveServers)thisObject;

			if ( aliveServers.FindPrimaryServer )
			{
				if ( aliveServers.m_szPrimaryServer.Length == 0 )
				{
					aliveServers.ChoosePrimaryServer();
				}
			}
			
			aliveServers.HandlePulse();
		}

		private static void 
		TimerEventProcessor_Ping(Object thisObject)
		{
			DDSClientAliveServers aliveServers = (DDSClientAliveServers)thisObject;

			aliveServers.HandlePingPulse();
		}

		public int ServerCount()
		{
			int iCount = 0;
			lock ( aliveDDSServerArray.SyncRoot )
			{
				iCount = aliveDDSServerArray.Count;
			}
			return iCount;
		}

		/// <summary>
		/// The 50 ms sleep per server is taken while holding the lock, so with 10 servers other
		/// callers wait at least half a second. The list file is rewritten only if a server was
		/// removed and a primary is being managed.
		/// </summary>
		public void HandlePulse()
		{
			bool bTrackChange = false;

			int i;
			lock ( aliveDDSServerArray.SyncRoot )
			{
				for ( i = 0; i != aliveDDSServerArray.Count; i++ )
				{
					if ( ((AliveDDSServer)aliveDDSServerArray[i]).CountdownPulse() )
					{
						((AliveDDSServer)aliveDDSServerArray[i]).CloseSocket();
						System.Diagnostics.Trace.WriteLine("Removing DDSServer: " + ((AliveDDSServer)aliveDDSServerArray[i]).IP );

						aliveDDSServerArray.RemoveAt(i);
						// Removal shifts the later entries down, so the loop's i++ must land on
						// the same index again: each server is pulsed once a minute.
						i--;
						bTrackChange = true;
					}
					
					System.Threading.Thread.Sleep(50);
				}
			}

			if ( bTrackChange && (m_szPrimaryServer.Length != 0) && FindPrimaryServer )
			{
				TempWriteServerList();
			}
		}

		/// <summary>
		/// Pulses every server once a second; when none still needs samples, the timer is disabled
		/// and the list is rewritten with the final ping rates. Example: a server added alone takes
		/// samples on 21 ticks, and the 22nd tick finds nothing to do and stops.
		/// </summary>
		public void HandlePingPulse()
		{
			bool bDoneSomething = false;

			int i;
			lock ( aliveDDSServerArray.SyncRoot )
			{
				for ( i = 0; i != aliveDDSServerArray.Count; i++ )
				{
					if ( ((AliveDDSServer)aliveDDSServerArray[i]).PingPulse() )
					{
						bDoneSomething = true;
					}
				}
				
				if ( !bDoneSomething )
				{
					timer_ping.Change(-1, 1000);
					TempWriteServerList();
				}

			}
		}
		
		/// <summary>
		/// Expects "name\nhigh\nlow", where the two numbers are the high and low 32-bit halves of
		/// the free disk space; any other count of parts is ignored. A known server gets its dead
		/// countdown refilled and its space updated; an unknown one is added only if it passes the
		/// filter list, and then pinging is scheduled. Non-numeric parts make Convert throw out of
		/// this method.
		/// </summary>
		public void ProcessDDSServerAliveIP( string szData, bool bForced )
		{
			char[] delimiterChars = { '\n' };
			string[] strs = szData.Split(delimiterChars);

			if ( strs.Length != 3 )
				return;

			string szServer = strs[0].ToUpper();
			bool bFound = false;
			ulong ulCurrentFreeDiskSpaceHigh;
			ulong ulCurrentFreeDiskSpaceLow;
			ulong ulCurrentFreeDiskSpace;
			
			lock ( aliveDDSServerArray.SyncRoot )
			{
				ulCurrentFreeDiskSpaceHigh = Convert.ToUInt64(strs[1]);
				ulCurrentFreeDiskSpaceLow = Convert.ToUInt64(strs[2]);
				// Example: "SRV1\n2\n10" gives (2 << 32) + 10 = 8589934602 bytes.
				ulCurrentFreeDiskSpace = (ulCurrentFreeDiskSpaceHigh << 32) + ulCurrentFreeDiskSpaceLow;
			
				// See if client is in list.
				for ( int i = 0; i != aliveDDSServerArray.Count; i++ )
				{
					AliveDDSServer ddsServer = (AliveDDSServer)aliveDDSServerArray[i];
					// The name was uppercased above and is compared exactly, so a stored entry in
					// another case is not matched and the server is treated as new.
					if ( ddsServer.IP == szServer )
					{
						ddsServer.ResetDeadCountdown();
						ddsServer.CurrentFreeDiskSpace = ulCurrentFreeDiskSpace;
						bFound = true;
						break;
					}
				}

				if ( bFound == false )
				{
					// Check that the server is on the filter list (if one exists).

					if ( m_ServerFilters.Count == 0 )
					{
						bFound = true;
					}
					else
					{
						bFound = false;
					
						for ( int i = 0; i != m_ServerFilters.Count; i++ )
						{
							// Filter entries match ignoring case.
							if ( string.Compare(m_ServerFilters[i].ToString(),szServer,true) == 0 )
							{
								bFound = true;
								break;
							}
						}
					}
				
					if ( bFound == true )
					{
						AliveDDSServer ddsServer = new AliveDDSServer(szServer,bForced);
						ddsServer.PrimaryServer = ( string.Compare(szServer, m_szPrimaryServer, true) == 0 );
						ddsServer.CurrentFreeDiskSpace = ulCurrentFreeDiskSpace;
						aliveDDSServerArray.Add(ddsServer);
				
						Trace.WriteLine("Added DDSServer: " + szServer + " - Primary=" + ddsServer.PrimaryServer.ToString() );

						TempWriteServerList();
						
						// Start a pinger task, we need to communicate with the same server over 
						// and over again, but don't let it be at the same time!
						int iWaitMs = 5000;
						int iRand;
						do
						{
							// Next(30000) yields 0 to 29999 and values under 5000 are redrawn, so
							// the delay falls between 5 and just under 30 seconds. Moving the
							// shared timer also delays pulses for servers still mid-sampling.
							iRand = randomNumbers.Next( 30*1000);
							iWaitMs = iRand;
						} while ( iRand < 5000 );

						// A server may come before Start has made the ping timer (its forced
						// servers, or the UDP listener, which the service starts first)
						if ( timer_ping == null )
							timer_ping = new Timer(timerDelegate_ping, this, iWaitMs, 1000);
						else
							timer_ping.Change(iWaitMs, 1000);
					}
				}
			}
		}

		/// <summary>
		/// Removes the first entry whose name matches exactly, with case, closes its socket and
		/// rewrites the list file; an unknown name changes nothing.
		/// </summary>
		public void ProcessDDSServerShutdown( string szServer )
		{

			lock ( aliveDDSServerArray.SyncRoot )
			{
				for ( int i = 0; i != aliveDDSServerArray.Count; i++ )
				{
					if ( ((AliveDDSServer)aliveDDSServerArray[i]).IP == szServer )
					{
						AliveDDSServer ddsServer = (AliveDDSServer)aliveDDSServerArray[i];
						ddsServer.CloseSocket();
						aliveDDSServerArray.RemoveAt(i);
						
						Trace.WriteLine("Removed DDSServer (shutdown): " + szServer );
						TempWriteServerList();
						break;
					}
				}
			}
		}

		/// <summary>
		/// Builds "name (Ping=n)" lines under the lock and writes them after releasing it; callers
		/// that already hold the lock re-enter it, which Monitor permits on the same thread. n
		/// reads 65535 while no counted ping has succeeded.
		/// </summary>
		public void TempWriteServerList()
		{
			DDSServerList serverList = new DDSServerList();
			ArrayList arr = new ArrayList();

			string szTemp;
			lock ( aliveDDSServerArray.SyncRoot )
			{
				for ( int i = 0; i != aliveDDSServerArray.Count; i++ )
				{
					szTemp = ((AliveDDSServer)aliveDDSServerArray[i]).IP + " (Ping=" + ((AliveDDSServer)aliveDDSServerArray[i]).PingRate + ")";
					arr.Add( szTemp );
				}
			}

			serverList.WriteServerList( arr );
		}

		/// <summary>
		/// Hands out a server name without connecting and adds it to excludedIPs so repeated calls
		/// move on to other servers. Each of the Count tries draws a fresh random index and draws
		/// can repeat, so false can come back while unexcluded servers remain; an empty list
		/// returns false at once.
		/// </summary>
		public bool GetDDSServerIP (ref ArrayList excludedIPs, ref string szIP )
		{
			bool bRetVal = false;

			lock ( aliveDDSServerArray.SyncRoot )
			{
				int iRandIndex = 0;

				// Now try and find a server that is not in the exclude list.
				for ( int i = 0; i != aliveDDSServerArray.Count; i++ )
				{
					iRandIndex = randomNumbers.Next((aliveDDSServerArray.Count));

					bool bExcluded = false;
					string szServerIP = ((AliveDDSServer)aliveDDSServerArray[iRandIndex]).IP;
					for ( int j = 0; j != excludedIPs.Count; j++ )
					{
						if ( (string)excludedIPs[j] == szServerIP )
						{
							bExcluded = true;
							break;
						}
					}

					if ( bExcluded == false )
					{
						szIP = szServerIP;
						excludedIPs.Add( szServerIP );
						bRetVal = true;
						break;
					}
				}
			}
			return bRetVal;
		}

		/// <summary>
		/// Starts at a random entry and tries each server once until one not in excludedIPs
		/// connects; it requires a live connection and borrows the socket, which must be released
		/// with ReleaseSocket. Unreachable servers are not added to excludedIPs.
		/// </summary>
		public bool GetDDSServerSocket (ref ArrayList excludedIPs, ref string szIP, ref Socket sock )
		{
			bool bRetVal = false;

			lock ( aliveDDSServerArray.SyncRoot )
			{
				int iRandIndex = 0;
				// Example: with 4 servers and a start of 2, indices 2, 3, 0, 1 are tried. With no
				// servers Next(0) returns 0 and the loop does not run.
				int iRandStart = randomNumbers.Next((aliveDDSServerArray.Count));

				// Now try and find a server that is not in the exclude list.
				for ( int i = 0; i != aliveDDSServerArray.Count; i++ )
				{
					iRandIndex = (iRandStart + i) % aliveDDSServerArray.Count;

					bool bExcluded = false;
					string szServerIP = ((AliveDDSServer)aliveDDSServerArray[iRandIndex]).IP;
					for ( int j = 0; j != excludedIPs.Count; j++ )
					{
						if ( (string)excludedIPs[j] == szServerIP )
						{
							bExcluded = true;
							break;
						}
					}

					if ( bExcluded == false )
					{
						AliveDDSServer ddsServer = ((AliveDDSServer)aliveDDSServerArray[iRandIndex]);

						if ( ddsServer.CheckConnected() )
						{
							szIP = szServerIP;
							sock = ddsServer.m_socket;
							ddsServer.RefSocket();
							excludedIPs.Add( szServerIP );
							bRetVal = true;
							break;
						}
					}
				}
			}
			return bRetVal;
		}

		public bool GetDDSServerSocket (string szIP, ref Socket sock )
		{
			bool bRetVal = false;

			lock ( aliveDDSServerArray.SyncRoot )
			{
				for ( int i = 0; i != aliveDDSServerArray.Count; i++ )
				{
					AliveDDSServer ddsServer = (AliveDDSServer)aliveDDSServerArray[i];
					// Names match ignoring case; only the first match is tried, and a failed
					// connect ends the search.
					if ( String.Compare(ddsServer.IP,szIP,true) == 0 )
					{
						if ( !ddsServer.CheckConnected() )
							break;

						sock = ddsServer.m_socket;
						ddsServer.RefSocket();
						bRetVal = true;
						break;
					}
				}
			}
			return bRetVal;
		}

		/// <summary>
		/// Only the first entry flagged primary is considered. It is refused while its ping
		/// sampling is unfinished, when its best ping is at or over the threshold, or when it
		/// cannot connect, and the caller gets false.
		/// </summary>
		public bool GetPrimaryDDSServerSocketNoSlowLink(ref string szIP, ref Socket sock )
		{
			bool bRetVal = false;

			lock ( aliveDDSServerArray.SyncRoot )
			{
				for ( int i = 0; i != aliveDDSServerArray.Count; i++ )
				{
					AliveDDSServer ddsServer = (AliveDDSServer)aliveDDSServerArray[i];
					if ( ddsServer.PrimaryServer )
					{
						if ( !ddsServer.SpeedCalculated || ddsServer.IsSlowConnection(m_iSlowConnectionThresholdMs ) || !ddsServer.CheckConnected() )
							break;
						
						szIP = ddsServer.IP;
						sock = ddsServer.m_socket;
						ddsServer.RefSocket();
						bRetVal = true;
						break;
					}
				}
			}
			return bRetVal;
		}

		/// <summary>
		/// Like the method above but without the speed checks: the first flagged primary is
		/// returned whenever it connects.
		/// </summary>
		public bool GetPrimaryDDSServerSocket (ref string szIP, ref Socket sock )
		{
			bool bRetVal = false;

			lock ( aliveDDSServerArray.SyncRoot )
			{
				for ( int i = 0; i != aliveDDSServerArray.Count; i++ )
				{
					AliveDDSServer ddsServer = (AliveDDSServer)aliveDDSServerArray[i];
					if ( ddsServer.PrimaryServer )
					{
						if ( !ddsServer.CheckConnected() )
							break;
						
						szIP = ddsServer.IP;
						sock = ddsServer.m_socket;
						ddsServer.RefSocket();
						bRetVal = true;
						break;
					}
				}
			}
			return bRetVal;
		}


		public bool GetNamedDDSServerSocket (string szServer, ref string szIP, ref Socket sock )
		{
			// Stored names from announcements are uppercase, and the match below is exact.
			szServer = szServer.ToUpper();

			bool bRetVal = false;

			lock ( aliveDDSServerArray.SyncRoot )
			{
				for ( int i = 0; i != aliveDDSServerArray.Count; i++ )
				{
					AliveDDSServer ddsServer = (AliveDDSServer)aliveDDSServerArray[i];
					if ( ddsServer.IP == szServer )
					{
						if ( !ddsServer.CheckConnected() )
							break;

						szIP = ddsServer.IP;
						sock = ddsServer.m_socket;
						ddsServer.RefSocket();
						bRetVal = true;
						break;
					}
				}
			}
			return bRetVal;
		}

		public bool GetDDSServers (ref string[] szServers )
		{
			bool bRetVal = false;

			lock ( aliveDDSServerArray.SyncRoot )
			{
				if ( aliveDDSServerArray.Count > 0 )
				{
					szServers = new string[aliveDDSServerArray.Count];

					for ( int i = 0; i != aliveDDSServerArray.Count; i++ )
					{
						string szServer = ((AliveDDSServer)aliveDDSServerArray[i]).IP;
						// Each entry comes out as "name:name", for example "SRV1:SRV1". On an
						// empty list szServers is left unchanged and false is returned.
						szServers[i] = szServer + ":" + szServer;
					}
					bRetVal = true;
				}
			}
			return bRetVal;
		}

		/// <summary>
		/// Cursor walk that starts with iIndex at 0; it returns names without connecting but still
		/// raises the reference count, which keeps the inactivity count from closing that server's
		/// socket.
		/// </summary>
		public bool GetNextServerIP ( ref int iIndex, ref string szIP )
		{
			bool bRetVal = false;
			lock ( aliveDDSServerArray.SyncRoot )
			{
				if ( aliveDDSServerArray.Count > iIndex )
				{
					szIP = ((AliveDDSServer)aliveDDSServerArray[iIndex]).IP;
					((AliveDDSServer)aliveDDSServerArray[iIndex]).RefSocket();
					iIndex++;
					bRetVal = true;
				}
			}
			return bRetVal;
		}

		/// <summary>
		/// An unreachable server is passed over, so a caller looping on true gets every server
		/// that can be reached.
		/// </summary>
		public bool GetNextServerSocket ( ref int iIndex, ref string szIP, ref Socket socket)
		{
			bool bRetVal = false;
			lock ( aliveDDSServerArray.SyncRoot )
			{
				while ( !bRetVal && aliveDDSServerArray.Count > iIndex )
				{
					AliveDDSServer ddsServer = ((AliveDDSServer)aliveDDSServerArray[iIndex]);
					if ( ddsServer.CheckConnected() )
					{
						szIP = ddsServer.IP;
						socket = ddsServer.m_socket;
						ddsServer.RefSocket();
						bRetVal = true;
					}
					iIndex++;
				}
			}
			return bRetVal;
		}

		/// <summary>
		/// Finds the owning entry by socket reference and lowers its count; a socket whose server
		/// has been removed matches nothing. Once the count is back to 0, later minute pulses may
		/// close the socket.
		/// </summary>
		public bool ReleaseSocket ( Socket socket )
		{
			bool bRetVal = false;
			lock ( aliveDDSServerArray.SyncRoot )
			{
				for ( int i = 0; i != aliveDDSServerArray.Count; i++ )
				{
					AliveDDSServer ddsServer = (AliveDDSServer)aliveDDSServerArray[i];
					if ( ddsServer.m_socket == socket )
					{
						ddsServer.DeRefSocket();
						break;
					}
				}
			}
			return bRetVal;
		}

		/// <summary>
		/// Waits until every server has finished ping sampling, then picks the most free space
		/// among servers whose best ping is under the threshold; ties keep the earlier entry and a
		/// server reporting 0 bytes is never picked. Example with threshold 70: A at 40 ms with 100
		/// GB and B at 90 ms with 500 GB gives A. The choice is saved in the registry; an empty
		/// list or any exception returns false.
		/// </summary>
		public bool ChoosePrimaryServer()
		{
			bool bRetVal = false;

			lock ( aliveDDSServerArray.SyncRoot )
			{
				try
				{
					AliveDDSServer chosenServer = null;
					ulong ulBiggestServerRemainingSpace = 0;

					for ( int i = 0; i != aliveDDSServerArray.Count; i++ )
					{
						AliveDDSServer ddsServer = (AliveDDSServer)aliveDDSServerArray[i];

						if ( !ddsServer.SpeedCalculated)
						{
							// Speeds not been done so we need to wait for everyone.
							chosenServer = null;
							break;
						}
					
						if ( (ddsServer.CurrentFreeDiskSpace > ulBiggestServerRemainingSpace) && (!ddsServer.IsSlowConnection(m_iSlowConnectionThresholdMs)) )
						{
							ulBiggestServerRemainingSpace = ddsServer.CurrentFreeDiskSpace;
							chosenServer = ddsServer;
						}
					}

					if ( chosenServer != null )
					{
						System.Console.WriteLine("Chosen primary server: " + chosenServer.IP );

						chosenServer.PrimaryServer = true;
						m_szPrimaryServer = chosenServer.IP;

						string szSubKey = "Software\\TelroLin Software\\LANBak\\LANBak Client\\";
						bool bUpdatePrimary = true;
					
						// Store the Primary Server in the registry:
						RegistryKey key = Registry.LocalMachine.OpenSubKey(szSubKey, bUpdatePrimary);
						key.SetValue("PrimaryServer", chosenServer.IP );
						key.Close();

						TempWriteServerList();
						
						bRetVal = true;
					}
				}
				catch
				{
				}

			}
			return bRetVal;
		}
	}
}
