/*
 * Checks PatchEngine.Apply on a 16-byte file with a base offset of 4: how it writes records, when
 * it stops reading, how it reports progress and how it rejects an unknown magic. Patch builds the
 * binary input, which InstallerFormTests reuses after gzipping it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MGS1CZ.Tests
{
    public class PatchEngineTests : IDisposable
    {
        /// <summary>
        /// Eight 0xFF bytes, read as an offset of ulong.MaxValue, which marks the end of the
        /// records.
        /// </summary>
        internal static readonly byte[] Sentinel = BitConverter.GetBytes(ulong.MaxValue);

        /// <summary>Magic followed by records in the format of PatchEngine's comment, without the sentinel.</summary>
        internal static byte[] Patch(string magic, params (ulong Offset, string Text)[] records)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes(magic));
            foreach (var r in records)
            {
                // BinaryWriter writes little-endian values: an 8-byte offset, a 4-byte length,
                // then the ASCII bytes.
                w.Write(r.Offset);
                w.Write((uint)r.Text.Length);
                w.Write(Encoding.ASCII.GetBytes(r.Text));
            }
            return ms.ToArray();
        }

        readonly string file = Path.GetTempFileName();

        public void Dispose() => File.Delete(file);

        int Apply(byte[] patch, List<string> progress)
        {
            File.WriteAllText(file, "0123456789abcdef");
            // The file is reset on every call, and 4 is added to each record offset, so record 0
            // lands at position 4.
            return PatchEngine.Apply(file, new MemoryStream(patch), 4, (current, total) => progress.Add($"{current}/{total}"));
        }

        [Fact]
        public void Apply_EndsAtSentinelOrShortHeader()
        {
            var progress = new List<string>();
            // Records after the sentinel are ignored, so ZZZZ never lands; BB at 2 + 4 = 6
            // overwrites half of AAAA.
            var patch = Patch("MGS1CZ01", (0, "AAAA"), (2, "BB")).Concat(Sentinel).Concat(Patch("", (0, "ZZZZ"))).ToArray();
            Assert.Equal(2, Apply(patch, progress));
            Assert.Equal("0123AABB89abcdef", File.ReadAllText(file));
            Assert.Equal(new[] { "1/2", "2/2" }, progress);

            progress.Clear();
            // Ten trailing bytes are shorter than a 12-byte record header, which also ends the
            // loop after one record; CC lands at 8 + 4 = 12.
            patch = Patch("MGS1CZ01", (8, "CC")).Concat(new byte[10]).ToArray();
            Assert.Equal(1, Apply(patch, progress));
            Assert.Equal("0123456789abCCef", File.ReadAllText(file));
            Assert.Equal(new[] { "1/1" }, progress);
        }

        [Fact]
        public void Apply_RejectsWrongHeader()
        {
            var patch = Patch("MGS1CZ02", (0, "AAAA")).Concat(Sentinel).ToArray();
            Assert.Throws<InvalidDataException>(() => Apply(patch, new List<string>()));
            // The wrong magic throws before anything is written.
            Assert.Equal("0123456789abcdef", File.ReadAllText(file));
        }
    }
}
