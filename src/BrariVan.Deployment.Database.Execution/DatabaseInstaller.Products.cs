namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    /// The products.
    /// </summary>
    [System.Flags]
    public enum Products
    {
        /// <summary>
        /// The brarivan.
        /// </summary>
        BrariVan = 1
    }
}
