/*
 * Hosts the server end of remoting. InitRemoting loads DDSClientServicesServer.config from the
 * assembly's folder once, after which the remoting runtime serves the objects that file
 * configures. Start launches a worker thread that only blocks on the static m_eventListenerQuit
 * event, keeping a foreground thread alive while the service runs. Stop signals and interrupts
 * that thread and joins it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Remoting;

namespace DDSClientServices
{
	public class DDSClientRemotingServer
	{
		private Thread oThread = null;
		private bool m_bRemotingInited = false;
		/// <summary>
		/// Static, so every instance shares it; an AutoResetEvent clears itself after releasing one
		/// waiter.
		/// </summary>
		public static AutoResetEvent m_eventListenerQuit = new AutoResetEvent(false);

		public DDSClientRemotingServer()
		{
		}

		public bool InitRemoting()
		{
			if (m_bRemotingInited)
			{
				// Already inited
				return true;
			}

			bool bSuccess = false;
			try 
			{
                //Establish a communication channel
                DirectoryInfo di = new DirectoryInfo(Assembly.GetExecutingAssembly().Location);
                string szCurrentDir = di.Parent.FullName;
                String szPath = String.Format("{0}\\{1}", szCurrentDir, "DDSClientServicesServer.config");
                RemotingConfiguration.Configure(szPath);
				// The flag is set only after Configure succeeds, so a failed attempt can be
				// retried on the next call.
				m_bRemotingInited = bSuccess = true;
			}
			catch( Exception e )
			{
				Console.WriteLine( e.ToString() );
			}

			return bSuccess;
		}


		public void Start()
		{
			if (oThread != null)
			{
				//a thread is already initialized (and running)
				return;
			}

			//This is the point where we start the listener thread
			//Reset the event to FALSE (This actually does not do anything because it is already false)
			m_eventListenerQuit.Reset();

			oThread = new Thread(new ThreadStart(DDSClientRemotingServerWorker));
			oThread.Start();


			//
			//The next two lines are used to make sure that it is safe to continue after the thread has started
			//  If you have multiple threads and then exits main while two other threads are still running (or in the middle of starting)
			//  the application terminates unexpectedly
			//  These two lines are convenient but actually might cause a hanging, make sure that thread is starting.
			while (!oThread.IsAlive);
			{
				//Wait for the thread to start.
				//if your thread never seem to start, you might have the thread with you heavy lifing being called before the thread is actual ready
			}

		}

		public void Stop()
		{
			//Check thread is already initialized
			if (oThread != null)
			{
				//Signal the event, forcing the thread to quit
				m_eventListenerQuit.Set();

				// and interrupt the DDSClientRemotingServerWorker()
				oThread.Interrupt();
				
				//Optional: wait for the thread to exit
				oThread.Join();
				//Clean up resource
				oThread = null;
			}

			Trace.WriteLine( "\nDDSClientRemotingServer::Stop exiting...");
		}

		public void DDSClientRemotingServerWorker()
		{
			try
			{
				// WaitOne with no timeout always returns true, so after each Set the loop simply
				// waits again. The worker ends only when Stop's Interrupt raises
				// ThreadInterruptedException, which the empty catch absorbs.
				while (m_eventListenerQuit.WaitOne())
				{
				}

			}
			catch (Exception )
			{
			}
		}
	}
}
