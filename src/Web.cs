using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AmigaWinLauncher {
  // Networking helpers for the update/download paths:
  //  * async (no UI freeze)
  //  * explicit TLS 1.1/1.2 for https
  //  * downloads that turn out empty or to be a web page count as failed
  //  * scene.org links are tried on several of its mirrors
  internal static class Web {
    public const string UserAgent = "AmigaWinLauncher/1.16.0";

    static Web() {
      // If the runtime rejects the TLS 1.1/1.2 flags, fall back to TLS 1.0 alone. If that also
      // throws, the default protocol set stays.
      try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
      catch { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls; } catch { } }
      // Requests never wait for a 100-Continue reply before sending a body.
      ServicePointManager.Expect100Continue = false;
    }

    // Windows Vista and earlier: https is not even tried there.
    public static bool IsOldWindows {
      // Major below 6 is XP and earlier; 6.0 is Vista. For example, 6.1 (Windows 7) counts as new.
      get { return Environment.OSVersion.Version.Major < 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 0); }
    }

    public static bool SecureAvailable() {
      // The answer is cached after the first call, so only that first call can block for up to the
      // 8 s timeout.
      if (secure.HasValue) return secure.Value;
      if (IsOldWindows) { secure = false; return secure.Value; }
      try {
        HttpWebRequest req = (HttpWebRequest) WebRequest.Create("https://www.winuae.net/");
        req.Method = "HEAD"; req.Timeout = 8000; req.UserAgent = UserAgent;
        using (req.GetResponse()) { }
        secure = true;
      } catch (WebException we) when (we.Response != null) { secure = true; /* any HTTP answer, error status included, proves the https stack works */ }
      catch { secure = false; }
      return secure.Value;
    }
    private static bool? secure;

    private static HttpWebRequest Make(string url, int timeout) {
      HttpWebRequest req = (HttpWebRequest) WebRequest.Create(url);
      req.UserAgent = UserAgent;
      req.Timeout = timeout;
      req.ReadWriteTimeout = timeout;
      req.AllowAutoRedirect = true;
      req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
      return req;
    }

    // UTF-8 text; null on any failure (offline, 404, TLS, ...)
    public static Task<string> GetStringAsync(string url, CancellationToken ct = default(CancellationToken)) {
      return TaskEx.Run(() => {
        ct.ThrowIfCancellationRequested();
        try {
          HttpWebRequest req = Make(url, 20000);
          // Cancelling aborts the request, which makes the pending call throw. The catch filter
          // then lets that exception through, so a cancelled fetch throws instead of returning
          // null.
          using (CancellationTokenRegistration reg = ct.Register(req.Abort))
          using (HttpWebResponse resp = (HttpWebResponse) req.GetResponse())
          using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
        } catch when (!ct.IsCancellationRequested) { return null; }
      });
    }

    public static Task DownloadAsync(string url, string file, Action<long, long> progress, CancellationToken ct = default(CancellationToken)) {
      return TaskEx.Run(() => {
        HttpWebRequest req = Make(url, 60000);
        using (CancellationTokenRegistration reg = ct.Register(req.Abort))
        using (HttpWebResponse resp = (HttpWebResponse) req.GetResponse()) {
          // An unknown length (-1) is reported as total 0, so progress receivers must accept 0.
          long total = resp.ContentLength > 0 ? resp.ContentLength : 0;
          long done = 0;
          using (Stream src = resp.GetResponseStream())
          using (FileStream dst = File.Create(file)) {
            byte[] buf = new byte[65536];
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0) {
              ct.ThrowIfCancellationRequested();
              dst.Write(buf, 0, n);
              done += n;
              if (progress != null) progress(done, total);
            }
          }
        }
      });
    }

    // True if the start of the file looks like a web page rather than the expected binary.
    private static bool LooksLikeWebPage(string file) {
      try {
        byte[] head = new byte[512];
        int r;
        using (FileStream fs = File.OpenRead(file)) r = fs.Read(head, 0, head.Length);
        // Only the first 512 bytes are read. A file that cannot be read counts as not a web page.
        string s = Encoding.ASCII.GetString(head, 0, r).TrimStart('\uFEFF', ' ', '\r', '\n', '\t').ToLowerInvariant();
        return s.StartsWith("<!doctype html") || s.StartsWith("<html") || (s.StartsWith("<") && s.Contains("<head"));
      } catch { return false; }
    }

    // like TryDownloadAsync, but scene.org links are tried on several of its mirrors
    public static async Task<bool> TryDownloadAnyAsync(string url, string file) {
      // Group 1 is the path after view/, get/ or get:name/. For example, ".../view/demos/x.lha"
      // gives "demos/x.lha".
      Match m = Regex.Match(url, @"^https?://files\.scene\.org/(?:view|get(?::[a-z\-]+)?)/(.+)$", RegexOptions.IgnoreCase);
      if (!m.Success) return await TryDownloadAsync(url, file).ConfigureAwait(false);
      // the NL and DE https mirrors first, then the plain `/get`
      string[] urls = { "https://files.scene.org/get:nl-https/" + m.Groups[1].Value,
                        "https://files.scene.org/get:de-https/" + m.Groups[1].Value,
                        "https://files.scene.org/get/" + m.Groups[1].Value };
      // Every attempt writes the same file, and the first accepted download ends the loop.
      foreach (string u in urls) if (await TryDownloadAsync(u, file).ConfigureAwait(false)) return true;
      return false;
    }

    // true only if something real was downloaded (non-empty and not a web 404 page)
    public static async Task<bool> TryDownloadAsync(string url, string file, CancellationToken ct = default(CancellationToken)) {
      // OperationCanceledException is passed on, as is any failure once ct is cancelled (the aborted
      // request's web error); every other failure becomes false.
      try {
        await DownloadAsync(url, file, null, ct).ConfigureAwait(false);
        // Files of 100 bytes or less are treated as error replies and deleted.
        if (new FileInfo(file).Length <= 100 || LooksLikeWebPage(file)) { try { File.Delete(file); } catch { } return false; }
        return true;
      } catch (OperationCanceledException) { throw; } catch { ct.ThrowIfCancellationRequested(); return false; }
    }
  }
}
