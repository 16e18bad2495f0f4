namespace BrariVan.Deployment.Common
{
    /// <summary>
    /// Where a database is: its server, its name and its kind.
    /// </summary>
    public class DatabaseInfo
    {
        /// <summary>
        /// Gets or sets the database management system.
        /// </summary>
        public TargetDBMS DatabaseType { get; set; }

        /// <summary>
        /// Gets or sets the name of the database server.
        /// </summary>
        public string DatabaseServerName { get; set; }

        /// <summary>
        /// Gets or sets the name of the database.
        /// </summary>
        public string DatabaseName { get; set; }

        /// <summary>
        /// Gets or sets the environment suffix of the database's logins.
        /// </summary>
        public string Suffix { get; set; }
    }
}
