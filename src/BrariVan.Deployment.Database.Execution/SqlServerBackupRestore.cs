/*
 * Backs up a SQL Server database into a backup set and restores one from a backup set as a new
 * database on a target server, through SMO and direct SQL over a shared connection. A backup
 * writes a single .bak file to the server's backup directory. It then copies that file into the
 * backup set over the server's administrative drive share and records the server's major.minor
 * version in the set's properties. A restore checks that version and the server's settings, copies
 * the file the other way, and picks an environment suffix that no existing login uses. It then
 * relocates and renames the database files to carry that suffix and restores. For databases newer
 * than a given product version it also recreates the suffixed logins, users, roles and object
 * owners, drops the old users, and rewrites the reporting views to the new schema.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using BrariVan.Deployment.Database.BOM;
using BrariVan.Deployment.Common;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;
using BrariVan.Utility.Encryption;

using SqlCommand = Microsoft.Data.SqlClient.SqlCommand;

namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    /// This class handles database backup and restore.
    /// </summary>
    public class SqlServerBackupRestore : DatabaseBackupRestore
    {
        #region "constants"

        /// <summary>
        /// Filled with the backup set's creation time, so a backup and a later restore of the same
        /// set derive the same file name.
        /// </summary>
        private const string BackupFileNameTemplate = @"TI_{0}.bak";
        private const string HiddenShareSymbol = "$";
        /// <summary>
        /// These three values match the Type column of the file list SMO reads from a backup
        /// device: full-text catalog, data file and log file.
        /// </summary>
        private const string FullTextFileType = "F";
        private const string DataFileType = "D";
        private const string LogFileType = "L";
        /// <summary>
        /// Inserted between the database name and the file number when logical log file names are
        /// built.
        /// </summary>
        private const string LogFileSuffix = "_log";
        /// <summary>
        /// Formats a suffix from a counter, for example 2 gives "_2".
        /// </summary>
        private const string SuffixTemplate = "_{0}";
        private const string LogicalNameColumnName = "LogicalName";
        private const string PhysicalNameColumnName = "PhysicalName";
        private const string TypeColumnName = "Type";
        private const string WorkstationState = "WorkstationState";
        private const string SqlServerVersionKey = "SqlServerVersion";

        private static readonly string BrariVanAppUserName = "BrariVanApp";
        private static readonly string BrariVanRptUserName = "BrariVanRpt";
        private static readonly string BrariVan80UserName = "BrariVan80";
        private static readonly string BrariVanSecurityUserName = "BrariVanSecurity";
        private static readonly string BrariVanSecurityAdminRoleName = "BrarivanSecurityAdmin";
        private static readonly string BrariVanSecurityClientRoleName = "BrariVanSecurityClient";
        private static readonly string BrariVanReadOnlyRoleName = "BrarivanReadOnly";
        private static readonly string DdlAdminRole = "db_ddladmin";
        private static readonly string DbOwnerRoleName = "db_owner";
        private static readonly string DbReaderRoleName = "db_datareader";
        private static readonly string DbWriterRoleName = "db_datawriter";
        /// <summary>
        /// Regular expression allowing any whitespace between the two words; it is replaced by
        /// AlterView when a reporting view script is rewritten.
        /// </summary>
        private static readonly string CreateView = @"Create[\s]+View ";
        private static readonly string AlterView = "Alter View ";
        /// <summary>
        /// Formats a schema prefix ending in a dot, for example user name plus "_1" gives
        /// "BrariVanRpt_1."; the original form is regex-escaped before matching so the dot is
        /// literal.
        /// </summary>
        private static readonly string BrariVanRptReplaceExpression = "{0}{1}.";
        /// <summary>
        /// Matched against and substituted into dependency URNs to move an unresolved reference
        /// from the old reporting schema to the new one.
        /// </summary>
        private static readonly string UrnSchemaExpression = "@Schema='{0}'";
        private static readonly string AnsiNullStatement = "SET ANSI_NULLS";
        private static readonly string QuotedIdentifierStatement = "SET QUOTED_IDENTIFIER";
        /// <summary>
        /// URN type that SMO dependency discovery gives to references it cannot resolve.
        /// </summary>
        private static readonly string UnresolvedEntity = "UnresolvedEntity";

        #endregion "constants"

        #region "SQL"

        private static readonly string UseDatabaseSql = "use [{0}]";
        /// <summary>
        /// Identifier and literals are escaped with EscapeSqlIdentifier and EscapeSqlLiteral before
        /// formatting, since they are not passed as parameters.
        /// </summary>
        private static readonly string RenameLogicalFilenameSql = @"ALTER DATABASE [{0}] MODIFY FILE (NAME=N'{1}', NEWNAME=N'{2}')";
        private static readonly string AddLoginSql = "exec sp_addlogin @loginame=@p0, @passwd=@p1, @defdb=@p2";
        private static readonly string AddDatabaseUserSql = "exec sp_adduser @loginame = @p0";
        private static readonly string AddDatabaseUserToRole = "exec sp_addrolemember @p0, @p1";
        private static readonly string DropDatabaseUserSql = "exec sp_dropuser @p0";
        private static readonly string FileExistsOnSqlServerSql = "execute xp_fileexist @p0";

        private static readonly string ChangeObjectOwnerSql =
            @"
                    DECLARE @CurrentOwner VARCHAR(255)
                    DECLARE @NewOwner VARCHAR(255)

                    BEGIN
                        SET @CurrentOwner = @p0
                        SET @NewOwner = @p1

                        SET NOCOUNT ON
                        IF OBJECT_ID('tempdb..#ChangeOwnerObjects') IS NOT NULL DROP TABLE #ChangeOwnerObjects

                        SELECT 
                            so.name
                        INTO 
                            #ChangeOwnerObjects
                        FROM 
                            sysobjects so  
                        WHERE
                            uid in (SELECT uid from sysusers where name = @CurrentOwner)

                        DECLARE ObjectsToChangeOwner Cursor	
                        FOR 
                        SELECT name FROM #ChangeOwnerObjects
                        OPEN ObjectsToChangeOwner

                        DECLARE @ObjectName VARCHAR(255)
                        FETCH NEXT FROM ObjectsToChangeOwner INTO @ObjectName
                        WHILE @@FETCH_STATUS = 0
                        BEGIN
                            DECLARE @ObjectToChange VARCHAR(255)
                            SET @ObjectToChange = @CurrentOwner + '.' + @ObjectName
                            EXEC sp_changeobjectowner @ObjectToChange, @NewOwner
                            FETCH NEXT FROM ObjectsToChangeOwner INTO @ObjectName
                        END
                        CLOSE ObjectsToChangeOwner
                        DEALLOCATE ObjectsToChangeOwner
                    END";

        #endregion

        #region "Variables"

        /// <summary>
        /// Inclusive bounds checked by IsSQLServerVersionSupported; a server version of 11.0
        /// passes, while 12.0 fails.
        /// </summary>
        private Version MinimumRequiredSqlServerVersion = new Version(9, 0);
        private Version MaximumRequiredSqlServerVersion = new Version(11, 0);
        /// <summary>
        /// The four logins recreated with the new suffix on restore; every per-login loop in this
        /// class walks them in this order.
        /// </summary>
        private string[] _loginNames = new string[] { BrariVanAppUserName, BrariVanRptUserName, BrariVanSecurityUserName, BrariVan80UserName };

        #endregion

        #region Constructor

        public SqlServerBackupRestore(DatabaseConnectionInfo databaseConnectionInfo)
            : base(databaseConnectionInfo)
        {
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Opens a connection to the configured database and places the backup in the SQL Server's
        /// own backup directory. The backup set gets a copy only if the file can be reached over
        /// the server's administrative share; a failed copy only logs a warning, so the backup
        /// itself does not fail.
        /// </summary>
        protected override void BackupCore(DeploymentValues deploymentValues, DatabaseBackupOption databaseBackupOption, BackupSet backupSet)
        {
            Microsoft.SqlServer.Management.Smo.RecoveryModel recoveryModel;
            ServerConnection serverConnection;
            string databaseBackupFileName;
            string destinationFile;
            string sourceFile;
            bool databaseBackupOptionIsFull;
            Server server;

            using DbConnection databaseConnection = GetOpenDbConnection();
            serverConnection = GetServerConnection(databaseConnection);
            server = new Server(serverConnection);

            // Create the backup file name and specify the temporary location on the server.

            databaseBackupFileName = BuildBackupFileName(backupSet);
            // This is a path local to the SQL Server machine, not to this process.
            destinationFile = GetBackupFileNameOnSqlServer(server, databaseBackupFileName);

            // Backup the database itself.

            BackupDatabaseToFile(destinationFile, server);

            // Determine if the full transaction log needs to be backed up.  Used to check if the Recovery Model is set to
            // simple.  If it is, then the log file does not exist (because it has been re-used).

            recoveryModel = server.Databases[DatabaseConnectionInfo.DatabaseInfo.DatabaseName].RecoveryModel;

            // The transaction log is backed up to the same file only for a full backup of a
            // database that is not in simple recovery.
            databaseBackupOptionIsFull = (databaseBackupOption == DatabaseBackupOption.Full);

            if ((databaseBackupOptionIsFull) && (recoveryModel != Microsoft.SqlServer.Management.Smo.RecoveryModel.Simple))
            {
                BackupTransactionLogToFile(destinationFile, server);
            }

            // Copy the database backup from the SQL Server to the backup set.

            sourceFile = ConvertSqlServerLocalPathToUnc(destinationFile, server.Name);
            // The destination file is now the copy inside the backup set, under the same file name
            // as on the server.
            destinationFile = Path.Combine(backupSet.DatabaseDirectory.FullName, databaseBackupFileName);

            if (!TryCopyFile(sourceFile, destinationFile))
            {
                // After this, the server's major.minor version is stored under
                // SqlServerVersionKey, and TargetServerIsValid reads that value back on restore.
                Log.Warn(DeploymentConstants.UserMessageLoggingCategory,
                         string.Format(
                             "Failed to copy database backup file to backup set.  Please copy the file from {0} to {1}",
                             sourceFile, destinationFile));
            }

            // Register the version of SQL Server that was backed up to the backup set.

            backupSet.Properties.Add(SqlServerVersionKey, GetSqlServerVersion().ToString(2));
        }

        /// <summary>
        /// Restores the database from the given backup set.
        /// </summary>
        protected override void RestoreCore(DeploymentValues deploymentValues, BackupSet backupSet)
        {
            // Order matters in the restore: connect to the master database, validate, copy the
            // backup file, choose a suffix, relocate the files and restore. It then renames the
            // logical files and, for newer product versions, rebuilds the users and views.
            ServerConnection serverConnection;
            string databaseName;
            string localBackupFileName;
            string localBackupFileNameOnSqlServer;
            string encryptedDatabasePassword;
            string databasePassword;
            Server server;

            // Save this for reference later.

            databaseName = DatabaseConnectionInfo.DatabaseName;

            // Make a new connection to the sql server instance, but to the Master database instead of BrariVan.
            // We'll need to do this to check the sql server instances databases, and to perform the physical restore operation.

            DatabaseConnectionInfo.DatabaseName = SqlServerDatabaseAdministrator.MasterDatabaseName;

            using DbConnection databaseConnection = GetOpenDbConnection();
            // The SMO server, and every SQL command below, share this one master-database
            // connection.
            serverConnection = GetServerConnection(databaseConnection);
            server = new Server(serverConnection);

            // Every failed check inside TargetServerIsValid is logged before this single exception
            // is thrown.
            if (!TargetServerIsValid(backupSet))
            {
                object[] errorCodeMessageParameters = { DatabaseConnectionInfo.ServerName };

                throw new TargetSqlServerNotValidException(errorCodeMessageParameters);
            }

            // The restore never overwrites: an existing database with the target name stops the
            // operation.
            if (server.Databases.Contains(databaseName))
            {
                object[] errorCodeMessageParameters = { databaseName };

                throw new DatabaseAlreadyExistsException(errorCodeMessageParameters);
            }

            // Create the backup file name and specify the temporary location on the server.

            localBackupFileName = BuildBackupFileName(backupSet);

            // Built the same way as in BackupCore, so it points to the file name the backup
            // produced for this set.
            localBackupFileNameOnSqlServer = GetBackupFileNameOnSqlServer(server, localBackupFileName);

            // Copy the backup file from the backup set to a temporary location on the target sql server.

            string sourceBackupFile = Path.Combine(backupSet.DatabaseDirectory.FullName, localBackupFileName);
            // For example, D:\Backup\TI_x.bak on server SQL01\INST becomes
            // \\SQL01\D$\Backup\TI_x.bak.
            string uncPathToSqlServerBackupFile = ConvertSqlServerLocalPathToUnc(localBackupFileNameOnSqlServer, server.Name);

            if (!TryCopyFile(sourceBackupFile, uncPathToSqlServerBackupFile))
            {
                // Copy failed - check for an existing backup file on the SQL Server on which to execute the restore.  This
                // would happen in the case where the database has already been restored and the files have not been moved.
                // This issue would arise in the case where the user does not properly exit the database restore wizard and
                // attempts to restore again or attempts to upgrade.  If the file does not exist, throw an exception.

                FileInfo backupFileOnSqlServerFile = new FileInfo(localBackupFileNameOnSqlServer);

                // The existence check runs through the SQL Server itself, so it sees the server's
                // local path rather than the UNC path.
                if (FileExistsOnSqlServer(backupFileOnSqlServerFile, server, databaseConnection))
                {
                    Log.Warn("Failed to copy backup file from the backup set to the Sql Server.  Using existing file already present in backup directory on target Sql Server.");
                }
                else
                {
                    throw new DeploymentException(DeploymentErrorCode.BackupFileNotAvailableOnSqlServer, sourceBackupFile,
                                                  localBackupFileNameOnSqlServer);
                }
            }

            string originalSuffix = backupSet.Properties["EnvironmentSuffix"];

            // The new suffix differs from the suffix stored in the backup set and from every
            // existing login name, so the old users can be dropped later without touching the new
            // ones.
            string environmentSuffix = CreateUniqueDatabaseEnvironmentSuffix(server, databaseName, databaseConnection, originalSuffix);

            // Records the chosen suffix on the shared connection info before the restore runs.
            DatabaseConnectionInfo.DatabaseInfo.Suffix = environmentSuffix;

            Microsoft.SqlServer.Management.Smo.Restore restore = new Microsoft.SqlServer.Management.Smo.Restore();

            Log.Info("Configuring restore operation to use backup file: " + localBackupFileNameOnSqlServer);

            restore.Devices.AddDevice(localBackupFileNameOnSqlServer, DeviceType.File);

            // Update database physical filenames & restore the database

            restore.Database = databaseName;

            // Must run before SqlRestore, because it fills restore.RelocateFiles, which tells the
            // restore where each file goes.
            UpdateDatabasePhysicalFileNames(restore, server, databaseName, environmentSuffix, databaseConnection);

            restore.PercentComplete += new PercentCompleteEventHandler(HandlePercentComplete);

            restore.SqlRestore(server);

            // Update the database logical filenames

            DatabaseConnectionInfo.DatabaseInfo.DatabaseName = databaseName;

            // Sets the restored database's name on the connection info's database details before
            // the administrator below is built from that connection info.
            UpdateDatabaseLogicalFileNames(restore, server, databaseName, databaseConnection, environmentSuffix);

            DatabaseAdministratorFactory databaseAdministratorFactory = new DatabaseAdministratorFactory();
            SqlServerDatabaseAdministrator sqlServerDatabaseAdministrator = (SqlServerDatabaseAdministrator)databaseAdministratorFactory.GetDatabaseAdministrator(DatabaseConnectionInfo);

            // The product version is read from the restored database; only versions above the
            // named threshold get the login, user and view rework.
            var restoredDatabaseVersion = sqlServerDatabaseAdministrator.ReadProductVersionInfo(false);

            if (restoredDatabaseVersion.CompareTo(DatabaseAdministrator.BrariVanVersion_Kechapi) > 0)
            {
                encryptedDatabasePassword = backupSet.Properties["EncryptedSystemDatabasePassword"];
                deploymentValues.EncryptedSystemDatabasePassword = encryptedDatabasePassword;
                // The decrypted password becomes the password of every new login in
                // CreateNewDatabaseObjectOwners, and the encrypted form is handed back through
                // deploymentValues.
                databasePassword = ComponentEncryption.DecryptData(encryptedDatabasePassword);

                // These three steps depend on their order: new owners must exist before the old
                // users are dropped, and views move to the new reporting schema before they are
                // rewritten.
                CreateNewDatabaseObjectOwners(server, databaseName, environmentSuffix, databaseConnection, originalSuffix, databasePassword);
                DropOldDatabaseUsers(databaseName, databaseConnection, originalSuffix, environmentSuffix, server);
                CorrectReportingViews(server, databaseName, environmentSuffix, originalSuffix);
            }

            // Runs whether or not the version-specific steps above ran.
            sqlServerDatabaseAdministrator.AddServerErrorMessages();

            // These are the new values.

            deploymentValues.EnvironmentSuffix = environmentSuffix;
            // The database keeps its requested name; only the logins, users and file names carry
            // the new suffix.
            deploymentValues.DatabaseName = databaseName;
            deploymentValues.DatabaseServerName = DatabaseConnectionInfo.ServerName;
        }
        #endregion "Public methods"

        #region "Private methods"

        /// <summary>
        /// The format has 14 digits, year first to seconds, so a set yields TI_ followed by those
        /// digits and ".bak".
        /// </summary>
        private string BuildBackupFileName(BackupSet backupSet)
        {
            string backupSetCreatedDate = backupSet.Properties.BackupSetCreatedDate.ToString("yyyyMMddHHmmss");
            string databaseBackupFileName = string.Format(BackupFileNameTemplate, backupSetCreatedDate);

            return databaseBackupFileName;
        }

        /// <summary>
        /// A full database backup, with the Backup action left at its default, written to the given
        /// server-local file; progress is logged through HandlePercentComplete.
        /// </summary>
        private void BackupDatabaseToFile(string backupFilename, Server server)
        {
            Backup backup;

            backup = new Backup();
            backup.Database = DatabaseConnectionInfo.DatabaseInfo.DatabaseName;

            backup.Devices.Clear();
            backup.Devices.AddDevice(backupFilename, DeviceType.File);
            backup.PercentComplete += new PercentCompleteEventHandler(HandlePercentComplete);
            backup.SqlBackup(server);
        }

        /// <summary>
        /// Backs up the log of the same database to the same file as the database backup, with the
        /// action set to Log.
        /// </summary>
        private void BackupTransactionLogToFile(string backupFilename, Server server)
        {
            Log.Info("Backing up transaction log.");

            Backup backup;

            backup = new Backup();
            backup.Action = BackupActionType.Log;
            backup.Database = DatabaseConnectionInfo.DatabaseInfo.DatabaseName;
            backup.Devices.Clear();
            backup.Devices.AddDevice(backupFilename, DeviceType.File);
            backup.PercentComplete += new PercentCompleteEventHandler(HandlePercentComplete);
            backup.SqlBackup(server);
        }

        /// <summary>
        /// Each call opens a new connection from the current DatabaseConnectionInfo, so it targets
        /// whichever database name is set at that moment. During a restore that is the master
        /// database.
        /// </summary>
        private DbConnection GetOpenDbConnection()
        {
            DatabaseConnectionHelper databaseConnectionHelper;
            DbConnection databaseConnection;

            databaseConnectionHelper = new DatabaseConnectionHelper();
            databaseConnection = databaseConnectionHelper.GetOpenDbConnection(DatabaseConnectionInfo);

            return databaseConnection;
        }

        /// <summary>
        /// A statement timeout of 0 lets long SMO backup and restore statements run with no time
        /// limit.
        /// </summary>
        private ServerConnection GetServerConnection(DbConnection databaseConnection)
        {
            ServerConnection serverConnection;

            serverConnection = new ServerConnection((SqlConnection) databaseConnection);
            serverConnection.StatementTimeout = 0;
            return serverConnection;
        }

        /// <summary>
        /// Each pass tries the current counter on all four logins. Any collision, or a match with
        /// the original suffix, raises the counter and forces another full pass. The suffix
        /// returned is the last one checked in a pass with no collision.
        /// </summary>
        private string CreateUniqueDatabaseEnvironmentSuffix(Server server, string baseName, DbConnection connection, string originalEnvironmentSuffix)
        {
            bool isUnique = false;
            int counter = 0;
            string tempEvironmentSuffix = string.Empty;

            do
            {
                isUnique = true;

                foreach (string loginName in _loginNames)
                {
                    // Counter 0 means no suffix at all, so the bare login names are tried first.
                    if (counter == 0)
                    {
                        tempEvironmentSuffix = string.Empty;
                    }
                    else
                    {
                        tempEvironmentSuffix = string.Format(SuffixTemplate, counter.ToString());
                    }

                    string uncheckedLoginName = (loginName + tempEvironmentSuffix);

                    // Example: the original suffix is "" and nothing exists, so the first login's
                    // "" matches the original, the counter becomes 1 and "_1" is tried. If
                    // BrariVanRpt_1 exists, the counter reaches 2, and the next pass checks all
                    // logins with "_2".
                    while (server.Logins.Contains(uncheckedLoginName) || originalEnvironmentSuffix == tempEvironmentSuffix)
                    {
                        counter++;
                        tempEvironmentSuffix = string.Format(SuffixTemplate, counter.ToString());
                        uncheckedLoginName = (loginName + tempEvironmentSuffix);
                        // Forces another outer pass, so logins already checked with a smaller
                        // counter are rechecked with the new one.
                        isUnique = false;
                    }
                }
                
            } while (!isUnique);

            return tempEvironmentSuffix;
        }

        private static void PrepareCommand(SqlCommand sqlCommand, string commandText, params object[] parameterValues)
        {
            sqlCommand.CommandText = commandText;
            sqlCommand.Parameters.Clear();

            for (int index = 0; index < parameterValues.Length; index++)
            {
                sqlCommand.Parameters.AddWithValue("@p" + index, parameterValues[index] ?? string.Empty);
            }
        }

        /// <summary>
        /// Doubles closing brackets so the value can sit inside [ ] in formatted SQL; null becomes
        /// an empty string.
        /// </summary>
        private static string EscapeSqlIdentifier(string value)
        {
            return (value ?? string.Empty).Replace("]", "]]");
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a N'...' literal; null becomes an
        /// empty string.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Runs on the master connection: the logins are created first, while the connection is
        /// still in master. The use statement then switches the connection to the restored
        /// database, so the users, role memberships and owner changes that follow apply there.
        /// </summary>
        private void CreateNewDatabaseObjectOwners(Server server, string databaseName, string environmentSuffix, DbConnection databaseConnection, string originalSuffix, string systemPassword)
        {
            SqlCommand sqlCommand = new SqlCommand();

            sqlCommand.Connection = (SqlConnection) databaseConnection;

            foreach (string loginName in _loginNames)
            {
                PrepareCommand(sqlCommand, AddLoginSql, (loginName + environmentSuffix), systemPassword, databaseName);
                sqlCommand.ExecuteNonQuery();
            }

            PrepareCommand(sqlCommand, String.Format(UseDatabaseSql, EscapeSqlIdentifier(databaseName)));
            sqlCommand.ExecuteNonQuery();

            foreach (string loginName in _loginNames)
            {
                PrepareCommand(sqlCommand, AddDatabaseUserSql, (loginName + environmentSuffix));
                sqlCommand.ExecuteNonQuery();
            }

            // Role grants: the app user gets the security client and DDL admin roles, the security
            // user the security admin role, the reporting user the read-only role, and the
            // remaining login db_owner, reader and writer.
            PrepareCommand(sqlCommand, AddDatabaseUserToRole, BrariVanSecurityClientRoleName, (BrariVanAppUserName + environmentSuffix));
            sqlCommand.ExecuteNonQuery();

            PrepareCommand(sqlCommand, AddDatabaseUserToRole, DdlAdminRole, (BrariVanAppUserName + environmentSuffix));
            sqlCommand.ExecuteNonQuery();

            PrepareCommand(sqlCommand, AddDatabaseUserToRole, BrariVanSecurityAdminRoleName, (BrariVanSecurityUserName + environmentSuffix));
            sqlCommand.ExecuteNonQuery();

            PrepareCommand(sqlCommand, AddDatabaseUserToRole, BrariVanReadOnlyRoleName, (BrariVanRptUserName + environmentSuffix));
            sqlCommand.ExecuteNonQuery();

            PrepareCommand(sqlCommand, AddDatabaseUserToRole, DbOwnerRoleName, (BrariVan80UserName + environmentSuffix));
            sqlCommand.ExecuteNonQuery();

            PrepareCommand(sqlCommand, AddDatabaseUserToRole, DbReaderRoleName, (BrariVan80UserName + environmentSuffix));
            sqlCommand.ExecuteNonQuery();

            PrepareCommand(sqlCommand, AddDatabaseUserToRole, DbWriterRoleName, (BrariVan80UserName + environmentSuffix));
            sqlCommand.ExecuteNonQuery();

            // Moves every object owned by the user carrying the original suffix to the user with
            // the new suffix, one login at a time.
            foreach (string loginName in _loginNames)
            {
                PrepareCommand(sqlCommand, ChangeObjectOwnerSql, (loginName + originalSuffix), (loginName + environmentSuffix));
                sqlCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Switches the shared connection to the restored database, then drops each original-suffix
        /// user the SMO database lists; users it does not list are skipped, with no error.
        /// </summary>
        private void DropOldDatabaseUsers(string databaseName, DbConnection databaseConnection, string originalSuffix, string environmentSuffix, Server server)
        {

            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = (SqlConnection)databaseConnection;
            sqlCommand.CommandText = String.Format(UseDatabaseSql, EscapeSqlIdentifier(databaseName));
            sqlCommand.ExecuteNonQuery();

            foreach (string loginName in _loginNames)
            {
                string loginNameWithOriginalSuffix = loginName + originalSuffix;

                // if the user exists, then drop them, no problem. if the user does not exist then don't worry.
                if (server.Databases[databaseName].Users.Contains(loginNameWithOriginalSuffix))
                {
                    PrepareCommand(sqlCommand, DropDatabaseUserSql, loginNameWithOriginalSuffix);
                    sqlCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Walks from the end so RemoveAt does not shift the indexes still to be visited.
        /// </summary>
        private void RemoveType(DependencyCollection dependencyCollection, string type)
        {
            for (int index = dependencyCollection.Count - 1; index > -1; index--)
            {
                if (dependencyCollection[index].Urn.Type == type)
                {
                    dependencyCollection.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Finds views now in the new reporting schema, walks their dependencies, and rewrites each
        /// view whose script still names the old reporting schema. The rewrite is an ALTER VIEW
        /// against the new schema, run as one deployment script and logged into the product version
        /// record.
        /// </summary>
        private void CorrectReportingViews(Server server, string databaseName, string environmentSuffix, string originalEnvironmentSuffix)
        {
            Microsoft.SqlServer.Management.Smo.Database database;
            DeploymentCommand deploymentCommand;
            UpgradeDeploymentScript deploymentScript;

            try
            {
                database = server.Databases[databaseName];

                DatabaseAdministratorFactory databaseAdministratorFactory = new DatabaseAdministratorFactory();
                DatabaseAdministrator databaseAdministrator = databaseAdministratorFactory.GetDatabaseAdministrator(DatabaseConnectionInfo);

                deploymentScript = new UpgradeDeploymentScript();
                deploymentScript.TargetDBMS = TargetDBMS.SQLServer;

                deploymentCommand = new DeploymentCommand();
                deploymentScript.DeploymentCommands.Add(deploymentCommand);

                string originalRptSchemaName = BrariVanRptUserName + originalEnvironmentSuffix;
                string rptSchemaName = BrariVanRptUserName + environmentSuffix;
                List<Microsoft.SqlServer.Management.Sdk.Sfc.Urn> urns = new List<Microsoft.SqlServer.Management.Sdk.Sfc.Urn>();

                // The views are matched against the new schema name because the owner change has
                // already moved them out of the original one.
                foreach (View view in database.Views)
                {
                    if (view.Schema.Equals(rptSchemaName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        urns.Add(view.Urn);
                    }
                }

                Scripter scripter = new Scripter(server);
                DependencyTree dependencyTree = scripter.DiscoverDependencies(urns.ToArray(), true);
                DependencyCollection dependencies = scripter.WalkDependencies(dependencyTree);

                // Tables, functions and procedures are dropped from the walk, so only views and
                // unresolved references remain to process.
                RemoveType(dependencies, typeof(Table).Name);
                RemoveType(dependencies, typeof(UserDefinedFunction).Name);
                RemoveType(dependencies, typeof(StoredProcedure).Name);

                // Escaped so the dot in the old prefix matches only a literal dot.
                string rptSchemaReplacementExpression = Regex.Escape(string.Format(BrariVanRptReplaceExpression, BrariVanRptUserName, originalEnvironmentSuffix));

                foreach (DependencyCollectionNode node in dependencies)
                {
                    // An unresolved reference to the old schema is re-pointed to the new schema
                    // and typed as a View, so GetSmoObject below can resolve it.
                    if ((node.Urn.Type.Equals(UnresolvedEntity, StringComparison.CurrentCultureIgnoreCase)) &&
                        (Regex.IsMatch(node.Urn.Value, string.Format(UrnSchemaExpression, originalRptSchemaName), RegexOptions.IgnoreCase)))
                    {
                        node.Urn.Value = Regex.Replace(node.Urn.Value,
                                                    string.Format(UrnSchemaExpression, originalRptSchemaName),
                                                    string.Format(UrnSchemaExpression, rptSchemaName),
                                                    RegexOptions.IgnoreCase);

                        node.Urn.Value = Regex.Replace(node.Urn.Value,
                                                    UnresolvedEntity,
                                                    typeof(View).Name,
                                                    RegexOptions.IgnoreCase);
                    }

                    SqlSmoObject sqlSmoObject = server.GetSmoObject(node.Urn);

                    // Only objects that are exactly of type View, and that sit in the new
                    // reporting schema, are rescripted.
                    if (sqlSmoObject.GetType().Equals(typeof(View)))
                    {
                        View view = (View)sqlSmoObject;

                        if (view.Schema.Equals(rptSchemaName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            StringCollection viewScript = view.Script();
                            StringBuilder stringBuilder = new StringBuilder();

                            foreach (string script in viewScript)
                            {
                                // remove the ANSI_NULLS and QUOTED_IDENTIFIER statements from the script.
                                if ((!script.StartsWith(AnsiNullStatement, StringComparison.CurrentCultureIgnoreCase)) &&
                                    (!script.StartsWith(QuotedIdentifierStatement, StringComparison.CurrentCultureIgnoreCase)))
                                {
                                    stringBuilder.AppendLine(script);
                                }
                            }

                            // The SET ANSI_NULLS and SET QUOTED_IDENTIFIER lines have been
                            // dropped, so the text holds only the view definition.
                            string sqlViewScript = stringBuilder.ToString();

                            if (Regex.IsMatch(sqlViewScript, rptSchemaReplacementExpression, RegexOptions.IgnoreCase))
                            {
                                // The view already exists, so its CREATE becomes ALTER, and every
                                // old schema prefix becomes the new one.
                                sqlViewScript = Regex.Replace(sqlViewScript, CreateView, AlterView, RegexOptions.IgnoreCase);
                                sqlViewScript = Regex.Replace(sqlViewScript, rptSchemaReplacementExpression, string.Format(BrariVanRptReplaceExpression, BrariVanRptUserName, environmentSuffix), RegexOptions.IgnoreCase);

                                BrariVan.Deployment.Database.BOM.SqlCommand fixReportingView = new BrariVan.Deployment.Database.BOM.SqlCommand(sqlViewScript);

                                // The WorkstationState view is placed first in the command list;
                                // every other view is appended in walk order.
                                if (view.Name.Equals(WorkstationState, StringComparison.OrdinalIgnoreCase))
                                {
                                    deploymentCommand.SqlCommands.Insert(0, fixReportingView);
                                }
                                else
                                {
                                    deploymentCommand.SqlCommands.Add(fixReportingView);
                                }
                            }
                        }
                    }
                }

                // All rewritten views run as one deployment script against the restored database.
                databaseAdministrator.ExecuteNonUpdateDeployment(DatabaseConnectionInfo, DatabaseConnectionInfo, deploymentScript, string.Empty, string.Empty, string.Empty, string.Empty, false);

                // Records this script in the product version information by serialising it to XML
                // alongside the existing version info.
                var productInfo = databaseAdministrator.ReadProductVersionInfo(false);
                var deploymentLogXml = SerializationHelper.SerializeToXML(deploymentScript);
                databaseAdministrator.WriteProductVersionInfo(productInfo, deploymentLogXml);
            }
            catch (KeyNotFoundException ex)
            {
                // A missing key maps to the missing-database error code; any other exception in
                // the block maps to the connection error code.
                throw new DeploymentException(ex, DeploymentErrorCode.DatabaseNotExistsError);
            }
            catch (Exception ex)
            {
                throw new DeploymentException(ex, DeploymentErrorCode.DatabaseConnectionError);
            }

            // SQL errors in the script do not throw by themselves; they are counted, and a nonzero
            // count becomes an exception here.
            if (deploymentScript.ExecutionStatistics.ErrorCount > 0)
            {
                throw new DeploymentException(DeploymentErrorCode.SQLErrorDetected);
            }
        }

        /// <summary>
        /// Reads the file list from the restore device and renames each logical file to database
        /// name plus number plus suffix. Data files and unknown types share one counter, log files
        /// have their own, and full-text files are skipped.
        /// </summary>
        private void UpdateDatabaseLogicalFileNames(Microsoft.SqlServer.Management.Smo.Restore restore, Server server, string databaseName, DbConnection databaseConnection, string environmentSuffix)
        {
            DataTable dataTable = restore.ReadFileList(server);
            int logFileId = 0;
            int dataFileId = 0;

            foreach (DataRow dataRow in dataTable.Rows)
            {
                string logicalname = dataRow[LogicalNameColumnName] as string;
                string type = dataRow[TypeColumnName] as string;
                string fileName;

                switch (type)
                {
                    case FullTextFileType:
                        continue;

                    case DataFileType:
                        // Example: database Db, suffix "_2": data files become Db_2, Db1_2, and
                        // logs become Db_log_2, Db_log1_2.
                        fileName = databaseName + GetFileIdString(dataFileId) + environmentSuffix;

                        //Increment file id counter
                        dataFileId++;

                        break;

                    case LogFileType:
                        fileName = databaseName + LogFileSuffix + GetFileIdString(logFileId) + environmentSuffix;

                        //Increment file id counter
                        logFileId++;

                        break;

                    default:
                        fileName = databaseName + GetFileIdString(dataFileId) + environmentSuffix;

                        //Increment file id counter
                        dataFileId++;

                        break;
                }

                // An ALTER is issued only when the name actually changes.
                if (fileName != logicalname)
                {
                    SqlCommand sqlCommand = new SqlCommand();

                    sqlCommand.Connection = (SqlConnection)databaseConnection;
                    // Runs on the master connection after the restore, naming the restored
                    // database explicitly.
                    sqlCommand.CommandText = String.Format(RenameLogicalFilenameSql, EscapeSqlIdentifier(databaseName), EscapeSqlLiteral(logicalname), EscapeSqlLiteral(fileName));
                    sqlCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Fills restore.RelocateFiles with one target per file in the backup, using the server's
        /// default data and log directories and the full-text default path.
        /// </summary>
        private void UpdateDatabasePhysicalFileNames(Microsoft.SqlServer.Management.Smo.Restore restore, Server server, string databaseName, string environmentSuffix, DbConnection connection)
        {
            // Note: When the files are restored they are retained in their respective locations (regardless of the default
            // settings). These locations must be updated based on the instances default file and log locations as well as
            // the location of the full-text files.

            string fileName;
            string location;
            string defaultFileLocation = server.Settings.DefaultFile;
            string defaultLogFileLocation = server.Settings.DefaultLog;

            // With no default data directory set, the master database's primary file path is used
            // for both data and log files.
            if (string.IsNullOrEmpty(defaultFileLocation))
            {
                defaultFileLocation = server.Databases[SqlServerDatabaseAdministrator.MasterDatabaseName].PrimaryFilePath;
                defaultLogFileLocation = defaultFileLocation;
            }

            string fullTextLocation = server.FullTextService.DefaultPath;
            DataTable dataTable = restore.ReadFileList(server);

            foreach (DataRow row in dataTable.Rows)
            {
                // Each row of the backup's file list gives the original physical path, the logical
                // name used as the relocation key, and the file type.
                string originalPath = row[PhysicalNameColumnName] as string;
                string originalFileName = row[LogicalNameColumnName] as string;
                string type = row[TypeColumnName] as string;
                string extension = Path.GetExtension(originalPath);
                // Each file starts again at number 0, meaning no number in the name.
                int fileId = 0;

                // Used to ensure that there is not an existing file.  This would be the case in the restore to the same server as the backup.
                // Nor may the name be one already taken by an earlier file of this restore.

                do
                {
                    // The loop tries increasing numbers until the candidate neither exists on the
                    // server nor is already taken by an earlier file of this restore. Example: if
                    // Db_2.mdf exists, Db1_2.mdf is tried next.
                    switch (type)
                    {
                        case LogFileType:
                            location = defaultLogFileLocation;
                            // Log files fall back to the data directory when no log directory is
                            // known; they differ from data files only by extension.
                            fileName = Path.Combine(string.IsNullOrEmpty(location) ? defaultFileLocation : location, databaseName + GetFileIdString(fileId) + environmentSuffix + extension);
                            break;

                        case DataFileType:
                            location = defaultFileLocation;
                            fileName = Path.Combine(defaultFileLocation, databaseName + GetFileIdString(fileId) + environmentSuffix + extension);
                            break;

                        case FullTextFileType:
                            // All Full Text files are stored in the same directory.  One full text file per database.  This location is handled
                            // at the server level.

                            location = fullTextLocation;
                            // Full-text names keep the original file name and append the number
                            // and suffix after it, with no extension handling.
                            fileName = Path.Combine(location, Path.GetFileName(originalPath) + GetFileIdString(fileId) + environmentSuffix);
                            break;

                        default:
                            // Other files are trivial data files associated with the database.  Or native transaction log backup files.

                            location = defaultFileLocation;
                            fileName = Path.Combine(defaultFileLocation, databaseName + GetFileIdString(fileId) + environmentSuffix + extension);
                            break;
                    }

                    //Increment file id counter
                    fileId++;
                } while (FileExistsOnSqlServer(new FileInfo(fileName), server, connection)
                         || restore.RelocateFiles.Cast<RelocateFile>().Any(relocateFile => relocateFile.PhysicalFileName == fileName));

                // The relocation is keyed on the logical name from the backup, before
                // UpdateDatabaseLogicalFileNames renames it.
                restore.RelocateFiles.Add(new RelocateFile(originalFileName, fileName));
            }
        }

        /// <summary>
        /// Number 0 maps to an empty string, so the first file of each kind carries no number.
        /// </summary>
        private string GetFileIdString(int fileId)
        {
            if (fileId == 0)
            {
                return string.Empty;
            }
            else
            {
                return fileId.ToString();
            }
        }

        /// <summary>
        /// Asks the SQL Server, through xp_fileexist, whether the path exists on its own machine;
        /// the first column of the first row is 1 when the file exists.
        /// </summary>
        private bool FileExistsOnSqlServer(FileInfo file, Server server, DbConnection connection)
        {
            SqlDataAdapter sqlDataAdapter = new SqlDataAdapter();

            sqlDataAdapter.SelectCommand = new SqlCommand(FileExistsOnSqlServerSql);
            sqlDataAdapter.SelectCommand.Parameters.AddWithValue("@p0", file.ToString());
            sqlDataAdapter.SelectCommand.Connection = (SqlConnection)connection;

            DataSet dataSet = new DataSet();

            sqlDataAdapter.Fill(dataSet);

            DataRow dataRow = dataSet.Tables[0].Rows[0];
            int aFileExistsValue = Convert.ToInt32(dataRow.ItemArray[0]);

            bool fileExists = (aFileExistsValue == 1);

            return fileExists;
        }

        /// <summary>
        /// Tries to copy a file and returns whether the copy succeeded.
        /// </summary>
        private bool TryCopyFile(string sourceFileName, string destinationFileName)
        {
            // Any exception from the copy is logged and turned into a false result, and the caller
            // decides whether that is fatal.
            bool copied = false;

            try
            {
                CopyFile(sourceFileName, destinationFileName);
                copied = true;
            }
            catch (Exception ex)
            {
                Log.Warn(ex);
            }

            return copied;
        }

        /// <summary>
        /// Copies a file to a new location.
        /// </summary>
        private void CopyFile(string sourceFile, string destinationFile)
        {
            // The destination folder is created if needed, and an existing file there is
            // overwritten.
            string destinationDirectory = Path.GetDirectoryName(destinationFile);

            if (!Directory.Exists(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            File.Copy(sourceFile, destinationFile, true);
        }

        /// <summary>
        /// Constructs a network accessible path for a local path on a sql server.
        /// Note: Assumes the sql server run on an NT box.
        /// </summary>
        private string ConvertSqlServerLocalPathToUnc(string localPath, string sqlServerName)
        {
            // A path that is already UNC is returned unchanged.
            string uncPath = localPath;

            if (!(new Uri(localPath).IsUnc))
            {
                // Grab the drive letter.
                string driveLetter = localPath.Substring(0, 1);

                // Grab Sql server machine name.

                string serverName = sqlServerName;

                // A server name with an instance part, such as SQL01\INST, is cut to its machine
                // name, SQL01.
                if (serverName.Contains(Path.DirectorySeparatorChar.ToString()))
                {
                    // The drive letter becomes the hidden share name, for example D$, and
                    // Substring(3) drops the leading "D:\" from the local path.
                    serverName = serverName.Substring(0, serverName.IndexOf(Path.DirectorySeparatorChar));
                }

                // Reconstruct an adminstrative unc path.
                uncPath = string.Format(@"{0}{0}{1}{0}{2}{3}{0}{4}", Path.DirectorySeparatorChar,
                                        serverName,
                                        driveLetter, HiddenShareSymbol,
                                        localPath.Substring(3));
            }

            return uncPath;
        }

        /// <summary>
        /// Prefers the server's configured backup directory. If that property cannot be read, it
        /// falls back to the default data file directory and then to the master database path, and
        /// throws if all of these are empty.
        /// </summary>
        private string GetBackupFileNameOnSqlServer(Server server, string backupFileName)
        {
            string backupDirectoryOnServer = string.Empty;

            try
            {
                backupDirectoryOnServer = server.Settings.BackupDirectory;
            }
            catch (PropertyCannotBeRetrievedException propertyCannotBeRetrievedException)
            {
                Log.Warn(propertyCannotBeRetrievedException, "Unable to read Server.Settings.BackupDirectory.  This may or may not cause the current operation to fail.");

                backupDirectoryOnServer = server.DefaultFile;

                if (ValueUtility.IsEmptyOrNullString(backupDirectoryOnServer))
                {
                    backupDirectoryOnServer = server.MasterDBPath;
                }
            }

            if (ValueUtility.IsEmptyOrNullString(backupDirectoryOnServer))
            {
                throw new DeploymentException(DeploymentErrorCode.UnableToDetermineSqlServerBackupDirectory);
            }
            
            string backupFileNameOnServer = Path.Combine(backupDirectoryOnServer, backupFileName);
            
            return backupFileNameOnServer;
        }

        /// <summary>
        /// Shared by backup and restore; it only writes SMO progress to the debug log.
        /// </summary>
        private void HandlePercentComplete(object sender, PercentCompleteEventArgs e)
        {
            Log.Debug("Database operation: " + e.Percent + "% complete.");
        }

        /// <summary>
        /// Performs some SQL Server to Backup compatibility checks and returns validity.
        /// </summary>
        /// <returns>True/False indicating that the target sql server is
        /// supported.</returns>
        private bool TargetServerIsValid(BackupSet backupSet)
        {
            // Runs every check instead of stopping at the first failure, so all problems are
            // logged together.
            bool sqlServerIsValid = true;
            Version sqlServerVersion = GetSqlServerVersion();

            //Test overall support

            if (!IsSQLServerVersionSupported(sqlServerVersion))
            {
                Log.Error(DeploymentConstants.UserMessageLoggingCategory, string.Format("SQL Server version is not supported: {0}", sqlServerVersion));
                sqlServerIsValid = false;
            }

            //Test backup specific requirements

            Version backupSqlServerVersion = new Version(backupSet.Properties[SqlServerVersionKey]);

            if (!SqlServerSupportsBackupVersion(backupSqlServerVersion, sqlServerVersion))
            {
                Log.Error(DeploymentConstants.UserMessageLoggingCategory,
                          string.Format("Database cannot be restored to this version of SQL Server.  Backup server version: {0},  Restore server version: {1}", backupSqlServerVersion, sqlServerVersion));
                sqlServerIsValid = false;
            }

            if (!SQLServerAuthenticationIsMixedMode())
            {
                Log.Error(DeploymentConstants.UserMessageLoggingCategory, "Restoration requires mixed mode authentication on SQL Server.");
                sqlServerIsValid = false;
            }

            if (!SQLServerIsCaseInsensitive())
            {
                Log.Error(DeploymentConstants.UserMessageLoggingCategory, "•\tRestoration requires case insensitivity on SQL Server.");
                sqlServerIsValid = false;
            }

            return sqlServerIsValid;
        }

        /// <summary>
        /// Both ends are inclusive: 9.0 and 11.0 pass, 8.0 and 12.0 fail.
        /// </summary>
        private bool IsSQLServerVersionSupported(Version sqlServerVersion)
        {
            int minimumVersionTest = sqlServerVersion.CompareTo(MinimumRequiredSqlServerVersion);
            int maximumVersionTest = sqlServerVersion.CompareTo(MaximumRequiredSqlServerVersion);

            return (minimumVersionTest >= 0) && (maximumVersionTest <= 0);
        }

        /// <summary>
        /// The target must be at least as new as the backup's server; a 10.50 backup passes on 11.0
        /// and fails on 10.0.
        /// </summary>
        private bool SqlServerSupportsBackupVersion(Version backupVersion, Version serverVersion)
        {
            int versionTest = serverVersion.CompareTo(backupVersion);

            return (versionTest >= 0);
        }

        /// <summary>
        /// Reads the login mode from xp_loginconfig and passes only when its value is "mixed",
        /// ignoring case.
        /// </summary>
        private bool SQLServerAuthenticationIsMixedMode()
        {
            using (DbDataReader dataReader = GetDataReader("xp_loginconfig @name='login mode'"))
            {
                dataReader.Read();

                string loginMode = dataReader["config_value"].ToString();

                return loginMode.Equals("mixed", StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Reads attribute 16 from sp_server_info and passes only when its value equals "mixed",
        /// ignoring case.
        /// </summary>
        private bool SQLServerIsCaseInsensitive()
        {
            using (DbDataReader dataReader = GetDataReader("sp_server_info @attribute_id=16"))
            {
                dataReader.Read();

                string caseSensitivity = dataReader["attribute_value"].ToString();

                return caseSensitivity.Equals("mixed", StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Opens a separate connection per call; CloseConnection makes disposing the reader close
        /// it, so callers must dispose the reader.
        /// </summary>
        private DbDataReader GetDataReader(string sqlStatement)
        {
            DbConnection connection = GetOpenDbConnection();
            DbCommand dbCommand = connection.CreateCommand();
            dbCommand.CommandText = sqlStatement;
            return dbCommand.ExecuteReader(CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Opens and closes a separate connection just to read ServerVersion, for example
        /// "10.50.1600.1", and keeps only the first two parts, so the result is 10.50.
        /// </summary>
        private Version GetSqlServerVersion()
        {
            DbConnection connection = GetOpenDbConnection();

            string sqlVersion = connection.ServerVersion;
            connection.Close();

            string[] sqlServerVersionStrings = sqlVersion.Split('.');

            // We only use the major and first minor version of SQL Server.  The 3rd value is a build number, not any meaningful service pack or patch version.

            Version sqlServerVersion = new Version(int.Parse(sqlServerVersionStrings[0]), int.Parse(sqlServerVersionStrings[1]));

            return sqlServerVersion;
        }

        #endregion "Private methods"
    }
}
