/*
 * Updates an installed application from a zip package and then restarts it. Main reads its
 * options, waits for the old process to exit and, when a hash is given, checks the package's
 * SHA-256. It then extracts every entry over the install folder, copying each file it overwrites
 * into a backup folder first. If extraction fails, those copies are put back before the old
 * version is started. Every step appends a timestamped line to update.log in the install folder
 * and to standard error. The exit codes are 0 success, 1 unexpected exception, 2 missing options,
 * 3 wait timeout, 4 missing package, 5 hash mismatch and 6 failed extraction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BackupBox.Updater {
    public static class Program {
        public static int Main(string[] args) {
            var zip = Opt(args, "--zip");
            var dir = Opt(args, "--dir");
            var exe = Opt(args, "--exe");
            var sha = Opt(args, "--sha");
            // A missing or non-numeric --pid leaves pid at 0, which WaitUntilGone treats as
            // nothing to wait for.
            int pid; int.TryParse(Opt(args, "--pid"), out pid);

            if (string.IsNullOrEmpty(zip) || string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(exe)) {
                // The install folder may be the empty value here, so TryLog falls back to a log
                // file name relative to the current working directory.
                TryLog(dir, "参数不足：--pid --zip --dir --exe [--sha]");
                return 2;
            }
            var log = Path.Combine(dir, "update.log");
            Line(log, "=== 升级开始 zip=" + Path.GetFileName(zip) + " dir=" + dir + " ===");

            try {
                // 1) 先等主程序真正退出。锁会一直到进程真退了才放。
                SweepOldRunners();
                // Waiting and the hash check both come before any file is touched, so exit codes
                // 3, 4 and 5 leave the install folder unchanged. After 4 and 5 the application has
                // already exited, so it is started again.
                if (!WaitUntilGone(pid, log)) return 3;

                if (!File.Exists(zip)) { Line(log, "升级包不存在"); StartTarget(dir, exe, log); return 4; }
                if (!string.IsNullOrEmpty(sha) && !HashOk(zip, sha)) {
                    Line(log, "SHA256 校验不通过，放弃安装（什么都没动）");
                    StartTarget(dir, exe, log);
                    return 5;
                }

                // 2) 整包按文件替换，被覆盖的文件先备份，失败时还原。
                var backup = Path.Combine(dir, "backup");
                // Rollback only copies back the files that were overwritten, so files the package
                // newly added stay in the folder.
                if (!ExtractWithBackup(zip, dir, backup, log)) {
                    var r = Restore(backup, dir, log);
                    Line(log, "解压未完成，回滚" + (r ? "成功" : "失败") + "，先起旧版");
                    StartTarget(dir, exe, log);
                    return 6;
                }
                StartTarget(dir, exe, log);
                Line(log, "=== 升级完成 ===");
                // The package is deleted only on success and is kept on every failure path.
                TryDelete(zip);
                return 0;
            } catch (Exception e) {
                Line(log, "异常: " + e);
                try { StartTarget(dir, exe, log); } catch { }
                return 1;
            }
        }

        // ------------------------------------------------------------------
        private const int WaitMainExitMs = 60000;   // 等 60 秒，进程都不走 = 真卡了，不瞎等

        /// <summary>
        /// A pid of zero or below returns at once. Each round waits up to 500 ms for exit and then
        /// sleeps 200 ms, so the loop runs for about 60000 / 700 ≈ 85 rounds. Any failure to look
        /// up the process counts as already exited.
        /// </summary>
        private static bool WaitUntilGone(int pid, string log) {
            if (pid <= 0) return true;
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < WaitMainExitMs) {
                Process p;
                try { p = Process.GetProcessById(pid); }
                catch (ArgumentException) { return true; }   // 已退
                catch { return true; }
                using (p) {
                    if (p.WaitForExit(500)) return true;    // 退了
                }
                Thread.Sleep(200);
            }
            Line(log, "等待主程序退出超时（" + (WaitMainExitMs / 1000) + "s），未做任何改动");
            return false;
        }

        /// <summary>
        /// Returns false at the first exception and leaves the entries already extracted in place,
        /// so the caller must run Restore.
        /// </summary>
        private static bool ExtractWithBackup(string zip, string dir, string backup, string log) {
            // 备份目录先清空，只记这次升级替换掉的文件，回滚就是把它一层层还回去。
            // A backup folder that cannot be cleared throws before any file is touched, so a
            // rollback never restores stale copies.
            if (Directory.Exists(backup)) { Directory.Delete(backup, true); }

            var touched = new List<string>();
            try {
                using (var z = ZipFile.OpenRead(zip)) {
                    foreach (var entry in z.Entries) {
                        // An entry with an empty Name is a directory entry; folders are created
                        // only as the parents of files.
                        if (string.IsNullOrEmpty(entry.Name)) continue;
                        // A rooted FullName makes Path.Combine return that path unchanged, so the
                        // check below also rejects absolute entries.
                        var target = Path.Combine(dir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                        // 防止条目带 ../ 或绝对路径把文件钉到 dir 外面去。
                        if (!IsUnder(dir, target)) {
                            Line(log, "跳过越界路径: " + entry.FullName);
                            continue;
                        }
                        var parent = Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)) {
                            Directory.CreateDirectory(parent);
                        }
                        if (File.Exists(target)) {
                            // The backup copy mirrors the entry's relative path, so Restore can
                            // rebuild the target path by removing the backup prefix.
                            var bk = Path.Combine(backup, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                            var bdir = Path.GetDirectoryName(bk);
                            if (!string.IsNullOrEmpty(bdir) && !Directory.Exists(bdir)) {
                                Directory.CreateDirectory(bdir);
                            }
                            // The copy is made before extraction, so the backup holds the previous
                            // content.
                            File.Copy(target, bk, true);
                            touched.Add(target);
                        }
                        entry.ExtractToFile(target, true);
                    }
                }
            } catch (Exception e) {
                Line(log, "解压中断: " + e.Message);
                return false;
            }
            Line(log, "已覆盖 " + touched.Count + " 个文件，其余为新增");
            return true;
        }

        private static bool IsUnder(string root, string path) {
            // A trailing separator is added so that a sibling folder does not match. For example,
            // the root C:\app becomes C:\app\, and C:\app2\x does not start with it.
            var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(r, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A failure on a single file is logged and skipped, and the method still returns true. It
        /// returns false only when listing the backup folder throws.
        /// </summary>
        private static bool Restore(string backup, string dir, string log) {
            try {
                if (!Directory.Exists(backup)) return true;
                foreach (var f in Directory.GetFiles(backup, "*", SearchOption.AllDirectories)) {
                    // Strips the backup prefix, for example C:\app\backup\lib\a.dll becomes
                    // lib\a.dll.
                    var rel = f.Substring(backup.Length).TrimStart(Path.DirectorySeparatorChar);
                    var target = Path.Combine(dir, rel);
                    try {
                        var p = Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(p) && !Directory.Exists(p)) {
                            Directory.CreateDirectory(p);
                        }
                        // Clears a read-only attribute so the overwrite can succeed. This step is
                        // ignored when the target does not exist.
                        try { File.SetAttributes(target, FileAttributes.Normal); } catch { }
                        File.Copy(f, target, true);
                    } catch (Exception e) {
                        Line(log, "还原失败 " + rel + ": " + e.Message);
                    }
                }
                return true;
            } catch (Exception e) {
                Line(log, "回滚异常: " + e.Message);
                return false;
            }
        }

        private static void StartTarget(string dir, string exe, string log) {
            var path = Path.Combine(dir, exe);
            if (!File.Exists(path)) { Line(log, "找不到主程序 " + path); return; }
            try {
                // Starts the application through the shell with the install folder as its working
                // directory and does not wait for it.
                Process.Start(new ProcessStartInfo(path) { WorkingDirectory = dir, UseShellExecute = true });
                Line(log, "已启动 " + exe);
            } catch (Exception e) {
                Line(log, "启动失败: " + e.Message);
            }
        }

        // 顺手清上次可能没删掉的自己
        private static void SweepOldRunners() {
            // Deletes other updater copies in the temp folder, keeping the running executable by
            // comparing full paths case-insensitively. Every error is swallowed.
            var self = Environment.GetCommandLineArgs().Length != 0 ? Environment.GetCommandLineArgs()[0] : "";
            try {
                foreach (var f in Directory.GetFiles(Path.GetTempPath(), "backupbox-updater-*.exe")) {
                    if (!string.Equals(Path.GetFullPath(f), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase)) {
                        try { File.Delete(f); } catch { }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Builds the lowercase hex digest and compares it with the trimmed expected value
        /// case-insensitively. Any read error counts as a mismatch.
        /// </summary>
        private static bool HashOk(string path, string expect) {
            try {
                using (var sha = SHA256.Create())
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    var h = sha.ComputeHash(fs);
                    var sb = new StringBuilder(h.Length * 2);
                    foreach (var b in h) { sb.Append(b.ToString("x2", CultureInfo.InvariantCulture)); }
                    return string.Equals(sb.ToString(), expect.Trim(), StringComparison.OrdinalIgnoreCase);
                }
            } catch { return false; }
        }

        private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        // --------- CLI 解析 ---------
        private static string Opt(string[] a, string name) {
            // Stopping at Length - 1 means a flag in the last position, which has no value after
            // it, is ignored. The first match wins, and an absent flag yields an empty string.
            for (int i = 0; i < a.Length - 1; i++) {
                if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            }
            return "";
        }

        // --------- 日志 ---------
        private static void Line(string log, string s) {
            // Uses local time. The file write and the console write are each wrapped so that
            // logging never throws.
            var full = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s;
            try {
                var d = Path.GetDirectoryName(log);
                if (!string.IsNullOrEmpty(d) && !Directory.Exists(d)) { Directory.CreateDirectory(d); }
                File.AppendAllText(log, full + Environment.NewLine);
            } catch { }
            try { Console.Error.WriteLine(full); } catch { }
        }

        private static void TryLog(string dir, string s) {
            Line(string.IsNullOrEmpty(dir) ? "backupbox-updater.log" : Path.Combine(dir, "update.log"), s);
        }
    }
}
