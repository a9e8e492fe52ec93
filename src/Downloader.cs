/*
 * Turns the servers' release description into a ReleaseInfo, downloads the named file to a partial
 * path with resume, retries and host fallback, hashes it, and for the zip form extracts it and
 * links it. FetchRelease walks Hosts in order and hands the JSON to ReleaseInfo.Parse. Download
 * then repeats DownloadFrom against the same host list, and each attempt resumes from whatever the
 * partial file already holds. Both loops treat InvalidDataException as final and any other failure
 * as a reason to try again. Sha256 yields the lowercase hex form ReleaseInfo stores, and
 * PortableInstall.Install followed by Shortcuts finishes the zip form.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RenvoMex.WebSetup
{
    //What the download page promises for one installer file.
    internal sealed class ReleaseInfo
    {
        /// <summary>
        /// Anchored at both ends, so a name like one ending in -1.2.3.exe passes but nothing can
        /// precede or follow it, and no path separator ever reaches the download URL or the file
        /// system.
        /// </summary>
        static readonly Regex SetupName = new Regex(@"^RenvoMex-Setup-[0-9]+(\.[0-9]+){2}\.exe$");
        static readonly Regex ZipName = new Regex(@"^RenvoMex-Connection-Fix-[0-9]+(\.[0-9]+){2}\.zip$");
        /// <summary>
        /// At most 64 characters, starting with a letter or digit and holding no slash or colon, so
        /// Path.Combine(target, MainExe) stays inside the install folder.
        /// </summary>
        static readonly Regex ExeName = new Regex(@"^[A-Za-z0-9][A-Za-z0-9 ._-]{0,63}\.exe$");

        public string FileName;
        public long Bytes;
        /// <summary>
        /// Always lowercase after Read, matching the hex that Downloader.Sha256 returns.
        /// </summary>
        public string Sha256;

        //A compatibility install is a portable Velopack zip extracted under its own name.
        //Bytes and Sha256 cover the zip.
        public bool IsPortableZip;
        /// <summary>
        /// Set only for the zip form, after passing ExeName.
        /// </summary>
        public string MainExe;

        /// <summary>
        /// Returns the first value of key anywhere in json that fits pattern, with its quotes
        /// trimmed. It returns null when no occurrence fits, so a malformed sha256 reads the same
        /// as a missing one. The key goes into the regex unescaped, so callers pass plain words.
        /// </summary>
        static string Field(string json, string key, string pattern)
        {
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(" + pattern + ")");
            if (!m.Success)
                return null;
            return m.Groups[1].Value.Trim('"');
        }

        /// <summary>
        /// Any missing or malformed field raises InvalidDataException, which FetchRelease rethrows
        /// at once instead of trying another host.
        /// </summary>
        static ReleaseInfo Read(string json, Regex name)
        {
            ReleaseInfo r = new ReleaseInfo();
            r.FileName = Field(json, "fileName", @"""[^""]*""");
            r.Sha256 = Field(json, "sha256", @"""[0-9A-Fa-f]{64}""");
            // At most 12 digits, so long.Parse cannot overflow; the check below then limits the
            // size to 1 byte through 4 GiB (4,294,967,296).
            string bytes = Field(json, "bytes", @"[0-9]{1,12}");
            if (r.FileName == null || !name.IsMatch(r.FileName) || r.Sha256 == null ||
                bytes == null)
                throw new InvalidDataException("The release information is incomplete.");
            r.Bytes = long.Parse(bytes, CultureInfo.InvariantCulture);
            if (r.Bytes <= 0 || r.Bytes > 4L * 1024 * 1024 * 1024)
                throw new InvalidDataException("Invalid installer size.");
            r.Sha256 = r.Sha256.ToLowerInvariant();
            return r;
        }

        /// <summary>
        /// A compatibilityLauncher object selects the zip form, and its fields are read only from
        /// inside that object. Without one, the fields must describe a setup exe.
        /// </summary>
        public static ReleaseInfo Parse(string json)
        {
            // The [^{}]* part ends the match at the first brace, so the object is found only when
            // it holds no nested objects.
            Match compat = Regex.Match(json,
                "\"compatibilityLauncher\"\\s*:\\s*\\{[^{}]*\\}");
            if (!compat.Success)
                return Read(json, SetupName);

            ReleaseInfo r = Read(compat.Value, ZipName);
            r.IsPortableZip = true;
            r.MainExe = Field(compat.Value, "mainExe", @"""[^""]*""");
            if (Field(compat.Value, "format", @"""[^""]*""") != "velopack-portable" ||
                r.MainExe == null || !ExeName.IsMatch(r.MainExe))
                throw new InvalidDataException("Unsupported download format.");
            return r;
        }
    }

    //The compatibility install: extract the portable core into the install folder and leave a
    //shortcut behind.
    internal static class PortableInstall
    {
        //Same default Velopack uses: %LocalAppData%\Programs\RenvoMex.
        public static string Folder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "RenvoMex");
            }
        }

        public static string Install(string zip, ReleaseInfo release)
        {
            return Install(zip, release, Folder);
        }

        //Returns the installed launcher path. Runs on the worker thread: no UI, no network.
        public static string Install(string zip, ReleaseInfo release, string target)
        {
            string exe = Path.Combine(target, release.MainExe);
            if (File.Exists(exe))
                return exe; // already present

            //A folder that already holds files means a launcher install this path must not
            //overwrite. The message names where it is and what to do about it, so the player
            //is never shown the words "portable" or "compatibility".
            if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target)
                .GetEnumerator().MoveNext())
                throw new InvalidDataException("The folder " + target +
                    " already exists but has no game in it. Move it away and retry.");

            // Creates the parent so the staging folder can sit beside target; sharing one parent
            // keeps the final Directory.Move on a single volume.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // The random eight-hex suffix keeps a folder left by an earlier attempt from colliding
            // with this extraction.
            string stage = target + ".installing-" +
                           Guid.NewGuid().ToString("N").Substring(0, 8);
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, stage);
            // The archive must hold MainExe at its root. Otherwise the stage is removed, ignoring
            // delete errors, and target is left untouched.
            if (!File.Exists(Path.Combine(stage, release.MainExe)))
            {
                try { Directory.Delete(stage, true); } catch (Exception) { }
                throw new InvalidDataException("The downloaded package is missing " +
                                               release.MainExe + ".");
            }
            // Directory.Move fails when the destination exists, so the empty target goes first.
            if (Directory.Exists(target))
                Directory.Delete(target); //empty by the check above
            Directory.Move(stage, target);
            return exe;
        }

        //Creates the desktop and start menu shortcuts.
        public static void Shortcuts(string exe)
        {
            // GetFolderPath can return an empty string, which the overload below skips.
            Shortcuts(exe, new string[] {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs) });
        }

        /// <summary>
        /// Binds late to the WScript.Shell COM object; when that ProgID is not registered, no
        /// shortcut is made and no error is raised. Each existing folder gets a shortcut with a
        /// fixed name that points at exe and starts in exe's folder.
        /// </summary>
        public static void Shortcuts(string exe, string[] places)
        {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
                return;
            object shell = Activator.CreateInstance(shellType);
            try
            {
                foreach (string place in places)
                {
                    if (string.IsNullOrEmpty(place) || !Directory.Exists(place))
                        continue;
                    object link = shellType.InvokeMember("CreateShortcut",
                        System.Reflection.BindingFlags.InvokeMethod, null, shell,
                        new object[] { Path.Combine(place, "RenvoMex.lnk") });
                    Type linkType = link.GetType();
                    linkType.InvokeMember("TargetPath",
                        System.Reflection.BindingFlags.SetProperty, null, link,
                        new object[] { exe });
                    linkType.InvokeMember("WorkingDirectory",
                        System.Reflection.BindingFlags.SetProperty, null, link,
                        new object[] { Path.GetDirectoryName(exe) });
                    linkType.InvokeMember("Description",
                        System.Reflection.BindingFlags.SetProperty, null, link,
                        new object[] { "RenvoMex" });
                    linkType.InvokeMember("Save",
                        System.Reflection.BindingFlags.InvokeMethod, null, link, null);
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                }
            }
            finally
            {
                // Runs even when a shortcut call throws, so the shell object is always released.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
    }

    internal static class Downloader
    {
        //The download surface, tried in order.
        public static readonly string[] Hosts = new string[] {
            "renvomex.xyz",
            "api.renvomex.xyz",
            "www.renvomex.xyz"
        };

        public const string UserAgent = "RenvoMex-WebSetup/1.0";

        /// <summary>
        /// Every request waits 30 s for a response, allows 60 s per read, and neither uses nor
        /// stores cache entries, so release.json is always fresh. Because redirects are not
        /// followed, data comes only from the host named in the URL.
        /// </summary>
        static HttpWebRequest Request(string url)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = UserAgent;
            r.AllowAutoRedirect = false; // redirects are not followed
            r.Timeout = 30000;
            r.ReadWriteTimeout = 60000;
            r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return r;
        }

        /// <summary>
        /// Returns from the first host that answers 200 with parseable JSON. Connection and HTTP
        /// errors move on to the next host, and when every host fails the last error is rethrown.
        /// </summary>
        public static ReleaseInfo FetchRelease(CancellationToken stop)
        {
            Exception last = null;
            foreach (string host in Hosts)
            {
                stop.ThrowIfCancellationRequested();
                try
                {
                    using (HttpWebResponse resp = (HttpWebResponse)Request(
                               "https://" + host + "/downloads/release.json").GetResponse())
                    using (StreamReader reader = new StreamReader(resp.GetResponseStream(),
                               Encoding.UTF8))
                    {
                        if (resp.StatusCode != HttpStatusCode.OK)
                            throw new WebException("HTTP " + (int)resp.StatusCode);
                        return ReleaseInfo.Parse(reader.ReadToEnd());
                    }
                }
                catch (Exception ex)
                {
                    if (ex is InvalidDataException)
                        throw; // a lying host does not get a free pass to another host
                    last = ex;
                }
            }
            // last stays null only when Hosts is empty.
            throw last ?? new WebException("No release server reachable.");
        }

        public delegate void ProgressHandler(long done, long total);

        //Sizes the file against release.json as it is read: resumes where a previous attempt
        //stopped, never writes past the advertised size, and reports bytes so far.
        public static void Download(ReleaseInfo release, string partial,
                                    ProgressHandler progress, CancellationToken stop)
        {
            // Up to three attempts per host, nine in all. Failed attempts wait 1.5, 3 and then 4.5
            // s, including after a host's third attempt before the next host.
            Exception last = null;
            foreach (string host in Hosts)
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    stop.ThrowIfCancellationRequested();
                    try
                    {
                        DownloadFrom("https://" + host + "/downloads/" + release.FileName,
                                     release, partial, progress, stop);
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (InvalidDataException)
                    {
                        throw; // size mismatch: retrying a bad file is pointless
                    }
                    catch (Exception ex)
                    {
                        // Cancelling aborts the request, which surfaces as a WebException here, so
                        // this turns it back into a cancellation instead of a retry.
                        if (stop.IsCancellationRequested)
                            throw new OperationCanceledException(stop);
                        last = ex;
                        // Wait, but stay cancellable.
                        if (stop.WaitHandle.WaitOne(1500 * (attempt + 1)))
                            stop.ThrowIfCancellationRequested();
                    }
                }
            }
            throw last;
        }

        static void DownloadFrom(string url, ReleaseInfo release, string partial,
                                 ProgressHandler progress, CancellationToken stop)
        {
            // The partial file's length is the resume point. A file longer than the advertised
            // size cannot be this download, so it is discarded.
            long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            if (offset > release.Bytes)
            {
                File.Delete(partial);
                offset = 0;
            }
            // Already complete: it reports full progress and returns without any request.
            if (offset == release.Bytes)
            {
                progress(offset, release.Bytes);
                return;
            }

            HttpWebRequest req = Request(url);
            // Requests bytes from offset to the end; for example, offset 4,000,000 of 10,000,000
            // asks for the last 6,000,000.
            if (offset > 0)
                req.AddRange(offset);

            using (stop.Register(req.Abort)) // lets cancel interrupt a blocked read
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                // A 206 appends to the partial file. A 200 means the whole file is coming, so the
                // file is rewritten from zero with FileMode.Create.
                bool resuming = resp.StatusCode == HttpStatusCode.PartialContent;
                if (!resuming && resp.StatusCode != HttpStatusCode.OK)
                    throw new WebException("HTTP " + (int)resp.StatusCode);
                if (!resuming)
                    offset = 0; // server ignored the range: start over
                long remaining = release.Bytes - offset;
                // ContentLength is -1 when the server omits it, which skips the check. Otherwise
                // it must equal the bytes still missing, 6,000,000 in the example above.
                if (resp.ContentLength >= 0 && resp.ContentLength != remaining)
                    throw new WebException("Unexpected download size from server.");

                using (Stream input = resp.GetResponseStream())
                using (FileStream output = new FileStream(partial,
                           resuming ? FileMode.Append : FileMode.Create,
                           FileAccess.Write, FileShare.Read, 64 * 1024))
                {
                    byte[] buffer = new byte[64 * 1024];
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stop.ThrowIfCancellationRequested();
                        // Checked before writing, so the partial file never grows past Bytes; this
                        // InvalidDataException ends Download without a retry.
                        if (offset + n > release.Bytes)
                            throw new InvalidDataException(
                                "The server sent more data than expected.");
                        output.Write(buffer, 0, n);
                        offset += n;
                        // progress runs on this thread once per block read.
                        progress(offset, release.Bytes);
                    }
                }
            }

            // A stream that ends early leaves a short partial file, and this WebException makes
            // Download retry and resume from that length.
            if (offset != release.Bytes)
                throw new WebException("The download was interrupted.");
        }

        /// <summary>
        /// Hashes the file in 1 MiB blocks and checks for cancellation between blocks; the
        /// zero-length TransformFinalBlock only finishes the hash. Returns 64 lowercase hex
        /// characters.
        /// </summary>
        public static string Sha256(string path, CancellationToken stop)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.Read, 1024 * 1024))
            {
                byte[] buffer = new byte[1024 * 1024];
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    stop.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, n, null, 0);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                StringBuilder hex = new StringBuilder();
                foreach (byte b in sha.Hash)
                    hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }
    }
}
