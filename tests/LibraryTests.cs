using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IxdaDor;
using Xunit;

namespace LANBak.Tests
{
	/// <summary>
	/// The libraries IxdaDor (folder picker, under Xvfb) and DDSDataInterface (DDSAdoManager's fragment file).
	/// </summary>
	public class LibraryTests
	{
		[Fact]
		public void FolderPickerListsTheFoldersOfAFolderAndFollowsTheSelection()
		{
			string szDir = TestEnv.NewDir("picker");
			Directory.CreateDirectory(Path.Combine(szDir, "beta"));
			Directory.CreateDirectory(Path.Combine(szDir, "alpha"));
			ArrayList listed = new ArrayList();
			string szPathAtFolder = null;
			string szPathAfter = null;

			DialogDriver.OnUIThread(delegate
			{
				FolderPickerDlg dlg = new FolderPickerDlg();
				System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
				timer.Interval = 100;
				timer.Tick += delegate
				{
					timer.Stop();
					// Opens the tree from the root down to the folder, as a user clicks through it.
					TreeView tree = (TreeView)DialogDriver.Get(DialogDriver.Get(dlg, "folderDirectoryPicker2"), "FolderPickerTreeView");
					TreeNode node = null;
					foreach(TreeNode drive in tree.Nodes)
						if(drive.Text == "/")
							node = drive;
					tree.SelectedNode = node;
					foreach(string szPart in szDir.Substring(1).Split('/'))
					{
						TreeNode next = null;
						foreach(TreeNode child in node.Nodes)
							if(child.Text == szPart)
								next = child;
						Assert.NotNull(next);
						tree.SelectedNode = node = next;
					}
					foreach(TreeNode child in node.Nodes)
						listed.Add(child.Text);
					szPathAtFolder = dlg.Path;
					tree.SelectedNode = node.Nodes[1];
					((Button)DialogDriver.Find(dlg, "OK")).PerformClick();
				};
				timer.Start();
				szPathAfter = dlg.ShowDialog() == DialogResult.OK ? dlg.Path : null;
				dlg.Dispose();
			});
			Assert.Equal(new object[] { "alpha", "beta" }, listed.ToArray());
			Assert.Equal(szDir, szPathAtFolder.Replace('\\', '/'));
			Assert.Equal(szDir + "/beta", szPathAfter.Replace('\\', '/'));
		}

		[Fact]
		public void AdoManagerAppendsEachBlockToTheFragmentFileAtTheOffsetReported()
		{
			// The example runs in a process of its own: Mono's OleDbConnection, which EndDataBlockWrite
			// makes, throws from its finalizer, and the example's config keeps that from ending it.
			string szDir = TestEnv.NewDir("fragment");
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DDSDataInterfaceExample.exe") + "\"");
			psi.WorkingDirectory = szDir;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			Process p = Process.Start(psi);
			string szOut = p.StandardOutput.ReadToEnd();
			Assert.True(p.WaitForExit(60000));
			Assert.Equal(0, p.ExitCode);

			string szFragment = File.ReadAllText(Path.Combine(szDir, "c:/dds/dds1.dds"), Encoding.ASCII);
			MatchCollection blocks = Regex.Matches(szOut, @"Block of (\d+) bytes at offset (\d+) \(begin True, write True\), EndDataBlockWrite returned (-?\d+)");
			Assert.Equal(2, blocks.Count);
			string[] aszBlocks = { "first data block", "second, longer data block" };
			int iEnd = 0;
			for(int i = 0; i < 2; i++)
			{
				int iLength = int.Parse(blocks[i].Groups[1].Value);
				int iOffset = int.Parse(blocks[i].Groups[2].Value);
				Assert.Equal(iEnd, iOffset);
				Assert.Equal(aszBlocks[i], szFragment.Substring(iOffset, iLength));
				// No Jet here: the record is not written and the result is -1.
				Assert.Equal("-1", blocks[i].Groups[3].Value);
				iEnd = iOffset + iLength;
			}
			Assert.Equal(iEnd, szFragment.Length);
		}
	}
}
