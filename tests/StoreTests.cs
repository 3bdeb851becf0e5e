/*
 * These tests drive the backup store class directly, the way the server calls it, against an index
 * and data kept in a fresh temporary folder. Add builds the temp file and the info string the way
 * the server does, and List rebuilds the folder listing the server sends. LbaCount counts the data
 * files on disk, so a test can check that the index and the stored data agree. Each test opens the
 * database itself, and Dispose closes it and deletes the folder.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using F2FDDSDataStore;
using Xunit;

namespace LANBak.Tests
{
	/// <summary>
	/// The server store's rules, through CDDSDataStoreClass as the server calls it.
	/// </summary>
	public class StoreTests : IDisposable
	{
		/// <summary>
		/// This folder is unique to each test instance. The move test reassigns it, so that Dispose
		/// deletes the moved copy.
		/// </summary>
		private string m_szDir = Path.Combine(Path.GetTempPath(), "storetests-" + Guid.NewGuid().ToString("N"));
		private CDDSDataStoreClass m_store = new CDDSDataStoreClass();

		public void Dispose()
		{
			// The database is closed before the folder is deleted. Any failure to delete is
			// ignored, so cleanup can never fail a test.
			m_store.CloseDatabase("");
			try { Directory.Delete(m_szDir, true); } catch { }
		}

		/// <summary>
		/// The index path is built with a backslash, not with Path.Combine.
		/// </summary>
		private string Index { get { return m_szDir + "\\ddsindex.fdb"; } }

		private void Open(int iMaxPrevious)
		{
			// The option string caps how many earlier versions are kept for each file.
			Assert.Equal(0u, m_store.OpenDatabase(Index, "MaxPreviousVersions=" + iMaxPrevious));
		}

		// As the server does: temp file = SD then data, info from the client plus the BT
		private uint Add(string szPath, string szData, string szSD, long lBT, long lMT)
		{
			string szTemp = Path.GetTempFileName();
			File.WriteAllText(szTemp, szSD + szData);
			// The OS value is twice the data length, so "three" gives OS=10, which the listing
			// later shows as S=10. MT is split into its high and low 32 bits, so 0x300000004
			// becomes "MT=3:4". SD is the length of the prefix written ahead of the data.
			uint uiRC = m_store.AddFile(szPath, szTemp, "OS=" + (szData.Length * 2) + "|CT=1:2|MT=" + (lMT >> 32) + ":" + (lMT & 0xffffffff) + "|SD=" + szSD.Length + "|BT=0:" + lBT);
			File.Delete(szTemp);
			return uiRC;
		}

		// The listing as SendDDSFolderInfo formats it
		private string List(string szFolder)
		{
			Assert.Equal(0u, m_store.BeginFindFiles(szFolder, ""));
			StringBuilder sb = new StringBuilder();
			string szName = "", szType = "", szStg = "", szPath = "", szDT = "";
			uint uiSize = 0;
			bool bMore = m_store.FindFirstFileA(ref szName, ref szType, ref szStg, ref szPath, ref uiSize, ref szDT);
			while (bMore)
			{
				// The date-time block is appended only when the entry has one. Folders have none,
				// so they list as just N, T and S=0.
				sb.Append("\nN=" + szName + "\nT=" + szType + "\nS=" + uiSize + (szDT != "" ? "\n" + szDT : "") + "\nx");
				bMore = m_store.FindNextFileA(ref szName, ref szType, ref szStg, ref szPath, ref uiSize, ref szDT);
			}
			// The search is ended even when it found nothing.
			m_store.EndFindNextFile("");
			return sb.ToString();
		}

		private int LbaCount()
		{
			return Directory.GetFiles(m_szDir, "*.lba", SearchOption.AllDirectories).Length;
		}

		private string Restore(string szPath, long lBT)
		{
			string szOut = Path.Combine(m_szDir, "out");
			Assert.Equal(0u, m_store.RestoreFile(szPath, "0:" + lBT, "", szOut));
			return File.ReadAllText(szOut);
		}

		[Fact]
		public void VersionLimitAndOrder()
		{
			uint uiHigh = 0, uiLow = 0;
			// A folder that does not exist yet still reports free space.
			Assert.True(m_store.GetFreeDiskSpace(m_szDir + "/not/yet", ref uiHigh, ref uiLow));
			Assert.True(uiHigh > 0 || uiLow > 0);
			// Adding before any database is open must return 170.
			Assert.Equal(170u, Add("$ROOT\\PC\\a.txt", "x", "", 1, 1));

			Open(1);
			Assert.Equal(0u, Add("$ROOT\\PC\\a.txt", "one", "", 100, 1));
			Assert.Equal(0u, Add("$ROOT\\PC\\a.txt", "two", "", 200, 2));
			// This add differs only in case, so it is a third version of the same file. The
			// listing then shows the newest name, A.TXT.
			Assert.Equal(0u, Add("$ROOT\\PC\\A.TXT", "three", "", 300, 3));
			// A temp file that does not exist returns 2.
			Assert.Equal(2u, m_store.AddFile("$ROOT\\PC\\a.txt", m_szDir + "/missing", "OS=1|SD=0"));
			// With at most one earlier version, only the current version and one previous version
			// keep their data files.
			Assert.Equal(2, LbaCount());
			// Versions are listed newest first. CS is the data length, 5 for "three" and 3 for
			// "two", while S is the doubled OS value.
			Assert.Equal("\nN=A.TXT\nT=FILE\nS=10\nBT=0:300\nCT=1:2\nMT=0:3\nCS=5\nx\nN=A.TXT\nT=FILE\nS=6\nBT=0:200\nCT=1:2\nMT=0:2\nCS=3\nx", List("$ROOT\\PC"));

			CDDSDataStoreClass storeReopened = new CDDSDataStoreClass();
			// A second instance reads the same index, so the version limit must hold after a
			// reopen.
			Assert.Equal(0u, storeReopened.OpenDatabase(Index, "MaxPreviousVersions=1"));
			// "0:3" is the MT given to the newest add, and "0:1" is the MT of the version that was
			// discarded. A file that was never added returns 2.
			Assert.Equal(0u, storeReopened.DoesFileExist("$ROOT\\PC\\a.txt", "0:3", ""));
			Assert.NotEqual(0u, storeReopened.DoesFileExist("$ROOT\\PC\\a.txt", "0:1", ""));
			Assert.Equal(2u, storeReopened.DoesFileExist("$ROOT\\PC\\b.txt", "0:3", ""));
			storeReopened.CloseDatabase("");
		}

		[Fact]
		public void ListingFormatAndDriveNames()
		{
			Open(2);
			// The two-byte SD prefix does not count toward CS: "hello" still lists as CS=5. BT
			// 0x60000 lists as 393216.
			Add("$ROOT\\PC\\C:\\Data\\a.txt", "hello", "SD", 0x60000, 0x300000004);
			Add("$ROOT\\PC\\C:\\Data\\Sub\\b.txt", "b", "", 2, 2);
			Add("$ROOT\\PC\\C:\\Data\\Sub\\c.txt", "c", "", 3, 3);

			// The drive folder "C:" is listed under the name "c~".
			Assert.Equal("\nN=c~\nT=DIR\nS=0\nx", List("$ROOT\\PC"));
			// Folder paths match regardless of case.
			Assert.Equal("\nN=Sub\nT=DIR\nS=0\nx\nN=a.txt\nT=FILE\nS=10\nBT=0:393216\nCT=1:2\nMT=3:4\nCS=5\nx", List("$root\\pc\\C:\\DATA"));
			// A path may use "c~" or "C:", with or without a trailing backslash, and get the same
			// listing.
			Assert.Equal(List("$ROOT\\PC\\c~\\Data\\Sub"), List("$ROOT\\PC\\C:\\Data\\Sub\\"));
			// A drive that was never backed up returns 3 from BeginFindFiles.
			Assert.Equal(3u, m_store.BeginFindFiles("$ROOT\\PC\\D:", ""));
		}

		[Fact]
		public void SearchStatePerThread()
		{
			Open(2);
			Add("$ROOT\\A\\one.txt", "1", "", 1, 1);
			Add("$ROOT\\B\\two.txt", "2", "", 2, 2);
			// The barrier makes both threads begin their searches before either one reads results.
			// This proves that each thread keeps its own search state: one shared state would make
			// one thread see the other's folder.
			Barrier barrier = new Barrier(2);
			string[] szSeen = new string[2];
			Thread[] threads = new Thread[2];
			for (int i = 0; i < 2; i++)
			{
				int iThread = i;
				threads[i] = new Thread(() =>
				{
					m_store.BeginFindFiles(iThread == 0 ? "$ROOT\\A" : "$ROOT\\B", "");
					barrier.SignalAndWait();
					string szName = "", szType = "", szStg = "", szPath = "", szDT = "";
					uint uiSize = 0;
					m_store.FindFirstFileA(ref szName, ref szType, ref szStg, ref szPath, ref uiSize, ref szDT);
					barrier.SignalAndWait();
					// Each folder holds one file, so FindNextFileA must return false right after
					// the first name.
					szSeen[iThread] = szName + m_store.FindNextFileA(ref szName, ref szType, ref szStg, ref szPath, ref uiSize, ref szDT);
					m_store.EndFindNextFile("");
				});
				threads[i].Start();
			}
			threads[0].Join();
			threads[1].Join();
			Assert.Equal("one.txtFalse", szSeen[0]);
			Assert.Equal("two.txtFalse", szSeen[1]);
		}

		[Fact]
		public void RestoreChosenVersionAfterMove()
		{
			Open(2);
			Add("$ROOT\\PC\\C:\\f.txt", "older", "SD1", 10, 1);
			Add("$ROOT\\PC\\C:\\f.txt", "newer", "", 20, 2);
			m_store.CloseDatabase("");

			// The whole set moves; the index names its data relative to itself
			string szOld = m_szDir;
			m_szDir += "-moved";
			// Restores still work after the whole folder moves, because the index names its data
			// files relative to itself.
			Directory.Move(szOld, m_szDir);
			Open(2);
			// A restore picks the version by its BT value, and the path is matched without regard
			// to case.
			Assert.Equal("older", Restore("$ROOT\\pc\\c:\\F.TXT", 10));
			Assert.Equal("newer", Restore("$ROOT\\PC\\C:\\f.txt", 20));
			object objSD = null;
			Assert.Equal(0u, m_store.GetFileSDData("$ROOT\\PC\\C:\\f.txt", "0:10", "", ref objSD));
			Assert.Equal("SD1", Encoding.ASCII.GetString((byte[]) objSD));
			Assert.Equal(0u, m_store.GetFileSDData("$ROOT\\PC\\C:\\f.txt", "0:20", "", ref objSD));
			// A version added with an empty SD returns an empty array, not null.
			Assert.Empty((byte[]) objSD);
			// A BT that falls between stored versions, 15 here, matches neither and returns 2.
			Assert.Equal(2u, m_store.RestoreFile("$ROOT\\PC\\C:\\f.txt", "0:15", "", Path.Combine(m_szDir, "out")));
		}

		[Fact]
		public void RecycleThenPurgeAndDeletes()
		{
			Open(2);
			Add("$ROOT\\PC\\d\\f.txt", "v1", "", 1, 1);
			Add("$ROOT\\PC\\d\\f.txt", "v2", "", 2, 2);
			Add("$ROOT\\PC\\d\\e\\g.txt", "g", "", 3, 3);
			bool bForce = false;

			// Passing true hides the version at once but keeps its data file, so the count stays
			// at 3. Only the DataDiscard maintenance that follows removes the file.
			Assert.Equal(0u, m_store.DeleteDDSFile("$ROOT\\PC\\d\\f.txt", "0:2", true));
			Assert.Equal(3, LbaCount());
			Assert.Contains("BT=0:1", List("$ROOT\\PC\\d"));
			Assert.DoesNotContain("BT=0:2", List("$ROOT\\PC\\d"));
			Assert.NotEqual(0u, m_store.DoesFileExist("$ROOT\\PC\\d\\f.txt", "0:2", ""));
			Assert.Equal(2u, m_store.RestoreFile("$ROOT\\PC\\d\\f.txt", "0:2", "", Path.Combine(m_szDir, "out")));
			// An amount of 0 still purges versions already marked this way.
			Assert.Equal(0u, m_store.DoMaintenance("DataDiscard", "DiscardAmountRequired=0", ref bForce));
			Assert.Equal(2, LbaCount());

			// Passing false removes the data right away. Deleting the same version again returns
			// 2.
			Assert.Equal(0u, m_store.DeleteDDSFile("$ROOT\\PC\\d\\f.txt", "0:1", false));
			Assert.Equal(1, LbaCount());
			Assert.Equal(2u, m_store.DeleteDDSFile("$ROOT\\PC\\d\\f.txt", "0:1", false));
			// The folder is deleted without regard to case, and this removes g.txt in the nested
			// folder. Afterwards "$ROOT\\PC" itself is no longer found.
			Assert.Equal(0u, m_store.DeleteDDSFolder("$ROOT\\PC\\D"));
			Assert.Equal(0, LbaCount());
			Assert.Equal(3u, m_store.BeginFindFiles("$ROOT\\PC", ""));
			Assert.Equal(3u, m_store.DeleteDDSFolder("$ROOT\\PC\\d"));
		}

		[Fact]
		public void DiscardOldestEarlierFirstThenDiskFull()
		{
			Open(5);
			Add("$ROOT\\PC\\a", "0123456789", "", 100, 1);
			Add("$ROOT\\PC\\b", "0123456789", "", 200, 2);
			Add("$ROOT\\PC\\b", "0123456789", "", 300, 3);
			Add("$ROOT\\PC\\a", "0123456789", "", 400, 4);
			bool bForce = false;

			// Discarding a single byte removes the oldest earlier version (BT 100) and leaves the
			// next one (BT 200).
			Assert.Equal(0u, m_store.DoMaintenance("DataDiscard", "DiscardAmountRequired=1", ref bForce));
			Assert.DoesNotContain("BT=0:100", List("$ROOT\\PC"));
			Assert.Contains("BT=0:200", List("$ROOT\\PC"));

			// BT 200 is the only earlier version left, and it is removed. After that only the
			// current versions of a and b remain, and they are kept, so the call returns 112
			// instead of 0.
			Assert.Equal(112u, m_store.DoMaintenance("DataDiscard", "DiscardAmountRequired=15", ref bForce));
			Assert.DoesNotContain("BT=0:200", List("$ROOT\\PC"));
			Assert.Contains("BT=0:300", List("$ROOT\\PC"));
			Assert.Contains("BT=0:400", List("$ROOT\\PC"));
			Assert.Equal(2, LbaCount());
		}

		[Fact]
		public void MaintenanceMakesIndexAndDataAgree()
		{
			Open(2);
			Add("$ROOT\\PC\\a", "a", "", 1, 1);
			Add("$ROOT\\PC\\b", "b", "", 2, 2);
			string[] szLbas = Directory.GetFiles(m_szDir, "*.lba", SearchOption.AllDirectories);
			// One indexed data file is removed and an orphan file is added, so the index and the
			// disk disagree in both directions.
			File.Delete(szLbas[0]);
			File.WriteAllText(Path.Combine(m_szDir, "orphan.lba"), "x");
			bool bForce = false;

			// Maintenance drops the index entry whose data is gone and deletes the orphan file.
			// One file remains, with one listing entry.
			Assert.Equal(0u, m_store.DoMaintenance("DDSMaintenance", "DiscardAmountRequired=0", ref bForce));
			Assert.Equal(1, LbaCount());
			// Each listing entry ends in "x", and the names used here contain none, so counting
			// the splits counts the entries.
			Assert.Equal(1, List("$ROOT\\PC").Split('x').Length - 1);
		}
	}
}
