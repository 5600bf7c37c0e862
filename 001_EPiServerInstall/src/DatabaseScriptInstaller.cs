using System;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Data.Common;
using System.Configuration.Install;
using System.Security.Cryptography;
using System.Xml;
using System.Net;
using Microsoft.Win32;

namespace EPiServer.Install
{
	/// <summary>
	/// Runs the specefied .sql file against the database server
	/// </summary>
	public class DatabaseScriptInstaller : Installer
	{
		string _sqlFile;

		/// <summary>Constructor
		/// </summary>
		public DatabaseScriptInstaller( string sqlFile )
		{
			_sqlFile = sqlFile;
		}

		/// <summary>Install
		/// </summary>
		/// <param name="savedState">.</param>
		/// <returns>None</returns>
		public override void Install(System.Collections.IDictionary savedState)
		{
			base.Install (savedState);

			SqlConnectionStringBuilder scsb = new SqlConnectionStringBuilder(this.Context.Parameters["databaseconnection"]);
			// Integrated security is always forced on, so any user name and password in the
			// supplied connection string are ignored and the script runs as the current Windows
			// account.
			scsb.IntegratedSecurity = true;
			SqlConnection conn = new SqlConnection();
			conn.ConnectionString = scsb.ConnectionString;
			conn.Open();

			this.Context.LogMessage(string.Format("Applying database script \"{0}\"", _sqlFile) );
			SqlCommand command = new SqlCommand(string.Empty, conn);
			Stream fileStream = File.Open(_sqlFile, FileMode.Open, FileAccess.Read, FileShare.Read);
			SqlTextReader sqlReader = new SqlTextReader(fileStream);
			int nrOfCommands = 0;
			// Each statement may run for up to 300 seconds; long schema changes fail with a
			// timeout past that.
			command.CommandTimeout = 300;
			try
			{
				string batch;
				while( (batch=sqlReader.ReadSql()) != null )
				{
					command.CommandText = batch;
					nrOfCommands ++;
					try
					{
						command.ExecuteNonQuery();
					}
					catch (SqlException e)
					{
						// Only a class 15, number 170 syntax error on a server whose version
						// begins with "07." is tolerated; every other SQL error stops the script.
						if (e.Class != 15)
							throw e;
						else if (e.Number != 170)
							throw e;
						else if (! command.Connection.ServerVersion.StartsWith("07."))
							throw e;
						// ignore error from bug in SQL Server convert when used in group by (SQL 2000 technet article Q231136)
						this.Context.LogMessage("Ignoring error for "+batch.Substring(0,batch.IndexOfAny(new char[]{'\n','\r'}))+", assuming SQL Server 2000 specific code");
					}
				}
			}
			finally
			{
				// The reader, file and connection are closed and the count is logged even when a
				// statement fails, so the logged count includes the failing statement.
				sqlReader.Close();
				fileStream.Close();
				conn.Close();
				this.Context.LogMessage( string.Format("{0} queries where executed against database", nrOfCommands) );
			}
		}
	}

	/// <summary>
	/// Contains a summary of a download
	/// </summary>
	[Serializable()]
	public class DownloadSummary
	{
		private long _filesDownloaded;
		private long _filesTotal;
		private long _averageKBytePerSec;
		private DateTime _start;

		/// <summary>
		/// Constructor
		/// </summary>
		public DownloadSummary()
		{
		}

		/// <summary>
		/// Contains the number of downloaded files
		/// </summary>
		public long FilesDownloaded
		{
			get { return _filesDownloaded; }
			set 
			{ 
				// The clock starts on the first assignment made while the count is still zero, so
				// ComputeAverage measures from the first file downloaded.
				if( _filesDownloaded == 0 )
					_start = DateTime.Now;
				_filesDownloaded = value; 
			}
		}

		/// <summary>
		/// Contains the total number of files tested for download
		/// </summary>
		public long FilesTotal
		{
			get { return _filesTotal; }
			set { _filesTotal = value; }
		}

		/// <summary>
		/// The average kbytes downloaded
		/// </summary>
		public long AverageKBytePerSec
		{
			get { return _averageKBytePerSec;  }
			set { _averageKBytePerSec = value; }
		}

