namespace BrariVan.Deployment.Database.BOM
{
    /// <summary>
    /// The kind of a release; stored in the deployment log as its number.
    /// </summary>
    public enum ReleaseType
    {
        /// <summary>
        /// A release.
        /// </summary>
        Release = 0,

        /// <summary>
        /// A pre-release.
        /// </summary>
        PreRelease = 1,

        /// <summary>
        /// A patch.
        /// </summary>
        Patch = 2
    }
}
