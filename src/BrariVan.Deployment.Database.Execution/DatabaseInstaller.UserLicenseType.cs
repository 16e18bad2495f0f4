namespace BrariVan.Deployment.Database.Execution
{
using System.Xml.Serialization;

    /// <summary>
    /// The user license type.
    /// </summary>
    [System.Flags]
    public enum UserLicenseType
    {
        /// <summary>
        /// The none.
        /// </summary>
        N = 0,

        /// <summary>
        /// The computer.
        /// </summary>
        C = 1,

        /// <summary>
        /// The blank user.
        /// </summary>
        B = 2
    }
}
