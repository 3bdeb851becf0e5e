/*
 * List-view row that keeps the folder entry it shows in m_bfe; the column sorter reads this to
 * order folders before files.
 */
using System.Windows.Forms;

namespace ShellFileVersionsApp

{
	/// <summary>
	/// Summary description for DDSListViewItem.
	/// </summary>
	public class DDSListViewItem : System.Windows.Forms.ListViewItem
	{
		public BaseFolderEntry m_bfe;

		public DDSListViewItem(string[] szSubItems, BaseFolderEntry bfe, int iImageIndex ) :  base(szSubItems, iImageIndex  )
		{
			m_bfe = bfe;
		}
	}
}
