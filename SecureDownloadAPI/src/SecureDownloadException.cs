using System;

namespace SecureDownloadAPI
{
    /// <summary>
    /// This class is the class that is thrown when an SecureDownload could not be properly performed as requested.
    /// </summary>
    public class SecureDownloadException : Exception
    {
        /// <summary>
        /// The type of exception thrown.
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// There wan't enough space available on the disk for the download.
            /// </summary>
            InsufficientSpace, 
            /// <summary>
            /// Access Denied Error
            /// </summary>
            AccessDenied, 
            /// <summary>
            /// An error occurred trying to communicate to the download server.
            /// </summary>
            CommunicationError, 
            /// <summary>
            /// A verification error was encountered.
            /// </summary>
            VerificationError, 
            /// <summary>
            /// A parameter required to be passed into this function was not.
            /// </summary>
            InvalidParameter, 
            /// <summary>
            /// Secure Download Temp space has not been initialized.  Call PrepareForSecureDownload.
            /// </summary>
            SystemNotPrepared, 
            /// <summary>
            /// General error occurred.
            /// </summary>
            SystemError

        }

        /// <summary>
        /// Kept as a public field so catch blocks can branch on the failure kind without parsing
        /// the message.
        /// </summary>
        public Type exceptionType;
        /// <param name="exceptionType">The type of exception thrown.</param>
        public SecureDownloadException(Type exceptionType, string message)
            :base(message)
        {
            // The message goes to the base Exception, so Message reports it; the type is stored
            // separately and is never checked against the message.
            this.exceptionType = exceptionType;
        }
    }
}
