/*
 * Tests the installer that rewrites a site web.config. Each test copies a fixed config into a
 * scratch folder, runs Install then Commit or Rollback with context parameters and a settings
 * dictionary, and reads the result back by XPath. The episerver section's type is loaded from a
 * stub assembly folder passed as AssemblyFolderPath.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using EPiServer.Install;
using Xunit;

namespace Tests
{
	public class WebConfigInstallerTests
	{
		/// <summary>
		/// Resolved relative to the test output folder, so it depends on the build layout four
		/// levels up.
		/// </summary>
		static readonly string SectionFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Configuration/bin/Debug/net48"));

		/// <summary>
		/// Holds old values that each test expects to be either replaced or kept, plus the
		/// $VPPFOLDERPLACEHOLDER$ token in physicalPath.
		/// </summary>
		const string Config = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""episerver"" type=""EPiServer.Configuration.EPiServerSection, EPiServer.Configuration"" />
  </configSections>
  <connectionStrings>
    <add name=""EPiServerDB"" connectionString=""Data Source=old"" />
  </connectionStrings>
  <episerver>
    <sites>
      <site applicationId=""old"">
        <siteSettings siteDisplayName=""Old"" pageStartId=""7"" />
      </site>
    </sites>
    <virtualPath>
      <providers>
        <add name=""files"" type=""Provider"" physicalPath=""$VPPFOLDERPLACEHOLDER$/Files"" />
      </providers>
    </virtualPath>
  </episerver>
</configuration>";

		/// <summary>
		/// AssemblyFolderPath always comes first, followed by the caller's parameters. The Scratch
		/// is returned so the caller disposes it.
		/// </summary>
		static (WebConfigInstaller, Scratch) Installer(Dictionary<string, object> settings, params string[] parameters)
		{
			var s = new Scratch();
			var installer = new WebConfigInstaller(s.Write("web.config", Config), settings);
			var args = new List<string> { "AssemblyFolderPath=" + SectionFolder };
			args.AddRange(parameters);
			installer.Context = s.Context(args.ToArray());
			return (installer, s);
		}

		static string Value(Scratch s, string xpath)
		{
			var doc = new XmlDocument();
			doc.Load(s["web.config"]);
			return doc.SelectSingleNode(xpath)?.Value;
		}

		[Fact]
		public void InstallAndCommitWriteSiteSettingsToTheFile()
		{
			// The upper-case key still sets siteDisplayName, and the integer 42 is written as
			// "42".
			var settings = new Dictionary<string, object> { ["SITEDISPLAYNAME"] = "New site", ["pageStartId"] = 42 };
			var (installer, s) = Installer(settings, "ApplicationId=NewApp", "VPPFolderPath=/srv/vpp", "DatabaseConnection=Data Source=new");
			using (s)
			{
				var state = new Hashtable();
				installer.Install(state);
				installer.Commit(state);
				Assert.Equal("NewApp", Value(s, "//site/@applicationId"));
				// The placeholder is replaced by VPPFolderPath and the /Files suffix is kept.
				Assert.Equal("/srv/vpp/Files", Value(s, "//providers/add/@physicalPath"));
				Assert.Equal("Data Source=new", Value(s, "//connectionStrings/add/@connectionString"));
				Assert.Equal("New site", Value(s, "//siteSettings/@siteDisplayName"));
				Assert.Equal("42", Value(s, "//siteSettings/@pageStartId"));
			}
		}

		[Fact]
		public void RollbackLeavesFileAndParametersAreChecked()
		{
			// A value that cannot be converted is logged as a failure, while an unknown key is
			// skipped silently.
			var settings = new Dictionary<string, object> { ["pageStartId"] = "not a number", ["noSuchSetting"] = "x" };
			var (installer, s) = Installer(settings, "ApplicationId=NewApp", "VPPFolderPath=/srv/vpp", "DatabaseConnection=");
			using (s)
			{
				var state = new Hashtable();
				installer.Install(state);
				Assert.Contains("Failed to set the \"pageStartId\" setting", s.Log);
				Assert.DoesNotContain("noSuchSetting", s.Log);
				installer.Rollback(state);
				// Rollback restores the file's exact original text.
				Assert.Equal(Config, File.ReadAllText(s["web.config"]));

				// An empty DatabaseConnection keeps the old connection string, and the failed
				// pageStartId keeps 7.
				installer.Install(state);
				installer.Commit(state);
				Assert.Equal("Data Source=old", Value(s, "//connectionStrings/add/@connectionString"));
				Assert.Equal("7", Value(s, "//siteSettings/@pageStartId"));
			}

			// With no VPPFolderPath given, Install throws instead of logging.
			var (noVpp, s2) = Installer(settings, "ApplicationId=NewApp");
			using (s2)
				Assert.Equal("No virtual path provider folder was specified", Assert.Throws<Exception>(() => noVpp.Install(new Hashtable())).Message);
		}
	}
}
