/*
 * Queries and manages backup folders on the DDS servers held in one DDSClientAliveServers list,
 * which the UDP listener also receives at construction so both share it. Start starts that list
 * and loads servers from the INI list, and Refresh reloads it. Folder queries borrow a socket from
 * the list, ask a DDSBrowserCommsEngine for the folder data, put a "DDSServer=" header before it
 * and hand the socket back. Restore, backup and delete build newline-separated request strings for
 * a peer remoting service, while DeleteFolder addresses servers by IP.
 */
using System;
using System.Diagnostics;

namespace DDSClientServices
{
    public class BrowserEngine
    {

        // Our internal objects...
        DDSClientAliveServers m_ddsAliveServers = new DDSClientAliveServers();
        DDSClientUDPListener m_ddsUDPListener;

        // instantiate the engines
        public BrowserEngine()
        {

            // Created here because it needs the alive-server list that the field initializer has
            // already built.
            m_ddsUDPListener = new DDSClientUDPListener(m_ddsAliveServers);
        }

        // Start, Stop the engines
        public void Start()
        {

            m_ddsAliveServers.Start();
			m_ddsAliveServers.LoadServersFromDDSServerListINI();
        }

        public void Stop()
        {

            m_ddsAliveServers.Stop();
        }

        public bool GetActiveServers(ref string[] ActiveServers)
        {
            // return a list of active dds servers...

            return m_ddsAliveServers.GetDDSServers(ref ActiveServers);
        }


		// Reload the list of DDS servers
		public bool Refresh()
		{
			return m_ddsAliveServers.LoadServersFromDDSServerListINI();
		}

        /*
         *  GetDDSFolderData
         * 
         */

		public string GetDDSFolderData(string szFullFolderPath)
		{
			// One block per server: "DDSServer=name" on its own line, then that server's data,
			// with a newline between blocks; servers A and B returning x and y give
			// "DDSServer=A\nx\nDDSServer=B\ny", and no alive server gives "".
			string szResult="";
			try
			{
				int iIndex=0;
				string szDDSServerName="";

				System.Net.Sockets.Socket socket=null;
				// Walks every alive server in turn; iIndex carries the position between calls, so
				// it must start at 0.
				while(m_ddsAliveServers.GetNextServerSocket(ref iIndex, ref szDDSServerName, ref socket))
				{

					if(szResult != "")
					{
						szResult += "\n";
					}

					szResult += "DDSServer=" + szDDSServerName + "\n";
					

					// Each socket goes back to the alive-server list after its query, and a query that
					// throws ends that server's block only: the other servers are still asked.
					try
					{
						DBackupCommsEngine.DDSBrowserCommsEngine commsEngine = new DBackupCommsEngine.DDSBrowserCommsEngine();
						szResult += commsEngine.GetDDSFolderData(socket ,szFullFolderPath);
					}
					catch (System.Exception e)
					{
						System.Diagnostics.Trace.WriteLine("GetDDSFolderData: " + e.ToString());
					}
					m_ddsAliveServers.ReleaseSocket(socket);


				}
			}
			catch (System.Exception e)
			{
				// An exception outside the per-server query, such as one from GetNextServerSocket,
				// ends the walk, but the blocks gathered so far are still returned.
				System.Diagnostics.Trace.WriteLine("GetDDSFolderData: " + e.ToString());
			}

			System.Diagnostics.Trace.WriteLine("GetDDSFolderData exiting");

			return szResult;
		}

		/*
         *  GetNamedServerDDSFolderData
         * 
         */

		public string GetNamedServerDDSFolderData(string szFullFolderPath, string szNamedServer)
		{
            string szResult="";

			try
			{
                string szDDSServerName="";

				System.Net.Sockets.Socket socket=null;
				// Only the server matching szNamedServer is asked, so szResult is still empty at
				// the check below and no separator is ever added.
				if(m_ddsAliveServers.GetNamedDDSServerSocket(szNamedServer, ref szDDSServerName, ref socket))
				{

					if(szResult != "")
					{
						szResult += "\n";
					}

					szResult += "DDSServer=" + szDDSServerName + "\n";
					

					try
					{
						DBackupCommsEngine.DDSBrowserCommsEngine commsEngine = new DBackupCommsEngine.DDSBrowserCommsEngine();
						szResult += commsEngine.GetDDSFolderData(socket ,szFullFolderPath);
					}
					finally
					{
						m_ddsAliveServers.ReleaseSocket(socket);
					}


				}
			}
			catch (System.Exception e)
			{
				System.Diagnostics.Trace.WriteLine("GetDDSFolderData: " + e.ToString());
			}

			System.Diagnostics.Trace.WriteLine("GetDDSFolderData exiting");

			return szResult;
		}
 
