/*
 * Windows Forms front end that takes the command-line paths, waits half a second after the form
 * loads, then hands each path in turn to one SendToBackupManager and exits. The manager's ready
 * and progress events set the progress bar's range and value and the label text, pumping messages
 * so the form repaints while the backup runs on the UI thread. On NT 4 each path is first rebuilt
 * in long form; an unresolved path or a failed request stops the loop with a message box. Cancel
 * only sets the manager's flag, and the click is handled during that message pumping.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace SyvaRo
{
	public partial class Form1 : System.Windows.Forms.Form
	{

        private System.Windows.Forms.Label MainTextLabel;
        private System.Windows.Forms.Button TheCancelButton;
        private System.Windows.Forms.ProgressBar SendToProgressBar;

        /// <summary>
        /// All backups go through this one manager, which caches the mapped-drive lookup for each
        /// drive, and stops every path still to come after a Cancel.
        /// </summary>
        private SendToBackupManager m_SendToBackupManager = new SendToBackupManager(SystemInformation.ComputerName);
		
		/// <summary>
		/// Paths from the command line, kept until the timer tick starts the backups.
		/// </summary>
		private string[] m_szBackupPaths;
		private System.Windows.Forms.PictureBox IconPictureBox;
		private System.Windows.Forms.Timer m_myTimer = new System.Windows.Forms.Timer();

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// True on NT-family Windows with major version 4 or lower; only then does
		/// ConvertShortToLongNames rebuild paths.
		/// </summary>
		private bool m_bNT4 = false;

		public Form1(string[] szPaths)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			m_SendToBackupManager.m_eventReadyToBackup += new BMReadyEventHandler(OnBMReadyEvent);
			m_SendToBackupManager.m_eventProgress += new BMProgressEventHandler(OnBMProgressEvent);

			m_szBackupPaths = szPaths;
			OperatingSystem os = Environment.OSVersion;
			m_bNT4 = (os.Platform == PlatformID.Win32NT && os.Version.Major <= 4);
		}

        protected override void OnLoad(System.EventArgs e)
        {
			base.OnLoad(e);
			m_myTimer.Tick += new EventHandler(TimerEventProcessor);
			m_myTimer.Interval = 500; // In milliseconds
			m_myTimer.Start();
		}

		private void TimerEventProcessor(Object myObject, EventArgs myEventArgs)
		{
			// Stopped first so the tick runs once; the backup loop pumps messages and could
			// otherwise re-enter this handler.
			m_myTimer.Stop();

			foreach(string szPath in m_szBackupPaths)
			{
				string szErrorMsg = "";
				string szLongPath = ConvertShortToLongNames(szPath);
				if(szLongPath != "")
                {
					if(!m_SendToBackupManager.DoBackupRequest(szLongPath,ref szErrorMsg))
					{
						MessageBox.Show("Warning: Failed to send all the data to LANBak Network.\r\n\r\n" + szErrorMsg,"LANBak Send-to");
						break;
					}
				}else{
					MessageBox.Show("Limiting backup due to command line restrictions.","LANBak Send-to");
					break;
				}
			}
			// Exits whether the loop finished, failed or was cancelled.
			Application.Exit();

		}

		private string ConvertShortToLongNames(string szShort)
		{
			// Windows NT 4.0 has a long bug that will prevent reading of long
			// path names from Explorer, so use the Explorer 5.0 + way of reading
			// the path to bypass this.
			if(!m_bNT4)
			{
				return szShort;
			}

			string szWork = szShort;
			string[] szParts;
			string szPath;
			int i;
			char[] szSplitters = new char[2] {System.IO.Path.DirectorySeparatorChar,
											  System.IO.Path.AltDirectorySeparatorChar };
			szParts = szWork.Split(szSplitters);
			if(szParts.Length == 0)
			{
				return szShort;
			}

			szPath = szParts[0] + System.IO.Path.DirectorySeparatorChar;
            if (szParts.Length > 1)
			{
				for(i=1; i < szParts.Length; i++)
                {
					// Uses the segment as a pattern in the folder built so far and keeps the first
					// match's full path, so "C:\PROGRA~1" becomes "C:\Program Files" for the next
					// step.
					string[] szEntries = System.IO.Directory.GetFileSystemEntries(szPath,szParts[i]);
					if(szEntries.Length == 0)
						return "";
					szPath = szEntries[0];
                }
            }
			return szPath;
		}

        public void OnBMReadyEvent(object sender, BackupManagerReadyEventArgs e) 
        {
            SendToProgressBar.Value = 0;
            SendToProgressBar.Maximum = e.m_iTotalFileCount;
            Application.DoEvents();
        }

        public void OnBMProgressEvent(object sender, BackupManagerProgressEventArgs e) 
        {    
            MainTextLabel.Text = e.m_szMsg;
            SendToProgressBar.Value = e.m_iFileCount;
            Application.DoEvents();
        }

        protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        [STAThread]
		static void Main(string[] args)
        {
			// Only the first argument is tested; with none, or an empty first one, no form is
			// shown.
			string szArg1 = "";
			foreach(string szData in args)
			{
				szArg1 = szData;
				break;
			}
            if (szArg1 != "")
            {
                Application.Run(new Form1(args));
            }
		}

		private void TheCancelButton_Click(object sender, System.EventArgs e)
		{
			m_SendToBackupManager.CancelOperation();
		}
	}
}
