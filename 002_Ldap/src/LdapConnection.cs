using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Collections;
using System.Globalization;
using log4net;
using System.Web;
using System.Web.Caching;

namespace Ldap
{
	/// <summary>
	/// LdapConnection establishes andmanages a connection to an LDAP server
	/// </summary>
	public class LdapConnection: ILdapConnection, IDisposable
	{
		/// <summary>
		/// For documentation and logging
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(typeof(LdapConnection));

		/// <summary>
		/// Every cached membership list depends on this key, so removing it evicts all of them at
		/// once.
		/// </summary>
		private const string _rootCacheKey = "LdapperCacheRoot";
		/// <summary>
		/// Attribute containing DNs for which user is a member of
		///
		/// Both defined attributes (ADS uses the first, eDir the second)
		/// see: http://msdn.microsoft.com/library/default.asp?url=/library/en-us/netdir/adschema/a-memberof.asp
		/// and: http://developer.novell.com/ndk/doc/titled/nls401/NLSAT_EN/NLS_LDAPATRBS.HTM
		/// </summary>
		private const string _activeDirectoryGroupAttribute = "memberOf";
		private const string _eDirectoryGroupAttribute = "groupMembership";
		private static readonly string[] _emptyGroupList = new string[0];
		/// <summary>
		/// This is in minutes. The actual lifetime is 60 + key.Length % 16, which gives 60 to 75
		/// minutes. For example a 37-character key lives 65 minutes.
		/// </summary>
		private static int _minCacheTimeout = 60;

		private string _host;
		private string _bindRoot;
		private IntPtr _ldapHandle;
		private AuthenticationMethod _authentication;
		private NetworkCredential _credential;

		public LdapConnection()
		{
			log.Info("Enter Constructor");
			_ldapHandle = IntPtr.Zero;
			_host = null;
			_authentication = AuthenticationMethod.LDAP_AUTH_SIMPLE;
			_bindRoot = null;
			_credential = new NetworkCredential();

			// ASP.NET removes an entry at once if the cache key it depends on is missing. The root
			// key therefore has to exist before StoreInCache runs.
			if (ReadFromCache(_rootCacheKey) == null)
			{
				HttpRuntime.Cache[_rootCacheKey] = _rootCacheKey;
			}
		}
		/// <summary>
		/// Releases the native handle when Dispose was never called.
		/// </summary>
		~LdapConnection()
		{
			log.Info("Dispose called");
			Close();
		}
		public IntPtr Handle{ get {return _ldapHandle;}}
		public string Root{ get {return _bindRoot;} set{ _bindRoot = value; } }
		public string Host { get { return _host; } }
		public AuthenticationMethod Authentication { get { return _authentication; } }

/// <summary>
///  Constructors and connection handling
/// </summary>
		public void Open()
		{
			// The password is left out of the log line.
			log.Debug(String.Format(
				"Host: {0}, Authentication method: {1}, User: {2}, Domain: {3}", 
				Host, 
				(_authentication & AuthenticationMethod.LDAP_AUTH_MASK).ToString(), 
				_credential.UserName,
				_credential.Domain));
			// Init throws if a handle is still open, so reopening requires a Close first.
			Init();
			// Set protocol to V3
			UInt32 protocolVersion = 3;
			// The protocol version is set before any bind. Its result code is ignored.
			LdapAPI.ldap_set_option (_ldapHandle, LDAP_OPTION.LDAP_OPT_PROTOCOL_VERSION, ref protocolVersion);
			//
			// Try to bind to LDAP directory
			//
			try
			{
				// Only the bits under LDAP_AUTH_MASK choose the bind type. The SSL flag is read
				// separately in Init.
				switch(_authentication & AuthenticationMethod.LDAP_AUTH_MASK)
				{
					case AuthenticationMethod.LDAP_AUTH_SIMPLE:
						SimpleBind(_credential.UserName, _credential.Password);
						break;
					case AuthenticationMethod.LDAP_AUTH_EXTERNAL:
					case AuthenticationMethod.LDAP_AUTH_NEGOTIATE:
					case AuthenticationMethod.LDAP_AUTH_NTLM:
					case AuthenticationMethod.LDAP_AUTH_DIGEST:
						Bind(_credential, _authentication);
						break;
					default:
						throw new LdapException(
							string.Format("Authentication method {0} not supported",
							Enum.GetName(typeof(AuthenticationMethod), ((uint)_authentication & 0xff))));
				}
			}
			catch (LdapException)
			{
				// On a bind failure the handle is released so the object can be opened again.
				// Other exception types propagate without this Close.
				Close();
				throw;
			}
			log.Info("Open successful");
		}
		public void Open(string host)
		{
			_host = host;
			Open();
		}
		
