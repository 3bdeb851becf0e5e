/*
 * Runs a two-pass delete of the files and folders selected in the browser, inside a small modal
 * progress dialog. Soon after loading, a one-shot timer starts a counting pass over the selection
 * and its folder trees. If that pass finishes, a second pass walks the same structure and deletes
 * each file (optionally its earlier versions first), then each emptied folder. Top-level selected
 * files go through a helper IPC channel, while files inside folders go through the browser engine.
 * All the work runs on the UI thread, and each progress update pumps messages so the Cancel button
 * can set a flag that both passes check.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;

using DDSClientServices;
using DorsaLix;
using DDSSendToHelperLibrary;
using ShellFileVersionsApp;

namespace DDSBrowser{
	public class DeleteProgressDlg : System.Windows.Forms.Form {
		private System.Windows.Forms.Label StatusLabel;
		private System.Windows.Forms.Button CancelOpButton;
		private System.Windows.Forms.ProgressBar OpProgressBar;
		/// <summary>
		/// Set by the caller before the dialog is shown; the FullPath of m_node is the prefix of
		/// every path sent for deletion.
		/// </summary>
		public BaseTreeNode m_node;
		/// <summary>
		/// Every selected item is cast to DDSListViewItem, and items whose m_bfe is null are
		/// skipped.
		/// </summary>
		public System.Windows.Forms.ListView.SelectedListViewItemCollection m_SelectedItems;
		public BrowserEngine m_BrowserEngine;
		public MainForm m_MainForm;
		/// <summary>
		/// When set, both passes cast each file entry to PrimaryFileFolderEntry, so it must be one,
		/// and its earlier versions are counted and deleted ahead of it.
		/// </summary>
		public bool m_bDeletePreviousVersions;
		private DDSClientPeerRemotingServices m_peerServices;
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Timer m_myTimer = new System.Windows.Forms.Timer();

		/// <summary>
		/// Only the Cancel button sets this flag, and nothing clears it, so a cancel during the
		/// counting pass also skips the delete pass.
		/// </summary>
		private bool m_bCancelDelete = false;
		/// <summary>
		/// The counting pass sets the total that becomes the progress bar maximum, and the delete
		/// pass increments the count before each item, earlier versions included.
		/// </summary>
		private int m_iTotalFilesToDelete = 0, m_iFilesDeleted = 0;

		/// <summary>
		/// Each DoDelete pass opens and closes this channel, and DeleteFileX sends its jobs through
		/// it in between.
		/// </summary>
		private SendToIPC m_HelperIPC = new SendToIPC();

		public DeleteProgressDlg(DDSClientPeerRemotingServices peerServices) {
			InitializeComponent();
			m_peerServices = peerServices;
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			// Putting the work in a timer tick lets Load return, so the form is shown and painted
			// before the blocking passes begin; the handler stops the timer, so it fires once.
			m_myTimer.Tick += new EventHandler(TimerEventProcessor); 
			m_myTimer.Interval = 500; // In milliseconds
			m_myTimer.Start();
		}

		private void TimerEventProcessor(Object myObject, EventArgs myEventArgs) {
			m_myTimer.Stop();

			// Don't change this sequence - I've gone through lots of different code
			// and settled on the code as it is because it achieves close to 100%
			// accuracy when counting files to delete, and because it allows
			// us to clean up nicely on both a normal completion and on a cancel
			// without ending up with stuff deleted in some folders and not others.
			bool bResult = DoDelete(m_node, m_SelectedItems, true);
			// The delete pass runs only when counting completed, so a failed IPC open, a cancel or
			// an unpopulated folder stops everything here.
			if(bResult == true) {
				InitProgressBar();
				bResult = DoDelete(m_node, m_SelectedItems, false);
			}
			// Setting DialogResult closes a modally shown form, and Yes is set whatever either
			// pass returned.
			this.DialogResult = DialogResult.Yes;
		}

		/// <summary>
		/// This must run between the passes, because the delete pass raises Value up to
		/// m_iTotalFilesToDelete and ProgressBar throws if Value passes Maximum; counting and
		/// deleting must therefore agree item for item.
		/// </summary>
		private void InitProgressBar() {
			OpProgressBar.Maximum = m_iTotalFilesToDelete;
			OpProgressBar.Minimum = 0;
			OpProgressBar.Value = 0;
		}

		/// <summary>
		/// Both modes share one traversal so that counts and deletions line up. For example, a file
		/// with two earlier versions and m_bDeletePreviousVersions set adds 3 when counting, and
		/// when deleting, the versions become items 1 and 2 and the file itself item 3.
		/// </summary>
		private bool DoDelete(BaseTreeNode node,
							  System.Windows.Forms.ListView.SelectedListViewItemCollection selectedListViewItems,
							  bool bJustCount)
		{
			bool bResult = true;

			if(m_HelperIPC.OpenIPC(false) == false) {
				return false;
			}

			if(bJustCount == true) {
				m_iTotalFilesToDelete = 0;
				SetProgressInfo("Preparing to delete files...", "", 0);
			}
			else {
				m_iFilesDeleted = 0;
			}

			// The trailing separator lets names be appended directly: FullPath Docs and file a.txt
			// give Docs\a.txt.
			string szOriginalFolderPath = node.FullPath + "\\";

			for(int i=0; i!=selectedListViewItems.Count; ++i) {
				DDSListViewItem lvi = (DDSListViewItem)selectedListViewItems[i];
				if(lvi.m_bfe != null) {
					if(lvi.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE) {
						if(bJustCount == true) {
							m_iTotalFilesToDelete++;
							if(m_bDeletePreviousVersions) {

								PrimaryFileFolderEntry pffe = (PrimaryFileFolderEntry)lvi.m_bfe;
								if(pffe.m_alEarlierVersionFileDescriptors != null) {
									m_iTotalFilesToDelete += pffe.m_alEarlierVersionFileDescriptors.Count;
								}
							}
						}
						else {
							BaseFileFolderEntry bffe = (BaseFileFolderEntry)lvi.m_bfe;

							if(m_bDeletePreviousVersions) {

								PrimaryFileFolderEntry pffe = (PrimaryFileFolderEntry)bffe;
								if(pffe.m_alEarlierVersionFileDescriptors != null) {
									for(int j=0; j!=pffe.m_alEarlierVersionFileDescriptors.Count; ++j) {

										BaseFileFolderEntry bffeVersioned =(BaseFileFolderEntry)pffe.m_alEarlierVersionFileDescriptors[j];

										SetProgressInfo(bffeVersioned.m_szName, szOriginalFolderPath, ++m_iFilesDeleted);

										string szDDSErrorString = DeleteFileX(bffeVersioned.m_szHostDDSName,
											szOriginalFolderPath + bffeVersioned.m_szName,
											bffeVersioned.m_szBackupTime,
											true);

										if(DDSErrors.IsError(szDDSErrorString)) {

											string szPathname = szOriginalFolderPath + bffeVersioned.m_szName;
											// If the user answers No, bResult stays false, and the
											// check after this loop then skips the file itself and
											// stops the selection.
											bResult = ShowContinueFailFileDeleteBox(szPathname, szDDSErrorString);
											if(bResult == false) {
												break;
											}
										}
									}
								}
							}
							if(bResult == false) {
								break;
							}

							// The counter advances before the delete, so an item that fails still
							// moves the bar.
							SetProgressInfo(bffe.m_szName, szOriginalFolderPath, ++m_iFilesDeleted);

							string szDDSErrorString2 = DeleteFileX(bffe.m_szHostDDSName,
								szOriginalFolderPath + bffe.m_szName,
								bffe.m_szBackupTime,
								true);

							if(DDSErrors.IsError(szDDSErrorString2)) {
								string szPathname = szOriginalFolderPath + bffe.m_szName;
								bool bResult2 = ShowContinueFailFileDeleteBox(szPathname, szDDSErrorString2);
								if(bResult2 == false) {
									bResult = false;
									break;
								}
							}
						}

						// Clicks are delivered during SetProgressInfo, so a cancel takes effect at
						// this check after each file entry.
						if(m_bCancelDelete == true) {
							bResult = false;
							break;
						}
					}
					else {
						// The tree node for the folder is found by matching its Text to the entry
						// name; if nothing matches, nothing inside that folder is counted or
						// deleted.
						foreach(BaseTreeNode nodeChild in node.Nodes) {
							if(nodeChild.Text == lvi.m_bfe.m_szName) {
								string szSubFolderPath = node.FullPath + "\\" + lvi.m_bfe.m_szName;
								bResult = DeleteFolder(nodeChild, szSubFolderPath + "\\", bJustCount);

								if(bResult == true && bJustCount == false) {
									// The folder itself is removed after its contents, in the delete
									// pass only, and only when they were not stopped.
									bool bResult2 = m_BrowserEngine.DeleteFolder(szSubFolderPath);
									if(bResult2 == false) {
										break;
									}
								}
								break;
							}
						}

						// A cancel or a declined error inside the folder stops the rest of the
						// selection, in both passes.
						if(bResult == false || m_bCancelDelete == true) {
							bResult = false;
							break;
						}
					}
				}
			}
			m_HelperIPC.CloseIPC();
			return bResult;
		}

		/// <summary>
		/// Recursive: subfolders are handled depth-first before this folder's own files.
		/// Unpopulated nodes are filled from m_MainForm first. A cancel or declined error inside a
		/// subfolder returns false at once, before the subfolder itself is removed.
		/// </summary>
		private bool DeleteFolder(BaseTreeNode baseTreeNodeFolder,
								 string szOriginalFolderPath,
								 bool bJustCount)
		{
			// A folder that was never expanded has no contents yet, so MainForm loads it before it
			// is walked.
			if(baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED) {
				System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
				m_MainForm.PopulateTreeNodes(baseTreeNodeFolder);
				System.Windows.Forms.Cursor.Current = Cursors.Default;
			}

			// A folder that is still unpopulated means loading failed, and returning false stops
			// the whole operation through every caller.
			if(baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED) {
				System.Diagnostics.Trace.Assert(false);
				return false;
			}

			foreach(BaseTreeNode childNode in baseTreeNodeFolder.Nodes) {
				// For example, Docs\ plus Sub gives Docs\Sub, which is deleted after its own walk
				// under Docs\Sub\.
				string szChildFolderPath = szOriginalFolderPath + childNode.Text ;

				if(DeleteFolder(childNode, szChildFolderPath + "\\", bJustCount) == false) {
					return false;
				}

				if(bJustCount == false) {
					m_BrowserEngine.DeleteFolder(szChildFolderPath);
				}
			}

			string szStatus = "";
			if(bJustCount == true) {
				// Only the counting pass reports each folder, and the call also pumps messages so
				// Cancel can be clicked while scanning.
				szStatus = "Scanning " + szOriginalFolderPath;
				SetProgressInfo(szStatus, "", 0);
			}

			bool bResult = true;

			for ( int i = 0; i < baseTreeNodeFolder.m_alFolderContents.Count ; ++i ) {
				BaseFolderEntry bfe = (BaseFolderEntry)baseTreeNodeFolder.m_alFolderContents[i];

				if(bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE) {

					if(bJustCount == true) {
						m_iTotalFilesToDelete++;
						if(m_bDeletePreviousVersions) {

							PrimaryFileFolderEntry pffe = (PrimaryFileFolderEntry)bfe;
							if(pffe.m_alEarlierVersionFileDescriptors != null) {
								m_iTotalFilesToDelete += pffe.m_alEarlierVersionFileDescriptors.Count;
							}
						}
					}
					else { // Not Counting

						BaseFileFolderEntry bffe = (BaseFileFolderEntry)bfe;

						if(m_bDeletePreviousVersions) {

							PrimaryFileFolderEntry pffe = (PrimaryFileFolderEntry)bffe;
							if(pffe.m_alEarlierVersionFileDescriptors != null) {
								for(int j=0; j!=pffe.m_alEarlierVersionFileDescriptors.Count; ++j) {

									BaseFileFolderEntry bffeVersioned =(BaseFileFolderEntry)pffe.m_alEarlierVersionFileDescriptors[j];

									SetProgressInfo(bffeVersioned.m_szName, szOriginalFolderPath, ++m_iFilesDeleted);

									string szDDSErrorString = m_BrowserEngine.DeleteFile(
										m_peerServices,
										bffeVersioned.m_szHostDDSName,
										szOriginalFolderPath + bffeVersioned.m_szName,
										bffeVersioned.m_szBackupTime,
										true);

									if(DDSErrors.IsError(szDDSErrorString)) {

										string szPathname = szOriginalFolderPath + bffeVersioned.m_szName;
										bResult = ShowContinueFailFileDeleteBox(szPathname, szDDSErrorString);
										if(bResult == false) {
											break;
										}
									}
								}
							}
						}
						if(bResult == false) {
							break;
						}

						SetProgressInfo(bffe.m_szName, szOriginalFolderPath, ++m_iFilesDeleted);

						string szDDSErrorString2 = m_BrowserEngine.DeleteFile(
							m_peerServices,
							bffe.m_szHostDDSName,
							szOriginalFolderPath + bffe.m_szName,
							bffe.m_szBackupTime,
							true);

						if(DDSErrors.IsError(szDDSErrorString2)) {

							string szPathname = szOriginalFolderPath + bffe.m_szName;
							bool bResult2 = ShowContinueFailFileDeleteBox(szPathname, szDDSErrorString2);
							if(bResult2 == false) {
								bResult = false;
								break;
							}

							bResult = true;
						}
					}

					// Cancel is checked only after file entries; subfolders report a cancel
					// through their return value.
					if(m_bCancelDelete == true) {
						bResult = false;
						break;
					}
				}
			}
			return bResult;
		}

		/// <summary>
		/// Only a Yes answer returns true, and the message box is owned by this dialog so it stays
		/// in front of it.
		/// </summary>
		private bool ShowContinueFailFileDeleteBox(string szPathname, string szDDSErrorString) {
			string szText  = "An error occurred whilst deleting the file:\n\n";
			szText        += szPathname + ".\n\n";
			szText        += szDDSErrorString + "\n\n";
			szText        += "Continue deleting files?";
			string szTitle  = "Delete error";
			MessageBoxButtons mbb =MessageBoxButtons.YesNo;

			DialogResult dlgResult = MessageBox.Show(this, szText, szTitle, mbb, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);

			if (dlgResult == DialogResult.Yes) {
				return true;
			} 
			return false;
		}

		/// <summary>
		/// The passes run on the UI thread, so this forced repaint and DoEvents are the only way
		/// the label and bar redraw and the Cancel click arrives. An empty szFromPath keeps the
		/// label to one line.
		/// </summary>
		private void SetProgressInfo(string szFile,
									 string szFromPath,
									 int iItemNumber)
		{
			StatusLabel.Text = szFile;
			if(szFromPath != "") {
				StatusLabel.Text += "\nfrom " + szFromPath;
			}

			OpProgressBar.Value = iItemNumber;

			this.Invalidate(true);
			this.Update();
			StatusLabel.Invalidate();
			StatusLabel.Update();
			OpProgressBar.Update();

			System.Windows.Forms.Application.DoEvents();
		}

		public string DeleteFileX(string szDDSIP,
								 string szFullDDSPathname,
								 string szBackupDate,
								 bool bRecycle)
		{
			// The job is one newline-separated string: a DELETE_JOB tag, the host, the full path
			// and then the backup time, with no trailing newline.
			string szJobString = "DELETE_JOB\n";
			szJobString += szDDSIP + "\n";
			szJobString += szFullDDSPathname + "\n";
			szJobString += szBackupDate;

			string szDDSErrorString = "";
			// The error text is whatever the helper writes back, and callers test it with
			// DDSErrors.IsError.
			m_HelperIPC.SignalBackupRequired(szJobString, ref szDDSErrorString);

			return szDDSErrorString;
		}

		private void InitializeComponent() {
			StatusLabel = new System.Windows.Forms.Label();
			CancelOpButton = new System.Windows.Forms.Button();
			OpProgressBar = new System.Windows.Forms.ProgressBar();
			SuspendLayout();
			// 
			// StatusLabel
			// 
			StatusLabel.Location = new System.Drawing.Point(16, 40);
			StatusLabel.Name = "StatusLabel";
			StatusLabel.Size = new System.Drawing.Size(384, 40);
			StatusLabel.TabIndex = 5;
			StatusLabel.Click += new System.EventHandler(StatusLabel_Click);
			// 
			// CancelOpButton
			// 
			CancelOpButton.Location = new System.Drawing.Point(336, 96);
			CancelOpButton.Name = "CancelOpButton";
			CancelOpButton.TabIndex = 4;
			CancelOpButton.Text = "Cancel";
			CancelOpButton.Click += new System.EventHandler(CancelOpButton_Click);
			// 
			// OpProgressBar
			// 
			OpProgressBar.Location = new System.Drawing.Point(16, 104);
			OpProgressBar.Name = "OpProgressBar";
			OpProgressBar.Size = new System.Drawing.Size(304, 12);
			OpProgressBar.TabIndex = 3;
			// 
			// DeleteProgressDlg
			// 
			AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			ClientSize = new System.Drawing.Size(416, 131);
			ControlBox = false;
			Controls.AddRange(new System.Windows.Forms.Control[] {
																	 StatusLabel,
																	 CancelOpButton,
																	 OpProgressBar});
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "DeleteProgressDlg";
			Text = "Deleting...";
			ResumeLayout(false);

		}

		/// <summary>
		/// This handler only sets the flag; the running pass acts on it at its next check.
		/// </summary>
		private void CancelOpButton_Click(object sender, System.EventArgs e) {
			m_bCancelDelete = true;
		}

		private void StatusLabel_Click(object sender, System.EventArgs e) {

		}
	}
}
