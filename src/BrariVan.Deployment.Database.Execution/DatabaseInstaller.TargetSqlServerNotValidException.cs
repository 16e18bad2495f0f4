namespace BrariVan.Deployment.Database.Execution
{
    using System;

    using BrariVan.Deployment.Common;
    using BrariVan.Framework.ErrorHandling;


    /// <summary>
    /// The target sql server not valid exception.
    /// </summary>
    public class TargetSqlServerNotValidException : DeploymentException
    {
        /// <summary>
        /// Initializes a new instance of the TargetSqlServerNotValidException class. 
        /// Initializes a new instance of the 
        /// <see cref="DeploymentException">DeploymentException</see> class.
        /// </summary>
        /// <param name="parameters"> an array of objects containing additional information that will
        /// be formatted into a message associated with the error code,
        /// </param>
        public TargetSqlServerNotValidException(params object[] parameters)
            : base((ErrorCode)DeploymentErrorCode.TargetSqlServerNotValid, parameters)
        {
        }

        /// <summary>
        /// Initializes a new instance of the TargetSqlServerNotValidException class.  Initializes a new instance of the <see cref="DeploymentException">DeploymentException</see> class.
        /// </summary>
        /// <param name="wrappedException">The wrapped exception.</param>
        /// <param name="parameters">an array of objects containing additional information that will
        /// be formatted into a message associated with the error code,</param>
        public TargetSqlServerNotValidException(
            Exception wrappedException,
            params object[] parameters)
            : base(wrappedException, (ErrorCode)DeploymentErrorCode.TargetSqlServerNotValid, parameters)
        {
        }
    }
}
