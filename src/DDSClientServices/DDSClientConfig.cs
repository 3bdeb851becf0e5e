/*
 * Reads ddsclient.ini from the Windows directory into public fields, one key=value setting per
 * line, split at the first '=' with both sides trimmed; unknown keys and lines without '=' are
 * skipped.
 */
using System;
using System.IO;
using System.Collections;

namespace DDSClientServices
{
	public class DDSClientConfig
	{
		public bool							m_bBackupCopiedFiles = false;
		public ArrayList					m_aForcedServers = new ArrayList();
		public ArrayList					m_ServerFilters = new ArrayList();
		public string						m_szPrimaryServer = "";

		public DDSClientConfig()
		{
		}
	
		public bool LoadConfig() 
		{
			string szDDSClientINIPathName = System.Environment.GetEnvironmentVariable("windir") + "\\ddsclient.ini" ;

			StreamReader inStream = null;

			try
			{
				inStream = new StreamReader(szDDSClientINIPathName);
				
				while ( inStream.Peek() != -1 )
				{
					string szLine = inStream.ReadLine();
					// Whole lines are lowercased, so keys ignore case; ddsserver values stay
					// lowercase, while filters and the primary are uppercased again.
					szLine = szLine.ToLower();
				
					int iIndex = szLine.IndexOf("=");
					if ( iIndex != -1 )
					{
						string szParam = szLine.Substring(0,iIndex);
						string szRemainder = szLine.Substring(iIndex+1);
						szParam = szParam.Trim();
						szRemainder = szRemainder.Trim();
				
						if ( szParam == "backupcopiedfiles" )
						{
							m_bBackupCopiedFiles = (szRemainder == "yes" );
						}
						else if ( szParam == "ddsserver" )
						{
							m_aForcedServers.Add(szRemainder);
						}
						else if ( szParam == "serverfilter" )
						{
							m_ServerFilters.Add(szRemainder.ToUpper());
						}
						else if ( szParam == "primaryserver" )
						{
							// Repeated ddsserver and serverfilter lines accumulate, while for
							// primaryserver the last line wins.
							m_szPrimaryServer = szRemainder.ToUpper();
						}
					}
				}
				
			}
			catch
			{
			}

			finally
			{
				if ( inStream != null )
				{
					inStream.Close();
				}
			}

			return true;
		}
	}
}
