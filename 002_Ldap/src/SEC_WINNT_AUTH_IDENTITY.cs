/*
 * Builds a sequential-layout credential record for native authentication calls, with user, domain
 * and password as wide-string pointers, each followed by its character count. The two-argument and
 * NetworkCredential constructors both feed the three-argument one.
 */
using System;
using System.Runtime.InteropServices;

namespace Ldap
{
    /// <summary>
    /// Fields marshal in declared order, so reordering them changes the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class SEC_WINNT_AUTH_IDENTITY
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        string User;
        uint UserLength;
        [MarshalAs(UnmanagedType.LPWStr)]
        string Domain;
        uint DomainLength;
        [MarshalAs(UnmanagedType.LPWStr)]
        string Password;
        uint PasswordLength;
        uint Flags;

        public SEC_WINNT_AUTH_IDENTITY(string user, string password, string domain)
        {
            Flags = 0x2;
            // User and password must be non-null because Length is read directly; only domain is
            // null-checked. An empty string becomes null with length 0.
            if (user.Length == 0)
            {
                user = null;
            }
            User = user;
            // Length counts UTF-16 characters without the terminator, so "bob" gives 3.
            UserLength = (uint)(user == null ? 0 : User.Length);

            if (password.Length == 0)
            {
                password = null;
            }
            Password = password;
            PasswordLength = (uint)(password == null ? 0 : Password.Length);

            if (domain != null && domain.Length == 0)
            {
                domain = null;
            }
            Domain = domain;
            DomainLength = (uint)(domain == null ? 0 : Domain.Length);
        }
        public SEC_WINNT_AUTH_IDENTITY(string user, string password) : this(user, password, null) {}
        public SEC_WINNT_AUTH_IDENTITY(System.Net.NetworkCredential cred) : this(cred.UserName, cred.Password, cred.Domain) {}
    }
}
