/*
 * Runs a restore of the selected backup entries and shows its progress. After the form loads, a
 * 500 ms timer fires once and calls DoRestore twice. The first pass only counts files, recursing
 * into folders through RestoreFolder, so the progress bar can be sized. The second pass restores
 * each file by sending a newline-separated job message over SendToIPC. It prompts before
 * overwriting existing files and asks whether to continue after a failed file. The caller must set
 * the public fields before showing the dialog, because the timer handler reads them. The Cancel
 * button raises a flag that the loops check after each file.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

using DorsaLix;
using ShellFileVersionsApp;
using DDSClientServices;
using DDSSendToHelperLibrary;

namespace DDSBrowser
{
	/// <summary>
	/// This dialog shows the restore progress to the user.
	/// </summary>
	public class RestoreProgressDlg : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.ProgressBar FileRestoreProgressBar;
		
		/// <summary>
		/// Names are appended to this path with no separator in between, so it must end with a
		/// backslash, as in "C:\Restore\" + "a.txt".
		/// </summary>
		public string m_szRestoreRootPath;
		public BaseTreeNode m_node;
		/// <summary>
		/// Each item is cast to DDSListViewItem, and items whose m_bfe is null are skipped.
		/// </summary>
		public System.Windows.Forms.ListView.SelectedListViewItemCollection m_SelectedItems;
		public DDSClientServices.BrowserEngine m_BrowserEngine;
		public MainForm m_MainForm;
		/// <summary>
		/// Used as the target name only when exactly one item is selected; otherwise each entry
		/// keeps its own m_szName.
		/// </summary>
		public string m_szTargetFilename;
		public string m_szComputerName = "";
		private System.Windows.Forms.Label StatusLabel;
		private System.Windows.Forms.Button CancelOpButton;
		/// <summary>
		/// Defers the restore until the form is up; the handler stops it on the first tick, so it
		/// runs once.
		/// </summary>
		private System.Windows.Forms.Timer		m_myTimer = new System.Windows.Forms.Timer();
		/// <summary>
		/// Set by the Cancel button. The click can only be handled because SetProgressInfo pumps
		/// messages with Application.DoEvents.
		/// </summary>
		private bool		m_bCancelRestore = false;
		/// <summary>
		/// Filled by the counting pass and used by InitProgressBar as the bar's Maximum.
		/// </summary>
		private int			m_iTotalFilesToRestore = 0;
		/// <summary>
		/// Incremented before the overwrite prompt, so files the user declines still move the bar
		/// forward.
		/// </summary>
		private int			m_iFilesRestored = 0;
		/// <summary>
		/// Once latched, no more overwrite prompts appear for the rest of this dialog, for
		/// top-level files and folder contents alike.
		/// </summary>
		private bool		m_bReplaceYesToAll = false;
		/// <summary>
		/// Chooses between RESTORE_JOB and NP_RESTORE_JOB in AskClientServiceToRestoreFile.
		/// </summary>
		private bool		m_bRestorePermissions = true;

		private DDSClientPeerRemotingServices m_peerServices;
		private SendToIPC	m_HelperIPC = new SendToIPC();
		private string		m_szLastDDSError;

		// ==========================================================================================
		public RestoreProgressDlg( DDSClientPeerRemotingServices peerServices )
		{
			InitializeComponent();
			m_peerServices = peerServices;
		}
		// ==========================================================================================
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e); 
			// Add an event handler to do the work when the timer fires.
			m_myTimer.Tick += new EventHandler(TimerEventProcessor);

			// Set the interval for the timer.
			m_myTimer.Interval = 500; // 500 ms delay

			// Start the timer.
			m_myTimer.Start();
		}

		// ==========================================================================================
		// This is the method to run when the timer is raised.
		private void TimerEventProcessor(Object myObject, EventArgs myEventArgs)
		{
			// Stopped first so the timer cannot tick again and re-enter this handler while
			// DoRestore calls Application.DoEvents.
			m_myTimer.Stop();

			// Counting pass. It returns false only if the helper connection fails, a folder cannot
			// be populated, or the user cancels.
			bool bRet = DoRestore(m_szRestoreRootPath, m_node, m_SelectedItems, true);
			if (bRet)
			{
				// Example: three selected files plus a folder holding two files give Maximum = 5
				// before the restore pass.
				InitProgressBar();
				bRet = DoRestore(m_szRestoreRootPath, m_node, m_SelectedItems, false);
			}
			// Setting DialogResult closes the modal dialog, and it is Yes whatever bRet holds.
			DialogResult = DialogResult.Yes;
		}

		// ==========================================================================================
		public bool RestorePermissions
		{
			get
			{
				return m_bRestorePermissions;
			}
			set
			{
				m_bRestorePermissions = value;
			}
		}

		// ==========================================================================================
		private void InitProgressBar()
		{
			FileRestoreProgressBar.Maximum = m_iTotalFilesToRestore;
			FileRestoreProgressBar.Minimum = 0;
			FileRestoreProgressBar.Value = 0;
		}
		
		// ==========================================================================================
		private bool DoRestore( string szRestoreRootPath, BaseTreeNode node, ListView.SelectedListViewItemCollection selectedListViewItems, bool bJustCount )
		{
			bool	bOk = true;

			// Each pass opens its own helper connection and closes it at the end, or on the early
			// return from a failed folder.
			if (!m_HelperIPC.OpenIPC(false))
			{
				return false;
			}

			// Each pass resets only its own counter, so the counting pass must run before
			// InitProgressBar and the restore pass.
			if (bJustCount)
			{
				m_iTotalFilesToRestore = 0;
				SetProgressInfo("Preparing to restore files...", "", 0);
			}
			else
				m_iFilesRestored = 0;

			// Tree path of the backup-set node. Together with an entry name it gives the source
			// path sent to the helper.
			string szBackupSet = node.FullPath + @"\";

			for (int i = 0; i != selectedListViewItems.Count; i++)
			{
				DDSListViewItem item = (DDSListViewItem) selectedListViewItems[i];
				if (item.m_bfe != null)
				{
					if ( item.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE )
					{
						if (bJustCount)
						{
							m_iTotalFilesToRestore++;
						}
						else
						{
							BaseFileFolderEntry	fileFolderEntry = (BaseFileFolderEntry) item.m_bfe;

							string	szFilename = "";
							// A single selection may have been renamed by the caller, so
							// m_szTargetFilename replaces the entry name in the target path only.
							// The source path still uses m_szName.
							if (selectedListViewItems.Count == 1)
								szFilename = m_szTargetFilename;
							else
								szFilename = fileFolderEntry.m_szName;

							SetProgressInfo(szFilename, szRestoreRootPath, ++m_iFilesRestored);

							if (!m_bReplaceYesToAll)
							{
								string szRestoreTargetPathname = szRestoreRootPath + szFilename;
								if (File.Exists(szRestoreTargetPathname))
								{
									FileOverwriteDlg	fileOverwriteDlg = new FileOverwriteDlg();
									fileOverwriteDlg.m_szFilename = szFilename;
									fileOverwriteDlg.m_NewFileFolderEntry = fileFolderEntry;
									fileOverwriteDlg.m_szExistingFilePathname = szRestoreTargetPathname;
									fileOverwriteDlg.StartPosition = FormStartPosition.CenterParent;
									DialogResult dlgResult = fileOverwriteDlg.ShowDialog(this);
									fileOverwriteDlg.Dispose();

									// Cancel ends the whole pass, No skips this file without
									// restoring it, and Yes restores it and may latch Yes to All.
									if (dlgResult == DialogResult.Cancel)
									{
										bOk = false;
										break;
									}
									else if (dlgResult == DialogResult.No)
										continue;	// don't replace the existing file...
									else if (dlgResult == DialogResult.Yes)
									{
										// Yes to All
										m_bReplaceYesToAll = fileOverwriteDlg.m_bYesToAll;
									}
								}
							}


							string szReturnCode = "";
							// Timestamps are passed as DateTime tick counts in decimal text.
							if (!AskClientServiceToRestoreFile(	fileFolderEntry.m_szHostDDSName, 
																szBackupSet + fileFolderEntry.m_szName, 
																fileFolderEntry.m_szBackupTime,
																fileFolderEntry.m_dtCreated.Ticks.ToString(),
																fileFolderEntry.m_dtLastModified.Ticks.ToString(),
																szRestoreRootPath + szFilename,	// target dir
																ref szReturnCode ))
							{
								// can the user continue????
								// The error box shows the real target, the chosen name when a
								// single item was renamed.
								string	szTargetPathname = szRestoreRootPath + szFilename;
								if (!ShowContinueFailFileRestoreBox(szTargetPathname, szReturnCode))
								{
									bOk = false;
									break;
								}
							}
						}

						// Also checked in the counting pass, so cancelling during the scan stops
						// the restore pass from running at all.
						if (m_bCancelRestore)
						{
							bOk = false;
							break;
						}

					}
					else
					{
						// A folder entry is matched to a child tree node by its text, and the
						// first match is restored. If no node matches, the folder is skipped
						// without error.
						foreach( BaseTreeNode subNode in node.Nodes)
						{
							if (subNode.Text == item.m_bfe.m_szName)
							{
								string szOriginalFolderPath = node.FullPath + @"\" + item.m_bfe.m_szName + @"\";
								string szTargetPath = szRestoreRootPath + item.m_bfe.m_szName + @"\";

								if (!RestoreFolder(subNode, szOriginalFolderPath, szTargetPath, bJustCount))
								{
									// Closed here because this return bypasses the CloseIPC at the
									// end.
									m_HelperIPC.CloseIPC();
									return false;
								}
								break;
							}
						}
					}
				} 
			}

			m_HelperIPC.CloseIPC();
			
			return bOk;
		}

		// ==========================================================================================
		private bool RestoreFolder(BaseTreeNode baseTreeNodeFolder, string szOriginalFolderPath, string szTargetPath, bool bJustCount )
		{
			// Children are loaded on demand through the main form. The second status check catches
			// a population that left the node unloaded.
			if (baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED)
			{	
				// load the child items...
				Cursor.Current = Cursors.WaitCursor;
				m_MainForm.PopulateTreeNodes(baseTreeNodeFolder);
				Cursor.Current = Cursors.Default;
			}

			if (baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED)
			{	
				Trace.Assert( false );	// this should't happen since we call the above anyway...
				return false;
			}

			// Subfolders are handled before this folder's own files, so a whole subtree is counted
			// or restored first.
			foreach (BaseTreeNode node in baseTreeNodeFolder.Nodes)
			{
				string szSubNodeOriginalFolderPath = szOriginalFolderPath + node.Text + @"\";
				string szSubNodeTargetPath = szTargetPath + node.Text + @"\";
				if (!RestoreFolder(node, szSubNodeOriginalFolderPath, szSubNodeTargetPath, bJustCount))
					return false;
			}	

			// create the folder on the restore drive...
			if (!bJustCount)
			{
				// DirectoryInfo.Create also creates any missing parent folders, so the order of
				// child and parent creation does not matter.
				DirectoryInfo di = new DirectoryInfo(szTargetPath);
				if (!di.Exists)
					di.Create();
			}
			else
				SetProgressInfo("Scanning " + szOriginalFolderPath, "", 0);

			bool bOk = true;
			for( int i = 0; i != baseTreeNodeFolder.m_alFolderContents.Count; i++)
			{
				BaseFolderEntry fileFolderEntry = (BaseFolderEntry) baseTreeNodeFolder.m_alFolderContents[i];
				if (fileFolderEntry.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE)
				{
					if (bJustCount)
					{
						m_iTotalFilesToRestore++;
					}
					else
					{
						BaseFileFolderEntry file = (BaseFileFolderEntry) fileFolderEntry;
						SetProgressInfo(file.m_szName, szTargetPath, ++m_iFilesRestored);

						if (!m_bReplaceYesToAll)
						{
							string szExistingFilePathname = szTargetPath + file.m_szName;
							if (File.Exists(szExistingFilePathname))
							{
								FileOverwriteDlg	fileOverwriteDlg = new FileOverwriteDlg();
								fileOverwriteDlg.m_szFilename = file.m_szName;
								fileOverwriteDlg.m_NewFileFolderEntry = file;
								fileOverwriteDlg.m_szExistingFilePathname = szExistingFilePathname;
								DialogResult dlgResult = fileOverwriteDlg.ShowDialog();
								fileOverwriteDlg.Dispose();

								if (dlgResult == DialogResult.Cancel)
								{
									bOk = false;
									break;
								}
								else if (dlgResult == DialogResult.No)
									continue;	// don't replace the existing file...
								else if (dlgResult == DialogResult.Yes)
								{
									// Yes to All
									m_bReplaceYesToAll = fileOverwriteDlg.m_bYesToAll;
								}
							}
						}

						string szReturnCode = "";
						bOk = AskClientServiceToRestoreFile(file.m_szHostDDSName, 
															szOriginalFolderPath + file.m_szName, 
															file.m_szBackupTime,
															file.m_dtCreated.Ticks.ToString(),
															file.m_dtLastModified.Ticks.ToString(),
															szTargetPath + file.m_szName,	// target dir
															ref szReturnCode );
						if (!bOk)
						{
							string	szTargetPathname = szTargetPath + file.m_szName;
							if (!ShowContinueFailFileRestoreBox(szTargetPathname, szReturnCode))
							{
								bOk = false;
								break;
							}
							bOk = true;		// otherwise we need to reset this variable because it may have been false because of this file....
						}
						else
						{
							//  now update the timestamps on the file...
							string szRestoredFile = szTargetPath + file.m_szName;
							// After a successful restore, the local creation and write times are
							// set to the backup's values. Any failure is swallowed so the restore
							// carries on.
							try
							{
								File.SetCreationTime(szRestoredFile, file.m_dtCreated);
								File.SetLastWriteTime(szRestoredFile, file.m_dtLastModified);
							}
							catch
							{
								// ignore...
							}
						}
					}
					// Checked after every file entry, including those skipped with No.
					if (m_bCancelRestore)
					{
						bOk = false;
						break;
					}

				}
			}
			return bOk;
		}

		// ==========================================================================================
		private bool ShowContinueFailFileRestoreBox(string szPathname, string szReturnCode)
		{
			string	szPrompt = "An error occurred whilst restoring the file.\r\n\r\n";
			szPrompt += szPathname + "\r\n\r\n";
			szPrompt += szReturnCode;
			szPrompt += "\r\n\r\n Continue restoring files?" ;

			string	szTitle = "Restore error";
			MessageBoxButtons	msbButton = MessageBoxButtons.YesNo;
			DialogResult dlgResult = MessageBox.Show(this, szPrompt, szTitle, msbButton, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			// Yes on the error box means keep going, and Button1 (Yes) is the default.
			return dlgResult == DialogResult.Yes;
		}


		// ==========================================================================================
		private void SetProgressInfo(string szFile, string szToPath, int iItemNumber)
		{
			// The target path, when given, goes on a second line after "to".
			StatusLabel.Text = szFile;
			if (szToPath != "")
				StatusLabel.Text += "\nto " + szToPath;

			// The counting pass passes 0, which fits the bar's range both before and after
			// InitProgressBar.
			FileRestoreProgressBar.Value = iItemNumber;
			
			// The repaint is forced and pending messages are pumped, because the restore runs on
			// the UI thread inside the timer handler. Without this the dialog would freeze and
			// Cancel would never be seen.
			Invalidate(true);
			Update();

			StatusLabel.Invalidate();
			StatusLabel.Update();
			FileRestoreProgressBar.Update();
			Application.DoEvents();			
		}

		// ==========================================================================================
		// ==========================================================================================
		// ==========================================================================================
		public bool AskClientServiceToRestoreFile(	string szDDSIP,
													string szFullDDSPathname, 
													string szBackupDate,
													string szCreatedTicks,
													string szLastModifiedTicks,
													string szTargetPathname,
													ref string szReturnCode 
													)
		{
			bool bOk = false;
			string szMsg;

			// The job message is the job type followed by six "\n"-separated fields: host, source
			// path, backup time, created ticks, modified ticks and target path.
			if (m_bRestorePermissions)
				szMsg= "RESTORE_JOB\n";
			else
				szMsg= "NP_RESTORE_JOB\n";

			szMsg = szMsg +  szDDSIP +"\n" +
								szFullDDSPathname +"\n" + 
								szBackupDate + "\n" +
								szCreatedTicks + "\n" +
								szLastModifiedTicks + "\n" +
								szTargetPathname;
	
			// A restore counts as successful only if the send succeeds and DDSErrors.IsError does
			// not classify the returned code as an error. szReturnCode is then shown in the
			// failure box.
			bOk = m_HelperIPC.SignalBackupRequired(szMsg, ref szReturnCode);

			if (bOk && !DDSErrors.IsError(szReturnCode))
				bOk = true;
			else
			{
				bOk = false; // set this because it may not be...
			}

			return bOk;
		}

		// ==========================================================================================
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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

		// ==========================================================================================
		private void InitializeComponent()
		{
			this.FileRestoreProgressBar = new System.Windows.Forms.ProgressBar();
			this.CancelOpButton = new System.Windows.Forms.Button();
			this.StatusLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// FileRestoreProgressBar
			// 
			this.FileRestoreProgressBar.Location = new System.Drawing.Point(16, 104);
			this.FileRestoreProgressBar.Name = "FileRestoreProgressBar";
			this.FileRestoreProgressBar.Size = new System.Drawing.Size(304, 12);
			this.FileRestoreProgressBar.TabIndex = 0;
			// 
			// CancelOpButton
			// 
			this.CancelOpButton.Location = new System.Drawing.Point(336, 96);
			this.CancelOpButton.Name = "CancelOpButton";
			this.CancelOpButton.TabIndex = 1;
			this.CancelOpButton.Text = "Cancel";
			this.CancelOpButton.Click += new System.EventHandler(this.CancelButton_Click);
			// 
			// StatusLabel
			// 
			this.StatusLabel.Location = new System.Drawing.Point(16, 40);
			this.StatusLabel.Name = "StatusLabel";
			this.StatusLabel.Size = new System.Drawing.Size(384, 40);
			this.StatusLabel.TabIndex = 2;
			// 
			// RestoreProgressDlg
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(418, 133);
			this.ControlBox = false;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.StatusLabel,
																		  this.CancelOpButton,
																		  this.FileRestoreProgressBar});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "RestoreProgressDlg";
			this.Text = "Restoring...";
			this.ResumeLayout(false);

		}

		// ==========================================================================================
		private void CancelButton_Click(object sender, System.EventArgs e)
		{
			// Raises the flag checked by the loops and also asks the helper to cancel whatever job
			// it is running.
			m_bCancelRestore = true;
			if (m_HelperIPC != null)
				m_HelperIPC.SignalCancel();
		}
	}
}
