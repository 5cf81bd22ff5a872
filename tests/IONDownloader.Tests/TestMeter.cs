/*
 * A fake meter kept as a JSON image in a fresh temporary folder, with helpers that build its
 * managers, registers, logs and records as anonymous objects. Tests fill the Managers, Registers
 * and Logs lists, and Save serializes them with Time into meter.json. RunAsync saves, redirects
 * the console and calls Program.Main with the image, destination and cache folders. Dispose
 * deletes the whole folder. Test parallelization is disabled because Console.SetOut and
 * Console.SetError affect the whole process.
 */
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IONDownloader.Tests;

/// <summary>
/// A meter image in a temporary folder, and runs of the program against it.
/// </summary>
internal sealed class TestMeter : IDisposable
{
    /// <summary>
    /// Base timestamp for records; Time defaults to 28 hours after it.
    /// </summary>
    public static readonly DateTime T0 = new(2026, 3, 1, 8, 0, 0);

    /// <summary>
    /// Ticks from the first to the last of the 8 points of a piece sampled at 960 Hz.
    /// </summary>
    public static readonly TimeSpan PieceLength = TimeSpan.FromTicks(72917);

    /// <summary>
    /// Each instance creates its own folder with the prefix "ion-test-", so tests do not share
    /// files.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("ion-test-").FullName;
    public string ImagePath => Path.Combine(Folder, "meter.json");
    public string Destination => Path.Combine(Folder, "out");
    public string Cache => Path.Combine(Folder, "cache");
    /// <summary>
    /// Written into the image as the meter's clock.
    /// </summary>
    public DateTime Time { get; set; } = new(2026, 3, 2, 12, 0, 0);
    public List<object> Managers { get; } = [];
    public List<object> Registers { get; } = [];
    public List<object> Logs { get; } = [];

    /// <summary>
    /// The anonymous object's property names become the JSON keys Time, Managers, Registers and
    /// Logs.
    /// </summary>
    public void Save() => File.WriteAllText(ImagePath, JsonSerializer.Serialize(new { Time, Managers, Registers, Logs }));

    public async Task<(int ExitCode, string Output)> RunAsync(params string[] options)
    {
        // Saving here picks up anything added to the lists after an earlier save.
        Save();
        // The original writers are kept so the finally block can restore them even if Main throws.
        TextWriter output = Console.Out, error = Console.Error;
        StringWriter writer = new();
        Console.SetOut(writer);
        // Both streams go to one writer, so Output holds normal and error text in the order they
        // were written.
        Console.SetError(writer);

        try
        {
            // The fixed connection, acronym and folder options come first and the caller's options
            // are appended.
            int exitCode = await Program.Main(["--IONConnectionString", $"file={ImagePath}", "--DeviceAcronym", "TEST", "--DestinationFolder", Destination, "--CacheFolder", Cache, .. options]);
            return (exitCode, writer.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    /// <summary>
    /// When no run has created the destination folder, the result is an empty array, not an
    /// exception.
    /// </summary>
    public string[] Files(string pattern) =>
        Directory.Exists(Destination) ? Directory.GetFiles(Destination, pattern).Order().ToArray() : [];

    /// <summary>
    /// Writes a trend channel mapping file and gives the options that point the program at it.
    /// </summary>
    public string[] Mapping(string json)
    {
        // The file name is fixed, so a second call in the same test overwrites the earlier
        // mapping.
        string path = Path.Combine(Folder, "mapping.json");
        File.WriteAllText(path, json);
        return ["--DownloadTrendingData", "true", "--TrendChannelMappingFile", path];
    }

    /// <summary>
    /// The label is set to the class type.
    /// </summary>
    public static object Manager(string classType, params object[] modules) =>
        new { ClassType = classType, Label = classType, Modules = modules };

    /// <summary>
    /// Null handle arrays become empty arrays, so the JSON always has all three lists.
    /// </summary>
    public static object Module(string name, uint[]? setup = null, uint[]? inputs = null, uint[]? outputs = null) =>
        new { Name = name, Label = name, SetupHandles = setup ?? [], InputHandles = inputs ?? [], OutputHandles = outputs ?? [] };

    public static object Register(uint handle, string name, object? value = null, string classType = "Default") =>
        new { Handle = handle, ClassType = classType, Name = name, Label = name, Value = value };

    /// <summary>
    /// Without an explicit rollover, the log uses 999.
    /// </summary>
    public static object Log(uint handle, uint position, params object[] records) => Log(handle, position, 999, records);

    public static object Log(uint handle, uint position, uint rollover, params object[] records) =>
        new { Handle = handle, Position = position, Rollover = rollover, Records = records };

    public static object Event(uint position, DateTime time, string effect) =>
        new { Position = position, Timestamp = time, Event = new { Cause = "Test", Effect = effect } };

    public static object Values(uint position, DateTime time, params object[] values) =>
        new { Position = position, Timestamp = time, Values = values };

    /// <summary>
    /// A waveform piece of 8 points whose values are position * 100 + 1 to 8.
    /// </summary>
    public static object Waveform(uint position, DateTime time, double frequency = 960) =>
        new { Position = position, Timestamp = time, Waveform = new { SamplingFrequency = frequency, TimeOfFirstPoint = time, SamplePoints = Enumerable.Range(1, 8).Select(i => position * 100.0 + i) } };

    /// <summary>
    /// One waveform input (register 20, named V1) recorded by log 30.
    /// </summary>
    public void AddWaveformInput(uint position, params object[] records)
    {
        // Module W1 takes register 20 as input and records into log 30.
        Managers.Add(Manager("Waveform", Module("W1", inputs: [20], outputs: [30])));
        Registers.Add(Register(20, "V1"));
        Logs.Add(Log(30, position, records));
    }

    /// <summary>
    /// Recursive delete removes the image, cache and output together.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, true);
}
