/*
 * Runs a SQL script on the connection and transaction owned by the parent installer, guarded by
 * queries embedded in the script's header. ParseXmlFromFile turns the leading lines that start
 * with "---" into an XML document. Install then runs validatingquery, which must return 1 to
 * proceed or 0 to skip. After that come each prequery, the script batches split by SqlTextReader,
 * and each postquery. Every embedded query gets {name} placeholders filled from the context
 * parameters. It must return a row with an int status, and -1 throws with the row's message.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Data.SqlClient;
using System.Configuration.Install;

namespace EPiServer.Install
{
	/// <summary>
	/// Executes SQL commands
	/// </summary>
	public class DatabaseInstaller : Installer, IDatabaseInstaller
	{
		private const int EPISERVER_USER = 2;

		string _sqlFile;
		XmlDocument _xmlQuery;

		/// <summary>
		/// Constructor
		/// </summary>
		public DatabaseInstaller( string sqlFile )
		{
			_sqlFile = sqlFile;
		}

		#region IDatabaseInstaller Members

		/// <summary>Get the connection object
		/// </summary>
		public SqlConnection GlobalConn
		{
			// Both properties delegate to Parent, so this installer must sit under an installer
			// that implements IDatabaseInstaller, or the cast throws.
			get { return ((IDatabaseInstaller)this.Parent).GlobalConn; }
		}

		/// <summary>Get the transaction object
		/// </summary>
		public SqlTransaction GlobalTran
		{
			get { return ((IDatabaseInstaller)this.Parent).GlobalTran; }
		}
		#endregion

		/// <summary>Install
		/// </summary>
		/// <param name="savedState">.</param>
		/// <returns>None</returns>
		public override void Install(System.Collections.IDictionary savedState)
		{
			base.Install (savedState);
			// Must run first, because CheckConditions and ExecuteNodeGroup read the _xmlQuery it
			// builds.
			this.ParseXmlFromFile();
			if( this.CheckConditions() == false )
			{
				this.Context.LogMessage( "Conditions not met, database script will not be executed" );
				return;
			}
			// Each prequery is checked like any embedded query, so a -1 status stops the install
			// before the script runs.
			ExecuteNodeGroup( "/settings/prequery" );

			this.Context.LogMessage(string.Format("Applying database script \"{0}\"", _sqlFile) );
			SqlCommand command = new SqlCommand(string.Empty, this.GlobalConn, this.GlobalTran);
			Stream fileStream = File.Open(_sqlFile, FileMode.Open, FileAccess.Read, FileShare.Read);
			SqlTextReader sqlReader = new SqlTextReader(fileStream);
			int nrOfCommands = 0;
			// Each batch may run for up to 300 seconds.
			command.CommandTimeout = 300;
			try
			{
				string batch;
				while( (batch=sqlReader.ReadSql()) != null )
				{
					command.CommandText = batch;
					nrOfCommands ++;
					try
					{
						command.ExecuteNonQuery();
					}
					catch( SqlException e )
					{
						// Only an error with severity 15 and number 170, on a server whose version
						// string starts with "07.", is logged and skipped; every other
						// SqlException propagates and ends the script.
						if (e.Class != 15)
							throw e;
						else if (e.Number != 170)
							throw e;
						else if (! command.Connection.ServerVersion.StartsWith("07."))
							throw e;
						// ignore error from bug in SQL Server convert when used in group by (SQL 2000 technet article Q231136)
						this.Context.LogMessage("Ignoring error for "+batch.Substring(0,batch.IndexOfAny(new char[]{'\n','\r'}))+", assuming SQL Server 2000 specific code");
					}
				}
			}
			finally
			{
				sqlReader.Close();
				fileStream.Close();
				// Logged in the finally block, so after a failure the count includes the failing
				// batch.
				this.Context.LogMessage( string.Format("{0} queries where executed against database", nrOfCommands) );
			}
			ExecuteNodeGroup( "/settings/postquery" );
		}

		public override void Commit(System.Collections.IDictionary savedState)
		{
			base.Commit (savedState);			
		}

		public override void Rollback(System.Collections.IDictionary savedState)
		{
			base.Rollback (savedState);
		}

		private bool CheckConditions()
		{
			bool ret = false;
			int result;
			// Status 1 runs the script and 0 skips it. A -1 has already thrown inside
			// ExecuteQuery, and any other value, such as 2, throws here.
			result = this.ExecuteQueryFromNode( "/settings/validatingquery" );
			switch( result )
			{
				case 1:
					ret = true;
					break;
				case 0:
					ret = false;
					break;
				default:
					throw new Exception( "Unknown result from validating query" );
			}
			return ret;
		}

		internal void ExecuteNodeGroup( string nodeName )
		{
			XmlNodeList nodes;
			// With no matching nodes nothing runs; the statuses are ignored apart from the -1
			// check inside ExecuteQuery.
			nodes = _xmlQuery.SelectNodes( nodeName );
			foreach( XmlNode xelem in nodes )
			{
				this.ExecuteQueryFromNode( xelem );
			}
		}

		internal void ParseXmlFromFile()
		{
			StringBuilder bxml = new StringBuilder(2000);
			Stream fileStream = File.Open(_sqlFile, FileMode.Open, FileAccess.Read, FileShare.Read);
			StreamReader sqlReader = new StreamReader( fileStream );
			bool reading = false;
			try
			{
				string line;
				while( (line=sqlReader.ReadLine()) != null )
				{
					// Lines before the first "---" line are skipped, and the first ordinary line
					// after the header ends the read. For example, "---<settings>",
					// "---<validatingquery>SELECT 1, NULL</validatingquery>", "---</settings>"
					// yield that three-line XML.
					if( string.Compare( line, 0, "---", 0, 3 ) == 0 )
					{
						bxml.Append( line.Substring(3) );
						// Keeps the header lines separate, so SQL split across lines does not run
						// words together.
						bxml.Append( '\n' );
						reading = true;
					}
					else if( reading )
						break;
				}
			}
			finally
			{
				sqlReader.Close();
				fileStream.Close();
			}
			_xmlQuery = new XmlDocument();
			_xmlQuery.XmlResolver = null;
			_xmlQuery.PreserveWhitespace = true;
			// If the file has no "---" lines, the text is empty and LoadXml throws.
			_xmlQuery.LoadXml( bxml.ToString() );
		}

		internal int ExecuteQueryFromNode( string nodeName )
		{
			return ExecuteQuery( nodeName, _xmlQuery.SelectSingleNode(nodeName).InnerText );
		}

		internal int ExecuteQueryFromNode( XmlNode node )
		{
			return ExecuteQuery( node.Name, node.InnerText );
		}

		internal int ExecuteQuery( string nodeName, string query )
		{
			SqlDataReader sqlRet = null;
			SqlCommand command = null;
			int ret = Int32.MinValue;
			string retString = string.Empty;

			// If there is no query
			if(null == query)
			{
				return ret;
			}
			
			// Quotes are doubled so the value stays inside a SQL string literal: a value O'Neil
			// turns '{site}' into 'O''Neil'. A null value removes the placeholder.
			foreach(string param in Context.Parameters.Keys)
			{
				// change occurances of {x} to Context.Parameters["x"] in the sql code, with quotes escaped
				string value = Context.Parameters[param];
				if( value != null )
					value = value.Replace("'", "''");
				query = query.Replace("{" + param + "}", value);
			}
			
			try
			{
				command = new SqlCommand(query, this.GlobalConn, this.GlobalTran);
				sqlRet = command.ExecuteReader();
				// The query must return at least one row with at least two columns: an int status
				// first and an optional message second.
				if( !sqlRet.Read() )
				{
					throw new Exception( "DatabaseInstaller query "+nodeName+" from "+_sqlFile+" did not return any result" );
				}
				ret = sqlRet.GetInt32( 0 );
				if( !sqlRet.IsDBNull(1) )
				{
					retString = sqlRet.GetString(1);
					this.Context.LogMessage( retString );
				}
			}
			finally
			{
				if( sqlRet != null )
					sqlRet.Close();
			}
			// The reader is closed before this check, and the message from the second column, or
			// an empty string, becomes the exception text.
			if( ret == -1 )
			{
				throw new Exception( retString );
			}
			return ret;
		}
	}
}
