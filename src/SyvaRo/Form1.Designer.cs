namespace SyvaRo
{
	public partial class Form1
	{
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.MainTextLabel = new System.Windows.Forms.Label();
			this.TheCancelButton = new System.Windows.Forms.Button();
			this.SendToProgressBar = new System.Windows.Forms.ProgressBar();
			this.IconPictureBox = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// MainTextLabel
			// 
			this.MainTextLabel.Location = new System.Drawing.Point(56, 16);
			this.MainTextLabel.Name = "MainTextLabel";
			this.MainTextLabel.Size = new System.Drawing.Size(320, 32);
			this.MainTextLabel.TabIndex = 0;
			this.MainTextLabel.Text = "Sending to LANBak Network...";
			// 
			// TheCancelButton
			// 
			this.TheCancelButton.Location = new System.Drawing.Point(150, 88);
			this.TheCancelButton.Name = "TheCancelButton";
			this.TheCancelButton.TabIndex = 2;
			this.TheCancelButton.Text = "Cancel";
			this.TheCancelButton.Click += new System.EventHandler(this.TheCancelButton_Click);
			// 
			// SendToProgressBar
			// 
			this.SendToProgressBar.Location = new System.Drawing.Point(16, 56);
			this.SendToProgressBar.Name = "SendToProgressBar";
			this.SendToProgressBar.Size = new System.Drawing.Size(360, 20);
			this.SendToProgressBar.TabIndex = 1;
			// 
			// IconPictureBox
			// 
			this.IconPictureBox.Location = new System.Drawing.Point(16, 16);
			this.IconPictureBox.Name = "IconPictureBox";
			this.IconPictureBox.Size = new System.Drawing.Size(32, 32);
			this.IconPictureBox.TabIndex = 3;
			this.IconPictureBox.TabStop = false;
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.TheCancelButton;
			this.ClientSize = new System.Drawing.Size(392, 122);
			this.Controls.Add(this.IconPictureBox);
			this.Controls.Add(this.SendToProgressBar);
			this.Controls.Add(this.TheCancelButton);
			this.Controls.Add(this.MainTextLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Form1";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "LANBak Send-to";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
