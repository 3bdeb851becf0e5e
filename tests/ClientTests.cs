/*
 * Runs the client service's parts against a real server on this machine. ClientFixture writes the
 * registry settings and an ini of watched and excluded paths, starts ClientParts and the server
 * once for all tests, and waits for the server list file. Tests send jobs through SendToIPC or
 * call the client's parts directly. They then read the server's folder listing over TCP to see
 * which versions it stored. The mini-server and refusing-server tests speak the wire format
 * directly, writing headers with ServerTests.WriteHeader.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DBackupCommsEngine;
using DDSClient;
using DDSSendToHelperLibrary;
using DorsaLix;
using Xunit;

namespace LANBak.Tests
{
	/// <summary>
	/// A server on this machine and the client service's parts, started once for the client tests.
	/// </summary>
	public class ClientFixture : IDisposable
	{
		// The server is named by the address it listens on (its host name's), which every client resolves alike
		public string ServerName = Dns.Resolve(Dns.GetHostName()).AddressList[0].ToString();
		/// <summary>
		/// Machine is passed to GetDDSPathname, so it fixes where this client's files live on the
		/// server.
		/// </summary>
		public string Machine = Environment.MachineName;
		// The monitor ignores windir and the temp folder, so the watched folder is elsewhere
		public string Watch = "/var/tmp/LANBak-client-" + Guid.NewGuid().ToString("N");
		/// <summary>
		/// Outside is an unwatched folder for files that only explicit jobs store.
		/// </summary>
		public string Outside;
		public DDSServer.DDSServerAsync Server = new DDSServer.DDSServerAsync();
		public ClientParts Client;

		public ClientFixture()
		{
			// The server's port matches the client's ClientPort. A minimum free space of 0 keeps
			// storing from being refused, and up to 5 previous versions are kept.
			TestEnv.SetValues(@"Software\TelroLin Software\LANBak\LANBak Server", "ServerPort", 11300, "DDSPath", TestEnv.NewDir("clientstore"),
				"DDSMinFreeSpaceMBytes", "0", "DDSMaxPreviousVersions", "5", "UDPMulticastPort", 8380, "UDPMulticastAddress", "224.0.0.1");
			// SLT 0: every link counts as slow, so backups never go to the primary alone (whenever its pings end)
			TestEnv.SetValues(@"Software\TelroLin Software\LANBak\LANBak Client", "ClientPort", 11300, "MiniServerPort", 11301,
				"SLT", 0, "PrimaryServer", ServerName, "UDPMulticastPort", 8380, "UDPMulticastAddress", "224.0.0.1");
			// The LANBAKDOCS share is the one whose path, /srv/docs, the native-drive test expects
			// back.
			TestEnv.SetValues(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares", "LANBAKDOCS", new string[] { "MaxUses=4294967295", "Path=/srv/docs", "Type=0" });
			// Creating the excluded subfolder also creates Watch itself.
			Directory.CreateDirectory(Watch + "/skip");
			Outside = TestEnv.NewDir("outside");
			File.WriteAllText(Path.Combine(TestEnv.DataDir, "ddsclient.ini"),
				"WatchDir=" + Watch + "\nExcludedFolder=" + Watch + "/skip\nExcludedFileType=.tmp\n");

			// The client parts start before the server, so the server's announcements have a
			// listener to reach.
			Client = new ClientParts(Machine);
			string szError = "";
			Server.Start(ServerName, ref szError);
			// Waits up to 30 seconds, in 100 ms steps, for the server list file, whose contents
			// ServerIsDiscoveredAndListed checks.
			for(int i = 0; i != 300 && !File.Exists(Path.Combine(TestEnv.DataDir, "ddsserverlist.ini")); i++)
				Thread.Sleep(100);
		}

		public void Dispose()
		{
			// The client is stopped first, then the server, and only then is the watched folder
			// removed.
			Client.Dispose();
			Server.Stop();
			Directory.Delete(Watch, true);
		}
	}

	public class ClientTests : IClassFixture<ClientFixture>
	{
		private ClientFixture m_fx;

		public ClientTests(ClientFixture fx)
		{
			m_fx = fx;
		}

		private string DDSPath(string szPathname)
		{
			return DDSClientJobProcessor.GetDDSPathname(m_fx.Machine, szPathname);
		}

		private static string Ipc(string szJob)
		{
			// Each step of the exchange is asserted, and the reply text is returned for the caller
			// to check.
			SendToIPC ipc = new SendToIPC();
			Assert.True(ipc.OpenIPC(false));
			string szReply = "";
			Assert.True(ipc.SignalBackupRequired(szJob, ref szReply));
			ipc.CloseIPC();
			return szReply;
		}

		/// <summary>
		/// The backup times of the stored versions of a local file, current first, as the server lists them.
		/// </summary>
		private ArrayList Versions(string szPathname)
		{
			string szDDS = DDSPath(szPathname);
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			socket.Connect(IPAddress.Parse(m_fx.ServerName), 11300);
			// The server path is backslash-separated, so cutting at the last '\' gives the parent
			// folder to list. ServerTests.Versions then picks out the named file's backup times.
			string szListing = new DDSBrowserCommsEngine().GetDDSFolderData(socket, szDDS.Substring(0, szDDS.LastIndexOf('\\')));
			socket.Close();
			return ServerTests.Versions(szListing, Path.GetFileName(szPathname));
		}

		private bool WaitForVersions(string szPathname, int iCount)
		{
			// Polls for up to 60 seconds, because the watcher stores changed files in the
			// background.
			for(int i = 0; i != 600; i++)
			{
				if(Versions(szPathname).Count >= iCount)
					return true;
				Thread.Sleep(100);
			}
			return false;
		}

		private string NewFile(string szName, string szText)
		{
			string szPathname = Path.Combine(m_fx.Outside, szName);
			File.WriteAllText(szPathname, szText);
			return szPathname;
		}

		private string Backup(string szPathname)
		{
			Assert.Equal("Success.", Ipc("BACKUP_JOB\n" + szPathname));
			// Element 0 is the current version, so this returns the backup time of the copy just
			// stored.
			return (string)Versions(szPathname)[0];
		}

		private string RestoreData(string szPathname, string szBT)
		{
			FileInfo fi = new FileInfo(szPathname);
			// The fields are the server, server path, backup time, and the local file's creation
			// and write times in ticks, each separated by a newline.
			return m_fx.ServerName + "\n" + DDSPath(szPathname) + "\n" + szBT + "\n" + fi.CreationTime.Ticks + "\n" + fi.LastWriteTime.Ticks;
		}

		[Fact]
		public void ServerIsDiscoveredAndListed()
		{
			Assert.Contains("DDSServer=" + m_fx.ServerName, File.ReadAllText(Path.Combine(TestEnv.DataDir, "ddsserverlist.ini")));
		}

		[Fact]
		public void ChangedFilesInWatchedFolderAreStored()
		{
			// Files are only written into the watched folder, so the monitor alone must get them
			// stored.
			File.WriteAllText(m_fx.Watch + "/one.txt", "one");
			File.WriteAllText(m_fx.Watch + "/two.txt", "two");
			Assert.True(WaitForVersions(m_fx.Watch + "/one.txt", 1));
			Assert.True(WaitForVersions(m_fx.Watch + "/two.txt", 1));
		}

		[Fact]
		public void ExcludedPathsAreNotStored()
		{
			File.WriteAllText(m_fx.Watch + "/skip/folder.txt", "x");
			File.WriteAllText(m_fx.Watch + "/type.tmp", "x");
			File.WriteAllText(m_fx.Watch + "/kept.txt", "x");
			// Waiting for kept.txt first gives the excluded files time to have been stored too, so
			// their empty lists mean something.
			Assert.True(WaitForVersions(m_fx.Watch + "/kept.txt", 1));
			Assert.Empty(Versions(m_fx.Watch + "/skip/folder.txt"));
			Assert.Empty(Versions(m_fx.Watch + "/type.tmp"));
		}

		[Fact]
		public void BackupJobStoresFileOutsideWatchedFolders()
		{
			string szFile = NewFile("backup.txt", "backup job");
			Assert.Equal("Success.", Ipc("BACKUP_JOB\n" + szFile));
			Assert.Single(Versions(szFile));
			// A version the server holds already, by its modified time, is not stored again
			Assert.Equal("Success.", Ipc("BACKUP_JOB\n" + szFile));
			Assert.Single(Versions(szFile));
			// A write time one minute later makes the next job store a second version. A missing
			// file gives an error reply.
			File.SetLastWriteTime(szFile, File.GetLastWriteTime(szFile).AddMinutes(1));
			Assert.Equal("Success.", Ipc("BACKUP_JOB\n" + szFile));
			Assert.Equal(2, Versions(szFile).Count);
			Assert.True(DDSErrors.IsError(Ipc("BACKUP_JOB\n" + szFile + ".missing")));
		}

		[Fact]
		public void RestoreJobToTargetAndToOriginalPlace()
		{
			string szFile = NewFile("restore.txt", "first version");
			string szBT = Backup(szFile);
			File.WriteAllText(szFile, "second version");

			string szTarget = Path.Combine(m_fx.Outside, "named", "target.txt");
			// The reply is the target path, and the target's folder "named" did not exist
			// beforehand.
			Assert.Equal(szTarget, Ipc("RESTORE_JOB\n" + RestoreData(szFile, szBT) + "\n" + szTarget));
			Assert.Equal("first version", File.ReadAllText(szTarget));

			// Without a target the first version goes back over the local file, and the reply
			// names that file.
			Assert.Equal(szFile, Ipc("NP_RESTORE_JOB\n" + RestoreData(szFile, szBT)));
			Assert.Equal("first version", File.ReadAllText(szFile));
		}

		[Fact]
		public void PreviewJobRestoresIntoTemp()
		{
			string szFile = NewFile("preview.txt", "preview me");
			string szBT = Backup(szFile);

			// The trailing newline leaves the target empty. The reply is a temp path ending in the
			// file name.
			string szPreview = Ipc("NP_PREVIEW_JOB\n" + RestoreData(szFile, szBT) + "\n");
			Assert.StartsWith(Path.GetTempPath(), szPreview);
			Assert.EndsWith("preview.txt", szPreview);
			Assert.Equal("preview me", File.ReadAllText(szPreview));
			File.Delete(szPreview);
		}

		[Fact]
		public void DeleteJobRemovesVersion()
		{
			string szFile = NewFile("delete.txt", "delete me");
			string szBT = Backup(szFile);

			Assert.False(DDSErrors.IsError(Ipc("DELETE_JOB\n" + m_fx.ServerName + "\n" + DDSPath(szFile) + "\n" + szBT)));
			Assert.Empty(Versions(szFile));
		}

		[Fact]
		public void GetFileSDJobGivesSDOrErrorCode()
		{
			string szFile = NewFile("sd.txt", "sd");
			string szBT = Backup(szFile);

			SendToIPC ipc = new SendToIPC();
			Assert.True(ipc.OpenIPC(false));
			byte[] sd;
			// A stored version's SD comes back empty. A missing path gives four bytes that hold
			// the error as an Int32.
			Assert.True(ipc.SignalBackupRequired("GETFILESD_JOB\n" + m_fx.ServerName + "\n" + DDSPath(szFile) + "\n" + szBT, out sd));
			Assert.Empty(sd);
			Assert.True(ipc.SignalBackupRequired("GETFILESD_JOB\n" + m_fx.ServerName + "\n" + DDSPath(szFile) + ".missing\n" + szBT, out sd));
			Assert.Equal(4, sd.Length);
			Assert.True(DDSErrors.IsError(BitConverter.ToInt32(sd, 0)));
			ipc.CloseIPC();
		}

		[Fact]
		public void InfoJobGivesPrimaryServer()
		{
			Assert.Equal(m_fx.ServerName, Ipc("INFO_JOB\nPrimaryServer"));
		}

		[Fact]
		public void MiniServerAnswersNativeDriveRequest()
		{
			string szPath = "";
			DDSBrowserCommsEngine browser = new DDSBrowserCommsEngine();
			// The share is asked for in lower case and is answered with the path from its registry
			// entry.
			Assert.True(browser.GetDDSClientNativeDriveLetter(Dns.GetHostName(), "lanbakdocs", ref szPath));
			Assert.Equal("/srv/docs", szPath);
			Assert.False(browser.GetDDSClientNativeDriveLetter(Dns.GetHostName(), "nosuchshare", ref szPath));
		}

		// A request to the mini server from a socket bound to szFrom: the reply's lDataSize (1 done, 0 refused),
		// or -1 when the caller breaks the connection off (RST) at once instead of waiting
		private int MiniServerRequest(string szFrom, CommsEngine.DBackupMsgType msgType, string szData, bool bReset)
		{
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// Binding first fixes the source address the mini server sees, which is what the
			// this-machine-only test varies.
			socket.Bind(new IPEndPoint(IPAddress.Parse(szFrom), 0));
			socket.Connect(IPAddress.Parse(m_fx.ServerName), 11301);
			socket.ReceiveTimeout = 120000;
			NetworkStream stream = new NetworkStream(socket, true);
			BinaryWriter writer = new BinaryWriter(stream);
			ServerTests.WriteHeader(writer, msgType, 0, CommsEngine.DBackupMsgDataType.DBackupMsgDataType_String);
			// The text is UTF-16 and ends with "::".
			writer.Write(System.Text.Encoding.Unicode.GetBytes(szData + "::"));
			// Linger on with a zero timeout makes closing send a reset, while off closes normally.
			socket.LingerState = new LingerOption(bReset, 0);
			BinaryReader reader = new BinaryReader(stream);
			// A reply is read only without a reset, and -2 marks a reply whose header did not
			// match.
			int iSize = bReset ? -1 : (reader.ReadString() == "F2FDDS" && reader.ReadUInt32() != 0 ? reader.ReadInt32() : -2);
			stream.Close();
			return iSize;
		}

		[Fact]
		public void MiniServerBacksUpForThisMachineOnly()
		{
			string szFile = NewFile("peer-backup.txt", "asked for by a peer");
			Assert.Equal(0, MiniServerRequest("127.0.0.2", CommsEngine.DBackupMsgType.DBackupMsgType_DDSClient_Peer_BackupFileRequest, szFile, false));
			Assert.Empty(Versions(szFile));
			Assert.Equal(1, MiniServerRequest(m_fx.ServerName, CommsEngine.DBackupMsgType.DBackupMsgType_DDSClient_Peer_BackupFileRequest, szFile, false));
			Assert.Single(Versions(szFile));
		}

		[Fact]
		public void MiniServerOutlivesACallerThatBreaksOff()
		{
			// The first caller resets at once. The mini server must still answer the next request.
			MiniServerRequest(m_fx.ServerName, CommsEngine.DBackupMsgType.DBackupMsgType_DDSClient_NativeDriveRequest, "lanbakdocs", true);
			Assert.Equal(1, MiniServerRequest(m_fx.ServerName, CommsEngine.DBackupMsgType.DBackupMsgType_DDSClient_NativeDriveRequest, "lanbakdocs", false));
		}

		[Fact]
		public void ServiceStopsAtProductKeyCheck()
		{
			string szError = "";
			Assert.False(new DDSClientMain().Start(m_fx.Machine, ref szError));
			Assert.StartsWith("Invalid product key.", szError);
		}

		[Fact]
		public void DuplicateJobsAreDroppedWhileQueued()
		{
			// The 4 MB file is queued first, so the three dup.txt jobs wait behind it while it is
			// processed.
			string szBig = NewFile("big.bin", "");
			byte[] data = new byte[4000000];
			new Random(3).NextBytes(data);
			File.WriteAllBytes(szBig, data);
			string szFile = NewFile("dup.txt", "once");

			m_fx.Client.JobProcessor.AddNewJob(DDSClientJobProcessor.JobType.DDSClient_FileChangeJob, szBig);
			for(int i = 0; i != 3; i++)
				m_fx.Client.JobProcessor.AddNewJob(DDSClientJobProcessor.JobType.DDSClient_FileChangeJob, szFile);
			Assert.True(WaitForVersions(szFile, 1));
			// The extra two seconds give any further copy of dup.txt time to arrive before the
			// count is checked.
			Thread.Sleep(2000);
			Assert.Single(Versions(szFile));
		}

		[Fact]
		public void RefusingServerPassesFileToNextServer()
		{
			// A server at another loopback address that refuses every store request
			TcpListener refuser = new TcpListener(IPAddress.Parse("127.0.0.3"), 11300);
			refuser.Start();
			int iRefused = 0;
			Thread thread = new Thread(delegate()
			{
				try
				{
					while(true)
					{
						Socket s = refuser.AcceptSocket();
						NetworkStream stream = new NetworkStream(s, true);
						BinaryReader reader = new BinaryReader(stream);
						BinaryWriter writer = new BinaryWriter(stream);
						try
						{
							while(reader.ReadString() == "F2FDDS")
							{
								// It holds no file: an exists request (its text ends at "::") is answered no
								bool bExists = reader.ReadUInt32() == (uint)CommsEngine.DBackupMsgType.DBackupMsgType_DDSClient_FileExistsRequest;
								// Skips the rest of the header after the message type.
								reader.ReadBytes(8);
								for(string szText = ""; bExists && !szText.EndsWith("::"); )
									szText += (char)reader.ReadUInt16();
								if(!bExists)
									Interlocked.Increment(ref iRefused);
								// Exists requests get FileNotExists, and anything else gets a size
								// of 0, which counts as refused.
								ServerTests.WriteHeader(writer, CommsEngine.DBackupMsgType.DBackupMsgType_Ack, bExists ? (int)DDSErrors.DDSERROR.FileNotExists : 0, CommsEngine.DBackupMsgDataType.DBackupMsgDataType_Literal);
							}
						}
						catch(IOException)
						{
						}
					}
				}
				catch(SocketException)
				{
				}
			});
			thread.Start();
			m_fx.Client.AliveServers.ProcessDDSServerAliveIP("127.0.0.3\n0\n1", true);

			// Up to 20 files are backed up until the refuser has turned one down. Each file must
			// still succeed and be stored once on the real server.
			for(int i = 0; i != 20 && iRefused == 0; i++)
			{
				string szFile = NewFile("refused" + i + ".txt", "refused " + i);
				Assert.Equal(DDSErrors.DDSERROR.DDSERROR_SUCCESS, m_fx.Client.JobProcessor.BackupFile(szFile));
				Assert.Single(Versions(szFile));
			}
			// The refuser is dropped from the client's list before its listener stops.
			m_fx.Client.AliveServers.ProcessDDSServerShutdown("127.0.0.3");
			refuser.Stop();
			thread.Join();
			Assert.NotEqual(0, iRefused);
		}
	}
}
