/*
 * Edits the settings of a Windows backup service, which are kept under one HKEY_LOCAL_MACHINE key,
 * and starts or stops that service. Main lets only Administrators open the form. The constructor
 * loads the registry values into the controls and keeps their concatenation in m_szOrgData. On OK
 * the same concatenation is built again, and only when it differs does WriteNewDataToReg validate,
 * move the backup folder if its path changed, write the key and restart a running service. Start
 * and Stop send the request, and a one-second timer polls until the state flips; the Notifications
 * tab keeps a recipient list that is stored joined by semicolons and can be tried with a test
 * e-mail.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Security.Principal;
using System.Threading;
using System.Web.Mail;
using Microsoft.Win32;

namespace DDSServerManager
{

	public class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// Bound to the service by its name. CanStop serves throughout as the test for running, and
		/// Refresh is called before reading it because the controller caches the status.
		/// </summary>
		private System.ServiceProcess.ServiceController		m_ServiceController = new System.ServiceProcess.ServiceController("LANBak Server Service");
		/// <summary>
		/// Concatenation of every setting's text as loaded, in the order m_OKButton_Click rebuilds
		/// it, so one string compare tells whether anything changed.
		/// </summary>
		private string												m_szOrgData  = "";
		/// <summary>
		/// Backup folder as loaded; WriteNewDataToReg compares it with the text box to decide
		/// whether the folder must be moved.
		/// </summary>
		private string												m_szOrgDDSPath = "";
		/// <summary>
		/// Drives the wait after Start or Stop; only the button handlers start it, and
		/// TimerEventProcessor stops it.
		/// </summary>
		private System.Windows.Forms.Timer							m_myTimer = new System.Windows.Forms.Timer();
		/// <summary>
		/// Tells TimerEventProcessor which transition it is waiting for: true waits for the service
		/// to stop, false waits for it to run.
		/// </summary>
		private bool												m_bStopping = false;
		private System.Windows.Forms.TabControl m_tabControl;
		private System.Windows.Forms.TabPage tabPageDatabase;
		private System.Windows.Forms.TabPage tabPageAbout;


		private System.Windows.Forms.TextBox m_locationTB;
		private System.Windows.Forms.Label m_locationLabel;
		private System.Windows.Forms.Button m_LocationBrowseButton;
		private System.Windows.Forms.Label m_MaxSizePercentLabel;
		private System.Windows.Forms.TextBox m_MFDS_TB;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label m_ServerStatusLabel;
		private System.Windows.Forms.Label m_AboutLabel1;
		private System.Windows.Forms.Label m_AboutLabel2;
		private System.Windows.Forms.Label m_AboutLabel3;
		private System.Windows.Forms.Button m_OKButton;
		private System.Windows.Forms.Button m_CancelButton;
		private System.Windows.Forms.Button m_StopButton;
		private System.Windows.Forms.Button m_StartButton;
		private System.Windows.Forms.ProgressBar m_ProgressBar;
		private System.Windows.Forms.Label m_InfoLabel;
		private System.Windows.Forms.TabPage tabLicenseKey;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox LicenseKeyTB;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.TextBox m_MaxVersionsTB;
		private System.Windows.Forms.Label label7;
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.TabPage tabPageNotifications;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.ListBox NotificationRecipeintsLB;
		private System.Windows.Forms.Button AddRecipientButton;
		private System.Windows.Forms.Button RemoveRecipientButton;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.TextBox FromDomainTB;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.TextBox SMTPServerTB;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button TestButton;
		
		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			
			InitializeComponent();

			// Fills the controls and the m_szOrgData snapshot before the status is shown.
			InitFromRegistry();
			SetServiceStatus();


			// The key is shown read-only here, but its text is still part of the snapshot and is
			// written back on save.
			LicenseKeyTB.Enabled	= false;
			LicenseKeyTB.ReadOnly	= true;

			m_myTimer.Tick += new EventHandler (TimerEventProcessor);
			// One-second poll; the timer is not started here, only by the Start and Stop buttons.
			m_myTimer.Interval = 1000;
		}

	
		/// <summary>
		/// Runs once a second while a start or stop is pending. It re-reads the status and, once
		/// CanStop matches the requested state, stops the timer, updates the label and buttons and
		/// restores the cursor; until then it keeps polling.
		/// </summary>
		private void TimerEventProcessor(Object myObject,EventArgs myEventArgs)
		{
			m_ServiceController.Refresh();
			
			if(m_bStopping)
			{
				if(m_ServiceController.CanStop == false)
				{
					m_myTimer.Stop();
					SetServiceStatus();
					Cursor.Current = Cursors.Default;
				}
				
			}
			else
			{
				if(m_ServiceController.CanStop == true)
				{
					m_myTimer.Stop();
					SetServiceStatus();
					Cursor.Current = Cursors.Default;
				}
			}
		}

		/// <summary>
		/// Reads each setting from the key, opened read-only, into its control. Any exception skips
		/// the rest and disables OK, Start and Stop; an absent key makes OpenSubKey return null and
		/// the first GetValue throw. The return value reports success.
		/// </summary>
		private bool InitFromRegistry()
		{
			bool bRetValue = false;

			try
			{
				string	szKey		= @"Software\TelroLin Software\LANBak\LANBak Server\";
				bool		bWritable	= false;
				string	szDDSPathValue		="DDSPath";
				object	obj		= string.Empty;
				RegistryKey key	= Registry.LocalMachine.OpenSubKey( szKey, bWritable);

				// Get the DDS path

				obj = key.GetValue(szDDSPathValue);

				if(obj != null)
				{
					m_szOrgDDSPath = m_locationTB.Text = obj.ToString();
				}

				// An absent or empty path value falls back to C:\LBD_DEMO, which then also counts
				// as the loaded path.
				if(m_szOrgDDSPath == "")
				{
					m_szOrgDDSPath = m_locationTB.Text ="C:\\LBD_DEMO";
				}

				// Get the MFDS

				obj = key.GetValue("DDSMinFreeSpaceMBytes");
				// Unlike the optional values, this one and DDSMaxPreviousVersions are expected to
				// exist; ToString on a missing value throws into the catch.
				m_MFDS_TB.Text = obj.ToString();

				// Get the license key

				obj = key.GetValue("LicenseKey");

				if(obj != null)
				{
					LicenseKeyTB.Text = obj.ToString();
				}

				// Get the number of previous versions

				obj = key.GetValue("DDSMaxPreviousVersions");
				m_MaxVersionsTB.Text = obj.ToString();

				// Notification domain

				obj = key.GetValue("NotificationDomain");

				if(obj != null)
				{
					FromDomainTB.Text = obj.ToString();
				}

				// Notification SMTP server

				obj = key.GetValue("SMTPServer");

				if(obj != null)
				{
					SMTPServerTB.Text = obj.ToString();
				}

				// Notification e-mail recipients

				
				string szNoti = "";

				// The stored list is split on ';' and blank pieces are dropped, so "a@x; ;b@y;"
				// shows two entries, a@x and b@y.
				obj = key.GetValue("NotificationToEMailAddresses");

				if(obj != null)
				{
					// The raw string goes into the snapshot, not the cleaned list. It matches the
					// rebuilt list only when it was stored as entries each followed by ';', which
					// is the form this class writes.
					szNoti = obj.ToString();
					
					char[] splitter = {';'};

					string[] aRecip = obj.ToString().Split(splitter);

					foreach(string szPerson in aRecip)
					{
						string s1 = szPerson.Trim();
						if(s1 != "")
						{
							NotificationRecipeintsLB.Items.Add(s1);
						}
					}
				}


				key.Close();

				// The order must stay identical to szNewData in m_OKButton_Click, or unchanged
				// settings would compare as changed.
				m_szOrgData =	m_locationTB.Text +
					m_MFDS_TB.Text +
					LicenseKeyTB.Text +
					m_MaxVersionsTB.Text +
					FromDomainTB.Text +
					SMTPServerTB.Text +
					szNoti;

				bRetValue = true;

			}
			catch
			{
				m_OKButton.Enabled		= false;
				m_StopButton.Enabled	= false;
				m_StartButton.Enabled	= false;
				
			}

			return bRetValue;
		}

		/// <summary>
		/// Returns false without writing anything when a check fails. Every check comes before
		/// the backup set is moved.
		/// </summary>
		private bool WriteNewDataToReg()
		{
			// Validate the minimum size first.

			int iResult = 0;
			try
			{
				// Text that cannot be parsed leaves iResult at 0, which the check below refuses.
				iResult = Convert.ToInt32( m_MFDS_TB.Text );
			}
			catch
			{
			}

			// Values up to 199, and text that is not a number, are refused, and the box is reset
			// to the lowest accepted value, 200.
			if(iResult < 200)
			{
				MessageBox.Show("Minimum free disk space to maintain must be greater than 199 MB.");
				m_MFDS_TB.Text = "200";
				return false;
			}

			// An empty From address is allowed; a non-empty one must contain '@'. TabPages[1] is
			// the Notifications page, the second page added.
			if((FromDomainTB.Text != "") && (FromDomainTB.Text.IndexOf("@") == -1))
			{
				MessageBox.Show("'From' domain must include a '@' e.g. lanbak@backup.example");
				m_tabControl.SelectedTab = m_tabControl.TabPages[1];
				return false;
			}

			// Validate the number of previous versions; text that is not a number is refused too.

			int iVersions = -1;
			// Starts at -1 so that text which fails to parse falls outside 0..10.
			try
			{
				iVersions = Convert.ToInt32( m_MaxVersionsTB.Text );
			}
			catch
			{
			}

			if(iVersions < 0 ||iVersions > 10)
			{
				MessageBox.Show("Number of previous versions keep must be between 0 and 10.");
				return false;
			}

			// Paths are compared case-insensitively, so a change of letter case alone moves
			// nothing. When the old folder no longer exists, the new path is only saved.
			if(string.Compare(m_szOrgDDSPath,m_locationTB.Text,true) != 0)
			{
				if( Directory.Exists(m_szOrgDDSPath))
				{
					m_ProgressBar.Visible	= true;
					m_ProgressBar.Value = 0;
					// Maximum starts at 0 because pass 0 adds each folder's entry count to it.
					m_ProgressBar.Maximum = 0;

					m_InfoLabel.Visible = true;
					m_InfoLabel.Text = "Preparing to move backup set...please wait...";

					// Pass 0 only counts, pass 1 copies or moves, and pass 2 deletes the source
					// files. Each pass must succeed before the next one starts, and a failure
					// returns before the registry is written.
					if(MoveBackupSet(m_szOrgDDSPath, m_locationTB.Text,0) == false)
					{
						MessageBox.Show("Failed to move the backup set - check that there is enough space on the target drive.");
						return false;
					}

					m_InfoLabel.Text = "Moving backup set...please wait...";
					Application.DoEvents();
					
					if(MoveBackupSet(m_szOrgDDSPath, m_locationTB.Text,1) == false)
					{
						MessageBox.Show("Failed to move the backup set - check that there is enough space on the target drive.");
						return false;
					}

					m_ProgressBar.Value = 0;
					m_InfoLabel.Text = "Cleaning up...please wait...";
					Application.DoEvents();
					
					if(MoveBackupSet(m_szOrgDDSPath, m_locationTB.Text,2) == false)
					{
						MessageBox.Show("Failed to move the backup set - check that there is enough space on the target drive.");
						return false;
					}

					try
					{
						// Removes the emptied source tree. Errors are ignored, including the case
						// where a same-drive move has already taken the folder away.
						Directory.Delete(m_szOrgDDSPath,true);
					}
					catch
					{
					}

					MessageBox.Show("Backup data moved successfully.");
				}
			}

			string	szKey		= @"Software\TelroLin Software\LANBak\LANBak Server\";
			bool		bWritable	= true;
			// Opening HKEY_LOCAL_MACHINE for writing needs administrative rights, which Main
			// checks for. If the key is absent, key is null and the first SetValue throws into the
			// catch in m_OKButton_Click.
			RegistryKey key	= Registry.LocalMachine.OpenSubKey(szKey, bWritable);

			key.SetValue("DDSPath", m_locationTB.Text);
			key.SetValue("DDSMinFreeSpaceMBytes", m_MFDS_TB.Text);
			key.SetValue("LicenseKey", LicenseKeyTB.Text);

			// Save the DDS settings to the registry

			key.SetValue("DDSMaxPreviousVersions", Convert.ToUInt32(m_MaxVersionsTB.Text));

			// Each recipient is followed by ';', so a@x and b@y are stored as "a@x;b@y;" and an
			// empty list as an empty string.
			string szNotiList = "";
			foreach(string szName in NotificationRecipeintsLB.Items)
			{
				szNotiList += szName + ";";
			}

			key.SetValue("NotificationToEMailAddresses", szNotiList);
			key.SetValue("NotificationDomain", FromDomainTB.Text);
			key.SetValue("SMTPServer", SMTPServerTB.Text);
			key.Close();

			return true;
		}

		/// <summary>
		/// Runs one pass of a folder move, chosen by iState: 0 counts, 1 copies or moves, 2
		/// deletes. A source and destination on the same drive letter, with neither a UNC path,
		/// take the single-move branch; any error shows a message and returns false.
		/// </summary>
		public bool MoveBackupSet(string sourceDir, string destination,int iState)
		{
			bool bRetValue = true;

			try
			{
				// The first three characters name the destination drive, e.g. "D:\" from
				// "D:\Data\LBD_DEMO". A destination shorter than three characters throws into the
				// catch below.
				string szDrive = destination.Substring(0,3);
				
				// If the source dir is local OR the drive letters dont equal we need to copy the files and
				// remove the old ones.
				
				if(	(sourceDir.StartsWith(szDrive) == false)	||
					(sourceDir.StartsWith("\\") == true)		||
					(destination.StartsWith("\\") == true))
				{
					// Get the file names from the source

					string[] aDirEntries =  System.IO.Directory.GetFileSystemEntries(sourceDir);

					// Copy the file entries to the destination

					foreach( string szEntry in aDirEntries)
					{
						// The destination folder is created only in the copy pass, and only once
						// the source has at least one entry.
						if(iState == 1)
						{
							if(Directory.Exists(destination) == false)
							{
								Directory.CreateDirectory(destination);
							}
						}
						
						if(Directory.Exists(szEntry) == true)
						{
							// Recurses with the same iState, so each pass walks the whole tree.
							// Each level adds its own entry count to the progress bar. A failure
							// in a subfolder fails the pass, so no source file is deleted after a
							// copy that did not succeed.
							if(MoveBackupSet(szEntry, destination + "\\" + Path.GetFileName(szEntry),iState) == false)
							{
								return false;
							}
						}
						else
						{
							if(iState == 1)
							{
								// File.Copy without overwrite throws when the target file already
								// exists, which fails the pass.
								System.IO.File.Copy(szEntry, destination + "\\" + Path.GetFileName(szEntry));
							}
							else if(iState == 2)
							{
								System.IO.File.Delete(szEntry);
							}
						}
					}

					if(iState == 0)
					{
						// Pass 0 sums the entry counts over the whole tree into Maximum, and
						// passes 1 and 2 add the same counts to Value, so on an unchanged tree
						// each of those passes ends exactly at Maximum.
						m_ProgressBar.Maximum += aDirEntries.Length;
					}
					else
					{
						m_ProgressBar.Value += aDirEntries.Length;
					}

					Application.DoEvents();

					return true;
					
				}
				else
				{
					// On the same drive, passes 0 and 2 do nothing and pass 1 moves the whole
					// folder in one step, e.g. C:\LBD_DEMO to C:\New\LBD_DEMO. The progress bar
					// stays at Maximum 0.
					if(iState == 1)
					{
						// Its the same drive just do a quick move

						if(	Directory.Exists(destination) == false &&
							Directory.Exists(sourceDir) == true)
						{

							try
							{
								// Directory.Move needs the destination to be absent, which the
								// test above ensures.
								Directory.Move(sourceDir,destination);
							}
							catch
							{
								MessageBox.Show("Move was unsuccessful.\nMake sure the directory is not in use or try a reboot.", "Error");
								return false;
							}
						}
						else
						{
							MessageBox.Show("Destination already exists or source dir does not exist, cannot move.", "Error");
							return false;
						}

					}
				}

			}
			catch
			{
				MessageBox.Show("There has been a problem moving the backup set.", "Error");
				bRetValue = false;
			}
		
			return bRetValue;
		}

		private bool MoveDatabase(string szCurrentFolder, string szNewFolder)
		{
			bool bRetValue = false;
			bool bStopped = false;

			
			if(m_ServiceController.CanStop == true)
			{
				m_ServiceController.Stop();

				while(m_ServiceController.CanStop == true)
				{
					Thread.Sleep(1000);
					m_ServiceController.Refresh();

				}

				bStopped = true;
			}

			ArrayList aFiles = new ArrayList();

			EnumDDSFiles(szCurrentFolder, ref aFiles);

			m_ProgressBar.Visible	= true;
			m_ProgressBar.Value		= 0;
			m_ProgressBar.Maximum	= aFiles.Count;

			m_InfoLabel.Visible = true;
			m_InfoLabel.Text = "Moving database...please wait...";
			
			Application.DoEvents();
			
			try
			{
				foreach(string szFileName in aFiles)
				{
					File.Copy( szCurrentFolder + "\\" + szFileName, szNewFolder + "\\" + szFileName);
					m_ProgressBar.Value = (m_ProgressBar.Value + 1);
					Application.DoEvents();
				}

				foreach(string szFileName in aFiles)
				{
					File.Delete( szCurrentFolder + "\\" + szFileName);
				}
						
				bRetValue = true;
			}
			catch
			{
			}

			m_InfoLabel.Visible		= false;
			m_ProgressBar.Visible	= false;


			if(bStopped == true)
			{
				m_ServiceController.Start();

				while(m_ServiceController.CanStop == false)
				{
					Thread.Sleep(1000);
					m_ServiceController.Refresh();
				}
				
			}

			return bRetValue;

		}

		private void EnumDDSFiles( string szDDSDir, ref ArrayList aFiles )
		{
			try
			{
				string[] aFileNames;

				aFileNames = Directory.GetFiles( szDDSDir, "*.dds" );

				System.IO.FileInfo Info;

				foreach( string szFileName in aFileNames )
				{
					Info = new System.IO.FileInfo(szFileName);

					int iLastIndex = Info.FullName.LastIndexOf("\\");

					if(iLastIndex != -1)
					{
						aFiles.Add( Info.FullName.Substring(iLastIndex + 1));
					}
				}

				aFileNames = Directory.GetFiles( szDDSDir, "*.fdb" );

				foreach( string szFileName in aFileNames )
				{
					Info = new System.IO.FileInfo(szFileName);

					int iLastIndex = Info.FullName.LastIndexOf("\\");

					if(iLastIndex != -1)
					{
						aFiles.Add( Info.FullName.Substring(iLastIndex + 1));
					}
				}
			}
			catch
			{
				aFiles.Clear();
			}

		}

		/// <summary>
		/// Shows running or stopped and enables only the button that applies. Any error, such as a
		/// missing service, is ignored and leaves the controls as they were.
		/// </summary>
		private void SetServiceStatus()
		{
			try
			{
				m_ServiceController.Refresh();
				
				if(m_ServiceController.CanStop == true)
				{
					m_ServerStatusLabel.Text = "Running.";
					m_StartButton.Enabled = false;
					m_StopButton.Enabled = true;
				}
				else
				{
					m_ServerStatusLabel.Text = "Stopped.";
					m_StartButton.Enabled = true;
					m_StopButton.Enabled = false;
				}
			}
			catch
			{
				
			}
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.m_tabControl = new System.Windows.Forms.TabControl();
			this.tabPageDatabase = new System.Windows.Forms.TabPage();
			this.label1 = new System.Windows.Forms.Label();
			this.m_InfoLabel = new System.Windows.Forms.Label();
			this.m_ProgressBar = new System.Windows.Forms.ProgressBar();
			this.m_MFDS_TB = new System.Windows.Forms.TextBox();
			this.m_MaxSizePercentLabel = new System.Windows.Forms.Label();
			this.m_LocationBrowseButton = new System.Windows.Forms.Button();
			this.m_locationLabel = new System.Windows.Forms.Label();
			this.m_locationTB = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.m_MaxVersionsTB = new System.Windows.Forms.TextBox();
			this.label7 = new System.Windows.Forms.Label();
			this.tabPageNotifications = new System.Windows.Forms.TabPage();
			this.TestButton = new System.Windows.Forms.Button();
			this.label11 = new System.Windows.Forms.Label();
			this.FromDomainTB = new System.Windows.Forms.TextBox();
			this.label10 = new System.Windows.Forms.Label();
			this.RemoveRecipientButton = new System.Windows.Forms.Button();
			this.AddRecipientButton = new System.Windows.Forms.Button();
			this.NotificationRecipeintsLB = new System.Windows.Forms.ListBox();
			this.label9 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.SMTPServerTB = new System.Windows.Forms.TextBox();
			this.tabLicenseKey = new System.Windows.Forms.TabPage();
			this.LicenseKeyTB = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.tabPageAbout = new System.Windows.Forms.TabPage();
			this.label5 = new System.Windows.Forms.Label();
			this.m_AboutLabel3 = new System.Windows.Forms.Label();
			this.m_AboutLabel2 = new System.Windows.Forms.Label();
			this.m_AboutLabel1 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.m_ServerStatusLabel = new System.Windows.Forms.Label();
			this.m_OKButton = new System.Windows.Forms.Button();
			this.m_CancelButton = new System.Windows.Forms.Button();
			this.m_StopButton = new System.Windows.Forms.Button();
			this.m_StartButton = new System.Windows.Forms.Button();
			this.m_tabControl.SuspendLayout();
			this.tabPageDatabase.SuspendLayout();
			this.tabPageNotifications.SuspendLayout();
			this.tabLicenseKey.SuspendLayout();
			this.tabPageAbout.SuspendLayout();
			this.SuspendLayout();
			// 
			// m_tabControl
			// 
			this.m_tabControl.Controls.Add(this.tabPageDatabase);
			this.m_tabControl.Controls.Add(this.tabPageNotifications);
			this.m_tabControl.Controls.Add(this.tabLicenseKey);
			this.m_tabControl.Controls.Add(this.tabPageAbout);
			this.m_tabControl.Location = new System.Drawing.Point(8, 32);
			this.m_tabControl.Name = "m_tabControl";
			this.m_tabControl.SelectedIndex = 0;
			this.m_tabControl.Size = new System.Drawing.Size(320, 352);
			this.m_tabControl.TabIndex = 0;
			// 
			// tabPageDatabase
			// 
			this.tabPageDatabase.Controls.Add(this.label1);
			this.tabPageDatabase.Controls.Add(this.m_InfoLabel);
			this.tabPageDatabase.Controls.Add(this.m_ProgressBar);
			this.tabPageDatabase.Controls.Add(this.m_MFDS_TB);
			this.tabPageDatabase.Controls.Add(this.m_MaxSizePercentLabel);
			this.tabPageDatabase.Controls.Add(this.m_LocationBrowseButton);
			this.tabPageDatabase.Controls.Add(this.m_locationLabel);
			this.tabPageDatabase.Controls.Add(this.m_locationTB);
			this.tabPageDatabase.Controls.Add(this.label6);
			this.tabPageDatabase.Controls.Add(this.m_MaxVersionsTB);
			this.tabPageDatabase.Controls.Add(this.label7);
			this.tabPageDatabase.Location = new System.Drawing.Point(4, 22);
			this.tabPageDatabase.Name = "tabPageDatabase";
			this.tabPageDatabase.Size = new System.Drawing.Size(312, 326);
			this.tabPageDatabase.TabIndex = 0;
			this.tabPageDatabase.Text = "Settings";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(96, 132);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(88, 16);
			this.label1.TabIndex = 9;
			this.label1.Text = "MB";
			// 
			// m_InfoLabel
			// 
			this.m_InfoLabel.Location = new System.Drawing.Point(24, 224);
			this.m_InfoLabel.Name = "m_InfoLabel";
			this.m_InfoLabel.Size = new System.Drawing.Size(264, 16);
			this.m_InfoLabel.TabIndex = 8;
			this.m_InfoLabel.Visible = false;
			// 
			// m_ProgressBar
			// 
			this.m_ProgressBar.Location = new System.Drawing.Point(24, 248);
			this.m_ProgressBar.Name = "m_ProgressBar";
			this.m_ProgressBar.Size = new System.Drawing.Size(264, 8);
			this.m_ProgressBar.TabIndex = 7;
			this.m_ProgressBar.Visible = false;
			// 
			// m_MFDS_TB
			// 
			this.m_MFDS_TB.Location = new System.Drawing.Point(8, 128);
			this.m_MFDS_TB.Name = "m_MFDS_TB";
			this.m_MFDS_TB.Size = new System.Drawing.Size(80, 20);
			this.m_MFDS_TB.TabIndex = 4;
			this.m_MFDS_TB.Text = "";
			// 
			// m_MaxSizePercentLabel
			// 
			this.m_MaxSizePercentLabel.Location = new System.Drawing.Point(8, 104);
			this.m_MaxSizePercentLabel.Name = "m_MaxSizePercentLabel";
			this.m_MaxSizePercentLabel.Size = new System.Drawing.Size(272, 16);
			this.m_MaxSizePercentLabel.TabIndex = 3;
			this.m_MaxSizePercentLabel.Text = "Minimum free disk space to maintain on backup drive ";
			// 
			// m_LocationBrowseButton
			// 
			this.m_LocationBrowseButton.Location = new System.Drawing.Point(264, 56);
			this.m_LocationBrowseButton.Name = "m_LocationBrowseButton";
			this.m_LocationBrowseButton.Size = new System.Drawing.Size(32, 16);
			this.m_LocationBrowseButton.TabIndex = 2;
			this.m_LocationBrowseButton.Text = "...";
			this.m_LocationBrowseButton.Click += new System.EventHandler(this.m_LocationBrowseButton_Click);
			// 
			// m_locationLabel
			// 
			this.m_locationLabel.Location = new System.Drawing.Point(8, 16);
			this.m_locationLabel.Name = "m_locationLabel";
			this.m_locationLabel.Size = new System.Drawing.Size(288, 16);
			this.m_locationLabel.TabIndex = 1;
			this.m_locationLabel.Text = "Location where LANBak Server will store backup data";
			// 
			// m_locationTB
			// 
			this.m_locationTB.Location = new System.Drawing.Point(8, 56);
			this.m_locationTB.Name = "m_locationTB";
			this.m_locationTB.ReadOnly = true;
			this.m_locationTB.Size = new System.Drawing.Size(248, 20);
			this.m_locationTB.TabIndex = 0;
			this.m_locationTB.Text = "";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(8, 160);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(280, 16);
			this.label6.TabIndex = 5;
			this.label6.Text = "Maximum previous file versions to keep (0..10)";
			// 
			// m_MaxVersionsTB
			// 
			this.m_MaxVersionsTB.Location = new System.Drawing.Point(8, 184);
			this.m_MaxVersionsTB.Name = "m_MaxVersionsTB";
			this.m_MaxVersionsTB.Size = new System.Drawing.Size(80, 20);
			this.m_MaxVersionsTB.TabIndex = 4;
			this.m_MaxVersionsTB.Text = "";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(8, 32);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(288, 16);
			this.label7.TabIndex = 1;
			this.label7.Text = "(to change press the ... button)";
			// 
			// tabPageNotifications
			// 
			this.tabPageNotifications.Controls.Add(this.TestButton);
			this.tabPageNotifications.Controls.Add(this.label11);
			this.tabPageNotifications.Controls.Add(this.FromDomainTB);
			this.tabPageNotifications.Controls.Add(this.label10);
			this.tabPageNotifications.Controls.Add(this.RemoveRecipientButton);
			this.tabPageNotifications.Controls.Add(this.AddRecipientButton);
			this.tabPageNotifications.Controls.Add(this.NotificationRecipeintsLB);
			this.tabPageNotifications.Controls.Add(this.label9);
			this.tabPageNotifications.Controls.Add(this.label8);
			this.tabPageNotifications.Controls.Add(this.SMTPServerTB);
			this.tabPageNotifications.Location = new System.Drawing.Point(4, 22);
			this.tabPageNotifications.Name = "tabPageNotifications";
			this.tabPageNotifications.Size = new System.Drawing.Size(312, 326);
			this.tabPageNotifications.TabIndex = 3;
			this.tabPageNotifications.Text = "Notifications";
			this.tabPageNotifications.Click += new System.EventHandler(this.tabPageNotifications_Click);
			// 
			// TestButton
			// 
			this.TestButton.Location = new System.Drawing.Point(232, 152);
			this.TestButton.Name = "TestButton";
			this.TestButton.TabIndex = 8;
			this.TestButton.Text = "Test";
			this.TestButton.Click += new System.EventHandler(this.TestButton_Click);
			// 
			// label11
			// 
			this.label11.Location = new System.Drawing.Point(8, 256);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(296, 16);
			this.label11.TabIndex = 7;
			this.label11.Text = "SMTP Server (optional)";
			// 
			// FromDomainTB
			// 
			this.FromDomainTB.Location = new System.Drawing.Point(8, 216);
			this.FromDomainTB.Name = "FromDomainTB";
			this.FromDomainTB.Size = new System.Drawing.Size(296, 20);
			this.FromDomainTB.TabIndex = 6;
			this.FromDomainTB.Text = "";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(8, 192);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(296, 16);
			this.label10.TabIndex = 5;
			this.label10.Text = "\'From\' address";
			// 
			// RemoveRecipientButton
			// 
			this.RemoveRecipientButton.Enabled = false;
			this.RemoveRecipientButton.Location = new System.Drawing.Point(232, 112);
			this.RemoveRecipientButton.Name = "RemoveRecipientButton";
			this.RemoveRecipientButton.TabIndex = 4;
			this.RemoveRecipientButton.Text = "Remove";
			this.RemoveRecipientButton.Click += new System.EventHandler(this.RemoveRecipientButton_Click);
			// 
			// AddRecipientButton
			// 
			this.AddRecipientButton.Location = new System.Drawing.Point(232, 80);
			this.AddRecipientButton.Name = "AddRecipientButton";
			this.AddRecipientButton.TabIndex = 3;
			this.AddRecipientButton.Text = "Add";
			this.AddRecipientButton.Click += new System.EventHandler(this.AddRecipientButton_Click);
			// 
			// NotificationRecipeintsLB
			// 
			this.NotificationRecipeintsLB.Location = new System.Drawing.Point(8, 80);
			this.NotificationRecipeintsLB.Name = "NotificationRecipeintsLB";
			this.NotificationRecipeintsLB.Size = new System.Drawing.Size(216, 95);
			this.NotificationRecipeintsLB.TabIndex = 2;
			this.NotificationRecipeintsLB.SelectedIndexChanged += new System.EventHandler(this.NotificationRecipeintsLB_SelectedIndexChanged);
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(8, 56);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(296, 16);
			this.label9.TabIndex = 1;
			this.label9.Text = "Notification recipients";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(8, 16);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(296, 32);
			this.label8.TabIndex = 0;
			this.label8.Text = "Major LANBak Server events are reported via e-mail notifications.  Configure your" +
				" e-mail parameters here.";
			// 
			// SMTPServerTB
			// 
			this.SMTPServerTB.Location = new System.Drawing.Point(8, 280);
			this.SMTPServerTB.Name = "SMTPServerTB";
			this.SMTPServerTB.Size = new System.Drawing.Size(296, 20);
			this.SMTPServerTB.TabIndex = 6;
			this.SMTPServerTB.Text = "";
			// 
			// tabLicenseKey
			// 
			this.tabLicenseKey.Controls.Add(this.LicenseKeyTB);
			this.tabLicenseKey.Controls.Add(this.label4);
			this.tabLicenseKey.Location = new System.Drawing.Point(4, 22);
			this.tabLicenseKey.Name = "tabLicenseKey";
			this.tabLicenseKey.Size = new System.Drawing.Size(312, 326);
			this.tabLicenseKey.TabIndex = 2;
			this.tabLicenseKey.Text = "License key";
			// 
			// LicenseKeyTB
			// 
			this.LicenseKeyTB.Location = new System.Drawing.Point(16, 56);
			this.LicenseKeyTB.Name = "LicenseKeyTB";
			this.LicenseKeyTB.Size = new System.Drawing.Size(280, 20);
			this.LicenseKeyTB.TabIndex = 1;
			this.LicenseKeyTB.Text = "";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(16, 16);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(288, 32);
			this.label4.TabIndex = 0;
			this.label4.Text = "If you need to update your license key, enter the new key in the box below then " +
				"press OK.";
			// 
			// tabPageAbout
			// 
			this.tabPageAbout.Controls.Add(this.label5);
			this.tabPageAbout.Controls.Add(this.m_AboutLabel3);
			this.tabPageAbout.Controls.Add(this.m_AboutLabel2);
			this.tabPageAbout.Controls.Add(this.m_AboutLabel1);
			this.tabPageAbout.Location = new System.Drawing.Point(4, 22);
			this.tabPageAbout.Name = "tabPageAbout";
			this.tabPageAbout.Size = new System.Drawing.Size(312, 326);
			this.tabPageAbout.TabIndex = 1;
			this.tabPageAbout.Text = "About";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(24, 48);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(264, 16);
			this.label5.TabIndex = 3;
			this.label5.Text = "Version 2.0";
			// 
			// m_AboutLabel3
			// 
			this.m_AboutLabel3.Location = new System.Drawing.Point(24, 96);
			this.m_AboutLabel3.Name = "m_AboutLabel3";
			this.m_AboutLabel3.Size = new System.Drawing.Size(264, 24);
			this.m_AboutLabel3.TabIndex = 2;
			this.m_AboutLabel3.Text = "All rights reserved.";
			// 
			// m_AboutLabel2
			// 
			this.m_AboutLabel2.Location = new System.Drawing.Point(24, 80);
			this.m_AboutLabel2.Name = "m_AboutLabel2";
			this.m_AboutLabel2.Size = new System.Drawing.Size(264, 16);
			this.m_AboutLabel2.TabIndex = 1;
			this.m_AboutLabel2.Text = "Copyright (C) 2003-2004 TelroLin Software Limited.";
			this.m_AboutLabel2.Click += new System.EventHandler(this.m_AboutLabel2_Click);
			// 
			// m_AboutLabel1
			// 
			this.m_AboutLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.m_AboutLabel1.Location = new System.Drawing.Point(24, 16);
			this.m_AboutLabel1.Name = "m_AboutLabel1";
			this.m_AboutLabel1.Size = new System.Drawing.Size(264, 32);
			this.m_AboutLabel1.TabIndex = 0;
			this.m_AboutLabel1.Text = "LANBak Server Manager";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 8);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(80, 16);
			this.label3.TabIndex = 1;
			this.label3.Text = "Server status:";
			// 
			// m_ServerStatusLabel
			// 
			this.m_ServerStatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.m_ServerStatusLabel.Location = new System.Drawing.Point(80, 8);
			this.m_ServerStatusLabel.Name = "m_ServerStatusLabel";
			this.m_ServerStatusLabel.Size = new System.Drawing.Size(88, 16);
			this.m_ServerStatusLabel.TabIndex = 2;
			// 
			// m_OKButton
			// 
			this.m_OKButton.Location = new System.Drawing.Point(168, 392);
			this.m_OKButton.Name = "m_OKButton";
			this.m_OKButton.TabIndex = 3;
			this.m_OKButton.Text = "OK";
			this.m_OKButton.Click += new System.EventHandler(this.m_OKButton_Click);
			// 
			// m_CancelButton
			// 
			this.m_CancelButton.Location = new System.Drawing.Point(248, 392);
			this.m_CancelButton.Name = "m_CancelButton";
			this.m_CancelButton.TabIndex = 4;
			this.m_CancelButton.Text = "Cancel";
			this.m_CancelButton.Click += new System.EventHandler(this.m_CancelButton_Click);
			// 
			// m_StopButton
			// 
			this.m_StopButton.Location = new System.Drawing.Point(88, 392);
			this.m_StopButton.Name = "m_StopButton";
			this.m_StopButton.TabIndex = 5;
			this.m_StopButton.Text = "Stop";
			this.m_StopButton.Click += new System.EventHandler(this.m_StopButton_Click);
			// 
			// m_StartButton
			// 
			this.m_StartButton.Location = new System.Drawing.Point(8, 392);
			this.m_StartButton.Name = "m_StartButton";
			this.m_StartButton.TabIndex = 5;
			this.m_StartButton.Text = "Start";
			this.m_StartButton.Click += new System.EventHandler(this.m_StartButton_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(338, 421);
			this.Controls.Add(this.m_StopButton);
			this.Controls.Add(this.m_CancelButton);
			this.Controls.Add(this.m_OKButton);
			this.Controls.Add(this.m_ServerStatusLabel);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.m_tabControl);
			this.Controls.Add(this.m_StartButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.Text = "TelroLin LANBak 2.0 Server Manager";
			this.m_tabControl.ResumeLayout(false);
			this.tabPageDatabase.ResumeLayout(false);
			this.tabPageNotifications.ResumeLayout(false);
			this.tabLicenseKey.ResumeLayout(false);
			this.tabPageAbout.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{

			// Without this policy Thread.CurrentPrincipal is not a WindowsPrincipal, and the cast
			// below would fail.
			AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);

			WindowsPrincipal principal = (WindowsPrincipal) Thread.CurrentPrincipal; 

			WindowsIdentity identity = (WindowsIdentity) principal.Identity; 

			bool bAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
			bool bUser = principal.IsInRole(WindowsBuiltInRole.User);

			// A non-administrator gets a message, and the process ends without showing the form.
			if(bAdmin == false)
			{
				MessageBox.Show("You must be an Administrator to use this application.", "Network Backup");
			}
			else
			{
				Application.Run(new Form1());
			}
		}

		private void m_LocationBrowseButton_Click(object sender, System.EventArgs e)
		{
			DirectoryPickerDlg dlg = new DirectoryPickerDlg();
			
			DialogResult dr = dlg.ShowDialog();

			bool bChanged = (dr == DialogResult.OK);
			if(bChanged)
			{
				m_locationTB.Text = dlg.Path;
				
				// A trailing '\' is added only when missing: "D:\" gives "D:\LBD_DEMO" and
				// "D:\Data" gives "D:\Data\LBD_DEMO"; the root "/" here gives "/LBD_DEMO".
				if(dlg.Path[dlg.Path.Length-1] != '\\' && dlg.Path[dlg.Path.Length-1] != '/')
				{
					m_locationTB.Text += "\\";
				}

				m_locationTB.Text += "LBD_DEMO";
			}

			// A dialog shown with ShowDialog is not disposed when it closes, so it is disposed
			// here.
			dlg.Dispose();
		}

		private void m_OKButton_Click(object sender, System.EventArgs e)
		{
			string szNotiList = "";
			foreach(string szName in NotificationRecipeintsLB.Items)
			{
				szNotiList += szName + ";";
			}

			// An empty list only warns. Answering No shows the Notifications tab and keeps the
			// form open.
			if(szNotiList == "")
			{
				if(MessageBox.Show(this, "Warning: There are no e-mail notification recipients configured.\r\n" +
					"\r\n" +
					"As a result, you will not receive any status or error notifications whilst LANBak Server is running.\r\n" +
					"\r\n" +
					"Do you wish to proceed?", "",MessageBoxButtons.YesNo) == DialogResult.No)
				{
					m_tabControl.SelectedTab = m_tabControl.TabPages[1];
					return;
				}
			}

			// Built in the same order and with the same ';' joins as m_szOrgData, so an untouched
			// form compares equal.
			string szNewData =	m_locationTB.Text +
				m_MFDS_TB.Text +
				LicenseKeyTB.Text +
				m_MaxVersionsTB.Text +
				FromDomainTB.Text +
				SMTPServerTB.Text +
				szNotiList;

			// True means the service is left not running and the user is offered to start it.
			bool bStop = true;

			try
			{
			
				// The compare ignores case, so edits that change only letter case are not saved.
				if(string.Compare(m_szOrgData, szNewData,true) != 0)
				{
					if(WriteNewDataToReg() == false)
					{
						// A failed check keeps the form open so the value can be corrected.
						return;
					}
					m_ServiceController.Refresh();

					// A running service is stopped, polled once a second until it stops, then
					// started and polled until it runs, so that it picks up the new values. bStop
					// is set to false so the user is not asked to start it again. Each wait gives
					// up after a minute, and the catch below reports that.
					if(m_ServiceController.CanStop == true)
					{
						bStop = false;
						m_ServiceController.Stop();

						int iWait = 0;
						while(m_ServiceController.CanStop == true)
						{
							if(++iWait > 60)
							{
								throw new System.ServiceProcess.TimeoutException("The service did not stop.");
							}
							Thread.Sleep(1000);
							m_ServiceController.Refresh();
						}

						m_ServiceController.Start();

						iWait = 0;
						while(m_ServiceController.CanStop == false)
						{
							if(++iWait > 60)
							{
								throw new System.ServiceProcess.TimeoutException("The service did not start.");
							}
							Thread.Sleep(1000);
							m_ServiceController.Refresh();
						}

					}
				}
				else
				{
					// Nothing changed: the start prompt appears only when the service is stopped.
					m_ServiceController.Refresh();
					bStop = (m_ServiceController.CanStop == false);
				}

				if(bStop == true)
				{
					if(MessageBox.Show("Start the LANBak Server service now?", "LANBak Server Manager",MessageBoxButtons.YesNo) == DialogResult.Yes)
					{
						m_ServiceController.Start();

					}
				}
			}
			catch
			{
				// Also reached when WriteNewDataToReg throws, for example when the key cannot be
				// opened for writing.
				MessageBox.Show("There was a problem starting the service.");
			}
			// The application exits after the save attempt whether it succeeded or not; only the
			// early returns above keep the form open.
			Application.Exit();
		}

		private void m_CancelButton_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		private void m_StartButton_Click(object sender, System.EventArgs e)
		{
			m_ServiceController.Refresh();


			// Start is requested only when the service reports that it can't stop, that is, it is
			// not running; the timer then waits for CanStop to turn true.
			if(m_ServiceController.CanStop == false)
			{
				m_ServiceController.Start();
				m_bStopping = false;
				m_myTimer.Start();
				Cursor.Current = Cursors.WaitCursor;
			}

		}

		private void m_StopButton_Click(object sender, System.EventArgs e)
		{
			m_ServiceController.Refresh();
			
			if(m_ServiceController.CanStop == true)
			{
				m_ServiceController.Stop();
				// The flag is set before the timer starts, so the first tick already waits for the
				// right state.
				m_bStopping = true;
				m_myTimer.Start();
				Cursor.Current = Cursors.WaitCursor;
			}
		}

		private void tabPageNotifications_Click(object sender, System.EventArgs e)
		{
		
		}

		private void AddRecipientButton_Click(object sender, System.EventArgs e)
		{
			AddNotificationAddress dlg = new AddNotificationAddress();
			
			DialogResult dlgResult = dlg.ShowDialog(this);

			if(dlgResult == DialogResult.OK)
			{
				// The lookup uses string equality, so the same address in different letter case is
				// accepted as new.
				if(NotificationRecipeintsLB.Items.IndexOf(dlg.GetEMailAddress()) == -1)
				{
					NotificationRecipeintsLB.Items.Add(dlg.GetEMailAddress());
				}
				else
				{
					MessageBox.Show(this, "This address is already specified.");
				}
			}

			dlg.Dispose();
		}

		private void RemoveRecipientButton_Click(object sender, System.EventArgs e)
		{
			if(NotificationRecipeintsLB.SelectedItem != null)
			{
				NotificationRecipeintsLB.Items.Remove(NotificationRecipeintsLB.SelectedItem);
			}
		}

		private void NotificationRecipeintsLB_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Remove is enabled only while an entry is selected.
			RemoveRecipientButton.Enabled = (NotificationRecipeintsLB.SelectedItem != null);
		}

		private void m_AboutLabel2_Click(object sender, System.EventArgs e)
		{
		
		}

		private void TestButton_Click(object sender, System.EventArgs e)
		{
			if(NotificationRecipeintsLB.Items.Count == 0)
			{
				MessageBox.Show(this, "There are no recipients defined!");
				return;
			}

			// Joined the same way as on save; MailMessage.To accepts this semicolon-separated
			// form.
			string szNotiList = "";
			foreach(string szName in NotificationRecipeintsLB.Items)
			{
				szNotiList += szName + ";";
			}

			// On failure TestEMail has already shown its own message and logged the exception, so
			// the user sees a second message here.
			if(TestEMail("LANBak Server Notification Test","Notification test from LANBak Server.",szNotiList,FromDomainTB.Text) == false)
			{
				MessageBox.Show(this, "Unable to send test e-mail.  Please check the notification parameters.");
				return ;
			}

			MessageBox.Show(this, "Notification sent successfully.  Please check reception.");
		}
		private bool TestEMail(string szSubject, string szBody, string szTo, string szFrom)
		{
			bool bSent = false;

			// Try to send e-mail notice

			try
			{
				MailMessage Message = new MailMessage();
				Message.From = szFrom;
				Message.To = szTo;
				Message.Subject = szSubject;
				Message.Body = szBody;				
				Message.BodyFormat = MailFormat.Text;
				
				// optional custom SMTP server (the event originator might want to send
				// notification emails off the originating server, a staging or proxy server for instants)
				if(SMTPServerTB.Text != "")
				{
					// SmtpMail.SmtpServer is static, so a blank box keeps whatever server an
					// earlier test in this process set.
					SmtpMail.SmtpServer = SMTPServerTB.Text;
				}

				SmtpMail.Send(Message);
				bSent = true;

			} 
			catch(Exception e)
			{
				MessageBox.Show(this, "Failed to send notification email.  Check the notification details.\r\n" +
					"\r\n" +
					"See the LANBakServer.log file (Windows directory) for extended error information.");

				string szError = "Warning: Failed to send test notification email:  Exception error data follows:\r\n\r\n";

				szError += e.ToString();

				// The full exception text goes to the log file rather than to the message box.
				WriteLogEntry(szError);
			}


			return bSent;
		}

		/// <summary>
		/// Appends one entry to LANBakServer.log in the directory named by the windir variable: a
		/// blank line, then the local short date and time, " - " and the message. Every failure is
		/// caught and the writer is closed in finally, so no exception reaches the caller.
		/// </summary>
		public static void WriteLogEntry( string sz)
		{
			StreamWriter sw = null;
		    
			try
			{
				string szLogDir				= System.Environment.GetEnvironmentVariable("windir");
		        
				// The second argument opens the file for appending and creates it if it is absent.
				sw							= new StreamWriter( szLogDir + @"\LANBakServer.log",true);
				DateTime				dt	= System.DateTime.Now;

				sw.WriteLine("");
				// date time
				sw.Write( dt.ToShortDateString() + " " + dt.ToShortTimeString() + " - ");
			
				// our message

				sw.WriteLine(sz);
			}
			catch
			{
			} 
			finally
			{
				if(sw!= null) sw.Close();
			}

		}

	}
}
