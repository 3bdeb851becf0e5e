/*
 * Event data the backup manager raises: a progress message with an error flag and running file
 * count, and the total file count sent before a folder's files go.
 */
using System;

namespace SyvaRo
{

public class BackupManagerProgressEventArgs : EventArgs
{
    public string m_szMsg;
    public bool  m_bIsError = false;
    public int m_iFileCount = 0;
    
    public BackupManagerProgressEventArgs(bool bError,string szMsg,int iFileCount)
    {
        m_bIsError = bError;
        m_szMsg = szMsg;
        m_iFileCount = iFileCount;
        
    }
}

	public class BackupManagerReadyEventArgs : EventArgs
	{
	    public int m_iTotalFileCount = 0;

        	public BackupManagerReadyEventArgs(int iCount)
        	{
            		m_iTotalFileCount = iCount;

        	}
    	}

} // namespace SyvaRo
