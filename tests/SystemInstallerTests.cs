/*
 * Tests four separate installers and an encryption helper against real machine state: a scratch
 * folder, the local machine registry, the GAC and the service manager. Tests that create outside
 * state, a registry key or a strong-named assembly compiled at run time, remove it in a finally
 * block so a failed assertion does not leave it behind. The installers are driven either directly
 * through Install and Rollback with a shared state Hashtable, or through Scratch.RunChain with the
 * log read from Scratch.Log.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using EPiServer.Install;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	public class SystemInstallerTests
	{
		[Fact]
		public void GatlingMovesAspPagesExportsRegistryAndRollsBack()
		{
			using var s = new Scratch();
			s.Write(@"admin/default.asp", "a");
			s.Write(@"edit/page.asp", "e");
			s.Write(@"edit/keep.aspx", "x");
			// Seeds instance 7's registry values: a connection string with a Provider prefix, a
			// numeric interval, and an install directory pointing at the scratch folder.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\ElektroPost\EPiServer3\7"))
			{
				key.SetValue("EPsConnection", "Provider=SQLOLEDB;Data Source=db;Initial Catalog=site");
				key.SetValue("EPnCacheSyncInterval", 30);
				key.SetValue("EPsInstallDir", s.Dir);
			}
			try
			{
				var context = s.Context();
				var installer = new GatlingInstaller(s.Dir, 7) { Context = context };
				var state = new Hashtable();
				// The same state Hashtable must be passed to Rollback, which undoes what this
				// Install recorded in it.
				installer.Install(state);

				// Each .asp page moves into a _backup subfolder of its own folder, while .aspx
				// files stay where they are.
				Assert.True(File.Exists(s[@"admin/_backup/default.asp"]));
				Assert.True(File.Exists(s[@"edit/_backup/page.asp"]));
				Assert.False(File.Exists(s[@"edit/page.asp"]));
				Assert.True(File.Exists(s[@"edit/keep.aspx"]));
				// The exported connection string loses its Provider= part. The interval reaches
				// Context.Parameters as the string "30", while the registry value reads back as
				// "0".
				Assert.Equal("Data Source=db;Initial Catalog=site", context.Parameters["EPsConnection"]);
				Assert.Equal("30", context.Parameters["EPnCacheSyncInterval"]);
				Assert.Equal("0", Enumerations.ReadRegistryConfiguration(7)["EPnCacheSyncInterval"]);

				installer.Rollback(state);
				Assert.True(File.Exists(s[@"admin/default.asp"]));
				Assert.True(File.Exists(s[@"edit/page.asp"]));
				Assert.False(File.Exists(s[@"edit/_backup/page.asp"]));

				// A connection string without a provider is exported as it stands.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\ElektroPost\EPiServer3\7", true))
					key.SetValue("EPsConnection", "Data Source=db");
				new GatlingInstaller(s.Dir, 7) { Context = context }.Install(new Hashtable());
				Assert.Equal("Data Source=db", context.Parameters["EPsConnection"]);
			}
			finally
			{
				// Runs even when an assertion fails, so the seeded key never outlives the test.
				Registry.LocalMachine.DeleteSubKeyTree(@"Software\ElektroPost\EPiServer3\7");
			}
		}

		[Fact]
		public void LazyAssemblyCopiesSignedDllToVersionedFolderAndGac()
		{
			using var s = new Scratch();
			// A fresh 1024-bit RSA key pair is written as a key file so the compiled assembly is
			// strong-named, which the GAC requires.
			File.WriteAllBytes(s["key.snk"], new RSACryptoServiceProvider(1024).ExportCspBlob(true));
			// A random suffix keeps the assembly name unique, so a GAC entry or folder left by
			// another run cannot collide with this one.
			string name = "LazySigned" + Guid.NewGuid().ToString("N").Substring(0, 8);
			var options = new CompilerParameters { OutputAssembly = s[name + ".dll"], CompilerOptions = "-keyfile:" + s["key.snk"] };
			options.ReferencedAssemblies.AddRange(new[] { "System.dll", "System.Configuration.Install.dll" });
			var compiled = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(options,
				"[assembly: System.Reflection.AssemblyVersion(\"1.2.3.4\")] [System.ComponentModel.RunInstaller(true)] public class I : System.Configuration.Install.Installer {}");
			Assert.False(compiled.Errors.HasErrors, string.Join("\n", compiled.Output.Cast<string>()));

			// Expected layout is a Binaries folder under Program Files, then the assembly name,
			// the version, and the dll itself.
			string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\EPiServer\Binaries", name);
			string copy = Path.Combine(folder, "1.2.3.4", name + ".dll");
			try
			{
				var installer = new LazyAssemblyInstaller(s[name + ".dll"], "product") { Context = s.Context() };
				installer.Install(new Hashtable());
				Assert.True(File.Exists(copy));
				Assert.Contains(name, Gacutil("-l " + name));

				// Without overwrite=true an existing copy is kept.
				File.WriteAllText(copy, "older");
				new LazyAssemblyInstaller(s[name + ".dll"], "product") { Context = s.Context() }.Install(new Hashtable());
				Assert.Equal("older", File.ReadAllText(copy));
				new LazyAssemblyInstaller(s[name + ".dll"], "product") { Context = s.Context("overwrite=true") }.Install(new Hashtable());
				Assert.NotEqual("older", File.ReadAllText(copy));
			}
			finally
			{
				Gacutil("-u " + name);
				if (Directory.Exists(folder))
					Directory.Delete(folder, true);
			}
		}

		/// <summary>
		/// Runs gacutil and returns its standard output. Reading the output to the end before
		/// WaitForExit avoids a hang when the output buffer fills.
		/// </summary>
		static string Gacutil(string args)
		{
			var info = new ProcessStartInfo("gacutil", args) { UseShellExecute = false, RedirectStandardOutput = true };
			using var p = Process.Start(info);
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return output;
		}

		[Fact]
		public void ServiceStatusFailureIsLoggedAndChainCommits()
		{
			using var s = new Scratch();
			string src = s.Write("src.txt", "x");
			// The failing service installer runs first, yet the file copy after it still lands.
			// Stop and start failures are therefore logged and do not abort the chain.
			s.RunChain(s.Context(), new ServiceStatusInstaller("NoSuchService.exe"), new FileInstaller(src, s["dst.txt"]));
			Assert.True(File.Exists(s["dst.txt"]), s.Log);
			Assert.Contains("Failed to stop service NoSuchService", s.Log);
			Assert.Contains("Failed to start service NoSuchService", s.Log);
		}

		[Fact]
		public void SimpleEncryptionRoundTripsAndRefusesWrongInitializer()
		{
			// The decrypting instance on the next lines only needs an equal initializer string;
			// the concatenation here produces the same text as the literal below. A different
			// initializer makes ClearText throw CryptographicException.
			var encryption = new SimpleEncryption("machine" + "file:///site/bin/episerver.dll");
			string encrypted = encryption.EncryptedText("EPsConnection", "Data Source=ø; Ünïcode ✓");
			Assert.True(encryption.IsEncrypted(encrypted));
			Assert.Equal("Data Source=ø; Ünïcode ✓", new SimpleEncryption("machinefile:///site/bin/episerver.dll").ClearText("EPsConnection", encrypted));
			// Text carrying the ENCRYPT: prefix comes back with the prefix stripped, and text
			// without any marker is returned unchanged.
			Assert.Equal("plain", encryption.ClearText("k", "ENCRYPT:plain"));
			Assert.Equal("as is", encryption.ClearText("k", "as is"));
			Assert.Throws<CryptographicException>(() => new SimpleEncryption("other").ClearText("EPsConnection", encrypted));
		}
	}
}
