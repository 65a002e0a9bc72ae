/*
 * Labels connected objects by scanning pixels row by row and flooding each unvisited pixel of the
 * chosen value with an AreaWalker. The points the walker returns give the object's area and
 * bounding box. Visited marks live in the RImage: clearing them first lets every pixel be scanned,
 * and clearing them afterwards leaves no marks for later walks.
 */
using System;
using SELTANIA.Vision.Util;

namespace SELTANIA.Vision.Recognition
{
    /** Finds the connected objects of an image whose area (pixel count) is within minArea..maxArea. */
    public class PAVectorizer
    {
        /**
        * background: objects of BACKGROUND pixels instead of FOREGROUND ones.
        * keepBorderObjects: keep the objects that touch the image border, which may be cut.
        */
        public VectorizedImage vectorize(RImage image, bool background, bool keepBorderObjects)
        {
            // Limits come from SystemProperties, and a non-integer setting makes int.Parse throw.
            int minArea = int.Parse(SystemProperties.getProperty("minArea", "60"));
            int maxArea = int.Parse(SystemProperties.getProperty("maxArea", int.MaxValue.ToString()));
            int value = background ? RImage.BACKGROUND : RImage.FOREGROUND;
            Vector objects = new Vector();

            image.initializeVisited();
            for (int y = 0; y < image.getHeight(); y++)
            {
                for (int x = 0; x < image.getWidth(); x++)
                {
                    // getVisited takes x then y, but getPixel takes row then column, hence y
                    // first.
                    if (image.getVisited(x, y) || image.getPixel(y, x) != value)
                        continue;
                    RPoint start = new RPoint(x, y);
                    ImageObject obj = new ImageObject(start);
                    AreaWalker walker = new AreaWalker(image, start, false);
                    int area = 0;
                    // The walker never returns the start point, so the loop counts it first.
                    for (RPoint p = start; p != null; p = walker.getNextPoint())
                    {
                        area++;
                        obj.minX = Math.Min(obj.minX, (int)p.x);
                        obj.maxX = Math.Max(obj.maxX, (int)p.x);
                        obj.minY = Math.Min(obj.minY, (int)p.y);
                        obj.maxY = Math.Max(obj.maxY, (int)p.y);
                    }
                    // Touching any edge counts, for example maxX = 39 in an image 40 pixels wide.
                    bool onBorder = obj.minX == 0 || obj.minY == 0 || obj.maxX == image.getWidth() - 1 || obj.maxY == image.getHeight() - 1;
                    if (area >= minArea && area <= maxArea && (keepBorderObjects || !onBorder))
                        objects.Add(obj);
                }
            }
            image.initializeVisited();
            return new VectorizedImage(objects);
        }
    }
}
