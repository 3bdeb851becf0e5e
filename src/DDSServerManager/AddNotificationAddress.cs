using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace DDSServerManager
{
	/// <summary>
	/// Asks for one notification e-mail address. OK and Cancel close the dialog with their result;
	/// after OK, GetEMailAddress returns the address typed.
	/// </summary>
	public class AddNotificationAddress : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox EMailAddressTB;
		private System.Windows.Forms.Button OKButton;
		private System.Windows.Forms.Button CancelButtonX;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public AddNotificationAddress()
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

		public string GetEMailAddress()
		{
			return EMailAddressTB.Text;
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.EMailAddressTB = new System.Windows.Forms.TextBox();
			this.OKButton = new System.Windows.Forms.Button();
			this.CancelButtonX = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(280, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "E-mail address of the notification recipient:";
			// 
			// EMailAddressTB
			// 
			this.EMailAddressTB.Location = new System.Drawing.Point(8, 32);
			this.EMailAddressTB.Name = "EMailAddressTB";
			this.EMailAddressTB.Size = new System.Drawing.Size(280, 20);
			this.EMailAddressTB.TabIndex = 1;
			this.EMailAddressTB.Text = "";
			// 
			// OKButton
			// 
			this.OKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.OKButton.Location = new System.Drawing.Point(128, 64);
			this.OKButton.Name = "OKButton";
			this.OKButton.TabIndex = 2;
			this.OKButton.Text = "OK";
			// 
			// CancelButtonX
			// 
			this.CancelButtonX.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelButtonX.Location = new System.Drawing.Point(213, 64);
			this.CancelButtonX.Name = "CancelButtonX";
			this.CancelButtonX.TabIndex = 3;
			this.CancelButtonX.Text = "Cancel";
			// 
			// AddNotificationAddress
			// 
			this.AcceptButton = this.OKButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.CancelButtonX;
			this.ClientSize = new System.Drawing.Size(296, 95);
			this.Controls.Add(this.CancelButtonX);
			this.Controls.Add(this.OKButton);
			this.Controls.Add(this.EMailAddressTB);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddNotificationAddress";
			this.ShowInTaskbar = false;
			this.Text = "Add notification recipient";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
