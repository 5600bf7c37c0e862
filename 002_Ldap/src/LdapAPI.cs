/*
 * Declares Unicode P/Invoke bindings into the Windows LDAP client library, WLdap32.dll, along with
 * standard port numbers, on/off option values and a helper that turns a failing return code into
 * an LdapException. A caller gets a handle from ldap_init or ldap_sslinit, binds, searches, and
 * then walks entries and attributes. Each result must be released with its matching free call
 * (ldap_msgfree, ldap_value_free, ldap_memfree or ber_free) before ldap_unbind.
 */
using System;
using System.Runtime.InteropServices;

namespace Ldap
{
	/// <summary>
	/// LdapAPI contains the bare bone functions
	/// DLL imports and various C/C++ constants (bind ID etc.)
	/// </summary>
	public class LdapAPI
	{
		/// <summary>
		/// Standard LDAP port 389 is for plain connections and 636 is for LDAP over SSL.
		/// </summary>
		public const UInt32 LDAP_PORT = 389;
		public const UInt32 LDAP_SSL_PORT = 636;
		/// <summary>
		/// Global catalog ports, plain and SSL.
		/// </summary>
		public const UInt32 LDAP_GC_PORT	= 3268;
		public const UInt32 LDAP_SSL_GC_PORT	= 3269;

		/// <summary>
		/// Passed as the secure flag to ldap_sslinit and as the value for on/off options such as
		/// LDAP_OPT_SSL.
		/// </summary>
		public const Int32 LDAP_OPT_ON = 1;
		public const Int32 LDAP_OPT_OFF = 0;

		/// LDAP handle
		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern IntPtr ldap_init (String HostName,
			UInt32 PortNumber );

		/// LDAP/SSL handle
		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern IntPtr ldap_sslinit (String HostName,
			UInt32 PortNumber,
			Int32 secure );

		/// Error handling
		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern UInt32 LdapGetLastError ();

		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern LDAP_RETCODE ldap_simple_bind_s (IntPtr ld,
			String dn,
			String passwd);

		/// <summary>
		/// The credential struct is marshaled by value, and the method is expected to carry only
		/// the authentication bits.
		/// </summary>
		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern LDAP_RETCODE ldap_bind_s (IntPtr ld,
			String			dn,
			SEC_WINNT_AUTH_IDENTITY cred,
			AuthenticationMethod method);

		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern LDAP_RETCODE ldap_unbind (IntPtr ld);

		/// <summary>
		/// Passing 1 as attrsonly returns attribute types without values. A non-zero res must be
		/// freed with ldap_msgfree, even when the search fails.
		/// </summary>
		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern LDAP_RETCODE ldap_search_s(
			IntPtr			ld,
			String			basedn,
			LDAP_SCOPE		scope,
			String			filter,
			String[]		attrs,
			uint			attrsonly,			/* type & values */
			ref	 IntPtr		res);

		/// LDAP memory free
		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern LDAP_RETCODE ldap_msgfree(IntPtr res);

		/// Iterators for a result
		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern IntPtr ldap_first_entry(IntPtr ld,IntPtr res);

		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern IntPtr ldap_next_entry(IntPtr ld,IntPtr res);

		/// <summary>
		/// Returns a null-terminated array of string pointers, which must be released with
		/// ldap_value_free.
		/// </summary>
		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern IntPtr ldap_get_values(IntPtr ld, IntPtr entry, String attr);

		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern LDAP_RETCODE ldap_value_free(IntPtr vals);

		/// <summary>
		/// The returned string must be released with ldap_memfree.
		/// </summary>
		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern IntPtr ldap_get_dn(IntPtr ld, IntPtr entry);

		/// free _any_ memory
		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern void ldap_memfree(IntPtr Block);

		/// Get the number of entries in a set
		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern int ldap_count_entries(IntPtr ld, IntPtr res);

		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern LDAP_RETCODE ldap_compare_s (IntPtr ld, String dn, String attr, String val);

		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern LDAP_RETCODE ldap_set_option(IntPtr ld,  LDAP_OPTION option, ref UInt32 invalue);

		/// <summary>
		/// The BerElement written to berptr carries the attribute cursor into ldap_next_attribute
		/// and is released with ber_free.
		/// </summary>
		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern IntPtr ldap_first_attribute(IntPtr ld, IntPtr entry, ref IntPtr berptr);

		[DllImport("WLdap32.dll", CharSet=CharSet.Unicode)]
			public static extern IntPtr ldap_next_attribute(IntPtr ld, IntPtr entry, IntPtr berptr);

		[ DllImport ("WLdap32.dll", CharSet=CharSet.Unicode)]
		public static extern	void ber_free(IntPtr pBerElement, int fBuf);

		/// <summary>Throw an exception if not LDAP_SUCCESS</summary>
		/// <param name="resultCode">
		/// LdapException.LdapErrorCode is set to resultCode
		/// </param>
		public static void ThrowOnError(LDAP_RETCODE resultCode)
		{
			// Every code other than LDAP_SUCCESS throws, including LDAP_COMPARE_TRUE and
			// LDAP_COMPARE_FALSE.
			if(resultCode != LDAP_RETCODE.LDAP_SUCCESS)
			{
				throw new LdapException(resultCode);
			}
		}
	}
}
