using System;
using System.IO;

namespace DDSScheduler
{
	public class DDSScheduleWorker
	{
		private System.Collections.ArrayList	m_Folders = new System.Collections.ArrayList();
		private System.Collections.ArrayList	m_ExcludedFiles = new System.Collections.ArrayList();
		private System.Collections.ArrayList	m_ExcludedFolders = new System.Collections.ArrayList();
		private System.Collections.ArrayList	m_FolderFilters = new System.Collections.ArrayList();

		private System.DateTime	m_dtStartTime;
		private System.DateTime	m_dtTriggerTime;
		private string			m_szPeriod = "Weekdays";
		private int				m_iRandomizeMinutes = 360;
		private System.Threading.Thread m_WorkerThread = null;
		private System.Random	randomNumbers = new Random();
		private long			m_lMaxFileSize = 200 * 1024 * 1024;
		private bool			m_bCancelling = false;
		private BackupManager	m_BackupManager;
		private string			m_szComputerName = "";

		private int				m_iErrorCount = 0;
		private int				m_iFileCount = 0;

		public DDSScheduleWorker()
		{
		}


		static public void WriteLogEntry( string sz )
		{
			StreamWriter sw = null;
			try
			{
				string windir = Environment.GetEnvironmentVariable( "windir" );
				sw = new StreamWriter( windir + "\\LANBakScheduler.log", true );
				sw.WriteLine( sz );
			}
			catch
			{
				// eating the error... no action taken
			}
			finally
			{
				if( sw != null )
					sw.Close();
			}
		}

		static public void WriteLogEntry( string sz, bool bAppend )
		{
			StreamWriter sw = null;
			try
			{
				string windir = Environment.GetEnvironmentVariable( "windir" );
				sw = new StreamWriter( windir + "\\LANBakScheduler.log", bAppend );
				sw.WriteLine( sz );
			}
			catch
			{
				// eating the error... no action taken
			}
			finally
			{
				if( sw != null )
					sw.Close();
			}
		}


		public bool Start( string szComputerName )
		{
			// do not start a second thread, nor reload the lists it is using
			if( m_WorkerThread != null )
				return false;

			m_bCancelling = false;

			m_szComputerName = szComputerName;

			if( InitData() == false )
				return false;

			// Without the registry data there is no trigger time, so no thread is started.
			if( InitWorker( szComputerName ) == false )
				return false;

			// start up new "timer" thread
			m_WorkerThread = new System.Threading.Thread( new System.Threading.ThreadStart(WorkerThread) );
			m_WorkerThread.Priority = System.Threading.ThreadPriority.BelowNormal;
			m_WorkerThread.Start();
			// Busy-waits until the thread is alive so that Stop, if called right after Start, has
			// a running thread to interrupt and join.
			while( m_WorkerThread.IsAlive == false )
			{
				// wait until we know the thread is running
			}

			return true;
		}

		public bool Stop()
		{
			// set class vars...
			m_bCancelling = true;

			if( m_BackupManager != null )
				m_BackupManager.CancelOperation();

			// signal for thread to die...
			if( m_WorkerThread != null )
			{
				// Interrupt wakes the thread from its one-minute sleep; the exception it raises
				// ends the loop through the outer catch.
				m_WorkerThread.Interrupt();
				m_WorkerThread.Join();
				m_WorkerThread = null;
			}

			// The cancel flag is cleared only after the thread has been joined, so a backup in
			// progress still sees the cancel in FinalizeBackup.
			m_bCancelling = false;
			System.Diagnostics.Trace.WriteLine("\nDDSScheduleWorker::Stop exiting...");
			return true;
		}

