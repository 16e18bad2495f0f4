namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    /// Class representing the execution information for database statistics settings
    /// </summary>
    public class SqlStatisticsInfo
    {
        /// <summary>
        /// Property that indicates whether auto create statistics should be enabled or disabled
        /// </summary>
        public bool AutoCreateStatisticsEnabled { get; private set; }

        /// <summary>
        /// Property that indicates whether auto update statistics should be enabled or disabled
        /// </summary>
        public bool AutoUpdateStatisticsEnabled { get; private set; }

        /// <summary>
        /// Create an instance of SqlStatisticsInfo
        /// </summary>
        public SqlStatisticsInfo(bool autoCreateStatisticsEnabled, bool autoUpdateStatisticsEnabled)
        {
            // The setters are private and are only set here, so an instance keeps the statistics
            // settings it was created with; the two flags are independent of each other.
            AutoCreateStatisticsEnabled = autoCreateStatisticsEnabled;
            AutoUpdateStatisticsEnabled = autoUpdateStatisticsEnabled;
        }
    }
}
