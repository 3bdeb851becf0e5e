using System;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using DDSInteropServices;


namespace DDSClient
{
	/// <summary>
	/// This class is used to process the data into a fully encrypted and compressed data package ready
	/// for tranmission to the server.
	/// On the receive end we will uncompress and decrypt
	/// </summary>
	public class DDSDataProcessor
	{
		public DDSDataProcessor()
		{
		}

		public static bool PreProcessDataForTransmission(string szPathname, byte[] rijnKey, byte[] rijnIV, CDDSLocalInteropServicesClass
			iop, ref long lMaxSize, ref string szEncryptedAndCompressedPathname, ref long lFinalDataSize, ref string szFileInfo, 
			out object objSDArray, ref uint uiBufferSize, ref Boolean bSharingViolation)
		{
			var ok = false;
			bSharingViolation = false;
			objSDArray = null;

			try 
			{
				if(lMaxSize != 0)
				{ 
					FileInfo fInfo = new FileInfo(szPathname);
				

					// DEBUG put in to try to hang Debugger
					if(fInfo.Length > 160000000)
						Console.WriteLine("big file");

					// Check to make sure we are still under the max size
					if(fInfo.Length > lMaxSize)
					{
						// If not update our max , so that we can find the max in the list of files to backup
						lMaxSize = fInfo.Length;
						return(false);
					}
	
				}

				//----------------------------------------
				// FIRST get the DACL security for the file
				//----------------------------------------
				uint sdSize = 0;
				if(iop.GetFileSD(szPathname, out objSDArray, ref uiBufferSize) == true && objSDArray != null)
				{
					byte[] sdArray = (byte[])objSDArray;
					sdSize = (uint)sdArray.Length;
				}


				//----------------------------------------
				// SECOND get file stats from the file
				//----------------------------------------
				// NEW process the file stats
				var fileInfo = new FileInfo(szPathname);
				szFileInfo = "OS=" + fileInfo.Length;
				DateTime cTime = fileInfo.CreationTime;
				long cTimeFileTime = cTime.ToFileTime();
				szFileInfo+= "|CT=" + Convert.ToString(cTimeFileTime>>32) + ":" + Convert.ToString(cTimeFileTime&0xFFFFFFFF);
				DateTime mTime = fileInfo.LastWriteTime;
				long mTimeFileTime = mTime.ToFileTime();
				szFileInfo+= "|MT=" + Convert.ToString(mTimeFileTime>>32) + ":" + Convert.ToString(mTimeFileTime&0xFFFFFFFF);
				szFileInfo+= "|SD=" + sdSize.ToString();

				//----------------------------------------
				// THIRD  : process the file
				//----------------------------------------
				// PreProcess the data so that is compressed and encrypted
				string szTempFile1 = Path.GetTempFileName();
				
				uint uiError = 0;
				if((uiError = iop.BackupFileNT(szPathname, szTempFile1, "")) == 0)
				{
					string szTempFile2 = Path.GetTempFileName();
					
					// Compress the backup raw file in preparation for the encryption phase
					F2FSServices.CF2FCompressorClass compressor = new F2FSServices.CF2FCompressorClass();
					if(compressor.CompressFile(szTempFile1, szTempFile2, "") == true)
					{
						szEncryptedAndCompressedPathname = System.IO.Path.GetTempFileName();

						// Encrypt the file on disk
						ok = EncryptData(szTempFile2, szEncryptedAndCompressedPathname, rijnKey, rijnIV, ref lFinalDataSize);
						
						// Free up disk
						System.IO.File.Delete(szTempFile2);
					}
					else
					{
						System.IO.File.Delete(szTempFile2);
					}
				}
				else if(uiError == ERROR_SHARING_VIOLATION)
				{
					bSharingViolation = true;
				}


				// Free up disk
				System.IO.File.Delete(szTempFile1);

			}
			catch
			{
				ok = false;
			}


			return(ok);
		}

		static UInt32 ERROR_SHARING_VIOLATION = 32;

		static bool EncryptData(string inName, string outName, byte[] rijnKey, byte[] rijnIV, ref long lFinalDataSize)
		{
			bool 				ok = false;
			FileStream 			inputStream = null;
			FileStream 			outputStream = null;
			CryptoStream 		encryptStream = null;

			try
			{
				//Create the file streams to handle the input and output files.
				inputStream = new FileStream(inName, FileMode.Open, FileAccess.Read);
				outputStream = new FileStream(outName, FileMode.OpenOrCreate, FileAccess.Write);
				outputStream.SetLength(0);



				//Create variables to help with read and write.
				byte[] bin = new byte[4096]; 
				long rdlen = 0; 
				long totlen = inputStream.Length;
				int len;


				//Create the  stream to read the file in a buffer type
				SymmetricAlgorithm rijn; 
				rijn = SymmetricAlgorithm.Create();
				encryptStream = new CryptoStream(outputStream,
					rijn.CreateEncryptor(rijnKey, rijnIV),
					CryptoStreamMode.Write);

				//Read from the input file, then encrypt and write to the output file.
				while(rdlen < totlen)
				{
					len = inputStream.Read(bin, 0, 4096);
					encryptStream.Write(bin, 0, len);
					rdlen = rdlen + len;
				}

				// Save off the size of the data that was encrypted
				lFinalDataSize = rdlen;

				ok = true;
			}
			catch (Exception )
			{
			}
			finally
			{
				if(encryptStream != null)
					encryptStream.Close();

				if(outputStream != null)
					outputStream.Close();

				if(inputStream != null)
					inputStream.Close();
			}

			return(ok);
		}

