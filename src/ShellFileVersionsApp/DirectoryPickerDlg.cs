/*
 * Fixed dialog that asks for a folder to restore files to. The OK and Cancel buttons set
 * DialogResult to close the form, and the title bar has no control box.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ShellFileVersionsApp
{
	/// <summary>
	/// Summary description for DirectoryPickerDlg.
	/// </summary>
	public class DirectoryPickerDlg : System.Windows.Forms.Form
	{
		private DirectoryPicker	directoryPicker1;
		private System.Windows.Forms.Button OKButton;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button CancelButtonX;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public DirectoryPickerDlg()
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
		/// Reads the picker's selected folder at call time, so after the dialog closes it returns
		/// the final selection.
		/// </summary>
		public string Path
		{
			get { return directoryPicker1.Path; }
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.directoryPicker1 = new DirectoryPicker();
			this.OKButton = new System.Windows.Forms.Button();
			this.CancelButtonX = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// directoryPicker1
			// 
			this.directoryPicker1.Cursor = System.Windows.Forms.Cursors.Arrow;
			this.directoryPicker1.Drive = "C:\\";
			this.directoryPicker1.Filter = "*.*";
			this.directoryPicker1.Location = new System.Drawing.Point(8, 32);
			this.directoryPicker1.Name = "directoryPicker1";
			this.directoryPicker1.Size = new System.Drawing.Size(400, 176);
			this.directoryPicker1.TabIndex = 0;
			// 
			// OKButton
			// 
			this.OKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.OKButton.Location = new System.Drawing.Point(248, 216);
			this.OKButton.Name = "OKButton";
			this.OKButton.TabIndex = 1;
			this.OKButton.Text = "OK";
			// 
			// CancelButtonX
			// 
			this.CancelButtonX.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelButtonX.Location = new System.Drawing.Point(336, 216);
			this.CancelButtonX.Name = "CancelButtonX";
			this.CancelButtonX.TabIndex = 2;
			this.CancelButtonX.Text = "Cancel";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(400, 16);
			this.label1.TabIndex = 3;
			this.label1.Text = "Choose a folder to restore the selected files to:";
			// 
			// DirectoryPickerDlg
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(416, 245);
			this.ControlBox = false;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																																	this.label1,
																																	this.CancelButtonX,
																																	this.OKButton,
																																	this.directoryPicker1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DirectoryPickerDlg";
			this.Text = "Select a Folder...";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
