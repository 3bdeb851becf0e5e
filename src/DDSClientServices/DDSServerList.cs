/*
 * Keeps a list of server names in ddsserverlist.ini in the Windows directory taken from the windir
 * variable. WriteServerList rewrites the file as one DDSServer=name line per entry, ReadServerList
 * rebuilds the list from such lines, and ClearServerList deletes the file. Every method catches
 * all exceptions and reports only success or failure.
 */
using System;
using System.Collections;
using System.IO;

namespace DDSClientServices
{
	public class DDSServerList
	{
		public DDSServerList()
		{
		}

		public bool ClearServerList()
		{
			bool bRetval = false;
			
			try
			{
				string szWinDir = System.Environment.GetEnvironmentVariable("windir");
				// File.Delete does not throw for a missing file, so clearing a list that is absent
				// still returns true.
				System.IO.File.Delete( szWinDir + "\\ddsserverlist.ini" );
				bRetval = true;
			}
			catch
			{
			}

			return bRetval;
		}

		public bool ReadServerList( ref ArrayList aServers )
		{
			bool bRetval = false;
			StreamReader hFile = null;
			
			// Cleared first, so after a failure the list holds only the names read before the
			// error.
			aServers.Clear();

			try
			{

				string szWinDir = System.Environment.GetEnvironmentVariable("windir");
				hFile = new StreamReader( szWinDir + "\\ddsserverlist.ini" );
			
				// The body runs before Peek is tested, so an empty file gives a null line, ToLower
				// throws, and false is returned.
				do
				{
					//Read the next line and normalize
					string szLine = hFile.ReadLine();
					szLine = szLine.ToLower();

					//check if line is something we understand
					int nIndex = szLine.IndexOf("=");
					if( nIndex != -1 )
					{
						//let's check the keyword
						string szKeyWord = szLine.Substring( 0, nIndex );
						string szRightSideOfEqual = szLine.Substring( nIndex+1 );

						szKeyWord = szKeyWord.Trim();
						szRightSideOfEqual = szRightSideOfEqual.Trim();

						//There is only one real keyword, and then a list of other funky comma separated keywords
						if( szKeyWord == "ddsserver" )
						{
							string szServerName;
							// For example, the line "DDSServer = fs01 backup" is lowercased, split
							// at '=' and trimmed to "fs01 backup"; the name ends at the first
							// space, giving "FS01".
							int nIndex2 = szRightSideOfEqual.IndexOf(" ");
							if( nIndex2 == -1 )
							{
								//No comments mean first string is the servers name
								szServerName = szRightSideOfEqual;
							}
							else
							{
								//We have a comment
								szServerName = szRightSideOfEqual.Substring(0,nIndex2 );
							}

							szServerName = szServerName.Trim();
							aServers.Add(szServerName.ToUpper() );
						}
					}
				}while( hFile.Peek() != -1 );

				bRetval = true;
			}
			catch
			{
			}
			finally
			{
				if (hFile != null)
				{
					hFile.Close();
				}
			}

			return bRetval;
		}

		public bool WriteServerList( ArrayList aServers  )
		{
			bool bRetval = false;
			StreamWriter hFile = null;
            
			try
			{
				string szWinDir = System.Environment.GetEnvironmentVariable("windir");
				hFile = new StreamWriter( szWinDir + "\\ddsserverlist.ini" );
			
				for(int ii = 0; ii != aServers.Count; ii++ )
				{
					hFile.WriteLine( "DDSServer=" + aServers[ii].ToString() );
				}

				bRetval = true;
			}
			catch
			{
			}
			finally
			{
				if (hFile != null)
				{
					hFile.Close();
				}
			}

			return bRetval;
		}

	}
}
