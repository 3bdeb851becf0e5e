/*
 * List-view row that records a backup time, both as the raw string and parsed, plus a name and
 * host name. It also offers a whole-number size formatter.
 */
using System;
using System.Windows.Forms;

namespace ShellFileVersionsApp
{
	/// <summary>
	/// Summary description for CustomListNode.
	/// </summary>
	public partial class CustomListNode: System.Windows.Forms.ListViewItem
	{
		public string m_szBackupTime;
		public DateTime m_dtBackupTime;
		public string m_szName = "";
		public string m_szHostDDSName = "";

		public CustomListNode(string [] szSubItems) : base(szSubItems)
		{
		}

		public bool SetBackupTime( string szBackupTimeAsTicksString )
		{
			m_szBackupTime = szBackupTimeAsTicksString;

			return (SetTimeFromTicksString( szBackupTimeAsTicksString, ref m_dtBackupTime ));
		}

    /// <summary>
    /// Here MB is 1024*1000 and GB is 1024*1000*1000 bytes, and every range uses integer division.
    /// For example, 2,047,999 bytes gives "1 MB", and values under 1024 read "1 KB".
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
      long mb = kb * 1000;

      //
      // gigabyte multipler
      //
      long gb = mb * 1000;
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
        size1 = size1 / mb;
        szSize = size1.ToString() + " MB";
      }
      else
      {
        size1 = size1 / gb;
        szSize = size1.ToString() + " GB";
      }

      return szSize;

    }
	}
}
