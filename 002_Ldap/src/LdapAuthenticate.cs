using System;
using System.Text;
using log4net;

namespace Ldap
{
	/// <summary>
	/// Summary description for LdapAuthenticate.
	/// </summary>
	internal class LdapAuthenticate
	{
		private enum IdentificationState
		{
			LogonIdentification,
			TryAD,
			TryNDS
		};
		/// <summary>
		/// Searches and compares run on this connection's handle, so it has to be open. Its host
		/// and authentication method are also reused for the bind attempts.
		/// </summary>
		public LdapAuthenticate(LdapConnection conn)
		{
			log.Debug("LdapAuthenticate: Constructor called");
			_authenticated = false;
			_dn = null;
			_conn = conn;
			_authenticateWithBind = true;
		}

		private void ResetLogonNameHandling()
		{
			_authenticated = false;
		}

		public string DistinguishedName
		{
			get
			{
				return _dn;
			}
			set
			{
				if (value != _dn)
				{
					_authenticated = false;
					_dn = value;
				}
			}
		}
		public string LogonName
		{
			get
			{
				return _logonName;
			}
			set
			{
				if (value != _logonName)
				{
					// Another logon name drops the DN found for the previous one.
					_authenticated = false;
					_dn = null;
					_logonName = value;
				}
			}
		}
		public string Password
		{
			set
			{
				if (value != _password)
				{
					_authenticated = false;
					_password = value;
				}
			}
		}
		public LdapConnection Connection
		{
			get
			{
				return _conn;
			}
			set
			{
				_conn = value;
			}
		}
		public bool Authenticate(bool authWithBind, string logonName, string password)
		{
			return Authenticate(authWithBind, null, logonName, password);
		}
		/// <summary>
		/// The values go through the properties, so any change clears the authenticated flag before
		/// the check runs. The logon name is set first, since a new one clears the DN.
		/// </summary>
		public bool Authenticate(bool authWithBind, string distinguishedName, string logonName, string password)
		{
			_authenticateWithBind = authWithBind;
			LogonName = logonName;
			DistinguishedName = distinguishedName;
			Password = password;
			return Authenticate();
		}
		public bool Authenticate()
		{
			log.Debug("Authenticate >");

			//
			// check if this object already contains valid credentials
			//
			if (_authenticated)
			{
				log.Debug("Authenticate: Already authenticated");
				return true;
			}
			//
			// When no DN is given, it must be determined from the logon name
			//
			if (DistinguishedName == null || DistinguishedName.Length == 0)
			{
				// The result is not checked. If no DN is found, bind mode still tries the typed
				// logon name, while compare mode runs with a null DN.
				DetermineDistinguishedNameFromLogonName();
			}
			//
			// The protocol may offer something for us ...
			//
			if (_authenticateWithBind)
			{
				// Bind mode proves the password by opening a second connection under the user's
				// own identity. Compare mode asks the existing connection to compare userPassword.
				return BindWithLogonNameAndDistinguishedName();
			}
			return AuthenticateDistinguishedName();
		}
		//
		// priv functions 
		//
		private bool BindWithLogonNameAndDistinguishedName()
		{
			log.Debug("BindWithLogonNameAndDistinguishedName >");
			// A separate connection keeps the shared connection's bind identity unchanged. It is
			// disposed in the finally block on every path.
			LdapConnection conn = new LdapConnection();
			try
			{
				// First try logon name with simple bind
				try
				{
					string logonName = _logonName;
					string domainName = string.Empty;
					// Check if logon is like: mydomain\myname
					int index = _logonName.IndexOf( "\\" );
					// A backslash at position 0 is not treated as a separator. For example
					// "CORP\jdoe" becomes domain "CORP" and name "jdoe".
					if ( index > 0 )
					{
						logonName = _logonName.Substring( index + 1 );
						domainName = _logonName.Substring( 0, index );
					}

					conn.Open( _conn.Host, _conn.Authentication, logonName, _password, domainName );
				}
				catch(Exception) 
				{
					log.Debug("BindWithLogonNameAndDistinguishedName: Failed to bind with logon name (" + _logonName + ")");
					//
					// We did not succeed yet.
					// Next try distinguished name (if we have it) with simple bind
					//
					if (DistinguishedName == null || DistinguishedName.Length == 0)
					{
						return false;
					}
					else
					{
						log.Debug("BindWithLogonNameAndDistinguishedName: Try to bind with " + DistinguishedName);
						try
						{
							// The second attempt binds with the DN and an empty domain.
							conn.Open(_conn.Host, _conn.Authentication, DistinguishedName, _password, string.Empty);
						}
						catch(Exception)
						{
							log.Debug("BindWithLogonNameAndDistinguishedName: Failed");
							//
							// handle exceptions globally
							// some exceptions can be handled (query the error code to check which),
							// other exceptions should fail
							//
							return false;
						}
					}
				}
			}
			finally
			{
				if (conn != null)
				{
					conn.Dispose();
				}
			}
			log.Debug("BindWithLogonNameAndDistinguishedName: Success");
			return true;
		}
		protected bool AuthenticateDistinguishedName()
		{
			// A mismatch gives false. Any other result code, such as a missing entry, throws
			// LdapException.
			return _conn.Compare(DistinguishedName, "userPassword", _password);
		}
		public virtual bool DetermineDistinguishedNameFromLogonName()
		{
			//
			// do a search for the HRU_ID/DN,
			// several options possible 
			// (name in NDS, name in AD, ...)
			string cmd;
			bool found = false;
			log.Debug("DetermineDistinguishedNameFromLogonName >");
			//
			// If the user enters a fully qualified DN, no search is required,
			// we can assume that the DN is used for authentication
			// Esp. it is used for sspeial constructs like: CN=John Doe,OU=Personal,O=MyCorp
			//
			if (_logonName.IndexOf("=") >= 0)
			{
				log.Debug("DetermineDistinguishedNameFromLogonName: Already given " + _logonName);
				DistinguishedName = _logonName;
				return true;
			}
 			//
			// User name identification contains never '@' or '\\' characters
			//
			else if (_logonName.IndexOf( '@' ) >  0)
			{
				//
				// Typical Active Directory name: MyName@MyDomain.com
				//
				cmd = "(&(userPrincipalName=" + EscapeFilterValue(_logonName) + ")(objectCategory=user))";
				found = SearchSingleUser(cmd);
			}
			else if (_logonName.IndexOf( '\\' ) > 0)
			{
				string pn;
				//
				// Ckeck for MyDomain\myName
				//
				pn = _logonName.Substring( _logonName.IndexOf( '\\' ) + 1 );
				cmd = "(&(sAMAccountName=" + EscapeFilterValue(pn) + ")(objectCategory=user))";
				found = SearchSingleUser(cmd);
			}
			else if (_logonName.IndexOf( '/' ) > 0)
			{
				string pn;
				//
				// Check for MyDomain/myName
				//
				pn = _logonName.Substring( _logonName.IndexOf( '/' ) + 1 );
				cmd = "(&(sAMAccountName=" + EscapeFilterValue(pn) + ")(objectCategory=user))";
				found = SearchSingleUser(cmd);
			}
			//
			// NDS
			//
			else if (_logonName.IndexOf('.') >= 0)
			{
				found = SearchNdsUser(_logonName);
			}
			// If a branch did not find exactly one user, the full logon name falls through to the
			// cn/uid search below.
			if (found)
			{
				log.Debug("DetermineDistinguishedNameFromLogonName: Success");
				return true;
			}
			//
			// Final try: search in any naming attribute.
			//
			// There is a difference between eDirectory and ADS:
			// While in eDir both wildcard searches only take place in 'obvious' directions (from left)
			// (name and all name.*),
			// in ADS the wildcards are active at all three positions
			// Thus the search string is different!
			 
			log.Debug("DetermineDistinguishedNameFromLogonName: Fallback to simple search for cn");
			//
			// Some servers (ADS) understand a single '+' as AND operator, others (eDir) not
			// Furthermore: the pattern !(objectClass=computer) is not allowed on AD (Novel's doc!)
			//
			cmd = "(&(|(cn=" + EscapeFilterValue(_logonName) + ")(uid=" + EscapeFilterValue(_logonName) + "))(objectClass=person))";
			return SearchSingleUser(cmd);
		}
		private bool SearchSingleUser(string cmd)
		{
			log.Debug("SearchSingleUser >");
			log.Debug("SearchSingleUser: Search expression is " + cmd);
			//
			// Do the search
			//
			// Attention: this following search may fail
			// if a non-DS-searchbase (RootDSE: objectClass, [subschemaSubentry]) is entered
			// 
			using(LdapSearch search = _conn.GetSearchObject())
			{
				// Ambiguous names are refused: two or more hits count as a failure, just like zero
				// hits.
				search.Search(cmd, new string[] {"objectClass", null});
				//
				// Did we find exactly _one_ object?
				//
				if (search.Count != 1)
				{
					log.Debug("SearchSingleUser: Failed");
					return false;
				}
				else
				{
					// Read positions the search on the entry, which must happen before its DN can
					// be read.
					search.Read();
					DistinguishedName = search.DistinguishedName;
					log.Debug("SearchSingleUser: Success - DN is " + DistinguishedName);
				}
			}
			return true;
		}
		private bool SearchNdsUser(string logonName)
		{
			char[] delimiters = {'.'};
			string[] nameParts;
			log.Debug("SearchNdsUser >");
			using(LdapSearch search = _conn.GetSearchObject())
			{
				// One leading and one trailing dot are stripped, so ".jdoe.sales.corp." becomes
				// "jdoe.sales.corp".
				if (logonName.StartsWith("."))
				{
					logonName = logonName.Substring(1);
				}
				if (logonName.EndsWith("."))
				{
					logonName = logonName.Substring(0, logonName.Length - 1);
				}
				// Both sides are lowercased, so the component comparison below ignores case.
				nameParts = logonName.ToLower().Split(delimiters);
				// Only the first name part goes into the server filter. The remaining parts are
				// checked against each hit's DN.
				string cmd = "(&(cn=" + EscapeFilterValue(nameParts[0]) + ")(objectClass=person))";
				log.Debug("SearchNdsUser: Search command " + cmd);
				search.Search(cmd, new string[] {"objectClass"});				
				if (search.Count == 0)
				{
					log.Debug("SearchNdsUser: Failed");
					return false;
				}
				//
				// There may be multiple 'hits' that match on CN
				// All search results contain the given string
				// We compare the following way:
				// 'abc.def.xyz'-string will match only in DNs
				// O=...,OU=...,CN=abc,OU=def,...,OU=xyz
				// Use separator '.'
				while(search.Read())
				{
					string dn = search.DistinguishedName;
					string[] dnParts;
					dnParts = dn.ToLower().Split(',');			

					// The DN must have as many components as the dotted name, matched in the same
					// order. For example "jdoe.sales.corp" matches "cn=jdoe,ou=sales,o=corp". A
					// component without '=' is not compared.
					if (dnParts.Length == nameParts.Length)
					{
						bool allMatch = true;
						for(int i = 0; i < dnParts.Length; i++)
						{
							// check XY=value part of distinguished name part
							int pos = dnParts[i].IndexOf('=');
							if (pos >= 0)
							{
								if (dnParts[i].Substring(pos+1) != nameParts[i])
								{
									log.Debug("SearchNdsUser: Mismatch at component " + i);
									allMatch = false;
									break;
								}
							}
						}
						if (allMatch)
						{
							// The first hit that matches wins, and any later hits are not
							// examined.
							DistinguishedName = dn;
							log.Debug("SearchNdsUser: Success " + dn);
							return true;
						}
					}
				}
			}
			log.Debug("SearchNdsUser: Failed");
			return false;
		}	

		/// <summary>Escape a value for use inside an LDAP search filter</summary>
		private static string EscapeFilterValue(string value)
		{
			// Backslash, '*', '(', ')' and NUL are written as \ plus two hex digits, so "a*(b)"
			// becomes "a\2a\28b\29". A null input returns null.
			if (value == null)
			{
				return null;
			}
			StringBuilder escaped = new StringBuilder(value.Length);
			foreach (char ch in value)
			{
				switch (ch)
				{
					case '\\':
						escaped.Append("\\5c");
						break;
					case '*':
						escaped.Append("\\2a");
						break;
					case '(':
						escaped.Append("\\28");
						break;
					case ')':
						escaped.Append("\\29");
						break;
					case '\0':
						escaped.Append("\\00");
						break;
					default:
						escaped.Append(ch);
						break;
				}
			}
			return escaped.ToString();
		}

		//
		// Data, validae entries
		//
		private bool _authenticateWithBind;
		private bool _authenticated;
		private string _dn;
		private string _logonName;
		private string _password;

		private LdapConnection _conn;
		//
		// For doccumentation and logging
		//
		private static readonly ILog log = LogManager.GetLogger(typeof(LdapConnection));
	}
}