		/// <summary>
		/// This function calculates the average rate of download, and 
		/// the AverageKBytePerSec property contains the result afterwards.
		/// </summary>
		/// <param name="bytes">The total number of bytes downloaded in the download set</param>
		public void ComputeAverage(long bytes)
		{
			// Bytes are divided by elapsed milliseconds, which gives roughly kB/sec; for example
			// 2,048,000 bytes over 1000 ms gives 2048. When no time has elapsed the previous
			// average is kept.
			TimeSpan diff = new TimeSpan(DateTime.Now.Ticks - this._start.Ticks );
			if( diff.TotalMilliseconds > 0 )
				this._averageKBytePerSec = bytes / Convert.ToInt64( Math.Ceiling( diff.TotalMilliseconds ) );
		}

		/// <summary>
		/// Retrieves a string representing the download summary
		/// </summary>
		/// <returns>String with information on download</returns>
		public override string ToString()
		{
			// Files counted in the total but not downloaded are reported as found locally; for
			// example a total of 10 with 4 downloaded reports 6.
			return string.Format(
				"{0} files were downloaded with an average of {1:N} kB/sec. {2} files were found locally.",
				this.FilesDownloaded,
				this.AverageKBytePerSec,
				this.FilesTotal - this.FilesDownloaded );
		}
	}

	public class Enumerations
	{
		private Enumerations()
		{}

		/// <summary>
		/// Reads all LeeLoos from the IIS metabase
		/// </summary>
		/// <returns>A list of LeeLoos</returns>		
		public static NameValueCollection[] ReadAllLeeLoo() 
		{
			string dmy = string.Empty;
			// drop possible security problem info for older installations, since they won't be used anyway
			return ReadAllLeeLoo(ref dmy);
		}

		/// <summary>
		/// Reads all LeeLoos from the IIS metabase
		/// </summary>
		/// <returns>A list of LeeLoos</returns>		
		public static NameValueCollection[] ReadAllLeeLoo(ref string encryptionErrorSites) 
		{
			ElektroPost.Win32.Metabase.IIsWebServer[] servers;

			ArrayList instances = new ArrayList();
			servers = ElektroPost.Win32.Metabase.IIsWebServer.List();

			StringCollection doneSites = new StringCollection();
			// The sites that fail to decrypt are collected as newline-and-tab separated paths, and
			// a decryption failure on one site does not stop the scan of the others.
			encryptionErrorSites = string.Empty;

			foreach( ElektroPost.Win32.Metabase.IIsWebServer web in servers )
			{
				// retrieve the root site
				string path;
				path = web.RootPath;
				if( path == null )
					continue;
				// Trailing backslashes are trimmed so the same folder reached as the root and as a
				// virtual directory compares equal in doneSites.
				while( path.EndsWith("\\") )
					path = path.Substring( 0, path.Length-1);

				// make sure we register the root site that may contain virtual directories
				doneSites.Add( path );

				try
				{
					UpdateLeeLooList( web.Instance, "ROOT", web.RootPath, instances );
				}
				catch( CryptographicException )
				{
					encryptionErrorSites += "\n\t" + web.RootPath;
				}

				ElektroPost.Win32.Metabase.IIsWebVirtualDir[] virtualDirs = web.ListVirtualDirectories();
				if( virtualDirs == null )
					continue;

				foreach( ElektroPost.Win32.Metabase.IIsWebVirtualDir virtualDir in virtualDirs )
				{
					path = virtualDir.Path;
					if( path == null )
						continue;
					while( path.EndsWith("\\") )
						path = path.Substring(0, path.Length-1);

					// see if we have found this directory before (ie. inherited). In that case skip it
					if( !doneSites.Contains( path ) ) 
					{
						// make sure that we don't add it again from some other virtual directory registration
						doneSites.Add( path );
						try
						{
							// The virtual directory's original Path, including any trailing
							// backslash, is passed on; only the duplicate check uses the trimmed
							// form.
							UpdateLeeLooList( web.Instance, "ROOT/"+virtualDir.Name, virtualDir.Path, instances );
						}
						catch( CryptographicException )
						{
							encryptionErrorSites += "\n\t" + virtualDir.Path;
						}
					}
				}
			}

			return (NameValueCollection[])instances.ToArray( typeof(NameValueCollection) );
		}

