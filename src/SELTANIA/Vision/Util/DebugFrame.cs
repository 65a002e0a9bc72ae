/*
 * Renders an RImage into a bitmap, draws red lines or red 3-by-3 squares at points on it, and
 * shows the result in a modal window. Each show call builds its own bitmap with toBitmap and hands
 * it to showBitmap. showBitmap sizes the window, blocks until the user closes it, then disposes
 * the window and the bitmap.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SELTANIA.Vision.Recognition;

namespace SELTANIA.Vision.Util
{
    /** A window that shows a picture's pixels with lines or points drawn on it; it stays until the user closes it. */
    public class DebugFrame
    {
        public static DebugFrame defaultInstance = new DebugFrame();

        public void show(RImage image, Line[] lines, string title)
        {
            Bitmap bmp = toBitmap(image);
            Graphics g = Graphics.FromImage(bmp);
            foreach (Line l in lines)
                g.DrawLine(Pens.Red, (float)l.x1, (float)l.y1, (float)l.x2, (float)l.y2);
            g.Dispose();
            showBitmap(bmp, title);
        }

        public void show(RImage image, Line line, string title)
        {
            show(image, new Line[] { line }, title);
        }

        public void show(RImage image, Vector points, string title)
        {
            Bitmap bmp = toBitmap(image);
            Graphics g = Graphics.FromImage(bmp);
            for (int i = 0; i < points.size(); i++)
            {
                RPoint p = (RPoint)points.elementAt(i);
                // Centred on the point, from p - 1 to p + 1 on each axis.
                g.FillRectangle(Brushes.Red, (float)p.x - 1, (float)p.y - 1, 3, 3);
            }
            g.Dispose();
            showBitmap(bmp, title);
        }

        private Bitmap toBitmap(RImage image)
        {
            Bitmap bmp = new Bitmap(image.getWidth(), image.getHeight());
            // getPixel gives 0xRRGGBB, and ORing in 0xff000000 adds full alpha so every pixel is
            // opaque.
            for (int y = 0; y < image.getHeight(); y++)
                for (int x = 0; x < image.getWidth(); x++)
                    bmp.SetPixel(x, y, Color.FromArgb(unchecked((int)0xff000000) | image.getPixel(y, x)));
            return bmp;
        }

        private void showBitmap(Bitmap bmp, string title)
        {
            // Picks a whole zoom to bring the long side near 400 pixels: 50 pixels gives 8, and
            // anything over 200 gives 1.
            int zoom = Math.Max(1, 400 / Math.Max(bmp.Width, bmp.Height));
            Form form = new Form();
            form.Text = title;
            PictureBox box = new PictureBox();
            box.Image = bmp;
            box.SizeMode = PictureBoxSizeMode.Zoom;
            box.Dock = DockStyle.Fill;
            form.ClientSize = new Size(bmp.Width * zoom, bmp.Height * zoom);
            form.Controls.Add(box);
            form.ShowDialog();
            form.Dispose();
            bmp.Dispose();
        }
    }
}
