using System;

namespace DDSClient
{
	/// <summary>
	/// The product key check DDSClientMain.Start runs first. The rule that tells a valid key is
	/// not part of this source, so no key is made or accepted here: Init finds no valid key.
	/// </summary>
	public class StartupInit
	{
		public StartupInit()
		{
		}

		public bool Init()
		{
			return false;
		}
	}
}