		/// <summary>
		/// Adds a site only if its folder exists, the master product has a version, its web.config
		/// decodes and the decoded settings contain EPsConnection.
		/// </summary>
		private static void UpdateLeeLooList( int instance, string iisPath, string path, System.Collections.IList list )
		{
			// make sure it exists on the file-system
			if( path == null || !System.IO.Directory.Exists( path ) )
				return;

			// get the version number of the current active dll
			Product masterProduct;
			masterProduct = InstallPackageManager.CreateMasterProduct( path );

			// if it was not deemed valid as a EPiServer installation, then skip it
			if( masterProduct.ProductVersion == null || masterProduct.ProductVersion == string.Empty )
				return;

			// use the version number to decode, and see if it managed to decode it with the correct version number
			NameValueCollection hive;
			hive = ReadXmlConfiguration( path + @"\web.config", masterProduct.ProductVersion );
			if( hive == null )
				return;
			
			// if we can't find our connection string, it means it's crap, so we better not add this
			if( hive["EPsConnection"] == null )
				return;

			// alright, it seemed to be valid, add it to our list of siteconfigurations
			hive["InstanceID"] = instance.ToString();
			// For example, instance 3 at root gives "/W3SVC/3/ROOT".
			hive["W3Path"] = @"/W3SVC/"+instance.ToString()+@"/" + iisPath;
			hive["EPsInstallDir"] = path;

			// add it to the arraycollection, only if we are sure it's valid data
			list.Add( hive );
		}

		/// <summary>
		/// Reads all Gatlings from the registry
		/// </summary>
		/// <returns>A list of Gatlings</returns>
		public static NameValueCollection[] ReadAllGatling()
		{		
			RegistryKey key = OpenKey("Software", "ElektroPost", "EPiServer3"); 
			if( key == null )
				return null;

			ArrayList instances = new ArrayList();

			string[] names = key.GetSubKeyNames();
			key.Close();
			// Only subkeys whose names parse as integers are treated as site instances.
			foreach( string possibleInstance in names )
			{
				int instId = 0;
				try
				{
					instId = int.Parse( possibleInstance );
				}
				catch
				{
					continue;
				}
				
				NameValueCollection hive = ReadRegistryConfiguration( instId );
				// add instance id to configure *AND* update packages
				hive["InstanceID"] = instId.ToString();

				// there is no ASP.NET version to decode with here, neither do we want to add it to our list, we want to verify the installation practically
				string path = hive["EPsInstallDir"];
				if( path == null || !System.IO.Directory.Exists( path ) )
					continue;
				
				// get the version number of the current active dll
				Product masterProduct;
				masterProduct = InstallPackageManager.CreateMasterProduct( path );
				// if it was not deemed valid as a newer EPiServer installation, then we are trusting it strongly enough to add it as a EPiServer v3 site
				if( masterProduct.ProductVersion == null || masterProduct.ProductVersion == string.Empty )
					instances.Add( hive );
			}

			// add it to the arraycollection, only if we are sure it's valid data
			return (NameValueCollection[])instances.ToArray( typeof(NameValueCollection) );
		}

		/// <summary>
		/// Retrieves a hive based on a config section from an xml file
		/// </summary>
		/// <param name="path">The path to the appconfig xml data</param>
		/// <returns>The NameValueCollection holding the keys if possible, otherwise null</returns>
		public static NameValueCollection ReadXmlConfiguration( string path )
		{
			return ReadXmlConfiguration( path, null );
		}

		public static NameValueCollection ReadXmlConfiguration( string path, string version )
		{
			XmlDocument xml = new XmlDocument();
			// With the resolver cleared, external DTDs and entities are not fetched while the file
			// loads.
			xml.XmlResolver = null;
			try
			{
				xml.Load( path );
			}
			catch
			{
				return null;
			}
			string basePath = path.Replace( '\\', '/' ).ToLower();
			basePath = basePath.Substring( 0, basePath.LastIndexOf( '/' ) );
			while( basePath.EndsWith("/") )
				basePath = basePath.Substring(0, basePath.Length-1);
			basePath = "file:///" + basePath + "/bin/episerver.dll";

			NameValueCollection coll;
			System.Reflection.Assembly gac;
			try
			{
				// no exception, we managed to decode with the base-location
				coll = DecodeXmlConfiguration( xml, basePath );
			}
			catch(CryptographicException e)
			{
				// The first decryption failure falls back to a GAC copy matching the version. If
				// no GAC copy exists the original exception is rethrown, and a second failure
				// propagates.
				gac = System.Reflection.Assembly.LoadWithPartialName( "episerver, version="+version ); 		
				if( gac == null || !gac.GlobalAssemblyCache )
				// alright, the DLL wasn't in the GAC, umm, let's just throw this exception then
					throw e;
				// alright, it was in the GAC, let's try to decode twice
				coll = DecodeXmlConfiguration( xml, gac.CodeBase.ToLower() );
			}

			return coll;
		}

