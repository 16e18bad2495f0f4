namespace BrariVan.Utility.Common.Logging
{
    /// <summary>
    /// A category of log messages, such as the messages meant for the user.
    /// </summary>
    public sealed class LoggingCategory
    {
        /// <summary>
        /// Initializes a new instance of the LoggingCategory class.
        /// </summary>
        /// <param name="name">The name of the category.</param>
        public LoggingCategory(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Gets the name of the category.
        /// </summary>
        public string Name { get; private set; }
    }
}
