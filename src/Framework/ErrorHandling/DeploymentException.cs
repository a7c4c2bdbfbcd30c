using System;

namespace TrackIt.Framework.ErrorHandling
{
    /// <summary>
    /// A deployment error with its code and the values that describe it.
    /// </summary>
    public class DeploymentException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentException"/> class.
        /// </summary>
        public DeploymentException(DeploymentErrorCode errorCode, params string[] values)
            : base(errorCode + ": " + string.Join(" ", values))
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public DeploymentErrorCode ErrorCode { get; private set; }
    }
}