		private static NameValueCollection DecodeXmlConfiguration( XmlDocument xml, string encryptionKey )
		{
			// The key combines the machine name with the assembly location, so the values decode
			// only on the same machine with the same location.
			SimpleEncryption decoder = new SimpleEncryption( Environment.MachineName + encryptionKey );

			NameValueCollection hive = new NameValueCollection();
			foreach( XmlNode node in xml.SelectNodes("/configuration/appSettings/add") )
			{
				// Every add element must carry both key and value attributes, otherwise a
				// NullReferenceException is thrown.
				string key = node.Attributes["key"].Value;
				string encpwd = node.Attributes["value"].Value;

				hive.Add( key, decoder.ClearText(key, encpwd) );
			}

			return hive;
		}

		/// <summary>
		/// Retrieves a keyvalue hive based on a last-known registry key
		/// </summary>
		/// <param name="instanceID">The instance id of the site</param>
		/// <returns>A NameValueCollection containing the info</returns>
		public static NameValueCollection ReadRegistryConfiguration( int instanceID )
		{
			NameValueCollection hive = new NameValueCollection();
 
			RegistryKey key = OpenKey( "Software", "ElektroPost", "EPiServer3", instanceID.ToString() ); 
			try
			{
				string[] values;
				// If the instance key is missing, key is null and this line throws; the finally
				// block still runs.
				values = key.GetValueNames();
				foreach( string val in values )
				{
					hive[val] = key.GetValue( val ).ToString();
				}
			}
			finally
			{
				if( key != null )
					key.Close();
			}

			return hive;
		}
		
		/// <summary>
		/// Opens a registry key
		/// </summary>
		/// <param name="values">The path of the keys to be opened</param>
		/// <returns>The resulting RegistryKey</returns>
		public static RegistryKey OpenKey( params string[] values)
		{
			// Opening stops at the first missing level and returns null; keys are opened
			// read-only.
			RegistryKey key = Registry.LocalMachine;
			foreach( string val in values )
			{
				if( key == null )
					break;
				RegistryKey parent = key;
				key = key.OpenSubKey( val );
				// Each intermediate key is closed once its subkey is open.
				if( parent != Registry.LocalMachine )
					parent.Close();
			}
			return key;
		}
		
		public static RegistryKey OpenKeyForWriting( params string[] values )
		{
			RegistryKey key = Registry.LocalMachine;
			for( int i = 0; i < values.Length; i++ )
			{
				string val = values[ i ];
				if( key == null )
					break;
				RegistryKey parent = key;
				// Only the last key in the path is opened writable; the intermediate keys are
				// opened read-only and closed once their subkey is open.
				if( i == values.Length - 1 ) // for the last membor we request subkey for writing
					key = key.OpenSubKey( val, true );
				else
					key = key.OpenSubKey( val );
				if( parent != Registry.LocalMachine )
					parent.Close();
			}
			return key;
		}
	}

	public class FaultTolerantWebClient
	{
		private string _address;
		private System.Net.ICredentials _credentials;
		private int _timeout;
		private Exception _except;
		private MyWebClient _client;

		public FaultTolerantWebClient()
		{
		}

		public System.Net.ICredentials Credentials
		{
			get { return this._credentials; }
			set { this._credentials = value; }
		}

		public int Timeout
		{
			get { return this._timeout; }
			set { this._timeout = value; }
		}

