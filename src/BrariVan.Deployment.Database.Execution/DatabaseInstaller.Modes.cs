namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    /// how options will be delivered to the system
    /// </summary>
    [System.Flags]
    public enum Modes
    {
        /// <summary>
        /// The use arguments.
        /// </summary>
        UseArguments = 1,

        /// <summary>
        /// The use settings.
        /// </summary>
        UseSettings = 2
    }
}
