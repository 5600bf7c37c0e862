using System.IO;
using System.Reflection;

namespace EPiServer.Install
{
	/// <summary>
	/// Finds the products installed on this machine.
	/// </summary>
	public class InstallPackageManager
	{
		/// <summary>
		/// The product installed in a site folder: its version is the assembly version of
		/// bin\episerver.dll, and empty when there is none.
		/// </summary>
		public static Product CreateMasterProduct( string path )
		{
			Product product = new Product();
			string file = path + @"\bin\episerver.dll";
			product.ProductVersion = File.Exists( file ) ? AssemblyName.GetAssemblyName( file ).Version.ToString() : string.Empty;
			return product;
		}
	}
}
