/*
 * Builds a fixed-size WinForms window that finds the game's alldata.bin, writes a translation
 * patch into its disc 1 region, and can put the original region back. On construction it lays out
 * the controls from top to bottom. It then tries to fill the path box from Steam's registry key,
 * library list and app manifest, falling back to fixed folder guesses. Install copies the disc 1
 * region to a backup file beside alldata.bin unless one already exists, decompresses the gzip
 * patch fully into memory, and hands it to PatchEngine.Apply. Uninstall copies that backup back
 * over the same region and deletes it. All work runs on the UI thread, which Log and explicit
 * Application.DoEvents calls keep repainting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MGS1CZ
{
    /// <summary>
    /// Holds no state besides its controls: the game path lives only in txtGamePath, and each
    /// button press reads it again and validates it again.
    /// </summary>
    class InstallerForm : Form
    {
        // Constants
        const string SteamAppId = "2131630";
        /// <summary>
        /// Folder name under steamapps\common, tried when a library has no manifest or its
        /// installdir does not validate, and in the drive-letter guesses.
        /// </summary>
        const string SteamFolderName = "MGS1";
        /// <summary>
        /// Start of the disc 1 region. Patch record offsets are relative to it, and the backup
        /// covers DISC1_SIZE bytes from here.
        /// </summary>
        const long DISC1_OFFSET = 4933191680L;  // offset v alldata.bin
        /// <summary>
        /// Together with DISC1_OFFSET this sets the smallest accepted alldata.bin: 4933191680 +
        /// 690577776 = 5623769456 bytes.
        /// </summary>
        const long DISC1_SIZE = 690577776L;     // disk 1 region
        const string PatchFileName = "MGS1CZ_patch.dat.gz";
        /// <summary>
        /// Created next to alldata.bin, so backup and restore both need write access to the game
        /// folder.
        /// </summary>
        const string BackupFolderName = "_czbackup";
        /// <summary>
        /// A single backup file: Install skips the backup step when it exists, and Uninstall can
        /// only restore when it exists.
        /// </summary>
        const string BackupFileName = "disc1_original.bin";

        // UI controls
        TextBox txtGamePath;
        Button btnBrowse;
        Button btnInstall;
        Button btnUninstall;
        CheckBox chkAgree;
        RichTextBox txtLog;
        ProgressBar progressBar;

        public InstallerForm()
        {
            // === WINDOW SETUP ===
            Text = "Metal Gear Solid - Cesky Preklad by Eldetor";
            Size = new Size(640, 740);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(20, 24, 32);

            // Running vertical position. Each section adds its own height plus a gap; for example
            // the 55-tall header advances y by 60. Resizing a section therefore means changing the
            // increment that follows it.
            int y = 10;

            // === HEADER ===
            var headerPanel = new Panel {
                Location = new Point(0, y), Size = new Size(640, 55),
                BackColor = Color.FromArgb(14, 18, 26)
            };
            Controls.Add(headerPanel);

            var title = new Label {
                Text = "METAL GEAR SOLID | Cesky Preklad",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = Color.FromArgb(200, 180, 120),
                AutoSize = true, Location = new Point(120, 4)
            };
            headerPanel.Controls.Add(title);

            var subtitle = new Label {
                Text = "Master Collection Vol.1 (Steam) | Fanouskovska lokalizace | Eldetor",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(100, 100, 80),
                AutoSize = true, Location = new Point(105, 30)
            };
            headerPanel.Controls.Add(subtitle);

            y += 60;

            // === WARNING ===
            var warnPanel = new Panel {
                Location = new Point(20, y), Size = new Size(585, 105),
                BackColor = Color.FromArgb(14, 18, 26),
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(warnPanel);

            var warnTitle = new Label {
                Text = "PRAVNI UPOZORNENI",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(200, 180, 120),
                AutoSize = true, Location = new Point(8, 6)
            };
            warnPanel.Controls.Add(warnTitle);

            var warnText = new Label {
                Text = "Neoficialni fanouskovsky preklad poskytovany zdarma. AI preklad.\n" +
                       "Neni propojen se spolecnosti Konami Digital Entertainment.\n" +
                       "Metal Gear Solid a vsechny znacky jsou majetkem vlastniku.\n" +
                       "15 900 radiovych dialogu + 1 512 cutsceovych titulku.\n" +
                       "Pouzivani teto modifikace je ZCELA na vlastni riziko.",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(120, 120, 110),
                AutoSize = false, Size = new Size(565, 78),
                Location = new Point(8, 24)
            };
            warnPanel.Controls.Add(warnText);

            y += 112;

            // Starts unchecked, and btnInstall is created disabled, so installing is impossible
            // until this box is ticked.
            chkAgree = new CheckBox {
                Text = "Souhlasim, ze se jedna o neoficialni fanouskovky preklad pouze pro osobni pouziti.\n" +
                       "Pouzivam ho vyhradne na legalne zakoupenou hru. Nejsem opravnen ho dale distribuovat.",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(160, 160, 140),
                BackColor = Color.FromArgb(20, 24, 32),
                AutoSize = false, Size = new Size(575, 45),
                Location = new Point(22, y), Checked = false
            };
            // The lambda reads the buttons only when the box changes, and by then both have been
            // assigned further down. Uninstall is disabled while an install or uninstall runs, and
            // the box then leaves install disabled too.
            chkAgree.CheckedChanged += (s, ev) => {
                btnInstall.Enabled = chkAgree.Checked && btnUninstall.Enabled;
            };
            Controls.Add(chkAgree);

            y += 52;

            // === GAME PATH ===
            var lblPath = new Label {
                Text = "Slozka s hrou (MGS Master Collection):",
                ForeColor = Color.FromArgb(160, 160, 140),
                Font = new Font("Segoe UI", 9),
                AutoSize = true, Location = new Point(20, y)
            };
            Controls.Add(lblPath);

            y += 22;

            txtGamePath = new TextBox {
                Location = new Point(20, y), Size = new Size(475, 25),
                Font = new Font("Segoe UI", 9),
                BackColor = Color.FromArgb(30, 34, 44),
                ForeColor = Color.FromArgb(200, 200, 180),
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(txtGamePath);

            btnBrowse = new Button {
                Text = "...", Location = new Point(503, y - 1), Size = new Size(40, 25),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 46, 58),
                ForeColor = Color.FromArgb(200, 200, 180)
            };
            btnBrowse.Click += BtnBrowse_Click;
            Controls.Add(btnBrowse);

            y += 35;

            // === INSTALL / UNINSTALL ===
            btnInstall = new Button {
                Text = "INSTALOVAT CESTINU",
                Location = new Point(20, y), Size = new Size(250, 44),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(140, 110, 40),
                ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Enabled = false
            };
            btnInstall.Click += BtnInstall_Click;
            Controls.Add(btnInstall);

            // Enabled from the start, since removal does not depend on the agreement box.
            // Uninstall itself reports when no backup exists.
            btnUninstall = new Button {
                Text = "ODINSTALOVAT",
                Location = new Point(280, y), Size = new Size(250, 44),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 46, 58),
                ForeColor = Color.FromArgb(200, 200, 180),
                Font = new Font("Segoe UI", 10)
            };
            btnUninstall.Click += BtnUninstall_Click;
            Controls.Add(btnUninstall);

            y += 54;

            // === PROGRESS ===
            progressBar = new ProgressBar {
                Location = new Point(20, y), Size = new Size(585, 20),
                Style = ProgressBarStyle.Continuous
            };
            Controls.Add(progressBar);

            y += 28;

            // === LOG ===
            txtLog = new RichTextBox {
                Location = new Point(20, y), Size = new Size(585, 200),
                ReadOnly = true,
                BackColor = Color.FromArgb(10, 12, 18),
                ForeColor = Color.FromArgb(140, 140, 130),
                Font = new Font("Consolas", 9),
                BorderStyle = BorderStyle.None
            };
            Controls.Add(txtLog);

            y += 208;

            // === FOOTER ===
            var footer = new Label {
                Text = "A Hind D? ... ted cesky!",
                ForeColor = Color.FromArgb(200, 180, 120),
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                AutoSize = true, Location = new Point(20, y)
            };
            Controls.Add(footer);

            var version = new Label {
                Text = "v1.0 | by Eldetor | 2026",
                ForeColor = Color.FromArgb(50, 54, 64),
                Font = new Font("Segoe UI", 7.5f),
                AutoSize = true, Location = new Point(490, y + 2)
            };
            Controls.Add(version);

            y += 20;

            var webLink = new LinkLabel {
                Text = "fanpreklady.example/preklady",
                Font = new Font("Segoe UI", 8.5f),
                LinkColor = Color.FromArgb(160, 160, 140),
                ActiveLinkColor = Color.FromArgb(200, 200, 180),
                VisitedLinkColor = Color.FromArgb(160, 160, 140),
                AutoSize = true, Location = new Point(20, y),
                BackColor = Color.Transparent
            };
            webLink.LinkClicked += (s, ev) => {
                System.Diagnostics.Process.Start("https://fanpreklady.example/preklady");
            };
            Controls.Add(webLink);

            var discordLink = new LinkLabel {
                Text = "Discord komunita",
                Font = new Font("Segoe UI", 8.5f),
                LinkColor = Color.FromArgb(114, 137, 218),
                ActiveLinkColor = Color.FromArgb(150, 170, 240),
                VisitedLinkColor = Color.FromArgb(114, 137, 218),
                AutoSize = true, Location = new Point(220, y),
                BackColor = Color.Transparent
            };
            discordLink.LinkClicked += (s, ev) => {
                System.Diagnostics.Process.Start("https://discord.com/invite/EXAMPLE");
            };
            Controls.Add(discordLink);

            // Auto-detect game path
            AutoDetectGamePath();
        }

        // === LOGGING ===
        void Log(string msg, Color color)
        {
            // Moving the selection to the end before setting SelectionColor makes the colour apply
            // only to the text appended next, leaving earlier lines unchanged.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionColor = color;
            txtLog.AppendText(msg + "\n");
            txtLog.ScrollToCaret();
            // Pumps pending window messages so each new line appears while long file operations
            // block this same thread.
            Application.DoEvents();
        }

        /// <summary>
        /// Default grey colour for plain detail lines.
        /// </summary>
        void Log(string msg)
        {
            Log(msg, Color.FromArgb(140, 140, 130));
        }

        // === GAME DETECTION ===
        void AutoDetectGamePath()
        {
            // An empty array comes back when Steam's registry key is absent or reading fails; in
            // that case only the drive-letter guesses below run.
            string[] libraries = GetSteamLibraryPaths();
            // For each library, the manifest's installdir is tried first and then the fixed folder
            // name. The first candidate that contains alldata.bin ends the search.
            foreach (var lib in libraries)
            {
                // Try to find via Steam manifest
                string manifestPath = Path.Combine(lib, "steamapps", $"appmanifest_{SteamAppId}.acf");
                if (File.Exists(manifestPath))
                {
                    string installDir = ReadManifestInstallDir(manifestPath);
                    if (installDir != null)
                    {
                        string gamePath = Path.Combine(lib, "steamapps", "common", installDir);
                        if (ValidateGamePath(gamePath))
                        {
                            txtGamePath.Text = gamePath;
                            return;
                        }
                    }
                }

                // Fallback: try known folder name
                string knownPath = Path.Combine(lib, "steamapps", "common", SteamFolderName);
                if (ValidateGamePath(knownPath))
                {
                    txtGamePath.Text = knownPath;
                    return;
                }
            }

            // Last resort: search drive letters
            string[] drives = { "C", "D", "E", "F", "G" };
            // Five drive letters times three folder layouts give fifteen fixed guesses, tried from
            // C to G. If none validates, the path box stays empty.
            string[] paths = { @"Program Files (x86)\Steam", "SteamLibrary", "Steam" };
            foreach (var drive in drives)
            {
                foreach (var steamDir in paths)
                {
                    // For example, drive D with SteamLibrary gives
                    // D:\SteamLibrary\steamapps\common\MGS1.
                    string testPath = $@"{drive}:\{steamDir}\steamapps\common\{SteamFolderName}";
                    if (ValidateGamePath(testPath))
                    {
                        txtGamePath.Text = testPath;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Takes the quoted value after the first "installdir" key in the .acf text. Returns null
        /// if the file can't be read or has no such key, and the caller then falls back to the
        /// fixed folder name.
        /// </summary>
        string ReadManifestInstallDir(string manifestPath)
        {
            try
            {
                string content = File.ReadAllText(manifestPath);
                var m = Regex.Match(content, @"""installdir""\s+""([^""]+)""");
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries the WOW6432Node key first, where a 32-bit Steam registers on 64-bit Windows, then
        /// the plain key.
        /// </summary>
        string[] GetSteamLibraryPaths()
        {
            var paths = new List<string>();
            try
            {
                // Main Steam install path
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
                if (key == null)
                    key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam");
                if (key != null)
                {
                    // Disposes whichever key was found once InstallPath and the library list have
                    // been read.
                    using (key)
                    {
                        string installPath = key.GetValue("InstallPath") as string;
                        if (installPath != null)
                        {
                            paths.Add(installPath);

                            // Read library folders
                            string vdfPath = Path.Combine(installPath, "steamapps", "libraryfolders.vdf");
                            if (File.Exists(vdfPath))
                            {
                                string content = File.ReadAllText(vdfPath);
                                // Every "path" entry in libraryfolders.vdf is taken as a library
                                // root. The file stores paths with doubled backslashes, such as
                                // D:\\SteamLibrary, which the Replace turns into D:\SteamLibrary.
                                var matches = Regex.Matches(content, @"""path""\s+""([^""]+)""");
                                foreach (Match m in matches)
                                {
                                    paths.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            // Any registry or file error above is swallowed, and whatever paths were collected
            // before it are returned.
            return paths.ToArray();
        }

        /// <summary>
        /// Tries three layouts in order: windata under the chosen folder, windata under a game
        /// subfolder, and the file directly in it. This lets the user pick the game root or a
        /// folder nearer the file. Returns null if none exists.
        /// </summary>
        string FindAlldata(string gamePath)
        {
            string[] candidates = {
                Path.Combine(gamePath, "windata", "alldata.bin"),
                Path.Combine(gamePath, "game", "windata", "alldata.bin"),
                Path.Combine(gamePath, "alldata.bin"),
            };
            foreach (var c in candidates)
            {
                if (File.Exists(c)) return c;
            }
            return null;
        }

        /// <summary>
        /// A folder counts as the game only if FindAlldata locates alldata.bin. The file's size is
        /// checked later, in Install.
        /// </summary>
        bool ValidateGamePath(string gamePath)
        {
            if (string.IsNullOrEmpty(gamePath)) return false;
            return FindAlldata(gamePath) != null;
        }

        /// <summary>
        /// Looks beside the executable first and then in the working directory; the two differ when
        /// the installer is started from elsewhere. Null makes the install handler stop with an
        /// error.
        /// </summary>
        string GetPatchPath()
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string p = Path.Combine(dir, PatchFileName);
            if (File.Exists(p)) return p;
            // Try current directory
            p = Path.Combine(Environment.CurrentDirectory, PatchFileName);
            if (File.Exists(p)) return p;
            return null;
        }

        // === BROWSE ===
        void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (var fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Vyber hlavni slozku hry MGS Master Collection";
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    txtGamePath.Text = fbd.SelectedPath;
                }
            }
        }

        // === INSTALL ===
        void BtnInstall_Click(object sender, EventArgs e)
        {
            // Trimming lets a pasted path with stray spaces still resolve. The path is checked
            // again here because the box may have been edited by hand after detection.
            string gamePath = txtGamePath.Text.Trim();
            string alldata = FindAlldata(gamePath);
            if (alldata == null)
            {
                Log("[CHYBA] alldata.bin nenalezen!", Color.Red);
                Log("Vyber hlavni slozku hry pomoci \"...\"", Color.Yellow);
                return;
            }

            string patchPath = GetPatchPath();
            if (patchPath == null)
            {
                Log($"[CHYBA] {PatchFileName} nenalezen!", Color.Red);
                Log("Soubor musi byt ve stejne slozce jako installer.", Color.Yellow);
                return;
            }

            txtLog.Clear();
            // Both buttons stay disabled for the whole run. Log and the progress updates pump
            // messages, and without this a second click could start another run on the same file.
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;

            try
            {
                Install(alldata, patchPath);
            }
            catch (UnauthorizedAccessException)
            {
                // Creating the backup folder or opening alldata.bin for writing inside the game
                // folder can fail without elevated rights.
                Log("[CHYBA] Pristup odmitnut!", Color.Red);
                Log("Zkus spustit jako Spravce (Run as Administrator).", Color.Yellow);
            }
            catch (Exception ex)
            {
                // Any other failure, such as a wrong patch header, ends the run here. Records
                // already written stay in alldata.bin, and the backup from step 1 remains for
                // Uninstall.
                Log($"[CHYBA] {ex.Message}", Color.Red);
            }

            // Install is re-enabled only if the agreement is still ticked, matching the check
            // box's own handler.
            btnInstall.Enabled = chkAgree.Checked;
            btnUninstall.Enabled = true;
        }

        // === UNINSTALL ===
        void BtnUninstall_Click(object sender, EventArgs e)
        {
            string gamePath = txtGamePath.Text.Trim();
            // Only alldata.bin is needed here; the patch file is not required to uninstall.
            string alldata = FindAlldata(gamePath);
            if (alldata == null)
            {
                Log("[CHYBA] alldata.bin nenalezen!", Color.Red);
                return;
            }

            txtLog.Clear();
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;

            try
            {
                Uninstall(alldata);
            }
            catch (UnauthorizedAccessException)
            {
                Log("[CHYBA] Pristup odmitnut!", Color.Red);
                Log("Zkus spustit jako Spravce (Run as Administrator).", Color.Yellow);
            }
            catch (Exception ex)
            {
                Log($"[CHYBA] {ex.Message}", Color.Red);
            }

            btnInstall.Enabled = chkAgree.Checked;
            btnUninstall.Enabled = true;
        }

        // === INSTALL LOGIC ===
        void Install(string alldataPath, string patchPath)
        {
            Log("=== INSTALACE CESKEHO PREKLADU ===", Color.FromArgb(200, 180, 120));
            Log("");
            Log($"alldata.bin: {alldataPath}");
            Log($"Patch: {patchPath}");
            Log("");

            // Verify game version
            var fi = new FileInfo(alldataPath);
            // Disc 1 must lie wholly inside the file, which needs 5623769456 bytes. The GB figures
            // below use integer division, so a 5.1 GB file that is too small and the required size
            // both show as 5.
            long expectedSize = DISC1_OFFSET + DISC1_SIZE; // end of disk1
            if (fi.Length < expectedSize)
            {
                Log("[CHYBA] alldata.bin je prilis maly!", Color.Red);
                Log($"Ocekavano min. {expectedSize / 1073741824} GB", Color.Yellow);
                Log($"Velikost: {fi.Length / 1073741824} GB", Color.Yellow);
                Log("Overte, ze mate spravnou Steam verzi (EN/evropskou).", Color.Yellow);
                return;
            }

            // The bar is split into fixed bands: 0–20 for the backup, 20–50 for decompression and
            // 50–100 for applying records.
            progressBar.Maximum = 100;
            progressBar.Value = 0;

            // Step 1: Backup disc image
            string backupDir = Path.Combine(Path.GetDirectoryName(alldataPath), BackupFolderName);
            string backupPath = Path.Combine(backupDir, BackupFileName);

            // An existing backup is kept as it is. Reinstalling over an already patched file
            // therefore never replaces the original bytes with patched ones.
            if (!File.Exists(backupPath))
            {
                // DISC1_SIZE / 1048576 displays as 658 MB.
                Log($"Vytvarim zalohu disc image ({DISC1_SIZE / 1048576} MB)...", Color.White);
                Log("(Toto muze trvat nekolik minut)", Color.FromArgb(100, 100, 90));
                Application.DoEvents();

                if (!Directory.Exists(backupDir))
                    Directory.CreateDirectory(backupDir);

                // Copies exactly the DISC1_SIZE bytes that patch records are written into.
                PatchEngine.BackupRegion(alldataPath, DISC1_OFFSET, DISC1_SIZE, backupPath);

                progressBar.Value = 20;
                Log("  [OK] Zaloha vytvorena.", Color.FromArgb(140, 180, 120));
            }
            else
            {
                progressBar.Value = 20;
                Log("Zaloha jiz existuje, preskakuji.", Color.FromArgb(100, 100, 90));
            }

            Log("");

            // Step 2: Decompress patch
            Log($"Dekomprimuji patch ({new FileInfo(patchPath).Length / 1048576} MB)...", Color.White);
            Application.DoEvents();

            // The whole decompressed patch is held in a MemoryStream. Apply reads the records
            // twice, first to count and then to write, and seeks back between the passes, which a
            // GZipStream cannot do.
            using (FileStream gzStream = new FileStream(patchPath, FileMode.Open, FileAccess.Read))
            using (GZipStream decompressStream = new GZipStream(gzStream, CompressionMode.Decompress))
            using (MemoryStream memStream = new MemoryStream())
            {
                // Decompress all into memory
                byte[] buffer = new byte[1048576];
                int read;
                long totalDecompressed = 0;
                // Reads up to 1 MB at a time; a read may return fewer bytes, and only a zero read
                // ends the loop.
                while ((read = decompressStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    memStream.Write(buffer, 0, read);
                    totalDecompressed += read;

                    // Update progress (approximate)
                    if (totalDecompressed % (10 * 1048576) == 0)
                    {
                        // Maps the decompressed size onto the 20–50 band, assuming about 300 MB of
                        // output. After 100 MB the bar shows 20 + 100*30/300 = 30. It updates only
                        // when the running total lands exactly on a multiple of 10 MB.
                        progressBar.Value = 20 + (int)((totalDecompressed / 1048576) * 30 / 300); // rough estimate
                        Application.DoEvents();
                    }
                }

                // Sets the end of the band regardless of how far the estimate reached.
                progressBar.Value = 50;
                Log($"  [OK] Dekomprimovano: {memStream.Length / 1048576} MB", Color.FromArgb(140, 180, 120));

                Log("");
                Log("Aplikuji cesky preklad...", Color.White);
                Application.DoEvents();

                // Rewinds to the start so Apply reads the magic header first.
                memStream.Seek(0, SeekOrigin.Begin);

                // Apply returns the number of records written and calls back after each one. The
                // callback updates the bar only on every 50th record and on the last.
                int applied = PatchEngine.Apply(alldataPath, memStream, DISC1_OFFSET, (current, total) => {
                    if (current % 50 == 0 || current == total)
                    {
                        // Maps the record count onto the 50–100 band, multiplying in long. Record
                        // 100 of 400 gives 50 + 100*50/400 = 62.
                        progressBar.Value = 50 + (int)((long)current * 50 / total);
                        Application.DoEvents();
                    }
                });

                progressBar.Value = 100;
                Log($"  [OK] Aplikovano {applied} oblasti.", Color.FromArgb(140, 180, 120));
            }

            Log("");
            Log("=== INSTALACE DOKONCENA ===", Color.FromArgb(200, 180, 120));
            Log("");
            Log("Cesky preklad byl uspesne nainstalovany!", Color.FromArgb(180, 200, 160));
            Log("Spustte hru a uzijte si cestinu.", Color.FromArgb(140, 140, 130));
            Log("");
            Log("Pro odinstalaci: tlacitko ODINSTALOVAT", Color.FromArgb(100, 100, 90));
            Log("nebo: Steam -> Overit integritu souboru", Color.FromArgb(100, 100, 90));
        }

        // === UNINSTALL LOGIC ===
        void Uninstall(string alldataPath)
        {
            Log("=== ODINSTALACE ===", Color.FromArgb(200, 180, 120));
            Log("");

            // Derives the same backup location as Install, so a backup is found only for an
            // alldata.bin in the folder it was made from.
            string backupDir = Path.Combine(Path.GetDirectoryName(alldataPath), BackupFolderName);
            string backupPath = Path.Combine(backupDir, BackupFileName);

            progressBar.Maximum = 100;
            progressBar.Value = 0;

            if (File.Exists(backupPath))
            {
                Log("Obnovuji originalini disc image...", Color.White);
                Log("(Toto muze trvat nekolik minut)", Color.FromArgb(100, 100, 90));
                Application.DoEvents();

                // Writes the whole backup file back starting at DISC1_OFFSET. The restored length
                // is the backup's own length, which is DISC1_SIZE when the backup was complete.
                PatchEngine.RestoreRegion(alldataPath, DISC1_OFFSET, backupPath);

                progressBar.Value = 80;
                Log("  [OK] Original obnoven.", Color.FromArgb(140, 180, 120));

                // Cleanup
                try
                {
                    // Deleting the backup lets a later Install take a fresh one. The folder is
                    // removed only when nothing else is left in it, and cleanup errors are ignored
                    // because the restore has already finished.
                    File.Delete(backupPath);
                    var remaining = Directory.GetFiles(backupDir, "*", SearchOption.AllDirectories);
                    if (remaining.Length == 0)
                        Directory.Delete(backupDir, true);
                }
                catch { }

                progressBar.Value = 100;
                Log("");
                Log("=== ODINSTALACE DOKONCENA ===", Color.FromArgb(200, 180, 120));
                Log("Originalni anglicka verze obnovena.", Color.White);
            }
            else
            {
                // Without a backup nothing is written to alldata.bin; the user is pointed to
                // Steam's file check instead.
                Log("[INFO] Zaloha nenalezena.", Color.Yellow);
                Log("Pouzij overeni souboru ve Steamu:", Color.Yellow);
                Log(@"Steam -> Knihovna -> MGS -> Vlastnosti -> Mistni soubory -> Overit", Color.FromArgb(140, 140, 130));
            }
        }
    }
}
