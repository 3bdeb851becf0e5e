/*
 * Asks, as a modal dialog, whether to start the service now; its Yes and No buttons give
 * ShowDialog its result. A checkbox, ticked by default, chooses an initial backup straight away
 * over the later one the second label describes.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace IxdaDor
{
	/// <summary>
	/// Pops up dialog to ask if user wants to start service
	/// </summary>
	public class StartServiceDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		/// <summary>
		/// Both Checked and CheckState are set in InitializeComponent, so the box shows ticked when
		/// the dialog opens.
		/// </summary>
		private System.Windows.Forms.CheckBox DoInitialBackupCB;
		/// <summary>
		/// Each button closes ShowDialog with its answer, Yes or No.
		/// </summary>
		private System.Windows.Forms.Button NButton;
		private System.Windows.Forms.Button YButton;
		
		private System.ComponentModel.Container components = null;

		public StartServiceDlg()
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
			this.label1 = new System.Windows.Forms.Label();
			this.DoInitialBackupCB = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.NButton = new System.Windows.Forms.Button();
			this.YButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(360, 24);
			this.label1.TabIndex = 0;
			this.label1.Text = "Do you wish to start the LANBak Client service on this computer now?";
			// 
			// DoInitialBackupCB
			// 
			this.DoInitialBackupCB.Checked = true;
			this.DoInitialBackupCB.CheckState = System.Windows.Forms.CheckState.Checked;
			this.DoInitialBackupCB.Location = new System.Drawing.Point(16, 104);
			this.DoInitialBackupCB.Name = "DoInitialBackupCB";
			this.DoInitialBackupCB.Size = new System.Drawing.Size(312, 24);
			this.DoInitialBackupCB.TabIndex = 1;
			this.DoInitialBackupCB.Text = "Schedule an initial backup of this computer ASAP ";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 40);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(360, 64);
			this.label2.TabIndex = 2;
			this.label2.Text = "By default, an initial backup of this machine will occur within 3 minutes of star" +
				"ting the service.  If you do not wish to perform an initial backup straight away" +
				", clear the click box below.  An initial backup will then be performed within 9" +
				"0 minutes of the service starting.";
			// 
			// NButton
			// 
			this.NButton.DialogResult = System.Windows.Forms.DialogResult.No;
			this.NButton.Location = new System.Drawing.Point(304, 144);
			this.NButton.Name = "NButton";
			this.NButton.TabIndex = 3;
			this.NButton.Text = "No";
			// 
			// YButton
			// 
			this.YButton.DialogResult = System.Windows.Forms.DialogResult.Yes;
			this.YButton.Location = new System.Drawing.Point(216, 144);
			this.YButton.Name = "YButton";
			this.YButton.TabIndex = 4;
			this.YButton.Text = "Yes";
			// 
			// StartServiceDlg
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(392, 179);
			this.Controls.Add(this.YButton);
			this.Controls.Add(this.NButton);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.DoInitialBackupCB);
			this.Controls.Add(this.label1);
			this.Name = "StartServiceDlg";
			this.Text = "Start LANBak on this computer now?";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
