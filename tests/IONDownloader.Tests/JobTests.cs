/*
 * Exercises the downloader end to end: each test fills a TestMeter with managers, modules,
 * registers and logs, runs the program with command-line options, and checks the exit code, the
 * console output and the files written to the meter's destination. Several tests run the program
 * more than once on the same meter, changing its logs or deleting folders between runs, so that
 * later assertions see only what the later run produced. The last test builds the event log reader
 * by hand against the saved meter image to check the checkpoint directly.
 */
using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONClasses;
using IONDownloader.EventLog;
using static IONDownloader.Tests.TestMeter;

namespace IONDownloader.Tests;

/// <summary>
/// One test a job, each running the program as a user does.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task ConfigDownloadWritesASectionPerModuleWithHandledRegisters()
    {
        using TestMeter meter = new();
        // Handle 0 in the setup list has no register, and register 3 is of kind Power; the
        // expected config below holds neither, leaving handles 1, 2 and 4, which matches the three
        // registers counted in the output.
        meter.Managers.Add(Manager("Default", Module("FAC1", setup: [1, 2, 0, 3])));
        meter.Managers.Add(Manager("Sag", Module("SAG1", setup: [4])));
        meter.Registers.AddRange([Register(1, "Owner", "Plant 7", "Setup1"), Register(2, "Volts", 230.5, "BoundedIntRegister"), Register(3, "Other", 1, "Power"), Register(4, "Mode", "ON", "StringRegister")]);

        (int exitCode, string output) = await meter.RunAsync();

        Assert.Equal(0, exitCode);
        string config = File.ReadAllText(Assert.Single(meter.Files("*_Config.txt")));
        Assert.Equal(["[FAC1]", "Owner=Plant 7", "Volts=230.5", "[SAG1]", "Mode=ON"], config.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        Assert.Contains("[Config] 3 registers from 2 readers", output);
        Assert.Contains("[Download]", output);
    }

    [Fact]
    public async Task EventLogDownloadWritesEventsUpToTheCutOff()
    {
        using TestMeter meter = new();
        meter.Managers.Add(Manager("IONEventLogModuleManager", Module("EL1", outputs: [10])));
        // The third event lies five seconds before the meter's clock, past the cut-off, so the
        // expected file holds only the first two.
        meter.Logs.Add(Log(10, 3, Event(0, T0, "Sag"), Event(1, T0.AddHours(1), "Swell"), Event(2, meter.Time.AddSeconds(-5), "Late")));

        (int exitCode, _) = await meter.RunAsync("--DownloadEventData", "true");

        Assert.Equal(0, exitCode);
        Assert.Equal(["[01-03-2026 08:00.00.000] Sag caused by Test", "[01-03-2026 09:00.00.000] Swell caused by Test"], File.ReadAllLines(Assert.Single(meter.Files("*_EventLog.txt"))));

        // The destination is emptied so that the single file found next comes from the second run.
        Directory.Delete(meter.Destination, true);
        // DownloadAfter falls half an hour after the first event, so that event drops out and only
        // the one an hour after it remains.
        await meter.RunAsync("--DownloadEventData", "true", "--DownloadAfter", "2026-03-01T08:30:00");
        Assert.Equal(["[01-03-2026 09:00.00.000] Swell caused by Test"], File.ReadAllLines(Assert.Single(meter.Files("*_EventLog.txt"))));

        // A seek that finds no record still ends its progress reports.
        meter.Logs[0] = Log(10, 0);
        (_, string output) = await meter.RunAsync("--DownloadEventData", "true", "--DownloadAfter", "2026-03-01T08:30:00");
        Assert.Contains("[EventLog] (Seek 2026-03-01) Total", output);
    }

    [Fact]
    public async Task WaveformEventsAreStitchedIntoOneFileAnEvent()
    {
        using TestMeter meter = new();
        // Ten seconds and five milliseconds before the meter's clock; pieces that start here give
        // no file, since only two files are expected.
        DateTime open = meter.Time.AddSeconds(-10.005);
        // Pieces 0 and 1 follow each other by PieceLength and are joined into the first file,
        // whose series runs 1 to 8 and then 101 to 108; piece 2, an hour later, stands alone in
        // the second file.
        meter.AddWaveformInput(5, Waveform(0, T0), Waveform(1, T0 + PieceLength), Waveform(2, T0.AddHours(1)), Waveform(3, open), Waveform(4, open + PieceLength));

        (int exitCode, _) = await meter.RunAsync("--DownloadEventData", "true");

        Assert.Equal(0, exitCode);
        string[] files = meter.Files("*_Event.pqd");
        Assert.Equal(2, files.Length);
        string first = File.ReadAllText(files[0]);
        Assert.Contains("Channel V1: Voltage AB", first);
        Assert.Contains("Series Val (Volts): 1 2 3 4 5 6 7 8 101 102 103 104 105 106 107 108", first);
        Assert.Contains("Series Val (Volts): 201 202", File.ReadAllText(files[1]));

        // A seek whose read fails before the first set still ends its progress reports.
        Directory.Delete(meter.Cache, true);
        // With the cache deleted the read starts over, and the log at handle 30 now holds an
        // ordinary event instead of a waveform, so the run exits with 1.
        meter.Logs[0] = Log(30, 1, Event(0, T0, "Not a waveform"));
        (exitCode, string output) = await meter.RunAsync("--DownloadEventData", "true", "--DownloadAfter", "2026-03-01T07:00:00");
        Assert.Equal(1, exitCode);
        Assert.Contains("[Event] (Seek 2026-03-01) Total", output);
    }

    [Fact]
    public async Task TrendsAreWrittenOneFileADayWithMappedConvertedValues()
    {
        using TestMeter meter = new();
        // Seventeen inputs: handle 43 first, fifteen zero handles, and the switch register 60
        // last.
        uint[] switched = [43, .. new uint[15], 60];
        meter.Managers.Add(Manager("DataRecorder", Module("DR1", inputs: [40, 41, 42], outputs: [50]), Module("DR2", inputs: switched, outputs: [51])));
        meter.Registers.AddRange([Register(40, "VA"), Register(41, "IA"), Register(42, "VA max"), Register(43, "IA"), Register(60, "Switch", false)]);
        // The first record is ten minutes before midnight, so the third record, twenty minutes
        // later, falls on the next day and makes the second file.
        DateTime day = T0.Date.AddHours(23).AddMinutes(50);
        // The "n/a" given for VA max is written as NaN in the first file.
        meter.Logs.Add(Log(50, 3, Values(0, day, 100, 10, 105), Values(1, day.AddMinutes(5), 99, 11, "n/a"), Values(2, day.AddMinutes(20), 101, 12, 106)));
        // DR2's log holds 999, which the last assertion expects in neither file.
        meter.Logs.Add(Log(51, 1, Values(0, day, 999)));

        (int exitCode, _) = await meter.RunAsync(meter.Mapping("""
            [ { "Handle": 40, "QuantityDefinition": { "ChannelName": "V", "QuantityMeasured": 1, "QuantityUnits": 1 } },
              { "Labels": [ "VA max" ], "QuantityDefinition": { "ChannelName": "V", "ValueTypeID": "00000000-0000-0000-0000-000000000001", "QuantityUnits": 1 } },
              { "Labels": [ "IA" ], "QuantityDefinition": { "ChannelName": "I", "QuantityMeasured": 2, "QuantityUnits": 2 }, "ConversionFactor": 0.5 } ]
            """));

        Assert.Equal(0, exitCode);
        string[] files = meter.Files("*_Trend.pqd");
        Assert.Equal(2, files.Length);
        string first = File.ReadAllText(files[0]), second = File.ReadAllText(files[1]);
        Assert.Contains("(Volts): 100 99", first);
        Assert.Contains("(Volts): 105 NaN", first);
        // The IA values 10, 11 and 12 pass through the mapping's ConversionFactor of 0.5, giving 5
        // and 5.5 on the first day and 6 on the second.
        Assert.Contains("(Amps): 5 5.5", first);
        Assert.Contains("(Volts): 101", second);
        Assert.Contains("(Amps): 6", second);
        Assert.DoesNotContain("999", first + second);
    }

    [Fact]
    public async Task TestConnectionWithAMissingMeterLogsTheFailureAndExitsZero()
    {
        using TestMeter meter = new();
        // Points the connection string at a meter image file that does not exist.
        string missing = $"file={Path.Combine(meter.Folder, "missing.json")}";

        (int exitCode, string output) = await meter.RunAsync("--IONConnectionString", missing, "--TestConnection", "true", "--DownloadEventData", "true");

        // With TestConnection the failure is logged, yet the exit code is 0 and nothing is
        // written; without it, the same failure gives exit code 1 below.
        Assert.Equal(0, exitCode);
        Assert.Contains("[ConnectionFailure]", output);
        Assert.Empty(meter.Files("*"));

        (exitCode, output) = await meter.RunAsync("--IONConnectionString", missing);
        Assert.Equal(1, exitCode);
        Assert.Contains("[ConnectionFailure]", output);
    }

    [Fact]
    public async Task ARunFromTheCheckpointWritesOnlyDataAddedSinceTheLastRun()
    {
        using TestMeter meter = new();
        meter.AddWaveformInput(1, Waveform(0, T0));
        meter.Managers.Add(Manager("DataRecorder", Module("DR1", inputs: [40], outputs: [50])));
        meter.Registers.Add(Register(40, "VA"));
        meter.Logs.Add(Log(50, 1, Values(0, T0, 100)));
        string[] options = [.. meter.Mapping("""[ { "Handle": 40, "QuantityDefinition": { "ChannelName": "V" } } ]"""), "--DownloadEventData", "true", "--StartFromCheckpoint", "true", "--UpdateCheckpoint", "true"];

        (int exitCode, _) = await meter.RunAsync(options);

        Assert.Equal(0, exitCode);
        // The first run from the checkpoint writes no PQDIF file, although both logs hold a
        // record.
        Assert.Empty(meter.Files("*.pqd"));

        meter.Logs.Clear();
        // Position 0 of each log repeats the first run's data; only the new records make files, an
        // event file for the piece two hours later and a trend file for the next day.
        meter.Logs.Add(Log(30, 2, Waveform(0, T0), Waveform(1, T0.AddHours(2))));
        meter.Logs.Add(Log(50, 2, Values(0, T0, 100), Values(1, T0.AddDays(1), 200)));
        await meter.RunAsync(options);

        string[] files = meter.Files("*.pqd");
        Assert.Equal(2, files.Length);
        Assert.Contains("Series Val (Volts): 101 102", File.ReadAllText(Assert.Single(files, file => file.EndsWith("_Event.pqd"))));
        Assert.Contains("): 200", File.ReadAllText(Assert.Single(files, file => file.EndsWith("2026-03-02_Trend.pqd"))));
    }

    [Fact]
    public async Task TheInstrumentationLogHoldsTheRunsMessages()
    {
        using TestMeter meter = new();

        await meter.RunAsync("--EnableInstrumentationLog", "true");

        string log = File.ReadAllText(Assert.Single(meter.Files("*_TEST-InstrumentationLog.txt")));
        Assert.Contains("Identifying module config readers on the device...", log);
    }

    [Fact]
    public async Task TheEventLogReadsFromItsCheckpoint()
    {
        using TestMeter meter = new();
        List<object> records = [Event(0, T0, "A"), Event(1, T0.AddMinutes(1), "B")];
        meter.Logs.Add(Log(10, 2, [.. records]));
        meter.Save();
        using IONMasterStation station = new() { ConnectionString = $"file={meter.ImagePath}" };

        // Saves the meter image and reconnects before building each reader, so every reader sees
        // the logs as they stand at that point; all readers use the same cache folder and module
        // name.
        IONEventLogReader Reader()
        {
            meter.Save();
            station.Connect();
            return new IONEventLogReader(new IONLogReader(station.GetRegisterClass<IONEventLogClass>(10), new IONLogCache(meter.Cache, "EventLogModule")));
        }

        // The first read yields nothing although records A and B exist, and the next reader starts
        // after them.
        Assert.Empty(await Reader().ReadFromCheckpointAsync().ToListAsync());

        records.AddRange([Event(2, T0.AddMinutes(2), "C"), Event(3, T0.AddMinutes(3), "D")]);
        meter.Logs[0] = Log(10, 4, [.. records]);
        IONEventLogReader reader = Reader();
        // Only the two records added since the first read come back.
        List<IONEventLogReader.EventLogRecord> read = await reader.ReadFromCheckpointAsync().ToListAsync();
        Assert.Equal(["C", "D"], read.Select(record => record.EventLog.EffectValue));

        // Stores D's position, so the next reader yields only E, the one record added after it.
        await reader.UpdateCheckpointAsync(read[^1].LogPosition);
        records.Add(Event(4, T0.AddMinutes(4), "E"));
        meter.Logs[0] = Log(10, 5, [.. records]);
        Assert.Equal(["E"], (await Reader().ReadFromCheckpointAsync().ToListAsync()).Select(record => record.EventLog.EffectValue));
    }
}
