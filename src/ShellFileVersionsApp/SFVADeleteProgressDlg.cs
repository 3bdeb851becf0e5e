/*
 * Deletes the selected list items inside a modal progress dialog, with the work run on the UI
 * thread. The caller fills the public fields before showing it. Loading starts a timer whose
 * single tick runs DoDelete twice: first a counting pass that sizes the progress bar, then a
 * deleting pass. Selected folders recurse through DeleteFolder, children before parents.
 * SetProgressInfo pumps messages, and that is the only way a Cancel click can set the flag that
 * the loops poll.
 */
namespace ShellFileVersionsApp
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Threading;
	using System.Diagnostics;
	using DorsaLix;

	using DDSClientServices;

	public class SFVADeleteProgressDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button CancelOpButton;
		private System.Windows.Forms.ProgressBar OpProgressBar;
		private System.Windows.Forms.Label StatusLabel;

		/// <summary>
		/// These public fields must be set before the dialog loads, because the timer tick reads
		/// them straight away.
		/// </summary>
		public BaseTreeNode m_node;
		public ListView.SelectedListViewItemCollection m_SelectedItems;

		public BrowserEngine m_BrowserEngine;

		private DDSClientPeerRemotingServices m_peerServices;
		public Form1 m_MainForm;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Used once, to defer the work until the dialog has been shown.
		/// </summary>
		System.Windows.Forms.Timer m_myTimer = new System.Windows.Forms.Timer();

		/// <summary>
		/// Set by Cancel and checked after each whole file, including its earlier versions.
		/// </summary>
		bool m_bCancelDelete = false;

		public bool m_bDeletePreviousVersions;

		/// <summary>
		/// Filled by the counting pass and used as the progress bar Maximum.
		/// </summary>
		int m_iTotalFilesToDelete = 0;
		/// <summary>
		/// Running count in the deleting pass; each primary file and each earlier version adds one.
		/// </summary>
		int m_iFilesDeleted = 0;

		public SFVADeleteProgressDlg(DDSClientPeerRemotingServices peerServices)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			m_peerServices = peerServices;
		}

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

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);

			m_myTimer.Tick +=new EventHandler(TimerEventProcessor);

			// Sets the timer interval to half a second.
			m_myTimer.Interval = 500;
			m_myTimer.Start();
		}

		private void TimerEventProcessor(Object myObject, 
			EventArgs myEventArgs) 
		{
			// Stopping first makes the tick run once, even though DoEvents keeps pumping timer
			// messages during the work.
			m_myTimer.Stop();

			bool bOK;

			// first do a count of the files to be deleted
			bOK = DoDelete (m_node, m_SelectedItems, true);

			if (bOK)
			{
				// set up and perform the actual delete
				InitProgressBar();
				bOK = DoDelete (m_node, m_SelectedItems, false);
			}

			// Yes is set whether the delete finished, stopped on an error or was cancelled;
			// setting it also closes the modal dialog.
			this.DialogResult = DialogResult.Yes;
		}

		void InitProgressBar()
		{
			// Example: three files, one with two earlier versions and previous versions selected,
			// give a Maximum of 5.
			OpProgressBar.Maximum = m_iTotalFilesToDelete;
			OpProgressBar.Minimum = 0;
			OpProgressBar.Value = 0;
		}

		/// <summary>
		/// With bJustCount true nothing is deleted and only m_iTotalFilesToDelete is built. Returns
		/// false when the user cancels or declines to continue after an error.
		/// </summary>
		bool DoDelete (BaseTreeNode node, ListView.SelectedListViewItemCollection selectedListViewItems, bool bJustCount)
		{
			BaseFolderEntry bfe;
			bool bOK = true;
			int i;

			if (bJustCount)
			{
				m_iTotalFilesToDelete = 0;
				SetProgressInfo ("Preparing to delete files...", "", 0);
			}
			else
			{
				m_iFilesDeleted = 0;
			}

			// Paths of top-level items are the tree node's FullPath plus a backslash, then the
			// entry name.
			string szFromPath = node.FullPath+"\\";

			for (i = 0; i != selectedListViewItems.Count; i++)
			{
				DDSListViewItem item;
				item = (DDSListViewItem) selectedListViewItems[i];
				bfe = item.m_bfe;

				if (bfe != null)
				{
					if (bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE)
					{
						if (bJustCount)
						{
							m_iTotalFilesToDelete++;

							if (m_bDeletePreviousVersions)
							{
								// see if there are any previous versions
								PrimaryFileFolderEntry pffe;
								// The cast requires every file entry to be a
								// PrimaryFileFolderEntry whenever previous versions are included.
								pffe = (PrimaryFileFolderEntry) bfe;

								if (pffe.m_alEarlierVersionFileDescriptors != null)
								{
									m_iTotalFilesToDelete += pffe.m_alEarlierVersionFileDescriptors.Count;
								}
							}
						}
						else
						{
							BaseFileFolderEntry bffe;
							bffe = (BaseFileFolderEntry) bfe;

							// see if we should delete all previous versions

							if (m_bDeletePreviousVersions)
							{
								PrimaryFileFolderEntry pffe;
								pffe = (PrimaryFileFolderEntry) bffe;

								if (pffe.m_alEarlierVersionFileDescriptors != null)
								{
									// Earlier versions are deleted before the primary file, each
									// taking one progress step.
									for (int j = 0; j != pffe.m_alEarlierVersionFileDescriptors.Count; j++)
									{
										BaseFileFolderEntry bffePrevious;
										bffePrevious = (BaseFileFolderEntry) pffe.m_alEarlierVersionFileDescriptors[j];
										// The pre-increment makes the bar show the item now being
										// deleted.
										SetProgressInfo (bffePrevious.m_szName, szFromPath, ++m_iFilesDeleted);

										string status;
										status = m_BrowserEngine.DeleteFile (m_peerServices,
											bffePrevious.m_szHostDDSName, szFromPath + bffePrevious.m_szName, bffePrevious.m_szBackupTime,
											true );
										if (DDSErrors.IsError(status))
										{
											string szPathname = szFromPath + bffePrevious.m_szName;
											if (!ShowContinueFailFileDeleteBox (szPathname, status))
											{
												bOK = false;
												// This break leaves only the version loop; the check
												// below carries the stop out, so the primary file is
												// kept.
												break;
											}
										}
									}
								}
							}

							if (!bOK)
							{
								break;
							}

							SetProgressInfo (bffe.m_szName, szFromPath, ++m_iFilesDeleted);

							string status2;
							status2 = m_BrowserEngine.DeleteFile (m_peerServices,
								bffe.m_szHostDDSName, szFromPath + bffe.m_szName, bffe.m_szBackupTime,
								true );
							if (DDSErrors.IsError(status2))
							{
								string szPathname = szFromPath + bffe.m_szName;
								if (!ShowContinueFailFileDeleteBox (szPathname, status2))
								{
									bOK = false;
									break;
								}
							}
						}
						if (m_bCancelDelete)
						{
							bOK = false;
							break;
						}
					}
					else
					{
						// find the associated tree node

						foreach (BaseTreeNode folderNode in node.Nodes)
						{
							if (folderNode.Text == bfe.m_szName)
							{
								string szDeletePath;
								szDeletePath = node.FullPath + "\\" + bfe.m_szName;
								// Contents go first, then the folder itself; in the counting pass
								// the folder is never deleted, nor is it when cancel or a stop
								// inside the folder ended its contents.
								bOK = DeleteFolder (folderNode, szDeletePath + "\\", bJustCount);

								// Short-circuiting means the engine's DeleteFolder runs only in
								// the deleting pass and only after the contents succeeded. Either
								// branch ends the search at the first matching node.
								if (!bOK || bJustCount || m_BrowserEngine.DeleteFolder(szDeletePath))
								{
									break;
								}
								else
								{
									break;
								}
							}
						}

						// A cancel or stop inside the folder ends the whole selection.
						if (!bOK || m_bCancelDelete)
						{
							bOK = false;
							break;
						}
					}
				}
			}

			return (bOK);
		}

		/// <summary>
		/// szOriginalFolderPath ends in a backslash. Example: "A\B\" with child "C" recurses on
		/// "A\B\C\", then the engine deletes "A\B\C".
		/// </summary>
		bool DeleteFolder (BaseTreeNode baseTreeNodeFolder, string szOriginalFolderPath, bool bJustCount)
		{
			// read in the folder contents if this treenode hasn't been opened yet
			if (baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED)
			{
				Cursor.Current = Cursors.WaitCursor;
				// Loads the folder's children on demand so unopened folders can still be counted
				// and deleted.
				m_MainForm.PopulateTreeNodes (baseTreeNodeFolder);
				Cursor.Current = Cursors.Default;
			}

			if (baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED)
			{
				// If population failed, returning false stops the whole selection.
				Trace.Assert (false);
				return (false);
			}


			bool bOK = true;

			// do all the children first
			foreach (BaseTreeNode node in baseTreeNodeFolder.Nodes)
			{
				string szNewFolderPath;
				szNewFolderPath = szOriginalFolderPath + node.Text;
				// DeleteFolder takes the trailing backslash; a cancel or stop inside the
				// subfolder keeps it and ends this folder too...
				if (!DeleteFolder (node, szNewFolderPath + "\\", bJustCount))
				{
					return (false);
				}

				//... the browser engine's DeleteFolder doesn't.
				if (!bJustCount)
				{
					m_BrowserEngine.DeleteFolder (szNewFolderPath);
				}
			}

			if (bJustCount)
			{
				// The counting pass shows which folder is being scanned, with the bar held at 0.
				SetProgressInfo ("Scanning " + szOriginalFolderPath, "", 0);
			}

			// delete all the entries of this folder
			for (int i = 0; i != baseTreeNodeFolder.m_alFolderContents.Count; i++)
			{								   
				BaseFolderEntry bfe = (BaseFolderEntry) baseTreeNodeFolder.m_alFolderContents[i];

				if (bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE)
				{
					if (bJustCount)
					{
						m_iTotalFilesToDelete++;

						if (m_bDeletePreviousVersions)
						{
							PrimaryFileFolderEntry pffe;
							pffe = (PrimaryFileFolderEntry) bfe;

							if (pffe.m_alEarlierVersionFileDescriptors != null)
							{
								m_iTotalFilesToDelete += pffe.m_alEarlierVersionFileDescriptors.Count;
							}
						}
					}
					else
					{						
						BaseFileFolderEntry bffe;
						bffe = (BaseFileFolderEntry) bfe;

						if (m_bDeletePreviousVersions)
						{
							PrimaryFileFolderEntry pffe;
							pffe = (PrimaryFileFolderEntry) bffe;

							if (pffe.m_alEarlierVersionFileDescriptors != null)
							{
								for (int j = 0; j != pffe.m_alEarlierVersionFileDescriptors.Count; j++)
								{
									BaseFileFolderEntry bffePrevious;
									bffePrevious = (BaseFileFolderEntry) pffe.m_alEarlierVersionFileDescriptors[j];
									SetProgressInfo (bffePrevious.m_szName, szOriginalFolderPath, ++m_iFilesDeleted);

									string status;
									status = m_BrowserEngine.DeleteFile (
										m_peerServices,
										bffePrevious.m_szHostDDSName, szOriginalFolderPath + bffePrevious.m_szName, bffePrevious.m_szBackupTime,
										true );
									if (DDSErrors.IsError(status))
									{
										string szPathname = szOriginalFolderPath + bffePrevious.m_szName;
										if (!ShowContinueFailFileDeleteBox (szPathname, status))
										{
											bOK = false;
											break;
										}
									}
								}
							}
						}

						if (!bOK)
						{
							break;
						}

						SetProgressInfo (bffe.m_szName, szOriginalFolderPath, ++m_iFilesDeleted);

						string status2;
						status2 = m_BrowserEngine.DeleteFile (
							m_peerServices,
							bffe.m_szHostDDSName, szOriginalFolderPath + bffe.m_szName, bffe.m_szBackupTime,
							true );
						if (DDSErrors.IsError(status2))
						{
							string szPathname = szOriginalFolderPath + bffe.m_szName;
							if (!ShowContinueFailFileDeleteBox (szPathname, status2))
							{
								bOK = false;
								break;
							}
							else
							{
								bOK = true;
							}
						}
					}

					// A cancel stops this folder, and the false result unwinds every level up to
					// DoDelete.
					if (m_bCancelDelete)
					{
						bOK = false;
						break;
					}
				}
			}

			return(bOK);
		}

		/// <summary>
		/// Returns true only when the user picks Yes, which is the default button.
		/// </summary>
		private bool ShowContinueFailFileDeleteBox (string szPathname, string szDDSErrorString)
		{
			// ask whether to continue deleting files
			string szMessage = "An error occurred whilst deleting the file:\n\n";
			szMessage += szPathname + ".\n\n";
			szMessage += szDDSErrorString + "\n\nContinue deleting files?";
			string szCaption = "Delete error";
			MessageBoxButtons btns = MessageBoxButtons.YesNo;
			DialogResult iRes;
			iRes = MessageBox.Show(this, szMessage, szCaption, btns, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			return(iRes == DialogResult.Yes);
		}

		/// <summary>
		/// The label shows the name, plus a second "from" line when a path is given. Value must lie
		/// between Minimum and Maximum.
		/// </summary>
		private void SetProgressInfo (string szFile, string szFromPath, int iItemNumber)
		{
			StatusLabel.Text = szFile;
			if (szFromPath != "")
			{
				StatusLabel.Text += "\nfrom "+szFromPath;
			}
			OpProgressBar.Value = iItemNumber;

			// The work runs on the UI thread, so repaints are forced here so that progress shows
			// without returning to the message loop.
			Invalidate (true);
			Update ();
			StatusLabel.Invalidate();
			StatusLabel.Update();
			OpProgressBar.Update ();
			// Lets pending clicks run, which is how Cancel reaches m_bCancelDelete mid-delete.
			System.Windows.Forms.Application.DoEvents();
		}


		/// <summary>
		/// ControlBox is off, so Cancel is the only way the user can stop the work.
		/// </summary>
		private void InitializeComponent()
		{
            this.CancelOpButton = new System.Windows.Forms.Button();
            this.OpProgressBar = new System.Windows.Forms.ProgressBar();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // CancelOpButton
            // 
            this.CancelOpButton.Location = new System.Drawing.Point(336, 96);
            this.CancelOpButton.Name = "CancelOpButton";
            this.CancelOpButton.TabIndex = 5;
            this.CancelOpButton.Text = "Cancel";
            this.CancelOpButton.Click += new System.EventHandler(this.CancelOpButton_Click);
            // 
            // OpProgressBar
            // 
            this.OpProgressBar.Location = new System.Drawing.Point(16, 104);
            this.OpProgressBar.Name = "OpProgressBar";
            this.OpProgressBar.Size = new System.Drawing.Size(304, 12);
            this.OpProgressBar.TabIndex = 4;
            // 
            // StatusLabel
            // 
            this.StatusLabel.Location = new System.Drawing.Point(16, 40);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(384, 40);
            this.StatusLabel.TabIndex = 3;
            // 
            // SFVADeleteProgressDlg
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(416, 131);
            this.ControlBox = false;
            this.Controls.Add(this.CancelOpButton);
            this.Controls.Add(this.OpProgressBar);
            this.Controls.Add(this.StatusLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SFVADeleteProgressDlg";
            this.Text = "Deleting...";
            this.ResumeLayout(false);

        }

		private void CancelOpButton_Click(object sender, System.EventArgs e)
		{
			// Only sets the flag; the delete loops notice it after the current file finishes.
			m_bCancelDelete = true;
		}

	}
}
