using System;
using System.Configuration.Install;
using System.Security;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Security;
using System.Data.SqlClient;

namespace EPiServer.Install
{
	/// <summary>
	/// Type of setup to run.
	/// </summary>
	public enum SetupType
	{
		/// <summary>
		/// Installs EPiServer
		/// </summary>
		Install,
		/// <summary>
		/// Upgrades EPiServer
		/// </summary>
		Upgrade,
		/// <summary>
		/// Installs EPiServer Module
		/// </summary>
		InstallModule
	}
}
