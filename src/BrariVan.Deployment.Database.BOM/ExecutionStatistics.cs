namespace BrariVan.Deployment.Database.BOM
{
    /// <summary>
    /// How the run of a deployment script went.
    /// </summary>
    public class ExecutionStatistics
    {
        /// <summary>Gets or sets the number of SQL commands run.</summary>
        public int ExecutedCount { get; set; }

        /// <summary>Gets or sets the number of SQL commands that failed.</summary>
        public int ErrorCount { get; set; }

        /// <summary>
        /// Returns the summary of the run for the log.
        /// </summary>
        public string SummaryLogEntry()
        {
            return string.Format("Executed {0} SQL commands, {1} errors.", ExecutedCount, ErrorCount);
        }
    }
}