		public void Open(string host, AuthenticationMethod auth, NetworkCredential credential)
		{
			_host = host;
			_authentication = auth;
			_credential = credential;
			Open();
		}
		
		public void Open(string host, AuthenticationMethod auth, string username, string password, string domain)
		{
			_host = host;
			_authentication = auth;
			_credential = new NetworkCredential(username, password, domain);
			Open();
		}
		public LdapSearch GetSearchObject()
		{
			return new LdapSearch(this);
		}
		public bool IsMemberOf(string nameToTest, string groupToSearchFor)
		{
			// A null name or a null group always gives false without contacting the server.
			if (nameToTest == null || groupToSearchFor == null)
			{
				return false;
			}

			log.Info("Is " + nameToTest + 	" member of " + groupToSearchFor);

			//
			// Non-structural groups: For AD forest environment
			// It is required to check if a user an OU-based group
			//
			// Avoid extra search in most cases
			//
			if (nameToTest.EndsWith(groupToSearchFor))
			{
				// This is a case-sensitive suffix test, and it only applies to OU or O containers.
				// For example "cn=jdoe,ou=sales,o=corp" is a member of "ou=sales,o=corp".
				if(groupToSearchFor.ToLower().StartsWith("ou=") || groupToSearchFor.ToLower().StartsWith("o="))
				{
					log.Info("Found structural match");
					return true;
				}
			}

			//
			// Get all groups the client's name is a member of
			// then test all groups if requested for the name in question
			// and recurse into groups that do not match
			//
			// recursive=true means:	True
			// but there may be return at each level (check only last sub-containment) -> False on first match
			// 
			_testedGroupNames = new Hashtable(40);
			bool retVal = IsMemberOf(nameToTest, groupToSearchFor, true);
			if (retVal)
			{
				log.Info("IsMemberOf: True");
				return true;
			}
			else
			{
				log.Info("IsMemberOf: False");
				return false;
			}
		}

