/*
 * Exposes one shared SqlConnection and SqlTransaction through read-only properties.
 */
using System.Data.SqlClient;

namespace EPiServer.Install
{
	interface IDatabaseInstaller
	{
		SqlConnection GlobalConn{ get; }
		SqlTransaction GlobalTran{ get;}
	}
}
