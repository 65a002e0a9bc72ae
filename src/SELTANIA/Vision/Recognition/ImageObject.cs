using System;

namespace SELTANIA.Vision.Recognition
{
    /** A connected object of an image: its bounding box and the point it was found from. */
    public class ImageObject
    {
        /// <summary>
        /// Inclusive bounds in pixel coordinates, widened by the caller as it walks the object.
        /// </summary>
        public int minX, minY, maxX, maxY;
        private RPoint start;

        public ImageObject(RPoint start)
        {
            this.start = start;
            minX = maxX = (int)start.x;
            minY = maxY = (int)start.y;
        }

        public RPoint getStarPoint()
        {
            return start;
        }
    }
}
