using System;
using System.IO;
using System.IO.Compression;

namespace F2FSServices
{
	/// <summary>
	/// Compresses a file into another file (gzip), and back. The client compresses each file's
	/// backup stream before it encrypts it, and decompresses it on restore.
	/// </summary>
	public class CF2FCompressorClass
	{
		public CF2FCompressorClass()
		{
		}

		public bool CompressFile(string szInPathname, string szOutPathname, string szOptions)
		{
			return CopyStream(szInPathname, szOutPathname, CompressionMode.Compress);
		}

		public bool DecompressFile(string szInPathname, string szOutPathname, string szOptions)
		{
			return CopyStream(szInPathname, szOutPathname, CompressionMode.Decompress);
		}

		private static bool CopyStream(string szInPathname, string szOutPathname, CompressionMode mode)
		{
			bool bResult = false;
			try
			{
				using (FileStream inputStream = new FileStream(szInPathname, FileMode.Open, FileAccess.Read))
				using (FileStream outputStream = new FileStream(szOutPathname, FileMode.Create, FileAccess.Write))
				{
					if (mode == CompressionMode.Compress)
					{
						using (GZipStream zip = new GZipStream(outputStream, CompressionMode.Compress))
							inputStream.CopyTo(zip);
					}
					else
					{
						using (GZipStream zip = new GZipStream(inputStream, CompressionMode.Decompress))
							zip.CopyTo(outputStream);
					}
				}
				bResult = true;
			}
			catch (Exception)
			{
			}
			return bResult;
		}
	}
}
