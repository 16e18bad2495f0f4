using System;

namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    /// A change to a database's data that code makes, for what SQL alone can't do.
    /// </summary>
    public abstract class DatabaseDirective
    {
        /// <summary>
        /// Gets or sets the connection string of the database.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Runs the directive.
        /// </summary>
        /// <returns>The result code of the directive.</returns>
        public int Execute()
        {
            return ExecuteCore();
        }

        /// <summary>
        /// Does the work of the directive.
        /// </summary>
        /// <returns>The result code of the directive.</returns>
        protected abstract int ExecuteCore();
    }

    /// <summary>
    /// A database directive failed.
    /// </summary>
    public class DatabaseDirectiveException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the DatabaseDirectiveException class.
        /// </summary>
        public DatabaseDirectiveException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DatabaseDirectiveException class.
        /// </summary>
        public DatabaseDirectiveException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
