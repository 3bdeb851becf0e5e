using System;
using System.IO;
using System.Text;
using DDSDataInterface;

namespace DDSDataInterfaceExample
{
	/// <summary>
	/// Example of the library DDSDataInterface: writes two data blocks through DDSAdoManager into its fragment file
	/// c:\dds\dds1.dds and prints where each block begins and what EndDataBlockWrite returned: the
	/// new record's id, or -1 when the Jet database cannot be reached, as on this machine. With no
	/// drive letters here, "c:/dds" is a folder of the working folder.
	/// </summary>
	class DDSDataInterfaceExample
	{
		static void Main()
		{
			string szFragmentFile = @"c:\dds\dds1.dds";
			Directory.CreateDirectory("c:/dds");

			DDSAdoManager manager = new DDSAdoManager();
			string[] aBlocks = { "first data block", "second, longer data block" };

			foreach(string szBlock in aBlocks)
			{
				byte[] data = Encoding.ASCII.GetBytes(szBlock);

				// A block is appended, so it begins where the file ends now.
				long lOffset = GetFileLength(szFragmentFile);

				bool bBegin = manager.BeginDataBlockWrite(data.Length);
				bool bWrite = manager.WriteDataBlock(data, data.Length);
				int iDataID = manager.EndDataBlockWrite(@"c:\example\block" + data.Length + ".txt");

				Console.WriteLine("Block of " + data.Length + " bytes at offset " + lOffset +
					" (begin " + bBegin + ", write " + bWrite + "), EndDataBlockWrite returned " + iDataID);
			}

			Console.WriteLine("Fragment file holds " + GetFileLength(szFragmentFile) + " bytes");
		}

		// Opened the way DDSAdoManager opens it, so the name resolves to the same file.
		static long GetFileLength(string szFile)
		{
			FileStream fs = new FileStream(szFile, FileMode.OpenOrCreate, FileAccess.Read);
			long lLength = fs.Length;
			fs.Close();
			return lLength;
		}
	}
}
