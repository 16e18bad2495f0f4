using System;
using BrariVan.Deployment.Common;
using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    /// Exception representing the failure to create a database because one with the given name already exists.
    /// </summary>
    public class DatabaseAlreadyExistsException : DeploymentException
    {
        /// <summary>
        /// Create an instance of DatabaseAlreadyExistsException
        /// </summary>
        public DatabaseAlreadyExistsException(params object[] parameters) : base((ErrorCode)DeploymentErrorCode.DatabaseAlreadyExists, parameters) { }

        /// <summary>
        /// Create an instance of DatabaseAlreadyExistsException
        /// </summary>
        public DatabaseAlreadyExistsException(Exception wrappedException, params object[] parameters) : base(wrappedException, (ErrorCode)DeploymentErrorCode.DatabaseAlreadyExists, parameters) { }
    }
}
