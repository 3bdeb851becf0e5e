/*
 * Runs the scheduler as a service, handing the machine name to one DDSSchedulerMain when the
 * service starts and stopping it when the service stops.
 */
using System.ServiceProcess;

namespace DDSScheduler
{
	/// <summary>
	/// The service host: runs DDSSchedulerMain as "LANBak Scheduler Service" (mono-service here).
	/// </summary>
	public class DDSSchedulerService : ServiceBase
	{
		/// <summary>
		/// Created with the service object, so OnStart and OnStop act on the same scheduler
		/// instance.
		/// </summary>
		private DDSSchedulerMain m_ddsSchedulerMain = new DDSSchedulerMain();

		public DDSSchedulerService()
		{
			this.ServiceName = "LANBak Scheduler Service";
		}

		static void Main()
		{
			ServiceBase.Run( new DDSSchedulerService() );
		}

		protected override void OnStart( string[] args )
		{
			string szErrorString = "";
			m_ddsSchedulerMain.Start( System.Environment.MachineName, ref szErrorString );
		}

		protected override void OnStop()
		{
			m_ddsSchedulerMain.Stop();
		}
	}
}
