using System;
using System.Runtime.Serialization;

using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Deployment.Common
{
    /// <summary>
    /// An error of the deployment tools.
    /// </summary>
    public class DeploymentException : BrariVan.Framework.ErrorHandling.ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the DeploymentException class.
        /// </summary>
        public DeploymentException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeploymentException class that wraps an exception.
        /// </summary>
        public DeploymentException(Exception wrappedException)
            : base(wrappedException, ErrorCode.UnknownError)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeploymentException class.
        /// </summary>
        public DeploymentException(ErrorCode errorCode, params object[] parameters)
            : base(null, errorCode, parameters)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeploymentException class.
        /// </summary>
        public DeploymentException(Exception wrappedException, ErrorCode errorCode, params object[] parameters)
            : base(wrappedException, errorCode, parameters)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeploymentException class.
        /// </summary>
        public DeploymentException(DeploymentErrorCode errorCode, params object[] parameters)
            : base(null, (ErrorCode)errorCode, parameters)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeploymentException class.
        /// </summary>
        public DeploymentException(Exception wrappedException, DeploymentErrorCode errorCode, params object[] parameters)
            : base(wrappedException, (ErrorCode)errorCode, parameters)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeploymentException class from serialized data.
        /// </summary>
        protected DeploymentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Gets the name of the error code, a deployment error code where it is one.
        /// </summary>
        protected override string ErrorCodeName
        {
            get
            {
                return Enum.IsDefined(typeof(DeploymentErrorCode), (int)ErrorCode) ? ((DeploymentErrorCode)ErrorCode).ToString() : base.ErrorCodeName;
            }
        }
    }
}