		private bool InitData()
		{
			bool bStatus = true;

			// clear arraylists
			m_Folders.Clear();
			m_ExcludedFiles.Clear();
			m_ExcludedFolders.Clear();
			m_FolderFilters.Clear();

			/***
			 ***	LOAD PARAMETERS HERE					
			 ***/
			// open ddsclient.ini and read in our sections
			string windir = Environment.GetEnvironmentVariable("windir");
			StreamReader sr = null;
			try
			{
				sr = new StreamReader( windir + "\\ddsclient.ini");

				do
				{
					string szLine = sr.ReadLine();
					string szCaseLine = szLine;
					// Each line is lowercased before it is parsed, so keys are matched case-insensitively
					// and the other values reach the lists lowercased; a watched folder keeps its case,
					// which a case-sensitive file system needs. A null line at end of file is caught and
					// fails startup.
					szLine = szLine.ToLower();
					int iIndex = szLine.IndexOf("=");
					if( iIndex != -1 )
					{
						string szParam = szLine.Substring( 0, iIndex );
						string szValue = szLine.Substring( iIndex+1 );

						szParam = szParam.Trim();
						szValue = szValue.Trim();

						if( szParam == "watchdir")
						{
							// The comparison ignores case, so a value of "All drives" is never
							// added as a folder.
							if( string.Compare( szValue, "All drives", true ) != 0 )
								m_Folders.Add( szCaseLine.Substring( iIndex+1 ).Trim() );
						}
						else if( szParam == "excludedfiletype" )
						{
							m_ExcludedFiles.Add( szValue.ToLower() );
						}
						else if( szParam == "excludedfolder" )
						{
							m_ExcludedFolders.Add( szValue.ToLower() );
						}
						else if( szParam == "scheduler_starttime" )
						{
							// Only the time of day is used; the fixed date just makes the value
							// parseable.
							m_dtStartTime = DateTime.Parse( "1/1/1980 " + szValue );
						}
						else if( szParam == "scheduler_interval" )
						{
							m_szPeriod = szValue;
						}
						else if( szParam == "scheduler_randomizehours" )
						{
							// The setting is given in hours and stored in minutes, for example 6
							// becomes 360.
							m_iRandomizeMinutes = Convert.ToInt32( szValue ) * 60;
						}
						else if( szParam == "folderfilter" )
						{
							m_FolderFilters.Add( szValue.ToLower() );
						}
					}
				} while( sr.Peek() != -1 );
			}
			catch
			{
				WriteLogEntry( "Failed to start scheduler: DDSClient.INI not found" );
				bStatus = false;
			}
			finally
			{
				if( sr != null )
					sr.Close();
			}

			return bStatus;
		}

		private bool InitWorker( string szComputerName )
		{
			bool bRetVal = false;
			try
			{
				///
				/// if the backup file stamp has changed, set the next trigger time
				/// to now + (random) - this effectively sets it to the first backup
				/// it should do if you just rerun the scheduler install
				///

				/// WINDOWS[windir] - From winbase.h - Environment Strings?
				/// Use the GetWindowsDirectory function to obtain the path to the Windows directory.
				/// NOTE:  An app could get the system directory - probably more failsafe than
				/// to get the windir environment variable.
				string windir = Environment.GetEnvironmentVariable("windir");
				System.IO.FileInfo fileInfo = new System.IO.FileInfo( windir + "\\ddsclient.ini" );

				string szRegPath = "Software\\TelroLin Software\\LANBak\\LANBak Scheduler\\";
				bool bWriteAccess = true;
				object regVal = "";

				Microsoft.Win32.RegistryKey regKey;
				regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( szRegPath, bWriteAccess );

				bool	bNewStamp = false;
				regVal = regKey.GetValue( "DDSClientIniStamp", null );
				if( regVal == null )
				{
					bNewStamp = true;
				}
				else
				{
					String strRegStamp = regVal.ToString();
					// The settings file's write time is kept in ticks, so any edit to the file
					// forces a new near-term trigger.
					if( fileInfo.LastWriteTime.Ticks.ToString() != strRegStamp )
					{
						bNewStamp = true;
					}
				}

				if( bNewStamp )
				{
					regKey.SetValue( "DDSClientIniStamp", fileInfo.LastWriteTime.Ticks.ToString() );
				}

				///
				/// Get "startRandomize" value.  This one is not converted to a minutes value till later
				/// because we use DateTime Add functions, which seem to accept on minutes in integers
				///
				int	iStartRandom = 90;// in minutes
				regVal = regKey.GetValue( "StartRandomizeMinutes", null );
				if( regVal != null )
				{
					iStartRandom = Convert.ToInt32(regVal);
				}

				// if out of bounds, set value back top 90
				if( iStartRandom < 10 )
				{
					regKey.SetValue( "StartRandomizeMinutes", "90" );
				}

				///
				/// Look for trigger time info in the reg.  If not found, zero it out.
				/// zeroing it out will force a backup to happen within (random) minutes
				///
				regVal = regKey.GetValue( "NextTriggerTime", null );
				if( ( regVal == null ) || (bNewStamp) )
				{
					// this could conceivably happen if the user deletes the reg entry
					m_dtTriggerTime = DateTime.Now;
					RandomizeTrigger( iStartRandom );
				}
				else
				{
					// we found this value - lets make sure nothing is smoked
					bool	bKillTrigger = false;
					try
					{
						m_dtTriggerTime = DateTime.Parse( regVal.ToString() );
					}
					catch
					{
						bKillTrigger = true;
					}

					// A stored time that can't be parsed or is already past is replaced by now
					// plus a random delay, so a missed run happens soon after start.
					if( (bKillTrigger) || ( m_dtTriggerTime < DateTime.Now ) )
					{
						m_dtTriggerTime = DateTime.Now;
						RandomizeTrigger( iStartRandom );
					}
				}

				regKey.Close();
				bRetVal = true;
			}
			catch
			{
				WriteLogEntry( "Failed to start scheduler: Error getting registry data or DDSClient.INI not found" );
			}

			return bRetVal;
		}


