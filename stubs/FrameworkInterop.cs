// Stand-in for the maker's Win32 interop library (FrameworkInterop): installs into Mono's GAC through
// gacutil and reads the framework versions from what Mono has installed.
using System;
using System.Diagnostics;
using System.IO;

namespace ElektroPost.Win32
{
	public static class FrameworkInterop
	{
		/// <summary>The version of the runtime this process runs on.</summary>
		public static Version FrameworkVersion
		{
			get { return Environment.Version; }
		}

		/// <summary>The newest framework profile in Mono's library folder ("4.5", "4.8-api", ...).</summary>
		public static Version GetLatestFrameworkVersion()
		{
			string monoLib = Path.GetDirectoryName(Path.GetDirectoryName(typeof(object).Assembly.Location));
			Version latest = null;
			foreach (string dir in Directory.GetDirectories(monoLib))
			{
				Version v;
				if (Version.TryParse(Path.GetFileName(dir).Replace("-api", ""), out v) && (latest == null || v > latest))
					latest = v;
			}
			if (latest == null)
				throw new InvalidOperationException("No framework found under " + monoLib);
			return latest;
		}

		/// <summary>Installs the assembly in the GAC with gacutil -i; throws when gacutil fails.</summary>
		public static void InstallAssemblyToGac(string assemblyPath)
		{
			var info = new ProcessStartInfo("gacutil", "-i \"" + assemblyPath + "\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using (Process p = Process.Start(info))
			{
				string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
				p.WaitForExit();
				if (p.ExitCode != 0)
					throw new InvalidOperationException("gacutil failed for " + assemblyPath + ": " + output);
			}
		}
	}
}
