/*
 * Reads a binary patch of offset, length and byte records and writes each record's bytes into
 * alldata.bin relative to the disc 1 start. It also copies a byte region of that file to a
 * separate backup file and back. Apply walks the stream twice, first counting records and then
 * writing them from the same start, so the stream must be seekable. BackupRegion and RestoreRegion
 * stream through a 64 MB buffer, so the 658 MB region is never held in memory at once.
 */
using System;
using System.IO;

namespace MGS1CZ
{
    /// <summary>
    /// Aplikuje patch na disk1 v alldata.bin.
    /// Patch format: [8B magic "MGS1CZ01"] [records...] [8B sentinel FFFFFFFFFFFFFFFF]
    /// Record: [8B offset uint64 LE] [4B length uint32 LE] [bytes...]
    /// </summary>
    static class PatchEngine
    {
        /// <summary>
        /// Returns the number of records written. Offsets are added to disc1Offset, so a record at
        /// offset 0x100 lands at file position disc1Offset + 256.
        /// </summary>
        public static int Apply(string alldataPath, Stream patchStream, long disc1Offset, Action<int,int> onProgress)
        {
            // Verify magic
            var magic = new byte[8];
            patchStream.Read(magic, 0, 8);
            // Throws before anything is written if the first 8 bytes are not the ASCII magic, so a
            // wrong file leaves alldata.bin untouched.
            if (System.Text.Encoding.ASCII.GetString(magic) != "MGS1CZ01")
                throw new InvalidDataException("Neplatny patch soubor (spatna hlavicka).");

            // Count records for progress
            long dataStart = patchStream.Position;
            int totalRecords = 0;
            var hdr = new byte[8];
            var lenBuf = new byte[4];

            // The counting pass stops at the all-ones sentinel or at a short read, and its count
            // becomes the total passed to onProgress.
            while (true)
            {
                if (patchStream.Read(hdr, 0, 8) < 8) break;
                ulong off = BitConverter.ToUInt64(hdr, 0);
                if (off == ulong.MaxValue) break;
                if (patchStream.Read(lenBuf, 0, 4) < 4) break;
                uint len = BitConverter.ToUInt32(lenBuf, 0);
                // Skips the record's data without reading it.
                patchStream.Seek(len, SeekOrigin.Current);
                totalRecords++;
            }

            // Reset and apply
            patchStream.Seek(dataStart, SeekOrigin.Begin);
            int applied = 0;

            // FileMode.Open makes a missing alldata.bin throw rather than be created, and
            // FileShare.Read still lets other readers open it meanwhile.
            using (var fs = new FileStream(alldataPath, FileMode.Open, FileAccess.Write, FileShare.Read))
            {
                while (true)
                {
                    if (patchStream.Read(hdr, 0, 8) < 8) break;
                    ulong off = BitConverter.ToUInt64(hdr, 0);
                    if (off == ulong.MaxValue) break;
                    if (patchStream.Read(lenBuf, 0, 4) < 4) break;
                    uint len = BitConverter.ToUInt32(lenBuf, 0);

                    var data = new byte[len];
                    int totalRead = 0;
                    // Loops because Stream.Read may return fewer bytes than requested; a zero read
                    // means the stream has ended.
                    while (totalRead < len)
                    {
                        int r = patchStream.Read(data, totalRead, (int)len - totalRead);
                        if (r == 0) break;
                        totalRead += r;
                    }

                    fs.Seek(disc1Offset + (long)off, SeekOrigin.Begin);
                    fs.Write(data, 0, (int)len);
                    applied++;

                    if (onProgress != null)
                        onProgress(applied, totalRecords);
                }
            }

            return applied;
        }

        /// <summary>
        /// Copies size bytes from offset into a new or truncated backup file. With the disc 1
        /// values, 690577776 bytes make ten full 64 MB chunks and an eleventh of 19489136 bytes.
        /// Copying stops early if the source ends.
        /// </summary>
        public static void BackupRegion(string alldataPath, long offset, long size, string backupPath)
        {
            // Backup in 64MB chunks to avoid OOM with 658MB region
            const int chunkSize = 64 * 1024 * 1024;
            var buffer = new byte[chunkSize];
            using (var src = new FileStream(alldataPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var dst = new FileStream(backupPath, FileMode.Create, FileAccess.Write))
            {
                src.Seek(offset, SeekOrigin.Begin);
                long remaining = size;
                while (remaining > 0)
                {
                    int toRead = (int)Math.Min(chunkSize, remaining);
                    int read = src.Read(buffer, 0, toRead);
                    if (read == 0) break;
                    dst.Write(buffer, 0, read);
                    remaining -= read;
                }
            }
        }

        /// <summary>
        /// Writes the entire backup file from offset onward. The length comes from the backup
        /// itself rather than a parameter, so the file BackupRegion wrote decides how many bytes
        /// are restored.
        /// </summary>
        public static void RestoreRegion(string alldataPath, long offset, string backupPath)
        {
            // Restore in 64MB chunks
            const int chunkSize = 64 * 1024 * 1024;
            var buffer = new byte[chunkSize];
            using (var src = new FileStream(backupPath, FileMode.Open, FileAccess.Read))
            using (var dst = new FileStream(alldataPath, FileMode.Open, FileAccess.Write, FileShare.Read))
            {
                dst.Seek(offset, SeekOrigin.Begin);
                int read;
                while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                {
                    dst.Write(buffer, 0, read);
                }
            }
        }
    }
}
