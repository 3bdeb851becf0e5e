/*
 * Tests the DDSBrowser MainForm against backups stored through the shared GuiStack.
 * BrowserListingTests hands a written listing to the form's private parser on a form whose
 * constructor never ran, so no window or server is involved. BrowserTests opens a real form, walks
 * its folder tree down to a folder that BackedUpFolder stored, and selects list items. It then
 * fires the form's private handlers through GuiStack.Call, passing delegates that answer, in turn,
 * the dialogs each handler opens. The "gui" collection keeps these tests from running in parallel
 * with each other over the one GuiStack.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using DDSBrowser;
using ShellFileVersionsApp;
using Xunit;

namespace LANBak.Tests
{
	/// <summary>DDSBrowser: MainForm's listing rules, and its jobs through its own handlers.</summary>
	public class BrowserListingTests
	{
		[Fact]
		public void ParseRawFolderDataGroupsVersionsUnderTheNewestAndShowsDrivesWithAColon()
		{
			// GetUninitializedObject skips the constructor, so the form has no controls. The test
			// relies on the parse needing only the node and the text passed to it.
			MainForm form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
			BaseTreeNode machine = new BaseTreeNode("PC");
			machine.m_tntType = BaseTreeNode.TREENODE_TYPE.TNT_MACHINE;
			// Each entry is a run of key=value lines after a blank line, ended by "x", and a
			// DDSServer line comes before them all. The asserts expect "c~" to become drive "C:".
			// Both a.txt and b.txt appear twice. For b.txt the newer copy (MT=3) comes second, so
			// grouping must go by modified time and not by order.
			string szData = "DDSServer=srv\n"
				+ "\nN=c~\nT=DIR\nS=0\nx"
				+ "\nN=a.txt\nT=FILE\nS=10\nBT=1:0\nCT=1:0\nMT=3:0\nCS=4\nx"
				+ "\nN=a.txt\nT=FILE\nS=7\nBT=1:0\nCT=1:0\nMT=2:0\nCS=3\nx"
				+ "\nN=b.txt\nT=FILE\nS=5\nBT=1:0\nCT=1:0\nMT=2:0\nx"
				+ "\nN=b.txt\nT=FILE\nS=6\nBT=1:0\nCT=1:0\nMT=3:0\nx";
			typeof(MainForm).GetMethod("ParseRawFolderData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { machine, szData });

			// Three entries: the drive plus one primary per file name, with each older copy held
			// under its primary instead of standing as its own entry.
			Assert.Equal(3, machine.m_alFolderContents.Count);
			Assert.Equal("C:", machine.Nodes[0].Text);
			Assert.Equal(BaseTreeNode.TREENODE_TYPE.TNT_DRIVE, ((BaseTreeNode)machine.Nodes[0]).m_tntType);
			Assert.NotNull(machine.FindExistingFolderEntry(BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR, "C:"));
			foreach(string szName in new string[] { "a.txt", "b.txt" })
			{
				PrimaryFileFolderEntry current = (PrimaryFileFolderEntry)machine.FindExistingFolderEntry(BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE, szName);
				FileFolderEntry earlier = (FileFolderEntry)current.m_alEarlierVersionFileDescriptors[0];
				Assert.Single(current.m_alEarlierVersionFileDescriptors);
				Assert.True(current.m_dtLastModified > earlier.m_dtLastModified);
				Assert.Equal("srv", current.m_szHostDDSName);
			}
			// Size 6 belongs to b.txt's later copy, which is the last in the text, so the newest
			// copy supplies the primary's fields.
			Assert.Equal(6, ((PrimaryFileFolderEntry)machine.FindExistingFolderEntry(BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_FILE, "b.txt")).m_lOriginalSize);
		}
	}

	[Collection("gui")]
	public class BrowserTests
	{
		private GuiStack m_stack;

		public BrowserTests(GuiStack stack)
		{
			m_stack = stack;
		}

		/// <summary>
		/// Controls are reached by field name through GuiStack.Get, since the form keeps them
		/// private.
		/// </summary>
		private static ListView List(MainForm form, string szName)
		{
			return (ListView)GuiStack.Get(form, szName);
		}

		/// <summary>
		/// Pumping messages once after Show lets the form's load work run before a test touches its
		/// tree.
		/// </summary>
		private MainForm Open()
		{
			MainForm form = new MainForm();
			form.Show();
			Application.DoEvents();
			return form;
		}

		/// <summary>Expands the tree from $ROOT down the names given and selects the last node.</summary>
		private BaseTreeNode Go(MainForm form, string szLocalFolder)
		{
			TreeView tree = (TreeView)GuiStack.Get(form, "FolderTreeView");
			// For example "/tmp/x/btree" gives tmp, x, btree, and the machine name is put in front
			// because machines are the children of the $ROOT node.
			ArrayList names = new ArrayList(szLocalFolder.Trim('/').Split('/'));
			names.Insert(0, m_stack.Machine);
			BaseTreeNode node = (BaseTreeNode)tree.Nodes[0];
			foreach(string szName in names)
			{
				// Each node is expanded before its children are searched, so the test expects the
				// children to be present once expansion has happened.
				node.Expand();
				BaseTreeNode next = null;
				foreach(BaseTreeNode child in node.Nodes)
					if(String.Compare(child.Text, szName, true) == 0)	// top folders show as drives do, in capitals
						next = child;
				// The failure message names the part that was not found and the path where the
				// search stopped.
				Assert.True(next != null, szName + " under " + node.FullPath);
				node = next;
			}
			// Selecting the final node and pumping messages lets the form fill its contents list
			// for that folder before the caller reads it.
			tree.SelectedNode = node;
			Application.DoEvents();
			return node;
		}

		private static void Select(ListView lv, string szText)
		{
			// Any match on the text is selected after the list is cleared, so a text that no item
			// has (such as "") leaves nothing selected.
			lv.SelectedItems.Clear();
			foreach(ListViewItem lvi in lv.Items)
				if(lvi.Text == szText)
					lvi.Selected = true;
			Application.DoEvents();
		}

		/// <summary>
		/// a.txt is stored with two contents, "one" then "two", so it has a current and an earlier
		/// version. sub/b.txt is stored once, so the folder holds one file and one subfolder.
		/// </summary>
		private string BackedUpFolder(string szName)
		{
			string szDir = TestEnv.NewDir(szName);
			m_stack.Backup(Path.Combine(szDir, "a.txt"), "one", "two");
			m_stack.Backup(Path.Combine(szDir, "sub", "b.txt"), "bee");
			return szDir;
		}

		[Fact]
		public void TreeShowsTheMachineAndFoldersAndListsFilesWithSizeDateAndEarlierVersions()
		{
			string szDir = BackedUpFolder("btree");
			using(MainForm form = Open())
			{
				Go(form, szDir);
				ListView contents = List(form, "FolderContentsListView");
				Assert.Equal(2, contents.Items.Count);
				Select(contents, "a.txt");
				ListViewItem a = contents.SelectedItems[0];
				// The three-byte current version "two" is expected to show as "1 KB".
				Assert.Equal("1 KB", a.SubItems[1].Text);
				Assert.Equal("File", a.SubItems[2].Text);
				Assert.NotEqual("", a.SubItems[3].Text.Trim());
				// The versions list shows a.txt's one earlier version, made from "one".
				Assert.Equal(1, List(form, "FileVersionsListView").Items.Count);

				// Before any sort the folder comes first. The first click on column 0 puts a.txt
				// first, and the second click turns the order back.
				Assert.Equal("sub", contents.Items[0].Text);
				GuiStack.Call(form, "FolderContentsListView_ColumnClick", new ColumnClickEventArgs(0));
				Assert.Equal("a.txt", contents.Items[0].Text);
				GuiStack.Call(form, "FolderContentsListView_ColumnClick", new ColumnClickEventArgs(0));
				Assert.Equal("sub", contents.Items[0].Text);
			}
		}

		[Fact]
		public void PreviewRestoresATempCopy()
		{
			string szDir = BackedUpFolder("bprev");
			using(MainForm form = Open())
			{
				Go(form, szDir);
				Select(List(form, "FolderContentsListView"), "a.txt");
				GuiStack.Call(form, "FCC_MenuPreview_Click", null);
				ArrayList previews = (ArrayList)GuiStack.Get(form, "m_alTempPreviewPathnames");
				// The preview is expected to hold the current version's text. The temp copy is
				// deleted afterwards because nothing else removes it.
				Assert.Equal("two", File.ReadAllText((string)previews[0]));
				File.Delete((string)previews[0]);
			}
		}

		[Fact]
		public void RestoreAFileToAChosenNameAfterAskingToOverwriteThenAFolderToAPickedFolder()
		{
			string szDir = BackedUpFolder("brest");
			string szTarget = Path.Combine(TestEnv.NewDir("bto"), "copy.txt");
			// The target already exists with other text, so restoring onto it leads to the
			// overwrite question.
			File.WriteAllText(szTarget, "old");
			using(MainForm form = Open())
			{
				Go(form, szDir);
				Select(List(form, "FolderContentsListView"), "a.txt");
				// The save dialog is answered by typing the target into its file-name combo box
				// and pressing Save.
				Func<Form, bool> saveAs = delegate(Form f)
				{
					SaveFileDialog dlg = (SaveFileDialog)GuiStack.Get(form, "RestoreSaveFileDialog");
					((ComboBox)GuiStack.Get(dlg, "fileNameComboBox")).Text = szTarget;
					return GuiStack.Press("Save")(f);
				};
				// Answers are given in order: the save dialog, then No to the prompt between, then
				// Yes in FileOverwriteDlg.
				GuiStack.Call(form, "FCC_menuRestore_Click", null, saveAs, GuiStack.Press("No"), GuiStack.Press("Yes", "FileOverwriteDlg"));

				Select(List(form, "FolderContentsListView"), "sub");
				Func<Form, bool> pick = delegate(Form f)
				{
					// Any form other than the folder picker is left unanswered by this delegate.
					if(!(f is IxdaDor.FolderPickerDlg))
						return false;
					TreeView tree = (TreeView)GuiStack.Get(GuiStack.Get(f, "folderDirectoryPicker2"), "FolderPickerTreeView");
					TreeNode node = tree.Nodes[0];
					tree.SelectedNode = node;
					// Substring(1) drops the leading '/' so the parts start under the picker's
					// root node. Each part found becomes the new selection.
					foreach(string szPart in Path.GetDirectoryName(szTarget).Substring(1).Split('/'))
						foreach(TreeNode child in node.Nodes)
							if(child.Text == szPart)
							{
								tree.SelectedNode = node = child;
								break;
							}
					return GuiStack.Press("OK")(f);
				};
				GuiStack.Call(form, "FCC_menuRestore_Click", null, pick, GuiStack.Press("No"));
			}
			// a.txt's current "two" has replaced "old", and sub was restored beside it with its
			// b.txt.
			Assert.Equal("two", File.ReadAllText(szTarget));
			Assert.Equal("bee", File.ReadAllText(Path.Combine(Path.GetDirectoryName(szTarget), "sub", "b.txt")));
		}

		[Fact]
		public void DeleteAVersionThenAFolder()
		{
			string szDir = BackedUpFolder("bdel");
			using(MainForm form = Open())
			{
				Go(form, szDir);
				ListView contents = List(form, "FolderContentsListView");
				ListView versions = List(form, "FileVersionsListView");
				Select(contents, "a.txt");
				// The one earlier version of a.txt is selected, so after the confirmed delete the
				// versions list is empty.
				versions.Items[0].Selected = true;
				GuiStack.Call(form, "FVCMDeleteMenuItem_Click", null, GuiStack.Press("Yes"));
				Assert.Equal(0, versions.Items.Count);

				Select(contents, "sub");
				// Deleting sub after confirming leaves a.txt as the only item.
				GuiStack.Call(form, "FFC_menuDelete_Click", null, GuiStack.Press("Yes", "SFVADeleteConfirmDlg"));
				Assert.Equal(1, contents.Items.Count);
				Assert.Equal("a.txt", contents.Items[0].Text);
			}
		}

		[Fact]
		public void PropertiesCountFilesVersionsAndSizes()
		{
			string szDir = BackedUpFolder("bprop");
			string szContains = null;
			using(MainForm form = Open())
			{
				BaseTreeNode node = Go(form, szDir);
				((TreeView)GuiStack.Get(form, "FolderTreeView")).SelectedNode = node.Parent;
				Select(List(form, "FolderContentsListView"), Path.GetFileName(szDir));
				// The delegate returns false until ContainsLabel holds its totals, then keeps the
				// text and closes the dialog.
				GuiStack.Call(form, "FCC_menuProperties_Click", null, delegate(Form f)
				{
					Label contains = (Label)GuiStack.Get(f, "ContainsLabel");
					if(!contains.Text.Contains("files in total."))
						return false;
					szContains = contains.Text;
					return GuiStack.Press("Close")(f);
				});
			}
			// a.txt and sub/b.txt give two current files, and a.txt's older copy gives one
			// previous version.
			Assert.Contains("2 current version files", szContains);
			Assert.Contains("1 previous version files", szContains);
		}

		[Fact]
		public void ACancelledFolderDeleteKeepsTheFolderAndMenusWithNothingSelectedDoNothing()
		{
			string szDir = TestEnv.NewDir("bcancel");
			m_stack.Backup(Path.Combine(szDir, "a.txt"), "one");
			// sub holds a nested folder, so its delete has more than one level to go through.
			m_stack.Backup(Path.Combine(szDir, "sub", "deep", "c.txt"), "see");
			using(MainForm form = Open())
			{
				Go(form, szDir);
				ListView contents = List(form, "FolderContentsListView");
				Select(contents, "sub");
				// The delete is confirmed, then cancelled in DeleteProgressDlg, and both items
				// must remain.
				GuiStack.Call(form, "FFC_menuDelete_Click", null, GuiStack.Press("Yes", "SFVADeleteConfirmDlg"), GuiStack.Press("Cancel", "DeleteProgressDlg"));
				Assert.Equal(2, contents.Items.Count);

				// With nothing selected, the restore and delete handlers are expected to leave the
				// list as it was.
				Select(contents, "");
				GuiStack.Call(form, "FCC_menuRestore_Click", null);
				GuiStack.Call(form, "FFC_menuDelete_Click", null, GuiStack.Press("Yes", "SFVADeleteConfirmDlg"));
				Assert.Equal(2, contents.Items.Count);
			}
		}

		[Fact]
		public void RefreshAndAboutOpen()
		{
			BackedUpFolder("bref");
			using(MainForm form = Open())
			{
				GuiStack.Call(form, "aboutMenuItem_Click", null, GuiStack.Press("OK", "AboutDlg"));
				GuiStack.Call(form, "refreshMenuItem_Click", null);
				TreeView tree = (TreeView)GuiStack.Get(form, "FolderTreeView");
				// The tree's root is $ROOT, and this machine must appear among its children once
				// it is expanded.
				Assert.Equal("$ROOT", tree.Nodes[0].Text);
				tree.Nodes[0].Expand();
				bool bFound = false;
				foreach(TreeNode machine in tree.Nodes[0].Nodes)
					bFound |= machine.Text == m_stack.Machine;
				Assert.True(bFound);
			}
		}
	}
}
