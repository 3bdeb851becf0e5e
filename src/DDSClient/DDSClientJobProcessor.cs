using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Net.Sockets;
using System.Diagnostics;
using DorsaLix;
using DBackupCommsEngine;
using DDSClientServices;
using DDSInteropServices;
using DDSSendToHelperLibrary;

namespace DDSClient
{
	/// <summary>
	/// The client service's job processor: backs up the changed files the monitor reports, one at a
	/// time, and serves the jobs other programs send over SendToIPC (backup, restore, preview, delete,
	/// file SD and info).
	/// </summary>
	public class DDSClientJobProcessor
	{
		public enum JobType
		{
			DDSClient_FileChangeJob
		}

		// Product-wide: every client encrypts and decrypts with these, so any client can restore
		// any machine's files through its own service.
		private static byte[]			s_RijnKey = { 0x4C, 0x41, 0x4E, 0x42, 0x61, 0x6B, 0x20, 0x44, 0x44, 0x53, 0x20, 0x44, 0x61, 0x74, 0x61, 0x20,
														 0x4B, 0x65, 0x79, 0x20, 0x54, 0x65, 0x6C, 0x72, 0x6F, 0x4C, 0x69, 0x6E, 0x20, 0x32, 0x30, 0x34 };
		private static byte[]			s_RijnIV = { 0x4C, 0x41, 0x4E, 0x42, 0x61, 0x6B, 0x20, 0x44, 0x44, 0x53, 0x20, 0x49, 0x56, 0x20, 0x30, 0x31 };
		private static int				s_iRetrySeconds = 10;

		private DDSClientAliveServers	m_ddsAliveServers;
		private DDSClientConfig			m_ddsClientConfig;
		private CDDSLocalInteropServicesClass m_Interop = new CDDSLocalInteropServicesClass();
		private string					m_szComputerName = "";
		private ArrayList				m_FileJobs = new ArrayList();
		private ArrayList				m_RetryJobs = new ArrayList();
		private DateTime				m_dtRetryTime = DateTime.MaxValue;
		private AutoResetEvent			m_NewJobEvent = new AutoResetEvent(false);
		private object					m_CommsLock = new object();
		private Thread					m_FileJobThread = null;
		private Thread					m_IPCThread = null;
		private volatile bool			m_bStop = false;

		public DDSClientJobProcessor(DDSClientAliveServers ddsAliveServers, DDSClientConfig ddsClientConfig)
		{
			m_ddsAliveServers = ddsAliveServers;
			m_ddsClientConfig = ddsClientConfig;
		}

		public void Start(string szComputerName)
		{
			if(m_FileJobThread != null)
				return;

			m_szComputerName = szComputerName;
			m_ddsClientConfig.LoadConfig();
			m_bStop = false;

			m_FileJobThread = new Thread(new ThreadStart(FileJobWorker));
			m_FileJobThread.Start();
			m_IPCThread = new Thread(new ThreadStart(IPCWorker));
			m_IPCThread.Start();
		}

		public void Stop()
		{
			if(m_FileJobThread == null)
				return;

			m_bStop = true;
			m_NewJobEvent.Set();
			m_FileJobThread.Join();
			m_IPCThread.Join();
			m_FileJobThread = null;
			m_IPCThread = null;

			lock(m_FileJobs.SyncRoot)
			{
				m_FileJobs.Clear();
				m_RetryJobs.Clear();
			}
		}

		/// <summary>
		/// Queues a job and returns at once; a path already waiting in the queue is not queued twice.
		/// </summary>
		public void AddNewJob(JobType jobType, string szPathname)
		{
			lock(m_FileJobs.SyncRoot)
			{
				if(m_FileJobs.Contains(szPathname))
					return;
				m_FileJobs.Add(szPathname);
			}
			m_NewJobEvent.Set();
		}

		/// <summary>
		/// The DDS name of a local file: "/a/b/c" (or "C:\a\b\c") on machine M is "$ROOT\M\a\b\c"
		/// (or "$ROOT\M\C:\a\b\c").
		/// </summary>
		public static string GetDDSPathname(string szComputerName, string szPathname)
		{
			if(szPathname.StartsWith("/"))
				return "$ROOT\\" + szComputerName + szPathname.Replace('/', '\\');
			return "$ROOT\\" + szComputerName + "\\" + szPathname;
		}

		/// <summary>
		/// Where a DDS file goes back to: "$ROOT\M\a\b\c" is "/a/b/c".
		/// </summary>
		public static string GetLocalPathname(string szDDSPathname)
		{
			string szPath = szDDSPathname.Substring(szDDSPathname.IndexOf('\\', "$ROOT\\".Length) + 1);
			return "/" + szPath.Replace('\\', '/');
		}