		///
		/// Caching for MemberInGroups
		/// 
		private void StoreInCache(string key, object val)
		{
			// This is an absolute expiry with no sliding window. The dependency on the root key
			// lets ClearCache drop the entry.
			HttpRuntime.Cache.Insert(key, val, new CacheDependency(null, new string[]{_rootCacheKey}), DateTime.Now.AddMinutes(_minCacheTimeout + key.Length % 16), TimeSpan.Zero);
		}
		private object ReadFromCache(string key)
		{
			return HttpRuntime.Cache[key];
		}
		public static void ClearCache()
		{
			// After removal, the next LdapConnection constructor recreates the root key. Until
			// then, entries stored in the meantime are evicted immediately.
			HttpRuntime.Cache.Remove(_rootCacheKey);
		}
		private Hashtable _testedGroupNames = new Hashtable(40);
		public bool IsMemberOf(string nameToTest, string groupToSearchFor, bool isRecursive)
		{
			// Disposing the pushed context pops it on every exit from the block, including the
			// early returns.
			using (log4net.NDC.Push(nameToTest + "|")) // push name into Nested Diagnostics Context for log4net to print
			{
				//
				// Non-structural groups: For an AD forest environment
				// It is required to check if a user an OU-based group
				//
				log.Debug("Is " + nameToTest + 	" member of " + groupToSearchFor);
				string[] affiliations = MemberInGroups(nameToTest);
				foreach(string groupName in affiliations)
				{
					log.Debug("Found group name " + groupName); 
					// Names are compared without regard to case but otherwise character for
					// character. "CN=Admins,O=Corp" equals "cn=admins,o=corp", but a difference in
					// spacing does not match.
					if (groupName.ToLower(CultureInfo.InvariantCulture) == groupToSearchFor.ToLower(CultureInfo.InvariantCulture))
					{
						log.Debug("Match for " + groupToSearchFor);
						return true;
					}
				}
				//
				// Nothing found, maybe recursive search is necessary
				//
				if (isRecursive)
				{
					// Recursion starts only after none of the direct groups matched at this level.
					foreach(string groupName in affiliations)
					{
						//
						// Avoid endless recursion and redundant search
						//
						// Full recursion check can be done, but since groups are
						// often added to a higher-level group ("Supergroups"), 
						// it looks like the vast majority of recursions are determined
						// in the second and third level.
						// Thus, no check for full cross-search for recursion.
						//
						if (_testedGroupNames.ContainsKey(groupName))
						{
							continue;
						}
						_testedGroupNames.Add(groupName, null);
						log.Debug("Recursion for " + groupName);
						if (IsMemberOf(groupName, groupToSearchFor, isRecursive))
						{
							return true;
						}
					} // foreach - groups of user object	
				}
			} // using notation for needing only one 'Fin' and one 'Pop'
			return false;
		}

