namespace Ldap
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Implementation of searching for directory entries.
	/// </summary>
	public class LdapSearch : ILdapSearch, IDisposable
	{
		public LdapSearch()
		{
			// use Search() function to search the entries
			this._totalCount = 0;
		}

		public LdapSearch( LdapConnection conn )
		{
			this._conn = conn;
			// use Search() function to search the entries
			this._totalCount = 0;
		}

		~LdapSearch()
		{
			Dispose();
		}
		#region ILdapSearch Members

		/// <summary>
		/// Property for accessing the <see cref="LdapConnection"/> of
		/// this search.  Use for initializing the object if not passing
		/// in the <see cref="LdapConnection"/> from the constructor.
		/// </summary>
		public LdapConnection Connection
		{
			get { return this._conn; }
			set { this._conn = value; }
		}

		/// <summary>
		/// Property to return the number of entery found in the directory
		/// A general search begins with a call to the Search member function
		/// of the LdapSearch object.  Once a search has been done this property
		/// will return the number of entrys found.
		/// </summary>
		public int Count
		{
			get { return this._totalCount; }
		}

		/// <summary>
		/// Search the directory using a command string.
		/// </summary>
		/// <param name="command">RFC2254 string</param>
		/// Most common search type for searching a directory.
		public void Search( string command )
		{
			Search( command, null, LDAP_SCOPE.LDAP_SCOPE_SUBTREE );
		}


		/// <summary>
		/// Search the directory using a command string and return only
		/// the specified set of attributes.  Note that if you request
		/// an attribute that is not present in the directory you will not
		/// get an error, just the entry, but it will have nothing in it.
		/// </summary>
		/// <param name="command">RFC2254 string</param>
		/// <param name="attributes">		
		/// An array of the attribute names to retrieve.  You may specify
		/// an empty array as in:
		/// string[] attributes = {}; //empty array 
		/// In which case all entries in the directory are returned. Also
		/// supplied is a special shorthand notation for specifing a default
		/// set of attributes that the LDAP host desires -- specify
		/// for attributes a single null terminator:  
		/// string[] attributes = {null};
		/// </param> 
		public void Search( string command, string[] attributes )
		{
			Search( command, attributes, LDAP_SCOPE.LDAP_SCOPE_SUBTREE );
		}


		/// <summary>
		/// Search the directory using a command string and return only
		/// the specified set of attributes.  Note that if you request
		/// an attribute that is not present in the directory you will not
		/// get an error, just the entry, but it will have nothing in it.
		/// </summary>
		/// <param name="command">RFC2254 string</param>
		/// <param name="attributes">		
		/// An array of the attribute names to retrieve.  You may specify
		/// an empty array as in:
		/// string[] attributes = {}; //empty array 
		/// In which case all entries in the directory are returned. Also
		/// supplied is a special shorthand notation for specifing a default
		/// set of attributes that the LDAP host desires -- specify
		/// for attributes a single null terminator:  
		/// string[] attributes = {null};
		/// </param>
		/// <param name="scope">LDAP_SEARCH_SCOPE type</param>
		public void Search( string command, string[] attributes, LDAP_SCOPE scope )
		{
			// This releases the previous result and any open attribute iterator before _res and
			// _berptr are overwritten by the new search.
			FreeResult(); // always free the previous result first

			string[] attribs = null;
			if( attributes != null )
			{
				// The native search expects a null-terminated attribute list. For example,
				// {"cn","mail"} is copied to {"cn","mail",null}, an empty array becomes {null},
				// and an array already ending in null is passed unchanged.
				if ( attributes.Length == 0 || attributes[attributes.Length-1] != null )
				{
					attribs  = new string[attributes.Length+1];
					attributes.CopyTo( attribs, 0 );
					attribs[attribs.Length-1] = null;
				}
				else
					attribs = attributes;
			}
			else
				attribs = null;

			// call the connection object to do the search
			this._res = this._conn.Search( command, attribs, scope );
			// Count holds the total for the latest search only.
			this._totalCount = _conn.CountEntries( this._res );
			// This makes the next Read() start from FirstEntry on the new result instead of
			// continuing from the old entry.
			this._newResult = true;
		}


		/// <summary>
		/// Search the directory for entrys with the REQUIRED attributes args.
		/// </summary>
		/// <param name="command">RFC2254 search string.</param>
		/// <param name="scope">  Scope to search.</param>
		/// <param name="attributes">Attributes to require.</param>
		public void Search( string command, LDAP_SCOPE scope, string attributes )
		{
			// The attributes string must not be null, because its Length is read here. An empty
			// string asks for no specific attributes and passes null.
			if ( attributes.Length > 0 )
			{
				// A comma-separated list is split and trimmed. For example, "cn, mail" becomes
				// {"cn","mail"}.
				string[] attribs = attributes.Split(",".ToCharArray());
		
				for ( int i = 0; i < attribs.Length; i++ )
				{
					attribs[i] = attribs[i].Trim();
				}
				Search( command, attribs, scope );
			}
			else
				Search( command, null, scope );
		}


		/// <summary>
		/// Read one entry at a time from the Search results.  Use Search( )
		/// first to do the search.  Read( ) returns true while there are
		/// entries left from the search.
		/// </summary>
		public bool Read()
		{
			// This clears the cached entry and any unfinished attribute walk, so the indexer,
			// DistinguishedName and ReadAttributeName reflect only the entry read now.
			this._managedEntry = null;
			FreeAttributeWalk();
			this._newAttribResult = true;
			if( this._newResult )
			{
				this._entry = this._conn.FirstEntry( this._res );				
				this._newResult = false;
			}
			else
			{
				this._entry = this._conn.NextEntry( this._entry );
			}
			this._managedEntry = new LdapEntry( this._conn, this._entry );
			// Iteration ends when the native call returns a zero entry pointer.
			return ( this._entry != IntPtr.Zero );
		}


		/// <summary>
		/// Read each individual attribute one at a time for an entry
		/// from the results.  Use Search( ) first to do the search.  Read( ) 
		/// returns true while there are attributes left from the search.
		/// </summary>
		public string ReadAttributeName()
		{
			string sReturn = string.Empty;
			if ( this._newAttribResult )
			{
				sReturn = this._conn.FirstAttribute( this._entry,
					ref this._berptr );
			}
			else
			{
				sReturn = this._conn.NextAttribute( this._entry, 
					this._berptr );
			}
			// An empty name marks the end of the current entry's attributes.
			if ( sReturn.Length > 0 )
			{
				this._newAttribResult = false;
			}
			else
			{
				// Setting this flag makes the next call start again with FirstAttribute. The
				// iterator pointer was already freed by FirstAttribute or NextAttribute.
				this._newAttribResult = true;
				this._berptr = IntPtr.Zero;
			}
			return sReturn;
		}


		/// <summary>
		/// This property returns the value of the specified attribute.
		/// Use Read( ) to do the search, and it will cache the entry in
		/// an LdapEntry object.
		/// </summary>
		public string[] this[string attribute]
		{
			get
			{
				// Call Read() first; before that, _managedEntry is null.
				return ( this._managedEntry[ attribute ]);
			}
		}


		/// <summary>
		/// This property returns the current entry's DN.  Use Read( ) to do
		/// the search, and it will cache the entry in an LdapEntry object.
		/// </summary>
		public string DistinguishedName
		{
			get
			{
				return ( this._managedEntry.DistinguishedName );
			}
		}


		/// <summary>
		/// helper function to free search results found in res.
		/// </summary>
		void FreeResult()
		{
			FreeAttributeWalk();
			this._conn.MessageFree( this._res );
			this._res = IntPtr.Zero;
		}
		
		/// <summary>
		/// helper function to free an attribute walk that has not reached its end.
		/// </summary>
		void FreeAttributeWalk()
		{
			if( this._berptr != IntPtr.Zero ) 
				LdapAPI.ber_free( this._berptr, 0 );
			this._berptr = IntPtr.Zero;
		}
		
		#endregion
		#region IDisposable Members

		public void Dispose()
		{
			// The finalizer is only suppressed when a result is actually held and freed.
			if( this._res != IntPtr.Zero )
			{
				GC.SuppressFinalize(this);
				FreeResult(); // always free the result
			}
		}
		#endregion

		#region Private Members

		IntPtr _res;
		IntPtr _entry;
		LdapConnection _conn;
		LdapEntry _managedEntry;
		bool _newResult;
		int _totalCount;
		IntPtr _berptr;
		bool _newAttribResult = true;

		#endregion
	}
}
