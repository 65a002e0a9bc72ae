using System;
using System.Collections;

namespace SELTANIA.Vision.Recognition
{
    /**
    * Walks the object that holds the start point: the pixels of the start's value joined to it
    * in the 8 directions. The start is the caller's; getNextPoint gives the other points, marking
    * them visited in the image (RImage.initializeVisited clears the marks).
    */
    public class AreaWalker
    {
        private RImage image;
        private int value;
        private bool perimeterOnly;
        /// <summary>
        /// Points are marked visited when pushed, so each is pushed once; popping makes the walk
        /// depth-first.
        /// </summary>
        private Stack pending = new Stack();

        public AreaWalker(RImage image, RPoint start, bool perimeterOnly)
        {
            this.image = image;
            this.perimeterOnly = perimeterOnly;
            // The start must lie inside the image, and initializeVisited must already have run.
            value = image.getPixel(start);
            image.setVisited(start);
            push(start);
        }

        private void push(RPoint p)
        {
            for (int d = 1; d <= 8; d++)
            {
                RPoint n = image.getNeightbour(p, d);
                if (n != null && !image.getVisited(n) && image.getPixel(n) == value)
                {
                    image.setVisited(n);
                    pending.Push(n);
                }
            }
        }

        /** The next point of the object (only those on its perimeter if perimeterOnly); null when all are walked. */
        public RPoint getNextPoint()
        {
            while (pending.Count > 0)
            {
                RPoint p = (RPoint)pending.Pop();
                // Neighbours are pushed before the perimeter test, so interior points still carry
                // the walk to the rest of the object.
                push(p);
                if (!perimeterOnly || image.isInPerimeter4(p))
                    return p;
            }
            return null;
        }
    }
}
