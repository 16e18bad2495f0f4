/*
 * Builds provider and connection strings for a target database and opens ADO.NET or OLE DB
 * connections with them. Each public call first runs InitConnectionStrings, which fills the
 * instance fields from app settings when no connection info is given, or otherwise from a
 * SqlConnectionStringBuilder. The open and close methods then read those fields, so an instance
 * reflects the last connection info it was given. Log messages and the DeploymentException thrown
 * on failure use a copy of the connection string taken before the password is added.
 */
using System;
using System.Data.Common;
using System.Data.OleDb;
using Microsoft.Data.SqlClient;
using System.Configuration;

using BrariVan.Deployment.Common;
using BrariVan.Utility.Common.Logging;

using BrariVan.Utility.Encryption;

namespace BrariVan.Deployment.Database.Execution
{
    public class DatabaseConnectionHelper
    {
        #region Constants

        /// <summary>
        /// SqlServerProvider is the invariant name passed to DbProviderFactories.GetFactory.
        /// SqlOleDBProvider goes into the Provider= prefix of the OLE DB connection string.
        /// </summary>
        public static String SqlServerProvider = "System.Data.SqlClient";
        public static String SqlOleDBProvider = "sqloledb";        

        /// <summary>
        /// Keys looked up in ConfigurationManager.AppSettings when no connection info is supplied.
        /// </summary>
        private static String ProviderStringArgumentName = "provider";
        private static String ConnectionStringArgumentName = "connectionString";
        #endregion

        #region Fields
        private DbProviderFactory _dbProviderFactory;
        private DbConnectionStringBuilder _connectionStringBuilder;

        private string _databaseProviderName;
        private string _connectionStringWithoutPassword;

        private string _connectionString;

        private string _oleProviderName;
        private string _oleConnectionString;
        #endregion

        #region Properties
        #endregion

        #region Constructors

        public DatabaseConnectionHelper()
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// With false nothing is assigned, and earlier field values stay in place.
        /// </summary>
        private void InitConnectionStrings(bool fromConfigurationSettings)
        {
            if (fromConfigurationSettings)
            {
                _databaseProviderName = ConfigurationManager.AppSettings[DatabaseConnectionHelper.ProviderStringArgumentName];
                _connectionString = ConfigurationManager.AppSettings[DatabaseConnectionHelper.ConnectionStringArgumentName];
            }

        }

        private void InitConnectionStrings(DatabaseConnectionInfo databaseConnectionInfo)
        {
            // A null argument falls back to the provider and connection string in app settings.
            // The OLE DB fields and the password-free copy are then left as they were.
            if (null == databaseConnectionInfo)
            {
                InitConnectionStrings(true);
                return;
            }

            // In C# the Oracle10g label is matched before default whatever their textual order.
            // Oracle10g therefore throws NotSupportedException, and every other type,
            // SqlServer2005 included, gets the SQL Server settings.
            switch (databaseConnectionInfo.DatabaseInfo.DatabaseType)
            {
                case TargetDBMS.SqlServer2005:
                default:
                    _databaseProviderName = DatabaseConnectionHelper.SqlServerProvider;
                    _dbProviderFactory = DbProviderFactories.GetFactory(_databaseProviderName);

                    SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder();
                    sqlConnectionStringBuilder.DataSource = databaseConnectionInfo.DatabaseInfo.DatabaseServerName;

                    sqlConnectionStringBuilder.InitialCatalog = databaseConnectionInfo.DatabaseInfo.DatabaseName;
                    // Both branches copy the connection string before any password is set. That
                    // copy holds the server, the database and, for SQL authentication, the user
                    // name, and it is the form used in log messages and exceptions.
                    if (databaseConnectionInfo.DatabaseCredentials.UseIntegratedSecurity)
                    {
                        sqlConnectionStringBuilder.IntegratedSecurity = true;
                        _connectionStringWithoutPassword = sqlConnectionStringBuilder.ConnectionString;
                    }
                    else
                    {
                        sqlConnectionStringBuilder.IntegratedSecurity = false;
                        sqlConnectionStringBuilder.UserID = databaseConnectionInfo.DatabaseCredentials.UserName;
                        _connectionStringWithoutPassword = sqlConnectionStringBuilder.ConnectionString;

                        sqlConnectionStringBuilder.Password =
                             databaseConnectionInfo.DatabaseCredentials.Password;
                    }

                    _connectionStringBuilder = sqlConnectionStringBuilder;


                    _oleProviderName = DatabaseConnectionHelper.SqlOleDBProvider;
                    _connectionString = _connectionStringBuilder.ConnectionString;
                    // For example, a builder string of Data Source=srv;Initial
                    // Catalog=db;Integrated Security=True becomes Provider=sqloledb;Data
                    // Source=srv;Initial Catalog=db;Integrated Security=True.
                    _oleConnectionString = String.Format("Provider={0};{1}", _oleProviderName, _connectionString);
                    break;

                case TargetDBMS.Oracle10g:
                    throw new NotSupportedException();
            }

        }

