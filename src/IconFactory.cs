/*
 * Renders a 16x16 anti-aliased dot whose fill colour follows the server state, then packs the
 * bitmap into an in-memory .ico by hand and loads an Icon from those bytes. Create draws the dot
 * and ToIco serialises it. ColorOf maps the listed states to colours and gives grey to any other
 * state.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace TorleNix
{
    /// <summary>Draws the tray icon in code: one coloured dot per server state.</summary>
    internal static class IconFactory
    {
        private const int Size = 16;

        /// <summary>Returns a new icon each call; the caller disposes the previous one.</summary>
        public static Icon Create(ServerState state)
        {
            using (var bitmap = new Bitmap(Size, Size))
            {
                using (var g = Graphics.FromImage(bitmap))
                using (var brush = new SolidBrush(ColorOf(state)))
                using (var pen = new Pen(Color.FromArgb(60, 60, 60)))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    // A width of Size - 3, starting at pixel 1, keeps the 13-pixel circle and its
                    // outline inside the 16-pixel square.
                    g.FillEllipse(brush, 1, 1, Size - 3, Size - 3);
                    g.DrawEllipse(pen, 1, 1, Size - 3, Size - 3);
                }
                using (var stream = new MemoryStream(ToIco(bitmap)))
                {
                    return new Icon(stream);
                }
            }
        }

        private static Color ColorOf(ServerState state)
        {
            switch (state)
            {
                case ServerState.Running: return Color.FromArgb(46, 160, 67);
                case ServerState.Starting: return Color.FromArgb(230, 180, 30);
                case ServerState.Stopping: return Color.FromArgb(240, 130, 40);
                case ServerState.Error: return Color.FromArgb(210, 50, 50);
                default: return Color.FromArgb(150, 150, 150);
            }
        }

        /// <summary>
        /// A one-image .ico file: 32-bit BGRA rows bottom-up plus an all-zero AND mask, which reads
        /// the same on Windows and under Mono.
        /// </summary>
        private static byte[] ToIco(Bitmap bitmap)
        {
            // Worked numbers: 16*16*4 = 1024 pixel bytes. The 1-bit mask has 16 rows of 2 bytes,
            // each padded to 4 bytes, which gives 64 bytes.
            const int pixelBytes = Size * Size * 4;
            const int maskBytes = Size * 4;
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream))
            {
                // ICONDIR header: a reserved 0, type 1 for an icon, and an image count of one.
                w.Write((short)0);
                w.Write((short)1);
                w.Write((short)1);
                // ICONDIRENTRY: width and height 16, no palette, a reserved byte, then planes and
                // bit count.
                w.Write((byte)Size);
                w.Write((byte)Size);
                w.Write((byte)0);
                w.Write((byte)0);
                w.Write((short)1);
                w.Write((short)32);
                // The image takes 40 + 1024 + 64 = 1128 bytes and starts at offset 22, after the
                // 6-byte header and the 16-byte entry.
                w.Write(40 + pixelBytes + maskBytes);
                w.Write(6 + 16);
                // A 40-byte BITMAPINFOHEADER whose height is doubled to 32, because an icon's
                // bitmap height counts the colour rows and the mask rows together.
                w.Write(40);
                w.Write(Size);
                w.Write(Size * 2);
                w.Write((short)1);
                w.Write((short)32);
                // No compression, then the image size, with the resolution and palette fields left
                // zero.
                w.Write(0);
                w.Write(pixelBytes + maskBytes);
                w.Write(0);
                w.Write(0);
                w.Write(0);
                w.Write(0);
                // Rows run bottom-up, as DIBs expect, and each pixel is written in B, G, R, A
                // order.
                for (var y = Size - 1; y >= 0; y--)
                {
                    for (var x = 0; x < Size; x++)
                    {
                        var c = bitmap.GetPixel(x, y);
                        w.Write(c.B);
                        w.Write(c.G);
                        w.Write(c.R);
                        w.Write(c.A);
                    }
                }
                // With every mask bit clear, transparency comes from the alpha channel alone.
                w.Write(new byte[maskBytes]);
                w.Flush();
                return stream.ToArray();
            }
        }
    }
}
