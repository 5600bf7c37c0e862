// Plain stand-in for the IIS metabase (IIS is not rebuilt). Sites live in one XML file named by the
// METABASE_FILE environment variable (default: metabase.xml in the temp folder):
// <metabase><site instance="1"><dir name="ROOT"><property name="Path"><value>...</value></property>
// <dir name="sub">...</dir></dir></site></metabase>
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ElektroPost.Win32.Metabase
{
	public class IIsWebServer
	{
		private readonly XmlDocument _doc;
		private readonly int _instance;

		public IIsWebServer(int instance) : this(Load(), instance) { }

		private IIsWebServer(XmlDocument doc, int instance)
		{
			_doc = doc;
			_instance = instance;
		}

		internal static string FileName
		{
			get { return Environment.GetEnvironmentVariable("METABASE_FILE") ?? Path.Combine(Path.GetTempPath(), "metabase.xml"); }
		}

		private static XmlDocument Load()
		{
			XmlDocument doc = new XmlDocument();
			if (File.Exists(FileName))
				doc.Load(FileName);
			else
				doc.AppendChild(doc.CreateElement("metabase"));
			return doc;
		}

		/// <summary>Every site in the metabase file.</summary>
		public static IIsWebServer[] List()
		{
			XmlDocument doc = Load();
			List<IIsWebServer> servers = new List<IIsWebServer>();
			foreach (XmlElement site in doc.DocumentElement.SelectNodes("site"))
				servers.Add(new IIsWebServer(doc, int.Parse(site.GetAttribute("instance"))));
			return servers.ToArray();
		}

		public int Instance
		{
			get { return _instance; }
		}

		/// <summary>The site's anonymous account.</summary>
		public string IUsrAccount
		{
			// A fixed IUSR_ name built from the machine name; in IIS the anonymous account is the
			// site's AnonymousUserName setting, which can name any account.
			get { return "IUSR_" + Environment.MachineName; }
		}

		/// <summary>The site's application (WAM) account.</summary>
		public string IWamAccount
		{
			// Likewise fixed, where IIS reads the application account from the site's WAMUserName
			// setting.
			get { return "IWAM_" + Environment.MachineName; }
		}

		/// <summary>The ROOT directory's Path, or null when the site has no root.</summary>
		public string RootPath
		{
			get
			{
				XmlElement root = (XmlElement)_doc.DocumentElement.SelectSingleNode("site[@instance='" + _instance + "']/dir[@name='ROOT']");
				return root == null ? null : new IIsWebVirtualDir(_doc, root, "ROOT").Path;
			}
		}

		/// <summary>Creates or opens the site and its ROOT virtual directory.</summary>
		public IIsWebVirtualDir CreateRoot()
		{
			XmlElement site = (XmlElement)_doc.DocumentElement.SelectSingleNode("site[@instance='" + _instance + "']");
			if (site == null)
			{
				site = _doc.CreateElement("site");
				site.SetAttribute("instance", _instance.ToString());
				_doc.DocumentElement.AppendChild(site);
			}
			return new IIsWebVirtualDir(_doc, IIsWebDirectory.Child(site, "ROOT", false), "ROOT");
		}

		/// <summary>ROOT's sub-directories that have a Path of their own.</summary>
		public IIsWebVirtualDir[] ListVirtualDirectories()
		{
			List<IIsWebVirtualDir> dirs = new List<IIsWebVirtualDir>();
			foreach (XmlElement dir in _doc.DocumentElement.SelectNodes("site[@instance='" + _instance + "']/dir[@name='ROOT']/dir"))
			{
				IIsWebVirtualDir vdir = new IIsWebVirtualDir(_doc, dir, dir.GetAttribute("name"));
				if (vdir.Path != null)
					dirs.Add(vdir);
			}
			return dirs.ToArray();
		}
	}

	public class IIsWebDirectory
	{
		protected readonly XmlDocument _doc;
		protected readonly XmlElement _element;

		internal IIsWebDirectory(XmlDocument doc, XmlElement element)
		{
			_doc = doc;
			_element = element;
		}

		internal static XmlElement Child(XmlElement parent, string name, bool inherit)
		{
			foreach (XmlElement dir in parent.SelectNodes("dir"))
				if (string.Equals(dir.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase))
					return dir;
			XmlElement created = parent.OwnerDocument.CreateElement("dir");
			created.SetAttribute("name", name);
			// Inherit copies the parent's properties once, when the directory is created, so later
			// changes on the parent never reach the child; in the IIS metabase a child key reads
			// inheritable properties from its parents unless it sets them itself.
			if (inherit)
				foreach (XmlElement property in parent.SelectNodes("property"))
					created.AppendChild(property.CloneNode(true));
			parent.AppendChild(created);
			parent.OwnerDocument.Save(IIsWebServer.FileName);
			return created;
		}

		public IIsWebDirectory CreateDirectory(string path)
		{
			return CreateDirectory(path, false);
		}

		/// <summary>Creates or opens the sub-directory path ("a/b"); a new one copies this directory's properties when inherit is set.</summary>
		public IIsWebDirectory CreateDirectory(string path, bool inherit)
		{
			XmlElement element = _element;
			foreach (string name in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
				element = Child(element, name, inherit);
			return new IIsWebDirectory(_doc, element);
		}

		/// <summary>Sets a property to this one value.</summary>
		public string this[string name]
		{
			get
			{
				// Reads only this directory's own value, so a value that the IIS metabase would
				// inherit from a parent comes back null here.
				XmlNode value = _element.SelectSingleNode("property[@name='" + name + "']/value");
				return value == null ? null : value.InnerText;
			}
			set
			{
				PropertyValues values = Property[name];
				while (values.Count > 0)
					values.Remove(values[0]);
				values.Add(value);
			}
		}

		public PropertyCollection Property
		{
			get { return new PropertyCollection(_element); }
		}

		/// <summary>Writes the whole metabase file.</summary>
		public void Save()
		{
			_doc.Save(IIsWebServer.FileName);
		}
	}

	public class IIsWebVirtualDir : IIsWebDirectory
	{
		private readonly string _name;

		internal IIsWebVirtualDir(XmlDocument doc, XmlElement element, string name) : base(doc, element)
		{
			_name = name;
		}

		public string Name
		{
			get { return _name; }
		}

		public string Path
		{
			get { return this["Path"]; }
			set { this["Path"] = value; }
		}
	}

	public class PropertyCollection
	{
		private readonly XmlElement _dir;

		internal PropertyCollection(XmlElement dir)
		{
			_dir = dir;
		}

		public PropertyValues this[string name]
		{
			get
			{
				XmlElement property = null;
				foreach (XmlElement p in _dir.SelectNodes("property"))
					if (p.GetAttribute("name") == name)
						property = p;
				if (property == null)
				{
					property = _dir.OwnerDocument.CreateElement("property");
					property.SetAttribute("name", name);
					_dir.PrependChild(property);
				}
				return new PropertyValues(property);
			}
		}
	}

	/// <summary>The string values of one property.</summary>
	public class PropertyValues
	{
		private readonly XmlElement _property;

		internal PropertyValues(XmlElement property)
		{
			_property = property;
		}

		public int Count
		{
			get { return _property.ChildNodes.Count; }
		}

		public string this[int index]
		{
			get { return _property.ChildNodes[index].InnerText; }
			set { _property.ChildNodes[index].InnerText = value; }
		}

		public void Add(string value)
		{
			XmlElement element = _property.OwnerDocument.CreateElement("value");
			element.InnerText = value;
			_property.AppendChild(element);
		}

		public void Remove(string value)
		{
			foreach (XmlNode node in _property.ChildNodes)
				if (node.InnerText == value)
				{
					_property.RemoveChild(node);
					return;
				}
		}
	}
}