		public void DownloadFile( string address, string fileName )
		{
			this._address = address;
			this._except = null;
			this._client = new MyWebClient();
			this._client.Credentials = this.Credentials;

			System.Threading.Thread t = new System.Threading.Thread( new System.Threading.ThreadStart(this.DoDownload) );
			t.Start();
			// The download runs on its own thread so it can be abandoned after Timeout
			// milliseconds; the file is written only when the thread finished without error.
			bool success = t.Join( this.Timeout );
			// if the thread ended before the timout expired
			if( success && this._except == null )
			{
				this._client.SaveFile( fileName );
			}
			// if there occurred some exception during download, throw it up the stack
			else if( this._except != null )
			{
				throw this._except;
			}
			// if the thread timed out
			else
			{
				t.Abort(); // may not be very nice, but we don't really have a choise now
				if( !t.Join( 1000 ) )
				{
					// if that didn't work, interrupt him in the queue,
					// it's so rare we may have to implement this.

					// if this still isn't enough, it is possible that
					// the download will be completed anyway, meaning the resulting
					// file might not be completely downloaded, but this is very very
					// very unlikely since the ongoing download thread that had to be
					// aborted/interrupted at that point actually was keeping him alive
					// handling the timeouts and such. So it's only when there are no
					// more data being received that we are screwed, and then we will
					// most certainly decide to abort based the already set timeouts.
					t.Interrupt();
				}
				// A timeout always ends in this exception whether or not the abort took effect,
				// and the target file is never written.
				throw new WebException( "Timeout", WebExceptionStatus.Timeout );
			}
		}

		private void DoDownload()
		{
			try
			{
				this._client.DownloadFile( this._address );
				this._except = null;
			}
			catch(Exception e)
			{
				this._except = e;
			}
		}

		private class MyWebClient
		{
			private System.Net.ICredentials _credentials;
			private System.IO.MemoryStream _backingStore;
			private static int INT_8K = 8192;

			#region Constructor
			public MyWebClient()
			{
			}
			#endregion

			#region Properties

			public System.Net.ICredentials Credentials
			{
				get { return this._credentials; }
				set { this._credentials = value; }
			}

			public System.IO.MemoryStream DataStream
			{
				get { return this._backingStore; }
				set { this._backingStore = value; }
			}


			#endregion

			#region Private methods

			private void CopyStream( System.IO.Stream source, System.IO.Stream target, long bytesToCopy )
			{
				// An unknown length, reported as -1, still uses an 8K buffer; the length only caps
				// the buffer size and the copy always runs until the source reports end.
				if( bytesToCopy < 0 )
					bytesToCopy = INT_8K;

				int read;
				byte[] buffer = new byte[ Math.Min(INT_8K, bytesToCopy) ];
				do
				{
					read = source.Read(buffer,0,buffer.Length);
					target.Write(buffer,0,read);
				}
				while( read != 0 );

			}
			#endregion

			#region Public methods


			public void SaveFile( string fileName )
			{
				bool succeeded = false;
				try
				{
					System.IO.FileStream target = new System.IO.FileStream( fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write );
					try
					{
						CopyStream( this.DataStream, target, this.DataStream.Length );
					}
					finally
					{
						if( this.DataStream != null )
							this.DataStream.Close();
						if( target != null )
							target.Close();
					}
					// This flag is set only after a successful copy; otherwise the partially
					// written target file is deleted, and any delete failure is ignored.
					succeeded = true;
				}
				finally
				{
					if( !succeeded )
					{
						try
						{
							System.IO.File.Delete( fileName );
						}
						catch
						{}
					}
				}
			}

			public void DownloadFile( string address )
			{
				this.DataStream = null;

				System.Net.WebRequest req;
				System.Net.WebResponse resp;
				System.IO.Stream respStream;
				bool succeeded = false;
				try
				{
					req = System.Net.WebRequest.Create( address );
					req.Credentials = this.Credentials;
					resp = req.GetResponse();
					resp.Headers.ToString();
					respStream = resp.GetResponseStream();
					this.DataStream = new System.IO.MemoryStream();
					try
					{
						CopyStream( respStream, this.DataStream, resp.ContentLength );
					}
					finally
					{
						if( respStream != null )
							respStream.Close();
					}

					succeeded = true;
				}
				catch(Exception e)
				{
					if( e is WebException || e is System.Security.SecurityException )
						throw;

					// Errors other than web and security errors are wrapped in a WebException so
					// callers handle a single failure type.
					throw new WebException( e.Message, e );
				}
				finally
				{
					// On success the buffer is rewound so SaveFile copies from its start; on
					// failure the buffer is closed.
					if( this.DataStream != null )
					{
						if( succeeded )
							this.DataStream.Seek(0,System.IO.SeekOrigin.Begin);
						else
							this.DataStream.Close();
					}
				}
			}
			#endregion
		}
	}
}
