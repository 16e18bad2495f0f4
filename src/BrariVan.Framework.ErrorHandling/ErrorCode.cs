namespace BrariVan.Framework.ErrorHandling
{
    /// <summary>
    /// The error codes shared by all BrariVan! components.
    /// </summary>
    /// <remarks>
    /// Components define their own codes in enums of their own, numbered apart from these, and cast them to this type.
    /// </remarks>
    public enum ErrorCode
    {
        /// <summary>
        /// The cause of the error is not known.
        /// </summary>
        UnknownError = 0,

        /// <summary>
        /// An argument was not valid.
        /// </summary>
        InvalidArgument = 1
    }
}
