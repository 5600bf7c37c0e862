using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Install;
using System.IO;
using System.Net.Security;
using ElektroPost.Win32;
using System.Security.Policy;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace EPiServer.Install
{
	/// <summary>
	/// Installer that moves legacy .asp pages out of admin and edit into _backup folders and copies
	/// the instance's registry settings into the install context parameters. Rollback moves the
	/// pages back.
	/// </summary>
	public class GatlingInstaller : Installer
	{
		string _directory;
		int _instance;
		
		public GatlingInstaller( string directory, int instance  )
		{
			_directory = directory;
			_instance = instance;
		}

        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);
            Context.LogMessage("Moving asp files from edit and admin to backup");
            // Admin is moved before edit, and Rollback follows the same order. Each move replaces
            // any file of the same name already in the target folder.
            MoveFiles("*.asp", "admin", "admin\\_backup");
            MoveFiles("*.asp", "edit", "edit\\_backup");

            Context.LogMessage("Downloading registry and exporting as parameters");
            // The registry is read only after the files are moved, so a failure here still lets
            // Rollback restore the pages from _backup.
            this.ExportRegistryToContext();
        }

		public override void Commit(IDictionary savedState)
		{
			base.Commit (savedState);
		}

		public override void Rollback(IDictionary savedState)
		{
			base.Rollback (savedState);
            // Rollback moves every *.asp file in _backup, including ones that were there before
            // this install ran.
            Context.LogMessage("Moving files from backup to its original postition in edit and admin");
            MoveFiles("*.asp", "admin\\_backup", "admin");
            MoveFiles("*.asp", "edit\\_backup", "edit");
		}
		
		/// <summary>
		/// Moves files matching the pattern from source to destination, both relative to
		/// _directory. Both folders are created first, so a missing folder yields an empty move
		/// instead of an exception. A file with the same name at the destination is deleted first
		/// because FileInfo.MoveTo fails if the target exists.
		/// </summary>
		private void MoveFiles( string type, string source, string destination)
		{
            DirectoryInfo dirSource = new DirectoryInfo(_directory + "\\" + source);
            DirectoryInfo dirDestination = new DirectoryInfo(_directory + "\\" + destination);

            dirDestination.Create();
            dirSource.Create();

            FileInfo[] fi = dirSource.GetFiles(type);

            foreach (FileInfo file in fi)
            {
                File.Delete(_directory + "\\" + destination + "\\" + file.Name);
                file.MoveTo( _directory + "\\" + destination + "\\" + file.Name);
            }
		}

		private void ExportRegistryToContext()
		{
            NameValueCollection config = Enumerations.ReadRegistryConfiguration(_instance);
            foreach (string key in config)
            {
                // The connection string is exported without its PROVIDER= part. Every other value
                // is copied as it stands.
                if (key == "EPsConnection")
                {
                    Context.Parameters[key] = RemoveProvider(config[key]);
                }
                else
                {
                    Context.Parameters[key] = config[key];
                }
            }

            // Written after the export, so the context still holds the value read before it was
            // reset to 0.
            UpdateRegistry("EPnCacheSyncInterval", 0);
		}

        /// <summary>
        /// Removes the first "PROVIDER=...;" segment, matched case-insensitively. For example,
        /// "Provider=SQLOLEDB;Data Source=x" gives "Data Source=x". If there is no PROVIDER= the
        /// input is returned as it stands. A provider segment with no trailing ';' is
        /// dropped together with everything after it.
        /// </summary>
        protected string RemoveProvider(string conn)
        {
            string providerKey = "PROVIDER=";
            string ret = string.Empty;
            int providerStart = conn.ToUpper().IndexOf(providerKey);
            if (providerStart >= 0)
            {
                int providerEnd = conn.IndexOf(";", providerStart);

                if (providerStart > 0)
                {
                    ret = ret + conn.Substring(0, providerStart);
                }

                if (providerEnd >= 0 && providerEnd < conn.Length)
                {
                    ret = ret + conn.Substring(providerEnd + 1);
                }
            }
            else
            {
                ret = conn;
            }

            return ret;
        }

		/// <summary>
		/// Opens the instance key for writing and always closes it, even if SetValue throws.
		/// </summary>
		private void UpdateRegistry( string name, object value )
		{
			Microsoft.Win32.RegistryKey reg = OpenRegistryKeyForWriting();
			try
			{
				reg.SetValue( name, value );
			}
			finally
			{
				reg.Close();
			}
		}

		private Microsoft.Win32.RegistryKey OpenRegistryKey()
		{
			return Enumerations.OpenKey("Software", "ElektroPost", "EPiServer3", _instance.ToString() );
		}

		private Microsoft.Win32.RegistryKey OpenRegistryKeyForWriting()
		{
			return Enumerations.OpenKeyForWriting("Software", "ElektroPost", "EPiServer3", _instance.ToString() );
		}

	}

    /// <summary>
    /// AssemblyInstaller whose path is set only when Install runs. Before that, a strongly named
    /// DLL is copied and registered in the GAC.
    /// </summary>
    public class LazyAssemblyInstaller : AssemblyInstaller
    {
        string _fileName;
        string _productName;

        public LazyAssemblyInstaller(string fileName, string productName)
        {
            _fileName = fileName;
            _productName = productName;
        }
        /// <summary>
        /// A strongly named DLL is copied to a versioned subfolder of Program Files\EPiServer
        /// and installed in the GAC before the assembly installer runs.
        /// </summary>
        /// <param name="savedState"></param>
        public override void Install(IDictionary savedState)
        {
            AssemblyName assemblyName = AssemblyName.GetAssemblyName(_fileName);
            // only gac assemblies that have been strongly signed
            if (assemblyName.GetPublicKeyToken()?.Length > 0 && _fileName.ToLower().EndsWith(".dll"))
            {
                // The .net 2.0 folders new installs is placed in
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\EPiServer";
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                
                // The folder in which the installed files is placed
                string destFolder = folder + @"\Binaries\" + assemblyName.Name + @"\" + assemblyName.Version.ToString();

                // Create the directory
                if (!Directory.Exists(destFolder))
                {
                    Directory.CreateDirectory(destFolder);
                }

                // Perform the install if
                // 1) The file does not exist
                // 2) The file exists and the overwrite parameter is set
                var dest = destFolder + "\\" + System.IO.Path.GetFileName(_fileName);
                // Only the exact lowercase string "true" turns overwrite on.
                bool overwrite = Context.Parameters["overwrite"] == "true";
                if (!File.Exists(dest) || overwrite)
                {
                    File.Copy(_fileName, dest, true);
                    FrameworkInterop.InstallAssemblyToGac(dest);
                }
            }

            // Path and assemblypath both point at the original file, not the copy, so the base
            // installer runs the assembly from where it was supplied.
            Path = _fileName;
            Context.Parameters["assemblypath"] = _fileName;

            base.Install(savedState);
        }
    }

    /// <summary>
    /// The ServiceStatusInstaller stops previously running services
    /// before installation and restarts them on install commit or
    /// rollback. All Assemblyinstallers performed in a chain as the ones
    /// described by AssemblyChainInstaller works on a assemblies with
    /// the same file name as the service but without extension. E.g TestService.exe
    /// will be mapped to the TestService service. In some situations the service could
    /// be named differently. By adding a appSetting with the key equal to the dll file name
    /// and the value equal to the service name you can overwrite the default naming behaviour. E.g
    /// <appSettings>
    ///    <add key="SomeService" value="EPiServerService"/>
    /// </appSettings>
    /// </summary>
    public class ServiceStatusInstaller : Installer
    {
        string _serviceName;

        /// <summary>
        /// Initializes a new instance of the ServiceStatusInstaller class.
        /// </summary>
        /// <param name="fileName">The filename of the assembly installer being used
        ///                        by the AssemblyChainInstaller. E.g EPiServerService.exe </param>
        public ServiceStatusInstaller(string fileName)
        {
            _serviceName = Path.GetFileNameWithoutExtension(fileName);
            // An empty or missing appSetting leaves the name taken from the file.
            if( !string.IsNullOrEmpty( System.Configuration.ConfigurationSettings.AppSettings[_serviceName] ) )
            {
                _serviceName = System.Configuration.ConfigurationSettings.AppSettings[_serviceName];
            }
        }

        public override void Install(IDictionary savedState)
        {
            // Only stops the service. It does not call base.Install, so any child installers are
            // not run.
            Stop();
        }

        public override void Commit(IDictionary savedState)
        {
            Start();
        }

        public override void Rollback(IDictionary savedState)
        {
            Start();
        }

        private void Stop()
        {
            System.ServiceProcess.ServiceController sc = null;
            try
            {
                sc = new System.ServiceProcess.ServiceController(_serviceName);
                Context.LogMessage(string.Format("Stopping service {0}", sc.DisplayName));
                sc.Stop();
                // Waits at most 10 seconds. A timeout throws, which is caught below and only
                // logged, so installation goes on even if the service is still running.
                sc.WaitForStatus(	System.ServiceProcess.ServiceControllerStatus.Stopped,  TimeSpan.FromSeconds(10) );
            }
            catch
            {
                // Any failure is logged and swallowed, including a service that is not installed
                // or already stopped.
                Context.LogMessage(string.Format("Failed to stop service {0}", _serviceName));
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
            }
        }

        private void Start()
        {
            System.ServiceProcess.ServiceController sc = null;
            try
            {
                sc = new System.ServiceProcess.ServiceController(_serviceName);
                Context.LogMessage(string.Format("starting service {0}", sc.DisplayName));

                // Start does not wait for the Running state. A failure is only logged, so Commit
                // and Rollback never fail because of the service.
                sc.Start();
            }
            catch
            {
                Context.LogMessage(string.Format("Failed to start service {0}", _serviceName));
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
            }
        }
    }
}
