using System;
using log4net;

namespace Ldap
{
	/// <summary>
	/// An ldap exception class.
	/// </summary>
	public class LdapException : System.ApplicationException
	{
        private static readonly ILog log = LogManager.GetLogger(typeof(LdapException));

        /// <summary>
		/// Create an LdapException
		/// </summary>
		public LdapException() : this("LDAP Exception:")
		{
		}

		/// <summary>
		/// Create an LdapException with a message
		/// </summary>
		public LdapException(string message)
            : base(message + " error code " + LdapAPI.LdapGetLastError().ToString())
        {
            log.Debug("LdapException " + message);
        }



		/// <summary>
		/// Stays at its default unless the return-code constructor was used.
		/// </summary>
		private LDAP_RETCODE _retcode;

		/// <summary>
		/// Get the LDAP error code.
		/// </summary>
		public LDAP_RETCODE LdapErrorCode
		{
			get
			{
				return _retcode;
			}
		}

		/// <summary>
		/// Create an LdapException
		/// </summary>
		/// <param name="retcode">Error Code</param>
		public LdapException(LDAP_RETCODE retcode)
			: base(string.Format("LDAP_RETCODE=0x{0:x} ({1})", (uint)retcode, Enum.GetName(typeof(LDAP_RETCODE), ((uint)retcode) & 0xFF)))
		{
			_retcode = retcode;
		}
	}
}
