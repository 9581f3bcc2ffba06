using System.Drawing;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    /// <summary>Reader for a game's text documents (DocService.ReadText); ImageViewer is its
    /// picture twin. Esc closes.</summary>
    sealed class DocViewer : Form
    {
        public DocViewer(string text, string title)
        {
            Text = title;
            BackColor = Theme.Bg;
            ClientSize = new Size(820, 640);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            KeyPreview = true;
            // Amiga readmes line up in columns and boxes, hence the fixed-width font.
            var box = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true,
                ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
                BackColor = Theme.Panel, ForeColor = Theme.Text1, Font = UiFont.Mono(10f), Text = text
            };
            Controls.Add(box);
            // Opens at the top with nothing selected.
            Shown += (_, __) => { box.SelectionStart = 0; box.SelectionLength = 0; };
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }
    }
}
