/*
 * Restores the selected backed-up files and folders to a target folder while showing a modal
 * progress dialog. After the form loads, a one-shot timer starts the work so the dialog is visible
 * first. The restore runs twice over the same selection: the first pass only counts files to size
 * the progress bar, and the second asks the browser engine to restore each file. Folders are
 * walked recursively, and tree nodes are populated through the main form when needed. The caller
 * must set the public fields before the dialog loads.
 */
#region Using directives

using System;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;

using DDSClientServices;


#endregion

namespace ShellFileVersionsApp
{
	// SFVARestoreProgressDlg
	public class SFVARestoreProgressDlg : System.Windows.Forms.Form
	{
		#region Data members

		public string m_szComputerName	= "";
		private System.Windows.Forms.Label StatusLabel;
		private System.Windows.Forms.Button CancelOpButton;
		private System.Windows.Forms.ProgressBar FileRestoreProgressBar;
		/// <summary>
		/// Fires once to start the restore after the form has loaded and is showing.
		/// </summary>
		private System.Windows.Forms.Timer m_myTimer = new System.Windows.Forms.Timer();

		/// <summary>
		/// File and folder names are appended to this directly with no separator, so it needs a
		/// trailing backslash.
		/// </summary>
		public string m_szRestoreRootPath;
		/// <summary>
		/// Folder node holding the selected items; its FullPath plus a backslash is the source path
		/// on the backup side.
		/// </summary>
		public BaseTreeNode m_node;
		public System.Windows.Forms.ListView.SelectedListViewItemCollection m_SelectedItems;
		public DDSClientServices.BrowserEngine m_BrowserEngine;
		public Form1 m_MainForm;

		/// <summary>
		/// Set by the Cancel button. Clicks are only processed inside SetProgressInfo's DoEvents,
		/// so the flag is seen after the current file finishes.
		/// </summary>
		private bool m_bCancelRestore = false;
		private int m_iTotalFilesToRestore = 0;
		private int m_iFilesRestored = 0;
		/// <summary>
		/// Once the overwrite dialog returns yes-to-all, no later existing file is asked about, in
		/// any folder, for the rest of this dialog.
		/// </summary>
		private bool m_bReplaceYesToAll = false;

		public string m_szTargetFilename;

		private DDSClientServices.DDSClientPeerRemotingServices m_peerServices;
		/// <summary>
		/// Holds the text of the most recent failure. It is never cleared on success.
		/// </summary>
		private string m_szLastDDSError;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		#endregion

		#region Constructor and Destructor

		public SFVARestoreProgressDlg(DDSClientServices.DDSClientPeerRemotingServices peerServices)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			m_peerServices = peerServices;
		}

		#endregion

		#region Event Handlers

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			m_myTimer.Tick += new EventHandler(TimerEventProcessor);

