/*
 * Tests for IONLogReader, IONLogCache pruning, the journals the event and trend jobs leave in the
 * cache, mapping parsing and waveform stitching, each run against a TestMeter image in a temporary
 * folder. Reader and prune tests open the image through an IONMasterStation, and journal, mapping
 * and stitching tests run the whole program through TestMeter.RunAsync. Every reader or cache here
 * uses the subfolder "L" of the meter's cache folder, so one test's readers share cached records
 * and its checkpoint.
 */
using Gemstone.IO.Parsing;
using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONClasses;
using Gemstone.IONProtocol.IONStructureTypes;
using IONDownloader.Trends;
using static IONDownloader.Tests.TestMeter;

namespace IONDownloader.Tests;

/// <summary>
/// The rules and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    #region [ IONLogReader ]

    [Fact]
    public async Task AWalkThatWrapsPastTheRolloverEndsAtTheCurrentPosition()
    {
        using TestMeter meter = new();
        // Log 10 has current position 2 and rollover 150, so the walk goes 148, 149, 150 and wraps
        // to 0, 1; the record at position 2 is a day older, and the expected positions stop before
        // it.
        meter.Logs.Add(Log(10, 2, 150, Event(148, T0, "a"), Event(149, T0.AddMinutes(1), "b"), Event(150, T0.AddMinutes(2), "c"), Event(0, T0.AddMinutes(3), "d"), Event(1, T0.AddMinutes(4), "e"), Event(2, T0.AddDays(-1), "old")));

        // ReadAllAsync takes every record the reader yields, and the assertion checks them by
        // LogPosition in walk order.
        List<IONLogReader.LogRecord> records = await new IONLogReader(Connect(meter, 10), new IONLogCache(meter.Cache, "L")).ReadAllAsync().ToListAsync();

        Assert.Equal([148u, 149u, 150u, 0u, 1u], records.Select(record => (uint)record.IONRecord.LogPosition));
    }

    [Fact]
    public async Task ReadingFromATimestampStartsAtTheFirstLaterRecord()
    {
        using TestMeter meter = new();
        // Seven records at positions 0 to 6, one minute apart from T0, with the log's current
        // position at 7.
        meter.Logs.Add(Log(10, 7, Enumerable.Range(0, 7).Select(i => Event((uint)i, T0.AddMinutes(i), $"{i}")).ToArray()));

        // The start time equals the timestamp of position 3, and the expected result 4, 5, 6 shows
        // that a record at exactly that time is not returned.
        List<IONLogReader.LogRecord> records = await new IONLogReader(Connect(meter, 10), new IONLogCache(meter.Cache, "L")).ReadFromAsync((IONTime)T0.AddMinutes(3)).ToListAsync();

        Assert.Equal([4u, 5u, 6u], records.Select(record => (uint)record.IONRecord.LogPosition));
    }

    [Fact]
    public async Task ASecondReaderGetsTheRecordsItWalksFromTheCache()
    {
        using TestMeter meter = new();
        meter.Logs.Add(Log(10, 3, Event(0, T0, "a"), Event(1, T0.AddMinutes(1), "b"), Event(2, T0.AddMinutes(2), "c")));
        // The first reader downloads all three records and fills the shared "L" cache.
        await new IONLogReader(Connect(meter, 10), new IONLogCache(meter.Cache, "L")).ReadFromAsync(0u).ToListAsync();

        // This is a new connection and reader on the same cache folder, so anything it gets
        // without downloading must come from the first read.
        IONLogReader second = new(Connect(meter, 10), new IONLogCache(meter.Cache, "L"));
        List<IONLogReader.LogRecord> records = await second.ReadFromAsync(0u).ToListAsync();

        Assert.Equal(3, records.Count);
        Assert.All(records, record => Assert.True(record.IsFromCache));
        // RecordsDownloaded of zero confirms that no record came from the device.
        Assert.Equal(0, second.RecordsDownloaded);
    }

    #endregion

    #region [ IONLogCache.Prune ]

    [Fact]
    public async Task PruningKeepsInRangeRecordsAndTheCheckpointAndDropsTheRest()
    {
        using TestMeter meter = new();
        meter.Logs.Add(Log(10, 3, Event(0, T0, "a"), Event(1, T0.AddMinutes(1), "b"), Event(2, T0.AddMinutes(2), "c")));
        IONLogCache cache = new(meter.Cache, "L");
        await new IONLogReader(Connect(meter, 10), cache).ReadAllAsync().ToListAsync();
        // The checkpoint file must survive pruning along with the in-range records.
        cache.SaveCheckpoint(2u);
        string folder = Path.Combine(meter.Cache, "L");
        // Position 50 lies beyond the log's current position 3, so this copy is outside the range
        // the device holds.
        File.Copy(Path.Combine(folder, "00000001.bin"), Path.Combine(folder, "00000050.bin"));
        // An empty file with a trailing tilde is left beside the record files; the expected
        // listing shows pruning removes it.
        File.WriteAllText(Path.Combine(folder, "00000001.bin~"), "");

        await new IONLogReader(Connect(meter, 10), cache).PruneCacheAsync();

        // Only records 0 to 2 and checkpoint.bin remain, and the listing is sorted so the
        // comparison does not depend on directory order.
        Assert.Equal(["00000000.bin", "00000001.bin", "00000002.bin", "checkpoint.bin"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task PruningClearsACacheWhoseFirstRecordDisagreesWithTheDevice()
    {
        using TestMeter meter = new();
        meter.Logs.Add(Log(10, 2, Event(0, T0, "a"), Event(1, T0.AddMinutes(1), "b")));
        // Log 11 has the same positions as log 10, but its records are a day older, so caching
        // from 11 and pruning against 10 leaves a first record whose timestamp disagrees.
        meter.Logs.Add(Log(11, 2, Event(0, T0.AddDays(-1), "x"), Event(1, T0.AddDays(-1).AddMinutes(1), "y")));
        IONLogCache cache = new(meter.Cache, "L");
        await new IONLogReader(Connect(meter, 11), cache).ReadAllAsync().ToListAsync();
        cache.SaveCheckpoint(1u);

        // Pruning compares the cache with log 10, not with log 11, which filled it.
        await new IONLogReader(Connect(meter, 10), cache).PruneCacheAsync();

        Assert.Null(cache.FetchCheckpoint());
        // The cleared cache keeps only record 0, and it now holds log 10's timestamp T0, not log
        // 11's.
        Assert.Equal(["00000000.bin"], Directory.GetFiles(Path.Combine(meter.Cache, "L")).Select(Path.GetFileName));
        Assert.Equal(T0, cache.FetchRecord(0u)!.Timestamp.ToDateTime());
    }

    #endregion

    #region [ Journals ]

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AJournalLeftInTheCacheIsAppliedBeforeReadingAndDeleted(bool trends)
    {
        using TestMeter meter = new();
        string[] options = AddJournaledLog(meter, trends, out string journal);
        // The journal's key data is a two-entry list of a name and a number: "V1" and 0 for the
        // event job, "DR1" and 1 for the trend job, matching the names AddJournaledLog sets up.
        IONList entries = new(2) { [0] = (IONString)(trends ? "DR1" : "V1"), [1] = (IONUInt)(trends ? 1u : 0u) };
        File.WriteAllBytes(journal, new IONDataStream { KeyData = entries }.BinaryImage());

        (int exitCode, _) = await meter.RunAsync([.. options, "--StartFromCheckpoint", "true"]);

        // With the journal present the run still succeeds, writes two .pqd files from the three
        // records, and removes the journal.
        Assert.Equal(0, exitCode);
        Assert.Equal(2, meter.Files("*.pqd").Length);
        Assert.False(File.Exists(journal));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ACorruptJournalIsLoggedAndDeleted(bool trends)
    {
        using TestMeter meter = new();
        string[] options = AddJournaledLog(meter, trends, out string journal);
        // Two bytes that are not a valid data stream, so closing the journal's transaction fails.
        File.WriteAllBytes(journal, [0xFF, 0x01]);

        (int exitCode, string output) = await meter.RunAsync(options);

        // A bad journal does not fail the run: exit code 0, the message is printed and the file is
        // gone.
        Assert.Equal(0, exitCode);
        Assert.Contains("Failed to close transaction; deleting journal file.", output);
        Assert.False(File.Exists(journal));
    }

    /// <summary>
    /// Adds a log of three records, an hour or a day apart, and gives the options that read it.
    /// </summary>
    private static string[] AddJournaledLog(TestMeter meter, bool trends, out string journal)
    {
        // The cache folder must exist before a run so that the journal can be written first.
        Directory.CreateDirectory(meter.Cache);
        // Each job reads its own journal file name, chosen here by the trends flag.
        journal = Path.Combine(meter.Cache, trends ? "trend-journal.bin" : "event-journal.bin");

        if (!trends)
        {
            // Three waveform records an hour apart, with the log's current position at 3.
            meter.AddWaveformInput(3, Waveform(0, T0), Waveform(1, T0.AddHours(1)), Waveform(2, T0.AddHours(2)));
            return ["--DownloadEventData", "true"];
        }

        // Module DR1 takes register 40 as input and records into log 50, whose three value records
        // are a day apart and carry 1, 2 and 3.
        meter.Managers.Add(Manager("DataRecorder", Module("DR1", inputs: [40], outputs: [50])));
        meter.Registers.Add(Register(40, "VA"));
        meter.Logs.Add(Log(50, 3, Values(0, T0.AddDays(-2), 1), Values(1, T0.AddDays(-1), 2), Values(2, T0, 3)));
        return meter.Mapping("""[ { "Handle": 40, "QuantityDefinition": { "ChannelName": "V" } } ]""");
    }

    #endregion

    [Fact]
    public async Task MappingsWithoutAQuantityDefinitionAreSkippedAndNotCounted()
    {
        using TestMeter meter = new();
        // The last option Mapping returns is the file path; the middle entry has no
        // QuantityDefinition.
        string path = meter.Mapping("""[ { "Handle": 7, "QuantityDefinition": { "ChannelName": "A" } }, { "Labels": [ "x" ] }, { "Labels": [ "y" ], "QuantityDefinition": { "ChannelName": "B" } } ]""")[^1];

        List<TrendChannelMapping> mappings = await TrendChannelMapping.ReadMappingsAsync(path).ToListAsync();

        Assert.Equal(["A", "B"], mappings.Select(mapping => mapping.QuantityDefinition.ChannelName));
        // Orders 0 and 1 show that a skipped entry does not use up an order number.
        Assert.Equal([0, 1], mappings.Select(mapping => mapping.Order));
    }

    /// <summary>
    /// One case uses 961 Hz with no gap, the other 960 Hz with a gap of 3 samples; both must
    /// produce two separate event files.
    /// </summary>
    [Theory]
    [InlineData(961.0, 0.0)]
    [InlineData(960.0, 3.0)]
    public async Task PiecesApartInFrequencyByTheToleranceOrBeyondTheGapThresholdDoNotStitch(double frequency, double gapInSamples)
    {
        using TestMeter meter = new();
        // The second piece starts PieceLength after the first plus the gap, so 3 samples add 3 /
        // 960 s, or 31250 ticks.
        meter.AddWaveformInput(2, Waveform(0, T0), Waveform(1, T0 + PieceLength + TimeSpan.FromSeconds(gapInSamples / 960), frequency));

        await meter.RunAsync("--DownloadEventData", "true");

        Assert.Equal(2, meter.Files("*_Event.pqd").Length);
    }

    private static IONLogClass Connect(TestMeter meter, uint handle)
    {
        // Saving first means the station reads the image with every log the test has added.
        meter.Save();
        IONMasterStation station = new() { ConnectionString = $"file={meter.ImagePath}" };
        station.Connect();
        return station.GetRegisterClass<IONLogClass>(handle);
    }
}
