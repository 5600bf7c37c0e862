using System;


namespace Ldap
{
    public class LdapEntry
    {
        private LdapConnection _conn = null;
        private IntPtr _entry;

        private string[] _values;
        private string _currentAttribute;

        private string _dn;
        /// <param name="conn">LdapConnection</param>
        /// <param name="entry">an ldap entry in the returned search </param>
        public LdapEntry(LdapConnection conn, IntPtr entry)
        {
            _conn = conn;
            _entry = entry;
        }

        /// <summary>
        /// Returns a value for the entry based on an Active Directory Attribute Name
        /// </summary>
        public string[] this[string attribute]
        {
            get
            {
                // Only the most recently read attribute is cached, so alternating between two
                // names refetches values on every access.
                if ((_values == null || attribute != _currentAttribute))
                {
                    _currentAttribute = attribute;
                    // Values are read through the owning connection from the native entry handle,
                    // so the connection must still be open.
                    _values = _conn.GetValues(_entry,attribute);
                }
                return _values;
            }
        }

        public string DistinguishedName
        {
            get
            {
                // The name is fetched once and then reused for the life of this entry.
                if (null != _dn)
                {
                    return _dn;
                }
                _dn = _conn.GetDistinguishedName(_entry);
                return _dn;

            }
        }

    }
}
