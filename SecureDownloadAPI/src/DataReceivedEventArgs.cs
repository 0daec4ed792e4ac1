using System;

namespace SecureDownloadAPI
{
    /// <summary>
    /// This is the class for the event that is fired off when some bytes are downloaded and need to be saved.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// The number of bytes received.
        /// </summary>
        public long bytesReceived;

        /// <summary>
        /// The total size of the download. if this is size is zero, the server doesn't verify the size.
        /// </summary>
        public long totalSize;

        /// <param name="bytesReceived">The number of bytes received.</param>
        /// <param name="totalSize">The total size of the download.</param>
        public DataReceivedEventArgs(long bytesReceived, long totalSize)
        {
            // Both values are stored as given with no range check, so a zero totalSize (size not
            // verified by the server) reaches handlers unchanged.
            this.bytesReceived = bytesReceived;
            this.totalSize = totalSize;
        }
    }
}
