/*
 * These tests drive the versions browser form against a real backup made through the shared
 * GuiStack fixture. They read private fields and call private handlers by name, through
 * GuiStack.Get and GuiStack.Call. Dialogs that a handler opens are answered by the delegates
 * passed to Call: each delegate returns false for a dialog it does not handle. Tests in the "gui"
 * collection share one fixture, and xUnit does not run them in parallel with each other.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using ShellFileVersionsApp;
using Xunit;

namespace LANBak.Tests
{
	/// <summary>ShellFileVersionsApp: Form1 opened for a path, driven through its own handlers.</summary>
	[Collection("gui")]
	public class VersionsAppTests
	{
		private GuiStack m_stack;

		public VersionsAppTests(GuiStack stack)
		{
			m_stack = stack;
		}

		private Form1 Open(string szPath)
		{
			Form1 form = new Form1(new string[] { szPath });
			form.Show();
			// Open returns only after the pump sees the form's m_bDoPosition field set to true.
			GuiStack.Pump(() => (bool)GuiStack.Get(form, "m_bDoPosition"));
			return form;
		}

		private static ListView List(Form1 form, string szName)
		{
			return (ListView)GuiStack.Get(form, szName);
		}

		private static void Select(ListView lv, string szText)
		{
			// Selections are cleared first so that only matching items end up selected. If no item
			// has the given text, as with "", nothing is selected.
			lv.SelectedItems.Clear();
			foreach(ListViewItem lvi in lv.Items)
				if(lvi.Text == szText)
					lvi.Selected = true;
			// Pending messages are processed here, so the form's selection handlers have already
			// filled the versions list when the test asserts.
			Application.DoEvents();
		}

		/// <summary>The earlier version in the versions list: the row holding the older entry.</summary>
		private static void SelectOldest(ListView lv)
		{
			DDSListViewItem oldest = null;
			foreach(DDSListViewItem lvi in lv.Items)
				if(oldest == null || ((BaseFileFolderEntry)lvi.m_bfe).m_dtLastModified < ((BaseFileFolderEntry)oldest.m_bfe).m_dtLastModified)
					oldest = lvi;
			lv.SelectedItems.Clear();
			oldest.Selected = true;
			Application.DoEvents();
		}

		[Fact]
		public void FilePathListsItsVersionsUnderItsDDSPath()
		{
			string szDir = TestEnv.NewDir("vfile");
			string szFile = m_stack.Backup(Path.Combine(szDir, "a.txt"), "one", "two");
			using(Form1 form = Open(szFile))
			{
				// A file path opens its containing folder. The folder's path, with slashes turned
				// to backslashes, is placed under "$ROOT\\" and the machine name.
				Assert.Equal("$ROOT\\" + m_stack.Machine + szDir.Replace('/', '\\'), GuiStack.Get(form, "m_szFullDDSPath"));
				Assert.Equal(2, List(form, "FileVersionsListView").Items.Count);
			}
		}

		[Fact]
		public void FolderPathListsContentsAndEarlierVersionsIntoASubfolderAndBack()
		{
			string szDir = TestEnv.NewDir("vdir");
			m_stack.Backup(Path.Combine(szDir, "a.txt"), "one", "two");
			m_stack.Backup(Path.Combine(szDir, "sub", "b.txt"), "bee");
			using(Form1 form = Open(szDir))
			{
				ListView contents = List(form, "FolderContentsListView");
				Assert.Equal(2, contents.Items.Count);
				Select(contents, "a.txt");
				Assert.Equal(1, List(form, "FileVersionsListView").Items.Count);

				Select(contents, "sub");
				// Double-clicking the selected folder opens it in place. The back link then
				// returns to the parent folder's two entries.
				GuiStack.Call(form, "FolderContentsListView_DoubleClick", null);
				Assert.Equal("b.txt", contents.Items[0].Text);
				Assert.Equal(1, contents.Items.Count);

				GuiStack.Call(form, "m_BackLinkLabel_LinkClicked", new LinkLabelLinkClickedEventArgs(null));
				Assert.Equal(2, contents.Items.Count);
			}
		}

		[Fact]
		public void PreviewRestoresACopyOfTheChosenVersion()
		{
			string szFile = m_stack.Backup(Path.Combine(TestEnv.NewDir("vprev"), "a.txt"), "one", "two");
			using(Form1 form = Open(szFile))
			{
				SelectOldest(List(form, "FileVersionsListView"));
				GuiStack.Call(form, "FVCM_PreviewMenuItem_Click", null);
				// The preview writes the chosen version to a temporary file and records its path
				// in this list. The test deletes that file itself.
				ArrayList previews = (ArrayList)GuiStack.Get(form, "m_alTempPreviewPathnames");
				Assert.Equal("one", File.ReadAllText((string)previews[0]));
				File.Delete((string)previews[0]);
			}
		}

		[Fact]
		public void RestorePutsTheChosenVersionBackAndAsksBeforeOverwriting()
		{
			string szDir = TestEnv.NewDir("vrest");
			string szA = m_stack.Backup(Path.Combine(szDir, "a.txt"), "one", "two");
			string szB = m_stack.Backup(Path.Combine(szDir, "sub", "b.txt"), "bee");
			// Both files are changed on disk, so each restore has something to overwrite.
			File.WriteAllText(szA, "changed");
			File.WriteAllText(szB, "changed");
			using(Form1 form = Open(szDir))
			{
				ListView contents = List(form, "FolderContentsListView");
				Select(contents, "a.txt");
				SelectOldest(List(form, "FileVersionsListView"));
				GuiStack.Call(form, "FVCM_RestoreMenuItem_Click", null);
				Assert.Equal("one", File.ReadAllText(szA));

				Select(contents, "sub");
				// Restoring a folder asks before overwriting; this answers Yes on the overwrite
				// dialog.
				GuiStack.Call(form, "FCCM_Restore_Click", null, GuiStack.Press("Yes", "SFVAFileOverwriteDlg"));
				Assert.Equal("bee", File.ReadAllText(szB));
			}
		}

		[Fact]
		public void DeleteRemovesAVersionThenWithAllVersionsTheFile()
		{
			string szFile = m_stack.Backup(Path.Combine(TestEnv.NewDir("vdel"), "a.txt"), "one", "two", "three");
			using(Form1 form = Open(szFile))
			{
				ListView versions = List(form, "FileVersionsListView");
				Assert.Equal(3, versions.Items.Count);
				SelectOldest(versions);
				// Deleting one chosen version removes only that row.
				GuiStack.Call(form, "FVCM_DeleteMenuItem_Click", null, GuiStack.Press("Yes"));
				Assert.Equal(2, versions.Items.Count);

				Func<Form, bool> allVersions = delegate(Form f)
				{
					if(!(f is SFVADeleteConfirmDlg))
						return false;
					((CheckBox)GuiStack.Get(f, "DeleteAllVersionsCB")).Checked = true;
					return GuiStack.Press("Yes")(f);
				};
				GuiStack.Call(form, "FCCM_Delete_Click", null, allVersions);
				Assert.Equal(0, List(form, "FolderContentsListView").Items.Count);
			}
		}

		[Fact]
		public void PropertiesCountFilesVersionsAndSizes()
		{
			string szDir = TestEnv.NewDir("vprop");
			m_stack.Backup(Path.Combine(szDir, "a.txt"), "one", "three");
			string szContains = null, szSize = null;
			using(Form1 form = Open(szDir))
			{
				Select(List(form, "FolderContentsListView"), "a.txt");
				GuiStack.Call(form, "FCCM_Properties_Click", null, delegate(Form f)
				{
					Label contains = (Label)GuiStack.Get(f, "ContainsLabel");
					// The dialog is left alone until its count label shows the finished total.
					// Only then are both labels read and the dialog closed.
					if(!contains.Text.Contains("files in total."))
						return false;
					szContains = contains.Text;
					szSize = ((Label)GuiStack.Get(f, "SizeBytesLabel")).Text;
					return GuiStack.Press("Close")(f);
				});
			}
			Assert.Contains("1 current version files", szContains);
			Assert.Contains("1 previous version files", szContains);
			// The sizes add up as "one" plus "three", which is 3 + 5 = 8 bytes.
			Assert.Contains("(8 bytes)", szSize);
		}

		[Fact]
		public void ACancelledFolderDeleteKeepsTheFolderAndADeleteWithNothingSelectedRefreshes()
		{
			string szDir = TestEnv.NewDir("vcancel");
			m_stack.Backup(Path.Combine(szDir, "a.txt"), "one");
			m_stack.Backup(Path.Combine(szDir, "sub", "deep", "c.txt"), "see");
			using(Form1 form = Open(szDir))
			{
				ListView contents = List(form, "FolderContentsListView");
				Select(contents, "sub");
				// Cancelling the progress dialog after confirming leaves both entries in the
				// folder.
				GuiStack.Call(form, "FCCM_Delete_Click", null, GuiStack.Press("Yes", "SFVADeleteConfirmDlg"), GuiStack.Press("Cancel", "SFVADeleteProgressDlg"));
				Assert.Equal(2, contents.Items.Count);

				Select(contents, "");
				// With nothing selected, confirming still refreshes the list and leaves both
				// entries.
				GuiStack.Call(form, "FCCM_Delete_Click", null, GuiStack.Press("Yes", "SFVADeleteConfirmDlg"));
				Assert.Equal(2, contents.Items.Count);
			}
		}

		[Fact]
		public void PickerClearTreeListsEachDriveOnce()
		{
			using(DirectoryPicker picker = new DirectoryPicker())
			{
				TreeView tree = (TreeView)GuiStack.Get(picker, "m_DirectoryPickerTreeView");
				picker.ClearTree();
				int iDrives = tree.Nodes.Count;
				Assert.NotEqual(0, iDrives);
				// Clearing the tree a second time rebuilds the same drive nodes rather than adding
				// more.
				picker.ClearTree();
				Assert.Equal(iDrives, tree.Nodes.Count);
			}
		}

		[Fact]
		public void APathWhoseIconCannotBeReadHasNone()
		{
			ShellIconManager sim = new ShellIconManager();
			// For a path that does not exist, both the file and the folder forms return null.
			Assert.Null(sim.GetFileIcon("/nonexistent/a.txt", true));
			Assert.Null(sim.GetFileIcon("/nonexistent/a", false));
		}

		[Fact]
		public void APathNeverBackedUpShowsAnEmptyList()
		{
			using(Form1 form = Open(TestEnv.NewDir("vnone")))
			{
				Assert.Equal(0, List(form, "FolderContentsListView").Items.Count);
			}
		}
	}
}
