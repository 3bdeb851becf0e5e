/*
 * Tests the client's local pieces without running the whole service. DDSDataProcessor's preprocess
 * and decrypt pair is checked on temp files, and the interop lookups are checked through registry
 * values the tests write. DDSClientAliveServers is checked alone, with its UDP listener, and
 * through BrowserEngine. Each test gets a fresh temp folder and a key and IV made from seeded
 * Random, and Dispose removes the folder.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DDSClient;
using DDSClientServices;
using DDSInteropServices;
using Microsoft.Win32;
using Xunit;

namespace LANBak.Tests
{
	/// <summary>The client's local services, through DDSDataProcessor and the lookups their callers make; its list of alive servers.</summary>
	public class ClientLibTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own folder.
		/// </summary>
		private string m_szDir = Path.Combine(Path.GetTempPath(), "clientlib-" + Guid.NewGuid().ToString("N"));
		private byte[] m_key = new byte[32];
		private byte[] m_iv = new byte[16];
		private CDDSLocalInteropServicesClass m_iop = new CDDSLocalInteropServicesClass();

		public ClientLibTests()
		{
			TestEnv.Init();
			Directory.CreateDirectory(m_szDir);
			// Fixed seeds give the same 32-byte key and 16-byte IV on every run.
			new Random(7).NextBytes(m_key);
			new Random(8).NextBytes(m_iv);
		}

		public void Dispose()
		{
			Directory.Delete(m_szDir, true);
		}

		/// <summary>
		/// Wraps the call's many ref parameters. When it succeeds, the info text must end with
		/// "|SD=0"; when it fails, the info text is not checked.
		/// </summary>
		private bool PreProcess(string szPath, ref string szEncrypted, ref bool bSharingViolation)
		{
			long lMaxSize = 0, lFinalSize = 0;
			string szInfo = "";
			object objSD;
			uint uiSize = 0;
			bool ok = DDSDataProcessor.PreProcessDataForTransmission(szPath, m_key, m_iv, m_iop, ref lMaxSize,
				ref szEncrypted, ref lFinalSize, ref szInfo, out objSD, ref uiSize, ref bSharingViolation);
			Assert.True(!ok || szInfo.EndsWith("|SD=0"));
			return ok;
		}

		[Fact]
		public void BackupDataRoundTrip()
		{
			string szSource = Path.Combine(m_szDir, "source.bin");
			byte[] data = new byte[200000];
			new Random(1).NextBytes(data);
			// Zeroing the first 50000 bytes gives the data one stretch that compresses well and a
			// random remainder.
			Array.Clear(data, 0, 50000);
			File.WriteAllBytes(szSource, data);

			string szEncrypted = "";
			bool bSharingViolation = false;
			Assert.True(PreProcess(szSource, ref szEncrypted, ref bSharingViolation));
			Assert.False(bSharingViolation);

			string szTarget = Path.Combine(m_szDir, "restored", "target.bin");
			// The "restored" folder does not exist yet, so success also means the target's folder
			// was created. The bytes must then match exactly.
			Assert.Equal(DorsaLix.DDSErrors.DDSERROR.ERROR_SUCCESS,
				DDSDataProcessor.DecryptAndDecompressData(szEncrypted, szTarget, m_key, m_iv, m_iop, false));
			Assert.Equal(data, File.ReadAllBytes(szTarget));
		}

		[Fact]
		public void FileOpenForWritingIsSharingViolation()
		{
			string szSource = Path.Combine(m_szDir, "busy.txt");
			File.WriteAllText(szSource, "busy");
			string szEncrypted = "";
			bool bSharingViolation = false;
			// Another open handle with write access makes preprocessing fail with the
			// sharing-violation flag set, not just a false result.
			using (FileStream writer = new FileStream(szSource, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
			{
				Assert.False(PreProcess(szSource, ref szEncrypted, ref bSharingViolation));
				Assert.True(bSharingViolation);
			}
			// Once the writer is closed, BackupFileNT on the same file returns 0.
			Assert.Equal(0u, m_iop.BackupFileNT(szSource, Path.Combine(m_szDir, "stream"), ""));
		}

		[Fact]
		public void DamagedBackupDataFailsAndLeavesNoFileOpen()
		{
			string szRaw = Path.Combine(m_szDir, "damaged.raw");
			// A hundred zero bytes are not valid backup data. Even so, the raw file must be
			// deleted and no handle to it left open.
			File.WriteAllBytes(szRaw, new byte[100]);
			Assert.Equal(DorsaLix.DDSErrors.DDSERROR.ERROR_PREPROCESS_DATA_FOR_RESTORE_FAILED,
				DDSDataProcessor.DecryptAndDecompressData(szRaw, Path.Combine(m_szDir, "damaged.txt"), m_key, m_iv, m_iop, false));
			Assert.False(File.Exists(szRaw));
			Assert.DoesNotContain("damaged.raw", TestEnv.OpenFiles());
		}

		[Fact]
		public void AliveServersPulseEachServerOnceAndPassOverOneThatDoesNotResolve()
		{
			// The port is set before construction because the object is built from these values.
			TestEnv.SetValues(@"Software\TelroLin Software\LANBak\LANBak Client", "ClientPort", 11500);
			// Announcements may come before Start (the client service starts its UDP listener first)
			DDSClientAliveServers servers = new DDSClientAliveServers();
			try
			{
				// GONE is announced only before the first pulse and LIVE is announced again after
				// it, so after the second pulse only LIVE is expected in the list.
				servers.ProcessDDSServerAliveIP("LANBAK-LIVE.INVALID\n0\n1", false);
				servers.ProcessDDSServerAliveIP("LANBAK-GONE.INVALID\n0\n1", false);
				servers.HandlePulse();
				servers.ProcessDDSServerAliveIP("LANBAK-LIVE.INVALID\n0\n1", false);
				servers.HandlePulse();
				string[] szServers = null;
				Assert.True(servers.GetDDSServers(ref szServers));
				Assert.Equal(new string[] { "LANBAK-LIVE.INVALID:LANBAK-LIVE.INVALID" }, szServers);

				string szIP = "";
				Socket socket = null;
				// No socket is given for the server, since names under .invalid never resolve.
				Assert.False(servers.GetNamedDDSServerSocket("lanbak-live.invalid", ref szIP, ref socket));
			}
			finally
			{
				// Stop runs in finally so the servers object does not outlive a failing test.
				servers.Stop();
			}
		}

		[Fact]
		public void FolderListingGoesOnPastAServerThatCannotBeReached()
		{
			TestEnv.SetValues(@"Software\TelroLin Software\LANBak\LANBak Client", "ClientPort", 11500);
			File.WriteAllText(Path.Combine(TestEnv.DataDir, "ddsserverlist.ini"), "DDSServer=LANBAK-DOWN.INVALID\nDDSServer=127.0.0.1\n");
			// A server that holds nothing: its folder listing is empty
			TcpListener server = new TcpListener(System.Net.IPAddress.Loopback, 11500);
			server.Start();
			Socket accepted = null;
			Thread thread = new Thread(delegate()
			{
				try
				{
					accepted = server.AcceptSocket();
					BinaryWriter writer = new BinaryWriter(new NetworkStream(accepted, false));
					// The reply is a FolderInfoResponse header with data size 0, so the listing it
					// gives is empty.
					ServerTests.WriteHeader(writer, DBackupCommsEngine.CommsEngine.DBackupMsgType.DBackupMsgType_DDSServer_FolderInfoResponse, 0, DBackupCommsEngine.CommsEngine.DBackupMsgDataType.DBackupMsgDataType_String);
				}
				catch(SocketException)
				{
				}
			});
			thread.Start();
			BrowserEngine engine = new BrowserEngine();
			engine.Start();
			try
			{
				// Only the loopback server's DDSServer line comes back, so the unreachable one was
				// passed over rather than ending the listing.
				Assert.Equal("DDSServer=127.0.0.1\n", engine.GetDDSFolderData("$ROOT"));
			}
			finally
			{
				// Stopping the listener makes a pending AcceptSocket throw SocketException, which
				// the thread catches, so Join returns.
				engine.Stop();
				server.Stop();
				thread.Join();
				if(accepted != null)
					accepted.Close();
			}
		}

		[Fact]
		public void UDPListenerGoesOnAfterAMalformedAnnouncement()
		{
			TestEnv.SetValues(@"Software\TelroLin Software\LANBak\LANBak Client", "ClientPort", 11500, "UDPMulticastPort", 8580, "UDPMulticastAddress", "224.0.0.1");
			DDSClientAliveServers servers = new DDSClientAliveServers();
			DDSClientUDPListener listener = new DDSClientUDPListener(servers);
			UdpClient sender = new UdpClient();
			listener.Start();
			try
			{
				// Each announcement follows one with no separator, until it has been taken
				string[] szServers = null;
				foreach(string szAnnouncement in new string[] { "DDS_SERVER_ALIVE:LANBAK-UDP.INVALID\n0\n1", "DDS_SERVER_SHUTDOWN:LANBAK-UDP.INVALID" })
				{
					bool bAlive = szAnnouncement.StartsWith("DDS_SERVER_ALIVE");
					// The announcements are resent every 100 ms, for at most 300 rounds (30
					// seconds), until the list's state matches the one expected.
					for(int i = 0; i != 300 && servers.GetDDSServers(ref szServers) != bAlive; i++)
					{
						foreach(string szData in new string[] { "DDS_SERVER_ALIVE", szAnnouncement })
							sender.Send(Encoding.ASCII.GetBytes(szData), szData.Length, "224.0.0.1", 8580);
						Thread.Sleep(100);
					}
					// After ALIVE the list is non-empty, and after SHUTDOWN it is empty again.
					Assert.Equal(bAlive, servers.GetDDSServers(ref szServers));
				}
			}
			finally
			{
				sender.Close();
				listener.Stop();
				servers.Stop();
			}
		}

		[Fact]
		public void ShareLookup()
		{
			const string szKey = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares";
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(szKey))
				key.SetValue("LANBakTestShare", new string[] { "CSCFlags=0", "MaxUses=4294967295", "Path=" + m_szDir, "Permissions=0", "Remark=", "Type=0" });
			try
			{
				string szPath;
				// The name is asked for in lower case, so the lookup must ignore case. An unknown
				// share gives a non-zero code.
				Assert.Equal(0u, m_iop.GetLocalPathFromShareName("lanbaktestshare", out szPath));
				Assert.Equal(m_szDir, szPath);
				Assert.NotEqual(0u, m_iop.GetLocalPathFromShareName("LANBakNoSuchShare", out szPath));
			}
			finally
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(szKey, true))
					key.DeleteValue("LANBakTestShare");
			}
		}

		[Fact]
		public void MappedDriveLookup()
		{
			// A mapped drive Q: is a Network\Q key under the current user with its RemotePath
			// value. R: has no such key, so its lookup fails.
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Network\Q"))
				key.SetValue("RemotePath", @"\\fileserver\docs");
			try
			{
				string szShare;
				Assert.Equal(0u, m_iop.GetShareNameFromDriveLetter("Q:", out szShare));
				Assert.Equal(@"\\fileserver\docs", szShare);
				Assert.NotEqual(0u, m_iop.GetShareNameFromDriveLetter("R:", out szShare));
			}
			finally
			{
				Registry.CurrentUser.DeleteSubKeyTree(@"Network\Q");
			}
		}
	}
}
