/*
 * Asks the user to confirm deleting the selected files and offers a check box that extends the
 * delete to every earlier version of each file. Yes and No close the dialog through their
 * DialogResult values. Afterwards the caller reads DeleteAllVersions to learn whether the box was
 * ticked.
 */
namespace ShellFileVersionsApp
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class SFVADeleteConfirmDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label WarningLabel;
		private System.Windows.Forms.Button YesButton;
		private System.Windows.Forms.CheckBox DeleteAllVersionsCB;
		private System.Windows.Forms.Label InfoLabel;
		private System.Windows.Forms.Button NoButton;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public SFVADeleteConfirmDlg()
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
            this.WarningLabel = new System.Windows.Forms.Label();
            this.YesButton = new System.Windows.Forms.Button();
            this.DeleteAllVersionsCB = new System.Windows.Forms.CheckBox();
            this.InfoLabel = new System.Windows.Forms.Label();
            this.NoButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // WarningLabel
            // 
            this.WarningLabel.Location = new System.Drawing.Point(11, 34);
            this.WarningLabel.Name = "WarningLabel";
            this.WarningLabel.Size = new System.Drawing.Size(288, 32);
            this.WarningLabel.TabIndex = 8;
            // 
            // YesButton
            // 
            this.YesButton.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.YesButton.Location = new System.Drawing.Point(147, 98);
            this.YesButton.Name = "YesButton";
            this.YesButton.TabIndex = 7;
            this.YesButton.Text = "Yes";
            // 
            // DeleteAllVersionsCB
            // 
            this.DeleteAllVersionsCB.Location = new System.Drawing.Point(11, 66);
            this.DeleteAllVersionsCB.Name = "DeleteAllVersionsCB";
            this.DeleteAllVersionsCB.Size = new System.Drawing.Size(224, 16);
            this.DeleteAllVersionsCB.TabIndex = 5;
            this.DeleteAllVersionsCB.Text = "Delete all previous file versions";
            this.DeleteAllVersionsCB.CheckedChanged += new System.EventHandler(this.DeleteAllVersionsCB_CheckedChanged);
            // 
            // InfoLabel
            // 
            this.InfoLabel.Location = new System.Drawing.Point(11, 10);
            this.InfoLabel.Name = "InfoLabel";
            this.InfoLabel.Size = new System.Drawing.Size(288, 24);
            this.InfoLabel.TabIndex = 4;
            this.InfoLabel.Text = "Are you sure you want to delete the selected files?";
            // 
            // NoButton
            // 
            this.NoButton.DialogResult = System.Windows.Forms.DialogResult.No;
            this.NoButton.Location = new System.Drawing.Point(235, 98);
            this.NoButton.Name = "NoButton";
            this.NoButton.TabIndex = 6;
            this.NoButton.Text = "No";
            // 
            // SFVADeleteConfirmDlg
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(322, 133);
            this.Controls.Add(this.WarningLabel);
            this.Controls.Add(this.YesButton);
            this.Controls.Add(this.DeleteAllVersionsCB);
            this.Controls.Add(this.InfoLabel);
            this.Controls.Add(this.NoButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "SFVADeleteConfirmDlg";
            this.Text = "Deleting...";
            this.ResumeLayout(false);

        }
		#endregion

		private void DeleteAllVersionsCB_CheckedChanged(object sender, System.EventArgs e)
		{
			// The warning appears only while the box is ticked and is blanked when it is cleared,
			// so the label starts and returns empty.
			if (DeleteAllVersionsCB.Checked)
			{
				WarningLabel.Text = "Warning: All files (including previous versions) will be deleted!";
			}
			else
			{
				WarningLabel.Text = "";
			}
		}

		/// <summary>
		/// Reads the check box itself, so the answer is whatever state the user left it in when the
		/// dialog closed.
		/// </summary>
		public bool DeleteAllVersions()
		{
			return (DeleteAllVersionsCB.Checked);
		}

	}
}
