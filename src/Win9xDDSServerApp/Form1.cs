using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using DDSServer;

namespace Win9xDDSServerApp
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public partial class Form1 : System.Windows.Forms.Form
	{
		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			
			m_ddsServer = new DDSServerAsync();
			m_myTimer = new System.Windows.Forms.Timer();
			string sErrorMessage = "";

			// A failed start only shows the message. The form still runs, and the server is still
			// stopped on dispose.
			if(m_ddsServer.Start(SystemInformation.ComputerName, ref sErrorMessage) == false)
				MessageBox.Show(sErrorMessage);


		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);

			// set timer to hide form window
			m_myTimer.Tick += new EventHandler(this.TimerEventProcessor);
			// A one-millisecond tick runs after the load has finished, so the hide takes effect
			// once the form is actually shown. Hiding inside load would be undone by the show that
			// follows it.
			m_myTimer.Interval = 1;
			m_myTimer.Start();
		}

		// hide form window
		private void TimerEventProcessor(Object myObject,
								  EventArgs myEventArgs)
		{
			 // The timer is stopped first so the hide runs only once.
			 m_myTimer.Stop();
			 this.Hide();
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Stop runs before the components are disposed, whether or not start succeeded.
				m_ddsServer.Stop();
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);

			this.ClientSize = new System.Drawing.Size(440, 203);
			this.Location = new System.Drawing.Point(-100, 0);
			this.Name = "Form1";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "TelroLin LANBak Win9x Server";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main()
		{
			// The mutex name is machine-wide, so a second launch finds it held and exits before
			// creating any form. The creating thread owns the mutex and keeps it until the process
			// ends.
			s_Mutex = new Mutex(true,"DDSWin9xServerApp_Mutex");
			if ((s_Mutex.WaitOne(0, false) == false))
			{
				// already one winSvrApp alive, don't start another new one
				return;
			}
			
			Application.Run(new Form1());
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			this.Hide();
			
		}
	}
}
