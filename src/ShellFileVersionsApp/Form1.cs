using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using DDSClientServices;
using DBackupCommsEngine;
using DorsaLix;
using System.Threading;
using DDSInteropServices;

namespace ShellFileVersionsApp
{
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label HeadingLabel;
		private System.Windows.Forms.Button PreviewButton;
		private System.Windows.Forms.Button RestoreButton;
		private System.Windows.Forms.Button DeleteButton;
		private System.Windows.Forms.Button CloseButton;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer m_myTimer = new System.Windows.Forms.Timer();
		private string[] m_szaCommandLineParams;
		private string m_szFileName;
		private string m_szFilePath;
		private string m_szFullDDSPath;
		private string m_szFullDDSPathname;
		private System.Windows.Forms.Label PathLabel;
		private DDSClientServices.BrowserEngine m_BrowserEngine = new BrowserEngine();
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Collections.ArrayList m_alTempPreviewPathnames = new System.Collections.ArrayList();
		private System.Windows.Forms.TreeView FolderTreeView;
		private System.Windows.Forms.ListView FileVersionsListView;
		private System.Windows.Forms.ListView FolderContentsListView;
		private bool m_bDirectoryMode = false;
		private BaseTreeNode m_btnRootTreeNode = null;
		private System.Windows.Forms.ImageList m_FolderContentsImageList;
		private System.Windows.Forms.ImageList m_TreeViewImageList;
		private bool m_bPathnameIsLocal = true;
		private System.Windows.Forms.ContextMenu FolderContentsContextMenu;
		private System.Windows.Forms.ContextMenu FileVersionsContextMen;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuItem7;
		private System.Windows.Forms.MenuItem FCCM_Preview;
		private System.Windows.Forms.MenuItem FCCM_Restore;
		private System.Windows.Forms.MenuItem FCCM_Delete;
		private System.Windows.Forms.MenuItem FCCM_Properties;
		private System.Windows.Forms.MenuItem FVCM_PreviewMenuItem;
		private System.Windows.Forms.MenuItem FVCM_RestoreMenuItem;
		private System.Windows.Forms.MenuItem FVCM_DeleteMenuItem;
		private System.Windows.Forms.MenuItem FVCM_PropertiesMenuItem;
		private System.Windows.Forms.SaveFileDialog RestoreSaveFileDialog;
		private System.Windows.Forms.ToolTip m_FCToolTip;
		private System.Windows.Forms.LinkLabel m_BackLinkLabel;
		private string m_szOriginalPathname = "";
		private string m_szOriginalPath = "";
		private DDSClientServices.DDSClientPeerRemotingServices m_peerServices = new DDSClientPeerRemotingServices();
		private System.Windows.Forms.Label m_PathLabel;
		private ListViewColumnSorter m_lvwColumnSorterFC = new ListViewColumnSorter(true);
		private ListViewColumnSorter m_lvwColumnSorterFV = new ListViewColumnSorter(false);
		private ShellIconManager m_shellIconManager = new ShellIconManager();
		private System.Windows.Forms.PictureBox m_FolderPictureBox;
		private bool m_bAppExit = false;
		private CDDSLocalInteropServicesClass m_iop = new CDDSLocalInteropServicesClass();
		private int m_iOrgContentsViewHeight = 0;
		private string m_szBrowsingServer = "";

		private int m_iStartWidth = 400;
		private int m_iStartHeight = 400;
		private bool m_bShowOnResize = false;
		private bool m_bDoPosition = false;
		private int m_iStartLeft = 100;
		private int m_iStartTop = 100;


		public Form1(string[] szPaths)
		{
			//
			// Windows Form Designer support
			//
			InitializeComponent();
			m_szaCommandLineParams = szPaths;
			if (InitMode())
			{
				InitializeImages();
				InitializeFolderContentsView();
				InitializeFileVersionsView();
				RestoreState();
				m_BrowserEngine.Start();
			}
			else
			{
				m_bAppExit = true;
			}

			this.Width = m_iStartWidth;
			this.Height = m_iStartHeight;
		}

		bool InitMode()
		{
			if (m_szaCommandLineParams.Length == 0)
				return false;

			// Only drive-letter paths of the form "X:..." with at least three characters, or an
			// absolute path "/a/b" (taken on as "\a\b"), are accepted. UNC paths and empty
			// arguments make the window exit.
			if (m_szaCommandLineParams[0].StartsWith("/"))
				m_szaCommandLineParams[0] = m_szaCommandLineParams[0].Replace('/', '\\');
			else if ((m_szaCommandLineParams[0].Length< 3) || (m_szaCommandLineParams[0][1] != ':'))
				return false;
	
			// See if a trailing quote exists; if so, remove it and it's directory mode
			string szTempPath = m_szaCommandLineParams[0];
			// A trailing quote marks a directory passed in by Explorer. Stripping it also updates
			// the stored parameter, which is used from here on.
			if (szTempPath[szTempPath.Length-1] == '\"')
			{
				// CAREFUL!  Explorer passes directory paths into the shell extension as
				//  "C:\blah\blah\<QUOTE>"...
				szTempPath = szTempPath.Substring(0,szTempPath.Length-1);
				m_szaCommandLineParams[0] = szTempPath;
				m_bDirectoryMode = true;
			}
			else
			{
				// Otherwise test if its a directory or file
				System.IO.FileInfo objFileInfo = new System.IO.FileInfo( szTempPath );
				// Attributes on a path that does not exist comes back as -1 (all bits set) rather
				// than throwing, so a missing path would test as a directory here.
				System.IO.FileAttributes attributes = objFileInfo.Attributes;

				// NOTE: This is a little hack to bitwise AND the attribute value with the
				//  equivalent hexadecimal bitmask value to see if the "directory" bit is
				//  set.  Obviously, if it is, this is a directory.
				m_bDirectoryMode = ((attributes & FileAttributes.Directory) == FileAttributes.Directory);		
			}

			m_szOriginalPathname = m_szaCommandLineParams[0];

			// Check we have folder permissions for the directory mode top-level folder, bail out if not
			if (m_bDirectoryMode)
			{
				// Check we have access to this folder; abort if not
				if(!CheckFolderPermissions(m_szOriginalPathname, true))
				{
					MessageBox.Show("You do not have permissions to access this folder.","Network Backup");
					m_bAppExit = true;
					return false;
				}
			}

			// First see if the top level path is a mapped drive, in which case we may have to extract a file server path
			string szRemoteShareName = null;
			string szFullPath = null;
			string remoteComputerName = SystemInformation.ComputerName;

			// Get how this drive letter is mapped - a share name + root path is returned
			CDDSLocalInteropServicesClass iop = new CDDSLocalInteropServicesClass();
			string mappedToWhichPath;
			// A zero result is treated as "this drive letter is mapped", and mappedToWhichPath is
			// then parsed as a UNC path.
			if(0 == iop.GetShareNameFromDriveLetter(m_szaCommandLineParams[0].Substring(0,2), out mappedToWhichPath))
			{
				// The search starts at index 2 to skip the leading "\\". For example,
				// "\\srv\docs\proj" gives the computer "srv", the share "docs" and the
				// drive-relative path "proj".
				int remotePathSeperatorPos = mappedToWhichPath.IndexOf("\\", 2);
				if(remotePathSeperatorPos!=-1)
				{
					// The first part of this is the remote computer name
					remoteComputerName = mappedToWhichPath.Substring(2,remotePathSeperatorPos-2);

					// Strip the computer name off, since we are interested in the share name we have
					// make a "file server path" from
					string remoteComputerPath = mappedToWhichPath.Substring(remotePathSeperatorPos+1);

					// Now get the share name - optional second part of this name is actually a
					// network path that happens to be from the root of the drive letter - we will
					// use it for diff'ing later on.
					string remoteServerDrivePath = "";
					remotePathSeperatorPos = remoteComputerPath.IndexOf("\\");
					if(remotePathSeperatorPos!=-1)
					{
						remoteServerDrivePath = remoteComputerPath.Substring(remotePathSeperatorPos+1);
						remoteComputerPath = remoteComputerPath.Substring(0, remotePathSeperatorPos);
					}

					// See if we can get the "file server path" from this network share name
					DDSBrowserCommsEngine browser = new DDSBrowserCommsEngine();
					if(browser.GetDDSClientNativeDriveLetter(remoteComputerName, remoteComputerPath, ref szRemoteShareName))
					{
						// Appends the drive-relative part of the mapping to the folder the remote
						// client reports for that share.
						szRemoteShareName = Path.Combine(szRemoteShareName, remoteServerDrivePath);
					}
					else
					{
						MessageBox.Show(this, "The remote computer appears not to be running LANBak Client.\r\n\r\nUnable to get backup versions for this drive.\r\n\r\n" + m_szBrowsingServer, "TelroLin LANBak 2.0");
						return false;
					}
				}
			}

			// If we get a file path like:
			//  DDD\ServerName\Path\filename
			//
			// Remove the DDD\ part to get $ROOT\ServerName\Path\filename
			if(  (null==szRemoteShareName) || (szRemoteShareName.Length<2)  )
			{
				// Local FILE SERVER path name
				m_bPathnameIsLocal = true;
			}
			else
			{
				// Remote file server name
				if(szRemoteShareName[szRemoteShareName.Length-1] == '\\')
				{
					szRemoteShareName = szRemoteShareName.Substring(0, szRemoteShareName.Length-1);
				}

				// Make the share name the first path of the file server path
				m_szaCommandLineParams[0] = "\\" + remoteComputerName + "\\" +  szRemoteShareName + m_szaCommandLineParams[0].Substring(2);

				// Remove trailing "\"
				szFullPath = m_szaCommandLineParams[0];
				if(szFullPath[szFullPath.Length-1]=='\\')
				{
					szFullPath = szFullPath.Substring(0,szFullPath.Length-1);
					m_szaCommandLineParams[0] = szFullPath;
				}

				// Remote file server name being negotiated
				m_bPathnameIsLocal = false;
			}

			if(m_bDirectoryMode)
			{
				// The control is moved far off-screen instead of being hidden, so it stays in the
				// form but out of view.
				this.FolderTreeView.Left = -5000;
				// Grows the list upward to the tree's top while keeping its bottom edge fixed.
				// With the designer values (tree top 56, list top 152, height 104), the height
				// becomes 152 + 104 - 56 = 200 at top 56.
				this.FolderContentsListView.Height = this.FolderContentsListView.Top + this.FolderContentsListView.Height
					- this.FolderTreeView.Top;
				this.FolderContentsListView.Top = this.FolderTreeView.Top;

				// Records the contents list height after the layout change for this mode.
				m_iOrgContentsViewHeight  = FolderContentsListView.Height;

				this.HeadingLabel.Text = "LANBak Network Backup versions (double click to open, right-click for menu):";

				// m_szOriginalPath holds the local folder matching the selected tree node, without
				// a trailing backslash. Double-click and the up link keep it in step with the
				// tree.
				m_szOriginalPath = m_szOriginalPathname;
				if (m_szOriginalPath[m_szOriginalPath.Length-1] == '\\')
				{
					m_szOriginalPath = m_szOriginalPath.Substring(0,m_szOriginalPath.Length-1);
				}
			}
			else
			{
				// The same move applies to the versions list in file mode. With top 264 and height
				// 112, it becomes height 320 at top 56.
				this.FileVersionsListView.Height = this.FileVersionsListView.Top + this.FileVersionsListView.Height
					- this.FolderTreeView.Top;
				this.FileVersionsListView.Top = this.FolderTreeView.Top;
				this.FolderTreeView.Left = -5000;
				this.FolderContentsListView.Left = -5000;

				m_iOrgContentsViewHeight  = FolderContentsListView.Height;
				this.m_BackLinkLabel.Visible = false;

				// In file mode, the original path is the file's containing folder.
				m_szOriginalPath = m_szOriginalPathname.Substring(0, m_szOriginalPathname.LastIndexOf("\\"));
			}

			string szDDSCheckPeer;
			szDDSCheckPeer = "";

			// The peer services are set up against the mapped computer for remote drives, and
			// against this machine otherwise.
			if(!m_peerServices.Init(remoteComputerName, ref szDDSCheckPeer))
			{
				// Failed to start .NET's OutOfProcess .NET services
				MessageBox.Show("Failed to initialise remoting services:\r\n" + szDDSCheckPeer);
				return false;
			}

			m_szBrowsingServer = m_peerServices.DDSClientPeerServices_GetRemotePrimaryDDSServer();
			if(DDSErrors.IsError(m_szBrowsingServer))
			{
				// An empty error result means no primary server has been chosen yet. Any other
				// error text is shown to the user.
				if(m_szBrowsingServer=="")
				{
					MessageBox.Show(this, "The host computer appears not to have selected a primary server yet.\r\n\r\nPlease try again in a few moments.", "TelroLin LANBak 2.0");
				}
				else
				{
					MessageBox.Show(this, "The remote computer appears not to be running LANBak Client\r\nor you may not have a valid NT user account on the remote machine.\r\n\r\nUnable to get backup versions for this drive.\r\n\r\n" + m_szBrowsingServer, "TelroLin LANBak 2.0");
				}
				return false;
			}

			return true;
		}

