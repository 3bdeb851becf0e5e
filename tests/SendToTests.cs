/*
 * Backs up files and folders through SendToBackupManager.DoBackupRequest against the client
 * service and server of ClientFixture, recording through the ready and progress events the total
 * file count and the latest count, and cancelling at a chosen count. Stored, also used by other
 * test classes, asks the server for the listing of a file's folder and looks for that file's
 * record.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DBackupCommsEngine;
using DDSClient;
using Microsoft.Win32;
using SyvaRo;
using Xunit;

namespace LANBak.Tests
{
	/// <summary>
	/// SyvaRo's jobs through SendToBackupManager, with the events Form1 attaches, against the client
	/// service's parts and a server (ClientFixture).
	/// </summary>
	public class SendToTests : IClassFixture<ClientFixture>
	{
		private ClientFixture m_fx;
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets a new manager and fresh
		/// counters.
		/// </summary>
		private SendToBackupManager m_Manager = new SendToBackupManager(Environment.MachineName);
		private int m_iTotal = -1;
		private int m_iProgress = 0;
		/// <summary>
		/// -1 matches no file count, so nothing is cancelled unless a test sets it.
		/// </summary>
		private int m_iCancelAt = -1;

		public SendToTests(ClientFixture fx)
		{
			m_fx = fx;
			m_Manager.m_eventReadyToBackup += new BMReadyEventHandler(OnReady);
			m_Manager.m_eventProgress += new BMProgressEventHandler(OnProgress);
		}

		private void OnReady(object sender, BackupManagerReadyEventArgs e)
		{
			m_iTotal = e.m_iTotalFileCount;
		}

		private void OnProgress(object sender, BackupManagerProgressEventArgs e)
		{
			// With m_iCancelAt at 3, the cancel comes as the third file is reported, so three
			// files are stored and the rest are not.
			m_iProgress = e.m_iFileCount;
			// Form1's Cancel click is handled during the DoEvents of this event
			if(m_iProgress == m_iCancelAt)
				m_Manager.CancelOperation();
		}

		/// <summary>
		/// Whether the server lists a version of this machine's file (its DDS folder's listing).
		/// </summary>
		public static bool Stored(ClientFixture fx, string szPathname)
		{
			// Maps the machine and local path to its DDS path, lists the folder before the last
			// backslash on the port in the server's key, and looks for a record with the name
			// after it and T=FILE.
			string szDDS = DDSClientJobProcessor.GetDDSPathname(fx.Machine, szPathname);
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\TelroLin Software\LANBak\LANBak Server");
			socket.Connect(IPAddress.Parse(fx.ServerName), (int)key.GetValue("ServerPort"));
			key.Close();
			string szListing = new DDSBrowserCommsEngine().GetDDSFolderData(socket, szDDS.Substring(0, szDDS.LastIndexOf('\\')));
			socket.Close();
			return szListing.IndexOf("\nN=" + szDDS.Substring(szDDS.LastIndexOf('\\') + 1) + "\nT=FILE\n") != -1;
		}

		private string[] MakeFiles(string szDir, params string[] aNames)
		{
			// Replaces each name in the passed array with its full path, creates its folders and
			// writes content naming it, then returns that same array.
			for(int i = 0; i != aNames.Length; i++)
			{
				aNames[i] = Path.Combine(szDir, aNames[i]);
				Directory.CreateDirectory(Path.GetDirectoryName(aNames[i]));
				File.WriteAllText(aNames[i], "data of " + aNames[i]);
			}
			return aNames;
		}

		[Fact]
		public void SendOneFile()
		{
			string szFile = MakeFiles(TestEnv.NewDir("sendto-one"), "one.txt")[0];
			string szError = "";
			Assert.True(m_Manager.DoBackupRequest(szFile, ref szError), szError);
			Assert.True(Stored(m_fx, szFile));
			Assert.Equal(1, m_iProgress);
		}

		[Fact]
		public void SendFolderWithSubfolders()
		{
			string szDir = TestEnv.NewDir("sendto-folder");
			string[] aFiles = MakeFiles(szDir, "a.txt", "s1/b.txt", "s1/s2/c.txt", "s3/d.txt");
			string szError = "";
			Assert.True(m_Manager.DoBackupRequest(szDir, ref szError), szError);
			Assert.Equal(4, m_iTotal);
			Assert.Equal(4, m_iProgress);
			foreach(string szFile in aFiles)
				Assert.True(Stored(m_fx, szFile), szFile);
		}

		[Fact]
		public void CancelStopsBetweenFiles()
		{
			string szDir = TestEnv.NewDir("sendto-cancel");
			string[] aFiles = MakeFiles(szDir, "0.txt", "1.txt", "2.txt", "3.txt", "4.txt", "5.txt", "6.txt", "7.txt");
			m_iCancelAt = 3;
			string szError = "";
			Assert.True(m_Manager.DoBackupRequest(szDir, ref szError));
			Assert.Equal(3, m_iProgress);
			int iStored = 0;
			foreach(string szFile in aFiles)
				iStored += Stored(m_fx, szFile) ? 1 : 0;
			Assert.Equal(3, iStored);
			// A path given after the cancelled one is not backed up either.
			string szNext = MakeFiles(TestEnv.NewDir("sendto-cancel"), "next.txt")[0];
			// The cancel stays set on the manager: the next request still returns true but stores
			// nothing.
			Assert.True(m_Manager.DoBackupRequest(szNext, ref szError));
			Assert.False(Stored(m_fx, szNext));
		}

		[Fact]
		public void MissingPathFailsWithMessage()
		{
			string szPath = Path.Combine(TestEnv.DataDir, "no-such-file.txt");
			string szError = "";
			Assert.False(m_Manager.DoBackupRequest(szPath, ref szError));
			Assert.Equal("Failed to backup file " + szPath, szError);
		}
	}

	/// <summary>
	/// Runs without ClientFixture, so no client service answers the request.
	/// </summary>
	public class SendToNoClientTests
	{
		[Fact]
		public void NoClientServiceMessage()
		{
			string szFile = Path.Combine(TestEnv.NewDir("sendto-noclient"), "x.txt");
			File.WriteAllText(szFile, "x");
			SendToBackupManager manager = new SendToBackupManager(Environment.MachineName);
			string szError = "";
			Assert.False(manager.DoBackupRequest(szFile, ref szError));
			Assert.Equal("LANBak Client service not installed or started.", szError);
		}
	}
}
