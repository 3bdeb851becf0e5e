using System;

namespace F2FDDSDataStore
{
	/// <summary>
	/// The server's store of backed-up file versions.
	/// </summary>
	public class CDDSDataStoreClass
	{
		public CDDSDataStoreClass()
		{
		}

		public uint OpenDatabase(string szIndexPathname, string szOptions) { throw new NotImplementedException(); }
		public uint CloseDatabase(string szOptions) { throw new NotImplementedException(); }
		public uint DoMaintenance(string szOperation, string szOptions, ref bool bForceCommit) { throw new NotImplementedException(); }
		public bool GetFreeDiskSpace(string szDrive, ref uint uiFreeHigh, ref uint uiFreeLow) { throw new NotImplementedException(); }
		public uint AddFile(string szDDSPathname, string szTempFile, string szFileInfo) { throw new NotImplementedException(); }
		public uint BeginFindFiles(string szDDSFolder, string szOptions) { throw new NotImplementedException(); }
		public bool FindFirstFileA(ref string szFileName, ref string szType, ref string szStgName, ref string szDDSPathname, ref uint uiStgSize, ref string szDateTime) { throw new NotImplementedException(); }
		public bool FindNextFileA(ref string szFileName, ref string szType, ref string szStgName, ref string szDDSPathname, ref uint uiStgSize, ref string szDateTime) { throw new NotImplementedException(); }
		public uint EndFindNextFile(string szOptions) { throw new NotImplementedException(); }
		public uint RestoreFile(string szDDSPathname, string szBackupTime, string szOptions, string szTarget) { throw new NotImplementedException(); }
		public uint GetFileSDData(string szDDSPathname, string szBackupTime, string szOptions, ref object objSD) { throw new NotImplementedException(); }
		public uint DeleteDDSFile(string szDDSPathname, string szBackupTime, bool bRecycle) { throw new NotImplementedException(); }
		public uint DeleteDDSFolder(string szDDSFolder) { throw new NotImplementedException(); }
		public uint DoesFileExist(string szDDSPathname, string szModifiedTime, string szOptions) { throw new NotImplementedException(); }
	}
}
