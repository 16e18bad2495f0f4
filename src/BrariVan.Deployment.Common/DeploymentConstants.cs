using BrariVan.Utility.Common.Logging;

namespace BrariVan.Deployment.Common
{
    /// <summary>
    /// Constants of the deployment tools.
    /// </summary>
    public static class DeploymentConstants
    {
        /// <summary>
        /// The logging category of the messages meant for the user.
        /// </summary>
        public static readonly LoggingCategory UserMessageLoggingCategory = new LoggingCategory("UserMessage");
    }
}
