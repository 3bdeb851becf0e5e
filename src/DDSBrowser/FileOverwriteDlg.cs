/*
 * Shows a confirmation form that compares a file already on disk with a backed-up copy that would
 * replace it, and returns the user's choice as the dialog result. OnLoad fills the labels from the
 * disk file's FileInfo and from the backed-up entry's size and last-modified time, then fetches
 * one shell icon that both picture boxes draw in their Paint handlers. Yes, No and Cancel close
 * the form through their preset DialogResult values. Yes to all also closes with Yes but
 * additionally sets the public flag.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ShellFileVersionsApp;

namespace DDSBrowser{
	/// <summary>
	/// Asks whether to replace an existing local file with a backed-up one. Callers set
	/// m_szFilename, m_szExistingFilePathname and m_NewFileFolderEntry first and read m_bYesToAll
	/// afterwards.
	/// </summary>
	public class FileOverwriteDlg : System.Windows.Forms.Form {
		// Controls for this form 
		private System.Windows.Forms.Label FileNameLabel;
		private System.Windows.Forms.Label ExistingFileDetailsLabel;
		private System.Windows.Forms.Label NewFileDetailsLabel;
		private System.Windows.Forms.Label WithThisOneLabel;
		private System.Windows.Forms.Button NoDlgButton;
		private System.Windows.Forms.Button YesDlgButton;
		private System.Windows.Forms.Button YesToAllDlgButton;
		private System.Windows.Forms.Button CancelDlgButton;
		public BaseFileFolderEntry m_NewFileFolderEntry;
		public string m_szExistingFilePathname;

		private System.Windows.Forms.Label ReplaceExistingLabel;
		private System.Windows.Forms.PictureBox ExistingIcon;
		private System.Windows.Forms.PictureBox NewIcon;
		public string m_szFilename;

		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Only the Yes to all handler sets this, and nothing here resets it to false.
		/// </summary>
		public bool m_bYesToAll = false;
		/// <summary>
		/// Stays null unless the icon lookup at the end of OnLoad is reached and succeeds.
		/// </summary>
		private System.Drawing.Icon m_FileIcon = null;

		// Constructor(s) 
		public FileOverwriteDlg() {
			InitializeComponent();
		}

		// Dialog class overrides 
		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			// Any failure leaves the remaining labels blank and the icon null rather than blocking
			// the dialog.
			try {
				FileNameLabel.Text = "This folder already contains a file named '" + m_szFilename + "'.";

				// Reading Length below throws if the file is missing; the catch then leaves both
				// detail labels blank while FileNameLabel already shows the name.
				FileInfo fi = new FileInfo(m_szExistingFilePathname);

				ExistingFileDetailsLabel.Text = BaseFileFolderEntry.GetDisplayFriendlyFileSize( fi.Length );
				ExistingFileDetailsLabel.Text += "\nmodified: ";
				DateTime dtLastModified = fi.LastWriteTime;
				ExistingFileDetailsLabel.Text += dtLastModified.ToLongDateString() + " " + dtLastModified.ToShortTimeString();

				// The disk file's size is formatted from its raw byte length by the static helper,
				// while the backed-up entry formats its own original size.
				NewFileDetailsLabel.Text = m_NewFileFolderEntry.GetDisplayFriendlyOriginalSize();
				NewFileDetailsLabel.Text += "\nmodified: ";
				dtLastModified = m_NewFileFolderEntry.m_dtLastModified;
				NewFileDetailsLabel.Text += dtLastModified.ToLongDateString() + " " + dtLastModified.ToShortTimeString();

				ShellIconManager sysIconManager = new ShellIconManager();
				// One icon, looked up by file name, is drawn for both the existing and the new
				// file.
				m_FileIcon = sysIconManager.GetFileIcon(m_szFilename, true);
			}
			catch 
			{
			}
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			this.FileNameLabel = new System.Windows.Forms.Label();
			this.ExistingFileDetailsLabel = new System.Windows.Forms.Label();
			this.NewFileDetailsLabel = new System.Windows.Forms.Label();
			this.WithThisOneLabel = new System.Windows.Forms.Label();
			this.NoDlgButton = new System.Windows.Forms.Button();
			this.YesDlgButton = new System.Windows.Forms.Button();
			this.YesToAllDlgButton = new System.Windows.Forms.Button();
			this.CancelDlgButton = new System.Windows.Forms.Button();
			this.ReplaceExistingLabel = new System.Windows.Forms.Label();
			this.ExistingIcon = new System.Windows.Forms.PictureBox();
			this.NewIcon = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// FileNameLabel
			// 
			this.FileNameLabel.Location = new System.Drawing.Point(32, 16);
			this.FileNameLabel.Name = "FileNameLabel";
			this.FileNameLabel.Size = new System.Drawing.Size(344, 32);
			this.FileNameLabel.TabIndex = 0;
			// 
			// ExistingFileDetailsLabel
			// 
			this.ExistingFileDetailsLabel.Location = new System.Drawing.Point(96, 88);
			this.ExistingFileDetailsLabel.Name = "ExistingFileDetailsLabel";
			this.ExistingFileDetailsLabel.Size = new System.Drawing.Size(280, 40);
			this.ExistingFileDetailsLabel.TabIndex = 1;
			// 
			// NewFileDetailsLabel
			// 
			this.NewFileDetailsLabel.Location = new System.Drawing.Point(96, 160);
			this.NewFileDetailsLabel.Name = "NewFileDetailsLabel";
			this.NewFileDetailsLabel.Size = new System.Drawing.Size(280, 40);
			this.NewFileDetailsLabel.TabIndex = 1;
			// 
			// WithThisOneLabel
			// 
			this.WithThisOneLabel.Location = new System.Drawing.Point(32, 136);
			this.WithThisOneLabel.Name = "WithThisOneLabel";
			this.WithThisOneLabel.Size = new System.Drawing.Size(112, 16);
			this.WithThisOneLabel.TabIndex = 1;
			this.WithThisOneLabel.Text = "with this one?";
			// 
			// NoDlgButton
			// 
			this.NoDlgButton.DialogResult = System.Windows.Forms.DialogResult.No;
			this.NoDlgButton.Location = new System.Drawing.Point(208, 224);
			this.NoDlgButton.Name = "NoDlgButton";
			this.NoDlgButton.TabIndex = 2;
			this.NoDlgButton.Text = "No";
			// 
			// YesDlgButton
			// 
			this.YesDlgButton.DialogResult = System.Windows.Forms.DialogResult.Yes;
			this.YesDlgButton.Location = new System.Drawing.Point(32, 224);
			this.YesDlgButton.Name = "YesDlgButton";
			this.YesDlgButton.TabIndex = 2;
			this.YesDlgButton.Text = "Yes";
			// 
			// YesToAllDlgButton
			// 
			this.YesToAllDlgButton.Location = new System.Drawing.Point(120, 224);
			this.YesToAllDlgButton.Name = "YesToAllDlgButton";
			this.YesToAllDlgButton.TabIndex = 2;
			this.YesToAllDlgButton.Text = "Yes to all";
			this.YesToAllDlgButton.Click += new System.EventHandler(this.YesToAllDlgButton_Click);
			// 
			// CancelDlgButton
			// 
			this.CancelDlgButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelDlgButton.Location = new System.Drawing.Point(296, 224);
			this.CancelDlgButton.Name = "CancelDlgButton";
			this.CancelDlgButton.TabIndex = 2;
			this.CancelDlgButton.Text = "Cancel";
			// 
			// ReplaceExistingLabel
			// 
			this.ReplaceExistingLabel.Location = new System.Drawing.Point(32, 64);
			this.ReplaceExistingLabel.Name = "ReplaceExistingLabel";
			this.ReplaceExistingLabel.Size = new System.Drawing.Size(240, 16);
			this.ReplaceExistingLabel.TabIndex = 1;
			this.ReplaceExistingLabel.Text = "Would you like to replace the existing file";
			// 
			// ExistingIcon
			// 
			this.ExistingIcon.Location = new System.Drawing.Point(48, 88);
			this.ExistingIcon.Name = "ExistingIcon";
			this.ExistingIcon.Size = new System.Drawing.Size(32, 32);
			this.ExistingIcon.TabIndex = 3;
			this.ExistingIcon.TabStop = false;
			this.ExistingIcon.Paint += new System.Windows.Forms.PaintEventHandler(this.ExistingIcon_Paint);
			// 
			// NewIcon
			// 
			this.NewIcon.Location = new System.Drawing.Point(48, 160);
			this.NewIcon.Name = "NewIcon";
			this.NewIcon.Size = new System.Drawing.Size(32, 32);
			this.NewIcon.TabIndex = 3;
			this.NewIcon.TabStop = false;
			this.NewIcon.Paint += new System.Windows.Forms.PaintEventHandler(this.NewIcon_Paint);
			// 
			// FileOverwriteDlg
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(410, 261);
			this.ControlBox = false;
			this.Controls.Add(this.ExistingIcon);
			this.Controls.Add(this.NoDlgButton);
			this.Controls.Add(this.ExistingFileDetailsLabel);
			this.Controls.Add(this.FileNameLabel);
			this.Controls.Add(this.NewFileDetailsLabel);
			this.Controls.Add(this.WithThisOneLabel);
			this.Controls.Add(this.YesDlgButton);
			this.Controls.Add(this.YesToAllDlgButton);
			this.Controls.Add(this.CancelDlgButton);
			this.Controls.Add(this.ReplaceExistingLabel);
			this.Controls.Add(this.NewIcon);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FileOverwriteDlg";
			this.Text = "Confirm File Replace";
			this.ResumeLayout(false);

		}

		/// <summary>
		/// This button has no DialogResult of its own, so the flag must be set here before closing
		/// with Yes.
		/// </summary>
		private void YesToAllDlgButton_Click(object sender, System.EventArgs e) {
			m_bYesToAll = true;			
			this.DialogResult = DialogResult.Yes;

		}

		/// <summary>
		/// DrawIcon on a null icon throws when the lookup failed; the catch leaves the box empty.
		/// </summary>
		private void ExistingIcon_Paint(object sender, System.Windows.Forms.PaintEventArgs e) {
			try {
				e.Graphics.DrawIcon(m_FileIcon, 0, 0);
			}
			catch {
			}
		}

		/// <summary>
		/// Draws the same m_FileIcon as the existing-file box, so a failed lookup leaves both boxes
		/// empty.
		/// </summary>
		private void NewIcon_Paint(object sender, System.Windows.Forms.PaintEventArgs e) {
			try {
				e.Graphics.DrawIcon(m_FileIcon, 0, 0);
			}
			catch {
			}
		}
	}	
}
