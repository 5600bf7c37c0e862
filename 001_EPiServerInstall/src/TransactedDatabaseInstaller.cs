using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Configuration.Install;
using System.Collections;

namespace EPiServer.Install
{
    /// <summary>
    /// Base class for database transaction based project installers. Use this if your application
    /// are to use installer that will install either a whole database or some of its tables.
    /// </summary>
    public class TransactedDatabaseInstaller : Installer, IDatabaseInstaller
    {
        SqlConnection _conn;
        SqlTransaction _tran;

        public TransactedDatabaseInstaller(string connectionString)
        {
            _conn = new SqlConnection(connectionString);
        }

        public SqlConnection GlobalConn
        {
            get { return _conn; }
        }

        public SqlTransaction GlobalTran
        {
            get { return _tran; }
        }

        /// <summary>
        /// Installs the database
        /// </summary>
        /// <remarks>
        /// Creates a global SqlConnection and a SqlTransaction to be used by all installers running on the same
        /// chain. 
        /// </remarks>
        /// <param name="savedState"></param>
        public override void Install(IDictionary savedState)
        {
            Context.LogMessage("Opening database connection");
            try
            {
                _conn.Open();
                Context.LogMessage("Starting database transaction");
                // The transaction is named so that Rollback can target this same save point name.
                _tran = _conn.BeginTransaction(System.Data.IsolationLevel.Serializable, "TransactedDatabaseInstaller");
                base.Install(savedState);
            }
            catch (SqlException ex)
            {
                // Wrapping the error keeps the inner exception, so the installer framework calls
                // Rollback, and the open transaction is undone there.
                throw new Exception("Failed to connect to SQL database: " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new Exception("Installation failed: " + ex.Message, ex);
            }
        }

        public override void Commit(IDictionary savedState)
        {
            // Children commit first, and the database transaction commits after them.
            base.Commit(savedState);
            if (_tran != null)
            {
                Context.LogMessage("Committing database transaction");
                _tran.Commit();
            }
            else
            {
                Context.LogMessage("No database transaction to commit");
            }

            if (_conn.State != System.Data.ConnectionState.Closed)
            {
                Context.LogMessage("Closing database connection");
                _conn.Close();
            }
            else
            {
                Context.LogMessage("Database connection already closed");
            }
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            // A transaction that the server already ended has no connection and is not rolled
            // back again, so the connection below is still closed.
            if (_tran != null && _tran.Connection != null)
            {
                Context.LogMessage("Rolling back database transaction");
                _tran.Rollback("TransactedDatabaseInstaller");
            }
            else
            {
                Context.LogMessage("No database transaction to rollback");
            }

            if (_conn.State != System.Data.ConnectionState.Closed)
            {
                Context.LogMessage("Closing database connection");
                _conn.Close();
            }
            else
            {
                Context.LogMessage("Database connection already closed");
            }
        }
    }
}