		public void WorkerThread()
		{
			try
			{
				// init backup manager
				m_BackupManager = new BackupManager( m_szComputerName );
				m_BackupManager.m_eventReadyToBackup += new BMReadyEventHandler(this.OnBMReadyEvent);
				m_BackupManager.m_eventProgress += new BMProgressEventHandler(this.OnBMProgressEvent);
				m_BackupManager.m_eventBeforeBackup += new BMBeforeFileBackupEventHandler(this.OnBMBeforeFileBackupEvent);
				m_BackupManager.m_eventBeforeFolderBackup += new BMBeforeFolderBackupEventHandler(this.OnBMBeforeFolderBackupEvent);
				m_BackupManager.m_eventBeforeFolderScan += new BMBeforeFolderScanEventHandler(this.OnBMBeforeFolderScanEvent);

				// enter worker/backup/trigger loop
				while( true )
				{
					// The trigger is checked once a minute, so a backup starts up to one minute
					// after its trigger time.
					if( m_dtTriggerTime <= System.DateTime.Now )
					{
						DoBackup();
					}
					System.Threading.Thread.Sleep( 60000 );
				}
			}
			catch
			{

			}
		}

		bool DoBackup()
		{
			bool bRetVal = false;

			// RUN THE BACKUP
			try
			{
				DateTime dtTime = System.DateTime.Now;
				WriteLogEntry( "Starting scheduled backup at " + dtTime.ToShortDateString() + " " + dtTime.ToShortTimeString() + "\r\n", false );

				if( m_BackupManager == null )
				{
					WriteLogEntry( "null!" );
					return false;
				}

				m_BackupManager.Reset();
				m_iErrorCount = 0;
				m_iFileCount = 0;
				string szError = "";

				// do the backup request
				foreach( string szFolder in m_Folders )
				{
					WriteLogEntry( "Backing up: " + szFolder );
					if( BackupFolder( szFolder, ref szError ) == false )
					{
						WriteLogEntry( "WARNING: Backup failed to complete for " + szFolder );
						WriteLogEntry( "Error was: " + szError );
					}
				}

				FinalizeBackup();
				bRetVal = true;


			}
			catch( System.Exception e )
			{
				WriteLogEntry( "Exception: " + e.ToString() );
				FinalizeBackup();
			}

			// The log is sent after the folders, even on failure, so each run's log is backed up
			// too.
			try{ 
				//	Back up the logfile...
				string windir = Environment.GetEnvironmentVariable("windir");
				string szLog = windir + "\\LANBakScheduler.log";

				string szError = "";
				// Reset clears any cancel flag, so the log is still sent after a cancelled run.
				m_BackupManager.Reset();
				if( BackupFolder( szLog, ref szError ) == false )
				{
					WriteLogEntry( "WARNING: Failed to backup scheduler log." );
					WriteLogEntry( "Error was: " + szError );
				}
			}
			catch{}
			return bRetVal;
		}

		bool BackupFolder( string szPath, ref string szErrorMsg )
		{
			// ask the backup manager to do the work
			if( m_BackupManager != null )
			{
				if( m_BackupManager.DoBackupRequest( szPath, ref szErrorMsg ) == false )
				{
					WriteLogEntry( szErrorMsg );
					return false;
				}

				return true;
			}
			return false;
		}

