/*
 * Dispatches the installer's command line: two self-test switches that write a text report and
 * return an exit code, a preview switch, and otherwise the normal setup window. SelfTest.Run
 * checks release.json parsing and rejection rules, speed and time-left formatting, and SHA-256
 * hashing offline. SelfTest.Download fetches the live release, interrupts the download and resumes
 * it, then verifies size and digest. For portable ZIP releases it also installs twice and creates
 * a shortcut. Both tests write their log to the given output path whether they pass or fail.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace RenvoMex.WebSetup
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Set process-wide before any request, so every later HttpWebRequest, including those
            // made by the self-tests, uses these protocols.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            System.Net.ServicePointManager.DefaultConnectionLimit = 4;

            // Self-test switches are handled before the visual-style calls and never create a
            // window; each needs exactly one argument, the report path.
            if (args.Length == 2 && args[0] == "--self-test")
            {
                return SelfTest.Run(args[1]);
            }
            if (args.Length == 2 && args[0] == "--download-check")
            {
                return SelfTest.Download(args[1]);
            }

            // Both calls must come before the first window is created, which is why they sit ahead
            // of both SetupWindow constructions.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Preview passes its argument to SetupWindow instead of null and always exits with 0,
            // ignoring the window's Result.
            if (args.Length == 2 && args[0] == "--preview")
            {
                using (var window = new SetupWindow(args[1]))
                {
                    Application.Run(window);
                }
                return 0;
            }
            using (var window = new SetupWindow(null))
            {
                Application.Run(window);
                // The process exit code is whatever SetupWindow leaves in Result when its message
                // loop ends.
                return window.Result;
            }
        }
    }

    internal static class SelfTest
    {
        public static int Download(string output)
        {
            var log = new System.Text.StringBuilder();
            var clock = Stopwatch.StartNew();
            // A fresh GUID-named folder per run, so repeated or parallel checks never share
            // partial files; it is deleted in the finally block.
            string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RenvoMex-WebSetup-check-" + Guid.NewGuid().ToString("N"));
            try
            {
                System.IO.Directory.CreateDirectory(temp);
                ReleaseInfo release = Downloader.FetchRelease(CancellationToken.None);
                log.AppendLine("release " + release.FileName + " " + release.Bytes + " " + release.Sha256);
                string target = System.IO.Path.Combine(temp, release.FileName + ".partial");
                Downloader.ProgressHandler noop = (done, total) => { };

                using (var stop = new CancellationTokenSource())
                {
                    // Cancels once more than 20 MiB has arrived, leaving a partial file for the
                    // resume step; the resulting cancellation exception is the expected outcome
                    // and is swallowed.
                    try { Downloader.Download(release, target, (done, total) => { if (done > 20L * 1024 * 1024) stop.Cancel(); }, stop.Token); }
                    catch (OperationCanceledException) { }
                }
                long interrupted = new System.IO.FileInfo(target).Length;
                log.AppendLine("interrupted at " + interrupted + " bytes");

                // Same target path, so Download continues from the partial file's current length
                // rather than starting over.
                Downloader.Download(release, target, noop, CancellationToken.None);
                // Measured from the start of Download, so it also covers fetching the release
                // details and the interrupted first pass.
                double seconds = clock.Elapsed.TotalSeconds;
                string digest = Downloader.Sha256(target, CancellationToken.None);
                // Passing needs an actual interruption, meaning a partial file between zero and
                // the full size, plus an exact length and digest match after resuming.
                bool pass = new System.IO.FileInfo(target).Length == release.Bytes && digest == release.Sha256
                    && interrupted > 0 && interrupted < release.Bytes;

                if (pass && release.IsPortableZip)
                {
                    string installed = System.IO.Path.Combine(temp, "RenvoMex");
                    string executable = PortableInstall.Install(target, release, installed);
                    int extracted = System.IO.Directory.GetFiles(installed, "*", System.IO.SearchOption.AllDirectories).Length;
                    // Installing again into the same folder must return the same executable path.
                    bool reinstalled = PortableInstall.Install(target, release, installed) == executable;
                    log.AppendLine("extracted " + extracted + " files, main exe present " + System.IO.File.Exists(executable)
                        + ", reinstall reuses " + reinstalled);

                    string links = System.IO.Path.Combine(temp, "links");
                    System.IO.Directory.CreateDirectory(links);
                    PortableInstall.Shortcuts(executable, new[] { links });
                    bool shortcut = System.IO.File.Exists(System.IO.Path.Combine(links, "RenvoMex.lnk"));
                    log.AppendLine("shortcut created " + shortcut);
                    // Also requires that no RenvoMex.installing-* folder is left in the temp
                    // folder after the two installs.
                    pass = System.IO.File.Exists(executable) && extracted > 100 && reinstalled && shortcut
                        && System.IO.Directory.GetDirectories(temp, "RenvoMex.installing-*").Length == 0;
                }
                log.AppendLine("resumed to " + new System.IO.FileInfo(target).Length + " bytes, sha256 " + digest);
                // Average speed is the full release size divided by the whole elapsed time; the
                // seconds use invariant formatting so reports read alike on every locale.
                log.AppendLine("average " + SpeedMeter.Speed(release.Bytes / seconds) + " over " + seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s");
                log.AppendLine(pass ? "DOWNLOAD CHECK PASS" : "DOWNLOAD CHECK FAIL");
                return pass ? 0 : 1;
            }
            catch (Exception error)
            {
                log.AppendLine("ERROR " + error);
                return 1;
            }
            finally
            {
                // Cleanup is best effort; the report is still written afterwards even when
                // deletion fails.
                try { System.IO.Directory.Delete(temp, true); } catch (Exception) { }
                System.IO.File.WriteAllText(output, log.ToString());
            }
        }

        public static int Run(string output)
        {
            var log = new System.Text.StringBuilder();
            int failed = 0;
            // Logs one PASS or FAIL line per check and counts failures for the summary and exit
            // code.
            Action<bool, string> check = (ok, name) => { log.AppendLine((ok ? "PASS " : "FAIL ") + name); if (!ok) failed++; };

            string json = "{\"fileName\": \"RenvoMex-Setup-1.0.0.exe\", \"bytes\": 242765258, \"sha256\": \"3DABA4D208B1C81E833BC2A45A50B053241594C37FC7E2B86736C2CBD38F83AE\"}";
            ReleaseInfo release = ReleaseInfo.Parse(json);
            // The digest is given in uppercase and expected back in lowercase, so Parse must
            // normalise case.
            check(release.FileName == "RenvoMex-Setup-1.0.0.exe" && release.Bytes == 242765258L && release.Sha256 == "3daba4d208b1c81e833bc2a45a50b053241594c37fc7e2b86736c2cbd38f83ae", "parse release.json");

            // Each variant must be refused: a parent-directory path, a query suffix, a zero size,
            // a non-hex digest, and an empty object.
            string[] bad = new[] {
                json.Replace("RenvoMex-Setup-1.0.0.exe", "..\\\\evil.exe"),
                json.Replace("RenvoMex-Setup-1.0.0.exe", "RenvoMex-Setup-1.0.0.exe?x=1"),
                json.Replace("242765258", "0"),
                json.Replace("3DABA4", "ZZZZZZ"),
                "{}" };
            for (int i = 0; i < bad.Length; i++)
            {
                bool rejected = false;
                try { ReleaseInfo.Parse(bad[i]); }
                catch (System.IO.InvalidDataException) { rejected = true; }
                // The label is cut to 48 characters to keep the report lines short.
                check(rejected, "reject " + bad[i].Substring(0, Math.Min(bad[i].Length, 48)));
            }

            check(!release.IsPortableZip, "setup mode without compatibilityLauncher");
            // TrimEnd removes the closing brace so a nested compatibilityLauncher object can be
            // appended inside the same JSON object.
            string portableJson = json.TrimEnd('}')
                + ", \"compatibilityLauncher\": {\"fileName\": \"RenvoMex-Connection-Fix-1.0.306.zip\", \"packageVersion\": \"1.0.306\", "
                + "\"bytes\": 239243485, \"sha256\": \"5fe19cc148c8f6b694c946a47e926ffd65b425349c691fc99fe09c5a112f0495\", "
                + "\"downloadUrl\": \"https://downloads.example/downloads/RenvoMex-Connection-Fix-1.0.306.zip\", "
                + "\"format\": \"velopack-portable\", \"mainExe\": \"RenvoMex.exe\"}}";
            ReleaseInfo portable = ReleaseInfo.Parse(portableJson);
            // When the launcher block is present, the file name, size, digest and main exe come
            // from it rather than from the top-level setup fields.
            check(portable.IsPortableZip && portable.FileName == "RenvoMex-Connection-Fix-1.0.306.zip"
                && portable.Bytes == 239243485L && portable.MainExe == "RenvoMex.exe"
                && portable.Sha256 == "5fe19cc148c8f6b694c946a47e926ffd65b425349c691fc99fe09c5a112f0495",
                "portable ZIP mode follows the website's main download");
            // The rejected variants are an unknown format, a main exe path that climbs out of the
            // folder, and a package that does not end in .zip.
            string[] unsafePortable = new[] {
                portableJson.Replace("velopack-portable", "other"),
                portableJson.Replace("RenvoMex.exe", "..\\\\x.exe"),
                portableJson.Replace("Connection-Fix-1.0.306.zip", "Connection-Fix-1.0.306.exe") };
            for (int i = 0; i < unsafePortable.Length; i++)
            {
                bool rejected = false;
                try { ReleaseInfo.Parse(unsafePortable[i]); }
                catch (System.IO.InvalidDataException) { rejected = true; }
                check(rejected, "reject unsafe portable metadata");
            }

            // Example: 8.8080384e6 / 1048576 = 8.4, so "8.4 MB/s"; 524288 bytes is 512 KiB, so
            // "512 KB/s".
            check(SpeedMeter.Speed(8.8080384e6) == "8.4 MB/s" && SpeedMeter.Speed(512.0 * 1024) == "512 KB/s", "speed format");
            // 125 seconds is 2 minutes and 5 seconds, and the seconds are zero-padded to "05".
            check(SpeedMeter.Eta(42.0) == "42 s left" && SpeedMeter.Eta(125.0) == "2 min 05 s left", "eta format");

            // GetTempFileName creates an empty file, which is then overwritten with the three
            // bytes "abc" and hashed against the expected lowercase hex digest.
            string file = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(file, "abc");
            check(Downloader.Sha256(file, CancellationToken.None) == "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", "sha256");
            System.IO.File.Delete(file);

            log.AppendLine(failed == 0 ? "ALL PASS" : (failed + " FAILED"));
            System.IO.File.WriteAllText(output, log.ToString());
            return failed == 0 ? 0 : 1;
        }
    }
}
