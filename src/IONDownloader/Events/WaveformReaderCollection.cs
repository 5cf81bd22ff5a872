using Gemstone.IONProtocol;

namespace IONDownloader.Events;

/// <summary>
/// Reads waveforms from similarly configured <see cref="IONWaveformReader"/> instances.
/// </summary>
public class WaveformReaderCollection
{
    #region [ Members ]

    private IReadOnlyList<IONWaveformReader> m_readers;

    /// <summary>
    /// Creates a new <see cref="WaveformReaderCollection"/>.
    /// </summary>
    /// <param name="readers">Specific <see cref="IONWaveformReader"/> instances.</param>
    public WaveformReaderCollection(IReadOnlyList<IONWaveformReader> readers)
    {
        m_readers = readers;
    }

    /// <summary>
    /// Gets the individual <see cref="IONWaveformReader"/> instances in this collection.
    /// </summary>
    public IReadOnlyList<IONWaveformReader> Readers => m_readers;

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Reads all available waveform records.
    /// </summary>
    public IAsyncEnumerable<IONWaveformReader.WaveformRecord[]> ReadAllAsync() =>
        ReadAsync(reader => reader.ReadAllAsync());

    /// <summary>
    /// Reads available waveform records from the specified <paramref name="timestamp"/>.
    /// </summary>
    /// <param name="timestamp">Timestamp for first waveform record to be read.</param>
    public IAsyncEnumerable<IONWaveformReader.WaveformRecord[]> ReadFromAsync(IONTime timestamp) =>
        ReadAsync(reader => reader.ReadFromAsync(timestamp));

    /// <summary>
    /// Reads available waveform records from the checkpoint file.
    /// </summary>
    public IAsyncEnumerable<IONWaveformReader.WaveformRecord[]> ReadFromCheckpointAsync() =>
        ReadAsync(reader => reader.ReadFromCheckpointAsync());

    /// <summary>
    /// Each batch holds the records from all readers that share the earliest start time, so batches
    /// come out in time order.
    /// </summary>
    private async IAsyncEnumerable<IONWaveformReader.WaveformRecord[]> ReadAsync(Func<IONWaveformReader, IAsyncEnumerable<IONWaveformReader.WaveformRecord>> selector)
    {
        // Each enumerator is created once here, so the finally block can dispose all of them, even
        // when the caller stops early.
        List<IAsyncEnumerator<IONWaveformReader.WaveformRecord>> enumerators = m_readers.Select(selector).Select(enumerable => enumerable.GetAsyncEnumerator()).ToList();

        try
        {
            await foreach (IONWaveformReader.WaveformRecord[] records in ReadAsync(enumerators))
                yield return records;
        }
        finally
        {
            foreach (IAsyncEnumerator<IONWaveformReader.WaveformRecord> enumerator in enumerators)
                await enumerator.DisposeAsync();
        }
    }

    private static async IAsyncEnumerable<IONWaveformReader.WaveformRecord[]> ReadAsync(List<IAsyncEnumerator<IONWaveformReader.WaveformRecord>> enumerators)
    {
        // Primes every enumerator with one MoveNextAsync so Current is valid, and leaves out
        // readers that have no records at all. If every reader is empty, nothing is yielded.
        List<IAsyncEnumerator<IONWaveformReader.WaveformRecord>> validEnumerators = await enumerators.ToAsyncEnumerable().WhereAwait(async enumerator => await enumerator.MoveNextAsync()).ToListAsync();

        while (true)
        {
            if (validEnumerators.Count == 0)
                yield break;

            // Every current record needs a TimeOfFirstPoint, or the null-forgiving Value access
            // throws. For example, with current start times 10, 12 and 10, the minimum is 10, and
            // the first and third records are yielded together.
            IONTime timestamp = validEnumerators.Select(enumerator => enumerator.Current).Min(record => record.Waveform.TimeOfFirstPoint!.Value);

            yield return validEnumerators.Select(enumerator => enumerator.Current).Where(record => record.Waveform.TimeOfFirstPoint == timestamp).ToArray();

            // Walks backwards so RemoveAt(i) does not shift readers that have not been visited
            // yet.
            for (int i = validEnumerators.Count - 1; i >= 0; --i)
            {
                IAsyncEnumerator<IONWaveformReader.WaveformRecord> enumerator = validEnumerators[i];
                IONWaveformReader.WaveformRecord record = enumerator.Current;

                // Only readers whose record went out in this batch advance; a reader with a later
                // start time keeps its current record for a later step. A reader is dropped once
                // it runs out.
                if (record.Waveform.TimeOfFirstPoint == timestamp && !await enumerator.MoveNextAsync())
                    validEnumerators.RemoveAt(i);
            }
        }
    }

    #endregion
}
