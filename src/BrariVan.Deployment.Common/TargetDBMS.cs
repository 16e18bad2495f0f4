namespace BrariVan.Deployment.Common
{
    /// <summary>
    /// The database management systems that BrariVan! is deployed to.
    /// </summary>
    /// <remarks>
    /// Each system goes by several names; the names of one system are the same value.
    /// The first name of each is the one that <c>ToString()</c> gives.
    /// </remarks>
    public enum TargetDBMS
    {
        /// <summary>
        /// Microsoft SQL Server.
        /// </summary>
        MSSQL = 0,

        /// <summary>
        /// Microsoft SQL Server.
        /// </summary>
        SqlServer = MSSQL,

        /// <summary>
        /// Microsoft SQL Server.
        /// </summary>
        SQLServer = MSSQL,

        /// <summary>
        /// Microsoft SQL Server 2005 and later.
        /// </summary>
        SqlServer2005 = MSSQL,

        /// <summary>
        /// Oracle.
        /// </summary>
        Oracle = 1,

        /// <summary>
        /// Oracle 10g.
        /// </summary>
        Oracle10g = Oracle
    }
}