		protected override void OnLoad(EventArgs e)
		{
			// InitMode failed in the constructor, and Application.Run has already started with
			// this form, so the exit happens here before the normal load.
			if(m_bAppExit)
			{
				System.Windows.Forms.Application.Exit();
				return;
			}

			base.OnLoad(e);

			// Call processor every 10 milliseconds
			m_myTimer.Tick += new System.EventHandler(TimerEventProcessor);
			m_myTimer.Interval = 10;
			m_myTimer.Start();
		}

		/// <summary>
		/// This function is being called from the timer.
		/// </summary>
		/// <param name="myObject"></param>
		/// <param name="myEventArgs"></param>
		private void TimerEventProcessor(Object myObject, System.EventArgs myEventArgs)
		{
			// The timer does two passes. The first tick sizes the form and builds the tree. The
			// second tick moves the form to its saved position and stops the timer. Until then,
			// the form sits at the designer location (-5000, -5000).
			if(m_bDoPosition)
			{
				// Cancel this Timer
				m_myTimer.Stop();

				// Set position
				this.Left = m_iStartLeft;
				this.Top = m_iStartTop;

				// Finish
				return;
			}

			m_bDoPosition = true;
			this.Size = new Size(m_iStartWidth, m_iStartHeight);

			// The tree is only built when exactly one path was passed. Otherwise the window shows
			// empty panes.
			if (m_szaCommandLineParams.Length == 1)
			{
				if(m_bDirectoryMode)
				{
					int iPos = m_szaCommandLineParams[0].LastIndexOf("\\");
					this.m_szFileName = m_szaCommandLineParams[0].Substring(iPos+1);
					this.m_szFilePath = m_szaCommandLineParams[0];

					if(m_bPathnameIsLocal)
					{
						// Local paths are rooted under "$ROOT\<this computer name>\". Remote paths
						// already begin with "\computer\".
						this.m_szFullDDSPath = "$ROOT\\" + SystemInformation.ComputerName + "\\" + m_szFilePath.TrimStart('\\');
					}
					else
					{
						this.m_szFullDDSPath = "$ROOT" + m_szFilePath;
					}

					this.m_szFullDDSPathname = "";
				}
				else
				{
					int iPos = m_szaCommandLineParams[0].LastIndexOf("\\");
					this.m_szFilePath = m_szaCommandLineParams[0].Substring(0, iPos);
					this.m_szFileName = m_szaCommandLineParams[0].Substring(iPos+1);
					if(m_bPathnameIsLocal)
					{
						this.m_szFullDDSPath = "$ROOT\\" + SystemInformation.ComputerName + "\\" + m_szFilePath.TrimStart('\\');
					}
					else
					{
						this.m_szFullDDSPath = "$ROOT" + m_szFilePath;
					}
					// m_szFullDDSPathname stays empty in directory mode, because only file mode
					// has a single file.
					this.m_szFullDDSPathname = m_szFullDDSPath + "\\" + m_szFileName;
				}

				InitializeFolderTree();
			
				PathLabel.Text = m_szFilePath + "\\" + m_szFileName;

				this.Text = m_szFileName + " - Network Backup versions";
			}
		}

		protected override Size DefaultSize
		{
			get
			{
				// The form's default size uses the start fields, which are initialized before the
				// base constructor runs, so they are 400 by 400.
				return new Size(m_iStartWidth,m_iStartHeight);
			}
		}

		/// <summary>
		/// Retrieve Windows image lists and add to Shell ListView and TreeView
		/// </summary>
		private void InitializeImages()
		{
			// The order of adds fixes the image indices: 0 is the folder and 1 is the general
			// file. Other code relies on these numbers, and icons added later take the following
			// indices.
			Stream iconStream = GetType().Assembly.GetManifestResourceStream("ShellFileVersionsApp.FolderOpen.gif");
			Bitmap iconBitmap = new Bitmap(iconStream);
			m_TreeViewImageList.Images.Add(iconBitmap);
			iconStream.Close();
			FolderTreeView.ImageList = m_TreeViewImageList;
			FolderTreeView.ImageIndex = 0;

			// Assign folder dir image icon directly
			iconStream = GetType().Assembly.GetManifestResourceStream("ShellFileVersionsApp.FolderOpen.gif");
			iconBitmap = new Bitmap(iconStream);
			m_FolderContentsImageList.Images.Add(iconBitmap);
			iconStream.Close();

			// Then assign the rest....
			iconStream = GetType().Assembly.GetManifestResourceStream("ShellFileVersionsApp.GeneralFile.gif");
			iconBitmap = new Bitmap(iconStream);
			m_FolderContentsImageList.Images.Add(iconBitmap);
			iconStream.Close();

			FolderContentsListView.SmallImageList = m_FolderContentsImageList;
			FileVersionsListView.SmallImageList = m_FolderContentsImageList;
		}

		/// <summary>
		/// Add columns, etc to the left window pane to expore folders
		/// </summary>
		private void InitializeFolderContentsView()
		{
			// Create and add columns to folder contents listview
			ColumnHeader titleHeader = new ColumnHeader();
			// The column order (name, size, date) must match the three-value arrays built when the
			// lists are filled.
			titleHeader.Text = "Name (latest version)";
			titleHeader.Width = 175;

			FolderContentsListView.Columns.Add(titleHeader);

			ColumnHeader sizeHeader = new ColumnHeader();
			sizeHeader.Text = "Size";
			sizeHeader.Width = 52;
			sizeHeader.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;

			FolderContentsListView.Columns.Add(sizeHeader);

			ColumnHeader dateHeader = new ColumnHeader();
			dateHeader.Text = "Date Modified";
			dateHeader.Width = 100;

			FolderContentsListView.Columns.Add(dateHeader);

			// Set View mode to details
			FolderContentsListView.View = System.Windows.Forms.View.Details;

			// Sort on folder name...
			this.FolderContentsListView.ListViewItemSorter = this.m_lvwColumnSorterFC;
		}

