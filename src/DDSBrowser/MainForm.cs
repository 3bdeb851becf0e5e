/*
 * Main window of a browser for backed-up files. The left pane is a tree of computers, drives and
 * folders. The top right list shows the selected folder's latest file versions, and the list below
 * shows the selected file's earlier versions. Tree nodes are filled lazily: expanding or selecting
 * a node builds a backslash path from its ancestors, asks the BrowserEngine for tag=value folder
 * text, and ParseRawFolderData turns that text into child nodes and BaseFolderEntry objects cached
 * on the node. Restore, delete and properties pass the selected items, the selected node, the
 * engine and the peer services to separate dialogs. Preview sends a job string to a helper over
 * IPC and opens the restored temp copy through the shell.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using DDSClientServices;
using ShellFileVersionsApp;
using DeleteConfirmDlg = ShellFileVersionsApp.SFVADeleteConfirmDlg;
using BrowserDirectoryPickerDlg = IxdaDor.FolderPickerDlg;


namespace DDSBrowser
{
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TreeView FolderTreeView;
		private System.Windows.Forms.Splitter splitter1;
		private System.Windows.Forms.Panel FolderContentsPanel;
		private System.Windows.Forms.ListView FolderContentsListView;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem fileMenuItem;
		private System.Windows.Forms.MenuItem editMenuItem;
		private System.Windows.Forms.MenuItem deletemenuItem;
		private System.Windows.Forms.MenuItem viewMenuItem;
		private System.Windows.Forms.MenuItem refreshMenuItem;
		private System.Windows.Forms.MenuItem restoretMenuItem;
		private System.Windows.Forms.MenuItem helpMenuItem;
		private System.Windows.Forms.MenuItem aboutMenuItem;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Splitter splitter2;
		private System.Windows.Forms.ListView FileVersionsListView;

		private System.Windows.Forms.ContextMenu FolderContentsContextMenu;
		private System.Windows.Forms.MenuItem FCC_menuRestore;
		private System.Windows.Forms.MenuItem FCC_menuProperties;
		private System.Windows.Forms.SaveFileDialog RestoreSaveFileDialog;

		private System.Windows.Forms.ContextMenu FileVersionsContextMenu;
		private System.Windows.Forms.MenuItem FVCMRestoreMenuItem;
		private System.Windows.Forms.MenuItem FVCMPropertiesMenuItem;
		private System.Windows.Forms.MenuItem FFC_menuDelete;

		/// <summary>
		/// Tree images by index: 0 folder, 1 root, 2 computer, 3 drive, in the order
		/// InitializeImages adds them. InitializeFolderTree and ParseRawFolderData assign these
		/// indices by number.
		/// </summary>
		private System.Windows.Forms.ImageList m_TreeViewImageList;
		/// <summary>
		/// Shared by both list views: 0 folder, 1 generic file, 2 computer, 3 drive, followed by
		/// shell icons that m_shellIconManager appends on demand. The first four indices therefore
		/// have to stay in this order.
		/// </summary>
		private System.Windows.Forms.ImageList m_FolderContentsImageList;

		/// <summary>
		/// Source of folder data for every tree node. It is started in the constructor, refreshed
		/// from the View menu and stopped in MainForm_Closing.
		/// </summary>
		private DDSClientServices.BrowserEngine m_BrowserEngine = new DDSClientServices.BrowserEngine();

		private System.Windows.Forms.ImageList m_FileVersionsImageList;

		/// <summary>
		/// Paths of preview copies opened through the shell. They are not deleted right after
		/// opening but only in MainForm_Closing.
		/// </summary>
		private System.Collections.ArrayList m_alTempPreviewPathnames = new System.Collections.ArrayList();

		/// <summary>
		/// Initialised with this computer's name in InitPeerServices, then handed to every restore
		/// and delete progress dialog.
		/// </summary>
		DDSClientServices.DDSClientPeerRemotingServices m_peerServices = new DDSClientServices.DDSClientPeerRemotingServices();

		/// <summary>
		/// Attached as ListViewItemSorter in the Initialize...View methods. The column-click
		/// handlers change the column and order and then re-sort.
		/// </summary>
		private ListViewColumnSorter m_lvwColumnSorterFC = new ListViewColumnSorter(true);
		private ListViewColumnSorter m_lvwColumnSorterFV = new ListViewColumnSorter(false);

		private MenuItem FVCMDeleteMenuItem;
		private MenuItem FVCMPreviewMenuItem;
		private MenuItem FCC_MenuPreview;

		private MenuItem menuItem1;
		private MenuItem menuItem2;

		/// <summary>
		/// Maps a file name to an icon index in m_FolderContentsImageList. Callers ask
		/// GetIconForThisFile first and call AddIcon only when it returns false.
		/// </summary>
		private ShellIconManager m_shellIconManager = new ShellIconManager();
		private MenuItem menuItem3;
		/// <summary>
		/// Set when peer services fail to start, so that OnLoad exits the application instead of
		/// building a window.
		/// </summary>
		private bool m_bAppExit = false;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// If peer services fail to start, the constructor returns before the engine starts or
			// any images load. Application.Run is still called with this form, so OnLoad exits.
			if( !InitPeerServices() )
			{
				m_bAppExit = true;
				return;
			}

			// Reached only after peer services came up. InitializeImages runs here, before OnLoad
			// builds the tree, because the tree and the list views refer to the image indices it
			// creates.
			m_BrowserEngine.Start();

			InitializeImages();
		}

		bool InitPeerServices()
		{
			// Peer services are initialised under this computer's own name. The same name later
			// goes to each RestoreProgressDlg as m_szComputerName.
			string szThisMachineName = SystemInformation.ComputerName;
			string szError = "";
			if( !m_peerServices.Init( szThisMachineName, ref szError ) )
			{
				System.Windows.Forms.MessageBox.Show( "Failed to initialise remoting services.\r\n\r\nIs the DDS Client service started on this machine?" );
				return false;
			}
			return true;
		}

		private void InitializeImages()
		{
			System.IO.Stream input;
			System.Drawing.Bitmap bmp;

			// Each resource stream is read into a Bitmap and appended, so the Add order fixes the
			// image indices used elsewhere. A missing resource name yields a null stream, and the
			// Bitmap constructor then throws.
			input = GetType().Assembly.GetManifestResourceStream("DDSBrowser.FolderOpen.gif");
			bmp = new System.Drawing.Bitmap( input );
			m_TreeViewImageList.Images.Add( bmp );
			input.Close();

			input = GetType().Assembly.GetManifestResourceStream("DDSBrowser.RootIcon.gif");
			bmp = new System.Drawing.Bitmap( input );
			m_TreeViewImageList.Images.Add( bmp );
			input.Close();

			input = GetType().Assembly.GetManifestResourceStream("DDSBrowser.MachineIcon.gif");
			bmp = new System.Drawing.Bitmap( input );
			m_TreeViewImageList.Images.Add( bmp );
			input.Close();

			input = GetType().Assembly.GetManifestResourceStream("DDSBrowser.DriveIcon.gif");
			bmp = new System.Drawing.Bitmap( input );
			m_TreeViewImageList.Images.Add( bmp );
			input.Close();

			FolderTreeView.ImageList = m_TreeViewImageList;
			// Nodes that never set their own ImageIndex, which are the ordinary folders, fall back
			// to index 0.
			FolderTreeView.ImageIndex = 0;

			// Same order as the tree list for folder, computer and drive. Index 1 here is the
			// generic file image rather than the root icon.
			input = GetType().Assembly.GetManifestResourceStream("DDSBrowser.FolderOpen.gif");
			bmp = new System.Drawing.Bitmap( input );
			m_FolderContentsImageList.Images.Add( bmp );
			input.Close();

			input = GetType().Assembly.GetManifestResourceStream("DDSBrowser.GeneralFile.gif");
			bmp = new System.Drawing.Bitmap( input );
			m_FolderContentsImageList.Images.Add( bmp );
			input.Close();

			input = GetType().Assembly.GetManifestResourceStream("DDSBrowser.MachineIcon.gif");
			bmp = new System.Drawing.Bitmap( input );
			m_FolderContentsImageList.Images.Add( bmp );
			input.Close();

			input = GetType().Assembly.GetManifestResourceStream("DDSBrowser.DriveIcon.gif");
			bmp = new System.Drawing.Bitmap( input );
			m_FolderContentsImageList.Images.Add( bmp );
			input.Close();

			FolderContentsListView.SmallImageList = m_FolderContentsImageList;
			// The versions list shares this image list, so a shell icon added while filling one
			// view is a valid index in the other.
			FileVersionsListView.SmallImageList = m_FolderContentsImageList;
		}

		private void InitializeFolderTree()
		{
			// Rebuilding discards every machine, drive and folder node together with the contents
			// cached on it.
			FolderTreeView.Nodes.Clear();
			
			// The root's text becomes the first segment of every path that PopulateTreeNodes sends
			// to the engine, for example $ROOT\PC1\C:\Docs.
			BaseTreeNode xpnRootNode = new BaseTreeNode( "$ROOT" );
			xpnRootNode.m_tntType = BaseTreeNode.TREENODE_TYPE.TNT_ROOT;

			xpnRootNode.SelectedImageIndex = xpnRootNode.ImageIndex = 1;

			FolderTreeView.Nodes.Add( xpnRootNode );

			// Placeholder child that makes the tree show an expand button. ParseRawFolderData
			// clears it when the node is first populated.
			BaseTreeNode xpnDummyChildNode = new BaseTreeNode( "" );
			xpnRootNode.Nodes.Add( xpnDummyChildNode );
		}

		private void InitializeFolderContentsView()
		{
			ColumnHeader columnHeader = new ColumnHeader();
			// The column order must match the four strings built in FolderTreeView_AfterSelect.
			// The double-click handler reads the entry type back from sub-item 2.
			columnHeader.Text = "Name (latest version)";
			columnHeader.Width = 200;
			FolderContentsListView.Columns.Add( columnHeader );

			columnHeader = new ColumnHeader();
			columnHeader.Text = "Size";
			columnHeader.Width = 70;
			columnHeader.TextAlign = HorizontalAlignment.Right;
			FolderContentsListView.Columns.Add( columnHeader );

			columnHeader = new ColumnHeader();
			columnHeader.Text = "Type";
			columnHeader.Width = 120;
			FolderContentsListView.Columns.Add( columnHeader );

			columnHeader = new ColumnHeader();
			columnHeader.Text = "Date Modified";
			columnHeader.Width = 100;
			FolderContentsListView.Columns.Add( columnHeader );

			FolderContentsListView.View = View.Details;

			// Replaces the designer's plain ascending sort with the column sorter that the
			// column-click handler drives.
			FolderContentsListView.ListViewItemSorter = m_lvwColumnSorterFC;
		}

		private void InitializeFileVersionsView()
		{
			ColumnHeader columnHeader = new ColumnHeader();
			// Three columns matching the name, size and date strings in PopulateFileVersionsList.
			// This list has no Type column.
			columnHeader.Text = "Name (previous versions)";
			columnHeader.Width = 200;
			FileVersionsListView.Columns.Add( columnHeader );

			columnHeader = new ColumnHeader();
			columnHeader.Text = "Size";
			columnHeader.Width = 70;
			columnHeader.TextAlign = HorizontalAlignment.Right;
			FileVersionsListView.Columns.Add( columnHeader );

			columnHeader = new ColumnHeader();
			columnHeader.Text = "Date Modified";
			columnHeader.Width = 100;
			FileVersionsListView.Columns.Add( columnHeader );

			FileVersionsListView.View = View.Details;

			FileVersionsListView.ListViewItemSorter = m_lvwColumnSorterFV;
		}

		/// <summary>
		/// Adds a top-level node, with a placeholder child, for every active server name not
		/// already shown at the top level. The loop body runs once. With bInstant false, the method
		/// then blocks the calling thread for three seconds.
		/// </summary>
		private void EnumerateCurrentServers( bool bInstant )
		{
			for( int nCount=0; nCount != 1; nCount++ )
			{
				string [] aszServerNames = null;
			
				if( m_BrowserEngine.GetActiveServers( ref aszServerNames ) )
				{
					if( aszServerNames != null )
					{
						for( int i=0; i != aszServerNames.Length; i++ )
						{
							string szServer = aszServerNames[i];
							
							// look for this machine in the current list
							bool bFound = false;
							// Only top-level nodes are searched, matching by exact text.
							TreeNodeCollection nodes = FolderTreeView.Nodes;
							foreach( TreeNode tn in nodes )
							{
								// compare the name of the machine
								if( tn.Text == szServer )
								{
									bFound = true;
									break;
								}
							}
							if( !bFound )
							{
								BaseTreeNode xpnNode = new BaseTreeNode( szServer );
								FolderTreeView.Nodes.Add( xpnNode );

								BaseTreeNode xpnDummyChildNode = new BaseTreeNode( "" );
								xpnNode.Nodes.Add( xpnDummyChildNode );
							}
						}
					}
				}
				if( bInstant )
				{
					return;
				}
				System.Threading.Thread.Sleep( 3000 );
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null ) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		protected override void OnLoad( EventArgs e )
		{
			// Returning before base.OnLoad skips the Load event as well as the tree and column
			// setup for a form that is exiting.
			if( m_bAppExit )
			{
				System.Windows.Forms.Application.Exit();
				return;
			}

			base.OnLoad ( e );
			// The tree and columns are built here rather than in the constructor, so they exist
			// only on a form that passed the peer services check.
			InitializeFolderTree();
			InitializeFolderContentsView();
			InitializeFileVersionsView();
		}

		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager( typeof( MainForm ) );
			this.FolderTreeView = new System.Windows.Forms.TreeView();
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.FolderContentsPanel = new System.Windows.Forms.Panel();
			this.FileVersionsListView = new System.Windows.Forms.ListView();
			this.splitter2 = new System.Windows.Forms.Splitter();
			this.FolderContentsListView = new System.Windows.Forms.ListView();
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.fileMenuItem = new System.Windows.Forms.MenuItem();
			this.restoretMenuItem = new System.Windows.Forms.MenuItem();
			this.editMenuItem = new System.Windows.Forms.MenuItem();
			this.deletemenuItem = new System.Windows.Forms.MenuItem();
			this.viewMenuItem = new System.Windows.Forms.MenuItem();
			this.refreshMenuItem = new System.Windows.Forms.MenuItem();
			this.helpMenuItem = new System.Windows.Forms.MenuItem();
			this.aboutMenuItem = new System.Windows.Forms.MenuItem();
			this.FileVersionsContextMenu = new System.Windows.Forms.ContextMenu();
			this.FVCMPreviewMenuItem = new System.Windows.Forms.MenuItem();
			this.FVCMRestoreMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.FVCMDeleteMenuItem = new System.Windows.Forms.MenuItem();
			this.FVCMPropertiesMenuItem = new System.Windows.Forms.MenuItem();
			this.m_TreeViewImageList = new System.Windows.Forms.ImageList( this.components );
			this.RestoreSaveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.FolderContentsContextMenu = new System.Windows.Forms.ContextMenu();
			this.FCC_MenuPreview = new System.Windows.Forms.MenuItem();
			this.FCC_menuRestore = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.FFC_menuDelete = new System.Windows.Forms.MenuItem();
			this.FCC_menuProperties = new System.Windows.Forms.MenuItem();
			this.m_FileVersionsImageList = new System.Windows.Forms.ImageList( this.components );
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.m_FolderContentsImageList = new System.Windows.Forms.ImageList( this.components );
			this.FolderContentsPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// FolderTreeView
			// 
			this.FolderTreeView.BackColor = System.Drawing.SystemColors.Window;
			this.FolderTreeView.Dock = System.Windows.Forms.DockStyle.Left;
			this.FolderTreeView.HideSelection = false;
			this.FolderTreeView.ImageIndex = -1;
			this.FolderTreeView.Location = new System.Drawing.Point( 0, 0 );
			this.FolderTreeView.Name = "FolderTreeView";
			this.FolderTreeView.SelectedImageIndex = -1;
			this.FolderTreeView.Size = new System.Drawing.Size( 224, 470 );
			this.FolderTreeView.Sorted = true;
			this.FolderTreeView.TabIndex = 0;
			this.FolderTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler( this.FolderTreeView_AfterSelect );
			this.FolderTreeView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler( this.FolderTreeView_BeforeExpand );
			// 
			// splitter1
			// 
			this.splitter1.Location = new System.Drawing.Point( 224, 0 );
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size( 3, 470 );
			this.splitter1.TabIndex = 1;
			this.splitter1.TabStop = false;
			// 
			// FolderContentsPanel
			// 
			this.FolderContentsPanel.Controls.Add( this.FileVersionsListView );
			this.FolderContentsPanel.Controls.Add( this.splitter2 );
			this.FolderContentsPanel.Controls.Add( this.FolderContentsListView );
			this.FolderContentsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.FolderContentsPanel.Location = new System.Drawing.Point( 227, 0 );
			this.FolderContentsPanel.Name = "FolderContentsPanel";
			this.FolderContentsPanel.Size = new System.Drawing.Size( 573, 470 );
			this.FolderContentsPanel.TabIndex = 2;
			// 
			// FileVersionsListView
			// 
			this.FileVersionsListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.FileVersionsListView.BackColor = System.Drawing.SystemColors.Window;
			this.FileVersionsListView.ContextMenu = this.FileVersionsContextMenu;
			this.FileVersionsListView.Location = new System.Drawing.Point( 0, 315 );
			this.FileVersionsListView.MultiSelect = false;
			this.FileVersionsListView.Name = "FileVersionsListView";
			this.FileVersionsListView.Size = new System.Drawing.Size( 573, 155 );
			this.FileVersionsListView.TabIndex = 2;
			this.FileVersionsListView.DoubleClick += new System.EventHandler( this.FileVersionsListView_DoubleClick );
			this.FileVersionsListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler( this.FileVersionsListView_ColumnClick );
			// 
			// splitter2
			// 
			this.splitter2.Dock = System.Windows.Forms.DockStyle.Top;
			this.splitter2.Location = new System.Drawing.Point( 0, 312 );
			this.splitter2.Name = "splitter2";
			this.splitter2.Size = new System.Drawing.Size( 573, 3 );
			this.splitter2.TabIndex = 1;
			this.splitter2.TabStop = false;
			// 
			// FolderContentsListView
			// 
			this.FolderContentsListView.BackColor = System.Drawing.SystemColors.Window;
			this.FolderContentsListView.ContextMenu = this.FolderContentsContextMenu;
			this.FolderContentsListView.Dock = System.Windows.Forms.DockStyle.Top;
			this.FolderContentsListView.HideSelection = false;
			this.FolderContentsListView.Location = new System.Drawing.Point( 0, 0 );
			this.FolderContentsListView.Name = "FolderContentsListView";
			this.FolderContentsListView.Size = new System.Drawing.Size( 573, 312 );
			this.FolderContentsListView.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.FolderContentsListView.TabIndex = 0;
			this.FolderContentsListView.DoubleClick += new System.EventHandler( this.FolderContentsListView_DoubleClick );
			this.FolderContentsListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler( this.FolderContentsListView_ColumnClick );
			this.FolderContentsListView.SelectedIndexChanged += new System.EventHandler( this.FolderContentsListView_SelectedIndexChanged );
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange( new System.Windows.Forms.MenuItem[] {
            this.fileMenuItem,
            this.editMenuItem,
            this.viewMenuItem,
            this.helpMenuItem} );
			// 
			// fileMenuItem
			// 
			this.fileMenuItem.Index = 0;
			this.fileMenuItem.MenuItems.AddRange( new System.Windows.Forms.MenuItem[] {
            this.restoretMenuItem,
            this.menuItem3} );
			this.fileMenuItem.Text = "&File";
			// 
			// restoretMenuItem
			// 
			this.restoretMenuItem.Enabled = false;
			this.restoretMenuItem.Index = 0;
			this.restoretMenuItem.Text = "&Restore...";
			this.restoretMenuItem.Visible = false;
			// 
			// editMenuItem
			// 
			this.editMenuItem.Index = 1;
			this.editMenuItem.MenuItems.AddRange( new System.Windows.Forms.MenuItem[] {
            this.deletemenuItem} );
			this.editMenuItem.Text = "&Edit";
			this.editMenuItem.Visible = false;
			// 
			// deletemenuItem
			// 
			this.deletemenuItem.Enabled = false;
			this.deletemenuItem.Index = 0;
			this.deletemenuItem.Text = "&Delete...";
			// 
			// viewMenuItem
			// 
			this.viewMenuItem.Index = 2;
			this.viewMenuItem.MenuItems.AddRange( new System.Windows.Forms.MenuItem[] {
            this.refreshMenuItem} );
			this.viewMenuItem.Text = "&View";
			// 
			// refreshMenuItem
			// 
			this.refreshMenuItem.Index = 0;
			this.refreshMenuItem.Text = "&Refresh";
			this.refreshMenuItem.Click += new System.EventHandler( this.refreshMenuItem_Click );
			// 
			// helpMenuItem
			// 
			this.helpMenuItem.Index = 3;
			this.helpMenuItem.MenuItems.AddRange( new System.Windows.Forms.MenuItem[] {
            this.aboutMenuItem} );
			this.helpMenuItem.Text = "&Help";
			// 
			// aboutMenuItem
			// 
			this.aboutMenuItem.Index = 0;
			this.aboutMenuItem.Text = "&About...";
			this.aboutMenuItem.Click += new System.EventHandler( this.aboutMenuItem_Click );
			// 
			// FileVersionsContextMenu
			// 
			this.FileVersionsContextMenu.MenuItems.AddRange( new System.Windows.Forms.MenuItem[] {
            this.FVCMPreviewMenuItem,
            this.FVCMRestoreMenuItem,
            this.menuItem2,
            this.FVCMDeleteMenuItem,
            this.FVCMPropertiesMenuItem} );
			// 
			// FVCMPreviewMenuItem
			// 
			this.FVCMPreviewMenuItem.Index = 0;
			this.FVCMPreviewMenuItem.Text = "Preview...";
			this.FVCMPreviewMenuItem.Click += new System.EventHandler( this.FVCMPreviewMenuItem_Click );
			// 
			// FVCMRestoreMenuItem
			// 
			this.FVCMRestoreMenuItem.Index = 1;
			this.FVCMRestoreMenuItem.Text = "Restore...";
			this.FVCMRestoreMenuItem.Click += new System.EventHandler( this.FVCMRestoreMenuItem_Click );
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 2;
			this.menuItem2.Text = "-";
			// 
			// FVCMDeleteMenuItem
			// 
			this.FVCMDeleteMenuItem.Index = 3;
			this.FVCMDeleteMenuItem.Text = "Delete...";
			this.FVCMDeleteMenuItem.Click += new System.EventHandler( this.FVCMDeleteMenuItem_Click );
			// 
			// FVCMPropertiesMenuItem
			// 
			this.FVCMPropertiesMenuItem.Index = 4;
			this.FVCMPropertiesMenuItem.Text = "Properties...";
			this.FVCMPropertiesMenuItem.Click += new System.EventHandler( this.FVCMPropertiesMenuItem_Click );
			// 
			// m_TreeViewImageList
			// 
			this.m_TreeViewImageList.ImageSize = new System.Drawing.Size( 16, 16 );
			this.m_TreeViewImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// RestoreSaveFileDialog
			// 
			this.RestoreSaveFileDialog.FileName = "here";
			this.RestoreSaveFileDialog.OverwritePrompt = false;
			// 
			// FolderContentsContextMenu
			// 
			this.FolderContentsContextMenu.MenuItems.AddRange( new System.Windows.Forms.MenuItem[] {
            this.FCC_MenuPreview,
            this.FCC_menuRestore,
            this.menuItem1,
            this.FFC_menuDelete,
            this.FCC_menuProperties} );
			// 
			// FCC_MenuPreview
			// 
			this.FCC_MenuPreview.Index = 0;
			this.FCC_MenuPreview.Text = "Preview...";
			this.FCC_MenuPreview.Click += new System.EventHandler( this.FCC_MenuPreview_Click );
			// 
			// FCC_menuRestore
			// 
			this.FCC_menuRestore.Index = 1;
			this.FCC_menuRestore.Text = "Restore...";
			this.FCC_menuRestore.Click += new System.EventHandler( this.FCC_menuRestore_Click );
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 2;
			this.menuItem1.Text = "-";
			// 
			// FFC_menuDelete
			// 
			this.FFC_menuDelete.Index = 3;
			this.FFC_menuDelete.Text = "Delete...";
			this.FFC_menuDelete.Click += new System.EventHandler( this.FFC_menuDelete_Click );
			// 
			// FCC_menuProperties
			// 
			this.FCC_menuProperties.Index = 4;
			this.FCC_menuProperties.Text = "Properties...";
			this.FCC_menuProperties.Click += new System.EventHandler( this.FCC_menuProperties_Click );
			// 
			// m_FileVersionsImageList
			// 
			this.m_FileVersionsImageList.ImageSize = new System.Drawing.Size( 16, 16 );
			this.m_FileVersionsImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 1;
			this.menuItem3.Text = "E&xit";
			this.menuItem3.Click += new System.EventHandler( this.menuItem3_Click );
			// 
			// m_FolderContentsImageList
			// 
			this.m_FolderContentsImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.m_FolderContentsImageList.ImageSize = new System.Drawing.Size( 16, 16 );
			this.m_FolderContentsImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.ClientSize = new System.Drawing.Size( 800, 470 );
			this.Controls.Add( this.FolderContentsPanel );
			this.Controls.Add( this.splitter1 );
			this.Controls.Add( this.FolderTreeView );
			this.Icon = ( (System.Drawing.Icon)( resources.GetObject( "$this.Icon" ) ) );
			this.Menu = this.mainMenu;
			this.Name = "MainForm";
			this.Text = "TelroLin LANBak Explorer 2.0";
			this.Closing += new System.ComponentModel.CancelEventHandler( this.MainForm_Closing );
			this.FolderContentsPanel.ResumeLayout( false );
			this.ResumeLayout( false );
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{ 
			// Without this policy Thread.CurrentPrincipal is not a WindowsPrincipal, and the casts
			// on the next two lines would throw.
			System.AppDomain.CurrentDomain.SetPrincipalPolicy( System.Security.Principal.PrincipalPolicy.WindowsPrincipal );
			System.Security.Principal.WindowsPrincipal wp = (System.Security.Principal.WindowsPrincipal)System.Threading.Thread.CurrentPrincipal;
			System.Security.Principal.WindowsIdentity wi = (System.Security.Principal.WindowsIdentity)wp.Identity;

			// Membership in either role is enough. A user in neither gets a message, and the
			// process ends before any form is created.
			bool bUserIsAdmin = wp.IsInRole( System.Security.Principal.WindowsBuiltInRole.Administrator );
			bool bUserIsBackupOp = wp.IsInRole( System.Security.Principal.WindowsBuiltInRole.BackupOperator );

			if( !bUserIsAdmin && !bUserIsBackupOp )
			{
				MessageBox.Show( "You must be an Administrator or Backup Operator to use this application.", "Network Backup" );
				return;
			}

			// We need to establish whether the user is running NT4. If this the case we need to
			// inform him of the consequences of this.
			System.OperatingSystem os = System.Environment.OSVersion;

			// A platform of Win32NT with major version 4 or lower counts as NT4. Users there get a
			// warning, but the application still starts.
			bool bRunningNT4 = ( os.Platform == System.PlatformID.Win32NT && os.Version.Major <= 4 );

			if( bRunningNT4 )
			{
				MessageBox.Show( "NT4 detected.\r\n\r\nImportant: You will only be able to restore files backed-up from other NT4 machines\r\nif you run LANBak Explorer on this computer.\r\n\r\nTo be able to restore all files, you must run LANBak Explorer on an XP, Windows 2000 or Windows 2003 computer." );
			}

			Application.Run( new MainForm() );
		}

		private void MainForm_Closing( object sender, System.ComponentModel.CancelEventArgs e )
		{
			// The engine is stopped first. Every recorded preview copy is then deleted; a file
			// that cannot be deleted is skipped, and this handler does not cancel the close.
			m_BrowserEngine.Stop();
			for( int i=0; i != m_alTempPreviewPathnames.Count; i++ )
			{
				try
				{
					System.IO.File.Delete( m_alTempPreviewPathnames[i].ToString() );
				}
				catch
				{
					// ignore
				}
			}
			m_alTempPreviewPathnames.Clear();
		}

		private void refreshMenuItem_Click( object sender, System.EventArgs e )
		{
			// Resets the tree to a lone root and clears the contents list. After the engine
			// refresh, nodes are populated again as the user expands them.
			InitializeFolderTree();
			FolderContentsListView.Items.Clear();

			m_BrowserEngine.Refresh();
		}

		private void FolderTreeView_BeforeExpand( object sender, System.Windows.Forms.TreeViewCancelEventArgs e )
		{
			if( e.Node != null )
			{
				// Every node this form adds to the tree is created as a BaseTreeNode, so the cast
				// holds.
				BaseTreeNode xpnNode = (BaseTreeNode) e.Node;

				// Only unpopulated nodes call the engine. A populated node keeps its cached
				// children until RefreshCurrentlySelectedNode resets its status.
				if( xpnNode.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED )
				{
					Cursor.Current = Cursors.WaitCursor;
					PopulateTreeNodes( xpnNode );
					Cursor.Current = Cursors.Default;
				}
			}
		}

		private void FolderTreeView_AfterSelect( object sender, System.Windows.Forms.TreeViewEventArgs e )
		{
			// Both lists are cleared first, so the versions list does not keep rows from the
			// previously selected folder.
			FolderContentsListView.Items.Clear();
			FileVersionsListView.Items.Clear();

			BaseTreeNode xpnNode = (BaseTreeNode) e.Node;

			// A node that was selected before it was ever expanded is populated here, the same way
			// BeforeExpand does it.
			if( xpnNode.m_tnStatus == BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED )
			{
				Cursor.Current = Cursors.WaitCursor;
				PopulateTreeNodes( (BaseTreeNode) e.Node );
				Cursor.Current = Cursors.Default;
			}

			// populate the Folder Contents List View
			if( xpnNode != null )
			{
				if( xpnNode.m_alFolderContents != null )
				{
					foreach( BaseFolderEntry bfe in xpnNode.m_alFolderContents )
					{
						string [] szItems = new string[4];
						string szName = bfe.m_szName;
						szItems[0] = szName;

						// Index 1 is the generic file icon. Files then get a per-file shell icon,
						// and other entries get an index chosen by the type of the selected node.
						int nImageIndex = 1;

						if( bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE )
						{
							PrimaryFileFolderEntry bffe = (PrimaryFileFolderEntry) bfe;
							szItems[1] = bffe.GetDisplayFriendlyOriginalSize();
							szItems[2] = "File";
							// Date and time are joined in the local short formats, with a single
							// space between them.
							szItems[3] = bffe.m_dtLastModified.ToShortDateString() + ' ' + bffe.m_dtLastModified.ToShortTimeString();

							if( !m_shellIconManager.GetIconForThisFile( bfe.m_szName, ref nImageIndex ) )
							{
								m_shellIconManager.AddIcon( bfe.m_szName, m_FolderContentsImageList, ref nImageIndex );
							}
						}
						else
						{
							szItems[1] = "";
							// Non-file entries are named by where the selected node sits. Children
							// of the root are computers, children of a computer are drives, and
							// anything deeper is a folder.
							if( xpnNode.m_tntType == BaseTreeNode.TREENODE_TYPE.TNT_ROOT )
							{
								szItems[2] = "Computer";
								nImageIndex = 2;
							}
							else if( xpnNode.m_tntType == BaseTreeNode.TREENODE_TYPE.TNT_MACHINE )
							{
								szItems[2] = "Drive";
								// Replaces '~' with ':' and upper-cases the name, so c~ becomes
								// C:. Names that ParseRawFolderData already converted pass through
								// unchanged.
								szItems[0] = szItems[0].Replace( "~", ":" ).ToUpper();
								nImageIndex = 3;
							}
							else
							{
								szItems[2] = "File folder";
								nImageIndex = 0;
							}
						}
						
						// The list item keeps the entry it was built from. Restore, delete,
						// preview and properties read that entry back through m_bfe.
						DDSListViewItem lvi = new DDSListViewItem( szItems, bfe, nImageIndex );
						FolderContentsListView.Items.Add( lvi );
					}
				}
			}

			// Shows the node's children in the tree too. Because the node is now marked populated,
			// the BeforeExpand this raises does not call the engine again.
			xpnNode.Expand();
		}

		private void PopulateFileVersionsList()
		{
			// The list is cleared before the early returns, so with no tree or list selection the
			// versions list ends up empty.
			FileVersionsListView.Items.Clear();
			
			if( FolderTreeView.SelectedNode == null )
			{
				return;
			}

			if( FolderContentsListView.SelectedItems.Count == 0 )
			{
				return;
			}

			// Only the first selected item is used when several are selected.
			DDSListViewItem lvi = (DDSListViewItem) FolderContentsListView.SelectedItems[0];

			BaseTreeNode node = (BaseTreeNode) FolderTreeView.SelectedNode;

			// Some items in folder contents may not have a corresponding entry in .alFolderContents.
			// We need to find that object

			BaseFolderEntry bfe = node.FindExistingFolderEntry( BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE, lvi.Text );

			// When no file entry with that name is found, the versions list stays empty.
			if( bfe != null )
			{
				PrimaryFileFolderEntry pffe = (PrimaryFileFolderEntry) bfe;

				if( pffe.m_alEarlierVersionFileDescriptors != null )
				{
					// All earlier versions share the file's name. The icon index is therefore
					// looked up once, on the first version, and reused for the rest.
					int nImageIndex = -1;

					string [] szItems = new string[3];

					foreach( FileFolderEntry ffe in pffe.m_alEarlierVersionFileDescriptors )
					{
						if( nImageIndex == -1 )
						{
							if( !m_shellIconManager.GetIconForThisFile( ffe.m_szName, ref nImageIndex ) )
							{
								m_shellIconManager.AddIcon( ffe.m_szName, m_FolderContentsImageList, ref nImageIndex );
							}
						}

						szItems[0] = ffe.m_szName;
						szItems[1] = ffe.GetDisplayFriendlyOriginalSize();
						szItems[2] = ffe.m_dtLastModified.ToShortDateString() + ' ' + ffe.m_dtLastModified.ToShortTimeString();
						// Each row carries its FileFolderEntry, whose backup time and timestamps
						// tell DoPreview which version to fetch.
						DDSListViewItem lviNew = new DDSListViewItem( szItems, ffe, nImageIndex );
						FileVersionsListView.Items.Add( lviNew );
					}
				}
			}
		}

		private void FolderContentsListView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			PopulateFileVersionsList();
		}

		private void FolderContentsListView_DoubleClick(object sender, System.EventArgs e)
		{
			// The Type column text decides the action. Computers, drives and folders select the
			// matching child tree node, which raises AfterSelect; files are previewed.
			DDSListViewItem lvi = (DDSListViewItem) FolderContentsListView.SelectedItems[0];

			if( lvi.SubItems[2].Text == "File folder" ||
				lvi.SubItems[2].Text == "Computer" ||
				lvi.SubItems[2].Text == "Drive" )
			{
				BaseTreeNode xpnNode = (BaseTreeNode) FolderTreeView.SelectedNode;

				if( xpnNode != null )
				{
					foreach( TreeNode xpnTreeViewChild in xpnNode.Nodes )
					{
						// Matches by display text, which for drives is the converted name, the
						// same text the tree node was given.
						if( xpnTreeViewChild.Text == lvi.Text )
						{
							FolderTreeView.SelectedNode = xpnTreeViewChild;
						}
					}
				}
			}
			else
			{
				DoPreview( FolderContentsListView.SelectedItems );
			}
		}

		private void FCC_menuRestore_Click(object sender, System.EventArgs e)
		{
			bool bDoRestore = false;

			string szChosenPath = "";
			string szChosenFilename = "";

			// Several items, or a single directory, go to a folder picker and keep their own
			// names. A single file gets a save dialog, which lets the target name change. With
			// nothing selected, neither branch runs and nothing is restored.
			if( FolderContentsListView.SelectedItems.Count > 1 ||
				FolderContentsListView.SelectedItems.Count == 1 && ((DDSListViewItem)FolderContentsListView.SelectedItems[0]).m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR )
			{
				// selected multiple items, (option) recursive locations for directories

				BrowserDirectoryPickerDlg dlg = new BrowserDirectoryPickerDlg();

				DialogResult dlgResult = dlg.ShowDialog();

				bDoRestore = ( dlgResult == System.Windows.Forms.DialogResult.OK );

				if( bDoRestore )
				{
					szChosenPath = dlg.Path;

					// A trailing backslash is added when missing, so D:\Restore becomes
					// D:\Restore\ and the path can serve as a prefix.
					if( szChosenPath[ szChosenPath.Length - 1 ] != '\\' )
					{
						szChosenPath += '\\';
					}
				}
				
				dlg.Dispose();
			}
			else if( FolderContentsListView.SelectedItems.Count == 1 )
			{
				// just one file was selected
				szChosenFilename = ((DDSListViewItem)FolderContentsListView.SelectedItems[0]).m_bfe.m_szName;
				// Pre-fills the save dialog with the backed-up file's name. The designer turned
				// OverwritePrompt off for this dialog.
				RestoreSaveFileDialog.FileName = szChosenFilename;

				if( RestoreSaveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK )
				{
					// Splits the chosen path at its last backslash. For C:\Out\report.doc, nPos is
					// 6, the file name is report.doc and the folder is C:\Out\ with its trailing
					// backslash.
					int nPos = RestoreSaveFileDialog.FileName.LastIndexOf( "\\" );
					szChosenFilename = RestoreSaveFileDialog.FileName.Substring( nPos+1 );
					szChosenPath = RestoreSaveFileDialog.FileName;
					szChosenPath = szChosenPath.Substring( 0, nPos+1 );
					bDoRestore = true;
				}
			}

			if( bDoRestore )
			{
				DialogResult result = MessageBox.Show( this,
						"Restoring original file permissions.\r\n\r\n" +
						"If you choose to restore the original file permissions and are not\r\nrestoring to the original computer you may experience access problems.\r\n\r\n"
						+ "You may also experience restore errors if you attempt to restore permissions\r\nto a network folder.\r\n\r\n"
						+ "If you do experience access problems you will need to manually take\r\nownership of the restored files using Windows Explorer.\r\n\r\n"
						+ "Do you wish to restore the original file permissions associated with these files?"
						, "LANBak Restore"
						, MessageBoxButtons.YesNoCancel );

				// Yes restores with the original permissions, No restores without them, and Cancel
				// abandons the restore.
				if( result != System.Windows.Forms.DialogResult.Cancel )
				{
					// The progress dialog performs the restore from the selected node, the
					// selected items and the chosen folder. m_szTargetFilename is empty when the
					// folder picker was used.
					RestoreProgressDlg dlg = new RestoreProgressDlg( m_peerServices );
					dlg.RestorePermissions = ( result == System.Windows.Forms.DialogResult.Yes );
					dlg.m_szRestoreRootPath = szChosenPath;
					dlg.m_node = (BaseTreeNode) FolderTreeView.SelectedNode;
					dlg.m_SelectedItems = FolderContentsListView.SelectedItems;
					dlg.m_BrowserEngine = m_BrowserEngine;
					dlg.m_MainForm = this;
					dlg.m_szTargetFilename = szChosenFilename;
					dlg.m_szComputerName = SystemInformation.ComputerName;
					dlg.ShowDialog();
					dlg.Dispose();
				}
			}
		}

		private void FCC_menuProperties_Click(object sender, System.EventArgs e)
		{
			// ! may support only one file selected at a time
			FilePropertiesDlg dlg = new FilePropertiesDlg();

			// Receives the whole selection and the engine. How many items it shows is left to
			// FilePropertiesDlg.
			dlg.m_node = (BaseTreeNode) FolderTreeView.SelectedNode;
			dlg.m_SelectedItems = FolderContentsListView.SelectedItems;
			dlg.m_BrowserEngine = m_BrowserEngine;
			dlg.m_MainForm = this;
			dlg.ShowDialog();
			dlg.Dispose();
		}

		private void FVCMRestoreMenuItem_Click(object sender, System.EventArgs e)
		{
			bool bDoRestore = false;

			string szChosenPath = "";
			string szChosenFilename = "";

			// Same flow as FCC_menuRestore_Click, applied to the earlier-version rows, whose
			// entries carry that version's backup time.
			if( FileVersionsListView.SelectedItems.Count > 1 ||
				FileVersionsListView.SelectedItems.Count == 1 && ((DDSListViewItem)FileVersionsListView.SelectedItems[0]).m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR )
			{
				// selected multiple items, (option) recursive locations for directories
				BrowserDirectoryPickerDlg dlg = new BrowserDirectoryPickerDlg();

				DialogResult dlgResult = dlg.ShowDialog();

				bDoRestore = ( dlgResult == System.Windows.Forms.DialogResult.OK );

				if( bDoRestore )
				{
					szChosenPath = dlg.Path;

					if( szChosenPath[ szChosenPath.Length - 1 ] != '\\' )
					{
						szChosenPath += '\\';
					}
				}
				
				dlg.Dispose();
			}
			else if( FileVersionsListView.SelectedItems.Count == 1 )
			{
				// just one file was selected
				szChosenFilename = ((DDSListViewItem)FileVersionsListView.SelectedItems[0]).m_bfe.m_szName;
				RestoreSaveFileDialog.FileName = szChosenFilename;

				if( RestoreSaveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK )
				{
					int nPos = RestoreSaveFileDialog.FileName.LastIndexOf( "\\" );
					szChosenFilename = RestoreSaveFileDialog.FileName.Substring( nPos+1 );
					szChosenPath = RestoreSaveFileDialog.FileName;
					szChosenPath = szChosenPath.Substring( 0, nPos+1 );
					bDoRestore = true;
				}
			}

			if( bDoRestore )
			{
				DialogResult result = MessageBox.Show( this,
					"Restoring original file permissions.\r\n\r\n" +
					"If you choose to restore the original file permissions and are not\r\nrestoring to the original computer you may experience access problems.\r\n\r\n"
					+ "You may also experience restore errors if you attempt to restore permissions\r\nto a network folder.\r\n\r\n"
					+ "If you do experience access problems you will need to manually take\r\nownership of the restored files using Windows Explorer.\r\n\r\n"
					+ "Do you wish to restore the original file permissions associated with these files?"
					, "LANBak Restore"
					, MessageBoxButtons.YesNoCancel );

				if( result != System.Windows.Forms.DialogResult.Cancel )
				{
					RestoreProgressDlg dlg = new RestoreProgressDlg( m_peerServices );
					dlg.RestorePermissions = ( result == System.Windows.Forms.DialogResult.Yes );
					dlg.m_szRestoreRootPath = szChosenPath;
					dlg.m_node = (BaseTreeNode) FolderTreeView.SelectedNode;
					dlg.m_SelectedItems = FileVersionsListView.SelectedItems;
					dlg.m_BrowserEngine = m_BrowserEngine;
					dlg.m_MainForm = this;
					dlg.m_szTargetFilename = szChosenFilename;
					dlg.m_szComputerName = SystemInformation.ComputerName;
					dlg.ShowDialog();
					dlg.Dispose();
				}
			}
		}

		private void FVCMPropertiesMenuItem_Click(object sender, System.EventArgs e)
		{
			// ! may support only one file selected at a time
			FilePropertiesDlg dlg = new FilePropertiesDlg();

			dlg.m_node = (BaseTreeNode) FolderTreeView.SelectedNode;
			dlg.m_SelectedItems = FileVersionsListView.SelectedItems;
			dlg.m_BrowserEngine = m_BrowserEngine;
			dlg.m_MainForm = this;
			// This flag is the only difference from FCC_menuProperties_Click: it tells the dialog
			// the items are earlier versions.
			dlg.m_bFilesArePreviousVersions = true;
			dlg.ShowDialog();
			dlg.Dispose();
		}

		private void FFC_menuDelete_Click(object sender, System.EventArgs e)
		{
			DialogResult result;

			DeleteConfirmDlg dlg = new DeleteConfirmDlg();

			// A Yes answer goes ahead with the delete. The dialog also reports, through
			// DeleteAllVersions, whether every version should be deleted.
			result = dlg.ShowDialog();

			if( result == System.Windows.Forms.DialogResult.Yes )
			{
				// DeleteProgressDlg performs the delete for the selected node's selected items.
				// m_bDeletePreviousVersions carries the confirmation dialog's answer.
				DeleteProgressDlg ddlg = new DeleteProgressDlg( m_peerServices );
				ddlg.m_node = (BaseTreeNode) FolderTreeView.SelectedNode;
				ddlg.m_SelectedItems = FolderContentsListView.SelectedItems;
				ddlg.m_BrowserEngine = m_BrowserEngine;
				ddlg.m_MainForm = this;
				ddlg.m_bDeletePreviousVersions = dlg.DeleteAllVersions();
				
				ddlg.ShowDialog();
				ddlg.Dispose();

				// store the name of the selected item, if any, before refreshing
				string szPriorSelectedItem = "";
				// Read after the delete but before the refresh, because the refresh clears the
				// list and loses the selection.
				if( FolderContentsListView.SelectedItems.Count > 0 )
					szPriorSelectedItem = FolderContentsListView.SelectedItems[0].Text;

				// a delete occurred, we must refresh our view of the Folder Contents
				RefreshCurrentlySelectedNode();

				// if the listviewitem still exists set the selected state to true
				foreach( ListViewItem lvi in FolderContentsListView.Items )
				{
					// Reselecting raises SelectedIndexChanged, which rebuilds the versions list
					// for that file. A file that was deleted is simply not found.
					if( lvi.Text == szPriorSelectedItem )
					{
						lvi.Selected = true;
					}
				}
			}

			// Disposed only here, after DeleteAllVersions has been read, and also on the No path.
			dlg.Dispose();
		}

		private void RefreshCurrentlySelectedNode()
		{
			// clear any cached data and repopulate the node
			BaseTreeNode xpnNode = (BaseTreeNode) FolderTreeView.SelectedNode;

			if( xpnNode != null )
			{
				// Child nodes, cached entries and status are all reset, so the next populate
				// starts empty. Otherwise FindExistingFolderEntry would match stale entries and
				// keep deleted ones listed.
				xpnNode.Nodes.Clear();
				xpnNode.m_alFolderContents.Clear();
				xpnNode.m_tnStatus = BaseTreeNode.TREENODE_STATUS.TNS_NOTPOPULATED;

				System.Windows.Forms.TreeViewEventArgs e = new TreeViewEventArgs( xpnNode );
				// Calling the handler directly runs the same path as a user selection:
				// PopulateTreeNodes makes a fresh engine call, then the contents list is refilled.
				FolderTreeView_AfterSelect( xpnNode, e );
			}
		}

		private void FVCMDeleteMenuItem_Click(object sender, System.EventArgs e)
		{
			// A plain Yes/No box, so unlike the contents-list delete this gives no choice about
			// deleting every version.
			string	szMessage = "Are you sure you want to delete the selected files?\n\n";
			string	szTitle = "Confirm File Delete";
			MessageBoxButtons btnStyle = MessageBoxButtons.YesNo;

			DialogResult result = MessageBox.Show(
				this,
				szMessage,
				szTitle,
				btnStyle,
				MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button1
				);

			if( result == System.Windows.Forms.DialogResult.Yes )
			{
				// Only the node, the selection and the engine are set. m_MainForm and
				// m_bDeletePreviousVersions are not assigned here.
				DeleteProgressDlg ddlg = new DeleteProgressDlg( m_peerServices );
				ddlg.m_node = (BaseTreeNode) FolderTreeView.SelectedNode;
				ddlg.m_SelectedItems = FileVersionsListView.SelectedItems;
				ddlg.m_BrowserEngine = m_BrowserEngine;
				ddlg.ShowDialog();
				ddlg.Dispose();


				// To illustrate the fact that deleting the earlier versions will modify the
				// current version, I will store the current version's name, refresh the display,
				// and repopulate the file versions display. This is not really necessary, but its
				// a neat trick to illustrate the true result of deleting the earlier version.
				string szCurrentVersionFilename = "";
				// The file selected in the contents list is remembered and reselected after the
				// refresh, so the versions list is rebuilt from fresh engine data.
				if( FolderContentsListView.SelectedItems.Count > 0 )
					szCurrentVersionFilename = FolderContentsListView.SelectedItems[0].Text;
				
				RefreshCurrentlySelectedNode();

				// if the listviewitem still exists set the selected state to true
				foreach( ListViewItem lvi in FolderContentsListView.Items )
				{
					if( lvi.Text == szCurrentVersionFilename )
					{
						lvi.Selected = true;
					}
				}
			}
		}

		private void DoPreview( System.Windows.Forms.ListView.SelectedListViewItemCollection nodes )
		{
			// One IPC session serves the whole selection. If it cannot be opened, the method
			// returns without any message.
			DDSSendToHelperLibrary.SendToIPC helperIPC = new DDSSendToHelperLibrary.SendToIPC();

			if( !helperIPC.OpenIPC( false ) )
			{
				return;
			}

			// preview is done in two parts. First we restore to a temporary file in the windows temp directory.
			// We then add a "_DDS_" prefix and issue this to the shell to open via ShellExecute.
			ShellIconManager shellIconManager = new ShellIconManager();

			BaseTreeNode node = (BaseTreeNode)FolderTreeView.SelectedNode;
			// TreeNode.FullPath joins node texts with backslashes, giving the same
			// $ROOT\PC1\C:\Docs shape PopulateTreeNodes builds, plus a trailing backslash.
			string szRestorePath =  node.FullPath + "\\";

			bool bFinish = false;
			for( int i=0; i != nodes.Count; i++ )
			{
				DDSListViewItem dlvi = (DDSListViewItem) nodes[i];

				// Directory rows are skipped; only files are previewed.
				if( dlvi.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE )
				{
					// Latest and earlier-version entries are both handled as BaseFileFolderEntry,
					// so one path serves both lists.
					BaseFileFolderEntry ffe = (BaseFileFolderEntry) dlvi.m_bfe;
				
					// GetTempFileName creates an empty file. The preview goes to a different name
					// built from that path plus "_DDS_" and the file name, so the original
					// extension stays last for shell association. The empty temp file is deleted
					// once the restore is done.
					string szTempPathname = System.IO.Path.GetTempFileName();
					// For example, a temp name ending in tmp1A2.tmp gives a preview path ending in
					// tmp1A2.tmp_DDS_report.doc in the same folder.
					string szPreviewPathname = szTempPathname + @"_DDS_" + ffe.m_szName;
				
					Cursor.Current = Cursors.WaitCursor;
					string szTempFilename;
					// The version is identified by host, full backed-up path and backup time, plus
					// the creation and modification times as DateTime tick counts.
					if( !AskClientServiceToRestoreFileAsPreview( helperIPC, ffe.m_szHostDDSName, szRestorePath + ffe.m_szName, ffe.m_szBackupTime, ffe.m_dtCreated.Ticks.ToString(), ffe.m_dtLastModified.Ticks.ToString(), szPreviewPathname, out szTempFilename, out bFinish ) )
					{
						// The empty placeholder file is removed on failure too. bFinish is true
						// when the user chose not to continue, and that ends the loop.
						System.IO.File.Delete( szTempPathname );
						Cursor.Current = Cursors.Default;
						if( bFinish )
						{
							break;
						}
						else
						{
							continue;
						}
					}

					System.IO.File.Delete( szTempPathname );

					// Recorded so that MainForm_Closing deletes this copy.
					m_alTempPreviewPathnames.Add( szPreviewPathname );
						
					shellIconManager.DoShellExecute( Handle, szPreviewPathname );
				
					Cursor.Current = Cursors.Default;
				}
			}
			// Closed once the loop ends, whether it ran through every item or the user stopped it.
			helperIPC.CloseIPC();
		}

		/// <summary>
		/// Runs one preview restore and, on failure, asks the user whether to go on. The return
		/// value says whether this file was restored; bFinish says whether the whole preview should
		/// stop.
		/// </summary>
		public bool AskClientServiceToRestoreFileAsPreview( DDSSendToHelperLibrary.SendToIPC HelperIPC,
															string szDDSIP,
															string szFullDDSPathname,
															string szBackupDate,
															string szCreatedTicks,
															string szLastModifiedTicks,
															string szTargetPathname,
															out string szTempFilename,
															out bool bFinish )
		{
			bool bRet = false;

			// Both outputs are set before the call so every return path leaves them defined; on
			// success bFinish stays false.
			bFinish = false;

			szTempFilename = "";

			bRet = PreviewDoClientServiceRestoreFile( HelperIPC, szDDSIP, szFullDDSPathname, szBackupDate, szCreatedTicks, szLastModifiedTicks, szTargetPathname, out szTempFilename );

			if( !bRet )
			{
				Cursor.Current = Cursors.Default;

				// ask whether we want to stop restoring files
				string szMessage = "An error occurred whilst attempting to preview the file:\n\n";
				szMessage += szFullDDSPathname + ".\n\n";
				szMessage += szTempFilename;
				szMessage += "\n\nContinue previewing files?";

				string	szTitle = "Preview error";
				MessageBoxButtons btnStyle = MessageBoxButtons.YesNo;

				DialogResult result = MessageBox.Show(
					this,
					szMessage,
					szTitle,
					btnStyle,
					MessageBoxIcon.Error,
					MessageBoxDefaultButton.Button1
					);

				// Answering No sets bFinish, which makes DoPreview break out of its loop.
				// Answering Yes makes it move on to the next item.
				bFinish = ( result != System.Windows.Forms.DialogResult.Yes );
			}
			return bRet;
		}
		/// <summary>
		/// Builds the preview job text and sends it over the already open helper IPC. It shows no
		/// message itself.
		/// </summary>
		public bool PreviewDoClientServiceRestoreFile( DDSSendToHelperLibrary.SendToIPC HelperIPC, string szDDSIP, string szFullDDSPathname, string szBackupDate, string szCreatedTicks, string szLastModifiedTicks, string szTargetPathname, out string szTempFilename )
		{
			bool bRet = false;

			szTempFilename = "";

			// The job is seven newline-separated lines in fixed order: job tag, server, full
			// backed-up path, backup time, creation ticks, modification ticks and target path.
			string szInstructions = "NP_PREVIEW_JOB\n" + szDDSIP + "\n" + szFullDDSPathname + "\n";
			szInstructions += szBackupDate;
			szInstructions += "\n" + szCreatedTicks + "\n" + szLastModifiedTicks;
			szInstructions += "\n" + szTargetPathname;

			string szOutput = "";
			// Success needs both a successful send and a reply that DDSErrors.IsError does not
			// flag as an error.
			bRet = HelperIPC.SignalBackupRequired( szInstructions, ref szOutput );

			if( bRet && !DorsaLix.DDSErrors.IsError( szOutput ) )
			{
				bRet = true;
			}
			else
			{
				bRet = false;
			}

			return bRet;
		}

		private void FCC_MenuPreview_Click(object sender, System.EventArgs e)
		{
			DoPreview( FolderContentsListView.SelectedItems );
		}

		private void FVCMPreviewMenuItem_Click(object sender, System.EventArgs e)
		{
			DoPreview( FileVersionsListView.SelectedItems );
		}

		private void aboutMenuItem_Click(object sender, System.EventArgs e)
		{
			AboutDlg dlg = new AboutDlg();
			dlg.ShowDialog();
			dlg.Dispose();
		}

		/// <summary>
		/// Returns false without touching the node when the built path is empty. Otherwise the node
		/// is marked populated only when ParseRawFolderData reports success.
		/// </summary>
		public bool PopulateTreeNodes( BaseTreeNode node )
		{
			// compose the UNC path

			bool bRet = false;

			// we traverse the tree from this node to the top.
			// We build up the UNC path from the nodes by prepending each parent's name
			string szRawFullPath = "";
			bool bFirst = true;
			TreeNode tn = node;
			// Walks up to the root, putting each ancestor's text in front with a backslash. For
			// drive node C: under PC1 under $ROOT, the loop yields C:, then PC1\C:, then
			// $ROOT\PC1\C:.
			do
			{
				string szTemp = szRawFullPath;
				szRawFullPath = tn.Text;
				if( !bFirst )
				{
					szRawFullPath += "\\";
				}
				szRawFullPath += szTemp;
				tn = tn.Parent;
				bFirst = false;
			}while( tn != null );

			if( szRawFullPath != "" )
			{
				// One engine call per populate. The reply is the newline-separated tag=value text
				// parsed below.
				string szResult = m_BrowserEngine.GetDDSFolderData( szRawFullPath );

				// parse the result. 
				bRet = ParseRawFolderData( node, szResult );
				if( bRet )
				{
					node.m_tnStatus = BaseTreeNode.TREENODE_STATUS.TNS_POPULATED;
				}
			}
			return bRet;
		}

		protected bool ParseRawFolderData( BaseTreeNode parentNode, string szFolderData )
		{
			// Removes the placeholder child and any earlier children. The node's
			// m_alFolderContents is not cleared here, so entries already cached are matched by
			// FindExistingFolderEntry and not added twice.
			parentNode.Nodes.Clear();

			bool bRet = true;

			BaseTreeNode xpnNode = null;
			string szName = "";

			string szType = "";
			string szLine;

			// Per-entry fields are collected from tag lines and reset when an x line closes the
			// entry. szDDSIP is not reset, so a DDSServer value carries over to every later entry
			// until the next DDSServer line.
			long nSize = 0;
			long nCompressedSize = 0;
			string szDDSIP = "";

			string szBackupTime = "";
			string szCreationTime = "";
			string szLastModifiedTime = "";

			bool bDone = false;

			int nPos = 0;
			while( !bDone )
			{
				// Splits on '\n'. The piece after the last newline, or the whole text if there is
				// none, ends the loop. Text that ends in a newline gives a final empty line, which
				// is ignored.
				int nNewLinePos = szFolderData.IndexOf( '\n', nPos );
				if( nNewLinePos != -1 )
				{
					szLine = szFolderData.Substring( nPos, nNewLinePos-nPos );
				}
				else
				{
					szLine = szFolderData.Substring( nPos );
					bDone = true;
				}
				// With no newline found, nNewLinePos is -1 and nPos becomes 0, but bDone has
				// already ended the loop.
				nPos = nNewLinePos + 1;

				szLine.Trim();

				// parse szLine
				if( szLine == "" )
				{
				}
				else
				{
					// Splits at the first '=' only, so N=a=b gives tag N and name a=b. A line
					// without '=' is used whole as the tag.
					int nEndTagPos = szLine.IndexOf('=');
					string szLeftText;
					if( nEndTagPos != -1 )
					{
						szLeftText = szLine.Substring( 0, nEndTagPos );
						szLine = szLine.Substring( nEndTagPos+1 );
					}
					else
					{
						szLeftText = szLine;
					}

					if( szLeftText == "N" )
					{
						szName = szLine;
					}
					else if( szLeftText == "x" )
					{
						// last tag of the entry. Process this entry
						if( szName != "" )
						{
							// An x line ends the entry. Entries with no name, or with a type other
							// than DIR or FILE, are dropped, but the fields are still reset below.
							if( szType == "DIR" )
							{
								if( parentNode.m_tntType == BaseTreeNode.TREENODE_TYPE.TNT_MACHINE )
								{
									// Directories under a machine node are drives, so c~ becomes
									// the tree text C:.
									szName = szName.Replace( "~", ":" ).ToUpper();
								}
								BaseFolderEntry bfe = parentNode.FindExistingFolderEntry( BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR, szName );
								// A folder already cached under this name gets no second node.
								if( bfe == null )
								{
									// add a sub-node to represent the new folder
									xpnNode = new BaseTreeNode( szName );
									
									// Children of the root become machine nodes with image 2, and
									// children of a machine become drives with image 3. Deeper
									// folders keep BaseTreeNode's own type and the tree's default
									// image 0.
									if( parentNode.m_tntType == BaseTreeNode.TREENODE_TYPE.TNT_ROOT )
									{
										xpnNode.SelectedImageIndex = xpnNode.ImageIndex = 2;
										xpnNode.m_tntType = BaseTreeNode.TREENODE_TYPE.TNT_MACHINE;
									}
									else if( parentNode.m_tntType == BaseTreeNode.TREENODE_TYPE.TNT_MACHINE )
									{
										xpnNode.SelectedImageIndex = xpnNode.ImageIndex = 3;
										xpnNode.m_tntType = BaseTreeNode.TREENODE_TYPE.TNT_DRIVE;
									}
									parentNode.Nodes.Add( xpnNode );

									BaseTreeNode xpnDummyChildNode = new BaseTreeNode( "" );
									xpnNode.Nodes.Add( xpnDummyChildNode );

									// The folder is also cached as an entry so that
									// FolderTreeView_AfterSelect can list it in the contents view.
									DirectoryFileFolderEntry ddfe = new DirectoryFileFolderEntry();
									ddfe.m_szName = szName;
								
									parentNode.m_alFolderContents.Add( ddfe );
								}
							}
							else if( szType == "FILE" )
							{
								// The first FILE entry with a given name becomes the primary entry
								// shown in the contents list. Later entries with that name are
								// added to it as earlier versions, so the contents list shows the
								// latest version only if the reply lists it first.
								BaseFolderEntry bfe = parentNode.FindExistingFolderEntry( BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE, szName );
								if( bfe == null )
								{
									PrimaryFileFolderEntry pffe = new PrimaryFileFolderEntry();
									pffe.m_szName = szName;
									pffe.m_lOriginalSize = nSize;
									pffe.m_lCompressedSize = nCompressedSize;
									pffe.m_szHostDDSName = szDDSIP;
									// Time strings are stored through the Set methods; the two
									// sizes were already converted from their S and CS lines.
									pffe.SetBackupTime( szBackupTime );
									pffe.SetCreationTime( szCreationTime );
									pffe.SetModifiedTime( szLastModifiedTime );
							
									parentNode.m_alFolderContents.Add( pffe );
								}
								else
								{
									// an existing file
									PrimaryFileFolderEntry pffe = (PrimaryFileFolderEntry) bfe;
									// this is a file version of an existing file
									FileFolderEntry ffeVersion = new FileFolderEntry();
									ffeVersion.m_szName = szName;
									ffeVersion.m_lOriginalSize = nSize;
									ffeVersion.m_lCompressedSize = nCompressedSize;
									ffeVersion.m_szHostDDSName = szDDSIP;
									ffeVersion.SetBackupTime( szBackupTime );
									ffeVersion.SetCreationTime( szCreationTime );
									ffeVersion.SetModifiedTime( szLastModifiedTime );

									pffe.AddEarlierFileVersionEntry( ffeVersion );
								}
							}
						}

						szName = "";
						szType = "";
						szBackupTime = "";
						szCreationTime = "";
						szLastModifiedTime = "";
						nSize = 0;
						nCompressedSize = 0;
					}
					else if( szLeftText == "T" )
					{
						szType = szLine;
					}
					else if( szLeftText == "S" )
					{
						// Convert.ToInt64 throws on text that is not a whole number or is out of
						// range. Nothing here catches it, so a bad size line aborts the whole
						// populate.
						nSize = System.Convert.ToInt64( szLine );
					}
					else if( szLeftText == "BT" )
					{
						szBackupTime = szLine;
					}
					else if( szLeftText == "CT" )
					{
						szCreationTime = szLine;
					}
					else if( szLeftText == "MT" )
					{
						szLastModifiedTime = szLine;
					}
					else if( szLeftText == "CS" )
					{
						nCompressedSize = System.Convert.ToInt64( szLine );
					}
					else if( szLeftText == "DDSServer" )
					{
						szDDSIP = szLine;
					}
				}
			}
			return bRet;
		}

		private void FileVersionsListView_DoubleClick(object sender, System.EventArgs e)
		{
			DoPreview( FileVersionsListView.SelectedItems );
		}

		private void FolderContentsListView_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
		{
			// Clicking the current sort column flips the order, and clicking another column sorts
			// it ascending. Clicking Size twice therefore gives ascending, then descending.
			if( e.Column == m_lvwColumnSorterFC.SortColumn )
			{
				if( m_lvwColumnSorterFC.Order == SortOrder.Ascending )
				{
					m_lvwColumnSorterFC.Order = SortOrder.Descending;
				}
				else
				{
					m_lvwColumnSorterFC.Order = SortOrder.Ascending;
				}
			}
			else
			{
				m_lvwColumnSorterFC.SortColumn = e.Column;
				m_lvwColumnSorterFC.Order = SortOrder.Ascending;
			}

			// Re-sorts the items with the sorter's new column and order.
			FolderContentsListView.Sort();
		}

		private void FileVersionsListView_ColumnClick( object sender, System.Windows.Forms.ColumnClickEventArgs e )
		{
			// Same toggling rule as the contents list, applied to the versions list's own sorter.
			if( e.Column == m_lvwColumnSorterFV.SortColumn )
			{
				if( m_lvwColumnSorterFV.Order == SortOrder.Ascending )
				{
					m_lvwColumnSorterFV.Order = SortOrder.Descending;
				}
				else
				{
					m_lvwColumnSorterFV.Order = SortOrder.Ascending;
				}
			}
			else
			{
				m_lvwColumnSorterFV.SortColumn = e.Column;
				m_lvwColumnSorterFV.Order = SortOrder.Ascending;
			}

			FileVersionsListView.Sort();
		}

		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			// Ends the message loop for the whole application.
			System.Windows.Forms.Application.Exit();
		}
	}
}
