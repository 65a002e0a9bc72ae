/*
 * Copies a Bitmap's pixels into an int grid packed as 0xRRGGBB and offers pixel, channel and grey
 * access, neighbour lookup and a visited mask for traversals. The grid is stored [x, y], while
 * most accessors take (row, col) and swap them. Neighbours off the image come back as null, and
 * getPixel reads null and the last row and column as BACKGROUND. Together these let isInPerimeter4
 * treat the image edge as background. initializeVisited must run before any visited call.
 */
using System;
using System.Drawing;

namespace SELTANIA.Vision
{
    #region RImage
    public class RImage
    {

        private bool[,] visited = null;
        private int[,] bmp = null;
        private int width = 0;
        private int height = 0;
        private Bitmap image = null;
        /// <summary>
        /// Public, static and writable; pixels are compared with these by exact equality.
        /// </summary>
        public static int FOREGROUND = 0xffffff;
        public static int BACKGROUND = 0x000000;

		public RImage(Bitmap im)
		{
			image = im;
			width = im.Width;
			height = im.Height;
			bmp = new int[width, height];
            System.Drawing.Imaging.BitmapData bmd;
            Rectangle rect = new Rectangle(0, 0, width, height);
            // GDI+ keeps each pixel in blue, green, red byte order, hence the offsets +2, +1 and
            // +0 below, where & 0xff keeps the byte at that offset. Only Format32bppArgb is read
            // as 4 bytes per pixel; every other format is read as 3.
            bmd = im.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, im.PixelFormat);
            int bytesPerPixel = 3;
            if (im.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb)
                bytesPerPixel = 4;
            // The loops stop one short of width and height, so the last column and last row stay
            // 0.
            for (int i = 0; i < width - 1; i++)
            {
                for (int j = 0; j < height - 1; j++)
                {
                    try
                    {
                        int r = System.Runtime.InteropServices.Marshal.ReadInt32(bmd.Scan0, bmd.Stride * j + i * bytesPerPixel + 2) & 0xff;
                        int g = System.Runtime.InteropServices.Marshal.ReadInt32(bmd.Scan0, bmd.Stride * j + i * bytesPerPixel + 1) & 0xff;
                        int b = System.Runtime.InteropServices.Marshal.ReadInt32(bmd.Scan0, bmd.Stride * j + i * bytesPerPixel) & 0xff;
                        bmp[i, j] = (r << 16) + (g << 8) + b;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
            im.UnlockBits(bmd);
        }

		public RImage(int w, int h)
		{
			width = w;
			height = h;
            // All pixels start at 0 (BACKGROUND) and no Bitmap is kept, so getImage returns null
            // here.
            bmp = new int[width, height];
		}

        public int getWidth()
        {
            return width;
        }
        
        public int getHeight()
        {
            return height;
        }

        public Bitmap getImage()
        {
            return image;
        }
        
        public RImage getCopy()
        {
            // Built from the stored Bitmap rather than the pixel grid, so changes made through
            // setPixel are not carried over; transparent areas come out white.
            Bitmap cpy = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);            
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(cpy);
            g.FillRectangle(new SolidBrush(Color.White), new Rectangle(0, 0, width, height));          
            g.DrawImage(image, 0, 0);
            g.Dispose();
            g = null;
            return new RImage(cpy);
        }

        public void setPixel(int row, int col, int val)
        {
            bmp[col, row] = val;
        }

        public void setPixel(Recognition.RPoint p, int val)
        {
            setPixel((int)p.y, (int)p.x, val);
        }

        public int getGreyPixel(double row, double col)
        {
            // Negative coordinates become their absolute value and fractions are truncated, with
            // no bounds check. Pure red 255 gives 84.99 + 0.5, so 85.
            int nrow = (int)Math.Abs(row);
            int ncol = (int)Math.Abs(col);
            int r = (bmp[ncol, nrow] & 0xff0000) >> 16;
            int g = (bmp[ncol, nrow] & 0xff00) >> 8;
            int b = bmp[ncol, nrow] & 0xff;
            return (int)((r * 0.3333 + g * 0.3333 + b * 0.3333) + 0.5);
        }

        public int getPixel(Recognition.RPoint p)
        {
            if (p == null)
                return BACKGROUND;
            else
                return getPixel(p.y, p.x);
        }

        public int getPixel(double row, double col)
        {
            // Math.Round rounds halves to even, so 2.5 goes to 2 and 3.5 to 4.
            return getPixel((int)Math.Round(row), (int)Math.Round(col));
        }

        public int getPixel(int row, int col)
        {
            // Only upper bounds are checked; negative indices are not caught here.
            if (col >= bmp.GetLength(0) - 1)
                return BACKGROUND;           
            if (row >= bmp.GetLength(1) - 1)
                return BACKGROUND;
            return bmp[col, row];
        }

        public int getRPixel(int row, int col)
        {
            return (bmp[col, row] & 0xff0000) >> 16;
        }

        public void setRPixel(int row, int col, int val)
        {
            int p = getPixel(row, col);
            // val should be 0–255. On the last row or column getPixel yields 0, so the other two
            // channels are written as 0 there.
            p = (p & 0x00FFFF) | (val << 16);
            setPixel(row, col, p);
        }

        public int getGPixel(int row, int col)
        {
            return (bmp[col, row] & 0xff00) >> 8;
        }

        public void setGPixel(int row, int col, int val)
        {
            int p = getPixel(row, col);
            p = (p & 0xFF00FF) | (val << 8);
            setPixel(row, col, p);
        }

        public int getBPixel(int row, int col)
        {           
            return bmp[col, row] & 0xff;
        }

        public void setBPixel(int row, int col, int val)
        {
            int p = getPixel(row, col);
            p = (p & 0xFFFF00) | (val);
            setPixel(row, col, p);
        }

        public void initializeVisited()
        {
            // Indexed [x, y]; all entries start false.
            visited = new bool[width, height];
        }

        public void setVisited(Recognition.RPoint p)
        {
            visited[(int)p.x, (int)p.y] = true;
        }

        public void setVisited(int x, int y)
        {
            visited[x, y] = true;
        }

        public bool getVisited(Recognition.RPoint p)
        {
            return visited[(int)p.x, (int)p.y];
        }

        public bool getVisited(int x, int y)
        {
            return visited[x, y];
        }

        public bool isInPerimeter4(Recognition.RPoint point)
        {
            // Codes 1, 3, 5 and 7 are the edge-sharing neighbours. Off-image neighbours read as
            // BACKGROUND, so every border pixel counts as perimeter.
            if (getPixel(this.getNeightbour(point, 1)) == BACKGROUND)
                return true;
            if (getPixel(this.getNeightbour(point, 3)) == BACKGROUND)
                return true;
            if (getPixel(this.getNeightbour(point, 5)) == BACKGROUND)
                return true;
            if (getPixel(this.getNeightbour(point, 7)) == BACKGROUND)
                return true;
            return false;
        }

        /// <summary>
        /// Codes run round the point: 1 (x+1, y), 2 (x+1, y+1), 3 (x, y+1), 4 (x-1, y+1), 5 (x-1,
        /// y), 6 (x-1, y-1), 7 (x, y-1), 8 (x+1, y-1). Null is returned when the neighbour would
        /// leave the image or the code is outside 1–8.
        /// </summary>
        public Recognition.RPoint getNeightbour(Recognition.RPoint point, int p)
        {

            if (p == 1)
                if (point.x < getWidth() - 1)
                    return new Recognition.RPoint(point.x + 1, point.y);
            if (p == 8)
                if (point.x < getWidth() - 1 && point.y > 0)
                    return new Recognition.RPoint(point.x + 1, point.y - 1);            
            if (p == 7)
                if (point.y > 0)
                    return new Recognition.RPoint(point.x, point.y - 1);
            if (p == 6)                
                if (point.x > 0 && point.y > 0)
                    return new Recognition.RPoint(point.x - 1, point.y - 1);                
            if (p == 5)
                if (point.x > 0)
                    return new Recognition.RPoint(point.x - 1, point.y);
            if (p == 4)
                if (point.x > 0 && point.y < getHeight() - 1)
                    return new Recognition.RPoint(point.x - 1, point.y + 1);
            if (p == 3)
                if (point.y < getHeight() - 1)
                    return new Recognition.RPoint(point.x, point.y + 1);
            if (p == 2)
                if (point.y < getHeight() - 1 && point.x < getWidth() - 1)
                    return new Recognition.RPoint(point.x + 1, point.y + 1);
            return null;
        }
    }
}
#endregion