		private void InitializeFileVersionsView()
		{
			// Create and add columns to folder contents listview
			ColumnHeader titleHeader = new ColumnHeader();
			titleHeader.Text = "Name (previous versions)";
			titleHeader.Width = 175;

			FileVersionsListView.Columns.Add(titleHeader);

			ColumnHeader sizeHeader = new ColumnHeader();
			sizeHeader.Text = "Size";
			sizeHeader.Width = 52;
			sizeHeader.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;

			FileVersionsListView.Columns.Add(sizeHeader);

			ColumnHeader dateHeader = new ColumnHeader();
			dateHeader.Text = "Date Modified";
			dateHeader.Width = 100;

			FileVersionsListView.Columns.Add(dateHeader);

			// Set View mode to details
			this.FileVersionsListView.View = System.Windows.Forms.View.Details;

			// Sort on modified date
			this.FileVersionsListView.ListViewItemSorter = this.m_lvwColumnSorterFV;
		}

		/// <summary>
		/// Initialize the Windows folder tree in the left pane
		/// </summary>
		private void InitializeFolderTree()
		{
			char[] delimiters = new char[] {'\\'};

			FolderTreeView.Nodes.Clear();

			// OK, starting at the first path and using a delimiter of backslash, iterate and
			//  create child nodes.  Each ChildNode addition changes which TV.Nodes.Add collection
			//  (where TV==Windows Forms Tree View control) to call...

			string[] names = m_szFullDDSPath.Split(delimiters);
			TreeNodeCollection nodes = FolderTreeView.Nodes;
			BaseTreeNode foundNode = null;
			foreach(string name in names)
			{
				BaseTreeNode newNode = new BaseTreeNode(name);
				// Every node built from the fixed path prefix is marked populated, so expanding or
				// selecting an ancestor never queries the server. Only the last node is switched
				// back to not-populated below.
				newNode.m_tnStatus = BaseTreeNode.TREENODE_STATUS.TNS_POPULATED;
				foundNode = newNode;
					
				newNode.ImageIndex = 0;
				newNode.SelectedImageIndex = 0;

				nodes.Add(newNode);
				nodes = newNode.Nodes;
			}

			// Root node
			if(foundNode!=null)
			{
				m_btnRootTreeNode = foundNode;

				// Allow node to populate itself
				foundNode.m_tnStatus = BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED;
				foundNode.Expand();

				// Highlight node
				FolderTreeView.SelectedNode = foundNode;

				if(!m_bDirectoryMode)
				{
					// In file mode, preselects the file the window was opened for. The name match
					// ignores case, and only the first match is selected.
					foreach(DDSListViewItem lvi in FolderContentsListView.Items)
					{
						if(string.Compare(lvi.m_bfe.m_szName, m_szFileName, true /* Ignore case */)==0)
						{
							lvi.Selected = true;
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Save state of controls/window size/position etc in the registry
		/// </summary>
		private void PersistState()
		{
			string szRegPath = @"Software\TelroLin Software\LANBak\";

			RegistryKey hkCommon = null;
			RegistryKey hkCommonAppKey = null;
			try
			{
				hkCommonAppKey = Registry.CurrentUser.CreateSubKey(szRegPath);
				hkCommon = hkCommonAppKey.CreateSubKey("LANBak Client Shell");
				hkCommon.SetValue("FormWidth", this.Width);
				hkCommon.SetValue("FormHeight", this.Height);
				hkCommon.SetValue("FormLeft", this.Left);
				// The key names written here must match the names RestoreState reads.
				hkCommon.SetValue("FormTop", this.Top);

				hkCommon.SetValue("FCLV0", FolderContentsListView.Columns[0].Width);
				hkCommon.SetValue("FCLV1", FolderContentsListView.Columns[1].Width);
				hkCommon.SetValue("FCLV2", FolderContentsListView.Columns[2].Width);

				hkCommon.SetValue("FVLV0", FileVersionsListView.Columns[0].Width);
				hkCommon.SetValue("FVLV1", FileVersionsListView.Columns[1].Width);
				hkCommon.SetValue("FVLV2", FileVersionsListView.Columns[2].Width);

			}
			catch
			{
				// We can afford to ignore these errors..
			}
			finally

			{
				if(null!=hkCommon) hkCommon.Close();
				if(null!=hkCommonAppKey) hkCommonAppKey.Close();
			}
		}

		/// <summary>
		/// Restore state of controls/window size/position etc from the registry
		/// </summary>
		private void RestoreState()
		{
			string szRegPath = @"Software\TelroLin Software\LANBak\LANBak Client Shell\";

			bool writable = false;
			object oVal="";
			RegistryKey hkCommon = null;
			int iTempW = 400;
			int iTempH = 400;
			try
			{
				// This opens the same subkey PersistState writes. On the first run the key is
				// missing and OpenSubKey returns null. The first GetValue then throws, that is
				// caught below, and every default stays.
				hkCommon = Registry.CurrentUser.OpenSubKey(szRegPath, writable);
				
				oVal = hkCommon.GetValue("FormWidth");
				if(null!=oVal) iTempW = Convert.ToInt32(oVal);

				oVal = hkCommon.GetValue("FormHeight");
				if(null!=oVal) iTempH = Convert.ToInt32(oVal);

				oVal = hkCommon.GetValue("FormLeft");
				if(null!=oVal) m_iStartLeft = Convert.ToInt32(oVal);

				oVal = hkCommon.GetValue("FormTop");
				if(null!=oVal) m_iStartTop = Convert.ToInt32(oVal);


				oVal = hkCommon.GetValue("FCLV0");
				if(null!=oVal) FolderContentsListView.Columns[0].Width = Convert.ToInt32(oVal);

				oVal = hkCommon.GetValue("FCLV1");
				if(null!=oVal) FolderContentsListView.Columns[1].Width = Convert.ToInt32(oVal);

				oVal = hkCommon.GetValue("FCLV2");
				if(null!=oVal) FolderContentsListView.Columns[2].Width = Convert.ToInt32(oVal);

				oVal = hkCommon.GetValue("FVLV0");
				if(null!=oVal) FileVersionsListView.Columns[0].Width = Convert.ToInt32(oVal);

				oVal = hkCommon.GetValue("FVLV1");
				if(null!=oVal) FileVersionsListView.Columns[1].Width = Convert.ToInt32(oVal);

				oVal = hkCommon.GetValue("FVLV2");
				if(null!=oVal) FileVersionsListView.Columns[2].Width = Convert.ToInt32(oVal);

				// Check width/height/left/top to make sure they're valid
				int iScreenW = System.Windows.Forms.SystemInformation.VirtualScreen.Width - iTempW;
				int iScreenH = System.Windows.Forms.SystemInformation.VirtualScreen.Height - iTempH;

				if(m_iStartLeft>iScreenW)
				{
					m_iStartLeft = iScreenW;
				}
				else
				{
					if(m_iStartLeft<0) m_iStartLeft = 0;
				}
				if(m_iStartTop>iScreenH)
				{
					m_iStartTop = iScreenH;
				}
				else
				{
					if(m_iStartTop<0) m_iStartTop = 0;
				}

				// The size is committed only after every value has been read, so any read error
				// leaves the defaults of 400.
				this.Size = new Size(iTempW, iTempH);
				m_iStartWidth = iTempW;
				m_iStartHeight = iTempH;
			}
			catch
			{
				// We can afford to ignore these errors..
			}
			finally
			{
				if(null!=hkCommon) hkCommon.Close();
			}
		}

		/// <summary>
		/// Called upon expanding a node in the Shell Folder browser, to retrieve subfolders
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		public bool PopulateTreeNodes(BaseTreeNode node)
		{
			bool bRes=false;

			string szPathname=""; 
			bool bFirstNode=true;
			TreeNode currentNode = node;
			do
			{
				// Walks from the node up to the tree root, prepending each name. For example,
				// "Sub" under "Data" under "C:" under "PC" under "$ROOT" gives
				// "$ROOT\PC\C:\Data\Sub", the path format the browser engine is given.
				string szLast = szPathname;
				szPathname = currentNode.Text;
				if(!bFirstNode)
				{
					szPathname += "\\";
				}
				szPathname += szLast;
				currentNode = currentNode.Parent;
				bFirstNode = false;
			}while(currentNode!=null);

			if(szPathname!="")
			{
				// Retrieve raw folder listing from engine
				string rawData = m_BrowserEngine.GetNamedServerDDSFolderData(szPathname, m_szBrowsingServer);
				bRes = ParseRawFolderData(node, rawData);
				// Parse raw folder list into .NET Folder File object array list
				if(bRes)
				{
					node.m_tnStatus = BaseTreeNode.TREENODE_STATUS.TNS_POPULATED;
				}
			}
			
			return bRes;
		}

		/// <summary>
		/// We need to parse data of the form
		/// N=jkljkl
		/// T=POP
		/// S=1234
		/// x=y
		/// CT=2001/04/22 23:11:00
		/// BT=2001/04/22 23:11:00
		/// MT=2001/04/22 23:11:00
		///
		/// etc...
		/// </summary>
		/// <param name="szFolderData"></param>
		/// <returns></returns>
		protected bool ParseRawFolderData(BaseTreeNode parentNode, string szFolderData)
		{
			// The parentnode is where to add the data found as a parsed collection of child nodes
			// to:

			// First empty the Treenode's child node collection
			parentNode.Nodes.Clear();

			// We need to be passed new lines; even nested scaling will include the single line seperator
			// "stub" e.g. N=INTERNALROOT, which we need to ignore.

			ArrayList alFolderContents = new ArrayList();

			bool result=true;

			// Folder entry saved as it's being built up
			BaseTreeNode newNode=null;
			string szCurrentUnparsedEntryName="";
			string szCurrentUnparsedEntryType="";
			string szCurrentLastBackupTime="";
			string szCurrentCreationTime="";
			string szCurrentModifiedTime="";
			long lCurrentFileSize=0;
			long lCurrentFileCompressedSize=0;
			string szCurrentDDSServerIP="";

			// Parse folder data a line at a time
			bool bFinished=false;
			int iCurrentPos=0;
			while(!bFinished)
			{
				// Get next ReadLn right of CurrentPos
				int iNLPos;
				string szCurrentLn;
				iNLPos = szFolderData.IndexOf('\n', iCurrentPos);
				if(iNLPos!=-1)
				{
					szCurrentLn = szFolderData.Substring(iCurrentPos, iNLPos - iCurrentPos);
				}
				else
				{
					szCurrentLn = szFolderData.Substring(iCurrentPos);
					bFinished = true;
				}
				// When no newline remains, this sets the position to 0. The loop still ends
				// because bFinished was already set.
				iCurrentPos = iNLPos+1;

				szCurrentLn = szCurrentLn.Trim();

				if(szCurrentLn!="")
				{
					// If we don't have a '=', the whole line is used
					// - each expected line is of the form "N=xyz"
					int iEqualPos;
					string szPre, szPost;
					iEqualPos = szCurrentLn.IndexOf('=');
					if(iEqualPos != -1)
					{
						szPre = szCurrentLn.Substring(0, iEqualPos);
						szPost = szCurrentLn.Substring(iEqualPos+1);
					}
					else
					{
						// A line with no '=' uses the whole line as its key, so a bare "x" line
						// ends the entry just as "x=..." does.
						szPre = szCurrentLn;
						szPost = szCurrentLn;
					}

					// Do work now
					if(szPre=="N")
					{
						// This is the Name of this entry
						szCurrentUnparsedEntryName = szPost;
					}
					else if(szPre=="x")
					{
						// This is a possible terminator of this entry...
						if(szCurrentUnparsedEntryName!="")
						{
							// The first FILE entry seen with a name becomes the primary (latest)
							// entry, and every later one with the same name is stored as an
							// earlier version. The order of the server data therefore decides
							// which version is treated as current.
							if(szCurrentUnparsedEntryType=="DIR")
							{
								// Only add the Folder Node if it doesn't exist already
								BaseFolderEntry bfeDir = parentNode.FindExistingFolderEntry(
									BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR, szCurrentUnparsedEntryName);
								// A directory name that repeats in the data adds no second tree
								// node or list entry.
								if(null==bfeDir)
								{
									// Add a Treenode for this folder...
									newNode = new BaseTreeNode(szCurrentUnparsedEntryName);
									parentNode.Nodes.Add(newNode);

									// ...and why not add a dummy node for it to be expanded
									//  into new data later...
									BaseTreeNode tempNode = new BaseTreeNode("");
									// This empty child gives the new node an expand glyph.
									// ParseRawFolderData clears it when the node is populated, but
									// only if the node is marked not-populated, which a new
									// BaseTreeNode is by default.
									newNode.Nodes.Add(tempNode);

									// Used to list subfolder contents, but not yet added as a proper
									//  TreeNode
									DirectoryFileFolderEntry bfeNewDir = new DirectoryFileFolderEntry();
									bfeNewDir.m_szName = szCurrentUnparsedEntryName;
									parentNode.m_alFolderContents.Add(bfeNewDir);
								}
							}
							else if(szCurrentUnparsedEntryType=="FILE")
							{
								BaseFolderEntry bfePrimaryFile = parentNode.FindExistingFolderEntry(
									BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE, szCurrentUnparsedEntryName);
								if(null==bfePrimaryFile)
								{
									// Add a Primary file info for this file since it doesn't
									//  seem to already exist
									PrimaryFileFolderEntry pffePrimaryFileEntry = new PrimaryFileFolderEntry();
									pffePrimaryFileEntry.m_szName = szCurrentUnparsedEntryName;
									pffePrimaryFileEntry.m_lOriginalSize = lCurrentFileSize;
									pffePrimaryFileEntry.m_lCompressedSize = lCurrentFileCompressedSize;
									pffePrimaryFileEntry.m_szHostDDSName = szCurrentDDSServerIP;
									pffePrimaryFileEntry.SetBackupTime(szCurrentLastBackupTime);
									pffePrimaryFileEntry.SetCreationTime(szCurrentCreationTime);
									pffePrimaryFileEntry.SetModifiedTime(szCurrentModifiedTime);
									parentNode.m_alFolderContents.Add(pffePrimaryFileEntry);
								}
								else
								{
									// File name is already present, therefore add this as another
									//  "earlier file version" entry
									PrimaryFileFolderEntry pPrimaryFfe=(PrimaryFileFolderEntry)bfePrimaryFile;
									FileFolderEntry fise = new FileFolderEntry();
									fise.m_szName = szCurrentUnparsedEntryName;
									fise.m_lOriginalSize = lCurrentFileSize;
									fise.m_lCompressedSize = lCurrentFileCompressedSize;
									fise.m_szHostDDSName = szCurrentDDSServerIP;
									fise.SetBackupTime(szCurrentLastBackupTime);
									fise.SetCreationTime(szCurrentCreationTime);
									fise.SetModifiedTime(szCurrentModifiedTime);
									pPrimaryFfe.AddEarlierFileVersionEntry(fise);
								}
							}
						}
						// All per-entry fields reset after every "x" line, even when nothing was
						// added. This stops sizes or times from one entry carrying into the next.
						szCurrentUnparsedEntryName="";
						szCurrentUnparsedEntryType="";
						szCurrentLastBackupTime="";
						szCurrentCreationTime="";
						szCurrentModifiedTime="";
						lCurrentFileSize=0;
						lCurrentFileCompressedSize=0;
					}
					else if(szPre=="T")
					{
						// This specifies the type of entry unparsed EntryType;
						szCurrentUnparsedEntryType = szPost;
					}
					else if(szPre=="S")
					{
						// This is the byte size of the entry
						lCurrentFileSize = Convert.ToInt64(szPost);
					}
					else if(szPre=="BT")
					{
						// For directory entries this is the last backup time of anything under
						//  this recursive directory
						// For file entries this is just last time this file was backed up
						szCurrentLastBackupTime=szPost;
					}
					else if(szPre=="CT")
					{
						// For file entries this is the creation time of this file
						szCurrentCreationTime=szPost;
					}
					else if(szPre=="MT")
					{
						// For file entries this is the last modified time of this file
						szCurrentModifiedTime=szPost;
					}
					else if(szPre=="CS")
					{
						// COMPRESSED SIZE
						lCurrentFileCompressedSize = Convert.ToInt64(szPost);
					}
					else if(szPre=="DDSServer")
					{
						// DDS server of the LAN 'file server'
						szCurrentDDSServerIP=szPost;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Populate the left-hand pane folder contents listview after a treeview node has been clicked
		/// </summary>
		/// <param name="node"></param>
		private void TreeFolderViewAfterSelect(BaseTreeNode node)
		{
			FolderContentsListView.Items.Clear();
			FileVersionsListView.Items.Clear();

			// Only unloaded folders hit the server. Already-populated nodes are listed from their
			// cached m_alFolderContents.
			if(node.m_tnStatus==BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED)
			{
				Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

				// Get the required data from our PeerServiceObject on the main server
				PopulateTreeNodes(node);

				Cursor.Current = System.Windows.Forms.Cursors.Default;
			}

			if((null!=node)&&(null!=node.m_alFolderContents))
			{
				foreach(BaseFolderEntry bfe in node.m_alFolderContents)
				{
					// Create three coloumns: name, size, date
					string[] values = new string[3];

					values[0] = bfe.m_szName;
					// Files default to index 1, the general file image, until the shell icon
					// manager provides a specific one.
					int iImageIndex=1;
					if(bfe.EntryType==BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE)
					{
						PrimaryFileFolderEntry pffe = (PrimaryFileFolderEntry)bfe;
						values[1] = pffe.GetDisplayFriendlyOriginalSize();
						// Folders get no date text, so their third column is empty.
						values[2] = pffe.m_dtLastModified.ToShortDateString() + ' ' + pffe.m_dtLastModified.ToShortTimeString();

						if(!m_shellIconManager.GetIconForThisFile(bfe.m_szName, ref iImageIndex))
						{
							// Dynamically add new image from IComponent to image list
							m_shellIconManager.AddIcon(bfe.m_szName, m_FolderContentsImageList, ref iImageIndex);
						}
					}
					else
					{

						values[1] = "";

						// Directory has a constant image index
						iImageIndex = 0;
					}

					DDSListViewItem shellItem = new DDSListViewItem(
						values, bfe, iImageIndex );
					FolderContentsListView.Items.Add(shellItem);
				}
			}

			node.Expand();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Window state is saved only on an explicit dispose, not when disposing is false.
				PersistState();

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
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.HeadingLabel = new System.Windows.Forms.Label();
			this.FileVersionsListView = new System.Windows.Forms.ListView();
			this.FileVersionsContextMen = new System.Windows.Forms.ContextMenu();
			this.FVCM_PreviewMenuItem = new System.Windows.Forms.MenuItem();
			this.FVCM_RestoreMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.FVCM_DeleteMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.FVCM_PropertiesMenuItem = new System.Windows.Forms.MenuItem();
			this.PreviewButton = new System.Windows.Forms.Button();
			this.RestoreButton = new System.Windows.Forms.Button();
			this.DeleteButton = new System.Windows.Forms.Button();
			this.CloseButton = new System.Windows.Forms.Button();
			this.PathLabel = new System.Windows.Forms.Label();
			this.FolderContentsContextMenu = new System.Windows.Forms.ContextMenu();
			this.FCCM_Preview = new System.Windows.Forms.MenuItem();
			this.FCCM_Restore = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.FCCM_Delete = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.FCCM_Properties = new System.Windows.Forms.MenuItem();
			this.FolderTreeView = new System.Windows.Forms.TreeView();
			this.FolderContentsListView = new System.Windows.Forms.ListView();
			this.m_FolderContentsImageList = new System.Windows.Forms.ImageList(this.components);
			this.m_TreeViewImageList = new System.Windows.Forms.ImageList(this.components);
			this.RestoreSaveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.m_FCToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.m_BackLinkLabel = new System.Windows.Forms.LinkLabel();
			this.m_PathLabel = new System.Windows.Forms.Label();
			this.m_FolderPictureBox = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// HeadingLabel
			// 
			this.HeadingLabel.Location = new System.Drawing.Point(16, 6);
			this.HeadingLabel.Name = "HeadingLabel";
			this.HeadingLabel.Size = new System.Drawing.Size(352, 32);
			this.HeadingLabel.TabIndex = 0;
			this.HeadingLabel.Text = "The following previous versions of this file are currently available from Network" +
				" Backup:";
			// 
			// FileVersionsListView
			// 
			this.FileVersionsListView.BackColor = System.Drawing.SystemColors.Window;
			this.FileVersionsListView.ContextMenu = this.FileVersionsContextMen;
			this.FileVersionsListView.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FileVersionsListView.HideSelection = false;
			this.FileVersionsListView.Location = new System.Drawing.Point(16, 264);
			this.FileVersionsListView.MultiSelect = false;
			this.FileVersionsListView.Name = "FileVersionsListView";
			this.FileVersionsListView.Size = new System.Drawing.Size(352, 112);
			this.FileVersionsListView.TabIndex = 1;
			this.FileVersionsListView.DoubleClick += new System.EventHandler(this.FileVersionsListView_DoubleClick);
			this.FileVersionsListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.FileVersionsListView_ColumnClick);
			this.FileVersionsListView.SelectedIndexChanged += new System.EventHandler(this.VersionsListView_SelectedIndexChanged);
			// 
			// FileVersionsContextMen
			// 
			this.FileVersionsContextMen.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																								   this.FVCM_PreviewMenuItem,
																								   this.FVCM_RestoreMenuItem,
																								   this.menuItem4,
																								   this.FVCM_DeleteMenuItem,
																								   this.menuItem7,
																								   this.FVCM_PropertiesMenuItem});
			// 
			// FVCM_PreviewMenuItem
			// 
			this.FVCM_PreviewMenuItem.Index = 0;
			this.FVCM_PreviewMenuItem.Text = "&Preview";
			this.FVCM_PreviewMenuItem.Click += new System.EventHandler(this.FVCM_PreviewMenuItem_Click);
			// 
			// FVCM_RestoreMenuItem
			// 
			this.FVCM_RestoreMenuItem.Index = 1;
			this.FVCM_RestoreMenuItem.Text = "&Restore...";
			this.FVCM_RestoreMenuItem.Click += new System.EventHandler(this.FVCM_RestoreMenuItem_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 2;
			this.menuItem4.Text = "-";
			// 
			// FVCM_DeleteMenuItem
			// 
			this.FVCM_DeleteMenuItem.Index = 3;
			this.FVCM_DeleteMenuItem.Text = "&Delete";
			this.FVCM_DeleteMenuItem.Click += new System.EventHandler(this.FVCM_DeleteMenuItem_Click);
			// 
			// menuItem7
			// 
			this.menuItem7.Index = 4;
			this.menuItem7.Text = "-";
			// 
			// FVCM_PropertiesMenuItem
			// 
			this.FVCM_PropertiesMenuItem.Index = 5;
			this.FVCM_PropertiesMenuItem.Text = "Pr&operties...";
			this.FVCM_PropertiesMenuItem.Click += new System.EventHandler(this.FVCM_PropertiesMenuItem_Click);
			// 
			// PreviewButton
			// 
			this.PreviewButton.Enabled = false;
			this.PreviewButton.Location = new System.Drawing.Point(56, 368);
			this.PreviewButton.Name = "PreviewButton";
			this.PreviewButton.Size = new System.Drawing.Size(64, 23);
			this.PreviewButton.TabIndex = 2;
			this.PreviewButton.Text = "Preview";
			this.PreviewButton.Visible = false;
			this.PreviewButton.Click += new System.EventHandler(this.PreviewButton_Click);
			// 
			// RestoreButton
			// 
			this.RestoreButton.Enabled = false;
			this.RestoreButton.Location = new System.Drawing.Point(120, 368);
			this.RestoreButton.Name = "RestoreButton";
			this.RestoreButton.Size = new System.Drawing.Size(64, 23);
			this.RestoreButton.TabIndex = 2;
			this.RestoreButton.Text = "Restore";
			this.RestoreButton.Visible = false;
			this.RestoreButton.Click += new System.EventHandler(this.RestoreButton_Click);
			// 
			// DeleteButton
			// 
			this.DeleteButton.Enabled = false;
			this.DeleteButton.Location = new System.Drawing.Point(184, 368);
			this.DeleteButton.Name = "DeleteButton";
			this.DeleteButton.Size = new System.Drawing.Size(64, 23);
			this.DeleteButton.TabIndex = 2;
			this.DeleteButton.Text = "Delete";
			this.DeleteButton.Visible = false;
			this.DeleteButton.Click += new System.EventHandler(this.DeleteButton_Click);
			// 
			// CloseButton
			// 
			this.CloseButton.Location = new System.Drawing.Point(248, 368);
			this.CloseButton.Name = "CloseButton";
			this.CloseButton.Size = new System.Drawing.Size(64, 23);
			this.CloseButton.TabIndex = 2;
			this.CloseButton.Text = "Close";
			this.CloseButton.Visible = false;
			this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
			// 
			// PathLabel
			// 
			this.PathLabel.Location = new System.Drawing.Point(16, 80);
			this.PathLabel.Name = "PathLabel";
			this.PathLabel.Size = new System.Drawing.Size(280, 48);
			this.PathLabel.TabIndex = 3;
			this.PathLabel.Visible = false;
			// 
			// FolderContentsContextMenu
			// 
			this.FolderContentsContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																									   this.FCCM_Preview,
																									   this.FCCM_Restore,
																									   this.menuItem3,
																									   this.FCCM_Delete,
																									   this.menuItem5,
																									   this.FCCM_Properties});
			// 
			// FCCM_Preview
			// 
			this.FCCM_Preview.Index = 0;
			this.FCCM_Preview.Text = "&Preview";
			this.FCCM_Preview.Click += new System.EventHandler(this.FCCM_Preview_Click);
			// 
			// FCCM_Restore
			// 
			this.FCCM_Restore.Index = 1;
			this.FCCM_Restore.Text = "&Restore...";
			this.FCCM_Restore.Click += new System.EventHandler(this.FCCM_Restore_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 2;
			this.menuItem3.Text = "-";
			// 
			// FCCM_Delete
			// 
			this.FCCM_Delete.Index = 3;
			this.FCCM_Delete.Text = "&Delete";
			this.FCCM_Delete.Click += new System.EventHandler(this.FCCM_Delete_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 4;
			this.menuItem5.Text = "-";
			// 
			// FCCM_Properties
			// 
			this.FCCM_Properties.Index = 5;
			this.FCCM_Properties.Text = "Pr&operties...";
			this.FCCM_Properties.Click += new System.EventHandler(this.FCCM_Properties_Click);
			// 
			// FolderTreeView
			// 
			this.FolderTreeView.BackColor = System.Drawing.SystemColors.Window;
			this.FolderTreeView.HideSelection = false;
			this.FolderTreeView.ImageIndex = -1;
			this.FolderTreeView.Location = new System.Drawing.Point(16, 56);
			this.FolderTreeView.Name = "FolderTreeView";
			this.FolderTreeView.SelectedImageIndex = -1;
			this.FolderTreeView.Size = new System.Drawing.Size(352, 88);
			this.FolderTreeView.TabIndex = 4;
			this.FolderTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.FolderTreeView_AfterSelect);
			this.FolderTreeView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.FolderTreeView_BeforeExpand);
			// 
			// FolderContentsListView
			// 
			this.FolderContentsListView.BackColor = System.Drawing.SystemColors.Window;
			this.FolderContentsListView.ContextMenu = this.FolderContentsContextMenu;
			this.FolderContentsListView.HideSelection = false;
			this.FolderContentsListView.Location = new System.Drawing.Point(16, 152);
			this.FolderContentsListView.Name = "FolderContentsListView";
			this.FolderContentsListView.Size = new System.Drawing.Size(352, 104);
			this.FolderContentsListView.TabIndex = 5;
			this.FolderContentsListView.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FolderContentsListView_MouseDown);
			this.FolderContentsListView.DoubleClick += new System.EventHandler(this.FolderContentsListView_DoubleClick);
			this.FolderContentsListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.FolderContentsListView_ColumnClick);
			this.FolderContentsListView.MouseMove += new System.Windows.Forms.MouseEventHandler(this.FolderContentsListView_MouseMove);
			this.FolderContentsListView.SelectedIndexChanged += new System.EventHandler(this.FolderContentsListView_SelectedIndexChanged);
			// 
			// m_FolderContentsImageList
			// 
			this.m_FolderContentsImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.m_FolderContentsImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.m_FolderContentsImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// m_TreeViewImageList
			// 
			this.m_TreeViewImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.m_TreeViewImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.m_TreeViewImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// RestoreSaveFileDialog
			// 
			this.RestoreSaveFileDialog.FileName = "doc1";
			this.RestoreSaveFileDialog.OverwritePrompt = false;
			// 
			// m_FCToolTip
			// 
			this.m_FCToolTip.AutoPopDelay = 5000;
			this.m_FCToolTip.InitialDelay = 500;
			this.m_FCToolTip.ReshowDelay = 500;
			// 
			// m_BackLinkLabel
			// 
			this.m_BackLinkLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.m_BackLinkLabel.Location = new System.Drawing.Point(16, 36);
			this.m_BackLinkLabel.Name = "m_BackLinkLabel";
			this.m_BackLinkLabel.Size = new System.Drawing.Size(40, 16);
			this.m_BackLinkLabel.TabIndex = 6;
			this.m_BackLinkLabel.TabStop = true;
			this.m_BackLinkLabel.Text = "<< up";
			this.m_BackLinkLabel.VisitedLinkColor = System.Drawing.Color.Blue;
			this.m_BackLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.m_BackLinkLabel_LinkClicked);
			// 
			// m_PathLabel
			// 
			this.m_PathLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_PathLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.m_PathLabel.Location = new System.Drawing.Point(80, 36);
			this.m_PathLabel.Name = "m_PathLabel";
			this.m_PathLabel.Size = new System.Drawing.Size(288, 15);
			this.m_PathLabel.TabIndex = 7;
			// 
			// m_FolderPictureBox
			// 
			this.m_FolderPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("m_FolderPictureBox.Image")));
			this.m_FolderPictureBox.Location = new System.Drawing.Point(56, 36);
			this.m_FolderPictureBox.Name = "m_FolderPictureBox";
			this.m_FolderPictureBox.Size = new System.Drawing.Size(16, 16);
			this.m_FolderPictureBox.TabIndex = 8;
			this.m_FolderPictureBox.TabStop = false;
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(376, 395);
			this.Controls.Add(this.m_FolderPictureBox);
			this.Controls.Add(this.m_PathLabel);
			this.Controls.Add(this.m_BackLinkLabel);
			this.Controls.Add(this.FolderContentsListView);
			this.Controls.Add(this.FolderTreeView);
			this.Controls.Add(this.PreviewButton);
			this.Controls.Add(this.FileVersionsListView);
			this.Controls.Add(this.HeadingLabel);
			this.Controls.Add(this.RestoreButton);
			this.Controls.Add(this.DeleteButton);
			this.Controls.Add(this.CloseButton);
			this.Controls.Add(this.PathLabel);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Location = new System.Drawing.Point(-5000, -5000);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Form1";
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "LANBak Network Backup";
			this.Resize += new System.EventHandler(this.Form1_Resize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args) 
		{
			// Instantiate Form with args
			Application.Run(new Form1(args));
		}

		#region Button Handlers

		private void PreviewButton_Click(object sender, System.EventArgs e)
		{
		}

		private void RestoreButton_Click(object sender, System.EventArgs e)
		{
		}

		private void DeleteButton_Click(object sender, System.EventArgs e)
		{
		}

		private void CloseButton_Click(object sender, System.EventArgs e)
		{
			// The closing handler is called directly with null arguments. This works because the
			// handler does not read them.
			Form1_Closing(null,null);
			Application.Exit();
		}

		private void VersionsListView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			int iSelected = FileVersionsListView.SelectedItems.Count;

			if (iSelected == 0)
			{
				PreviewButton.Enabled = false;
				RestoreButton.Enabled = false;
				DeleteButton.Enabled = false;
			}
			else
			{
				PreviewButton.Enabled = true;
				RestoreButton.Enabled = true;
				DeleteButton.Enabled = true;
			}
		}

