namespace BrariVan.Deployment.Database.BOM
{
    /// <summary>
    /// One SQL statement batch of a deployment command.
    /// </summary>
    public class SqlCommand
    {
        /// <summary>
        /// Initializes a new instance of the SqlCommand class.
        /// </summary>
        public SqlCommand()
        {
        }

        /// <summary>
        /// Initializes a new instance of the SqlCommand class.
        /// </summary>
        /// <param name="commandText">The SQL.</param>
        public SqlCommand(string commandText)
        {
            CommandText = commandText;
        }

        /// <summary>
        /// Initializes a new instance of the SqlCommand class.
        /// </summary>
        /// <param name="commandText">The SQL.</param>
        /// <param name="description">What the SQL does.</param>
        public SqlCommand(string commandText, string description)
        {
            CommandText = commandText;
            Description = description;
        }

        /// <summary>Gets or sets the SQL.</summary>
        public string CommandText { get; set; }

        /// <summary>Gets or sets what the SQL does.</summary>
        public string Description { get; set; }
    }
}
