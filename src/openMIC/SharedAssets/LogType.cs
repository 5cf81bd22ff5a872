/*
 * Lists the categories a log entry can be tagged with.
 */
namespace openMIC.SharedAssets;

public enum LogType
{
    Unknown,
    Download,
    ConnectionSuccess,
    ConnectionFailure
}
