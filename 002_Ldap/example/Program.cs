using System;
using Ldap;

// Opens a connection, authenticates a logon name and tells whether it is in a group.
//   mono Example.exe HOST BIND-DN PASSWORD BASE-DN LOGON-NAME LOGON-PASSWORD GROUP-DN
class Program
{
	static int Main(string[] args)
	{
		if (args.Length != 7)
		{
			Console.Error.WriteLine("usage: Example HOST BIND-DN PASSWORD BASE-DN LOGON-NAME LOGON-PASSWORD GROUP-DN");
			return 2;
		}
		using (var connection = new LdapConnection())
		{
			connection.Open(args[0], AuthenticationMethod.LDAP_AUTH_SIMPLE, args[1], args[2], null);
			connection.Root = args[3];
			string dn = connection.Authenticate(args[4], args[5]);
			if (dn == null)
			{
				Console.WriteLine("Not authenticated: " + args[4]);
				return 1;
			}
			Console.WriteLine("DN: " + dn);
			Console.WriteLine("Member of " + args[6] + ": " + connection.IsMemberOf(dn, args[6]));
		}
		return 0;
	}
}
