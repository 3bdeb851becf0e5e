namespace DDSDataInterface
{
	/// <summary>
	/// This is an abstract class for DDS data transfer interface
	/// </summary>
	public abstract class DDSDataIFace
	{
		/// <summary>
		/// Implementations return false when the item cannot be opened; the only implementation
		/// here, DDSAdoManager, always returns false.
		/// </summary>
		public abstract bool OpenDataItem(int iItemID);
		public abstract bool WriteDataBlock(byte[] Data, int iDataLength);
		public abstract int  ReadDataBlock(byte[] Data);
		public abstract bool CloseDataItem();
		public abstract bool DeleteDataItem(int iItemID);
	}
}
