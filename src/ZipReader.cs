/*
 * Reads a zip archive's central directory into Entries on open, keeping only the file handle, and
 * extracts single entries on request. Each Entry holds its sizes, method and local header offset,
 * and calls back into its owning reader to open. OpenEntry seeks to that header under a lock on
 * the shared stream and reads the entry's compressed bytes into memory, decompressing deflate data
 * as it is read. The reader must not be disposed while entries are still being opened, since all
 * of them read through its one file stream.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text;

namespace AmigaWinLauncher {
    /// <summary>
    /// Minimal read-only zip reader for game archives: central directory walk,
    /// stored/deflate entries.
    /// </summary>
    internal sealed class ZipReader : IDisposable {
        private readonly System.IO.FileStream fs;

        /// <summary>
        /// Reads a zip without loading it whole: just the central directory is read up
        /// front. Entries are then fetched on demand, by seeking the one file wanted.
        /// </summary>
        public static ZipReader OpenRead(string path) {
            return new ZipReader(path);
        }

        public sealed class Entry {
            public string FullName = "";
            public long Length;                    // uncompressed size
            internal long CompSize, LocalOffset;
            internal int Method;                   // 0 stored, 8 deflate
            internal ZipReader Owner;

            /// <summary>
            /// Returns the text after the last slash; a name with no slash comes back whole, and a
            /// folder entry ending in a slash gives an empty string.
            /// </summary>
            public string Name { get { return FullName.Substring(FullName.LastIndexOf('/') + 1); } }

            public System.IO.Stream Open() { return Owner.OpenEntry(this); }

            /// <summary>
            /// With overwrite false, CreateNew throws if the target file already exists.
            /// </summary>
            public void ExtractToFile(string path, bool overwrite) {
                using (var src = Open())
                using (var dst = new System.IO.FileStream(path, overwrite ? System.IO.FileMode.Create : System.IO.FileMode.CreateNew)) {
                    src.CopyTo(dst);
                }
            }
        }

        public readonly List<Entry> Entries = new List<Entry>();

        /// <summary>Reads the central directory off a file on disk; data stays on disk.</summary>
        private ZipReader(string path) {
            this.fs = System.IO.File.OpenRead(path);
            // A file that is no zip, or is cut short, throws here; the stream is closed first.
            try {
                // only the directory has to be read eagerly: the tail (EOCD) is enough for its offset
                int tail = (int)Math.Min(fs.Length, 22 + 65535);
                byte[] tl = new byte[tail];
                fs.Seek(-tail, System.IO.SeekOrigin.End);
                Read(tl, tail);
                int eocd = -1;
                // Scans backwards so the record nearest the end is taken and at least 22 bytes
                // follow it; a file shorter than 22 bytes skips the loop and is rejected.
                for (int i = tail - 22; i >= 0; i--) {
                    if (tl[i] == 0x50 && tl[i + 1] == 0x4B && tl[i + 2] == 0x05 && tl[i + 3] == 0x06) { eocd = i; break; }
                }
                if (eocd < 0) throw new System.IO.InvalidDataException("Not a zip file");

                // In the end record, offset 10 holds the total entry count and offset 16 the start
                // of the central directory.
                int count = BitConverter.ToUInt16(tl, eocd + 10);
                long cdirOfs = BitConverter.ToUInt32(tl, eocd + 16);
                fs.Seek(cdirOfs, System.IO.SeekOrigin.Begin);
                var cdhead = new byte[46];
                // Each central header is 46 fixed bytes followed by the name, extra field and
                // comment; a wrong signature ends the walk early and keeps the entries read so
                // far.
                for (int i = 0; i < count; i++) {
                    Read(cdhead, 46);
                    if (BitConverter.ToUInt32(cdhead, 0) != 0x02014B50) break;
                    ushort flags  = BitConverter.ToUInt16(cdhead, 8);
                    ushort method = BitConverter.ToUInt16(cdhead, 10);
                    long csize    = BitConverter.ToUInt32(cdhead, 20);
                    long usize    = BitConverter.ToUInt32(cdhead, 24);
                    int nameLen   = BitConverter.ToUInt16(cdhead, 28);
                    int extraLen  = BitConverter.ToUInt16(cdhead, 30);
                    int commentLen = BitConverter.ToUInt16(cdhead, 32);
                    long localOfs = BitConverter.ToUInt32(cdhead, 42);

                    var nameBytes = new byte[nameLen];
                    Read(nameBytes, nameLen);
                    // Skips the extra field and comment to land on the next header.
                    fs.Seek(extraLen + commentLen, System.IO.SeekOrigin.Current);

                    // Flag bit 11 marks UTF-8 names; other names are decoded with code page 437.
                    var enc = (flags & 0x800) != 0 ? Encoding.UTF8 : Encoding.GetEncoding(437);
                    Entries.Add(new Entry {
                        FullName = enc.GetString(nameBytes).Replace('\\', '/'),
                        Method = method, CompSize = csize, Length = usize, LocalOffset = localOfs, Owner = this
                    });
                }
            } catch { fs.Dispose(); throw; }
        }

        /// <summary>
        /// Loops because a stream read may return fewer bytes than asked for; a zero return means
        /// the file ended early.
        /// </summary>
        private void Read(byte[] b, int n) {
            int at = 0;
            while (at < n) {
                int k = fs.Read(b, at, n - at);
                if (k <= 0) throw new System.IO.EndOfStreamException();
                at += k;
            }
        }

        private System.IO.Stream OpenEntry(Entry e) {
            // Seek and read share one stream position, so concurrent opens run one at a time.
            lock (fs) {
                var lh = new byte[30];
                fs.Seek(e.LocalOffset, System.IO.SeekOrigin.Begin);
                Read(lh, 30);
                // The name and extra lengths are read from the local header rather than reused
                // from the central directory, because the two may differ.
                int skip = BitConverter.ToUInt16(lh, 26) + BitConverter.ToUInt16(lh, 28);
                fs.Seek(skip, System.IO.SeekOrigin.Current);

                // Rejects sizes that cannot fit in a byte array or would run past the end of the
                // file.
                if (e.CompSize < 0 || e.CompSize > int.MaxValue || e.CompSize > fs.Length - fs.Position)
                    throw new System.IO.InvalidDataException("Zip entry size does not fit the archive");
                var raw = new byte[e.CompSize];               // only this entry is in memory
                Read(raw, (int)e.CompSize);
                var ms = new System.IO.MemoryStream(raw);
                // The returned stream works on the in-memory copy, so it stays usable after the
                // lock is released.
                if (e.Method == 0) return ms;
                if (e.Method == 8) return new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress);
                throw new NotSupportedException("Zip method " + e.Method + " is not supported");
            }
        }

        public void Dispose() {
            fs.Dispose();
        }
    }
}
