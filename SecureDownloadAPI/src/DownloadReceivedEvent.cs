/*
 * Declares delegates for data-received and download-stopped events, and the status outcomes a
 * download can report.
 */
namespace SecureDownloadAPI
{
    public delegate void DataReceivedEvent(object sender, DataReceivedEventArgs e);

    public delegate void DownloadStoppedEvent(object sender, DownloadStoppedEventArgs e);

    public enum StatusCode
    {
        OK,
        DownloadLimitReached,
        DownloadRestricted,
        PurchaseOrderError,
        UnknownError
    };
};
