using System;
using System.Collections.Generic;

namespace AmigaWinLauncher
{
    /// <summary>A game's documents as cached in docs.json by DocService.</summary>
    internal sealed class DocInfo
    {
        public DateTime Fetched { get; set; }
        public string Slug { get; set; } = "";
        public List<DocEntry> Docs { get; set; } = new List<DocEntry>();
    }

    /// <summary>One document: a scanned manual (page JPEGs in Folder, assembled into Pdf) or a
    /// text file among the game's own files (FilePath).</summary>
    internal sealed class DocEntry
    {
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
        public bool Scanned { get; set; }
        public int Pages { get; set; }
        public string Folder { get; set; } = "";
        public string Pdf { get; set; } = "";
        public string FilePath { get; set; } = "";

        /// <summary>The doc bar's caption, e.g. "Manual (24 p.)".</summary>
        public string ButtonText { get { return Scanned ? Title + " (" + Pages + " p.)" : Title; } }
    }
}
