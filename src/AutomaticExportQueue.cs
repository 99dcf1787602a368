/*
 * Polls a folder for top-level .hex files and records each one's length and last write time. Once
 * both have stayed the same for five seconds, it copies the file under an exclusive lock into its
 * own temporary directory and validates the copy. PrepareNext returns at most one snapshot per
 * call, taking files in name order. The caller owns and disposes that snapshot and calls
 * MarkHandled so the same unchanged version is not offered again. Files already present when the
 * queue is constructed start out handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PelvaNix {
// Owns stability detection, stable-copy creation, and pre-claim HEX validation.
public sealed class AutomaticExportQueue {
    /// <summary>
    /// The last length and write time seen for a file, when it was first seen with those values,
    /// and whether that version has already been claimed.
    /// </summary>
    private sealed class Observation {
        public long Length;
        public DateTime LastWriteUtc;
        public DateTime StableSinceUtc;
        public bool Handled;
    }

    private readonly string directory;
    /// <summary>
    /// Entries are removed when their file disappears, so a file recreated under the same name
    /// starts over as new.
    /// </summary>
    private readonly Dictionary<string, Observation> observations =
        new Dictionary<string, Observation>(StringComparer.OrdinalIgnoreCase);

    public AutomaticExportQueue(string directory) {
        this.directory = directory;
        // Files present at startup are history. Do not reprocess them simply
        // because their own modification time is newer than the application.
        foreach (string path in GetHexPaths()) {
            // A file that cannot be read here gets no entry, so the first poll treats it as new
            // and it will be exported once it is stable.
            try {
                var info = new FileInfo(path);
                if (!info.Exists) continue;
                observations[path] = new Observation {
                    Length = info.Length,
                    LastWriteUtc = info.LastWriteTimeUtc,
                    Handled = true
                };
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }

    private List<string> GetHexPaths() {
        // The Where keeps only exact .hex extensions, in case the pattern match lets through
        // longer ones; sorting fixes the order in which files are offered.
        return Directory.GetFiles(directory, "*.hex", SearchOption.TopDirectoryOnly)
            .Where(path => string.Equals(Path.GetExtension(path), ".hex", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public AutomaticExportSnapshot PrepareNext(DateTime utcNow, CancellationToken cancellationToken) {
        List<string> current = GetHexPaths();
        var present = new HashSet<string>(current, StringComparer.OrdinalIgnoreCase);
        // The keys are copied with ToList first because the dictionary cannot be changed while its
        // keys are being enumerated.
        foreach (string path in observations.Keys.Where(path => !present.Contains(path)).ToList()) {
            observations.Remove(path);
        }

        foreach (string path in current) {
            cancellationToken.ThrowIfCancellationRequested();
            try {
                var info = new FileInfo(path);
                if (!info.Exists) continue;
                Observation observation;
                // A first sighting or any change resets the timer and clears Handled, so a
                // rewritten file is exported again; e.g. seen at 100 bytes at t=0 and at 200 bytes
                // at t=3, it becomes eligible on a poll at t=8 or later.
                if (!observations.TryGetValue(path, out observation) ||
                    observation.Length != info.Length ||
                    observation.LastWriteUtc != info.LastWriteTimeUtc) {
                    observations[path] = new Observation {
                        Length = info.Length,
                        LastWriteUtc = info.LastWriteTimeUtc,
                        StableSinceUtc = utcNow
                    };
                    continue;
                }
                if (observation.Handled || utcNow - observation.StableSinceUtc < TimeSpan.FromSeconds(5)) {
                    continue;
                }

                AutomaticExportSnapshot snapshot = null;
                try {
                    // FileShare.None throws IOException while a writer still holds the file; the
                    // outer catch keeps the observation so the next poll retries.
                    using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) {
                        // Refresh re-reads the write time after the lock is taken, so a change
                        // made between the earlier check and the open drops the entry and restarts
                        // the timing.
                        info.Refresh();
                        if (source.Length != observation.Length ||
                            info.LastWriteTimeUtc != observation.LastWriteUtc)
                        {
                            observations.Remove(path);
                            continue;
                        }
                        snapshot = new AutomaticExportSnapshot(
                            path, observation.Length, observation.LastWriteUtc);
                        using (var destination = new FileStream(
                            snapshot.SnapshotPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            var buffer = new byte[65536];
                            int count;
                            while ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
                                cancellationToken.ThrowIfCancellationRequested();
                                destination.Write(buffer, 0, count);
                            }
                        }
                    }
                    cancellationToken.ThrowIfCancellationRequested();

                    // Only InvalidDataException is turned into Error, so the caller gets a
                    // snapshot to report instead of an export; other failures go through the catch
                    // below, which deletes the partial copy and rethrows.
                    try {
                        ValidateHexFile(snapshot.SnapshotPath);
                    } catch (InvalidDataException e) {
                        snapshot.Error = e.Message;
                    }
                    return snapshot;
                } catch {
                    if (snapshot != null) snapshot.Dispose();
                    throw;
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
        return null;
    }

    /// <summary>
    /// The flag is set only if the observation still matches the snapshot, so a version written
    /// after the copy stays eligible.
    /// </summary>
    public void MarkHandled(AutomaticExportSnapshot snapshot) {
        Observation observation;
        if (observations.TryGetValue(snapshot.SourcePath, out observation) &&
            observation.Length == snapshot.Length &&
            observation.LastWriteUtc == snapshot.LastWriteUtc)
        {
            observation.Handled = true;
        }
    }

    /// <summary>
    /// Reads packets in order: AA 55, a type byte, an 8-byte header for types 0x42 and above, then
    /// a payload. PayloadLength gives the payload size; -2 rejects the type, and any other negative
    /// value means a text payload ending at 00, 0A, 0D or the next AA.
    /// </summary>
    public static void ValidateHexFile(string path) {
        using (var file = File.OpenRead(path))
        using (var reader = new BinaryReader(file)) {
            bool containsMessurement = false;
            int? spcLength = default(int?);
            while (file.Position < file.Length) {
                long packetStart = file.Position;
                byte first = reader.ReadByte();
                // Zero, line feed and carriage return bytes between packets are skipped as
                // padding.
                if (first == 0x00 || first == 0x0A || first == 0x0D) continue;
                // The length check makes sure both the 0x55 and the type byte exist before either
                // is read.
                if (first != 0xAA || file.Length - file.Position < 2 || reader.ReadByte() != 0x55) {
                    throw new InvalidDataException(
                        "HEX validation failed at byte " + packetStart + ": expected packet header AA 55, found 0x" + first.ToString("X2") +
                        ". The file may be damaged or use an unsupported packet layout. No export was created.");
                }

                byte type = reader.ReadByte();
                int payload = LogFileMetadata.PayloadLength(type, spcLength);
                if (payload == -2) {
                    throw new InvalidDataException("Unsupported HEX packet 0x" + type.ToString("X2") + " at byte " + packetStart + ".");
                }
                if (type >= 0x42) {
                    if (file.Length - file.Position < 8) {
                        throw new InvalidDataException("Incomplete HEX packet header for type 0x" + type.ToString("X2") +
                            " at byte " + packetStart + ": expected 8 bytes, found " +
                            (file.Length - file.Position) +
                            ". The file may not have finished copying. No export was created.");
                    }
                    file.Position += 8;
                }
                if (payload >= 0) {
                    if (file.Length - file.Position < payload) {
                        throw new InvalidDataException("Incomplete HEX packet 0x" + type.ToString("X2") +
                            " at byte " + packetStart + ": expected " + payload +
                            " payload bytes, found " + (file.Length - file.Position) +
                            ". The file may not have finished copying. No export was created.");
                    }
                    if (type == 0x10) {
                        // The first payload byte of a 0x10 packet is kept and passed to
                        // PayloadLength for every later packet, so it can change how later packets
                        // are sized.
                        spcLength = reader.ReadByte();
                        file.Position += payload - 1L;
                    } else file.Position += payload;
                } else {
                    bool terminated = false;
                    while (file.Position < file.Length) {
                        byte z = reader.ReadByte();
                        if (z == 0x00 || z == 0x0A || z == 0x0D) { terminated = true; break; }
                        if (z == 0xAA) {
                            // An AA ends the text and is stepped back over so the outer loop reads
                            // it as the next packet header.
                            file.Position -= 1;
                            terminated = true;
                            break;
                        }
                    }
                    if (!terminated) {
                        throw new InvalidDataException("Incomplete text packet at byte " + packetStart + ".");
                    }
                }
                // At least one packet of type 0x42, 0x44, 0x4F or 0x56 is required, or the file is
                // rejected.
                containsMessurement |= type == 0x42 || type == 0x44 || type == 0x4F || type == 0x56;
            }
            if (!containsMessurement) {
                throw new InvalidDataException("No supported measurements in HEX file.");
            }
        }
    }
}

/// <summary>
/// Owns the temporary copy; Dispose deletes it, a -dbg.txt file beside it and its directory, and
/// ignores failures, so the directory stays if anything else is in it.
/// </summary>
public sealed class AutomaticExportSnapshot : IDisposable {
    public string SourcePath { get; }
    public string SnapshotPath { get; }
    public long Length { get; }
    public DateTime LastWriteUtc { get; }
    /// <summary>
    /// Null when validation passed.
    /// </summary>
    public string Error { get; internal set; }

    internal AutomaticExportSnapshot(string sourcePath, long length, DateTime lastWriteUtc) {
        SourcePath = sourcePath;
        Length = length;
        LastWriteUtc = lastWriteUtc;
        // A GUID directory per snapshot keeps the source file name while keeping snapshots of
        // same-named files apart.
        string directory = Path.Combine(Path.GetTempPath(), "GARLERA-AutoExport-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        SnapshotPath = Path.Combine(directory, Path.GetFileName(sourcePath));
    }

    public void Dispose() {
        try {
            File.Delete(SnapshotPath);
            File.Delete(SnapshotPath + "-dbg.txt");
            Directory.Delete(Path.GetDirectoryName(SnapshotPath));
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }
}
}
