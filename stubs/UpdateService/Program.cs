// Stand-in for the remote update service behind UpdateManager: answers its five SOAP operations
// (document/literal, wrapped) from a catalog file and serves the files its packages name.
//   mono UpdateService.exe CATALOG.xml     (port: UPDATE_SERVICE_PORT, default 8731; loopback only)
// Catalog: <catalog><product name="..."><version number="..." title="...">
//   <file path="relative/file" installer="File" required="true" />
//   <upgrade from="old version"><file .../></upgrade></version></product></catalog>
// GetLicenseStatus stands in for a licence server and always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using EPiServer.BaseLibrary.IO;
using EPiServer.Install;

class UpdateService
{
	const string Ns = "http://episerver.com/webservices/";
	const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
	static XmlDocument _catalog = new XmlDocument();
	static string _folder, _baseUrl;

	static void Main(string[] args)
	{
		_catalog.Load(args[0]);
		_folder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
		_baseUrl = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("UPDATE_SERVICE_PORT") ?? "8731") + "/";
		var listener = new HttpListener();
		listener.Prefixes.Add(_baseUrl);
		listener.Start();
		Console.WriteLine("Update service on " + _baseUrl);
		while (true)
		{
			HttpListenerContext context = listener.GetContext();
			try
			{
				if (context.Request.HttpMethod == "POST")
					Answer(context);
				else
					ServeFile(context);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				context.Response.StatusCode = 500;
			}
			context.Response.Close();
		}
	}

	static void ServeFile(HttpListenerContext context)
	{
		string file = Path.Combine(_folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
		if (!Path.GetFullPath(file).StartsWith(_folder) || !File.Exists(file))
		{
			context.Response.StatusCode = 404;
			return;
		}
		byte[] bytes = File.ReadAllBytes(file);
		context.Response.ContentLength64 = bytes.Length;
		context.Response.OutputStream.Write(bytes, 0, bytes.Length);
	}

	static void Answer(HttpListenerContext context)
	{
		var request = new XmlDocument();
		request.Load(context.Request.InputStream);
		var ns = new XmlNamespaceManager(request.NameTable);
		ns.AddNamespace("s", Soap);
		ns.AddNamespace("w", Ns);
		XmlElement call = (XmlElement)request.SelectSingleNode("/s:Envelope/s:Body/w:*", ns);
		Product Parameter(string name) => (Product)new XmlSerializer(typeof(Product), new XmlRootAttribute(name) { Namespace = Ns })
			.Deserialize(new XmlNodeReader(call.SelectSingleNode("w:" + name, ns)));

		object result;
		switch (call.LocalName)
		{
			case "GetVersions":
				result = Versions(Parameter("product")).Select(v => ToProduct(v)).ToArray();
				break;
			case "GetUpdates":
				Product asked = Parameter("product");
				result = Versions(asked).Where(v => new Version(v.GetAttribute("number")) > new Version(asked.ProductVersion)).Select(v => ToProduct(v)).ToArray();
				break;
			case "RequestInstall":
				result = Package(Version(Parameter("product")), null);
				break;
			case "RequestUpgrade":
				Product from = Parameter("fromProduct");
				result = Package((XmlElement)Version(Parameter("toProduct"))?.SelectSingleNode("upgrade[@from='" + from.ProductVersion + "']"), Version(Parameter("toProduct")));
				break;
			case "GetLicenseStatus":
				result = LicenseStatus.NotFound;
				break;
			default:
				context.Response.StatusCode = 500;
				return;
		}

		context.Response.ContentType = "text/xml; charset=utf-8";
		using (XmlWriter writer = XmlWriter.Create(context.Response.OutputStream))
		{
			writer.WriteStartElement("soap", "Envelope", Soap);
			writer.WriteStartElement("Body", Soap);
			writer.WriteStartElement(call.LocalName + "Response", Ns);
			new XmlSerializer(result.GetType(), new XmlRootAttribute(call.LocalName + "Result") { Namespace = Ns }).Serialize(writer, result);
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();
		}
	}

	static IEnumerable<XmlElement> Versions(Product product)
	{
		return _catalog.SelectNodes("/catalog/product[@name='" + product.ProductName + "']/version").Cast<XmlElement>();
	}

	static XmlElement Version(Product product)
	{
		return Versions(product).FirstOrDefault(v => v.GetAttribute("number") == product.ProductVersion);
	}

	static Product ToProduct(XmlElement version)
	{
		return new Product
		{
			ProductName = ((XmlElement)version.ParentNode).GetAttribute("name"),
			ProductVersion = version.GetAttribute("number"),
			ReleaseTitle = version.GetAttribute("title")
		};
	}

	/// <summary>The files listed under the element, each with its download URL, size and CRC-32; empty when there is none.</summary>
	static InstallPackage Package(XmlElement files, XmlElement version)
	{
		var package = new InstallPackage { InstallUnits = new InstallUnit[0] };
		if (files == null)
			return package;
		package.InstallProduct = ToProduct(version ?? files);
		package.InstallUnits = files.SelectNodes("file").Cast<XmlElement>().Select(f =>
		{
			var info = new FileInfo(Path.Combine(_folder, f.GetAttribute("path")));
			return new InstallUnit
			{
				DownloadUrl = _baseUrl + f.GetAttribute("path"),
				LocalFile = f.GetAttribute("path"),
				Size = info.Length,
				DownloadCrc32 = Crc32.GetCrc32(info),
				Installer = (InstallerType)Enum.Parse(typeof(InstallerType), f.GetAttribute("installer")),
				Required = f.GetAttribute("required") == "true"
			};
		}).ToArray();
		return package;
	}
}
