/*
 * Prepares an IIS site root and then applies IIS metabase, NTFS permission and web.config changes
 * read from an XML instruction file. Install creates the site's root virtual directory, plus a
 * subfolder when a root dir is given. SetAccess then loads the XML, replaces tokens such as
 * {RootDir} and the built-in account names, and passes each location element under setup to
 * ConfigureLocation. ConfigureLocation sends each metabase, acl and web.config child to its own
 * handler, which acts on that location's path. Progress goes through Log to the InfoLogged event
 * and to the installer context, to whichever is present.
 */
using System;
using System.Xml;
using System.Configuration;
using System.Configuration.Install;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using ElektroPost;
using ElektroPost.Win32.Metabase;
using ElektroPost.Win32.Security;

namespace EPiServer.Install.Win32SystemSetup
{
    /// <summary>
    /// Performs system setup tasks such as metabase operations, NTFS permissions and file operations.
    /// Instructions are read from an XML file.
    /// </summary>
    public class SystemSetupInstaller : Installer
    {
        string _fileName;
        int _siteInstance;
        /// <summary>
        /// Stored without a trailing backslash, because paths below are built by appending to it.
        /// </summary>
        string _destinationDir;
        /// <summary>
        /// Holds the root dir with every '/' removed, or null when there is none.
        /// </summary>
        string _siteDir;

        /// <summary>
        /// An event thats raised when the installer wants to log a string indicating the current
        /// installation task.
        /// </summary>
        public event EventHandler InfoLogged;

        public SystemSetupInstaller(string fileName, string destinationDir, int siteInstance, string rootDir)
        {
            _fileName = fileName;
            _destinationDir = destinationDir;
            _siteInstance = siteInstance;

            // For example, "/site/" gives "site", while null, "" and "/" all leave _siteDir null;
            // the code treats null as installing at the site root.
            if (rootDir != null && rootDir != string.Empty)
                _siteDir = rootDir.Replace("/", "");
            if (_siteDir == string.Empty)
                _siteDir = null;
            // For example, "C:\web\" becomes "C:\web"; only one trailing backslash is removed.
            if (_destinationDir.EndsWith(@"\"))
                _destinationDir = _destinationDir.Substring(0, _destinationDir.Length - 1);
        }

        /// <summary>
        /// Runs the whole setup without an IDictionary; the override below calls it after the base
        /// installers have run.
        /// </summary>
        public void Install()
        {
            // Create the website where .NET files will be installed
            IIsWebServer iws = new IIsWebServer(_siteInstance);
            // ConfigureIIS opens its own server and root for each metabase element and does not
            // reuse these objects.
            IIsWebVirtualDir dir = iws.CreateRoot();

            // If the "web site" is within a subfolder we also create it
            if (_siteDir != null)
                dir.CreateDirectory(_siteDir);

            SetAccess(iws, dir);
        }

        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);
            Install();
        }

        /// <summary>
        /// The message is formatted for each target and dropped when there is neither an InfoLogged
        /// subscriber nor a Context; the event receives the formatted string as its sender.
        /// </summary>
        private void Log(string s, params object[] format)
        {
            if (InfoLogged != null)
            {
                InfoLogged(string.Format(s, format), EventArgs.Empty);
            }
            if (Context != null)
            {
                Context.LogMessage(string.Format(s, format));
            }
        }

        private void SetAccess(IIsWebServer iws, IIsWebDirectory dir)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(_fileName);

            // For example, _siteDir "site" gives "/site/"; with no subfolder the value is "/".
            string siteRoot = _siteDir == null ? "/" :  "/" + _siteDir + "/";

            // All tokens are replaced in the loaded document before any location is read, so every
            // handler sees the final paths and account names.
            XmlReplace(doc, "{RootDir}", siteRoot);
            XmlReplace(doc, "{IUSR}", iws.IUsrAccount);
            XmlReplace(doc, "{IWAM}", iws.IWamAccount);
            XmlReplace(doc, "{Administrators}", Sids.Admins.CanonicalName);
            XmlReplace(doc, "{Everyone}", Sids.World.CanonicalName);
            XmlReplace(doc, "{Users}", Sids.Users.CanonicalName);

