using System;
using log4net;

namespace Ldap
{
	/// <summary>
	/// Options for authentication:
	/// Q & A from MSDN for LdapBind:
	/// Q: What authentication methods does LDAP_OPT_SSL use?
	/// A:
	/// If you pass LDAP_OPT_ON to LDAP_OPT_SSL at any time prior to LDAP io initialization, 
	/// ldap_simple_bind[s] will be used even if ldap_bind[s] is called.
	/// 
	/// If you pass LDAP_OPT_ON and then pass LDAP_OPT_ON to LDAP_OPT_ENCRYPT at any time 
	/// prior to a call to ldap_open, ldap_bind[s] is used to authenticate.
	/// 
	/// If you pass LDAP_OPT_ON and then pass LDAP_OPT_OFF to LDAP_OPT_ENCRYPT at any time 
	/// prior to a call to ldap_open, ldap_simple_bind[s] is used to authenticate.
	/// 
	/// The following table summarizes the information.
	/// 
	/// LDAP_OPT_ENCRYPT	LDAP_OPT_SSL	Function called	ldap_bind method
	/// LDAP_OPT_ON			LDAP_OPT_ON		ldap_bind		LDAP_AUTH_SSPI
	/// LDAP_OPT_OFF		LDAP_OPT_ON		ldap_SimpleBind	LDAP_AUTH_SIMPLE
	/// LDAP_OPT_ON			Not specified	ldap_bind		LDAP_AUTH_SIMPLE
	/// LDAP_OPT_OFF		LDAP_OPT_ON		ldap_SimpleBind	LDAP_AUTH_SIMPLE
	/// </summary>
	[Flags]
	public enum AuthenticationMethod : uint
	{
		LDAP_AUTH_SIMPLE   = 0x00000080, /* means use simple bind */
		/// <summary>
		/// Every value from here down to the mask carries these bits, so testing one method with a
		/// bitwise AND also matches the others that share them.
		/// </summary>
		LDAP_AUTH_OTHERKIND = 0x00000086,
		LDAP_AUTH_EXTERNAL  = (LDAP_AUTH_OTHERKIND | 0x00000020),      //just to repeat the simple stuff from the list
		LDAP_AUTH_SICILY    = (LDAP_AUTH_OTHERKIND | 0x00000200), //use MSN membership auth
		LDAP_AUTH_NEGOTIATE = (LDAP_AUTH_OTHERKIND | 0x00000400), //NEGOTIATE
		LDAP_AUTH_MSN		= (LDAP_AUTH_OTHERKIND | 0x00000800), //use MSN membership auth
		LDAP_AUTH_NTLM      = (LDAP_AUTH_OTHERKIND | 0x00001000), //use NTLM (NT logon creds)
		LDAP_AUTH_DPA		= (LDAP_AUTH_OTHERKIND | 0x00002000), //use fpnt process security
		LDAP_AUTH_DIGEST    = (LDAP_AUTH_OTHERKIND | 0x00004000), //Digest Authentication
		/// <summary>
		/// Because of the shared base bits, this covers every value above except LDAP_USE_SSL.
		/// </summary>
		LDAP_AUTH_MASK      = (LDAP_AUTH_OTHERKIND | 0x0000FFFF), /* new Microsoft building all values below 0xFFFF and 
											      above 1<<17 are reserved*/
		LDAP_USE_SSL        = 0x00020000 /* switch to SSL port when connecting*/
		   
	}

