/*
 * Shows a properties dialog that totals the selected list-view entries, plus every file under any
 * selected folder, into folder and file counts, original and compressed byte totals, and the
 * distinct host server names. OnLoad starts a 500 ms timer whose tick runs the whole scan on the
 * UI thread. The scan methods add into shared counter fields. SetProgressInfo redraws labels from
 * those counters and pumps messages with Application.DoEvents, so the Cancel button can set
 * m_bCancel mid-scan. The caller sets m_node and m_SelectedItems before showing the form, and
 * m_MainForm is used to load folder nodes that are not yet populated.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using ShellFileVersionsApp;

namespace DDSBrowser
{
	public class FilePropertiesDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label SizeBytesLabel;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label SizeDDSBytesLabel;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.GroupBox GeneralGroupBox;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label TypeLabel;
      private System.Windows.Forms.ListBox DDSServersListBox;
		private System.Windows.Forms.Label label5;
      private System.Windows.Forms.Label CreatedLabel;
		private System.Windows.Forms.Label label6;
      private System.Windows.Forms.Label BackupDateLabel;
		private System.Windows.Forms.PictureBox IconPictureBox;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label ContainsLabel;

      /// <summary>
      /// Tree node whose children are searched by name when a selected item is a folder; its
      /// FullPath prefixes the scanned folder paths.
      /// </summary>
      public BaseTreeNode m_node;
      public ListView.SelectedListViewItemCollection m_SelectedItems;
      public DDSClientServices.BrowserEngine m_BrowserEngine;
      public MainForm m_MainForm;
      /// <summary>
      /// When true, selected entries are not cast to PrimaryFileFolderEntry and their earlier
      /// versions are not counted.
      /// </summary>
      public bool m_bFilesArePreviousVersions = false;

      /// <summary>
      /// Delays the scan until the form has been shown; it is stopped on its first tick so the scan
      /// runs once.
      /// </summary>
      System.Windows.Forms.Timer m_myTimer = new System.Windows.Forms.Timer();
      private System.Windows.Forms.Button CloseButton;
      /// <summary>
      /// Set by CloseButton_Click while a scan runs; the scan loops check it after each file entry
      /// and stop.
      /// </summary>
      private bool m_bCancel = false;
      private int m_iTotalPrimaryFiles = 0;
      private int m_iTotalPreviousVersionFiles = 0;
      private int m_iTotalFolders = 0;
      private long m_lTotalBytesUncompressed = 0;
      private long m_lTotalBytesCompressed = 0;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label ModifiedLabel;
      /// <summary>
      /// Distinct host names in first-seen order; m_bNewServer tells SetProgressInfo to rebuild the
      /// list box.
      /// </summary>
      ArrayList m_alServers = new ArrayList();
      bool m_bNewServer = false;
      /// <summary>
      /// Only the first entry found is kept, whether primary or earlier version; later entries
      /// never replace it.
      /// </summary>
      BaseFileFolderEntry m_bfeFirstFileEncountered = null;//whatever it says above, this file will be used for create/modified/backup times
      /// <summary>
      /// Starts true so a click before the timer fires closes the dialog; TimerEventProcessor holds
      /// it false for the whole scan.
      /// </summary>
      bool m_bFinished = true;
      System.ComponentModel.Container components = null;

		public FilePropertiesDlg()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

      //============================================================================================
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
      protected override void Dispose( bool disposing )
      //============================================================================================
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

      //============================================================================================
      private void SetProgressInfo(string szMsg, string szToPath, int iItemNumber)
      //============================================================================================
      {
         // Every label is rebuilt from the shared counters on each call, so the call works both
         // for progress and for the final display.
         int iTotalPrimaryAndPrevious = m_iTotalPrimaryFiles + this.m_iTotalPreviousVersionFiles;
         this.ContainsLabel.Text = m_iTotalFolders.ToString() + " folders containing...\r\n\r\n";
         this.ContainsLabel.Text += m_iTotalPrimaryFiles.ToString() + " current version files\r\n";
         this.ContainsLabel.Text += m_iTotalPreviousVersionFiles.ToString() + " previous version files\r\n";
         // The total line and the Close caption appear only once the scan has finished.
         if (m_bFinished)
         {
            this.ContainsLabel.Text += iTotalPrimaryAndPrevious.ToString() + " files in total.";
            this.CloseButton.Text = "Close";
         }
         // The "n0" format adds group separators, so 1234567 bytes shows as "1,234,567" under an
         // English culture.
         this.SizeBytesLabel.Text = BaseFileFolderEntry.GetDisplayFriendlyFileSize(m_lTotalBytesUncompressed) + " (" + m_lTotalBytesUncompressed.ToString("n0") + " bytes)";
         this.SizeDDSBytesLabel.Text = BaseFileFolderEntry.GetDisplayFriendlyFileSize(m_lTotalBytesCompressed) + " (" + m_lTotalBytesCompressed.ToString("n0") + " bytes)";
         // Invalidate plus Update repaints at once, because the UI thread stays busy scanning and
         // would not paint on its own.
         if (m_bNewServer)
         {
            m_bNewServer = false;
            this.DDSServersListBox.Items.Clear();
            for (int i = 0; i != m_alServers.Count; i++)
               this.DDSServersListBox.Items.Add(m_alServers[i]);
            this.DDSServersListBox.Invalidate();
            this.DDSServersListBox.Update();
         }

         // Placeholder type; once finished, the single-file and folder cases below overwrite it,
         // while a mix of files and folders keeps it.
         if (m_iTotalPrimaryFiles > 0)
            this.TypeLabel.Text = "Multiple files";

         if (m_bFinished == false)
         {
            // Pending messages, including Cancel clicks, are handled here; the type and date
            // decisions below wait until the scan is done.
            Application.DoEvents();
            return;
         }

         // Example: one selected file with two earlier versions gives 0 folders and 1 current
         // file, so it shows as "File" with its dates; zero folders and zero files leaves the type
         // blank.
         if ((m_iTotalFolders == 0) && (m_iTotalPrimaryFiles == 1)) //then it's a file
         {
            this.TypeLabel.Text = "File";
            if (m_bfeFirstFileEncountered != null)
            {
               this.CreatedLabel.Text = m_bfeFirstFileEncountered.m_dtCreated.ToShortDateString() + ' ' + m_bfeFirstFileEncountered.m_dtCreated.ToShortTimeString();
               // These caption labels start hidden in InitializeComponent and are shown only when
               // a single file's dates are filled in.
               this.label5.Visible = true;
               this.BackupDateLabel.Text = m_bfeFirstFileEncountered.m_dtBackupTime.ToShortDateString() + ' ' + m_bfeFirstFileEncountered.m_dtBackupTime.ToShortTimeString();
               this.label6.Visible = true;
               this.ModifiedLabel.Text = m_bfeFirstFileEncountered.m_dtLastModified.ToShortDateString() + ' ' + m_bfeFirstFileEncountered.m_dtLastModified.ToShortTimeString();
               this.label8.Visible = true;
            }
         }
         else if ((m_iTotalFolders > 0) && (m_iTotalPrimaryFiles == 0)) //then it's a folder
         {
            this.TypeLabel.Text = "Folder";
         }
      }

      //============================================================================================
      protected override void OnLoad(EventArgs e)
      //============================================================================================
      {
         base.OnLoad(e);
         m_myTimer.Tick += new EventHandler(TimerEventProcessor);
         // The 500 ms delay lets the dialog appear before the blocking scan starts.
         m_myTimer.Interval = 500;
         m_myTimer.Start();
      }
      //============================================================================================
      private void TimerEventProcessor(Object myObject, EventArgs myEventArgs)
      //============================================================================================
      {
         // Stopping first matters because DoEvents during the scan would otherwise deliver further
         // ticks and start the scan again re-entrantly.
         m_myTimer.Stop();
         m_bFinished = false;
         this.DoProperties(m_node, this.m_SelectedItems);
         m_bFinished = true;
         // Runs after m_bFinished is true, so this call shows the totals, the type, the dates and
         // the Close caption.
         SetProgressInfo("Done", "", 0);
         // On cancel, the dialog closes with No once the interrupted scan has returned.
         if (m_bCancel)
            this.DialogResult = DialogResult.No;
      }
      //============================================================================================
      bool DoProperties(BaseTreeNode node, ListView.SelectedListViewItemCollection selectedListViewItems)
      //============================================================================================
      {
         bool bRetVal = true;
         string szCurFolder = node.FullPath + "\\";
         foreach (DDSListViewItem dlvi in selectedListViewItems)
         {
            // Items with no entry are skipped without being counted.
            if (dlvi.m_bfe != null)
            {
               if (dlvi.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE)
               {
                  m_iTotalPrimaryFiles++;
                  if (m_bfeFirstFileEncountered == null)
                     m_bfeFirstFileEncountered = (BaseFileFolderEntry) dlvi.m_bfe;

                  BaseFileFolderEntry fed = (BaseFileFolderEntry) dlvi.m_bfe;
                  m_lTotalBytesUncompressed += fed.m_lOriginalSize;
                  m_lTotalBytesCompressed += fed.m_lCompressedSize;

                  AddServer(fed.m_szHostDDSName);
                  if (!m_bFilesArePreviousVersions)
                  {
                     // Each earlier version adds its sizes and server and raises the
                     // previous-version count, but not the current-file count.
                     PrimaryFileFolderEntry pvf = (PrimaryFileFolderEntry) dlvi.m_bfe;
                     if (pvf.m_alEarlierVersionFileDescriptors != null)
                     {
                        m_iTotalPreviousVersionFiles += pvf.m_alEarlierVersionFileDescriptors.Count;
                        for (int i = 0; i != pvf.m_alEarlierVersionFileDescriptors.Count; i++)
                        {
                           BaseFileFolderEntry pvFile = (BaseFileFolderEntry) pvf.m_alEarlierVersionFileDescriptors[i];
                           if (m_bfeFirstFileEncountered == null)
                              m_bfeFirstFileEncountered = pvFile;

                           m_lTotalBytesUncompressed += pvFile.m_lOriginalSize;
                           m_lTotalBytesCompressed += pvFile.m_lCompressedSize;

                           AddServer(pvFile.m_szHostDDSName);
                        }
                     }
                  }
                  if (m_bCancel)
                  {
                     bRetVal = false;
                     break;
                  }
               }
               else //must be a folder
               {
                  // A folder is found by matching node text to the entry name, and only the first
                  // match is used; if no child matches, the folder is not counted at all.
                  foreach (BaseTreeNode nodeFolder in node.Nodes)
                  {
                     if (nodeFolder.Text == dlvi.m_bfe.m_szName)
                     {
                        string szOriginalPath = node.FullPath + "\\" + dlvi.m_bfe.m_szName + "\\";
                        if (!this.GetFolderProperties(nodeFolder, szOriginalPath))
                           bRetVal = false;
                        break;
                     }
                  }
               }
            }
            if (!bRetVal)
               break;
         }
         return bRetVal;
      }
      //============================================================================================
      bool GetFolderProperties(BaseTreeNode baseTreeNodeFolder, string szOriginalFolderPath)
      //============================================================================================
      {
         // Each nested folder is counted too, so a selected folder holding two subfolders adds 3.
         m_iTotalFolders++;
         // Shows progress before any child nodes are loaded, which may take time.
         this.SetProgressInfo("Scanning " + szOriginalFolderPath, "", 0);

         // Child nodes are loaded lazily through MainForm; a node still unloaded afterwards fails
         // an assert and aborts the entire scan.
         if (baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED)
            m_MainForm.PopulateTreeNodes(baseTreeNodeFolder);
         if (baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED)
         {
            Trace.Assert(false);
            return false;
         }

         // Depth-first: subfolders are totalled before this folder's own files, and any child
         // failure, including cancel, returns false at once.
         foreach (BaseTreeNode btn in baseTreeNodeFolder.Nodes)//loop thru child nodes
         {
            string szOriginalPath = szOriginalFolderPath + btn.Text;
            if (!GetFolderProperties(btn, szOriginalPath + "\\")) //recursive
               return false;
         }

         // Refreshes the labels after the recursion, which may have changed the totals a lot.
         SetProgressInfo("Scanning " + szOriginalFolderPath, "", 0);

         bool bSuccess = true;
         // Only file entries are counted here; directory entries are covered through the child
         // nodes above.
         for (int iEntry = 0; iEntry != baseTreeNodeFolder.m_alFolderContents.Count; iEntry++)
         {
            BaseFolderEntry bfe = (BaseFolderEntry) baseTreeNodeFolder.m_alFolderContents[iEntry];
            if (bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE)
            {
               m_iTotalPrimaryFiles++;
               if (m_bfeFirstFileEncountered == null)
                  m_bfeFirstFileEncountered = (BaseFileFolderEntry) bfe;

               BaseFileFolderEntry fed = (BaseFileFolderEntry) bfe;
               m_lTotalBytesUncompressed += fed.m_lOriginalSize;
               m_lTotalBytesCompressed += fed.m_lCompressedSize;

               AddServer(fed.m_szHostDDSName);
               if (!m_bFilesArePreviousVersions)
               {
                  PrimaryFileFolderEntry pvf = (PrimaryFileFolderEntry) bfe;
                  if (pvf.m_alEarlierVersionFileDescriptors != null)
                  {
                     m_iTotalPreviousVersionFiles += pvf.m_alEarlierVersionFileDescriptors.Count;
                     for (int i = 0; i != pvf.m_alEarlierVersionFileDescriptors.Count; i++)
                     {
                        BaseFileFolderEntry pvFile = (BaseFileFolderEntry) pvf.m_alEarlierVersionFileDescriptors[i];
                        m_lTotalBytesUncompressed += pvFile.m_lOriginalSize;
                        m_lTotalBytesCompressed += pvFile.m_lCompressedSize;
                        AddServer(pvFile.m_szHostDDSName);
                        if (m_bfeFirstFileEncountered == null)
                           m_bfeFirstFileEncountered = pvFile;
                     }
                  }
               }
               // Cancel is checked after each file, so a folder holding no files can never stop
               // the scan here.
               if (m_bCancel)
               {
                  bSuccess = false;
                  break;
               }
            }
         }
         return bSuccess;
      }
      #region Windows Form Designer generated code
      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
         this.CloseButton = new System.Windows.Forms.Button();
         this.label1 = new System.Windows.Forms.Label();
         this.SizeBytesLabel = new System.Windows.Forms.Label();
         this.label2 = new System.Windows.Forms.Label();
         this.SizeDDSBytesLabel = new System.Windows.Forms.Label();
         this.label3 = new System.Windows.Forms.Label();
         this.GeneralGroupBox = new System.Windows.Forms.GroupBox();
         this.DDSServersListBox = new System.Windows.Forms.ListBox();
         this.label4 = new System.Windows.Forms.Label();
         this.TypeLabel = new System.Windows.Forms.Label();
         this.label5 = new System.Windows.Forms.Label();
         this.CreatedLabel = new System.Windows.Forms.Label();
         this.label6 = new System.Windows.Forms.Label();
         this.BackupDateLabel = new System.Windows.Forms.Label();
         this.IconPictureBox = new System.Windows.Forms.PictureBox();
         this.label7 = new System.Windows.Forms.Label();
         this.ContainsLabel = new System.Windows.Forms.Label();
         this.label8 = new System.Windows.Forms.Label();
         this.ModifiedLabel = new System.Windows.Forms.Label();
         this.GeneralGroupBox.SuspendLayout();
         this.SuspendLayout();
         // 
         // CloseButton
         // 
         this.CloseButton.Location = new System.Drawing.Point(224, 328);
         this.CloseButton.Name = "CloseButton";
         this.CloseButton.TabIndex = 0;
         this.CloseButton.Text = "Cancel";
         this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
         // 
         // label1
         // 
         this.label1.Location = new System.Drawing.Point(16, 56);
         this.label1.Name = "label1";
         this.label1.Size = new System.Drawing.Size(72, 16);
         this.label1.TabIndex = 1;
         this.label1.Text = "Size:";
         // 
         // SizeBytesLabel
         // 
         this.SizeBytesLabel.Location = new System.Drawing.Point(120, 56);
         this.SizeBytesLabel.Name = "SizeBytesLabel";
         this.SizeBytesLabel.Size = new System.Drawing.Size(176, 16);
         this.SizeBytesLabel.TabIndex = 1;
         // 
         // label2
         // 
         this.label2.Location = new System.Drawing.Point(16, 80);
         this.label2.Name = "label2";
         this.label2.Size = new System.Drawing.Size(100, 16);
         this.label2.TabIndex = 3;
         this.label2.Text = "Compressed Size:";
         // 
         // SizeDDSBytesLabel
         // 
         this.SizeDDSBytesLabel.Location = new System.Drawing.Point(120, 80);
         this.SizeDDSBytesLabel.Name = "SizeDDSBytesLabel";
         this.SizeDDSBytesLabel.Size = new System.Drawing.Size(176, 16);
         this.SizeDDSBytesLabel.TabIndex = 2;
         // 
         // label3
         // 
         this.label3.Location = new System.Drawing.Point(16, 176);
         this.label3.Name = "label3";
         this.label3.Size = new System.Drawing.Size(88, 16);
         this.label3.TabIndex = 5;
         this.label3.Text = "LANBak Servers";
         // 
         // GeneralGroupBox
         // 
         this.GeneralGroupBox.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                      this.DDSServersListBox});
         this.GeneralGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
         this.GeneralGroupBox.Location = new System.Drawing.Point(8, 8);
         this.GeneralGroupBox.Name = "GeneralGroupBox";
         this.GeneralGroupBox.Size = new System.Drawing.Size(296, 240);
         this.GeneralGroupBox.TabIndex = 6;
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
         // label4
         // 
         this.label4.Location = new System.Drawing.Point(16, 32);
         this.label4.Name = "label4";
         this.label4.Size = new System.Drawing.Size(72, 16);
         this.label4.TabIndex = 8;
         this.label4.Text = "Type:";
         // 
         // TypeLabel
         // 
         this.TypeLabel.Location = new System.Drawing.Point(120, 32);
         this.TypeLabel.Name = "TypeLabel";
         this.TypeLabel.Size = new System.Drawing.Size(176, 16);
         this.TypeLabel.TabIndex = 7;
         // 
         // label5
         // 
         this.label5.Location = new System.Drawing.Point(24, 264);
         this.label5.Name = "label5";
         this.label5.Size = new System.Drawing.Size(72, 16);
         this.label5.TabIndex = 10;
         this.label5.Text = "Created:";
         this.label5.Visible = false;
         // 
         // CreatedLabel
         // 
         this.CreatedLabel.Location = new System.Drawing.Point(120, 264);
         this.CreatedLabel.Name = "CreatedLabel";
         this.CreatedLabel.Size = new System.Drawing.Size(184, 16);
         this.CreatedLabel.TabIndex = 9;
         // 
         // label6
         // 
         this.label6.Location = new System.Drawing.Point(24, 296);
         this.label6.Name = "label6";
         this.label6.Size = new System.Drawing.Size(72, 16);
         this.label6.TabIndex = 12;
         this.label6.Text = "Backup date:";
         this.label6.Visible = false;
         // 
         // BackupDateLabel
         // 
         this.BackupDateLabel.Location = new System.Drawing.Point(120, 296);
         this.BackupDateLabel.Name = "BackupDateLabel";
         this.BackupDateLabel.Size = new System.Drawing.Size(184, 16);
         this.BackupDateLabel.TabIndex = 11;
         // 
         // IconPictureBox
         // 
         this.IconPictureBox.Location = new System.Drawing.Point(24, 328);
         this.IconPictureBox.Name = "IconPictureBox";
         this.IconPictureBox.Size = new System.Drawing.Size(32, 32);
         this.IconPictureBox.TabIndex = 13;
         this.IconPictureBox.TabStop = false;
         // 
         // label7
         // 
         this.label7.Location = new System.Drawing.Point(16, 104);
         this.label7.Name = "label7";
         this.label7.Size = new System.Drawing.Size(72, 16);
         this.label7.TabIndex = 15;
         this.label7.Text = "Contains:";
         // 
         // ContainsLabel
         // 
         this.ContainsLabel.Location = new System.Drawing.Point(120, 104);
         this.ContainsLabel.Name = "ContainsLabel";
         this.ContainsLabel.Size = new System.Drawing.Size(176, 64);
         this.ContainsLabel.TabIndex = 14;
         // 
         // label8
         // 
         this.label8.Location = new System.Drawing.Point(24, 280);
         this.label8.Name = "label8";
         this.label8.Size = new System.Drawing.Size(72, 16);
         this.label8.TabIndex = 17;
         this.label8.Text = "Modified:";
         this.label8.Visible = false;
         // 
         // ModifiedLabel
         // 
         this.ModifiedLabel.Location = new System.Drawing.Point(120, 280);
         this.ModifiedLabel.Name = "ModifiedLabel";
         this.ModifiedLabel.Size = new System.Drawing.Size(184, 16);
         this.ModifiedLabel.TabIndex = 16;
         // 
         // FilePropertiesDlg
         // 
         this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
         this.ClientSize = new System.Drawing.Size(314, 365);
         this.ControlBox = false;
         this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                      this.label8,
                                                                      this.ModifiedLabel,
                                                                      this.label7,
                                                                      this.ContainsLabel,
                                                                      this.IconPictureBox,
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
         this.Name = "FilePropertiesDlg";
         this.Text = "Properties";
         this.GeneralGroupBox.ResumeLayout(false);
         this.ResumeLayout(false);

      }
      #endregion

      //============================================================================================
      private void CloseButton_Click(object sender, System.EventArgs e)
      //============================================================================================
      {
         // During a scan the click only raises a flag, which the scan loop acts on at its next
         // check; after the scan it closes the dialog.
         if (!m_bFinished)
         {
            m_bCancel = true;
         } 
         else
         {
            this.DialogResult = DialogResult.No;
         }
      }

      //============================================================================================
      private void AddServer(string szServer)
      //============================================================================================
      {
         int i;
         // Linear search using case-sensitive string equality; when no match is found, the loop
         // leaves i equal to Count.
         for (i = 0; i != m_alServers.Count; i++)
         {
            string szCurServer = (string) m_alServers[i];
            if (szCurServer == szServer)
               break;
         }
         if (i == m_alServers.Count) //then this server isn't in the list, so add it
         {
            m_alServers.Add(szServer);
            // A duplicate name changes nothing, so the list box is rebuilt only when a new server
            // appears.
            m_bNewServer = true;
         }
      }
	}
}
