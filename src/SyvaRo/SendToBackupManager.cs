using System;
using System.IO;

using DDSSendToHelperLibrary;
using DDSClientServices;
using DorsaLix;

namespace SyvaRo
{
	public delegate void BMReadyEventHandler(object sender, BackupManagerReadyEventArgs e);
	public delegate void BMProgressEventHandler(object sender, BackupManagerProgressEventArgs e);

    public class SendToBackupManager
    {
        public event BMReadyEventHandler m_eventReadyToBackup;
        public event BMProgressEventHandler m_eventProgress;

        private SendToIPC m_HelperIPC = new SendToIPC();
		private BrowserEngine m_BrowserEngine = new BrowserEngine();
		private bool m_bCancel = false;

        private string m_szTrueLocalPath = null;
        private string m_szTrueLocalDrive = null;
		private string m_szMachine;
		private string m_szOurMachineName;
		private DDSClientPeerRemotingServices m_peerServices = new DDSClientPeerRemotingServices();

		public SendToBackupManager(string szMachineName)
        {
			m_szOurMachineName = m_szMachine = szMachineName;
		}

		public bool DoBackupRequest(string szPath,ref string szErrorMsg)
		{

			// After a cancel the paths still to come are not backed up either; they report success
			// like the cancelled one, so the caller shows no warning.
			if(m_bCancel)
				return true;

			// The service connection is opened and closed around each top-level path.
			if(!m_HelperIPC.OpenIPC(false))
			{
				szErrorMsg = "LANBak Client service not installed or started.";
				return false;
			}
			
			bool bResult = false;
			try
			{
				FileInfo myInfo = new FileInfo(szPath);
				FileAttributes myAttribs = myInfo.Attributes;
				if((myAttribs & FileAttributes.Directory) == FileAttributes.Directory)
				{
					bResult = BackupDirectory(szPath,ref szErrorMsg);
					if(!bResult)
						szErrorMsg = "Failed to backup directory " + szPath;
				}else{
					int iFileCount = 0;
					bResult = BackupFileX(szPath,ref iFileCount,ref szErrorMsg);
				}
			}catch{
				szErrorMsg = "Failed to backup file " + szPath;
				bResult = false;
			}

			m_HelperIPC.CloseIPC();

			// A cancelled request reports success, so the caller shows no warning.
			if(m_bCancel)
            {
				bResult = true;
            }

			return bResult;
		}


		public bool BackupDirectory(string szPath,ref string szErrorMsg)
		{
			bool bResult = false;
			m_eventProgress(this, new BackupManagerProgressEventArgs(false, "Scanning folders.  Please wait...", 0));
			int iFileCount = 0;
			// Two passes over the same tree: the first only counts so the progress bar gets its
			// maximum, the second sends the files.
			if(ScanDirectory(szPath,true,ref iFileCount,ref szErrorMsg))
			{
				m_eventReadyToBackup(this, new BackupManagerReadyEventArgs(iFileCount));
				// Reset so the second pass counts from 1 up to the total from the first.
				iFileCount = 0;
				bResult = ScanDirectory(szPath,false,ref iFileCount,ref szErrorMsg);
			}
            return bResult;
		}

		/// <summary>
		/// Subfolders are walked before the files of this folder; false means failure or cancel and
		/// stops the whole walk.
		/// </summary>
		private bool ScanDirectory(string szPath,bool bJustCounting,ref int iItemCount,ref string szErrorMsg)
		{
			bool bResult = true;
			string[] szFolders = Directory.GetDirectories(szPath);
			foreach(string szFolder in szFolders)
			{
				if(!ScanDirectory(szFolder ,bJustCounting,ref iItemCount,ref szErrorMsg))
					return false;
				if(m_bCancel)
					return false; // false = cancel
			}

			string[] szAllFiles = Directory.GetFiles(szPath,"*.*");
			foreach(string szFile in szAllFiles)
			{
				if(m_bCancel)
				{
					bResult = false;
					break;
				}
				if(bJustCounting)
				{
					iItemCount++;
				}else{
					FileInfo myInfo = new FileInfo(szFile);
					if(!BackupFileX(myInfo.FullName,ref iItemCount,ref szErrorMsg))
					{
						bResult = false;
						break;
					}
				}
			}
			return bResult;
		}