	/// <summary>
	/// LdapOption
	/// </summary>
	public enum LDAP_OPTION
	{
		LDAP_OPT_API_INFO		= 0x00,
		LDAP_OPT_DESC			= 0x01,
		LDAP_OPT_DEREF			= 0x02,
		LDAP_OPT_SIZELIMIT		= 0x03,
		LDAP_OPT_TIMELIMIT		= 0x04,
		LDAP_OPT_THREAD_FN_PTRS	= 0x05,
		LDAP_OPT_REBIND_FN      = 0x06,
		LDAP_OPT_REBIND_ARG	    = 0x07,
		LDAP_OPT_REFERRALS		= 0x08,
		LDAP_OPT_RESTART		= 0x09,
		LDAP_OPT_SSL		    = 0x0A,
		LDAP_OPT_IO_FN_PTRS     = 0x0b,
		LDAP_OPT_CACHE_FN_PTRS  = 0x0c,
		LDAP_OPT_CACHE_STRATEGY = 0x0d,
		LDAP_OPT_CACHE_ENABLE   = 0x0e,
		LDAP_OPT_REFERRAL_HOP_LIMIT = 0x10,
		LDAP_OPT_PROTOCOL_VERSION = 0x11,
		/// <summary>
		/// Same value as LDAP_OPT_PROTOCOL_VERSION, so Enum.GetName may return either name.
		/// </summary>
		LDAP_OPT_VERSION        = 0x11,
		LDAP_OPT_API_FEATURE_INFO = 0x15,
    
        /* 0x20 - 0x2F reserved for api info */
	
		/* per connection options */
		LDAP_OPT_HOST_NAME         = 0x30,
		/// <summary>
		/// Per-connection options start at 0x30; 0x20 to 0x2F stay unused.
		/// </summary>
		LDAP_OPT_ERROR_NUMBER      = 0x31,
		LDAP_OPT_ERROR_STRING      = 0x32,
		LDAP_OPT_SERVER_ERROR      = 0x33,
		LDAP_OPT_SERVER_EXT_ERROR  = 0x34,
		LDAP_OPT_HOST_REACHABLE    = 0x3E,

		/// <summary>
		/// Far above the other options, so it does not follow their numbering.
		/// </summary>
		LDAP_OPT_AUTO_RECONNECT      = 0x91


	}

