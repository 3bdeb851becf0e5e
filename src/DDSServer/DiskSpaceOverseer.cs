namespace DDSServer
{
	using System;
	using System.Runtime.InteropServices;
	using F2FDDSDataStore;
	using System.Globalization;
    using System.Diagnostics;
    using System.Text;
    using System.Threading;
    using System.Net;
    using System.Net.Sockets;
    using System.Web;
    using Microsoft.Win32;
    using System.IO;
    using System.Windows.Forms;

	internal class Win32ErrorCodes
	{
		public const uint ERROR_SUCCESS		= 0;
		public const uint ERROR_DISK_FULL	= 112;
	}
	
	internal class Win32 
	{
		//Constants
		public const uint PAGE_READWRITE = 0x4;
		public const int FILE_MAP_WRITE  = 0x2;
		public const int WAIT_OBJECT_0   = 0x0;
		public const int LMEM_FIXED      = 0x0000;
		public const int LMEM_ZEROINIT   = 0x0040;
		public const int LPTR            = (LMEM_FIXED | LMEM_ZEROINIT);

		[DllImport("Kernel32.dll")]
		public static extern bool CloseHandle(IntPtr hObject);
		[DllImport("Kernel32.dll")]
		public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset,bool bInitialState,String lpName);
		[DllImport("Kernel32.dll")]
		public static extern bool SetEvent(IntPtr hEvent);
		[DllImport("Kernel32.dll")]
		public static extern bool ResetEvent(IntPtr hEvent);
		[DllImport("Kernel32.dll")]
		public static extern uint WaitForSingleObject(IntPtr hHandle,uint dwMilliseconds);
		[DllImport("Kernel32.dll", SetLastError=true)]
		public static extern uint GetLastError();

		public const int SECURITY_DESCRIPTOR_MIN_LENGTH = 10000;
		public const int SECURITY_DESCRIPTOR_REVISION = 1;
	}
    
    /// <summary>
    /// Runs on the maintenance thread: opens the data store, then every five seconds checks free
    /// space, purges and runs scheduled maintenance until interrupted.
    /// </summary>
    public class MaintenanceManager
    {
		private const string m_szDDSIndexName = "ddsindex.fdb";
		private DateTime m_dtNextDeletionPurgeTime;
		private DateTime m_dtNextDDSSizeCheckTime;
		private DateTime m_dtNextDDSMaintenanceTime;
		private DateTime m_dtNextDiskFullNotificationTime;
		public CDDSDataStoreClass m_f2fDDSDataStore = null;
		private double		m_dblHoursBetweenMaintenanceOp = 24.0*7.0;	// Default of 7 days
		private string      m_szDDSPath			= "c:\\LBD";				// Default DDS directory
		private string      m_szDDSDrive			= "c:\\";					// Used for determining diskfreespace for DDSPath partition
		private ulong		m_ulDDSMinFreeDiskSpaceBytes = 500 * 1024 * 1024;	// Default 500MB		
		private ulong		m_ulMinBytesToDiscardPerCycle = 200 * 1024 * 1024;	// Default 200MB		
		private uint		m_dwMaxPreviousVersions = 2;						// Will be overwritten
		private IntPtr		m_hStopEvent = (IntPtr)0;
		/// <summary>
		/// Read and written with Interlocked; 1 asks the directory walk to stop.
		/// </summary>
		private int			m_iQuitFlag = 0;				// Threadsafe.  Set to 1 when we want to KO

		public MaintenanceManager()
		{
		}


		public void InitStop()
		{
			// Raises the quit flag only if it is still clear, then signals the stop event when one
			// exists.
			if ( Equals(m_iQuitFlag,0) )
			{
				Interlocked.Exchange(ref m_iQuitFlag, 1);
			}

			if ( m_hStopEvent != (IntPtr)0 ) 
			{
				Win32.SetEvent( m_hStopEvent );
			}
		}

		private void Init()
		{
			m_dtNextDeletionPurgeTime = DateTime.Now;
			m_dtNextDeletionPurgeTime = m_dtNextDeletionPurgeTime.AddSeconds(60);

			m_dtNextDDSSizeCheckTime = DateTime.Now;
			m_dtNextDDSSizeCheckTime = m_dtNextDDSSizeCheckTime.AddSeconds(20);

			m_dtNextDiskFullNotificationTime = DateTime.Now;

			// Auto-reset event, created unsignalled, closed again in Cleanup.
			m_hStopEvent = Win32.CreateEvent( (IntPtr)0, false, false, "DDSServer_StopMaintenanceEvent" );

			GetDDSPath();

		}

		private void Cleanup()
		{
			if ( m_hStopEvent != (IntPtr)0 )
			{
				Win32.CloseHandle( m_hStopEvent );
				m_hStopEvent = (IntPtr)0;
			}
		}
		
		private void GetDDSPath()
		{
			//Read our config key/value pairs from the registry
			try
			{	
				string szKey = "Software\\TelroLin Software\\LANBak\\LANBak Server\\";
				bool bReadWrite = true;
				string szVarName = "DDSPath";
				object oValue = "";

				RegistryKey rkLANBak = Registry.LocalMachine.OpenSubKey(szKey, bReadWrite);
				oValue = rkLANBak.GetValue( szVarName );
				m_szDDSPath = oValue.ToString();
				// The drive is the path up to and including its first backslash, e.g. "d:\LBD"
				// gives "d:\"; a Unix path ("/srv/LBD") stands for its own volume.
				m_szDDSDrive = m_szDDSPath.StartsWith("/") ? m_szDDSPath : m_szDDSPath.Substring(0, m_szDDSPath.IndexOf("\\")+1);

				oValue = rkLANBak.GetValue("DDSMinFreeSpaceMBytes");
				// A missing DDSMinFreeSpaceMBytes keeps the 500 MB default.
				// Any exception in this method leaves the later values at their defaults.
				if ( oValue != null )
				{
					m_ulDDSMinFreeDiskSpaceBytes = Convert.ToUInt64(oValue);
					// The registry value is in megabytes, e.g. 500 becomes 524,288,000 bytes.
					m_ulDDSMinFreeDiskSpaceBytes *= 1024 * 1024;
				}

				oValue = rkLANBak.GetValue( "HoursBetweenMaintenance" );
				if ( oValue != null )
				{
					m_dblHoursBetweenMaintenanceOp = Convert.ToDouble(oValue);
				}
				else
				{
					m_dblHoursBetweenMaintenanceOp = 24.0*7.0;
				}

				IFormatProvider ifcDateFormat = new System.Globalization.CultureInfo("en-GB", true);

				oValue = rkLANBak.GetValue( "NextMaintenanceTime" );
				// This date is normally used by the DDS Maintenance proc.  However, when the server
				// starts it is used to schedule a run of DDS Maintenance if the server was down when
				// the scheduled time expired.
				if ( oValue != null && oValue.ToString() != "" )
				{
					// Parsed as en-GB day/month/year, the same culture used to write it, so stored
					// dates round-trip.
					m_dtNextDDSMaintenanceTime = DateTime.Parse ( oValue.ToString(), ifcDateFormat);

					// The DDS Maintenance will run in the next few minutes
					if ( m_dtNextDDSMaintenanceTime < DateTime.Now )
					{
						m_dtNextDDSMaintenanceTime = DateTime.Now;
						m_dtNextDDSMaintenanceTime = m_dtNextDDSMaintenanceTime.AddMinutes(2);
					}
				}
				else
				{
					// With no stored time, the first run is one full interval from now, 168 hours
					// by default, and that time is saved.
					m_dtNextDDSMaintenanceTime = DateTime.Now;
					m_dtNextDDSMaintenanceTime = m_dtNextDDSMaintenanceTime.AddHours(m_dblHoursBetweenMaintenanceOp);
					
					rkLANBak.SetValue ( "NextMaintenanceTime", 
						m_dtNextDDSMaintenanceTime.ToString("d", ifcDateFormat) +
						" " +
						m_dtNextDDSMaintenanceTime.ToString("t", ifcDateFormat) );

				}

				oValue = rkLANBak.GetValue("DDSMaxPreviousVersions");
				if ( oValue != null )
				{
					m_dwMaxPreviousVersions = Convert.ToUInt32 ( oValue );
				}
				// Capped at 10 previous versions whatever the registry holds.
				if ( m_dwMaxPreviousVersions > 10 ) 
				{
					m_dwMaxPreviousVersions = 10;
				}

				oValue = rkLANBak.GetValue("DDSMinMBytesToDiscardPerCycle");
				if ( oValue != null )
				{
					m_ulMinBytesToDiscardPerCycle = Convert.ToUInt64(oValue);
					m_ulMinBytesToDiscardPerCycle *= 1024 * 1024;
				}

				rkLANBak.Close();
			}
			catch ( System.Exception ) 
			{
			}
		}


		public void DoMaintenance ()
		{
			try
			{
				// Cleared here so a module restarted after InitStop starts with a clear quit flag.
				Interlocked.Exchange(ref m_iQuitFlag, 0);
				Init();             

					m_f2fDDSDataStore = new CDDSDataStoreClass();
					// The index lives in the DDS directory, e.g. "c:\LBD\ddsindex.fdb", and the
					// version limit is passed as an option string.
					m_f2fDDSDataStore.OpenDatabase ( m_szDDSPath+"\\"+m_szDDSIndexName, "MaxPreviousVersions="+m_dwMaxPreviousVersions );

				while ( true )
				{
					Thread.Sleep ( 5000 );
					
					bool bOK = DoDDSSizeCheck();
					// The hourly purge runs only when the size check reported failure.
					if ( !bOK )
					{
						// There are conditions under which F2FDDSDataStore can't discard data - primarily
						// because a LANBak client HAS to back up e.g. if it has backups pending.
						// when this condition exists we'll purge anything we can every hour - this way
						// the disk won't fill up unnecessarily
						bOK = DoDeletionPurge();
					}

					DoDDSMaintenance();
				}
			}
			catch ( System.Exception e )
			{
				Trace.WriteLine ( e.ToString() );
			}

			// Reached through the catch, which also takes the interrupt from Stop; the database is
			// closed and the event released here.
			if ( m_f2fDDSDataStore != null )
			{
				m_f2fDDSDataStore.CloseDatabase("");
			}
			
			Cleanup();
		}

		// Purge performed once per hour.
		private bool DoDeletionPurge()
		{
			bool bOK = true;

			if ( DateTime.Now > m_dtNextDeletionPurgeTime )
			{
				bool bForceCommit = false;
				uint uiRetCode = m_f2fDDSDataStore.DoMaintenance ( "DataDiscard", "DiscardAmountRequired=0", ref bForceCommit );

				// Errors CAN be returned here when discarding isn't possible because of a backup in progress, for example.  
				// We won't signal out this error condition since we hope to be able to discard data next time (i.e. when the
				// backup completes).

				bOK = ( uiRetCode == Win32ErrorCodes.ERROR_SUCCESS );

				// Advances from the previous slot, not from now, so after a long gap several
				// purges can fall due on successive passes.
				m_dtNextDeletionPurgeTime = m_dtNextDeletionPurgeTime.AddHours(1) ;
			}
			return bOK;
		}

		private bool DoDDSMaintenance()
		{
			bool bOK = true;

			if ( DateTime.Now > m_dtNextDDSMaintenanceTime )
			{
				bool bForceCommit = false;
				uint uiRetCode = m_f2fDDSDataStore.DoMaintenance ( "DDSMaintenance", "DiscardAmountRequired=0", ref bForceCommit );

				// Errors CAN be returned here when discarding isn't possible because of a backup in progress, for example.  
				// We won't signal out this error condition since we hope to be able to discard data next time (i.e. when the
				// backup completes).

				bOK = ( uiRetCode == Win32ErrorCodes.ERROR_SUCCESS );

				// Rescheduled whether maintenance succeeded or failed, so a failed run waits a
				// full interval.
				SetNextMaintenanceTime();
			}
			return bOK;
		}

		private void SetNextMaintenanceTime()
		{
			m_dtNextDDSMaintenanceTime = DateTime.Now;
			m_dtNextDDSMaintenanceTime = m_dtNextDDSMaintenanceTime.AddHours(m_dblHoursBetweenMaintenanceOp);
						
			IFormatProvider ifcDateFormat = new System.Globalization.CultureInfo("en-GB", true);

			string szKey = "Software\\TelroLin Software\\LANBak\\LANBak Server\\";
			bool bReadWrite = true;
			RegistryKey rkLANBak = Registry.LocalMachine.OpenSubKey(szKey, bReadWrite);

			// Stored as an en-GB date plus an en-GB short time, the culture used to parse it.
			rkLANBak.SetValue ( "NextMaintenanceTime", 
				m_dtNextDDSMaintenanceTime.ToString("d", ifcDateFormat) +
				" " +
				m_dtNextDDSMaintenanceTime.ToString("t", ifcDateFormat) );

			rkLANBak.Close();
		}

		// Trigger a purge of the data if there is insufficient disk space.  Checks only done 
		// on a time cycle as enumerating the directory structure every cycle is processor intensive
		private bool DoDDSSizeCheck() 
		{
			bool bResult = false;

			if ( DateTime.Now > m_dtNextDDSSizeCheckTime )
			{
				ulong ulBytesToDiscard = GetDiscardBytesRequired();
				if ( ulBytesToDiscard > 0 )
				{
					bool bForceCommit = false;
					uint uiRetCode = m_f2fDDSDataStore.DoMaintenance ( "DataDiscard", "DiscardAmountRequired=" + ulBytesToDiscard.ToString(), ref bForceCommit );

					// last shot in the argument if R returns Win32ErrorCodes..ERROR_DISK_FULL 
					// there's something wrong enough to tell the user
					// Errors CAN be returned here when discarding isn't possible because of a backup in progress, for example.  
					// We won't signal out this error condition since we hope to be able to discard data next time (i.e. when the
					// backup completes).

					bResult = ( uiRetCode == Win32ErrorCodes.ERROR_SUCCESS || uiRetCode == Win32ErrorCodes.ERROR_DISK_FULL);

					// At most one disk-full e-mail a day, counted from the one sent; if sending
					// fails the time is not advanced and the next check two minutes later tries again.
					if ( uiRetCode == Win32ErrorCodes.ERROR_DISK_FULL && m_dtNextDiskFullNotificationTime < DateTime.Now )
					{
						ServerEMailer emailer = new ServerEMailer();

						if( emailer.SendDiskFullEMail() ) 
						{
							m_dtNextDiskFullNotificationTime = DateTime.Now.AddDays(1);
						}
					}
				}
				// Checked every two minutes, advanced from the previous slot.
				m_dtNextDDSSizeCheckTime = m_dtNextDDSSizeCheckTime.AddMinutes(2);
			}
			return bResult;
		}

		private ulong GetDiscardBytesRequired()
		{
			ulong ulBytesToDiscard = 0;
			uint uiBytesFreeHigh = 0;
			uint uiBytesFreeLow = 0;

			// If free space cannot be read, nothing is discarded this cycle.
			if ( !m_f2fDDSDataStore.GetFreeDiskSpace ( m_szDDSDrive, ref uiBytesFreeHigh, ref uiBytesFreeLow ) ) { return 0; }


			ulong ulBytesFreeHigh = Convert.ToUInt64 ( uiBytesFreeHigh );
			ulong ulBytesFreeLow = Convert.ToUInt64 ( uiBytesFreeLow );
			// Joins the two 32-bit halves, e.g. high 1 and low 0 give 4,294,967,296 bytes.
			ulong ulBytesFree = ( ulBytesFreeHigh << 32 ) + ulBytesFreeLow ;

			if ( ulBytesFree < m_ulDDSMinFreeDiskSpaceBytes )
			{
				// Set a target for the purge overers to achieve.

				ulBytesToDiscard = m_ulDDSMinFreeDiskSpaceBytes - ulBytesFree;

				// We will ALWAYS be purging a minimum amount, plus an amount to bring us back to the required target

				ulBytesToDiscard += m_ulMinBytesToDiscardPerCycle;
			}

			return ulBytesToDiscard;
		}

		
		// Recursively enumerate the DDS directory and sum the size of all the .lba files.
		private long GetCurrentDatabaseSize ( string szDDSDir )
		{	
			long lDDSSize = 0;
			EnumDirectoryDDSSize( szDDSDir, ref lDDSSize);
			return lDDSSize;
		}

		private void EnumDirectoryDDSSize( string szDDSDir, ref long lDDSSize )
		{
			try
			{
				// iQuitFlag is compared against the shared flag's value: when m_iQuitFlag is 1 it
				// becomes 2 and the walk returns.
				int iQuitFlag = 1;
				Interlocked.CompareExchange(ref iQuitFlag,2, m_iQuitFlag);
				if ( iQuitFlag == 2 ) 
				{
					return;
				}

				string[] directories = System.IO.Directory.GetDirectories(szDDSDir);
				foreach ( string szDirEntry in directories )
				{
					EnumDirectoryDDSSize( szDirEntry, ref lDDSSize );
				}

				string[] files = System.IO.Directory.GetFiles (szDDSDir, "*.lba");
				foreach ( string szFile in files )
				{
					System.IO.FileInfo fi = new System.IO.FileInfo (szFile);
					lDDSSize += fi.Length;
				}
			}
			catch 
			{
			}
		}
	}

	/// <summary>
	/// Runs MaintenanceManager on its own thread and exposes its data store to the accept path.
	/// </summary>
	public class DDSServerMaintenanceModule
	{
		private Thread m_MaintenanceThread = null;
		private MaintenanceManager m_mm = new MaintenanceManager();

		public DDSServerMaintenanceModule () 
		{
		}

		public CDDSDataStoreClass GetDDSDataStore()
		{
			// Null until the maintenance thread has opened the database.
			return m_mm.m_f2fDDSDataStore;
		}

		public void Start()
		{
			if ( m_MaintenanceThread != null ) { return; }

			m_MaintenanceThread = new Thread ( new ThreadStart( DDSServerMaintenance ));
			m_MaintenanceThread.Start();

			// give thread time to initialise
			while ( !m_MaintenanceThread.IsAlive )
			{
			}
		}
		
		public void Stop( )
		{
			// The quit flag and stop event are raised before the interrupt, so a directory walk in
			// progress also ends.
			m_mm.InitStop();

			if ( m_MaintenanceThread != null )
			{
				m_MaintenanceThread.Interrupt();
				m_MaintenanceThread.Join();
				m_MaintenanceThread = null;			
			}

			Trace.WriteLine ("\nDDSServerMaintenanceModule::Stop exiting...");
		}
		

		public void DDSServerMaintenance ()
		{
			m_mm.DoMaintenance ();
		}

		// Currently not used and not working
		public bool ScheduleMaintenanceJob ( string szType, string szOptions )
		{
			bool bSucceeded = false;

			return bSucceeded;
		}
	}

    /// <summary>
    /// DDSServerUDPBroadcaster periodically sends broadcasts to all clients to say
    /// "I'm here".  A client can use this service to locate a server.
    /// </summary>
    public class DDSServerUDPBroadcaster
    {
		/// <summary>
		/// Sent in every alive and shutdown message, so set in Start before the timer runs.
		/// </summary>
		string computerName = new string(' ',1);
		int m_iGroupPort = 8080;
		string m_szMulticastGroupAddress = "224.0.0.1"; //default - overridden by registry
		string m_szDDSDrive = "c:\\";

		// Make the callback delegate persist as we are
		// doing all work in async manner and we don't 
		// want to stop it getting garbage collected!
		TimerCallback timerDelegate =
			new TimerCallback(DDSServerUDPBroadcaster.TimerEventProcessor);

		System.Threading.Timer timer;

		public DDSServerUDPBroadcaster()
		{
		}

		private void Init()
		{
			//read our config key/value pairs from the registry
			try
			{	
				string szKey = "Software\\TelroLin Software\\LANBak\\LANBak Server\\";
				bool bReadWrite = false;		
				RegistryKey rkLANBak = Registry.LocalMachine.OpenSubKey(szKey, bReadWrite);

				object oValue = rkLANBak.GetValue( "DDSPath" );
				string szDDSPath = oValue.ToString();
				m_szDDSDrive = szDDSPath.StartsWith("/") ? szDDSPath : szDDSPath.Substring(0, szDDSPath.IndexOf("\\")+1);

				oValue = rkLANBak.GetValue ( "UDPMulticastPort" );
				if ( oValue != null )
				{
					m_iGroupPort = Convert.ToInt32 ( oValue );
				}

				oValue = rkLANBak.GetValue ( "UDPMulticastAddress" );
				if ( oValue != null )
				{
					m_szMulticastGroupAddress = oValue.ToString();
				}

				rkLANBak.Close();
			}
			catch ( System.Exception )
			{

			}
		}

		/// <summary>
		/// Start our Multicaster so that it does a callback every 30 seconds
		/// </summary>
		public void Start( string szComputerName  )
		{
			this.computerName = szComputerName;
			
			Init();

			// Have only one time
			if ( this.timer == null )
			{
				// Create a timer that waits 1 second, then invokes every 30 seconds.
				this.timer = new System.Threading.Timer(timerDelegate, this, 1000, 30000);
			}
		}

		/// <summary>
		/// Stop the timer
		/// </summary>
		public void Stop()
		{
			if ( this.timer != null )
			{
				this.timer.Dispose();
				this.timer = null;
				// The shutdown notice goes out after the timer is disposed.
				BroadcastMsg("DDS_SERVER_SHUTDOWN:" + this.computerName );
			}
		}

		/// <summary>
		/// Broadcast a string to 'all'
		/// </summary>
		/// <param name="message"></param>
		public bool BroadcastMsg(string message)
		{
			bool bOK = false;

			// A malformed address from the registry throws here, outside the try, to the caller.
			IPAddress multicastAddress = IPAddress.Parse(m_szMulticastGroupAddress);
			int port = m_iGroupPort;
			UdpClient s = null;

			try
			{
				s = new UdpClient();
				IPEndPoint endPoint = new IPEndPoint(multicastAddress, port);
				Trace.WriteLine("Sending " + message );

				Byte [] sendBytes = Encoding.ASCII.GetBytes(message); 

				s.Send(sendBytes, sendBytes.Length, endPoint);
				s.Close();
				s = null;

				bOK = true;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}

			if ( s != null )
			{
				s.Close();
			}
			return bOK;
		}

		public bool BroadcastAliveMsg()
		{
			// This method is called every 30 seconds

			uint uiPartitionFreeHigh = 0;
			uint uiPartitionFreeLow = 0;
			// Sent when free space is unknown; otherwise the high and low 32-bit halves follow on
			// separate lines.
			string szCombined = "\n0\n0";
			CDDSDataStoreClass f2fDDSDataStore;

			try
			{
				// A new store object per announcement, used only to read free space for the DDS
				// drive.
				f2fDDSDataStore = new CDDSDataStoreClass();
				if ( f2fDDSDataStore.GetFreeDiskSpace ( m_szDDSDrive, ref uiPartitionFreeHigh, ref uiPartitionFreeLow ) )
				{
					szCombined = "\n" + uiPartitionFreeHigh.ToString() + "\n" + uiPartitionFreeLow.ToString();
				}
				f2fDDSDataStore = null;
			}
			catch 
			{
			}

			string szReply = "DDS_SERVER_ALIVE:" + this.computerName + szCombined;
			return BroadcastMsg(szReply);
		}



		/// <summary>
		/// This is the delegate that gets called every 30 seconds.
		/// Send a message to all out connections to say I'm here
		/// </summary>

		private static void TimerEventProcessor(Object thisObject)
		{
			DDSServerUDPBroadcaster ddsServerUDPBroadcaster = (DDSServerUDPBroadcaster)thisObject;
			ddsServerUDPBroadcaster.BroadcastAliveMsg();
		}

	}
}
