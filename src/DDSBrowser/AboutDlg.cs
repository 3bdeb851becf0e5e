/*
 * Fixed-size About box centered on its owner; OK, or Enter through AcceptButton, closes it with
 * DialogResult.OK.
 */
using System;
using System.Windows.Forms;

namespace DDSBrowser
{
	/// <summary>
	/// Help > About: the program's name and an OK button.
	/// </summary>
	public class AboutDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label NameLabel;
		private System.Windows.Forms.Button OKButton;

		public AboutDlg()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.NameLabel = new System.Windows.Forms.Label();
			this.OKButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// NameLabel
			// 
			this.NameLabel.Location = new System.Drawing.Point(16, 16);
			this.NameLabel.Name = "NameLabel";
			this.NameLabel.Size = new System.Drawing.Size(256, 32);
			this.NameLabel.Text = "TelroLin LANBak Explorer 2.0";
			// 
			// OKButton
			// 
			this.OKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.OKButton.Location = new System.Drawing.Point(104, 56);
			this.OKButton.Name = "OKButton";
			this.OKButton.Text = "OK";
			// 
			// AboutDlg
			// 
			this.AcceptButton = this.OKButton;
			this.ClientSize = new System.Drawing.Size(288, 92);
			this.Controls.Add(this.NameLabel);
			this.Controls.Add(this.OKButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "About LANBak Explorer";
			this.ResumeLayout(false);
		}
	}
}
