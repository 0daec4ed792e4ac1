using System;

namespace SecureDownloadAPI
{
    /// <summary>
    /// The class that defines the event that is fired off when a download is stopped.
    /// </summary>
    public class DownloadStoppedEventArgs : EventArgs
    {
        /// <summary>
        /// The status that defines why the download stopped.
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// Download Complete
            /// </summary>
            Complete, 
            /// <summary>
            /// Progress saved.
            /// </summary>
            ProgressSaved, 
            /// <summary>
            /// Progress cleared.
            /// </summary>
            ProgressCleared, 
            /// <summary>
            /// Stopped with error, partials saved.
            /// </summary>
            StoppedWithError
        }

        /// <summary>
        /// The state of the download when it stopped.
        /// </summary>
        public Status stoppedState;

        /// <summary>
        /// The message sent back by the downloader.
        /// </summary>
        public string statusMessage;

        /// <summary>
        /// The filename for the installer if the download completes.
        /// </summary>
        public string installerFileName;

        /// <summary>
        /// The filename for the silent installer if the download completes.
        /// </summary>
        public string silentInstallerFileName;

        /// <param name="doneState">The status that defines why the download stopped.</param>
        /// <param name="message">The message sent back by the downloader.</param>
        public DownloadStoppedEventArgs(Status doneState, string message, string installerFileName, string silentInstallerFileName)
        {
            // The four values are copied as given; nothing here checks that the file names are set
            // only for a completed download, so handlers should allow null names for other states.
            this.stoppedState = doneState;
            this.statusMessage = message;
            // Only meaningful when the stopped state is Complete; for saved, cleared or failed
            // stops the caller decides what value to pass.
            this.installerFileName = installerFileName;
            this.silentInstallerFileName = silentInstallerFileName;
        }
    }
}
