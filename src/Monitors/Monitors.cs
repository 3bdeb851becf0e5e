using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections;
using System.Security.Principal;

namespace Monitors
{
	public delegate void FileSystemMonitorOnChangedHandler(object sender, FileSystemEventArgs e, string szTruePathname);
	public delegate void MonitorsChangeDetectedEventHandler(object sender, System.EventArgs e);

	#region Win32 API Stuff
	internal class Win32 
	{
		///////////////////////////////////////////
		// GetDriveType constants
		///////////////////////////////////////////
		public const uint DRIVE_FIXED = 3;

		/////////////////////////////////////////// 
		// DLL Imports
		///////////////////////////////////////////
		[DllImport("Kernel32.dll")]
		public static extern uint GetDriveType(string szRootPath);
	}
	#endregion

	#region MachineMonitor
	public class MachineMonitor
	{
		public event MonitorsChangeDetectedEventHandler Changed;

		public MachineMonitor()
		{
		}

		protected virtual void OnChanged(System.EventArgs e)
		{
			if(Changed != null)
				Changed(this, e);
		}
	}
	#endregion

	#region FileSystemMonitor
	public abstract class FileSystemMonitor : MachineMonitor
	{
		public event FileSystemMonitorOnChangedHandler FSChanged;

		public abstract bool Start();
		public abstract bool Stop();

		protected virtual void OnFSChanged(FileSystemEventArgs e, string szTruePathname) 
		{
			if(FSChanged != null)
				FSChanged(this, e, szTruePathname);
		}

		/// <summary>
		/// This always returns the NT monitor.
		/// </summary>
		public static FileSystemMonitor MakeFileSystemMonitor()
		{
			return new FileSystemMonitorNT();
		}
	}

	public class FileSystemMonitorNT : FileSystemMonitor
	{
		bool m_bNT4 = false;

		public FileSystemMonitorNT() 
		{
			// Check to see if we are running NT4

			OperatingSystem osInfo;

			osInfo = Environment.OSVersion;
			// NT 4 and earlier are recorded in m_bNT4.
			m_bNT4 = ((osInfo.Platform == PlatformID.Win32NT) && (osInfo.Version.Major <= 4));
		}

		public override bool Start()
		{
			bool bResult = false;

			try
			{
				// Any exception turns into a false result.
				bResult = CreateFileSystemWatchers();
			}
			catch
			{
			}

			return bResult;
		}

		public override bool Stop()
		{
			bool bResult = false;
			try
			{
				// Destroy the file system watchers
				DeleteFileSystemWatchers();
				bResult = true;
			}
			catch
			{
			}

			return bResult;
		}
		
		private bool CreateFileSystemWatchers()
		{
			#region CreateFileSystemWatchers

			// Clear the array of excluded files and folders
			m_ExcludedFiles.Clear();
			m_ExcludedFolders.Clear();
			m_FolderFilters.Clear();

			// Exclude the windows directory
			string szWindows = Environment.GetEnvironmentVariable("windir");
			m_ExcludedFolders.Add(szWindows.ToLower());

			// The folder sits at the root of each drive, so it is excluded under every drive root.
			foreach (string szDrive in Directory.GetLogicalDrives())
			{
				m_ExcludedFolders.Add(szDrive.ToLower() + "system volume information");
			}

			// Exclude the temp directory
			string szTemp = System.IO.Path.GetTempPath();
			szTemp = szTemp.Trim();
			if (szTemp.Length > 0) 
			{
				// GetTempPath ends with a backslash, so only paths inside the temp folder match.
				m_ExcludedFolders.Add(szTemp.ToLower());
			}

			ArrayList dirsToWatch = new ArrayList();
			string szExclusionFilters = "";
			if(!GetWatchDirs(ref dirsToWatch, ref szExclusionFilters))
				return false;

			// Each folder gets its own watcher, which covers all of its subfolders. A watcher
			// constructor throws on a folder that does not exist, and Start then returns false.
			// Watchers created before the failure stay active.
			for(int i = 0; i != dirsToWatch.Count; ++i)
			{
				// Create a new FileSystemWatcher and set its properties.
				FileSystemWatcher watcher = new FileSystemWatcher((string)dirsToWatch[i]);
				// Only content writes and file-name changes are watched. Attribute-only changes
				// raise no event.
				watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
				watcher.Filter = "*.*";
				NTFileSystemWatchers.Add(watcher);

				// Add event handlers.
				watcher.Changed += new FileSystemEventHandler(OnChanged);
				watcher.Created += new FileSystemEventHandler(OnChanged);
				watcher.Renamed += new RenamedEventHandler(OnRenamed);

				// Begin watching.
				watcher.IncludeSubdirectories = true;
				watcher.EnableRaisingEvents = true;
			}

			#endregion

			return true;
		}

