/*
 * Shows a modal dialog for one game where the user picks a rating of zero to five stars and edits
 * a free-text note, both loaded from the settings first. The star labels and the "no rating" link
 * only change the rating field and redraw through ShowStars. Nothing is written until Save, which
 * stores both values under the game's title key, drops empty ones, saves the settings and closes
 * with OK. Cancel or Escape closes without touching the settings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AmigaWinLauncher {
    /// <summary>
    /// My own rating (five stars) and a note for one game - things to remember about
    /// it, such as passwords or level codes. Saved with the settings.
    /// </summary>
    internal sealed class NotesForm : Form {
        /// <summary>
        /// Current rating, where 0 means unrated; star clicks change it, and ShowStars and Save
        /// read it.
        /// </summary>
        private int rating;
        private readonly TextBox notes = new TextBox();
        private readonly Label[] stars = new Label[5];

        public NotesForm(AppSettings s, string title) {
            Text = "My rating and notes - " + title;
            BackColor = Ui.Blue;
            ForeColor = Ui.White;
            Font = UiFont.Text(9.75f, System.Drawing.GraphicsUnit.Point);
            Cursor = AmigaUi.Pointer;
            ClientSize = new Size(560, 400);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            rating = s.RatingOf(title);

            Controls.Add(new Label
            {
                Text = title, Font = UiFont.Strong(12f, System.Drawing.GraphicsUnit.Point), ForeColor = Ui.Orange,
                AutoSize = true, Location = new Point(16, 12), UseMnemonic = false
            });

            // --- stars --------------------------------------------------------------
            Controls.Add(new Label { Text = "My rating:", AutoSize = true, ForeColor = Ui.Grey, Location = new Point(16, 52) });
            for (int i = 0; i < 5; i++) {
                // Copied on each pass because the loop variable i is shared by all the closures;
                // capturing i directly would make every star see 5 once the loop ends.
                int value = i + 1;
                stars[i] = new Label
                {
                    AutoSize = true, Font = UiFont.Text(18f, System.Drawing.GraphicsUnit.Point), ForeColor = Ui.Orange,
                    Location = new Point(96 + i * 30, 42), Cursor = Cursors.Hand
                };
                // Clicking the star equal to the current rating clears it: with rating 3, star 3
                // gives 0 and star 5 gives 5.
                stars[i].Click += (_, __) => { rating = (rating == value) ? 0 : value; ShowStars(); };
                Controls.Add(stars[i]);
            }
            var clear = new LinkLabel
            {
                Text = "no rating", AutoSize = true, LinkColor = Ui.Grey, ActiveLinkColor = Ui.White, Location = new Point(260, 52)
            };
            clear.LinkClicked += (_, __) => { rating = 0; ShowStars(); };
            Controls.Add(clear);
            // Draws the stars for the loaded rating, since the labels have no text until ShowStars
            // runs.
            ShowStars();

            // --- note ---------------------------------------------------------------
            Controls.Add(new Label
            {
                Text = "My notes (passwords, level codes, where I got to ...):",
                AutoSize = true, ForeColor = Ui.Grey, Location = new Point(16, 92)
            });
            notes.Multiline = true; notes.AcceptsReturn = true; notes.ScrollBars = ScrollBars.Vertical;
            notes.BackColor = Ui.DarkBlue; notes.ForeColor = Ui.White; notes.BorderStyle = BorderStyle.FixedSingle;
            notes.Font = UiFont.Mono(10f, System.Drawing.GraphicsUnit.Point);
            notes.Bounds = new Rectangle(16, 114, 528, 220);
            // Line breaks are first folded to LF and then all turned into CRLF, so the multiline
            // box shows them, and existing CRLF pairs do not become CR CR LF.
            notes.Text = s.NotesOf(title).Replace("\r\n", "\n").Replace("\n", "\r\n");
            Controls.Add(notes);

            var save = new Button { Text = "Save", Width = 110, Height = 34, BackColor = Ui.Orange, Location = new Point(316, 350) };
            AmigaUi.StyleButton(save, false);
            save.Click += (_, __) => {
                string key = LibraryEntry.TitleKey(title);
                // Either dictionary may still be null in the settings, so it is created before
                // anything is written to it.
                s.Ratings = s.Ratings ?? new System.Collections.Generic.Dictionary<string, int>();
                s.GameNotes = s.GameNotes ?? new System.Collections.Generic.Dictionary<string, string>();
                // A zero rating, or a note that is empty after trimming, removes the key instead
                // of storing an empty value.
                if (rating > 0) s.Ratings[key] = rating; else s.Ratings.Remove(key);
                string note = notes.Text.Trim();
                if (note.Length > 0) s.GameNotes[key] = note; else s.GameNotes.Remove(key);
                s.Save();
                // Setting DialogResult closes the form when it is shown modally.
                DialogResult = DialogResult.OK;
            };
            var cancel = new Button { Text = "Cancel", Width = 110, Height = 34, BackColor = Ui.Blue, Location = new Point(434, 350) };
            AmigaUi.StyleButton(cancel, false);
            cancel.Click += (_, __) => DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { save, cancel });
            CancelButton = cancel;
        }

        private void ShowStars() {
            // Fills the first stars up to the rating: rating 3 gives three filled stars and two
            // hollow ones.
            for (int i = 0; i < 5; i++) stars[i].Text = (i < rating) ? "★" : "☆";
        }
    }
}