        public DbConnection GetOpenDbConnection(DatabaseConnectionInfo databaseConnectionInfo)
        {
            InitConnectionStrings(databaseConnectionInfo);
            DbConnection dbConnection = null;

            try
            {
                // The factory is looked up again from the provider name, so the app-settings path,
                // which sets no factory, works the same way.
                _dbProviderFactory = DbProviderFactories.GetFactory(_databaseProviderName);
                dbConnection = _dbProviderFactory.CreateConnection();
                dbConnection.ConnectionString = _connectionString;

                dbConnection.Open();
                Log.Info("Connected to the Database: Provider='{0}', Connection String='{1}'", _databaseProviderName, _connectionStringWithoutPassword);
            }
            catch (Exception exc)
            {
                string message = string.Format("Cannot Connect to the Database: Provider='{0}', Connection String='{1}'", _databaseProviderName, _connectionStringWithoutPassword);
                Log.Error(exc, message);
                // A connection that was created but failed to open is disposed before the error is
                // rethrown as DatabaseConnectionError, so the caller never gets a connection that
                // did not open.
                dbConnection?.Dispose();
                throw new DeploymentException(exc, DeploymentErrorCode.DatabaseConnectionError, _databaseProviderName, _connectionStringWithoutPassword);

            }
            return dbConnection;

        }
        #region GetConnectionString

        /// <summary>
        /// Uses a throwaway instance and returns the full string, including the password under SQL
        /// authentication. With a null argument it returns the value from app settings.
        /// </summary>
        public static string GetConnectionString(DatabaseConnectionInfo databaseConnectionInfo)
        {
            DatabaseConnectionHelper databaseConnectionHelper = new DatabaseConnectionHelper();
            databaseConnectionHelper.InitConnectionStrings(databaseConnectionInfo);
            return databaseConnectionHelper._connectionString;
        }

        #endregion GetConnectionString

        /// <summary>
        /// Opens through OleDbFactory with the Provider-prefixed string and wraps failures the same
        /// way, reporting the OLE DB provider name.
        /// </summary>
        public OleDbConnection getOpenOleDbConnection(DatabaseConnectionInfo databaseConnectionInfo)
        {
            InitConnectionStrings(databaseConnectionInfo);
            OleDbConnection dbConnection = null;

            try
            {
                OleDbFactory dbProviderFactory = OleDbFactory.Instance;
                dbConnection = dbProviderFactory.CreateConnection() as OleDbConnection;
                dbConnection.ConnectionString = _oleConnectionString;

                dbConnection.Open();
                Log.Info("Connected to the Database: Provider='{0}', Connection String='{1}'", _oleProviderName, _connectionStringWithoutPassword);
            }
            catch (Exception exc)
            {
                string message = string.Format("Cannot Connect to the Database: Provider='{0}', Connection String='{1}'", _oleProviderName, _connectionStringWithoutPassword);
                Log.Error(exc, message);
                dbConnection?.Dispose();
                throw new DeploymentException(exc, DeploymentErrorCode.DatabaseConnectionError, _oleProviderName, _connectionStringWithoutPassword);

            }
            return dbConnection;

        }

        #region Close
        /// <summary>
        /// A null connection is ignored, and errors on close are logged rather than thrown. The log
        /// shows the provider and the password-free string from the last InitConnectionStrings
        /// call.
        /// </summary>
        public void CloseConnection(DbConnection dbConnection)
        {
            if (dbConnection != null)
            {
                try
                {
                    dbConnection.Close();
                    Log.Info("Disconnected from the Database: Provider='{0}', Connection String='{1}'", _databaseProviderName, _connectionStringWithoutPassword);
                }
                catch (Exception exc)
                {
                    Log.Error(exc, "Error disconnecting from the Database");
                }
            }
        }
        #endregion Close

        #region ExecuteQuery
        #endregion ExecuteQuery

        #endregion
    }
}
