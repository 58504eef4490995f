/*
 * Drives the installer window without a user by reading its private controls through reflection.
 * Tests cover the agreement box, Steam auto-detection, install, uninstall and error reporting, all
 * against real files in a temporary folder. Each test builds a fake game with windata/alldata.bin
 * and may write a gzip patch beside the assembly under test. It then sets the path, ticks the
 * agreement, clicks a button and checks the log text and the file bytes. Patch record offsets are
 * expected to land relative to Disc1Offset. Dispose removes the Steam registry key, the patch and
 * the folder, so no test sees another's state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MGS1CZ.Tests
{
    public class InstallerFormTests : IDisposable
    {
        const long Disc1Offset = 4933191680L;
        const long Disc1Size = 690577776L;
        /// <summary>
        /// Makes the disc 1 region end exactly at the end of alldata.bin, so a record at Disc1Size
        /// - 8 writes the file's last eight bytes.
        /// </summary>
        const long AlldataSize = Disc1Offset + Disc1Size;
        /// <summary>
        /// Placed at Disc1Offset + 0xF8, so reading these 24 bytes shows eight untouched bytes on
        /// each side of the patched span 0x100..0x107.
        /// </summary>
        const string Original = "abcdefghijklmnopqrstuvwx";

        static InstallerFormTests()
        {
            // Mono keeps Registry.LocalMachine under this folder and reads the variable at the
            // process's first registry call, so the machine's own registry is never touched.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
        }

        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own fresh
        /// folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "mgs1cz-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The tests expect the patch beside the InstallerForm assembly. Because this path and the
        /// registry key are shared, parallel test execution is turned off.
        /// </summary>
        readonly string patchPath = Path.Combine(
            Path.GetDirectoryName(typeof(InstallerForm).Assembly.Location), "MGS1CZ_patch.dat.gz");

        public InstallerFormTests() => Directory.CreateDirectory(dir);

        public void Dispose()
        {
            // Passing false keeps the call from throwing when a test never created the key.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Valve\Steam", false);
            File.Delete(patchPath);
            Directory.Delete(dir, true);
        }

        static InstallerForm Open()
        {
            var form = new InstallerForm();
            // Show makes the controls visible; Button.PerformClick raises Click only when the
            // button can be selected, which needs it visible and enabled.
            form.Show();
            return form;
        }

        /// <summary>
        /// Reads a private instance field by name; a misspelled name makes GetField return null and
        /// the call throw NullReferenceException.
        /// </summary>
        static T Get<T>(InstallerForm form, string field) =>
            (T)typeof(InstallerForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        static string Log(InstallerForm form) => Get<RichTextBox>(form, "txtLog").Text;

        static void Click(InstallerForm form, string game, string button)
        {
            Get<TextBox>(form, "txtGamePath").Text = game;
            // Ticking the agreement is what enables btnInstall, as Agreement_EnablesInstall shows;
            // without it PerformClick would do nothing.
            Get<CheckBox>(form, "chkAgree").Checked = true;
            Get<Button>(form, button).PerformClick();
        }

        /// <summary>Makes game/windata/alldata.bin, sparse, with the given text at the given positions.</summary>
        string Game(string game, long size, params (long Position, string Text)[] bytes)
        {
            string windata = Path.Combine(dir, game, "windata");
            Directory.CreateDirectory(windata);
            using (var fs = new FileStream(Path.Combine(windata, "alldata.bin"), FileMode.Create))
            {
                // Space that is never written reads back as zeros, which the install test checks
                // just before Disc1Offset.
                fs.SetLength(size);
                foreach (var b in bytes)
                {
                    fs.Seek(b.Position, SeekOrigin.Begin);
                    // Text.Length also serves as the byte count because ASCII gives one byte per
                    // character.
                    fs.Write(Encoding.ASCII.GetBytes(b.Text), 0, b.Text.Length);
                }
            }
            return Path.Combine(dir, game);
        }

        static string Read(string path, long position, int count)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                var buffer = new byte[count];
                fs.Seek(position, SeekOrigin.Begin);
                fs.Read(buffer, 0, count);
                return Encoding.ASCII.GetString(buffer);
            }
        }

        void WritePatch()
        {
            // The record at 0x104 overlaps the last four bytes of the record at 0x100, so the
            // later record must win to give "CESKXX01". The last record ends exactly at Disc1Size.
            var patch = PatchEngineTests.Patch("MGS1CZ01", (0x100, "CESKY-01"), (0x104, "XX"), (Disc1Size - 8, "POSLEDNI"))
                .Concat(PatchEngineTests.Sentinel).ToArray();
            using (var gz = new GZipStream(File.Create(patchPath), CompressionMode.Compress))
                gz.Write(patch, 0, patch.Length);
        }

        /// <summary>
        /// A full-size file with Original around the first patch and known last eight bytes, so
        /// backup and restore can be checked at both ends of disc 1.
        /// </summary>
        string BigGame() => Game("game", AlldataSize, (Disc1Offset + 0xF8, Original), (AlldataSize - 8, "LASTBYTE"));

        [Fact]
        public void Agreement_EnablesInstall()
        {
            using (var form = Open())
            {
                var install = Get<Button>(form, "btnInstall");
                var agree = Get<CheckBox>(form, "chkAgree");
                Assert.False(install.Enabled);
                agree.Checked = true;
                Assert.True(install.Enabled);
                agree.Checked = false;
                Assert.False(install.Enabled);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AutoDetect_FindsGameThroughSteamLibraries(bool manifest)
        {
            string steamapps = Path.Combine(dir, "library", "steamapps");
            Directory.CreateDirectory(Path.Combine(dir, "steam", "steamapps"));
            File.WriteAllText(Path.Combine(dir, "steam", "steamapps", "libraryfolders.vdf"),
                $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{Path.Combine(dir, "library")}\"\n\t}}\n}}\n");
            // With manifest, the game folder is named by the installdir in
            // appmanifest_2131630.acf; without it, the folder is MGS1 and no manifest exists. Both
            // cases must still be found.
            string game = manifest ? "MGS Master Collection" : "MGS1";
            Game(Path.Combine("library", "steamapps", "common", game), 0);
            if (manifest)
                File.WriteAllText(Path.Combine(steamapps, "appmanifest_2131630.acf"),
                    $"\"AppState\"\n{{\n\t\"appid\"\t\t\"2131630\"\n\t\"installdir\"\t\t\"{game}\"\n}}\n");
            // Points detection at the fake Steam folder, whose libraryfolders.vdf names the second
            // library; Dispose deletes this key again.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Valve\Steam").SetValue("InstallPath", Path.Combine(dir, "steam"));

            // The path is expected to be filled in as the form opens, before any click.
            using (var form = Open())
                Assert.Equal(Path.Combine(steamapps, "common", game), Get<TextBox>(form, "txtGamePath").Text);
        }

        [Fact]
        public void Install_WritesRecordsAndKeepsFirstBackup()
        {
            string game = BigGame();
            string alldata = Path.Combine(game, "windata", "alldata.bin");
            string backup = Path.Combine(game, "windata", "_czbackup", "disc1_original.bin");
            WritePatch();

            using (var form = Open())
            {
                Click(form, game, "btnInstall");
                // Three records give three regions. 0xF8..0x10F then reads abcdefgh, CESKXX01,
                // qrstuvwx.
                Assert.Contains("Aplikovano 3 oblasti", Log(form));
                Assert.Equal("abcdefghCESKXX01qrstuvwx", Read(alldata, Disc1Offset + 0xF8, 24));
                Assert.Equal("POSLEDNI", Read(alldata, AlldataSize - 8, 8));
                // The zero bytes just before disc 1 stay zero, the file keeps its length and the
                // backup holds exactly Disc1Size bytes.
                Assert.Equal(new string('\0', 8), Read(alldata, Disc1Offset - 4, 8));
                Assert.Equal(AlldataSize, new FileInfo(alldata).Length);
                Assert.Equal(Disc1Size, new FileInfo(backup).Length);

                // A second install must not refresh the backup from the patched file, so it still
                // holds Original and LASTBYTE rather than the patched bytes.
                Click(form, game, "btnInstall");
                Assert.Contains("Zaloha jiz existuje", Log(form));
                Assert.Equal(Original, Read(backup, 0xF8, 24));
                Assert.Equal("LASTBYTE", Read(backup, Disc1Size - 8, 8));
            }
        }

        [Fact]
        public void Uninstall_RestoresBackupAndDeletesIt()
        {
            string game = BigGame();
            string alldata = Path.Combine(game, "windata", "alldata.bin");
            WritePatch();

            using (var form = Open())
            {
                // Uninstall before any install finds no backup and leaves alldata.bin as it was.
                Click(form, game, "btnUninstall");
                Assert.Contains("Zaloha nenalezena", Log(form));
                Assert.Equal(Original, Read(alldata, Disc1Offset + 0xF8, 24));

                Click(form, game, "btnInstall");
                Click(form, game, "btnUninstall");
                // After install then uninstall, both ends of disc 1 hold their pre-install bytes
                // and the backup folder is gone.
                Assert.Contains("ODINSTALACE DOKONCENA", Log(form));
                Assert.Equal(Original, Read(alldata, Disc1Offset + 0xF8, 24));
                Assert.Equal("LASTBYTE", Read(alldata, AlldataSize - 8, 8));
                Assert.False(Directory.Exists(Path.Combine(game, "windata", "_czbackup")));
            }
        }

        [Fact]
        public void Install_ReportsMissingFilesAndShortAlldata()
        {
            // Only 1000 bytes long, far below Disc1Offset, so the size check can fail.
            string game = Game("short", 1000, (10, Original));
            using (var form = Open())
            {
                // dir itself has no windata/alldata.bin, so this click hits the missing-file
                // report.
                Click(form, dir, "btnInstall");
                Assert.Contains("[CHYBA] alldata.bin nenalezen!", Log(form));

                Click(form, game, "btnInstall");
                Assert.Contains("[CHYBA] MGS1CZ_patch.dat.gz nenalezen!", Log(form));

                WritePatch();
                Click(form, game, "btnInstall");
                // The short file is rejected before any write, so the bytes at 10 are intact and
                // no backup folder is made.
                Assert.Contains("[CHYBA] alldata.bin je prilis maly!", Log(form));
                Assert.Equal(Original, Read(Path.Combine(game, "windata", "alldata.bin"), 10, 24));
                Assert.False(Directory.Exists(Path.Combine(game, "windata", "_czbackup")));
            }
        }
    }
}
