/*
 * Keeps a local game folder in step with a patch server and then launches the game. The
 * constructor starts RunUpdate on a background thread. RunUpdate downloads a signed file list and
 * refuses it if the signature fails or if its issue number is older than the one stored locally.
 * It then deletes unlisted .dll, .exe and .asi files and decides for each file whether it is
 * current, using a size/time hash cache or a fresh SHA-256. Four worker threads fetch the stale
 * files from a shared queue, verify them and swap them into place. Progress reaches the UI only
 * through SetStatus, and once every file succeeds OnPlay can start the game with the server's IPv4
 * address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// TalriTec indító program: csatlakozik a patch szerverhez (port 44480), ellenőrzi a
/// fájllista aláírását, fájlonként ellenőrzi a hash-eket, gzip-pel letölti a
/// hiányzókat, végén elindítja a játékot.
/// </summary>
public class CyteRa : Form
{
    // ---------- Konfiguráció ----------
    const string DefaultHost = "patchhost.example";
    const int PatchPort = 44480;
    /// <summary>
    /// Passed to the game as its /p argument in OnPlay; patch traffic uses PatchPort instead.
    /// </summary>
    const int GamePort = 44406;
    // A manifest aláírásának ellenőrzéséhez használt publikus kulcs.
    const string ManifestPublicKey = "<RSAKeyValue><Modulus>ulQR5G5WU5GMkFn7O5SdzY01j7MBu93vC7HHiWjprzKfHRVHjwzVGXTbkQXfTTAR8Ft6K20BSszTd9kxR5DPOHt+20ep92G7vj5qEAVU0q3j179guBE23P5k/AdJYb7azoYS3jXojvZy9TCzbsI5PjJUc8t8vhWD3R99vnuftF76GwUwpkvPWIk2AxT5C6s0rxRHVk8BTMa4CUsJKfFn/QeV3WfUGjwcNYS+U7i6k4obaax/1F3PriBRBPyAGoaMKYSleomCV7vHPOxZwB0dDKUrl1DtYwkgggKdaPHV2HlRD4OYrrMsa0qmFpiUqhHB/jSmy7M84ooQ9UYcsahwHkuK+n5PUhyPzmnVhXJozWr7+101iwdOuCimWsebU3B0m9esfu45SX57SdyTcmr+yMyCR7XStfMPLs9b0VanjWL2DiDlQtb0FWrro/KN3Yby1a77V6Iuw1v9sqkJNv8LCDW6fHGRVNw0+YnMiZiRCVYKcOkS959GGTsyvNSAqbHX</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// Set once in the constructor and read by both RunUpdate, for the patch URL, and OnPlay, where
    /// it is resolved to an IPv4 address.
    /// </summary>
    string host;

    // ---------- Lokális útvonalak ----------
    readonly string baseDir;
    /// <summary>
    /// Root of everything the patcher writes, deletes or launches; SafeLocalPath rejects any
    /// manifest path that resolves outside it.
    /// </summary>
    readonly string gameDir;

    [STAThread]
    public static void Main()
    {
        // The limit is set above the four download workers so their requests to the same host do
        // not queue behind each other.
        ServicePointManager.DefaultConnectionLimit = 16; // több párhuzamos letöltéshez
        Application.EnableVisualStyles();
        Application.Run(new CyteRa());
    }

    readonly Label status = new Label();
    readonly ProgressBar progress = new ProgressBar();
    readonly Button playButton = new Button();

    public CyteRa()
    {
        baseDir = AppDomain.CurrentDomain.BaseDirectory;
        gameDir = Path.Combine(baseDir, "MuS6Game");
        host = DefaultHost;
        // opcionális felülírás: egy server.txt fájlba írt host felülírja az alapot
        string serverFile = Path.Combine(baseDir, "server.txt");
        // A missing file, or one holding only whitespace, leaves the default host in place.
        if (File.Exists(serverFile))
        {
            string h = File.ReadAllText(serverFile).Trim();
            if (h.Length > 0) host = h;
        }

        Text = "TalriTec Patcher";
        ClientSize = new Size(460, 150);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(24, 22, 28);
        ForeColor = Color.Gainsboro;

        status.SetBounds(16, 16, 428, 40);
        status.Text = "Kapcsolódás a szerverhez...";
        progress.SetBounds(16, 60, 428, 22);
        playButton.SetBounds(150, 98, 160, 36);
        playButton.Text = "Játék indítása";
        playButton.Enabled = false;
        playButton.BackColor = Color.FromArgb(120, 30, 30);
        playButton.ForeColor = Color.White;
        playButton.FlatStyle = FlatStyle.Flat;
        playButton.Click += OnPlay;
        Controls.Add(status);
        Controls.Add(progress);
        Controls.Add(playButton);

        // Updating runs off the UI thread so the window stays responsive; the play button stays
        // disabled until the update finishes without error.
        new Thread(RunUpdate) { IsBackground = true }.Start();
    }

    // ---------- Felület ----------
    void SetStatus(string text, int percent)
    {
        // Called from worker threads, so the control update is posted to the UI thread; the
        // percent is clamped, so a value like 130 shows as a full bar.
        BeginInvoke((MethodInvoker)delegate
        {
            status.Text = text;
            progress.Value = Math.Max(0, Math.Min(100, percent));
        });
    }

    // ---------- Frissítés ----------
    void RunUpdate()
    {
        try
        {
            string baseUrl = "http://" + host + ":" + PatchPort + "/";
            WebClient wc = new WebClient();

            // The signature is checked over the exact downloaded bytes before any parsing, so
            // nothing in an unverified list is acted on.
            byte[] manifestRaw = wc.DownloadData(baseUrl + "manifest.json");
            // The signature file holds Base64 text; trimming drops a trailing newline that would
            // otherwise break decoding.
            string signatureText = Encoding.ASCII.GetString(wc.DownloadData(baseUrl + "manifest.sig")).Trim();
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(ManifestPublicKey);
                if (!rsa.VerifyData(manifestRaw, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signatureText)))
                    throw new IOException("A letöltött fájllista nem hiteles. A játék nem frissül.");
            }
            string manifestSrc = Encoding.UTF8.GetString(manifestRaw);
            JavaScriptSerializer json = new JavaScriptSerializer();
            json.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> manifest = (Dictionary<string, object>)json.DeserializeObject(manifestSrc);
            object[] files = (object[])manifest["files"];
            Directory.CreateDirectory(gameDir);
            // A list without an issued field counts as 0, which is refused once any higher number
            // has been stored.
            long issued = manifest.ContainsKey("issued") ? Convert.ToInt64(manifest["issued"]) : 0;
            string issueMarker = Path.Combine(gameDir, ".patchstate");
            long lastIssued = 0;
            if (File.Exists(issueMarker))
            {
                // An unreadable marker leaves lastIssued at 0, so any list is then accepted.
                long.TryParse(File.ReadAllText(issueMarker).Trim(), out lastIssued);
            }
            // Equal numbers pass, so running again against the same list works; the marker is
            // written before downloading, so a later failure still keeps the newer number.
            if (issued < lastIssued)
                throw new IOException("A szerver régebbi fájllistát küldött. A játék nem frissül.");
            File.WriteAllText(issueMarker, issued.ToString());

            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> e in files)
            {
                // Manifest paths use forward slashes; normalising them lets the case-insensitive
                // lookup match the relative names built from the disk scan below.
                keep.Add(((string)e["p"]).Replace('/', Path.DirectorySeparatorChar));
            }
            // a szerver fájllistájában nem szereplő .dll/.exe/.asi fájlok törlése
            foreach (string path in Directory.GetFiles(gameDir, "*.*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // Strips the full game folder prefix and the leading separator, turning
                // gameDir\plugins\x.dll into plugins\x.dll for comparison with keep.
                string relName = path.Substring(Path.GetFullPath(gameDir).Length).TrimStart(Path.DirectorySeparatorChar);
                if ((ext == ".dll" || ext == ".exe" || ext == ".asi")
                    && !keep.Contains(relName))
                {
                    File.Delete(path);
                }
            }

            string cachePath = Path.Combine(gameDir, ".patchcache");
            // Entries are keyed by path, length and last-write ticks, so any change to a file's
            // size or timestamp makes its old entry miss.
            Dictionary<string, string> cache = LoadCache(cachePath);
            // Only files confirmed in this run are copied here, so entries for removed or changed
            // files drop out when the cache is saved.
            Dictionary<string, string> newCache = new Dictionary<string, string>();

            // Mit kell letöltenünk
            List<Dictionary<string, object>> missing = new List<Dictionary<string, object>>();
            long totalBytes = 0;
            int checkCounter = 0;
            foreach (Dictionary<string, object> e in files)
            {
                string rel = (string)e["p"];
                long size = Convert.ToInt64(e["s"]);
                string hash = (string)e["h"];
                string local = SafeLocalPath(rel);
                checkCounter++;
                // Progress is reported every 200 files; with 1000 files, reaching 400 shows 40
                // percent.
                if (checkCounter % 200 == 0)
                    SetStatus("Fájlok ellenőrzése... " + checkCounter + " / " + files.Length,
                              (int)((long)checkCounter * 100 / files.Length));
                // Paths that would land outside the game folder are skipped and never queued; the
                // workers rely on this and do not check SafeLocalPath for null.
                if (local == null) continue;

                if (File.Exists(local))
                {
                    FileInfo fi = new FileInfo(local);
                    string cacheKey = rel + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                    string cachedHash;
                    // Fast path: a matching size plus a cached hash equal to the manifest's hash
                    // skips reading the file.
                    if (fi.Length == size && cache.TryGetValue(cacheKey, out cachedHash) && cachedHash == hash)
                    {
                        newCache[cacheKey] = hash; // változatlan, gyorsan olvasható
                        continue;
                    }
                    else if (fi.Length == size && Sha256(local) == hash)
                    {
                        newCache[cacheKey] = hash;
                        continue;
                    }
                }
                // Files that are absent, differently sized or mismatched are queued, and their
                // manifest size is added to the total used for download progress.
                missing.Add(e);
                totalBytes += size;
            }

            // Letöltés (gzip-pel, fájlonként) négy szálon, közös sorból.
            // Fájlonként legfeljebb 3 próbálkozás; hiba esetén a többi szál sem vesz fel új munkát.
            long doneBytes = 0;
            int doneCount = 0;
            string failure = null;
            Queue<Dictionary<string, object>> queue = new Queue<Dictionary<string, object>>(missing);

            object sync = new object();
            List<Thread> workers = new List<Thread>();
            for (int w = 0; w < 4; w++)
            {
                Thread t = new Thread(delegate ()
                {
                    while (true)
                    {
                        Dictionary<string, object> e;
                        lock (sync)
                        {
                            // Once any worker records a failure, the others stop taking new items,
                            // though downloads already in progress still finish.
                            if (queue.Count == 0 || failure != null) return;
                            e = queue.Dequeue();
                        }
                        string rel = (string)e["p"];
                        string hash = (string)e["h"];
                        string local = SafeLocalPath(rel);
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(local));
                            // Downloading to a side file means the existing copy is only replaced
                            // after the new one passes its hash check.
                            string target = local + ".download";
                            bool success = false;
                            // A WebException pauses one second and retries, and a hash mismatch
                            // retries at once. Any other exception, such as the size limit in
                            // DownloadGzip, leaves the loop and fails the whole run.
                            for (int attempt = 0; attempt < 3 && !success; attempt++)
                            {
                                try
                                {
                                    // The path is escaped as a whole and then its slashes are
                                    // restored, so the folder structure survives in the URL while
                                    // spaces and similar characters are encoded.
                                    DownloadGzip(baseUrl + "f/" + Uri.EscapeDataString(rel).Replace("%2F", "/"),
                                        target, Convert.ToInt64(e["s"]));
                                    success = Sha256(target) == hash;
                                }
                                catch (WebException) { Thread.Sleep(1000); }
                            }
                            if (!success) throw new IOException("Hibás letöltés: " + rel);
                            // File.Move does not overwrite, so the old copy is removed first.
                            if (File.Exists(local)) File.Delete(local);
                            File.Move(target, local);
                            FileInfo fi = new FileInfo(local);
                            lock (sync)
                            {
                                // Written under the lock because all workers share the dictionary;
                                // the key uses the moved file's real timestamp so the next run's
                                // fast path matches.
                                newCache[rel + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks] = hash;
                                doneBytes += Convert.ToInt64(e["s"]);
                                doneCount++;
                                // Updates every 20 files and on the last one; for example, 10 MB
                                // done of 50 MB shows 20 percent, and the zero check covers queued
                                // files whose sizes are all 0.
                                if (doneCount % 20 == 0 || doneCount == missing.Count)
                                    SetStatus("Letöltés " + doneCount + " / " + missing.Count + " ("
                                        + (doneBytes / (1024 * 1024)) + " / " + (totalBytes / (1024 * 1024)) + " MB)",
                                        totalBytes == 0 ? 100 : (int)(doneBytes * 100 / totalBytes));
                            }
                        }
                        catch (Exception ex)
                        {
                            // If several workers fail, only the latest message survives; it is
                            // rethrown after all threads are joined.
                            lock (sync) { failure = ex.Message; }
                        }
                    }
                });
                t.IsBackground = true;
                t.Start();
                workers.Add(t);
            }
            foreach (Thread t in workers) t.Join();
            if (failure != null)
            {
                // The cache is saved even on failure so that files already fetched are not
                // rehashed next time.
                SaveCache(cachePath, newCache);
                throw new IOException(failure);
            }
            SaveCache(cachePath, newCache);

            SetStatus("A játék naprakész. Jó játékot!", 100);
            // Reached only when every step succeeds; any exception lands in the catch below and
            // leaves the button disabled.
            BeginInvoke((MethodInvoker)delegate { playButton.Enabled = true; });
        }
        catch (Exception ex)
        {
            SetStatus("Hiba: " + ex.Message + "\r\nPróbáld újra később.", 0);
        }
    }

    // Útvonal-biztonság: csak a MuS6Game mappa alá íródhat
    string SafeLocalPath(string rel)
    {
        // GetFullPath resolves .. segments, so a path like ../x ends up outside the root and
        // yields null.
        string path = Path.GetFullPath(Path.Combine(gameDir, rel.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling folder whose name begins with the same letters
        // from passing the prefix test.
        string root = Path.GetFullPath(gameDir) + Path.DirectorySeparatorChar;
        return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    static void DownloadGzip(string url, string target, long maxBytes)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        // Decompression happens inside the response stream, so the byte count below is of
        // decompressed data and is compared with the manifest's uncompressed size.
        req.AutomaticDecompression = DecompressionMethods.GZip;
        req.Timeout = 60000;
        req.ReadWriteTimeout = 120000;
        using (WebResponse resp = req.GetResponse())
        using (Stream inp = resp.GetResponseStream())
        using (FileStream outp = File.Create(target))
        {
            byte[] buf = new byte[81920];
            long total = 0;
            int n;
            while ((n = inp.Read(buf, 0, buf.Length)) > 0)
            {
                total += n;
                // Stops as soon as the stream exceeds the expected size; a short file is not
                // rejected here but fails the hash check afterwards.
                if (total > maxBytes) throw new IOException("Túl nagy letöltés.");
                outp.Write(buf, 0, n);
            }
        }
    }

    static string Sha256(string file)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", string.Empty).ToLowerInvariant();
    }

    // Formátum soronként: "relatív_útvonal|méret|utolsó módosítás ticks<TAB>hash".
    static Dictionary<string, string> LoadCache(string file)
    {
        Dictionary<string, string> cache = new Dictionary<string, string>();
        if (!File.Exists(file)) return cache;
        foreach (string line in File.ReadAllLines(file))
        {
            // The last tab separates key from hash; lines without one, or starting with one, are
            // ignored, and a repeated key keeps its later hash.
            int idx = line.LastIndexOf('\t');
            if (idx > 0) cache[line.Substring(0, idx)] = line.Substring(idx + 1);
        }
        return cache;
    }

    static void SaveCache(string file, Dictionary<string, string> cache)
    {
        List<string> lines = new List<string>();
        foreach (KeyValuePair<string, string> e in cache) lines.Add(e.Key + "\t" + e.Value);
        // Rewrites the whole file, replacing the previous cache.
        File.WriteAllLines(file, lines.ToArray());
    }

    // ---------- Indítás ----------
    void OnPlay(object sender, EventArgs e)
    {
        try
        {
            string player = Path.Combine(gameDir, "Main.exe");
            IPAddress serverIp;
            // A literal address is used as written; otherwise the first IPv4 result of the DNS
            // lookup is taken, and a name with only IPv6 results leaves serverIp null.
            if (!IPAddress.TryParse(host, out serverIp))
                foreach (IPAddress address in Dns.GetHostAddresses(host))
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) { serverIp = address; break; }
            if (serverIp == null)
                throw new IOException("A szerver címe nem található.");
            ProcessStartInfo psi = new ProcessStartInfo(player,
                "connect /u" + serverIp + " /p" + GamePort);
            psi.WorkingDirectory = gameDir;
            Process.Start(psi);
            // Closing the only form ends Application.Run, so the patcher exits after launching the
            // game.
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("A játék nem indult el: " + ex.Message, "TalriTec");
        }
    }
}
