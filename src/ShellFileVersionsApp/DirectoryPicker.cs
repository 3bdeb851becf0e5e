/*
 * User control that shows drives and folders in a tree filled in on demand. Each drive and folder
 * node starts with one placeholder child, "xxxnotpopulated". Expanding or selecting such a node
 * calls PopulateNode, which replaces the placeholder with sorted subfolder nodes that each get
 * their own placeholder. Node text holds the full path, so the selected node's text is the folder
 * reported by Path. The tree is built when the control loads and rebuilt by ClearTree.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

namespace ShellFileVersionsApp {
	/// <summary>
	/// Summary description for DirectoryPicker.
	/// </summary>
	public class DirectoryPicker : System.Windows.Forms.UserControl {
    private System.Windows.Forms.TreeView m_DirectoryPickerTreeView;        
    private System.Windows.Forms.ImageList m_DirectoryPickerImageList;
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Last folder returned by Path; it stays "C:\\" until a node is selected.
    /// </summary>
    private string m_strPath = "C:\\";
    private string m_strFileName = "";
    private string m_strFilter = "*.*";
    private string m_strDrive = "C:\\";

    public DirectoryPicker() {      
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();

      // Initialize images
      InitializeImages();     
    }
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ){
			if( disposing && components != null )
      {
        components.Dispose();
      }
			base.Dispose( disposing );
		}

		protected override void OnLoad(EventArgs e){
			base.OnLoad (e);
			InitializeTree();		
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.m_DirectoryPickerTreeView = new System.Windows.Forms.TreeView();
			this.m_DirectoryPickerImageList = new System.Windows.Forms.ImageList(this.components);
			this.SuspendLayout();
			// 
			// m_DirectoryPickerTreeView
			// 
			this.m_DirectoryPickerTreeView.BackColor = System.Drawing.Color.White;
			this.m_DirectoryPickerTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_DirectoryPickerTreeView.HideSelection = false;
			this.m_DirectoryPickerTreeView.ImageIndex = -1;
			this.m_DirectoryPickerTreeView.Location = new System.Drawing.Point(0, 0);
			this.m_DirectoryPickerTreeView.Name = "m_DirectoryPickerTreeView";
			this.m_DirectoryPickerTreeView.SelectedImageIndex = -1;
			this.m_DirectoryPickerTreeView.Size = new System.Drawing.Size(288, 280);
			this.m_DirectoryPickerTreeView.TabIndex = 0;
			this.m_DirectoryPickerTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.m_DirectoryPickerTreeView_AfterSelect);
			this.m_DirectoryPickerTreeView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.m_DirectoryPickerTreeView_BeforeExpand);
			// 
			// m_DirectoryPickerImageList
			// 
			this.m_DirectoryPickerImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.m_DirectoryPickerImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// DirectoryPicker
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																																	this.m_DirectoryPickerTreeView});
			this.Name = "DirectoryPicker";
			this.Size = new System.Drawing.Size(288, 280);
			this.Resize += new System.EventHandler(this.DirectoryPicker_Resize);
			this.ResumeLayout(false);

		}
		#endregion

		private void DirectoryPicker_Resize(object sender, System.EventArgs e) {
			m_DirectoryPickerTreeView.SetBounds(0,0,this.ClientRectangle.Width,this.ClientRectangle.Height);
		}

		/// <summary>
		/// Reads the icon embedded under that resource name and makes it image 0, which is the
		/// image every node is created with.
		/// </summary>
		protected void InitializeImages() {		
			// Load and add images
			System.IO.Stream StreamIcon = this.GetType().Assembly.GetManifestResourceStream("ShellFileVersionsApp.FolderOpen.gif");
			Bitmap        Icon       = new Bitmap(StreamIcon);
				m_DirectoryPickerImageList.Images.Add(Icon);
				StreamIcon.Close();        
				m_DirectoryPickerTreeView.ImageList = m_DirectoryPickerImageList;
				m_DirectoryPickerTreeView.ImageIndex = 0;

		}

		/// <summary>
		/// Directory.GetDirectories returns full paths and drives are named like "C:\\", so a
		/// node's text is already its path. Only a trailing backslash is added, so "C:\\Windows"
		/// becomes "C:\\Windows\\".
		/// </summary>
		protected string BuildDirectory(TreeNode aNode){		              
      TreeNode workNode = aNode;
      string fullPath   = workNode.Text;

      if (workNode.Text[workNode.Text.Length-1] != '\\') fullPath += "\\";
      
			return fullPath;
    }

		/// <summary>
		/// Any failure while listing, such as an unready drive or denied access, shows the warning.
		/// The node is left with no children because they were cleared before the try.
		/// </summary>
		protected void PopulateNode(TreeNode aNode){				
			// Clear the current node...
			aNode.Nodes.Clear();
			// Get path to search...          
			Cursor = Cursors.WaitCursor; 

			try{        
				string fullPath = BuildDirectory(aNode);

				// At first, all sub directories...
				string[] directories = Directory.GetDirectories(fullPath);        
				Array.Sort(directories);

				int i = 0;        
				for(i = 0; i < directories.Length;i++){
					TreeNode childNode = new TreeNode(directories[i],0,0);
					// The placeholder gives the node an expand button and marks it for population
					// on its first expand or select.
					childNode.Nodes.Add(new TreeNode("xxxnotpopulated",0,0));
					aNode.Nodes.Add(childNode);					
				}  

				aNode.Expand();
			}
			catch{        
				MessageBox.Show("The device is not ready","Warning",MessageBoxButtons.OK,MessageBoxIcon.Warning);
				m_DirectoryPickerTreeView.SelectedNode = aNode;
			}
			Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Returns for a node with no children, or whose first child is not the placeholder, so
		/// only a node still holding the placeholder is listed.
		/// </summary>
		private void m_DirectoryPickerTreeView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e) {
			if ( ( e.Node != null ) && ( e.Node.Nodes != null ) )
			{
				if  ( ( e.Node.Nodes.Count == 0 ) || ( e.Node.Nodes[0].Text != "xxxnotpopulated" ) )
				{
					return;
				}
			}

			PopulateNode(e.Node);
		}

		/// <summary>
		/// Adds one node per logical drive, each with a placeholder, and preselects "C:\\" when it
		/// exists. Errors only go to the console, and any drives added before the error stay in the
		/// tree.
		/// </summary>
		private void InitializeTree() {		  
			try {
				string[] drives = Directory.GetLogicalDrives();
				int i = 0;
				while(i < drives.Length && drives[i] != null) {
					TreeNode aNode = new TreeNode(drives[i], 0, 0);
					aNode.Nodes.Add(new TreeNode("xxxnotpopulated",0,0));
				  if (drives[i]== "C:\\") 
            m_DirectoryPickerTreeView.SelectedNode = aNode;

					m_DirectoryPickerTreeView.Nodes.Add(aNode);
					i++;
				}
			}
			catch(Exception e) {
				Console.WriteLine(e.Message.ToString());
			}
		}

		/// <summary>
		/// Drops every node, including populated folders, so folders are read again on demand after
		/// the rebuild.
		/// </summary>
		public void ClearTree()
		{
			m_DirectoryPickerTreeView.Nodes.Clear();
			InitializeTree();
		}

		public string Path {
			get {
				// With no selection, the previous value is returned. A node with image index 2
				// updates the file name instead and leaves the path as it was.
				if(m_DirectoryPickerTreeView.SelectedNode != null) {
					if(m_DirectoryPickerTreeView.SelectedNode.ImageIndex == 2)
						m_strFileName = m_DirectoryPickerTreeView.SelectedNode.Text.Substring(m_DirectoryPickerTreeView.SelectedNode.Text.LastIndexOf("\\")+1);
					else
						m_strPath = m_DirectoryPickerTreeView.SelectedNode.Text;
				}				
				return m_strPath;
			}
		}

		public string FileName {
			get {
				if(m_DirectoryPickerTreeView.SelectedNode != null) {
					if(m_DirectoryPickerTreeView.SelectedNode.ImageIndex == 2)
						m_strFileName = m_DirectoryPickerTreeView.SelectedNode.Text.Substring(m_DirectoryPickerTreeView.SelectedNode.Text.LastIndexOf("\\")+1);
					else
						m_strFileName = string.Empty;
				}
				return m_strFileName;
			}
		}

		public string Filter {
			get {
				return m_strFilter;
			}
			set {
				m_strFilter = value;	
			}
		}

		/// <summary>
		/// Populates only a node whose single child is the placeholder, so nodes already filled
		/// keep their children.
		/// </summary>
		private void m_DirectoryPickerTreeView_BeforeExpand(object sender, System.Windows.Forms.TreeViewCancelEventArgs e) {
			if ( ( e.Node.Nodes.Count > 1 ) || ( e.Node.Nodes[0].Text != "xxxnotpopulated" ) )
			{
				return;
			}
			PopulateNode(e.Node);
		}

    public string Drive 
    { 
      get 
      {
        return m_strDrive;

      }

      set
      {
        m_strDrive = value;
      }
    }
	}
}
