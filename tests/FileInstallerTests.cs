/*
 * Tests FileInstaller, which copies a source file to a destination. Install, Commit and Rollback
 * share a Hashtable: a replaced file is kept as ".bak" until Commit deletes it or Rollback
 * restores it. A "_template" destination moves the plain file aside; identical content is skipped
 * by CRC, and a read-only destination makes Install throw.
 */
using System;
using System.Collections;
using System.IO;
using EPiServer.Install;
using Xunit;

namespace Tests
{
	public class FileInstallerTests
	{
		[Fact]
		public void NewFileIsInstalledAndRollbackRemovesIt()
		{
			using var s = new Scratch();
			var fi = new FileInstaller(s.Write("src.txt", "new"), s["dst.txt"]) { Context = s.Context() };
			var state = new Hashtable();
			fi.Install(state);
			Assert.Equal("new", File.ReadAllText(s["dst.txt"]));
			fi.Rollback(state);
			// The destination did not exist before, so rollback deletes it instead of restoring
			// anything.
			Assert.False(File.Exists(s["dst.txt"]));
		}

		[Fact]
		public void ReplacedFileIsBackedUpThenCommittedOrRestored()
		{
			using var s = new Scratch();
			s.Write("dst.txt", "old");
			var commit = new FileInstaller(s.Write("src.txt", "new"), s["dst.txt"]) { Context = s.Context() };
			var state = new Hashtable();
			commit.Install(state);
			Assert.Equal("old", File.ReadAllText(s["dst.txt.bak"]));
			commit.Commit(state);
			Assert.Equal("new", File.ReadAllText(s["dst.txt"]));
			Assert.False(File.Exists(s["dst.txt.bak"]));

			// This reuses the Hashtable already used by the committed installer, and its rollback
			// must still restore "new" and leave no backup behind.
			var rollback = new FileInstaller(s.Write("src2.txt", "newer"), s["dst.txt"]) { Context = s.Context() };
			rollback.Install(state);
			Assert.Equal("newer", File.ReadAllText(s["dst.txt"]));
			rollback.Rollback(state);
			Assert.Equal("new", File.ReadAllText(s["dst.txt"]));
			Assert.False(File.Exists(s["dst.txt.bak"]));
		}

		[Fact]
		public void TemplateInstallRenamesPlainFileAndRollbackRenamesItBack()
		{
			using var s = new Scratch();
			s.Write("site.css", "plain");
			// The destination "site_template.css" makes Install rename the existing "site.css" to
			// "removed_site.css". Rollback renames it back and deletes the template copy.
			var fi = new FileInstaller(s.Write("src.css", "template"), s["site_template.css"]) { Context = s.Context() };
			var state = new Hashtable();
			fi.Install(state);
			Assert.False(File.Exists(s["site.css"]));
			Assert.Equal("plain", File.ReadAllText(s["removed_site.css"]));
			fi.Rollback(state);
			Assert.Equal("plain", File.ReadAllText(s["site.css"]));
			Assert.False(File.Exists(s["site_template.css"]));
		}

		[Fact]
		public void IdenticalFileIsSkippedByCrc()
		{
			using var s = new Scratch();
			s.Write("dst.txt", "same");
			var fi = new FileInstaller(s.Write("src.txt", "same"), s["dst.txt"]) { Context = s.Context() };
			fi.Install(new Hashtable());
			Assert.Contains("already identical", s.Log);
			// Equal CRCs mean no copy is made, so no backup is created either.
			Assert.False(File.Exists(s["dst.txt.bak"]));
		}

		[Fact]
		public void ReadOnlyDestinationIsRefused()
		{
			using var s = new Scratch();
			s.Write("dst.txt", "old");
			File.SetAttributes(s["dst.txt"], FileAttributes.ReadOnly);
			var fi = new FileInstaller(s.Write("src.txt", "new"), s["dst.txt"]) { Context = s.Context() };
			// Install throws, and the old content stays.
			Assert.Throws<UnauthorizedAccessException>(() => fi.Install(new Hashtable()));
			Assert.Equal("old", File.ReadAllText(s["dst.txt"]));
		}
	}
}
