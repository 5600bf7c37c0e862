/*
 * Tests the installer that reads a setup XML of location elements and applies, per location,
 * metabase property changes, NTFS ACL entries and web.config fragments to a scratch site. Each
 * test builds a Scratch folder through Site, which first sets METABASE_FILE to a metabase.xml
 * inside that folder. The results are read back in three ways: from the metabase objects, from
 * folder DACLs through Access, and from the written web.config through Load and Value. The
 * installer runs either inside a chain via RunChain with a Context, or directly through Install,
 * where messages reach the InfoLogged event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ElektroPost.Win32.Metabase;
using ElektroPost.Win32.Security;
using EPiServer.Install;
using EPiServer.Install.Win32SystemSetup;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	public class SiteTests
	{
		/// <summary>
		/// Call this before any metabase object or installer is created in the test. Environment
		/// variables are process-wide, so the most recent call to Site decides which metabase.xml
		/// is in effect.
		/// </summary>
		static Scratch Site()
		{
			var s = new Scratch();
			Environment.SetEnvironmentVariable("METABASE_FILE", s["metabase.xml"]);
			return s;
		}

		/// <summary>
		/// Loads the file afresh on each call, so it reflects what is on disk now. A non-matching
		/// XPath yields null rather than throwing, so an Assert.Equal against a missing attribute
		/// fails with a null actual value.
		/// </summary>
		static string Value(string file, string xpath) => Load(file).SelectSingleNode(xpath)?.Value;

		static XmlDocument Load(string file)
		{
			var doc = new XmlDocument();
			doc.Load(file);
			return doc;
		}

		/// <summary>
		/// Returns the access type of the first ACE whose SID matches the account name, or null
		/// when none matches. Further ACEs for the same account are not combined into the result.
		/// </summary>
		static AccessType? Access(string folder, string account)
		{
			Dacl dacl = SecurityDescriptor.GetFileSecurity(folder).Dacl;
			for (int n = 0; n < dacl.AceCount; n++)
				if (dacl.GetAce(n).Sid == new Sid(account))
					return dacl.GetAce(n).AccessType;
			return null;
		}

		/// <summary>
		/// The root location sets AccessFlags, rewrites ScriptMaps (replacing .aspx, removing .asp,
		/// adding .ashx), adds ACEs and writes an appSettings value from {RootDir}. The "upload"
		/// location inherits the parent's metabase values and adds write access. The {RootDir}
		/// location is expected to become a location element keyed by the virtual root.
		/// </summary>
		const string Setup = @"<root><setup>
  <location>
    <metabase>
      <set name=""AccessFlags"" value=""513"" />
      <collection name=""ScriptMaps"">
        <set name="".aspx"" value=""new.dll"" />
        <remove name="".asp"" />
        <add name="".ashx"" value=""h.dll"" />
      </collection>
    </metabase>
    <acl>
      <add name=""{IUSR}"" value=""read"" />
      <set name=""{Administrators}"" value=""all"" />
      <add name=""NoSuchAccount"" value=""read"" />
    </acl>
    <web.config><appSettings><add key=""root"" value=""{RootDir}"" /></appSettings></web.config>
  </location>
  <location path=""upload"">
    <metabase inherit=""true""><set name=""AccessWrite"" value=""true"" /></metabase>
    <acl><set name=""{Everyone}"" value=""change"" /><add name=""{IWAM}"" value=""write"" /></acl>
    <web.config><system.web><authorization><allow users=""*"" /></authorization></system.web></web.config>
  </location>
  <location path=""{RootDir}""><web.config><system.web /></web.config></location>
</setup></root>";

		[Fact]
		public void SetupAppliesMetabaseAclAndWebConfigPerLocation()
		{
			using var s = Site();
			Directory.CreateDirectory(s["upload"]);
			s.Write("web.config", "<configuration><appSettings /></configuration>");
			// Seeds the sub directory with old .aspx and .asp script maps. This shows set
			// replacing an entry, remove deleting one and add appending one, for an expected
			// result of [".aspx,new.dll", ".ashx,h.dll"].
			IIsWebDirectory existing = new IIsWebServer(4).CreateRoot().CreateDirectory("sub");
			existing.Property["ScriptMaps"].Add(".aspx,old.dll");
			existing.Property["ScriptMaps"].Add(".asp,asp.dll");
			existing.Save();

			// Arguments are the setup file, the physical folder with a trailing backslash, server
			// instance 4 and virtual path "/sub/". The virtual path is what {RootDir} resolves to
			// in the web.config assertions below.
			var setup = new SystemSetupInstaller(s.Write("setup.xml", Setup), s.Dir + @"\", 4, "/sub/");
			s.RunChain(s.Context(), setup);

			IIsWebDirectory sub = new IIsWebServer(4).CreateRoot().CreateDirectory("sub");
			Assert.Equal("513", sub["AccessFlags"]);
			var maps = sub.Property["ScriptMaps"];
			Assert.Equal(new[] { ".aspx,new.dll", ".ashx,h.dll" }, Enumerable.Range(0, maps.Count).Select(n => maps[n]));
			IIsWebDirectory upload = sub.CreateDirectory("upload");
			Assert.Equal("true", upload["AccessWrite"]);
			// upload has AccessFlags 513 although its location only set AccessWrite, which shows
			// that inherit="true" carries the parent's values down.
			Assert.Equal("513", upload["AccessFlags"]);

			// Access words map to flags: "read" to R | ReadExecute, "all" to Full, "change" to
			// ReadExecute | W | Modify, and "write" to W. An account that cannot be resolved is
			// logged instead of failing the install.
			Assert.Equal(AccessType.R | AccessType.ReadExecute, Access(s.Dir, "IUSR_" + Environment.MachineName));
			Assert.Equal(AccessType.Full, Access(s.Dir, @"BUILTIN\Administrators"));
			Assert.Contains("User/group \"NoSuchAccount\" was not found", s.Log);
			Assert.Equal(AccessType.ReadExecute | AccessType.W | AccessType.Modify, Access(s["upload"], "Everyone"));
			Assert.Equal(AccessType.W, Access(s["upload"], "IWAM_" + Environment.MachineName));

			string config = s["web.config"];
			Assert.Equal("/sub/", Value(config, "/configuration/appSettings/add[@key='root']/@value"));
			// Locations that have a path are written as location elements inside the root
			// web.config, not as separate files.
			Assert.Equal("*", Value(config, "/configuration/location[@path='upload']/system.web/authorization/allow/@users"));
			Assert.NotNull(Load(config).SelectSingleNode("/configuration/location[@path='/sub/']/system.web"));
		}

		[Fact]
		public void PublicInstallReportsEachStepThroughInfoLogged()
		{
			using var s = Site();
			s.Write("web.config", "<configuration />");
			var setup = new SystemSetupInstaller(s.Write("setup.xml",
				@"<root><setup><location path=""$VPPFOLDERPLACEHOLDER$""><acl><set name=""{Users}"" value=""all"" /></acl></location>
				<location><acl><set name=""{Users}"" value=""read"" /></acl></location></setup></root>"), s.Dir, 5, null);
			var lines = new List<string>();
			// The message text arrives as the sender argument, hence the cast.
			setup.InfoLogged += (sender, e) => lines.Add((string)sender);
			// With no Context, a location without VPPFolderPath is only logged and the rest is applied.
			setup.Install();
			Assert.Contains(lines, l => l.StartsWith("Failed to set up NTFS permissions for $VPPFOLDERPLACEHOLDER$"));
			// The last two messages show that the root location is still processed after the
			// placeholder location fails. {Users} resolves to BUILTIN\Users, and "read" is
			// reported as Read.
			Assert.Equal(new[] { "=== Configuring root location ===", @"Setting NTFS access rights Read for ""BUILTIN\Users""" }, lines.Skip(lines.Count - 2));
			// Server instance 5 is expected to exist afterwards even though the setup contains no
			// metabase element.
			Assert.Contains(IIsWebServer.List(), w => w.Instance == 5);
		}

		[Fact]
		public void AclPathsAndAccessValues()
		{
			using var s = Site();
			string vpp = Directory.CreateDirectory(s["vpp"]).FullName;
			// Overwrites setup.xml on each call with a single location holding one {Users} ACE.
			string Acl(string path, string access) => s.Write("setup.xml",
				@"<root><setup><location path=""" + path + @"""><acl><set name=""{Users}"" value=""" + access + @""" /></acl></location></setup></root>");

			// $VPPFOLDERPLACEHOLDER$ takes the VPPFolderPath parameter, and an existing absolute path is used as it is.
			s.RunChain(s.Context("VPPFolderPath=" + vpp), new SystemSetupInstaller(Acl("$VPPFOLDERPLACEHOLDER$", "write"), s.Dir, 6, null));
			Assert.Equal(AccessType.W, Access(vpp, @"BUILTIN\Users"));

			// Without VPPFolderPath the location is only logged.
			s.RunChain(s.Context(), new SystemSetupInstaller(Acl("$VPPFOLDERPLACEHOLDER$", "all"), s.Dir, 6, null));
			Assert.Contains("Failed to set up NTFS permissions for $VPPFOLDERPLACEHOLDER$", s.Log);
			// The failed second run leaves the W entry from the first run untouched.
			Assert.Equal(AccessType.W, Access(vpp, @"BUILTIN\Users"));

			// An empty path means the site root. An unrecognised access value ends Install with an
			// Exception naming the value, rather than only being logged. Context is assigned
			// directly because Install is called outside a chain.
			var unknown = new SystemSetupInstaller(Acl("", "execute"), s.Dir, 6, null) { Context = s.Context() };
			Assert.Equal("Unknown access execute", Assert.Throws<Exception>(() => unknown.Install(new Hashtable())).Message);
		}
	}
}
