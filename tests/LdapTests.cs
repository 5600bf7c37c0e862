/*
 * Tests LdapConnection and LdapSearch against a directory at localhost under dc=example,dc=test,
 * which holds three person entries and a set of groups. Open binds as the admin and sets Root as
 * the search base; the tests then cover each bind method, failed binds, walking search results,
 * logon-name resolution, group membership with its static cache, and attribute compares.
 * ClearCache empties that cache for all connections, so the membership test clears it first.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Ldap;
using Xunit;

namespace Tests
{
	/// <summary>The Ldap part against slapd (tests/ldap) through the WLdap32 replacement (stubs/WLdap32.c).</summary>
	public class LdapTests
	{
		/// <summary>
		/// These DNs must match the entries in the test directory.
		/// </summary>
		const string Host = "localhost", Base = "dc=example,dc=test", Admin = "cn=admin,dc=example,dc=test";
		const string Jdoe = "cn=jdoe,ou=people,dc=example,dc=test", Bsmith = "cn=bsmith,ou=sales,dc=example,dc=test";
		const string Developers = "cn=developers,ou=groups,dc=example,dc=test", Staff = "cn=staff,ou=groups,dc=example,dc=test";

		static LdapConnection Open(AuthenticationMethod method = AuthenticationMethod.LDAP_AUTH_SIMPLE)
		{
			var conn = new LdapConnection();
			conn.Open(Host, method, Admin, "secret", null);
			// Root is set after Open, as the search base for later searches.
			conn.Root = Base;
			return conn;
		}

		static int CountPeople(LdapConnection conn)
		{
			using LdapSearch search = conn.GetSearchObject();
			search.Search("(objectClass=person)");
			return search.Count;
		}

		[Fact]
		public void OpenWithSimpleSslAndDigestBindThenClose()
		{
			using (LdapConnection simple = Open())
			{
				Assert.Equal(3, CountPeople(simple));
				simple.Close();
				// Close zeroes the handle, and later checks rely on this.
				Assert.Equal(IntPtr.Zero, simple.Handle);
			}
			using (LdapConnection ssl = Open(AuthenticationMethod.LDAP_AUTH_SIMPLE | AuthenticationMethod.LDAP_USE_SSL))
				Assert.Equal(3, CountPeople(ssl));
			using (var digest = new LdapConnection())
			{
				// A digest bind takes a bare user name and the realm "EXAMPLE", not a DN.
				digest.Open(Host, AuthenticationMethod.LDAP_AUTH_DIGEST, "jdoe", "jdoe-pw", "EXAMPLE");
				digest.Root = Base;
				Assert.Equal(3, CountPeople(digest));
			}
		}

		[Fact]
		public void BadCredentialsThrowAndLeaveTheConnectionClosed()
		{
			// An empty password must fail like a wrong one, with LDAP_INVALID_CREDENTIALS, and the
			// handle must stay zero.
			foreach (string password in new[] { "wrong", "" })
			{
				var conn = new LdapConnection();
				var e = Assert.Throws<LdapException>(() => conn.Open(Host, AuthenticationMethod.LDAP_AUTH_SIMPLE, Admin, password, null));
				Assert.Equal(LDAP_RETCODE.LDAP_INVALID_CREDENTIALS, e.LdapErrorCode);
				Assert.Equal(IntPtr.Zero, conn.Handle);
			}
			var digest = new LdapConnection();
			Assert.Throws<LdapException>(() => digest.Open(Host, AuthenticationMethod.LDAP_AUTH_DIGEST, "jdoe", "wrong", "EXAMPLE"));
			Assert.Equal(IntPtr.Zero, digest.Handle);
		}

		[Fact]
		public void SearchWalksEntriesAttributeNamesAndValues()
		{
			using LdapConnection conn = Open();
			using LdapSearch search = conn.GetSearchObject();
			search.Search("(objectClass=person)", new[] { "uid", "cn" });
			Assert.Equal(3, search.Count);
			var found = new Dictionary<string, string[]>();
			while (search.Read())
				found[search.DistinguishedName] = search["cn"];
			Assert.Equal(new[] { "jdoe", "John Doe" }, found[Jdoe]);
			Assert.Equal(3, found.Count);

			// This overload takes the attributes as one comma-separated string with spaces, plus a
			// scope.
			search.Search("(uid=bsmith)", LDAP_SCOPE.LDAP_SCOPE_SUBTREE, "uid, groupMembership");
			Assert.True(search.Read());
			var names = new List<string>();
			// ReadAttributeName returns an empty string once the entry has no more attribute
			// names.
			for (string name; (name = search.ReadAttributeName()).Length > 0;)
				names.Add(name);
			Assert.Equal(new[] { "uid", "groupMembership" }, names);
			Assert.Equal(new[] { Staff }, search["groupMembership"]);
			// Only one entry matches, so a second Read gives false.
			Assert.False(search.Read());

			// A walk left unfinished starts again on the next entry and after a new search.
			search.Search("(objectClass=person)", new[] { "uid", "sn" });
			Assert.True(search.Read());
			Assert.Equal("sn", search.ReadAttributeName());
			Assert.True(search.Read());
			Assert.Equal("sn", search.ReadAttributeName());
			search.Search("(uid=bsmith)", new[] { "uid" });
			Assert.True(search.Read());
			Assert.Equal("uid", search.ReadAttributeName());
		}

		[Fact]
		public void AuthenticateAcceptsEachLogonForm()
		{
			using LdapConnection conn = Open();
			foreach (string logon in new[] { Jdoe, "jdoe@example.test", @"EXAMPLE\jdoe", "EXAMPLE/jdoe", "jdoe.people.example.test", "John Doe", "jdoe" })
			{
				Assert.Equal(Jdoe, conn.Authenticate(logon, "jdoe-pw"));
				Assert.Equal(Jdoe, conn.AuthenticateWithBind(logon, "jdoe-pw"));
			}
			Assert.Null(conn.Authenticate("jdoe", "wrong"));
			Assert.Null(conn.AuthenticateWithBind("jdoe@example.test", "wrong"));
			// "Smith" matches no single entry, so bind mode gives null.
			Assert.Null(conn.AuthenticateWithBind("Smith", "asmith-pw"));
			// Compare mode with no unique DN compares at a null DN: an LDAP error, and the connection goes on.
			Assert.Equal(LDAP_RETCODE.LDAP_PARAM_ERROR, Assert.Throws<LdapException>(() => conn.Authenticate("Smith", "asmith-pw")).LdapErrorCode);
			// The connection is still usable after that error.
			Assert.Equal(Jdoe, conn.Authenticate("jdoe", "jdoe-pw"));
		}

		[Fact]
		public void DistinguishedNameNeedsAUniqueLogonName()
		{
			using LdapConnection conn = Open();
			Assert.Equal(Bsmith, conn.DistinguishedName("bsmith"));
			Assert.Null(conn.DistinguishedName("Smith"));
		}

		[Fact]
		public void IsMemberOfFollowsNestedGroupsAndCachesMemberships()
		{
			// The cache is static, so memberships cached by earlier tests would otherwise answer
			// here.
			LdapConnection.ClearCache();
			using LdapConnection conn = Open();
			using (LdapConnection fresh = Open())
				Assert.True(fresh.IsMemberOf(Jdoe, Staff, true));
			// jdoe's only direct group is developers, as the cached answer below shows, so true
			// for staff comes from following nested groups.
			Assert.True(conn.IsMemberOf(Jdoe, Developers));
			Assert.True(conn.IsMemberOf(Jdoe, Staff));
			Assert.True(conn.IsMemberOf(Bsmith, Staff));
			// bsmith's entry lies under ou=sales, and that also counts as membership.
			Assert.True(conn.IsMemberOf(Bsmith, "ou=sales,dc=example,dc=test"));
			Assert.False(conn.IsMemberOf("cn=asmith,ou=people,dc=example,dc=test", Staff));
			// An unknown DN gives an empty list, not an exception.
			Assert.Empty(conn.MemberInGroups("cn=nobody,dc=example,dc=test"));

			// Closed, the connection still answers from the cache until the cache is cleared.
			conn.Close();
			Assert.Equal(new[] { Developers }, conn.MemberInGroups(Jdoe));
			Assert.Empty(conn.MemberInGroups("cn=nobody,dc=example,dc=test"));
			LdapConnection.ClearCache();
			new LdapConnection().Dispose();
			// With the cache cleared and conn closed, nothing is left to answer from, so the call
			// throws.
			Assert.Throws<LdapException>(() => conn.MemberInGroups(Jdoe));
		}

		[Fact]
		public void CompareAnAttributeValue()
		{
			using LdapConnection conn = Open();
			Assert.True(conn.Compare(Jdoe, "sn", "Doe"));
			Assert.False(conn.Compare(Jdoe, "sn", "Smith"));
			// A compare on a missing entry throws with LDAP_NO_SUCH_OBJECT instead of returning
			// false.
			Assert.Equal(LDAP_RETCODE.LDAP_NO_SUCH_OBJECT, Assert.Throws<LdapException>(() => conn.Compare("cn=nobody,dc=example,dc=test", "sn", "Doe")).LdapErrorCode);
		}
	}
}
