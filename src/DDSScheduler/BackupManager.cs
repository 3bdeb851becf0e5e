using System;
using System.Threading;

namespace DDSScheduler
{
	// These are the event handlers that your client will
	// have to provide and assign to the events below
	public delegate void BMReadyEventHandler( object sender, BackupManagerReadyEventArgs e );
	public delegate void BMProgressEventHandler( object sender, BackupManagerProgressEventArgs e );
	public delegate bool BMBeforeFileBackupEventHandler( object sender, BackupManagerProgressEventArgs e );
	public delegate bool BMBeforeFolderBackupEventHandler( object sender, BackupManagerProgressEventArgs e );
	public delegate bool BMBeforeFolderScanEventHandler( object sender, BackupManagerProgressEventArgs e );


	public class BackupManager
	{
		// Declare the event handlers
		public event BMReadyEventHandler m_eventReadyToBackup;
		public event BMProgressEventHandler m_eventProgress;
		public event BMBeforeFileBackupEventHandler m_eventBeforeBackup;
		public event BMBeforeFolderBackupEventHandler m_eventBeforeFolderBackup;
		public event BMBeforeFolderScanEventHandler m_eventBeforeFolderScan;

		// class members
		private bool								m_bCancel = false;
		private DDSSendToHelperLibrary.SendToIPC     m_HelperIPC = new DDSSendToHelperLibrary.SendToIPC();
		private string								m_szOurMachineName;
		private DDSClientServices.BrowserEngine		m_BrowserEngine = new DDSClientServices.BrowserEngine();
		private DDSClientServices.DDSClientPeerRemotingServices	m_peerServices = new DDSClientServices.DDSClientPeerRemotingServices();
		private string								m_szTrueLocalPath;
		private string								m_szTrueLocalDrive;
		private string								m_szMachine;
		private bool								m_bPeerInited = false;
		private int									m_iFileCount = 0;


		public BackupManager( string szMachineName )
		{
			m_szOurMachineName = m_szMachine = szMachineName;
		}

