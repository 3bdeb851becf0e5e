/*
 * Shows a fixed-size modal dialog around a FolderDirectoryPicker, with OK and Cancel buttons whose
 * DialogResult values end ShowDialog with that answer. After it closes, the caller reads Path,
 * which comes from the picker.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace IxdaDor
{
	/// <summary>
	/// Summary description for FolderPickerDlg.
	/// </summary>
	public class FolderPickerDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private FolderDirectoryPicker folderDirectoryPicker2;

		private System.ComponentModel.Container components = null;

		public FolderPickerDlg()
		{
			//
			// Required for Windows Form Designer support
			//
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

		/// <summary>
		/// Reads through to the picker: the selected node's full path, with a backslash added after
		/// a bare drive such as "C:", or the last path it stored if nothing is selected.
		/// </summary>
		public string Path
		{
			get { return folderDirectoryPicker2.Path; }
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{ 
			this.label1 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.folderDirectoryPicker2 = new FolderDirectoryPicker();
			this.SuspendLayout();

			this.label1.Location = new System.Drawing.Point(7, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(400, 16);
			this.label1.TabIndex = 5;
			this.label1.Text = "Choose a folder to restore the selected files to:";

			this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button1.Location = new System.Drawing.Point(336, 216);
			this.button1.Name = "button1";
			this.button1.TabIndex = 6;
			this.button1.Text = "Cancel";

			this.button2.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button2.Location = new System.Drawing.Point(248, 216);
			this.button2.Name = "button2";
			this.button2.TabIndex = 7;
			this.button2.Text = "OK";

			this.folderDirectoryPicker2.Cursor = System.Windows.Forms.Cursors.Arrow;
			this.folderDirectoryPicker2.Drive = "C:\\";
			this.folderDirectoryPicker2.Filter = "*.*";
			this.folderDirectoryPicker2.Location = new System.Drawing.Point(8, 24);
			this.folderDirectoryPicker2.Name = "folderDirectoryPicker2";
			this.folderDirectoryPicker2.Size = new System.Drawing.Size(400, 184);
			this.folderDirectoryPicker2.TabIndex = 8;

			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(416, 245);
		    this.ControlBox = false;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
						  this.folderDirectoryPicker2, 
						  this.button2,
						  this.button1,
						  this.label1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FolderPickerDlg";
			this.Text = "Choose a folder to backup...";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
