/*
 * Keeps a per-device disk cache of ION log records and a read checkpoint, in a folder named by the
 * cache label inside the cache directory. Each record is stored as its binary image, in a file
 * named by its log position as eight hex digits. The checkpoint is stored as a 4-byte value in its
 * own file. Both kinds of write go to a temporary file that is then moved into place. Prune
 * compares the cache with the device's current first record and either drops out-of-range entries
 * or, on a mismatch, empties the folder.
 */
using System.Globalization;
using Gemstone.IO.Parsing;
using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONStructureTypes;

namespace IONDownloader;

public class IONLogCache
{
    private const string CacheFileExtension = ".bin";
    /// <summary>
    /// This resolves to checkpoint.bin~, which IsTempFile also matches; Prune tests it separately
    /// so that it can keep it.
    /// </summary>
    private static string TempCheckpointFileName { get; } = Path.ChangeExtension(CheckpointFileName, TempFileExtension);
    private const string TempFileExtension = ".bin~";
    private const string CheckpointFileName = "checkpoint.bin";

    private string m_cacheDirectory;
    private string m_cacheLabel;
    public IONLogCache(string CacheDirectory, string CacheLabel)
    {
        m_cacheDirectory = CacheDirectory;
        m_cacheLabel = CacheLabel;
    }

        public IONLogRecord? FetchRecord(IONUInt logPosition)
        {
            string fileName = ToCacheFileName(logPosition);
            return ReadRecord(Path.Combine(m_cacheDirectory, m_cacheLabel, fileName));
        }

        public void SaveRecord(IONLogRecord logRecord)
        {
            string cacheDirectory = Path.Combine(m_cacheDirectory, m_cacheLabel);
            Directory.CreateDirectory(cacheDirectory);

            string fileName = ToCacheFileName(logRecord.LogPosition);
            string cacheFilePath = Path.Combine(cacheDirectory, fileName);

            // A record already cached at this position is never rewritten, so saving the same
            // record twice costs only an existence check.
            if (File.Exists(cacheFilePath))
                return;

            // After a crash mid-write only a .bin~ file is left, never a truncated record that
            // ReadRecord would parse; Prune later deletes the .bin~ file.
            string tempFilePath = Path.ChangeExtension(cacheFilePath, TempFileExtension);

            using (FileStream stream = File.Create(tempFilePath))
            {
                logRecord.CopyBinaryImageToStream(stream);
            }

            File.Move(tempFilePath, cacheFilePath, true);
        }

        public IONUInt? FetchCheckpoint()
        {
            string cachePath = Path.Combine(m_cacheDirectory, m_cacheLabel, CheckpointFileName);
            string tempCachePath = Path.ChangeExtension(cachePath, TempFileExtension);

            // SaveCheckpoint deletes the old checkpoint before moving the new one in. If it
            // stopped between those steps, only the temporary file remains, and this step promotes
            // it.
            if (!File.Exists(cachePath) && File.Exists(tempCachePath))
                File.Move(tempCachePath, cachePath);

            if (!File.Exists(cachePath))
                return null;

            try
            {
                IONUInt checkpoint = IONUInt.OfLength(4);
                byte[] cachedCheckpointBytes = File.ReadAllBytes(cachePath);
                checkpoint.ParseBinaryImage(cachedCheckpointBytes, 0, cachedCheckpointBytes.Length);
                return checkpoint;
            }
            catch (Exception ex)
            {
                // A corrupt or unreadable checkpoint is logged and then treated the same as a
                // missing one.
                Program.Log($"Error loading checkpoint {cachePath} from cache: {ex.Message}", true, true, false);
                return null;
            }
        }

        public void SaveCheckpoint(IONUInt checkpointPosition)
        {
            // This forces a 4-byte image so the file matches the IONUInt.OfLength(4) that
            // FetchCheckpoint parses into; it changes the caller's instance.
            checkpointPosition.BinaryLength = 4;
            string cacheDirectory = Path.Combine(m_cacheDirectory, m_cacheLabel);
            Directory.CreateDirectory(cacheDirectory);
            string cachePath = Path.Combine(cacheDirectory, CheckpointFileName);
            string tempCachePath = Path.ChangeExtension(cachePath, TempFileExtension);
            byte[] checkpointBytes = checkpointPosition.BinaryImage();
            File.WriteAllBytes(tempCachePath, checkpointBytes);
            // File.Move without overwrite throws if the target exists, hence the delete first; the
            // delete does nothing when no checkpoint exists yet.
            File.Delete(cachePath);
            File.Move(tempCachePath, cachePath);
        }

