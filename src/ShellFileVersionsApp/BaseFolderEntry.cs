/*
 * Models the entries of a folder listing. A base type is tagged as file or directory and has a
 * name. A file type adds sizes, times and a host name, and a primary file collects earlier
 * versions of itself. Times arrive as "high:low" decimal strings and are parsed into DateTime
 * values, and sizes are rendered as short KB, MB or GB text. Adding an earlier version keeps the
 * newest-modified details in the primary entry and files the older details into a list, which can
 * then be searched by backup time.
 */
using System;

namespace ShellFileVersionsApp
{
	/// <summary>
	/// Summary description for BaseFolderEntry.
	/// </summary>
	public class BaseFolderEntry
	{
		public enum FOLDER_ENTRY_TYPE {FE_FILE=0,FE_DIR=1};
		
		FOLDER_ENTRY_TYPE m_feType;

		public string m_szName;
	
		public BaseFolderEntry(FOLDER_ENTRY_TYPE feType)
		{
			m_feType = feType;
		}

		public FOLDER_ENTRY_TYPE EntryType
		{
			set 
			{
				m_feType = value;
			}
			get
			{
				return m_feType;
			}
		}
	}

	/// <summary>
	/// Summary description for BaseFileFolderEntry.
	/// </summary>
	public class BaseFileFolderEntry : BaseFolderEntry
	{
	
	public long m_lOriginalSize = 0;
		public long m_lCompressedSize = 0;

		public DateTime m_dtCreated;
		public DateTime m_dtLastModified;

		public DateTime m_dtBackupTime;
		public string m_szBackupTime;

	public string m_szHostDDSName;

		public BaseFileFolderEntry( FOLDER_ENTRY_TYPE feType ) : base (feType)
		{
		}

		public string GetDisplayFriendlyOriginalSize()
		{
			return (BaseFileFolderEntry.GetDisplayFriendlyFileSize( m_lOriginalSize ));

		}

		/// <summary>
		/// Uses binary multiples, so 1 KB is 1024 bytes. Anything below 1024, including zero and
		/// negative values, reads as "1 KB". The KB range uses integer division, so 1536 bytes
		/// shows "1 KB". MB and GB keep one decimal, so 1,572,864 bytes gives "1.5 MB".
		/// </summary>
		public static string GetDisplayFriendlyFileSize( long lSize )
		{
			//
			// kilobyte multiplier
			//
			long kb = 1024;

			//
			// megabyte multipler
			//
			long mb = kb * 1024;

			//
			// gigabyte multipler
			//
			long gb = mb * 1024;
			string szSize = "";
			long size1 = lSize;

			if ( size1 < kb )
			{
				szSize = "1 KB";
			}
			else if ( size1 < mb )
			{
				size1 = size1 / kb;
				szSize = size1.ToString() + " KB";
			}
			else if (size1 < gb )
			{
				Double fSize1 = System.Convert.ToDouble(size1);

				fSize1 = fSize1 / System.Convert.ToDouble(mb);
				// The format has three sections: positives with thousands separators and one
				// decimal, negatives in parentheses, and exact zero as "Zero". Only positive
				// values reach this line.
				szSize = fSize1.ToString("#,#0.0;(#,#0.0);Zero") + " MB";
			}
			else
			{
				Double fSize1 = System.Convert.ToDouble(size1);

				fSize1 = fSize1 / System.Convert.ToDouble(gb);
				szSize = fSize1.ToString("#,#0.0;(#,#0.0);Zero") + " GB";
			}

			return szSize;
		}

		/// <summary>
		/// The raw string is kept even when parsing finds no colon; in that case m_dtBackupTime is
		/// left unchanged.
		/// </summary>
		public bool SetBackupTime( string szBackupTimeAsFTString )
		{
			m_szBackupTime = szBackupTimeAsFTString;
			return (SetTimeFromFTString( szBackupTimeAsFTString, ref m_dtBackupTime ));
		}

		public bool SetCreationTime( string szTime )
		{
			return (SetTimeFromFTString( szTime, ref m_dtCreated ));
		}

		public bool SetModifiedTime( string szTime )
		{
			return (SetTimeFromFTString( szTime, ref m_dtLastModified ));
		}

		/// <summary>
		/// Parses "high:low", where each half is a decimal number and together they form a 64-bit
		/// FILETIME (100-nanosecond intervals since 1601 UTC). For example, "1:0" gives 1 &lt;&lt;
		/// 32 = 4,294,967,296 intervals. DateTime.FromFileTime converts the result to local time.
		/// When there is no colon it returns false and leaves dt untouched; non-numeric halves make
		/// Convert.ToInt64 throw.
		/// </summary>
		private bool SetTimeFromFTString( string szTime, ref DateTime dt )
		{
			int iIndex = szTime.IndexOf(":");
			if ( iIndex != -1 )
			{
				string szHigh = szTime.Substring( 0 , iIndex );
				string szLow = szTime.Substring( iIndex + 1 );

				long lHigh = System.Convert.ToInt64(szHigh, 10 );
				long lLow = System.Convert.ToInt64(szLow, 10 );

				long fulllong = (lHigh << 32) + lLow;

				dt = DateTime.FromFileTime( fulllong );

				return true;
			}
			else
				return false;
		}
	}

