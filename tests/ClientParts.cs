using System;
using System.Reflection;
using DDSClient;
using DDSClientServices;
using Monitors;

namespace LANBak.Tests
{
	/// <summary>
	/// The client service's parts, started the way DDSClientMain.Start starts them after its product
	/// key check (which stays in force, so tests and tries start the parts behind it), and stopped by
	/// DDSClientMain.Stop. Needs windir (ddsclient.ini) and the LANBak Client registry key.
	/// </summary>
	public class ClientParts : IDisposable
	{
		public DDSClientMain Main = new DDSClientMain();

		public ClientParts(string szComputerName)
		{
			new DDSServerList().ClearServerList();
			Part<DDSClientUDPListener>("ddsUDPListener").Start();
			JobProcessor.Start(szComputerName);
			Part<FileSystemMonitor>("fileSystemMonitor").Start();
			AliveServers.Start();
			Part<DDSClientMiniServer>("m_ddsClientMiniServer").Start();
			Part<DDSClientRemotingServer>("m_ddsPeerRemotingServer").Start();
			Part<DDSClientRemotingServer>("m_ddsPeerRemotingServer").InitRemoting();
		}

		public DDSClientAliveServers AliveServers
		{
			get { return Part<DDSClientAliveServers>("ddsAliveServers"); }
		}

		public DDSClientJobProcessor JobProcessor
		{
			get { return Part<DDSClientJobProcessor>("ddsClientJobProcessor"); }
		}

		public T Part<T>(string szField)
		{
			return (T)typeof(DDSClientMain).GetField(szField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Main);
		}

		public void Dispose()
		{
			Main.Stop();
		}
	}
}
