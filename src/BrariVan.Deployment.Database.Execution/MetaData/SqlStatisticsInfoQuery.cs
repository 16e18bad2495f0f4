/*
 * Reads a database's automatic statistics settings through SMO. SqlStatisticsInfoQuery only hands
 * out an executor bound to itself. The executor checks the requested result type, wraps the
 * connection in an SMO server connection and finds the database named by that connection. It then
 * returns the auto-create and auto-update statistics flags as a SqlStatisticsInfo.
 */
using System.Data.Common;
using Microsoft.SqlServer.Management.Smo;

namespace BrariVan.Deployment.Database.Execution
{
    public class SqlStatisticsInfoQuery : MetadataQuery
    {                
        #region Constuctors
        public SqlStatisticsInfoQuery()
        {
        }
        #endregion

        internal override MetadataQueryExecutor GetMetadataQueryExecutor()
        {
            return new SqlStatisticsInfoQueryExecutor(this);
        }        
    }

    internal class SqlStatisticsInfoQueryExecutor : MetadataQueryExecutor
    {
        public SqlStatisticsInfoQueryExecutor(SqlStatisticsInfoQuery sqlStatisticsInfoQuery) : base(sqlStatisticsInfoQuery)
        {
        }

        public override T Execute<T>(DbConnection dbConnection)
        {
            Utility.Common.ValueUtility.AssertNotNullObject("dbConnection", dbConnection);

            // Only SqlStatisticsInfo is accepted as T, and any other type throws before the
            // connection is used.
            if (typeof(T) != typeof(SqlStatisticsInfo)) {
                throw new System.InvalidOperationException("Invalid type specified for generic method.");
            }

            // The cast requires a Microsoft.Data.SqlClient.SqlConnection, so any other
            // DbConnection type throws InvalidCastException here.
            Microsoft.SqlServer.Management.Common.ServerConnection serverConnection = new Microsoft.SqlServer.Management.Common.ServerConnection((Microsoft.Data.SqlClient.SqlConnection)dbConnection);
            // Optimize index may exceed the default 30 seconds timeout, so we'll have to override it with zero (infinity)
            serverConnection.StatementTimeout = 0;

            Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(serverConnection);
            // The lookup uses the connection's current Database name, so the connection must
            // already point at the target database.
            Microsoft.SqlServer.Management.Smo.Database database = server.Databases[dbConnection.Database];
            SqlStatisticsInfo sqlStatisticsInfo = new SqlStatisticsInfo(
                database.AutoCreateStatisticsEnabled,
                database.AutoUpdateStatisticsEnabled
            );

            // Casting through object lets the concrete result be returned as T, which the check
            // above has limited to SqlStatisticsInfo.
            return (T)((object)sqlStatisticsInfo);
        }
    }
}
