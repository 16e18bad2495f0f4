namespace BrariVan.Deployment.Database.BOM
{
    /// <summary>
    /// What a deployment script does to the product version of the database.
    /// </summary>
    public enum VersionUpdateType
    {
        /// <summary>
        /// The script does not change the product version.
        /// </summary>
        NoUpdate = 0,

        /// <summary>
        /// The script tunes the database and does not change the product version.
        /// </summary>
        Performance = 1
    }
}