		private void FileJobWorker()
		{
			while(!m_bStop)
			{
				string szPathname = null;
				lock(m_FileJobs.SyncRoot)
				{
					// Files that were in use go back in the queue once the retry time has come
					if(m_RetryJobs.Count != 0 && DateTime.Now >= m_dtRetryTime)
					{
						foreach(string szRetry in m_RetryJobs)
						{
							if(!m_FileJobs.Contains(szRetry))
								m_FileJobs.Add(szRetry);
						}
						m_RetryJobs.Clear();
					}

					if(m_FileJobs.Count != 0)
					{
						szPathname = (string)m_FileJobs[0];
						m_FileJobs.RemoveAt(0);
					}
				}

				if(szPathname == null)
				{
					m_NewJobEvent.WaitOne(1000, false);
					continue;
				}

				// A copied file keeps the modified time of its source, older than its own creation
				FileInfo fileInfo = new FileInfo(szPathname);
				if(!m_ddsClientConfig.m_bBackupCopiedFiles && fileInfo.Exists && fileInfo.LastWriteTime < fileInfo.CreationTime)
					continue;

				if(BackupFile(szPathname) == DDSErrors.DDSERROR.SHARING_VIOLATION)
				{
					lock(m_FileJobs.SyncRoot)
					{
						if(!m_RetryJobs.Contains(szPathname))
							m_RetryJobs.Add(szPathname);
						m_dtRetryTime = DateTime.Now.AddSeconds(s_iRetrySeconds);
					}
				}
			}
		}

		/// <summary>
		/// Compresses and encrypts the file and sends it to the primary server when its link is not
		/// slow, else to any other; a server that refuses or is busy passes it on to the next. A server
		/// that already holds a version with the file's modified time counts as done and is sent nothing.
		/// </summary>
		public DDSErrors.DDSERROR BackupFile(string szPathname)
		{
			long lMaxSize = 0;
			long lFinalDataSize = 0;
			string szDataPathname = "";
			string szFileInfo = "";
			object objSD;
			uint uiSDSize = 0;
			bool bSharingViolation = false;

			if(!DDSDataProcessor.PreProcessDataForTransmission(szPathname, s_RijnKey, s_RijnIV, m_Interop, ref lMaxSize,
				ref szDataPathname, ref lFinalDataSize, ref szFileInfo, out objSD, ref uiSDSize, ref bSharingViolation))
			{
				if(szDataPathname != "")
					File.Delete(szDataPathname);
				if(bSharingViolation)
					return DDSErrors.DDSERROR.SHARING_VIOLATION;
				return File.Exists(szPathname) ? DDSErrors.DDSERROR.ENCRYPT_FAILED : DDSErrors.DDSERROR.FILE_NOT_FOUND;
			}

			DDSErrors.DDSERROR result = DDSErrors.DDSERROR.SERVER_NOT_FOUND;
			string szDDSPathname = GetDDSPathname(m_szComputerName, szPathname);
			string szMT = szFileInfo.Substring(szFileInfo.IndexOf("|MT=") + 4).Split('|')[0];
			ArrayList excludedIPs = new ArrayList();
			string szIP = "";
			Socket socket = null;
			bool bBusy = false;

			lock(m_CommsLock)
			{
				bool bPrimary = m_ddsAliveServers.GetPrimaryDDSServerSocketNoSlowLink(ref szIP, ref socket);
				while(bPrimary || m_ddsAliveServers.GetDDSServerSocket(ref excludedIPs, ref szIP, ref socket))
				{
					if(bPrimary)
						excludedIPs.Add(szIP);
					bPrimary = false;

					result = new DDSClientCommsEngine().DDSFileExists(socket, szDDSPathname, szMT);
					if(result != DDSErrors.DDSERROR.DDSERROR_SUCCESS)
						result = new DDSClientCommsEngine().DoBackupData(socket, szDDSPathname, szDataPathname, lFinalDataSize, szFileInfo, (byte[])objSD);
					m_ddsAliveServers.ReleaseSocket(socket);
					if(result == DDSErrors.DDSERROR.DDSERROR_SUCCESS)
						break;

					Trace.WriteLine("Backup of " + szPathname + " to " + szIP + " failed: " + DDSErrors.GetErrorString(result));
					bBusy |= (result == DDSErrors.DDSERROR.BackupDataChannelLocked);
				}
			}

			// The senders wait and try again on "The server is busy."
			if(bBusy && result != DDSErrors.DDSERROR.DDSERROR_SUCCESS)
				result = DDSErrors.DDSERROR.SERVER_BUSY;

			File.Delete(szDataPathname);
			return result;
		}

		private void IPCWorker()
		{
			SendToIPC ipc = new SendToIPC();
			if(!ipc.OpenIPC(true))
			{
				Trace.WriteLine("DDSClientJobProcessor: OpenIPC failed");
				return;
			}

			while(!m_bStop)
			{
				string szData = "";
				long lJobID = 0;
				if(!ipc.GetData(ref szData, 1000, ref lJobID))
					continue;

				string[] szFields = szData.Split('\n');
				try
				{
					if(szFields[0] == "GETFILESD_JOB")
						ipc.SetCompletionData(GetFileSD(szFields), lJobID);
					else
						ipc.SetCompletionData(DoIPCJob(szFields), lJobID);
				}
				catch(Exception e)
				{
					Trace.WriteLine(e.ToString());
					ipc.SetCompletionData(DDSErrors.GetErrorString(DDSErrors.DDSERROR.INTERNAL_ERROR), lJobID);
				}
			}

			ipc.CloseIPC();
		}

