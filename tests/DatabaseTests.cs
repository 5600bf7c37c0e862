/*
 * Runs the three database installers against the SQL Server ports named by environment variables.
 * Each test uses a new database, named from a GUID. Scratch.RunChain drives Install, Commit and,
 * on failure, Rollback, while Scalar opens its own connection afterwards to check what the scripts
 * left. The legacy port is used to check that a syntax error is tolerated where a SQL Server 2000
 * script is assumed.
 */
using System;
using System.Data.SqlClient;
using EPiServer.Install;
using Xunit;

namespace Tests
{
	/// <summary>The database installers against the SQL Server stand-in (stubs/SqlServer), signed in through the test Kerberos realm.</summary>
	public class DatabaseTests
	{
		/// <summary>
		/// The legacy flag only switches which port variable is read. Pooling=false makes each
		/// SqlConnection use its own session instead of a pooled one.
		/// </summary>
		static string Connection(string database, bool legacy = false) =>
			"Data Source=localhost," + Environment.GetEnvironmentVariable(legacy ? "SQL_SERVER_LEGACY_PORT" : "SQL_SERVER_PORT")
			+ ";Initial Catalog=" + database + ";Integrated Security=true;Encrypt=false;Pooling=false";

		/// <summary>
		/// The "N" format gives 32 hex digits with no dashes, so the name is "db" plus 32 hex
		/// digits and needs no quoting in SQL.
		/// </summary>
		static string NewDatabase() => "db" + Guid.NewGuid().ToString("N");

		static object Scalar(string database, string sql, bool legacy = false)
		{
			using var conn = new SqlConnection(Connection(database, legacy));
			conn.Open();
			return new SqlCommand(sql, conn).ExecuteScalar();
		}

		[Fact]
		public void ScriptRunsBatchByBatch()
		{
			using var s = new Scratch();
			string db = NewDatabase();
			// The batches are split on "go" lines in either case. The leading "go" leaves an empty
			// batch, which is not counted, so the count is 3: CREATE; INSERT 1 with the failing
			// DROP marked "-- IGNORE"; and INSERT 2. Two rows show that the marked failure did not
			// stop the script.
			string script = s.Write("script.sql", "go\nCREATE TABLE tblPage (id int, name nvarchar(50))\nGO\n\nINSERT INTO tblPage VALUES (1, 'start')\nDROP TABLE tblMissing -- IGNORE\ngo\nINSERT INTO tblPage VALUES (2, 'news')\n");
			s.RunChain(s.Context("databaseconnection=" + Connection(db)), new DatabaseScriptInstaller(script));
			Assert.Equal(2, Scalar(db, "SELECT count(*) FROM tblPage"));
			Assert.Contains("3 queries where executed against database", s.Log);
		}

		[Fact]
		public void FailingBatchStopsTheScriptUnlessItIsASql70SyntaxError()
		{
			using var s = new Scratch();
			string script = s.Write("script.sql", "CREATE TABLE t (id int)\nGO\nINSERT INTO t VALUE (1)\nGO\nINSERT INTO t VALUES (2)\nGO\nSELECT * FROM tblMissing\nGO\nINSERT INTO t VALUES (3)\n");

			string db = NewDatabase();
			// On the normal port, the syntax error in "VALUE (1)" (class 15, number 170) stops the
			// script. Table t exists but is empty, so no later batch ran.
			var e = Assert.Throws<SqlException>(() => s.RunChain(s.Context("databaseconnection=" + Connection(db)), new DatabaseScriptInstaller(script)));
			Assert.Equal(15, e.Class);
			Assert.Equal(170, e.Number);
			Assert.Equal(0, Scalar(db, "SELECT count(*) FROM t"));

			string legacy = NewDatabase();
			// On the legacy port, that syntax error is logged and skipped, and INSERT 2 runs. The
			// SELECT on the missing table then fails with class 16 and stops the script before
			// INSERT 3, so max(id) is 2.
			e = Assert.Throws<SqlException>(() => s.RunChain(s.Context("databaseconnection=" + Connection(legacy, true)), new DatabaseScriptInstaller(script)));
			Assert.Equal(16, e.Class);
			Assert.Contains("Ignoring error for INSERT INTO t VALUE (1), assuming SQL Server 2000 specific code", s.Log);
			Assert.Equal(2, Scalar(legacy, "SELECT max(id) FROM t", true));
		}