	/// <summary>
	/// LDAPReturnCode
	/// </summary>
	public enum LDAP_RETCODE : uint 
	{   
		/// <summary>
		/// The values match the standard LDAP result codes, so server results can be cast straight
		/// to this type.
		/// </summary>
		LDAP_SUCCESS				= 0x00,
		LDAP_OPERATIONS_ERROR		= 0x01,
		LDAP_PROTOCOL_ERROR			= 0x02,	// 2
		LDAP_TIMELIMIT_EXCEEDED		= 0x03,	// 3
		LDAP_SIZELIMIT_EXCEEDED		= 0x04,	// 4	
		LDAP_COMPARE_FALSE			= 0x05,	// 5
		LDAP_COMPARE_TRUE			= 0x06,	// 6
		LDAP_AUTH_METHOD_NOT_SUPPORTED	= 0x07, // 7
		LDAP_STRONG_AUTH_REQUIRED       =0x08,
		/// <summary>
		/// Shares 9 with LDAP_PARTIAL_RESULTS, so looking up a name for 9 may return either one.
		/// </summary>
		LDAP_REFERRAL_V2				=0x09,
		LDAP_PARTIAL_RESULTS			=0x09,	// 9	
		LDAP_REFERRAL					=	0x0a,	// 10    
		LDAP_ADMIN_LIMIT_EXCEEDED		=	0x0b,	// 11   
		LDAP_UNAVAILABLE_CRIT_EXTENSION =	0x0c,	// 12    
		LDAP_CONFIDENTIALITY_REQUIRED =	0x0d,	// 13    
		LDAP_SASL_BIND_IN_PROGRESS		=	0x0e,	// 14    
		LDAP_NO_SUCH_ATTRIBUTE			=	0x10,	// 16    
		LDAP_UNDEFINED_TYPE			=	0x11,	// 17    
		LDAP_INAPPROPRIATE_MATCHING	=	0x12,	// 18    
		LDAP_CONSTRAINT_VIOLATION		=	0x13,	// 19    
		LDAP_ATTRIBUTE_OR_VALUE_EXISTS =	0x14,	// 20    
		LDAP_INVALID_SYNTAX			=	0x15,	// 21    
		LDAP_NO_SUCH_OBJECT			=	0x20,	// 32    
		LDAP_ALIAS_PROBLEM				=	0x21,	// 33    
		LDAP_INVALID_DN_SYNTAX			=	0x22,	// 34    
		LDAP_IS_LEAF					=	0x23,	// 35    
		LDAP_ALIAS_DEREF_PROBLEM		=	0x24,	// 36    
		LDAP_INAPPROPRIATE_AUTH		=	0x30,	// 48    
		LDAP_INVALID_CREDENTIALS		=	0x31,	// 49    
		LDAP_INSUFFICIENT_RIGHTS		=	0x32,	// 50    
		LDAP_BUSY						=	0x33,	// 51    
		LDAP_UNAVAILABLE				=	0x34,	// 52    
		LDAP_UNWILLING_TO_PERFORM		=	0x35,	// 53    
		LDAP_LOOP_DETECT				=	0x36,	// 54    
		LDAP_SORT_CONTROL_MISSING		=	0x3C,	// 60    
		LDAP_OFFSET_RANGE_ERROR		=	0x3D,	// 61    
		LDAP_NAMING_VIOLATION			=	0x40,	// 64    
		LDAP_OBJECT_CLASS_VIOLATION	=	0x41,	// 65    
		LDAP_NOT_ALLOWED_ON_NONLEAF	=	0x42,	// 66    
		LDAP_NOT_ALLOWED_ON_RDN		=	0x43,	// 67    
		LDAP_ALREADY_EXISTS			=	0x44,	// 68    
		LDAP_NO_OBJECT_CLASS_MODS		=	0x45,	// 69    
		LDAP_RESULTS_TOO_LARGE			=	0x46,	// 70    
		LDAP_AFFECTS_MULTIPLE_DSAS		=	0x47,	// 71    
		LDAP_OTHER						=	0x50,	// 80    
		LDAP_SERVER_DOWN				=	0x51,	// 81    
		LDAP_LOCAL_ERROR				=	0x52,	// 82    
		LDAP_ENCODING_ERROR			=	0x53,	// 83    
		LDAP_DECODING_ERROR			=	0x54,	// 84    
		LDAP_TIMEOUT					=	0x55,	// 85    
		LDAP_AUTH_UNKNOWN				=	0x56,	// 86    
		LDAP_FILTER_ERROR				=	0x57,	// 87    
		LDAP_USER_CANCELLED			=	0x58,	// 88    
		LDAP_PARAM_ERROR				=	0x59,	// 89    
		LDAP_NO_MEMORY					=	0x5a,	// 90    
		LDAP_CONNECT_ERROR				=	0x5b,	// 91    
		LDAP_NOT_SUPPORTED				=	0x5c,	// 92    
		/// <summary>
		/// Listed out of numeric order; the values are what count, not the order.
		/// </summary>
		LDAP_NO_RESULTS_RETURNED       =       0x5e,	// 94
		LDAP_CONTROL_NOT_FOUND			= 		0x5d,	// 93
		LDAP_MORE_RESULTS_TO_RETURN    =     0x5f,	// 95
		LDAP_CLIENT_LOOP               =     0x60,	// 96
		/// <summary>
		/// Codes from 0x51 up come from the client library, not from the server.
		/// </summary>
		LDAP_REFERRAL_LIMIT_EXCEEDED   =     0x61	 	// 0x61
	}


	/// <summary>
	/// LDAP SCOPE
	/// </summary>
	public enum LDAP_SCOPE :uint
	{
		/// <summary>
		/// Base reads only the named entry, one level reads its direct children, and subtree reads
		/// the entry and everything under it.
		/// </summary>
		LDAP_SCOPE_BASE			= 0x00, 
		LDAP_SCOPE_ONELEVEL		= 0x01,
		LDAP_SCOPE_SUBTREE		= 0x02
	}

}