		// Fields: job, then per job: BACKUP_JOB path; *RESTORE_JOB/*PREVIEW_JOB server, DDS path, BT,
		// created ticks, modified ticks[, target]; DELETE_JOB server, DDS path, BT; INFO_JOB PrimaryServer
		private string DoIPCJob(string[] szFields)
		{
			DDSErrors.DDSERROR result = DDSErrors.DDSERROR.GENERAL_ERROR;

			switch(szFields[0])
			{
				case "BACKUP_JOB":
					result = BackupFile(szFields[1]);
					break;

				case "RESTORE_JOB":
				case "NP_RESTORE_JOB":
				case "PREVIEW_JOB":
				case "NP_PREVIEW_JOB":
				{
					string szTarget = szFields.Length > 6 ? szFields[6] : "";
					if(szTarget == "" && szFields[0].EndsWith("PREVIEW_JOB"))
					{
						szTarget = Path.GetTempFileName();
						File.Delete(szTarget);
						szTarget += "_DDS_" + szFields[2].Substring(szFields[2].LastIndexOf('\\') + 1);
					}
					else if(szTarget == "")
					{
						szTarget = GetLocalPathname(szFields[2]);
					}

					result = RestoreFile(szFields[1], szFields[2], szFields[3], szTarget, !szFields[0].StartsWith("NP_"));
					if(result == DDSErrors.DDSERROR.DDSERROR_SUCCESS)
					{
						File.SetCreationTime(szTarget, new DateTime(Convert.ToInt64(szFields[4])));
						File.SetLastWriteTime(szTarget, new DateTime(Convert.ToInt64(szFields[5])));
						return szTarget;
					}
					break;
				}

				case "DELETE_JOB":
				{
					string szIP = "";
					Socket socket = null;
					result = DDSErrors.DDSERROR.SERVER_NOT_FOUND;
					lock(m_CommsLock)
					{
						if(m_ddsAliveServers.GetNamedDDSServerSocket(szFields[1], ref szIP, ref socket))
						{
							result = new DDSClientCommsEngine().DeleteDDSFile_Local(socket, szFields[2], szFields[3], false);
							m_ddsAliveServers.ReleaseSocket(socket);
						}
					}
					break;
				}

				case "INFO_JOB":
					if(szFields[1] == "PrimaryServer")
						return m_ddsAliveServers.PrimaryServer;
					break;
			}

			return DDSErrors.GetErrorString(result);
		}

		private DDSErrors.DDSERROR RestoreFile(string szServer, string szDDSPathname, string szBackupTime, string szTarget, bool bSetPermissions)
		{
			string szIP = "";
			Socket socket = null;
			string szRawPathname = Path.GetTempFileName();
			DDSErrors.DDSERROR result = DDSErrors.DDSERROR.SERVER_NOT_FOUND;

			lock(m_CommsLock)
			{
				if(m_ddsAliveServers.GetNamedDDSServerSocket(szServer, ref szIP, ref socket))
				{
					result = new DDSClientCommsEngine().RestoreDDSFile_Local(socket, szDDSPathname, szBackupTime, szRawPathname);
					m_ddsAliveServers.ReleaseSocket(socket);
				}
			}

			if(result != DDSErrors.DDSERROR.DDSERROR_SUCCESS)
			{
				File.Delete(szRawPathname);
				return result;
			}

			return DDSDataProcessor.DecryptAndDecompressData(szRawPathname, szTarget, s_RijnKey, s_RijnIV, m_Interop, bSetPermissions);
		}

		/// <summary>
		/// The SD of a local file (one field: its path), or of a stored version (server, DDS path,
		/// BT): the SD bytes, none, or 4 bytes holding the error code.
		/// </summary>
		private byte[] GetFileSD(string[] szFields)
		{
			byte[] byteSD = new byte[0];
			DDSErrors.DDSERROR result = DDSErrors.DDSERROR.SERVER_NOT_FOUND;

			if(szFields.Length == 2)
			{
				object objSD;
				uint uiSize = 0;
				if(m_Interop.GetFileSD(szFields[1], out objSD, ref uiSize) && objSD != null)
					return (byte[])objSD;
				result = DDSErrors.DDSERROR.FILE_NOT_FOUND;
			}
			else
			{
				string szIP = "";
				Socket socket = null;
				lock(m_CommsLock)
				{
					if(m_ddsAliveServers.GetNamedDDSServerSocket(szFields[1], ref szIP, ref socket))
					{
						result = new DDSClientCommsEngine().GetFileSDData_Local(socket, szFields[2], szFields[3], ref byteSD);
						m_ddsAliveServers.ReleaseSocket(socket);
					}
				}
				if(result == DDSErrors.DDSERROR.DDSERROR_SUCCESS || byteSD.Length == 4)
					return byteSD;
			}

			return BitConverter.GetBytes((int)result);
		}
	}
}