		private bool GetWatchDirs(ref ArrayList dirsToWatch, ref string szExclusionFilters)
		{
			#region GetWatchDirs

			bool bSuccess = false;
			bool bDisabled = false;

			string szFolder = Environment.GetEnvironmentVariable("windir");
			// This opens outside the try, so a missing settings file throws to the caller. Start
			// catches it and returns false.
			StreamReader streamReader = new StreamReader( szFolder + "\\ddsclient.ini" );
			
			try
			{
				bool bAllDrives = false;

				do
				{
					// Get the value from the .ini file
					string szLine = streamReader.ReadLine();
					// The whole line is lower-cased before parsing, so property names are
					// case-insensitive. The other values reach the lists lower-cased; a watched
					// folder keeps its case, which a case-sensitive file system needs.
					string szValue = szLine.ToLower();

					// Look for an = sign
					int index = szValue.IndexOf("=");
					if (index != -1)
					{
						// Get the property name and value
						String szProperty, szReadValue;
						szProperty = szValue.Substring(0, index);
						szReadValue = szValue.Substring(index + 1);
						szProperty = szProperty.Trim();
						szReadValue = szReadValue.Trim();

						if (szProperty == "watchdir")
						{
							// Once "All drives" is seen, every watchdir entry is thrown away and
							// replaced by the fixed drives, whatever order the lines appear in.
							if (String.Compare(szReadValue, "All drives", true) == 0) 
							{
								bAllDrives = true;
							}
							else
							{
								dirsToWatch.Add(szLine.Substring(index + 1).Trim());
							}
						}
						else if (szProperty == "excludedfiletype")
						{
							m_ExcludedFiles.Add(szReadValue.ToLower());
						}
						else if (szProperty == "excludedfolder")
						{
							m_ExcludedFolders.Add(szReadValue.ToLower());
						}
						else if (szProperty == "disablertmonitoring")
						{
							// When this is set, the method clears the list and returns true. Start
							// then succeeds with nothing watched.
							bDisabled = (String.Compare(szReadValue, "Yes", true) == 0);
						}
						else if (szProperty == "folderfilter")
						{
							m_FolderFilters.Add(szReadValue.ToLower());
						}
					}
				} while (streamReader.Peek() != -1);

				if (bAllDrives)
				{
					dirsToWatch.Clear();
					EnumAllDrives(ref dirsToWatch);
				}
			}
			catch
			{
			}
			finally
			{
				streamReader.Close();
			}

			// Look for disabled flag
			if (bDisabled) 
			{
				dirsToWatch.Clear();
				return true;
			}

			// At least one folder is required for success unless monitoring is disabled.
			if (dirsToWatch.Count > 0) 
				bSuccess = true;

			return bSuccess;

			#endregion
		}

		private void EnumAllDrives(ref ArrayList dirsToWatch)
		{
			// Look for fixed drives and add each one
			string[] szDrives = Directory.GetLogicalDrives();

			foreach (string szDrive in szDrives) 
			{
				// Only watch fixed drives
				if (Win32.GetDriveType(szDrive) == Win32.DRIVE_FIXED) 
				{
					dirsToWatch.Add(szDrive);
				}
			}
		}

		// Define the event handlers.
		public void OnChanged(object source, FileSystemEventArgs e)
		{
			#region OnChanged
			if (!ExcludedFileType(e.FullPath)) 
			{
				// See if we are playing with mangled names
				string szMangledTest = e.FullPath;
				// Any path that contains '~' is dropped, not only 8.3 short names.
				if (szMangledTest.IndexOf("~") == -1) 
				{
					// Get the true, case sensitive pathname for the file
					string szTruePathname = GetTruePathnameWithCase( e.FullPath );
					OnFSChanged(e, szTruePathname);
				}
			}
			#endregion
		}

		public void OnRenamed(object source, RenamedEventArgs e)
		{
			#region OnRenamed
			if (!ExcludedFileType(e.FullPath)) 
			{
				// See if we are playing with mangled names
				string szMangledTest = e.FullPath;
				if (szMangledTest.IndexOf("~") == -1) 
				{
					// Get the true, case sensitive pathname for the file
					string szTruePathname = GetTruePathnameWithCase( e.FullPath );
					OnFSChanged(e, szTruePathname);
				}
			}
			#endregion
		}


		private string GetTruePathnameWithCase(string szPathname)
		{
			#region GetTruePathnameWithCase
			try 
			{
				// Get the start and end of the filename
				int startFilenameIndex = szPathname.LastIndexOf('\\');
				if (startFilenameIndex != -1) 
				{
					string szFilename = szPathname.Substring( startFilenameIndex + 1 );
					if (szFilename.Length > 0) 
					{
						// Get the true file path case from the file system
						string[] szFiles = Directory.GetFiles(szPathname.Substring(0, startFilenameIndex + 1), szFilename + "*");

						for (int i = 0; i != szFiles.Length; ++i) 
						{
							// Case insensitive comparison required
							if (String.Compare(szPathname, szFiles[i], true) == 0) 
							{
								return szFiles[i];
							}
						}
					}
					return szPathname;
				}
				return szPathname;
			}
			catch
			{
			}

			return szPathname;
			#endregion
		}