        public void Prune(IONLogRecord firstRecord, IONUInt logPosition)
        {
            // Tests whether a position lies in the device's log span, from the first record's
            // position up to but excluding logPosition, with the 32-bit position allowed to wrap.
            // Example: with first 0xFFFFFFF0 and logPosition 0x10, position 0xFFFFFFF5 passes the
            // first test and 0x5 passes the second, but 0x20 fails both.
            bool RecordWithinRange(IONUInt position)
            {
                if ((uint)firstRecord.LogPosition <= (uint)position && ((uint)position < (uint)logPosition || (uint)logPosition < (uint)firstRecord.LogPosition))
                    return true;

                if ((uint)position < (uint)logPosition && (uint)logPosition < (uint)firstRecord.LogPosition)
                    return true;

                return false;
            }

            // A cached record agrees with the device when it has the same position and timestamp
            // as the device's first record, or another position and a greater timestamp; any
            // other combination counts as a mismatch. Only in-range records are compared, so
            // another position lies after the first record, also past a wrap.
            bool MatchesFirstRecord(IONLogRecord cachedRecord) =>
                ((uint)firstRecord.LogPosition == (uint)cachedRecord.LogPosition && (ulong)firstRecord.Timestamp == (ulong)cachedRecord.Timestamp) ||
                ((uint)firstRecord.LogPosition != (uint)cachedRecord.LogPosition && (ulong)firstRecord.Timestamp < (ulong)cachedRecord.Timestamp);

            string cachePath = Path.Combine(m_cacheDirectory, m_cacheLabel);

            if (!Directory.Exists(cachePath))
                return;

            // Only record, checkpoint and temporary files are listed, so any other file in the
            // folder is never deleted.
            List<string> paths = Directory.EnumerateFiles(cachePath).Where(path => IsRecordFile(path) || IsCheckpointFile(path) || IsTempFile(path)).ToList();

            // This reads the first in-range record file in enumeration order, and gives null when
            // no cached record falls in range.
            IONLogRecord? cachedFirstRecord = paths.Select(path => new { Path = path, Position = ParseRecordName(path) }).Where(record => record.Position is not null).Where(record => RecordWithinRange(record.Position.GetValueOrDefault())).Select(record => ReadRecord(record.Path)).FirstOrDefault();

            // With no in-range record there is nothing to contradict the device, so the cache is
            // pruned rather than cleared.
            bool clearCache = cachedFirstRecord is not null && !MatchesFirstRecord(cachedFirstRecord);

            foreach (string path in paths)
            {
                // On a mismatch every listed file is deleted, checkpoint included. Otherwise the
                // checkpoint, its temporary copy and in-range records are kept, while out-of-range
                // records, other temporary files and .bin files with unparseable names are
                // deleted.
                if (!clearCache)
                {
                    if (IsCheckpointFile(path) || IsTempCheckpointFile(path))
                        continue;

                    IONUInt? position = ParseRecordName(path);

                    if (position is not null && RecordWithinRange(position.Value))
                        continue;
                }

                File.Delete(path);
            }
        }

        private static IONLogRecord? ReadRecord(string cacheFilePath)
        {
            if (!File.Exists(cacheFilePath))
                return null;

            byte[] recordBytes = File.ReadAllBytes(cacheFilePath);
            IONLogRecord record = new();
            record.ParseBinaryImage(recordBytes, 0, recordBytes.Length);
            return record;
        }

        private static IONUInt? ParseRecordName(string cacheFilePath)
        {
            if (!IsRecordFile(cacheFilePath))
                return null;

            string fileName = Path.GetFileNameWithoutExtension(cacheFilePath);

            // Only the eight-character form that ToCacheFileName writes is accepted, and the
            // letter-or-digit test rejects the spaces that HexNumber parsing would otherwise
            // allow.
            if (fileName.Length != 8 || !fileName.All(char.IsLetterOrDigit))
                return null;

            if (!uint.TryParse(fileName, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
                return null;

            return (IONUInt)value;
        }

        private static string ToCacheFileName(IONUInt logPosition)
        {
            // Example: position 255 becomes 000000ff.bin; the fixed width lets ParseRecordName
            // recover the position from any name written here.
            return FormattableString.Invariant($"{logPosition.Value:x8}{CacheFileExtension}");
        }

        /// <summary>
        /// The checkpoint file also ends in .bin, so it is excluded before the extension test.
        /// </summary>
        private static bool IsRecordFile(string path) => !IsCheckpointFile(path) && path.EndsWith(CacheFileExtension, StringComparison.OrdinalIgnoreCase);

        private static bool IsCheckpointFile(string path) => path.EndsWith(CheckpointFileName, StringComparison.OrdinalIgnoreCase);

        private static bool IsTempCheckpointFile(string path) => path.EndsWith(TempCheckpointFileName, StringComparison.OrdinalIgnoreCase);

        private static bool IsTempFile(string path) => path.EndsWith(TempFileExtension, StringComparison.OrdinalIgnoreCase);
}
