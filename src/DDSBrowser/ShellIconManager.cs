using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
 
namespace DDSBrowser
{
	#region API declarations
	
	internal class Win32
	{
		public const uint SHGFI_ICON = 0x100;
		public const uint SHGFI_LARGEICON = 0x0; // 'Large icon
		public const uint SHGFI_SMALLICON = 0x1; // 'Small icon
		public const uint SHGFI_DISPLAYNAME = 0x200;
		public const uint SHGFI_USEFILEATTRIBUTES = 0x10;
		public const uint FILE_ATTRIBUTE_NORMAL = 0x80;
		
		/// <summary>
		/// SHGetFileInfo returns nonzero on success when SHGFI_ICON is requested. The caller then
		/// owns hIcon and must call DestroyIcon on it.
		/// </summary>
		[DllImport("shell32.dll")]
		public static extern IntPtr SHGetFileInfo(string pszPath,
			uint dwFileAttributes,
			ref SHFILEINFO psfi,
			uint cbSizeFileInfo,
			uint uFlags);

		[DllImport("shell32.dll")]
		public static extern System.IntPtr ShellExecute(System.IntPtr hwnd,
			string szOperation,
			string szFile,
			string szParameters,
			string szDir,
			int nShowCmd);

		[DllImport("user32.dll")]
		public static extern bool DestroyIcon(IntPtr icon);

		public const int SW_HIDE = 0;
		public const int SW_MAXIMIZE = 3;
		public const int SW_MINIMIZE = 6;
		public const int SW_NORMAL = 1;
		public const int SW_RESTORE = 9;
		public const int SW_SHOW = 5;
		public const int SW_SHOWDEFAULT = 10;
		public const int SW_SHOWMAXIMIZED = 3;
		public const int SW_SHOWMINIMIZED = 2;
		public const int SW_SHOWMINNOACTIVE = 7;
		public const int SW_SHOWNA = 8;
		public const int SW_SHOWNOACTIVATE = 4;
		public const int SW_SHOWNORMAL = 1;
	}

