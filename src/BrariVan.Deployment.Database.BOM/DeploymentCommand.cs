using System.Collections.Generic;

namespace BrariVan.Deployment.Database.BOM
{
    /// <summary>
    /// The SQL of one source file of a deployment script.
    /// </summary>
    public class DeploymentCommand
    {
        /// <summary>Gets or sets the SQL commands, in the order they run.</summary>
        public List<SqlCommand> SqlCommands { get; set; } = new List<SqlCommand>();

        /// <summary>Gets or sets the database the commands run in, when it is not the deployment's database.</summary>
        public string ExecuteInAlternateDatabaseName { get; set; }

        /// <summary>Gets or sets the comment before the commands.</summary>
        public string BeginCommentBody { get; set; }

        /// <summary>Gets or sets the comment after the commands.</summary>
        public string EndCommentBody { get; set; }
    }
}
