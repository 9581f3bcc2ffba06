using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace AmigaWinLauncher
{
    // UiFont — one place that picks the UI and mono typefaces.
    //
    // The installed families are read once per process. Each role takes the
    // first installed family from its list and falls back to Tahoma. A role
    // uses FontStyle.Bold only when it had to fall back to a family without
    // its own semibold weight.
    internal static class UiFont
    {
        /// <summary>
        /// Must stay the first field: static initializers run in textual order, and every Pick
        /// below reads this set.
        /// </summary>
        private static readonly HashSet<string> installed = Installed();
        public static readonly string BodyFace = Pick("Segoe UI", "Tahoma");
        public static readonly string StrongFace = Pick("Segoe UI Semibold", "Segoe UI", "Tahoma");
        private static readonly bool strongIsBold = !installed.Contains("Segoe UI Semibold");
        public static readonly string DisplayFace = Pick("Bahnschrift SemiBold", "Bahnschrift", "Segoe UI Semibold", "Segoe UI", "Tahoma");
        /// <summary>
        /// Segoe UI Semibold is not listed here, so it stays Regular like Bahnschrift SemiBold.
        /// </summary>
        private static readonly bool displayIsBold = DisplayFace == "Bahnschrift" || DisplayFace == "Segoe UI" || DisplayFace == "Tahoma";
        /// <summary>
        /// With none of these installed this also gets Tahoma, which is not monospaced.
        /// </summary>
        public static readonly string MonoFace = Pick("Cascadia Mono", "Consolas", "Lucida Console", "Courier New");

        static HashSet<string> Installed()
        {
            // If enumeration throws, the empty set makes every Pick return Tahoma. Matching
            // ignores case.
            try { using (var f = new System.Drawing.Text.InstalledFontCollection()) return new HashSet<string>(f.Families.Select(x => x.Name), StringComparer.OrdinalIgnoreCase); }
            catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        }

        static string Pick(params string[] names)
        {
            return names.FirstOrDefault(installed.Contains) ?? "Tahoma";
        }

        /// <summary>
        /// Each call makes a new Font, which the caller owns and should dispose.
        /// </summary>
        public static Font Text(float size, GraphicsUnit unit = GraphicsUnit.Point)
        {
            return new Font(BodyFace, size, FontStyle.Regular, unit);
        }

        public static Font Strong(float size, GraphicsUnit unit = GraphicsUnit.Point)
        {
            return new Font(StrongFace, size, strongIsBold ? FontStyle.Bold : FontStyle.Regular, unit);
        }

        public static Font Display(float size, GraphicsUnit unit = GraphicsUnit.Point)
        {
            return new Font(DisplayFace, size, displayIsBold ? FontStyle.Bold : FontStyle.Regular, unit);
        }

        public static Font Mono(float size, GraphicsUnit unit = GraphicsUnit.Point)
        {
            return new Font(MonoFace, size, FontStyle.Regular, unit);
        }
    }
}
