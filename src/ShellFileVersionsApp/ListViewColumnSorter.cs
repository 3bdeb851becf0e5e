using System;
using System.Collections;
using System.Windows.Forms;

namespace ShellFileVersionsApp
{
	/// <summary>
	/// This class is an implementation of the 'IComparer' interface.
	/// </summary>
	public class ListViewColumnSorter : IComparer
	{
		/// <summary>
		/// Specifies the column to be sorted
		/// </summary>
		private int ColumnToSort;
		/// <summary>
		/// Specifies the order in which to sort (i.e. 'Ascending').
		/// </summary>
		private System.Windows.Forms.SortOrder OrderOfSort;
		/// <summary>
		/// Case insensitive comparer object
		/// </summary>
		private CaseInsensitiveComparer ObjectCompare;
		public bool m_bFolderContents = true;

		/// <summary>
		/// Class constructor.  Initializes various elements
		/// </summary>
		public ListViewColumnSorter(bool bFolderContents)
		{
			// Folder listings start sorted by name ascending. Other lists start on column 2, the
			// modified time, newest first.
			m_bFolderContents = bFolderContents;
			if (bFolderContents)
			{
				// Initialize the column to '0'
				ColumnToSort = 0;

				// Initialize the sort order to 'ascending'
				OrderOfSort = SortOrder.Ascending;
			}
			else
			{
				// Initialize the column to '2'
				ColumnToSort = 2;

				// Initialize the sort order to 'descending'
				OrderOfSort = SortOrder.Descending;
			}
			// Initialize the CaseInsensitiveComparer object
			ObjectCompare = new CaseInsensitiveComparer();

			m_bFolderContents = bFolderContents;
		}

		/// <summary>
		/// This method is inherited from the IComparer interface.  It compares the two objects passed using a case insensitive comparison.
		/// </summary>
		/// <param name="x">First object to be compared</param>
		/// <param name="y">Second object to be compared</param>
		/// <returns>The result of the comparison. "0" if equal, negative if 'x' is less than 'y' and positive if 'x' is greater than 'y'</returns>
		public int Compare(object x, object y) 
		{
			// Columns 0 to 2 need every item to be a DDSListViewItem. Any other column, or
			// SortOrder.None, compares everything as equal. Descending negates the whole result,
			// so folders then sort after files.
			int compareResult = 0;
			ListViewItem listviewX, listviewY;

				// Cast the objects to be compared to ListViewItem objects
			listviewX = (ListViewItem)x;
			listviewY = (ListViewItem)y;

			if (ColumnToSort == 0)
			{
				DDSListViewItem dX = (DDSListViewItem)x;
				string szX = "";
				if ( dX.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR )
				{
					// The tab prefix puts folder names ahead of file names in the case-insensitive
					// comparison.
					szX = "\t";
				}

				DDSListViewItem dY = (DDSListViewItem)y;
				string szY = "";
				if ( dY.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR )
				{
					szY = "\t";
				}
				compareResult = ObjectCompare.Compare(szX + listviewX.SubItems[ColumnToSort].Text, szY + listviewY.SubItems[ColumnToSort].Text);
			}
			else if (ColumnToSort == 1)
			{

				DDSListViewItem dLeft = (DDSListViewItem)x;
				DDSListViewItem dRight = (DDSListViewItem)y;

				if ( dLeft.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR )
				{
					// People think that folders have no size (meaningless) and are thus sorted last or first,
					// but in this case, I want to sort folder before files all the time
					//
					if ( dRight.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR )
					{
						// Two folders compare by the text of the size column.
						compareResult = ObjectCompare.Compare(listviewX.SubItems[ColumnToSort].Text, listviewY.SubItems[ColumnToSort].Text);
					}
					else
					{
						compareResult = -1;
					}
				}
				else
				{
					if ( dRight.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR )
					{
						// files come after folders
						compareResult = 1;
					}
					else
					{
						// File rows must carry a BaseFileFolderEntry. Sizes compare as numbers
						// rather than as the shown text, so 900 KB sorts before 1.5 MB.
						BaseFileFolderEntry bffeLeft = (BaseFileFolderEntry)dLeft.m_bfe;
						BaseFileFolderEntry bffeRight = (BaseFileFolderEntry)dRight.m_bfe;
						if ( bffeLeft.m_lOriginalSize < bffeRight.m_lOriginalSize)
						{
							compareResult = -1;
						}
						else if ( bffeLeft.m_lOriginalSize > bffeRight.m_lOriginalSize)
						{
							compareResult = 1;
						}
						else
						{
							compareResult = 0;
						}
					}
				}
			}
			else if (ColumnToSort == 2)
			{
				DDSListViewItem dLeft = (DDSListViewItem)x;
				DDSListViewItem dRight = (DDSListViewItem)y;

				if ( dLeft.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR )
				{
					// People think that folders have no size (meaningless) and are thus sorted last or first,
					// but in this case, I want to sort folder before files all the time
					//
					if ( dRight.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR )
					{
					// Two folders compare by the column text as strings, not as dates.
					compareResult = ObjectCompare.Compare(listviewX.SubItems[ColumnToSort].Text, listviewY.SubItems[ColumnToSort].Text);
					}
					else
					{
						compareResult = -1;
					}
				}
				else
				{
					if ( dRight.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR )
					{
						// files come after folders
						compareResult = 1;
					}
					else
					{
						BaseFileFolderEntry bffeLeft = (BaseFileFolderEntry)dLeft.m_bfe;
						BaseFileFolderEntry bffeRight = (BaseFileFolderEntry)dRight.m_bfe;
						// Files compare by the stored modified time, not by its shown text.
						compareResult = DateTime.Compare( bffeLeft.m_dtLastModified, bffeRight.m_dtLastModified );
					}
				}
			}

			// Calculate correct return value based on object comparison
			if (OrderOfSort == SortOrder.Ascending)
			{
				// Ascending sort is selected, return normal result of compare operation
				return compareResult;
			} 
			else if (OrderOfSort == SortOrder.Descending)
			{
				// Descending sort is selected, return negative result of compare operation
				return (-compareResult);
			} 
			else
			{
				// Return '0' to indicate they are equal
				return 0;
			}
		}

		/// <summary>
		/// Gets or sets the number of the column to which to apply the sorting operation (Defaults to '0').
		/// </summary>
		public int SortColumn 
		{
			set 
			{
				ColumnToSort = value;
			}
			get 
			{
				return ColumnToSort;
			}
		}

		/// <summary>
		/// Gets or sets the order of sorting to apply (for example, 'Ascending' or 'Descending').
		/// </summary>
		public System.Windows.Forms.SortOrder Order 
		{
			set 
			{
				OrderOfSort = value;
			}
			get 
			{
				return OrderOfSort;
			}
		}

	}
}