	/// <summary>
	/// Summary description for FileFolderEntry.
	/// </summary>
	public class FileFolderEntry : BaseFileFolderEntry
	{
		public FileFolderEntry() : base( FOLDER_ENTRY_TYPE.FE_FILE )
		{
		}
	}

	/// <summary>
	/// Summary description for PrimaryFileFolderEntry.
	/// </summary>
	public class PrimaryFileFolderEntry : BaseFileFolderEntry
	{
		/// <summary>
		/// Created on the first AddEarlierFileVersionEntry call and null until then, which
		/// FindFileVersionMatchingBackupDate treats as having no versions.
		/// </summary>
		public System.Collections.ArrayList m_alEarlierVersionFileDescriptors;

		public PrimaryFileFolderEntry() : base( FOLDER_ENTRY_TYPE.FE_FILE )
		{
		}

		public void AddEarlierFileVersionEntry( BaseFileFolderEntry earlierFileVersionEntry )
		{
			// When the incoming entry was modified later, all seven size, time and host fields are
			// exchanged. This entry then holds the newest version and the object added to the list
			// holds the older one. Equal times cause no exchange, and m_szName and EntryType are
			// never exchanged.
			if ( m_dtLastModified < earlierFileVersionEntry.m_dtLastModified )
			{
				// swap current details with new details, but keep backup details in newer element

				long tmp_m_lOriginalSize = m_lOriginalSize;
				long tmp_m_lCompressedSize = m_lCompressedSize;
				DateTime tmp_m_dtBackupTime = m_dtBackupTime;
				DateTime tmp_m_dtCreated = m_dtCreated;
				DateTime tmp_m_dtLastModified = m_dtLastModified;
				string tmp_m_szBackupTime = m_szBackupTime;
				string tmp_m_szHostDDSName = m_szHostDDSName;

				m_lOriginalSize = earlierFileVersionEntry.m_lOriginalSize;
				m_lCompressedSize = earlierFileVersionEntry.m_lCompressedSize;
				m_dtBackupTime= earlierFileVersionEntry.m_dtBackupTime;
				m_dtCreated = earlierFileVersionEntry.m_dtCreated;
				m_dtLastModified = earlierFileVersionEntry.m_dtLastModified;
				m_szBackupTime = earlierFileVersionEntry.m_szBackupTime;
				m_szHostDDSName = earlierFileVersionEntry.m_szHostDDSName;

				earlierFileVersionEntry.m_lOriginalSize = tmp_m_lOriginalSize;
				earlierFileVersionEntry.m_lCompressedSize = tmp_m_lCompressedSize;
				earlierFileVersionEntry.m_dtBackupTime = tmp_m_dtBackupTime;
				earlierFileVersionEntry.m_dtCreated = tmp_m_dtCreated;
				earlierFileVersionEntry.m_dtLastModified = tmp_m_dtLastModified;
				earlierFileVersionEntry.m_szBackupTime = tmp_m_szBackupTime;
				earlierFileVersionEntry.m_szHostDDSName = tmp_m_szHostDDSName;

			}

			if ( m_alEarlierVersionFileDescriptors == null )
			{
				m_alEarlierVersionFileDescriptors = new System.Collections.ArrayList();
			}

			m_alEarlierVersionFileDescriptors.Add(earlierFileVersionEntry);
		}

		/// <summary>
		/// Linear scan that returns the first earlier version whose backup time exactly equals dt;
		/// the primary entry's own backup time is not checked. Returns null when no versions were
		/// added or none match.
		/// </summary>
		public FileFolderEntry FindFileVersionMatchingBackupDate( DateTime dt )
		{
			if ( m_alEarlierVersionFileDescriptors == null )
				return null;

			foreach( FileFolderEntry ffeTest in m_alEarlierVersionFileDescriptors)
			{
				if (ffeTest.m_dtBackupTime == dt)
					return ffeTest;
			}
			return null;
		}


	}

	/// <summary>
	/// Summary description for DirectoryFileFolderEntry.
	/// </summary>
	public class DirectoryFileFolderEntry : BaseFolderEntry
	{
		public DirectoryFileFolderEntry() : base( FOLDER_ENTRY_TYPE.FE_DIR )
		{
		}
	}


}
