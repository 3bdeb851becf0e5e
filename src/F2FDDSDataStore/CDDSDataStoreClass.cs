using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace F2FDDSDataStore
{
	/// <summary>
	/// The server's store of backed-up file versions. One instance serves the maintenance thread and
	/// every connection. The index (ddsindex.fdb, a text file written whole and then renamed over the
	/// old one) lists every version; each version's bytes, as AddFile was given them (SD then data),
	/// live in one *.lba file under the index's folder and are named relative to it, so the whole set
	/// can move. Return codes are Win32's: 0 success, 2/3 not found, 112 disk full, 170 busy.
	/// </summary>
	public class CDDSDataStoreClass
	{
		private const uint ERROR_SUCCESS = 0;
		private const uint ERROR_INVALID_FUNCTION = 1;
		private const uint ERROR_FILE_NOT_FOUND = 2;
		private const uint ERROR_PATH_NOT_FOUND = 3;
		private const uint ERROR_INVALID_DATA = 13;
		private const uint ERROR_GEN_FAILURE = 31;
		private const uint ERROR_HANDLE_DISK_FULL = 39;
		private const uint ERROR_DISK_FULL = 112;
		private const uint ERROR_BUSY = 170;
		private const uint ERROR_NOT_FOUND = 1168;
		private const int LOCK_TIMEOUT_MS = 30000;
		private const string INDEX_HEADER = "F2FDDSINDEX\t1";

		private class FileVersion : IComparable
		{
			public string szPath;		// DDS path, e.g. "$ROOT\PC\c~\Data\a.txt"
			public string szLba;		// data file relative to the index's folder, e.g. "3f\3f...lba"
			public long lBT, lCT, lMT, lOS, lCS;
			public int iSD;
			public bool bRecycled;

			// Oldest backup first
			public int CompareTo(object o) { return lBT.CompareTo(((FileVersion)o).lBT); }
		}

		private class FindRecord
		{
			public string szName, szType, szStgName, szDDSPathname, szDateTime;
			public uint uiSize;
		}

		private class FindState
		{
			public ArrayList alRecords;
			public int iPos;
		}

		private object m_lock = new object();
		private string m_szIndexPathname = null;		// null while the database is closed
		private string m_szRoot = null;					// the index's folder: DDSPath
		private uint m_uiMaxPreviousVersions = 2;
		private Hashtable m_htFiles = new Hashtable();	// lower-case DDS path -> ArrayList of FileVersion, newest first
		private Hashtable m_htSearches = Hashtable.Synchronized(new Hashtable());	// thread -> FindState
		private Hashtable m_htPending = Hashtable.Synchronized(new Hashtable());	// data files AddFile is writing

		public CDDSDataStoreClass()
		{
		}

		public uint OpenDatabase(string szIndexPathname, string szOptions)
		{
			if (!Monitor.TryEnter(m_lock, LOCK_TIMEOUT_MS))
				return ERROR_BUSY;
			try
			{
				m_szIndexPathname = Path.GetFullPath(FsPath(szIndexPathname));
				m_szRoot = Path.GetDirectoryName(m_szIndexPathname);
				string szMax = GetField(szOptions, "MaxPreviousVersions");
				if (szMax != null)
					m_uiMaxPreviousVersions = Convert.ToUInt32(szMax);
				Directory.CreateDirectory(m_szRoot);
				LoadIndex();
				return ERROR_SUCCESS;
			}
			catch (Exception e)
			{
				m_szIndexPathname = m_szRoot = null;
				return ErrorCode(e);
			}
			finally
			{
				Monitor.Exit(m_lock);
			}
		}

		public uint CloseDatabase(string szOptions)
		{
			// Every change is already in the index
			return Run(() => { m_htFiles.Clear(); m_szIndexPathname = m_szRoot = null; return ERROR_SUCCESS; });
		}

		public uint DoMaintenance(string szOperation, string szOptions, ref bool bForceCommit)
		{
			if (szOperation == "DataDiscard")
			{
				ulong ulRequired = Convert.ToUInt64(GetField(szOptions, "DiscardAmountRequired") ?? "0");
				return Run(() => DataDiscard(ulRequired));
			}
			if (szOperation == "DDSMaintenance")
				return Run(DDSMaintenance);
			return ERROR_INVALID_FUNCTION;
		}

		/// <summary>
		/// Free bytes of the volume holding szDrive: a drive ("c:\") or any path on the volume
		/// ("/srv/lbd", which need not exist yet).
		/// </summary>
		public bool GetFreeDiskSpace(string szDrive, ref uint uiFreeHigh, ref uint uiFreeLow)
		{
			try
			{
				string szPath = Path.GetFullPath(FsPath(szDrive));
				ulong ulFree;
				if (Path.DirectorySeparatorChar == '/' && IntPtr.Size == 8)
				{
					// Mono's DriveInfo knows only some mounts; statvfs asks the volume itself.
					// struct statvfs of 64-bit Linux: f_frsize at 8, f_bavail at 32.
					byte[] byBuf = new byte[256];
					while (statvfs(szPath, byBuf) != 0)
					{
						szPath = Path.GetDirectoryName(szPath);
						if (szPath == null)
							return false;
					}
					ulFree = BitConverter.ToUInt64(byBuf, 32) * BitConverter.ToUInt64(byBuf, 8);
				}
				else
				{
					ulFree = (ulong) new DriveInfo(szPath).AvailableFreeSpace;
				}
				uiFreeHigh = (uint)(ulFree >> 32);
				uiFreeLow = (uint)(ulFree & 0xffffffff);
				return true;
			}
			catch
			{
				return false;
			}
		}

		[DllImport("libc")]
		private static extern int statvfs(string szPath, byte[] byBuf);

		/// <summary>
		/// Stores szTempFile (SD bytes then data) as the new current version of szDDSPathname.
		/// szFileInfo is "OS=n|CT=h:l|MT=h:l|SD=n|BT=h:l". The data is copied before this returns.
		/// </summary>
		public uint AddFile(string szDDSPathname, string szTempFile, string szFileInfo)
		{
			FileVersion fv = new FileVersion();
			fv.szPath = NormalisePath(szDDSPathname);
			if (fv.szPath == "")
				return ERROR_PATH_NOT_FOUND;
			if (!File.Exists(szTempFile))
				return ERROR_FILE_NOT_FOUND;
			string szRoot = m_szRoot;
			if (szRoot == null)
				return ERROR_BUSY;

			string szBT = GetField(szFileInfo, "BT");
			fv.lBT = (szBT != null) ? ParseTime(szBT) : DateTime.Now.ToFileTime();
			fv.lCT = ParseTime(GetField(szFileInfo, "CT"));
			fv.lMT = ParseTime(GetField(szFileInfo, "MT"));
			fv.lOS = Convert.ToInt64(GetField(szFileInfo, "OS") ?? "0");
			fv.iSD = Convert.ToInt32(GetField(szFileInfo, "SD") ?? "0");
			string szName = Guid.NewGuid().ToString("N");
			fv.szLba = szName.Substring(0, 2) + "\\" + szName + ".lba";
			string szLbaFile = Path.Combine(szRoot, FsPath(fv.szLba));

			m_htPending[fv.szLba] = fv;
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(szLbaFile));
				using (FileStream fsIn = new FileStream(szTempFile, FileMode.Open, FileAccess.Read))
				using (FileStream fsOut = new FileStream(szLbaFile, FileMode.CreateNew, FileAccess.Write))
					fsIn.CopyTo(fsOut);
				fv.lCS = new FileInfo(szLbaFile).Length - fv.iSD;
				uint uiRC = (fv.iSD < 0 || fv.lCS < 0) ? ERROR_INVALID_DATA : Run(() =>
				{
					string szKey = fv.szPath.ToLowerInvariant();
					ArrayList al = (ArrayList) m_htFiles[szKey];
					if (al == null)
						m_htFiles[szKey] = al = new ArrayList();
					int i = 0;
					while (i < al.Count && ((FileVersion) al[i]).lBT > fv.lBT)
						i++;
					al.Insert(i, fv);
					ArrayList alDead = new ArrayList();
					TrimVersions(al, alDead);
					Commit(alDead);
					return ERROR_SUCCESS;
				});
				if (uiRC != ERROR_SUCCESS)
					File.Delete(szLbaFile);
				return uiRC;
			}
			catch (Exception e)
			{
				try { File.Delete(szLbaFile); } catch { }
				return ErrorCode(e);
			}
			finally
			{
				m_htPending.Remove(fv.szLba);
			}
		}

		/// <summary>
		/// Collects the immediate children of szDDSFolder for this thread's FindFirstFileA /
		/// FindNextFileA: folders ("DIR") first, then one "FILE" record per version, current first.
		/// </summary>
		public uint BeginFindFiles(string szDDSFolder, string szOptions)
		{
			m_htSearches.Remove(Thread.CurrentThread.ManagedThreadId);
			string szFolder = NormalisePath(szDDSFolder);
			string szPrefix = (szFolder == "") ? "" : szFolder.ToLowerInvariant() + "\\";
			ArrayList alRecords = new ArrayList();
			uint uiRC = Run(() =>
			{
				SortedList slDirs = new SortedList();
				SortedList slFiles = new SortedList();
				foreach (DictionaryEntry de in m_htFiles)
				{
					string szKey = (string) de.Key;
					FileVersion fvCurrent = CurrentVersion((ArrayList) de.Value);
					if (fvCurrent == null || !szKey.StartsWith(szPrefix, StringComparison.Ordinal))
						continue;
					int iSep = szKey.IndexOf('\\', szPrefix.Length);
					if (iSep == -1)
					{
						slFiles[szKey] = de.Value;
					}
					else if (!slDirs.Contains(szKey.Substring(0, iSep)))
					{
						FindRecord fr = new FindRecord();
						fr.szName = fvCurrent.szPath.Substring(szPrefix.Length, iSep - szPrefix.Length);
						fr.szType = "DIR";
						fr.szStgName = fr.szDateTime = "";
						fr.szDDSPathname = fvCurrent.szPath.Substring(0, iSep);
						slDirs[szKey.Substring(0, iSep)] = fr;
					}
				}
				if (slDirs.Count == 0 && slFiles.Count == 0)
					return ERROR_PATH_NOT_FOUND;
				alRecords.AddRange(slDirs.Values);
				foreach (ArrayList al in slFiles.Values)
				{
					// Every version under the current one's name, which the browsers group them by
					string szName = CurrentVersion(al).szPath.Substring(szPrefix.Length);
					foreach (FileVersion fv in al)
					{
						if (fv.bRecycled)
							continue;
						FindRecord fr = new FindRecord();
						fr.szName = szName;
						fr.szType = "FILE";
						fr.szStgName = fv.szLba;
						fr.szDDSPathname = fv.szPath;
						fr.uiSize = (uint) fv.lOS;
						fr.szDateTime = "BT=" + FormatTime(fv.lBT) + "\nCT=" + FormatTime(fv.lCT) + "\nMT=" + FormatTime(fv.lMT) + "\nCS=" + fv.lCS;
						alRecords.Add(fr);
					}
				}
				return ERROR_SUCCESS;
			});
			if (uiRC == ERROR_SUCCESS)
			{
				FindState fs = new FindState();
				fs.alRecords = alRecords;
				m_htSearches[Thread.CurrentThread.ManagedThreadId] = fs;
			}
			return uiRC;
		}

		public bool FindFirstFileA(ref string szFileName, ref string szType, ref string szStgName, ref string szDDSPathname, ref uint uiStgSize, ref string szDateTime)
		{
			return FindNext(true, ref szFileName, ref szType, ref szStgName, ref szDDSPathname, ref uiStgSize, ref szDateTime);
		}

		public bool FindNextFileA(ref string szFileName, ref string szType, ref string szStgName, ref string szDDSPathname, ref uint uiStgSize, ref string szDateTime)
		{
			return FindNext(false, ref szFileName, ref szType, ref szStgName, ref szDDSPathname, ref uiStgSize, ref szDateTime);
		}

		public uint EndFindNextFile(string szOptions)
		{
			m_htSearches.Remove(Thread.CurrentThread.ManagedThreadId);
			return ERROR_SUCCESS;
		}

		/// <summary>
		/// Writes the data of the version backed up at szBackupTime ("h:l"), without its SD, to szTarget.
		/// </summary>
		public uint RestoreFile(string szDDSPathname, string szBackupTime, string szOptions, string szTarget)
		{
			FileVersion fv = null;
			FileStream fsIn = null;
			uint uiRC = Run(() =>
			{
				fv = FindVersion(szDDSPathname, szBackupTime);
				if (fv == null)
					return ERROR_FILE_NOT_FOUND;
				// Opened under the lock, so a discard cannot take it away first
				fsIn = new FileStream(LbaPath(fv.szLba), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
				return ERROR_SUCCESS;
			});
			if (uiRC != ERROR_SUCCESS)
				return uiRC;
			try
			{
				using (fsIn)
				using (FileStream fsOut = new FileStream(FsPath(szTarget), FileMode.Create, FileAccess.Write))
				{
					fsIn.Seek(fv.iSD, SeekOrigin.Begin);
					fsIn.CopyTo(fsOut);
				}
				return ERROR_SUCCESS;
			}
			catch (Exception e)
			{
				return ErrorCode(e);
			}
		}

		/// <summary>
		/// objSD gets the version's SD bytes as a byte[], empty when it has none.
		/// </summary>
		public uint GetFileSDData(string szDDSPathname, string szBackupTime, string szOptions, ref object objSD)
		{
			byte[] bySD = null;
			uint uiRC = Run(() =>
			{
				FileVersion fv = FindVersion(szDDSPathname, szBackupTime);
				if (fv == null)
					return ERROR_FILE_NOT_FOUND;
				using (FileStream fs = new FileStream(LbaPath(fv.szLba), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
					bySD = new BinaryReader(fs).ReadBytes(fv.iSD);
				return ERROR_SUCCESS;
			});
			if (uiRC == ERROR_SUCCESS)
				objSD = bySD;
			return uiRC;
		}

		/// <summary>
		/// bRecycle marks the version deleted (gone from listings; DataDiscard purges it); otherwise
		/// it is removed now.
		/// </summary>
		public uint DeleteDDSFile(string szDDSPathname, string szBackupTime, bool bRecycle)
		{
			return Run(() =>
			{
				FileVersion fv = FindVersion(szDDSPathname, szBackupTime);
				if (fv == null)
					return ERROR_FILE_NOT_FOUND;
				ArrayList alDead = new ArrayList();
				if (bRecycle)
					fv.bRecycled = true;
				else
					RemoveVersion(fv, alDead);
				Commit(alDead);
				return ERROR_SUCCESS;
			});
		}

		public uint DeleteDDSFolder(string szDDSFolder)
		{
			string szFolder = NormalisePath(szDDSFolder).ToLowerInvariant();
			return Run(() =>
			{
				ArrayList alDead = new ArrayList();
				foreach (string szKey in new ArrayList(m_htFiles.Keys))
				{
					if (szFolder != "" && (szKey == szFolder || szKey.StartsWith(szFolder + "\\", StringComparison.Ordinal)))
					{
						foreach (FileVersion fv in (ArrayList) m_htFiles[szKey])
							alDead.Add(fv.szLba);
						m_htFiles.Remove(szKey);
					}
				}
				if (alDead.Count == 0)
					return ERROR_PATH_NOT_FOUND;
				Commit(alDead);
				return ERROR_SUCCESS;
			});
		}

		/// <summary>
		/// 0 when a version with the modified time szModifiedTime ("h:l") is stored; 2 when the path
		/// has no version at all.
		/// </summary>
		public uint DoesFileExist(string szDDSPathname, string szModifiedTime, string szOptions)
		{
			long lMT = ParseTime(szModifiedTime);
			return Run(() =>
			{
				ArrayList al = (ArrayList) m_htFiles[NormalisePath(szDDSPathname).ToLowerInvariant()];
				if (al == null)
					return ERROR_FILE_NOT_FOUND;
				foreach (FileVersion fv in al)
				{
					if (!fv.bRecycled && fv.lMT == lMT)
						return ERROR_SUCCESS;
				}
				return ERROR_NOT_FOUND;
			});
		}

		/// <summary>
		/// Purges recycled versions and versions over the limit, then, while fewer than ulRequired
		/// bytes are freed, earlier versions, oldest first. Current versions stay: when they would
		/// have to go, ERROR_DISK_FULL.
		/// </summary>
		private uint DataDiscard(ulong ulRequired)
		{
			ArrayList alDead = new ArrayList();
			ulong ulFreed = 0;
			ArrayList alEarlier = new ArrayList();
			foreach (string szKey in new ArrayList(m_htFiles.Keys))
			{
				ArrayList al = (ArrayList) m_htFiles[szKey];
				for (int i = al.Count - 1; i >= 0; i--)
				{
					FileVersion fv = (FileVersion) al[i];
					if (fv.bRecycled)
					{
						ulFreed += (ulong)(fv.iSD + fv.lCS);
						RemoveVersion(fv, alDead);
					}
				}
				ulFreed += TrimVersions(al, alDead);
				for (int i = 1; i < al.Count; i++)
					alEarlier.Add(al[i]);
			}
			alEarlier.Sort();
			foreach (FileVersion fv in alEarlier)
			{
				if (ulFreed >= ulRequired)
					break;
				ulFreed += (ulong)(fv.iSD + fv.lCS);
				RemoveVersion(fv, alDead);
			}
			Commit(alDead);
			return (ulFreed >= ulRequired) ? ERROR_SUCCESS : ERROR_DISK_FULL;
		}

		/// <summary>
		/// Makes index and data files agree: drops index entries whose data file is missing or of the
		/// wrong size, and deletes data files the index does not name.
		/// </summary>
		private uint DDSMaintenance()
		{
			ArrayList alDead = new ArrayList();
			Hashtable htKnown = new Hashtable();
			foreach (string szKey in new ArrayList(m_htFiles.Keys))
			{
				foreach (FileVersion fv in new ArrayList((ArrayList) m_htFiles[szKey]))
				{
					FileInfo fi = new FileInfo(LbaPath(fv.szLba));
					if (fi.Exists && fi.Length == fv.iSD + fv.lCS)
						htKnown[fv.szLba.ToLowerInvariant()] = fv;
					else
						RemoveVersion(fv, alDead);
				}
			}
			Commit(alDead);
			foreach (string szFile in Directory.GetFiles(m_szRoot, "*.lba", SearchOption.AllDirectories))
			{
				string szLba = szFile.Substring(m_szRoot.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');
				if (!htKnown.Contains(szLba.ToLowerInvariant()) && !m_htPending.Contains(szLba))
					File.Delete(szFile);
			}
			return ERROR_SUCCESS;
		}

		/// <summary>
		/// Runs fn holding the store's lock: ERROR_BUSY when the lock cannot be had or the database is
		/// not open; an exception becomes its Win32 code.
		/// </summary>
		private uint Run(Func<uint> fn)
		{
			if (!Monitor.TryEnter(m_lock, LOCK_TIMEOUT_MS))
				return ERROR_BUSY;
			try
			{
				return (m_szIndexPathname == null) ? ERROR_BUSY : fn();
			}
			catch (Exception e)
			{
				return ErrorCode(e);
			}
			finally
			{
				Monitor.Exit(m_lock);
			}
		}

		private static uint ErrorCode(Exception e)
		{
			// IOExceptions carry the Win32 code as HRESULT 0x8007xxxx, e.g. 0x80070070 for a full disk;
			// a full disk met while writing is ERROR_HANDLE_DISK_FULL (39)
			uint uiCode = (((uint) e.HResult >> 16) == 0x8007) ? (uint)(e.HResult & 0xffff) : ERROR_GEN_FAILURE;
			return (uiCode == ERROR_HANDLE_DISK_FULL) ? ERROR_DISK_FULL : uiCode;
		}

		private bool FindNext(bool bFirst, ref string szFileName, ref string szType, ref string szStgName, ref string szDDSPathname, ref uint uiStgSize, ref string szDateTime)
		{
			FindState fs = (FindState) m_htSearches[Thread.CurrentThread.ManagedThreadId];
			if (fs == null)
				return false;
			if (bFirst)
				fs.iPos = 0;
			if (fs.iPos >= fs.alRecords.Count)
				return false;
			FindRecord fr = (FindRecord) fs.alRecords[fs.iPos++];
			szFileName = fr.szName;
			szType = fr.szType;
			szStgName = fr.szStgName;
			szDDSPathname = fr.szDDSPathname;
			uiStgSize = fr.uiSize;
			szDateTime = fr.szDateTime;
			return true;
		}

		private FileVersion FindVersion(string szDDSPathname, string szBackupTime)
		{
			ArrayList al = (ArrayList) m_htFiles[NormalisePath(szDDSPathname).ToLowerInvariant()];
			long lBT = ParseTime(szBackupTime);
			if (al != null)
			{
				foreach (FileVersion fv in al)
				{
					if (!fv.bRecycled && fv.lBT == lBT)
						return fv;
				}
			}
			return null;
		}

		private static FileVersion CurrentVersion(ArrayList al)
		{
			foreach (FileVersion fv in al)
			{
				if (!fv.bRecycled)
					return fv;
			}
			return null;
		}

		private void RemoveVersion(FileVersion fv, ArrayList alDead)
		{
			string szKey = fv.szPath.ToLowerInvariant();
			ArrayList al = (ArrayList) m_htFiles[szKey];
			al.Remove(fv);
			if (al.Count == 0)
				m_htFiles.Remove(szKey);
			alDead.Add(fv.szLba);
		}

		/// <summary>
		/// Keeps the current version and at most m_uiMaxPreviousVersions earlier ones; returns the bytes
		/// the others held.
		/// </summary>
		private ulong TrimVersions(ArrayList al, ArrayList alDead)
		{
			ulong ulFreed = 0;
			int iKept = 0;
			foreach (FileVersion fv in new ArrayList(al))
			{
				if (!fv.bRecycled && ++iKept > 1 + m_uiMaxPreviousVersions)
				{
					ulFreed += (ulong)(fv.iSD + fv.lCS);
					RemoveVersion(fv, alDead);
				}
			}
			return ulFreed;
		}

		/// <summary>
		/// Saves the index, then deletes the data files of the versions it no longer names. When the
		/// save fails, the index on disk is read back, undoing the change.
		/// </summary>
		private void Commit(ArrayList alDeadLbas)
		{
			try
			{
				string szTemp = m_szIndexPathname + ".tmp";
				using (FileStream fs = new FileStream(szTemp, FileMode.Create, FileAccess.Write))
				{
					StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false));
					sw.Write(INDEX_HEADER + "\n");
					foreach (ArrayList al in m_htFiles.Values)
					{
						foreach (FileVersion fv in al)
						{
							sw.Write(fv.lBT + "\t" + fv.lCT + "\t" + fv.lMT + "\t" + fv.lOS + "\t" + fv.iSD + "\t" + fv.lCS + "\t" +
								(fv.bRecycled ? "1" : "0") + "\t" + fv.szLba + "\t" + fv.szPath + "\n");
						}
					}
					sw.Flush();
					fs.Flush(true);
				}
				if (File.Exists(m_szIndexPathname))
					File.Replace(szTemp, m_szIndexPathname, null);
				else
					File.Move(szTemp, m_szIndexPathname);
			}
			catch
			{
				LoadIndex();
				throw;
			}
			foreach (string szLba in alDeadLbas)
			{
				try { File.Delete(LbaPath(szLba)); } catch { }
			}
		}

		private void LoadIndex()
		{
			m_htFiles.Clear();
			if (!File.Exists(m_szIndexPathname))
				return;
			using (StreamReader sr = new StreamReader(m_szIndexPathname, Encoding.UTF8))
			{
				string szLine;
				while ((szLine = sr.ReadLine()) != null)
				{
					string[] aszFields = szLine.Split(new char[] { '\t' }, 9);
					if (aszFields.Length != 9 || szLine == INDEX_HEADER)
						continue;
					FileVersion fv = new FileVersion();
					fv.lBT = Convert.ToInt64(aszFields[0]);
					fv.lCT = Convert.ToInt64(aszFields[1]);
					fv.lMT = Convert.ToInt64(aszFields[2]);
					fv.lOS = Convert.ToInt64(aszFields[3]);
					fv.iSD = Convert.ToInt32(aszFields[4]);
					fv.lCS = Convert.ToInt64(aszFields[5]);
					fv.bRecycled = (aszFields[6] == "1");
					fv.szLba = aszFields[7];
					fv.szPath = aszFields[8];
					string szKey = fv.szPath.ToLowerInvariant();
					if (m_htFiles[szKey] == null)
						m_htFiles[szKey] = new ArrayList();
					((ArrayList) m_htFiles[szKey]).Add(fv);
				}
			}
		}

		private string LbaPath(string szLba)
		{
			return Path.Combine(m_szRoot, FsPath(szLba));
		}

		private static string FsPath(string szPath)
		{
			return szPath.Replace('\\', Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// The DDS path with single '\' separators; a drive "C:" (or "C~") becomes "c~", the form it
		/// is kept in.
		/// </summary>
		private static string NormalisePath(string szDDSPath)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string szPart in (szDDSPath ?? "").Split('\\', '/'))
			{
				if (szPart == "")
					continue;
				if (sb.Length > 0)
					sb.Append('\\');
				if (szPart.Length == 2 && (szPart[1] == ':' || szPart[1] == '~') && char.IsLetter(szPart[0]))
					sb.Append(char.ToLowerInvariant(szPart[0])).Append('~');
				else
					sb.Append(szPart);
			}
			return sb.ToString();
		}

		/// <summary>
		/// The value of "szName=value" in a '|', ';' or newline separated list, or null.
		/// </summary>
		private static string GetField(string szText, string szName)
		{
			foreach (string szField in (szText ?? "").Split('|', ';', '\n'))
			{
				if (szField.StartsWith(szName + "=", StringComparison.OrdinalIgnoreCase))
					return szField.Substring(szName.Length + 1).Trim();
			}
			return null;
		}

		/// <summary>
		/// A FILETIME as "high:low" decimals, e.g. "1:5" is 4294967301; 0 when unreadable.
		/// </summary>
		private static long ParseTime(string szTime)
		{
			int i = (szTime ?? "").IndexOf(':');
			try
			{
				return (i == -1) ? 0 : (Convert.ToInt64(szTime.Substring(0, i)) << 32) + Convert.ToInt64(szTime.Substring(i + 1));
			}
			catch
			{
				return 0;
			}
		}

		private static string FormatTime(long lTime)
		{
			return (lTime >> 32) + ":" + (lTime & 0xffffffff);
		}
	}
}
