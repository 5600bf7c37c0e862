/*
 * Declares the contract for an LDAP connection, which opens a session, authenticates and hands out
 * search objects, and the contract for a search, which exposes Search, Read, Count and
 * DistinguishedName, plus a struct for interop.
 */
using System.Runtime.InteropServices;


namespace Ldap
{
	public interface ILdapConnection
	{

		string Root { get; set; }

		void Open(string host,
			AuthenticationMethod auth,
			string username,
			string password,
			string domain);

		LdapSearch GetSearchObject();
		bool IsMemberOf(string nameToTest, string groupToSearchFor);
		string Authenticate(string logonName, string password);
		string AuthenticateWithBind(string logonName, string password);
		void Dispose();
	}

	public interface ILdapSearch
	{
		LdapConnection Connection { get; set; }
		int Count { get; }
		void Search(string command, LDAP_SCOPE scope, string attributes);
		bool Read();

		string DistinguishedName { get; }
		void Dispose();

	}


	/// <summary>
	/// Struct to represent a BerElement for ldap over ssl communication
	/// </summary>
	internal struct BerElement
	{
		/// <summary>
		/// The single field is marshalled as a pointer to a wide-character string.
		/// </summary>
		[MarshalAs(UnmanagedType.LPWStr)]
		string opaque;
	} ;

}
