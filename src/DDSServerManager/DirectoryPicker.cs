/*
 * Shows fixed and removable drives as root nodes of a tree and loads each folder's subfolders only
 * when that folder is first expanded. Each folder node starts with a single marker child so the
 * tree draws an expand sign; BeforeExpand spots that marker and PopulateNode swaps it for the real
 * subfolders read from disk. The tree is filled in OnLoad, and ClearTree rebuilds it. AfterSelect
 * copies the selected node's full path into m_strPath, which Path falls back to when no node is
 * selected.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

namespace DDSServerManager
{
	// Wrapper class for Windows API functions
	class Win32
	{
		/// <summary>
		/// Takes a root path such as "C:\" and returns a drive type code; only the two constants
		/// below are compared against it.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("Kernel32.dll")]  
		public static extern uint GetDriveType(string szRootPath);
		public const uint DRIVE_REMOVABLE = 2;
		public const uint DRIVE_FIXED = 3;
	}

	public class DirectoryPicker : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.TreeView m_DirectoryPickerTreeView;
		private System.Windows.Forms.ImageList m_DirectoryPickerImageList;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Value Path returns until a node has been selected.
		/// </summary>
		private string m_strPath = @"C:\";
		private string m_strFileName = "";
		private string m_strFilter = "*.*";
		private string m_strDrive = @"C:\";

		public DirectoryPicker()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			InitializeImages();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			InitializeTree();
		}



		#region Private Methods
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
			this.m_DirectoryPickerTreeView.Size = new System.Drawing.Size(296, 296);
			this.m_DirectoryPickerTreeView.TabIndex = 2;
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
			this.Controls.Add(this.m_DirectoryPickerTreeView);
			this.Name = "DirectoryPicker";
			this.Size = new System.Drawing.Size(296, 296);
			this.Resize += new System.EventHandler(this.DirectoryPicker_Resize);
			this.ResumeLayout(false);

		}

		private void DirectoryPicker_Resize(object sender, System.EventArgs e)
		{
			m_DirectoryPickerTreeView.SetBounds(0, 0, this.ClientRectangle.Width, this.ClientRectangle.Height);
		}

		protected void InitializeImages()
		{
			// The name must match the embedded resource exactly; if it is not found the stream is
			// null and creating the Bitmap fails.
			System.IO.Stream resourceStream = this.GetType().Assembly.GetManifestResourceStream("DDSServerManager.FolderOpen.bmp");
			System.Drawing.Bitmap folderImage = new Bitmap( resourceStream );
			// The list reads the image only when its handle is made, after the stream is closed,
			// so it gets a copy that does not need the stream.
			m_DirectoryPickerImageList.Images.Add( new Bitmap( folderImage ) );
			folderImage.Dispose();
			resourceStream.Close();
			m_DirectoryPickerTreeView.ImageList = m_DirectoryPickerImageList;
			// Index 0 is the only image in the list, so every node built with index 0 shows the
			// folder picture.
			m_DirectoryPickerTreeView.ImageIndex = 0;
		}

		protected string BuildDirectory(TreeNode aNode)
		{
			string path = aNode.Text;
			// Adds a trailing backslash unless one is there, so "C:" becomes "C:\" and "C:\" stays
			// as it is.
			if (aNode.Text[aNode.Text.Length - 1] != '\\')
				path = path + @"\";
			return path;		
		}
		protected void PopulateNode(TreeNode aNode)
		{
			// Clearing first removes the marker child so it never appears next to real folders.
			aNode.Nodes.Clear ();
			this.Cursor = Cursors.WaitCursor;

			try
			{
				string strPath = aNode.FullPath;
				// FullPath joins node labels with backslashes, so a bare drive node gives "C:";
				// the added backslash makes it the root "C:\" rather than that drive's current
				// directory.
				if (strPath[strPath.Length - 1] != '\\')
					strPath = strPath + @"\";
                
				int strCnt = 0;
				string[] dirList = System.IO.Directory.GetDirectories( strPath );
				// Sorting makes the child nodes appear in alphabetical order.
				System.Array.Sort(dirList); //sort in ascending order
				int i;
				for( i = 0; i < dirList.Length; i++)
				{
					TreeNode tempNode;
					// The label is the part after the last backslash, so "C:\Temp\Logs" becomes
					// "Logs" and FullPath can rebuild the whole path from the chain of nodes.
					int nIndex = dirList[i].LastIndexOf( @"\");
					if( (nIndex != -1 ) || (nIndex != dirList[i].Length-1))
					{
						tempNode = new TreeNode( dirList[i].Substring( nIndex + 1), 0, 0);
					}
					else
					{
						tempNode = new TreeNode( dirList[i] , 0,0);								
					}
					// The marker lets the tree draw an expand sign before the folder has been
					// read.
					tempNode.Nodes.Add(new TreeNode("xxxnotpopulated", 0, 0));							
					aNode.Nodes.Add(tempNode);
					strCnt++;
				}
				aNode.Expand();
			}
			catch
			{
				// Any failure here, such as a drive with no media or a denied folder, ends up in
				// this warning. Because Clear ran first, the node may be left with no children.
				MessageBox.Show("The device is not ready", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning );
				m_DirectoryPickerTreeView.SelectedNode = aNode;
			}
			// Runs on both success and failure, because the catch block does not rethrow.
			this.Cursor = Cursors.Arrow;
		}

		private void m_DirectoryPickerTreeView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			// Mono's TreeView drops its selection when the dialog closes, so Path keeps the last one.
			m_strPath = e.Node.FullPath;
			if((e.Node != null) &&(e.Node.Nodes != null) )
			{
				if((e.Node.Nodes.Count <= 1) || (e.Node.Nodes[0].Text == "xxxnotpopulated"))
				{
					if(e.Node.Nodes.Count ==0)
					{
					}
				}
			}
		}
		#endregion

		#region Public Methods // Properties
		
		private void InitializeTree()
		{
			try
			{
				// Roots arrive as "C:\". The trailing backslash is stripped for the label so that
				// FullPath joins "C:" and "Temp" as "C:\Temp".
				string[] logicalDrives = System.IO.Directory.GetLogicalDrives();
				foreach(string drive in logicalDrives)
				{
					string strName;
					if(drive.IndexOf(@"\")!= -1)
					{	
						strName = drive.Substring(0, drive.Length-1);
					}
					else
					{
						strName = drive;
					}
					// The full root is passed in. Drives that are neither fixed nor removable get
					// no node.
					uint uDriveType = Win32.GetDriveType( drive );
					if( (uDriveType == Win32.DRIVE_FIXED) || (uDriveType == Win32.DRIVE_REMOVABLE) )
					{
                        
						TreeNode driveNode = new TreeNode(strName, 0 , 0 );

						if( strName != "A:" )
						{
							// Don't add floppy drive otherwise may result in floppy access error
							m_DirectoryPickerTreeView.Nodes.Add( driveNode );
						}
						// Selected once it is in the tree, or the tree does not take the selection.
						if( strName == "C:" )
						{
							// If C: is missing or is not fixed or removable, nothing is selected
							// at start.
							m_DirectoryPickerTreeView.SelectedNode = driveNode;
						}
					}
				} 
			}
			catch(Exception e)
			{
				// Errors are only written to the console, so the tree may be left partly filled.
				Console.WriteLine(e.Message.ToString());
			}
		}

		/// <summary>
		/// Removes every node and adds the drive nodes again.
		/// </summary>
		public void ClearTree()
		{
			// Clearing first stops the drive nodes from being added a second time.
			m_DirectoryPickerTreeView.Nodes.Clear();
			InitializeTree();
		}

		public string Path
		{
			get
			{
				// With no selection, the last stored path is returned: either the initial "C:\" or
				// the value set in AfterSelect.
				if( m_DirectoryPickerTreeView.SelectedNode != null )
				{
					// For a node with image index 2, only m_strFileName is set, to the text after
					// the last backslash, and the stored path is left unchanged.
					if( m_DirectoryPickerTreeView.SelectedNode.ImageIndex == 2)
					{
						m_strFileName =  m_DirectoryPickerTreeView.SelectedNode.Text.Substring( m_DirectoryPickerTreeView.SelectedNode.Text.LastIndexOf( @"\") + 1 );
					}
					else
					{
						m_strPath =  m_DirectoryPickerTreeView.SelectedNode.FullPath;
					}
				}
				return m_strPath;
			}
		}

		public string FileName
		{
			get
			{
				// Returns the selected node's full path when its image index is 2, otherwise an
				// empty string. With no selection, it returns the last value.
				if( m_DirectoryPickerTreeView.SelectedNode != null )
				{
					if( m_DirectoryPickerTreeView.SelectedNode.ImageIndex == 2)
					{
						m_strFileName =  m_DirectoryPickerTreeView.SelectedNode.FullPath;
					}
					else
					{
						m_strFileName =  string.Empty;
					}
				}
				return m_strFileName;
			}
		}
		public string Filter
		{
			get
			{
				return m_strFilter;
			}
			set
			{
				m_strFilter = value;
			}
		}

		#endregion

		private void m_DirectoryPickerTreeView_BeforeExpand(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{
			// Only a node whose sole child is the marker gets read from disk, so expanding an
			// already loaded folder keeps its nodes.
			if (e.Node.Nodes.Count <= 1)
				if (e.Node.Nodes[0].Text == "xxxnotpopulated")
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