		private bool ExcludedFileType(string szFilename)
		{
			#region ExcludedFileType
			bool bExcluded = false;
			try 
			{
				// Get the file attributes
				FileInfo fsInfo = new FileInfo(szFilename);
				FileAttributes fsAttributes = fsInfo.Attributes;

				// Directories, encrypted files, offline files and anything over m_lMaxFileSize
				// bytes (20480000, about 19.5 MiB) are never reported.
				if (((fsAttributes & FileAttributes.Directory) == FileAttributes.Directory) ||
					((fsAttributes & FileAttributes.Encrypted) == FileAttributes.Encrypted) ||
					((fsAttributes & FileAttributes.Offline) == FileAttributes.Offline) ||
					(fsInfo.Length  > m_lMaxFileSize))
				{
					bExcluded = true;
				}

				if (!bExcluded) {
					szFilename = szFilename.ToLower();

					// Look for excluded  file extensions
					int lastDotIndex = szFilename.LastIndexOf(".");
					if (lastDotIndex != -1) 
					{
						// The extension keeps its leading dot, so settings entries must be written
						// as ".tmp" and not "tmp" to match.
						string szExtension = szFilename.Substring(lastDotIndex);
						for (int i = 0; i != m_ExcludedFiles.Count; ++i)
						{
							if (szExtension == m_ExcludedFiles[i].ToString())
							{
								bExcluded = true;
								break;
							}
						}
					}

					// Look for excluded folders
					if (!bExcluded) 
					{
						// Find excluded folders
						for (int i = 0; i != m_ExcludedFolders.Count; ++i)
						{
							// Folder exclusions are plain prefix tests on the lower-cased path.
							// "c:\temp" also excludes "c:\temporary\x.txt".
							if (szFilename.IndexOf(m_ExcludedFolders[i].ToString()) == 0)
							{
								bExcluded = true;
								break;
							}
						}
					}

					if (!bExcluded) 
					{
						char[] szSplitStrParam = { '*' }; // split param string
						string[] szSplitStr = null; // split string
						int find;
						foreach (string szFolderFilter in m_FolderFilters)
						{
							szSplitStr = szFolderFilter.Split(szSplitStrParam);
							// Filters with no '*' or with more than one '*' are ignored.
							if (szSplitStr.Length == 2)
							{
								// Any filter with exactly one '*' splits into a prefix and a
								// suffix. A path starting with the prefix is excluded unless the
								// suffix appears after the prefix. For example, a filter of
								// "c:\web*\public" keeps "c:\web\site\public\a.htm" and excludes
								// "c:\web\site\a.htm".
								find = szFilename.IndexOf(szSplitStr[0]);
								if (find == 0)
								{
									bExcluded = true;
									if (szSplitStr[1] != "" && szFilename.IndexOf(szSplitStr[1], szSplitStr[0].Length) != -1)
									{
										bExcluded = false; /** not to exclude cause found */
										// The first filter that lets a path through ends the scan,
										// so the path is kept even if a later filter would exclude
										// it.
										break;
									}
								}
							}
						}
					}
				}
			}
			catch
			{
				// A path whose attributes cannot be read, such as a file deleted before the event
				// is handled, counts as excluded. No event is raised for it.
				bExcluded = true;
			}
			return bExcluded;
			#endregion
		}

		private void DeleteFileSystemWatchers()
		{
			#region DeleteFileSystemWatchers
			int nCount = NTFileSystemWatchers.Count;
			for (int i = 0; i != nCount; ++i) 
			{
				((FileSystemWatcher)NTFileSystemWatchers[i]).EnableRaisingEvents = false;
			}

			// Watchers are detached and then dropped. Their handlers remain attached until
			// collection.
			NTFileSystemWatchers.RemoveRange(0, NTFileSystemWatchers.Count );
			#endregion
		}

		ArrayList m_ExcludedFiles = new ArrayList();
		ArrayList m_ExcludedFolders = new ArrayList();
		ArrayList m_FolderFilters = new ArrayList();
		long m_lMaxFileSize = 20480000;
		ArrayList NTFileSystemWatchers = new ArrayList();
	}

	public class FileSystemMonitor9x : FileSystemMonitor 
	{

		public FileSystemMonitor9x()
		{
		}

		public override bool Start()
		{
			bool bResult = false;

			return bResult;
		}

		public override bool Stop()
		{
			bool bResult = false;

			return bResult;
		}
	}

	#endregion
	
	#region ChangedFileInfo

	public struct ChangedFileInfo
	{
		public string szPathname;
		public ulong ulFileSize;
	};
	
	#endregion
}
