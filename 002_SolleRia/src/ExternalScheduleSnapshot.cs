/*
 * Decides whether a removed library video can be shown as succeeded by exactly one active video on
 * disk, by comparing MP4/QuickTime file structure. DisplaySuccessor first looks for a single
 * active entry whose stored hash, on-disk size and write time match the reported hash. Failing
 * that, it takes a removed entry with that hash and filters active files by a cheap fingerprint of
 * where the mdat sits. It then applies a full fingerprint that hashes the atom tree minus dates,
 * free space and some item-list tags. Finger caches results in a shared locked dictionary, and
 * MediaAtoms walks the atoms recursively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace SolleRia {
  public class ExternalScheduleSnapshot {
    public DateTime? FromLocalDate { get; set; }
    public DateTime? ThroughLocalDate { get; set; }
    public string WorkspaceId { get; set; }
    public string Platform { get; set; }
    public DateTime ObservedUtc { get; set; }
    public bool Complete { get; set; }
    public List<ExternalScheduleReservation> Reservations { get; set; }

    public ExternalScheduleSnapshot() {
      Reservations = new List<ExternalScheduleReservation>();
    }

    /// <summary>
    /// A complete read whose range holds the local date; a missing bound is open, as in
    /// Engine's coverage check.
    /// </summary>
    public bool Covers(DateTime localDate) {
      return Complete && !(FromLocalDate.HasValue && localDate.Date < FromLocalDate.Value) && !(ThroughLocalDate.HasValue && localDate.Date > ThroughLocalDate.Value);
    }
  }

  public static class SourceMetadata {
    static readonly Dictionary<string, string> mediaSignatures = new Dictionary<string, string>(
      StringComparer.Ordinal
    );

    /// <summary>
    /// Compares both times in UTC truncated to whole milliseconds, so 12,345,678 and 12,349,999
    /// ticks both give 1234 ms and count as equal.
    /// </summary>
    public static bool SamePersistedWriteTime(DateTime actual, DateTime saved) {
      DateTime actualUtc = actual.ToUniversalTime();
      return actualUtc.Ticks / TimeSpan.TicksPerMillisecond == saved.ToUniversalTime().Ticks / TimeSpan.TicksPerMillisecond;
    }

    // Successor display must prove the current file is one unambiguous logical
    // source. File identity alone proves only that a device matched, not that the
    // current bytes correspond to the removed catalog entry.
    internal static Video DisplaySuccessor(string workspace, string reportedHash, IEnumerable<Video> library) {
      if (string.IsNullOrEmpty(reportedHash))
        return null;
      var candidates = library.Where(v => v != null && v.WorkspaceId == workspace).ToList();
      var active = candidates.Where(v => !v.RemovedFromLibrary && !v.NeedsReview).ToList();
      var samePath = active.Where(v => v.Hash == reportedHash && CurrentFile(v)).ToList();
      // Two or more current active entries with the reported hash are ambiguous, so null is
      // returned rather than picking one.
      if (samePath.Count > 0) {
        if (samePath.Count == 1)
          return samePath[0];
        return null;
      }
      // The removed entry must still be the file on disk, with its recorded length and write time,
      // before its bytes can be fingerprinted.
      Video removed = candidates.FirstOrDefault(v => v.Hash == reportedHash
        && v.RemovedFromLibrary && !v.NeedsReview && CurrentFile(v));
      if (removed == null)
        return null;
      string shape = Finger(removed, false);
      if (shape == null)
        return null;
      string sameFullBytes = null;
      Video match = null;
      // The removed entry's full fingerprint is computed lazily, only once a shape match exists;
      // computing it also rehashes the whole file against the entry's stored hash.
      foreach (Video candidate in active.Where(v => CurrentFile(v) && Finger(v, false) == shape)) {
        if (sameFullBytes == null && (sameFullBytes = Finger(removed, true)) == null)
          return null;
        if (sameFullBytes != Finger(candidate, true))
          continue;
        // A second full match makes the successor ambiguous, so the result is null.
        if (match != null)
          return null;
        match = candidate;
      }
      return match;
    }

    /// <summary>
    /// True only when the path exists and its length and millisecond write time equal the recorded
    /// ones; invalid paths and access errors count as not current.
    /// </summary>
    static bool CurrentFile(Video v) {
      try {
        var fileInfo = new FileInfo(v.Path);
        return fileInfo.Exists && fileInfo.Length == v.Length
          && SamePersistedWriteTime(fileInfo.LastWriteTimeUtc, v.ModifiedUtc);
      } catch (ArgumentException) {
        return false;
      } catch (IOException) {
        return false;
      } catch (UnauthorizedAccessException) {
        return false;
      }
    }

    /// <summary>
    /// With full false, returns the top-level mdat payload as offset/length. With full true, it
    /// first requires the file's lowercase SHA-256 hex to equal the stored hash, then returns the
    /// hash of the filtered atom stream. The result is null for unlisted extensions, when there is
    /// not exactly one moov and one mdat, or when reading fails.
    /// </summary>
    static string Finger(Video v, bool full) {
      if (!new[]{".mp4",".mov",".m4v"}.Contains(Path.GetExtension(v.Path), StringComparer.OrdinalIgnoreCase))
        return null;
      // The key includes length and write-time ticks, so a rewritten file misses the cache; null
      // shapes are cached too, while read failures and hash mismatches are not.
      string cacheKey = v.Hash + "|" + v.Path + "|" + v.Length + "|" + v.ModifiedUtc.Ticks + "|" + full;
      lock (mediaSignatures) {
        string remembered;
        if (mediaSignatures.TryGetValue(cacheKey, out remembered))
          return remembered;
      }
      try {
        using (var file = new FileStream(v.Path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
          using (SHA256 source = SHA256.Create()) {
            if (full && BitConverter.ToString(source.ComputeHash(file)).Replace("-", "").ToLowerInvariant() != v.Hash)
              return null;
            file.Position = 0;
            string mdat = null;
            int movies = 0;
            using (var sha = SHA256.Create())
            using (var crypto = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
            using (var output = new BinaryWriter(crypto)) {
              MediaAtoms(file, file.Length, "", full ? output : null, ref mdat, ref movies);
              crypto.FlushFinalBlock();
              string shape = movies == 1 && mdat != null
                ? (full ? BitConverter.ToString(sha.Hash) : mdat)
                : null;
              // The file is checked again after reading, so a result from bytes that changed
              // during the read is neither cached nor returned.
              if (!CurrentFile(v))
                return null;
              lock (mediaSignatures) {
                // Once over 4096 entries, the whole cache is dropped rather than evicting single
                // entries.
                if (mediaSignatures.Count > 4096)
                  mediaSignatures.Clear();
                mediaSignatures[cacheKey] = shape;
              }
              return shape;
            }
          }
        }
      } catch (IOException) {
      } catch (InvalidDataException) {
      } catch (UnauthorizedAccessException) {
      } catch (OverflowException) {
      }
      return null;
    }

    /// <summary>
    /// Reads an unsigned big-endian integer, so four bytes 00 00 01 00 give 256. Running out of
    /// data throws EndOfStreamException, and an eight-byte value beyond long range throws
    /// OverflowException; Finger catches both.
    /// </summary>
    static long AtomNumber(Stream input, int bytes) {
      long value = 0;
      for (int i = 0; i < bytes; i++) {
        int next = input.ReadByte();
        if (next < 0)
          throw new EndOfStreamException();
        value = checked(value * 256 + next);
      }
      return value;
    }

    /// <summary>
    /// Walks atoms between the current position and end, recording the single top-level mdat in
    /// shape and counting top-level moov atoms. When output is null, every atom is skipped without
    /// recursion.
    /// </summary>
    static void MediaAtoms(Stream file, long end, string parent, BinaryWriter output, ref string shape, ref int movies) {
      byte[] buffer = new byte[64 * 1024];
      while (file.Position < end) {
        long start = file.Position;
        long size = AtomNumber(file, 4);
        uint declaredType = (uint)AtomNumber(file, 4);
        string type = new string(new[]{
          (char)(declaredType >> 24), (char)((declaredType >> 16) & 255),
          (char)((declaredType >> 8) & 255), (char)(declaredType & 255)
        });
        // A size of 1 means a 64-bit size follows the type, and 0 means the atom runs to the
        // parent's end.
        if (size == 1)
          size = AtomNumber(file, 8);
        long atomEnd = size == 0 ? end : checked(start + size);
        // An atom smaller than its own header or reaching past its parent is rejected. Example: an
        // mdat at 32 with size 1000 reads its header to 40, ends at 1032, and gives shape 40/992.
        if (atomEnd < file.Position || atomEnd > end)
          throw new InvalidDataException();
        if (parent == "" && type == "mdat") {
          if (shape != null || atomEnd == file.Position)
            throw new InvalidDataException();
          shape = file.Position + "/" + (atomEnd - file.Position);
        }
        if (parent == "" && type == "moov")
          movies++;
        // Fragmented layouts with a top-level moof or mfra are rejected.
        if (parent == "" && (type == "moof" || type == "mfra"))
          throw new InvalidDataException();
        if (output == null || type == "free" || type == "skip") {
          file.Position = atomEnd;
          continue;
        }
        if (parent == "ilst" && new[]{"©nam","©ART","©alb","©cmt","©too","desc","ldes","cprt"}.Contains(type)) {
          file.Position = atomEnd;
          continue;
        }
        // Each hashed atom starts with a 1 byte and its type, and each container closes with a 0
        // byte, so the same bytes under different nesting hash differently.
        output.Write((byte)1);
        output.Write(declaredType);
        if ((parent == "" && type == "moov") || (parent == "moov" && (type == "trak" || type == "udta")) ||
          (parent == "trak" && type == "mdia") || (parent == "udta" && type == "meta") || (parent == "meta" && type == "ilst")) {
          if (type == "meta") {
            if (atomEnd - file.Position < 4)
              throw new InvalidDataException();
            // meta carries four version and flag bytes before its children; they are hashed here
            // so the child walk starts at the first child.
            output.Write(AtomNumber(file, 4));
          }
          MediaAtoms(file, atomEnd, type, output, ref shape, ref movies);
          output.Write((byte)0);
          continue;
        }
        // Payload length is hashed for every leaf, and for mdat the payload offset as well, so
        // moving the media data changes the full fingerprint.
        output.Write(atomEnd - file.Position);
        if (parent == "" && type == "mdat") {
          output.Write(file.Position);
        }
        // Movie, track and media headers carry creation and modification dates;
        // those are skipped while the rest of the header is still hashed.
        if ((parent == "moov" && type == "mvhd") || (parent == "trak" && type == "tkhd") || (parent == "mdia" && type == "mdhd")) {
          if (atomEnd - file.Position < 12)
            throw new InvalidDataException();
          long headerWithVersion = AtomNumber(file, 4);
          output.Write(headerWithVersion);
          long version = headerWithVersion >> 24;
          // Version 0 headers hold two 4-byte dates and version 1 two 8-byte dates; any other
          // version is rejected.
          int replacedBytes = version == 0 ? 8 : (version == 1 ? 16 : 0);
          if (replacedBytes == 0 || atomEnd - file.Position < replacedBytes)
            throw new InvalidDataException();
          file.Position += replacedBytes;
        }
        // The rest of the payload, including the mdat media data, is hashed in chunks of up to 64
        // KiB.
        while (file.Position < atomEnd) {
          int count = file.Read(buffer, 0, (int)Math.Min((long)buffer.Length, atomEnd - file.Position));
          if (count == 0)
            throw new EndOfStreamException();
          output.Write(buffer, 0, count);
        }
      }
    }
  }
}
