/*
 * Runs a Windows Forms installer that writes embedded, encrypted translation data into a game
 * folder and can undo it. On start it guesses the game folder from Steam registry data, library
 * manifests or fixed drive paths, and the user can change it by browsing. Install decrypts every
 * text archive before touching disk, backs each original up once and overwrites it. When both font
 * resources are embedded, it then appends font data to a large binary file and rewrites the index
 * entries that point into it. Uninstall copies the backups back, and all work runs on the UI
 * thread, with Log pumping messages so progress stays visible.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WoLongCZ
{
    internal class InstallerForm : Form
    {
        // Encrypted data stored as embedded resources in this assembly
        // Names: "archive_XX.lnk.enc", "font_patch.bin.gz.enc", "repack_info.bin.enc"
        static readonly string[] PakFiles = new string[] {
            "archive_06.lnk"
        };
        /// <summary>
        /// Folder under the game root that holds the archives listed in PakFiles; the same name is
        /// checked by ValidateGamePath through ValidationFolder.
        /// </summary>
        const string PaksSubPath = "archive";
        /// <summary>
        /// Appended to an archive's full path to name its backup. The backup is created only when
        /// none exists yet, so the first untouched copy is kept across reinstalls, and Uninstall
        /// removes it again.
        /// </summary>
        const string BackupSuffix = ".czbackup";
        /// <summary>
        /// Folder holding the index file and its data file; its presence is also half of the
        /// game-path check.
        /// </summary>
        const string FontSubPath = "motor_package";
        const string RdbFileName = "RRPreview.rdb";
        const string BinFileName = "RRPreview.rdb.bin";
        /// <summary>
        /// Compared with the 32-bit field at offset 40 of each index entry. An entry is redirected
        /// only when this value matches and its resource id is listed in the repack info, and
        /// rebuilt entries write it back.
        /// </summary>
        const uint TKID_G1N = 0x786DCD84;
        /// <summary>
        /// Used only to build the appmanifest file name searched for in each Steam library.
        /// </summary>
        const string SteamAppId = "1448440";
        /// <summary>
        /// Fallback folder name under steamapps\common, tried when no manifest names a valid
        /// install directory.
        /// </summary>
        const string SteamFolderName = "WoLongFallenDynasty";
        const string ValidationFolder = "archive";

        /// <summary>
        /// Holds the chosen game folder; install and uninstall read it, trimmed, at click time, so
        /// whatever the user typed wins over auto-detection.
        /// </summary>
        private TextBox txtGamePath;
        private Button btnBrowse, btnInstall, btnUninstall;
        private RichTextBox txtLog;
        private ProgressBar progressBar;

        /// <summary>
        /// Builds the fixed-size layout top to bottom: y tracks the next free vertical position and
        /// each block adds its own height plus a gap. Auto-detection runs last because it writes
        /// into txtGamePath, which must already exist.
        /// </summary>
        public InstallerForm()
        {
            Text = "Wo Long: Fallen Dynasty - Cesky Preklad by Eldetor";
            Size = new Size(620, 730);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(10, 8, 15);

            int y = 12;

            // Header
            Label lblTitle = new Label {
                Text = "\u9F8D Wo Long: Fallen Dynasty \u9F8D",
                Font = new Font("Segoe UI", 15, FontStyle.Bold),
                ForeColor = Color.FromArgb(218, 165, 32),
                AutoSize = true,
                Location = new Point(20, y)
            };
            Controls.Add(lblTitle);
            y += 32;

            Label lblSub = new Label {
                Text = "Cesky Preklad",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = Color.FromArgb(200, 180, 140),
                AutoSize = true,
                Location = new Point(22, y)
            };
            Controls.Add(lblSub);
            y += 24;

            Label lblInfo = new Label {
                Text = "Fanouskovska lokalizace | AI preklad | Autor: Eldetor",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(100, 90, 70),
                AutoSize = true,
                Location = new Point(22, y)
            };
            Controls.Add(lblInfo);
            y += 28;

            // Disclaimer
            Panel pnlDisclaimer = new Panel {
                Location = new Point(20, y),
                Size = new Size(565, 90),
                BackColor = Color.FromArgb(18, 15, 25),
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(pnlDisclaimer);

            Label lblDisclTitle = new Label {
                Text = "PRAVNI UPOZORNENI",
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                ForeColor = Color.FromArgb(218, 165, 32),
                AutoSize = true,
                Location = new Point(8, 5)
            };
            pnlDisclaimer.Controls.Add(lblDisclTitle);

            Label lblDisclText = new Label {
                Text = "Toto je neoficialni fanouskovska modifikace poskytovana zdarma.\nJedna se o AI preklad, ktery muze obsahovat nepresnosti.\nTento projekt neni propojen se spolecnosti Team Ninja / Koei Tecmo.\nWo Long: Fallen Dynasty a vsechny souvisejici znacky jsou majetkem Koei Tecmo.\nPouzivani teto modifikace je na vlastni riziko.",
                Font = new Font("Segoe UI", 7.5f),
                ForeColor = Color.FromArgb(130, 120, 100),
                AutoSize = false,
                Size = new Size(549, 65),
                Location = new Point(8, 22)
            };
            pnlDisclaimer.Controls.Add(lblDisclText);
            // The disclaimer panel is 90 high; adding 100 leaves a 10-pixel gap before the path
            // label.
            y += 100;

            Label lblPath = new Label {
                Text = "Slozka s hrou (obsahuje slozky archive + motor_package):",
                ForeColor = Color.FromArgb(200, 180, 140),
                Font = new Font("Segoe UI", 9),
                AutoSize = true,
                Location = new Point(20, y)
            };
            Controls.Add(lblPath);
            y += 23;

            txtGamePath = new TextBox {
                Location = new Point(20, y),
                Size = new Size(460, 25),
                Font = new Font("Segoe UI", 9),
                BackColor = Color.FromArgb(22, 18, 30),
                ForeColor = Color.FromArgb(200, 180, 140),
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(txtGamePath);

            btnBrowse = new Button {
                Text = "...",
                Location = new Point(488, y - 1),
                Size = new Size(40, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 25, 40),
                ForeColor = Color.FromArgb(200, 180, 140)
            };
            btnBrowse.Click += BtnBrowse_Click;
            Controls.Add(btnBrowse);
            y += 35;

            btnInstall = new Button {
                Text = "INSTALOVAT CESTINU",
                Location = new Point(20, y),
                Size = new Size(245, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(160, 120, 20),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            btnInstall.Click += BtnInstall_Click;
            Controls.Add(btnInstall);

            btnUninstall = new Button {
                Text = "ODINSTALOVAT",
                Location = new Point(275, y),
                Size = new Size(245, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 25, 40),
                ForeColor = Color.FromArgb(200, 180, 140),
                Font = new Font("Segoe UI", 10)
            };
            btnUninstall.Click += BtnUninstall_Click;
            Controls.Add(btnUninstall);
            y += 52;

            progressBar = new ProgressBar {
                Location = new Point(20, y),
                Size = new Size(565, 20),
                Style = ProgressBarStyle.Continuous
            };
            Controls.Add(progressBar);
            y += 28;

            txtLog = new RichTextBox {
                Location = new Point(20, y),
                Size = new Size(565, 245),
                ReadOnly = true,
                BackColor = Color.FromArgb(6, 5, 10),
                ForeColor = Color.FromArgb(170, 155, 120),
                Font = new Font("Consolas", 9),
                BorderStyle = BorderStyle.None
            };
            Controls.Add(txtLog);
            // 253 is the log height of 245 plus an 8-pixel gap; both footer labels share this row,
            // the second nudged down by 2.
            y += 253;

            Label lblCredit = new Label {
                Text = "\u9F8D Cesta bojovnika zacina v cestine \u9F8D",
                ForeColor = Color.FromArgb(218, 165, 32),
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, y)
            };
            Controls.Add(lblCredit);

            Label lblDev = new Label {
                Text = "v2.0 | by Eldetor | 2026",
                ForeColor = Color.FromArgb(50, 45, 55),
                Font = new Font("Segoe UI", 7.5f),
                AutoSize = true,
                Location = new Point(470, y + 2)
            };
            Controls.Add(lblDev);

            AutoDetectGamePath();
        }

        /// <summary>
        /// Moves the caret to the end before setting SelectionColor so the color applies only to
        /// the appended text, then scrolls. DoEvents lets the form repaint mid-operation, since
        /// install and uninstall block the UI thread. A null color falls back to the default log
        /// tint.
        /// </summary>
        private void Log(string msg, Color? color = null)
        {
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionColor = color ?? Color.FromArgb(170, 155, 120);
            txtLog.AppendText(msg + "\n");
            txtLog.ScrollToCaret();
            Application.DoEvents();
        }

        /// <summary>
        /// Returns the bytes of an embedded resource, or null if nothing matches. An exact manifest
        /// name is tried first; otherwise the first listed name that contains the name with dots
        /// turned into underscores, equals it, or ends with a dot plus it is used. For
        /// "repack_info.bin.enc" that accepts, for example, "Some.Prefix.repack_info.bin.enc".
        /// </summary>
        private byte[] ReadResource(string name)
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            Stream stream = asm.GetManifestResourceStream(name);
            if (stream == null)
            {
                // Try with assembly name prefix
                foreach (string res in asm.GetManifestResourceNames())
                {
                    if (res.Contains(name.Replace(".", "_")) || res == name || res.EndsWith("." + name))
                    {
                        stream = asm.GetManifestResourceStream(res);
                        break;
                    }
                }
            }
            if (stream == null) return null;
            // The resource stream is disposed after copying, and the whole resource is held in
            // memory as one array.
            using (stream)
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // Check if a resource exists in the embedded assembly
        private bool HasResource(string name)
        {
            // Applies the same three match rules as the fallback scan in ReadResource, so a true
            // here means ReadResource will find some resource for the name.
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (string res in asm.GetManifestResourceNames())
            {
                if (res == name || res.Contains(name.Replace(".", "_")) || res.EndsWith("." + name))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Fills txtGamePath with the first folder that passes ValidateGamePath and stops; if none
        /// passes, the box keeps its text. Each Steam library is tried in order, first via the
        /// install directory its app manifest names, then via the fixed folder name. Only after
        /// every library fails are the twelve drive and folder combinations probed.
        /// </summary>
        private void AutoDetectGamePath()
        {
            string[] libPaths = GetSteamLibraryPaths();
            foreach (string libPath in libPaths)
            {
                string manifestPath = Path.Combine(libPath, "steamapps", "appmanifest_" + SteamAppId + ".acf");
                if (File.Exists(manifestPath))
                {
                    string installDir = ReadManifestInstallDir(manifestPath);
                    if (installDir != null)
                    {
                        string commonPath = Path.Combine(libPath, "steamapps", "common", installDir);
                        if (ValidateGamePath(commonPath))
                        {
                            txtGamePath.Text = commonPath;
                            return;
                        }
                    }
                }
                string fallback = Path.Combine(libPath, "steamapps", "common", SteamFolderName);
                if (ValidateGamePath(fallback))
                {
                    txtGamePath.Text = fallback;
                    return;
                }
            }
            string[] drives = new string[] { "C", "D", "E", "F" };
            string[] commonPaths = new string[] { @"Program Files (x86)\Steam", "SteamLibrary", "Steam" };
            foreach (string drive in drives)
            {
                foreach (string cp in commonPaths)
                {
                    // For example, drive D with SteamLibrary gives
                    // D:\SteamLibrary\steamapps\common\ followed by SteamFolderName.
                    string p = drive + @":\" + cp + @"\steamapps\common\" + SteamFolderName;
                    if (ValidateGamePath(p))
                    {
                        txtGamePath.Text = p;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first quoted value after the installdir key in the manifest, or null when
        /// the key is absent or the file cannot be read.
        /// </summary>
        private string ReadManifestInstallDir(string manifestPath)
        {
            try
            {
                string content = File.ReadAllText(manifestPath);
                var match = System.Text.RegularExpressions.Regex.Match(content, @"""installdir""\s+""([^""]+)""");
                if (match.Success)
                    return match.Groups[1].Value;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Collects candidate library roots: the Steam install path, followed by every path value
        /// in its libraryfolders.vdf. Any exception ends collection and returns what was gathered
        /// so far, possibly an empty array.
        /// </summary>
        private string[] GetSteamLibraryPaths()
        {
            var paths = new System.Collections.Generic.List<string>();
            try
            {
                // The second key is opened only when the first cannot be; the using disposes
                // whichever was returned.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam")
                                ?? Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam"))
                {
                    if (key != null)
                    {
                        string installPath = key.GetValue("InstallPath") as string;
                        if (installPath != null)
                        {
                            paths.Add(installPath);
                            string vdfPath = Path.Combine(installPath, "steamapps", "libraryfolders.vdf");
                            if (File.Exists(vdfPath))
                            {
                                string vdfContent = File.ReadAllText(vdfPath);
                                var matches = System.Text.RegularExpressions.Regex.Matches(vdfContent, @"""path""\s+""([^""]+)""");
                                // The file stores backslashes escaped as pairs, so each pair is
                                // collapsed to one before use.
                                foreach (System.Text.RegularExpressions.Match m in matches)
                                    paths.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                            }
                        }
                    }
                }
            }
            catch { }
            return paths.ToArray();
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (var fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Vyber slozku s hrou Wo Long: Fallen Dynasty";
                if (fbd.ShowDialog() == DialogResult.OK)
                    txtGamePath.Text = fbd.SelectedPath;
            }
        }

        /// <summary>
        /// A folder counts as the game root only when both the archive and motor_package subfolders
        /// exist; nothing inside them is checked.
        /// </summary>
        private bool ValidateGamePath(string gamePath)
        {
            return Directory.Exists(Path.Combine(gamePath, ValidationFolder)) &&
                   Directory.Exists(Path.Combine(gamePath, FontSubPath));
        }

        /// <summary>
        /// On a failed check the log is not cleared, so the error appends to earlier output. Both
        /// buttons are disabled for the run, so clicks processed by DoEvents inside Log cannot
        /// start a second operation. Any exception from Install is logged and the buttons
        /// re-enabled, with files already written left as they are.
        /// </summary>
        private void BtnInstall_Click(object sender, EventArgs e)
        {
            string gamePath = txtGamePath.Text.Trim();
            if (!ValidateGamePath(gamePath))
            {
                Log("[CHYBA] Slozky archive/ nebo motor_package/ nenalezeny!", Color.Red);
                Log("Zkontroluj cestu ke hre.", Color.Yellow);
                return;
            }
            txtLog.Clear();
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;
            try { Install(gamePath); }
            catch (Exception ex) { Log("[CHYBA] " + ex.Message, Color.Red); }
            btnInstall.Enabled = true;
            btnUninstall.Enabled = true;
        }

        /// <summary>
        /// Runs three steps, or five when both font resources are embedded, advancing the progress
        /// bar once per step. Text data are read and decrypted for every archive before any game
        /// file is written, so a missing resource aborts with the game untouched. Backups are then
        /// taken, and only after that are the archives overwritten.
        /// </summary>
        private void Install(string gamePath)
        {
            Log("=== INSTALACE CESKEHO PREKLADU ===", Color.FromArgb(218, 165, 32));
            Log("");

            // Fonts are attempted only when both the patch and its offset table are present; the
            // step count also sets the progress bar maximum.
            bool hasFonts = HasResource("font_patch.bin.gz.enc") && HasResource("repack_info.bin.enc");
            int totalSteps = hasFonts ? 5 : 3;
            int step = 0;
            progressBar.Maximum = totalSteps;
            progressBar.Value = 0;

            // Step 1: Read and decrypt all text data
            Log($"[1/{totalSteps}] Nacitam a desifruju textova data...", Color.White);
            Application.DoEvents();

            string paksPath = Path.Combine(gamePath, PaksSubPath);
            if (!Directory.Exists(paksPath)) { Log("[CHYBA] Slozka archive/ nenalezena!", Color.Red); return; }

            var decryptedPaks = new System.Collections.Generic.Dictionary<string, byte[]>();
            foreach (var pakFile in PakFiles)
            {
                byte[] encData = ReadResource(pakFile + ".enc");
                if (encData == null)
                {
                    Log("[CHYBA] Embedded data nenalezena: " + pakFile, Color.Red);
                    return;
                }
                Log("  Nacteno: " + pakFile + " (" + (encData.Length / 1024) + " KB, sifrovano)", Color.Gray);
                byte[] decrypted = CryptoHelper.Decrypt(encData);
                decryptedPaks[pakFile] = decrypted;
                // Sizes are logged in whole units by integer division, so a 900 KB archive shows
                // as 0 MB.
                Log("  Desifrovano: " + (decrypted.Length / 1024 / 1024) + " MB", Color.FromArgb(218, 165, 32));
            }
            step++;
            progressBar.Value = step;

            // Step 2: Backup and install text files
            Log($"[2/{totalSteps}] Zalohuji originalni textove soubory...", Color.White);
            foreach (var pakFile in PakFiles)
            {
                string gamePakFile = Path.Combine(paksPath, pakFile);
                string backupPakFile = gamePakFile + BackupSuffix;
                // A backup is made only if the archive exists and no backup does. An existing
                // backup is kept as the original, so reinstalling never backs up
                // already-translated data. A missing archive with no backup is skipped here and
                // then created in step 3.
                if (File.Exists(gamePakFile) && !File.Exists(backupPakFile))
                {
                    File.Copy(gamePakFile, backupPakFile);
                    Log("  Zaloha: " + pakFile + " (" + (new FileInfo(gamePakFile).Length / 1024 / 1024) + " MB)", Color.Gray);
                }
                else if (File.Exists(backupPakFile))
                {
                    Log("  Zaloha uz existuje: " + pakFile, Color.Gray);
                }
            }
            step++;
            progressBar.Value = step;

            Log($"[3/{totalSteps}] Zapisuji ceske texty...", Color.White);
            foreach (var pakFile in PakFiles)
            {
                string gamePakFile = Path.Combine(paksPath, pakFile);
                byte[] plaintext = decryptedPaks[pakFile];
                // Replaces the archive wholesale with the decrypted bytes.
                File.WriteAllBytes(gamePakFile, plaintext);
                Log("  Zapsano: " + pakFile + " (" + (plaintext.Length / 1024 / 1024) + " MB)", Color.FromArgb(218, 165, 32));
            }
            step++;
            progressBar.Value = step;

            // Step 4-5: Font installation (optional)
            if (hasFonts)
            {
                Log($"[4/{totalSteps}] Nacitam fontova data...", Color.White);
                Application.DoEvents();

                byte[] fontPatchEnc = ReadResource("font_patch.bin.gz.enc");
                byte[] repackInfoEnc = ReadResource("repack_info.bin.enc");

                byte[] repackInfo = CryptoHelper.Decrypt(repackInfoEnc);
                Log("  repack_info: " + repackInfo.Length + " B", Color.Gray);

                byte[] fontPatchGz = CryptoHelper.Decrypt(fontPatchEnc);
                Log("  font_patch: desifrovano (" + (fontPatchGz.Length / 1024 / 1024) + " MB komprimovano)", Color.Gray);

                // The font patch is decrypted, then gunzipped; the offsets in the repack info
                // index into this decompressed buffer.
                byte[] fontPatch = CryptoHelper.DecompressGZip(fontPatchGz);
                Log("  font_patch: dekomprimovano (" + (fontPatch.Length / 1024 / 1024) + " MB)", Color.FromArgb(218, 165, 32));

                // Dropping the reference lets the compressed copy be collected while the larger
                // buffers are still alive.
                fontPatchGz = null; // free compressed memory
                step++;
                progressBar.Value = step;

                Log($"[5/{totalSteps}] Instaluji fonty s ceskou diakritikou...", Color.White);
                Application.DoEvents();
                // A font failure is caught here rather than in BtnInstall_Click so the text
                // install still counts; clearing hasFonts drops the font line from the success
                // message.
                try
                {
                    InstallFonts(gamePath, fontPatch, repackInfo);
                }
                catch (Exception ex)
                {
                    Log("[CHYBA] Instalace fontu selhala: " + ex.Message, Color.Red);
                    Log("Texty byly nainstalovany, fonty nikoliv.", Color.Yellow);
                    hasFonts = false;
                }
                step++;
                progressBar.Value = step;
            }

            progressBar.Value = progressBar.Maximum;
            Log("", Color.White);
            Log("=== INSTALACE DOKONCENA ===", Color.Lime);
            Log("", Color.White);
            Log("Cesky preklad byl uspesne nainstalovan!", Color.FromArgb(218, 165, 32));
            if (hasFonts)
                Log("Vcetne fontu s ceskou diakritikou.", Color.FromArgb(218, 165, 32));
        }

        /// <summary>
        /// Appends the decompressed font data to RRPreview.rdb.bin and rewrites matching entries of
        /// RRPreview.rdb so they point at the appended copies. Both output files are rebuilt from
        /// their .original backups each time, so repeated installs do not stack appended data.
        /// repackInfo holds a 32-bit count followed by that many 12-byte records: resource id,
        /// offset into fontPatch, size.
        /// </summary>
        private void InstallFonts(string gamePath, byte[] fontPatch, byte[] repackInfo)
        {
            string mpkDir = Path.Combine(gamePath, FontSubPath);
            string rdbPath = Path.Combine(mpkDir, RdbFileName);
            string binPath = Path.Combine(mpkDir, BinFileName);

            // Without both index files the font step fails. The text archive stays installed.
            if (!File.Exists(rdbPath) || !File.Exists(binPath))
            {
                throw new FileNotFoundException("RDB soubory nenalezeny v motor_package/");
            }

            // Parse repack info
            int count = BitConverter.ToInt32(repackInfo, 0);
            // With a count of 2, the records start at bytes 4 and 16 and end at 28. A count larger
            // than the data allows makes BitConverter throw, which the caller reports as a font
            // failure.
            var fontEntries = new System.Collections.Generic.List<Tuple<uint, int, int>>();
            for (int i = 0; i < count; i++)
            {
                uint tkId = BitConverter.ToUInt32(repackInfo, 4 + i * 12);
                int off = BitConverter.ToInt32(repackInfo, 4 + i * 12 + 4);
                int sz = BitConverter.ToInt32(repackInfo, 4 + i * 12 + 8);
                fontEntries.Add(Tuple.Create(tkId, off, sz));
            }

            Log("  Fontu k instalaci: " + count, Color.Gray);

            // Backup
            string origDbPath = rdbPath + ".original";
            string origBinPath = binPath + ".original";

            // The .bin backup is taken only once; when it already exists it is taken to hold the
            // unpatched file and is reused as the source below.
            if (!File.Exists(origBinPath))
            {
                Log("  Zalohuji RRPreview.rdb.bin (muze trvat delsii dobu)...", Color.Gray);
                Application.DoEvents();
                File.Copy(binPath, origBinPath);
                long sz = new FileInfo(origBinPath).Length / 1024 / 1024;
                Log("  Zaloha: RRPreview.rdb.bin.original (" + sz + " MB)", Color.Gray);
            }
            else
            {
                Log("  Zaloha RRPreview.rdb.bin uz existuje", Color.Gray);
            }
            if (!File.Exists(origDbPath))
            {
                File.Copy(rdbPath, origDbPath);
                Log("  Zaloha: RRPreview.rdb.original", Color.Gray);
            }
            else
            {
                Log("  Zaloha RRPreview.rdb uz existuje", Color.Gray);
            }

            // Read original bin size
            long origBinSize = new FileInfo(origBinPath).Length;

            // Compute aligned offset for font patch data
            long alignedBase = origBinSize;
            // Font data start at the first 16-byte boundary at or after the original end. A
            // 1000-byte file gives 1000 % 16 = 8, so the base becomes 1008 and 8 zero bytes are
            // written as padding.
            if (alignedBase % 16 != 0)
                alignedBase += 16 - (alignedBase % 16);

            // Write expanded bin + font data
            using (var outBin = new FileStream(binPath, FileMode.Create, FileAccess.Write))
            using (var srcBin = new FileStream(origBinPath, FileMode.Open, FileAccess.Read))
            {
                // Copy original bin
                byte[] buf = new byte[1024 * 1024];
                int n;
                // Copies the original in 1 MB chunks so the large file never has to be loaded
                // whole; FileMode.Create above has already truncated the current .bin.
                while ((n = srcBin.Read(buf, 0, buf.Length)) > 0)
                    outBin.Write(buf, 0, n);

                // Pad to alignment
                long padding = alignedBase - origBinSize;
                if (padding > 0)
                    outBin.Write(new byte[padding], 0, (int)padding);

                // Write font data
                outBin.Write(fontPatch, 0, fontPatch.Length);
            }

            Log("  RRPreview.rdb.bin: " + (new FileInfo(binPath).Length / 1024 / 1024) + " MB (fonty pripojeny)", Color.FromArgb(218, 165, 32));

            // Build offset map
            var offsetMap = new System.Collections.Generic.Dictionary<uint, Tuple<long, int>>();
            // Maps each resource id to its absolute offset in the new .bin and its size; a
            // repeated id keeps the later record.
            foreach (var entry in fontEntries)
            {
                long newOff = alignedBase + entry.Item2;
                offsetMap[entry.Item1] = Tuple.Create(newOff, entry.Item3);
            }

            // Rebuild RDB
            byte[] rdbData = File.ReadAllBytes(origDbPath);
            var ms = new MemoryStream();
            // The first 32 bytes of the index are a header copied unchanged, and entries start
            // right after it.
            ms.Write(rdbData, 0, 32);
            int pos = 32;
            int fontsInstalled = 0;

            // Walks entries while a full 48-byte header remains. From offset 8, each header holds
            // its chunk size, its path size and a 64-bit field at 24, then four 32-bit fields:
            // entry id, resource id, type and flags.
            while (pos + 48 <= rdbData.Length)
            {
                // An entry whose first four bytes differ from the expected marker ends the walk,
                // and everything from there on is copied verbatim after the loop.
                if (rdbData[pos] != 0x49 || rdbData[pos + 1] != 0x44 ||
                    rdbData[pos + 2] != 0x52 || rdbData[pos + 3] != 0x4B) break;

                long ikChunkSize = BitConverter.ToInt64(rdbData, pos + 8);
                long ikPathSize = BitConverter.ToInt64(rdbData, pos + 16);
                long ikDataOffset = BitConverter.ToInt64(rdbData, pos + 24);
                uint entryId = BitConverter.ToUInt32(rdbData, pos + 32);
                uint resId = BitConverter.ToUInt32(rdbData, pos + 36);
                uint origTkId = BitConverter.ToUInt32(rdbData, pos + 40);
                uint flags = BitConverter.ToUInt32(rdbData, pos + 44);

                long aligned = ikChunkSize;
                // Entries occupy their chunk size rounded up to 4 bytes, so a chunk size of 75
                // advances 76.
                if (aligned % 4 != 0) aligned += 4 - (aligned % 4);

                // Only entries whose type is TKID_G1N and whose resource id has a font record are
                // rebuilt; all others are copied as is, padding included.
                if (offsetMap.ContainsKey(resId) && origTkId == TKID_G1N)
                {
                    var fontInfo = offsetMap[resId];
                    long newDataOffset = fontInfo.Item1;
                    int newSize = fontInfo.Item2;

                    // The bytes between the 48-byte header and the trailing path are kept. A chunk
                    // of 120 with a path of 20 keeps 52 bytes, and a negative result is treated as
                    // none.
                    int tailLen = (int)(ikChunkSize - ikPathSize - 48);
                    if (tailLen < 0) tailLen = 0;
                    byte[] tailData = new byte[tailLen];
                    if (tailLen > 0) Array.Copy(rdbData, pos + 48, tailData, 0, tailLen);

                    int fontOff = (int)(newDataOffset - alignedBase);
                    // fontOff is the record's offset inside fontPatch; the 64-bit value at byte 24
                    // of that font data replaces the header field at offset 24.
                    long newOGTime = BitConverter.ToInt64(fontPatch, fontOff + 24);

                    // The new path is the absolute offset and size in lowercase hex joined by @,
                    // plus a terminating zero. Offset 0x1A2B0 with size 0x400 gives "1a2b0@400"
                    // and a path size of 10.
                    string pathHex = newDataOffset.ToString("x") + "@" + newSize.ToString("x");
                    byte[] pathASCII = System.Text.Encoding.ASCII.GetBytes(pathHex);
                    byte[] newPath = new byte[pathASCII.Length + 1];
                    Array.Copy(pathASCII, newPath, pathASCII.Length);
                    int newPathSize = newPath.Length;

                    // The stored chunk size excludes the trailing alignment bytes added below,
                    // matching how the walk rounds chunk sizes up to 4.
                    long newChunkSize = 48 + tailData.Length + newPathSize;

                    var entryData = new MemoryStream();
                    // The rebuilt header keeps the original field order: marker, chunk size, path
                    // size, the value taken from the font data, then entry id, resource id, type
                    // and flags.
                    entryData.Write(System.Text.Encoding.ASCII.GetBytes("IDRK0000"), 0, 8);
                    entryData.Write(BitConverter.GetBytes(newChunkSize), 0, 8);
                    entryData.Write(BitConverter.GetBytes((long)newPathSize), 0, 8);
                    entryData.Write(BitConverter.GetBytes(newOGTime), 0, 8);
                    entryData.Write(BitConverter.GetBytes(entryId), 0, 4);
                    entryData.Write(BitConverter.GetBytes(resId), 0, 4);
                    entryData.Write(BitConverter.GetBytes(TKID_G1N), 0, 4);
                    entryData.Write(BitConverter.GetBytes(flags), 0, 4);
                    entryData.Write(tailData, 0, tailData.Length);
                    entryData.Write(newPath, 0, newPath.Length);
                    while (entryData.Length % 4 != 0) entryData.WriteByte(0);
                    byte[] newEntry = entryData.ToArray();

                    ms.Write(newEntry, 0, newEntry.Length);
                    fontsInstalled++;
                }
                else
                {
                    ms.Write(rdbData, pos, (int)aligned);
                }
                // pos advances by the original aligned size in both branches, because rebuilt
                // entries go to ms rather than being patched in place.
                pos += (int)aligned;
            }

            // Bytes after the last parsed entry, such as a remainder shorter than a header or data
            // after a marker mismatch, are appended unchanged.
            if (pos < rdbData.Length)
                ms.Write(rdbData, pos, rdbData.Length - pos);

            // The index is written only after the whole rebuild has succeeded, though the .bin has
            // already been replaced by then.
            File.WriteAllBytes(rdbPath, ms.ToArray());
            Log("  RRPreview.rdb: " + fontsInstalled + " fontu aktualizovano", Color.FromArgb(218, 165, 32));
        }

        /// <summary>
        /// Uses the same validation and button handling as install, without the hint line.
        /// </summary>
        private void BtnUninstall_Click(object sender, EventArgs e)
        {
            string gamePath = txtGamePath.Text.Trim();
            if (!ValidateGamePath(gamePath))
            {
                Log("[CHYBA] Slozky archive/ nebo motor_package/ nenalezeny!", Color.Red);
                return;
            }
            txtLog.Clear();
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;
            try { Uninstall(gamePath); }
            catch (Exception ex) { Log("[CHYBA] " + ex.Message, Color.Red); }
            btnInstall.Enabled = true;
            btnUninstall.Enabled = true;
        }

        /// <summary>
        /// Restores whatever backups exist, text archives first, then the two font files, and
        /// reports success if at least one was restored. Text backups are deleted after copying
        /// back, while the .original font backups are kept, so a later install reuses them.
        /// </summary>
        private void Uninstall(string gamePath)
        {
            Log("=== ODINSTALACE ===", Color.FromArgb(218, 165, 32));
            Log("");
            bool restored = false;

            // Restore text files
            string paksPath = Path.Combine(gamePath, PaksSubPath);
            Log("[1/2] Obnovuji textove soubory...", Color.White);
            foreach (var pakFile in PakFiles)
            {
                string gamePakFile = Path.Combine(paksPath, pakFile);
                string backupPakFile = gamePakFile + BackupSuffix;
                if (File.Exists(backupPakFile))
                {
                    // Overwrite is allowed because the translated archive is normally still
                    // present.
                    File.Copy(backupPakFile, gamePakFile, true);
                    File.Delete(backupPakFile);
                    Log("  Obnoveno: " + pakFile, Color.FromArgb(218, 165, 32));
                    restored = true;
                }
                else
                {
                    Log("  Zaloha nenalezena: " + pakFile, Color.Gray);
                }
            }

            // Restore fonts
            Log("[2/2] Obnovuji fontove soubory...", Color.White);
            string mpkDir = Path.Combine(gamePath, FontSubPath);
            string rdbPath = Path.Combine(mpkDir, RdbFileName);
            string binPath = Path.Combine(mpkDir, BinFileName);
            string origDbPath = rdbPath + ".original";
            string origBinPath = binPath + ".original";

            if (File.Exists(origBinPath))
            {
                Log("  Obnovuji RRPreview.rdb.bin (muze trvat delsii dobu)...", Color.Gray);
                Application.DoEvents();
                File.Copy(origBinPath, binPath, true);
                long sz = new FileInfo(binPath).Length / 1024 / 1024;
                Log("  Obnoveno: RRPreview.rdb.bin (" + sz + " MB)", Color.FromArgb(218, 165, 32));
                restored = true;
            }
            else
            {
                Log("  Zaloha nenalezena: RRPreview.rdb.bin", Color.Gray);
            }

            if (File.Exists(origDbPath))
            {
                File.Copy(origDbPath, rdbPath, true);
                Log("  Obnoveno: RRPreview.rdb", Color.FromArgb(218, 165, 32));
                restored = true;
            }
            else
            {
                Log("  Zaloha nenalezena: RRPreview.rdb", Color.Gray);
            }

            // With no backups at all, nothing was changed here, and the log points the user to
            // Steam's file verification instead.
            if (!restored)
            {
                Log("[INFO] Zadne zalohy nenalezeny.", Color.Yellow);
                Log("Pouzij overeni souboru pres Steam.", Color.Yellow);
                return;
            }

            Log("", Color.White);
            Log("=== ODINSTALACE DOKONCENA ===", Color.Lime);
            Log("Hra je zpet v originalnim stavu.", Color.White);
        }
    }
}
