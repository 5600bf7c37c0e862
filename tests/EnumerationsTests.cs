/*
 * Tests how Enumerations finds and reads site installs: from web server entries in a metabase file
 * named by METABASE_FILE, from a site's web.config, and from numbered registry keys. SiteFolder
 * builds a site whose config values are encrypted under a key made from the machine name and the
 * lowercased path of bin\episerver.dll. ForeignValue supplies a value that this key cannot
 * decrypt.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using ElektroPost.Win32.Metabase;
using EPiServer.Install;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	public class EnumerationsTests
	{
		/// <summary>A site folder with bin\episerver.dll and a web.config whose values are encrypted as the site does.</summary>
		static string SiteFolder(Scratch s, string name, bool withDll = true, string connection = null)
		{
			string dir = Directory.CreateDirectory(s[name]).FullName;
			if (withDll)
			{
				Directory.CreateDirectory(Path.Combine(dir, "bin"));
				File.Copy(typeof(XmlDocument).Assembly.Location, Path.Combine(dir, "bin", "episerver.dll"));
			}
			// The folder is lowercased in the key, so the key does not depend on how the folder's
			// name is cased.
			var encryption = new SimpleEncryption(Environment.MachineName + "file:///" + dir.ToLower() + "/bin/episerver.dll");
			// The encrypted "Data Source=<name>" is used only when the caller passes no connection
			// value.
			connection ??= encryption.EncryptedText("EPsConnection", "Data Source=" + name);
			// Three kinds of value: an encrypted one, a plain one, and an "ENCRYPT:"-prefixed one
			// that the reader is expected to return without its prefix.
			File.WriteAllText(Path.Combine(dir, "web.config"), "<configuration><appSettings><add key=\"EPsConnection\" value=\"" + connection
				+ "\" /><add key=\"EPsPlain\" value=\"plain\" /><add key=\"EPsRequest\" value=\"ENCRYPT:asked\" /></appSettings></configuration>");
			return dir;
		}

		/// <summary>A value encrypted under another key, picked so that the site's key fails on it.</summary>
		static string ForeignValue(string dir)
		{
			var site = new SimpleEncryption(Environment.MachineName + "file:///" + dir.ToLower() + "/bin/episerver.dll");
			// Tries keys "foreign0", "foreign1" and so on. Values that the site key happens to
			// decrypt are skipped, and the first that makes ClearText throw is returned.
			for (int i = 0; ; i++)
			{
				string value = new SimpleEncryption("foreign" + i).EncryptedText("EPsConnection", "x");
				try { site.ClearText("EPsConnection", value); }
				catch (System.Security.Cryptography.CryptographicException) { return value; }
			}
		}

		static void Mount(IIsWebDirectory dir, string path)
		{
			dir["Path"] = path;
			// Save is what writes the entry to the metabase file the reader loads.
			dir.Save();
		}

		[Fact]
		public void ReadAllLeeLooFindsDecodableSitesInTheMetabase()
		{
			using var s = new Scratch();
			// This must be set before any server entry is created or read, so that every entry
			// goes to this test's own file.
			Environment.SetEnvironmentVariable("METABASE_FILE", s["metabase.xml"]);
			string site = SiteFolder(s, "site");
			IIsWebVirtualDir root = new IIsWebServer(3).CreateRoot();
			// The root gets the folder with a trailing backslash, and "again" gets it without one,
			// so both name the same site.
			Mount(root, site + @"\");
			Mount(root.CreateDirectory("again"), site);
			Mount(root.CreateDirectory("app"), SiteFolder(s, "app"));
			Mount(root.CreateDirectory("nodll"), SiteFolder(s, "nodll", withDll: false));
			Mount(new IIsWebServer(8).CreateRoot(), SiteFolder(s, "broken", connection: ForeignValue(s["broken"])));
			Mount(new IIsWebServer(9).CreateRoot(), s["missing"]);

			string errors = null;
			var sites = Enumerations.ReadAllLeeLoo(ref errors);

			// Only the root and "app" are listed. "again" is not listed twice, "nodll" has no
			// bin\episerver.dll, and server 9's folder does not exist.
			Assert.Equal(new[] { "/W3SVC/3/ROOT", "/W3SVC/3/ROOT/app" }, sites.Select(h => h["W3Path"]));
			Assert.Equal(new[] { "Data Source=site", "Data Source=app" }, sites.Select(h => h["EPsConnection"]));
			Assert.All(sites, h => Assert.Equal("3", h["InstanceID"]));
			Assert.Equal(s["app"], sites[1]["EPsInstallDir"]);
			// Each site that cannot be decrypted adds "\n\t" and its folder to errors, which
			// starts as null.
			Assert.Equal("\n\t" + s["broken"], errors);
		}

		[Fact]
		public void ReadXmlConfigurationDecodesEachKindOfValue()
		{
			using var s = new Scratch();
			string site = SiteFolder(s, "site");
			var hive = Enumerations.ReadXmlConfiguration(site + @"\web.config");
			Assert.Equal("Data Source=site", hive["EPsConnection"]);
			Assert.Equal("plain", hive["EPsPlain"]);
			Assert.Equal("asked", hive["EPsRequest"]);
			// Malformed XML gives null rather than an exception.
			Assert.Null(Enumerations.ReadXmlConfiguration(s.Write("bad.config", "<configuration>")));
		}

		[Fact]
		public void ReadAllGatlingListsNumericInstancesWithoutNewerVersion()
		{
			using var s = new Scratch();
			void Instance(string id, string dir)
			{
				using RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\ElektroPost\EPiServer3\" + id);
				key.SetValue("EPsInstallDir", dir);
			}
			// Instance 21 has a folder without the dll, 22 has bin\episerver.dll, 23 has no
			// folder, and "legacy" is not numeric. Only 21 is expected back.
			Instance("21", Directory.CreateDirectory(s["old"]).FullName);
			Instance("22", SiteFolder(s, "new"));
			Instance("23", s["missing"]);
			Instance("legacy", s["old"]);
			try
			{
				var sites = Enumerations.ReadAllGatling();
				Assert.Equal(new[] { "21" }, sites.Select(h => h["InstanceID"]));
				Assert.Equal(s["old"], sites[0]["EPsInstallDir"]);
			}
			finally
			{
				// The registry is shared outside the scratch folder, so the whole tree is deleted
				// even when an assertion fails.
				Registry.LocalMachine.DeleteSubKeyTree(@"Software\ElektroPost\EPiServer3");
			}
		}
	}
}