		/// <summary>
		/// Converts a logical name to the true name.  If none is found, szTrueLocalPathname is returned as szPathname.
		/// </summary>
		/// <param name="szPathname">Pathname to examine</param>
		/// <param name="szTrueLocalPathname">Converted pathname by reference passed</param>
		/// <returns>returns false if failed</returns>
		private bool GetTrueLocalPathname(string szPathname,ref string szTrueLocalPathname)
		{
			// Only drive-letter paths such as "X:..." can be mapped, and an absolute "/..." path
			// stands for one here; UNC or relative paths fail here.
			if(szPathname.Length < 3 || (szPathname[1] != ':' && szPathname[0] != '/'))
				return false;

            // Worked out once for a drive and reused for every later file on that drive; a path
            // on another drive works it out again.
            if (m_szTrueLocalPath == null || string.Compare(m_szTrueLocalDrive, szPathname.Substring(0, 2), true) != 0)
            {
                // See if we're a virtual drive
                DDSInteropServices.CDDSLocalInteropServicesClass objWELDAVIKInteropServices =
                    new DDSInteropServices.CDDSLocalInteropServicesClass();

                string szShare;
                if (objWELDAVIKInteropServices.GetShareNameFromDriveLetter(szPathname.Substring(0, 2), out szShare) == 0)
                {
                    // The share looks like "\\machine\share\sub", so the search begins after the
                    // leading two backslashes to find the end of the machine name.
                    int iSlashSlash = szShare.IndexOf(@"\", 2);
                    if (iSlashSlash != -1)
                    {
                        // Get the node name
                        m_szMachine = szShare.Substring(2, iSlashSlash - 2);
                        string szRemoteShare = szShare.Substring(iSlashSlash + 1);

                        string szShareSubfolder = "";
                        iSlashSlash = szRemoteShare.IndexOf(@"\");
                        if (iSlashSlash != -1)
                        {
                            szShareSubfolder = szRemoteShare.Substring(iSlashSlash + 1);
                            szRemoteShare = szRemoteShare.Substring(0, iSlashSlash);
                        }

                        DBackupCommsEngine.DDSBrowserCommsEngine myComms = new DBackupCommsEngine.DDSBrowserCommsEngine();

                        m_szTrueLocalPath = "";
                        myComms.GetDDSClientNativeDriveLetter(m_szMachine,
                            szRemoteShare,
                            ref m_szTrueLocalPath);

                        // The remote machine's local drive for the share, plus any subfolder after
                        // the share name, e.g. "D:" and "sub" give "D:\sub".
                        m_szTrueLocalPath = Path.Combine(m_szTrueLocalPath, szShareSubfolder);
                        // Two characters or fewer means no local drive was returned, so the file
                        // lives on a machine that cannot back it up.
                        if (m_szTrueLocalPath.Length > 2)
                        {
                            if (m_szTrueLocalPath[m_szTrueLocalPath.Length - 1] == '\\')
                            {
                                m_szTrueLocalPath = m_szTrueLocalPath.Substring(0, m_szTrueLocalPath.Length - 1);
                            }
                        }
                        else
                        {
                            return false; // Real file is remote and cannot be saved
                        }
                    }
                    else
                    {
                        return false; // Real file is remote and cannot be saved
                    }
                }
                else
                {
                    m_szTrueLocalPath = "";
                }

                string szErrorMsg = "";
                // Connects to the machine that owns the file: the remote node for a mapped drive,
                // otherwise this computer.
                m_peerServices.Init(m_szMachine, ref szErrorMsg);
                m_szTrueLocalDrive = szPathname.Substring(0, 2);
            }

			if(m_szTrueLocalPath == "")
				szTrueLocalPathname = szPathname;
			else
				szTrueLocalPathname = m_szTrueLocalPath + szPathname.Substring(2);
			return true;
		}

        public bool BackupFileX(string szPathname,ref int iFileCount,ref string szErrorMsg)
		{
			bool bResult = false;

			string szTrueLocalPath = "";
			if(!GetTrueLocalPathname(szPathname,ref szTrueLocalPath))
				return false;

			Console.WriteLine(szPathname + " & " + szTrueLocalPath);

			// The count goes up before the send, so it matches files tried rather than files
			// stored.
			m_eventProgress(this, new BackupManagerProgressEventArgs(false, szPathname, ++iFileCount));


			string szError = "";
			bResult = m_BrowserEngine.BackupRemoteFile(m_peerServices, szTrueLocalPath, out szError);
			// A send can report success and still return an error text, so both are checked.
			if(!bResult || DDSErrors.IsError(szError))
			{
				szErrorMsg = szError;
				m_eventProgress(this, new BackupManagerProgressEventArgs(false, "Warning: Failed to send file to Network Backup", iFileCount));
			}


			return bResult;
		}
		public bool CancelOperation()
		{
			// Only sets a flag, which the scan loops check between files, so the file being sent
			// still finishes.
			m_bCancel = true;
			return true;
		}
	}
}
