namespace openMIC.SharedAssets;

/// <summary>
/// Writes one line to standard output for each download and connection outcome, tagged with its
/// <see cref="LogType"/>.
/// </summary>
public static class LogFunctions
{
    public static void LogConnectionFailure(string message) => Write(LogType.ConnectionFailure, message);

    public static void LogConnectionSuccess(string message) => Write(LogType.ConnectionSuccess, message);

    public static void LogDownloadedFile(string filePath) => Write(LogType.Download, filePath);

    private static void Write(LogType logType, string message) =>
        Console.WriteLine($"[{logType}] {message}");
}
