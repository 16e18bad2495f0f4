/*
 * Provides a factory for database backup and restore objects and a template for their work,
 * supporting SQL Server only. Create builds a DatabaseConnectionInfo from database info and
 * administrator credentials, then picks the concrete subclass by database type. The public Backup
 * and Restore methods do shared preparation or follow-up around the abstract BackupCore and
 * RestoreCore steps that subclasses supply.
 */
using System;

using BrariVan.Deployment.Common;
using BrariVan.Utility.Common.Logging;
using BrariVan.Utility.Common;

using System.IO;

namespace BrariVan.Deployment.Database.Execution
{
    public abstract class DatabaseBackupRestore
    {
        #region Fields

        /// <summary>
        /// Assigned only in the constructor and private, so a subclass works against the same
        /// connection info for its whole lifetime.
        /// </summary>
        private DatabaseConnectionInfo _databaseConnectionInfo;

        #endregion

        #region Properties

        public DatabaseConnectionInfo DatabaseConnectionInfo
        {
            get { return _databaseConnectionInfo; }
        }       
        #endregion Properties

        #region Constructors

        protected DatabaseBackupRestore(DatabaseConnectionInfo databaseConnectionInfo)
        {
            _databaseConnectionInfo = databaseConnectionInfo;
        }
        #endregion

        #region Methods

        public static DatabaseBackupRestore Create(DatabaseInfo databaseInfo, DatabaseCredentials administratorDatabaseCredentials)
        {            
            DatabaseBackupRestore databaseBackupRestore;

            DatabaseConnectionInfo databaseConnectionInfo = new DatabaseConnectionInfo(databaseInfo, administratorDatabaseCredentials);
            databaseBackupRestore = DatabaseBackupRestore.Create(databaseConnectionInfo);
            return databaseBackupRestore;
        }

        /// <summary>
        /// Only SqlServer2005 maps to an implementation, and any other database type throws
        /// NotSupportedException. A null argument fails the assertion before anything is logged.
        /// </summary>
        public static DatabaseBackupRestore Create(DatabaseConnectionInfo databaseConnectionInfo)
        {
            ValueUtility.AssertNotNullObject("conectionInfo", databaseConnectionInfo);

            Log.Info("Creating DatabaseAdministrator. TargetDBMS={0}", databaseConnectionInfo.TargetDBMS);

            DatabaseBackupRestore databaseBackupRestore = null;
            switch (databaseConnectionInfo.DatabaseInfo.DatabaseType)
            {
                case TargetDBMS.SqlServer2005:
                    databaseBackupRestore = new SqlServerBackupRestore(databaseConnectionInfo);
                    break;

                default:
                    throw new NotSupportedException("Unknown DatabaseType.");

            }

            return databaseBackupRestore;
        }    
        
        #region Backup

        public void Backup(DeploymentValues deploymentValues, DatabaseBackupOption databaseBackupOption,BackupSet backupSet)
        {
            // The target directory is created if missing before BackupCore runs, so subclasses can
            // write backup files there without checking first.
            if (!Directory.Exists(backupSet.DatabaseDirectory.FullName))
            {
                backupSet.DatabaseDirectory.Create();
            }

            BackupCore(deploymentValues, databaseBackupOption, backupSet);
        }
        
        protected abstract void BackupCore(DeploymentValues deploymentValues, DatabaseBackupOption databaseBackupOption, BackupSet backupSet);
        #endregion Backup

        #region Restore
   
        public void Restore(DeploymentValues deploymentValues, BackupSet backupSet)
        {
            RestoreCore(deploymentValues, backupSet);
            // Runs only after RestoreCore returns normally, so an exception from RestoreCore
            // leaves the data access configuration unchanged.
            deploymentValues.UpdateDataAccessConfiguration();
        }

        protected abstract void RestoreCore(DeploymentValues deploymentValues, BackupSet backupSet);

        #endregion Restore
        #endregion

    }
}
