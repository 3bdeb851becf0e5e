using System;
using System.IO;
using Microsoft.Win32;

namespace LANBak.Tests
{
	/// <summary>
	/// One data folder per test process, as lanbak.sh makes one per machine: it stands for windir
	/// and holds the Mono registry. Mono reads MONO_REGISTRY_PATH once, at the first registry use,
	/// so every test calls Init (or SetValues) before it touches the registry.
	/// </summary>
	public static class TestEnv
	{
		private static string s_szDataDir = null;
		private static readonly object s_Lock = new object();

		public static string DataDir
		{
			get { Init(); return s_szDataDir; }
		}

		public static void Init()
		{
			lock(s_Lock)
			{
				if(s_szDataDir != null)
					return;
				string szDir = Path.Combine(Path.GetTempPath(), "lanbak-tests-" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(Path.Combine(szDir, "registry"));
				Environment.SetEnvironmentVariable("windir", szDir);
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(szDir, "registry"));
				s_szDataDir = szDir;
			}
		}

		/// <summary>
		/// A new empty folder under the data folder.
		/// </summary>
		public static string NewDir(string szName)
		{
			string szDir = Path.Combine(DataDir, szName + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(szDir);
			return szDir;
		}

		/// <summary>
		/// The files this process holds open, as `ls -l /proc/PID/fd` lists them.
		/// </summary>
		public static string OpenFiles()
		{
			System.Diagnostics.Process ls = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ls",
				"-l /proc/" + System.Diagnostics.Process.GetCurrentProcess().Id + "/fd") { UseShellExecute = false, RedirectStandardOutput = true });
			return ls.StandardOutput.ReadToEnd();
		}

		/// <summary>
		/// Writes name/value pairs under HKLM\szKey (created if missing); a null value deletes the name.
		/// </summary>
		public static void SetValues(string szKey, params object[] nameValues)
		{
			Init();
			RegistryKey key = Registry.LocalMachine.CreateSubKey(szKey);
			for(int i = 0; i + 1 < nameValues.Length; i += 2)
			{
				if(nameValues[i + 1] == null)
					key.DeleteValue((string)nameValues[i], false);
				else
					key.SetValue((string)nameValues[i], nameValues[i + 1]);
			}
			key.Close();
		}
	}
}
