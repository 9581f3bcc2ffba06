/*
 * Renders text in a fixed 8 by 8 bitmap font built from a hex glyph table. The table is parsed
 * once into a byte array, eight bytes per glyph, and each byte is one pixel row. Measure reports
 * the size of a string at a given scale, and Draw paints it with filled rectangles in the caller's
 * Graphics. Both take the same scale, so a measured size matches the drawn text.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;

namespace AmigaWinLauncher
{
    /// <summary>
    /// The Workbench-style pixel font: 8 x 8 cells for ASCII 32-126, each pixel drawn as a
    /// filled square of scale x scale.
    /// </summary>
    internal static class AmigaFont
    {
        // Two hex digits per glyph row (bit 7 = leftmost pixel), eight rows per glyph, from ' '.
        const string Glyphs =
            "000000000000000018181818180018006C6C4800000000006C6CFE6CFE6C6C00187EC07C06FC1800C6CC183060CC8C00" +
            "386C3876DCCC760018183000000000000C18303030180C0030180C0C0C183000006C38FE386C00000018187E18180000" +
            "00000000001818300000007E000000000000000000181800060C183060C080007CC6CED6E6C67C001838781818187E00" +
            "7CC6061C70C0FE007CC6063C06C67C000E1E3666FE060600FEC0FC0606C67C003C60C0FCC6C67C00FE060C1830303000" +
            "7CC6C67CC6C67C007CC6C67E060C7800001818001818000000181800181830000C18306030180C0000007E007E000000" +
            "6030180C183060007CC6061C180018007CC6DEDEDCC07C00386CC6C6FEC6C600FCC6C6FCC6C6FC007CC6C0C0C0C67C00" +
            "F8CCC6C6C6CCF800FEC0C0F8C0C0FE00FEC0C0F8C0C0C0007CC6C0DEC6C67E00C6C6C6FEC6C6C6007E18181818187E00" +
            "1E060606C6C67C00C6CCD8F0D8CCC600C0C0C0C0C0C0FE00C6EEFED6C6C6C600C6E6F6DECEC6C6007CC6C6C6C6C67C00" +
            "FCC6C6FCC0C0C0007CC6C6C6D6CC7600FCC6C6FCD8CCC6007CC6C07C06C67C00FC30303030303000C6C6C6C6C6C67C00" +
            "C6C6C6C66C381000C6C6C6D6FEEEC600C66C3838386CC600CCCCCC7830303000FE0C183060C0FE003C30303030303C00" +
            "C06030180C0602003C0C0C0C0C0C3C0010386CC60000000000000000000000FF3018080000000000000078067EC67E00" +
            "C0C0FCC6C6C6FC0000007CC0C0C07C0006067EC6C6C67E0000007CC6FEC07C001C307C303030300000007EC6C67E067C" +
            "C0C0FCC6C6C6C6001800381818183C0006000E0606C6C67CC0C0CCD8F0D8CC003818181818183C000000D8FED6D6C600" +
            "0000FCC6C6C6C60000007CC6C6C67C000000FCC6C6FCC0C000007EC6C67E06060000FCC6C0C0C00000007EC07C06FC00" +
            "3030FC3030301C000000C6C6C6C67E000000C6C6C66C38000000C6D6D6FE6C000000C66C386CC6000000C6C6C67E067C" +
            "0000FE0C3860FE000E18187018180E0018181818181818007018180E1818700076DC000000000000";

        /// <summary>
        /// Each pair of hex digits becomes one byte, so glyph c occupies Bits[c * 8] to Bits[c * 8
        /// + 7].
        /// </summary>
        static readonly byte[] Bits = Enumerable.Range(0, Glyphs.Length / 2)
            .Select(i => Convert.ToByte(Glyphs.Substring(i * 2, 2), 16)).ToArray();

        /// <summary>
        /// Every character takes one 8-pixel cell, whether or not it has a glyph. For example,
        /// "ABC" at scale 2 measures 48 by 16.
        /// </summary>
        public static Size Measure(string text, int scale)
        {
            return new Size(text.Length * 8 * scale, 8 * scale);
        }

        public static void Draw(Graphics g, string text, int x, int y, Color color, int scale)
        {
            // One brush serves every character and is disposed after the last one is drawn.
            using (var brush = new SolidBrush(color))
                for (int i = 0; i < text.Length; i++)
                {
                    // Accented letters lose the accent ("É" draws as "E"); other characters draw as '?'.
                    char ch = text[i] > 126 ? text[i].ToString().Normalize(NormalizationForm.FormD)[0] : text[i];
                    // Characters below 32, and those still above 126 after accent stripping, use
                    // the '?' glyph. The result is an index into the glyph table that starts at
                    // the space character.
                    int c = ch >= 32 && ch <= 126 ? ch - 32 : '?' - 32;
                    for (int row = 0; row < 8; row++)
                    {
                        int bits = Bits[c * 8 + row];
                        // Each run of set bits becomes one rectangle.
                        for (int col = 0; col < 8; col++)
                        {
                            // Column 0 tests mask 0x80, so the leftmost pixel is the highest bit.
                            if ((bits & (0x80 >> col)) == 0) continue;
                            int start = col;
                            while (col < 7 && (bits & (0x80 >> (col + 1))) != 0) col++;
                            // The horizontal position combines the character's cell (i * 8) and
                            // the run's start column, both multiplied by scale.
                            g.FillRectangle(brush, x + (i * 8 + start) * scale, y + row * scale, (col - start + 1) * scale, scale);
                        }
                    }
                }
        }
    }
}