		private bool FinalizeBackup()
		{
			// we're exiting
			if( m_bCancelling )
			{
				WriteLogEntry( "Backup cancelled by user or system shutdown.\r\n" );
				return true;
			}

			bool bRetVal = false;
			try
			{
				// The next trigger is computed from the finish time, not the previous trigger, so
				// a run ending after midnight moves the schedule a day on.
				m_dtTriggerTime = DateTime.Now;			// mark the time

				// show how many files were backed up
				WriteLogEntry( "\r\nSuccessfully backed up " + m_iFileCount + " files.");
				WriteLogEntry( "\r\nScheduled backup for " + m_szComputerName + " finished at " + m_dtTriggerTime.ToShortDateString() + " " + m_dtTriggerTime.ToShortTimeString() + "\r\n" );
				System.Console.WriteLine( "Scheduled backup for " + m_szComputerName + " finished at " + m_dtTriggerTime.ToShortDateString() + " " + m_dtTriggerTime.ToShortTimeString() );

				// reset to midnight
				m_dtTriggerTime = m_dtTriggerTime.AddHours( -m_dtTriggerTime.Hour );
				m_dtTriggerTime = m_dtTriggerTime.AddMinutes( -m_dtTriggerTime.Minute );

				// add start time
				m_dtTriggerTime = m_dtTriggerTime.AddHours( m_dtStartTime.Hour );
				m_dtTriggerTime = m_dtTriggerTime.AddMinutes( m_dtStartTime.Minute );

				// reprogram the next trigger event
				if( string.Compare( m_szPeriod, "daily", true ) == 0 )
				{
					// add one day
					m_dtTriggerTime = m_dtTriggerTime.AddDays( 1 );
				}
				else if( string.Compare( m_szPeriod, "weekdays", true ) == 0 )
				{
					// add days until it is weekday again
					m_dtTriggerTime = m_dtTriggerTime.AddDays( 1 );
					// For weekdays, a Friday run moves to Saturday and then two more days to
					// Monday; a Saturday run lands on Sunday and moves one day to Monday.
					if( m_dtTriggerTime.DayOfWeek == DayOfWeek.Saturday )
					{
						m_dtTriggerTime = m_dtTriggerTime.AddDays( 2 );
					}
					else if( m_dtTriggerTime.DayOfWeek == DayOfWeek.Sunday )
					{
						m_dtTriggerTime = m_dtTriggerTime.AddDays( 1 );
					}
				}
				else // weekly
				{
					// add one week
					m_dtTriggerTime = m_dtTriggerTime.AddDays( 7 );
				}

				// randomize the trigger time
				RandomizeTrigger( m_iRandomizeMinutes ); 

				// reset current last time to
				// trigger + previously generated random minutes...
				string szRegPath = "Software\\TelroLin Software\\LANBak\\LANBak Scheduler\\";

				bool bWriteAccess = true;
				Microsoft.Win32.RegistryKey regKey;
				regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( szRegPath, bWriteAccess );

				regKey.SetValue( "NextTriggerTime", m_dtTriggerTime.ToString() );
				regKey.Close();

				bRetVal = true;
			}
			catch{}

			return bRetVal;
		}

		private void RandomizeTrigger( int iMaxMinutes )
		{
			// Zero or negative values leave the trigger unchanged.
			if( iMaxMinutes > 0 )
			{
				// randomize to a start between 10 and iMaxMinutes minutes past the specified time
				int iRand;
				int iMin = 0;

				// compute a random in order to distribute load to the repositories
				// otherwise, if all the LANBaks execute at the same time, you could
				// bottleneck the central repository on a large network.
				// I'm betting a backup compare to the structure of a WAN would take
				// an hours worth of time to run -- ergo, a randomized start
				// for a scheduled sbackup within the same few hours is just common sense
				// 
				// for continual backups, we don't need to do this - the period is
				// based on the worst case time difference between when a machine can
				// realistically become unavailable and the time it becomes available
				// again.....

				if( iMaxMinutes >= 10 )
				{
					iMin = 10;
					do
					{
						iRand = randomNumbers.Next( iMaxMinutes+1 );  // 0 - iMaxMinutes
					}
					while( iRand < iMin );
				}
				else
				{
					iRand = iMaxMinutes;
				}

				m_dtTriggerTime = m_dtTriggerTime.AddMinutes( iRand );
			}
		}

