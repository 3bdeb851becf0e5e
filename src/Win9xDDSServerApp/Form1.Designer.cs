using System.Threading;

namespace Win9xDDSServerApp
{
	public partial class Form1
	{
		private DDSServerAsync m_ddsServer;
		private System.Windows.Forms.Timer m_myTimer;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Held by the first instance until it ends, so a second one exits at once.
		/// </summary>
		private static Mutex s_Mutex;
	}
}
