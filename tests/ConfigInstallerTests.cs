/*
 * Exercises the two config-file installers by building a config file in a Scratch folder, running
 * Install with a Hashtable, reading the file back through XPath, then running Rollback with that
 * same Hashtable and checking that the file returns to its earlier content. The redirect tests use
 * System.Xml's assembly as the strong-named input and the test assembly itself as the input that
 * has no strong name. The XML update tests check add, set and remove chunks, the requiredRuntime
 * condition, and an update file that holds only removals.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;
using EPiServer.Install;
using Xunit;

namespace Tests
{
	public class ConfigInstallerTests
	{
		/// <summary>
		/// The elements from assemblyBinding down are in this namespace, so the XPath queries must
		/// use the "ms" prefix for them; unprefixed names would match nothing there.
		/// </summary>
		const string Asm = "urn:schemas-microsoft-com:asm.v1";
		static readonly AssemblyName Signed = typeof(XmlDocument).Assembly.GetName();

		/// <summary>
		/// A namespace manager belongs to one document's NameTable, so each query builds one for
		/// the document it searches.
		/// </summary>
		static XmlNamespaceManager Ns(XmlDocument doc)
		{
			var ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("ms", Asm);
			return ns;
		}

		[Fact]
		public void RedirectIsAddedToRuntimeConfigAndRolledBack()
		{
			using var s = new Scratch();
			string config = s.Write("app.config", "<configuration/>");
			// The installer gets the config path and the assembly path. Its Context comes from
			// Scratch, so its log lands in the captured console.
			var installer = new AssemblyRedirectInstaller(config, typeof(XmlDocument).Assembly.Location) { Context = s.Context() };
			// The same Hashtable goes to Install and later to Rollback, so whatever Install
			// records in it is available to undo the change.
			var state = new Hashtable();
			installer.Install(state);

			var doc = new XmlDocument();
			doc.Load(config);
			// configuration and runtime have no namespace, and only the binding elements carry the
			// "ms" prefix; the predicate picks the dependentAssembly whose assemblyIdentity names
			// System.Xml.
			var redirect = doc.SelectSingleNode("/configuration/runtime/ms:assemblyBinding/ms:dependentAssembly[ms:assemblyIdentity/@name='System.Xml']/ms:bindingRedirect", Ns(doc));
			Assert.Equal(Signed.Version.ToString(), redirect.Attributes["newVersion"].Value);
			Assert.Equal(Signed.Version.Major + ".0.0.0-" + Signed.Version.Major + ".65535.65535.65535", redirect.Attributes["oldVersion"].Value);

			installer.Rollback(state);
			doc.Load(config);
			// After rollback, no dependentAssembly remains anywhere, not merely no redirect,
			// because the file started as a bare configuration element.
			Assert.Null(doc.SelectSingleNode("//ms:dependentAssembly", Ns(doc)));
		}

		[Fact]
		public void ExistingRedirectIsReplacedAndRollbackRestoresIt()
		{
			using var s = new Scratch();
			string token = "b77a5c561934e089";
			string original = "<configuration><runtime><assemblyBinding xmlns=\"" + Asm + "\"><dependentAssembly>"
				+ "<assemblyIdentity name=\"System.Xml\" publicKeyToken=\"" + token + "\" culture=\"neutral\" />"
				+ "<bindingRedirect oldVersion=\"1.0.0.0\" newVersion=\"1.0.0.1\" /></dependentAssembly></assemblyBinding></runtime></configuration>";
			string config = s.Write("app.config", original);
			var installer = new AssemblyRedirectInstaller(config, typeof(XmlDocument).Assembly.Location) { Context = s.Context() };
			var state = new Hashtable();
			installer.Install(state);

			var doc = new XmlDocument();
			doc.Load(config);
			var redirects = doc.SelectNodes("//ms:bindingRedirect", Ns(doc));
			// Exactly one redirect shows that the old entry was replaced, not kept next to a new
			// one.
			Assert.Equal(1, redirects.Count);
			Assert.Equal(Signed.Version.ToString(), redirects[0].Attributes["newVersion"].Value);

			installer.Rollback(state);
			doc.Load(config);
			// Rollback must bring back the earlier newVersion, not just remove the installed
			// redirect.
			Assert.Equal("1.0.0.1", doc.SelectSingleNode("//ms:bindingRedirect", Ns(doc)).Attributes["newVersion"].Value);
		}

		[Fact]
		public void UnsignedAssemblyIsSkipped()
		{
			using var s = new Scratch();
			string config = s.Write("app.config", "<configuration/>");
			// The test assembly is the input here, and the installer is expected to log "no strong
			// name" for it.
			var installer = new AssemblyRedirectInstaller(config, typeof(ConfigInstallerTests).Assembly.Location) { Context = s.Context() };
			installer.Install(new Hashtable());
			// The text is compared exactly, so the config file must not even be rewritten with the
			// same content.
			Assert.Equal("<configuration/>", File.ReadAllText(config));
			Assert.Contains("no strong name", s.Log);
		}

		[Fact]
		public void XmlUpdateMergesChunksAndRollbackRestoresFile()
		{
			using var s = new Scratch();
			string original = "<configuration><appSettings><add key=\"keep\" value=\"old\" /><add key=\"over\" value=\"old\" /></appSettings><system.web /></configuration>";
			string config = s.Write("web.config", original);
			// The first add tries to add "keep", which already exists, and also "added"; set
			// overrides "over"; remove drops system.web. The chunk requiring runtime 99.0 is
			// expected to be skipped, and the one requiring 2.0 to be applied.
			string update = s.Write("web.config.xmlupdate", @"<update>
  <add><configuration><appSettings><add key=""keep"" value=""ignored"" /><add key=""added"" value=""1"" /></appSettings></configuration></add>
  <set><configuration><appSettings><add key=""over"" value=""new"" /></appSettings></configuration></set>
  <remove path=""/configuration/system.web"" />
  <add requiredRuntime=""99.0""><configuration><appSettings><add key=""future"" value=""x"" /></appSettings></configuration></add>
  <add requiredRuntime=""2.0""><configuration><appSettings><add key=""past"" value=""y"" /></appSettings></configuration></add>
</update>");
			// The same path is passed for both arguments. The test then expects web.config, the
			// update file's name without ".xmlupdate", to be the file that changes.
			var installer = new XmlUpdateInstaller(update, update) { Context = s.Context() };
			var state = new Hashtable();
			installer.Install(state);

			var doc = new XmlDocument();
			doc.Load(config);
			// This closes over doc, so after each doc.Load it reads the reloaded file. It gives
			// null when the key is absent.
			string Value(string key) => doc.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']/@value")?.Value;
			// "keep" stays "old", because add does not overwrite an existing entry, unlike set,
			// which changed "over".
			Assert.Equal("old", Value("keep"));
			Assert.Equal("1", Value("added"));
			Assert.Equal("new", Value("over"));
			Assert.Equal("y", Value("past"));
			Assert.Null(Value("future"));
			Assert.Null(doc.SelectSingleNode("/configuration/system.web"));

			installer.Rollback(state);
			doc.Load(config);
			// Rollback restores the whole file: the overwritten value, the added key and the
			// removed element.
			Assert.Equal("old", Value("over"));
			Assert.Null(Value("added"));
			Assert.NotNull(doc.SelectSingleNode("/configuration/system.web"));
		}

		[Fact]
		public void RemoveOnlyXmlUpdateIsSavedAndRolledBack()
		{
			using var s = new Scratch();
			string config = s.Write("web.config", "<configuration><appSettings><add key=\"a\" value=\"1\" /><add key=\"b\" value=\"2\" /><add key=\"c\" value=\"3\" /></appSettings></configuration>");
			// The two paths together match a, b and c, and the comment node between the chunks
			// must not stop the run. With no add or set chunk, Install still has to save the file.
			string update = s.Write("web.config.xmlupdate", @"<update>
  <!-- a comment among the chunks is passed over; a path may match several entries -->
  <remove path=""/configuration/appSettings/add[@key='a']"" />
  <remove path=""/configuration/appSettings/add[@key!='a']"" />
</update>");
			var installer = new XmlUpdateInstaller(update, update) { Context = s.Context() };
			var state = new Hashtable();
			installer.Install(state);
			var doc = new XmlDocument();
			doc.Load(config);
			Assert.Empty(doc.SelectNodes("/configuration/appSettings/add"));

			installer.Rollback(state);
			doc.Load(config);
			// All three entries come back after rollback.
			Assert.Equal(3, doc.SelectNodes("/configuration/appSettings/add").Count);
		}
	}
}
