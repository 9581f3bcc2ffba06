using System;

namespace AmigaWinLauncher
{
    // A game's art metadata: the page it was matched to and what was found there.
    internal sealed class ArtInfo
    {
        public string Slug { get; set; } = "";            // the game's Lemon Amiga page slug
        public bool Found { get; set; }                   // a Lemon Amiga page for this game was found
        public string MatchedTitle { get; set; } = "";    // the page's title, for the player's own check
        public int Shots { get; set; }                    // Lemon Amiga screenshots
        public DateTime Fetched { get; set; }             // when Found/Shots were fetched; default = never fetched

        /// <summary>
        /// Empty slug yields an empty URL without calling ArtService; the default "" keeps Length
        /// safe.
        /// </summary>
        public string PageUrl { get { return Slug.Length > 0 ? ArtService.PageOf(Slug) : ""; } }
    }
}
