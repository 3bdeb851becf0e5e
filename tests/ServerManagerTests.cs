/*
 * Drives the server manager's Form1 through its private handlers on a separate STA thread, while
 * DialogDriver answers the modal dialogs those handlers open and keeps the message-box texts. Each
 * test starts from the settings and store folder written by the constructor, then checks controls,
 * registry values, message texts, moved files or an SmtpSink session. Call runs a WinForms timer
 * on the form's thread; a dialog's own message loop handles its ticks while the handler waits on
 * it, so each tick can hand one open modal dialog to the next queued answer.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DDSServerManager;
using Microsoft.Win32;
using Xunit;

namespace LANBak.Tests
{
	/// <summary>
	/// Runs a window's job on a UI thread of its own (the handlers end in Application.Exit) and
	/// answers, in turn, each dialog the handlers open; keeps the texts of the message boxes answered.
	/// </summary>
	public class DialogDriver
	{
		/// <summary>
		/// Texts of every modal form with a private msgbox_text field, in the order met, across all
		/// calls on this driver.
		/// </summary>
		public ArrayList Messages = new ArrayList();

		/// <summary>
		/// A background STA thread, as WinForms dialogs need; waits up to 120 s and rethrows the
		/// job's exception wrapped, so it fails the test on the calling thread.
		/// </summary>
		public static void OnUIThread(ThreadStart job)
		{
			Exception error = null;
			Thread t = new Thread(delegate() { try { job(); } catch(Exception e) { error = e; } });
			t.IsBackground = true;
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			Assert.True(t.Join(120000), "the window's job did not end");
			if(error != null)
				throw new Exception("on the UI thread", error);
		}

		/// <summary>Calls a private handler of the form, answering the dialogs it opens.</summary>
		public void Call(object form, string szHandler, params Func<Form, bool>[] answers)
		{
			// A click handler takes the form as sender and empty event args.
			Call(form, szHandler, new object[] { form, EventArgs.Empty }, answers);
		}

		public object Call(object form, string szMethod, object[] args, params Func<Form, bool>[] answers)
		{
			Queue queue = new Queue(answers);
			Form answered = null;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				foreach(Form f in Application.OpenForms)
				{
					// Skips the main form, the dialog last answered (it may still be open after
					// its answer), hidden and non-modal forms, and every form once the answers are
					// used up; one dialog is answered per tick.
					if(f == form || f == answered || !f.Visible || !f.Modal || queue.Count == 0)
						continue;
					FieldInfo fi = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					if(fi != null)
						Messages.Add(fi.GetValue(f));
					// An answer returning false does not mark the dialog, so the same dialog can
					// take the next answer.
					if(((Func<Form, bool>)queue.Dequeue())(f))
						answered = f;
					break;
				}
			};
			timer.Start();
			object result;
			try
			{
				result = form.GetType().GetMethod(szMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
			}
			finally
			{
				// Stopped even when the handler throws, which Invoke reports as a
				// TargetInvocationException.
				timer.Dispose();
			}
			// Every answer must have been used, so a dialog the handler no longer opens fails the
			// test.
			Assert.Empty(queue);
			return result;
		}

		public static Func<Form, bool> Press(string szButton)
		{
			return delegate(Form f) { ((Button)Find(f, szButton)).PerformClick(); return true; };
		}

		public static Control Find(Control c, string szTextOrName)
		{
			foreach(Control child in c.Controls)
			{
				// Depth-first: a child is matched, by text with & mnemonics removed or by name,
				// before its descendants; null when nothing matches.
				if(child.Text.Replace("&", "") == szTextOrName || child.Name == szTextOrName)
					return child;
				Control found = Find(child, szTextOrName);
				if(found != null)
					return found;
			}
			return null;
		}

		public static object Get(object o, string szField)
		{
			// Throws when the field does not exist, as GetField then returns null.
			return o.GetType().GetField(szField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}
	}

	/// <summary>
	/// DDSServerManager's jobs through Form1's own handlers on a real form (under Xvfb), with the
	/// server's settings written for each test and a store folder holding a few files.
	/// </summary>
	public class ServerManagerTests
	{
		private const string KEY = @"Software\TelroLin Software\LANBak\LANBak Server";
		private string m_szStore;
		private DialogDriver m_driver = new DialogDriver();

		public ServerManagerTests()
		{
			m_szStore = TestEnv.NewDir("mgr-store");
			Directory.CreateDirectory(Path.Combine(m_szStore, "sub"));
			File.WriteAllText(Path.Combine(m_szStore, "ddsindex.fdb"), "index");
			File.WriteAllText(Path.Combine(m_szStore, "sub", "1.lba"), "data");
			// The trailing ';' in the addresses gives a single recipient, root@localhost.
			TestEnv.SetValues(KEY, "DDSPath", m_szStore, "DDSMinFreeSpaceMBytes", "500", "DDSMaxPreviousVersions", "2",
				"NotificationDomain", "lanbak@localhost", "SMTPServer", "127.0.0.1",
				"NotificationToEMailAddresses", "root@localhost;", "LicenseKey", "");
		}

		private static string Reg(string szName)
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(KEY);
			// Throws when the value is missing.
			string sz = key.GetValue(szName).ToString();
			key.Close();
			return sz;
		}

		/// <summary>
		/// The form is made, shown and disposed on the UI thread, so all access to it must happen
		/// inside job.
		/// </summary>
		private void OnForm(Action<Form1> job)
		{
			DialogDriver.OnUIThread(delegate
			{
				Form1 form = new Form1();
				form.Show();
				try { job(form); }
				finally { form.Dispose(); }
			});
		}

		private static string Text(Form1 form, string szName)
		{
			return ((Control)DialogDriver.Get(form, szName)).Text;
		}

		private static void SetText(Form1 form, string szName, string szText)
		{
			((Control)DialogDriver.Get(form, szName)).Text = szText;
		}

		private static ListBox Recipients(Form1 form)
		{
			// The field name is used as spelled in the form.
			return (ListBox)DialogDriver.Get(form, "NotificationRecipeintsLB");
		}

		/// <summary>
		/// Answer for the add-address dialog: checks its type, types the address and presses OK.
		/// </summary>
		private static Func<Form, bool> Type(string szAddress)
		{
			return delegate(Form f)
			{
				Assert.IsType<AddNotificationAddress>(f);
				DialogDriver.Find(f, "EMailAddressTB").Text = szAddress;
				((Button)DialogDriver.Find(f, "OK")).PerformClick();
				return true;
			};
		}

		[Fact]
		public void ShowsTheStoredValues()
		{
			OnForm(delegate(Form1 form)
			{
				Assert.Equal(m_szStore, Text(form, "m_locationTB"));
				Assert.Equal("500", Text(form, "m_MFDS_TB"));
				Assert.Equal("2", Text(form, "m_MaxVersionsTB"));
				Assert.Equal("lanbak@localhost", Text(form, "FromDomainTB"));
				Assert.Equal("127.0.0.1", Text(form, "SMTPServerTB"));
				Assert.Equal(new object[] { "root@localhost" }, new ArrayList(Recipients(form).Items).ToArray());
				Assert.True(((Control)DialogDriver.Get(form, "m_OKButton")).Enabled);
			});
		}

		[Fact]
		public void AddsAndRemovesRecipientsAndKeepsOneOfEach()
		{
			OnForm(delegate(Form1 form)
			{
				m_driver.Call(form, "AddRecipientButton_Click", Type("alice@localhost"));
				m_driver.Call(form, "AddRecipientButton_Click", Type("bob@localhost"));
				Recipients(form).SelectedItem = "alice@localhost";
				m_driver.Call(form, "RemoveRecipientButton_Click");
				// A second bob opens the address dialog and then a message box, answered with OK;
				// the list keeps one bob, and alice is gone.
				m_driver.Call(form, "AddRecipientButton_Click", Type("bob@localhost"), DialogDriver.Press("OK"));
				Assert.Equal(new object[] { "root@localhost", "bob@localhost" }, new ArrayList(Recipients(form).Items).ToArray());
				Assert.Equal(new object[] { "This address is already specified." }, m_driver.Messages.ToArray());
			});
		}

		[Fact]
		public void TestSendsTheMailToEveryRecipient()
		{
			using(SmtpSink sink = new SmtpSink())
			{
				OnForm(delegate(Form1 form)
				{
					Recipients(form).Items.Add("bob@localhost");
					// bob is added to the list without the dialog; OK answers the box reporting
					// the mail sent.
					m_driver.Call(form, "TestButton_Click", DialogDriver.Press("OK"));
				});
				Assert.True(sink.WaitFor("RCPT"));
				Assert.Matches("RCPT TO: ?<root@localhost>", (string)sink.Messages[0]);
				// Both recipients are in the first session, so a single mail goes to both.
				Assert.Matches("RCPT TO: ?<bob@localhost>", (string)sink.Messages[0]);
			}
			Assert.Equal(new object[] { "Notification sent successfully.  Please check reception." }, m_driver.Messages.ToArray());
		}

		[Fact]
		public void OkSavesTheValuesAndMovesTheStore()
		{
			// /dev/shm is another file system: the set is copied, then the old files removed.
			string szNewPath = "/dev/shm/lanbak-mgr-" + Guid.NewGuid().ToString("N");
			try
			{
				OnForm(delegate(Form1 form)
				{
					SetText(form, "m_MaxVersionsTB", "5");
					SetText(form, "m_locationTB", szNewPath);
					// The two answers close the moved-data box and the box reporting a problem
					// starting the service.
					m_driver.Call(form, "m_OKButton_Click", DialogDriver.Press("OK"), DialogDriver.Press("OK"));
				});
				Assert.Equal(new object[] { "Backup data moved successfully.", "There was a problem starting the service." }, m_driver.Messages.ToArray());
				Assert.Equal(szNewPath, Reg("DDSPath"));
				Assert.Equal("5", Reg("DDSMaxPreviousVersions"));
				Assert.Equal("data", File.ReadAllText(Path.Combine(szNewPath, "sub/1.lba")));
				Assert.Equal("index", File.ReadAllText(Path.Combine(szNewPath, "ddsindex.fdb")));
				// The old store folder itself is removed after the copy.
				Assert.False(Directory.Exists(m_szStore));
			}
			finally
			{
				if(Directory.Exists(szNewPath))
					Directory.Delete(szNewPath, true);
			}
		}

		[Fact]
		public void FailedCopyInASubfolderKeepsTheStore()
		{
			// A file of the set is already at the new place, so its copy fails: nothing is deleted.
			string szNewPath = "/dev/shm/lanbak-mgr-" + Guid.NewGuid().ToString("N");
			Directory.CreateDirectory(Path.Combine(szNewPath, "sub"));
			File.WriteAllText(Path.Combine(szNewPath, "sub/1.lba"), "other");
			try
			{
				OnForm(delegate(Form1 form)
				{
					SetText(form, "m_locationTB", szNewPath);
					// Two boxes report the failure; the form stays open and DDSPath is kept.
					m_driver.Call(form, "m_OKButton_Click", DialogDriver.Press("OK"), DialogDriver.Press("OK"));
					Assert.True(form.Visible);
				});
				Assert.Equal(new object[] { "There has been a problem moving the backup set.",
					"Failed to move the backup set - check that there is enough space on the target drive." }, m_driver.Messages.ToArray());
				Assert.Equal("data", File.ReadAllText(Path.Combine(m_szStore, "sub/1.lba")));
				Assert.Equal(m_szStore, Reg("DDSPath"));
			}
			finally
			{
				Directory.Delete(szNewPath, true);
			}
		}

		[Fact]
		public void MinimumFreeSpaceUnder200IsRefusedAndNothingWritten()
		{
			OnForm(delegate(Form1 form)
			{
				SetText(form, "m_MFDS_TB", "199");
				SetText(form, "m_MaxVersionsTB", "5");
				m_driver.Call(form, "m_OKButton_Click", DialogDriver.Press("OK"));
				// The refused value is put back to 200 in the field.
				Assert.Equal("200", Text(form, "m_MFDS_TB"));
				Assert.True(form.Visible);
			});
			Assert.Equal(new object[] { "Minimum free disk space to maintain must be greater than 199 MB." }, m_driver.Messages.ToArray());
			Assert.Equal("500", Reg("DDSMinFreeSpaceMBytes"));
			// The valid 5 versions is not written either, as the whole save is refused.
			Assert.Equal("2", Reg("DDSMaxPreviousVersions"));
		}

		[Fact]
		public void DrivePickerListsTheRootAndSetsTheLocationBelowIt()
		{
			ArrayList drives = new ArrayList();
			OnForm(delegate(Form1 form)
			{
				m_driver.Call(form, "m_LocationBrowseButton_Click", delegate(Form f)
				{
					TreeView tree = (TreeView)DialogDriver.Find(f, "m_DirectoryPickerTreeView");
					foreach(TreeNode node in tree.Nodes)
						drives.Add(node.Text);
					// The answer records the tree's root node texts and picks /; the location
					// becomes a folder below it.
					tree.SelectedNode = tree.Nodes[drives.IndexOf("/")];
					((Button)DialogDriver.Find(f, "OK")).PerformClick();
					return true;
				});
				Assert.Equal("/LBD_DEMO", Text(form, "m_locationTB"));
			});
			Assert.Contains("/", drives.ToArray());
		}

		[Fact]
		public void WriteNewDataToRegRules()
		{
			OnForm(delegate(Form1 form)
			{
				object[] none = new object[0];
				// A free space that is not a number is refused as one under 200 is.
				SetText(form, "m_MFDS_TB", "");
				// WriteNewDataToReg is called directly and reports acceptance as its bool result.
				Assert.False((bool)m_driver.Call(form, "WriteNewDataToReg", none, DialogDriver.Press("OK")));
				Assert.Equal("200", Text(form, "m_MFDS_TB"));
				// A 'From' address without '@' is refused and the Notifications page shown.
				SetText(form, "m_MFDS_TB", "200");
				SetText(form, "FromDomainTB", "lanbak");
				Assert.False((bool)m_driver.Call(form, "WriteNewDataToReg", none, DialogDriver.Press("OK")));
				// Index 1 is the Notifications page.
				Assert.Equal(1, ((TabControl)DialogDriver.Get(form, "m_tabControl")).SelectedIndex);
				// More than 10 previous versions is refused, before the backup set is moved.
				SetText(form, "FromDomainTB", "");
				SetText(form, "m_MaxVersionsTB", "11");
				SetText(form, "m_locationTB", m_szStore + "-new");
				Assert.False((bool)m_driver.Call(form, "WriteNewDataToReg", none, DialogDriver.Press("OK")));
				Assert.True(Directory.Exists(m_szStore));
				// The location is set back so the final call does not move the store.
				SetText(form, "m_locationTB", m_szStore);
				// Nothing is written while a value is refused.
				Assert.Equal("500", Reg("DDSMinFreeSpaceMBytes"));
				// 200 MB, 0 versions and an empty 'From' pass; each recipient is stored followed by ';'.
				SetText(form, "m_MaxVersionsTB", "0");
				Recipients(form).Items.Add("bob@localhost");
				// No answers are queued: this call must open no dialog, or it would wait until the
				// UI thread's timeout.
				Assert.True((bool)m_driver.Call(form, "WriteNewDataToReg", none));
			});
			Assert.Equal(new object[] { "Minimum free disk space to maintain must be greater than 199 MB.",
				"'From' domain must include a '@' e.g. lanbak@backup.example",
				"Number of previous versions keep must be between 0 and 10." }, m_driver.Messages.ToArray());
			Assert.Equal("200", Reg("DDSMinFreeSpaceMBytes"));
			Assert.Equal("0", Reg("DDSMaxPreviousVersions"));
			Assert.Equal("", Reg("NotificationDomain"));
			Assert.Equal("root@localhost;bob@localhost;", Reg("NotificationToEMailAddresses"));
			Assert.Equal(m_szStore, Reg("DDSPath"));
		}
	}
}