		public bool DoBackupRequest( string szPath, ref string szErrorMsg )
		{
			if( m_HelperIPC == null )
			{
				szErrorMsg = "Error: IPC Helper not started.";
				return false;
			}

			if( m_HelperIPC.OpenIPC( false ) == false )
			{
				szErrorMsg = "LANBak Client service not installed or not started.";
				return false;
			}

			bool bRetVal = false;

			try
			{

				System.IO.FileInfo rfile = new System.IO.FileInfo( szPath );
				System.IO.FileAttributes fa = rfile.Attributes;
				if ((fa & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
				{
					bRetVal = BackupDirectory( szPath, ref szErrorMsg );

					if( bRetVal == false )
						szErrorMsg = "Failed to backup directory " + szPath;
				}
				else
					bRetVal = BackupFileX( szPath, ref m_iFileCount, ref szErrorMsg );
			}
			catch
			{
				szErrorMsg = "Failed to backup file " + szPath;
				bRetVal = false;
			}

			// close IPC to helper app
			m_HelperIPC.CloseIPC();

			// After a cancel the request is reported as successful, so the caller does not log the
			// interrupted folder as a failure.
			if( m_bCancel )
				bRetVal = true;

			return bRetVal;
		}

		public bool BackupDirectory( string szPath, ref string szErrorMsg )
		{
			bool bRetVal = false;

			// The events are invoked without a null check, so every event must have a handler
			// attached before a directory backup.
			m_eventProgress( this, new BackupManagerProgressEventArgs( false, "Scanning folders.  Please wait...", 0 ) );

			int iCount = 0;
			// The ready event always reports a count of zero, because no counting pass is run
			// before the backup scan.
			m_eventReadyToBackup( this, new BackupManagerReadyEventArgs( iCount ) );

			// do the scan and back up the files
			iCount = 0;
			bRetVal = ScanDirectory( szPath, false, ref iCount, ref szErrorMsg );

			return bRetVal;
		}

		private bool ScanDirectory( string szPath, bool bJustCounting, ref int iItemCount, ref string szErrorMsg )
		{
			bool bRetVal = true;

			string[] aSubDirs = System.IO.Directory.GetDirectories( szPath );
			foreach( string szDir in aSubDirs )
			{
				// The scan hook is raised for every subfolder before recursing; returning false
				// skips that whole subtree, including deeper folders.
				if( m_eventBeforeFolderScan( this, new BackupManagerProgressEventArgs( false, "", iItemCount, System.IO.Path.Combine( szPath, szDir ) + "\\" ) ) == true )
				{
					// A failed or cancelled subfolder scan stops the walk at once, so files in
					// this folder and any later siblings are not visited. A subfolder that cannot
					// be read, such as an access-denied one under a drive root, is skipped with a
					// warning, as a file that cannot be sent is.
					try
					{
						if( ScanDirectory( szDir, bJustCounting, ref iItemCount, ref szErrorMsg ) == false )
						{
							return false;
						}
					}
					catch
					{
						m_eventProgress( this, new BackupManagerProgressEventArgs( true, "Warning: Failed to scan folder - " + szDir + " - Access denied or the folder no longer exists.", iItemCount ) );
					}

					// we've been asked to cancel
					if( m_bCancel )
					{
						return false;
					}
				}
			}

			string szFixedDir = szPath;
			// A trailing backslash is added only when missing, so a root such as "c:\" is not
			// given a second one before the folder filters compare it.
			if( szPath[szPath.Length-1] != '\\' )		
				szFixedDir += "\\";

			// raise event to see if we should allow files from this directory
			if( m_eventBeforeFolderBackup( this, new BackupManagerProgressEventArgs( false, "", iItemCount, szFixedDir ) ) == true )
			{
				// backup all files in the directory
				string[] aFiles = System.IO.Directory.GetFiles( szPath, "*.*" );
				foreach( string szFilename in aFiles )
				{
					// we've been asked to cancel
					if( m_bCancel )
					{
						bRetVal = false;
						break;
					}

					if( bJustCounting )
						iItemCount++;
					else
					{
						try
						{
							System.IO.FileInfo fi = new System.IO.FileInfo( szFilename );
							// The file hook decides per file; the return value of BackupFileX is
							// ignored here, so one failed file does not stop the folder.
							if( m_eventBeforeBackup( this, new BackupManagerProgressEventArgs( false, "", iItemCount, fi.FullName ) ) == true )
								BackupFileX( fi.FullName, ref iItemCount, ref szErrorMsg );
						}
						catch
						{
							m_eventProgress( this, new BackupManagerProgressEventArgs( true, "Warning: Failed to send file to Network Backup - " + szFilename + " - Sharing violation or the file no longer exists.", iItemCount ) );
						}
					}
				}
			}

			return bRetVal;
		}
		
		// returns an unc file, minus the server name  (\c$\dir1\file1.txt)
		private bool GetTrueLocalPathname( string szPathname, ref string szTrueLocalPathname )
		{
			// check for invalid pathname (an absolute "/..." path stands for "X:..." here)
			if( szPathname.Length < 3 || ( szPathname[1] != ':' && szPathname[0] != '/' ) )
				return false;

			// The mapped prefix is worked out once for a drive and reused for every later path on
			// that drive; a path on another drive works it out again.
			if( m_szTrueLocalPath == null || string.Compare( m_szTrueLocalDrive, szPathname.Substring( 0, 2 ), true ) != 0 )
			{
				// get native path name
				DDSInteropServices.CDDSLocalInteropServicesClass localInterop = new DDSInteropServices.CDDSLocalInteropServicesClass();
				string szShareName;
				uint uiRetVal;
			
				uiRetVal = localInterop.GetShareNameFromDriveLetter( szPathname.Substring( 0, 2 ), out szShareName );
			
				if( uiRetVal == 0 )
				{
					// get us off the \\computer\ and get us down to the \c$
					int iIndex = szShareName.IndexOf( "\\", 2 );
					if( iIndex != -1 )
					{
						// remove \\computer 		--> \c$\whatever
						// remove \c$[whatever]   	--> m_szMachine="computer"
						m_szMachine = szShareName.Substring( 2, iIndex-2 );
						string szDrive = szShareName.Substring( iIndex+1 );
						iIndex = szDrive.IndexOf( "\\" );
						if( iIndex != -1 )
							szDrive = szDrive.Substring( 0, iIndex );

						// now that we have the machine and share, lets use the browse
						// engine to determine the actual path name of the local machine
						DBackupCommsEngine.DDSBrowserCommsEngine browserComms = new DBackupCommsEngine.DDSBrowserCommsEngine();
						m_szTrueLocalPath = "";
						browserComms.GetDDSClientNativeDriveLetter( m_szMachine, szDrive, ref m_szTrueLocalPath );
						if( m_szTrueLocalPath.Length > 2 )
						{
							// remove trailing '\'
							if( m_szTrueLocalPath[ m_szTrueLocalPath.Length-1 ] == '\\' )
								m_szTrueLocalPath = m_szTrueLocalPath.Substring( 0, m_szTrueLocalPath.Length-1 );
						}
						else
							return false;
					}
					else
						return false;
				}
				else
				{
					// A drive with no share name gives an empty prefix, and later paths are sent
					// unchanged.
					m_szTrueLocalPath = "";
				}

				// if network, start up peer host services for this machine
				// it connects to others, so we need to init this only once
				if( m_bPeerInited == false )
				{
					string szMsg = "";

					// init the host services only once.
					m_peerServices.Init( m_szMachine, ref szMsg );
					m_bPeerInited = true;
				}

				m_szTrueLocalDrive = szPathname.Substring( 0, 2 );
			}

			if( m_szTrueLocalPath == "" )
				szTrueLocalPathname = szPathname;
			else
				szTrueLocalPathname = m_szTrueLocalPath + szPathname.Substring(2);

			return true;
		} // end of GetTrueLocalPathname


		public bool BackupFileX( string szPathname, ref int iFileCount, ref string szErrorMsg )
		{
			bool bRetVal = false;
			string szTrueLocalPath = "";

			if( GetTrueLocalPathname( szPathname, ref szTrueLocalPath ) == false )
				return false;

			Console.WriteLine( szPathname + " & " + szTrueLocalPath );

			int iLoopCount = 0;
			while( m_bCancel == false )
			{
				string szBackupMsg = "";
				string szBackupCmd = "BACKUP_JOB" + "\n" + szTrueLocalPath;

				bRetVal = m_HelperIPC.SignalBackupRequired( szBackupCmd, ref szBackupMsg );
				if( bRetVal == true && DorsaLix.DDSErrors.IsError( szBackupMsg ) == false )
				{
					// The shared counter m_iFileCount is incremented and reported, not the
					// iFileCount argument passed in by the caller.
					m_eventProgress( this, new BackupManagerProgressEventArgs( false, szPathname, ++m_iFileCount ) );
					break;
				}
				else
				{
					// The file was not backed up, even when the helper call itself succeeded.
					bRetVal = false;
					szErrorMsg = szBackupMsg;
					// problem allocating backup point
					m_eventProgress( this, new BackupManagerProgressEventArgs(true, "Warning: Failed to send file to Network Backup - " + szPathname + " - " + szBackupMsg, m_iFileCount) );

					// if server is too busy, give it a chance to catch up
					if( szBackupMsg.IndexOf( "server is busy" ) != -1 )
					{
						if( iLoopCount == 15 )
						{
							m_eventProgress( this, new BackupManagerProgressEventArgs( true, "Server too busy.  Moving to next file.", m_iFileCount ) );
							break;
						}

						m_eventProgress( this, new BackupManagerProgressEventArgs(true, "Retrying... " + szPathname, m_iFileCount) );
						iLoopCount++;
						Thread.Sleep( 20000 );
					}
					else
						break;
				}
			}

			return bRetVal;
		}	// end of BackupFileX


		public bool CancelOperation()
		{
			// this flag will cancel folder scan and backup process
			m_bCancel = true;

			if( m_HelperIPC != null )
				m_HelperIPC.SignalCancel();

			return true;
		}

		/// <summary>
		/// Clears the cancel flag and the file count; call before each new run, or a previous
		/// cancel stops it at the first file.
		/// </summary>
		public void Reset()
		{
			m_bCancel = false;
			m_iFileCount = 0;
		}
	}


	// define the event that is used to provide client with ready to backup info
	public class BackupManagerReadyEventArgs : EventArgs
	{
		public int		m_iTotalFileCount = 0;
		public BackupManagerReadyEventArgs( int iCount )
		{
			m_iTotalFileCount = iCount;
		}
	}

	// define the event that is used to provide client with progress info
	public class BackupManagerProgressEventArgs : EventArgs
	{
		public string	m_szMsg;
		public bool		m_bIsError = false;
		public int		m_iFileCount = 0;
		public string	m_szPathname = null;

		public BackupManagerProgressEventArgs( bool bError, string szMsg, int iFileCount )
		{
			m_bIsError = bError;
			m_szMsg = szMsg;
			m_iFileCount = iFileCount;
		}

		public BackupManagerProgressEventArgs( bool bError, string szMsg, int iFileCount, string szPathname )
		{
			m_bIsError = bError;
			m_szMsg = szMsg;
			m_iFileCount = iFileCount;
			m_szPathname = szPathname;
		}
	}
}