			// Sets the timer interval.
			m_myTimer.Interval = 500;
			m_myTimer.Start();
		}

		private void TimerEventProcessor(Object myObject, EventArgs myEventArgs)
		{
			// Stopped before the work starts because the DoEvents calls during the restore would
			// otherwise let further ticks re-enter this handler.
			m_myTimer.Stop();

			// Run the restore twice, first time just counting the files, later for
			// doing the actual restoring.
			bool bOK;
			// The counting pass returns false if Cancel is pressed during the scan or a folder
			// cannot be populated; the real pass then never runs.
			bOK = DoRestore(m_szRestoreRootPath, m_node, m_SelectedItems, true);
			if(bOK)
			{
				InitProgressBar();
				bOK = DoRestore( m_szRestoreRootPath, m_node, m_SelectedItems, false );
			}

			// Closes the dialog with Yes whether the restore finished, failed or was cancelled.
			DialogResult = DialogResult.Yes;
			return;
		}

		private void InitProgressBar()
		{
			// Each restored file sets Value to its running number, so with 3 files the bar steps
			// 1, 2, 3 up to this maximum.
			FileRestoreProgressBar.Maximum = m_iTotalFilesToRestore;
			FileRestoreProgressBar.Minimum = 0;
			FileRestoreProgressBar.Value = 0;
		}

		/// <summary>
		/// Handles the top-level selection. File entries are counted or restored here, and folder
		/// entries are handed to RestoreFolder. The bJustCount flag picks the pass and resets the
		/// matching counter.
		/// </summary>
		private bool DoRestore(string szRestoreRootPath, BaseTreeNode node,
			System.Windows.Forms.ListView.SelectedListViewItemCollection selectedListViewItems, bool bJustCount)
		{
			bool bRetVal = true;
			if(bJustCount) 
			{ 
				m_iTotalFilesToRestore = 0; 
				SetProgressInfo("Preparing to restore files...", "", 0);
			} 
			else 
				m_iFilesRestored = 0;

			string szFolderPath = node.FullPath + "\\";

			// Go through each selected item.
			for(int i = 0; i != selectedListViewItems.Count; i++) 
			{
				DDSListViewItem dllvi = (DDSListViewItem)selectedListViewItems[i];
				if(dllvi.m_bfe != null) 
				{
					if(dllvi.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE) 
					{
						if(bJustCount) m_iTotalFilesToRestore++;
						else
						{
							BaseFileFolderEntry bffe = (BaseFileFolderEntry)dllvi.m_bfe;
							string szFileDisplayName = "";
							string szFileStorageName = "";
							if(selectedListViewItems.Count == 1) 
							{
								szFileDisplayName = bffe.m_szName;
								szFileStorageName = bffe.m_szName;
							} 
							else 
							{
								szFileDisplayName = bffe.m_szName;
								szFileStorageName = bffe.m_szName;
							}
							// The counter is incremented before the request, so the bar shows the
							// file being restored rather than the last one finished.
							SetProgressInfo(szFileDisplayName, szRestoreRootPath, ++m_iFilesRestored);

							// Ask the client service to restore this file.
							if(!AskClientServiceToRestoreFile(bffe.m_szHostDDSName, szFolderPath + szFileStorageName, 
								bffe.m_szBackupTime, bffe.m_dtCreated.Ticks.ToString(), 
								bffe.m_dtLastModified.Ticks.ToString(), szRestoreRootPath + szFileDisplayName))
							{
								string szTargetPathname = szRestoreRootPath + bffe.m_szName;
								// Answering No ends the loop with a false result. Answering Yes
								// moves on to the next item.
								if(ShowContinueFailFileRestoreBox(szTargetPathname) == false)
								{
									bRetVal = false;
									break;
								}
							}
						}
						// Checked in both passes, so Cancel also stops the counting scan.
						if(m_bCancelRestore) 
						{
							bRetVal = false;
							break;
						}
					} 
					else 
					{
						// Loop through each subfolder of node.
						foreach (BaseTreeNode subNode in node.Nodes) 
						{
							// A selected folder entry is matched to a child node by its text. Only
							// the first match is used.
							if(subNode.Text == dllvi.m_bfe.m_szName) 
							{
								string szOriginalPath = node.FullPath + "\\" + dllvi.m_bfe.m_szName + "\\";
								string szNewFolderPath = szRestoreRootPath + dllvi.m_bfe.m_szName + "\\";
								if(!RestoreFolder(subNode, szOriginalPath, szNewFolderPath, bJustCount))
								{
									return false;
								}

								break;
							}
						}
					}
				}
			}

			return bRetVal;
		}

		/// <summary>
		/// Recurses depth first and handles subfolders before the current folder's own files. For
		/// example, with A containing B, the files under target\A\B\ are handled before those in
		/// target\A\.
		/// </summary>
		private bool RestoreFolder(BaseTreeNode baseTreeNodeFolder, string szOriginalFolderPath,
			string szTargetPath, bool bJustCount)
		{
			// Children are loaded on demand through the main form, which can be slow, so the wait
			// cursor is shown meanwhile.
			if(baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED)
			{
				Cursor.Current = Cursors.WaitCursor;
				m_MainForm.PopulateTreeNodes(baseTreeNodeFolder);
				Cursor.Current = Cursors.Default;
			}

			Trace.Assert(baseTreeNodeFolder.m_tnStatus != BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED);
			// If population failed, the whole restore is abandoned rather than skipping the
			// folder.
			if(baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED) return false;
			
			foreach(BaseTreeNode subNode in baseTreeNodeFolder.Nodes) 
			{
				// Loop through each subfolder of node.
				string szOriginalPath = szOriginalFolderPath + subNode.Text + "\\";
				string szNewFolderPath = szTargetPath + subNode.Text + "\\";
				if(!RestoreFolder(subNode, szOriginalPath, szNewFolderPath, bJustCount))
				{
					return false;
				}
			}

			if(bJustCount)
				SetProgressInfo("Scanning " + szOriginalFolderPath, "", 0 );

			bool bRetVal = true;
			for(int j = 0; j != baseTreeNodeFolder.m_alFolderContents.Count; j++) 
			{
				BaseFolderEntry bfe = (BaseFolderEntry)baseTreeNodeFolder.m_alFolderContents[j];
				if(bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE) 
				{
					if(bJustCount)
					{
						m_iTotalFilesToRestore++;
					}
					else
					{
						// Display restore progress window with small files to restore.
						BaseFileFolderEntry bffe = (BaseFileFolderEntry)bfe;

						SetProgressInfo(bffe.m_szName, szTargetPath, ++m_iFilesRestored);
						// Existing-file checks happen only in the restore pass and only until
						// yes-to-all has been chosen.
						if(!m_bReplaceYesToAll)
						{
							string szExistingPathname = szTargetPath + bffe.m_szName;
							if(System.IO.File.Exists(szExistingPathname))
							{
								SFVAFileOverwriteDlg overwriteDlg = new SFVAFileOverwriteDlg();
								overwriteDlg.m_szFilename = bffe.m_szName;
								overwriteDlg.m_NewFileFolderEntry = bffe;
								overwriteDlg.m_szExistingFilePathname = szExistingPathname;
								DialogResult dlgRes = overwriteDlg.ShowDialog();
								overwriteDlg.Dispose();
								// Cancel returns false, so each enclosing RestoreFolder and
								// DoRestore stops too. No skips the file, which still counts
								// toward the progress bar.
								if(dlgRes == DialogResult.Cancel)
								{
									bRetVal = false;
									break;
								}
								else if(dlgRes == DialogResult.No)
								{
									continue;
								}
								else if(dlgRes == DialogResult.Yes)
								{
									// Do nothing other - just do the restore.
									m_bReplaceYesToAll = overwriteDlg.m_bYesToAll;
								}
							}
						}

						// Pass absolute path here.
						bRetVal = AskClientServiceToRestoreFile(bffe.m_szHostDDSName, szOriginalFolderPath + bffe.m_szName,
							bffe.m_szBackupTime, bffe.m_dtCreated.Ticks.ToString(), 
							bffe.m_dtLastModified.Ticks.ToString(), szTargetPath + bffe.m_szName);
						// Choosing to continue resets the result to true so the next file goes
						// ahead. Declining breaks out and returns false.
						if(!bRetVal)
						{
							string szTargetPathname = szTargetPath + bffe.m_szName;
							if(ShowContinueFailFileRestoreBox(szTargetPathname) == false)
							{
								break;
							}
							else
								bRetVal = true;
						}
					}
					if(m_bCancelRestore == true)
					{
						bRetVal = false;
						break;
					}
				} 
			}
			return bRetVal;
		}

		/// <summary>
		/// Returns true only when the user answers Yes; the message includes the last engine error
		/// when one is present.
		/// </summary>
		private bool ShowContinueFailFileRestoreBox(string szPathname)
		{
			string sMsg = "An error occurred whilst restoring the file:\n\n";
			sMsg += szPathname + "\n\n";
			if(m_szLastDDSError != null)
					sMsg += m_szLastDDSError;
			sMsg += "\n\nContinue restoring files?";

			string caption = "Restore error";
			MessageBoxButtons buttons = MessageBoxButtons.YesNo;
			DialogResult result;

			// Displays the MessageBox.
			result = MessageBox.Show(this, sMsg, caption, buttons,
				MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			return result == DialogResult.Yes;
		}

		/// <summary>
		/// Updates the status text and bar during the long synchronous loop. Forcing repaints and
		/// calling DoEvents keeps the dialog drawn and lets the Cancel click reach
		/// CancelOpButton_Click. An empty target path shows only the first line.
		/// </summary>
		private void SetProgressInfo(string szFile, string szToPath, int iItemNumber)
		{
			StatusLabel.Text = szFile;
			if(szToPath != "") StatusLabel.Text += "\nto " + szToPath;
			FileRestoreProgressBar.Value = iItemNumber;
			this.Invalidate(true);
			this.Update();
			StatusLabel.Invalidate();
			StatusLabel.Update();
			FileRestoreProgressBar.Update();
			Application.DoEvents();
		}

		#endregion

		#region Client Service Methods

		// DDS Routines
		public bool AskClientServiceToRestoreFile(string szDDSIP, string szFullDDSPathname, 
			string szBackupDate, string szCreatedTicks, string szLastModifiedTicks, string szTargetPathname)
		{
			// Passes the backup host, full source path, backup time and the file's creation and
			// modification times as tick strings to the engine.
			bool bRetVal = false;
			string error = null;

			bRetVal = m_BrowserEngine.RestoreRemoteFile(m_peerServices, szDDSIP,
				szFullDDSPathname, szBackupDate, szCreatedTicks, 
				szLastModifiedTicks, szTargetPathname, false, out error);
			if(bRetVal == false) 
			{
				// Supplies a generic message when the engine reports failure without error text,
				// so the prompt always has something to show.
				if(error == null)
				{
					error = "DDS Error: General Error";
				}

				m_szLastDDSError = error;
			}
			return bRetVal;
		}
		#endregion

		#region Component Designer generated code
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

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.StatusLabel = new System.Windows.Forms.Label();
			this.CancelOpButton = new System.Windows.Forms.Button();
			this.FileRestoreProgressBar = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			// 
			// StatusLabel
			// 
			this.StatusLabel.Location = new System.Drawing.Point(16, 40);
			this.StatusLabel.Name = "StatusLabel";
			this.StatusLabel.Size = new System.Drawing.Size(384, 40);
			this.StatusLabel.TabIndex = 5;
			// 
			// CancelOpButton
			// 
			this.CancelOpButton.Location = new System.Drawing.Point(336, 96);
			this.CancelOpButton.Name = "CancelOpButton";
			this.CancelOpButton.TabIndex = 4;
			this.CancelOpButton.Text = "Cancel";
			this.CancelOpButton.Click += new System.EventHandler(this.CancelOpButton_Click);
			// 
			// FileRestoreProgressBar
			// 
			this.FileRestoreProgressBar.Location = new System.Drawing.Point(16, 104);
			this.FileRestoreProgressBar.Name = "FileRestoreProgressBar";
			this.FileRestoreProgressBar.Size = new System.Drawing.Size(304, 12);
			this.FileRestoreProgressBar.TabIndex = 3;
			// 
			// SFVARestoreProgressDlg
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(418, 133);
			this.ControlBox = false;
			this.Controls.Add(this.StatusLabel);
			this.Controls.Add(this.CancelOpButton);
			this.Controls.Add(this.FileRestoreProgressBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SFVARestoreProgressDlg";
			this.ShowInTaskbar = false;
			this.Text = "Restoring...";
			this.ResumeLayout(false);

		}
		#endregion

		#region UI Event Handlers

		/// <summary>
		/// Only sets the flag; the loops stop at their next check after the current file.
		/// </summary>
		private void CancelOpButton_Click(object sender, System.EventArgs e)
		{
			m_bCancelRestore = true;
		}

		#endregion
	}
}
