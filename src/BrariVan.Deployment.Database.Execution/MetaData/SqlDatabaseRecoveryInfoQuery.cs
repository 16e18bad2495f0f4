/*
 * Reads backup recency for the database that a SQL Server connection points at. The query object
 * only hands out its executor. The executor wraps the open connection in SMO objects, reads the
 * last full and log backup dates, and measures their age against the server's own clock fetched
 * with GETDATE, returning the result as a SqlDatabaseRecoveryInfo.
 */
using System.Data;
using System.Data.Common;
using Microsoft.SqlServer.Management.Smo;

namespace BrariVan.Deployment.Database.Execution
{
    public class SqlDatabaseRecoveryInfoQuery : MetadataQuery
    {                
        #region Constuctors
        public SqlDatabaseRecoveryInfoQuery()
        {
        }
        #endregion

        internal override MetadataQueryExecutor GetMetadataQueryExecutor()
        {
            return new SqlDatabaseRecoveryInfoQueryExecutor(this);
        }        
    }

    internal class SqlDatabaseRecoveryInfoQueryExecutor : MetadataQueryExecutor
    {
        private const string GetDateSql = "SELECT GETDATE()";

        public SqlDatabaseRecoveryInfoQueryExecutor(SqlDatabaseRecoveryInfoQuery sqlDatabaseRecoveryInfoQuery) : base(sqlDatabaseRecoveryInfoQuery)
        {
        }
        
        public override T Execute<T>(DbConnection dbConnection)
        {
            Utility.Common.ValueUtility.AssertNotNullObject("dbConnection", dbConnection);

            // Only SqlDatabaseRecoveryInfo is accepted as T. The final double cast through object
            // is what lets the concrete result be returned as T.
            if (typeof(T) != typeof(SqlDatabaseRecoveryInfo)) {
                throw new System.InvalidOperationException("Invalid type specified for generic method.");
            }

            // The cast needs a Microsoft.Data.SqlClient connection, and the database is looked up
            // by the connection's current database name. A StatementTimeout of 0 removes the time
            // limit for SMO statements.
            Microsoft.SqlServer.Management.Common.ServerConnection serverConnection = new Microsoft.SqlServer.Management.Common.ServerConnection((Microsoft.Data.SqlClient.SqlConnection)dbConnection);
            serverConnection.StatementTimeout = 0;
            Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(serverConnection);
            Microsoft.SqlServer.Management.Smo.Database database = server.Databases[dbConnection.Database];

            System.DateTime databaseLocalNow = GetDatabaseLocalNow(dbConnection);
            System.DateTime lastBackupDate = database.LastBackupDate;
            // TimeSpan.MaxValue stands for no recorded backup, which SMO reports as
            // DateTime.MinValue. Both times are converted to UTC before subtracting, so a server
            // time of 10:00 and a last backup at 08:30 give 1.5 hours.
            System.TimeSpan timeSinceLastBackup = System.TimeSpan.MaxValue;
            if (lastBackupDate != System.DateTime.MinValue) {
                timeSinceLastBackup = databaseLocalNow.ToUniversalTime() - lastBackupDate.ToUniversalTime();
            }

            System.TimeSpan timeSinceLastTransactionLogBackup = System.TimeSpan.MaxValue;            
            // Under the Simple recovery model the log backup date is not read, so the log age
            // stays TimeSpan.MaxValue.
            if (database.RecoveryModel != RecoveryModel.Simple) {
                System.DateTime lastTransactionLogBackup = database.LastLogBackupDate;
                if (lastTransactionLogBackup != System.DateTime.MinValue) {
                    timeSinceLastTransactionLogBackup = databaseLocalNow.ToUniversalTime() - lastTransactionLogBackup.ToUniversalTime();
                }
            }
            
            SqlDatabaseRecoveryInfo sqlDatabaseRecoveryInfo = new SqlDatabaseRecoveryInfo(
                timeSinceLastBackup, 
                timeSinceLastTransactionLogBackup,
                database.RecoveryModel
            );

            return (T)((object)sqlDatabaseRecoveryInfo);
        }

        private System.DateTime GetDatabaseLocalNow(DbConnection dbConnection)
        {
            System.DateTime now = new System.DateTime();

            using (DbCommand dbCommand = dbConnection.CreateCommand()) {
                dbCommand.CommandText = GetDateSql;
                using (IDataReader dataReader = dbCommand.ExecuteReader()) {
                    // GETDATE returns one row, and its first column is the server's local time.
                    dataReader.Read();
                    now = dataReader.GetDateTime(0);
                }
            }

            return now;
        }
    }
}
