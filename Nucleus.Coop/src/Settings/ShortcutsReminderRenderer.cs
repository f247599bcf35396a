/*
 * Renders the shortcut reminders as dark JPEG images 560 pixels wide, with one 40-pixel row per
 * entry. RenderKeyboard and RenderGamepad each give Render a callback that draws a single row.
 * Render sizes the bitmap from the row count, creates the output folder, calls the callback once
 * per row with that row's text top, and saves the image. Labels are left-aligned at the margin,
 * while bindings and button icons are right-aligned against the opposite margin.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Nucleus.Coop.Services.Settings
{
    /// <summary>
    /// Draws the shortcut reminder images shown during a session: one row per shortcut, its
    /// label on the left and its binding on the right, saved as JPEG.
    /// </summary>
    public static class ShortcutsReminderRenderer
    {
        private const int Width = 560;
        private const int RowHeight = 40;
        private const int Margin = 16;
        private const int IconSize = 32;

        public static void RenderKeyboard(string path, IReadOnlyList<(string Label, string Binding)> rows)
        {
            Render(path, rows.Count, (g, font, i, y) =>
            {
                g.DrawString(rows[i].Label, font, Brushes.White, Margin, y);
                // The binding is measured first so it can be right-aligned: its left edge is Width
                // minus Margin minus its measured width.
                var size = g.MeasureString(rows[i].Binding, font);
                g.DrawString(rows[i].Binding, font, Brushes.White, Width - Margin - size.Width, y);
            });
        }

        /// <summary>
        /// Each button is drawn from <c>&lt;imagesFolder&gt;/&lt;icon key&gt;.png</c>
        /// (<see cref="GamepadComboFormat.Buttons"/>); a missing image leaves a blank box.
        /// </summary>
        public static void RenderGamepad(string path, IReadOnlyList<(string Label, int[] Codes)> rows,
            string gamepadType, string imagesFolder)
        {
            Render(path, rows.Count, (g, font, i, y) =>
            {
                g.DrawString(rows[i].Label, font, Brushes.White, Margin, y);
                int[] codes = rows[i].Codes ?? new int[0];
                // Each icon takes 40 pixels, 32 for the image plus an 8-pixel gap. For example,
                // three buttons take 120 pixels, so the first icon starts at 560 − 16 − 120 = 424.
                float x = Width - Margin - codes.Length * (IconSize + 8);
                foreach (int code in codes)
                {
                    // Raised 4 pixels above the text top so the 32-pixel icon lines up with the
                    // label.
                    var icon = new RectangleF(x, y - 4, IconSize, IconSize);
                    string key = GamepadComboFormat.Buttons.FirstOrDefault(b => b.Code == code).IconKey;
                    // A code with no image key, or an image file that is absent, gets a gray
                    // outline box in the same place.
                    string file = key == null ? null : Path.Combine(imagesFolder, key + ".png");
                    if (file != null && File.Exists(file))
                        using (var image = Image.FromFile(file)) g.DrawImage(image, icon);
                    else
                        g.DrawRectangle(Pens.Gray, icon.X, icon.Y, icon.Width, icon.Height);
                    x += IconSize + 8;
                }
            });
        }

        private static void Render(string path, int count, System.Action<Graphics, Font, int, float> drawRow)
        {
            // The output folder is created first so that Save has a directory to write into.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The height is two 16-pixel margins plus 40 pixels per row; for example, three rows
            // give 152 pixels.
            using (var bitmap = new Bitmap(Width, Margin * 2 + count * RowHeight))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 16f, GraphicsUnit.Pixel))
            {
                g.Clear(Color.FromArgb(24, 24, 24));
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                for (int i = 0; i < count; i++)
                    drawRow(g, font, i, Margin + i * RowHeight + 8);
                bitmap.Save(path, ImageFormat.Jpeg);
            }
        }
    }
}
