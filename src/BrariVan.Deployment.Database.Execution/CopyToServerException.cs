using System;
using System.Runtime.Serialization;
using BrariVan.Deployment.Common;
using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    /// Exception representing a failure to copy backups to the sql server instance.
    /// </summary>
    public class CopyToServerException : DeploymentException
    {
        /// <summary>
        /// Create an instance of CopyToServerException
        /// </summary>
        public CopyToServerException() : base() { }

        /// <summary>
        /// Create an instance of CopyToServerException
        /// </summary>
        public CopyToServerException(params object[] parameters) : base((ErrorCode)DeploymentErrorCode.CopyToSqlServerFailed, parameters) { }

        /// <summary>
        /// Create an instance of CopyToServerException
        /// </summary>
        public CopyToServerException(Exception wrappedException, params object[] parameters) : base(wrappedException, (ErrorCode)DeploymentErrorCode.CopyToSqlServerFailed, parameters) { }

        /// <summary>
        /// Create an instance of CopyToServerException
        /// </summary>
        public CopyToServerException(Exception wrappedException) : base(wrappedException) { }

        /// <summary>
        /// Create an instance of CopyToServerException
        /// </summary>
        protected CopyToServerException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
