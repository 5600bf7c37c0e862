using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EPiServer.BaseLibrary.IO;
using EPiServer.Install;
using Xunit;

namespace Tests
{
	public class UpdateTests
	{
		/// <summary>
		/// Read once when the class loads. It must end with a slash, because paths are appended to
		/// it directly.
		/// </summary>
		static readonly string Service = Environment.GetEnvironmentVariable("UPDATE_SERVICE_URL");

		static UpdateManager Manager() => new UpdateManager { Url = Service + "UpdateManager.asmx" };

		/// <summary>
		/// Passing a null version, as GetVersions does below, asks about the product as a whole.
		/// </summary>
		static Product Cms(string version) => new Product { ProductName = "CMS", ProductVersion = version };

		[Fact]
		public void UpdateManagerAnswersFromTheCatalog()
		{
			UpdateManager manager = Manager();
			Assert.Equal(new[] { "5.0.0.0", "5.1.0.0", "6.0.0.0" }, manager.GetVersions(Cms(null)).Select(p => p.ProductVersion));
			Assert.Equal(new[] { "Five one", "Six" }, manager.GetUpdates(Cms("5.0.0.0")).Select(p => p.ReleaseTitle));

			InstallPackage install = manager.RequestInstall(Cms("5.1.0.0"));
			Assert.Equal("5.1.0.0", install.InstallProduct.ProductVersion);
			Assert.Equal(new[] { "File", "Database" }, install.InstallUnits.Select(u => u.Installer.ToString()));
			// The size equals the byte length of the unit's content, "Read me first.\n", which is
			// 15.
			Assert.Equal("Read me first.\n".Length, install.InstallUnits[0].Size);
			Assert.True(install.InstallUnits[0].Required);

			// Upgrading from 5.0 to 5.1 needs only the schema script. A source version missing
			// from the catalog yields an empty unit list, not an error.
			InstallPackage upgrade = manager.RequestUpgrade(Cms("5.0.0.0"), Cms("5.1.0.0"));
			Assert.Equal(new[] { "cms/schema.sql" }, upgrade.InstallUnits.Select(u => u.LocalFile));
			Assert.Empty(manager.RequestUpgrade(Cms("4.0.0.0"), Cms("5.1.0.0")).InstallUnits);

			Assert.NotEqual(LicenseStatus.OK, manager.GetLicenseStatus(Cms("5.1.0.0")));

			// An unknown product returns empty results from every call rather than throwing.
			var unknown = new Product { ProductName = "Unknown", ProductVersion = "1.0.0.0" };
			Assert.Empty(manager.GetVersions(unknown));
			Assert.Empty(manager.GetUpdates(unknown));
			Assert.Empty(manager.RequestInstall(unknown).InstallUnits);
		}

		[Fact]
		public void UpdateManagerAsyncPairReturnsTheSameAnswer()
		{
			UpdateManager manager = Manager();
			// No callback or state is passed. EndGetUpdates blocks until the call completes.
			IAsyncResult pending = manager.BeginGetUpdates(Cms("5.1.0.0"), null, null);
			Assert.Equal(new[] { "6.0.0.0" }, manager.EndGetUpdates(pending).Select(p => p.ProductVersion));
		}

		[Fact]
		public void DownloadMatchesTheUnitsCrcAndFailuresWriteNoFile()
		{
			using var s = new Scratch();
			// Index 1 is the Database unit, per the installer order asserted in the first test.
			InstallUnit unit = Manager().RequestInstall(Cms("5.1.0.0")).InstallUnits[1];
			var client = new FaultTolerantWebClient { Timeout = 10000 };
			client.DownloadFile(unit.DownloadUrl, s["schema.sql"]);
			Assert.Equal(unit.DownloadCrc32, Crc32.GetCrc32(new FileInfo(s["schema.sql"])));

			// A missing file raises WebException and leaves no partial file behind.
			Assert.Throws<WebException>(() => client.DownloadFile(Service + "cms/missing.txt", s["missing.txt"]));
			Assert.False(File.Exists(s["missing.txt"]));

			// Port 0 picks a free port. The listener accepts connections but never answers, so the
			// request hangs until the 500 ms timeout fires.
			var silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			try
			{
				client.Timeout = 500;
				var e = Assert.Throws<WebException>(() => client.DownloadFile("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/slow", s["slow.txt"]));
				Assert.Equal(WebExceptionStatus.Timeout, e.Status);
				Assert.False(File.Exists(s["slow.txt"]));
			}
			finally
			{
				silent.Stop();
			}
		}

		[Fact]
		public void DownloadSummaryCountsFilesAndRate()
		{
			var summary = new DownloadSummary { FilesTotal = 10 };
			summary.FilesDownloaded = 4;
			// Ensures a non-zero elapsed time before the rate is computed. The range check only
			// requires a positive rate below an upper bound.
			System.Threading.Thread.Sleep(20);
			summary.ComputeAverage(2048000);
			Assert.InRange(summary.AverageKBytePerSec, 1, 2048000 / 20);
			// 10 total minus 4 downloaded gives the "6 files were found locally" part of the text.
			Assert.Equal(string.Format("4 files were downloaded with an average of {0:N} kB/sec. 6 files were found locally.", summary.AverageKBytePerSec), summary.ToString());
		}
	}
}
