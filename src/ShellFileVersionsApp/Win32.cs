/*
 * Declares shell32 and user32 calls that look up a file's shell icon and display name, and that
 * open a file with its associated program.
 */
using System;
using System.Runtime.InteropServices;

namespace ShellFileVersionsApp
{
	/// <summary>
	/// The shell and user32 declarations ShellIconManager calls, with the values of DDSBrowser's
	/// ShellIconManager.cs.
	/// </summary>
	internal class Win32
	{
		public enum FileInfoFlags : uint
		{
			SHGFI_ICON = 0x100,
			SHGFI_LARGEICON = 0x0,
			SHGFI_SMALLICON = 0x1,
			SHGFI_DISPLAYNAME = 0x200,
			/// <summary>
			/// With this flag, SHGetFileInfo uses the attributes passed instead of reading the
			/// file, so the path need not exist.
			/// </summary>
			SHGFI_USEFILEATTRIBUTES = 0x10
		}

		public enum FileAttributes : uint
		{
			FILE_ATTRIBUTE_NORMAL = 0x80
		}

		[DllImport("shell32.dll")]
		public static extern IntPtr SHGetFileInfo(string pszPath,
			uint dwFileAttributes,
			ref SHFILEINFO psfi,
			uint cbSizeFileInfo,
			uint uFlags);

		[DllImport("shell32.dll")]
		public static extern IntPtr ShellExecute(IntPtr hwnd,
			string szOperation,
			string szFile,
			string szParameters,
			string szDir,
			int nShowCmd);

		/// <summary>
		/// An icon handle that SHGetFileInfo returns in hIcon when asked with SHGFI_ICON must be
		/// released with this call.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern bool DestroyIcon(IntPtr icon);
	}

	public struct SHFILEINFO
	{
		public IntPtr hIcon;
		public int iIcon;
		public uint dwAttributes;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)]
		public string szDisplayName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=80)]
		public string szTypeName;
	}
}
