/*
 * Declares the settings a downloader poll uses: device, destination folder, database connection,
 * download time window, which data kinds to fetch, logging switches and timeout limits.
 */
namespace CommonDownloaderComponents;

public interface IPollingOptions
{
    string DeviceAcronym { get; set; }
    
    string DestinationFolder { get; set; }
    bool TestConnection { get; set; }
    string DBConnectionString { get; set; }

    string DBDataProviderString { get; set; }
    
    DateTime DownloadAfter { get; set; }
    DateTime DownloadBefore { get; set; }
    bool DownloadEventData { get; set; }
    bool DownloadTrendingData { get; set; }
    bool LogFullStackTrace { get; set; }
    bool EnableInstrumentationLog { get; set; }
    
    double InactivityTerminationMinutes { get; set; }
    double MaxTransactionLockTimeout { get; set; }
}