		private void Form1_Closing(object sender, CancelEventArgs e)
		{
			// This stops the engine started in the constructor before the temporary files are
			// removed.
			m_BrowserEngine.Stop();

			// Delete any temporary preview files:
			for (int i=0; i!=m_alTempPreviewPathnames.Count; i++)
			{
				try
				{
					// Each preview file is deleted separately, so one that is still open or locked
					// does not stop the others from being removed.
					File.Delete( m_alTempPreviewPathnames[i].ToString() );
				}
				catch
				{
					// if it fails we don't care..
				}
			}
			// The list is emptied so a second call, such as the CloseButton path followed by the
			// real Closing event, does nothing more.
			m_alTempPreviewPathnames.Clear();
		}

		private void DoDelete()
		{
		}


		#endregion

		private void FolderTreeView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			TreeFolderViewAfterSelect((BaseTreeNode)e.Node);

			// We remove the prefix of everything up to the 'fake' root, added to the FolderTreeView.
			// This 'fake' root was neccessary because FolderTreeView.FullPath fails when a node
			// name contains DOT characters...
			// Here we chop off the m_btnRootTreeNode.Parent full path from e.Node.FullPath
			// Strips everything up to and including the separator after the root node's parent,
			// leaving a path relative to the starting folder. For example, with m_szFullDDSPath
			// "$ROOT\PC\C:\Data", the parent path "$ROOT\PC\C:" has length 11, so
			// "$ROOT\PC\C:\Data\Sub" becomes "Data\Sub". This needs m_btnRootTreeNode and its
			// parent to be non-null, which holds once InitializeFolderTree has built at least two
			// levels.
			this.m_PathLabel.Text = e.Node.FullPath.Substring(m_btnRootTreeNode.Parent.FullPath.Length+1);
		}

		private void FolderContentsListView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			this.PopulateFileVersionsList();
		}

		/// <summary>
		/// Populate the right hand file versions listview pane for the file selected in the folder contents.
		/// All of the file versions are added to the listview.
		/// As the earlier file versions are all in the primary file header node, they are all retrieved.
		/// This is to avoid the list updating after being initially populated, since we would otherwise have to
		/// make more than one call looking for backups of one file.
		/// </summary>
		private void PopulateFileVersionsList()
		{
			FileVersionsListView.Items.Clear();

			if(FolderTreeView.SelectedNode==null)
			{
				return;
			}

			// Versions are shown only for a single selection. Zero or several selected items leave
			// the list empty.
			if(FolderContentsListView.SelectedItems.Count!=1)
			{
				return;
			}

			DDSListViewItem thisLvItem = (DDSListViewItem)FolderContentsListView.SelectedItems[0];
			BaseTreeNode thisTreeNode = (BaseTreeNode)FolderTreeView.SelectedNode;

			// The entry is looked up by the item's display text, which is the entry name.
			BaseFolderEntry bfe = thisTreeNode.FindExistingFolderEntry(BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE, thisLvItem.Text);
			if(bfe!=null)
			{
				PrimaryFileFolderEntry prfe = (PrimaryFileFolderEntry)bfe;

				// Latest version is always a file version..
				int iImageIndex=-1;

				string [] values = new string[3];
				// Directory mode lists only the earlier versions. File mode also puts the current
				// version first.
				if(m_bDirectoryMode)
				{
					// Throw away this since we are only intersted in old versions
				}
				else
				{
					// for non-directory mode, add the current version as well

					if((iImageIndex==-1) && (!m_shellIconManager.GetIconForThisFile(prfe.m_szName, ref iImageIndex)))
					{
						// Dynamically add new image from IComponent to image list
						m_shellIconManager.AddIcon(prfe.m_szName, m_FolderContentsImageList, ref iImageIndex);
					}

					values[0] = prfe.m_szName;
					values[1] = prfe.GetDisplayFriendlyOriginalSize();
					values[2] = prfe.m_dtLastModified.ToShortDateString() + ' ' + prfe.m_dtLastModified.ToShortTimeString();


					DDSListViewItem thisLvItem_PrimaryFileVersion = new DDSListViewItem(values,
						prfe, iImageIndex );

					FileVersionsListView.Items.Add(thisLvItem_PrimaryFileVersion);
				}

				if(prfe.m_alEarlierVersionFileDescriptors!=null)
				{
					foreach(FileFolderEntry li in prfe.m_alEarlierVersionFileDescriptors)
					{
						// The icon is resolved at most once. After the first lookup iImageIndex is
						// no longer -1, so every version shares the primary file's icon.
						if((iImageIndex==-1) && (!m_shellIconManager.GetIconForThisFile(prfe.m_szName, ref iImageIndex)))
						{
							// Dynamically add new image from IComponent to image list
							m_shellIconManager.AddIcon(prfe.m_szName, m_FolderContentsImageList, ref iImageIndex);
						}

						// Name,Size,Date
						values[0] = li.m_szName;
						values[1] = li.GetDisplayFriendlyOriginalSize();
						values[2] = li.m_dtLastModified.ToShortDateString() + ' ' + li.m_dtLastModified.ToShortTimeString();


						DDSListViewItem thisLvItem_EarlierWithCommonPrimaryParent = new DDSListViewItem(values,
							li, iImageIndex );

						FileVersionsListView.Items.Add(thisLvItem_EarlierWithCommonPrimaryParent);
					}
				}
			}
		}

		/// <summary>
		/// See if child nodes exist; if this node hasn't been populated, populate it
		/// and create child nodes.
		/// </summary>
		private void FolderTreeView_BeforeExpand(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{
			if(e.Node!=null)
			{
				BaseTreeNode btn = (BaseTreeNode)e.Node;
				if(btn.m_tnStatus==BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED)
				{
					Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
					PopulateTreeNodes(btn);
					Cursor.Current = System.Windows.Forms.Cursors.Default;
				}
			}
		}

		private void RefreshCurrentlySelectedNode()
		{
			// Get the currently selected node
			BaseTreeNode btn = (BaseTreeNode)FolderTreeView.SelectedNode;
			if(btn!=null)
			{
				// Clears the cached children and contents and marks the node not-populated, so the
				// AfterSelect call below reloads it from the server.
				btn.Nodes.Clear();
				btn.m_alFolderContents.Clear();
				btn.m_tnStatus = BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED;
				TreeViewEventArgs tvea = new TreeViewEventArgs(btn);
				FolderTreeView_AfterSelect(btn, tvea);
			}
		}

		private void FCCM_Preview_Click(object sender, System.EventArgs e)
		{
			DoPreview(FolderContentsListView.SelectedItems);
		}

		private void FCCM_Restore_Click(object sender, System.EventArgs e)
		{
			// Restore the currently selected folder contents from Network Backup:
			string szRestorePath;
			bool bConfirmed=false;
			// the local folder shown, so that existing files are found
			szRestorePath = m_szOriginalPath + "\\";

			bConfirmed=true;

			if(bConfirmed)
			{
				BaseTreeNode btn = (BaseTreeNode)FolderTreeView.SelectedNode;

				// Handle multiple files restore
				// Create progress dialog
				SFVARestoreProgressDlg rpd = new SFVARestoreProgressDlg(this.m_peerServices);
				rpd.m_szRestoreRootPath = szRestorePath;
				rpd.m_node = (BaseTreeNode)FolderTreeView.SelectedNode;
				rpd.m_SelectedItems = FolderContentsListView.SelectedItems;
				rpd.m_BrowserEngine = m_BrowserEngine;
				rpd.m_MainForm = this;
				rpd.m_szComputerName = SystemInformation.ComputerName;
				rpd.ShowDialog();
				rpd.Dispose();
			}
		}

		private void FCCM_Delete_Click(object sender, System.EventArgs e)
		{
			// Delete the currently selected folder contents from Network Backup:
			System.Windows.Forms.DialogResult result;
			SFVADeleteConfirmDlg dc = new SFVADeleteConfirmDlg();
			result = dc.ShowDialog();
			if(result==System.Windows.Forms.DialogResult.Yes)
			{
				BaseTreeNode btn = (BaseTreeNode)FolderTreeView.SelectedNode;

				SFVADeleteProgressDlg dpd = new SFVADeleteProgressDlg(this.m_peerServices);
				dpd.m_node = (BaseTreeNode)FolderTreeView.SelectedNode;
				dpd.m_SelectedItems = FolderContentsListView.SelectedItems;
				dpd.m_BrowserEngine = m_BrowserEngine;
				dpd.m_MainForm = this;
				// Passes the dialog's choice on whether earlier versions are deleted as well as
				// the latest one.
				dpd.m_bDeletePreviousVersions = dc.DeleteAllVersions();
				dpd.ShowDialog();
				dpd.Dispose();

				// The name, if any item is selected, is read before the refresh because the
				// refresh clears the list.
				string szCName = "";
				if(FolderContentsListView.SelectedItems.Count > 0)
					szCName = FolderContentsListView.SelectedItems[0].Text;

				RefreshCurrentlySelectedNode();
				// Attempt to reselect the name the user just selected prior to the delete:
				foreach(ListViewItem lvi in FolderContentsListView.Items)
				{
					if(lvi.Text==szCName)
					{
						lvi.Selected = true;
					}
				}

			}
			dc.Dispose();
		}

		private void FCCM_Properties_Click(object sender, System.EventArgs e)
		{
			// Show properties for the currently selected contents from Network Backup:
			SFVAFilePropertiesDlg pd = new SFVAFilePropertiesDlg();
			pd.m_node = (BaseTreeNode)FolderTreeView.SelectedNode;
			pd.m_SelectedItems = FolderContentsListView.SelectedItems;
			pd.m_BrowserEngine = m_BrowserEngine;
			pd.m_MainForm = this;
			pd.ShowDialog();
			pd.Dispose();
		}

		private void FVCM_PreviewMenuItem_Click(object sender, System.EventArgs e)
		{
			DoPreview(FileVersionsListView.SelectedItems);
		}

		private void FVCM_RestoreMenuItem_Click(object sender, System.EventArgs e)
		{
			// Restore the currently selected folder contents from Network Backup:
			string szRestorePath;
			bool bConfirmed=false;
			// the local folder of the file, so that the version goes back to its place
			szRestorePath = m_szOriginalPath + "\\";
			string szFinalRestorePathname;
			szFinalRestorePathname = "";

			bConfirmed=true;

			if(bConfirmed)
			{
				BaseTreeNode btn = (BaseTreeNode)FolderTreeView.SelectedNode;

				// Handle multiple files restore
				// Create progress dialog
				SFVARestoreProgressDlg rpd = new SFVARestoreProgressDlg(this.m_peerServices);
				rpd.m_szRestoreRootPath = szRestorePath;
				rpd.m_node = (BaseTreeNode)FolderTreeView.SelectedNode;
				rpd.m_SelectedItems = FileVersionsListView.SelectedItems;
				rpd.m_BrowserEngine = m_BrowserEngine;
				rpd.m_MainForm = this;
				rpd.m_szTargetFilename = szFinalRestorePathname;
				rpd.m_szComputerName = SystemInformation.ComputerName;
				rpd.ShowDialog();
				rpd.Dispose();
			}
		}

		private void FVCM_DeleteMenuItem_Click(object sender, System.EventArgs e)
		{
			// Delete the currently selected folder contents from Network Backup:
			string szWarning = "Are you sure you want to delete the selected files?\n\n";

			string szWarningCaption = "Confirm File Delete";
			MessageBoxButtons buttons = MessageBoxButtons.YesNo;
			System.Windows.Forms.DialogResult result = MessageBox.Show(
				this,
				szWarning,
				szWarningCaption,
				buttons,
				MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button1);

			if(result==DialogResult.Yes)
			{
				BaseTreeNode btn = (BaseTreeNode)FolderTreeView.SelectedNode;

				SFVADeleteProgressDlg dpd = new SFVADeleteProgressDlg(this.m_peerServices);
				dpd.m_node = (BaseTreeNode)FolderTreeView.SelectedNode;
				dpd.m_SelectedItems = FileVersionsListView.SelectedItems;
				dpd.m_BrowserEngine = m_BrowserEngine;
				dpd.ShowDialog();
				dpd.Dispose();

				// The same reselection as the folder-contents delete, but keyed on the
				// folder-contents selection rather than the versions list.
				string szCName = "";
				if(FolderContentsListView.SelectedItems.Count > 0)
					szCName = FolderContentsListView.SelectedItems[0].Text;

				RefreshCurrentlySelectedNode();
				// Attempt to reselect the name the user just selected prior to the delete:
				foreach(ListViewItem lvi in FolderContentsListView.Items)
				{
					if(lvi.Text==szCName)
					{
						lvi.Selected = true;
					}
				}
			}
		}

		private void FVCM_PropertiesMenuItem_Click(object sender, System.EventArgs e)
		{
			// Show properties for the currently selected contents from Network Backup:
			SFVAFilePropertiesDlg pd = new SFVAFilePropertiesDlg();
			pd.m_node = (BaseTreeNode)FolderTreeView.SelectedNode;
			pd.m_SelectedItems = FileVersionsListView.SelectedItems;
			pd.m_BrowserEngine = m_BrowserEngine;
			pd.m_MainForm = this;
			pd.m_bFilesArePreviousVersions = true;
			pd.ShowDialog();
			pd.Dispose();
		}


		private void DoPreview(System.Windows.Forms.ListView.SelectedListViewItemCollection nodes)
		{
			ShellIconManager sim = new ShellIconManager();

			BaseTreeNode btn = (BaseTreeNode)FolderTreeView.SelectedNode;
			// The tree's FullPath uses "\" as the separator, so it forms the server path of the
			// selected folder.
			string szCurrentRestoreFolder = btn.FullPath + "\\";
			bool bFinish=false;
			// Folders in the selection are skipped. Only file entries can be previewed.
			for(int i=0;i!=nodes.Count;i++)
			{
				DDSListViewItem lvi = (DDSListViewItem)nodes[i];
				if(lvi.m_bfe.EntryType==BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE)
				{
					// This is a file; restore it to the temp folder:
					BaseFileFolderEntry li = (BaseFileFolderEntry)lvi.m_bfe;
					Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
					string szTempFilename;
					// Creation and modified times are passed as DateTime tick counts in string
					// form.
					if(!AskClientServiceToRestoreFileAsPreview(li.m_szHostDDSName, szCurrentRestoreFolder + li.m_szName, li.m_szBackupTime, li.m_dtCreated.Ticks.ToString(), li.m_dtLastModified.Ticks.ToString(), "", out szTempFilename, out bFinish))
					{
						Cursor.Current = System.Windows.Forms.Cursors.Default;

						// If True was returned, the user has finished trying to view files in error file versions
						if(bFinish)
						{
							// Bail out for now..
							return;
						}
					}
					else
					{
						// Each preview path is recorded so it is deleted when the window closes.
						m_alTempPreviewPathnames.Add(szTempFilename);

						// Ask the shell window to view szTempFilename
						sim.DoShellExecute(this.Handle, szTempFilename);

						Cursor.Current = System.Windows.Forms.Cursors.Default;
					}
				}
			}
		}

		public bool AskClientServiceToRestoreFileAsPreview(string szDDSIP, string szFullDDSPathname, string szBackupDate, string szCreatedTicks, string szLastModifiedTicks, string szTargetPathname, out string szTempFilename, out bool bFinish)
		{
			// Result from restore process
			bool restoreFileSuccessful = false;

			bFinish = false;

			szTempFilename = "";
					
			// An empty target path means the file is restored to the user's temp folder, and the
			// resulting path is returned through szTempFilename.
			restoreFileSuccessful = m_BrowserEngine.RestoreRemoteFile(
				this.m_peerServices,												// .NET DDS Peer Services
				szDDSIP,															// DDS server IP RE: Primary file entry - not current DDS server, but the one that actually has the file
				szFullDDSPathname,													// full DDS path name of the file
				szBackupDate,														// The backup time of this file instance
				szCreatedTicks,
				szLastModifiedTicks,
				"",																	// the path where the file will be restored to; if "" then restore to the user's %TEMP%
				true,																// its a preview
				out szTempFilename													// } return path names
				);
						
			if(restoreFileSuccessful)
			{
				// REMAP TEMP PATH TO REAL PATH
				int iDirPos = szTempFilename.LastIndexOf("\\");
				if(iDirPos!=-1)
				{
					szTempFilename = m_szOriginalPath + szTempFilename.Substring(iDirPos);
				}
			}
			else
			{
				Cursor.Current = System.Windows.Forms.Cursors.Default;
			
				string szError;
				szError = "An error occurred whilst attempting to preview the file:\n\n";
				szError += szFullDDSPathname;
				szError += ".\n\n";
				szError += szTempFilename;
				szError += "\n\nContinue previewing files?";
				string szCaption = "Preview error";
				MessageBoxButtons buttons = MessageBoxButtons.YesNo;
				System.Windows.Forms.DialogResult result = MessageBox.Show(
					this,
					szError,
					szCaption,
					buttons,
					MessageBoxIcon.Error,
					MessageBoxDefaultButton.Button1);

				
				// bFinish is true only when the user declines to continue after a failure. It is
				// always false on success.
				bFinish = (result==DialogResult.No);
			}

			return restoreFileSuccessful;
		}

		private void FolderContentsListView_DoubleClick(object sender, System.EventArgs e)
		{
			BaseTreeNode btn = (BaseTreeNode)FolderTreeView.SelectedNode;
			// This assumes a double-click always has a selected item.
			DDSListViewItem li = (DDSListViewItem)FolderContentsListView.SelectedItems[0];
			if(li.m_bfe.EntryType ==
				BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR)
			{
				// Check we have folder permissions, bail out if not
				string sFullLocalPath = m_szOriginalPath + "\\" + li.Text;
				// Folder access is checked without the existence test, so only an access-denied
				// result blocks navigation.
				if(!CheckFolderPermissions(sFullLocalPath, false))
				{
					MessageBox.Show("You do not have permissions to access this folder.","Network Backup");
					return;
				}

				if(btn!=null)
				{
					foreach(TreeNode subNode in btn.Nodes)
					{
						if(subNode.Text == li.Text)
						{
							// Setting SelectedNode fires AfterSelect, which loads and lists the
							// subfolder. The local path is extended only when a matching child
							// node exists.
							FolderTreeView.SelectedNode = subNode;
							this.m_szOriginalPath = m_szOriginalPath + "\\" + li.Text;
						}
					}
				}
			}
			else
			{
				DoPreview(FolderContentsListView.SelectedItems);
			}
		}

		private void FileVersionsListView_DoubleClick(object sender, System.EventArgs e)
		{
			DoPreview(FileVersionsListView.SelectedItems);
		}

		private void FolderContentsListView_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			DDSListViewItem li = (DDSListViewItem)this.FolderContentsListView.GetItemAt(e.X, e.Y);
			if(li!=null)
			{
				if(li.m_bfe.m_szName!=null)
				{
					// The tip is set again only when the name under the mouse changes, not on
					// every mouse move.
					if(li.m_bfe.m_szName!=m_FCToolTip.GetToolTip(this.FolderContentsListView))
					{
						m_FCToolTip.SetToolTip(this.FolderContentsListView, li.m_bfe.m_szName);
					}
				}
				else
				{
					m_FCToolTip.SetToolTip(this.FolderContentsListView, "");
				}
			}
			else
			{
				m_FCToolTip.SetToolTip(this.FolderContentsListView, "");
			}
		}

		private void FolderContentsListView_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(e.Button==System.Windows.Forms.MouseButtons.Right)
			{
				// Get selected node:
				DDSListViewItem li = (DDSListViewItem)this.FolderContentsListView.GetItemAt(e.X, e.Y);
				if(li!=null)
				{
					if(li.m_bfe.EntryType==BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR)
					{
						// Item 0 is Preview. It is disabled when right-clicking a folder, since
						// only files can be previewed.
						FolderContentsContextMenu.MenuItems[0].Enabled = false;
					}
					else
					{
						FolderContentsContextMenu.MenuItems[0].Enabled = true;
					}
				}
			}
		}

		private void m_BackLinkLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			BaseTreeNode btn = (BaseTreeNode)FolderTreeView.SelectedNode;
			// The root guard keeps the user from going above the starting folder. Each step up
			// also trims one segment from m_szOriginalPath, keeping it in step with the tree.
			if(!btn.Equals(this.m_btnRootTreeNode))
			{
                int iDirPos = this.m_szOriginalPath.LastIndexOf("\\");
				this.m_szOriginalPath = this.m_szOriginalPath.Substring(0,iDirPos);
				FolderTreeView.SelectedNode = btn.Parent;
			}
		}

		private void FolderContentsListView_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
		{
			// Determine if clicked column is already the column that is being sorted.
			if ( e.Column == m_lvwColumnSorterFC.SortColumn )
			{
				// Reverse the current sort direction for this column.
				if (m_lvwColumnSorterFC.Order == System.Windows.Forms.SortOrder.Ascending)
				{
					m_lvwColumnSorterFC.Order = System.Windows.Forms.SortOrder.Descending;
				}
				else
				{
					m_lvwColumnSorterFC.Order = System.Windows.Forms.SortOrder.Ascending;
				}
			}
			else
			{
				// Set the column number that is to be sorted; default to ascending.
				m_lvwColumnSorterFC.SortColumn = e.Column;
				m_lvwColumnSorterFC.Order = System.Windows.Forms.SortOrder.Ascending;
			}

			// Perform the sort with these new sort options.
			this.FolderContentsListView.Sort();
		}

		private void FileVersionsListView_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
		{
			// Determine if clicked column is already the column that is being sorted.
			if ( e.Column == m_lvwColumnSorterFV.SortColumn )
			{
				// Reverse the current sort direction for this column.
				if (m_lvwColumnSorterFV.Order == System.Windows.Forms.SortOrder.Ascending)
				{
					m_lvwColumnSorterFV.Order = System.Windows.Forms.SortOrder.Descending;
				}
				else
				{
					m_lvwColumnSorterFV.Order = System.Windows.Forms.SortOrder.Ascending;
				}
			}
			else
			{
				// Set the column number that is to be sorted; default to ascending.
				m_lvwColumnSorterFV.SortColumn = e.Column;
				m_lvwColumnSorterFV.Order = System.Windows.Forms.SortOrder.Ascending;
			}

			// Perform the sort with these new sort options.
			this.FileVersionsListView.Sort();
		}

		private bool CheckFolderPermissions(string szPath, bool bCheckExists)
		{
			// Status 0 means access, 5 means access denied, and 2 or 3 mean the path is not found
			// or invalid.
			uint iStatus = m_iop.CheckDirectoryAccess(szPath, "");

			if(iStatus==0)
			{
				return true;
			} 
			else if(iStatus==5)
			{
				// access denied
				return false;
			} 
			else if(bCheckExists)
			{
				// Only the top-level check asks about existence. Any other nonzero status counts
				// as allowed.
				if(iStatus==2 || iStatus==3)
				{
					// Path not found or invalid path
					return false;
				}
				return true;
			}
			
			// bCheckExists==false; so we don't care about validity
			return true;
		}

		private void Form1_Resize(object sender, System.EventArgs e)
		{
			System.Windows.Forms.Control pCtrl = (System.Windows.Forms.Control)sender;

			// The layout is built-in via code for the Form because its resizable
			DoControlsLayout(pCtrl.Width, pCtrl.Height);

			if(m_bShowOnResize)
			{
				// Reset
				m_bShowOnResize = false;

				// Display it now
				this.Visible = true;
			}
		}

		private void DoControlsLayout(int iX, int iY)
		{
			if(m_bDirectoryMode)
			{
				// All widths leave a 40-pixel margin inside the form width.
				this.m_PathLabel.Width = this.FileVersionsListView.Width = iX - 40;
				this.HeadingLabel.Width = this.FolderContentsListView.Width = iX - 40;

				// FolderContentsListView gap to FileVersionsListView
				int iDeltaFCFV = this.FileVersionsListView.Top - (this.FolderContentsListView.Top + this.FolderContentsListView.Height);
				//  use a fixed gap
				iDeltaFCFV = 8;

				// In directory mode the versions list keeps its height and stays 40 pixels above
				// the bottom, and the contents list takes the space above it with a fixed 8-pixel
				// gap. For example, with a height of 400, a versions height of 112 and a contents
				// top of 56, the versions top is 248 and the contents height is 248 - 8 - 56 =
				// 184.
				int iMinusFromBottom = iY - 40 - this.FileVersionsListView.Height;

				int iNewFCLVHeight = iMinusFromBottom - iDeltaFCFV - this.FolderContentsListView.Top;
				this.FolderContentsListView.Height = iNewFCLVHeight;
				this.FileVersionsListView.Top = iMinusFromBottom;
			}
			else
			{
				this.m_PathLabel.Width = this.HeadingLabel.Width = this.FileVersionsListView.Width = iX - 40;
				// In file mode only the versions list stretches, down to 40 pixels above the
				// bottom.
				this.FileVersionsListView.Height = iY - 40 - this.FileVersionsListView.Top;
			}
		}
	}
}