		///------------------------------------------------------------------
		/// <summary>
		///     This fxn quickly decrypts and decompresses a raw data file and stores it as its final file
		/// </summary>
		/// <param name="szRawPathname"></param>
		/// <param name="szFullRestorePathname"></param>
		/// <returns>DDSERROR</returns>
		///------------------------------------------------------------------
		public static DorsaLix.DDSErrors.DDSERROR	DecryptAndDecompressData(string szRawPathname, string szFullRestorePathname, byte[] rijnKey, byte[] rijnIV,
			CDDSLocalInteropServicesClass iop, bool bSetPermissions)
		{
			DorsaLix.DDSErrors.DDSERROR			result = DorsaLix.DDSErrors.DDSERROR.ERROR_INTERNAL_ERROR;

			// Open the Raw file
			string szTempFilename = System.IO.Path.GetTempFileName();

			try
			{
				// DECYRPT
				long lFinalDataSize = 0;
				DecryptData(szRawPathname, szTempFilename, rijnKey, rijnIV, ref lFinalDataSize);

				// Open the temp file, Decompress it and store to a file
				string szTempFilename2 = Path.GetTempFileName();
				F2FSServices.CF2FCompressorClass decompressor = new F2FSServices.CF2FCompressorClass();
				if(decompressor.DecompressFile(szTempFilename, szTempFilename2, "") == true)
				{
					string szSetPermsFlag = (bSetPermissions == true) ? "" : "NOPERMS";
					if(iop.RestoreFileNT(szTempFilename2, szFullRestorePathname, szSetPermsFlag) == 0)
					{
						result = DorsaLix.DDSErrors.DDSERROR.ERROR_SUCCESS;
					}
					else
					{
						result = DorsaLix.DDSErrors.DDSERROR.ERROR_FILE_COULD_NOT_BE_RESTORED;
					}
				}
				else
				{
					result = DorsaLix.DDSErrors.DDSERROR.ERROR_DECOMPRESSION_ERROR;
				}



				// Free up disk
				File.Delete(szTempFilename2);
			}
			catch
			{
				result = DorsaLix.DDSErrors.DDSERROR.ERROR_PREPROCESS_DATA_FOR_RESTORE_FAILED;
			}

			// Free up disk
			File.Delete(szTempFilename);
			File.Delete(szRawPathname);
			return(result);

		}

		//------------------------------------------------------------------
		// Fxn    : DecryptData(...)
		// Notes  : Decrypt the backup raw stream file 
		static void DecryptData(string inName, string outName, byte[] rijnKey, byte[] rijnIV, ref long lFinalDataSize)
		{

			//Create the file streams to handle the input and output files.
			FileStream 			inputStream = new FileStream(inName, FileMode.Open, FileAccess.Read);
			FileStream 			outputStream = null;
			try
			{
				outputStream = new FileStream(outName, FileMode.OpenOrCreate, FileAccess.Write);
				outputStream.SetLength(0);

				//Create variables to help with read and write.
				byte[] bin = new byte[4096]; //This is intermediate storage for the decryption.
				long rdlen = 0;              //This is the total number of bytes written.
				long totlen = inputStream.Length;    //This is the total length of the input file.
				int len;                     //This is the number of bytes to be written at a time.


				//Create the decrypted stream to read the file in a buffer type
				SymmetricAlgorithm rijn; 
				rijn = SymmetricAlgorithm.Create();
 
				CryptoStream decryptStream = new CryptoStream(inputStream,rijn.CreateDecryptor(rijnKey, rijnIV),CryptoStreamMode.Read);

				//Read from the input file, then decrypt and write to the output file.
				while((len = decryptStream.Read(bin, 0, 4096)) != 0)
				{
					outputStream.Write(bin, 0, len);
					rdlen +=  len;
				}

				lFinalDataSize = rdlen;
				decryptStream.Close();
			}
			finally
			{
				// A wrong key or a damaged file throws above: the files are closed all the same
				if(outputStream != null)
					outputStream.Close();
				inputStream.Close();
			}
		}
	
	}
}
