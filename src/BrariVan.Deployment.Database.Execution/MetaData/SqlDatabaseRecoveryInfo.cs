/*
 * Holds a database's backup state: time elapsed since the last backup and since the last
 * transaction log backup, plus its SMO recovery model, all set only through the constructor.
 */
using Microsoft.SqlServer.Management.Smo;
using System;

namespace BrariVan.Deployment.Database.Execution
{
    public class SqlDatabaseRecoveryInfo
    {
        public TimeSpan TimeSinceLastBackup { get; private set; }

        public TimeSpan TimeSinceLastTransactionLogBackup { get; private set; }

        /// <summary>
        /// This is the SMO RecoveryModel enum, so the value can be compared directly with SMO
        /// database settings.
        /// </summary>
        public RecoveryModel RecoveryModel { get; private set; }

        public SqlDatabaseRecoveryInfo(
            TimeSpan timeSinceLastBackup, 
            TimeSpan timeSinceLastTransactionLogBackup,
            RecoveryModel recoveryModel)
        {
            TimeSinceLastBackup = timeSinceLastBackup;
            TimeSinceLastTransactionLogBackup = timeSinceLastTransactionLogBackup;
            RecoveryModel = recoveryModel;
        }
    }
}
