using System;
using System.IO;
using System.Data;
using System.Data.OleDb;

namespace DDSDataInterface
{
	/// <summary>
	/// This class represents one data item fragment in the Data Format Syntax
	/// It is responsible to store and retrieve such data item.
	/// </summary>
	public class DDSAdoManager : DDSDataIFace
	{
		private string szDDSPath = @"c:\dds\";
		private string szMDBFilename = "dds.mdb";
		private string szDataFragmentFilename = "dds1.dds";
		private System.IO.FileStream fout = null;
		private long fragmentOffset = -1;
		private int iDataBlockSize = 0;
		private int iDataBlockFragmentID = 1;
		private int dataID = -1;
		private OleDbConnection dbConn = null;
	
		public DDSAdoManager()
		{
		}

		private int CreateDataItem()
		{
			int newDataID = -1;

			return newDataID;
		}

		public override bool OpenDataItem(int iItemID)
		{		
			bool ret = false;

			return ret;
		}

		// This method begins a save data (new data item is saved)
		public bool BeginDataBlockWrite(int iDataLength)
		{
			bool ret = false;
			
			try
			{
				string fn = szDDSPath + szDataFragmentFilename;

				fout = new FileStream(fn, FileMode.OpenOrCreate, FileAccess.Write);
				// The new block is appended, so its start is the file length before writing; an
				// empty file gives offset 0.
				fragmentOffset = fout.Seek(0, SeekOrigin.End);
				iDataBlockSize = iDataLength;
				ret = true;
			}
			catch
			{
				// A null stream makes later WriteDataBlock calls fail and return false instead of
				// writing.
				fout = null;
			}
			
			return ret;
		}

		// This method saves data block to the fragment. Can be called 
		// one or more times between BeginDataBlockWrite and EndDataBlockWrite
		// Only one data item is saved in a fragment file.
		public override bool WriteDataBlock(byte[] Data, int iDataLength)
		{
			bool ret = false;
			
			try
			{
				// Save data to file fragment
				fout.Write(Data, 0, iDataLength);
				ret = true;
			}
			catch
			{}
			
			return ret;
		}

		// This method saves a record into a MS Access database
		public int EndDataBlockWrite(string szPathname)
		{
			// Stays -1 unless the RowUpdated handler sees an insert, so any failure below returns
			// -1.
			dataID = -1;			// no data has been written (previously)

			try
			{
				// Close the file
				fout.Close();
				// The file is closed before the database record is written, so a failed insert
				// leaves the appended bytes with no record.
				fout = null;

				// Create a connection to the MS Access database 
				string connStr = @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + szDDSPath + szMDBFilename;
				dbConn = new OleDbConnection(connStr);
				
				// Make all adapter method specifications.

				OleDbDataAdapter dbAdapter = new OleDbDataAdapter 
					("SELECT * FROM DataItems", dbConn);
				dbAdapter.InsertCommand = new OleDbCommand
					("INSERT INTO DataItems" +
					" (FragmentOffset, FragmentID, DataSize, Pathname)" +
					" Values(?,?,?,?)", dbConn);
				dbAdapter.InsertCommand.CommandType = System.Data.CommandType.Text;
				dbAdapter.InsertCommand.Parameters.Add
					("@FragmentOffset", OleDbType.Integer).SourceColumn = 
					"FragmentOffset";

				dbAdapter.InsertCommand.Parameters.Add
					("@FragmentID", OleDbType.Integer).SourceColumn = 
					"FragmentID";
				dbAdapter.InsertCommand.Parameters.Add
					("@DataSize", OleDbType.Integer).SourceColumn = 
					"DataSize";
				dbAdapter.InsertCommand.Parameters.Add
					("@Pathname", OleDbType.Char).SourceColumn = "Pathname";

				dbConn.Open();
				
				// Fill a new DataSet with the rows of the DataItems table.
				DataSet dbDataset = new DataSet();
				// Loads every existing row only to obtain the table schema for NewRow, so cost
				// grows with the table.
				dbAdapter.Fill(dbDataset, "DataItems");
				
				// Add a new row to the fetched dataset table
				DataRow newRow = dbDataset.Tables["DataItems"].NewRow();
		
				// A long offset goes into an Integer parameter, so files past 2 GB cannot be
				// recorded.
				newRow["FragmentOffset"] = fragmentOffset;
				newRow["FragmentID"] = iDataBlockFragmentID;
				newRow["DataSize"] = iDataBlockSize;
				newRow["Pathname"] = szPathname;
				dbDataset.Tables["DataItems"].Rows.Add(newRow);

				// Set event to determine the DataID (when records inserted)
				dbAdapter.RowUpdated += new OleDbRowUpdatedEventHandler(OnRowUpdated);
								
				// Update DB with new row
				dbAdapter.Update(dbDataset, "DataItems");
			}
			catch (Exception traceEx)
			{
				System.Diagnostics.Trace.WriteLine (traceEx.ToString());
			}
			finally
			{
				// Also closed when Fill, Update or the identity query throws.
				if (dbConn != null)
				{
					dbConn.Close();
					dbConn = null;
				}
			}
			return dataID;
		}
		

		// Handle the RowUpdated event to determine New Row values
		protected void OnRowUpdated(object sender, OleDbRowUpdatedEventArgs args)
		{
			int identity = 0;

			// Create new OleDbCommand to fetch inserted record.
			OleDbCommand identityCommand = new OleDbCommand("SELECT @@IDENTITY", dbConn);
			
			// Include the auto-generated identity if inserted row.
			if (args.StatementType == StatementType.Insert)
			{
				// @@IDENTITY is per connection, so this must run on dbConn while it is still open,
				// straight after the insert.
				identity = (int)identityCommand.ExecuteScalar();
				
				// Store the inserted DataItem ID
				dataID = identity;
			}
		}

			
			
		public override int ReadDataBlock(byte[] Data)
		{
			int ret = -1;
			return ret;
		}



		public override bool CloseDataItem()
		{
			bool ret = false;
			return ret;
		}

		public override bool DeleteDataItem(int iItemID)
		{
			bool ret = false;
			return ret;
		}

	}
}
