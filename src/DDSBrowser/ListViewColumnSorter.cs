using System;
using System.Collections;
using System.Windows.Forms;
using ShellFileVersionsApp;

namespace DDSBrowser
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
		private SortOrder OrderOfSort;
		/// <summary>
		/// Case insensitive comparer object
		/// </summary>
		private CaseInsensitiveComparer ObjectCompare;
      /// <summary>
      /// true for a folder-contents view, where column 2 is treated like the name column. false for
      /// the other view, where column 2 is a date column.
      /// </summary>
      public bool m_bFolderContents = true;

		/// <summary>
		/// Class constructor.  Initializes various elements
		/// </summary>
      public ListViewColumnSorter(bool bFolderContents)
		{
         m_bFolderContents = bFolderContents;
         // The folder-contents view starts sorted by name, ascending. The other view starts on
         // column 2, descending, so the newest dates come first.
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
		}

		/// <summary>
		/// This method is inherited from the IComparer interface.  It compares the two objects passed using a case insensitive comparison.
		/// </summary>
		/// <param name="x">First object to be compared</param>
		/// <param name="y">Second object to be compared</param>
		/// <returns>The result of the comparison. "0" if equal, negative if 'x' is less than 'y' and positive if 'x' is greater than 'y'</returns>
		public int Compare(object x, object y) 
		{
			int compareResult = 0;
         ListViewItem listviewX, listviewY;

         // Cast the objects to be compared to ListViewItem objects
			listviewX = (ListViewItem)x;
			listviewY = (ListViewItem)y;
         // Compare the two items
          
         bool bCompare = false;
         // Name comparisons are case-insensitive. Column 2 joins them only in the folder-contents
         // view.
         if (ColumnToSort == 0)
            bCompare = true;
         else if (m_bFolderContents && (ColumnToSort == 2)) //version number same as name, ignore
            bCompare = true;

         if (bCompare)
         {
            DDSListViewItem listviewDDSX = (DDSListViewItem) x;
            string szPrepend = "";
            // Folder names get a leading tab, which sorts before printable characters. This puts
            // folders ahead of files in ascending order; a descending sort negates the whole
            // result and moves them to the end.
            if (listviewDDSX.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR)
               szPrepend = "\t";
            DDSListViewItem listviewDDSY = (DDSListViewItem) y;
            string szPrepend2 = "";
            if (listviewDDSY.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR)
               szPrepend2 = "\t";

            compareResult = ObjectCompare.Compare(szPrepend + listviewX.SubItems[ColumnToSort].Text, szPrepend2 + listviewY.SubItems[ColumnToSort].Text);
         }
         else if (ColumnToSort == 1) //sorting by size
         {
            DDSListViewItem listviewDDSX = (DDSListViewItem) x;
            DDSListViewItem listviewDDSY = (DDSListViewItem) y;
            // In a size sort, folders rank below files and are compared among themselves by column
            // text. Files are compared by m_lOriginalSize rather than by the displayed text, so
            // 900 bytes sorts before 2 KB.
            if (listviewDDSX.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR)
            {
               if (listviewDDSY.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR) //folders are sorted like filenames
                  compareResult = ObjectCompare.Compare(listviewX.SubItems[ColumnToSort].Text, listviewY.SubItems[ColumnToSort].Text);
               else
                  compareResult = -1;
            }
            else if (listviewDDSY.m_bfe.EntryType != BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR)
            {
               BaseFileFolderEntry bfdX = (BaseFileFolderEntry) listviewDDSX.m_bfe;
               BaseFileFolderEntry bfdY = (BaseFileFolderEntry) listviewDDSY.m_bfe;

               // Comparing explicitly instead of subtracting avoids overflowing a long and losing
               // precision when narrowing to int.
               if (bfdX.m_lOriginalSize < bfdY.m_lOriginalSize)
                  compareResult = -1;//always want ascending order with folders
               else if (bfdX.m_lOriginalSize > bfdY.m_lOriginalSize)
                  compareResult = 1;
               else
                  compareResult = 0;
            }
            else
               compareResult = 1;
         }
         else 
         {
            bCompare = false;
            if (ColumnToSort == 3)
               bCompare = true;
            else if (!m_bFolderContents && (ColumnToSort == 2))
               bCompare = true;

            // Column 3 is always a date. Column 2 is a date only outside the folder-contents view.
            // Any other column index leaves compareResult at 0, so those items compare as equal.
            if (bCompare) //then sorting by date
            {
               DDSListViewItem listviewDDSX = (DDSListViewItem) x;
               DDSListViewItem listviewDDSY = (DDSListViewItem) y;
               if (listviewDDSX.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR)
               {
                  if (listviewDDSY.m_bfe.EntryType == BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR) //folders are sorted like filenames
                     compareResult = ObjectCompare.Compare(listviewX.SubItems[ColumnToSort].Text, listviewY.SubItems[ColumnToSort].Text);
                  else
                     compareResult = -1;
               }
               else if (listviewDDSY.m_bfe.EntryType != BaseFolderEntry.FOLDER_ENTRY_TYPE.FE_DIR)
               {
                  BaseFileFolderEntry bfdX = (BaseFileFolderEntry) listviewDDSX.m_bfe;
                  BaseFileFolderEntry bfdY = (BaseFileFolderEntry) listviewDDSY.m_bfe;

                  // Files are ordered by m_dtLastModified whatever date text the column shows.
                  // Folders again rank below files.
                  compareResult = System.DateTime.Compare(bfdX.m_dtLastModified, bfdY.m_dtLastModified);
               }
               else
                  compareResult = 1;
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
		public SortOrder Order 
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
