namespace ShellFileVersionsApp
{
	using System;
	using System.IO;
	using System.Drawing;			// Needed for the Icon class.
	using System.Runtime.InteropServices;
	using System.Collections;
	using System.Windows.Forms;		// Needed for the ImageList control.

    // The ShellIconManager Encapsulates all the routines
    // that we'll need to add icons to a TreeView.
	public class ShellIconManager
	{
		/// <summary>
		/// One cache entry per lowercase extension, mapping it to its position in the caller's
		/// ImageList.
		/// </summary>
		private struct SHELL_ICON
		{
			public string szExt;
			public int iImageListIndex;
			public string szDisplayName;
		}

		#region Member Data

		/// <summary>
		/// One SHFILEINFO buffer is reused by every call, so this class must not be used from
		/// several threads at once.
		/// </summary>
		private SHFILEINFO m_shinfo = new SHFILEINFO();
		private ArrayList m_iconArray = new ArrayList();
		
		#endregion

		#region Constructor

		public ShellIconManager()
		{
		}

		#endregion

		#region Methods

		public Icon GetFileIcon(string szFilename, bool bLarge)
		{
			Icon icon;
			if(bLarge)
			{
				// Get the icon without SHGFI_USEFILEATTRIBUTES flag.
				// The function gets the icon (32x32) of a real file.
				IntPtr retVal = Win32.SHGetFileInfo(szFilename, 
					0, ref m_shinfo, (uint)Marshal.SizeOf(m_shinfo), 
					(uint)Win32.FileInfoFlags.SHGFI_ICON | 
					(uint)Win32.FileInfoFlags.SHGFI_LARGEICON);
				if(retVal != IntPtr.Zero)
				{
					// Copy (clone) the returned icon to a new object, thus allowing us to clean-up properly.
					icon = (Icon)Icon.FromHandle(m_shinfo.hIcon).Clone();
					Win32.DestroyIcon(m_shinfo.hIcon);		// Then Cleanup the old icon.
				}
				else
				{
					icon = null;
				}
			}
			else
			{
				// Get the icon with flags SHGFI_USEFILEATTRIBUTES and SHGFI_SMALLICON.
				// SHGFI_USEFILEATTRIBUTES takes the file name and attributes into account 
				// if it doesn't exist.
				// First see if the extension already exists.
				int iLastDotPos = szFilename.LastIndexOf(".");
				if (iLastDotPos != -1)
				{
					// With SHGFI_USEFILEATTRIBUTES only the extension, e.g. ".txt", is passed, so
					// the file need not exist.
					string szExt = szFilename.Substring(iLastDotPos);

					IntPtr retVal = Win32.SHGetFileInfo(szExt,
						(uint)Win32.FileAttributes.FILE_ATTRIBUTE_NORMAL, ref m_shinfo, 
						(uint)Marshal.SizeOf(m_shinfo), (uint)Win32.FileInfoFlags.SHGFI_ICON | 
						(uint)Win32.FileInfoFlags.SHGFI_DISPLAYNAME | 
						(uint)Win32.FileInfoFlags.SHGFI_SMALLICON | 
						(uint)Win32.FileInfoFlags.SHGFI_USEFILEATTRIBUTES);
					if(retVal != IntPtr.Zero)
					{
						// Copy (clone) the returned icon to a new object, thus allowing us to clean-up properly
						icon = (Icon)Icon.FromHandle(m_shinfo.hIcon).Clone();
						Win32.DestroyIcon(m_shinfo.hIcon);		// Then Cleanup the old icon
					}
					else
					{
						// A failed lookup returns null; callers must handle a missing icon.
						icon = null;
					}
				}
				else
				{
					// Extension doesn't exist so just get icon.
					IntPtr retVal = Win32.SHGetFileInfo(szFilename,
						0, ref m_shinfo, 
						(uint)Marshal.SizeOf(m_shinfo), (uint)Win32.FileInfoFlags.SHGFI_ICON | 
						(uint)Win32.FileInfoFlags.SHGFI_SMALLICON);
					if(retVal != IntPtr.Zero)
					{
						// Copy (clone) the returned icon to a new object, thus allowing us to clean-up properly
						icon = (Icon)Icon.FromHandle(m_shinfo.hIcon).Clone();
						Win32.DestroyIcon(m_shinfo.hIcon);		// Then Cleanup the old icon
					}
					else
					{
						icon = null;
					}
				}
			}

			return icon;
		}

