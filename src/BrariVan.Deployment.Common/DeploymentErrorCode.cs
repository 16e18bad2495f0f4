namespace BrariVan.Deployment.Common
{
    /// <summary>
    /// The error codes of the deployment tools; cast to <see cref="BrariVan.Framework.ErrorHandling.ErrorCode"/>.
    /// </summary>
    public enum DeploymentErrorCode
    {
        /// <summary>
        /// The target SQL Server can't take the backup.
        /// </summary>
        TargetSqlServerNotValid = 1000,

        /// <summary>
        /// The backup could not be copied to the SQL Server.
        /// </summary>
        CopyToSqlServerFailed,

        /// <summary>
        /// A database of that name already exists.
        /// </summary>
        DatabaseAlreadyExists,

        /// <summary>
        /// The database could not be reached.
        /// </summary>
        DatabaseConnectionError,

        /// <summary>
        /// The backup file is not on the SQL Server.
        /// </summary>
        BackupFileNotAvailableOnSqlServer,

        /// <summary>
        /// The database does not exist.
        /// </summary>
        DatabaseNotExistsError,

        /// <summary>
        /// A SQL command failed.
        /// </summary>
        SQLErrorDetected,

        /// <summary>
        /// The backup directory of the SQL Server is not known.
        /// </summary>
        UnableToDetermineSqlServerBackupDirectory
    }
}
