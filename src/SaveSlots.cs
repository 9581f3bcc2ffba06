/*
 * Keeps up to five save states per game in a "states" folder under the game's work directory, each
 * slot a slotN.uss state file with an optional slotN.png picture beside it. Keep files the
 * _exit.uss state left on leave into a chosen slot, replacing whatever was there. SlotTile draws
 * one slot from those files. SaveDialog shows the exit picture and five tiles, and lets the player
 * pick a slot by mouse, arrow keys or Enter; it asks before replacing a filled slot. SaveDialog
 * only records the pick in ChosenSlot and moves no files itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AmigaWinLauncher;

/// <summary>Five save-state slots per game, filled from WinUAE on the way out.</summary>
internal static class SaveSlots
{
    /// <summary>
    /// Slots are numbered 1 through Count; the dialog clamps its suggestion to that range and wraps
    /// its keyboard selection within it.
    /// </summary>
    public const int Count = 5;

    public static string Dir(string workDir) => Path.Combine(workDir, "states");
    public static string StateFile(string workDir, int slot) => Path.Combine(Dir(workDir), $"slot{slot}.uss");
    public static string ShotFile(string workDir, int slot) => Path.Combine(Dir(workDir), $"slot{slot}.png");
    /// <summary>
    /// Keep moves this file into a slot rather than copying it, so once kept it no longer exists
    /// and a second Keep does nothing.
    /// </summary>
    public static string ExitFile(string workDir) => Path.Combine(Dir(workDir), "_exit.uss");

    public static bool Has(string workDir, int slot) => File.Exists(StateFile(workDir, slot));

    public static DateTime When(string workDir, int slot) => File.GetLastWriteTime(StateFile(workDir, slot));

    /// <summary>Keeps the state WinUAE left on leave in the chosen slot, with whatever picture was taken.</summary>
    public static void Keep(string workDir, int slot, Image? shot)
    {
        var exit = ExitFile(workDir);
        // With no exit state there is nothing to keep, and the slot's existing state and picture
        // are left exactly as they were.
        if (!File.Exists(exit))
            return;
        Compat.MoveOverwrite(exit, StateFile(workDir, slot));
        var png = ShotFile(workDir, slot);
        // A null picture deletes any old png, so the slot never pairs its new state with a picture
        // from an earlier save.
        if (shot != null)
            shot.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        else if (File.Exists(png))
            File.Delete(png);
    }

    public static void Delete(string workDir, int slot)
    {
        foreach (var f in new[] { StateFile(workDir, slot), ShotFile(workDir, slot) })
            if (File.Exists(f))
                File.Delete(f);
    }

    /// <summary>
    /// Label calls When only after Has succeeds. A save from today shows its time of day, and an
    /// older one shows its day and short month name.
    /// </summary>
    public static string Label(string workDir, int slot) =>
        Has(workDir, slot) ? $"Slot {slot}  ·  " + (When(workDir, slot).Date == DateTime.Today ? When(workDir, slot).ToString("HH:mm") : When(workDir, slot).ToString("d MMM"))
                           : $"Slot {slot}  ·  empty";
}

/// <summary>A slot tile: the picture that was on screen when the state was written, the slot number and when.</summary>
internal sealed class SlotTile : Panel
{
    public int Slot { get; }
    public readonly ArtBox Picture = new();
    private readonly Label caption = new();

    public SlotTile(int slot, int width)
    {
        Slot = slot;
        Width = width;
        // The tile is a 16:10 picture plus a 24 px caption strip. For example, width 160 gives a
        // 100 px picture and a 124 px tile, and the 20 px caption at 102 ends at 122.
        Height = width * 10 / 16 + 24;
        Margin = new Padding(0, 0, 8, 0);

        Picture.SetBounds(0, 0, width, width * 10 / 16);
        Picture.PixelArt = true;
        Picture.Cursor = AmigaUi.Pointer;
        caption.SetBounds(0, Picture.Bottom + 2, width, 20);
        caption.ForeColor = Theme.Text2;
        caption.Font = UiFont.Text(8.5f, GraphicsUnit.Point);
        caption.TextAlign = ContentAlignment.MiddleCenter;
        caption.Cursor = AmigaUi.Pointer;
        // Clicks on either child are raised as the tile's own Click, so a single Click handler on
        // the tile covers the picture and the caption.
        caption.MouseUp += (_, e) => { if (e.Button == MouseButtons.Left) OnClick(EventArgs.Empty); };
        Picture.MouseUp += (_, e) => { if (e.Button == MouseButtons.Left) OnClick(EventArgs.Empty); };
        Controls.Add(Picture);
        Controls.Add(caption);
    }

    /// <summary>Resizes the tile to the given width (the gaps live in the Margin).</summary>
    public void SetTileWidth(int width)
    {
        // Skipping an unchanged width avoids resizing and relaying out the children for nothing.
        if (Width == width)
            return;
        Width = width;
        Height = width * 10 / 16 + 24;
        Picture.SetBounds(0, 0, width, width * 10 / 16);
        caption.SetBounds(0, Picture.Bottom + 2, width, 20);
    }

    public void Show(string workDir, bool highlight = false)
    {
        // Show runs again on every highlight change, so the previous image is disposed before it
        // is replaced.
        Picture.Image?.Dispose();
        var has = SaveSlots.Has(workDir, Slot);
        Picture.Image = has ? ArtService.Load(SaveSlots.ShotFile(workDir, Slot)) : null;
        Picture.Placeholder = has ? "►  Continue" : "Empty";
        Picture.Cursor = AmigaUi.Pointer;
        caption.Text = SaveSlots.Label(workDir, Slot);
        caption.ForeColor = highlight ? Theme.Accent : Theme.Text2;
    }
}

/// <summary>
/// "Save your progress in <title>?" — shows where the game was when it was closed and lets the
/// player keep the state WinUAE left on the way out, in the slot of their choice (or none).
/// </summary>
internal sealed class SaveDialog : Form
{
    /// <summary>
    /// ChosenSlot stays 0 when the dialog is closed with "Don't save" or Escape.
    /// </summary>
    public int ChosenSlot { get; private set; }   // 0 = nothing kept

    public SaveDialog(string title, string workDir, Image? shot, int suggested)
    {
        Text = "AmigaWin Launcher";
        BackColor = Theme.Bg;
        ForeColor = Theme.Text1;
        Font = UiFont.Text(9.75f, GraphicsUnit.Point);
        Cursor = AmigaUi.Pointer;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;       // it must be reachable with the gamepad, not hidden behind WinUAE
        KeyPreview = true;
        ClientSize = new Size(880, 430);

        var heading = new Label { Text = $"Save your progress in {title}?", AutoSize = true, Font = UiFont.Display(15f, GraphicsUnit.Point), ForeColor = Theme.Accent, Location = new Point(20, 14) };
        Controls.Add(heading);

        var preview = new ArtBox { Image = shot, PixelArt = true, Placeholder = "(no picture)", Bounds = new Rectangle(20, 56, 256, 160) };
        Controls.Add(preview);

        Controls.Add(new Label
        {
            Text = "This is where you left off.\n\nClick a slot below to keep it there — next time you can continue right from this point.",
            Location = new Point(292, 60), Size = new Size(ClientSize.Width - 312, 150), ForeColor = Theme.Text2,
        });

        Controls.Add(new Label { Text = "Save to:   (arrow keys / gamepad left-right, then Enter / A)", AutoSize = true, ForeColor = Theme.Text2, Location = new Point(20, 228) });
        var tiles = new List<SlotTile>();
        // The suggestion is clamped into range: 0 becomes 1 and 9 becomes 5.
        int selected = Math.Max(1, Math.Min(SaveSlots.Count, suggested));
        for (int i = 1; i <= SaveSlots.Count; i++)
        {
            int slot = i;
            // Tiles step by 168 px, which is 160 of tile plus an 8 px gap. Slot 5 starts at 692
            // and ends at 852, inside the 880 px client width.
            var tile = new SlotTile(slot, 160) { Location = new Point(20 + (slot - 1) * 168, 252) };
            tiles.Add(tile);
            tile.Picture.Cursor = AmigaUi.Pointer;
            tile.Click += (_, _) =>
            {
                // Answering No for a filled slot leaves the dialog open so another slot can be
                // picked.
                if (SaveSlots.Has(workDir, slot)
                    && MessageBox.Show(this, $"Replace the save in slot {slot}?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                ChosenSlot = slot;
                DialogResult = DialogResult.OK;
            };
            Controls.Add(tile);
        }
        void Highlight()
        {
            for (int i = 0; i < tiles.Count; i++)
            {
                tiles[i].Show(workDir, i + 1 == selected);
                // This replaces the placeholder Show just set, so a filled slot whose picture is
                // missing shows nothing here rather than "►  Continue".
                tiles[i].Picture.Placeholder = SaveSlots.Has(workDir, i + 1) ? "" : "Empty";
            }
        }

        var skip = new Button
        {
            Text = "Don't save", AutoSize = true, MinimumSize = new Size(130, 36),
            FlatStyle = FlatStyle.Flat, BackColor = Theme.Edge, ForeColor = Color.White, FlatAppearance = { BorderSize = 0 },
        };
        AmigaUi.StyleButton(skip, false);
        skip.Location = new Point(ClientSize.Width - 150, ClientSize.Height - 52);
        skip.Click += (_, _) => DialogResult = DialogResult.Cancel;
        Controls.Add(skip);
        CancelButton = skip;
        skip.TabStop = false;

        // Clearing ActiveControl leaves no control to take the keys, and KeyPreview sends them to
        // the form's KeyDown handler.
        Shown += (_, _) => { Highlight(); Activate(); ActiveControl = null; };
        KeyDown += (_, e) =>
        {
            // Selection wraps around: Left or Up from slot 1 goes to slot 5, and Right or Down
            // from slot 5 goes to slot 1.
            if (e.KeyCode is Keys.Left or Keys.Up) { selected = selected > 1 ? selected - 1 : SaveSlots.Count; Highlight(); e.Handled = true; }
            else if (e.KeyCode is Keys.Right or Keys.Down) { selected = selected < SaveSlots.Count ? selected + 1 : 1; Highlight(); e.Handled = true; }
            else if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                // SuppressKeyPress keeps the Enter from going any further once it has been handled
                // here.
                e.SuppressKeyPress = true;
                if (SaveSlots.Has(workDir, selected)
                    && MessageBox.Show(this, $"Replace the save in slot {selected}?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                ChosenSlot = selected;
                DialogResult = DialogResult.OK;
            }
        };
    }

    // Arrow keys move the slot selection instead of the focus.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Arrow keys would normally be used up for focus navigation before KeyDown fires. Here
        // they are passed to OnKeyDown directly, and returning true stops that navigation.
        if (keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
        {
            OnKeyDown(new KeyEventArgs(keyData));
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
