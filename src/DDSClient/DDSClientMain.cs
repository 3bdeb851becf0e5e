using System;
using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;

using Monitors;
using DDSClientServices;

namespace DDSClient
{
    public class DDSClientMain
    {
        private DDSClientJobProcessor ddsClientJobProcessor;
        private DDSClientUDPListener ddsUDPListener;
        private FileSystemMonitor fileSystemMonitor = FileSystemMonitor.MakeFileSystemMonitor();
        private DDSClientAliveServers ddsAliveServers = new DDSClientAliveServers( true );
        private DDSClientConfig m_ddsClientConfig = new DDSClientConfig();
        private DDSClientMiniServer m_ddsClientMiniServer = new DDSClientMiniServer();
        private DDSClientRemotingServer m_ddsPeerRemotingServer = new DDSClientRemotingServer();


        // Construction
        public DDSClientMain()
        {
            // The job processor and UDP listener share one alive-servers instance, so servers the
            // listener records are visible to job processing.
            ddsClientJobProcessor = new DDSClientJobProcessor( ddsAliveServers, m_ddsClientConfig );
            ddsUDPListener = new DDSClientUDPListener( ddsAliveServers );

            // Set hooks (handlers) into the monitor framework
            fileSystemMonitor.FSChanged += new FileSystemMonitorOnChangedHandler( OnFSMonitorChangeDetected );
        }


        // Run
        public bool Start( string computerName, ref string szErrorString )
        {
            StartupInit initObject = new StartupInit();

            // A failed key check returns before any listener, monitor or server is started, so
            // nothing needs stopping on this path.
            if ( !initObject.Init() )
            {
                szErrorString = "Invalid product key.  Please reinstall DDS Client using the correct key.";
                return false;
            }

            // Clear the list of alive servers 
            // (no point in keeping persist data, since the servers are alive ONLY when the client app is up and running... )
            DDSServerList ddsServerList = new DDSServerList();
            // The server list is cleared before the UDP listener starts, so only servers heard
            // from in this session are listed.
            ddsServerList.ClearServerList();

            ddsUDPListener.Start();
            ddsClientJobProcessor.Start( computerName );
            fileSystemMonitor.Start();
            ddsAliveServers.Start();

            m_ddsClientMiniServer.Start();

            m_ddsPeerRemotingServer.Start();
            // InitRemoting runs only after the peer server's Start call; keep this order when
            // moving either call.
            m_ddsPeerRemotingServer.InitRemoting();

            return true;
        }
        public void Stop()
        {
            // Stop runs roughly in reverse of Start, so the peer and local servers go down before
            // the monitors and job processor they may depend on.
            m_ddsPeerRemotingServer.Stop();

            m_ddsClientMiniServer.Stop();

            ddsAliveServers.Stop();
            fileSystemMonitor.Stop();
            ddsClientJobProcessor.Stop();
            ddsUDPListener.Stop();

            // Clear the list of alive servers 
            // (no point in keeping persist data, since the servers are alive ONLY when the client app is up and running... )
            DDSServerList ddsServerList = new DDSServerList();
            ddsServerList.ClearServerList();
        }


        public void OnMonitorChangeDetected( object sender, EventArgs e )
        {
            // The result of Equals is discarded, so this handler has no effect.
            sender.Equals( fileSystemMonitor );
        }


        // File System change, Pathname change or ChangeJournal reset 
        public void OnFSMonitorChangeDetected( object sender, System.IO.FileSystemEventArgs e, string szTruePathname )
        {
            // Every change is queued as a file change job for the resolved pathname, not the raw
            // path in the event arguments.
            ddsClientJobProcessor.AddNewJob( DDSClientJobProcessor.JobType.DDSClient_FileChangeJob, szTruePathname );
        }
    }
}