		private bool ExcludedFileType( string szFilename )
		{
			bool bRetVal = false;
			try
			{
				System.IO.FileInfo fileinfo = new System.IO.FileInfo(szFilename);
				System.IO.FileAttributes fa = fileinfo.Attributes;

				// Folders and files over 200 MB are excluded before the extension is checked.
				if( ((fa & System.IO.FileAttributes.Directory)== System.IO.FileAttributes.Directory) ||	// if directory
					(fileinfo.Length > m_lMaxFileSize)			// files must be less than x bytes
					)
					bRetVal = true;

				if( bRetVal == false )
				{
					szFilename = szFilename.ToLower();
					// The last dot is used, so "a.tar.gz" is matched on ".gz"; entries must
					// include the dot to match.
					int iIndex = szFilename.LastIndexOf(".");
					if (iIndex != -1)
					{
						string szExtension = szFilename.Substring( iIndex );
						for (int i = 0; i != m_ExcludedFiles.Count; i++)
						{
							if( szExtension == m_ExcludedFiles[i].ToString() )
							{
								bRetVal = true;
								break;
							}
						}	// for
					}
				}
			}
			catch
			{
				// A file whose attributes can't be read is excluded.
				bRetVal = true;
			}

			return bRetVal;
		}

		private bool ExcludedFolder( string szFilename )
		{
			bool bRetVal = false;

			szFilename = szFilename.ToLower();
			try
			{
				for (int i = 0; i != m_ExcludedFolders.Count; i++)
				{
					// Matching is by prefix on the lowercased path, so an entry such as "c:\temp"
					// also matches "c:\temp2".
					if( szFilename.IndexOf( m_ExcludedFolders[i].ToString() ) == 0 )
					{
						bRetVal = true;
						break;
					}
				}	// for
			}	// try
			catch
			{
				bRetVal = false;
			}	// catch

			return bRetVal;
		}

		private bool ExcludedFolderFilter( string szFilename )
		{
			szFilename = szFilename.ToLower();
			bool bRetVal = false;

			try
			{
				int	j;
				char[] achSep = {'*'};
				foreach( string szCurrent in m_FolderFilters )
				{
					// split into 2 parts - first part is filter,
					// second part is exception to filter

					string[] aSplit = szCurrent.Split( achSep );
					// Only filters with exactly one '*' are used; text before it is the folder
					// prefix, text after it is an exception that re-includes the folder.
					if( aSplit.Length == 2 )
					{
						j = szFilename.IndexOf( aSplit[0] );
						if( j == 0 )
						{
							// starts with, but check for an exception
							bRetVal = true;

							// found an exception (a filter with nothing after the '*' has none)
							if( aSplit[1] != "" && szFilename.IndexOf( aSplit[1], aSplit[0].Length ) != -1 )
							{
								bRetVal = false;
								break;
							}
						}
					}
				}	// for

			}	// try
			catch
			{
				bRetVal = false;
			}	// catch

			return bRetVal;
		}

		// called from BackupManager
		public void OnBMReadyEvent( object sender, BackupManagerReadyEventArgs e )
		{
		}

		public bool OnBMBeforeFolderScanEvent( object sender, BackupManagerProgressEventArgs e )
		{
			if( e.m_szPathname != null )
			{
				if( ExcludedFolder( e.m_szPathname ) == true )
				{
					WriteLogEntry("Excluding folder: " + e.m_szPathname );
					return false;
				}
				else
				{
					return true;
				}
			}

			return true;
		}

		public bool OnBMBeforeFolderBackupEvent( object sender, BackupManagerProgressEventArgs e )
		{
			if( e.m_szPathname != null )
			{
				if( ExcludedFolderFilter( e.m_szPathname ) == true )
				{
					return false;
				}
				else
					return true;
			}

			return true;
		}

		public bool OnBMBeforeFileBackupEvent(object sender, BackupManagerProgressEventArgs e)
		{
			if( e.m_szPathname != null )
			{
				if( ExcludedFileType( e.m_szPathname ) == true )
				{
					return false;
				}
				else
					return true;
			}

			return true;
		}

		public void OnBMProgressEvent(object sender, BackupManagerProgressEventArgs e)
		{
			m_iFileCount = e.m_iFileCount;

			if( e.m_bIsError )
			{
				// Only the first 500 errors are logged; the 501st writes one clipping notice and
				// later errors are counted but not logged.
				if( m_iErrorCount++ == 500 )
					WriteLogEntry( "Too many errors.  Reporting clipped.\r\n" );
				else if( m_iErrorCount < 500 )
				{
					if( e.m_szPathname != null && e.m_szPathname != "" )
						WriteLogEntry( e.m_szMsg + " (" + e.m_szPathname + ")" );
					else
						WriteLogEntry( e.m_szMsg );
				}
			}
		}

	}
}
