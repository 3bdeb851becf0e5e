/*
 * Totals the size, file counts, folder counts and host servers for the items selected in a list
 * view, and shows them in a properties dialog. OnLoad arms a 500 ms timer, and its tick runs the
 * scan on the UI thread. DoProperties and the recursive GetFolderProperties add to shared counters
 * and call SetProgressInfo, which redraws the labels and pumps messages so the Cancel button can
 * set m_bCancel during the scan. m_bFinished tells SetProgressInfo whether to show progress or
 * final results, and tells CloseButton_Click whether to cancel or close. m_node, m_SelectedItems
 * and m_MainForm must be set before the dialog is shown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using DDSClientServices;
using DDSInteropServices;

namespace ShellFileVersionsApp
{
	/// <summary>
	/// Summary description for SFVAFilePropertiesDlg.
	/// </summary>
	public class SFVAFilePropertiesDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label ModifiedLabel;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label ContainsLabel;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label BackupDateLabel;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label CreatedLabel;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label TypeLabel;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label SizeDDSBytesLabel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button CloseButton;
		private System.Windows.Forms.Label SizeBytesLabel;
		private System.Windows.Forms.GroupBox GeneralGroupBox;
		private System.Windows.Forms.ListBox DDSServersListBox;

		// Variables specific to the user's desires.
		public BaseTreeNode m_node;
		/// <summary>
		/// Every item is cast to DDSListViewItem in DoProperties, so any other item type throws
		/// InvalidCastException.
		/// </summary>
		public System.Windows.Forms.ListView.SelectedListViewItemCollection m_SelectedItems;
		/// <summary>
		/// When false, each selected file entry is cast to PrimaryFileFolderEntry and its earlier
		/// versions are added to the totals; when true, the entries are counted alone.
		/// </summary>
		public bool		m_bFilesArePreviousVersions = false;
		public BrowserEngine m_BrowserEngine;
		/// <summary>
		/// Used to load the contents of tree nodes that have not been populated yet.
		/// </summary>
		public Form1  m_MainForm;

		private System.Windows.Forms.Timer  m_myTimer = new System.Windows.Forms.Timer();
		/// <summary>
		/// Set by CloseButton_Click during a scan and checked after each file, which unwinds the
		/// recursion.
		/// </summary>
		private bool m_bCancel = false;

		/// <summary>
		/// Running totals shared by the scan functions and read by SetProgressInfo.
		/// </summary>
		private int m_iTotalPrimaryFiles = 0;
		private int m_iTotalPreviousVersionFiles = 0;
		private int m_iTotalFolders = 0;
		private long m_lTotalBytesUncompressed = 0;
		private long m_lTotalBytesCompressed = 0;

		private ArrayList	m_alServers = new ArrayList();
		/// <summary>
		/// Set when AddServer adds a name, so SetProgressInfo rebuilds the list box only when the
		/// list has changed.
		/// </summary>
		private bool		m_bNewServer = false;

		/// <summary>
		/// Holds the first entry counted; its dates are shown when the result is exactly one file
		/// and no folders.
		/// </summary>
		private BaseFileFolderEntry	m_bfeFirstFileEncountered = null;
		/// <summary>
		/// Starts true, so a Close click before the timer fires closes the dialog at once.
		/// </summary>
		private bool				m_bFinished = true;

		private System.ComponentModel.Container components = null;

		public SFVAFilePropertiesDlg()
		{
			InitializeComponent();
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

		#region Startup Processing
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			// The scan is deferred to the first timer tick, which comes after OnLoad returns and
			// the form is on screen.
			m_myTimer.Tick +=new EventHandler(TimerEventProcessor);
			m_myTimer.Interval = 500;
			m_myTimer.Start ();
		}

		private void TimerEventProcessor(Object myObject,EventArgs myEventArgs)
		{
			// Stopped first so the scan runs once; otherwise Application.DoEvents inside the scan
			// could deliver another tick and start a nested scan.
			m_myTimer.Stop ();
			m_bFinished = false;
			DoProperties(m_node, m_SelectedItems);
			// Set before the last SetProgressInfo call so the totals line and the "Close" caption
			// appear.
			m_bFinished = true;
			SetProgressInfo("Done", "", 0);

			// A Cancel click during the scan only set the flag; the dialog closes here, after the
			// scan has unwound.
			if (m_bCancel)
				this.DialogResult = DialogResult.Yes;
		}
		#endregion

		#region Recursive folder functions
		/// <summary>
		/// Returns false if the scan was cancelled or a folder could not be populated. Items with
		/// no entry are skipped.
		/// </summary>
		private bool DoProperties(BaseTreeNode node, System.Windows.Forms.ListView.SelectedListViewItemCollection selectedListViewItems)
		{
			bool		bKeepGoing = true;
			int		i;
			String	szFolderPath = node.FullPath + "\\";

			for (i=0; i!=selectedListViewItems.Count; i++)
			{
				DDSListViewItem	li = (DDSListViewItem)  selectedListViewItems[i];
				if (li.m_bfe == null)
				{
					// Validate.
				}
				else if (li.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE)
				{
					//
					//   Selected item is a file
					//
					int	j;

					m_iTotalPrimaryFiles++;

					if (m_bfeFirstFileEncountered == null)
						m_bfeFirstFileEncountered = (BaseFileFolderEntry)li.m_bfe;

					m_lTotalBytesUncompressed += ((BaseFileFolderEntry)li.m_bfe).m_lOriginalSize;
					m_lTotalBytesCompressed += ((BaseFileFolderEntry)li.m_bfe).m_lCompressedSize;
					AddServer(((BaseFileFolderEntry)li.m_bfe).m_szHostDDSName);

					if (m_bFilesArePreviousVersions == false)
					{
						// Earlier versions add to the previous-version count and sizes, but not to
						// the primary file count.
						PrimaryFileFolderEntry li2 = (PrimaryFileFolderEntry)li.m_bfe; 

						// Bugzilla 22582 exception processing
						if (li2.m_alEarlierVersionFileDescriptors != null)
						{
							m_iTotalPreviousVersionFiles += li2.m_alEarlierVersionFileDescriptors.Count;

							for (j=0; j!=li2.m_alEarlierVersionFileDescriptors.Count; j++)
							{
								BaseFileFolderEntry	bfe = (BaseFileFolderEntry) li2.m_alEarlierVersionFileDescriptors[j];
								if (m_bfeFirstFileEncountered == null)
									m_bfeFirstFileEncountered = bfe;

								m_lTotalBytesUncompressed += bfe.m_lOriginalSize;
								m_lTotalBytesCompressed += bfe.m_lCompressedSize;
								AddServer(bfe.m_szHostDDSName);
							}
						}
					}

					if (m_bCancel)
					{
						bKeepGoing = false;
						break;
					}
				}
				else
				{
					//
					//   Selected item is a folder
					//
					foreach (BaseTreeNode nodeFolder in node.Nodes)
					{
						// Folders are matched to child tree nodes by display text; the first match
						// is scanned, and a folder with no matching node adds nothing.
						if (nodeFolder.Text == li.m_bfe.m_szName)
						{
							String	szOriginalFolderPath = node.FullPath + "\\" + li.m_bfe.m_szName;

							if (GetFolderProperties(nodeFolder, szOriginalFolderPath + "\\") == false)
							{
								bKeepGoing = false;
								break;
							}
							break;
						}
					}
				}

				if (bKeepGoing == false)
					break;
			}

			return bKeepGoing;
		}

		/// <summary>
		/// Depth first: counts this folder, recurses into its child nodes, then adds the files in
		/// its own contents. For example, "C:\Data\" and child "Sub" give "C:\Data\Sub\".
		/// </summary>
		private bool GetFolderProperties(BaseTreeNode baseTreeNodeFolder, String szOriginalFolderPath)
		{
			int		i;
			bool	bKeepGoing = true;

			m_iTotalFolders++;
			SetProgressInfo("Scanning " + szOriginalFolderPath, "", 0);

			if (baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED)
				m_MainForm.PopulateTreeNodes(baseTreeNodeFolder);

			// If population still failed, the assert fires and false aborts the whole scan up
			// through DoProperties.
			if (baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED)
			{
				Trace.Assert(false);
				return false;
			}

			foreach (BaseTreeNode nodeFolder in baseTreeNodeFolder.Nodes)
			{
				String	szNewFolderPath = szOriginalFolderPath + nodeFolder.Text;
				if (GetFolderProperties(nodeFolder, szNewFolderPath + "\\") == false)
				{
					return false;
				}
			}

			// Shown again after the subfolders so the progress text returns to this folder's path.
			SetProgressInfo("Scanning " + szOriginalFolderPath, "", 0);

			bKeepGoing = true;
			for (i=0; i!=baseTreeNodeFolder.m_alFolderContents.Count; i++)
			{
				BaseFolderEntry bfe = (BaseFolderEntry)  baseTreeNodeFolder.m_alFolderContents[i];
				// Folder entries are skipped here because subfolders are counted through the tree
				// nodes above.
				if (bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE)
				{
					int	j;

					m_iTotalPrimaryFiles++;

					if (m_bfeFirstFileEncountered == null)
						m_bfeFirstFileEncountered = (BaseFileFolderEntry)bfe;

					m_lTotalBytesUncompressed += ((BaseFileFolderEntry)bfe).m_lOriginalSize;
					m_lTotalBytesCompressed += ((BaseFileFolderEntry)bfe).m_lCompressedSize;
					AddServer(((BaseFileFolderEntry)bfe).m_szHostDDSName);

					if (m_bFilesArePreviousVersions == false)
					{
						PrimaryFileFolderEntry lviDFI = (PrimaryFileFolderEntry)bfe; 

						// Bugzilla 22582 exception processing
						if (lviDFI.m_alEarlierVersionFileDescriptors != null)
						{
							m_iTotalPreviousVersionFiles += lviDFI.m_alEarlierVersionFileDescriptors.Count;

							for (j=0; j!=lviDFI.m_alEarlierVersionFileDescriptors.Count; j++)
							{
								BaseFileFolderEntry	bfe2 = (BaseFileFolderEntry) lviDFI.m_alEarlierVersionFileDescriptors[j];
								m_lTotalBytesUncompressed += bfe2.m_lOriginalSize;
								m_lTotalBytesCompressed += bfe2.m_lCompressedSize;
								AddServer(bfe2.m_szHostDDSName);
								if (m_bfeFirstFileEncountered == null)
									m_bfeFirstFileEncountered = bfe2;
							}
						}
					}

					if (m_bCancel)
					{
						bKeepGoing = false;
						break;
					}
				}
			}

			return bKeepGoing;
		}
		#endregion

		#region Other functions
		/// <summary>
		/// label5, label6 and label8 start hidden, and SetProgressInfo shows them for a single
		/// file; CloseButton starts as "Cancel".
		/// </summary>
		private void InitializeComponent()
		{
			this.label8 = new System.Windows.Forms.Label();
			this.ModifiedLabel = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.ContainsLabel = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.BackupDateLabel = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.CreatedLabel = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.TypeLabel = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.SizeDDSBytesLabel = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.CloseButton = new System.Windows.Forms.Button();
			this.SizeBytesLabel = new System.Windows.Forms.Label();
			this.GeneralGroupBox = new System.Windows.Forms.GroupBox();
			this.DDSServersListBox = new System.Windows.Forms.ListBox();
			this.GeneralGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(24, 282);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(72, 16);
			this.label8.TabIndex = 34;
			this.label8.Text = "Modified:";
			this.label8.Visible = false;
			// 
			// ModifiedLabel
			// 
			this.ModifiedLabel.Location = new System.Drawing.Point(120, 282);
			this.ModifiedLabel.Name = "ModifiedLabel";
			this.ModifiedLabel.Size = new System.Drawing.Size(184, 16);
			this.ModifiedLabel.TabIndex = 33;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(16, 106);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(72, 16);
			this.label7.TabIndex = 32;
			this.label7.Text = "Contains:";
			// 
			// ContainsLabel
			// 
			this.ContainsLabel.Location = new System.Drawing.Point(120, 104);
			this.ContainsLabel.Name = "ContainsLabel";
			this.ContainsLabel.Size = new System.Drawing.Size(176, 64);
			this.ContainsLabel.TabIndex = 31;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(24, 298);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(72, 16);
			this.label6.TabIndex = 30;
			this.label6.Text = "Backup date:";
			this.label6.Visible = false;
			// 
			// BackupDateLabel
			// 
			this.BackupDateLabel.Location = new System.Drawing.Point(120, 298);
			this.BackupDateLabel.Name = "BackupDateLabel";
			this.BackupDateLabel.Size = new System.Drawing.Size(184, 16);
			this.BackupDateLabel.TabIndex = 29;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(24, 266);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(72, 16);
			this.label5.TabIndex = 28;
			this.label5.Text = "Created:";
			this.label5.Visible = false;
			// 
			// CreatedLabel
			// 
			this.CreatedLabel.Location = new System.Drawing.Point(120, 266);
			this.CreatedLabel.Name = "CreatedLabel";
			this.CreatedLabel.Size = new System.Drawing.Size(184, 16);
			this.CreatedLabel.TabIndex = 27;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(16, 34);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(72, 16);
			this.label4.TabIndex = 26;
			this.label4.Text = "Type:";
			// 
			// TypeLabel
			// 
			this.TypeLabel.Location = new System.Drawing.Point(120, 32);
			this.TypeLabel.Name = "TypeLabel";
			this.TypeLabel.Size = new System.Drawing.Size(176, 16);
			this.TypeLabel.TabIndex = 25;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(16, 178);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(88, 16);
			this.label3.TabIndex = 23;
			this.label3.Text = "LANBak Servers";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 82);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(100, 16);
			this.label2.TabIndex = 22;
			this.label2.Text = "Compressed Size:";
			// 
			// SizeDDSBytesLabel
			// 
			this.SizeDDSBytesLabel.Location = new System.Drawing.Point(120, 80);
			this.SizeDDSBytesLabel.Name = "SizeDDSBytesLabel";
			this.SizeDDSBytesLabel.Size = new System.Drawing.Size(176, 16);
			this.SizeDDSBytesLabel.TabIndex = 21;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 58);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(72, 16);
			this.label1.TabIndex = 19;
			this.label1.Text = "Size:";
			// 
			// CloseButton
			// 
			this.CloseButton.Location = new System.Drawing.Point(224, 330);
			this.CloseButton.Name = "CloseButton";
			this.CloseButton.TabIndex = 18;
			this.CloseButton.Text = "Cancel";
			this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
			// 
			// SizeBytesLabel
			// 
			this.SizeBytesLabel.Location = new System.Drawing.Point(120, 56);
			this.SizeBytesLabel.Name = "SizeBytesLabel";
			this.SizeBytesLabel.Size = new System.Drawing.Size(176, 16);
			this.SizeBytesLabel.TabIndex = 20;
			// 
			// GeneralGroupBox
			// 
			this.GeneralGroupBox.Controls.AddRange(new System.Windows.Forms.Control[] {
																						  this.DDSServersListBox});
			this.GeneralGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.GeneralGroupBox.Location = new System.Drawing.Point(8, 10);
			this.GeneralGroupBox.Name = "GeneralGroupBox";
			this.GeneralGroupBox.Size = new System.Drawing.Size(296, 240);
			this.GeneralGroupBox.TabIndex = 24;
			this.GeneralGroupBox.TabStop = false;
			this.GeneralGroupBox.Text = "General";
			// 
			// DDSServersListBox
			// 
			this.DDSServersListBox.Location = new System.Drawing.Point(112, 168);
			this.DDSServersListBox.Name = "DDSServersListBox";
			this.DDSServersListBox.Size = new System.Drawing.Size(176, 56);
			this.DDSServersListBox.TabIndex = 0;
			// 
			// SFVAFilePropertiesDlg
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(314, 365);
			this.ControlBox = false;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.label8,
																		  this.ModifiedLabel,
																		  this.label7,
																		  this.ContainsLabel,
																		  this.label6,
																		  this.BackupDateLabel,
																		  this.label5,
																		  this.CreatedLabel,
																		  this.label4,
																		  this.TypeLabel,
																		  this.label3,
																		  this.label2,
																		  this.SizeDDSBytesLabel,
																		  this.label1,
																		  this.CloseButton,
																		  this.SizeBytesLabel,
																		  this.GeneralGroupBox});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SFVAFilePropertiesDlg";
			this.Text = "Properties";
			this.GeneralGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region Event handling
		private void CloseButton_Click(object sender, System.EventArgs e)
		{
			// The window might get closed before the initialization processing completes.
			if (m_bFinished == false)
				m_bCancel = true;
			else
				this.DialogResult = DialogResult.Yes;
		}
		#endregion

		#region Status bar messaging

		/// <summary>
		/// Linear search by string equality. Adding "A", "B", "A" leaves [A, B], and the flag is
		/// set on the two new names.
		/// </summary>
		void AddServer(String	szServer)
		{
			int i;
			for (i=0; i!=m_alServers.Count; i++)
			{
				if ((String)m_alServers[i] == szServer)
					break;
			}
			if (i == m_alServers.Count)
			{
				m_alServers.Add(szServer);
				m_bNewServer = true;
			}
		}

		/// <summary>
		/// Rebuilds every label from the shared counters on each call, so it can be called as often
		/// as progress changes.
		/// </summary>
		void SetProgressInfo(String szMsg, String szToPath, int iItemNumber)
		{
			int	iTotalFiles = m_iTotalPrimaryFiles + m_iTotalPreviousVersionFiles;

			ContainsLabel.Text = m_iTotalFolders.ToString() + " folders containing...\r\n\r\n";
			ContainsLabel.Text += m_iTotalPrimaryFiles.ToString() + " current version files\r\n";
			ContainsLabel.Text += m_iTotalPreviousVersionFiles.ToString() + " previous version files\r\n";

			if (m_bFinished)
			{
				ContainsLabel.Text += iTotalFiles.ToString() + " files in total.";
				CloseButton.Text = "Close";
			}

			SizeBytesLabel.Text = BaseFileFolderEntry.GetDisplayFriendlyFileSize(m_lTotalBytesUncompressed);
			// "n0" prints the exact count with group separators and no decimals, e.g. 1234567 as
			// "1,234,567" in an English culture.
			SizeBytesLabel.Text += " (" + m_lTotalBytesUncompressed.ToString("n0") + " bytes)";
			SizeDDSBytesLabel.Text =  BaseFileFolderEntry.GetDisplayFriendlyFileSize(m_lTotalBytesCompressed);
			SizeDDSBytesLabel.Text += " (" + m_lTotalBytesCompressed.ToString("n0") + " bytes)";
			if (m_bNewServer)
			{
				int	i;
				m_bNewServer = false;
				DDSServersListBox.Items.Clear();
				for (i=0; i!=m_alServers.Count; i++)
					DDSServersListBox.Items.Add(m_alServers[i]);
				DDSServersListBox.Invalidate();
				DDSServersListBox.Update();
			}
	
			// Any primary file gives "Multiple files"; at the end this is replaced for one lone
			// file or for folders with no files.
			if (m_iTotalPrimaryFiles > 0)
				TypeLabel.Text = "Multiple files";

			if (m_bFinished == false)
			{
				// The scan runs on the UI thread, so this lets repaints and Cancel clicks be
				// handled between steps.
				Application.DoEvents();
			}
			else
			{
				// With exactly one primary file and no folders, the first entry seen is that file,
				// because it is recorded before its earlier versions.
				if (m_iTotalFolders == 0  &&  m_iTotalPrimaryFiles == 1)
				{
					TypeLabel.Text = "File";
					if (m_bfeFirstFileEncountered != null)
					{
						CreatedLabel.Text = m_bfeFirstFileEncountered.m_dtCreated.ToShortDateString() + ' ' + m_bfeFirstFileEncountered.m_dtCreated.ToShortTimeString();
						label5.Visible = true;
						BackupDateLabel.Text = m_bfeFirstFileEncountered.m_dtBackupTime.ToShortDateString() + ' ' + m_bfeFirstFileEncountered.m_dtBackupTime.ToShortTimeString();
						label6.Visible = true;
						ModifiedLabel.Text = m_bfeFirstFileEncountered.m_dtLastModified.ToShortDateString() + ' ' + m_bfeFirstFileEncountered.m_dtLastModified.ToShortTimeString();
						label8.Visible = true;
					}
				}
				else if (m_iTotalFolders > 0  &&  m_iTotalPrimaryFiles == 0)
				{
					// Folders with no files show "Folder"; a mix of files and folders keeps
					// "Multiple files".
					TypeLabel.Text = "Folder";
				}
			}
		}
		#endregion
	}
}
