using CommonDownloaderComponents;

namespace IONDownloader;

/// <summary>
/// Settings of one download run, bound from the command line (<c>--Name value</c>).
/// </summary>
public class PollingOptions : IPollingOptions
{
    #region [ IPollingOptions ]

    public string DeviceAcronym { get; set; } = null!;
    public string DestinationFolder { get; set; } = null!;
    public bool TestConnection { get; set; }
    public string DBConnectionString { get; set; } = "";
    public string DBDataProviderString { get; set; } = "";

    /// <summary>
    /// <see cref="DateTime.MinValue"/> means no start: the whole log is read.
    /// </summary>
    public DateTime DownloadAfter { get; set; } = DateTime.MinValue;
    public DateTime DownloadBefore { get; set; } = DateTime.MaxValue;
    public bool DownloadEventData { get; set; }
    public bool DownloadTrendingData { get; set; }
    public bool LogFullStackTrace { get; set; }
    public bool EnableInstrumentationLog { get; set; }
    public double InactivityTerminationMinutes { get; set; }
    public double MaxTransactionLockTimeout { get; set; }

    #endregion

    #region [ Meter and cache ]

    /// <summary>
    /// Names the meter, for example <c>file=stubs/meter/sample-meter.json</c>.
    /// </summary>
    public string? IONConnectionString { get; set; }

    /// <summary>
    /// Folder of the log cache, the checkpoints and the journals.
    /// </summary>
    public string? CacheFolder { get; set; }

    /// <summary>
    /// Response timeouts are in milliseconds.
    /// </summary>
    public int ConfigPollerTimeout { get; set; } = 2000;
    public int ConfigPollerMaxRetries { get; set; } = 3;
    public int EventLogPollerTimeout { get; set; } = 2000;
    public int EventLogPollerMaxRetries { get; set; } = 3;
    public int EventPollerTimeout { get; set; } = 2000;
    public int EventPollerMaxRetries { get; set; } = 3;
    public int TrendPollerTimeout { get; set; } = 2000;
    public int TrendPollerMaxRetries { get; set; } = 3;

    #endregion

    #region [ Files ]

    public string ConfigFileNamingExpression { get; set; } = "{NowUtc:yyyy-MM-dd_HH.mm.ss}_Config.txt";
    public string EventLogFileNamingExpression { get; set; } = "{NowUtc:yyyy-MM-dd_HH.mm.ss}_EventLog.txt";
    public string EventFileNamingExpression { get; set; } = "{StartTime:yyyy-MM-dd_HH.mm.ss.fff}_Event.pqd";
    public string TrendFileNamingExpression { get; set; } = "{StartTime:yyyy-MM-dd}_Trend.pqd";

    /// <summary>
    /// The trend channel mapping file that TrendChannelMapping.ReadMappingsAsync reads.
    /// </summary>
    public string TrendChannelMappingFile { get; set; } = Path.Combine(AppContext.BaseDirectory, "TrendChannelMapping.json");

    #endregion

    #region [ Reading ]

    public bool StartFromCheckpoint { get; set; }
    public bool UpdateCheckpoint { get; set; }

    /// <summary>
    /// Two waveform pieces stitch only when their sampling frequencies differ by less than this (Hz).
    /// </summary>
    public double WaveformStitchingSamplingTolerance { get; set; } = 1.0;

    /// <summary>
    /// Largest gap, in sample periods, between two waveform pieces that stitch.
    /// </summary>
    public double WaveformStitchingThreshold { get; set; } = 2.0;

    #endregion
}