            // Only element children named location directly under setup are used. A document root
            // with no setup child makes this line throw, because SelectSingleNode then returns
            // null.
            foreach (XmlNode node in doc.DocumentElement.SelectSingleNode("setup").ChildNodes)
            {
                string path;
                if (node.NodeType == XmlNodeType.Element && node.Name == "location")
                {
                    // A location with no path attribute gets an empty path, which each handler
                    // treats as the root of the site or of the destination folder.
                    path = node.Attributes["path"] == null ? string.Empty : node.Attributes["path"].Value;

                    ConfigureLocation(path, node.ChildNodes);
                }
            }
        }

        /// <summary>
        /// Only elements whose value, name or path attribute contains the token are matched. On those,
        /// the token is replaced in every attribute, not only value and name. The token is placed
        /// inside the XPath quotes, so a token containing a single quote would break the query.
        /// </summary>
        private void XmlReplace(XmlDocument doc, string replace, string value)
        {
            // The second query runs after the first pass has already rewritten its matches, so
            // elements whose tokens are now gone are not found again.
            XmlNodeList nodes = doc.SelectNodes(".//*[contains(@value, '" + replace + "')]");
            foreach (XmlNode node in nodes)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    attribute.Value = attribute.Value.Replace(replace, value);
                }
            }

            nodes = doc.SelectNodes(".//*[contains(@name, '" + replace + "') or contains(@path, '" + replace + "')]");
            foreach (XmlNode node in nodes)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    attribute.Value = attribute.Value.Replace(replace, value);
                }
            }
        }

        /// <summary>
        /// Children of one location are handled in document order, and each child is compared with
        /// all three names in turn.
        /// </summary>
        private void ConfigureLocation(string path, XmlNodeList nodes)
        {
            if (path != string.Empty)
                Log("=== Configuring location \"{0}\" ===", path);
            else
                Log("=== Configuring root location ===", path);

            foreach (XmlNode node in nodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    // If we are inside the "metabase" node we are going to update the metabase
                    if (node.LocalName == "metabase")
                        ConfigureIIS(path, node);

                    if(node.LocalName == "acl")
                        ConfigureNTFS(node, path);

                    if (node.LocalName == "web.config")
                        ConfigureWebConfig(path, node);
                }
            }
        }

        /// <summary>
        /// Walks from the site root to the subfolder and then to path, creating directories on the
        /// way. It applies the set and collection children to the final directory and saves once at
        /// the end.
        /// </summary>
        private void ConfigureIIS(string path, XmlNode node)
        {
            IIsWebServer iws = new IIsWebServer(_siteInstance);
            IIsWebDirectory dir = iws.CreateRoot();
            
            if (_siteDir != null && _siteDir != "/") dir = dir.CreateDirectory(_siteDir);

            if (path != string.Empty && path != "/")
            {
                // inherit is false when the attribute is missing; a value that bool.Parse cannot
                // read throws.
                dir = dir.CreateDirectory(path, (node.Attributes["inherit"]!= null && bool.Parse(node.Attributes["inherit"].Value)));
            }
 
            // Setting a property?
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    if (child.LocalName == "set")
                    {
                        Log("Setting IIS metabase property \"{0}\" to value \"{1}\"", child.Attributes["name"].Value, child.Attributes["value"].Value);
                        // A plain set writes one property by name and always passes the value as a
                        // string.
                        dir[child.Attributes["name"].Value] = child.Attributes["value"].Value;
                    }

                    if (child.LocalName == "collection")
                    {
                        // Does this collection have the value in our set command?
                        foreach (XmlNode coll in child.ChildNodes)
                        {
                            if (coll.NodeType == XmlNodeType.Element)
                            {
                                bool found = false;
                                string collectionName = child.Attributes["name"].Value;
                                string entryName = coll.Attributes["name"].Value;

                                // Collection entries are strings like "name,value". An entry
                                // matches when it starts with the name followed by a comma, so
                                // name "200" matches "200,5,/err.htm" but not "2000,5,/x.htm". set
                                // rewrites every match, remove deletes every match, and add leaves
                                // existing matches alone.
                                for (int n = 0; n < dir.Property[collectionName].Count; n++)
                                {
                                    if (dir.Property[collectionName][n].ToString().StartsWith(entryName + ","))
                                    {
                                        if (coll.LocalName == "set")
                                        {
                                            string entry = entryName + "," + coll.Attributes["value"].Value;
                                            Log("Setting IIS metabase property \"{0}\" in collection \"{1}\" to value \"{2}\"", entryName, collectionName, entry);
                                            dir.Property[collectionName][n] = entry;
                                        }
                                        if (coll.LocalName == "remove")
                                        {
                                            // The entry that moves into slot n is checked next.
                                            dir.Property[collectionName].Remove(dir.Property[collectionName][n--]);
                                            Log("Removing value \"{0}\" from IIS metabase collection \"{1}\"", entryName, collectionName);
                                        }

                                        found = true;
                                    }
                                }

                                // A set or add that found no matching entry appends "name,value";
                                // a remove that found nothing changes nothing.
                                if (!found && coll.LocalName != "remove")
                                {
                                    string newEntry = entryName + "," + coll.Attributes["value"].Value;
                                    Log("Adding value \"{0}\" to IIS metabase collection \"{1}\"", newEntry, collectionName);
                                    dir.Property[collectionName].Add(newEntry);
                                }
                            }
                        }
                    }
                }
            }

            // All property and collection changes stay pending until this single Save.
            dir.Save();
        }

        private void ConfigureNTFS(XmlNode aclNode, string path)
		{
			try
			{
				// Expands environment variables and the VPP placeholder. When the placeholder
				// needs a missing VPPFolderPath, this acl element is skipped with a log entry and
				// the install is not stopped.
				path = ReplaceVPPFolderPlaceholder(path);
			}
			catch (Exception ex)
			{
				Log("Failed to set up NTFS permissions for {0} [{1}]", path, ex.Message);
				return;
			}

            // A path that already exists as a directory is used as it is; otherwise it is treated
            // as relative to the destination folder, so "App_Data" becomes "C:\web\App_Data".
            string fullPath = Directory.Exists(path) ? path : Path.Combine(_destinationDir, path);

            // Disposed when the method ends, on every path, once all elements are written.
            using SecurityDescriptor sd = SecurityDescriptor.GetFileSecurity(fullPath);
            // The DACL is read once and changed in memory by each child element in turn.
            Dacl dacl = sd.Dacl;
            foreach (XmlNode node in aclNode.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element)
                    continue;

                Sid sid;
                AccessType access = (AccessType)int.MinValue;

                try
                {
                    // An account that cannot be resolved only skips this element, with a log
                    // entry.
                    sid = new Sid(node.Attributes["name"].Value);
                }
                catch
                {
                    Log("User/group \"{0}\" was not found", node.Attributes["name"].Value);
                    continue;
                }
                // Does the Dacl already contain this Sid?
                bool found = false;
                // For set, remove and any other element name, every ACE of the sid is removed
                // before any new ACE is added, so the new rights replace the old ones.
                for (int n = 0; n < dacl.AceCount; n++)
                {
                    if (dacl.GetAce(n).Sid == sid)
                    {
                        if (node.LocalName != "add")
                        {
                            // We are setting a new value
                            dacl.RemoveAces(sid);
                        }
                        found = true;
                        break;
                    }
                }

                // Are we setting or removing the value?
                if (found && node.LocalName == "add")
                {
                    // We don't want to interfere with all manually added values we set here, therefore we 
                    // don't overwrite an existing value
                }
                else
                {
                    // remove, and any element name other than set or add, only clears the sid's
                    // ACEs; set and add grant the mapped rights, which files and subfolders
                    // inherit.
                    if (node.LocalName == "set" || node.LocalName == "add")
                    {
                        // Values are compared ignoring case. An unknown value throws and ends the
                        // whole setup, while an unknown account is only logged.
                        string accessName = node.Attributes["value"].Value.ToLower();
                        if (accessName == "read")
                        {
                            access = AccessType.R | AccessType.ReadExecute;
                            Log("Setting NTFS access rights Read for \"{0}\"", node.Attributes["name"].Value);
                        }
                        else
                            if (accessName == "write")
                            {
                                access = AccessType.W;
                                Log("Setting NTFS access rights Write for \"{0}\"", node.Attributes["name"].Value);
                            }
                            else
                                if (accessName == "change")
                                {
                                    access = (AccessType.ReadExecute | AccessType.W | AccessType.Modify);
                                    Log("Setting NTFS access rights Change for \"{0}\"", node.Attributes["name"].Value);
                                }
                                else
                                    if (accessName == "all")
                                    {
                                        access = AccessType.Full;
                                        Log("Setting NTFS access rights All for \"{0}\"", node.Attributes["name"].Value);
                                    }
                                    else
                                        throw new Exception("Unknown access " + node.Attributes["value"].Value);

                        AceAccessAllowed ace = new AceAccessAllowed(sid, access, AceFlags.ObjectInherit | AceFlags.ContainerInherit);
                        dacl.AddAce(ace);
                    }
                    // The DACL is written after each element that changed it. It is marked
                    // protected, so inheritable entries from the parent folder are not applied to
                    // it.
                    sd.SetDacl(dacl);
                    sd.SetNamedSecurityInfo(fullPath, SE_OBJECT_TYPE.FileObject, SECURITY_INFORMATION.ProtectedDACL | SECURITY_INFORMATION.Dacl);
                }
            }
        }
                		
        /// <summary>
        /// Loads web.config from the destination folder and merges the element's children either
        /// into the document root or into the location element for path. A missing location element
        /// is created, and the file is saved right away.
        /// </summary>
        private void ConfigureWebConfig(string path, XmlNode node)
        {
            XmlMerge merger = new XmlMerge();
            XmlDocument doc = new XmlDocument();
            Log("Merging web.config settings");
            doc.Load(Path.Combine(_destinationDir, "web.config"));
            if (path == null || path == string.Empty)
            {
                merger.MergeNodesRecursive(node.ChildNodes, doc.DocumentElement, "/configuration");
            }
            else
            {
                // For example, path "admin" gives location[@path="admin"], and the merger receives
                // "/configuration/location[@path="admin"]" as its base path.
                string xpath = "location[@path=\"" + path + "\"]";
                XmlNode loc = doc.DocumentElement.SelectSingleNode(xpath);
                if (loc == null)
                {
                    XmlAttribute newAttr = null;
                    XmlElement locationElement = doc.CreateElement("location");
                    loc = locationElement;
                    doc.DocumentElement.AppendChild(locationElement);
                    loc.Attributes.Append(newAttr = doc.CreateAttribute("path"));
                    newAttr.Value = path;
                }
                merger.MergeNodesRecursive(node.ChildNodes, loc, "/configuration/" + xpath);
            }
            doc.Save(Path.Combine(_destinationDir, "web.config"));
        }

        private string ReplaceVPPFolderPlaceholder(string path)
        {
            // Environment variables are expanded first, so a path like "%SystemDrive%\x" is
            // resolved even when it has no placeholder.
            path = Environment.ExpandEnvironmentVariables(path);

            if (!path.Contains("$VPPFOLDERPLACEHOLDER$"))
            {
                return path;
            }

            string vppFolderPath = this.Context.Parameters["VPPFolderPath"];
            if (!string.IsNullOrEmpty(vppFolderPath))
            {
                return path.Replace("$VPPFOLDERPLACEHOLDER$", vppFolderPath);
            }
            else
            {
                // ConfigureNTFS catches this and skips the acl element instead of stopping the
                // install.
                throw new Exception("No virtual path provider folder was specified");
            }
        }
    }
}
