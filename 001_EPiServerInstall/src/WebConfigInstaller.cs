/*
 * Edits a mapped configuration file during Install but writes it to disk only in Commit, so a
 * rollback before Commit leaves the file as it was. Install opens the file and reaches the custom
 * section's virtual path providers and sites through reflection. It replaces the VPP folder
 * placeholder, sets the first site's application id and the connection string, and copies each
 * supplied parameter onto the matching site settings property. The Configuration object kept in a
 * field carries these edits from Install to Commit.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Collections;
using System.Configuration;
using System.Security.Policy;
using System.Reflection;
using System.IO;

namespace EPiServer.Install
{
    public class WebConfigInstaller : Installer
    {

        string _configFile;
        /// <summary>
        /// Only Install sets this, so Commit needs Install to have run first on the same instance.
        /// </summary>
        System.Configuration.Configuration _config;
        /// <summary>
        /// Keys are property names on the site settings object and values are assigned as they are,
        /// without conversion.
        /// </summary>
        Dictionary<string, object> _webConfigParameters;

        public WebConfigInstaller(string configFile, Dictionary<string, object> webConfigParameters)
        {
            _configFile = configFile;
            _webConfigParameters = webConfigParameters;
        }

        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);

            // Registered before the configuration is opened, so requests for the configuration
            // assembly made while the section is read below are answered by
            // CurrentDomain_AssemblyResolve.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            string id = Context.Parameters["ApplicationId"];
            string vppFolderPath = Context.Parameters["VPPFolderPath"];

            // A missing or empty VPPFolderPath stops the install before the file is opened,
            // because the provider paths below depend on it.
            if (string.IsNullOrEmpty(vppFolderPath))
            {
                throw new Exception("No virtual path provider folder was specified");
            }

            // Create an ExeConfigurationFileMap instance that is mapped to the install configuration file.
            ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
            configMap.ExeConfigFilename = _configFile;

            // Open the configuration file as a Configuration object.
            _config = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);

            object episerverSection = _config.GetSection("episerver");

            // The section type is not referenced at compile time, so VirtualPathSettings and then
            // Providers are read as public properties through reflection.
            object virtualPathSettings = episerverSection.GetType().InvokeMember("VirtualPathSettings", BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.Public, null, episerverSection, null);

            ProviderSettingsCollection virtualPathSettingsCollection = (ProviderSettingsCollection) virtualPathSettings.GetType().InvokeMember("Providers", BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.Public, null, virtualPathSettings, null);

            foreach (ProviderSettings provider in virtualPathSettingsCollection)
            {
                // For example, a physicalPath of "$VPPFOLDERPLACEHOLDER$\Global" with
                // VPPFolderPath "C:\VPP" becomes "C:\VPP\Global"; paths without the token stay as
                // they are.
                provider.Parameters["physicalPath"] = provider.Parameters["physicalPath"].Replace("$VPPFOLDERPLACEHOLDER$", vppFolderPath); 
            }

            // No support for DB from project files, use settings from first site
            object sites = episerverSection.GetType().GetProperty("Sites").GetGetMethod().Invoke(episerverSection, null); 
            
            object site =  null;
            // Only the first site element is used, because the loop stops after one item.
            foreach (object o in (System.Configuration.ConfigurationElementCollection) sites)
            {
                site = o;
                break;
            }
            
            // The ApplicationId context parameter is written as given, so a missing parameter sets
            // the property to null.
            site.GetType().InvokeMember("ApplicationId", BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.Public, null, site, new object[] { id });
            
            object siteSettings = site.GetType().GetProperty("SiteSettings").GetGetMethod().Invoke(site, new object[] { });

            string conn = Context.Parameters["DatabaseConnection"];
            // A missing or empty DatabaseConnection leaves the existing connection string in the
            // file unchanged.
            if (conn != null && conn.Length > 0)
            {
                _config.ConnectionStrings.ConnectionStrings["EPiServerDB"].ConnectionString = conn;
            }

            PropertyInfo pinfo = null; 
            foreach (KeyValuePair<string, object> kvpair in _webConfigParameters)
            {
                try
                {
                    // Keys are matched to public instance properties ignoring case. A key with no
                    // matching property is skipped without a log entry, and a failed set, such as
                    // a value of the wrong type, is logged while the loop continues.
                    pinfo = siteSettings.GetType().GetProperty(kvpair.Key, 
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                    if (pinfo != null)
                    {
                        pinfo.SetValue(siteSettings, kvpair.Value, null);
                    }
                }
                catch (Exception ex)
                {
                    Context.LogMessage(string.Format("Failed to set the \"{0}\" setting in web.config: [{1}].", kvpair.Key, ex.Message));
                }
            }
        }

        public Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name.StartsWith("EPiServer.Configuration"))
            {
                // Any assembly whose name starts with this prefix is loaded from
                // AssemblyFolderPath; for other names the handler returns null, so it does not
                // resolve them.
                string configProjectFilePath = Path.Combine(Context.Parameters["AssemblyFolderPath"], "EPiServer.Configuration.dll");

                return Assembly.LoadFile(configProjectFilePath, this.GetType().Assembly.Evidence);
            }

            return null;
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            try
            {
                // This is the only place where the edits made in Install reach the disk.
                _config.Save();
            }
            catch (Exception ex)
            {
                Context.LogMessage(string.Format("Failed to commit changes to web.config file: [{0}].", ex.Message));
                throw ex;
            }
        }

        public override void Rollback(IDictionary savedState)
        {
            // Nothing is written before Commit, so there is no file change to undo here.
            base.Rollback(savedState);
        }
    }
}
