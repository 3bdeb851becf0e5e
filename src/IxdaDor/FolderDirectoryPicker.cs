using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace IxdaDor
{
	/// <summary>
	/// Tree view of local drives and folders for picking a folder.
	/// </summary>
	public class FolderDirectoryPicker : System.Windows.Forms.UserControl
	{
		// Declarations
		private System.Windows.Forms.TreeView FolderPickerTreeView;
		private System.Windows.Forms.ImageList FolderPickerImageList;
		private System.ComponentModel.IContainer components;
		private string m_strPath = "C:\\";
		private string m_strFileName = "";
		private string m_strFilter = "*.*";
		private string m_strDrive = "C:\\";

		public FolderDirectoryPicker()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// Set up image list
			InitializeImages();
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

		#region Component Designer generated code

		/// <summary>
		/// The drive tree is built at load, not in the constructor, so drives are only queried once
		/// the control is shown.
		/// </summary>
		protected override void OnLoad(System.EventArgs e)
		{
			base.OnLoad(e);

			// Set up initial tree of drives
			InitializeTree();
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.FolderPickerTreeView = new System.Windows.Forms.TreeView();
			this.FolderPickerImageList = new System.Windows.Forms.ImageList(this.components);
			this.SuspendLayout();
			// 
			// FolderPickerTreeView
			// 
			this.FolderPickerTreeView.BackColor = System.Drawing.Color.White;
			this.FolderPickerTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.FolderPickerTreeView.ImageIndex = -1;
			this.FolderPickerTreeView.Location = new System.Drawing.Point(0, 0);
			this.FolderPickerTreeView.Name = "FolderPickerTreeView";
			this.FolderPickerTreeView.SelectedImageIndex = -1;
			this.FolderPickerTreeView.Size = new System.Drawing.Size(328, 304);
			this.FolderPickerTreeView.TabIndex = 0;
			this.FolderPickerTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.FolderPickerTreeView_AfterSelect);
			this.FolderPickerTreeView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.FolderPickerTreeView_BeforeExpand);
			// 
			// FolderPickerImageList
			// 
			this.FolderPickerImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.FolderPickerImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// FolderDirectoryPicker
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.FolderPickerTreeView});
			this.Name = "FolderDirectoryPicker";
			this.Size = new System.Drawing.Size(328, 304);
			this.Resize += new System.EventHandler(this.FolderDirectoryPicker_Resize);
			this.ResumeLayout(false);
		}
		#endregion

		private void FolderDirectoryPicker_Resize(object sender, System.EventArgs e)
		{
			FolderPickerTreeView.SetBounds(0,0, 
				this.ClientRectangle.Width,
				this.ClientRectangle.Height);
		}

		protected void InitializeImages()
		{
			// The bitmap must be embedded under this exact resource name. Every node uses it as
			// image 0.
			Stream manStream = this.GetType().Assembly.GetManifestResourceStream("IxdaDor.FolderOpen.bmp");
			Bitmap receivedBitmap = new Bitmap(manStream);
			// The list reads the image only when its handle is made, after the stream is closed,
			// so it gets a copy that does not need the stream.
			FolderPickerImageList.Images.Add(new Bitmap(receivedBitmap));
			receivedBitmap.Dispose();
			manStream.Close();
			FolderPickerTreeView.ImageList = FolderPickerImageList;
			FolderPickerTreeView.ImageIndex = 0;
		}

		protected string BuildDirectory(TreeNode aNode)
		{
			string strPath = aNode.Text;
			if (aNode.Text[aNode.Text.Length - 1] != '\\')
			{
				strPath += "\\";
			}
			return strPath;
		}

		protected void PopulateNode(TreeNode aNode)
		{
			// Old children are removed first, so repopulating never duplicates folders.
			aNode.Nodes.Clear();

			this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
			
			try
			{
				// FullPath joins node texts with backslashes, so "C:" then "Windows" gives
				// "C:\Windows". The trailing backslash is added so that a bare drive becomes "C:\"
				// and not the drive's current directory.
				string strNodePath = aNode.FullPath;
				if (strNodePath[strNodePath.Length - 1] != '\\')
				{
					strNodePath += "\\";
				}
				// Where the root is "/" (no drive letters), "/" joined with "\" would read as a UNC path.
				strNodePath = strNodePath.Replace("/\\", "/");

				// Get directories in selected path
				string[] strDirectories = Directory.GetDirectories(strNodePath);
				Array.Sort(strDirectories);

				int i = 0;

				// Loop through directories and add to tree
				for (i = 0; i < strDirectories.Length; i++)
				{
					int j = strDirectories[i].LastIndexOfAny(new char[] {'\\', '/'});

					TreeNode subNode;
					if (j != -1 || j != strDirectories[i].Length - 1)
					{
						subNode = new TreeNode(strDirectories[i].Substring(j+1), 0, 0);
					}
					else
					{
						subNode = new TreeNode(strDirectories[i], 0, 0);
					}

					// The placeholder child gives the node an expand button. BeforeExpand replaces
					// it with real folders the first time the node opens.
					subNode.Nodes.Add(new TreeNode("xxxnotpopulated", 0, 0));
					aNode.Nodes.Add(subNode);
				}
				aNode.Expand();
			}
			catch  // Nothing bad...
			{
				// Drive doesn't exist / Not ready.
				MessageBox.Show("The device is not ready", "Warning", 
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				FolderPickerTreeView.SelectedNode = aNode;
			}
			// The catch swallows errors, so the cursor is restored on both paths.
			this.Cursor = System.Windows.Forms.Cursors.Arrow;
		}

		private void FolderPickerTreeView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			// Mono's TreeView drops its selection when the dialog closes, so Path keeps the last one.
			m_strPath = e.Node.FullPath.Replace("/\\", "/");
			// A drive node reads "C:", which means that drive's current directory; its root is "C:\".
			if (m_strPath.EndsWith(":"))
			{
				m_strPath += "\\";
			}
			if (e.Node != null && e.Node.Nodes != null)
			{
				// This skips nodes with no children or several real ones. A node with a single
				// child, whether placeholder or real, is reloaded.
				if ((e.Node.Nodes.Count > 1 && e.Node.Nodes[0].Text != "xxxnotpopulated") || e.Node.Nodes.Count == 0)
				{
					return;
				}
			}
			PopulateNode(e.Node);
		}

		private void InitializeTree()
		{
			try
			{
				// Get logical drives
				string[] strDrives = Directory.GetLogicalDrives();

				foreach (string strDrive in strDrives)
				{
					// Strip last backslash if exists
					string strText;
					if (strDrive.IndexOf("\\") != -1)
					{
						// Drive strings end in a backslash ("C:\"). Node text becomes "C:" so
						// FullPath builds "C:\Windows" without a doubled separator.
						strText = strDrive.Substring(0,strDrive.Length-1);
					}
					else
					{
						strText = strDrive;
					}

					// Create node
					TreeNode Node = new TreeNode(strText, 0, 0);

					// Add dummy node so node will have expand buttons
					Node.Nodes.Add(new TreeNode("xxxnotpopulated", 0, 0));

					// Add node to tree
					FolderPickerTreeView.Nodes.Add(Node);

					// Set default selected folder to C: drive, once it is in the tree, or the
					// tree does not take the selection
					if (strText == "C:")
					{
						FolderPickerTreeView.SelectedNode = Node;
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message.ToString());
			}
		}

		/// <summary>
		/// Rebuilding drops every expanded folder and the current selection.
		/// </summary>
		public void ClearTree()
		{
			FolderPickerTreeView.Nodes.Clear();
			InitializeTree();
		}

		public string Path
		{
			get
			{
				if (FolderPickerTreeView.SelectedNode != null)
				{
					if (FolderPickerTreeView.SelectedNode.ImageIndex == 2)
					{
						m_strFileName = FolderPickerTreeView.SelectedNode.Text.Substring(
							FolderPickerTreeView.SelectedNode.Text.LastIndexOf("\\") + 1);
					}
					else
					{
						m_strPath = FolderPickerTreeView.SelectedNode.FullPath.Replace("/\\", "/");
						if (m_strPath.EndsWith(":"))
						{
							m_strPath += "\\";
						}
					}
				}
				
				return m_strPath;
			}
		}
  
		public string FileName
		{
			get
			{
				if (FolderPickerTreeView.SelectedNode != null)
				{
					if (FolderPickerTreeView.SelectedNode.ImageIndex == 2)
					{
						m_strFileName = FolderPickerTreeView.SelectedNode.FullPath;
					}
					else
					{
						m_strFileName = string.Empty;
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

		private void FolderPickerTreeView_BeforeExpand(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{
			// Only an untouched placeholder triggers a load, so nodes already filled keep their
			// subtree.
			if ((e.Node.Nodes.Count <= 1 && e.Node.Nodes[0].Text == "xxxnotpopulated"))
			{
				PopulateNode(e.Node);			
			}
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
