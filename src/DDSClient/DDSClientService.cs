/*
 * Runs DDSClientMain as a Windows service: Main hands an instance to ServiceBase.Run, OnStart
 * starts the client under this computer's name, and OnStop stops it.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;

namespace DDSClient
{
	/// <summary>
	/// The service host: runs DDSClientMain while the service runs.
	/// </summary>
	public class DDSClientService : ServiceBase
	{
		private DDSClientMain m_ddsClientMain = new DDSClientMain();

		public DDSClientService()
		{
			ServiceName = "LANBak Client Service";
		}

		protected override void OnStart(string[] args)
		{
			string szError = "";
			// A failed Start throws its message, so the service fails to start.
			if(!m_ddsClientMain.Start(SystemInformation.ComputerName, ref szError))
				throw new Exception(szError);
		}

		protected override void OnStop()
		{
			m_ddsClientMain.Stop();
		}

		public static void Main()
		{
			ServiceBase.Run(new DDSClientService());
		}
	}
}
