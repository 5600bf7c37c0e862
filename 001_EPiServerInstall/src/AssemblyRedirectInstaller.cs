/*
 * Adds a bindingRedirect to a runtime configuration XML file for a strong-named assembly, so that
 * any version with the same major number binds to the installed version. Install first gets the
 * assembly name, reading it from the file when only a path was given. It skips the work when no
 * config path is set or the assembly has no public key token. Otherwise it finds or creates the
 * dependentAssembly entry, replaces its redirects and saves the file. _oldXml and _xmlSaved record
 * what Install changed, and Rollback uses them to restore or remove the entry.
 */
using System;
using Microsoft.Win32;
using System.Xml;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Configuration.Install;
using ElektroPost.Win32;

namespace EPiServer.Install
{
	/// <summary>
	/// This class performs an Assembly Redirection of a strongly named assembly in the runtime config
	/// </summary>
	public class AssemblyRedirectInstaller : Installer
	{
		private string _sourceFile;
		private string _runtimeConfig;
		/// <summary>
		/// Inner XML of the matched dependentAssembly before Install changed it; it stays empty
		/// when Install created the element, and Rollback reads that as "remove the element".
		/// </summary>
		private string _oldXml;
		/// <summary>
		/// Set only after the changed configuration has been saved, so Rollback touches the file
		/// only when Install actually wrote it.
		/// </summary>
		private bool _xmlSaved;
		private AssemblyName _sourceAss;

		public AssemblyRedirectInstaller( string runtimeConfig, string sourceFile )
		{
			this._sourceFile = sourceFile;
			this._sourceAss = null;
			this._runtimeConfig = runtimeConfig;
			this._oldXml = string.Empty;
			this._xmlSaved = false;
		}

		/// <summary>
		/// With the name supplied here, _sourceAss is already set, so Install reads no file.
		/// </summary>
		public AssemblyRedirectInstaller( string runtimeConfig, AssemblyName sourceAss, AssemblyName destinationAss )
		{
			this._sourceFile = string.Empty;
			this._sourceAss = sourceAss;
			this._runtimeConfig = runtimeConfig;
			this._oldXml = string.Empty;
			this._xmlSaved = false;
		}
		
		public override void Install(System.Collections.IDictionary savedState)
		{
			base.Install (savedState);
			// Only the file-based constructor leaves this null; the name, version and public key
			// token are then read from the file's assembly metadata.
			if( this._sourceAss == null )
				this._sourceAss = AssemblyName.GetAssemblyName( this._sourceFile );

			// With a null or empty config path nothing is written and _xmlSaved stays false, so
			// Rollback does nothing either.
			if( this._runtimeConfig != null && this._runtimeConfig != string.Empty )
			{
				// Entries are matched on the public key token, so an assembly without one is
				// logged and skipped.
				if( this._sourceAss.GetPublicKeyToken() == null || this._sourceAss.GetPublicKeyToken().Length == 0 )
				{
					this.Context.LogMessage( string.Format("Skipping assembly redirect for {0} since it has no strong name", this._sourceAss.Name) );
					return;
				}
				
				this.Context.LogMessage( string.Format("Performing assembly redirect for {0}", this._sourceAss.Name) );
				this.InstallConfigDependencyRedirect();
			}
		}

		public override void Commit(System.Collections.IDictionary savedState)
		{
			base.Commit (savedState);			
		}

		public override void Rollback(System.Collections.IDictionary savedState)
		{
			base.Rollback (savedState);

			if( this._xmlSaved )
			{
				this.Context.LogMessage( string.Format("Performing rollback of assembly redirect for {0}", this._sourceAss.Name) );
				PerformConfigDependencyRollback();
			}
		}

		/// <summary>
		/// Renders each byte as two lowercase hex digits, e.g. bytes 0xB7, 0x7A give "b77a"; this
		/// form is written into publicKeyToken and compared in GetIdNode.
		/// </summary>
		private string ByteArrayToString( byte[] bytes )
		{
			string res = string.Empty;
			foreach( byte val in bytes )
			{
				res += string.Format("{0:x2}", val);
			}
			return res;
		}

		private void PerformConfigDependencyRollback()
		{
			XmlDocument xml = new XmlDocument();
			// With no resolver, loading fetches no external DTDs or entities.
			xml.XmlResolver = null;
			xml.Load( this._runtimeConfig );
			XmlNamespaceManager nsmgr = new XmlNamespaceManager( xml.NameTable );
			nsmgr.AddNamespace("ms","urn:schemas-microsoft-com:asm.v1");

			// The entry is looked up again by name and token because the document is reloaded from
			// disk here.
			XmlNode idNode = this.GetIdNode( nsmgr, xml );
			// An empty _oldXml means Install created this dependentAssembly, so the whole element
			// is removed from assemblyBinding; otherwise its children are put back from the saved
			// text.
			if( this._oldXml == string.Empty )
			{
				// this dependency didn't exist before
				idNode.ParentNode.ParentNode.RemoveChild( idNode.ParentNode );
			}
			else
			{
				idNode.ParentNode.InnerXml = this._oldXml;
			}
			xml.Save( this._runtimeConfig );
			xml = null;
		}

