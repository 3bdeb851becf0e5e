/*
 * Shows a confirm-replace prompt that sets a file already on disk beside a stored entry of the
 * same name. The caller sets m_szFilename, m_szExistingFilePathname and m_NewFileFolderEntry after
 * constructing the form and before showing it. OnLoad reads them to fill the labels and to load
 * one shell icon, which both picture boxes draw in their Paint handlers.
 */
namespace ShellFileVersionsApp
{
	using DDSClientServices;
	using System;
	using System.IO;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	/// <summary>
	/// Asks whether to replace a local file. Yes and No close through their DialogResult; Yes to
	/// all also sets m_bYesToAll so the caller can stop asking.
	/// </summary>
	public class SFVAFileOverwriteDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button NoDlgButton;
		private System.Windows.Forms.Label ExistingFileDetailsLabel;
		private System.Windows.Forms.Label FileNameLabel;
		private System.Windows.Forms.Label NewFileDetailsLabel;
		private System.Windows.Forms.Label WithThisOneLabel;
		private System.Windows.Forms.Button YesDlgButton;
		private System.Windows.Forms.Button YesToAllDlgButton;
		private System.Windows.Forms.Button CancelDlgButton;
		private System.Windows.Forms.Label ReplaceExistingLabel;
		private System.Windows.Forms.PictureBox NewIcon;
		// The public members are populated by the calling dialog
		public BaseFileFolderEntry m_NewFileFolderEntry;
		public string m_szExistingFilePathname;
		public string m_szFilename;
		private System.Windows.Forms.PictureBox ExistingIcon;
		/// <summary>
		/// Only the Yes to all handler sets this, and nothing here clears it, so a reused instance
		/// keeps reporting true.
		/// </summary>
		public bool m_bYesToAll = false;
		/// <summary>
		/// Null until OnLoad succeeds in loading it; the two Paint handlers only read it.
		/// </summary>
		private System.Drawing.Icon m_FileIcon = null;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public SFVAFileOverwriteDlg()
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.NoDlgButton = new System.Windows.Forms.Button();
			this.ExistingFileDetailsLabel = new System.Windows.Forms.Label();
			this.FileNameLabel = new System.Windows.Forms.Label();
			this.NewFileDetailsLabel = new System.Windows.Forms.Label();
			this.WithThisOneLabel = new System.Windows.Forms.Label();
			this.YesDlgButton = new System.Windows.Forms.Button();
			this.YesToAllDlgButton = new System.Windows.Forms.Button();
			this.CancelDlgButton = new System.Windows.Forms.Button();
			this.ReplaceExistingLabel = new System.Windows.Forms.Label();
			this.NewIcon = new System.Windows.Forms.PictureBox();
			this.ExistingIcon = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// NoDlgButton
			// 
			this.NoDlgButton.DialogResult = System.Windows.Forms.DialogResult.No;
			this.NoDlgButton.Location = new System.Drawing.Point(208, 222);
			this.NoDlgButton.Name = "NoDlgButton";
			this.NoDlgButton.TabIndex = 10;
			this.NoDlgButton.Text = "No";
			// 
			// ExistingFileDetailsLabel
			// 
			this.ExistingFileDetailsLabel.Location = new System.Drawing.Point(96, 86);
			this.ExistingFileDetailsLabel.Name = "ExistingFileDetailsLabel";
			this.ExistingFileDetailsLabel.Size = new System.Drawing.Size(280, 40);
			this.ExistingFileDetailsLabel.TabIndex = 8;
			// 
			// FileNameLabel
			// 
			this.FileNameLabel.Location = new System.Drawing.Point(32, 14);
			this.FileNameLabel.Name = "FileNameLabel";
			this.FileNameLabel.Size = new System.Drawing.Size(344, 32);
			this.FileNameLabel.TabIndex = 4;
			// 
			// NewFileDetailsLabel
			// 
			this.NewFileDetailsLabel.Location = new System.Drawing.Point(96, 158);
			this.NewFileDetailsLabel.Name = "NewFileDetailsLabel";
			this.NewFileDetailsLabel.Size = new System.Drawing.Size(280, 40);
			this.NewFileDetailsLabel.TabIndex = 7;
			// 
			// WithThisOneLabel
			// 
			this.WithThisOneLabel.Location = new System.Drawing.Point(32, 134);
			this.WithThisOneLabel.Name = "WithThisOneLabel";
			this.WithThisOneLabel.Size = new System.Drawing.Size(112, 16);
			this.WithThisOneLabel.TabIndex = 5;
			this.WithThisOneLabel.Text = "with this one?";
			// 
			// YesDlgButton
			// 
			this.YesDlgButton.DialogResult = System.Windows.Forms.DialogResult.Yes;
			this.YesDlgButton.Location = new System.Drawing.Point(32, 222);
			this.YesDlgButton.Name = "YesDlgButton";
			this.YesDlgButton.TabIndex = 11;
			this.YesDlgButton.Text = "Yes";
			// 
			// YesToAllDlgButton
			// 
			this.YesToAllDlgButton.Location = new System.Drawing.Point(120, 222);
			this.YesToAllDlgButton.Name = "YesToAllDlgButton";
			this.YesToAllDlgButton.TabIndex = 12;
			this.YesToAllDlgButton.Text = "Yes to all";
			this.YesToAllDlgButton.Click += new System.EventHandler(this.YesToAllDlgButton_Click);
			// 
			// CancelDlgButton
			// 
			this.CancelDlgButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelDlgButton.Location = new System.Drawing.Point(296, 222);
			this.CancelDlgButton.Name = "CancelDlgButton";
			this.CancelDlgButton.TabIndex = 9;
			this.CancelDlgButton.Text = "Cancel";
			// 
			// ReplaceExistingLabel
			// 
			this.ReplaceExistingLabel.Location = new System.Drawing.Point(32, 62);
			this.ReplaceExistingLabel.Name = "ReplaceExistingLabel";
			this.ReplaceExistingLabel.Size = new System.Drawing.Size(240, 16);
			this.ReplaceExistingLabel.TabIndex = 6;
			this.ReplaceExistingLabel.Text = "Would you like to replace the existing file";
			// 
			// NewIcon
			// 
			this.NewIcon.Location = new System.Drawing.Point(48, 158);
			this.NewIcon.Name = "NewIcon";
			this.NewIcon.Size = new System.Drawing.Size(32, 32);
			this.NewIcon.TabIndex = 13;
			this.NewIcon.TabStop = false;
			this.NewIcon.Paint += new System.Windows.Forms.PaintEventHandler(this.NewIcon_Paint);
			// 
			// ExistingIcon
			// 
			this.ExistingIcon.Location = new System.Drawing.Point(48, 88);
			this.ExistingIcon.Name = "ExistingIcon";
			this.ExistingIcon.Size = new System.Drawing.Size(32, 32);
			this.ExistingIcon.TabIndex = 14;
			this.ExistingIcon.TabStop = false;
			this.ExistingIcon.Paint += new System.Windows.Forms.PaintEventHandler(this.ExistingIcon_Paint);
			// 
			// SFVAFileOverwriteDlg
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
			this.Name = "SFVAFileOverwriteDlg";
			this.ShowInTaskbar = false;
			this.Text = "Confirm File Replace";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The labels are filled here rather than in the constructor because the public fields are
		/// set after construction.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Any failure, such as a missing existing file, is swallowed and leaves the labels
			// partly filled; the dialog still opens.
			try
			{
				FileNameLabel.Text = "This folder already contains a file named '" + m_szFilename + "'.";
				
				// Constructing FileInfo doesn't read the disk; the Length read below is what
				// throws for a missing file, so FileNameLabel is already set while both details
				// labels stay empty.
				FileInfo fi = new FileInfo (m_szExistingFilePathname);
				// The size and time come from the local file on disk, while the new file's details
				// come from the stored entry.
				ExistingFileDetailsLabel.Text = BaseFileFolderEntry.GetDisplayFriendlyFileSize (fi.Length);

				ExistingFileDetailsLabel.Text += "\nmodified: ";
				DateTime dt = fi.LastWriteTime;
				ExistingFileDetailsLabel.Text += dt.ToLongDateString() + " " + dt.ToShortTimeString();

				// A null m_NewFileFolderEntry throws here, leaving the new-file label empty and
				// m_FileIcon null.
				NewFileDetailsLabel.Text = m_NewFileFolderEntry.GetDisplayFriendlyOriginalSize();
				NewFileDetailsLabel.Text += "\nmodified: ";
				dt = m_NewFileFolderEntry.m_dtLastModified;
				NewFileDetailsLabel.Text+= dt.ToLongDateString() + " " + dt.ToShortTimeString();

				ShellIconManager sim = new ShellIconManager();
				// One icon, found from the file name, is used for both pictures, since both files
				// share that name.
				m_FileIcon = sim.GetFileIcon (m_szFilename, true);
			}
			catch
			{
			}
		}

		private void YesToAllDlgButton_Click(object sender, System.EventArgs e)
		{
			m_bYesToAll = true;
			// The button has no DialogResult of its own, so this assignment is what closes the
			// modal form, with the same result as plain Yes.
			DialogResult = DialogResult.Yes;
		}

		private void ExistingIcon_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			try
			{
				// m_FileIcon stays null if OnLoad failed; the exception from drawing is swallowed
				// and the box stays blank.
				e.Graphics.DrawIcon(m_FileIcon, 0, 0);
			}
			catch
			{
			}
		}

		private void NewIcon_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			try
			{									 
				e.Graphics.DrawIcon (m_FileIcon, 0,0);
			}
			catch
			{
			}
		}
	}
}
