/*
 * Handles three form events: Windows appearance changes, the closing of the form, and key presses.
 * Closing asks for confirmation while a game runs, then quits the session, stops the music,
 * disposes navigation, saves the window and stores the metadata cache. Keys trigger shortcuts or
 * pass typed letters to the search box.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AmigaWinLauncher
{
    internal sealed partial class MainForm : Form
    {
        void SystemLookChanged(object sender, UserPreferenceChangedEventArgs e)
        {
                // Only colour, general and visual-style changes count as a look change.
                bool look = e.Category == UserPreferenceCategory.Color
                            || e.Category == UserPreferenceCategory.General
                            || e.Category == UserPreferenceCategory.VisualStyle;
                // BeginInvoke needs a window handle, so IsHandleCreated is checked first; the
                // status update is then queued onto the form's thread.
                if (look && Ui.DesktopChanged() && IsHandleCreated)
                    BeginInvoke(new Action(() => SetStatus("Windows' colours changed - the launcher uses them from its next start (Look -> the same look again restarts it now).", Text2)));
        }

        void MainFormClosing(object sender, FormClosingEventArgs e)
        {
                if (session != null && session.Running)
                {
                    DialogResult r = MessageBox.Show(DialogOwner, "A game is still running. Close it and quit?",
                        Text, MessageBoxButtons.YesNo);
                    // Answering No cancels the close and skips all cleanup below.
                    if (r != DialogResult.Yes) { e.Cancel = true; return; }
                }
                // Quit is called on any session, running or not.
                if (session != null) session.Quit();
                ModPlayer.Stop(); nav.Dispose(); RememberWindow(); GameMeta.SaveCache(settings);
        }

        void MainFormKeyDown(object sender, KeyEventArgs e)
        {
                if (e.KeyCode == Keys.F11) { OpenBigPicture(); e.Handled = true; return; }
                if (e.KeyCode == Keys.F1) { ShowAbout(0); e.Handled = true; return; }
                if (e.Control && e.KeyCode == Keys.R) { PlayRandom(null); e.SuppressKeyPress = true; return; }
                // Ctrl+D with nothing selected falls through to the later checks.
                if (e.Control && e.KeyCode == Keys.D) { LibraryEntry selected = gameList.SelectedItem as LibraryEntry; if (selected != null) { ToggleFavourite(selected); e.SuppressKeyPress = true; return; } }
                if (e.KeyCode == Keys.Escape && searchBox.Text.Length > 0) { searchBox.Text = ""; e.Handled = true; return; }
                // A letter typed outside the search box or a combo box is appended there: Shift+K
                // adds "K", plain K adds "k".
                if (!searchBox.Focused && !e.Control && !e.Alt && e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z
                    && !(ActiveControl is ComboBox))
                { searchBox.Focus(); searchBox.Text += e.Shift ? e.KeyCode.ToString() : e.KeyCode.ToString().ToLowerInvariant(); searchBox.SelectionStart = searchBox.Text.Length; e.SuppressKeyPress = true; }
        }
    }
}
