/*
 * Runs the installer form end to end against a private copy of stubs/steam in the temp folder:
 * each test sets the path box, clicks buttons by their text and reads back the log. Results are
 * checked by comparing file bytes with the decoded resources, with the backups the install leaves,
 * and with index entries rebuilt by Entry. xUnit creates a new instance for each test, so the
 * constructor's copy and Dispose's delete give every test its own folder. The auto-detect test
 * writes to the registry, so it needs MONO_REGISTRY_PATH set.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace WoLongCZ
{
    // Each test works on its own copy of stubs/steam and drives the form as a user would.
    public class InstallerFormTests : IDisposable
    {
        /// <summary>
        /// These texts must match exactly, because Run picks the button whose Text equals the
        /// string and Single throws on zero or several matches.
        /// </summary>
        const string InstallButton = "INSTALOVAT CESTINU";
        const string UninstallButton = "ODINSTALOVAT";
        const string NoGameFolder = "[CHYBA] Slozky archive/ nebo motor_package/ nenalezeny!";
        /// <summary>
        /// Written as the third 32-bit field of every entry that Entry builds.
        /// </summary>
        const uint TKID_G1N = 0x786DCD84;

        /// <summary>
        /// CallerFilePath records this file's path when the tests are built, so the source tree
        /// must still exist there when they run.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(SourceDir(), ".."));
        readonly string steam = Path.Combine(Path.GetTempPath(), "wolongcz-" + Guid.NewGuid().ToString("N"));
        readonly string game, archive, rdb, bin;

        public InstallerFormTests()
        {
            string stub = Path.Combine(Root, "stubs", "steam");
            foreach (string file in Directory.GetFiles(stub, "*", SearchOption.AllDirectories))
            {
                // Cutting the stub prefix keeps each file's relative path, so the copy mirrors the
                // stub tree under the temp folder.
                string copy = steam + file.Substring(stub.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            game = Path.Combine(steam, "steamapps", "common", "Wo Long Fallen Dynasty");
            archive = Path.Combine(game, "archive", "archive_06.lnk");
            rdb = Path.Combine(game, "motor_package", "RRPreview.rdb");
            bin = rdb + ".bin";
        }

        public void Dispose()
        {
            Directory.Delete(steam, true);
        }

        static string SourceDir([CallerFilePath] string file = "")
        {
            return Path.GetDirectoryName(file);
        }

        static string Run(string gamePath, params string[] buttons)
        {
            using (var form = new InstallerForm())
            {
                form.Show();
                // The form must hold exactly one TextBox and one RichTextBox; the path is set
                // before any click so the buttons act on it.
                form.Controls.OfType<TextBox>().Single().Text = gamePath;
                foreach (string text in buttons)
                    form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
                return form.Controls.OfType<RichTextBox>().Single().Text;
            }
        }

        /// <summary>
        /// The form is never shown, so the value read here is whatever the constructor put in the
        /// path box.
        /// </summary>
        static string DetectedPath()
        {
            using (var form = new InstallerForm())
                return form.Controls.OfType<TextBox>().Single().Text;
        }

        static byte[] Resource(string name)
        {
            return CryptoHelper.Decrypt(File.ReadAllBytes(Path.Combine(Root, "src", "Resources", name)));
        }

        static byte[] Gunzip(byte[] data)
        {
            using (var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                gz.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Sorting the paths makes the string stable, so any added, removed or changed file under
        /// the copy alters it.
        /// </summary>
        string Snapshot()
        {
            return string.Join("|", Directory.GetFiles(steam, "*", SearchOption.AllDirectories).OrderBy(f => f)
                .Select(f => f + ":" + Convert.ToBase64String(File.ReadAllBytes(f))));
        }

        // A rewritten index entry, laid out as the font step writes it.
        static byte[] Entry(uint entryId, uint resId, uint flags, long fontValue, string tail, string path)
        {
            // Worked size: for tail "TAIL0001" (8 bytes) and path "30@40" plus its NUL (6 bytes),
            // the first field is 48+8+6=62 and padding brings the entry to 64 bytes.
            var ms = new MemoryStream();
            byte[] tailBytes = Encoding.ASCII.GetBytes(tail), pathBytes = Encoding.ASCII.GetBytes(path + "\0");
            ms.Write(Encoding.ASCII.GetBytes("IDRK0000"), 0, 8);
            foreach (long field in new long[] { 48 + tailBytes.Length + pathBytes.Length, pathBytes.Length, fontValue })
                ms.Write(BitConverter.GetBytes(field), 0, 8);
            foreach (uint field in new uint[] { entryId, resId, TKID_G1N, flags })
                ms.Write(BitConverter.GetBytes(field), 0, 4);
            ms.Write(tailBytes, 0, tailBytes.Length);
            ms.Write(pathBytes, 0, pathBytes.Length);
            while (ms.Length % 4 != 0) ms.WriteByte(0);
            return ms.ToArray();
        }

        [Fact]
        public void InstallAndUninstallTouchNothingOutsideAGameFolder()
        {
            string before = Snapshot();
            // The steam root itself has no archive/ or motor_package/, so both buttons must
            // refuse, and the equal snapshots show nothing was written.
            Assert.Contains(NoGameFolder, Run(steam, InstallButton));
            Assert.Contains(NoGameFolder, Run(steam, UninstallButton));
            Assert.Equal(before, Snapshot());
        }

        [Fact]
        public void AutoDetectFindsTheManifestFolderThenTheFixedFolderInALibrary()
        {
            // The registry store must be the temporary one that the test command names.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")));
            // With the stub's app manifest present, detection resolves to the "Wo Long Fallen
            // Dynasty" folder under this install path.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Valve\Steam"))
                key.SetValue("InstallPath", steam);
            Assert.Equal(game, DetectedPath());

            string library = Path.Combine(steam, "library");
            string fixedFolder = Path.Combine(library, "steamapps", "common", "WoLongFallenDynasty");
            Directory.CreateDirectory(Path.Combine(fixedFolder, "archive"));
            Directory.CreateDirectory(Path.Combine(fixedFolder, "motor_package"));
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"0\" { \"path\" \"" + steam + "\" }\n\t\"1\" { \"path\" \"" + library + "\" }\n}\n");
            // Once the manifest is gone, detection has to use the second library from
            // libraryfolders.vdf and its fixed folder name.
            File.Delete(Path.Combine(steam, "steamapps", "appmanifest_1448440.acf"));
            Assert.Equal(fixedFolder, DetectedPath());
        }

        [Fact]
        public void InstallReplacesTextsAppendsFontsAndRewritesOnlyListedFontEntries()
        {
            byte[] archive0 = File.ReadAllBytes(archive), rdb0 = File.ReadAllBytes(rdb), bin0 = File.ReadAllBytes(bin);
            string log = Run(game, InstallButton);
            Assert.Contains("[5/5]", log);
            Assert.Contains("2 fontu aktualizovano", log);
            Assert.Contains("INSTALACE DOKONCENA", log);
            Assert.Equal(Resource("archive_06.lnk.enc"), File.ReadAllBytes(archive));
            Assert.Equal(archive0, File.ReadAllBytes(archive + ".czbackup"));

            // The stand-in .bin is 37 bytes, so the patch starts at 0x30.
            byte[] patch = Gunzip(Resource("font_patch.bin.gz.enc"));
            // The expected .bin is the old bytes zero-filled up to offset 48, followed by the
            // unpacked patch; this assumes the old file is at most 48 bytes long.
            Assert.Equal(bin0.Concat(new byte[48 - bin0.Length]).Concat(patch), File.ReadAllBytes(bin));

            // The stand-in index: a 32-byte header, the two listed fonts (0x1001 at 0 and 0x1002 at 0x40
            // of the patch) in 64 and 60 bytes, then entries and bytes that stay as they are.
            byte[] expected = rdb0.Take(32)
                .Concat(Entry(1, 0x1001, 5, BitConverter.ToInt64(patch, 24), "TAIL0001", "30@40"))
                .Concat(Entry(2, 0x1002, 6, BitConverter.ToInt64(patch, 64 + 24), "T2", "70@30"))
                .Concat(rdb0.Skip(156)).ToArray();
            Assert.Equal(expected, File.ReadAllBytes(rdb));

            // A second install must leave the first backups holding the untouched originals and
            // produce the same index again.
            Assert.Contains("2 fontu aktualizovano", Run(game, InstallButton));
            Assert.Equal(archive0, File.ReadAllBytes(archive + ".czbackup"));
            Assert.Equal(rdb0, File.ReadAllBytes(rdb + ".original"));
            Assert.Equal(bin0, File.ReadAllBytes(bin + ".original"));
            Assert.Equal(expected, File.ReadAllBytes(rdb));
        }

        [Fact]
        public void UninstallRestoresTheBackupsOrSaysThereAreNone()
        {
            // Run before any install, so no backup exists yet.
            Assert.Contains("[INFO] Zadne zalohy nenalezeny.", Run(game, UninstallButton));

            byte[] archive0 = File.ReadAllBytes(archive), rdb0 = File.ReadAllBytes(rdb), bin0 = File.ReadAllBytes(bin);
            // Install and uninstall go through one form; the .czbackup is removed afterwards while
            // the .original copies remain.
            Assert.Contains("ODINSTALACE DOKONCENA", Run(game, InstallButton, UninstallButton));
            Assert.Equal(archive0, File.ReadAllBytes(archive));
            Assert.Equal(rdb0, File.ReadAllBytes(rdb));
            Assert.Equal(bin0, File.ReadAllBytes(bin));
            Assert.False(File.Exists(archive + ".czbackup"));
            Assert.True(File.Exists(rdb + ".original") && File.Exists(bin + ".original"));
        }

        [Fact]
        public void InstallWithoutTheIndexFilesStillInstallsTheTexts()
        {
            // With both index files gone, the font step logs an error yet the text archive is
            // still replaced.
            File.Delete(rdb);
            File.Delete(bin);
            Assert.Contains("[CHYBA] Instalace fontu selhala: RDB soubory nenalezeny v motor_package/", Run(game, InstallButton));
            Assert.Equal(Resource("archive_06.lnk.enc"), File.ReadAllBytes(archive));
        }
    }
}