		/// <summary>
		/// The settings sit in "---" comment lines at the top of the script. string.Format fills
		/// {0} with the validating query and turns {{sitename}} into {sitename}. Both the prequery
		/// and the postquery end in a SELECT that gives a result code and a message.
		/// </summary>
		const string Header = "---<settings>\n---<validatingquery>{0}</validatingquery>\n---<prequery>CREATE TABLE IF NOT EXISTS tblSite (name nvarchar(50)); SELECT 0, NULL</prequery>\n"
			+ "---<postquery>INSERT INTO tblSite VALUES ('{{sitename}}'); SELECT 0, 'Added {{sitename}}'</postquery>\n---</settings>\n";

		static DatabaseInstaller Child(Scratch s, string name, string validatingQuery, string sql) =>
			new DatabaseInstaller(s.Write(name, string.Format(Header, validatingQuery) + sql));

		[Fact]
		public void TransactedChainRunsConditionalScriptsAndCommits()
		{
			using var s = new Scratch();
			string db = NewDatabase();
			var chain = new TransactedDatabaseInstaller(Connection(db));
			chain.Installers.Add(Child(s, "a.sql", "SELECT 1, 'Installing'", "CREATE TABLE tblA (id int)\nGO\nINSERT INTO tblA VALUES (1)\n"));
			// a.sql's validating query gives 1, so its script runs. b.sql's gives 0, so it is
			// skipped with "Conditions not met".
			chain.Installers.Add(Child(s, "b.sql", "SELECT 0, NULL", "CREATE TABLE tblB (id int)\n"));
			// The apostrophe in O'Neil checks that the context value reaches the SQL intact and
			// does not break the statement.
			s.RunChain(s.Context("sitename=O'Neil"), chain);

			Assert.Equal(1, Scalar(db, "SELECT count(*) FROM tblA"));
			Assert.Equal("O'Neil", Scalar(db, "SELECT name FROM tblSite"));
			// No row in sqlite_master named tblB shows that b.sql's script never ran.
			Assert.Equal(0, Scalar(db, "SELECT count(*) FROM sqlite_master WHERE name = 'tblB'"));
			Assert.Contains("Conditions not met, database script will not be executed", s.Log);
			Assert.Contains("Added O'Neil", s.Log);
			Assert.Contains("Committing database transaction", s.Log);
		}

		[Fact]
		public void FailingChildRollsBackTheWholeChain()
		{
			// Two ways for b.sql to fail after a.sql ran: a validating result of 2 is unknown, and
			// -1 raises the query's own message.
			foreach (var (query, message) in new[] { ("SELECT 2, NULL", "Unknown result from validating query"), ("SELECT -1, 'Site is locked'", "Site is locked") })
			{
				using var s = new Scratch();
				string db = NewDatabase();
				var chain = new TransactedDatabaseInstaller(Connection(db));
				chain.Installers.Add(Child(s, "a.sql", "SELECT 1, NULL", "CREATE TABLE tblA (id int)\nGO\nINSERT INTO tblA VALUES (1)\n"));
				chain.Installers.Add(Child(s, "b.sql", query, "CREATE TABLE tblB (id int)\n"));
				// Assert.Throws needs the exact type Exception; a subclass would not match.
				Assert.Equal(message, Assert.Throws<Exception>(() => s.RunChain(s.Context("sitename=x"), chain)).Message);
				Assert.Contains("Rolling back database transaction", s.Log);
				// Zero rows in sqlite_master means everything is undone, including tblA and the
				// tblSite table created by the prequery.
				Assert.Equal(0, Scalar(db, "SELECT count(*) FROM sqlite_master"));
			}
		}
	}
}
