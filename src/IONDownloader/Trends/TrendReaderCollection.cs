/*
 * Merges the record streams of several trend readers into batches, where each batch holds the
 * records that share the earliest pending timestamp. Each public read method chooses which stream
 * to open on every reader. The private iterator opens one enumerator per reader, runs the merge,
 * and disposes every enumerator when enumeration ends or is abandoned. Batches come out in
 * ascending timestamp order only if each reader's stream is already ordered that way.
 */
using Gemstone.IONProtocol;

namespace IONDownloader.Trends;

public class TrendReaderCollection
{
    public TrendReaderCollection(IReadOnlyList<IONTrendReader> readers)
    {
        Readers = readers;
    }

    public IReadOnlyList<IONTrendReader> Readers { get; }

    public IAsyncEnumerable<IONTrendReader.TrendRecord[]> ReadAllAsync() =>
        ReadAsync(reader => reader.ReadAllAsync());

    public IAsyncEnumerable<IONTrendReader.TrendRecord[]> ReadFromAsync(IONTime timestamp) =>
        ReadAsync(reader => reader.ReadFromAsync(timestamp));

    public IAsyncEnumerable<IONTrendReader.TrendRecord[]> ReadFromCheckpointAsync() =>
        ReadAsync(reader => reader.ReadFromCheckpointAsync());

    private async IAsyncEnumerable<IONTrendReader.TrendRecord[]> ReadAsync(Func<IONTrendReader, IAsyncEnumerable<IONTrendReader.TrendRecord>> selector)
    {
        // Enumerators are created up front, so the finally block can dispose every one of them,
        // including those the merge has already dropped.
        List<IAsyncEnumerator<IONTrendReader.TrendRecord>> enumerators = Readers
            .Select(selector)
            .Select(enumerable => enumerable.GetAsyncEnumerator())
            .ToList();

        try
        {
            await using IAsyncEnumerator<IONTrendReader.TrendRecord[]> enumerator = ReadAsync(enumerators).GetAsyncEnumerator();

            while (await enumerator.MoveNextAsync())
                yield return enumerator.Current;
        }
        finally
        {
            foreach (IAsyncEnumerator<IONTrendReader.TrendRecord> enumerator in enumerators)
                await enumerator.DisposeAsync();
        }
    }

    private static async IAsyncEnumerable<IONTrendReader.TrendRecord[]> ReadAsync(List<IAsyncEnumerator<IONTrendReader.TrendRecord>> enumerators)
    {
        // Each enumerator is advanced once, and readers with no records are dropped before merging
        // starts.
        List<IAsyncEnumerator<IONTrendReader.TrendRecord>> nonEmptyEnumerators = await enumerators
            .ToAsyncEnumerable()
            .WhereAwait(async enumerator => await enumerator.MoveNextAsync())
            .ToListAsync();

        while (true)
        {
            if (nonEmptyEnumerators.Count == 0)
                yield break;

            // Every current record must carry a timestamp, because `.Value` is read without a
            // check.
            IONTime timestamp = (IONTime)nonEmptyEnumerators
                .Select(enumerator => enumerator.Current)
                .Min(record => record.Timestamp!.Value);

            // For example, if the current records are at 5, 5 and 7, this yields the two records
            // at 5, and the record at 7 waits for a later batch.
            yield return nonEmptyEnumerators
                .Select(enumerator => enumerator.Current)
                .Where(record => record.Timestamp == timestamp)
                .ToArray();

            // The loop runs backwards so that `RemoveAt` does not shift the indices still to be
            // visited.
            for (int i = nonEmptyEnumerators.Count - 1; i >= 0; i--)
            {
                IAsyncEnumerator<IONTrendReader.TrendRecord> enumerator = nonEmptyEnumerators[i];

                if (enumerator.Current.Timestamp != timestamp)
                    continue;

                if (!await enumerator.MoveNextAsync())
                    nonEmptyEnumerators.RemoveAt(i);
            }
        }
    }

}
