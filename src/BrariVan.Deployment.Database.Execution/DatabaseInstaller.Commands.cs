namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    /// The commands.
    /// </summary>
    [System.Flags]
    public enum Commands
    {
        /// <summary>
        /// The upgrade database from sql files.
        /// </summary>
        UpgradeDatabaseFromSqlFiles = 1,

        /// <summary>
        /// The upgrade database from deployment xml file.
        /// </summary>
        UpgradeDatabaseFromDeploymentXmlFile = 2,

        /// <summary>
        /// The determine database product version.
        /// </summary>
        DetermineDatabaseProductVersion = 3,

        /// <summary>
        /// The upgrade database.
        /// </summary>
        UpgradeDatabase = 4,

        /// <summary>
        /// The restore database.
        /// </summary>
        RestoreDatabase = 5,

        /// <summary>
        /// The backup database.
        /// </summary>
        BackupDatabase = 6,

        /// <summary>
        /// The package sql scripts.
        /// </summary>
        PackageSqlScripts = 7,

        /// <summary>
        /// The create brarivan administrator user.
        /// </summary>
        CreateBrariVanAdministratorUser = 8,

        /// <summary>
        /// The migrate default erm technician.
        /// </summary>
        MigrateDefaultErmTechnician = 9,

        /// <summary>
        /// The fix brarivan database connection password.
        /// </summary>
        FixBrariVanDatabaseConnectionPassword = 10
    }
}
