namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    /// The installer option.
    /// </summary>
    [System.Flags]
    public enum InstallerOption
    {
        /// <summary>
        /// The command.
        /// </summary>
        Command = 1,

        /// <summary>
        /// The mode.
        /// </summary>
        Mode = 2,

        /// <summary>
        /// The deployment xml file name.
        /// </summary>
        DeploymentXMLFileName = 3,

        /// <summary>
        /// The deployment library directory.
        /// </summary>
        DeploymentLibraryDirectory = 4,

        /// <summary>
        /// The server.
        /// </summary>
        Server = 5,

        /// <summary>
        /// The user.
        /// </summary>
        User = 6,

        /// <summary>
        /// The password.
        /// </summary>
        Password = 7,

        /// <summary>
        /// The database.
        /// </summary>
        Database = 8,

        /// <summary>
        /// The use integrated security.
        /// </summary>
        UseIntegratedSecurity = 9,

        /// <summary>
        /// The dbms.
        /// </summary>
        DBMS = 10,

        /// <summary>
        /// The port.
        /// </summary>
        Port = 11,

        /// <summary>
        /// The target version filename.
        /// </summary>
        TargetVersionFileName = 12,

        /// <summary>
        /// The source version filename.
        /// </summary>
        SourceVersionFileName = 13,

        /// <summary>
        /// The source version string.
        /// </summary>
        SourceVersionString = 14,

        /// <summary>
        /// The target version string.
        /// </summary>
        TargetVersionString = 15,

        /// <summary>
        /// The restore target database from.
        /// </summary>
        RestoreTargetDatabaseFrom = 16,

        /// <summary>
        /// The output directory.
        /// </summary>
        OutputDirectory = 17,

        /// <summary>
        /// The force initial version filename.
        /// </summary>
        ForceInitialVersionFilename = 18,

        /// <summary>
        /// The restore initial database from.
        /// </summary>
        RestoreInitialDatabaseFrom = 19,

        /// <summary>
        /// The file mask expression.
        /// </summary>
        FileMaskExpression = 20,

        /// <summary>
        /// The source script directory.
        /// </summary>
        SourceScriptDirectory = 21,

        /// <summary>
        /// The connection filename.
        /// </summary>
        ConnectionFileName = 22,

        /// <summary>
        /// The verify database product version filename.
        /// </summary>
        VerifyDatabaseProductVersionFilename = 23,

        /// <summary>
        /// The verify initial version.
        /// </summary>
        VerifyInitialVersion = 24,

        /// <summary>
        /// The should write product version info.
        /// </summary>
        ShouldWriteProductVersionInfo = 25,

        /// <summary>
        /// The create admin user id.
        /// </summary>
        CreateAdminUserId = 26,

        /// <summary>
        /// The create admin user password.
        /// </summary>
        CreateAdminUserPassword = 27,

        /// <summary>
        /// The create admin user license type_ cnb.
        /// </summary>
        CreateAdminUserLicenseType_CNB = 28,

        /// <summary>
        /// The system culture.
        /// </summary>
        SystemCulture = 29,

        /// <summary>
        /// The database environment suffix.
        /// </summary>
        DatabaseEnvironmentSuffix = 30,

        /// <summary>
        /// The encrypted database environment user password.
        /// </summary>
        EncryptedDatabaseEnvironmentUserPassword = 31,

        /// <summary>
        /// The should throw exception on sql error.
        /// </summary>
        ShouldThrowExceptionOnSQLError = 32,

        /// <summary>
        /// The product version info directory.
        /// </summary>
        ProductVersionInfoDirectory = 33,

        /// <summary>
        /// The database backup file name.
        /// </summary>
        DatabaseBackupFileName = 34,

        /// <summary>
        /// The current version string.
        /// </summary>
        CurrentVersionString = 35,

        /// <summary>
        /// The server path.
        /// </summary>
        ServerPath = 36,

        /// <summary>
        /// The tablespace name.
        /// </summary>
        TablespaceName = 37,

        /// <summary>
        /// The default erm technician.
        /// </summary>
        DefaultErmTechnician = 38,

        /// <summary>
        /// The database connection name.
        /// </summary>
        DatabaseConnectionName = 39,

        /// <summary>
        /// The data access xml file name.
        /// </summary>
        DataAccessXmlFileName = 40
    }
}
