using System;
using System.Runtime.Serialization;

namespace BrariVan.Framework.ErrorHandling
{
    /// <summary>
    /// The base of the exceptions of BrariVan! applications: an error code, the parameters of the error,
    /// and a message formatted from them.
    /// </summary>
    public class ApplicationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the ApplicationException class with an unknown error.
        /// </summary>
        public ApplicationException()
            : this(null, ErrorCode.UnknownError)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ApplicationException class.
        /// </summary>
        /// <param name="wrappedException">The wrapped exception.</param>
        /// <param name="errorCode">The error code.</param>
        /// <param name="parameters">The parameters formatted into the message.</param>
        public ApplicationException(Exception wrappedException, ErrorCode errorCode, params object[] parameters)
            : base(null, wrappedException)
        {
            ErrorCode = errorCode;
            Parameters = parameters ?? new object[0];
        }

        /// <summary>
        /// Initializes a new instance of the ApplicationException class from serialized data.
        /// </summary>
        protected ApplicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Parameters = new object[0];
        }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public ErrorCode ErrorCode { get; private set; }

        /// <summary>
        /// Gets the parameters of the error.
        /// </summary>
        public object[] Parameters { get; private set; }

        /// <summary>
        /// Gets the message formatted from the error code, the parameters and the wrapped exception.
        /// </summary>
        public override string Message
        {
            get
            {
                string message = ErrorCodeName;
                if (Parameters.Length > 0)
                {
                    message += ": " + string.Join(", ", Parameters);
                }

                if (InnerException != null)
                {
                    message += " (" + InnerException.Message + ")";
                }

                return message;
            }
        }

        /// <summary>
        /// Gets the name of the error code.
        /// </summary>
        protected virtual string ErrorCodeName
        {
            get { return ErrorCode.ToString(); }
        }
    }
}
