using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Xml;
using System.Text;

using BrariVan.Framework.ErrorHandling;
using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;
using BrariVan.Deployment.Common;
using BrariVan.Deployment.Database.BOM;
using BrariVan.Utility.Encryption;


namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    ///   A DatabaseAdministrator is an object that provides services for a given database instance.
    ///   This includes creating and restoring a database, refreshing the database from an upgrade file, etc.
    ///   The specific functionality and abilities are dependent on the specific target DBMS implementation.
    /// </summary>
    /// <seealso cref="DatabaseAdministratorFactory.GetDatabaseAdministrator"/>
    public abstract class DatabaseAdministrator
    {
        /// <summary>
        ///   The BrariVan! Bamboo Version
        /// </summary>
        public static readonly ProductVersionInfo BrariVanVersion_Bamboo = new ProductVersionInfo(8, 0, 0, 3, "BrariVan!", "Bamboo", ReleaseType.Release, 0);

        /// <summary>
        ///   The BrariVan! Kechapi Version
        /// </summary>
        public static readonly ProductVersionInfo BrariVanVersion_Kechapi = new ProductVersionInfo(7, 0, 20, 5, "BrariVan!", "Kechapi", ReleaseType.PreRelease, 1);

        /// <summary>
        ///   The BrariVan! Akee Version
        /// </summary>
        public static readonly ProductVersionInfo BrariVanVersion_Akee = new ProductVersionInfo(7, 0, 18, 15, "BrariVan!", "Akee", ReleaseType.Patch, 8);

        /// <summary>
        ///   The BrariVan! Jaboticaba Version
        /// </summary>
        public static readonly ProductVersionInfo BrariVanVersion_Jaboticaba = new ProductVersionInfo(7, 0, 14, 73, "BrariVan!", "Jaboticaba", ReleaseType.Patch, 4);

        /// <summary>
        /// A BrariVan! Version that is earlier than Jaboticaba.  Technically this is Violet 7.1.  Here for conveniance.
        /// </summary>
        public static readonly ProductVersionInfo BrariVanVersion_7Early = new ProductVersionInfo(7, 0, 0, 0, "BrariVan!", "Prior to Jaboticaba", ReleaseType.Release, 0);

        /// <summary>
        /// A BrariVan! Version that is earlier than 7.  Here for conveniance.
        /// </summary>
        public static readonly ProductVersionInfo BrariVanVersion_6Early = new ProductVersionInfo(6, 0, 0, 0, "BrariVan!", "Prior to 7.X", ReleaseType.Release, 0);

        /// <summary>
        /// Indicates that no BrariVan! release is installed.
        /// </summary>
        public static readonly ProductVersionInfo BrariVanVersion_NOT_INSTALLED = new ProductVersionInfo(0, 0, 0, 0, "BrariVan!", "Not a Brarivan Release", ReleaseType.Release, 0);

        /// <summary>
        /// Helpes with the creation, opening and closing of Database Connections 
        /// </summary>
        private DatabaseConnectionHelper _databaseConnectionHelper;

        /// <summary>
        /// Gets or sets the database connection helper.
        /// </summary>
        /// <value>The database connection helper.</value>
        public DatabaseConnectionHelper DatabaseConnectionHelper
        {
            get { return _databaseConnectionHelper; }
            set { _databaseConnectionHelper = value; }
        }


        /// <summary>
        ///   Sets or gets the connection information used by this DatabaseAdministrator.
        /// </summary>
        public DatabaseConnectionInfo DatabaseConnectionInfo
        {
        	get { return _DatabaseConnectionInfo; }
        	set { _DatabaseConnectionInfo = value; }
        }
        /// <summary>
        ///   The current DatabaseConnectionInfo being used by this DatabaseAdministrator.
        /// </summary>
        private DatabaseConnectionInfo _DatabaseConnectionInfo;


        /// <summary>
        /// Gets or sets an active DbConnection.  This can be created by the administrator on Connect, or
        /// if the sub class would like they can create it at whatever point they want.
        /// </summary>
        /// <value>The DB connection.</value>
        public DbConnection DbConnection
        {
            get { return _dbConnection; }
            set { _dbConnection = value; }
        }
        private DbConnection _dbConnection;


        /// <summary>
        /// The current nest level of active connections. Used to ensure that multiple nested calls to
        /// Connect and Disconnect do not make multiple connects and disconnects.
        /// </summary>
        private int _connectionNestLevel;


        /// <summary>
        /// Gets the database parameter prefix.
        /// </summary>
        /// <value>The database parameter prefix.</value>
        public abstract string DatabaseParameterPrefix { get;  }
        
        /// <summary>
        /// Gets or sets the local file system.
        /// </summary>
        /// <value>The local file system.</value>
        public string LocalFileSystem
        {
            get { return _localFileSystem; }
            set { _localFileSystem = value; }
        }
        /// <summary>
        /// The local file system where the files should be put
        /// </summary>
        private string _localFileSystem;



        /// <summary>
        /// Maintains the indexes.
        /// </summary>
        public abstract void MaintainIndexes();

        /// <summary>
        ///   Returns the BrariVan! Administrator Staff User creation script
        /// </summary>
        /// <param name="adminUserName">The BrariVan! Administrator Staff Username to create</param>
        /// <param name="adminUserPassword">The BrariVan! Administrator Staff password to set</param>
        /// <param name="licenseType">The BrariVan! License type to set</param>
        /// <returns>List of Sql Commands to create the administrator staff user and set the license.</returns>
        public abstract List<SqlCommand> CreateBrarivanAdministratorStaffUser(string adminUserName, string adminUserPassword, int licenseType);

        /// <summary>
        ///   Deletes the database referenced by this administrator.
        /// </summary>
        /// <remarks>
        ///   This function does not return until the DBMS responds
        ///   that the database has been deleted.
        /// </remarks>
        public abstract void DeleteDatabase();


        /// <summary>
        /// Gets the change password SQL command text.
        /// </summary>
        /// <param name="databaseUserToFix">The database user to fix.</param>
        /// <param name="decryptedPassword">The decrypted password.</param>
        /// <returns></returns>
        protected abstract string GetChangePasswordSql(string databaseUserToFix, string decryptedPassword);


        /// <summary>
        /// Gets the command builder.
        /// </summary>
        /// <param name="dataAdapter">The data adapter.</param>
        /// <returns></returns>
        protected abstract DbCommandBuilder GetCommandBuilder(IDbDataAdapter dataAdapter);

        /// <summary>
        /// Gets the data adapter.
        /// </summary>
        /// <returns></returns>
        protected abstract IDbDataAdapter GetDataAdapter();


        /// <summary>
        ///   Gets the database connection for this administrator.
        ///   The connection is opened and ready for use.
        /// </summary>
        /// <remarks>
        ///   You generally want to call the <see cref="Disconnect()"/> method as soon as you are done executing work with this connection
        ///   This is typically done with caller in a try/finally block, calling disconnect in the finally clause.
        /// </remarks>
        /// <CODE>
        ///       Connect();
        ///       try
        ///       {
        ///         // Use Connection
        ///       }
        ///       finally
        ///       {
        ///         Disconnect();
        ///       }
        /// </CODE>
        public void Connect()
        {
            // Only the outermost Connect opens a connection; nested calls reuse DbConnection and
            // just raise the level. The reset to 0 restores a level that extra Disconnect calls
            // pushed below zero.
            if (_connectionNestLevel <= 0)
            {
                DbConnection = this.DatabaseConnectionHelper.GetOpenDbConnection(DatabaseConnectionInfo);
                _connectionNestLevel = 0;
            }

            _connectionNestLevel++;
        }

        /// <summary>
        ///   Disconnects from a previously acquired database connection.
        /// </summary>
        /// <seealso cref="Connect"/>
        public void Disconnect()
        {
            // Only the call that brings the level back to exactly 0 closes the connection. An
            // unmatched call takes it below zero and closes nothing, and the next Connect opens
            // afresh. DbConnection still holds the closed connection afterwards.
            _connectionNestLevel--;
            if (_connectionNestLevel == 0)
            {
                this.DatabaseConnectionHelper.CloseConnection(DbConnection);

            }
        }

        /// <summary>
        /// Disconnect the database connection
        /// </summary>
        /// <param name="forceHardDisconnect">if true will close the connection without regard for nested connects.</param>
        public void Disconnect(bool forceHardDisconnect)
        {
            if (forceHardDisconnect && _connectionNestLevel > 0)
            {
                // Setting the level to 1 makes the following Disconnect close the connection
                // whatever the nesting. The outer callers' own Disconnect calls then drive the
                // level negative, which the next Connect repairs.
                _connectionNestLevel = 1;
            }
            Disconnect();
        }

        /// <summary>
        ///   Determines whether this administrator is currently connected
        ///   with a database connection with system administrator privileges.
        /// </summary>
        /// <returns>
        ///   <b>true</b> if the administrator is currently connected via a db connection
        ///   with system administrator privileges;
        ///   <p/>
        ///   <b>false</b> otherwise
        /// </returns>
        /// <remarks>
        ///   The specific meaning of a system administrator is database specific.
        ///   For example, In Sql Server, this indicates that the user is in the
        ///   System Administrator role.
        /// </remarks>
        public virtual bool IsSystemAdministratorConnection()
        {
            bool returnValue = false;

            return returnValue;

        }

        /// <summary>
        /// Writes the product version info.
        /// </summary>
        /// <param name="productVersionInfo">The product version info.</param>
        /// <param name="deploymentLogXML">The deployment log XML.</param>
        public virtual void WriteProductVersionInfo(ProductVersionInfo productVersionInfo, string deploymentLogXML)
        {

        }

        /// <summary>
        /// Reads the product version info.
        /// </summary>
        /// <returns></returns>
        public virtual ProductVersionInfo ReadProductVersionInfo(bool shouldWriteIfNoInfo)
        {
            ProductVersionInfo rval = null;

            return rval;
        }

        /// <summary>
        /// Asks the Database server for metadata specified by the supplied metaDataQuery object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="metadataQuery">The MetadataQuery that describes what type of Metadata is to be requiested and 
        /// how that request is to be executed.</param>
        /// <returns></returns>
        public T QueryMetadata<T>(MetadataQuery metadataQuery) where T : class
        {
            ValueUtility.AssertNotNullObject("metadataQuery", metadataQuery);

            // Connect runs before the try, so a failed open, which leaves the level unchanged, is
            // not followed by a Disconnect.
            Connect();
            T returnValue = null;

            try
            {
                MetadataQueryExecutor mde = metadataQuery.GetMetadataQueryExecutor();

                returnValue = mde.Execute<T>(this.DbConnection);
            }
            finally
            {
                Disconnect();
            }

            return returnValue;
        }

        /// <summary>
        ///   Initializes a new administrator with the supplied connection info.
        /// </summary>
        /// <param name="connectionInfo">The connection info.</param>
        public DatabaseAdministrator(DatabaseConnectionInfo connectionInfo)
        {
            // Each administrator gets its own helper; it can be replaced through the property
            // before the first Connect.
            this.DatabaseConnectionHelper = new DatabaseConnectionHelper();

            DatabaseConnectionInfo = connectionInfo;
            _connectionNestLevel = 0;

        }


        /// <summary>
        ///   Checks for the existence of the specified table
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <returns></returns>
        protected virtual bool CheckTableExistence(string tableName)
        {
            bool returnValue = false;

            Log.Error("Need to implement Table Existence of {0}.{1}", DatabaseConnectionInfo.DatabaseName, tableName);
            
            return returnValue;
        }
          

        /// <summary>
        /// Checks the procedure existence.
        /// </summary>
        /// <param name="procedureName">Name of the procedure.</param>
        /// <returns></returns>
        protected virtual bool CheckProcedureExistence(string procedureName)
        {
            bool returnValue = false;

            Log.Error("Need to implement Procedure Existence of {0}.{1}", DatabaseConnectionInfo.DatabaseName, procedureName);

            return returnValue;
        }

        
        /// <summary>
        /// Check for existence of the database object.
        /// </summary>
        /// <param name="dbObjectName">Name of the db object.</param>
        /// <returns></returns>
        protected virtual bool CheckObjectExistence(string dbObjectName, string dbObjectType)
        {
            bool returnValue = false;

            Log.Error("Need to implement Object Existence of {0}.{1}", DatabaseConnectionInfo.DatabaseName, dbObjectName);

            return returnValue;
        }

        /// <summary>
        /// Figure out what version of the brarivan software from details of the database.  This will be used to figure out how to
        /// do an upgrade.  This is important as there could be multiple steps to jump if a customer is say on Jaboticaba and 
        /// there is a Patch to the Patch (Kechapi).  In the simple case where a customer is on a version and the next release
        /// is an upgrade, this should be simple.
        /// </summary>
        /// <returns></returns>
        protected ProductVersionInfo DetermineLegacyProductVersionInfo()
        {
            ProductVersionInfo rVal;

            // This will tell us (Hackishly) if it is Kechapi
            // Determine existence of Patch 1 (Kechapi)
            bool kechapiExists = CheckProcedureExistence("smsp_ReviseAnswer");
            if (kechapiExists)
            {
                rVal = BrariVanVersion_Kechapi;
                return rVal;
            }

            // This will tell us (Hackishly) if it is v7.0
            // Determine existence of Column introduced in Violet 7
            bool agentLevelReqExists = CheckColumnExistence("TASKS", "AGENTLEVELREQ");
            if (agentLevelReqExists)
            {
                rVal = BrariVanVersion_Akee;
                return rVal;
            }


            // This will tell us (Hackishly) if it is Jaboticaba
            // Determine existence of  Jaboticaba Table
            bool tableExists = CheckTableExistence("AssetTagCaptureLog");
            if (tableExists)
            {
                rVal = BrariVanVersion_Jaboticaba;
                return rVal;
            }

            // This will tell us (Hackishly) if it is Early 7.X
            // Determine existence of a table introduced in 7.X
            tableExists = CheckTableExistence("SL_License");
            if (tableExists)
            {
                rVal = BrariVanVersion_7Early;
                return rVal;
            }

            // This will tell us (Hackishly) if it is 6.X
            // Determine existence of the basic BrariVan Table
            tableExists = CheckTableExistence("TASKS");
            if (tableExists)
            {
                rVal = BrariVanVersion_6Early;
                return rVal;
            }

            
            rVal = BrariVanVersion_NOT_INSTALLED;


            return rVal;
        }

        /// <summary>
        /// Checks for the existence of the specified column
        /// </summary>
        /// <param name="dbTableName">Name of the db table.</param>
        /// <param name="dbColumnName">Name of the db column.</param>
        /// <returns></returns>
        protected virtual bool CheckColumnExistence(string dbTableName, string dbColumnName)
        {
            return false;
        }

        /// <summary>
        /// Update BrariVan! passwords in STAF and TIUSER tables from 7.x to 8.0 format.
        /// </summary>
        /// <param name="initialVersion">The initial version.</param>
        /// <param name="goalVersion">The goal version.</param>
        /// <returns></returns>
        public virtual bool ConvertPasswords(ProductVersionInfo initialVersion, ProductVersionInfo goalVersion)
        {
            bool rval = false;

            Log.TraceIn("Converting passwords from on Database {0} from version {1} to {2}"
                , DatabaseConnectionInfo.DatabaseName, initialVersion.MajorNumber, goalVersion.MajorNumber);
            // Keeps one connection open across both tables. UpdateTablePasswordsFromV7toV8 uses
            // DbConnection directly and needs it open, and each SaveV8Password only nests inside
            // this level.
            Connect();

            try
            {
                // STAF is keyed by ID and TIUSER by USERID. A failure in either table ends the
                // run, and rows already saved stay converted, since no transaction is used here.
                UpdateTablePasswordsFromV7toV8("STAF", "ID", "PASSWORD");
                UpdateTablePasswordsFromV7toV8("TIUSER", "USERID", "PASSWORD");

                rval = true;


            }
            catch (Exception e)
            {
                Log.Error(e, "Cannot find Deployment Log Entry");
                throw new DeploymentException(e);
            }
            finally
            {
                Disconnect();
                Log.TraceOut();
            }
            return rval;
        }

        /// <summary>
        /// Update a given table from v7.x to 8.0 encryption.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="idFieldName">Name of the id field.</param>
        /// <param name="passwordFieldName">Name of the password field.</param>
        public void UpdateTablePasswordsFromV7toV8(string tableName, string idFieldName, string passwordFieldName)
        {
            DataSet ds = new DataSet();

            string[] tables = { tableName };
            ds.Tables.Add(tableName);

            // Runs on the connection the caller has opened; this method does not connect.
            IDbCommand command = DbConnection.CreateCommand();

            // Table and column names can't be parameters, so they are formatted into the text.
            // NULL passwords are left out and stay NULL.
            command.CommandText = string.Format("select {0}, {1} from {2} WHERE {1} IS NOT NULL", idFieldName, passwordFieldName, tableName);

            IDataReader idr = command.ExecuteReader();

            try
            {
                // All rows are read into memory and the reader closed before any update, so the
                // updates below run on the same connection with no reader open on it.
                ds.Load(idr, LoadOption.OverwriteChanges, tables);
                idr.Close();
            }
            finally
            {
                idr?.Dispose();
            }

            for (int irow = 0; irow < ds.Tables[0].Rows.Count; irow++)
            {
                int id = -1;
                try
                {
                    DataRow dr = ds.Tables[0].Rows[irow];

                    Log.Debug("Cast id column to int");
                    // The id must convert to an int. The first failing row stops the conversion,
                    // and later rows stay in 7.x form.
                    id = Convert.ToInt32(dr[0]);

                    Log.Debug("Cast password column to string");
                    string passwordV7_e = dr[1] as string;

                    Log.Debug("Reading Data row {0} {1} ", irow, id);

                    string passwordV8_e = ConvertPasswordFromV7toV8(passwordV7_e);
                    SaveV8Password(tableName, idFieldName, passwordFieldName, id, passwordV8_e);

                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to convert password -- Table: {0}, Id: {1}", tableName, id);
                    throw ex;
                }
            }

        }

        /// <summary>
        /// Converts the 7x encrypted password to BrariVan! 8.x/.NET Encryption.
        /// BrariVan! 7.x passwords are lower cased first.
        /// </summary>
        /// <param name="v7_password">The v7_password.</param>
        /// <returns></returns>
        private string ConvertPasswordFromV7toV8(string v7_password)
        {
            //Convert from 7X to readable value
            string v7_decrypted = OBVANODecrypt(v7_password);

            // The plain text is lower-cased before re-encryption, so passwords that differ only in
            // case become the same stored value. An empty 7.x value becomes the encryption of the
            // empty string.
            string v8_password = ComponentEncryption.EncryptData(v7_decrypted.ToLower());

            return v8_password;
        }

        /// <summary>
        /// Save the v7.X passwords
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="newPwEncrypted_8x">The new pw encrypted_8x.</param>
        /// <returns></returns>
        private bool SaveV8Password(string tableName, string idFieldName, string passwordFieldName, int id, string newPwEncrypted_8x)
        {
            bool rval = false;

            try
            {
                // Nests within the caller's Connect, so the update uses the connection the rows
                // were loaded from.
                Connect();

                IDbCommand cmd = DbConnection.CreateCommand();

                // The prefix makes the same text fit each DBMS's parameter syntax. With a prefix
                // of "@" and STAF it reads UPDATE STAF SET PASSWORD = @newPassword WHERE ID = @id.
                cmd.CommandText = string.Format("UPDATE {0} SET {1} = {3}newPassword WHERE {2} = {3}id", tableName, passwordFieldName, idFieldName, DatabaseParameterPrefix);

                IDbDataParameter pId = cmd.CreateParameter();

                pId.ParameterName = string.Format("{0}id", DatabaseParameterPrefix);
                pId.Value = id;

                cmd.Parameters.Add(pId);

                IDbDataParameter pPw = cmd.CreateParameter();
                pPw.ParameterName = string.Format("{0}newPassword", DatabaseParameterPrefix);
                pPw.Value = newPwEncrypted_8x;

                cmd.Parameters.Add(pPw);

                int affectedRowCount = cmd.ExecuteNonQuery();
                // True only when exactly one row matched; zero or several matches are logged, not
                // thrown.
                rval = (affectedRowCount == 1);

                Log.Info("Setting 8.x Password for {0} affected {1} rows.", id, affectedRowCount);

            }
            catch (Exception ex)
            {
                Log.Error(ex,"Unhandled Exception trying to update passwords");
                throw new DeploymentException(ex);
            }
            finally
            {
                Disconnect();
            }

            return rval;
        }

        /// <summary>
        /// Executes the deployment using the datbase administrator to preform a difference upgrade.  The caller needs to have a deployment script in hand.
        /// </summary>
        /// <param name="databaseConnectionToUpgrade">The database connection to upgrade.</param>
        /// <param name="systemConnectionInfo">The system connection info.</param>
        /// <param name="upgradeDeploymentScript">The upgrade deployment script.</param>
        /// <param name="systemCulture">The system culture.</param>
        /// <param name="databaseEnvironmentSuffix">The database environment suffix.</param>
        /// <param name="databaseEnvironmentUserPassword">The database environment user password.</param>
        /// <param name="shouldThrowExceptionOnSQLError">if set to <c>true</c> [should throw exception on SQL error].</param>
        /// <param name="tablespaceName">Name of the tablespace.</param>
        /// <returns>A set of statistics of how the deployment went...  eg errors, sql executed</returns>
        public ExecutionStatistics Upgrade(DatabaseConnectionInfo databaseConnectionToUpgrade, DatabaseConnectionInfo systemConnectionInfo, UpgradeDeploymentScript upgradeDeploymentScript, string systemCulture, string databaseEnvironmentSuffix, string databaseEnvironmentUserPassword, bool shouldThrowExceptionOnSQLError, string tablespaceName)
        {
            Stopwatch timer = Log.TraceIn("Upgrading the database from {0} to {1}", upgradeDeploymentScript.InitialVersion.ToString(), upgradeDeploymentScript.GoalVersion.ToString());

            SqlExecutor sqlExecutor = new SqlExecutor(databaseConnectionToUpgrade, systemConnectionInfo);

            try
            {

                sqlExecutor.RuntimeParameters.Add(InstallerOption.SystemCulture, systemCulture);
                sqlExecutor.RuntimeParameters.Add(InstallerOption.DatabaseEnvironmentSuffix, databaseEnvironmentSuffix);
                sqlExecutor.RuntimeParameters.Add(InstallerOption.EncryptedDatabaseEnvironmentUserPassword, databaseEnvironmentUserPassword);
                sqlExecutor.RuntimeParameters.Add(InstallerOption.TablespaceName, tablespaceName);

                sqlExecutor.Connect();

                sqlExecutor.ExecuteDeploymentScript(upgradeDeploymentScript);

                sqlExecutor.Disconnect();

                // The whole script, including its ExecutionStatistics, is serialized and stored
                // with the goal version as the deployment log.
                string outputDeploymentResultsString = SerializationHelper.SerializeToXML(upgradeDeploymentScript);

                WriteProductVersionInfo(upgradeDeploymentScript.GoalVersion, outputDeploymentResultsString);

                string fileName = FileHelper.FixDirectoryName(sqlExecutor.DatabaseInstallPathName) + databaseConnectionToUpgrade.DatabaseName + '_' + upgradeDeploymentScript.GoalVersion.ReleaseType.ToString() + "_" + upgradeDeploymentScript.GoalVersion.VersionNameString + ".xml";

                SerializationHelper.SerializeXMLToFile(upgradeDeploymentScript, fileName);

          
                Log.Info(upgradeDeploymentScript.ExecutionStatistics.SummaryLogEntry());
                
                Log.TraceOut(timer);

                // The error check comes after the goal version is written and the log file saved,
                // so a run with SQL errors still records the goal version and its log before
                // throwing. With the flag off, errors show only in the returned statistics.
                if(shouldThrowExceptionOnSQLError && upgradeDeploymentScript.ExecutionStatistics.ErrorCount > 0)
                {
                    throw new DeploymentException(ErrorCode.UnknownError, 1);
                }

                return upgradeDeploymentScript.ExecutionStatistics;

            }
            finally
            {
                // Runs whether the script succeeds or throws, including the throw for SQL errors
                // above.
                sqlExecutor.CloseResources("Call to Upgrade finished.");
            }
        }

        /// <summary>
        /// Executes non update deployment...  This is used for both the creation of a new database and the installation or 
        /// BrariVan! onto an existing database.  Two different code paths would probably be better, however the complexity
        /// that is introduced by having multiple paths is a problem.  It's cleaner to have one big monolithic mongrel.
        /// </summary>
        /// <remarks>
        /// If we use create a new database we need to handle it specially...  
        /// 1. The database connection machanism needs to be different as we won't have an existing connection.
        /// 2. The mechanism for counting the tables won't work...  Maybe we'll make one that queries the database?
        /// </remarks>
        /// <param name="schemaConnectionInfo"></param>
        /// <param name="systemConnectionInfo"></param>
        /// <param name="nonUpdateDeploymentScript"></param>
        /// <param name="systemCulture"></param>
        /// <param name="databaseEnvironmentSuffix"></param>
        /// <param name="databaseEnvironmentUserPassword"></param>
        /// <param name="tablespaceName"></param>
        /// <param name="shouldThrowExceptionOnSQLError"></param> 
        public ExecutionStatistics ExecuteNonUpdateDeployment(DatabaseConnectionInfo schemaConnectionInfo, DatabaseConnectionInfo systemConnectionInfo, UpgradeDeploymentScript upgradeDeploymentScript, string systemCulture, string databaseEnvironmentSuffix, string databaseEnvironmentUserPassword, string tablespaceName, bool shouldThrowExceptionOnSQLError)
        {
            Stopwatch timer = Log.TraceIn("Executing a Non Update Deployment using filename {0}", upgradeDeploymentScript.FileName);

            SqlExecutor sqlExecutor = new SqlExecutor(schemaConnectionInfo, systemConnectionInfo);

            try
            {
                sqlExecutor.RuntimeParameters.Add(InstallerOption.SystemCulture, systemCulture);
                sqlExecutor.RuntimeParameters.Add(InstallerOption.DatabaseEnvironmentSuffix, databaseEnvironmentSuffix);
                sqlExecutor.RuntimeParameters.Add(InstallerOption.EncryptedDatabaseEnvironmentUserPassword, databaseEnvironmentUserPassword);
                sqlExecutor.RuntimeParameters.Add(InstallerOption.TablespaceName, tablespaceName);

                // The script object is changed in place, so the caller sees NoUpdate afterwards.
                upgradeDeploymentScript.VersionUpdateType = VersionUpdateType.NoUpdate; // even if we KNOW it's an update we still want to disable the freak'n update thing.


                sqlExecutor.Connect();

                sqlExecutor.ExecuteDeploymentScript(upgradeDeploymentScript);

                sqlExecutor.Disconnect();

                // ToFileTime gives a tick count of the current time, so each run gets its own file
                // name. Unlike Upgrade, no product version is written.
                string fileName = FileHelper.FixDirectoryName(sqlExecutor.DatabaseInstallPathName) + schemaConnectionInfo.DatabaseName + "_" + schemaConnectionInfo.UserName + "_" + System.DateTime.Now.ToFileTime() + ".xml";

                SerializationHelper.SerializeXMLToFile(upgradeDeploymentScript, fileName);


                
                Log.Info(upgradeDeploymentScript.ExecutionStatistics.SummaryLogEntry());

                Log.TraceOut(timer);

                if (shouldThrowExceptionOnSQLError && upgradeDeploymentScript.ExecutionStatistics.ErrorCount > 0)
                {
                    throw new DeploymentException(ErrorCode.UnknownError, 1);
                }
                return upgradeDeploymentScript.ExecutionStatistics;

            }
            finally
            {
                sqlExecutor.CloseResources("Execution of DDL finished.");
            }
        }


        /// <summary>
        /// If not set already it will set the system default technician in the STAF table as the default ERM technician in policy table.
        /// </summary>
        /// <param name="defaultTechncianName">The BrariVan! Administrator username.</param>
        /// <example>
        /// MigrateErmDefaultTechnician("Administrator");
        /// </example>
        public virtual bool MigrateErmDefaultTechnician(string defaultTechncianName)
        {
            Log.Debug("MigrateErmDefaultTechnician");
            Log.Debug("Default ERM technician name: {0}", defaultTechncianName);

            Connect();
            try
            {
                //Get STAFID of the Administrator.
                IDbCommand selectDefaultStaffId = DbConnection.CreateCommand();
                selectDefaultStaffId.CommandType = CommandType.Text;
                selectDefaultStaffId.CommandText = String.Format("Select Max(ID) from STAF where NAME={0}name", DatabaseParameterPrefix);
                IDbDataParameter pName = selectDefaultStaffId.CreateParameter();
                pName.ParameterName = string.Format("{0}name", DatabaseParameterPrefix);
                pName.Value = defaultTechncianName ?? string.Empty;
                selectDefaultStaffId.Parameters.Add(pName);
                Log.Debug("Getting default technician staf id for '{0}'", defaultTechncianName);
                object firstColumn = selectDefaultStaffId.ExecuteScalar();
                // Max over no matching rows yields one row holding NULL, so a missing name shows
                // as DBNull rather than null.
                if (firstColumn is DBNull)
                {
                    Log.Debug("Default ERM technician not found in STAF table: {0}", defaultTechncianName);
                    return false;
                }
                // The cast needs the ID column to come back as an int.
                int defaultERMTechnicianId = (int)firstColumn;
                Log.Debug("Default ERM technician found:  Id = {0}", defaultERMTechnicianId);

                //Get all policies
                IDbCommand selectPoliciesCommand = DbConnection.CreateCommand();
                selectPoliciesCommand.CommandText = "Select * from PolicyComponent where PolicyComponentTypeId = 5";
                selectPoliciesCommand.CommandType = CommandType.Text;


                //Get all properties for a given policy based on PolicyComponentId
                IDbCommand selectPolicyProperties = DbConnection.CreateCommand();
                selectPolicyProperties.CommandType = CommandType.Text;

                //Create an adapter so we can execute our sql statements and fill datasets
                IDbDataAdapter selectPoliciesda = GetDataAdapter();

                //These lines are required to get updates back to the database when you call dataAdapter.Update
                IDbDataAdapter updatePolicyPropertiesda = GetDataAdapter();
                // The returned builder is not kept. Creating it gives the adapter insert and
                // update commands derived from its SelectCommand, which needs a single-table
                // select that includes the key.
                GetCommandBuilder(updatePolicyPropertiesda);


                Log.Debug("Retreiving policies...");

                DataSet policiesDS = new DataSet();
                selectPoliciesda.SelectCommand = selectPoliciesCommand;
                selectPoliciesda.Fill(policiesDS);
                DataTable policiesTable = policiesDS.Tables[0];

                bool needToAddDefaultERMTechsinceNoValueExistInDb = false;
                string defaultPolicyPropertiesQuery = "Select * from PolicyComponentProperty where PolicyComponentId = {0}";
                // A policy counts as the default when it has no properties, or none named
                // ToAddress, Subject, Requestor, RequestorDepartment or RequestorLocation. Only
                // the first default found is updated; the break after saving keeps the flag true.
                foreach (DataRow policy in policiesTable.Rows)
                {
                    int policyId = (int)policy["POLICYCOMPONENTID"];
                    Log.Debug("Retreiving properties for policy id {0}", policyId);
                    DataSet policyDS = new DataSet();
                    selectPolicyProperties.CommandText = String.Format(defaultPolicyPropertiesQuery, policyId);
                    selectPolicyProperties.CommandType = CommandType.Text;
                    updatePolicyPropertiesda.SelectCommand = selectPolicyProperties;
                    updatePolicyPropertiesda.Fill(policyDS);
                    DataTable policyProperties = policyDS.Tables[0];


                
                    // setting the default flag is so confusing that I have decided to
                    // set the default to true and negate the flag at every chance I get.
                    if (policyProperties.Rows.Count == 0)
                    {
                        Log.Debug("Policy id {0} had no properties.  This is the default policy", policyId);
                        needToAddDefaultERMTechsinceNoValueExistInDb = true;
                    }
                    else
                    {

                        Log.Debug("Checking policy id {0} properties...", policyId);
                        needToAddDefaultERMTechsinceNoValueExistInDb = true;
                        foreach (DataRow property in policyProperties.Rows)
                        {
                            if ((string)property["PropertyName"] == "ToAddress" ||
                                (string)property["PropertyName"] == "Subject" ||
                                (string)property["PropertyName"] == "Requestor" ||
                                (string)property["PropertyName"] == "RequestorDepartment" ||
                                (string)property["PropertyName"] == "RequestorLocation")
                            {
                                needToAddDefaultERMTechsinceNoValueExistInDb = false;
                                Log.Debug("Policy id {0} is not the default policy.  It contains the following property: {1}", policyId, property["PropertyName"]);
                                break;
                            }
                        }
                    }
                    if (needToAddDefaultERMTechsinceNoValueExistInDb)
                    {
                        Log.Debug("Default policy found.  Id = {0}", policyId);

                        Log.Debug("Checking for existing default ERM technician value");


                        // Changing the template does not affect later policies, because the loop
                        // ends after this branch.
                        defaultPolicyPropertiesQuery =
                            "Select * from PolicyComponentProperty where PolicyComponentId = {0} and PropertyName = 'AssignedTechnicianId'";

                        selectPolicyProperties.CommandText = String.Format(defaultPolicyPropertiesQuery, policyId);
                        selectPolicyProperties.CommandType = CommandType.Text;

                        policyDS = new DataSet();
                        // The adapter still holds selectPolicyProperties, so this Fill runs the
                        // narrowed query just set.
                        updatePolicyPropertiesda.Fill(policyDS);
                        policyProperties = policyDS.Tables[0];




                        // Only the first matching row is changed; any further AssignedTechnicianId
                        // rows of the policy are left as they are.
                        if (policyProperties.Rows.Count > 0)      // the parameter exists
                        {
                            Log.Debug("Default technician value found...upating existing property");
                            policyProperties.Rows[0]["StringValue"] = defaultERMTechnicianId.ToString();
                        }
                        else
                        {
                            Log.Debug("Default technician value not found...adding new property");
                            DataRow newProperty = policyProperties.NewRow();
                            // Takes a new id from TI_IdGenerator at once, on the open connection;
                            // the id stays used even if the Update below fails.
                            newProperty["PolicyComponentPropertyId"] = GetNextPolicyComponentPropertyId(DbConnection);
                            newProperty["PolicyComponentId"] = policyId;
                            newProperty["PropertyName"] = "AssignedTechnicianId";
                            newProperty["StringValue"] = defaultERMTechnicianId.ToString();
                            policyProperties.Rows.Add(newProperty);
                        }

                        Log.Debug("Saving property changes");
                        updatePolicyPropertiesda.Update(policyDS);

                        break;
                    }
                }
                // False also when no policies of type 5 exist at all.
                if (!needToAddDefaultERMTechsinceNoValueExistInDb)
                {
                    Log.Debug("No default policy found.  Not updating the default ERM technician.");
                    return false;
                }
            }
            finally
            {
                Disconnect();
            }

            Log.Debug("Returning true from MigrateErmDefaultTechnician");
            return true;
        }

        /// <summary>
        ///   Use the Administrator connection to modify the BrariVan SQL Server login
        ///   password on the host SQL Server. This function helps resolve the problem
        ///   where the encrypted password in the DataAccess_***.XML file is corrupt.
        /// </summary>
        /// <param name="databaseConnectionName"></param>
        /// <param name="dataAccessXmlFileName"></param>
        public void FixBrariVanDatabaseConnectionPassword(string databaseConnectionName, string dataAccessXmlFileName)
        {
            XmlDocument dataAccessXml = new XmlDocument();
            // No external resources, such as a DTD, are resolved while loading the file.
            dataAccessXml.XmlResolver = null;
            dataAccessXml.Load(dataAccessXmlFileName);

            // Both nodes must exist and carry the attributes read below, or a
            // NullReferenceException follows.
            XmlNode defaultConnection = dataAccessXml.SelectSingleNode("//configuration/rampComponent/section[@name='DatabaseConnections']/Default");
            XmlNode dbConnection = dataAccessXml.SelectSingleNode("//configuration/rampComponent/section[@name='DatabaseConnections']/" + databaseConnectionName);

            string encryptedPassword = defaultConnection.Attributes["password"].Value;
            Log.Debug("Setting password in config file for connection: {0}", databaseConnectionName);
            dbConnection.Attributes["password"].Value = encryptedPassword;
            // The file is saved before the database password changes, so a failed change leaves
            // the file already holding the Default password.
            dataAccessXml.Save(dataAccessXmlFileName);

            string userId = dbConnection.Attributes["user"].Value;
            string decryptedPassword = ComponentEncryption.DecryptData(encryptedPassword);

            Connect();
            IDbCommand passwordCmd = DbConnection.CreateCommand();
            // GetChangePasswordSql gets the plain-text password. The login named by the
            // connection's user attribute is set to the Default connection's password.
            passwordCmd.CommandText = GetChangePasswordSql(userId, decryptedPassword);


            try
            {
                Log.Debug("Changing database password for user: {0}", userId);
                passwordCmd.ExecuteNonQuery();
                Log.Debug("Changed password for user: {0}", userId);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to change password for user: {0}", userId);
                throw new DeploymentException(ex);
            }
            finally
            {
                Disconnect();
            }


        }


        /// <summary>
        /// Gets the next policy component property id.
        /// </summary>
        /// <param name="DbConnection">The db connection.</param>
        /// <returns></returns>
        private int GetNextPolicyComponentPropertyId(DbConnection DbConnection)
        {
            IDbCommand nextIdCommand = DbConnection.CreateCommand();
            nextIdCommand.CommandType = CommandType.Text;
            nextIdCommand.CommandText = @"Select Max(NextIdValue) from TI_IdGenerator where TableName='PolicyComponentProperty.PolicyComponentPropertyId'";
            // The stored value is the last id handed out: with NextIdValue 41 this returns 42 and
            // stores 42. A missing generator row gives DBNull, and the cast throws.
            int nextId = (int)nextIdCommand.ExecuteScalar();
            nextId++;
            nextIdCommand.CommandText = String.Format(@"Update TI_IdGenerator set NextIdValue = {0} where tableName = 'PolicyComponentProperty.PolicyComponentPropertyId'", nextId);
            nextIdCommand.ExecuteNonQuery();
            return nextId;
        }


        /// <summary>
        /// Decrypts a string encrypted with the 7.x scheme.
        /// </summary>
        /// <param name="sEncryptedString">The s encrypted string.</param>
        /// <returns></returns>
        private string OBVANODecrypt(string sEncryptedString)
        {
            byte[] gabyDecodeSearchTable = new byte[]{90,84,91,92,85,78,72,79,86,93,94,87,80,73,66,60,67,74,81,88
        ,95,89,82,75,68,61,54,48,55,62,69,76,83,77,70,63,56,49,42,36
        ,43,50,57,64,71,65,58,51,44,37,30,24,31,38,45,52,59,53,46,39
        ,32,25,18,12,19,26,33,40,47,41,34,27,20,13,6,0,7,14,21,28
        ,35,29,22,15,8,1,2,9,16,23,17,10,3,4,11,5};


            // Null or empty input gives an empty string, so a missing 7.x password converts
            // without error.
            if (sEncryptedString == null || sEncryptedString == string.Empty)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            char cParam;
            int length = sEncryptedString.Length;
            byte bdata, bDataRem;
            // The state starts from the string length, so each character's result depends on the
            // total length as well as on its position.
            uint PseudoRandom = (uint)sEncryptedString.Length;

            if (sEncryptedString == null || sEncryptedString.Length == 0)
            {
                return sEncryptedString;
            }

            // Only characters from 32 to 127 are decoded; others are copied unchanged. Each
            // decoded character is moved down by 32, XORed with the low byte of the running state,
            // looked up in the table and moved back up by 32.
            foreach (char c in sEncryptedString)
            {
                cParam = c;
                bdata = (byte)c;
                if (bdata >= 32 && bdata <= 127)
                {
                    bdata = (byte)(bdata - 32);
                    bDataRem = bdata;

                    // The state rotates left by 3 bits except when the count of characters still
                    // to decode is a multiple of 4. After the XOR, the state adds that count (then
                    // decremented) and the character's value from before the XOR.
                    if ((length & 3) != 0)
                    {
                        PseudoRandom = (PseudoRandom << 3) | (PseudoRandom >> 29);
                    }
                    PseudoRandom = PseudoRandom & 4294967071;
                    bdata = (byte)(bdata ^ ((PseudoRandom) & 255));
                    PseudoRandom += (uint)length--;
                    PseudoRandom += bDataRem;
                    cParam = Convert.ToChar((byte)(gabyDecodeSearchTable[bdata] + 32));
                }
                sb.Append(cParam);

            }
            return sb.ToString();
        }
    }
}
