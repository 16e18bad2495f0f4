using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;

using BrariVan.Deployment.Common;
using BrariVan.Deployment.Database.BOM;
using BrariVan.Utility.Common.Logging;

namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    /// Runs the SQL of a deployment script on a database.
    /// </summary>
    /// <remarks>
    /// The runtime parameters go into the SQL in sqlcmd's form, <c>$(SystemCulture)</c>.
    /// A failing command is logged and counted in the script's statistics, and the rest still run.
    /// </remarks>
    public class SqlExecutor
    {
        private readonly DatabaseConnectionInfo _schemaConnectionInfo;

        private readonly DatabaseConnectionHelper _databaseConnectionHelper = new DatabaseConnectionHelper();

        private DbConnection _dbConnection;

        /// <summary>
        /// Initializes a new instance of the SqlExecutor class.
        /// </summary>
        /// <param name="schemaConnectionInfo">The connection to the database the scripts run on.</param>
        /// <param name="systemConnectionInfo">The system connection.</param>
        public SqlExecutor(DatabaseConnectionInfo schemaConnectionInfo, DatabaseConnectionInfo systemConnectionInfo)
        {
            _schemaConnectionInfo = schemaConnectionInfo;
            RuntimeParameters = new Dictionary<InstallerOption, string>();
        }

        /// <summary>
        /// Gets the parameters put into the SQL.
        /// </summary>
        public Dictionary<InstallerOption, string> RuntimeParameters { get; private set; }

        /// <summary>
        /// Gets the folder the installer runs from; the results of the runs are written there.
        /// </summary>
        public string DatabaseInstallPathName
        {
            get { return AppContext.BaseDirectory; }
        }

        /// <summary>
        /// Opens the connection to the database.
        /// </summary>
        public void Connect()
        {
            // Must be called before ExecuteDeploymentScript, which uses this connection without
            // checking it.
            _dbConnection = _databaseConnectionHelper.GetOpenDbConnection(_schemaConnectionInfo);
        }

        /// <summary>
        /// Closes the connection to the database.
        /// </summary>
        public void Disconnect()
        {
            _databaseConnectionHelper.CloseConnection(_dbConnection);
            // Cleared so CloseResources does not close the connection a second time.
            _dbConnection = null;
        }

        /// <summary>
        /// Runs every SQL command of the script and counts them in its statistics.
        /// </summary>
        /// <param name="upgradeDeploymentScript">The deployment script.</param>
        public void ExecuteDeploymentScript(UpgradeDeploymentScript upgradeDeploymentScript)
        {
            ExecutionStatistics statistics = new ExecutionStatistics();
            // Statistics from an earlier run of the same script object are replaced.
            upgradeDeploymentScript.ExecutionStatistics = statistics;
            // Read once per run; a missing or non-numeric setting throws before any command runs.
            int timeout = int.Parse(ConfigurationManager.AppSettings["DatabaseInstallerSqlTimeOutSeconds"]);

            foreach (DeploymentCommand deploymentCommand in upgradeDeploymentScript.DeploymentCommands)
            {
                // Set for every deployment command, so a database chosen by one file's USE line
                // does not carry over to the next. A failure here is outside the try and ends the
                // run.
                _dbConnection.ChangeDatabase(deploymentCommand.ExecuteInAlternateDatabaseName ?? _schemaConnectionInfo.DatabaseName);
                foreach (SqlCommand sqlCommand in deploymentCommand.SqlCommands)
                {
                    using DbCommand command = _dbConnection.CreateCommand();
                    command.CommandText = ReplaceRuntimeParameters(sqlCommand.CommandText);
                    command.CommandTimeout = timeout;
                    // Counted before execution, so ExecutedCount includes failures; successes are
                    // ExecutedCount minus ErrorCount.
                    statistics.ExecutedCount++;
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (DbException ex)
                    {
                        statistics.ErrorCount++;
                        Log.Error(ex, "SQL command failed ({0}): {1}", deploymentCommand.BeginCommentBody, command.CommandText);
                    }
                }
            }
        }

        /// <summary>
        /// Closes what is still open.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public void CloseResources(string message)
        {
            // Can be called when Connect never ran; Disconnect runs only while a connection is
            // held.
            if (_dbConnection != null)
            {
                Disconnect();
            }

            Log.Debug(message);
        }

        private string ReplaceRuntimeParameters(string sql)
        {
            foreach (KeyValuePair<InstallerOption, string> parameter in RuntimeParameters)
            {
                // Tokens use the enum name, such as $(SystemCulture), and are matched
                // case-sensitively. A null value removes the token, and tokens with no entry stay
                // in the SQL.
                sql = sql.Replace("$(" + parameter.Key + ")", parameter.Value ?? string.Empty);
            }

            return sql;
        }
    }
}
