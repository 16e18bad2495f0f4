namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    /// specifies type of backup
    /// </summary>
    public enum DatabaseBackupOption
    {
        /// <summary>
        /// The exclude transaction log.
        /// </summary>
        ExcludeTransactionLog = 0,

        /// <summary>
        /// The full.
        /// </summary>
        Full = 1
    }
}