		//
		//  Operations on LDAP connection 
		//		
		public string[] MemberInGroups(string nameToTest)
		{
			//
			// First of all, find the groups the user is affiliated with
			//
			// Namespace of cache entries: "Ldapper:" + nameToTest + ":" + Host
			//
			// Every item is only cached for about one hour,
			// Cached items depend on the root query item:
			// when root query is changed, invalidate all values.
			// To store this dependency, the root query is stored
			// as an additional entry.
			// For simplicity and robustness, instead of altering the
			// root query value, it is simply removed with all dependencies
			// (see ClearCache)
			//
			string key = "Ldapper:" + nameToTest + ":" + Host;
			string[] memberGroups = (string[])ReadFromCache(key);
			if (memberGroups != null)
			{
				log.Info("Found membership for " + nameToTest + " in cache");
				return memberGroups;
			}
			string attribute = null;
			bool done = false;
			using(LdapSearch search = GetSearchObject())
			{
				// set to root
				Root = nameToTest;
				try
				{
					// search for groups on root
					search.Search(null, new string[] {_activeDirectoryGroupAttribute, _eDirectoryGroupAttribute}, LDAP_SCOPE.LDAP_SCOPE_BASE);
				}
				catch (LdapException e)
				{
					if(e.LdapErrorCode == LDAP_RETCODE.LDAP_NO_SUCH_OBJECT)
					{
						log.Warn("Object " + nameToTest + " not found");
						// A missing object is cached as an empty list, so repeated checks do not
						// query the server again.
						StoreInCache(key, _emptyGroupList);
						return _emptyGroupList;
					}
					throw;
				}
				// find matching attribute
				while(!done && search.Read())
				{ 
					attribute = search.ReadAttributeName();
					// The first attribute that has one of the two group names is used. The name
					// comparison is case-sensitive.
					done = attribute == _activeDirectoryGroupAttribute || attribute == _eDirectoryGroupAttribute;
				} 
				if (done) // found
				{
					log.Debug("Found " + nameToTest + ", attribute " + attribute);
					memberGroups = search[attribute];
				}
				else
				{
					if (attribute == null)
					{
						log.Warn("No attributes found on " + nameToTest);
					}
					else
					{
						log.Warn("No group attributes found on " + nameToTest);
					}
					memberGroups = _emptyGroupList; // return empty group
				}
				// Empty results are cached as well.
				StoreInCache(key, memberGroups);
			}
			return memberGroups;
		}
		///
		/// Authentication
		///	
		public string Authenticate(string logonName, string password)
			// Takes a logon name (like "jdoe" or "Doe, John") and returns a distinguished name
		{
			LdapAuthenticate authentication = new LdapAuthenticate(this);
			if (authentication.Authenticate(false, logonName, password))
			{
				log.Debug("Success with " + authentication.DistinguishedName);
				return authentication.DistinguishedName;
			}
			log.Debug("Failed for " + logonName);
			return null;
		}
		public string AuthenticateWithBind(string logonName, string password)
		{
			LdapAuthenticate authentication = new LdapAuthenticate(this);

			if (authentication.Authenticate(true, logonName, password))
			{
				log.Debug("Success with " + authentication.DistinguishedName);
				return authentication.DistinguishedName;
			}
			log.Debug("Failed for " + logonName);
			return null;
		}
		///
		/// Basic information retrieval
		///	
		public string DistinguishedName(string logonName)
		{
			// Find the full DN corresponding to a logon name - if name is unique
			LdapAuthenticate authentication = new LdapAuthenticate(this);
			authentication.LogonName = logonName;
			// The DN stays null unless exactly one match is found.
			authentication.DetermineDistinguishedNameFromLogonName();
			return authentication.DistinguishedName;
		}
		public void Close()
		{
			log.Debug("Close");
			// Closing an already closed connection does nothing.
			if (_ldapHandle != IntPtr.Zero)
			{
				LdapAPI.ldap_unbind(_ldapHandle);
				_ldapHandle = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Protected members for LDAP operations
		///
		///  Init, bind, unbind, search, 
		/// </summary>
		protected void Init()
		{
			log.Debug("Enter");
			if (_ldapHandle != IntPtr.Zero)
			{
				throw new LdapException("Init called with a non-zero handle");
			}
			if ((_authentication & AuthenticationMethod.LDAP_USE_SSL) != 0)
			{
				log.Debug("SSL");            
				_ldapHandle = this.SslInit(_host);
				//
				// Activate SSL, ignore error during set). Errors can occur if SSL is already active.
				// see http://developer.novell.com/ndk/doc/ndslib/ldap_enu/data/glabl_options.html
				UInt32 sslMode = LdapAPI.LDAP_OPT_ON;
				// The result is ignored because the option can fail when SSL is already active.
				LdapAPI.ldap_set_option (_ldapHandle, LDAP_OPTION.LDAP_OPT_SSL, ref sslMode);
			}
			else
			{
				_ldapHandle = this.SimpleInit(_host);
			}
			log.Debug("Leave");
		}
		/// <summary>init with SSL</summary>
		public IntPtr SslInit(string host)
		{
			// only SSL port.
			IntPtr ldapHandle = LdapAPI.ldap_sslinit(host, LdapAPI.LDAP_SSL_PORT, LdapAPI.LDAP_OPT_ON);
			if (ldapHandle == IntPtr.Zero)
			{
				throw new LdapException("LdapConnection.SslInit failed");
			}
			return ldapHandle;
		}
		/// <summary>init without SSL</summary>
		public IntPtr SimpleInit(string host)
		{
			// no ssl -- non-secure port
			IntPtr ldapHandle = LdapAPI.ldap_init(host, LdapAPI.LDAP_PORT);
			if (ldapHandle == IntPtr.Zero)
			{
				throw new LdapException("LdapConnection.SimpleInit failed");
			}
			return ldapHandle;
		}
		/// <summary>Simple LDAP bind</summary>
		/// <remarks>
		/// Only simple bind is supported, since all other values lead to crashes if an invalid name/password is entered
		/// </remarks>
		public void SimpleBind(string dn, string password)
		{
			// With a non-empty DN, an empty or null password is rejected before any server call.
			// An empty DN is passed to the server as it is.
			if((dn != null) && (dn.Length > 0))
			{
				if ((password == null) || (password.Length == 0))
				{
					throw new LdapException(LDAP_RETCODE.LDAP_INVALID_CREDENTIALS);
				}
			}
			LdapAPI.ThrowOnError(LdapAPI.ldap_simple_bind_s (_ldapHandle, dn, password));
		}
		/// <summary> LDAP bind with user name and host info</summary>
		/// <remarks>
		/// Uses most information, domain not yet.
		/// Only simple bind is supported yet, since all other values lead to crashes if an invalid name/password is entered
		/// </remarks>
		public void Bind(NetworkCredential credential, AuthenticationMethod method)
		{
			Bind(credential.UserName, credential.Password, credential.Domain, method);
		}
		public void Bind(string userName, string password, string domain, AuthenticationMethod method)
		{
			SEC_WINNT_AUTH_IDENTITY identity = new SEC_WINNT_AUTH_IDENTITY(userName, password, domain);
			// Root is sent as the bind DN, and only the method bits of the authentication value
			// are passed.
			LdapAPI.ThrowOnError(LdapAPI.ldap_bind_s (_ldapHandle, Root, identity, method & AuthenticationMethod.LDAP_AUTH_MASK));
		}
		public void UnBind()
		{
			LdapAPI.ThrowOnError(LdapAPI.ldap_unbind (_ldapHandle));
			_ldapHandle = IntPtr.Zero;
		}
		/// <summary>Compare attribute with given value (authentication or checks)</summary>
		public bool Compare(string dn, string attr, string val)
		{
			// Compare reports its outcome through these two codes rather than LDAP_SUCCESS, so
			// ThrowOnError cannot be used here.
			LDAP_RETCODE resultCode = LdapAPI.ldap_compare_s (_ldapHandle, dn, attr, val);
			if(resultCode == LDAP_RETCODE.LDAP_COMPARE_TRUE)
			{
				return true;
			}
			if(resultCode == LDAP_RETCODE.LDAP_COMPARE_FALSE)
			{
				return false;
			}
			throw new LdapException(resultCode);
		}
		/// <summary>Search in directory service</summary>
		/// <remarks>
		/// This search command requires that a ValueFree (and possibly a message free) is called afterwards.  
		/// Use the appropriate method!
		/// </remarks>
		public IntPtr Search(string filter, string[] attributes, bool typeOnly, LDAP_SCOPE scope)
		{	// first set up data
			IntPtr res = IntPtr.Zero;
			LDAP_RETCODE resultCode; 

			// Root is the search base. On success the caller owns res and releases it with
			// MessageFree.
			resultCode = LdapAPI.ldap_search_s(_ldapHandle, Root, scope, filter, attributes, (uint)(typeOnly?1:0), ref res);
			if(resultCode == LDAP_RETCODE.LDAP_SUCCESS)
			{
				return res;
			}
			// A partial result returned with an error is released before the exception is thrown.
			if(res != IntPtr.Zero)
			{
				LdapAPI.ldap_msgfree(res);
			}
			throw new LdapException(resultCode);
		}
		public IntPtr Search(string filter, string[] attributes, LDAP_SCOPE scope)
		{
			return Search(filter, attributes, false, scope);
		}
		public IntPtr Search(string filter, LDAP_SCOPE scope)
		{
			return Search(filter, null, false, scope);
		}
		/// <summary>How often a result set is matching the filter</summary>
		public int CountEntries(IntPtr res)
		{
			if(res == IntPtr.Zero)
			{
				return 0;
			}
			return LdapAPI.ldap_count_entries(_ldapHandle, res);
		}
		public IntPtr FirstEntry(IntPtr res)
		{
			return LdapAPI.ldap_first_entry(_ldapHandle, res);
		}
		public IntPtr NextEntry(IntPtr entry)
		{
			return LdapAPI.ldap_next_entry(_ldapHandle, entry);
		}
		public string FirstAttribute(IntPtr entry, ref IntPtr berptr)  
		{
			IntPtr retVal;
			string name = String.Empty;
			if(entry == IntPtr.Zero)
			{
				throw new LdapException(LDAP_RETCODE.LDAP_PARAM_ERROR);
			}
			// Here we fail if a large number of searches are started.
			// Only an empty attributename string is returned (no exception possible, since resultCode is ignored).  
			retVal = LdapAPI.ldap_first_attribute(_ldapHandle, entry, ref berptr);
			// A zero result ends the attribute walk. The iteration state is released and the
			// reference cleared so the caller cannot release it a second time.
			if(retVal == IntPtr.Zero)
			{
				// if still available: release memory!
				if(berptr != IntPtr.Zero)
				{
					LdapAPI.ber_free(berptr, 0);
					berptr = IntPtr.Zero;
				}
			}
			else
			{
				name = Marshal.PtrToStringUni(retVal);
				MemoryFree(retVal);
			}
			return name;
		}
		public string NextAttribute(IntPtr entry, IntPtr berptr)
		{
			IntPtr retVal = IntPtr.Zero;
			string name = String.Empty;
			if(entry == IntPtr.Zero)
			{
				throw new LdapException(LDAP_RETCODE.LDAP_PARAM_ERROR);
			}
			if(berptr == IntPtr.Zero)
			{
				throw new LdapException(LDAP_RETCODE.LDAP_PARAM_ERROR);
			}
			// Here we fail if a large number of searches are started.
			// Only an empty attributename string is returned (no exception possible, since resultCode is ignored).  
			try
			{
				retVal = LdapAPI.ldap_next_attribute(_ldapHandle, entry, berptr);
			}
			catch(Exception e)
			{
				if(log.IsErrorEnabled) log.Error("Error because of: ", e);
			}
			if(retVal == IntPtr.Zero)
			{
				// if still available: release memory!
				if(berptr != IntPtr.Zero)
				{
					LdapAPI.ber_free(berptr, 0);
					berptr = IntPtr.Zero;
				}
			}
			else
			{
				name = Marshal.PtrToStringUni(retVal);
				MemoryFree(retVal);
			}
			return name;
		}
		public string GetDistinguishedName(IntPtr entry)
		{
			string retVal = string.Empty;
			IntPtr p;
			p = LdapAPI.ldap_get_dn(_ldapHandle, entry);
			// If no DN can be read, an empty string is returned.
			if (p != IntPtr.Zero)
			{
				retVal = Marshal.PtrToStringUni(p);
				MemoryFree(p);
			}
			return retVal;
		}
		public string[] GetValues(IntPtr entry, string attribute)
		{
			System.Collections.ArrayList res = new System.Collections.ArrayList();
			IntPtr resPtr = LdapAPI.ldap_get_values (_ldapHandle, entry, attribute);
			if(resPtr != IntPtr.Zero)
			{
				//
				// Iterate and add values to array list
				//
				IntPtr pStringArray = resPtr;
				while (true)
				{
					// The array ends at a zero pointer. Each step advances by the pointer size,
					// which is 4 bytes in a 32-bit process and 8 bytes in a 64-bit one.
					IntPtr arrayItem = Marshal.ReadIntPtr(pStringArray);
					if (IntPtr.Zero == arrayItem)
					{
						break;
					}
					string val= Marshal.PtrToStringUni(arrayItem);						
					pStringArray = new IntPtr(pStringArray.ToInt64() + Marshal.SizeOf(typeof(IntPtr)));
					res.Add(val);
				}
				// The values have already been copied into managed strings, so the native array
				// can be released.
				ValueFree(resPtr);
			}
			return (string[])res.ToArray(typeof(string));
		}
		///
		public void MessageFree(IntPtr res)
		{
			if(res == IntPtr.Zero)
			{
				return;
			}
			LdapAPI.ThrowOnError(LdapAPI.ldap_msgfree(res));
		}
		public void ValueFree(IntPtr vals)
		{
			if(vals == IntPtr.Zero)
			{
				return;
			}
			LdapAPI.ThrowOnError(LdapAPI.ldap_value_free(vals));
		}
		public void MemoryFree(IntPtr Block)
		{
			if(Block == IntPtr.Zero)
			{
				return;
			}
			LdapAPI.ldap_memfree(Block);
		}
		public void Dispose()
		{
			Close();
			// Close has already released the handle, so the finalizer is no longer needed.
			GC.SuppressFinalize(this);
		}
	}
}
