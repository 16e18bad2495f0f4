namespace BrariVan.Deployment.Database.Execution
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using Microsoft.Data.SqlClient;
    using System.IO;
    using System.Reflection;
    using System.Text;

    using Microsoft.SqlServer.Management.Common;
    using Microsoft.SqlServer.Management.Smo;

    using BrariVan.Deployment.Common;
    using BrariVan.Deployment.Database.BOM;
    using BrariVan.Utility.Common.Logging;

    using SqlCommand = Microsoft.Data.SqlClient.SqlCommand;
    using Index = Microsoft.SqlServer.Management.Smo.Index;

    /// <summary>
    /// explicitly define SQLServer administrative functionality
    /// </summary>
    public class SqlServerDatabaseAdministrator : DatabaseAdministrator
    {
        /// <summary>
        /// The name of the database enabled property to set from the XML configuration files.
        /// </summary>
        public const string AutoCreateStatisticsPropertyName = "AutoCreateStatisticsEnabled";

        /// <summary>
        /// The name of the database enabled property to set from the XML configuration files.
        /// </summary>
        public const string AutoUpdateStatisticsPropertyName = "AutoUpdateStatisticsEnabled";

        // Name of the database to connect to when getting information about databases, for example  backup
        public static string MasterDatabaseName = "master";

        //Resource paths
        private const string ResourceName = "{0}.SqlServer.{1}";
        /// <summary>
        /// Combined with ResourceName and the assembly name, an assembly named A gives the manifest
        /// resource name "A.SqlServer.Server Error Message Setup.sql". The script must be embedded
        /// under the SqlServer folder with exactly this file name.
        /// </summary>
        private const string ErrorMessagesScript = "Server Error Message Setup.sql";

        /// <summary>
        /// The database parameter prefix.
        /// </summary>
        private const string _databaseParameterPrefix = @"@";

        /// <summary>
        /// Initializes a new instance of the SqlServerDatabaseAdministrator class.
        /// </summary>
        /// <param name="connectionInfo">
        /// The connection information.
        /// </param>
        public SqlServerDatabaseAdministrator(DatabaseConnectionInfo connectionInfo)
            : base(connectionInfo)
        {
        }

        #region Public Methods/Properties

        /// <summary>
        /// Gets the database parameter prefix.
        /// </summary>
        public override string DatabaseParameterPrefix
        {
            get
            {
                // Matches the "@" names that the commands in this class give their SqlParameters.
                return _databaseParameterPrefix;
            }
        }

        /// <summary>
        /// The maintain indexes.
        /// </summary>
        public override void MaintainIndexes()
        {
            this.Connect();
            try
            {
                // The SMO server wraps the same connection that Connect opened, so all SMO work
                // below must finish before the Disconnect in the finally.
                ServerConnection serverConnection = new ServerConnection((SqlConnection)this.DbConnection);
                Server server = new Server(serverConnection);

                // The database is looked up by the name in the connection info, not by the
                // connection's current database.
                Database database = server.Databases[this.DatabaseConnectionInfo.DatabaseInfo.DatabaseName];

                Log.Info("Maintaining indexes for database {0}", database.Name);

                foreach (Table table in database.Tables)
                {
                    // Each index is rebuilt on its own. A failing index is logged as a warning,
                    // and the remaining indexes and tables still run.
                    RebuildIndexes(table);
                }

                // Runs after all rebuilds and issues at most one ALTER, and only when a statistics
                // option was off.
                this.SetStatisticsProperties(database);
            }
            finally
            {
                this.Disconnect();
            }
        }

        /// <summary>
        /// Reads the product version info from the database.
        /// </summary>
        /// <param name="shouldWriteIfNoInfo">if it should write when latest not found.</param>
        /// <returns>The product version info of the database.</returns>
        /// <remarks>
        /// The version info is normally from the last log entry.
        /// If there are no log entries, an attempt is made to find it from the legacy location.
        /// </remarks>
        public override ProductVersionInfo ReadProductVersionInfo(
            bool shouldWriteIfNoInfo)
        {
            const string strTraceMessage = "Reading Product Version Info from {0}";
            Log.TraceIn(strTraceMessage, this.DatabaseConnectionInfo.DatabaseName);

            const string viewName = "vDBDeploymentLogLastEntry";

            this.Connect();

            var pvInfo = new ProductVersionInfo();
            try
            {
                var da = new SqlDataAdapter();
                var ds = new DataSet();
                var cmd = (SqlCommand)DbConnection.CreateCommand();

                // Check if the table exists, create if they do not exist
                if (this.CheckTableExistence("DatabaseDeploymentLog"))
                {
                    // The table can exist without the view, for example when an earlier creation
                    // ran CREATE TABLE but failed on CREATE VIEW. This path adds only the view.
                    // The same command object is then reused below with new text.
                    if (!this.CheckObjectExistence(viewName, "V"))
                    {
                        FillDeploymentLogViewCommandText(cmd);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    // Creates both the table and the view, so the recursive call reads them as on
                    // the existing-table path.
                    this.CreateDeploymentVersionLogTableAndView();
                    pvInfo = this.ReadProductVersionInfo(shouldWriteIfNoInfo);
                }

                // The column order here fixes the ItemArray indexes read below. Index 0 is the log
                // id and 1 to 7 are mapped; CreateDate and InstallationLogXML are fetched but not
                // used.
                cmd.CommandText =
                    "SELECT DatabaseDeploymentLogId, ProductName, ReleaseName, ReleaseType,ReleaseMajorNumber, ReleaseMinorNumber, ReleaseRevisionNumber, ReleaseBuildNumber, CreateDate, InstallationLogXML FROM vDBDeploymentLogLastEntry ";
                da.SelectCommand = cmd;
                da.Fill(ds, "vDBDeploymentLogLastEntry");

                if (ds.Tables[0].Rows.Count > 0)
                {
                    var dr = ds.Tables[0].Rows[0];

                    // "as string" turns a NULL ReleaseName into null instead of throwing; that
                    // column allows NULL.
                    pvInfo.ProductName = dr.ItemArray[1] as string;
                    pvInfo.ReleaseName = dr.ItemArray[2] as string;
                    pvInfo.ReleaseType = (ReleaseType)Enum.ToObject(typeof(ReleaseType), dr.ItemArray[3]);
                    // These casts rely on the Release*Number columns being int NOT NULL, as
                    // CreateDeploymentVersionLogTableAndView creates them. A bigint or NULL value
                    // would throw InvalidCastException.
                    pvInfo.MajorNumber = (int)dr.ItemArray[4];
                    pvInfo.MinorNumber = (int)dr.ItemArray[5];
                    pvInfo.RevisionNumber = (int)dr.ItemArray[6];
                    pvInfo.BuildNumber = (int)dr.ItemArray[7];

                    Log.Info("Detected Stored Database Product Version {0}", pvInfo.VersionNameSortString);
                }
                else
                {
                    // An empty log, including one just created, falls back to the legacy location.
                    pvInfo = this.DetermineLegacyProductVersionInfo();
                    Log.Info("Detected Legacy Product Version {0}", pvInfo.VersionNameSortString);

                    // we do not want to check a NO version info as 0.0.0.0 is the 
                    // expected uninstalled version
                    if (shouldWriteIfNoInfo
                        && pvInfo.MajorNumber >= 6)
                    {
                        this.WriteProductVersionInfo(pvInfo, string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is wrapped in a new DeploymentException, including a
                // DeploymentException from the nested calls.
                Log.Error(ex, "Cannot find Deployment Log Entry");
                throw new DeploymentException(ex);
            }
            finally
            {
                this.Disconnect();
                Log.TraceOut();
            }

            return pvInfo;
        }

        /// <summary>
        /// The check table existence.
        /// </summary>
        /// <param name="tableName">
        /// The table name.
        /// </param>
        /// <returns>
        /// returns true if the specified table name is foun
        /// </returns>
        protected override bool CheckTableExistence(string tableName)
        {
            Log.Debug("Checking Table Existence of {0}.{1}", this.DatabaseConnectionInfo.DatabaseName, tableName);
            // "U" is the sysobjects type of a user table; the other callers use "P" for a stored
            // procedure and "V" for a view.
            return this.CheckObjectExistence(tableName, "U");
        }

        /// <summary>
        /// The check procedure existence.
        /// </summary>
        /// <param name="procedureName">
        /// The procedure name.
        /// </param>
        /// <returns>
        /// Returns true if the procedure name exists.
        /// </returns>
        protected override bool CheckProcedureExistence(string procedureName)
        {
            Log.Debug("Checking Procedure Existence of {0}.{1}", this.DatabaseConnectionInfo.DatabaseName, procedureName);
            return this.CheckObjectExistence(procedureName, "P");
        }

        /// <summary>
        /// The check object existence.
        /// </summary>
        /// <param name="dbObjectName">
        /// The db object name.
        /// </param>
        /// <param name="dbObjectType">
        /// The db object type.
        /// </param>
        /// <returns>
        /// Returns true if the object exists.
        /// </returns>
        protected override bool CheckObjectExistence(string dbObjectName, string dbObjectType)
        {
            Log.Debug("Checking Object Existence of {0}.{1} Type {2}", this.DatabaseConnectionInfo.DatabaseName, dbObjectName, dbObjectType);

            var exists = false;

            this.Connect();
            try
            {
                var da = new SqlDataAdapter();
                var ds = new DataSet();

                var cmd = (SqlCommand)this.DbConnection.CreateCommand();
                // Matches on name and type only, so an object of that name in any schema of the
                // current database counts.
                cmd.CommandText = "select count(name) as Cnt from sysobjects where type = @objectType and name = @objectName";

                cmd.Parameters.Add(new SqlParameter("@objectType", SqlDbType.VarChar)).Value = dbObjectType;
                cmd.Parameters.Add(new SqlParameter("@objectName", SqlDbType.VarChar)).Value = dbObjectName;
                da.SelectCommand = cmd;
                da.Fill(ds);

                if (ds.Tables[0].Rows.Count > 0)
                {
                    var dr = ds.Tables[0].Rows[0];

                    // count() returns an int, so the cast holds. The query always returns one row,
                    // so the else branch is only a guard.
                    var tableCount = (int)dr.ItemArray[0];
                    exists = tableCount > 0;
                }
                else
                {
                    Log.Error(" There is no row in the table - this should not happen");
                    // This DeploymentException is caught by the catch below and wrapped a second
                    // time.
                    throw new DeploymentException(Framework.ErrorHandling.ErrorCode.UnknownError);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot find sysobjects table ");
                throw new DeploymentException(ex);
            }
            finally
            {
                this.Disconnect();
            }

            return exists;
        }

        /// <summary>
        /// Returns true when information_schema.columns lists the column for a table of that name
        /// in any schema.
        /// </summary>
        protected override bool CheckColumnExistence(string dbTableName, string dbColumnName)
        {
            Log.Debug("Checking Column Existence of {0}.{1}.{2}", this.DatabaseConnectionInfo.DatabaseName, dbTableName, dbColumnName);

            var exists = false;

            this.Connect();
            try
            {
                var da = new SqlDataAdapter();
                var ds = new DataSet();

                var cmd = (SqlCommand)this.DbConnection.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) AS cnt FROM information_schema.columns WHERE table_name = @tableName AND column_name = @columnName";

                cmd.Parameters.Add(new SqlParameter("@tableName", SqlDbType.VarChar)).Value = dbTableName;
                cmd.Parameters.Add(new SqlParameter("@columnName", SqlDbType.VarChar)).Value = dbColumnName;
                da.SelectCommand = cmd;
                da.Fill(ds);

                if (ds.Tables[0].Rows.Count > 0)
                {
                    var dr = ds.Tables[0].Rows[0];

                    var columnCount = (int)dr.ItemArray[0];
                    exists = columnCount > 0;
                }
                else
                {
                    Log.Error(" There is no row in the table - this should not happen");
                    throw new DeploymentException(Framework.ErrorHandling.ErrorCode.UnknownError);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot find information_schema.columns system view ");
                throw new DeploymentException(ex);
            }
            finally
            {
                this.Disconnect();
            }

            return exists;
        }

        /// <summary>
        /// Determine hosts connection Security configuration.
        /// </summary>
        /// <returns>
        /// Returns true when connection has access to alter tables
        /// </returns>
        public override bool IsSystemAdministratorConnection()
        {
            var isSysAdmin = false;

            // get this by using the T-SQL IS_SRVROLEMEMBER function which 
            // 1 (TRUE) if the login is a member of the specified server role and
            // 0 (FALSE) if it is not, and NULL (UNKNOWN) if the server role does not exist.
            this.Connect();
            try
            {
                var da = new SqlDataAdapter();
                var ds = new DataSet();
                var cmd = (SqlCommand)this.DbConnection.CreateCommand();
                cmd.CommandText = "SELECT IS_SRVROLEMEMBER ('sysadmin')";
                da.SelectCommand = cmd;
                da.Fill(ds);

                if (ds.Tables[0].Rows.Count > 0)
                {
                    var dr = ds.Tables[0].Rows[0];

                    // Only 1 counts as sysadmin. A NULL result, which IS_SRVROLEMEMBER gives for
                    // an unknown role, fails this cast and surfaces as a DeploymentException.
                    var result = (int)dr.ItemArray[0];
                    isSysAdmin = result == 1;
                    Log.Debug("The connection was checked to see if it was system administrator and the result was {0}", isSysAdmin);
                }
                else
                {
                    Log.Error("This query SELECT IS_SRVROLEMEMBER ('sysadmin') should be cool, but it is not");
                    throw new DeploymentException(Framework.ErrorHandling.ErrorCode.UnknownError);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "This query SELECT IS_SRVROLEMEMBER ('sysadmin') should be cool, but it is REALLY not");
                throw new DeploymentException(ex);
            }
            finally
            {
                this.Disconnect();
            }

            return isSysAdmin;
        }

        /// <summary>
        /// Creates the brarivan administrator staff user.
        /// </summary>
        /// <param name="adminUserName">Name of the admin user.</param>
        /// <param name="adminUserPassword">The admin user password.</param>
        /// <param name="licenseType">Type of the license.</param>
        /// <returns>The sql necessary to create an admin user</returns>
        public override List<BrariVan.Deployment.Database.BOM.SqlCommand> CreateBrarivanAdministratorStaffUser(
            string adminUserName,
            string adminUserPassword,
            int licenseType)
        {
            var retCommands = new List<BrariVan.Deployment.Database.BOM.SqlCommand>();

            const string commandDescription = "Adding the Admin Staff Member to the staf table as long as one does not exist";

            // Single quotes are doubled because both values are spliced into quoted literals:
            // O'Brien becomes O''Brien.
            var escapedUserName = EscapeSqlLiteral(adminUserName);
            var escapedUserPassword = EscapeSqlLiteral(adminUserPassword);

            // Nothing is executed here; the method only returns one batch for the caller to run.
            // AppendFormat adds no line break, so each formatted line runs straight into the next.
            // Leading spaces, quotes and parentheses are what keep the tokens apart, so keep them
            // when editing.
            var sb = new StringBuilder();
            // A row matching the name in either NAME or LOGIN is updated instead of inserted.
            // Every such row gets the new password and license type.
            sb.AppendFormat("IF EXISTS ( SELECT NAME FROM STAF WHERE [NAME] = '{0}' OR [LOGIN] = '{0}')", escapedUserName);
            sb.AppendLine("BEGIN");
            // licenseType is an int, so it is written unquoted.
            sb.AppendFormat("\tUPDATE STAF SET PASSWORD = '{0}', LICENSE_TYPE_ID ={1}", escapedUserPassword, licenseType);
            sb.AppendFormat("    WHERE [NAME] = '{0}' OR [LOGIN] = '{0}'", escapedUserName);
            sb.AppendLine("END");
            sb.AppendLine("ELSE BEGIN");
            sb.AppendLine("    INSERT INTO STAF ([NAME],[LOGIN],PASSWORD,LICENSE_TYPE_ID,SECPOLICYID,");
            sb.AppendLine("\t    PO_OVERDUE,WO_OVERDUE,s.PASSREQ)");
            sb.AppendFormat("  select '{0}' AS name,'{0}' AS login, '{1}' AS PASSWORD, {2} AS LICENSE_TYPE_ID", escapedUserName, escapedUserPassword, licenseType);
            sb.AppendLine("    ,2 AS SECPOLICYID,	0 AS PO_OVERDUE,0 AS WO_OVERDUE,0 AS PASSREQ");
            sb.AppendLine("END");

            var sqlCmd = new BrariVan.Deployment.Database.BOM.SqlCommand(sb.ToString(), commandDescription);
            retCommands.Add(sqlCmd);

            return retCommands;
        }

        /// <summary>
        /// Deletes the database named in the connection info.
        /// </summary>
        public override void DeleteDatabase()
        {
            string dbName = this.DatabaseConnectionInfo.DatabaseName;
            // Connects through master because a database cannot be dropped while the connection is
            // using it. The finally restores the name once the connection has been opened.
            this.DatabaseConnectionInfo.DatabaseName = MasterDatabaseName;
            DbConnection conn = this.DatabaseConnectionHelper.GetOpenDbConnection(this.DatabaseConnectionInfo);

            var serverConnection = new ServerConnection((SqlConnection)conn);
            var server = new Server(serverConnection);

            try
            {
                // A missing database is not an error; nothing is dropped.
                if (server.Databases.Contains(dbName))
                {
                    // Need to have exclusive access to delete a database
                    server.KillAllProcesses(dbName);
                    server.KillDatabase(dbName);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception while trying to delete database named: " + dbName);
                throw new DeploymentException(ex);
            }
            finally
            {
                this.DatabaseConnectionInfo.DatabaseName = dbName;
                this.DatabaseConnectionHelper.CloseConnection(conn);
            }
        }

        #endregion Public Methods/Properties

        /// <summary>
        /// Escapes a value for use inside a quoted SQL string literal.
        /// </summary>
        /// <param name="value">The value to escape.</param>
        /// <returns>The escaped value, or null when the value is null.</returns>
        private static string EscapeSqlLiteral(string value)
        {
            // Doubles each single quote, so it's becomes it''s. The result is only valid inside a
            // literal delimited by single quotes.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Execute the command to create the deployment log table and view.
        /// </summary>
        private void CreateDeploymentVersionLogTableAndView()
        {
            this.Connect();
            var cmd = (SqlCommand)this.DbConnection.CreateCommand();
            // Two commands are needed because SQL Server requires CREATE VIEW to be the first
            // statement of its batch.
            var cmd2 = (SqlCommand)this.DbConnection.CreateCommand();

            var sb = new StringBuilder();
            sb.AppendLine("CREATE TABLE DatabaseDeploymentLog (");
            // IDENTITY(1,1) gives increasing ids, which the view relies on to find the last entry.
            sb.AppendLine("DatabaseDeploymentLogId int IDENTITY(1,1),");
            sb.AppendLine("ProductName          varchar(255) NOT NULL,");
            sb.AppendLine("ReleaseName          varchar(255) NULL,");
            sb.AppendLine("ReleaseType          int NOT NULL,");
            sb.AppendLine("ReleaseMajorNumber   int NOT NULL,");
            sb.AppendLine("ReleaseMinorNumber   int NOT NULL,");
            sb.AppendLine("ReleaseRevisionNumber int NOT NULL,");
            sb.AppendLine("ReleaseBuildNumber   int NOT NULL,");
            sb.AppendLine("CreateDate           datetime NOT NULL,");
            sb.AppendLine("InstallationLogXML   text NULL ");
            sb.AppendLine(",CONSTRAINT DatabaseDeploymentLog_XPK ");
            sb.AppendLine("\t\t  PRIMARY KEY CLUSTERED (DatabaseDeploymentLogId ASC))");
            cmd.CommandText = sb.ToString();

            FillDeploymentLogViewCommandText(cmd2);
            try
            {
                // The table must exist before the view that selects from it. The two statements
                // are not in one transaction, so a failed view leaves the table behind;
                // ReadProductVersionInfo then completes it by adding only the view.
                cmd.ExecuteNonQuery();
                cmd2.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot persist the database log");
                throw new DeploymentException(ex);
            }
            finally
            {
                this.Disconnect();
            }
        }

        /// <summary>
        /// Fills the command text that creates the deployment log view.
        /// </summary>
        /// <param name="cmd">
        /// The command to fill.
        /// </param>
        private static void FillDeploymentLogViewCommandText(SqlCommand cmd)
        {
            var sb = new StringBuilder();
            sb.AppendLine("CREATE VIEW vDBDeploymentLogLastEntry AS");
            sb.AppendLine("\t   SELECT v.DatabaseDeploymentLogId, v.ProductName, v.ReleaseName, v.ReleaseType, ");
            sb.AppendLine("\t\t\t  v.ReleaseMajorNumber, v.ReleaseMinorNumber, v.ReleaseRevisionNumber, ");
            sb.AppendLine("\t\t\t  v.ReleaseBuildNumber, v.CreateDate, v.InstallationLogXML");
            sb.AppendLine("\t   FROM DatabaseDeploymentLog v");
            // The last entry is the row with the highest id, not the latest CreateDate. An empty
            // table yields no row, which sends ReadProductVersionInfo to the legacy lookup.
            sb.AppendLine("\t   WHERE DatabaseDeploymentLogId = ");
            sb.AppendLine("\t\t(select max(DatabaseDeploymentLogId) from DatabaseDeploymentLog)");
            cmd.CommandText = sb.ToString();
        }

#region Write PV Info
        /// <summary>
        /// Writes the product version info.
        /// </summary>
        /// <param name="pv">
        /// The product version info.
        /// </param>
        /// <param name="deploymentLogXML">
        /// The deployment Log XML.
        /// </param>
        public override void WriteProductVersionInfo(ProductVersionInfo pv, string deploymentLogXML)
        {
            this.Connect();
            var cmd = (SqlCommand)this.DbConnection.CreateCommand();

            // CreateDate comes from the server clock through getdate(), not from the caller.
            cmd.CommandText = "Insert into DatabaseDeploymentLog (ProductName, ReleaseName, ReleaseType,ReleaseMajorNumber, ReleaseMinorNumber, ReleaseRevisionNumber, ReleaseBuildNumber,CreateDate , InstallationLogXML ) values (@ProductName, @ReleaseName, @ReleaseType,@ReleaseMajorNumber, @ReleaseMinorNumber, @ReleaseRevisionNumber, @ReleaseBuildNumber,getdate(), @InstallationLogXML)";
            cmd.Parameters.Add(new SqlParameter("@ProductName", SqlDbType.VarChar)).Value = pv.ProductName;
            cmd.Parameters.Add(new SqlParameter("@ReleaseName", SqlDbType.VarChar)).Value = pv.ReleaseName;
            cmd.Parameters.Add(new SqlParameter("@ReleaseType", SqlDbType.Int)).Value = (int)pv.ReleaseType;
            cmd.Parameters.Add(new SqlParameter("@ReleaseMajorNumber", SqlDbType.Int)).Value = pv.MajorNumber;
            cmd.Parameters.Add(new SqlParameter("@ReleaseMinorNumber", SqlDbType.Int)).Value = pv.MinorNumber;
            cmd.Parameters.Add(new SqlParameter("@ReleaseRevisionNumber", SqlDbType.Int)).Value = pv.RevisionNumber;
            cmd.Parameters.Add(new SqlParameter("@ReleaseBuildNumber", SqlDbType.Int)).Value = pv.BuildNumber;
            cmd.Parameters.Add(new SqlParameter("@InstallationLogXML", SqlDbType.Text)).Value = deploymentLogXML;

            try
            {
                var stopwatch = Log.TraceIn("Starting  to write the Deployment Log");
                // The timeout comes from the DatabaseInstallerSqlTimeOutSeconds app setting. A
                // missing or non-numeric value makes int.Parse throw, and the general catch turns
                // that into a DeploymentException. In ADO.NET, a value of 0 means no timeout.
                cmd.CommandTimeout = int.Parse(System.Configuration.ConfigurationManager.AppSettings["DatabaseInstallerSqlTimeOutSeconds"]);
                cmd.ExecuteNonQuery();
                Log.TraceOut(stopwatch);
            }
            catch (SqlException ex)
            {
                // if not be able to find the table or view, create them 
                // and call this method again
                if (ex.Number == 208)
                {
                    this.CreateDeploymentVersionLogTableAndView();
                    this.WriteProductVersionInfo(pv, deploymentLogXML);
                }
                else
                {
                    Log.Error(ex, "Unhandled SQL Exception trying to persist the database log");
                    throw new DeploymentException(ex);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot persist the database log");
                throw new DeploymentException(ex);
            }
            finally
            {
                this.Disconnect();
            }
        }
#endregion

        /// <summary>
        /// Gets the change password SQL.
        /// </summary>
        /// <param name="databaseUserToFix">The database user to fix.</param>
        /// <param name="decryptedPassword">The decrypted password.</param>
        /// <returns>The SQL that sets the password of the database user.</returns>
        protected override string GetChangePasswordSql(string databaseUserToFix, string decryptedPassword)
        {
            // decryptedPassword must not be null, since Replace is called on it directly. The user
            // name goes through EscapeSqlLiteral, which passes null on.
            decryptedPassword = decryptedPassword.Replace("'", "''");
            // sp_password takes the old password, the new password and the login, in that order.
            return string.Format("sp_password NULL, '{0}', '{1}'", decryptedPassword, EscapeSqlLiteral(databaseUserToFix));
        }

        private static void ProgressEventHandler(object sender, PercentCompleteEventArgs e)
        {
            Log.Info("Database restore is {0}% complete.", e.Percent.ToString());
        }

        /// <summary>
        /// Gets the data sql data adapter.
        /// </summary>
        /// <returns>The data adapter.</returns>
        protected override IDbDataAdapter GetDataAdapter()
        {
            return new SqlDataAdapter();
        }

        /// <summary>
        /// Gets the command builder.
        /// </summary>
        /// <param name="dataAdapter">The data adapter.</param>
        /// <returns>The command builder for Sql Server</returns>
        protected override DbCommandBuilder GetCommandBuilder(IDbDataAdapter dataAdapter)
        {
            // Accepts only the SqlDataAdapter that GetDataAdapter returns; any other adapter fails
            // the cast.
            return new SqlCommandBuilder((SqlDataAdapter)dataAdapter);
        }

        /// <summary>
        /// The add server error messages.
        /// </summary>
        /// <exception cref="Exception">Bad news</exception>
        public void AddServerErrorMessages()
        {
            var dps = new UpgradeDeploymentScript
            {
                VersionUpdateType = VersionUpdateType.Performance
            };

            var asm = Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null when no resource has this name, so a missing
            // script fails at the Seek below with a NullReferenceException.
            var resourceStream = asm.GetManifestResourceStream(string.Format(ResourceName, asm.GetName().Name, ErrorMessagesScript));
            resourceStream.Seek(0, SeekOrigin.Begin);

            var sqlScript = string.Empty;

            using (var streamReader = new StreamReader(resourceStream))
            {
                var deploymentCommand = DeploymentLibrary.ConvertSqlServerFileToDeploymentCommand(streamReader, new ProductVersionInfo(), ErrorMessagesScript);
                dps.DeploymentCommands.Add(deploymentCommand);
                // Rewinds so that the same script text can be read again and stored in the
                // deployment log.
                resourceStream.Seek(0, SeekOrigin.Begin);

                // Resource is going to be sent as XML to be stored.  Using the string based SQL version
                sqlScript = streamReader.ReadToEnd();
                streamReader.Close();
            }

            // The version is read after execution with shouldWriteIfNoInfo false, so no legacy
            // entry is written here. The log entry holding the script is written even when the
            // script had errors; only then is the error count checked.
            var statistics = this.ExecuteNonUpdateDeployment(this.DatabaseConnectionInfo, this.DatabaseConnectionInfo, dps, string.Empty, string.Empty, string.Empty, string.Empty, false);
            var pvInfo = this.ReadProductVersionInfo(false);
            var xml = SerializationHelper.SerializeToXML(sqlScript);
            this.WriteProductVersionInfo(pvInfo, xml);

            if (statistics.ErrorCount > 0)
            {
                throw new Exception("Error creating server messages");
            }
        }

        #region rebuild index
        private void RebuildIndexes(Table table)
        {
            foreach (Index index in table.Indexes)
            {
                try
                {
                    Log.Info("Rebuilding index: {0}", index.Name);
                    index.Rebuild();
                }
                catch (Exception exp)
                {
                    Log.Warn(DeploymentConstants.UserMessageLoggingCategory, exp, "A problem occured while rebuilding index: {0}", index.Name);
                }
            }
        }

        #endregion REBUILD_INDEX

        #region set Statistics Properties

        /// <summary>
        /// Checks database properties like AutoCreate and AutoUpdate Statistics 
        /// and sets them, if they are not already set.
        /// </summary>
        /// <param name="database">The database.</param>
        private void SetStatisticsProperties(Database database)
        {
           // revert records whether any property changed. SMO holds property changes locally until
           // Alter, so one Alter applies both, and none is issued when both options were already
           // on.
           var revert = false;
           if (!database.AutoCreateStatisticsEnabled)
           {
               Log.Info("Setting AutoCreateStatisticsEnabled to true.");
               database.AutoCreateStatisticsEnabled = true;
               revert = true;
           }

           if (!database.AutoUpdateStatisticsEnabled)
           {
               Log.Info("Setting AutoUpdateStatisticsEnabled to true.");
               database.AutoUpdateStatisticsEnabled = true;
               revert = true;
           }

           if (revert)
           {
               database.Alter();
           }
        }

        #endregion set Statistics Properties
    }
}