		public int GetExistingIconIndex(string szExt)
		{
			// Extensions are stored lowercase, so lookups must be lowercased too to match ".TXT"
			// with ".txt".
			szExt = szExt.ToLower();
			foreach(SHELL_ICON shellIcon in m_iconArray)
			{
				if(shellIcon.szExt == szExt) return shellIcon.iImageListIndex;
			}

			return -1;
		}


		public bool GetIconForThisFile(string szFilename, ref int iImageListIndex)
		{
			// A name without a dot looks up the empty extension, which AddIcon never stores, so it
			// returns false.
			string szExt = "";
			int iLastDotPos = szFilename.LastIndexOf(".");
			if (iLastDotPos != -1)
			{
				szExt = szFilename.Substring(iLastDotPos).ToLower(); // Lowercase extension name so that we can check 
																	  // for already loaded value below.
			}

			foreach(SHELL_ICON shellIcon in m_iconArray)
			{
				if(shellIcon.szExt == szExt) 
				{
					iImageListIndex = shellIcon.iImageListIndex;
					return true;
				}
			}

			return false;
		}

        // The AddIcon member function adds an
        // icon for a given filename or nothing if there is no extension.
		public bool AddIcon(string szFilename, ImageList imageList, ref int iImageListIndex)
		{
			bool bRetVal = false;
			// Get the file extension
			int iLastDotPos = szFilename.LastIndexOf(".");
			if (iLastDotPos != -1)
			{
				string szExt = szFilename.Substring(iLastDotPos);  // Lower extension string so that we can 
																	// check for already loaded value below.
				iImageListIndex = GetExistingIconIndex(szExt);
				if(iImageListIndex == -1)
				{
					// Get the small icon and add it to the Imagelist
					IntPtr retVal = Win32.SHGetFileInfo(szExt,
						(uint)Win32.FileAttributes.FILE_ATTRIBUTE_NORMAL,
						ref m_shinfo, (uint)Marshal.SizeOf(m_shinfo), 
						(uint)Win32.FileInfoFlags.SHGFI_ICON | 
						(uint)Win32.FileInfoFlags.SHGFI_DISPLAYNAME | 
						(uint)Win32.FileInfoFlags.SHGFI_SMALLICON | 
						(uint)Win32.FileInfoFlags.SHGFI_USEFILEATTRIBUTES);
					if(retVal != IntPtr.Zero)
					{
						// The new icon's index is the list count before it is added, e.g. 4 when 4
						// images exist, which holds only if nothing else adds images to this list.
						iImageListIndex = imageList.Images.Count;

						// Copy (clone) the returned icon to a new object, thus allowing us to clean-up properly
						Icon icon = (Icon)Icon.FromHandle(m_shinfo.hIcon).Clone();
						Win32.DestroyIcon(m_shinfo.hIcon);		// Cleanup the old icon

						SHELL_ICON shellIcon = new SHELL_ICON();
						shellIcon.szExt = szExt.ToLower();
						shellIcon.szDisplayName = m_shinfo.szDisplayName;
						shellIcon.iImageListIndex = iImageListIndex;
						m_iconArray.Add(shellIcon);
				
						// Add the icon to the list.
						imageList.Images.Add(icon);
						bRetVal = true;
					}
					else
					{
						// A failed shell lookup or a name with no extension still reports success
						// and falls back to image index 0.
						bRetVal = true;
						iImageListIndex = 0;
					}
				}
			}
			else
			{
				bRetVal = true;
				iImageListIndex = 0;
			}
			return bRetVal;
		}

        // The DoShellExecute member function executes the specified file.
		public void DoShellExecute(IntPtr hwnd, string szPathname)
		{
			Win32.ShellExecute(hwnd, "open",
				szPathname, "", "", 1 );
		}

		#endregion
	}
}
