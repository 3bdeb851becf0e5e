/*
 * Wraps one DDSScheduleWorker, handing it the computer name on Start and forwarding Stop to it.
 */
namespace DDSScheduler
{
	public class DDSSchedulerMain
	{
		private DDSScheduleWorker m_ddsScheduleWorker = new DDSScheduleWorker();

		public DDSSchedulerMain()
		{
		}

		public bool Start( string computerName, ref string szErrorString )
		{	
			if( Init() == false )
			{
				szErrorString = "LANBak Scheduler failed to start.";
				return false;
			}

			// Start server
			m_ddsScheduleWorker.Start( computerName );

			return true;
		}

		public void Stop()
		{
			// Cancels any running backup and joins the worker thread, so this call blocks until
			// that thread has exited.
			m_ddsScheduleWorker.Stop();
		}

		private bool Init()
		{
			return true;
		}
	}
}
