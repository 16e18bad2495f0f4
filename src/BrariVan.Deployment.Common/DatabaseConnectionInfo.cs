namespace BrariVan.Deployment.Common
{
    /// <summary>
    /// A database and the credentials to connect to it.
    /// </summary>
    public class DatabaseConnectionInfo
    {
        /// <summary>
        /// Initializes a new instance of the DatabaseConnectionInfo class.
        /// </summary>
        /// <param name="databaseInfo">The database.</param>
        /// <param name="databaseCredentials">The credentials.</param>
        public DatabaseConnectionInfo(DatabaseInfo databaseInfo, DatabaseCredentials databaseCredentials)
        {
            DatabaseInfo = databaseInfo;
            DatabaseCredentials = databaseCredentials;
        }

        /// <summary>
        /// Gets the database.
        /// </summary>
        public DatabaseInfo DatabaseInfo { get; private set; }

        /// <summary>
        /// Gets the credentials.
        /// </summary>
        public DatabaseCredentials DatabaseCredentials { get; private set; }

        /// <summary>
        /// Gets the database management system.
        /// </summary>
        public TargetDBMS TargetDBMS
        {
            get { return DatabaseInfo.DatabaseType; }
        }

        /// <summary>
        /// Gets or sets the name of the database.
        /// </summary>
        public string DatabaseName
        {
            get { return DatabaseInfo.DatabaseName; }
            set { DatabaseInfo.DatabaseName = value; }
        }

        /// <summary>
        /// Gets the name of the database server.
        /// </summary>
        public string ServerName
        {
            get { return DatabaseInfo.DatabaseServerName; }
        }

        /// <summary>
        /// Gets the user name.
        /// </summary>
        public string UserName
        {
            get { return DatabaseCredentials.UserName; }
        }
    }
}
