using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DBackupCommsEngine;
using DDSServer;
using DorsaLix;
using Xunit;

namespace LANBak.Tests
{
	/// <summary>
	/// A small SMTP listener on 127.0.0.1:25 that keeps, per session, every line it is sent
	/// (the commands and the message).
	/// </summary>
	public class SmtpSink : IDisposable
	{
		private TcpListener m_listener = new TcpListener(IPAddress.Loopback, 25);
		public ArrayList Messages = ArrayList.Synchronized(new ArrayList());

		public SmtpSink()
		{
			m_listener.Start();
			Thread t = new Thread(new ThreadStart(Serve));
			t.IsBackground = true;
			t.Start();
		}

		private void Serve()
		{
			try
			{
				while(true)
				{
					using(TcpClient c = m_listener.AcceptTcpClient())
					{
						StreamReader r = new StreamReader(c.GetStream());
						StreamWriter w = new StreamWriter(c.GetStream());
						w.AutoFlush = true;
						w.Write("220 sink\r\n");
						StringBuilder sb = new StringBuilder();
						string szLine;
						while((szLine = r.ReadLine()) != null && !szLine.ToUpper().StartsWith("QUIT"))
						{
							sb.Append(szLine + "\n");
							if(szLine.ToUpper() == "DATA")
							{
								w.Write("354 go\r\n");
								while((szLine = r.ReadLine()) != null && szLine != ".")
									sb.Append(szLine + "\n");
							}
							w.Write("250 OK\r\n");
						}
						Messages.Add(sb.ToString());
						w.Write("221 bye\r\n");
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Waits up to 60 s for a session whose text holds szText.
		/// </summary>
		public bool WaitFor(string szText)
		{
			for(int i = 0; i < 600; i++)
			{
				foreach(string sz in Messages.ToArray())
					if(sz.IndexOf(szText) != -1)
						return true;
				Thread.Sleep(100);
			}
			return false;
		}

		public void Dispose()
		{
			m_listener.Stop();
		}
	}

	/// <summary>
	/// The backup server's jobs, each through its own DDSServerAsync (as Win9xDDSServerApp starts it) with a fresh
	/// DDSPath, and the client engines on this machine. Runs inside the loopback-only namespace.
	/// </summary>
	public class ServerTests : IDisposable
	{
		private const string KEY = "Software\\TelroLin Software\\LANBak\\LANBak Server\\";
		private const int MCAST_PORT = 18080;
		private static int s_iPort = 11500;
		private int m_iPort;
		private string m_szStore;
		private string m_szWork = TestEnv.NewDir("serverwork");
		private DDSServerAsync m_server = null;
		private string m_szRoot = "$ROOT\\TESTPC\\srv\\docs";
		private DateTime m_dtMT1 = new DateTime(2020, 1, 2, 3, 4, 5);
		private byte[] m_bySD = new byte[] { 1, 2, 3, 4, 5 };

		public void Dispose()
		{
			Stop();
		}

		private void Start(params object[] extraValues)
		{
			// Mono's registry now and then reads a value as missing while several threads read the key
			// at once; the maintenance thread, shared by the servers of this process, then keeps the last
			// test's DDSPath. A start that did not make its own store is made once more.
			for(int iTry = 0; iTry < 2 && (iTry == 0 || !Directory.Exists(m_szStore)); iTry++)
			{
				Stop();
				m_iPort = Interlocked.Increment(ref s_iPort);
				m_szStore = Path.Combine(TestEnv.NewDir("server"), "store");
				TestEnv.SetValues(KEY, "ServerPort", m_iPort, "DDSPath", m_szStore, "DDSMinFreeSpaceMBytes", "0",
					"DDSMaxPreviousVersions", "2", "HoursBetweenMaintenance", 168, "NextMaintenanceTime", NextWeek(),
					"UDPMulticastPort", MCAST_PORT, "UDPMulticastAddress", "224.0.0.1", "SMTPServer", "127.0.0.1",
					"NotificationDomain", "LANBak_Server@localhost", "NotificationToEMailAddresses", "admin@localhost;");
				TestEnv.SetValues(KEY, extraValues);
				m_server = new DDSServerAsync();
				string szError = "";
				Assert.True(m_server.Start("TESTSRV", ref szError), szError);
				// Ready once the maintenance thread has opened the store (it makes DDSPath) and the
				// listener accepts
				for(int i = 0; i < 300 && !Directory.Exists(m_szStore); i++)
					Thread.Sleep(100);
			}
			for(int i = 0; ; i++)
			{
				try
				{
					Connect().Close();
					break;
				}
				catch(SocketException)
				{
					if(i == 300)
						throw;
					Thread.Sleep(100);
				}
			}
		}

		// A time already stored keeps the maintenance thread from writing the key while Start reads it
		private static string NextWeek()
		{
			return DateTime.Now.AddDays(7).ToString("dd/MM/yyyy HH:mm", new System.Globalization.CultureInfo("en-GB"));
		}

		private void Stop()
		{
			if(m_server != null)
				m_server.Stop();
			m_server = null;
		}

		// The server listens on the address its host name resolves to, as clients reach it by name
		private Socket Connect()
		{
			return Connect(null);
		}

		private Socket Connect(IPAddress from)
		{
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			if(from != null)
				s.Bind(new IPEndPoint(from, 0));
			s.Connect(new IPEndPoint(Dns.Resolve(Dns.GetHostName()).AddressList[0], m_iPort));
			return s;
		}

		private static string FileTime(DateTime dt)
		{
			long l = dt.ToFileTime();
			return (l >> 32) + ":" + (l & 0xffffffff);
		}

		// As the client's job processor sends a prepared file
		private DDSErrors.DDSERROR Backup(Socket s, string szName, string szData, byte[] bySD, DateTime dtMT)
		{
			string szFile = Path.Combine(m_szWork, szName);
			File.WriteAllText(szFile, szData);
			long lSize = new FileInfo(szFile).Length;
			string szInfo = "OS=" + lSize + "|CT=" + FileTime(dtMT) + "|MT=" + FileTime(dtMT) + "|SD=" + bySD.Length;
			return new DDSClientCommsEngine().DoBackupData(s, m_szRoot + "\\" + szName, szFile, lSize, szInfo, bySD);
		}

		private DDSErrors.DDSERROR Backup(string szName, string szData, byte[] bySD, DateTime dtMT)
		{
			using(Socket s = Connect())
				return Backup(s, szName, szData, bySD, dtMT);
		}

		private string List(string szFolder)
		{
			using(Socket s = Connect())
				return new DDSBrowserCommsEngine().GetDDSFolderData(s, szFolder);
		}

		// The BT of each listed version of szName, in listing order
		internal static ArrayList Versions(string szListing, string szName)
		{
			ArrayList al = new ArrayList();
			foreach(string szRecord in szListing.Split(new string[] { "\nx" }, StringSplitOptions.None))
			{
				if(szRecord.IndexOf("\nN=" + szName + "\nT=FILE\n") == -1)
					continue;
				foreach(string szField in szRecord.Split('\n'))
					if(szField.StartsWith("BT="))
						al.Add(szField.Substring(3));
			}
			return al;
		}

		// a.txt twice (the first with an SD), b.txt once; returns the older BT of a.txt
		private string BackupTwoVersions()
		{
			Assert.Equal(DDSErrors.DDSERROR.DDSERROR_SUCCESS, Backup("a.txt", "first version of a", m_bySD, m_dtMT1));
			Thread.Sleep(20);
			Assert.Equal(DDSErrors.DDSERROR.DDSERROR_SUCCESS, Backup("a.txt", "second version of a, longer", new byte[0], m_dtMT1.AddDays(1)));
			Assert.Equal(DDSErrors.DDSERROR.DDSERROR_SUCCESS, Backup("b.txt", "only version of b", new byte[0], m_dtMT1));
			return (string)Versions(List(m_szRoot), "a.txt")[1];
		}

		private static long Ticks(string szBT)
		{
			string[] hl = szBT.Split(':');
			return (Convert.ToInt64(hl[0]) << 32) + Convert.ToInt64(hl[1]);
		}

		[Fact]
		public void BackupTwiceListsBothVersions()
		{
			Start();
			BackupTwoVersions();
			string szListing = List(m_szRoot);
			ArrayList alA = Versions(szListing, "a.txt");
			Assert.Equal(2, alA.Count);
			Assert.True(Ticks((string)alA[0]) > Ticks((string)alA[1]), "current version first");
			Assert.Single(Versions(szListing, "b.txt"));
			Assert.Contains("\nN=a.txt\nT=FILE\nS=" + "second version of a, longer".Length + "\n", szListing);
			// The parent lists the folder
			Assert.Contains("\nN=docs\nT=DIR\n", List("$ROOT\\TESTPC\\srv"));
		}

		[Fact]
		public void RestoreOlderVersion()
		{
			Start();
			string szOlder = BackupTwoVersions();
			string szTarget = Path.Combine(m_szWork, "restored.txt");
			using(Socket s = Connect())
				Assert.Equal(DDSErrors.DDSERROR.DDSERROR_SUCCESS, new DDSClientCommsEngine().RestoreDDSFile_Local(s, m_szRoot + "\\a.txt", szOlder, szTarget));
			Assert.Equal("first version of a", File.ReadAllText(szTarget));
		}

		[Fact]
		public void GetSDOfAVersion()
		{
			Start();
			string szOlder = BackupTwoVersions();
			byte[] bySD = null;
			using(Socket s = Connect())
				Assert.Equal(DDSErrors.DDSERROR.DDSERROR_SUCCESS, new DDSClientCommsEngine().GetFileSDData_Local(s, m_szRoot + "\\a.txt", szOlder, ref bySD));
			Assert.Equal(m_bySD, bySD);
		}

		[Fact]
		public void ExistsByModifiedTime()
		{
			Start();
			BackupTwoVersions();
			using(Socket s = Connect())
			{
				DDSClientCommsEngine engine = new DDSClientCommsEngine();
				Assert.Equal(DDSErrors.DDSERROR.NoErrorSeen, engine.DDSFileExists(s, m_szRoot + "\\a.txt", FileTime(m_dtMT1)));
				Assert.Equal(DDSErrors.DDSERROR.FileNotExists, engine.DDSFileExists(s, m_szRoot + "\\a.txt", FileTime(m_dtMT1.AddDays(2))));
			}
		}

		[Fact]
		public void DeleteVersionThenFolder()
		{
			Start();
			string szOlder = BackupTwoVersions();
			using(Socket s = Connect())
				Assert.Equal(DDSErrors.DDSERROR.NoErrorSeen, new DDSClientCommsEngine().DeleteDDSFile_Local(s, m_szRoot + "\\a.txt", szOlder, false));
			Assert.Single(Versions(List(m_szRoot), "a.txt"));
			// The browser engine connects by name on the client's ClientPort setting
			TestEnv.SetValues("Software\\TelroLin Software\\LANBak\\LANBak Client\\", "ClientPort", m_iPort);
			Assert.True(new DDSBrowserCommsEngine().DeleteDDSFolder(Dns.GetHostName(), m_szRoot));
			Assert.Equal("", List(m_szRoot));
		}

		[Fact]
		public void AnnouncesFreeSpaceAndShutdown()
		{
			using(UdpClient udp = new UdpClient(MCAST_PORT))
			{
				udp.JoinMulticastGroup(IPAddress.Parse("224.0.0.1"), IPAddress.Loopback);
				udp.Client.ReceiveTimeout = 20000;
				IPEndPoint ep = null;
				Start();
				string[] szAlive = Encoding.ASCII.GetString(udp.Receive(ref ep)).Split('\n');
				Assert.Equal(3, szAlive.Length);
				Assert.Equal("DDS_SERVER_ALIVE:TESTSRV", szAlive[0]);
				Assert.True((Convert.ToUInt64(szAlive[1]) << 32) + Convert.ToUInt64(szAlive[2]) > 0, "free space");
				Stop();
				string szMsg;
				do
					szMsg = Encoding.ASCII.GetString(udp.Receive(ref ep));
				while(szMsg.StartsWith("DDS_SERVER_ALIVE"));
				Assert.Equal("DDS_SERVER_SHUTDOWN:TESTSRV", szMsg);
			}
		}

		[Fact]
		public void StartAndStopEMails()
		{
			using(SmtpSink sink = new SmtpSink())
			{
				Start();
				Assert.True(sink.WaitFor("Server Started."));
				Stop();
				Assert.True(sink.WaitFor("Server Stopped."));
				Assert.Contains("To: <admin@localhost>", (string)sink.Messages[0]);
			}
		}

		[Fact]
		public void EmptySenderSettingKeepsTheDefaultSender()
		{
			using(SmtpSink sink = new SmtpSink())
			{
				Start("NotificationDomain", "");
				Assert.True(sink.WaitFor("From: <LANBak_Server@"));
			}
		}

		[Fact]
		public void OutOfSpaceDiscardsAndEMails()
		{
			using(SmtpSink sink = new SmtpSink())
			{
				// More free space required than any disk has: the size check (20 s after start)
				// discards the earlier versions, then reports the disk full
				Start("DDSMinFreeSpaceMBytes", "1000000000");
				BackupTwoVersions();
				Assert.True(sink.WaitFor("Out of space"));
				Assert.Single(Versions(List(m_szRoot), "a.txt"));
			}
		}

		[Fact]
		public void StoreDataBeforeDataInfoClosesTheConnection()
		{
			Start();
			using(Socket s = Connect())
			{
				BinaryWriter w = new BinaryWriter(new NetworkStream(s));
				WriteHeader(w, CommsEngine.DBackupMsgType.DBackupMsgType_DDSClient_StoreData, 4, CommsEngine.DBackupMsgDataType.DBackupMsgDataType_Literal);
				w.Write(new byte[] { 1, 2, 3, 4 });
				w.Flush();
				s.ReceiveTimeout = 20000;
				Assert.Equal(0, s.Receive(new byte[64]));
			}
			Assert.Equal("", List(m_szRoot));
		}

		[Fact]
		public void UnknownPathFails()
		{
			Start();
			BackupTwoVersions();
			string szTarget = Path.Combine(m_szWork, "never.txt");
			using(Socket s = Connect())
			{
				DDSClientCommsEngine engine = new DDSClientCommsEngine();
				Assert.Equal(DDSErrors.DDSERROR.FileRestoreFail, engine.RestoreDDSFile_Local(s, m_szRoot + "\\none.txt", "1:2", szTarget));
				Assert.Equal(DDSErrors.DDSERROR.PathNotFound, engine.DDSFileExists(s, m_szRoot + "\\none.txt", FileTime(m_dtMT1)));
			}
			Assert.False(File.Exists(szTarget));
			Assert.Equal("", List(m_szRoot + "\\none"));
		}

		[Fact]
		public void ThirdClientAddressIsRefused()
		{
			Start();
			using(Socket s = Connect(IPAddress.Parse("127.0.0.2")))
				Assert.Equal(DDSErrors.DDSERROR.DDSERROR_SUCCESS, Backup(s, "a.txt", "from the second address", new byte[0], m_dtMT1));
			using(Socket s = Connect(IPAddress.Parse("127.0.0.3")))
			{
				Assert.Equal(DDSErrors.DDSERROR.DDSERROR_STORE_REQUEST_NOT_PERMITTED, Backup(s, "c.txt", "from a third address", new byte[0], m_dtMT1));
				Assert.Equal(DDSErrors.DDSERROR.ServerLicenseFail, new DDSClientCommsEngine().DDSFileExists(s, m_szRoot + "\\a.txt", FileTime(m_dtMT1)));
			}
			// The first two addresses are still served
			using(Socket s = Connect(IPAddress.Parse("127.0.0.2")))
				Assert.Equal(DDSErrors.DDSERROR.NoErrorSeen, new DDSClientCommsEngine().DDSFileExists(s, m_szRoot + "\\a.txt", FileTime(m_dtMT1)));
		}

		// The 19-byte header as the engines write it
		internal static void WriteHeader(BinaryWriter w, CommsEngine.DBackupMsgType type, int lDataSize, CommsEngine.DBackupMsgDataType dataType)
		{
			w.Write("F2FDDS");
			w.Write((uint)type);
			w.Write(lDataSize);
			w.Write((uint)dataType);
		}

		// A header, then szText in UTF-16 in two sends that split its third character
		private static void SendSplit(Socket s, CommsEngine.DBackupMsgType type, int lDataSize, string szText)
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			WriteHeader(w, type, lDataSize, CommsEngine.DBackupMsgDataType.DBackupMsgDataType_String);
			w.Write(Encoding.Unicode.GetBytes(szText));
			byte[] by = ms.ToArray();
			s.Send(by, 24, SocketFlags.None);
			Thread.Sleep(500);
			s.Send(by, 24, by.Length - 24, SocketFlags.None);
		}

		[Fact]
		public void TextSplitInsideACharacterIsRead()
		{
			Start();
			BackupTwoVersions();
			using(Socket s = Connect())
			{
				SendSplit(s, CommsEngine.DBackupMsgType.DBackupMsgType_DDSClient_FileExistsRequest, 0, "FN=" + m_szRoot + "\\a.txt\nMT=" + FileTime(m_dtMT1) + "::");
				s.ReceiveTimeout = 20000;
				BinaryReader r = new BinaryReader(new NetworkStream(s));
				Assert.Equal("F2FDDS", r.ReadString());
				Assert.Equal((uint)CommsEngine.DBackupMsgType.DBackupMsgType_DDSServer_FileExistsResponse, r.ReadUInt32());
				Assert.Equal(0, r.ReadInt32());
			}
			// A peer's mini server answers a drive request the same way
			TcpListener peer = new TcpListener(IPAddress.Any, m_iPort + 1000);
			peer.Start();
			TestEnv.SetValues("Software\\TelroLin Software\\LANBak\\LANBak Client\\", "MiniServerPort", m_iPort + 1000);
			Thread t = new Thread(delegate()
			{
				using(Socket s = peer.AcceptSocket())
				{
					SendSplit(s, CommsEngine.DBackupMsgType.DBackupMsgType_DDSClientMiniServer_NativeDriveResponse, 1, "/srv/docs::");
					s.Shutdown(SocketShutdown.Send);
					while(s.Receive(new byte[4096]) > 0);
				}
			});
			t.Start();
			string szPath = "";
			Assert.True(new DDSBrowserCommsEngine().GetDDSClientNativeDriveLetter(Dns.GetHostName(), "docs", ref szPath));
			t.Join();
			peer.Stop();
			Assert.Equal("/srv/docs", szPath);
		}

		[Fact]
		public void StoreCutOffByAResetLeavesNoTempFile()
		{
			Start();
			// The server's temp files are tmp*.tmp in the temp folder; one this process holds open
			// cannot be opened again (Mono's sharing check)
			ArrayList alBefore = new ArrayList(Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp"));
			using(Socket s = Connect())
			{
				BinaryWriter w = new BinaryWriter(new NetworkStream(s));
				WriteHeader(w, CommsEngine.DBackupMsgType.DBackupMsgType_DDSClient_DataInfo, 0, CommsEngine.DBackupMsgDataType.DBackupMsgDataType_String);
				w.Write(Encoding.Unicode.GetBytes("OP=" + m_szRoot + "\\cut.txt|OS=20000|CT=1:2|MT=1:2|SD=0::"));
				BinaryReader r = new BinaryReader(new NetworkStream(s));
				Assert.Equal("F2FDDS", r.ReadString());
				r.ReadBytes(12);
				// Half of the data announced
				WriteHeader(w, CommsEngine.DBackupMsgType.DBackupMsgType_DDSClient_StoreData, 20000, CommsEngine.DBackupMsgDataType.DBackupMsgDataType_Literal);
				w.Write(new byte[10000]);
				Thread.Sleep(1000);
				s.LingerState = new LingerOption(true, 0);
			}
			bool bLeft = true;
			for(int i = 0; i < 20 && bLeft; i++)
			{
				Thread.Sleep(500);
				bLeft = false;
				foreach(string szFile in Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp"))
				{
					try
					{
						if(!alBefore.Contains(szFile))
							File.OpenRead(szFile).Close();
					}
					catch(FileNotFoundException)
					{
					}
					catch(IOException)
					{
						bLeft = true;
					}
				}
			}
			Assert.False(bLeft, "temp file of the cut store");
		}

		[Fact]
		public void MaintenanceTimeIsStoredInTheFormItIsRead()
		{
			// A culture whose time has designators that en-GB does not read
			CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ko-KR");
			try
			{
				// No stored time: the start stores one, each maintenance pass (every 5 s here) again
				Start("NextMaintenanceTime", "", "HoursBetweenMaintenance", 0);
				Thread.Sleep(6000);
			}
			finally
			{
				CultureInfo.DefaultThreadCurrentCulture = null;
			}
			string szTime = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey(KEY).GetValue("NextMaintenanceTime");
			DateTime.Parse(szTime, new CultureInfo("en-GB", true));
		}
	}
}
