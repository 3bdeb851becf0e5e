/*
 * Tree node that also records whether its contents were loaded, what kind of place it stands for,
 * and the folder entries it holds, which can be searched by type and name.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace ShellFileVersionsApp
{
	/// <summary>
	/// Summary description for BaseTreeNode.
	/// </summary>
	public class BaseTreeNode : System.Windows.Forms.TreeNode
	{
		public enum TREENODE_STATUS {TNS_NOTPOPULATED=0,TNS_POPULATED=1};
		public TREENODE_STATUS m_tnStatus = TREENODE_STATUS.TNS_NOTPOPULATED;
		public enum TREENODE_TYPE {TNT_FOLDER=0,TNT_ROOT=1,TNT_MACHINE=2,TNT_DRIVE=3};
		public TREENODE_TYPE m_tntType = TREENODE_TYPE.TNT_FOLDER;

		public System.Collections.ArrayList m_alFolderContents = new ArrayList();

		public BaseTreeNode(string szText)
		{
			this.Text = szText;
		}

		/// <summary>
		/// Linear scan for the first entry of the given type whose name matches ignoring case;
		/// returns null when the list is null or nothing matches.
		/// </summary>
		public BaseFolderEntry FindExistingFolderEntry( BaseFolderEntry.FOLDER_ENTRY_TYPE feType , string szName)
		{
			if (m_alFolderContents==null)
				return null;

			foreach (BaseFolderEntry bfe in m_alFolderContents)
			{
				if ((bfe.EntryType==feType)&&(String.Compare(bfe.m_szName,szName,true)==0))
					return bfe;
			}

			return null;
		}
	}
}