		private void InstallConfigDependencyRedirect()
		{
			XmlDocument xml = new XmlDocument();
			xml.XmlResolver = null;
			xml.Load( this._runtimeConfig );
			XmlNamespaceManager nsmgr = new XmlNamespaceManager( xml.NameTable );
			nsmgr.AddNamespace("ms","urn:schemas-microsoft-com:asm.v1");

			XmlNode idNode = this.GetIdNode( nsmgr, xml );
			// With no matching assemblyIdentity, the path down to a new dependentAssembly is built
			// and its identity node returned, and _oldXml stays empty.
			if( idNode == null )
			{
				// create dependency
				idNode = this.BuildDependentAssembly( this._sourceAss, xml, nsmgr );
			}
			else
			{
				// Captures the entry's children before RedirectVersion alters them, so Rollback
				// can restore them.
				this._oldXml = idNode.ParentNode.InnerXml;
			}
			
			// redirect version
			this.RedirectVersion( this._sourceAss.Version, idNode.ParentNode, xml, nsmgr );
			// save changes
			xml.Save( this._runtimeConfig );
			this._xmlSaved = true;
			xml = null;
		}

		private void RedirectVersion( Version newVer, XmlNode node, XmlDocument xml, XmlNamespaceManager nsmgr )
		{
			// Created in the same namespace as assemblyBinding, so that GetIdNode's ms: prefixed
			// paths also match it.
			XmlNode redir = xml.CreateNode( XmlNodeType.Element, "bindingRedirect", "urn:schemas-microsoft-com:asm.v1" );
			XmlAttribute oldVersionAttribute = xml.CreateAttribute("oldVersion");
			XmlAttribute newVersionAttribute = xml.CreateAttribute("newVersion");
			newVersionAttribute.Value = newVer.ToString();
			oldVersionAttribute.Value = $"{newVer.Major}.0.0.0-{newVer.Major}.65535.65535.65535";
			redir.Attributes.Append( oldVersionAttribute );
			redir.Attributes.Append( newVersionAttribute );
		
			// Existing redirects for this assembly are removed, leaving only the new one. They are
			// copied out first, since a removal would end the walk over the live node list.
			XmlNodeList redirectNodes = node.SelectNodes( "ms:bindingRedirect", nsmgr );
			foreach( XmlNode oldnode in redirectNodes.Cast<XmlNode>().ToList() )
				oldnode.ParentNode.RemoveChild( oldnode );

			// Appended after the removals, so the entry ends with exactly one bindingRedirect.
			node.AppendChild( redir );
		}

		private XmlNode BuildDependentAssembly( AssemblyName ass, XmlDocument xml, XmlNamespaceManager nsmgr )
		{
			XmlNode tmp;
			XmlNode root;
			// Each level of configuration/runtime/assemblyBinding is reused if it exists and
			// created only when missing. configuration and runtime have no namespace and
			// assemblyBinding is namespaced, matching the XPath in GetIdNode.
			if( (tmp=xml.SelectSingleNode("/configuration")) == null )
			{
				xml.AppendChild( tmp = xml.CreateNode( XmlNodeType.Element, "configuration", null ) );
			}

			XmlNode node;
			if( (node=xml.SelectSingleNode("/configuration/runtime")) == null )
			{
				tmp.AppendChild( node = xml.CreateNode( XmlNodeType.Element, "runtime", null ) );
			}

			if( (root=xml.SelectSingleNode("/configuration/runtime/ms:assemblyBinding", nsmgr )) == null )
			{
				node.AppendChild( root = xml.CreateNode(
					XmlNodeType.Element, 
					"assemblyBinding", 
					"urn:schemas-microsoft-com:asm.v1" ) 
					);
			}

			XmlNode dependentAssembly;
			// A new dependentAssembly is appended unconditionally, so this is called only after
			// GetIdNode found no match.
			root.AppendChild( dependentAssembly = xml.CreateNode( 
				XmlNodeType.Element, 
				"dependentAssembly", 
				"urn:schemas-microsoft-com:asm.v1" ) 
				);
				
			XmlNode idNode;
			idNode = xml.CreateNode( XmlNodeType.Element, "assemblyIdentity", "urn:schemas-microsoft-com:asm.v1" );
			XmlAttribute attName = xml.CreateAttribute( "name" );
			XmlAttribute attToken = xml.CreateAttribute( "publicKeyToken" );
			XmlAttribute attCulture = xml.CreateAttribute( "culture" );
			attName.Value = ass.Name;
			attToken.Value = this.ByteArrayToString( ass.GetPublicKeyToken() );
			// The invariant culture has an empty name; it and neutral cultures are both written as
			// "neutral".
			if( ass.CultureInfo.IsNeutralCulture || ass.CultureInfo.Name == string.Empty )
				attCulture.Value = "neutral";
			else
				attCulture.Value = ass.CultureInfo.Name;

			idNode.Attributes.Append( attName );
			idNode.Attributes.Append( attToken );
			idNode.Attributes.Append( attCulture );

			dependentAssembly.AppendChild( idNode );
			return idNode;
		}

		/// <summary>
		/// Returns the first assemblyIdentity whose name and token match, or null; Install and
		/// Rollback both use it, so they address the same entry.
		/// </summary>
		private XmlNode GetIdNode(XmlNamespaceManager nsmgr, XmlDocument xml)
		{
			// The stored token is lowercased before it is matched, so an entry that writes the token
			// in uppercase is found too.
			return xml.SelectSingleNode( string.Format(
				"/configuration/runtime/ms:assemblyBinding/ms:dependentAssembly/ms:assemblyIdentity[translate(@publicKeyToken,\"ABCDEF\",\"abcdef\")=\"{0}\" and @name=\"{1}\"]",
				this.ByteArrayToString( this._sourceAss.GetPublicKeyToken() ),
				this._sourceAss.Name ), 
				nsmgr );
		}
	}
}
