using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    // Looks at the itch.io page, at most once every 20 hours, for a newer build of the launcher.
    // It only reports what it finds; nothing is downloaded or replaced. The version is read out of
    // the names of the zip files listed on the page.
    internal static class UpdateCheck
    {
        public const string Page = "https://zendevia.itch.io/amigawinlauncher";

        public static Version This => typeof(UpdateCheck).Assembly.GetName().Version ?? new Version(0, 0);

        static Version Trim(Version v) => new Version(v.Major, v.Minor, Math.Max(0, v.Build));

        // The newest version named on the page, or null if the page could not be fetched or names none.
        public static async Task<Version> NewestAsync(CancellationToken ct = default(CancellationToken))
        {
            string html = await Web.GetStringAsync(Page, ct);
            if (html == null) return null;
            Version best = null;
            // Matches names such as "AmigaWinLauncher-1.4.2.zip", with two to four numeric parts.
            foreach (Match m in Regex.Matches(html, @"AmigaWinLauncher-(\d+(?:\.\d+){1,3})\.zip",
                                              RegexOptions.IgnoreCase))
            {
                Version v;
                // The highest version wins, whatever its order on the page.
                if (Version.TryParse(m.Groups[1].Value, out v) && (best == null || v > best)) best = v;
            }
            return best;
        }

        // Looks, unless forced, only when enabled and not within the last 20 hours; otherwise
        // answers from what the settings already know. true only on a newer build.
        public static async Task<bool> RunAsync(AppSettings s, bool force = false)
        {
            // Within 20 hours of the last look, or with checks turned off, the answer comes from
            // the stored version alone.
            if (!force && (!s.CheckUpdates || DateTime.Now - s.LastUpdateCheck < TimeSpan.FromHours(20)))
                return IsNewer(s.LatestVersion);
            try
            {
                Version newest = await NewestAsync();
                // An unreachable page leaves the time of the last check unchanged, so the next
                // start tries again.
                if (newest == null) return IsNewer(s.LatestVersion);
                s.LastUpdateCheck = DateTime.Now;
                // Only a version newer than this build is stored. The empty string makes IsNewer
                // false, so the notice clears once this build catches up.
                s.LatestVersion = newest > Trim(This) ? Show(newest) : "";
                Log.Write("update check: newest on itch.io " + Show(newest) + ", this is " + Show(This));
            }
            catch (Exception e) { Log.Write("update check failed: " + e.Message); }
            return IsNewer(s.LatestVersion);
        }

        public static bool IsNewer(string version) =>
            Version.TryParse(version ?? "", out Version v) && v > Trim(This);

        /// <summary>
        /// A zero or missing build is left out: 1.4.0 shows as "1.4".
        /// </summary>
        public static string Show(Version v) => v.Build <= 0
            ? v.Major + "." + v.Minor : v.Major + "." + v.Minor + "." + v.Build;
    }
}
