namespace BrariVan.Deployment.Common
{
    /// <summary>
    /// How to log in to a database.
    /// </summary>
    public class DatabaseCredentials
    {
        /// <summary>
        /// Gets or sets a value indicating whether the login of the process is used.
        /// </summary>
        public bool UseIntegratedSecurity { get; set; }

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password { get; set; }
    }
}
