/*
 * Modal form that wraps DirectoryPicker with OK and Cancel buttons. Both buttons set DialogResult,
 * so a dialog opened with ShowDialog closes and returns that result, and the caller then reads
 * Path.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace DDSServerManager
{
	public class DirectoryPickerDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button CancelButtonX;
		private System.Windows.Forms.Button OKButton;
		private DirectoryPicker directoryPicker1;
		private System.Windows.Forms.Label label1;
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

		public string Path
		{
			get
			{
				// Forwards to the picker, which keeps its last selection, so this can still be
				// read after the dialog closes.
				return directoryPicker1.Path;
			}
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.CancelButtonX = new System.Windows.Forms.Button();
			this.OKButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.directoryPicker1 = new DDSServerManager.DirectoryPicker();
			this.SuspendLayout();
			// 
			// CancelButtonX
			// 
			this.CancelButtonX.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelButtonX.Location = new System.Drawing.Point(335, 215);
			this.CancelButtonX.Name = "CancelButtonX";
			this.CancelButtonX.TabIndex = 9;
			this.CancelButtonX.Text = "Cancel";
			// 
			// OKButton
			// 
			this.OKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.OKButton.Location = new System.Drawing.Point(247, 215);
			this.OKButton.Name = "OKButton";
			this.OKButton.TabIndex = 8;
			this.OKButton.Text = "OK";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(7, 7);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(400, 16);
			this.label1.TabIndex = 7;
			this.label1.Text = "Choose a drive where the back-up data set will reside.";
			// 
			// directoryPicker1
			// 
			this.directoryPicker1.Cursor = System.Windows.Forms.Cursors.Arrow;
			this.directoryPicker1.Drive = "C:\\";
			this.directoryPicker1.Filter = "*.*";
			this.directoryPicker1.Location = new System.Drawing.Point(8, 32);
			this.directoryPicker1.Name = "directoryPicker1";
			this.directoryPicker1.Size = new System.Drawing.Size(400, 176);
			this.directoryPicker1.TabIndex = 10;
			// 
			// DirectoryPickerDlg
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(416, 245);
			this.ControlBox = false;
			this.Controls.Add(this.directoryPicker1);
			this.Controls.Add(this.CancelButtonX);
			this.Controls.Add(this.OKButton);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DirectoryPickerDlg";
			this.Text = "Choose a drive...";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
