using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LANBak.Tests
{
	/// <summary>
	/// A server on this machine and the client service's parts (behind its key check, see ClientParts),
	/// for the programs' tests. Each test backs up its own folder with Backup, so none sees another's files.
	/// Also drives a form's private handlers and answers the dialogs they open.
	/// </summary>
	public class GuiStack : IDisposable
	{
		public string Machine = SystemInformation.ComputerName;
		public ClientParts Parts;
		private DDSServer.DDSServerAsync m_server = new DDSServer.DDSServerAsync();

		public GuiStack()
		{
			string szData = TestEnv.DataDir;
			Directory.CreateDirectory(Path.Combine(szData, "watch"));
			File.WriteAllText(Path.Combine(szData, "ddsclient.ini"), "WatchDir=" + Path.Combine(szData, "watch") + "\n");
			string szLANBak = @"Software\TelroLin Software\LANBak\";
			TestEnv.SetValues(szLANBak + "LANBak Server", "ServerPort", 11000, "DDSPath", TestEnv.NewDir("store"),
				"DDSMinFreeSpaceMBytes", "0", "DDSMaxPreviousVersions", "3", "HoursBetweenMaintenance", 168,
				"UDPMulticastPort", 8080, "UDPMulticastAddress", "224.0.0.1", "SMTPServer", "127.0.0.1",
				"NextMaintenanceTime", DateTime.Now.AddDays(7).ToString("dd/MM/yyyy HH:mm", new System.Globalization.CultureInfo("en-GB")));
			TestEnv.SetValues(szLANBak + "LANBak Client", "ClientPort", 11000, "MiniServerPort", 11001, "SLT", 70,
				"UDPMulticastPort", 8080, "UDPMulticastAddress", "224.0.0.1", "PrimaryServer", null);
			string szError = "";
			Assert.True(m_server.Start(Machine, ref szError), szError);
			Parts = new ClientParts(Machine);
			for(int i = 0; i < 600 && Parts.AliveServers.PrimaryServer == ""; i++)
				Thread.Sleep(100);
			Assert.NotEqual("", Parts.AliveServers.PrimaryServer);
			for(int i = 0; i < 100 && !File.Exists(Path.Combine(szData, "ddsserverlist.ini")); i++)
				Thread.Sleep(100);
		}

		public void Dispose()
		{
			Parts.Dispose();
			m_server.Stop();
		}

		/// <summary>Writes each text in turn as szPath (each a minute newer) and backs each up.</summary>
		public string Backup(string szPath, params string[] aszVersions)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(szPath));
			for(int i = 0; i < aszVersions.Length; i++)
			{
				File.WriteAllText(szPath, aszVersions[i]);
				File.SetLastWriteTime(szPath, DateTime.Now.AddMinutes(i - aszVersions.Length));
				Assert.Equal(DorsaLix.DDSErrors.DDSERROR.DDSERROR_SUCCESS, Parts.JobProcessor.BackupFile(szPath));
			}
			return szPath;
		}

		public static object Get(object o, string szField)
		{
			for(Type t = o.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo fi = t.GetField(szField, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				if(fi != null)
					return fi.GetValue(o);
			}
			throw new MissingFieldException(szField);
		}

		/// <summary>Calls the form's own handler, answering each dialog it opens with the next answer.</summary>
		public static void Call(Form form, string szHandler, object e, params Func<Form, bool>[] answers)
		{
			Queue queue = new Queue(answers);
			int iUnansweredTicks = 0;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 200;
			timer.Tick += delegate
			{
				Form top = Form.ActiveForm;
				foreach(Form f in Application.OpenForms)
					if(f != form && f.Visible && f.Modal)
						top = f;
				if(top != null && top != form && queue.Count > 0 && ((Func<Form, bool>)queue.Peek())(top))
					queue.Dequeue();
				else if(top != null && top != form && ++iUnansweredTicks == 600)
					top.Close();	// no answer fitted for two minutes: the test fails instead of waiting for ever
			};
			timer.Start();
			try
			{
				form.GetType().GetMethod(szHandler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, e ?? EventArgs.Empty });
			}
			finally
			{
				timer.Dispose();
			}
			Assert.Empty(queue);
		}

		/// <summary>An answer: presses the button of that text once the dialog of that type shows.</summary>
		public static Func<Form, bool> Press(string szButton, string szFormType = null)
		{
			return delegate(Form f)
			{
				if(szFormType != null && f.GetType().Name != szFormType)
					return false;
				Button b = FindButton(f, szButton);
				if(b == null || !b.Enabled)
					return false;
				b.PerformClick();
				return true;
			};
		}

		public static Button FindButton(Control c, string szText)
		{
			foreach(Control child in c.Controls)
			{
				if(child is Button && child.Visible && child.Text.Replace("&", "") == szText)
					return (Button)child;
				Button b = FindButton(child, szText);
				if(b != null)
					return b;
			}
			return null;
		}

		public static void Pump(Func<bool> done)
		{
			for(int i = 0; i < 300 && !done(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			Application.DoEvents();
		}
	}

	[CollectionDefinition("gui")]
	public class GuiCollection : ICollectionFixture<GuiStack>
	{
	}
}
