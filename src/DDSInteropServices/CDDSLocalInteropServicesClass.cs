using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DDSInteropServices
{
	/// <summary>
	/// The client's local file services: share and mapped-drive lookups from what Windows keeps in
	/// the registry, directory access checks, and the backup stream of a file (its data; the file
	/// systems here keep no Windows security descriptor, so the SD is always empty).
	/// Results are Win32 error codes, 0 for success.
	/// </summary>
	public class CDDSLocalInteropServicesClass
	{
		private const uint ERROR_SUCCESS = 0;
		private const uint ERROR_FILE_NOT_FOUND = 2;
		private const uint ERROR_PATH_NOT_FOUND = 3;
		private const uint ERROR_ACCESS_DENIED = 5;
		private const uint ERROR_WRITE_FAULT = 29;
		private const uint ERROR_READ_FAULT = 30;
		private const uint ERROR_SHARING_VIOLATION = 32;
		private const uint ERROR_BAD_DEVICE = 1200;
		private const uint ERROR_NOT_CONNECTED = 2250;
		private const uint NERR_NetNameNotFound = 2310;

		private const string szSharesKey = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares";

		public CDDSLocalInteropServicesClass()
		{
		}

		/// <summary>
		/// The local folder a share of this machine stands for. Windows keeps each share as a
		/// multi-string value named after the share, one of whose lines is "Path=...".
		/// </summary>
		public uint GetLocalPathFromShareName(string szShareName, out string szLocalPath)
		{
			szLocalPath = "";
			RegistryKey key = Registry.LocalMachine.OpenSubKey(szSharesKey);
			if (key == null)
				return NERR_NetNameNotFound;

			try
			{
				foreach (string szName in key.GetValueNames())
				{
					if (String.Compare(szName, szShareName, true) != 0)
						continue;

					string[] aszLines = key.GetValue(szName) as string[];
					if (aszLines == null)
						break;
					foreach (string szLine in aszLines)
					{
						if (szLine.StartsWith("Path=", StringComparison.OrdinalIgnoreCase))
						{
							szLocalPath = szLine.Substring(5);
							return ERROR_SUCCESS;
						}
					}
				}
			}
			finally
			{
				key.Close();
			}
			return NERR_NetNameNotFound;
		}

		/// <summary>
		/// The UNC path ("\\machine\share[\path]") a drive "X:" is mapped to, from the persistent
		/// connections under HKCU\Network\X (value RemotePath).
		/// </summary>
		public uint GetShareNameFromDriveLetter(string szDrive, out string szShareName)
		{
			szShareName = "";
			if (szDrive == null || szDrive.Length != 2 || szDrive[1] != ':' || !Char.IsLetter(szDrive[0]))
				return ERROR_BAD_DEVICE;

			RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Network\" + szDrive.Substring(0, 1));
			if (key == null)
				return ERROR_NOT_CONNECTED;

			string szRemotePath = key.GetValue("RemotePath") as string;
			key.Close();
			if (szRemotePath == null || szRemotePath.Length == 0)
				return ERROR_NOT_CONNECTED;

			szShareName = szRemotePath;
			return ERROR_SUCCESS;
		}

		/// <summary>
		/// Whether the calling process may list the directory: 0, 5 (denied), 2 (no such
		/// directory) or 3 (its parent is missing too). The callers pass "" for the user.
		/// </summary>
		public uint CheckDirectoryAccess(string szPath, string szUser)
		{
			try
			{
				if (!Directory.Exists(szPath))
				{
					string szParent = Path.GetDirectoryName(Path.GetFullPath(szPath));
					return (szParent == null || Directory.Exists(szParent)) ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND;
				}
				Directory.GetFileSystemEntries(szPath);
				return ERROR_SUCCESS;
			}
			catch (UnauthorizedAccessException)
			{
				return ERROR_ACCESS_DENIED;
			}
			catch (Exception)
			{
				return ERROR_PATH_NOT_FOUND;
			}
		}

		/// <summary>
		/// The file's security descriptor bytes. The file systems here keep none, so an existing
		/// file gives an empty array.
		/// </summary>
		public bool GetFileSD(string szPathname, out object objSD, ref uint uiSize)
		{
			objSD = null;
			if (!File.Exists(szPathname) && !Directory.Exists(szPathname))
				return false;

			objSD = new byte[0];
			uiSize = 0;
			return true;
		}

		/// <summary>
		/// Writes the file's backup stream (its data) into szStreamPathname. 32 when another
		/// handle holds the file open for writing.
		/// </summary>
		public uint BackupFileNT(string szPathname, string szStreamPathname, string szFlags)
		{
			try
			{
				if (IsOpenForWriting(szPathname))
					return ERROR_SHARING_VIOLATION;

				using (FileStream inputStream = new FileStream(szPathname, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (FileStream outputStream = new FileStream(szStreamPathname, FileMode.Create, FileAccess.Write))
				{
					inputStream.CopyTo(outputStream);
				}
				return ERROR_SUCCESS;
			}
			catch (Exception e)
			{
				return ErrorFromException(e, ERROR_READ_FAULT);
			}
		}

		/// <summary>
		/// Writes a backup stream back to szTarget. "NOPERMS" leaves the permissions as they are;
		/// the stream holds none here, so both forms write the data only.
		/// </summary>
		public uint RestoreFileNT(string szStreamPathname, string szTarget, string szFlags)
		{
			try
			{
				if (File.Exists(szTarget) && IsOpenForWriting(szTarget))
					return ERROR_SHARING_VIOLATION;

				string szFolder = Path.GetDirectoryName(Path.GetFullPath(szTarget));
				if (szFolder != null && !Directory.Exists(szFolder))
					Directory.CreateDirectory(szFolder);

				using (FileStream inputStream = new FileStream(szStreamPathname, FileMode.Open, FileAccess.Read))
				using (FileStream outputStream = new FileStream(szTarget, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					inputStream.CopyTo(outputStream);
				}
				return ERROR_SUCCESS;
			}
			catch (Exception e)
			{
				return ErrorFromException(e, ERROR_WRITE_FAULT);
			}
		}

		private static uint ErrorFromException(Exception e, uint uiOther)
		{
			if (e is FileNotFoundException)
				return ERROR_FILE_NOT_FOUND;
			if (e is DirectoryNotFoundException)
				return ERROR_PATH_NOT_FOUND;
			if (e is UnauthorizedAccessException)
				return ERROR_ACCESS_DENIED;
			if ((e.HResult & 0xFFFF) == ERROR_SHARING_VIOLATION)
				return ERROR_SHARING_VIOLATION;
			return uiOther;
		}

		[DllImport("libc")]
		private static extern IntPtr realpath(string szPath, byte[] resolved);

		[DllImport("libc")]
		private static extern int readlink(string szPath, byte[] buffer, int iSize);

		/// <summary>
		/// Mono keeps no share modes, so a writer is found as Linux shows it: an open descriptor
		/// of any process (this one too) on the same file with O_WRONLY or O_RDWR in its flags.
		/// </summary>
		private static bool IsOpenForWriting(string szPathname)
		{
			if (!Directory.Exists("/proc/self/fd"))
				return false;

			byte[] buffer = new byte[4096];
			if (realpath(szPathname, buffer) == IntPtr.Zero)
				return false;
			string szReal = Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));

			foreach (string szProc in Directory.GetDirectories("/proc"))
			{
				string szPid = Path.GetFileName(szProc);
				if (szPid.Length == 0 || !Char.IsDigit(szPid[0]))
					continue;

				string[] aszFds;
				try
				{
					aszFds = Directory.GetFileSystemEntries(szProc + "/fd");
				}
				catch (Exception)
				{
					continue;
				}

				foreach (string szFd in aszFds)
				{
					int n = readlink(szFd, buffer, buffer.Length);
					if (n <= 0 || Encoding.UTF8.GetString(buffer, 0, n) != szReal)
						continue;
					try
					{
						foreach (string szLine in File.ReadAllLines(szProc + "/fdinfo/" + Path.GetFileName(szFd)))
						{
							if (szLine.StartsWith("flags:") && (Convert.ToInt32(szLine.Substring(6).Trim(), 8) & 3) != 0)
								return true;
						}
					}
					catch (Exception)
					{
					}
				}
			}
			return false;
		}
	}
}
