/*
 * Serves folder-data queries by passing each call to a BrowserEngine that every wrapper creates
 * for itself.
 */
namespace DDSClientServices
{
	public class BEWrapper : IBEWrapper 
	{
		private 
			BrowserEngine m_BrowserEngine = 
			new BrowserEngine();

		public BEWrapper()
		{
		}
		public string GetDDSFolderData(string szFullFolderPath)
		{
			return m_BrowserEngine.GetDDSFolderData(szFullFolderPath);
		}
}
}