	public struct SHFILEINFO
	{
		public IntPtr hIcon;
		public int iIcon;
		public uint dwAttributes;
		/// <summary>
		/// The sizes 260 and 80 must match the native SHFILEINFO buffers, or Marshal.SizeOf and the
		/// marshalled layout go wrong.
		/// </summary>
		[
			MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)
		]
		public string szDisplayName;
		[
			MarshalAs(UnmanagedType.ByValTStr, SizeConst=80)
		]
		public string szTypeName;
	}
	#endregion
 
	public class ShellIconManager
	{
		// ======================================================================
		/* Fields */		
		private SHFILEINFO m_shinfo = new SHFILEINFO();
		private ArrayList    m_iconArray = new ArrayList();

		// ======================================================================
		/* Structures */		
		struct SHELL_ICON 
		{
			public string szExt;
			public int iImageListIndex;
			public string szDisplayName;
		}

		// ======================================================================
		/* Constructors */
		public ShellIconManager()
		{
		}

		// ======================================================================
		/* Methods */
		// Get a specific icon
		public Icon GetFileIcon(string szFilename, bool bLarge)
		{
			Icon myIcon;
			
			if (bLarge)
			{
				// get the file icon....
				IntPtr hImgLarge = Win32.SHGetFileInfo(szFilename, Win32.FILE_ATTRIBUTE_NORMAL, ref m_shinfo, (uint) Marshal.SizeOf(m_shinfo),  Win32.SHGFI_ICON | Win32.SHGFI_LARGEICON | Win32.SHGFI_USEFILEATTRIBUTES );

				//Get the file icon
				if (hImgLarge != IntPtr.Zero)
				{
					// The icon is cloned before DestroyIcon, because an Icon from FromHandle does
					// not own its handle and becomes invalid once the handle is destroyed.
					myIcon = (Icon) Icon.FromHandle(m_shinfo.hIcon).Clone();	// Get icon from system object.  Create a copy.
					Win32.DestroyIcon(m_shinfo.hIcon);
				}
				else
				{
					myIcon = null;
				}
			}
			else
			{
				// get the type icon....
				IntPtr hImgSmall;
				// Only the extension is passed, and with USEFILEATTRIBUTES the shell does not
				// touch the file, so the file need not exist. For "a.TXT" the query is ".TXT".
				int iLastDot = szFilename.LastIndexOf(".");
				if (iLastDot != -1)
				{
					string szExt = szFilename.Substring(iLastDot);
					hImgSmall = Win32.SHGetFileInfo(szExt, Win32.FILE_ATTRIBUTE_NORMAL, ref m_shinfo, (uint) Marshal.SizeOf(m_shinfo),  Win32.SHGFI_ICON  | Win32.SHGFI_SMALLICON | Win32.SHGFI_USEFILEATTRIBUTES | Win32.SHGFI_DISPLAYNAME);

					if (hImgSmall != IntPtr.Zero)
					{
						myIcon = (Icon) Icon.FromHandle(m_shinfo.hIcon).Clone();	// Get icon from system object.  Create a copy.
						Win32.DestroyIcon(m_shinfo.hIcon);
					}
					else
					{
						myIcon = null;
					}
				}
				else	
				{
					// With no extension the real path is queried without USEFILEATTRIBUTES, so the
					// file must exist for an icon to be found.
					hImgSmall = Win32.SHGetFileInfo(szFilename, 0, ref m_shinfo, (uint) Marshal.SizeOf(m_shinfo),  Win32.SHGFI_ICON  | Win32.SHGFI_SMALLICON);

					if (hImgSmall != IntPtr.Zero)
					{
						myIcon = (Icon) Icon.FromHandle(m_shinfo.hIcon).Clone();	// Get icon from system object.  Create a copy.
						Win32.DestroyIcon(m_shinfo.hIcon);
					}
					else
					{
						myIcon = null;
					}
				}
			}

			return myIcon;
		}

		// ======================================================================
		public int GetExistingIconIndex(string szExt)
		{
			// Extensions are stored lowercase in AddIcon, so the lookup is case-insensitive here.
			string szExtLower = szExt.ToLower();
	
			foreach (SHELL_ICON shellIcon in m_iconArray)
			{
				if (shellIcon.szExt == szExtLower)
					return shellIcon.iImageListIndex;
			}

			return -1;
		}

		// ======================================================================
		public bool GetIconForThisFile(string szFilename, ref int iImageListIndex)
		{
			string szExt = "";
			int iLastDot = szFilename.LastIndexOf(".");
			if (iLastDot != -1)
				szExt = szFilename.Substring(iLastDot).ToLower();

			foreach (SHELL_ICON shellIcon in m_iconArray)
			{
				// The extension is lowercased as AddIcon stores it, so ".TXT" finds ".txt". A name
				// without a dot searches for "".
				if (shellIcon.szExt == szExt)
				{
					iImageListIndex = shellIcon.iImageListIndex;
					return true;
				}
			}

			return false;
		}

		// ======================================================================
		// Get the index for a file's icon, and adds it to the ImageList
		// Returns true if successful
		public bool AddIcon(string szFilename, ImageList imageList, ref int iImageListIndex)
		{
			bool bRet = false;
	
			int iLastDot = szFilename.LastIndexOf(".");
			if (iLastDot != -1)
			{
				string szExt = szFilename.Substring(iLastDot);
				IntPtr hImgSmall;
				
				// get the icon index...
				if ((iImageListIndex = GetExistingIconIndex(szExt)) == -1)
				{
					// get the icon index and add a new icon to the collection...
					hImgSmall = Win32.SHGetFileInfo(szExt, Win32.FILE_ATTRIBUTE_NORMAL, ref m_shinfo,(uint) Marshal.SizeOf(m_shinfo), Win32.SHGFI_ICON |
						Win32.SHGFI_SMALLICON | Win32.SHGFI_USEFILEATTRIBUTES | Win32.SHGFI_DISPLAYNAME);

					if (hImgSmall != IntPtr.Zero)
					{
						// The cached index equals the image's position only because it is taken
						// from the count just before the Add. The icon list must not be changed
						// elsewhere.
						iImageListIndex = imageList.Images.Count;
						
						Icon myIcon = (Icon) Icon.FromHandle(m_shinfo.hIcon).Clone();	// Get icon from system object.  Create a copy.
						Win32.DestroyIcon(m_shinfo.hIcon);

						// Add icon to internal list
						SHELL_ICON shellIcon = new SHELL_ICON();
						shellIcon.szExt = szExt.ToLower();
						shellIcon.szDisplayName = m_shinfo.szDisplayName;
						shellIcon.iImageListIndex = iImageListIndex;
						m_iconArray.Add(shellIcon);
						
						imageList.Images.Add(myIcon);
						bRet = true;
					}
					else
					{
						// no icon for this file, use default...
						bRet = true;
						// Index 0 is assumed to hold a default icon in the image list. The result
						// is true even though nothing was added or cached.
						iImageListIndex = 0;
					}
				}
				else
				{
					// already cached: iImageListIndex holds its index
					bRet = true;
				}
			}
			else
			{
				// use the default icon...
				bRet = true;
				iImageListIndex = 0;
			}

			return bRet;
		}

		// ==================================================================================
		public void DoShellExecute( IntPtr hwnd, string szPathname)
		{
			Win32.ShellExecute(hwnd, "open", szPathname, "", "", Win32.SW_SHOWNORMAL);
		}
	}
}
