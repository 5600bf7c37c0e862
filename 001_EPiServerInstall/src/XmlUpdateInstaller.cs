/*
 * Applies the add, set and remove chunks of an update XML file to a target XML file. It keeps an
 * in-memory copy of the target and writes that copy back on Rollback when any chunk ran. The
 * target path is the update file path without its final extension, and a target that does not
 * exist is skipped. A chunk whose requiredRuntime is newer than the installed framework is left
 * out. The merger matches elements by their key, path or name attribute.
 */
using System;
using System.IO;
using System.Security.Policy;
using System.Xml;
using System.Collections;
using System.Configuration.Install;
using EPiServer.Install;
using ElektroPost.Win32;

namespace EPiServer.Install
{
    public class XmlUpdateInstaller : Installer
    {
        private const string FileExt = ".xmlupdate";
        private bool _changesMade;
        private string _sourceFile;
        private string _destinationFile;
        /// <summary>
        /// Stays empty when the target is missing; Rollback saves it only when _changesMade is set,
        /// and that path never sets it.
        /// </summary>
        private XmlDocument _backup = new XmlDocument();

        public XmlUpdateInstaller(string sourceFile, string destinationFile)
        {
            _sourceFile = sourceFile;
            // Removes as many trailing characters as FileExt has, so "web.config.xmlupdate"
            // becomes "web.config"; a name shorter than FileExt throws.
            _destinationFile = destinationFile.Substring(0, destinationFile.Length - FileExt.Length);
        }

        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);

            // if the file doesn't exist, it means that the component into which we installed didn't exist
            if (!File.Exists(_destinationFile))
            {
                Context.LogMessage(string.Format("Skipping upgrade of \"{0}\"", _destinationFile));
                return;
            }

            XmlDocument doc = new XmlDocument();
            // The same file is loaded twice, so edits to doc do not reach the backup copy.
            doc.Load(_destinationFile);

            // Save a backup for rollback
            _backup.Load(_destinationFile);

            XmlDocument updDoc = new XmlDocument();
            updDoc.Load(_sourceFile);

            InstallXml(doc, updDoc);

            if (_changesMade) 
            {
                Context.LogMessage(string.Format("Saving merged changes for \"{0}\"", _destinationFile));
                doc.Save(_destinationFile); 
            }
            else
            {
                Context.LogMessage(string.Format("No changes found for \"{0}\"", _destinationFile));
            }

            doc = null;
        }

        /// <summary>
        /// Updates or replaces xml elements with attributes matching the identifier “key” or “path”.
        /// </summary>
        /// <param name="xml">XmlDocument that will be updated with the XmlDocument</param>
        /// <param name="xmlUpdate">XmlDocument that holds the merge instructions</param>
        internal void InstallXml(XmlDocument xml, XmlDocument xmlUpdate)
        {
            XmlMerge xmlMerger = new XmlMerge();
            xmlMerger.IdentityAttributes.Add("key");
            xmlMerger.IdentityAttributes.Add("path");
            xmlMerger.IdentityAttributes.Add("name");

            Version requiredRuntime;
            Version installedRuntime;
            foreach (XmlNode chunk in xmlUpdate.DocumentElement.ChildNodes)
            {
                // Should we skip this chunk?
                if (chunk.Attributes?["requiredRuntime"] != null)
                {
                    requiredRuntime = new Version(chunk.Attributes["requiredRuntime"].Value);
                    try
                    {
                        // The latest installed framework is tried first; if that lookup fails, the
                        // running framework version is used.
                        installedRuntime = FrameworkInterop.GetLatestFrameworkVersion();
                    }
                    catch (Exception ex)
                    {
                        Context.LogMessage(string.Format("Failed to discover latest runtime version, using current version instead [{0}]", ex.Message));
                        installedRuntime = FrameworkInterop.FrameworkVersion;
                    }

                    // For example, requiredRuntime "4.0" against an installed 2.0.50727 skips the
                    // chunk, while equal versions keep it.
                    if (requiredRuntime > installedRuntime)
                        continue; // skip this chunk
                }

                // Chunk names are compared ignoring case, and any other element is ignored.
                // SkipExisting is set again for every chunk because all chunks share one merger.
                if (chunk.LocalName.Equals("add", StringComparison.InvariantCultureIgnoreCase))
                {
                    xmlMerger.SkipExisting = true; // Don't replace elements already in the file if in add mode
                    xmlMerger.MergeNodesRecursive(chunk.ChildNodes, xml.DocumentElement, "");
                    // _changesMade is set for any add, set or remove chunk, even one that changed nothing.
                    _changesMade = true;
                }
                else if(chunk.LocalName.Equals("set", StringComparison.InvariantCultureIgnoreCase))
                {
                    xmlMerger.SkipExisting = false;
                    xmlMerger.MergeNodesRecursive(chunk.ChildNodes, xml.DocumentElement, "");
                    _changesMade = true;
                }
                else if (chunk.LocalName.Equals("remove", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A remove chunk must have a path attribute; without one, this line throws.
                    xmlMerger.DeleteByPath(chunk.Attributes["path"].Value, xml.DocumentElement);
                    _changesMade = true;
                }
            }
        }


        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);

            // Writes back the file as it was read before the merge, undoing every chunk that was
            // applied.
            if (_changesMade)
                _backup.Save(_destinationFile);
        }
    }
}
