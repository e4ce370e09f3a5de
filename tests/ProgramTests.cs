/*
 * Runs Program.Main end to end against a throwaway folder tree and checks its exit code and what
 * ends up on disk. Each test builds its package with Pack and calls Run, which supplies the fixed
 * --zip, --dir and --exe arguments. Results are read back with Text, and Started polls for the
 * launched app. The exit codes checked are 0 for success, 2 for a missing argument, 3 for a wait
 * that timed out, 4 for a missing package, 5 for a wrong hash and 6 for a failed unpack.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace BackupBox.Updater.Tests {
    // Each test runs Program.Main on its own temp folder: root/app is the install folder, holding
    // a.txt ("old") and app.sh, which writes started.txt when the updater starts it; root/pkg.zip is
    // the package.
    public class ProgramTests : IDisposable {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own GUID-named root
        /// and no files are shared between tests.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "bbx-test-" + Guid.NewGuid().ToString("N"));
        private readonly string dir, zip;

        public ProgramTests() {
            dir = Path.Combine(root, "app");
            zip = Path.Combine(root, "pkg.zip");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.txt"), "old");
            var app = Path.Combine(dir, "app.sh");
            File.WriteAllText(app, "#!/bin/sh\necho started > started.txt\n");
            // app.sh needs the execute bit for the updater to start it. File.SetUnixFileMode and
            // the "sleep" processes below tie these tests to Unix-like systems.
            File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        /// <summary>
        /// Cleanup errors are swallowed so that a locked or already-removed folder cannot fail a
        /// test that passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch { } }

        /// <summary>
        /// Arguments alternate entry name and content, so Pack("a.txt", "new", "sub/b.txt", "b")
        /// writes two entries, and an odd count would index past the end.
        /// </summary>
        private void Pack(params string[] namesAndTexts) {
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) {
                for (int i = 0; i < namesAndTexts.Length; i += 2) {
                    using (var w = new StreamWriter(z.CreateEntry(namesAndTexts[i]).Open())) { w.Write(namesAndTexts[i + 1]); }
                }
            }
        }

        private int Run(params string[] more) {
            // Extra arguments go after the fixed ones, so Run("--sha", sha) passes seven arguments
            // in all.
            return Program.Main(new[] { "--zip", zip, "--dir", dir, "--exe", "app.sh" }.Concat(more).ToArray());
        }

        private string Text(string rel) { return File.ReadAllText(Path.Combine(dir, rel)); }

        private bool Started() {
            var f = Path.Combine(dir, "started.txt");
            // The app starts asynchronously, so this waits up to 50 × 100 ms, about five seconds,
            // for its marker file.
            for (int i = 0; i < 50 && !File.Exists(f); i++) { Thread.Sleep(100); }
            return File.Exists(f);
        }

        [Fact]
        public void InstallsPackageKeepsBackupSkipsEscapeAndStartsApp() {
            // The "../x.txt" entry points outside the install folder, and the check on root/x.txt
            // confirms it was not written there.
            Pack("a.txt", "new", "sub/b.txt", "b", "../x.txt", "evil");
            // The hash covers the whole zip file's bytes as uppercase hex.
            var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));

            Assert.Equal(0, Run("--sha", sha));
            Assert.Equal("new", Text("a.txt"));
            Assert.Equal("old", Text("backup/a.txt"));
            Assert.Equal("b", Text("sub/b.txt"));
            Assert.False(File.Exists(Path.Combine(root, "x.txt")));
            Assert.False(File.Exists(zip));
            Assert.True(Started());
            Assert.Contains("=== 升级完成 ===", Text("update.log"));
        }

        [Fact]
        public void WaitsForRunningProcessBeforeUnpacking() {
            Pack("a.txt", "new");
            // "sleep 1" exits after about a second, so HasExited being true shows Run waited for
            // it before returning.
            using (var p = Process.Start("sleep", "1")) {
                Assert.Equal(0, Run("--pid", p.Id.ToString()));
                Assert.True(p.HasExited);
            }
            Assert.Equal("new", Text("a.txt"));
        }

        [Fact]
        public void GivesUpWhenProcessStaysPast60Seconds() {
            Pack("a.txt", "new");
            // A 120-second sleep outlasts the updater's wait, so this test takes about a minute.
            // The finally block kills it so it doesn't linger.
            using (var p = Process.Start("sleep", "120")) {
                try {
                    Assert.Equal(3, Run("--pid", p.Id.ToString()));
                } finally { p.Kill(); }
            }
            Assert.Equal("old", Text("a.txt"));
            Assert.True(File.Exists(zip));
        }

        [Fact]
        public void RefusesMissingArgumentsMissingPackageAndWrongHash() {
            Pack("a.txt", "new");
            Assert.Equal(2, Program.Main(new[] { "--zip", zip, "--dir", dir }));
            Assert.Equal(5, Run("--sha", new string('0', 64)));
            Assert.Equal("old", Text("a.txt"));
            Assert.True(File.Exists(zip));
            Assert.True(Started());
            // Removing the marker makes the next Started check prove a fresh launch rather than
            // the earlier one.
            File.Delete(Path.Combine(dir, "started.txt"));
            File.Delete(zip);
            Assert.Equal(4, Run());
            Assert.True(Started());
        }

        [Fact]
        public void RollsBackWhenUnpackingFails() {
            // "sub" is a folder in the install folder, so extracting the file entry "sub" fails
            // after a.txt has been overwritten.
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            Pack("a.txt", "new", "sub", "x");

            Assert.Equal(6, Run());
            Assert.Equal("old", Text("a.txt"));
            Assert.True(File.Exists(zip));
            Assert.True(Started());
        }

        [Fact]
        public void SweepsLeftoverUpdaterCopiesFromTemp() {
            var id = Guid.NewGuid().ToString("N");
            // Only the file with the .exe extension is expected to be swept, while the .txt file
            // with the same prefix must survive. No package is packed, so Run returns 4.
            var leftover = Path.Combine(Path.GetTempPath(), "backupbox-updater-" + id + ".exe");
            var other = Path.Combine(Path.GetTempPath(), "backupbox-updater-" + id + ".txt");
            File.WriteAllText(leftover, "");
            File.WriteAllText(other, "");
            try {
                Assert.Equal(4, Run());
                Assert.False(File.Exists(leftover));
                Assert.True(File.Exists(other));
            } finally { File.Delete(other); }
        }
    }
}