		/*
         *  GetPrimaryDDSFolderData
         * 
         */

		public string GetPrimaryDDSFolderData(string szFullFolderPath)
		{
            string szResult="";

			try
			{
                string szDDSServerName="";

				System.Net.Sockets.Socket socket=null;
                // Same flow as the named query, except that the alive-server list chooses the
                // server.
                if (m_ddsAliveServers.GetPrimaryDDSServerSocket(ref szDDSServerName, ref socket))
				{

					if(szResult != "")
					{
						szResult += "\n";
					}

					szResult += "DDSServer=" + szDDSServerName + "\n";
					

					try
					{
						DBackupCommsEngine.DDSBrowserCommsEngine commsEngine = new DBackupCommsEngine.DDSBrowserCommsEngine();
						szResult += commsEngine.GetDDSFolderData(socket ,szFullFolderPath);
					}
					finally
					{
						m_ddsAliveServers.ReleaseSocket(socket);
					}


				}
			}
			catch (System.Exception e)
			{
				System.Diagnostics.Trace.WriteLine("GetDDSFolderData: " + e.ToString());
			}

			System.Diagnostics.Trace.WriteLine("GetDDSFolderData exiting");

			return szResult;
		}

        
		/*
         *  RestoreRemoteFile
         * 
         */
		public bool RestoreRemoteFile(DDSClientPeerRemotingServices remotingServices, string szDDSIP, string szFullDDSPathname, string szBackupDate,
			string szCreatedTicks, string szLastModifiedTicks, string szTargetPathname,
			bool bPreview, out string szRestoredFilename)
		{


			bool bReturn = false;

			// The fields go in this order, separated by newlines: IP, DDS path, backup date,
			// created ticks, last-modified ticks, then the target path only when it is not empty.
			string szRestoreData=szDDSIP + "\n" + szFullDDSPathname + "\n" + szBackupDate + "\n" + szCreatedTicks + "\n" + szLastModifiedTicks;

			if(szTargetPathname != "")
			{
				szRestoreData += "\n" + szTargetPathname;
			}

			// The reply carries either the restored file name or an error, and DDSErrors.IsError
			// tells them apart; the out value is set in both cases.
			szRestoredFilename = remotingServices.DDSClientPeerServices_RestoreFile(szRestoreData, bPreview);


			if(!DorsaLix.DDSErrors.IsError(szRestoredFilename))
			{
				bReturn = true;

			}
			
			return bReturn;
		}
        /*
         *  BackupRemoteFile
         * 
         */
        public bool BackupRemoteFile(DDSClientPeerRemotingServices remotingServices, string szBackupData, out string szCompletionData)
        {
			// szCompletionData keeps the reply even when it is an error.
			szCompletionData = remotingServices.DDSClientPeerServices_BackupFile(szBackupData);
			return !DorsaLix.DDSErrors.IsError(szCompletionData);
        }

        /*
         *  DeleteFile
         * 
         */
		public string DeleteFile(DDSClientPeerRemotingServices remotingServices, string szDDSIP, string szFullDDSPathname, string szBackupDate, bool bRecycle)
        {


			string szDeleteFileData = szDDSIP + "\n" + szFullDDSPathname + "\n" + szBackupDate;
			
			// The reply is returned without an error check, so the caller has to test it.
			return remotingServices.DDSClientPeerServices_DeleteFile(szDeleteFileData);
		}

		public bool DeleteFolder(string szFullDDSPath)
		{

			bool bReturn = false;
			DBackupCommsEngine.DDSBrowserCommsEngine commsEngine = new DBackupCommsEngine.DDSBrowserCommsEngine();
			
			try
			{
				int iIndex=0;
				string szIP="";
				
				// Deletes on each server in turn and stops at the first failure; with no server IP
				// at all the result stays false.
				while(m_ddsAliveServers.GetNextServerIP(ref iIndex, ref szIP))
				{
					bReturn  = commsEngine.DeleteDDSFolder(szIP ,szFullDDSPath);
					
					if(!bReturn)
					{
						break;
					}
				}
			}
			catch (System.Exception e)
			{
				// Any exception makes the result false, even if earlier servers had already
				// deleted the folder.
				System.Diagnostics.Trace.WriteLine("DeleteFolder: " + e.ToString());
				bReturn = false;
			}
			
			return bReturn;

		}


    }
}
