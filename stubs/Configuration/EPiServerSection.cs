// Stand-in for the product's configuration section (the "episerver" section WebConfigInstaller
// edits): only the members the installer reaches, plus two ordinary site settings.
using System.Configuration;
using System.Xml;

namespace EPiServer.Configuration
{
	public class EPiServerSection : ConfigurationSection
	{
		[ConfigurationProperty("virtualPath")]
		public VirtualPathElement VirtualPathSettings
		{
			get { return (VirtualPathElement)this["virtualPath"]; }
		}

		[ConfigurationProperty("sites")]
		[ConfigurationCollection(typeof(SiteElement), AddItemName = "site")]
		public SiteElementCollection Sites
		{
			get { return (SiteElementCollection)this["sites"]; }
		}
	}

	public class VirtualPathElement : ConfigurationElement
	{
		[ConfigurationProperty("providers")]
		public ProviderSettingsCollection Providers
		{
			get { return (ProviderSettingsCollection)this["providers"]; }
		}

		private VirtualPathElement _source;

		/// <summary>
		/// Mono's ProviderSettings neither copies its parameters into the element that is saved nor
		/// writes them, so the providers of the element being saved are written here, each with its
		/// parameters.
		/// </summary>
		protected override void Unmerge(ConfigurationElement sourceElement, ConfigurationElement parentElement, ConfigurationSaveMode saveMode)
		{
			base.Unmerge(sourceElement, parentElement, saveMode);
			_source = (VirtualPathElement)sourceElement;
		}

		protected override bool SerializeElement(XmlWriter writer, bool serializeCollectionKey)
		{
			if (writer == null)
				return base.SerializeElement(writer, serializeCollectionKey);
			writer.WriteStartElement("providers");
			foreach (ProviderSettings provider in (_source ?? this).Providers)
			{
				writer.WriteStartElement("add");
				writer.WriteAttributeString("name", provider.Name);
				writer.WriteAttributeString("type", provider.Type);
				foreach (string key in provider.Parameters)
					writer.WriteAttributeString(key, provider.Parameters[key]);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			return true;
		}
	}

	public class SiteElementCollection : ConfigurationElementCollection
	{
		public override ConfigurationElementCollectionType CollectionType
		{
			get { return ConfigurationElementCollectionType.BasicMap; }
		}

		protected override string ElementName
		{
			get { return "site"; }
		}

		protected override ConfigurationElement CreateNewElement()
		{
			return new SiteElement();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((SiteElement)element).ApplicationId;
		}
	}

	public class SiteElement : ConfigurationElement
	{
		[ConfigurationProperty("applicationId", IsRequired = true)]
		public string ApplicationId
		{
			get { return (string)this["applicationId"]; }
			set { this["applicationId"] = value; }
		}

		[ConfigurationProperty("siteSettings")]
		public SiteSettingsElement SiteSettings
		{
			get { return (SiteSettingsElement)this["siteSettings"]; }
		}
	}

	public class SiteSettingsElement : ConfigurationElement
	{
		[ConfigurationProperty("siteDisplayName", DefaultValue = "")]
		public string SiteDisplayName
		{
			get { return (string)this["siteDisplayName"]; }
			set { this["siteDisplayName"] = value; }
		}

		[ConfigurationProperty("pageStartId", DefaultValue = 1)]
		public int PageStartId
		{
			get { return (int)this["pageStartId"]; }
			set { this["pageStartId"] = value; }
		}
	}
}
