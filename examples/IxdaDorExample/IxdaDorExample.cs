using System;
using System.Windows.Forms;
using IxdaDor;

namespace IxdaDorExample
{
	/// <summary>
	/// Example of the library IxdaDor: shows FolderPickerDlg and prints the path chosen, then shows
	/// StartServiceDlg and prints the answer.
	/// </summary>
	class IxdaDorExample
	{
		[STAThread]
		static void Main()
		{
			FolderPickerDlg dlg = new FolderPickerDlg();
			if(dlg.ShowDialog() == DialogResult.OK)
			{
				Console.WriteLine("Folder chosen: " + dlg.Path);
			}
			else
			{
				Console.WriteLine("No folder chosen");
			}
			dlg.Dispose();

			StartServiceDlg startDlg = new StartServiceDlg();
			Console.WriteLine("Start the service: " + startDlg.ShowDialog());
			startDlg.Dispose();
		}
	}
}
