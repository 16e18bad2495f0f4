using System.Collections.Generic;

using BrariVan.Deployment.Common;

namespace BrariVan.Deployment.Database.BOM
{
    /// <summary>
    /// A deployment script: the SQL that brings a database from one product version to another.
    /// </summary>
    public class UpgradeDeploymentScript
    {
        /// <summary>Gets or sets the deployment commands, in the order they run.</summary>
        public List<DeploymentCommand> DeploymentCommands { get; set; } = new List<DeploymentCommand>();

        /// <summary>Gets or sets the version the script starts from.</summary>
        public ProductVersionInfo InitialVersion { get; set; } = new ProductVersionInfo();

        /// <summary>Gets or sets the version the script brings the database to.</summary>
        public ProductVersionInfo GoalVersion { get; set; } = new ProductVersionInfo();

        /// <summary>Gets or sets what the script does to the product version.</summary>
        public VersionUpdateType VersionUpdateType { get; set; }

        /// <summary>Gets or sets the database management system of the SQL.</summary>
        public TargetDBMS TargetDBMS { get; set; }

        /// <summary>Gets or sets the file the script was read from.</summary>
        public string FileName { get; set; }

        /// <summary>Gets or sets how the last run of the script went.</summary>
        public ExecutionStatistics ExecutionStatistics { get; set; } = new ExecutionStatistics();
    }
}
